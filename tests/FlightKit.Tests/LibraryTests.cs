/*
 * Checks the library's public surface: airport lookup and search, great-circle routes with
 * time-zone scheduling, Julian-date helpers, boarding-pass barcode parsing and encoding, and QR
 * symbol generation. The expected values depend on the airport and time-zone data behind the
 * static lookups. The boarding-pass Example string is also the long input for the QR tests.
 */
namespace FlightKit.Tests;

public class AirportTests
{
    [Fact]
    public void FindsAirportsByCodeAndSearchesByName()
    {
        // Find ignores case and surrounding spaces, and returns null on a miss, hence the `!`. Get
        // throws KeyNotFoundException instead.
        Assert.Equal("LFPG", Airports.Find("cdg")!.Icao);
        Assert.Equal("CDG", Airports.Find(" LFPG ")!.Iata);
        Assert.Equal("France", Airports.Get("CDG").Country);
        // A three-letter key is only an IATA code, a four-letter key only an ICAO code.
        Assert.Null(Airports.Find("LFP"));
        Assert.Null(Airports.Find("ZZZZ"));
        Assert.Throws<KeyNotFoundException>(() => Airports.Get("QQQ"));

        // Search trims its query and ranks its results, so "lax " must return LAX first. Blank or
        // unmatched queries give an empty list, and the second argument caps the count.
        Assert.Equal("LAX", Airports.Search("lax ")[0].Iata);
        Assert.Contains(Airports.Search("paris").Take(3), a => a.Iata == "CDG");
        Assert.Contains(Airports.Search("Zürich"), a => a.Iata == "ZRH");
        Assert.Empty(Airports.Search("   "));
        Assert.Empty(Airports.Search("xqzxqz"));
        Assert.Equal(3, Airports.Search("london", 3).Count);
    }

    [Fact]
    public void ListsACountryAndTheNearestAirports()
    {
        // InCountry ignores the case of the code and keeps only matching airports. A null code
        // gives an empty list.
        var french = Airports.InCountry("fr");
        Assert.Contains(french, a => a.Iata == "CDG");
        Assert.All(french, a => Assert.Equal("FR", a.CountryCode));
        // Airports with an IATA code come first.
        Assert.Equal(french.OrderBy(a => a.Iata.Length == 0 ? 1 : 0).Select(a => a.Icao), french.Select(a => a.Icao));
        Assert.Empty(Airports.InCountry(null!));

        var cdg = Airports.Get("CDG");
        // From CDG's own coordinates, CDG itself comes first at zero distance. The count caps the
        // list, and a negative count yields an empty list.
        var nearest = Airports.Nearest(cdg.Latitude, cdg.Longitude, 3);
        Assert.Equal(new[] { "CDG", "LBG" }, nearest.Take(2).Select(a => a.Iata));
        Assert.Equal(3, nearest.Count);
        Assert.Empty(Airports.Nearest(0, 0, -1));

        // Name falls back to the code itself for an unknown country.
        Assert.Equal("United States", Countries.Name("us"));
        Assert.Equal("XZ", Countries.Name("XZ"));
        Assert.Contains(Countries.All, c => c.Key == "FR" && c.Value == "France");
    }
}

public class RouteTests
{
    [Fact]
    public void ParisToNewYork()
    {
        var route = Route.Between("CDG", "JFK");
        Assert.InRange(route.DistanceKm, 5830, 5850);
        Assert.InRange(route.DistanceNauticalMiles, route.DistanceKm / 1.852 - 0.01, route.DistanceKm / 1.852 + 0.01);
        Assert.InRange(route.InitialBearing, 290, 295);
        Assert.InRange(route.FinalBearing, 230, 240);
        Assert.Equal("WNW", Geo.CompassPoint(route.InitialBearing));
        Assert.Equal(TimeSpan.FromMinutes(450), route.EstimatedFlightTime);
        Assert.Equal(65, route.Path().Count);
        Assert.Equal("CDG → JFK, 5,834 km", route.ToString());

        // Summer: Paris is UTC+2, New York UTC-4.
        var times = route.Schedule(new DateTime(2024, 7, 1, 10, 30, 0), TimeSpan.FromHours(8.5));
        Assert.Equal(new DateTimeOffset(2024, 7, 1, 10, 30, 0, TimeSpan.FromHours(2)), times.Departure);
        Assert.Equal(new DateTimeOffset(2024, 7, 1, 13, 0, 0, TimeSpan.FromHours(-4)), times.Arrival);
        Assert.Equal(0, times.DayChange);
        Assert.Equal(TimeSpan.FromHours(-6), route.TimeDifference(times.Departure));

        // In winter: 18:00 at UTC-5 is 23:00 UTC, plus 7 h is 06:00 UTC the next day, which is
        // 07:00 at UTC+1, so DayChange is 1.
        var back = Route.Between("JFK", "CDG").Schedule(new DateTime(2024, 1, 15, 18, 0, 0), TimeSpan.FromHours(7));
        Assert.Equal(new DateTimeOffset(2024, 1, 16, 7, 0, 0, TimeSpan.FromHours(1)), back.Arrival);
        Assert.Equal(1, back.DayChange);
    }

