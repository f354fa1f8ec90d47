using System;
using System.Collections.Generic;
using System.Globalization;

// One-key-per-line text format for the update manifest, simple to publish from any text editor.
//
// Format (lines starting with `#` and blank lines are ignored; keys are case-insensitive):
//
//   version=0.7.2
//   url=https://www.paintsite.example/
//   notes=Release notes text.
//
// A missing key reads as an empty string; the manifest is usable only when it carries a valid version.
public class UpdateInfo
    {
        public string version = "";
        public string url = "";
        public string notes = "";

        // Every key=value pair in the manifest, so a caller can read a key beyond the three typed fields.
        public Dictionary<string, string> values = new Dictionary<string, string>();

        public bool IsUsable()
        {
            return VersionCompare.IsValid(version);
        }

        public static UpdateInfo Parse(string text)
        {
            UpdateInfo info = new UpdateInfo();
            // Null or empty text yields all fields empty, which IsUsable rejects.
            if (string.IsNullOrEmpty(text)) return info;

            // Handle CRLF, CR and LF line endings.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') continue;

                int eq = line.IndexOf('=');
                // A line with no '=' or starting with '=' is skipped.
                if (eq <= 0) continue;

                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                // Only the first '=' splits, so values may contain '=' (query strings in urls).
                string val = line.Substring(eq + 1).Trim();
                if (key.Length == 0) continue;
                // A repeated key overwrites, so the last occurrence wins.
                info.values[key] = val;
            }

            // Well-known keys land as typed fields; every other key stays reachable through `values`.
            info.version = Get(info.values, "version");
            info.url = Get(info.values, "url");
            info.notes = Get(info.values, "notes");
            return info;
        }

        private static string Get(Dictionary<string, string> map, string key)
        {
            string v;
            return map.TryGetValue(key, out v) ? v : "";
        }
    }

// Dotted-number version comparison, kept apart from the manifest and the network code.
public static class VersionCompare
    {
        public static bool IsNewer(string remote, string local)
        {
            return Compare(remote, local) > 0;
        }

        public static bool IsValid(string v)
        {
            return Parse(v) != null;
        }

        // Compares two dotted-number version strings. Returns 1 when `a` is newer than `b`, -1 when older, and 0 when
        // they are the same version -- or when either one cannot be compared at all, so an unreadable manifest can never be
        // mistaken for a newer release.
        public static int Compare(string a, string b)
        {
            int[] pa = Parse(a);
            int[] pb = Parse(b);
            if (pa == null || pb == null) return 0;

            // The shorter version is padded with zeros, so "1.2" equals "1.2.0".
            int count = pa.Length > pb.Length ? pa.Length : pb.Length;
            for (int i = 0; i < count; i++)
            {
                int x = i < pa.Length ? pa[i] : 0;
                int y = i < pb.Length ? pb[i] : 0;
                if (x > y) return 1;
                if (x < y) return -1;
            }
            return 0;
        }

        // Splits "0.7.2" (an optional leading "v" is tolerated, as in "v0.7.2") into its numeric parts.
        // Returns null for an empty string, anything that is not numeric, or a value with an empty part (".7.2"), so a
        // truncated or garbled download can never be mistaken for a real version.
        public static int[] Parse(string version)
        {
            if (string.IsNullOrEmpty(version)) return null;
            string s = version.Trim();
            if (s.Length == 0) return null;
            // Only one leading v is stripped; "vv1" is left with a non-digit and is rejected.
            if (s[0] == 'v' || s[0] == 'V') s = s.Substring(1);

            // Cut anything after the dotted-number core (build metadata after '+', a pre-release or a stray word), so a
            // manifest only ever has to promise the plain X.Y.Z part.
            int cut = s.Length;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // The cut stops at the first char that is not a digit or dot: "1.2.3-beta" ->
                // "1.2.3".
                if (c == '.' || (c >= '0' && c <= '9')) continue;
                cut = i;
                break;
            }
            s = s.Substring(0, cut);
            // A string with no leading digit or dot, such as "beta", is unreadable.
            if (s.Length == 0) return null;

            string[] parts = s.Split('.');
            // Each component must be a number; an empty one makes the version unreadable.
            int[] nums = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // Also catches a trailing dot: "1.2." splits into an empty last part.
                if (parts[i].Length == 0) return null;
                int n;
                // NumberStyles.None rejects signs and spaces; a part too large for int also fails.
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n)) return null;
                nums[i] = n;
            }
            return nums;
        }
    }
