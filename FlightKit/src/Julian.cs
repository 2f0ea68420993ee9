using System.Globalization;

namespace FlightKit;

/// <summary>
/// Conversion between "day of the year" (1-366) and calendar dates.
///
/// The barcode only provides the day of the year, so converting back needs a reference date: the candidate
/// date closest to it is chosen.
/// </summary>
public static class Julian
{
	/// <summary>The day of the year of a .NET date (1-366).</summary>
	public static int DayOfYear(DateTime date) => date.DayOfYear;

	/// <summary>The 4-character date-of-issue code: 1-digit year + 3-digit day of the year.</summary>
	public static string IssueCode(DateTime date)
		=> (date.Year % 10).ToString(CultureInfo.InvariantCulture) + date.DayOfYear.ToString("000", CultureInfo.InvariantCulture);

	/// <summary>A flight date from its day of the year, using a reference date to pick the right year.</summary>
	public static DateTime? FlightDate(int dayOfYear, DateTime reference)
	{
		// Day 0, the value for a blank field, and anything above 366 give no date.
		if (dayOfYear is < 1 or > 366) return null;
		DateTime? best = null;
		// Only the reference year and its two neighbours are tried. For a reference of 2024-01-03
		// and day 365, 2023-12-31 (3 days away) wins over 2024-12-30.
		for (int year = reference.Year - 1; year <= reference.Year + 1; year++)
		{
			// Day 366 exists only in leap years; without this check AddDays would roll over into 1
			// January of the next year.
			if (dayOfYear == 366 && !DateTime.IsLeapYear(year)) continue;
			var date = new DateTime(year, 1, 1).AddDays(dayOfYear - 1);
			// The comparison is strict, so on a tie the earlier year is kept.
			if (best is null || Math.Abs((date - reference.Date).TotalDays) < Math.Abs((best.Value - reference.Date).TotalDays))
				best = date;
		}
		return best;
	}

	/// <summary>The date of issue from its 4-character code ("Y" + DDD).</summary>
	public static DateTime? IssueDate(string? code, DateTime reference)
	{
		if (code is not { Length: 4 } || !code.All(char.IsDigit)) return null;
		int digit = code[0] - '0';
		int day = BoardingPass.ParseInt(code[1..]);
		if (day is < 1 or > 366) return null;
		// the year is ambiguous over a decade: resolve to the closest candidate
		DateTime? best = null;
		// Eleven years are tried, so only the reference year minus 9 and plus 1 share a digit. For
		// a reference of 2024-06-01, code "3150" gives 2023-05-30.
		for (int year = reference.Year - 9; year <= reference.Year + 1; year++)
		{
			if (year % 10 != digit) continue;
			if (day == 366 && !DateTime.IsLeapYear(year)) continue;
			var date = new DateTime(year, 1, 1).AddDays(day - 1);
			if (best is null || Math.Abs((date - reference.Date).TotalDays) < Math.Abs((best.Value - reference.Date).TotalDays))
				best = date;
		}
		return best;
	}
}
