namespace FlightKit;

/// <summary>Country names for the ISO 3166-1 alpha-2 codes used throughout the catalog, for display.</summary>
public static class Countries
{
    private static readonly Lazy<Dictionary<string, string>> Data = new(() =>
    {
        // Case-insensitive so lower-case codes also resolve to a name.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in Resources.ReadLines("countries.txt"))
        {
            int bar = line.IndexOf('|');
            // Splits on the first bar only, so names may contain "|"; a line with no bar or a
            // leading bar is skipped, and a repeated code keeps the last name.
            if (bar > 0) dict[line[..bar]] = line[(bar + 1)..];
        }
        return dict;
    });

    /// <summary>The country's name, for example <c>United States</c> for <c>US</c>. Returns the code itself when unknown.</summary>
    public static string Name(string code)
    {
        if (string.IsNullOrEmpty(code)) return "";
        return Data.Value.TryGetValue(code, out string? name) ? name : code;
    }

    /// <summary>Every country as code and name, ordered by name.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> All
        => Data.Value.OrderBy(p => p.Value, StringComparer.Ordinal).ToList();
}
