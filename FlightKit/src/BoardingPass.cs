using System.Globalization;
using System.Text;

namespace FlightKit;

/// <summary>
/// A boarding pass in the IATA bar coded boarding pass (BCBP) format.
/// </summary>
public sealed class BoardingPass
{
	// mandatory fields (unique boarding pass)
	public char FormatCode { get; set; } = 'M';
	public string PassengerName { get; set; } = "";
	public char ElectronicTicketIndicator { get; set; } = 'E';
	public List<BoardingPassLeg> Legs { get; set; } = new();

	private DateTime _reference = DateTime.UtcNow.Date;

	// The header (issuance), present when the pass is issued with conditional data format code version 3 or greater.
	public int? Version { get; set; }
	public char? PassengerDescription { get; set; }
	public char? SourceOfCheckIn { get; set; }
	public char? SourceOfIssuance { get; set; }
	public string? DateOfIssue { get; set; }
	public char? DocumentType { get; set; }
	public string? IssuingAirline { get; set; }
	public string? BaggageTag { get; set; }
	public string? BaggageTag2 { get; set; }
	public string? BaggageTag3 { get; set; }

	// The security data section (field type "^").
	public char? SecurityDataType { get; set; }
	public string? SecurityData { get; set; }

	/// <summary>The surname, taken from the passenger name ("LAST/FIRST").</summary>
	public string? LastName
	{
		get
		{
			int slash = PassengerName.IndexOf('/');
			return (slash < 0 ? PassengerName : PassengerName[..slash]).Trim();
		}
	}

	/// <summary>The given name(s), taken from the passenger name ("LAST/FIRST").</summary>
	public string? FirstName
	{
		get
		{
			int slash = PassengerName.IndexOf('/');
			return slash < 0 ? "" : PassengerName[(slash + 1)..].Trim();
		}
	}

	/// <summary>The date of issue (reconstructed from the 1-digit year + day of the year), if present.</summary>
	public DateTime? IssueDate { get; private set; }

	/// <summary>The passenger description as text (decoded), or <see langword="null" />.</summary>
	public string? PassengerDescriptionText => PassengerDescription switch
	{
		' ' or null => null,
		'0' => "Adult",
		'1' => "Male",
		'2' => "Female",
		'3' => "Child",
		'4' => "Infant",
		'5' => "No passenger (cabin baggage)",
		'6' => "Adult travelling with infant",
		'7' => "Unaccompanied minor",
		_   => $"Code {PassengerDescription}" // industry-defined code, kept raw
	};

	public string? SourceOfCheckInText => SourceText(SourceOfCheckIn);
	public string? SourceOfIssuanceText => SourceText(SourceOfIssuance);

	internal static string? SourceText(char? c) => c switch
	{
		' ' or null => null,
		'W'         => "Web",
		'K'         => "Airport kiosk",
		'X'         => "Transfer kiosk",
		'R'         => "Remote or off-site kiosk",
		'M'         => "Mobile device",
		'O'         => "Airport agent",
		'T'         => "Town agent",
		'V'         => "Third-party vendor",
		'U' or 'P' or 'N' or 'L' or 'S' or 'Q' => $"Code {c}", // industry-defined codes, kept raw
		_           => $"Code {c}"
	};

