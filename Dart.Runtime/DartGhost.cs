/*
 * Ghosts of challenge runs. While an attempt runs, the host component samples the local player's
 * position every 50 ms of unscaled time. A valid finish keeps the recording as the last run, and a
 * new local PB also stores it as this challenge's PB ghost (in DART.ghosts/ under DartPaths.Root;
 * editor test runs stay in memory). When the bot accepts the run as a new PB (CHALLENGE_RUN_ACK
 * newPb=1) the last run is uploaded over DartNet as
 * "CHAL_GHOST_UPLOAD id=<challenge> ms=<run ms> data=<base64 ghost>", answered by
 * "CHAL_GHOST_ACK id= status=ok|no_run|bad". Server ghosts are fetched from
 * GET <BotHttpBase>/challenge-ghost?chal=<challenge>&user=<userId>, which answers
 * {"ms":<int>,"data":"<base64 ghost>"} or 404. One ghost is selected at a time, either the local
 * PB ("me") or a leaderboard row; during an attempt of its challenge the host draws it at the
 * position it had at the same time into its run.
 *
 * Ghost bytes: "DGH1", sample count (int32), then per sample the time since the start in ms
 * (int32) and the world X and Y (floats), little-endian.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    internal static class DartGhost
    {
        const string MeUser = "me";
        const float SampleEveryMs = 50f;
        const float StatusHoldSec = 8f;
        static readonly byte[] Magic = { (byte)'D', (byte)'G', (byte)'H', (byte)'1' };

        struct Sample { public int T; public float X, Y; }

        static Host s_host;

        // Recording of the running attempt.
        static List<Sample> s_rec;
        static string s_recChal;
        static float s_recStart;
        static float s_lastSampleMs;

        // Last valid finished run, uploaded once the bot accepts it as a PB.
        static string s_lastRunChal;
        static long s_lastRunMs;
        static byte[] s_lastRunData;

        // Local PB ghosts by challenge id (null = looked up, none).
        static readonly Dictionary<string, byte[]> s_localPb = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        // The selected ghost; s_selSamples stays null while loading or after a failed load.
        static string s_selChal, s_selUser, s_selName;
        static long s_selMs;
        static Sample[] s_selSamples;
        static bool s_selFailed;
        static int s_selSerial;

        static readonly Dictionary<string, KeyValuePair<string, float>> s_status = new Dictionary<string, KeyValuePair<string, float>>(StringComparer.Ordinal);

        // ───────────── attempt hooks (DartChallengeRun) ─────────────

        public static void OnAttemptStarted(string challengeId, string mapKey, float startUnscaled)
        {
            EnsureHost();
            s_rec = new List<Sample>();
            s_recChal = challengeId;
            s_recStart = startUnscaled;
            s_lastSampleMs = float.NegativeInfinity;
        }

        public static void OnAttemptCancelled()
        {
            s_rec = null;
            s_recChal = null;
        }

        /// <summary>
        /// Ends the recording; a valid run becomes the run to upload, and a new PB also its ghost.
        /// </summary>
        public static void OnAttemptFinished(string challengeId, long ms, bool valid, bool newPb)
        {
            List<Sample> rec = s_rec;
            bool mine = s_recChal == challengeId;
            s_rec = null;
            s_recChal = null;
            if (!valid || !mine || rec == null) return;
            SampleNow(rec, ms);
            if (rec.Count < 2) return;
            byte[] data = Encode(rec);
            s_lastRunChal = challengeId;
            s_lastRunMs = ms;
            s_lastRunData = data;
            if (newPb) StoreLocalPb(challengeId, data);
        }

        // ───────────── upload (DartNet) ─────────────

        /// <summary>CHALLENGE_RUN_ACK status=ok newPb=1: upload the run that was just accepted.</summary>
        public static void OnRunAccepted(string challengeId)
        {
            if (string.IsNullOrEmpty(challengeId) || s_lastRunChal != challengeId || s_lastRunData == null) return;
            DartNet net = DartNet.Instance;
            if (net == null) return;
            net.Send("CHAL_GHOST_UPLOAD id=" + challengeId + " ms=" + s_lastRunMs + " data=" + Convert.ToBase64String(s_lastRunData));
            s_lastRunChal = null;
            s_lastRunData = null;
            SetStatus(challengeId, "Ghost: uploading your run…");
        }

        public static void OnGhostAck(string challengeId, string status)
        {
            if (string.IsNullOrEmpty(challengeId)) return;
            if (status == "ok")
            {
                SetStatus(challengeId, "Ghost: your run is uploaded");
                // The leaderboard row now carries hasGhost.
                try { if (DartChallengeLeaderboard.Instance != null) DartChallengeLeaderboard.Instance.ForceRefresh(challengeId); } catch { }
            }
            else if (status == "no_run") SetStatus(challengeId, "Ghost: not stored (no run on record)");
            else SetStatus(challengeId, "Ghost: upload refused (" + status + ")");
        }

        // ───────────── selection ─────────────

        public static bool HasLocalPb(string challengeId)
        {
            return LoadLocalPb(challengeId) != null;
        }

        public static void ToggleMyPbGhost(string challengeId)
        {
            if (IsSelected(challengeId, MeUser)) { ClearSelection(); return; }
            byte[] data = LoadLocalPb(challengeId);
            Sample[] samples = data != null ? Decode(data) : null;
            if (samples == null) { SetStatus(challengeId, "Ghost: no PB ghost recorded"); return; }
            Select(challengeId, MeUser, "My PB", DartChallenges.GetPbMs(challengeId));
            s_selSamples = samples;
        }

        /// <summary>Selects a leaderboard row's ghost and downloads it, or clears it when selected.</summary>
        public static void ToggleServerGhost(string challengeId, string userId, string name, long ms)
        {
            if (string.IsNullOrEmpty(challengeId) || string.IsNullOrEmpty(userId)) return;
            if (IsSelected(challengeId, userId)) { ClearSelection(); return; }
            Select(challengeId, userId, string.IsNullOrEmpty(name) ? "?" : name, ms);
            EnsureHost();
            s_host.StartCoroutine(Download(s_selSerial, challengeId, userId));
        }

        public static bool IsSelected(string challengeId, string userId)
        {
            return s_selChal != null && s_selChal == challengeId && s_selUser == userId;
        }

        public static bool HasSelection(string challengeId)
        {
            return s_selChal != null && s_selChal == challengeId;
        }

        public static void ClearSelection()
        {
            s_selSerial++;
            s_selChal = s_selUser = s_selName = null;
            s_selMs = 0;
            s_selSamples = null;
            s_selFailed = false;
        }

        /// <summary>What the ghost of this challenge is doing, or "" when there is nothing to say.</summary>
        public static string StatusText(string challengeId)
        {
            if (string.IsNullOrEmpty(challengeId)) return "";
            if (HasSelection(challengeId))
            {
                if (s_selFailed) return "Ghost: " + s_selName + "'s run is not available";
                if (s_selSamples == null) return "Ghost: loading " + s_selName + "…";
                return "Ghost: racing " + s_selName + (s_selMs > 0 ? " (" + DartChallenges.FormatMs(s_selMs) + ")" : "");
            }
            if (s_status.TryGetValue(challengeId, out var st) && Time.unscaledTime < st.Value) return st.Key;
            return "";
        }

        // ───────────── internals ─────────────

        static void Select(string chal, string user, string name, long ms)
        {
            ClearSelection();
            s_selChal = chal;
            s_selUser = user;
            s_selName = name;
            s_selMs = ms;
        }

        static void SetStatus(string chal, string text)
        {
            s_status[chal] = new KeyValuePair<string, float>(text, Time.unscaledTime + StatusHoldSec);
        }

        static IEnumerator Download(int serial, string chal, string user)
        {
            string baseUrl = (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase))
                ? DartNet.Instance.BotHttpBase
                : "https://challenge-bot.example";
            string url = baseUrl + "/challenge-ghost?chal=" + Uri.EscapeDataString(chal) + "&user=" + Uri.EscapeDataString(user);
            var req = UnityWebRequest.Get(url);
            req.timeout = 8;
            yield return req.SendWebRequest();
            try
            {
                // A newer selection (or a clear) made this answer stale.
                if (serial != s_selSerial) yield break;
                Sample[] samples = null;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    string body = req.downloadHandler?.text ?? "";
                    try { samples = Decode(Convert.FromBase64String(MiniJson.GetString(body, "data"))); } catch { }
                    int ms = MiniJson.GetInt(body, "ms", 0);
                    if (ms > 0) s_selMs = ms;
                }
                else Debug.LogWarning("[DartGhost] fetch failed: " + req.error + " (HTTP " + req.responseCode + ") url=" + url);
                s_selSamples = samples;
                s_selFailed = samples == null;
            }
            finally { req.Dispose(); }
        }

        static void StoreLocalPb(string chal, byte[] data)
        {
            s_localPb[chal] = data;
            if (chal.StartsWith("__test__", StringComparison.Ordinal)) return;
            try
            {
                string path = LocalPbPath(chal);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
            }
            catch (Exception ex) { Debug.LogWarning("[DartGhost] save PB ghost: " + ex.Message); }
        }

        static byte[] LoadLocalPb(string chal)
        {
            if (string.IsNullOrEmpty(chal)) return null;
            if (s_localPb.TryGetValue(chal, out var data)) return data;
            try
            {
                string path = LocalPbPath(chal);
                if (File.Exists(path)) data = File.ReadAllBytes(path);
            }
            catch { }
            s_localPb[chal] = data;
            return data;
        }

        static string LocalPbPath(string chal)
        {
            var name = new System.Text.StringBuilder(chal.Length);
            foreach (char ch in chal) name.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            return Path.Combine(Path.Combine(DartPaths.Root, "DART.ghosts"), name + ".ghost");
        }

        static byte[] Encode(List<Sample> rec)
        {
            var ms = new MemoryStream(8 + rec.Count * 12);
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                w.Write(rec.Count);
                foreach (var s in rec) { w.Write(s.T); w.Write(s.X); w.Write(s.Y); }
            }
            return ms.ToArray();
        }

        /// <summary>Null unless the bytes are a ghost with at least two samples.</summary>
        static Sample[] Decode(byte[] data)
        {
            if (data == null || data.Length < 8) return null;
            for (int i = 0; i < Magic.Length; i++) if (data[i] != Magic[i]) return null;
            int n = BitConverter.ToInt32(data, 4);
            if (n < 2 || data.Length != 8 + n * 12) return null;
            var arr = new Sample[n];
            for (int i = 0; i < n; i++)
            {
                int o = 8 + i * 12;
                arr[i] = new Sample { T = BitConverter.ToInt32(data, o), X = BitConverter.ToSingle(data, o + 4), Y = BitConverter.ToSingle(data, o + 8) };
            }
            return arr;
        }

        /// <summary>Adds the local player's position at time tMs, when the player can be found.</summary>
        static void SampleNow(List<Sample> rec, float tMs)
        {
            Transform root = null;
            try { root = DartOutlineTuner.FindSelfRoot(); } catch { }
            if (root == null) return;
            Vector3 p = root.position;
            rec.Add(new Sample { T = (int)tMs, X = p.x, Y = p.y });
            s_lastSampleMs = tMs;
        }

        /// <summary>The ghost's position tMs into its run, between the samples around it.</summary>
        static Vector2 PositionAt(Sample[] s, float tMs)
        {
            if (tMs <= s[0].T) return new Vector2(s[0].X, s[0].Y);
            for (int i = 1; i < s.Length; i++)
            {
                if (tMs > s[i].T) continue;
                float k = s[i].T > s[i - 1].T ? (tMs - s[i - 1].T) / (s[i].T - s[i - 1].T) : 1f;
                return new Vector2(Mathf.Lerp(s[i - 1].X, s[i].X, k), Mathf.Lerp(s[i - 1].Y, s[i].Y, k));
            }
            var last = s[s.Length - 1];
            return new Vector2(last.X, last.Y);
        }

        static void EnsureHost()
        {
            if (s_host != null) return;
            var go = new GameObject("DART.Ghost");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_host = go.AddComponent<Host>();
        }

        /// <summary>Samples the running attempt and draws the selected ghost during it.</summary>
        internal sealed class Host : MonoBehaviour
        {
            void Update()
            {
                List<Sample> rec = s_rec;
                if (rec == null) return;
                float tMs = (Time.unscaledTime - s_recStart) * 1000f;
                if (tMs - s_lastSampleMs < SampleEveryMs) return;
                SampleNow(rec, tMs);
            }

            void OnGUI()
            {
                Event ev = Event.current;
                if (ev == null || ev.type != EventType.Repaint) return;
                Sample[] s = s_selSamples;
                if (s_rec == null || s == null || s_selChal != s_recChal) return;
                try { if (KeybindPanel.IsOpen) return; } catch { }
                Camera cam = Camera.main;
                if (cam == null) return;
                Vector2 w = PositionAt(s, (Time.unscaledTime - s_recStart) * 1000f);
                Vector3 sp = cam.WorldToScreenPoint(new Vector3(w.x, w.y, 0f));
                if (sp.z <= 0f) return;
                Rect r = new Rect(sp.x - 13f, Screen.height - sp.y - 13f, 26f, 26f);
                Color prev = GUI.color;
                GUI.color = new Color(0.55f, 0.92f, 1f, 0.45f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = new Color(0.55f, 0.92f, 1f, 0.9f);
                GUI.Label(new Rect(r.x - 60f, r.y - 20f, r.width + 120f, 18f), s_selName ?? "ghost");
                GUI.color = prev;
            }
        }
    }
}
