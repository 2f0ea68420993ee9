using System.Text;

namespace FlightKit;

/// <summary>An airport from the bundled catalog.</summary>
public sealed record Airport
{
    /// <summary>ICAO four-letter code, for example <c>MYNN</c>. Always present.</summary>
    public required string Icao { get; init; }

    /// <summary>IATA three-letter code, for example <c>NAS</c>. The empty string when the airport has none.</summary>
    public required string Iata { get; init; }

    public required string Name { get; init; }
    public required string City { get; init; }

    /// <summary>Region or state code as recorded, for example <c>US-CA</c>. May be empty.</summary>
    public required string Region { get; init; }

    /// <summary>ISO 3166-1 alpha-2 code of the country, for example <c>US</c>. See <see cref="Country"/> for the name.</summary>
    public required string CountryCode { get; init; }

    /// <summary>Elevation in feet.</summary>
    public required int ElevationFeet { get; init; }
    public required double Latitude { get; init; }
    public required double Longitude { get; init; }

    /// <summary>IANA time zone identifier, for example <c>America/Los_Angeles</c>. May be empty.</summary>
    public required string TimeZoneId { get; init; }

    /// <summary>The country name, for example <c>United States</c>.</summary>
    public string Country => Countries.Name(CountryCode);

    /// <summary>The preferred short code: the IATA code when there is one, otherwise the ICAO code.</summary>
    public string Code => Iata.Length > 0 ? Iata : Icao;

    /// <summary>Elevation in metres.</summary>
    public double ElevationMeters => ElevationFeet * 0.3048;

    /// <summary>The airport's time zone, or <c>null</c> when the catalog has none for it.</summary>
    public TimeZoneInfo? TimeZone => TimeZones.Find(TimeZoneId);

    /// <summary>Converts a UTC instant <paramref name="instant"/> to local time at this airport, honouring daylight saving as of that instant. Returns UTC when there is no time zone.</summary>
    public DateTimeOffset ToLocalTime(DateTimeOffset instant)
        => TimeZone is { } zone ? TimeZoneInfo.ConvertTime(instant, zone) : instant.ToUniversalTime();

    /// <summary>The zone's UTC offset at <paramref name="instant"/>, or zero when there is no time zone.</summary>
    public TimeSpan UtcOffset(DateTimeOffset instant)
        => TimeZone?.GetUtcOffset(instant) ?? TimeSpan.Zero;

    public override string ToString() => $"{Code} · {Name}, {City}, {Country}";
}

/// <summary>Static accessors over the bundled airport catalog.</summary>
public static class Airports
{
    /// <summary>
    /// The catalog is read on first use of any member below; Lazy's default mode makes concurrent
    /// first calls share one load.
    /// </summary>
    private static readonly Lazy<Catalog> Data = new(Catalog.Load);

    /// <summary>Every airport in the catalog.</summary>
    public static IReadOnlyList<Airport> All => Data.Value.All;

    /// <summary>Every airport that has an IATA code.</summary>
    public static IReadOnlyList<Airport> WithIata => Data.Value.WithIata;

    /// <summary>Looks up an airport by IATA or ICAO code, exactly and case-insensitively. Returns <c>null</c> when unknown.</summary>
    public static Airport? Find(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        string key = code.Trim().ToUpperInvariant();
        var data = Data.Value;
        // Length picks the index: a three-letter key is looked up only as IATA and a four-letter
        // key only as ICAO, so "NAS" never matches an ICAO code.
        if (key.Length == 3 && data.ByIata.TryGetValue(key, out var byIata)) return byIata;
        if (key.Length == 4 && data.ByIcao.TryGetValue(key, out var byIcao)) return byIcao;
        return null;
    }

    /// <summary>Looks up an airport by IATA or ICAO code.</summary>
    /// <exception cref="KeyNotFoundException">Thrown when the code is unknown.</exception>
    public static Airport Get(string code) => Find(code) ?? throw new KeyNotFoundException("Unknown airport code: " + code);