    [Fact]
    public void GeometryAndEstimateRules()
    {
        // Out-of-range bearings wrap: -10 reads as 350, and 630 as 270. The half-sector edges are
        // pinned: 11.25 stays N while 33.75 becomes NE, and any change in rounding must keep both
        // results.
        Assert.Equal("N", Geo.CompassPoint(-10));
        Assert.Equal("N", Geo.CompassPoint(11.25));
        Assert.Equal("NE", Geo.CompassPoint(33.75));
        Assert.Equal("W", Geo.CompassPoint(630));
        // The normalised range is above -180 up to 180.
        Assert.Equal(180, Geo.NormalizeLongitude(-180));
        Assert.Equal(-170, Geo.NormalizeLongitude(190));
        // The zero-distance case must return the same point exactly.
        Assert.Equal(new GeoPoint(10, 20), Geo.Intermediate(10, 20, 10, 20, 0.5));
        Assert.Equal(TimeSpan.Zero, FlightTime.Estimate(0));
        Assert.Equal(TimeSpan.FromMinutes(100), FlightTime.Estimate(1000));
        // The Airport overload rejects a null airport.
        Assert.Throws<ArgumentNullException>(() => Route.Between(null!, Airports.Get("CDG")));
    }

    [Fact]
    public void TimeZonesAndJulianDates()
    {
        Assert.Equal("Romance Standard Time", TimeZones.ToWindowsId("Europe/Paris"));
        Assert.Null(TimeZones.ToWindowsId("Nowhere/Place"));
        Assert.Equal(TimeSpan.FromHours(1), TimeZones.Find("Europe/Paris")!.BaseUtcOffset);
        Assert.Null(TimeZones.Find(""));
        Assert.Null(TimeZones.Find("Nowhere/Place"));

        // Day 365, resolved against a reference three days into a year, lands on the last day of
        // the previous year. Day 366 works the same across a leap year's end. Day 0 gives null.
        Assert.Equal(new DateTime(2023, 12, 31), Julian.FlightDate(365, new DateTime(2024, 1, 3)));
        Assert.Equal(new DateTime(2024, 12, 31), Julian.FlightDate(366, new DateTime(2025, 1, 1)));
        Assert.Null(Julian.FlightDate(0, DateTime.Today));
        // The code is the year's last digit followed by the three-digit day of year: 4 and day 183
        // give "4183". IssueDate reverses this, so "3150" read a year later is day 150 of the
        // previous year. A non-digit gives null.
        Assert.Equal("4183", Julian.IssueCode(new DateTime(2024, 7, 1)));
        Assert.Equal(new DateTime(2023, 5, 30), Julian.IssueDate("3150", new DateTime(2024, 6, 1)));
        Assert.Null(Julian.IssueDate("31A0", new DateTime(2024, 6, 1)));
    }
}

public class BoardingPassTests
{
    internal const string Example = "M2SAMPLE/ALEX         EABC123 YULFRAAC 0834 326J001A0025 14D>5181WW6225BAC 00141234560032A0141234567890 1AC AC 1234567890123    20KYLX58ZDEF456 FRAGVALH 3664 327C012C0002 12E2A0141234567890 1AC AC 1234567890123    2PCNWQ^164GIWVC5EH7JNT684FVNJ91W2QA4DVN5J8K4F0L0GEQ3DF5TGBN8709HKT5D3DW3GBHFCVHMY7J5T6HFR41W2QA4DVN5J8K4F0L0GE";

    [Fact]
    public void ExampleBarcodeReadsAndEncodesBack()
    {
        // The reference date turns the leg's day-of-year 326 into a full flight date.
        var pass = BoardingPass.Parse(Example, new DateTime(2025, 6, 1));
        Assert.Equal("SAMPLE", pass.LastName);
        Assert.Equal("ALEX", pass.FirstName);
        Assert.Equal(2, pass.Legs.Count);
        var first = pass.Legs[0];
        // The display properties drop the leading zeros of the fixed-width fields "0834" and
        // "0025".
        Assert.Equal(("ABC123", "YUL", "FRA", "AC", "834"), (first.PnrCode, first.From, first.To, first.OperatingCarrier, first.FlightNumberDisplay));
        Assert.Equal(("1A", Cabin.Business, "25"), (first.SeatDisplay, first.Cabin, first.CheckInSequenceDisplay));
        Assert.Equal(new DateTime(2025, 11, 22), first.FlightDate);
        Assert.Equal("0141234567890", first.TicketNumber);
        Assert.Equal("20K", first.FreeBaggageAllowance);
        Assert.Equal(("GVA", "LH", "3664"), (pass.Legs[1].To, pass.Legs[1].OperatingCarrier, pass.Legs[1].FlightNumberDisplay));
        Assert.Equal(5, pass.Version);
        Assert.Equal("Male", pass.PassengerDescriptionText);
        Assert.Equal("Web", pass.SourceOfCheckInText);
        Assert.Equal('1', pass.SecurityDataType);
        Assert.Equal(Airports.Get("YUL"), first.FromAirport);

        // Re-encoding must reproduce the input character for character, including padding and
        // conditional data.
        Assert.Equal(Example, pass.Encode());
    }

