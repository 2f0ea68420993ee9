using System.Globalization;

namespace FlightKit;

/// <summary>Visual range on an instrument runway, e.g. "R28R/P6000FT/U" or "R28R/0600V1200FT/D".</summary>
public sealed record RunwayVisualRange
{
    /// <summary>
    /// Holds the runway designator as written after the "R", for example "28R".
    /// </summary>
    public string Runway { get; init; } = "";
    /// <summary>The reported value, or the lower end of a variable range.</summary>
    public int Value { get; init; }
    /// <summary>Upper end of a variable range (reported with a "V"); null otherwise.</summary>
    public int? VariableTo { get; init; }
    /// <summary>"ft" or "m".</summary>
    public string Unit { get; init; } = "m";
    /// <summary>
    /// LessThan and MoreThan mark values at the limit of what the sensor reports. ToString prints
    /// them before the number, or MoreThan before the upper end of a variable range.
    /// </summary>
    public bool LessThan { get; init; }
    public bool MoreThan { get; init; }
    /// <summary>Trend code "U", "D" or "N", or null.</summary>
    public char? Trend { get; init; }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder("RWY ").Append(Runway).Append(": ");
        if (LessThan) sb.Append("less than ");
        if (MoreThan && VariableTo is null) sb.Append("more than ");
        // "#,0" with the invariant culture always uses a comma as the thousands separator,
        // whatever the current culture. For example, 6000 renders as "6,000".
        sb.Append(Value.ToString("#,0", CultureInfo.InvariantCulture));
        // For a variable range this prints low-high, as in "600-1,200 ft" or "600 to more than
        // 1,200 ft". The unit is written once, after the upper value.
        if (VariableTo is { } to) sb.Append(MoreThan ? " to more than " : "-").Append(to.ToString("#,0", CultureInfo.InvariantCulture));
        sb.Append(' ').Append(Unit);
        // Any other trend value, or null, adds nothing to the text.
        switch (Trend)
        {
            case 'U': sb.Append(", improving"); break;
            case 'D': sb.Append(", deteriorating"); break;
            case 'N': sb.Append(", no change"); break;
        }
        return sb.ToString();
    }
}

/// <summary>One group of present weather at the reported location.</summary>
public sealed record WeatherGroup
{
    public string Code { get; init; } = "";
    public WeatherIntensity Intensity { get; init; }
    /// <summary>Reported "in the vicinity" ("VC") rather than at the site.</summary>
    public bool InVicinity { get; init; }
    /// <summary>Recent weather ("RE...") rather than current weather.</summary>
    public bool Recent { get; init; }
    public WeatherDescriptor Descriptor { get; init; }
    public IReadOnlyList<WeatherPhenomenon> Phenomena { get; init; } = Array.Empty<WeatherPhenomenon>();

    /// <summary>Plain-English description.</summary>
    public string Description => WeatherText.Describe(this);

    public override string ToString() => Description;
}

/// <summary>A cloud layer or vertical visibility reading.</summary>
public sealed record CloudLayer
{
    public CloudCover Cover { get; init; }
    /// <summary>Cloud base above ground level, in feet; null when not stated.</summary>
    public int? BaseFeet { get; init; }
    public CloudType Type { get; init; }

    /// <summary>Broken, overcast or vertical visibility - the layers that set the ceiling.</summary>
    public bool IsCeiling => Cover is CloudCover.Broken or CloudCover.Overcast or CloudCover.VerticalVisibility;

    public override string ToString()
    {
        // Any cover not listed, including VerticalVisibility, falls to the last wording.
        string cover = Cover switch
        {
            CloudCover.Few => "few",
            CloudCover.Scattered => "scattered",
            CloudCover.Broken => "broken",
            CloudCover.Overcast => "overcast",
            _ => "sky obscured, vertical visibility",
        };
        // When the base is unknown, the cover word stands alone with no "at ... ft".
        string baseText = BaseFeet is { } b ? $" at {b.ToString("#,0", CultureInfo.InvariantCulture)} ft" : "";
        string typeText = Type switch
        {
            CloudType.Cumulonimbus => " (cumulonimbus)",
            CloudType.ToweringCumulus => " (towering cumulus)",
            _ => "",
        };
        return cover + baseText + typeText;
    }
}

/// <summary>Weather reported for an airport - a METAR/SPECI observation or a TAF forecast.</summary>
public abstract class WeatherConditions
{
    public IReadOnlyList<WeatherGroup> Weather { get; internal set; } = Array.Empty<WeatherGroup>();
    public IReadOnlyList<CloudLayer> Clouds { get; internal set; } = Array.Empty<CloudLayer>();
    public IReadOnlyList<string> WindShear { get; internal set; } = Array.Empty<string>();

    /// <summary>
    /// The internal constructors mean reports can only be built by this assembly's parser, not by
    /// callers.
    /// </summary>
    internal WeatherConditions() { }