    private static readonly string[] MajorList = ["ATL", "DFW", "DEN", "ORD", "DXB", "LAX", "IST", "LHR", "DEL", "HND", "CDG", "JFK", "AMS", "FRA", "MAD", "CAN", "PEK", "PVG", "SIN", "ICN", "BKK", "LAS", "MCO", "MIA", "CLT", "SEA", "EWR", "SFO", "PHX", "IAH", "BOS", "FLL", "MSP", "DTW", "PHL", "LGA", "BWI", "SLC", "DCA", "IAD", "SAN", "TPA", "BNA", "AUS", "HNL", "YYZ", "YVR", "YUL", "MEX", "CUN", "GRU", "GIG", "BOG", "LIM", "SCL", "EZE", "PTY", "DOH", "AUH", "JED", "RUH", "CAI", "JNB", "CPT", "ADD", "NBO", "LOS", "CMN", "BOM", "BLR", "MAA", "HYD", "CCU", "KUL", "CGK", "MNL", "HKG", "TPE", "NRT", "KIX", "SYD", "MEL", "BNE", "AKL", "PER", "SZX", "CTU", "KMG", "XIY", "CKG", "HGH", "SGN", "HAN", "DPS", "BCN", "FCO", "MUC", "LGW", "ORY", "ZRH", "VIE", "CPH", "OSL", "ARN", "HEL", "DUB", "BRU", "LIS", "MXP", "ATH", "WAW", "PRG", "BUD", "SVO", "DME", "LED", "MAN", "EDI", "STN", "GVA", "NCE", "HAM", "DUS", "TXL", "BER", "OPO", "AGP", "PMI", "LIN", "SAW", "AYT", "KEF"];
    /// <summary>
    /// Maps each code to its position in the list, so a lower index means a busier airport; Score
    /// turns that into a bonus.
    /// </summary>
    private static readonly Dictionary<string, int> Major = MajorList.Select((code, index) => (code, index)).ToDictionary(x => x.code, x => x.index, StringComparer.Ordinal);

    /// <summary>
    /// Searches every airport by name, city, region, country and code. Scored so that an exact
    /// IATA code, then a match at the start of a word, outrank loose substring hits, and
    /// airports people actually fly from rank above obscure ones. Empty when nothing matches.
    /// </summary>
    public static IReadOnlyList<Airport> Search(string query, int maxResults = 20)
    {
        if (string.IsNullOrWhiteSpace(query) || maxResults <= 0) return [];
        string q = Normalize(query);
        if (q.Length == 0) return [];
        // Exact code matching uses the trimmed raw query, not the normalized one, so "lax " still
        // hits LAX at 1000.
        string upperQuery = query.Trim().ToUpperInvariant();
        var data = Data.Value;

        var scored = new List<(Airport airport, int score)>();
        for (int i = 0; i < data.All.Count; i++)
        {
            var a = data.All[i];
            // Keys is filled in step with All, so index i gives this airport's search key.
            int score = Score(a, data.Keys[i], q, upperQuery);
            if (score > 0) scored.Add((a, score));
        }
        // Ties fall back to IATA airports first, then name in ordinal order, which keeps results
        // stable between calls.
        return scored
            .OrderByDescending(s => s.score)
            .ThenBy(s => s.airport.Iata.Length == 0 ? 1 : 0)
            .ThenBy(s => s.airport.Name, StringComparer.Ordinal)
            .Take(maxResults)
            .Select(s => s.airport)
            .ToList();
    }

    /// <summary>
    /// Returns zero for no match; positive scores bands 1000, 950, 700, 500, 350 and 200 keep match
    /// kind dominant, since the weight tops out at 145.
    /// </summary>
    private static int Score(Airport a, string key, string q, string upperQuery)
    {
        // Exact code is unambiguous.
        if (upperQuery.Length == 3 && a.Iata == upperQuery) return 1000;
        if (upperQuery.Length == 4 && a.Icao == upperQuery) return 950;
        // The query is lower-case and the key is lower-case too, so an ordinal search suffices.
        if (key.IndexOf(q, StringComparison.Ordinal) < 0) return 0;

        // Weight the airport by how much it matters, so the airport people fly from outranks an obscure one.
        int weight = (a.Iata.Length > 0 ? 40 : 0)
            + (Major.TryGetValue(a.Iata, out int rank) ? 60 + Math.Max(0, 30 - rank / 4) : 0)
            + (a.Name.IndexOf("International", StringComparison.OrdinalIgnoreCase) >= 0 ? 15 : 0);

        // Key fields are bounded by "|", so this only matches a field equal to the whole query,
        // for example "|paris|".
        if (key.IndexOf("|" + q + "|", StringComparison.Ordinal) >= 0) return 700 + weight;   // a whole field is exactly the query
        if (key.IndexOf("|" + q, StringComparison.Ordinal) >= 0) return 500 + weight;         // a field begins with the query
        if (key.IndexOf(" " + q, StringComparison.Ordinal) >= 0) return 350 + weight;         // a word begins with the query
        // Loose substring hits need at least three characters, so "a" or "to" alone returns only
        // field and word starts.
        if (q.Length >= 3 && key.IndexOf(q, StringComparison.Ordinal) >= 0) return 200 + weight;
        return 0;
    }