	/// <summary>
	/// Parses a 2D barcode text (PDF417 / Aztec / QR).
	/// Throws <see cref="FormatException" /> if the content is not a boarding pass.
	/// </summary>
	public static BoardingPass Parse(string barcode, DateTime? referenceDate = null)
	{
		if (barcode is null)
			throw new FormatException("The barcode text is empty.");

		// Decoded barcode text can carry a trailing newline.
		var data = barcode.TrimStart().TrimEnd('\r', '\n');
		if (data.Length < 60)
			throw new FormatException("Too short for a boarding pass barcode (at least 60 characters are expected).");

		// The reader never throws on short data: missing characters come back as blanks, so a
		// truncated barcode fails later on a field check rather than on an index.
		var r = new Reader(data);
		// Only the date part of the reference is kept; flight and issue dates are chosen as the
		// candidates closest to this day.
		var pass = new BoardingPass { _reference = (referenceDate ?? DateTime.UtcNow).Date };

		pass.FormatCode = r.Char();
		if (!char.IsLetter(pass.FormatCode))
			throw new FormatException("A boarding pass barcode starts with a format code letter (usually M).");

		var legDigit = r.Char();
		// Parsing accepts 1 to 9 legs, while Encode writes only 1 to 4.
		if (legDigit < '1' || legDigit > '9')
			throw new FormatException("The number of legs (second character) must be a digit.");
		int legs = legDigit - '0';

		// The name has a fixed width of 20 characters with trailing blanks, so only the right side
		// is trimmed here.
		pass.PassengerName = r.Take(20).TrimEnd();
		pass.ElectronicTicketIndicator = r.Char();

		for (int i = 0; i < legs; i++)
		{
			var leg = new BoardingPassLeg
			{
				PnrCode            = r.Take(7).Trim(),
				From               = r.Take(3).Trim(),
				To                 = r.Take(3).Trim(),
				OperatingCarrier   = r.Take(3).Trim(),
				FlightNumber       = r.Take(5).Trim(),
				DayOfYear          = ParseInt(r.Take(3)),
				CompartmentCode    = r.Char(),
				Seat               = r.Take(4).Trim(),
				CheckInSequence    = r.Take(5).Trim(),
				PassengerStatus    = r.Char()
			};
			// A leg that slipped out of alignment shows up first as airport codes with blanks, so
			// this is the cheapest place to reject it.
			if (leg.From.Length != 3 || leg.To.Length != 3)
				throw new FormatException($"Leg {i + 1}: the airport codes are missing or misplaced.");

			// Every leg ends with a variable-size section whose length is given as two hex digits;
			// a blank size reads as 0 and an empty section.
			int secondarySize = r.Hex();
			var sec = new Reader(r.Take(secondarySize));

			// The issuance section of conditional data format code version 3+.
			// It precedes the per-leg conditional data, so it only ever applies to the first leg.
			if (i == 0 && sec.Peek() == '>')
			{
				// Skips the '>' marker; the next character is the version digit, and a non-digit
				// leaves Version null.
				sec.Char();
				char versionDigit = sec.Char();
				pass.Version = char.IsDigit(versionDigit) ? versionDigit - '0' : null;
				// The header's own hex size limits its reader, so unknown trailing header fields
				// are never read as leg data.
				var header = new Reader(sec.Take(sec.Hex()));
				pass.PassengerDescription = header.OptChar();
				pass.SourceOfCheckIn      = header.OptChar();
				pass.SourceOfIssuance     = header.OptChar();
				pass.DateOfIssue          = header.Opt(4);
				pass.DocumentType         = header.OptChar();
				pass.IssuingAirline       = header.Opt(3);
				pass.BaggageTag           = header.Opt(13);
				pass.BaggageTag2          = header.Opt(13);
				pass.BaggageTag3          = header.Opt(13);
			}

			// Conditional data: only available since conditional data format code version 3.
			if (sec.Remaining >= 2 && pass.Version is not null)
			{
				// A declared size larger than the data is allowed: Take pads with blanks, and Opt
				// then reports the missing fields as null.
				var cond = new Reader(sec.Take(sec.Hex()));
				leg.AirlineNumericCode      = cond.Opt(3);
				leg.DocumentSerialNumber    = cond.Opt(10);
				leg.SelecteeIndicator       = cond.OptChar();
				leg.InternationalDocumentVerification = cond.OptChar();
				leg.MarketingCarrier        = cond.Opt(3);
				leg.FrequentFlyerAirline    = cond.Opt(3);
				leg.FrequentFlyerNumber     = cond.Opt(16);
				leg.IdAdIndicator           = cond.OptChar();
				leg.FreeBaggageAllowance    = cond.Opt(3);
				leg.FastTrack               = cond.OptChar();
			}

			// Airline-specific data: everything that is not defined in the standard. It is the whole section
			// for airlines that have not migrated to the unique layout (it is not prefixed with a field size,
			// and its content is not defined by IATA).
			string airlineData = sec.Rest();
			leg.AirlineUse = airlineData.Length == 0 ? null : airlineData;

			// The date is rebuilt per leg against the same reference, so legs on both sides of a
			// year end can land in different years.
			leg.FlightDate = Julian.FlightDate(leg.DayOfYear, pass._reference);
			pass.Legs.Add(leg);
		}

		// Security data of the barcode.
		if (r.Remaining > 0 && r.Peek() == '^')
		{
			r.Char();
			pass.SecurityDataType = r.Char();
			// Fewer than two characters left means no size field; a size larger than the rest is
			// clamped so that no padding is added.
			var size = r.Remaining >= 2 ? r.Hex() : 0;
			pass.SecurityData = r.Take(Math.Min(size, r.Remaining));
		}

		// Runs after all legs, because DateOfIssue is only known once the first leg's header has
		// been read.
		pass.IssueDate = Julian.IssueDate(pass.DateOfIssue, pass._reference);
		return pass;
	}

