// Stand-in for UnityEngine.PlayerPrefs (Unity engine, not available here): kept in the file "prefs" under the player's settings folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        /// <summary>
        /// This lock lets the methods be called from any thread, unlike Unity, whose PlayerPrefs
        /// throw when called off the main thread.
        /// </summary>
        static readonly object gate = new object();
        static Dictionary<string, object> values;
        static bool dirty;

        static string FilePath
        {
            // One plain text file is used on every platform, unlike Unity, which on Windows keeps
            // PlayerPrefs in the registry.
            get { return Path.Combine(Application.persistentDataPath, "prefs"); }
        }

        static Dictionary<string, object> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, object>();
                    Read();
                }
                return values;
            }
        }

        static void Read()
        {
            string path = FilePath;
            if (!File.Exists(path))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 3)
                {
                    continue;
                }
                string key = Unescape(parts[1]);
                switch (parts[0])
                {
                    case "i":
                        int i;
                        if (int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                        {
                            values[key] = i;
                        }
                        break;
                    case "f":
                        float f;
                        if (float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                        {
                            values[key] = f;
                        }
                        break;
                    case "s":
                        values[key] = Unescape(parts[2]);
                        break;
                }
            }
        }

        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        static void Set(string key, object value)
        {
            lock (gate)
            {
                Values[key] = value;
                dirty = true;
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (gate)
            {
                object v;
                return Values.TryGetValue(key, out v) && v is T t ? t : defaultValue;
            }
        }

        public static void SetInt(string key, int value)
        {
            Set(key, value);
        }

        public static void SetFloat(string key, float value)
        {
            Set(key, value);
        }

        public static void SetString(string key, string value)
        {
            Set(key, value ?? "");
        }

        public static int GetInt(string key)
        {
            return Get(key, 0);
        }

        public static int GetInt(string key, int defaultValue)
        {
            return Get(key, defaultValue);
        }

        public static float GetFloat(string key)
        {
            return Get(key, 0f);
        }

        public static float GetFloat(string key, float defaultValue)
        {
            return Get(key, defaultValue);
        }

        public static string GetString(string key)
        {
            return Get(key, "");
        }

        public static string GetString(string key, string defaultValue)
        {
            return Get(key, defaultValue);
        }

        public static bool HasKey(string key)
        {
            lock (gate)
            {
                return Values.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (gate)
            {
                dirty |= Values.Remove(key);
            }
        }

        public static void DeleteAll()
        {
            lock (gate)
            {
                Values.Clear();
                dirty = true;
            }
        }

        public static void Save()
        {
            lock (gate)
            {
                if (!dirty || values == null)
                {
                    return;
                }
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, object> kv in values)
                {
                    string kind = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                    string text = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
                        : kv.Value is int i ? i.ToString(CultureInfo.InvariantCulture)
                        : Escape((string)kv.Value);
                    sb.Append(kind).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(text).Append('\n');
                }
                string path = FilePath;
                string temp = path + ".tmp";
                File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(temp, path);
                dirty = false;
            }
        }
    }
}
