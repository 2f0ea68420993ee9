/*
 * Turns METAR and TAF text into report objects in one pass over upper-cased tokens, with a shared
 * index that each step advances. ParseMetar and ParseTaf read their header keywords and station
 * and resolve day-of-month times through Resolve. They then pass each token they do not handle
 * themselves to a ConditionsBuilder, whose TryConsume moves the index by ref and whose ApplyTo
 * copies the gathered conditions onto the report or period. ParseTaf keeps one builder per period
 * and swaps it at each change group through a local Close. After the loop, each base and FROM
 * period is given its end time.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace FlightKit;

/// <summary>
/// Parser for METAR (routine and special, including RMK groups) and TAF (routine, AMD, COR,
/// NIL, CNL): ICAO 4444 code plus the common US encodings (SM visibility, inHg QnH). Day-only TAF
/// times are resolved against the supplied UTC reference. Anything not recognized is collected in
/// the report's <c>Unparsed</c> list rather than rejected, with one exception: a string that is
/// not a METAR at all (no station, or neither time nor wind) makes <see cref="ParseMetar"/> throw.
/// </summary>
internal static class WeatherParser
{
    /// <summary>
    /// Matches tokens shaped like a slash-separated year/month/day or an hour:minute time with
    /// optional seconds; SkipDateLines skips such tokens at the start, which keeps them out of Raw
    /// and the header checks.
    /// </summary>
    private static readonly Regex DateLine = new(@"^\d{4}/\d{2}/\d{2}$|^\d{1,2}:\d{2}(:\d{2})?$", RegexOptions.Compiled);
    private static readonly Regex StationRx = new(@"^[A-Z][A-Z0-9]{3}$", RegexOptions.Compiled);
    /// <summary>
    /// Day, hour and minute of a ddhhmmZ group, used for the METAR observation time and the TAF
    /// issuance time.
    /// </summary>
    private static readonly Regex TimeRx = new(@"^(\d{2})(\d{2})(\d{2})Z$", RegexOptions.Compiled);
    /// <summary>
    /// Groups are direction (three digits, VRB or ///), speed (two or three digits, or // when
    /// missing), optional gust after G, and unit. Example: 24015G25KT gives direction 240, speed
    /// 15, gust 25, unit KT.
    /// </summary>
    private static readonly Regex WindRx = new(@"^(\d{3}|VRB|///)(\d{2,3}|//)(?:G(\d{2,3}))?(KT|MPS|KMH)$", RegexOptions.Compiled);
    private static readonly Regex WindVarRx = new(@"^(\d{3})V(\d{3})$", RegexOptions.Compiled);
    /// <summary>
    /// A four-digit metre visibility with optional NDV; TryConsume treats 9999 and 0000 specially.
    /// </summary>
    private static readonly Regex VisMetersRx = new(@"^(\d{4})(NDV)?$", RegexOptions.Compiled);
    /// <summary>
    /// Minimum visibility with an eight-point direction, such as 1500SW; TryConsume accepts it only
    /// after a main visibility.
    /// </summary>
    private static readonly Regex VisMinRx = new(@"^(\d{4})(N|NE|E|SE|S|SW|W|NW)$", RegexOptions.Compiled);
    /// <summary>
    /// The whole number and the fraction are both optional, so a bare SM or PSM also matches;
    /// TryConsume rejects those by requiring group 2 or 3.
    /// </summary>
    private static readonly Regex VisMilesRx = new(@"^([PM])?(\d{1,2})?(?:(\d{1,2})/(\d{1,2}))?SM$", RegexOptions.Compiled);
    /// <summary>
    /// Together with FractionSmRx this detects miles split over two tokens, such as 1 followed by
    /// 1/2SM.
    /// </summary>
    private static readonly Regex WholeRx = new(@"^\d$", RegexOptions.Compiled);
    private static readonly Regex FractionSmRx = new(@"^\d/\d{1,2}SM$", RegexOptions.Compiled);
    /// <summary>
    /// Groups are runway (two digits, optional L, C or R), P/M prefix, value, optional V with its
    /// own prefix and upper value, FT, and a U, D or N trend with optional slash.
    /// </summary>
    private static readonly Regex RvrRx = new(@"^R(\d{2}[LCR]?)/([PM])?(\d{4})(?:V([PM])?(\d{4}))?(FT)?(?:/?([UDN]))?$", RegexOptions.Compiled);
    /// <summary>
    /// Every group is optional, so RE, VC or a bare minus also match; TryWeather rejects a match
    /// with neither descriptor nor phenomenon. Phenomena are any number of two-letter codes in
    /// sequence.
    /// </summary>
    private static readonly Regex WeatherRx = new(@"^(RE)?([-+]|VC)?(MI|PR|BC|DR|BL|SH|TS|FZ)?((?:DZ|RA|SN|SG|IC|PL|GR|GS|UP|BR|FG|FU|VA|DU|SA|HZ|PY|PO|SQ|FC|SS|DS)*)$", RegexOptions.Compiled);
    /// <summary>
    /// The base is in hundreds of feet, or /// when unknown; the suffix gives CB, TCU or an unknown
    /// type.
    /// </summary>
    private static readonly Regex CloudRx = new(@"^(FEW|SCT|BKN|OVC|VV)(\d{3}|///)(CB|TCU|///)?$", RegexOptions.Compiled);
    /// <summary>
    /// A six-slash cloud group with optional type, which TryConsume consumes without adding a
    /// layer.
    /// </summary>
    private static readonly Regex MissingCloudRx = new(@"^/{6}(CB|TCU|///)?$", RegexOptions.Compiled);
    /// <summary>
    /// The dew point may be absent, so 12/ parses with a null dew point; M marks a negative value.
    /// </summary>
    private static readonly Regex TempRx = new(@"^(M?\d{2}|//)/(M?\d{2}|//)?$", RegexOptions.Compiled);
    /// <summary>
    /// Four digits in hectopascals, or //// when missing.
    /// </summary>
    private static readonly Regex QnhRx = new(@"^Q(\d{4}|////)$", RegexOptions.Compiled);
    /// <summary>
    /// Altimeter setting in hundredths of inches of mercury, or //// when missing.
    /// </summary>
    private static readonly Regex AltRx = new(@"^A(\d{4}|////)$", RegexOptions.Compiled);
    /// <summary>
    /// TAF wind shear: height in hundreds of feet, then direction and speed, such as WS020/24045KT.
    /// </summary>
    private static readonly Regex WsTafRx = new(@"^WS\d{3}/\d{5,6}KT$", RegexOptions.Compiled);

    /// <summary>
    /// Start day-hour and end day-hour, such as 1512/1618.
    /// </summary>
    private static readonly Regex ValidityRx = new(@"^(\d{2})(\d{2})/(\d{2})(\d{2})$", RegexOptions.Compiled);
    /// <summary>
    /// FROM group with day, hour and minute, such as FM151800.
    /// </summary>
    private static readonly Regex FmRx = new(@"^FM(\d{2})(\d{2})(\d{2})$", RegexOptions.Compiled);
    private static readonly Regex ProbRx = new(@"^PROB(\d{2})$", RegexOptions.Compiled);
    /// <summary>
    /// X for maximum or N for minimum, value with optional M for minus, then day and hour, such as
    /// TX25/1514Z or TNM03/1606Z.
    /// </summary>
    private static readonly Regex TxTnRx = new(@"^T([XN])(M?\d{1,2})/(\d{2})(\d{2})Z$", RegexOptions.Compiled);

    /// <summary>
    /// Keys are exactly the descriptor alternatives in WeatherRx, so the lookup in TryWeather
    /// cannot miss for a matched token.
    /// </summary>
    private static readonly Dictionary<string, WeatherDescriptor> Descriptors = new()
    {
        ["MI"] = WeatherDescriptor.Shallow,
        ["PR"] = WeatherDescriptor.Partial,
        ["BC"] = WeatherDescriptor.Patches,
        ["DR"] = WeatherDescriptor.LowDrifting,
        ["BL"] = WeatherDescriptor.Blowing,
        ["SH"] = WeatherDescriptor.Showers,
        ["TS"] = WeatherDescriptor.Thunderstorm,
        ["FZ"] = WeatherDescriptor.Freezing,
    };

    /// <summary>
    /// Keys match the phenomenon alternatives in WeatherRx one for one, so the two-letter lookups
    /// in TryWeather cannot fail.
    /// </summary>
    private static readonly Dictionary<string, WeatherPhenomenon> Phenomena = new()
    {
        ["DZ"] = WeatherPhenomenon.Drizzle,
        ["RA"] = WeatherPhenomenon.Rain,
        ["SN"] = WeatherPhenomenon.Snow,
        ["SG"] = WeatherPhenomenon.SnowGrains,
        ["IC"] = WeatherPhenomenon.IceCrystals,
        ["PL"] = WeatherPhenomenon.IcePellets,
        ["GR"] = WeatherPhenomenon.Hail,
        ["GS"] = WeatherPhenomenon.SmallHail,
        ["UP"] = WeatherPhenomenon.UnknownPrecipitation,
        ["BR"] = WeatherPhenomenon.Mist,
        ["FG"] = WeatherPhenomenon.Fog,
        ["FU"] = WeatherPhenomenon.Smoke,
        ["VA"] = WeatherPhenomenon.VolcanicAsh,
        ["DU"] = WeatherPhenomenon.Dust,
        ["SA"] = WeatherPhenomenon.Sand,
        ["HZ"] = WeatherPhenomenon.Haze,
        ["PY"] = WeatherPhenomenon.Spray,
        ["PO"] = WeatherPhenomenon.DustWhirls,
        ["SQ"] = WeatherPhenomenon.Squalls,
        ["FC"] = WeatherPhenomenon.FunnelCloud,
        ["SS"] = WeatherPhenomenon.Sandstorm,
        ["DS"] = WeatherPhenomenon.Duststorm,
    };

    // ---- METAR -------------------------------------------------------------

    /// <param name="referenceUtc"> The UTC moment used to resolve the day-of-month in the observation
    /// time (the report itself carries only the day). </param>
    public static Metar ParseMetar(string report, DateTime referenceUtc)
    {
        // Tokens are upper-cased with '=' removed, so the keyword checks below are exact ordinal
        // comparisons.
        List<string> tokens = Tokenize(report);
        int i = SkipDateLines(tokens, 0);
        // Raw is rebuilt from the tokens, so it is upper case, single-spaced and free of '=' and
        // of skipped date lines.
        var m = new Metar { Raw = string.Join(" ", tokens.Skip(i)) };
        // The type keyword is optional; without it m.Type keeps its default.
        if (i < tokens.Count && (tokens[i] == "METAR" || tokens[i] == "SPECI"))
        {
            m.Type = tokens[i] == "SPECI" ? ReportType.Speci : ReportType.Metar;
            i++;
        }
        // AMD counts as a correction here, and these keywords may repeat any number of times
        // before the station.
        while (i < tokens.Count && (tokens[i] == "COR" || tokens[i] == "AMD"))
        {
            m.IsCorrection = true;
            i++;
        }
        // An empty string yields no tokens and fails here before anything else is parsed.
        if (i >= tokens.Count || !StationRx.IsMatch(tokens[i]))
        {
            throw new FormatException("Not a METAR: expected a four-letter ICAO station code.");
        }
        m.Station = tokens[i++];
        bool hasTime = false;
        // The time group is optional; hasTime becomes true even when Resolve returns null for
        // out-of-range fields, so such a report is not rejected below.
        if (i < tokens.Count)
        {
            Match t = TimeRx.Match(tokens[i]);
            if (t.Success)
            {
                m.ObservedAt = Resolve(Int(t.Groups[1].Value), Int(t.Groups[2].Value), Int(t.Groups[3].Value), referenceUtc);
                hasTime = true;
                i++;
            }
        }
        var cond = new ConditionsBuilder();
        var rvr = new List<RunwayVisualRange>();
        var recent = new List<WeatherGroup>();
        var unparsed = new List<string>();
        // Check order matters: remarks and trend end the body, RVR and recent-weather tokens are
        // claimed before the builder sees them, and temperature and pressure are matched before
        // the general conditions.
        while (i < tokens.Count)
        {
            string tok = tokens[i];
            if (tok == "RMK")
            {
                // Remarks are all tokens after RMK, or null when RMK is the last token.
                m.Remarks = Rest(tokens, i + 1);
                break;
            }
            // The trend takes the keyword and every token up to RMK or the end. Example: NOSIG RMK
            // AO2 gives trend NOSIG; the loop then restarts at RMK and stores AO2 as remarks.
            if (tok == "NOSIG" || tok == "BECMG" || tok == "TEMPO")
            {
                int rmk = tokens.IndexOf("RMK", i);
                m.Trend = string.Join(" ", tokens.Skip(i).Take((rmk < 0 ? tokens.Count : rmk) - i));
                if (rmk < 0)
                {
                    break;
                }
                i = rmk;
                continue;
            }
            if (tok == "AUTO")
            {
                m.IsAutomatic = true;
                i++;
                continue;
            }
            // Correction markers after the station set the same flag as COR or AMD before it.
            if (tok == "COR" || tok == "CCA" || tok == "CCB")
            {
                m.IsCorrection = true;
                i++;
                continue;
            }
            if (tok == "NIL")
            {
                m.IsNil = true;
                i++;
                continue;
            }
            Match r = RvrRx.Match(tok);
            if (r.Success)
            {
                // MoreThan comes from a P on either the value or the upper bound, LessThan only
                // from an M on the value. Example: R06L/0800V1200FT/U gives runway 06L, value 800,
                // variable to 1200, unit ft, trend U.
                rvr.Add(new RunwayVisualRange
                {
                    Runway = r.Groups[1].Value,
                    LessThan = r.Groups[2].Value == "M",
                    MoreThan = r.Groups[2].Value == "P" || r.Groups[4].Value == "P",
                    Value = Int(r.Groups[3].Value),
                    VariableTo = r.Groups[5].Success ? Int(r.Groups[5].Value) : null,
                    Unit = r.Groups[6].Success ? "ft" : "m",
                    Trend = r.Groups[7].Success ? r.Groups[7].Value[0] : null,
                });
                i++;
                continue;
            }
            // Length > 2 keeps a bare RE from counting; an RE token that TryWeather rejects falls
            // through to the later checks.
            if (tok.StartsWith("RE", StringComparison.Ordinal) && tok.Length > 2 && TryWeather(tok, out WeatherGroup? recentGroup))
            {
                recent.Add(recentGroup!);
                i++;
                continue;
            }
            // Example: M05/M10 gives -5 and -10 °C; // on either side leaves that value null.
            Match temp = TempRx.Match(tok);
            if (temp.Success)
            {
                m.TemperatureC = Temperature(temp.Groups[1].Value);
                m.DewPointC = temp.Groups[2].Success ? Temperature(temp.Groups[2].Value) : null;
                i++;
                continue;
            }
            Match q = QnhRx.Match(tok);
            if (q.Success)
            {
                // //// marks a missing pressure and leaves PressureHpa unset.
                if (q.Groups[1].Value != "////")
                {
                    m.PressureHpa = Int(q.Groups[1].Value);
                }
                i++;
                continue;
            }
            Match a = AltRx.Match(tok);
            if (a.Success)
            {
                if (a.Groups[1].Value != "////")
                {
                    // Converts inches of mercury to hectopascals. Example: A2992 gives 29.92 ×
                    // 33.8639 ≈ 1013.2 hPa.
                    m.PressureHpa = Int(a.Groups[1].Value) / 100.0 * 33.8639;
                    m.PressureReportedInInches = true;
                }
                i++;
                continue;
            }
            // TryConsume advances i itself, sometimes by more than one, so the loop adds no
            // increment of its own.
            if (cond.TryConsume(tokens, ref i))
            {
                continue;
            }
            // Tokens made only of slashes mark missing groups and are dropped without being
            // recorded.
            if (tok.Trim('/').Length > 0)
            {
                unparsed.Add(tok);
            }
            i++;
        }
        // Runs once after the loop, when every condition token has been seen by the builder.
        cond.ApplyTo(m);
        m.RunwayVisualRanges = rvr;
        m.RecentWeather = recent;
        m.Unparsed = unparsed;

        // A string with neither time nor wind is not a METAR at all.
        if (!hasTime && m.Wind is null && !m.IsNil)
        {
            // NIL exempts a report from this check, so a station followed only by NIL is returned
            // with no time or wind.
            throw new FormatException("Not a METAR: no observation time or wind group found.");
        }
        return m;
    }

    // ---- TAF ---------------------------------------------------------------

    /// <param name="referenceUtc"> The UTC moment used to resolve day-of-month validity bounds and the
    /// issuance time. </param>
    public static Taf ParseTaf(string forecast, DateTime referenceUtc)
    {
        List<string> tokens = Tokenize(forecast);
        int i = SkipDateLines(tokens, 0);
        var taf = new Taf { Raw = string.Join(" ", tokens.Skip(i)) };
        bool hasTafKeyword = false;
        // TAF, AMD, COR and RTD may come in any order and number; RTD sets the same flag as COR.
        while (i < tokens.Count && (tokens[i] == "TAF" || tokens[i] == "AMD" || tokens[i] == "COR" || tokens[i] == "RTD"))
        {
            if (tokens[i] == "TAF")
            {
                hasTafKeyword = true;
            }
            if (tokens[i] == "AMD")
            {
                taf.IsAmended = true;
            }
            if (tokens[i] == "COR" || tokens[i] == "RTD")
            {
                taf.IsCorrected = true;
            }
            i++;
        }
        if (i >= tokens.Count || !StationRx.IsMatch(tokens[i]))
        {
            throw new FormatException("Not a TAF: expected a four-letter ICAO station code.");
        }
        taf.Station = tokens[i++];
        // Once the issuance time resolves, it replaces the caller's reference for every later
        // validity, FROM and TX/TN resolution.
        DateTime reference = referenceUtc;
        if (i < tokens.Count)
        {
            Match ddhhmm = TimeRx.Match(tokens[i]);
            if (ddhhmm.Success)
            {
                taf.IssuedAt = Resolve(Int(ddhhmm.Groups[1].Value), Int(ddhhmm.Groups[2].Value), Int(ddhhmm.Groups[3].Value), referenceUtc);
                if (taf.IssuedAt is not null)
                {
                    reference = taf.IssuedAt.Value.UtcDateTime;
                }
                i++;
            }
        }
        // NIL straight after the header returns early, so Periods, Temperatures and Unparsed are
        // not assigned here.
        if (i < tokens.Count && tokens[i] == "NIL")
        {
            taf.IsNil = true;
            return taf;
        }
        bool hasValidity = false;
        if (i < tokens.Count)
        {
            Match validity = ValidityRx.Match(tokens[i]);
            if (validity.Success)
            {
                (taf.ValidFrom, taf.ValidTo) = Period(validity, reference);
                hasValidity = true;
                i++;
            }
        }
        // A TAF keyword plus a resolved issuance time lets parsing continue without a validity;
        // ValidFrom, ValidTo and the base period's bounds then stay unset.
        if (!hasValidity && (!hasTafKeyword || taf.IssuedAt is null))
        {
            throw new FormatException("Not a TAF: no validity period (ddhh/ddhh) found.");
        }

        var periods = new List<TafPeriod>();
        var temperatures = new List<TafTemperature>();
        var unparsed = new List<string>();
        // The base period starts with the whole validity; the loop after parsing narrows its end
        // if a FROM group follows.
        TafPeriod current = new() { Kind = TafChangeKind.Base, From = taf.ValidFrom, To = taf.ValidTo };
        var builder = new ConditionsBuilder();
        // Tokens consumed for the current period, joined into its Raw when it closes.
        List<string> raw = [];

        // Flushes the current period and starts a fresh builder and token list, so conditions
        // never carry from one period into the next. It runs at each change group and once after
        // the loop, so the base period always comes first in Periods, even when it holds no
        // tokens.
        void Close()
        {
            builder.ApplyTo(current);
            current.Raw = string.Join(" ", raw);
            periods.Add(current);
            builder = new ConditionsBuilder();
            raw = [];
        }

        while (i < tokens.Count)
        {
            string tok = tokens[i];
            // Remarks end parsing and belong to no period's Raw.
            if (tok == "RMK")
            {
                taf.Remarks = Rest(tokens, i + 1);
                break;
            }
            // CNL and NIL in the body only set flags and are not added to any period's Raw.
            if (tok == "CNL")
            {
                taf.IsCancelled = true;
                i++;
                continue;
            }
            if (tok == "NIL")
            {
                taf.IsNil = true;
                i++;
                continue;
            }
            // Example: TX25/1514Z gives a maximum of 25 °C at day 15, 14:00. These tokens stay out
            // of the period's Raw.
            Match tx = TxTnRx.Match(tok);
            if (tx.Success)
            {
                // Temperature returns null only for empty or slashed text, which this value group
                // cannot hold, so the zero default is not reached.
                temperatures.Add(new TafTemperature
                {
                    IsMaximum = tx.Groups[1].Value == "X",
                    Celsius = (int)Temperature(tx.Groups[2].Value).GetValueOrDefault(),
                    At = Resolve(Int(tx.Groups[3].Value), Int(tx.Groups[4].Value), 0, reference),
                });
                i++;
                continue;
            }
            Match fm = FmRx.Match(tok);
            if (fm.Success)
            {
                // A FROM group closes the open period and opens one whose end is set after the
                // loop.
                Close();
                current = new TafPeriod
                {
                    Kind = TafChangeKind.From,
                    From = Resolve(Int(fm.Groups[1].Value), Int(fm.Groups[2].Value), Int(fm.Groups[3].Value), reference),
                };
                raw.Add(tok);
                i++;
                continue;
            }
            // A change group closes the open period; its validity is optional, and without one the
            // new period's From and To stay unset.
            if (tok == "BECMG" || tok == "TEMPO" || ProbRx.IsMatch(tok))
            {
                Close();
                current = new TafPeriod
                {
                    Kind = tok == "BECMG" ? TafChangeKind.Becoming : tok == "TEMPO" ? TafChangeKind.Temporary : TafChangeKind.Probability,
                };
                raw.Add(tok);
                i++;
                // PROB followed by TEMPO forms a single Probability period with IsTemporary rather
                // than two periods. Example: PROB30 TEMPO 1512/1516 gives probability 30,
                // temporary, from day 15 12:00 to 16:00.
                if (current.Kind == TafChangeKind.Probability)
                {
                    current.Probability = Int(ProbRx.Match(tok).Groups[1].Value);
                    if (i < tokens.Count && tokens[i] == "TEMPO")
                    {
                        current.IsTemporary = true;
                        raw.Add(tokens[i]);
                        i++;
                    }
                }
                if (i < tokens.Count)
                {
                    Match validity = ValidityRx.Match(tokens[i]);
                    if (validity.Success)
                    {
                        (current.From, current.To) = Period(validity, reference);
                        raw.Add(tokens[i]);
                        i++;
                    }
                }
                continue;
            }
            // before marks the first token of this step, so every token TryConsume takes goes into
            // the period's Raw.
            int before = i;
            if (builder.TryConsume(tokens, ref i))
            {
                for (int k = before; k < i; k++)
                {
                    raw.Add(tokens[k]);
                }
                continue;
            }
            if (tok.Trim('/').Length > 0)
            {
                unparsed.Add(tok);
            }
            i++;
        }
        // Closes the last open period, which is the base period when there are no change groups.
        Close();

        // A base or FROM period runs to the next FROM (or the end of validity).
        for (int k = 0; k < periods.Count; k++)
        {
            // Example: a base period 1512/1612 with FM151800 and FM160300 ends at 15 18:00, the
            // first FROM at 16 03:00 and the second at 16 12:00. BECMG, TEMPO and PROB periods
            // keep their own bounds. If the next FROM's time did not resolve, ValidTo is used.
            if (periods[k].Kind == TafChangeKind.Base || periods[k].Kind == TafChangeKind.From)
            {
                TafPeriod? next = periods.Skip(k + 1).FirstOrDefault(p => p.Kind == TafChangeKind.From);
                periods[k].To = next?.From ?? taf.ValidTo;
            }
        }

        taf.Periods = periods;
        taf.Temperatures = temperatures;
        taf.Unparsed = unparsed;
        return taf;
    }

    // ---- shared helpers ----------------------------------------------------

    private static bool TryWeather(string token, out WeatherGroup? group)
    {
        // group is null whenever false is returned.
        group = null;
        Match m = WeatherRx.Match(token);
        if (!m.Success)
        {
            return false;
        }
        string descriptorCode = m.Groups[3].Value;
        string phenomenaCodes = m.Groups[4].Value;
        // Rejects RE, VC or a bare intensity with no descriptor or phenomenon; a descriptor alone,
        // such as TS, is accepted.
        if (descriptorCode.Length == 0 && phenomenaCodes.Length == 0)
        {
            return false;
        }
        var phenomena = new List<WeatherPhenomenon>();
        // The phenomena group is made of two-letter codes, so the loop reads it two characters at
        // a time in report order.
        for (int k = 0; k + 1 < phenomenaCodes.Length; k += 2)
        {
            phenomena.Add(Phenomena[phenomenaCodes.Substring(k, 2)]);
        }
        // VC shares the intensity slot, so a vicinity group has Moderate intensity with InVicinity
        // set. Example: +TSRA gives Heavy, Thunderstorm, [Rain]; VCSH gives InVicinity, Moderate,
        // Showers, no phenomena.
        string intensity = m.Groups[2].Value;
        group = new WeatherGroup
        {
            Code = token,
            Recent = m.Groups[1].Success && m.Groups[1].Value == "RE",
            InVicinity = intensity == "VC",
            Intensity = intensity == "-" ? WeatherIntensity.Light : intensity == "+" ? WeatherIntensity.Heavy : WeatherIntensity.Moderate,
            Descriptor = descriptorCode.Length > 0 ? Descriptors[descriptorCode] : WeatherDescriptor.None,
            Phenomena = phenomena,
        };
        return true;
    }

    private static List<string> Tokenize(string text)
    {
        // Null throws here, but an empty string gives an empty list, which the station check of
        // either parser then rejects.
        if (text is null)
        {
            throw new FormatException("The report is empty.");
        }
        // '=' becomes a space so that an end marker attached to the last group does not spoil its
        // match.
        return text.Replace('=', ' ').ToUpperInvariant()
            .Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Date lines are skipped only from the given start; later ones are treated like any other
    /// token.
    /// </summary>
    private static int SkipDateLines(List<string> tokens, int i)
    {
        while (i < tokens.Count && DateLine.IsMatch(tokens[i]))
        {
            i++;
        }
        return i;
    }

    private static string? Rest(List<string> tokens, int from) =>
        from >= tokens.Count ? null : string.Join(" ", tokens.Skip(from));

    /// <summary>
    /// Invariant culture keeps parsing independent of the thread's culture; callers pass only
    /// digits already checked by a regex.
    /// </summary>
    private static int Int(string s) => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);

    /// <summary>
    /// A leading M means minus. Example: M07 gives -7.
    /// </summary>
    private static double? Temperature(string s)
    {
        if (s.Length == 0 || s.IndexOf('/') >= 0)
        {
            return null;
        }
        bool negative = s[0] == 'M';
        int value = Int(negative ? s[1..] : s);
        return negative ? -value : value;
    }

    /// <summary>
    /// The end is resolved against the resolved start, so it lands near it even across a month
    /// boundary, and a month is added if it still comes out earlier. Example: 3022/0106 near the
    /// 30th runs from the 30th 22:00 to the next month's 1st 06:00. Hour 24 is allowed: 1500/1524
    /// ends at the 16th 00:00.
    /// </summary>
    private static (DateTimeOffset? From, DateTimeOffset? To) Period(Match m, DateTime reference)
    {
        DateTimeOffset? from = Resolve(Int(m.Groups[1].Value), Int(m.Groups[2].Value), 0, reference);
        DateTimeOffset? to = Resolve(Int(m.Groups[3].Value), Int(m.Groups[4].Value), 0, from?.UtcDateTime ?? reference);
        if (from is not null && to is not null && to < from)
        {
            to = to.Value.AddMonths(1);
        }
        return (from, to);
    }

    /// <summary>
    /// Resolves a METAR/TAF day-of-month plus HH:MM to a UTC <see cref="DateTimeOffset"/>, choosing
    /// the candidate month closest to <paramref name="reference"/> (handles month roll-over).
    /// Returns null if the fields are out of range or the day exists in none of the candidate months.
    /// </summary>
    internal static DateTimeOffset? Resolve(int day, int hour, int minute, DateTime reference)
    {
        // Hour 24 passes, and AddHours below rolls it to 00:00 the next day; each month's own
        // length limits the day further below.
        if (day < 1 || day > 31 || hour > 24 || minute > 59)
        {
            return null;
        }
        DateTime? best = null;
        // Only the reference's year and month are used here; the distance below subtracts ticks,
        // so the reference counts as UTC whatever its Kind.
        DateTime monthAnchor = new(reference.Year, reference.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        for (int offset = -2; offset <= 1; offset++)
        {
            DateTime anchor = monthAnchor.AddMonths(offset);
            if (day > DateTime.DaysInMonth(anchor.Year, anchor.Month))
            {
                continue;
            }
            // Each candidate keeps the reference month's year and month shifted by -2 to +1, so the
            // two previous, the current and the next month are tried. Example: day 31 at 2300Z
            // against 1 March 0100Z resolves to 31 January, 2300Z, because February has no 31st.
            DateTime candidate = anchor.AddDays(day - 1).AddHours(hour).AddMinutes(minute);
            // Ties keep the earlier candidate, because the loop runs from the earliest month
            // forward and only a strictly smaller distance replaces the best.
            if (best is null || Math.Abs((candidate - reference).TotalHours) < Math.Abs((best.Value - reference).TotalHours))
            {
                best = candidate;
            }
        }
        // Zero offset because every candidate is built in UTC.
        return best is null ? null : new DateTimeOffset(best.Value, TimeSpan.Zero);
    }

    /// <summary>METAR or TAF weather conditions shared by a report's base part and each TAF period.</summary>
    private sealed class ConditionsBuilder
    {
        /// <summary>
        /// Null until a wind group with a speed is read; variation groups replace it through
        /// with-expressions instead of editing it.
        /// </summary>
        public Wind? Wind;
        /// <summary>
        /// The first metre or split-miles visibility is kept, and later ones of those forms fall
        /// through, while CAVOK and a single-token miles group replace it.
        /// </summary>
        public Visibility? Visibility;
        public bool Cavok;
        public bool Nsw;
        /// <summary>
        /// The last clear-sky code read wins.
        /// </summary>
        public SkyClear Sky;
        public readonly List<WeatherGroup> Weather = [];
        public readonly List<CloudLayer> Clouds = [];
        public readonly List<string> WindShear = [];

        /// <summary>Consumes one weather-conditions token (wind, visibility, weather, cloud, …) at <paramref name="i"/>.</summary>
        public bool TryConsume(List<string> tokens, ref int i)
        {
            string tok = tokens[i];
            Match wind = WindRx.Match(tok);
            if (wind.Success)
            {
                // Speeds are converted to knots. Example: 12010MPS gives 10 × 1.943844 ≈ 19.4 kt;
                // KT keeps factor 1.
                double factor = wind.Groups[4].Value switch { "MPS" => 1.943844, "KMH" => 0.539957, _ => 1.0 };
                bool missing = wind.Groups[2].Value == "//";
                // A missing speed reports no wind at all, so it is not taken for calm.
                if (missing) { i++; return true; }
                // Direction is null for both VRB and ///, but only VRB sets IsVariable.
                Wind = new Wind
                {
                    Direction = wind.Groups[1].Value is "VRB" or "///" ? null : Int(wind.Groups[1].Value),
                    IsVariable = wind.Groups[1].Value == "VRB",
                    SpeedKnots = Math.Round(Int(wind.Groups[2].Value) * factor, 1),
                    GustKnots = wind.Groups[3].Success ? Math.Round(Int(wind.Groups[3].Value) * factor, 1) : null,
                    ReportedUnit = wind.Groups[4].Value,
                };
                i++;
                if (i < tokens.Count)
                {
                    // A variation group right after the wind is folded into it here, as in 24015KT
                    // 210V270.
                    Match vrb = WindVarRx.Match(tokens[i]);
                    if (vrb.Success)
                    {
                        Wind = Wind with { VariableFrom = Int(vrb.Groups[1].Value), VariableTo = Int(vrb.Groups[2].Value) };
                        i++;
                    }
                }
                return true;
            }
            Match vrbAfter = WindVarRx.Match(tok);
            // A variation group elsewhere applies only once a wind exists; without one it is not
            // consumed.
            if (vrbAfter.Success && Wind is not null)
            {
                Wind = Wind with { VariableFrom = Int(vrbAfter.Groups[1].Value), VariableTo = Int(vrbAfter.Groups[2].Value) };
                i++;
                return true;
            }
            // Sets visibility to 10 km or more as well, replacing any earlier value.
            if (tok == "CAVOK")
            {
                Cavok = true;
                Visibility = new Visibility { Meters = 10000, OrMore = true };
                i++;
                return true;
            }
            if (tok == "NSW")
            {
                Nsw = true;
                i++;
                return true;
            }
            Match meters = VisMetersRx.Match(tok);
            // 9999 becomes 10000 m with OrMore, and 0000 becomes 50 m with LessThan.
            if (meters.Success && Visibility is null)
            {
                int m = Int(meters.Groups[1].Value);
                Visibility = new Visibility { Meters = m == 9999 ? 10000 : m == 0 ? 50 : m, OrMore = m == 9999, LessThan = m == 0, NoDirectionalVariation = meters.Groups[2].Success };
                i++;
                return true;
            }
            Match minVis = VisMinRx.Match(tok);
            // Needs a main visibility first, so a minimum group read before one is not consumed.
            if (minVis.Success && Visibility is not null)
            {
                Visibility = Visibility with { MinimumMeters = Int(minVis.Groups[1].Value), MinimumDirection = minVis.Groups[2].Value };
                i++;
                return true;
            }
            // Split whole + fractional miles ("1" "1/2SM"): the whole part must not be mistaken for
            // the visibility itself, so reassemble it.
            if (WholeRx.IsMatch(tok) && i + 1 < tokens.Count && FractionSmRx.IsMatch(tokens[i + 1]) && Visibility is null)
            {
                // FractionSmRx has already checked the next token, so groups 3 and 4 are present.
                // Example: 1 1/2SM gives 1.5 miles and round(1.5 × 1609.344) = 2414 m.
                Match f = VisMilesRx.Match(tokens[i + 1]);
                double miles = Int(tok) + (double)Int(f.Groups[3].Value) / Int(f.Groups[4].Value);
                Visibility = new Visibility { StatuteMiles = miles, Meters = Math.Round(miles * 1609.344) };
                i += 2;
                return true;
            }
            Match sm = VisMilesRx.Match(tok);
            // The digit check rejects bare SM or PSM. Example: P6SM gives 6 miles, 9656 m, OrMore;
            // M1/4SM gives 0.25 miles, 402 m, LessThan. Math.Max keeps a zero denominator from
            // giving an infinite value.
            if (sm.Success && (sm.Groups[2].Success || sm.Groups[3].Success))
            {
                double miles = (sm.Groups[2].Success ? Int(sm.Groups[2].Value) : 0)
                    + (sm.Groups[3].Success ? (double)Int(sm.Groups[3].Value) / Math.Max(1, Int(sm.Groups[4].Value)) : 0);
                Visibility = new Visibility { StatuteMiles = miles, Meters = Math.Round(miles * 1609.344), OrMore = sm.Groups[1].Value == "P", LessThan = sm.Groups[1].Value == "M" };
                i++;
                return true;
            }
            Match cloud = CloudRx.Match(tok);
            if (cloud.Success)
            {
                CloudCover cover = cloud.Groups[1].Value switch
                {
                    "FEW" => CloudCover.Few,
                    "SCT" => CloudCover.Scattered,
                    "BKN" => CloudCover.Broken,
                    "OVC" => CloudCover.Overcast,
                    _ => CloudCover.VerticalVisibility,
                };
                // Example: BKN015CB gives a broken layer at 1500 ft of cumulonimbus; a /// base
                // leaves BaseFeet null.
                Clouds.Add(new CloudLayer { Cover = cover, BaseFeet = cloud.Groups[2].Value == "///" ? null : Int(cloud.Groups[2].Value) * 100, Type = cloud.Groups[3].Value switch { "CB" => CloudType.Cumulonimbus, "TCU" => CloudType.ToweringCumulus, _ => CloudType.None } });
                i++;
                return true;
            }
            if (MissingCloudRx.IsMatch(tok))
            {
                i++;
                return true;
            }
            if (tok == "SKC" || tok == "CLR" || tok == "NSC" || tok == "NCD")
            {
                Sky = tok == "SKC" ? SkyClear.SkyClear : tok == "CLR" ? SkyClear.Clear : tok == "NSC" ? SkyClear.NoSignificantCloud : SkyClear.NoCloudDetected;
                i++;
                return true;
            }
            // Example: WS R27L is stored as one entry, as is WS ALL RWY; a WS followed by neither
            // is stored alone.
            if (tok == "WS")
            {
                var ws = new List<string> { "WS" };
                i++;
                if (i < tokens.Count && tokens[i] == "ALL")
                {
                    ws.Add(tokens[i++]);
                    if (i < tokens.Count && tokens[i] == "RWY")
                    {
                        ws.Add(tokens[i++]);
                    }
                }
                else if (i < tokens.Count && tokens[i].StartsWith("R", StringComparison.Ordinal))
                {
                    ws.Add(tokens[i++]);
                }
                WindShear.Add(string.Join(" ", ws));
                return true;
            }
            if (WsTafRx.IsMatch(tok))
            {
                WindShear.Add(tok);
                i++;
                return true;
            }
            // RE tokens are left to the METAR loop, which stores them as recent weather; in a TAF,
            // which has no such check, they end in Unparsed.
            if (!tok.StartsWith("RE", StringComparison.Ordinal) && TryWeather(tok, out WeatherGroup? group))
            {
                Weather.Add(group!);
                i++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The lists are copied, so the target shares no list with the builder. Clouds run from
        /// lowest base to highest with unknown bases last, and the stable OrderBy keeps equal bases
        /// in report order.
        /// </summary>
        public void ApplyTo(WeatherConditions target)
        {
            target.Wind = Wind;
            target.Visibility = Visibility;
            target.IsCavok = Cavok;
            target.NoSignificantWeather = Nsw;
            target.SkyClear = Sky;
            target.Weather = Weather.ToList();
            target.Clouds = Clouds.OrderBy(c => c.BaseFeet ?? int.MaxValue).ToList();
            target.WindShear = WindShear.ToList();
        }
    }
}
