/*
 * Checks the decoding of METAR, SPECI and TAF reports into typed values, flight categories and
 * plain-text summaries, plus wind components along a runway. Each parse gets the fixed Reference
 * instant, because the report's day-and-time groups carry no month or year and are resolved
 * against it into UTC timestamps.
 */
namespace FlightKit.Tests;

public class WeatherTests
{
    /// <summary>
    /// Noon UTC on day 20, so groups such as 201030Z resolve to this same month.
    /// </summary>
    private static readonly DateTime Reference = new(2024, 5, 20, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void DecodesAMetar()
    {
        // Wind 240° at 15 kt gusts to 28, with its direction varying from 210 to 270. The ceiling
        // is the lowest broken or overcast layer: BKN008 is 800 ft, which is IFR (500 to under
        // 1,000 ft). Unparsed stays empty when every group is recognised.
        Assert.True(Metar.TryParse("METAR LFPG 201030Z 24015G28KT 210V270 6000 -RA BKN008 OVC020 12/10 Q1008 NOSIG", out var m, Reference));
        Assert.Equal(("LFPG", ReportType.Metar), (m!.Station, m.Type));
        Assert.Equal(new DateTimeOffset(2024, 5, 20, 10, 30, 0, TimeSpan.Zero), m.ObservedAt);
        Assert.Equal((240, 15d, 28d, 210, 270), (m.Wind!.Direction, m.Wind.SpeedKnots, m.Wind.GustKnots, m.Wind.VariableFrom, m.Wind.VariableTo));
        Assert.Equal(6000, m.Visibility!.Meters);
        Assert.Equal("light rain", m.Weather.Single().Description);
        Assert.Equal(800, m.CeilingFeet);
        Assert.Equal(FlightCategory.Ifr, m.FlightCategory);
        Assert.Equal((12d, 10d, 1008d), (m.TemperatureC, m.DewPointC, m.PressureHpa));
        Assert.Equal("NOSIG", m.Trend);
        Assert.Same(Airports.Get("CDG"), m.Airport);
        Assert.Empty(m.Unparsed);

        string text = m.ToPlainText();
        Assert.StartsWith("METAR LFPG — Charles de Gaulle International Airport, Paris", text);
        Assert.Contains("light rain", text);
        Assert.Contains("gusts 28 kt", text);
        // The nearest day 31 to 1 March is in January, as February has none.
        Assert.Equal(new DateTimeOffset(2024, 1, 31, 23, 0, 0, TimeSpan.Zero),
            Metar.Parse("LFPG 312300Z 27010KT 9999", new DateTime(2024, 3, 1, 1, 0, 0, DateTimeKind.Utc)).ObservedAt);
    }

    [Fact]
    public void DecodesASpeciInUsUnitsAndANilReport()
    {
        // VRB leaves the direction null, so no runway components exist. "1 1/2SM" spans two groups
        // and reads as 1.5. A2992 is 29.92 inHg, about 1013.2 hPa, and M01 is -1 °C. OVC004 is 400
        // ft, below 500, so the category is LIFR.
        Assert.True(Metar.TryParse("SPECI KJFK 201251Z VRB04KT 1 1/2SM BR OVC004 M01/M02 A2992 RMK AO2", out var m, Reference));
        Assert.Equal(ReportType.Speci, m!.Type);
        Assert.Null(m.Wind!.Direction);
        Assert.Null(m.Wind.ComponentsFor(40));
        Assert.Equal(1.5, m.Visibility!.StatuteMiles);
        Assert.True(m.PressureReportedInInches);
        Assert.InRange(m.PressureHpa!.Value, 1013.1, 1013.3);
        Assert.Equal(-1, m.TemperatureC);
        Assert.Equal("AO2", m.Remarks);
        Assert.Equal(FlightCategory.Lifr, m.FlightCategory);
        Assert.StartsWith("SPECI KJFK", m.ToPlainText());

        // A NIL report parses successfully but carries no data, so its category is Unknown.
        Assert.True(Metar.TryParse("METAR EGLL 201020Z NIL", out var nil, Reference));
        Assert.True(nil!.IsNil);
        Assert.Contains("Report missing (NIL)", nil.ToPlainText());
        Assert.Equal(FlightCategory.Unknown, nil.FlightCategory);
    }

    [Fact]
    public void ReadsMissingWindFogAndARunwayVisualRangeAboveItsLimit()
    {
        // "/////KT" yields no Wind object at all. "0000" is below the smallest reportable 50 m. VP
        // marks a range above its 1,500 ft limit.
        var m = Metar.Parse("METAR EGLL 201020Z AUTO /////KT 0000 R27L/0600VP1500FT FG VV001 10/10 Q1012", Reference);
        // A wind that the station could not measure is not calm.
        Assert.Null(m.Wind);
        Assert.DoesNotContain("calm", m.ToPlainText());
        Assert.Equal("less than 50 m", m.Visibility!.ToString());
        Assert.Equal("RWY 27L: 600 to more than 1,500 ft", m.RunwayVisualRanges.Single().ToString());
        Assert.Empty(m.Unparsed);
    }

    [Fact]
    public void FlightCategoryThresholds()
    {
        // With calm wind, only visibility and cloud decide the category. BKN030 (3,000 ft) is
        // still MVFR, but BKN031 is VFR. SCT005 is no ceiling, so 8000 m (about 5 statute miles)
        // gives MVFR. 2000 m gives IFR, and VV002 counts as a 200 ft ceiling.
        FlightCategory Of(string groups) => Metar.Parse("LFPG 201030Z 00000KT " + groups, Reference).FlightCategory;
        Assert.Equal(FlightCategory.Vfr, Of("CAVOK"));
        Assert.Equal(FlightCategory.Mvfr, Of("9999 BKN030"));
        Assert.Equal(FlightCategory.Vfr, Of("9999 BKN031"));
        Assert.Equal(FlightCategory.Mvfr, Of("8000 SCT005"));
        Assert.Equal(FlightCategory.Ifr, Of("2000"));
        Assert.Equal(FlightCategory.Lifr, Of("9999 VV002"));
        Assert.Equal(FlightCategory.Vfr, Of("NCD"));
        Assert.Equal(SkyClear.NoCloudDetected, Metar.Parse("LFPG 201030Z 00000KT 9999 NCD", Reference).SkyClear);
    }

    [Fact]
    public void DecodesATaf()
    {
        // 2012/2118 means day 20 12:00 to day 21 18:00. TEMPO and FM each open a period, and
        // PROB30 with TEMPO forms one probability period that is also temporary. TX and TN give 18
        // and 9 °C, and BKN012 is a 1,200 ft ceiling.
        const string taf = "TAF LFPG 201100Z 2012/2118 24012KT 9999 SCT030 TEMPO 2014/2018 4000 SHRA BKN012 " +
                           "FM202200 30008KT CAVOK PROB30 TEMPO 2106/2109 BR TX18/2014Z TN09/2105Z";
        Assert.True(Taf.TryParse(taf, out var t, Reference));
        Assert.Equal("LFPG", t!.Station);
        Assert.Equal(new DateTimeOffset(2024, 5, 20, 12, 0, 0, TimeSpan.Zero), t.ValidFrom);
        Assert.Equal(new DateTimeOffset(2024, 5, 21, 18, 0, 0, TimeSpan.Zero), t.ValidTo);
        Assert.Equal(new[] { TafChangeKind.Base, TafChangeKind.Temporary, TafChangeKind.From, TafChangeKind.Probability },
            t.Periods.Select(p => p.Kind).ToArray());
        Assert.Equal(1200, t.Periods[1].CeilingFeet);
        Assert.Equal(new DateTimeOffset(2024, 5, 20, 22, 0, 0, TimeSpan.Zero), t.Periods[2].From);
        Assert.True(t.Periods[2].IsCavok);
        Assert.Equal((30, true), (t.Periods[3].Probability, t.Periods[3].IsTemporary));
        Assert.Equal(new[] { 18, 9 }, t.Temperatures.Select(x => x.Celsius).ToArray());
        Assert.Empty(t.Unparsed);
        Assert.StartsWith("TAF LFPG", t.ToPlainText());

        Assert.True(Taf.TryParse("TAF EGLL 201100Z NIL", out var nil, Reference));
        Assert.True(nil!.IsNil);
    }

    [Fact]
    public void RefusesPlainWords()
    {
        // Free text fails with a null report.
        Assert.False(Metar.TryParse("good morning from the tower", out var m));
        Assert.Null(m);
        Assert.False(Taf.TryParse("good morning from the tower", out _));
        Assert.False(Metar.TryParse("", out _));
        // A station and nothing that makes it an observation.
        Assert.False(Metar.TryParse("LFPG 9999", out _));
    }

    [Fact]
    public void WindComponentsAlongARunway()
    {
        // A 30° difference from runway 270 gives a headwind of 20 × cos 30° ≈ 17.32 kt and a
        // crosswind of 20 × sin 30° = 10 kt. With the 30 kt gust, the crosswind is 15 kt.
        var wind = new Wind { Direction = 300, SpeedKnots = 20, GustKnots = 30 };
        var c = wind.ComponentsFor(270)!.Value;
        Assert.InRange(c.Headwind, 17.31, 17.33);
        Assert.InRange(c.Crosswind, 9.99, 10.01);
        var gust = wind.ComponentsFor(270, useGust: true)!.Value;
        Assert.InRange(gust.Crosswind, 14.99, 15.01);
        // From behind and from the left.
        var tail = new Wind { Direction = 120, SpeedKnots = 10 }.ComponentsFor(270)!.Value;
        // The difference here is 150° the other way, so the headwind is 10 × cos 150° ≈ -8.66 and
        // the crosswind is -5.
        Assert.True(tail.Headwind < 0 && tail.Crosswind < 0);
        Assert.False(wind.IsCalm);
        // A default Wind is calm and prints "calm".
        Assert.Equal("calm", new Wind().ToString());
    }
}