	/// <summary>A cautious variant that returns <see langword="false" /> instead of throwing.</summary>
	public static bool TryParse(string barcode, out BoardingPass? pass, DateTime? referenceDate = null)
	{
		pass = null;
		// Null or whitespace is rejected here so that it never reaches Parse; only FormatException
		// is turned into false, and other exceptions still propagate.
		if (string.IsNullOrWhiteSpace(barcode)) return false;
		try
		{
			pass = Parse(barcode, referenceDate);
			return true;
		}
		catch (FormatException)
		{
			return false;
		}
	}

	// ----------------------------------------------------------------------------------------------- encoding ---

	/// <summary>
	/// Creates the barcode text of this boarding pass.
	/// </summary>
	public string Encode()
	{
		// The leg count is written as a single digit right after the format code.
		if (Legs.Count is < 1 or > 4)
			throw new InvalidOperationException("A boarding pass has 1 to 4 legs.");

		var sb = new StringBuilder();
		sb.Append(FormatCode);
		sb.Append((char)('0' + Legs.Count));
		// Names longer than 20 characters are cut off, not rejected.
		sb.Append(Fit(PassengerName.ToUpperInvariant(), 20));
		sb.Append(ElectronicTicketIndicator);

		// Once any pass-level or leg-level conditional value is set, every leg gets a conditional
		// section, so their layout stays uniform.
		bool hasConditional = Version is not null || PassengerDescription is not null
			|| SourceOfCheckIn is not null || SourceOfIssuance is not null || !string.IsNullOrEmpty(DateOfIssue)
			|| DocumentType is not null || !string.IsNullOrEmpty(IssuingAirline)
			|| !string.IsNullOrEmpty(BaggageTag) || !string.IsNullOrEmpty(BaggageTag2) || !string.IsNullOrEmpty(BaggageTag3)
			|| Legs.Any(l => l.HasConditionalData);

		for (int i = 0; i < Legs.Count; i++)
		{
			var leg = Legs[i];
			sb.Append(Fit(leg.PnrCode.ToUpperInvariant(), 7));
			sb.Append(Fit(leg.From.ToUpperInvariant(), 3));
			sb.Append(Fit(leg.To.ToUpperInvariant(), 3));
			sb.Append(Fit(leg.OperatingCarrier.ToUpperInvariant(), 3));
			// Four digits plus a one-character suffix make 5 characters, matching the 5 that Parse
			// reads; "123A" becomes "0123A" and "45" becomes "0045 ".
			sb.Append(FormatNumberWithSuffix(leg.FlightNumber, 4));
			// The day is clamped so it always fits three digits; 0 stands for no date.
			sb.Append(Math.Clamp(leg.DayOfYear, 0, 366).ToString("000", CultureInfo.InvariantCulture));
			sb.Append(char.ToUpperInvariant(leg.CompartmentCode));
			// "14A" becomes "014A"; anything else is blank-padded or cut to 4 characters.
			sb.Append(FormatSeat(leg.Seat));
			sb.Append(FormatNumberWithSuffix(leg.CheckInSequence, 4));
			sb.Append(leg.PassengerStatus);

			var sec = new StringBuilder();
			if (i == 0 && hasConditional)
			{
				// The issuance section is only carried by the first leg's conditional data.
				string header = Trimmed((C(PassengerDescription), 1), (C(SourceOfCheckIn), 1), (C(SourceOfIssuance), 1), (DateOfIssue, 4),
				                        (C(DocumentType), 1), (IssuingAirline?.ToUpperInvariant(), 3),
				                        (BaggageTag, 13), (BaggageTag2, 13), (BaggageTag3, 13));
				// Without an explicit Version, the header is marked as version 6.
				sec.Append('>').Append((char)('0' + (Version ?? 6))).Append(HexSize(header.Length)).Append(header);
			}
			if (hasConditional)
			{
				string cond = Trimmed((leg.AirlineNumericCode, 3), (leg.DocumentSerialNumber, 10), (C(leg.SelecteeIndicator), 1),
				                      (C(leg.InternationalDocumentVerification), 1), (leg.MarketingCarrier?.ToUpperInvariant(), 3),
				                      (leg.FrequentFlyerAirline?.ToUpperInvariant(), 3), (leg.FrequentFlyerNumber, 16),
				                      (C(leg.IdAdIndicator), 1), (leg.FreeBaggageAllowance, 3), (C(leg.FastTrack), 1));
				// the size field is still needed when airline-specific data follows
				if (cond.Length > 0 || !string.IsNullOrEmpty(leg.AirlineUse))
					sec.Append(HexSize(cond.Length)).Append(cond);
			}
			// the airline-specific section follows the conditional data without a size field
			if (!string.IsNullOrEmpty(leg.AirlineUse))
				sec.Append(leg.AirlineUse);
			// The section is limited to 255 characters; HexSize throws if the combined header,
			// conditional and airline data is longer.
			sb.Append(HexSize(sec.Length)).Append(sec);
		}

		if (SecurityDataType is not null)
		{
			string data = SecurityData ?? "";
			// Security data is written only when a type is set; a null payload is written with
			// size "00".
			sb.Append('^').Append(SecurityDataType.Value).Append(HexSize(data.Length)).Append(data);
		}
		return sb.ToString();
	}