    /// <summary>
    /// Wind and visibility stay null when the report omits them. FlightCategory treats missing
    /// visibility as unlimited.
    /// </summary>
    public Wind? Wind { get; internal set; }
    public Visibility? Visibility { get; internal set; }
    public bool IsCavok { get; internal set; }
    /// <summary>"NSW": no significant weather is expected.</summary>
    public bool NoSignificantWeather { get; internal set; }
    /// <summary>A clear-sky report ("SKC" or "CLR") in place of cloud layers.</summary>
    public SkyClear SkyClear { get; internal set; }

    /// <summary>The lowest ceiling (broken, overcast or vertical visibility) in feet, or null when there is none.</summary>
    public int? CeilingFeet => Clouds.Where(c => c.IsCeiling && c.BaseFeet is not null).Select(c => c.BaseFeet).Min();

    /// <summary>The flight category this report implies.</summary>
    public FlightCategory FlightCategory
    {
        get
        {
            // Cavok, a clear-sky code or any cloud layer counts as sky information, so a report
            // with no visibility still gets a category from its clouds. A report with neither
            // visibility nor sky information gives Unknown.
            bool sky = IsCavok || SkyClear != SkyClear.None || Clouds.Count > 0;
            if (Visibility is null && !sky) return FlightCategory.Unknown;
            // Missing visibility maps to double.MaxValue, so it never trips a visibility threshold
            // and only the ceiling decides.
            double visMiles = Visibility?.Miles ?? double.MaxValue;
            // With no ceiling layer this is int.MaxValue, so only visibility can lower the
            // category.
            int ceiling = CeilingFeet ?? int.MaxValue;
            // Thresholds are checked from worst to best, so the first match wins. A null ceiling
            // counts as unlimited and a null visibility as unlimited miles. For example, an 800 ft
            // ceiling with 10 miles gives Ifr, and 3,000 ft with 6 miles gives Mvfr because 3000
            // is inclusive.
            if (ceiling < 500 || visMiles < 1) return FlightCategory.Lifr;
            if (ceiling < 1000 || visMiles < 3) return FlightCategory.Ifr;
            if (ceiling <= 3000 || visMiles <= 5) return FlightCategory.Mvfr;
            return FlightCategory.Vfr;
        }
    }
}

/// <summary>A parsed METAR or SPECI observation.</summary>
public sealed class Metar : WeatherConditions
{
    /// <summary>The report as received.</summary>
    public string Raw { get; internal set; } = "";
    /// <summary>The four-letter ICAO station identifier.</summary>
    public string Station { get; internal set; } = "";

    internal Metar() { }

    public ReportType Type { get; internal set; }

    /// <summary>The city, name and country for <see cref="Station"/>, or null when unknown.</summary>
    public Airport? Airport => Airports.Find(Station);

    /// <summary>Time the report was taken, UTC; null when the reading could not be resolved.</summary>
    public DateTimeOffset? ObservedAt { get; internal set; }
    /// <summary>Produced by an automated station.</summary>
    public bool IsAutomatic { get; internal set; }
    /// <summary>A correction (COR).</summary>
    public bool IsCorrection { get; internal set; }
    /// <summary>The report contains nothing but the airport/time header ("NIL").</summary>
    public bool IsNil { get; internal set; }

    public double? TemperatureC { get; internal set; }
    /// <summary>
    /// Celsius to Fahrenheit. For example, 15 °C gives 59 °F and -40 gives -40. This is null
    /// whenever the temperature is null.
    /// </summary>
    public double? TemperatureF => TemperatureC is { } c ? c * 9.0 / 5.0 + 32.0 : null;
    public double? DewPointC { get; internal set; }
    /// <summary>Relative humidity in percent, estimated from temperature and dew point; null when either is missing.</summary>
    public double? RelativeHumidity
    {
        get
        {
            if (TemperatureC is not { } t || DewPointC is not { } d) return null;
            // Magnus formula for saturation vapour pressure over water.
            double rh = 100.0 * Math.Exp(17.625 * d / (243.04 + d)) / Math.Exp(17.625 * t / (243.04 + t));
            // The result is clamped to 0-100 because a dew point above the temperature, or rounded
            // inputs, can push the ratio past 100%.
            return Math.Min(100.0, Math.Max(0.0, rh));
        }
    }
    public double? PressureHpa { get; internal set; }
    /// <summary>Altimeter setting in inches of mercury, converted from hPa.</summary>
    public double? PressureInHg => PressureHpa is { } h ? h / 33.8639 : null;
    /// <summary>The altimeter was reported in inches (an "A2992" group) rather than hPa ("Q1013").</summary>
    public bool PressureReportedInInches { get; internal set; }

    /// <summary>Runway visual ranges.</summary>
    public IReadOnlyList<RunwayVisualRange> RunwayVisualRanges { get; internal set; } = Array.Empty<RunwayVisualRange>();

    /// <summary>Recent significant weather ("RE...").</summary>
    public IReadOnlyList<WeatherGroup> RecentWeather { get; internal set; } = Array.Empty<WeatherGroup>();

    /// <summary>Trend group that follows in the report, if any.</summary>
    public string? Trend { get; internal set; }
    /// <summary>Free-text remarks after the "RMK" marker; null when there are none.</summary>
    public string? Remarks { get; internal set; }

