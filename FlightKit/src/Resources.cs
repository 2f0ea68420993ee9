/*
 * Reads resources embedded in this assembly under the "FlightKit." prefix, as a raw stream or as
 * non-empty UTF-8 lines.
 */
using System.Reflection;
using System.Text;

namespace FlightKit;

internal static class Resources
{
    public static Stream Open(string name)
    {
        var assembly = typeof(Resources).GetTypeInfo().Assembly;
        return assembly.GetManifestResourceStream("FlightKit." + name)
            ?? throw new InvalidOperationException("Missing embedded resource: " + name);
    }

    /// <summary>
    /// Runs lazily: the stream opens on the first enumeration and closes when that enumeration ends
    /// or is disposed.
    /// </summary>
    public static IEnumerable<string> ReadLines(string name)
    {
        using var stream = Open(name);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.Length > 0) yield return line;
        }
    }
}