	public override string ToString() => Encode();

	/// <summary>The cabin a leg travels in, deduced from its compartment code.</summary>
	public static Cabin CabinOf(char compartmentCode) =>
		char.ToUpperInvariant(compartmentCode) switch
		{
			'A' or 'F'                  => Cabin.First,
			'C' or 'D' or 'I' or 'J' or 'R' or 'Z' => Cabin.Business,
			'P' or 'W'                  => Cabin.PremiumEconomy,
			>= 'A' and <= 'Z'           => Cabin.Economy,
			_                           => Cabin.Unknown
		};

	// ---------------------------------------------------------------------------------------------- helpers ---

	private static string? C(char? c) => c?.ToString();

	private static string Fit(string value, int width)
	{
		value ??= "";
		// Longer values are silently truncated to the width, shorter ones padded with blanks on
		// the right.
		return value.Length < width ? value.PadRight(width) : value[..width];
	}

	private static string HexSize(int size)
	{
		// The size is written as two hex digits, so 255 is the largest value that fits; 10 becomes
		// "0A".
		if (size > 0xFF)
			throw new InvalidOperationException("A BCBP section is limited to 255 characters.");
		return size.ToString("X2", CultureInfo.InvariantCulture);
	}

	private static string Trimmed(params (string? Value, int Width)[] fields)
	{
		// trailing empty fields are left out entirely
		int last = -1;
		for (int i = 0; i < fields.Length; i++)
			if (!string.IsNullOrEmpty(fields[i].Value)) last = i;
		var sb = new StringBuilder();
		for (int i = 0; i <= last; i++)
			sb.Append(Fit(fields[i].Value, fields[i].Width));
		return sb.ToString();
	}