    /// <summary>
    /// All airports in the country, largest airports first (airports with an IATA code ahead
    /// of the rest), then by city. <paramref name="countryCode"/> is an ISO alpha-2 code.
    /// </summary>
    public static IReadOnlyList<Airport> InCountry(string countryCode)
    {
        // A null code becomes the empty string; catalog codes are compared upper-case, so "us"
        // works.
        string code = (countryCode ?? "").Trim().ToUpperInvariant();
        return Data.Value.All.Where(a => a.CountryCode == code)
            .OrderBy(a => a.Iata.Length == 0 ? 1 : 0)
            .ThenBy(a => a.City, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The <paramref name="count"/> nearest airports to a point, nearest first. By default they
    /// must have an IATA code, so the results are usable as departure and arrival choices; pass
    /// <c>iataOnly: false</c> to include every airport.
    /// </summary>
    public static IReadOnlyList<Airport> Nearest(double latitude, double longitude, int count = 5, bool iataOnly = true)
    {
        var pool = iataOnly ? Data.Value.WithIata : Data.Value.All;
        // Every airport in the pool is measured and sorted, so each call costs a full sort of the
        // pool.
        return pool.Select(a => (airport: a, distance: Geo.DistanceKm(latitude, longitude, a.Latitude, a.Longitude)))
            .OrderBy(x => x.distance)
            .Take(Math.Max(0, count))
            .Select(x => x.airport)
            .ToList();
    }

    /// <summary>
    /// Produces lower-case letters and digits separated by single spaces, so "Saint-Denis /
    /// Réunion" becomes "saint denis reunion"; never contains "|", which the search key uses as a
    /// separator.
    /// </summary>
    internal static string Normalize(string text)
    {
        // Fold accents and drop any other combining marks, so "São" becomes "Sao".
        string decomposed = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        bool space = false;
        foreach (char c in decomposed)
        {
            if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c)) { sb.Append(char.ToLowerInvariant(c)); space = false; }
            else if (!space && sb.Length > 0) { sb.Append(' '); space = true; }
        }
        // Only a trailing space can remain here; Trim removes it.
        return sb.ToString().Trim();
    }

    private sealed class Catalog
    {
        public List<Airport> All = [];
        public List<Airport> WithIata = [];
        public List<string> Keys = [];
        public Dictionary<string, Airport> ByIata = new(StringComparer.Ordinal);
        public Dictionary<string, Airport> ByIcao = new(StringComparer.Ordinal);

        public static Catalog Load()
        {
            var catalog = new Catalog();
            using var raw = Resources.Open("airports.txt.gz");
            using var gzip = new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var f = line.Split('|');
                // Lines with fewer than ten fields are skipped; a malformed latitude or longitude
                // still throws, while a bad elevation becomes zero.
                if (f.Length < 10) continue;
                var airport = new Airport
                {
                    Icao = f[0],
                    Iata = f[1],
                    Name = f[2],
                    City = f[3],
                    Region = f[4],
                    CountryCode = f[5],
                    ElevationFeet = int.TryParse(f[6], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int elevation) ? elevation : 0,
                    Latitude = double.Parse(f[7], System.Globalization.CultureInfo.InvariantCulture),
                    Longitude = double.Parse(f[8], System.Globalization.CultureInfo.InvariantCulture),
                    TimeZoneId = f[9],
                };
                catalog.All.Add(airport);
                // Fields are wrapped in "|" on both sides so Score can match whole fields and
                // field starts; the Iata part is empty when there is no code.
                catalog.Keys.Add("|" + Normalize(airport.City) + "|" + Normalize(airport.Name) + "|" + Normalize(Countries.Name(airport.CountryCode)) + "|" + Normalize(airport.Region) + "|" + airport.Iata.ToLowerInvariant() + "|" + airport.Icao.ToLowerInvariant() + "|");
                // A later line with the same code replaces the earlier one in the index, though
                // both stay in All.
                catalog.ByIcao[airport.Icao] = airport;
                // Only exact three-letter codes count as IATA here, so WithIata and ByIata may
                // omit airports whose Iata is non-empty but another length.
                if (airport.Iata.Length == 3)
                {
                    catalog.WithIata.Add(airport);
                    catalog.ByIata[airport.Iata] = airport;
                }
            }
            return catalog;
        }
    }
}
