// Stands in for UnityEngine.PlayerPrefs: typed key/value settings, kept in a file when PlayerPrefs.filePath is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// A thread-safe dictionary of int, float and string values. Stand-in API: when filePath is
    /// set, the values are read from it on first use after the change, and the file is rewritten
    /// on every Set, DeleteKey, DeleteAll and Save, so a later start sees them. With no filePath
    /// the values live in memory only. As in Unity, Get of a key stored with another type gives
    /// the default.
    /// File format: one "type TAB key TAB value" line per key (type i, f or s; backslash escapes).
    /// </summary>
    public class PlayerPrefs
    {
        /// <summary>
        /// Any thread may call these methods because every access takes this lock. Unity only
        /// allows PlayerPrefs calls from the main thread.
        /// </summary>
        private static readonly object s_Lock = new object();
        private static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();
        private static string s_FilePath;
        private static bool s_Loaded;

        /// <summary>Stand-in API: the backing file, or null to keep values in memory.</summary>
        public static string filePath
        {
            get { lock (s_Lock) return s_FilePath; }
            set
            {
                lock (s_Lock)
                {
                    s_FilePath = value;
                    s_Values.Clear();
                    s_Loaded = false;
                }
            }
        }

        public static bool HasKey(string key)
        {
            lock (s_Lock)
            {
                EnsureLoaded();
                return key != null && s_Values.ContainsKey(key);
            }
        }

        public static int GetInt(string key) { return GetInt(key, 0); }

        public static int GetInt(string key, int defaultValue)
        {
            object v = Get(key);
            return v is int ? (int)v : defaultValue;
        }

        public static float GetFloat(string key) { return GetFloat(key, 0f); }

        public static float GetFloat(string key, float defaultValue)
        {
            object v = Get(key);
            return v is float ? (float)v : defaultValue;
        }

        public static string GetString(string key) { return GetString(key, string.Empty); }

        public static string GetString(string key, string defaultValue)
        {
            object v = Get(key);
            return v is string ? (string)v : defaultValue;
        }

        public static void SetInt(string key, int value) { Set(key, value); }

        public static void SetFloat(string key, float value) { Set(key, value); }

        public static void SetString(string key, string value) { Set(key, value ?? string.Empty); }

        public static void DeleteKey(string key)
        {
            lock (s_Lock)
            {
                EnsureLoaded();
                if (key != null && s_Values.Remove(key)) WriteFile();
            }
        }

        public static void DeleteAll()
        {
            lock (s_Lock)
            {
                EnsureLoaded();
                s_Values.Clear();
                WriteFile();
            }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                EnsureLoaded();
                WriteFile();
            }
        }

        private static object Get(string key)
        {
            if (key == null) return null;
            lock (s_Lock)
            {
                EnsureLoaded();
                object v;
                return s_Values.TryGetValue(key, out v) ? v : null;
            }
        }

        private static void Set(string key, object value)
        {
            if (key == null) throw new ArgumentNullException("key");
            lock (s_Lock)
            {
                EnsureLoaded();
                s_Values[key] = value;
                // Unity writes changes to disk only on Save or when the application quits. Here
                // every change rewrites the file at once, so values already set are on disk even
                // if the process stops without saving.
                WriteFile();
            }
        }

        private static void EnsureLoaded()
        {
            if (s_Loaded) return;
            s_Loaded = true;
            if (string.IsNullOrEmpty(s_FilePath) || !File.Exists(s_FilePath)) return;
            try
            {
                foreach (string line in File.ReadAllLines(s_FilePath, Encoding.UTF8))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length != 3) continue;
                    string key = Unescape(parts[1]);
                    string value = Unescape(parts[2]);
                    switch (parts[0])
                    {
                        case "i":
                            int i;
                            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) s_Values[key] = i;
                            break;
                        case "f":
                            float f;
                            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) s_Values[key] = f;
                            break;
                        case "s":
                            s_Values[key] = value;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("PlayerPrefs: could not read " + s_FilePath + ": " + e.Message);
            }
        }

        private static void WriteFile()
        {
            if (string.IsNullOrEmpty(s_FilePath)) return;
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, object> kv in s_Values)
            {
                string type, text;
                if (kv.Value is int) { type = "i"; text = ((int)kv.Value).ToString(CultureInfo.InvariantCulture); }
                else if (kv.Value is float) { type = "f"; text = ((float)kv.Value).ToString("R", CultureInfo.InvariantCulture); }
                else { type = "s"; text = (string)kv.Value; }
                sb.Append(type).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(text)).Append('\n');
            }
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(s_FilePath));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string tmp = s_FilePath + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(s_FilePath)) File.Delete(s_FilePath);
                File.Move(tmp, s_FilePath);
            }
            catch (Exception e)
            {
                Debug.LogWarning("PlayerPrefs: could not write " + s_FilePath + ": " + e.Message);
            }
        }

        private static string Escape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = s[++i];
                switch (n)
                {
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