	internal static string FormatNumberWithSuffix(string? value, int digits)
	{
		var v = (value ?? "").Trim().ToUpperInvariant();
		char suffix = ' ';
		if (v.Length > 0 && char.IsLetter(v[^1]))
		{
			suffix = v[^1];
			v = v[..^1];
		}
		// Leading zeros are removed before the value is cut to its last digits, so "000123" with 4
		// digits gives "0123".
		v = v.TrimStart('0');
		if (v.Length > digits)
			v = v[^digits..];
		return v.PadLeft(digits, '0') + suffix;
	}

	internal static string FormatSeat(string? seat)
	{
		// convention: 3 digits followed by 1 letter (up to 4 characters)
		var s = (seat ?? "").Trim().ToUpperInvariant();
		// Applies only to digits followed by one letter; "1A" becomes "001A", while "INF" stays as
		// "INF ".
		if (s.Length >= 2 && char.IsLetter(s[^1]) && s[..^1].All(char.IsDigit))
			return s[..^1].TrimStart('0').PadLeft(3, '0') + s[^1];
		return Fit(s, 4);
	}

	/// <summary>
	/// Any unparsable text gives 0 rather than an error.
	/// </summary>
	internal static int ParseInt(string s) => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;

	/// <summary>Sequential reader over a data element string.</summary>
	private sealed class Reader(string s)
	{
		private readonly string _s = s;
		private int _pos;

		/// <summary>
		/// The position can move past the end because Take and Char keep advancing, so Remaining is
		/// clamped at 0.
		/// </summary>
		public int Remaining => Math.Max(0, _s.Length - _pos);
		public char Peek() => _pos < _s.Length ? _s[_pos] : ' ';

		/// <summary>
		/// Reading past the end still advances the position, so later fields keep their offsets and
		/// read as blank.
		/// </summary>
		public char Char() => _pos < _s.Length ? _s[_pos++] : AdvanceSpace();
		private char AdvanceSpace() { _pos++; return ' '; }

		/// <summary>Exactly <paramref name="n" /> characters, blank-padded if the data runs short.</summary>
		public string Take(int n)
		{
			if (n <= 0) return "";
			string s = _pos < _s.Length ? _s[_pos..Math.Min(n + _pos, _s.Length)] : "";
			// Advances by the full width even when the data is short, which keeps fixed-width
			// fields aligned.
			_pos += n;
			return s.PadRight(n);
		}

		/// <summary>A two-character hexadecimal field size.</summary>
		public int Hex()
		{
			string h = Take(2).Trim();
			if (h.Length == 0) return 0;
			if (!int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int n))
				throw new FormatException($"Expected a two-digit hexadecimal field size, found \"{h}\".");
			return n;
		}

		/// <summary>An optional n-character field: null when nothing remains or the field is blank.</summary>
		public string? Opt(int n) => Remaining <= 0 ? null : Take(n).Trim() is { Length: > 0 } v ? v : null;

		/// <summary>An optional single character (a blank value means none).</summary>
		public char? OptChar()
		{
			if (Remaining <= 0) return null;
			char c = Char();
			return c == ' ' ? null : c;
		}

		public string Rest()
		{
			string s = _pos < _s.Length ? _s[_pos..] : "";
			_pos = _s.Length;
			// Trailing blanks are dropped, so an all-blank airline area becomes empty and is
			// stored as null.
			return s.TrimEnd();
		}
	}
}

/// <summary>One flight of a boarding pass.</summary>
public sealed class BoardingPassLeg
{
	// mandatory fields (unique boarding pass)
	public string PnrCode { get; set; } = "";
	public string From { get; set; } = "";
	public string To { get; set; } = "";
	public string OperatingCarrier { get; set; } = "";
	public string FlightNumber { get; set; } = "";
	public int DayOfYear { get; set; }
	public char CompartmentCode { get; set; } = 'Y';
	public string Seat { get; set; } = "";
	public string CheckInSequence { get; set; } = "";
	public char PassengerStatus { get; set; } = '1';

