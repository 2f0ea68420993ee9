namespace FlightKit.Desktop;

/// <summary>
/// Interface text in seven languages.
/// </summary>
internal static partial class L
{
    /// <summary>Available languages, in the order they appear in the menu.</summary>
    public static readonly (string Code, string Label)[] Languages =
    [
        ("en", "English"), ("fr", "Français"), ("de", "Deutsch"),
        ("es", "Español"), ("pt", "Português"), ("it", "Italiano"), ("ja", "日本語")
    ];

    private static readonly string SettingsFile = ResolveSettingsFile();

    private static readonly Dictionary<string, Dictionary<string, string>> Text = Table().ToDictionary(
        row => row[0], row => Enumerable.Range(1, row.Length - 1).ToDictionary(i => Languages[i - 1].Code, i => row[i]));

    // Next to the executable when that folder can be written to, otherwise under local application data.
    private static string ResolveSettingsFile()
    {
        try
        {
            // Under Mono, ProcessPath names the mono runtime, not this program, so the folder is
            // taken from the program's own path. An empty folder sends the file to the fallback location.
            string? folder = Path.GetDirectoryName(Application.ExecutablePath);
            if (!string.IsNullOrEmpty(folder) && IsWritable(folder))
                return Path.Combine(folder, "FlightKit.lang");
        }
        catch { /* no valid path to ask for; use the fallback below */ }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "FlightKit", "language.txt");
    }

    private static bool IsWritable(string dir)
    {
        try
        {
            // Writing is tested by creating and deleting a real file, which catches folders that
            // can be read but not written.
            string probe = Path.Combine(dir, ".flightkit_write_probe");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    public static string Current { get; private set; } = Detect();

    private static string Detect()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                string saved = File.ReadAllText(SettingsFile).Trim();
                // An unknown or edited code in the file is ignored, and English is used.
                if (IsSupported(saved)) return saved;
            }
        }
        catch { /* unreadable setting falls through to the default */ }

        return "en";
    }

    private static bool IsSupported(string code) => Array.Exists(Languages, l => l.Code == code);

    public static void Save(string code)
    {
        // Unsupported codes are dropped, so Current only ever holds a listed language.
        if (!IsSupported(code)) return;
        Current = code;
        try
        {
            // The application data folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, code);
        }
        catch { /* keep the choice for this session only */ }
    }

    /// <summary>The translation of a key, falling back to English and then to the key itself.</summary>
    public static string T(string key) =>
        Text.TryGetValue(key, out var row) && (row.TryGetValue(Current, out var v) || row.TryGetValue("en", out v))
            ? v
            : key;

    /// <summary>The translation of a key with its {0}, {1}, ... filled in.</summary>
    public static string T(string key, params object[] args) => string.Format(T(key), args);
}
