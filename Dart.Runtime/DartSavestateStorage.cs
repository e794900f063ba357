/*
 * Named savestates per map, kept in DartPaths.SavestatesFile. Each line holds one entry as four
 * tab-separated fields: map key, name, "ro" (read-only) or "rw", and the savestate blob of
 * DartSavestateSlots in base64; empty lines and lines starting with '#' are skipped, and so is a
 * line that does not have four fields or whose blob is not base64. The file is read once, on first
 * use. A read-only entry is never overwritten; a writable one takes the capture made while it is
 * the active savestate, and the whole file is then rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    internal static class DartSavestateStorage
    {
        public sealed class Entry
        {
            public string Name;
            internal string MapKey;
            internal bool ReadOnly;
            internal byte[] Blob;
        }

        static readonly List<Entry> s_entries = new List<Entry>();
        static bool s_loaded;

        /// <summary>The entries of one map, in file order.</summary>
        public static IList<Entry> GetForMap(string mapKey)
        {
            EnsureLoaded();
            var list = new List<Entry>();
            for (int i = 0; i < s_entries.Count; i++)
                if (string.Equals(s_entries[i].MapKey, mapKey, StringComparison.Ordinal)) list.Add(s_entries[i]);
            return list;
        }

        public static bool IsReadOnly(string name)
        {
            EnsureLoaded();
            for (int i = 0; i < s_entries.Count; i++)
                if (s_entries[i].ReadOnly && string.Equals(s_entries[i].Name, name, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Replaces a writable entry's state and rewrites the file.</summary>
        internal static void SetBlob(Entry e, byte[] blob)
        {
            if (e == null || e.ReadOnly || blob == null) return;
            e.Blob = blob;
            Save();
        }

        static void EnsureLoaded()
        {
            if (s_loaded) return;
            s_loaded = true;
            string path = DartPaths.SavestatesFile;
            try
            {
                if (!File.Exists(path)) return;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string ln = raw.TrimEnd('\r');
                    if (ln.Length == 0 || ln[0] == '#') continue;
                    string[] f = ln.Split('\t');
                    if (f.Length != 4) continue;
                    byte[] blob;
                    try { blob = Convert.FromBase64String(f[3].Trim()); } catch { continue; }
                    s_entries.Add(new Entry { MapKey = f[0], Name = f[1], ReadOnly = f[2].Trim() == "ro", Blob = blob });
                }
            }
            catch (Exception ex) { Debug.LogWarning("[DartSavestateStorage] load: " + ex.Message); }
        }

        static void Save()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("# DART savestates: map<TAB>name<TAB>ro|rw<TAB>base64\n");
                foreach (var e in s_entries)
                    sb.Append(e.MapKey).Append('\t').Append(e.Name).Append('\t').Append(e.ReadOnly ? "ro" : "rw")
                      .Append('\t').Append(Convert.ToBase64String(e.Blob ?? new byte[0])).Append('\n');
                string path = DartPaths.SavestatesFile;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex) { Debug.LogWarning("[DartSavestateStorage] save: " + ex.Message); }
        }
    }
}
