/*
 * Caches user settings in a case-insensitive dictionary that is read from the key=value file at
 * DartPaths.SettingsFile on first access. Every SetBool, SetString and ReplaceAll call rewrites
 * the whole file. The IfMissing setters only change memory until the next save or Flush. SetBool
 * and SetString then raise OnChanged, and read or write errors are logged and otherwise ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Dart.Runtime
{
    // DART in-memory settings cache backed by a small key=value file.
    internal static class DartSettings
    {
        private static readonly Dictionary<string, string> s_data
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static bool s_loaded;

        private static string Path
        {
            get { return DartPaths.SettingsFile; }
        }

        private static void EnsureLoaded()
        {
            if (s_loaded) return;
            // The flag is set before reading, so a missing or unreadable file is never retried and
            // the cache simply starts empty.
            s_loaded = true;
            try
            {
                if (!File.Exists(Path)) return;
                // Splitting on the newline alone also handles CRLF files, because Trim removes the
                // trailing carriage return.
                var lines = File.ReadAllText(Path).Split(new[] { '\n' });
                foreach (var ln in lines)
                {
                    var t = ln.Trim();
                    if (t.Length == 0 || t[0] == '#') continue;
                    int eq = t.IndexOf('=');
                    // Lines with no '=' or with '=' first are skipped; only the first '=' splits,
                    // so "a=b=c" stores key "a" with value "b=c", and a later line for the same
                    // key overwrites the earlier one.
                    if (eq <= 0) continue;
                    var k = t.Substring(0, eq).Trim();
                    var v = t.Substring(eq + 1).Trim();
                    if (k.Length > 0) s_data[k] = v;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DART.Settings] load: " + ex);
            }
        }

        public static bool GetBool(string key, bool fallback)
        {
            EnsureLoaded();
            string v;
            if (!s_data.TryGetValue(key, out v)) return fallback;
            // Accepts 1, true and on, or 0, false and off, with the words matched
            // case-insensitively; any other stored value, such as "yes", returns fallback.
            if (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                || v.Equals("on", StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)
                || v.Equals("off", StringComparison.OrdinalIgnoreCase)) return false;
            return fallback;
        }

        public static void SetBool(string key, bool value)
        {
            EnsureLoaded();
            s_data[key] = value ? "1" : "0";
            Save();
            // Listeners receive "on" or "off", even though the file stores "1" or "0".
            try { OnChanged?.Invoke(key, value ? "on" : "off"); } catch { }
        }

        public static string GetString(string key, string fallback)
        {
            EnsureLoaded();
            string v;
            return s_data.TryGetValue(key, out v) ? v : fallback;
        }

        public static void SetString(string key, string value)
        {
            EnsureLoaded();
            // A null value deletes the key, and OnChanged then reports null as the new value.
            if (value == null) s_data.Remove(key);
            else s_data[key] = value;
            Save();
            try { OnChanged?.Invoke(key, value); } catch { }
        }

        /// <summary>Fires (key, new value or null) after SetBool/SetString.</summary>
        public static event Action<string, string> OnChanged;

        private static void Save()
        {
            try
            {
                using (var sw = new StreamWriter(Path, false))
                {
                    // The header starts with '#', so EnsureLoaded skips it on the next load.
                    sw.WriteLine("# DART settings — auto-saved.");
                    foreach (var kv in s_data) sw.WriteLine(kv.Key + "=" + kv.Value.Replace('\r', ' ').Replace('\n', ' '));
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DART.Settings] save: " + ex);
            }
        }

        // Snapshot of all keys. Returns a copy so callers can walk it safely.
        public static Dictionary<string, string> ExportAll()
        {
            EnsureLoaded();
            // The copy keeps the case-insensitive comparer, so lookups in it match lookups in the
            // cache.
            return new Dictionary<string, string>(s_data, StringComparer.OrdinalIgnoreCase);
        }

        // Replace all keys with the given bag. Doesn't fire OnChanged.
        public static void ReplaceAll(Dictionary<string, string> bag)
        {
            EnsureLoaded();
            s_data.Clear();
            // A null bag clears every setting and saves a file holding only the header; empty keys
            // are dropped, and null values are stored as empty strings.
            if (bag != null) foreach (var kv in bag) if (!string.IsNullOrEmpty(kv.Key)) s_data[kv.Key] = kv.Value ?? "";
            Save();
        }

        // True if the settings already have a value for this key.
        public static bool HasKey(string key)
        {
            EnsureLoaded();
            return s_data.ContainsKey(key);
        }

        // Insert a default only if the key isn't already present.
        public static void SetBoolIfMissing(string key, bool value)
        {
            EnsureLoaded();
            if (s_data.ContainsKey(key)) return;
            s_data[key] = value ? "1" : "0";
            // Doesn't call Save(); the next Set() or Flush() writes it.
        }

        public static void SetStringIfMissing(string key, string value)
        {
            EnsureLoaded();
            if (s_data.ContainsKey(key)) return;
            // Like SetBoolIfMissing, this writes nothing to disk until a later save.
            s_data[key] = value ?? "";
        }

        public static void Flush() { Save(); }
    }
}
