using System;
using System.Collections.Generic;

namespace FlightKit
{
    /// <summary>
    /// Resolves IANA time-zone IDs, degrading gracefully where the host time-zone database
    /// does not carry a zone. A missing zone should not stop a caller getting a local
    /// time — it just means the offset is unknown.
    /// </summary>
    public static class TimeZones
    {
        // IANA ID -> Windows ID, read from the bundled timezones.txt.
        private static readonly Lazy<Dictionary<string, string>> WindowsIds = new Lazy<Dictionary<string, string>>(() =>
        {
            // IANA IDs are matched case-insensitively.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The Lazy builds this map only once, on first use.
            foreach (var line in Resources.ReadLines("timezones.txt"))
            {
                int i = line.IndexOf('|');
                // Everything after the first '|' becomes the value. Lines with no '|', or starting
                // with one, are skipped, and a later duplicate ID overwrites an earlier one.
                if (i > 0) map[line.Substring(0, i)] = line.Substring(i + 1);
            }
            return map;
        });

        /// <summary>
        /// Dictionary is not thread-safe, so every read and write happens under the lock in Find.
        /// </summary>
        private static readonly Dictionary<string, TimeZoneInfo> Cache =
            new Dictionary<string, TimeZoneInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the time zone for an IANA ID, or <c>null</c> when the host cannot supply it.
        /// The ID itself is preferred, falling back to the mapped Windows ID, then to null.
        /// </summary>
        public static TimeZoneInfo Find(string ianaId)
        {
            // Null or empty returns null before the lock and is never cached.
            if (string.IsNullOrEmpty(ianaId)) return null;

            lock (Cache)
            {
                // A cached null counts as a hit, so a lookup that failed once is not retried.
                if (Cache.TryGetValue(ianaId, out TimeZoneInfo cached)) return cached;

                TimeZoneInfo zone = TryFind(ianaId);
                // The ID as given is tried first; the Windows ID is used only when that fails and
                // a mapping exists.
                if (zone == null && WindowsIds.Value.TryGetValue(ianaId, out string windowsId))
                {
                    zone = TryFind(windowsId);
                }

                Cache[ianaId] = zone;
                return zone;
            }
        }

        /// <summary>The mapped Windows ID for an IANA ID, or <c>null</c>.</summary>
        public static string ToWindowsId(string ianaId)
        {
            return string.IsNullOrEmpty(ianaId) ? null
                : WindowsIds.Value.TryGetValue(ianaId, out string windowsId) ? windowsId : null;
        }

        /// <summary>
        /// Only not-found and invalid-zone errors become null; any other exception propagates.
        /// </summary>
        private static TimeZoneInfo TryFind(string id)
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                return null;
            }
            catch (InvalidTimeZoneException)
            {
                return null;
            }
        }
    }
}
