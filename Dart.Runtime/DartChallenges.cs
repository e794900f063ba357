/*
 * The challenge model and the local challenge store. A challenge is a spawn savestate (the blob of
 * DartSavestateSlots), a finish box, optional kill and minimum-speed zones and an item rule, keyed
 * to a map. Saved challenges, personal bests and the signatures of published content live in
 * DartPaths.ChallengesFile, read once on first use and rewritten whole on every change. Curated
 * and user challenges are played without being saved: the challenge tab registers them as
 * transients so FindById resolves them. A challenge travels as a
 * base64 payload (USER_CHAL_PUBLISH, the curated and user lists); a payload whose magic or
 * layout does not match is refused.
 *
 * Payload layout (BinaryWriter, little-endian): "DCH" + version byte 1; Id, MapKey, Name
 * (length-prefixed UTF-8); CreatedAtMs (int64); EndMin, EndMax (4 floats); AllowItems (bool);
 * savestate length (int32, -1 = none) and bytes; zone count (int32) and per zone A-D (8 floats) and
 * MinSpeed (float).
 *
 * File lines: "chal=<payload>", "pb=<id> <ms>", "pub=<signature>"; '#' starts a comment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    internal static class DartChallenges
    {
        public sealed class KillZone
        {
            // Corners in order around the quad (world XY).
            public Vector2 A, B, C, D;
            /// <summary>Above zero, the zone only kills a player slower than this; zero kills always.</summary>
            public float MinSpeed;
            public bool IsSpeedGated { get { return MinSpeed > 0f; } }
        }

        public sealed class Challenge
        {
            public string Id;
            public string MapKey;
            public string Name;
            public long CreatedAtMs;
            public byte[] Savestate;
            public Vector2 EndMin;
            public Vector2 EndMax;
            public bool AllowItems;
            public List<KillZone> KillZones = new List<KillZone>();
        }

        const string K_SimpleKillzones = "chal_simple_killzones";
        const string TestIdPrefix = "__test__";
        static readonly byte[] Magic = { (byte)'D', (byte)'C', (byte)'H', 1 };

        static readonly List<Challenge> s_saved = new List<Challenge>();
        static readonly Dictionary<string, Challenge> s_transient = new Dictionary<string, Challenge>(StringComparer.Ordinal);
        static readonly Dictionary<string, long> s_pb = new Dictionary<string, long>(StringComparer.Ordinal);
        static readonly HashSet<string> s_published = new HashSet<string>(StringComparer.Ordinal);
        static bool s_loaded;

        // ───────────── store ─────────────

        public static IReadOnlyList<Challenge> All { get { EnsureLoaded(); return s_saved; } }

        /// <summary>A saved challenge first, then a registered transient; null when neither.</summary>
        public static Challenge FindById(string id)
        {
            Challenge c = FindSaved(id);
            if (c != null || string.IsNullOrEmpty(id)) return c;
            return s_transient.TryGetValue(id, out var t) ? t : null;
        }

        public static List<Challenge> ForMap(string mapKey)
        {
            EnsureLoaded();
            var list = new List<Challenge>();
            for (int i = 0; i < s_saved.Count; i++)
                if (string.Equals(s_saved[i].MapKey, mapKey, StringComparison.Ordinal)) list.Add(s_saved[i]);
            return list;
        }

        /// <summary>Saves a new challenge with a fresh id; null when the file cannot be written.</summary>
        public static Challenge Create(string mapKey, string name, Vector2 endMin, Vector2 endMax, byte[] savestate,
                                       bool allowItems, List<KillZone> killZones)
        {
            EnsureLoaded();
            var c = new Challenge
            {
                Id = Guid.NewGuid().ToString("N"),
                MapKey = mapKey,
                Name = string.IsNullOrEmpty(name) ? "Untitled" : name,
                CreatedAtMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
                Savestate = savestate,
                EndMin = endMin,
                EndMax = endMax,
                AllowItems = allowItems,
                KillZones = killZones != null ? new List<KillZone>(killZones) : new List<KillZone>(),
            };
            s_saved.Add(c);
            if (!Save()) { s_saved.Remove(c); return null; }
            return c;
        }

        public static void Update(string id, string name, Vector2 endMin, Vector2 endMax, byte[] savestate, List<KillZone> killZones, bool allowItems)
        {
            Challenge c = FindSaved(id);
            if (c == null) return;
            c.Name = string.IsNullOrEmpty(name) ? "Untitled" : name;
            c.EndMin = endMin;
            c.EndMax = endMax;
            c.Savestate = savestate;
            c.KillZones = killZones != null ? new List<KillZone>(killZones) : new List<KillZone>();
            c.AllowItems = allowItems;
            Save();
        }

        /// <summary>An empty or blank name leaves the challenge as it is.</summary>
        public static void Rename(string id, string name)
        {
            Challenge c = FindSaved(id);
            name = (name ?? "").Trim();
            if (c == null || name.Length == 0) return;
            c.Name = name;
            Save();
        }

        /// <summary>Removes a saved challenge and its personal best.</summary>
        public static void Delete(string id)
        {
            Challenge c = FindSaved(id);
            if (c == null) return;
            s_saved.Remove(c);
            s_pb.Remove(id);
            Save();
        }

        /// <summary>Makes a challenge that is not saved findable by id for this session.</summary>
        public static void RegisterTransient(Challenge c)
        {
            if (c == null || string.IsNullOrEmpty(c.Id)) return;
            s_transient[c.Id] = c;
        }

        // ───────────── personal bests ─────────────

        /// <summary>The best time in ms, or 0 when there is none.</summary>
        public static long GetPbMs(string id)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            EnsureLoaded();
            return s_pb.TryGetValue(id, out long ms) ? ms : 0;
        }

        /// <summary>Stores ms when there is no best yet or it is faster; true when stored.</summary>
        public static bool TrySetPb(string id, long ms)
        {
            if (string.IsNullOrEmpty(id) || ms <= 0) return false;
            long cur = GetPbMs(id);
            if (cur > 0 && ms >= cur) return false;
            s_pb[id] = ms;
            Save();
            return true;
        }

        // ───────────── publishing ─────────────

        /// <summary>
        /// Hash of what a challenge plays like: map, finish box, items, spawn and zones. Id, name
        /// and creation time are left out, so a renamed or re-saved copy has the same signature.
        /// </summary>
        public static string ContentSignature(Challenge c)
        {
            if (c == null) return "";
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(c.MapKey ?? "");
                WriteBody(w, c);
            }
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(ms.ToArray());
                var sb = new StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static bool IsSignaturePublished(string sig)
        {
            if (string.IsNullOrEmpty(sig)) return false;
            EnsureLoaded();
            return s_published.Contains(sig);
        }

        public static void MarkSignaturePublished(string sig)
        {
            if (string.IsNullOrEmpty(sig)) return;
            EnsureLoaded();
            if (s_published.Add(sig)) Save();
        }

        // ───────────── payload ─────────────

        public static string EncodeToBase64(Challenge c)
        {
            if (c == null) return null;
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(Magic);
                w.Write(c.Id ?? "");
                w.Write(c.MapKey ?? "");
                w.Write(c.Name ?? "");
                w.Write(c.CreatedAtMs);
                WriteBody(w, c);
            }
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Null for an empty payload; throws when it is not base64 or its magic or layout does
        /// not match.
        /// </summary>
        public static Challenge DecodeFromBase64(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return null;
            byte[] data = Convert.FromBase64String(b64.Trim());
            if (data.Length < Magic.Length) throw new InvalidDataException("payload too short");
            for (int i = 0; i < Magic.Length; i++)
                if (data[i] != Magic[i]) throw new InvalidDataException("not a challenge payload");
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data, Magic.Length, data.Length - Magic.Length), Encoding.UTF8))
                {
                    var c = new Challenge
                    {
                        Id = r.ReadString(),
                        MapKey = r.ReadString(),
                        Name = r.ReadString(),
                        CreatedAtMs = r.ReadInt64(),
                        EndMin = new Vector2(r.ReadSingle(), r.ReadSingle()),
                        EndMax = new Vector2(r.ReadSingle(), r.ReadSingle()),
                        AllowItems = r.ReadBoolean(),
                    };
                    int len = r.ReadInt32();
                    c.Savestate = len < 0 ? null : r.ReadBytes(len);
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        c.KillZones.Add(new KillZone
                        {
                            A = new Vector2(r.ReadSingle(), r.ReadSingle()),
                            B = new Vector2(r.ReadSingle(), r.ReadSingle()),
                            C = new Vector2(r.ReadSingle(), r.ReadSingle()),
                            D = new Vector2(r.ReadSingle(), r.ReadSingle()),
                            MinSpeed = r.ReadSingle(),
                        });
                    }
                    if (r.BaseStream.Position != r.BaseStream.Length || string.IsNullOrEmpty(c.Id))
                        throw new InvalidDataException("payload layout mismatch");
                    return c;
                }
            }
            catch (EndOfStreamException) { throw new InvalidDataException("payload truncated"); }
        }

        // ───────────── spawn blob ─────────────

        public static int ExtractItemHash(byte[] savestate)
        {
            return DartSavestateSlots.TryReadBlob(savestate, out var s) ? s.ItemHash : 0;
        }

        /// <summary>The spawn position in world units (FP raw / 65536).</summary>
        public static bool ExtractSpawnXY(byte[] savestate, out float x, out float y)
        {
            x = 0f; y = 0f;
            if (!DartSavestateSlots.TryReadBlob(savestate, out var s)) return false;
            x = s.PosX / 65536f;
            y = s.PosY / 65536f;
            return true;
        }

        // ───────────── run helpers ─────────────

        /// <summary>The "Simple Killzones" toggle: zones drawn as outlines only during a run.</summary>
        public static bool SimpleKillzones
        {
            get { try { return DartSettings.GetBool(K_SimpleKillzones, false); } catch { return false; } }
            set { try { DartSettings.SetBool(K_SimpleKillzones, value); } catch { } }
        }

        /// <summary>Even-odd test against the quad A-B-C-D.</summary>
        public static bool PointInQuad(Vector2 p, KillZone z)
        {
            if (z == null) return false;
            Vector2[] v = { z.A, z.B, z.C, z.D };
            bool inside = false;
            for (int i = 0, j = 3; i < 4; j = i++)
            {
                if ((v[i].y > p.y) != (v[j].y > p.y)
                    && p.x < (v[j].x - v[i].x) * (p.y - v[i].y) / (v[j].y - v[i].y) + v[i].x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>"s.fff" under a minute, "m:ss.fff" from one minute; negatives show as 0.</summary>
        public static string FormatMs(long ms)
        {
            if (ms < 0) ms = 0;
            long m = ms / 60000, s = ms / 1000 % 60, f = ms % 1000;
            return m > 0 ? m + ":" + s.ToString("00") + "." + f.ToString("000") : s + "." + f.ToString("000");
        }

        static readonly char[] s_fmtBuf = new char[24];

        /// <summary>Same text as FormatMs, built in a reused buffer for the per-frame timer.</summary>
        public static string FormatMsFast(long ms)
        {
            if (ms < 0) ms = 0;
            long m = ms / 60000, s = ms / 1000 % 60, f = ms % 1000;
            int p = s_fmtBuf.Length;
            s_fmtBuf[--p] = (char)('0' + f % 10);
            s_fmtBuf[--p] = (char)('0' + f / 10 % 10);
            s_fmtBuf[--p] = (char)('0' + f / 100);
            s_fmtBuf[--p] = '.';
            s_fmtBuf[--p] = (char)('0' + s % 10);
            if (m > 0 || s >= 10) s_fmtBuf[--p] = (char)('0' + s / 10);
            if (m > 0)
            {
                s_fmtBuf[--p] = ':';
                do { s_fmtBuf[--p] = (char)('0' + m % 10); m /= 10; } while (m > 0);
            }
            return new string(s_fmtBuf, p, s_fmtBuf.Length - p);
        }

        // ───────────── internals ─────────────

        static Challenge FindSaved(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            EnsureLoaded();
            for (int i = 0; i < s_saved.Count; i++)
                if (s_saved[i].Id == id) return s_saved[i];
            return null;
        }

        static void WriteBody(BinaryWriter w, Challenge c)
        {
            w.Write(c.EndMin.x); w.Write(c.EndMin.y);
            w.Write(c.EndMax.x); w.Write(c.EndMax.y);
            w.Write(c.AllowItems);
            if (c.Savestate == null) w.Write(-1);
            else { w.Write(c.Savestate.Length); w.Write(c.Savestate); }
            int n = c.KillZones != null ? c.KillZones.Count : 0;
            w.Write(n);
            for (int i = 0; i < n; i++)
            {
                KillZone z = c.KillZones[i] ?? new KillZone();
                w.Write(z.A.x); w.Write(z.A.y); w.Write(z.B.x); w.Write(z.B.y);
                w.Write(z.C.x); w.Write(z.C.y); w.Write(z.D.x); w.Write(z.D.y);
                w.Write(z.MinSpeed);
            }
        }

        static void EnsureLoaded()
        {
            if (s_loaded) return;
            s_loaded = true;
            string path = DartPaths.ChallengesFile;
            try
            {
                if (!File.Exists(path)) return;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string ln = raw.Trim();
                    if (ln.Length == 0 || ln[0] == '#') continue;
                    int eq = ln.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = ln.Substring(0, eq), v = ln.Substring(eq + 1);
                    if (k == "chal")
                    {
                        try { var c = DecodeFromBase64(v); if (c != null) s_saved.Add(c); }
                        catch (Exception ex) { Debug.LogWarning("[DartChallenges] skipped a damaged challenge: " + ex.Message); }
                    }
                    else if (k == "pb")
                    {
                        int sp = v.LastIndexOf(' ');
                        if (sp > 0 && long.TryParse(v.Substring(sp + 1), out long ms) && ms > 0) s_pb[v.Substring(0, sp)] = ms;
                    }
                    else if (k == "pub") s_published.Add(v);
                }
            }
            catch (Exception ex) { Debug.LogWarning("[DartChallenges] load: " + ex.Message); }
        }

        /// <summary>Rewrites the whole file; the PBs of editor test runs stay in memory only.</summary>
        static bool Save()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("# DART challenges\n");
                foreach (var c in s_saved) sb.Append("chal=").Append(EncodeToBase64(c)).Append('\n');
                foreach (var kv in s_pb)
                    if (!kv.Key.StartsWith(TestIdPrefix, StringComparison.Ordinal))
                        sb.Append("pb=").Append(kv.Key).Append(' ').Append(kv.Value).Append('\n');
                foreach (var sig in s_published) sb.Append("pub=").Append(sig).Append('\n');
                string path = DartPaths.ChallengesFile;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartChallenges] save: " + ex.Message);
                return false;
            }
        }
    }
}