	// conditional data, conditional data format code version 3 and greater
	public string? AirlineNumericCode { get; set; }
	public string? DocumentSerialNumber { get; set; }
	public char? SelecteeIndicator { get; set; }
	public char? InternationalDocumentVerification { get; set; }
	public string? MarketingCarrier { get; set; }
	public string? FrequentFlyerAirline { get; set; }
	public string? FrequentFlyerNumber { get; set; }
	public char? IdAdIndicator { get; set; }
	public string? FreeBaggageAllowance { get; set; }
	public char? FastTrack { get; set; }

	/// <summary>
	/// Airline-specific data of the variable size field - everything that is not defined in the standard.
	/// It is the whole section for airlines that have not migrated to the unique layout.
	/// </summary>
	public string? AirlineUse { get; set; }

	/// <summary>The flight date (reconstructed from the day of the year).</summary>
	public DateTime? FlightDate { get; set; }

	/// <summary>The flight number as a person reads it ("0000" trimmed to "0").</summary>
	public string FlightNumberDisplay
	{
		get
		{
			var n = FlightNumber.Trim();
			var t = n.TrimStart('0');
			// "0000" gives "0", while a value that was empty or all blank stays "".
			if (t.Length == 0) return n.Length > 0 ? "0" : "";
			// a bare suffix letter keeps a single leading 0 ("000A" → "0A")
			return char.IsDigit(t[0]) ? t : "0" + t;
		}
	}

	/// <summary>The seat as a person reads it ("14A").</summary>
	public string SeatDisplay => Seat.Trim() is var s && s.TrimStart('0') is { Length: > 0 } t ? t : s;

	/// <summary>The check-in sequence as a person reads it.</summary>
	public string CheckInSequenceDisplay => CheckInSequence.Trim() is var s && s.TrimStart('0') is { Length: > 0 } t ? t : s;

	/// <summary>The cabin, deduced from the compartment code.</summary>
	public Cabin Cabin => BoardingPass.CabinOf(CompartmentCode);

	/// <summary>The ticket number (3-digit numeric carrier code + number), if present.</summary>
	public string? TicketNumber =>
		AirlineNumericCode is null && DocumentSerialNumber is null ? null : AirlineNumericCode + DocumentSerialNumber;

	public string PassengerStatusText => PassengerStatus switch
	{
		'0' => "Not checked in",
		'1' => "Checked in",
		'2' => "Bags checked, passenger not checked in",
		'3' => "Bags checked, passenger checked in",
		'4' => "Passed security",
		'5' => "Passed gate exit (coupon used)",
		'6' => "Transit",
		'7' => "Standby",
		'8' => "Boarding data revalidated",
		'9' => "Original boarding line used at ticketing",
		'A' => "Up- or downgrade required",
		_   => $"Code {PassengerStatus}" // industry-defined code, kept raw
	};

	public Airport? FromAirport => Airports.Find(From);
	public Airport? ToAirport => Airports.Find(To);

	/// <summary>True when any of the conditional data fields or the airline-specific data carries a value.</summary>
	internal bool HasConditionalData =>
		!string.IsNullOrEmpty(AirlineNumericCode) || !string.IsNullOrEmpty(DocumentSerialNumber) || SelecteeIndicator is not null
		|| InternationalDocumentVerification is not null || !string.IsNullOrEmpty(MarketingCarrier)
		|| !string.IsNullOrEmpty(FrequentFlyerAirline) || !string.IsNullOrEmpty(FrequentFlyerNumber) || IdAdIndicator is not null
		|| !string.IsNullOrEmpty(FreeBaggageAllowance) || FastTrack is not null
		|| !string.IsNullOrEmpty(AirlineUse);
}