    [Fact]
    public void RejectsWhatIsNotABoardingPass()
    {
        Assert.False(BoardingPass.TryParse("hello, this is not a boarding pass at all, really", out var pass));
        Assert.Null(pass);
        Assert.False(BoardingPass.TryParse("   ", out _));
        Assert.Throws<FormatException>(() => BoardingPass.Parse("M1SHORT"));
        // A leg whose airport codes are not where they belong.
        Assert.Throws<FormatException>(() => BoardingPass.Parse("M1DOE/JOHN            EABC123            ".PadRight(60)));
        // A barcode cut short inside its leg, before the seat and the check-in sequence.
        Assert.False(BoardingPass.TryParse("M1MARTIN/CLAIRE       EX7K2QP CDGJFKAF 0006 366Y034C0112 100".Substring(0, 50), out _));
        // A pass with no legs cannot be encoded.
        Assert.Throws<InvalidOperationException>(() => new BoardingPass { PassengerName = "DOE/JOHN" }.Encode());
    }

    [Fact]
    public void EncodesAFormAndPadsItsFields()
    {
        var pass = new BoardingPass { PassengerName = "martin/claire" };
        pass.Legs.Add(new BoardingPassLeg
        {
            PnrCode = "x7k2qp", From = "cdg", To = "jfk", OperatingCarrier = "AF", FlightNumber = "6",
            DayOfYear = 400, CompartmentCode = 'y', Seat = "34C", CheckInSequence = "112",
        });
        // Encode upper-cases and pads every field. Flight number "6" becomes "0006" plus a blank
        // suffix, and day 400 is clamped to 366. Seat "34C" becomes "034C", and sequence "112"
        // becomes "0112" plus a blank.
        string text = pass.Encode();
        Assert.Equal("M1MARTIN/CLAIRE       EX7K2QP CDGJFKAF 0006 366Y034C0112 100", text);
        // The parsed flight number keeps its blank suffix, hence the Trim.
        Assert.Equal("0006", BoardingPass.Parse(text).Legs[0].FlightNumber.Trim());
        pass.Legs[0].FlightNumber = "000123a";
        pass.Legs[0].Seat = "inf";
        pass.Legs[0].CheckInSequence = "12345";
        // Values are cut to width: "000123a" gives "0123A", and "12345" keeps "2345". The
        // non-numeric seat "inf" is left-aligned as "INF ".
        Assert.Equal("M1MARTIN/CLAIRE       EX7K2QP CDGJFKAF 0123A366YINF 2345 100", pass.Encode());
        Assert.Equal(Cabin.First, BoardingPass.CabinOf('f'));
        Assert.Equal(Cabin.PremiumEconomy, BoardingPass.CabinOf('W'));
        Assert.Equal(Cabin.Unknown, BoardingPass.CabinOf('1'));
    }
}

public class QrCodeTests
{
    [Fact]
    public void EncodesShortTextInTheSmallestSymbol()
    {
        var qr = QrCode.Encode("HELLO", QrErrorCorrection.Medium);
        // Five characters at Medium fit the smallest, 21-module symbol. The 7-wide finders
        // therefore sit at offsets 0 and 21 - 7 = 14, and the indexer takes x then y, with true
        // meaning dark.
        Assert.Equal(21, qr.Size);
        // Finder patterns: dark 7x7 rings with a dark 3x3 centre in three corners.
        foreach (var (x0, y0) in new[] { (0, 0), (14, 0), (0, 14) })
        {
            for (int i = 0; i < 7; i++)
            {
                Assert.True(qr[x0 + i, y0] && qr[x0 + i, y0 + 6] && qr[x0, y0 + i] && qr[x0 + 6, y0 + i]);
            }
            Assert.False(qr[x0 + 1, y0 + 1]);
            Assert.True(qr[x0 + 3, y0 + 3]);
        }
        // The separator beside the top-left finder is light.
        Assert.False(qr[7, 0]);
        Assert.True(QrCode.Encode(BoardingPassTests.Example, QrErrorCorrection.High).Size > qr.Size);
    }

    [Fact]
    public void RefusesTextTooLongForAnySymbol()
    {
        // 3000 characters at High correction exceed every symbol's capacity, which is reported as
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => QrCode.Encode(new string('x', 3000), QrErrorCorrection.High));
    }
}
