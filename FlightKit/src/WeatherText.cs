/*
 * Turns parsed METAR, TAF and weather-group objects into English text. Describe(WeatherGroup)
 * builds a phrase from intensity, descriptor and phenomena, and Note then adds vicinity and recent
 * wording. Describe(Metar) and Describe(Taf) write a header line and stop early on NIL reports.
 * Otherwise they append one line for each present field to a StringBuilder, sharing Conditions for
 * wind, visibility, weather, cloud and wind shear; TAF periods are indented by two spaces. Times
 * are formatted with invariant culture and labelled UTC, and the final newline is trimmed from
 * each report.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FlightKit;

internal static class WeatherText
{
    /// <summary>
    /// The last arm is a catch-all, so Duststorm and any unnamed value both give "duststorm".
    /// </summary>
    public static string PhenomenonName(WeatherPhenomenon p) => p switch
    {
        WeatherPhenomenon.Drizzle => "drizzle",
        WeatherPhenomenon.Rain => "rain",
        WeatherPhenomenon.Snow => "snow",
        WeatherPhenomenon.SnowGrains => "snow grains",
        WeatherPhenomenon.IceCrystals => "ice crystals",
        WeatherPhenomenon.IcePellets => "ice pellets",
        WeatherPhenomenon.Hail => "hail",
        WeatherPhenomenon.SmallHail => "small hail",
        WeatherPhenomenon.UnknownPrecipitation => "unknown precipitation",
        WeatherPhenomenon.Mist => "mist",
        WeatherPhenomenon.Fog => "fog",
        WeatherPhenomenon.Smoke => "smoke",
        WeatherPhenomenon.VolcanicAsh => "volcanic ash",
        WeatherPhenomenon.Dust => "dust",
        WeatherPhenomenon.Sand => "sand",
        WeatherPhenomenon.Haze => "haze",
        WeatherPhenomenon.Spray => "spray",
        WeatherPhenomenon.DustWhirls => "dust whirls",
        WeatherPhenomenon.Squalls => "squalls",
        WeatherPhenomenon.FunnelCloud => "funnel cloud",
        WeatherPhenomenon.Sandstorm => "sandstorm",
        _ => "duststorm",
    };

    public static string Describe(WeatherGroup g)
    {
        // Moderate and any other intensity give an empty prefix.
        string prefix = g.Intensity == WeatherIntensity.Light ? "light "
                      : g.Intensity == WeatherIntensity.Heavy ? "heavy " : "";
        string list = string.Join(" and ", g.Phenomena.Select(PhenomenonName));

        // A heavy funnel cloud on its own is worded before the descriptor switch, so any
        // descriptor is dropped in that case; vicinity and recent still apply through Note.
        if (g.Intensity == WeatherIntensity.Heavy && g.Phenomena.Count == 1
            && g.Phenomena[0] == WeatherPhenomenon.FunnelCloud)
        {
            return Note(g, "tornado or waterspout");
        }

        // Example: Light, Showers, [Rain, Snow] gives "light rain and snow showers". Heavy
        // Thunderstorm with no phenomena gives "heavy thunderstorm", and with Rain gives
        // "thunderstorm with heavy rain".
        string body = g.Descriptor switch
        {
            WeatherDescriptor.Thunderstorm => list.Length == 0 ? prefix + "thunderstorm" : "thunderstorm with " + prefix + list,
            WeatherDescriptor.Showers => prefix + (list.Length == 0 ? "showers" : list + " showers"),
            WeatherDescriptor.Freezing => prefix + "freezing " + list,
            WeatherDescriptor.Shallow => "shallow " + list,
            WeatherDescriptor.Partial => "partial " + list,
            WeatherDescriptor.Patches => "patches of " + list,
            WeatherDescriptor.LowDrifting => prefix + "low drifting " + list,
            WeatherDescriptor.Blowing => prefix + "blowing " + list,
            _ => prefix + list,
        };
        // Trim removes the trailing space left when a descriptor such as Shallow or Freezing has
        // an empty phenomena list, so "shallow " becomes "shallow".
        return Note(g, body.Trim());
    }

    /// <summary>
    /// The vicinity suffix is added before the recent prefix, so with both set the result reads
    /// "recent fog in the vicinity".
    /// </summary>
    private static string Note(WeatherGroup g, string s)
    {
        if (g.InVicinity)
        {
            s += " in the vicinity";
        }

        if (g.Recent)
        {
            s = "recent " + s;
        }

        return s;
    }

    /// <summary>
    /// Null prints as "unknown". Other values use day, short month name, four-digit year and
    /// 24-hour time from the value's own clock, with " UTC" appended.
    /// </summary>
    private static string Utc(DateTimeOffset? t) =>
        t == null ? "unknown" : t.Value.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture) + " UTC";

    /// <summary>
    /// Shared by METAR output and each TAF period; indent is written before every line. Wind,
    /// visibility and clouds are each skipped when absent.
    /// </summary>
    private static void Conditions(StringBuilder sb, WeatherConditions c, string indent)
    {
        if (c.Wind != null)
        {
            sb.Append(indent).Append("Wind: ").AppendLine(c.Wind.ToString());
        }

        // CAVOK replaces the visibility line even when a visibility value is set.
        if (c.IsCavok)
        {
            sb.Append(indent).AppendLine("CAVOK: visibility 10 km or more, no significant cloud or weather");
        }
        else if (c.Visibility != null)
        {
            sb.Append(indent).Append("Visibility: ").AppendLine(c.Visibility.ToString());
        }

        if (c.Weather.Count > 0)
        {
            sb.Append(indent).Append("Weather: ").AppendLine(string.Join(", ", c.Weather.Select(w => w.Description)));
        }

        if (c.NoSignificantWeather)
        {
            sb.Append(indent).AppendLine("Weather: no significant weather");
        }

        // Cloud layers take precedence; the sky-clear wording appears only when the layer list is
        // empty and the code is not None.
        if (c.Clouds.Count > 0)
        {
            sb.Append(indent).Append("Clouds: ").AppendLine(string.Join(", ", c.Clouds.Select(x => x.ToString())));
        }
        else if (c.SkyClear != SkyClear.None)
        {
            string sky = c.SkyClear switch
            {
                SkyClear.SkyClear => "sky clear",
                SkyClear.Clear => "no clouds below 12,000 ft",
                SkyClear.NoSignificantCloud => "no significant cloud",
                _ => "no cloud detected",
            };
            sb.Append(indent).Append("Clouds: ").AppendLine(sky);
        }

        if (c.WindShear.Count > 0)
        {
            sb.Append(indent).Append("Wind shear: ").AppendLine(string.Join(", ", c.WindShear));
        }
    }

    /// <summary>
    /// The header is "METAR" or "SPECI" plus the station, with airport name and city appended when
    /// an airport is known.
    /// </summary>
    public static string Describe(Metar m)
    {
        var sb = new StringBuilder();
        Airport? a = m.Airport;
        sb.Append(m.Type == ReportType.Speci ? "SPECI " : "METAR ").Append(m.Station);
        if (a != null)
        {
            sb.Append(" — ").Append(a.Name).Append(", ").Append(a.City);
        }

        sb.AppendLine();

        // A NIL report stops after the header, so no observation fields are printed.
        if (m.IsNil)
        {
            sb.AppendLine("Report missing (NIL)");
            return sb.ToString().TrimEnd();
        }

        sb.Append("Observed: ").Append(Utc(m.ObservedAt));
        if (m.IsAutomatic)
        {
            sb.Append(" (automatic)");
        }

        if (m.IsCorrection)
        {
            sb.Append(" (corrected)");
        }

        sb.AppendLine();

        Conditions(sb, m, "");

        foreach (RunwayVisualRange r in m.RunwayVisualRanges)
        {
            sb.Append("Runway visual range: ").AppendLine(r.ToString());
        }

        if (m.RecentWeather.Count > 0)
        {
            sb.Append("Recent weather: ").AppendLine(string.Join(", ", m.RecentWeather.Select(w => w.Description)));
        }

        if (m.TemperatureC != null)
        {
            sb.Append("Temperature: ").Append(m.TemperatureC.Value.ToString("0", CultureInfo.InvariantCulture)).Append(" °C");
            // Humidity is printed only alongside the dew point; GetValueOrDefault makes a null
            // RelativeHumidity print as 0%.
            if (m.DewPointC != null)
            {
                sb.Append(", dew point ").Append(m.DewPointC.Value.ToString("0", CultureInfo.InvariantCulture))
                  .Append(" °C (humidity ").Append(Math.Round(m.RelativeHumidity.GetValueOrDefault()).ToString(CultureInfo.InvariantCulture)).Append("%)");
            }

            sb.AppendLine();
        }

        if (m.PressureHpa != null)
        {
            // Math.Round rounds halves to even, so 1012.5 hPa prints as 1012. The null-forgiving
            // operator requires PressureInHg to be set whenever PressureHpa is.
            sb.Append("Pressure: ").Append(Math.Round(m.PressureHpa.Value).ToString(CultureInfo.InvariantCulture))
              .Append(" hPa (").Append(m.PressureInHg!.Value.ToString("0.00", CultureInfo.InvariantCulture)).AppendLine(" inHg)");
        }

        if (m.FlightCategory != FlightCategory.Unknown)
        {
            sb.Append("Flight category: ").AppendLine(m.FlightCategory.ToString().ToUpperInvariant());
        }

        if (m.Trend != null)
        {
            // NOSIG is spelled out; any other trend text is printed as given.
            sb.Append("Trend: ").AppendLine(m.Trend == "NOSIG" ? "no significant change expected" : m.Trend);
        }

        if (m.Remarks != null)
        {
            sb.Append("Remarks: ").AppendLine(m.Remarks);
        }

        return sb.ToString().TrimEnd();
    }

    public static string Describe(Taf t)
    {
        var sb = new StringBuilder();
        Airport? a = t.Airport;
        sb.Append("TAF ").Append(t.Station);
        if (a != null)
        {
            sb.Append(" — ").Append(a.Name).Append(", ").Append(a.City);
        }

        sb.AppendLine();

        // As with METAR, NIL ends the output after the header.
        if (t.IsNil)
        {
            sb.AppendLine("Forecast missing (NIL)");
            return sb.ToString().TrimEnd();
        }

        sb.Append("Issued: ").AppendLine(Utc(t.IssuedAt));
        sb.Append("Valid: ").Append(Utc(t.ValidFrom)).Append(" to ").AppendLine(Utc(t.ValidTo));

        // A cancelled TAF still lists its periods and temperatures below this line.
        if (t.IsCancelled)
        {
            sb.AppendLine("Cancelled (CNL)");
        }

        foreach (TafPeriod p in t.Periods)
        {
            sb.AppendLine();
            // The fallback arm covers Probability. For example, Probability 30 with IsTemporary
            // reads "30% chance (temporarily) between … and …". Base periods show no times.
            string label = p.Kind switch
            {
                TafChangeKind.Base => "Initially",
                TafChangeKind.From => "From " + Utc(p.From),
                TafChangeKind.Becoming => "Becoming between " + Utc(p.From) + " and " + Utc(p.To),
                TafChangeKind.Temporary => "Temporarily between " + Utc(p.From) + " and " + Utc(p.To),
                _ => p.Probability + "% chance" + (p.IsTemporary ? " (temporarily)" : "") + " between " + Utc(p.From) + " and " + Utc(p.To),
            };
            sb.AppendLine(label + ":");
            Conditions(sb, p, "  ");
        }

        // Forecast temperatures follow all periods, each on its own line labelled Maximum or
        // Minimum.
        foreach (TafTemperature x in t.Temperatures)
        {
            sb.Append(x.IsMaximum ? "Maximum " : "Minimum ")
              .Append(x.Celsius.ToString(CultureInfo.InvariantCulture)).Append(" °C at ").AppendLine(Utc(x.At));
        }

        // TrimEnd drops the final newline so the text ends on its last field.
        return sb.ToString().TrimEnd();
    }
}