    /// <summary>Groups that did not parse.</summary>
    public IReadOnlyList<string> Unparsed { get; internal set; } = Array.Empty<string>();

    /// <summary>Parses a METAR or SPECI report.  Throws <see cref="FormatException"/> when it can't be judged to be one.</summary>
    public static Metar Parse(string report, DateTime? referenceUtc = null) =>
        WeatherParser.ParseMetar(report, referenceUtc ?? DateTime.UtcNow);

    /// <summary>Parses without throwing.</summary>
    public static bool TryParse(string report, out Metar? metar, DateTime? referenceUtc = null)
    {
        metar = null;
        // Null or blank input returns false before Parse is called.
        if (string.IsNullOrWhiteSpace(report)) return false;
        // Only FormatException is turned into false. Any other exception from parsing still
        // propagates to the caller.
        try { metar = Parse(report, referenceUtc); return true; } catch (FormatException) { return false; }
    }

    /// <summary>Plain-English rendering of the observation.</summary>
    public string ToPlainText() => WeatherText.Describe(this);
}

/// <summary>One period of a TAF (the base forecast, or a change group).</summary>
public sealed class TafPeriod : WeatherConditions
{
    internal TafPeriod() { }

    /// <summary>The base forecast or the group that introduced this period.</summary>
    public TafChangeKind Kind { get; internal set; }
    /// <summary>The probability of a "PROB30"/"PROB40" change group, null otherwise.</summary>
    public int? Probability { get; internal set; }
    /// <summary>The conditions hold only temporarily.</summary>
    public bool IsTemporary { get; internal set; }
    /// <summary>Start of the period (UTC).</summary>
    public DateTimeOffset? From { get; internal set; }
    /// <summary>End of the period (UTC).</summary>
    public DateTimeOffset? To { get; internal set; }
    /// <summary>The change group as transmitted.</summary>
    public string Raw { get; internal set; } = "";
}

/// <summary>A "TX" or "TN" forecast temperature extreme.</summary>
public sealed record TafTemperature
{
    /// <summary>True for a maximum ("TX"), false for a minimum ("TN").</summary>
    public bool IsMaximum { get; init; }
    public int Celsius { get; init; }
    /// <summary>The day and hour the extreme is forecast (UTC), or null if it could not be resolved.</summary>
    public DateTimeOffset? At { get; init; }
}

/// <summary>A parsed Terminal Aerodrome Forecast.</summary>
public sealed class Taf
{
    /// <summary>The forecast as received.</summary>
    public string Raw { get; internal set; } = "";
    /// <summary>The four-letter ICAO station identifier.</summary>
    public string Station { get; internal set; } = "";

    internal Taf() { }

    /// <summary>The city, name and country for <see cref="Station"/>, or null when unknown.</summary>
    public Airport? Airport => Airports.Find(Station);

    /// <summary>Time the forecast was issued (UTC), or null when it could not be resolved.</summary>
    public DateTimeOffset? IssuedAt { get; internal set; }
    /// <summary>Start of the forecast's validity period.</summary>
    public DateTimeOffset? ValidFrom { get; internal set; }
    /// <summary>End of the forecast's validity period.</summary>
    public DateTimeOffset? ValidTo { get; internal set; }

    public bool IsAmended { get; internal set; }
    public bool IsCorrected { get; internal set; }
    public bool IsCancelled { get; internal set; }
    /// <summary>"TAF NIL" - no forecast is available.</summary>
    public bool IsNil { get; internal set; }

    /// <summary>The base forecast followed by each change group, in order.</summary>
    public IReadOnlyList<TafPeriod> Periods { get; internal set; } = Array.Empty<TafPeriod>();

    /// <summary>Forecast maximum ("TX") and minimum ("TN") temperatures.</summary>
    public IReadOnlyList<TafTemperature> Temperatures { get; internal set; } = Array.Empty<TafTemperature>();

    /// <summary>Free-text remarks after the "RMK" marker; null when there are none.</summary>
    public string? Remarks { get; internal set; }

    /// <summary>Groups that did not parse.</summary>
    public IReadOnlyList<string> Unparsed { get; internal set; } = Array.Empty<string>();

    /// <summary>Parses a TAF.  Throws <see cref="FormatException"/> when it can't be judged to be one.</summary>
    public static Taf Parse(string forecast, DateTime? referenceUtc = null) =>
        WeatherParser.ParseTaf(forecast, referenceUtc ?? DateTime.UtcNow);

    /// <summary>
    /// This is the non-throwing form of Parse. On failure it returns false and leaves taf null.
    /// </summary>
    public static bool TryParse(string forecast, out Taf? taf, DateTime? referenceUtc = null)
    {
        taf = null;
        // Null or blank input is rejected up front.
        if (string.IsNullOrWhiteSpace(forecast)) return false;
        // Only FormatException maps to false, and any other exception escapes.
        try { taf = Parse(forecast, referenceUtc); return true; } catch (FormatException) { return false; }
    }

    /// <summary>Plain-English rendering of the forecast.</summary>
    public string ToPlainText() => WeatherText.Describe(this);
}
