/*
 * Runs two endless coroutines on a single-instance MonoBehaviour, both against the same presence
 * endpoint built from BaseUrl. One reports the player's current qualifying Photon room. The other
 * reads back the list of active rooms into a static set that IsInGame answers from without network
 * access. Reporting runs all the time, while polling runs only while KeybindPanel reports open,
 * and the set is emptied once the panel closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    internal sealed class DartPresence : MonoBehaviour
    {
        private const float ReportIntervalSec = 5f;    // own match heartbeat (always)
        private const float PollIntervalSec = 4f;       // GET /presence (only while panel is open)

        public static DartPresence Instance { get; private set; }

        // Background in-game set, refreshed only while the panel is open. Cleared when
        // the panel closes — showing in-game dots requires opening the panel.
        private static readonly HashSet<string> s_inGame = new HashSet<string>();

        // Reads the cached status without hitting the network.
        public static bool IsInGame(string roomId) =>
            !string.IsNullOrEmpty(roomId) && s_inGame.Contains(roomId);

        private bool _wasPanelOpen;

        private void Awake()
        {
            // A second instance removes only this component, not its GameObject, and starts no
            // loops, so only the first instance's coroutines run.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
            StartCoroutine(ReportLoop());
            StartCoroutine(PollLoop());
        }

        private static string BaseUrl()
        {
            // Uses the DartNet-supplied base when it is non-empty; otherwise it falls back to the
            // fixed default address.
            if (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase))
                return DartNet.Instance.BotHttpBase;
            return "https://presence.example";
        }

        private string _lastReportedRoom = "";

        // ── Report heartbeat — always runs ──
        // Sends active=true+region while in a custom lobby; sends active=false when the player
        // leaves (explicit clear so the bot removes them from inGame immediately on leave).
        private IEnumerator ReportLoop()
        {
            // Realtime waits keep the 5-second cadence independent of Time.timeScale; because each
            // Post is awaited, the actual period is 5 seconds plus the request time.
            var wait = new WaitForSecondsRealtime(ReportIntervalSec);
            while (true)
            {
                string roomId, region;
                if (TryGetCustomMatch(out roomId, out region))
                {
                    if (!string.IsNullOrEmpty(_lastReportedRoom) && _lastReportedRoom != roomId)
                        yield return Post(_lastReportedRoom, "", false);
                    _lastReportedRoom = roomId;
                    yield return Post(roomId, region, true);
                }
                else if (!string.IsNullOrEmpty(_lastReportedRoom))
                {
                    // The remembered room is cleared before the request, so exactly one inactive
                    // report goes out per leave, whether or not that request succeeds.
                    string prev = _lastReportedRoom;
                    _lastReportedRoom = "";
                    yield return Post(prev, "", false);
                }
                yield return wait;
            }
        }

        // ── Background poll — only while panel is open ──
        // Pauses when the panel closes and clears the cached set so stale dots don't persist.
        private IEnumerator PollLoop()
        {
            var wait = new WaitForSecondsRealtime(PollIntervalSec);
            while (true)
            {
                bool open = false;
                // An exception while reading the panel state counts as closed.
                try { open = KeybindPanel.IsOpen; } catch { }

                if (open)
                {
                    yield return Poll();
                    _wasPanelOpen = true;
                }
                else
                {
                    // Clears only on the open-to-closed transition, so a panel that stays closed
                    // does no work on each tick.
                    if (_wasPanelOpen) s_inGame.Clear();
                    _wasPanelOpen = false;
                }
                yield return wait;
            }
        }

        // Replaces the cached in-game set with the room ids the bot reports.
        private IEnumerator Poll()
        {
            string url = BaseUrl() + "/presence";
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 8;
                yield return req.SendWebRequest();
                // A network or HTTP failure leaves the previous set in place until the next
                // successful poll.
                if (req.result != UnityWebRequest.Result.Success) yield break;

                string text = req.downloadHandler != null ? (req.downloadHandler.text ?? "") : "";
                try
                {
                    List<string> rooms = MiniJson.GetObjectArray(text, "rooms");
                    // The clear happens only after the rooms array was extracted, so a body on
                    // which GetObjectArray throws also keeps the previous set.
                    s_inGame.Clear();
                    for (int i = 0; i < rooms.Count; i++)
                    {
                        string id = MiniJson.GetString(rooms[i], "id");
                        if (!string.IsNullOrEmpty(id)) s_inGame.Add(id);
                    }
                }
                catch { }
            }
        }

        private static bool TryGetCustomMatch(out string roomId, out string region)
        {
            roomId = "";
            region = "";
            try
            {
                if (!DartBridge.IsStageLoaded() || !DartBridge.IsInPhotonRoom()) return false;

                var online = StellarManager.Instance != null ? StellarManager.Instance.OnlineSystem : null;
                if (online == null) return false;

                var client = online.Client;
                if (client == null || client.CurrentRoom == null) return false;

                var room = client.CurrentRoom;
                int lt = 0;
                var cp = room.CustomProperties;
                // Convert.ToInt32 accepts any boxed numeric type, while a value it cannot convert
                // throws into the outer catch and gives false. Only rooms whose "lt" property
                // equals 1 qualify, and a missing property counts as 0.
                if (cp != null && cp.ContainsKey("lt") && cp["lt"] != null)
                    lt = Convert.ToInt32(cp["lt"]);
                if (lt != 1) return false;

                roomId = room.Name ?? "";
                if (string.IsNullOrEmpty(roomId)) return false;

                // A failed region lookup still reports the room, only with an empty region.
                try { region = (DartBridge.NormalizeRegionCode(DartBridge.GetCurrentRegion()) ?? "").ToLowerInvariant(); }
                catch { region = ""; }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private IEnumerator Post(string roomId, string region, bool active)
        {
            // Nothing is sent without a room id, and the response status and body are never
            // examined.
            if (string.IsNullOrEmpty(roomId)) yield break;

            string url = BaseUrl() + "/presence";
            string json =
                "{\"roomId\":\"" + Escape(roomId) + "\"," +
                "\"region\":\"" + Escape(region) + "\"," +
                "\"active\":" + (active ? "true" : "false") + "}";
            byte[] body = System.Text.Encoding.UTF8.GetBytes(json);

            using (var req = new UnityWebRequest(url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(body);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 8;
                yield return req.SendWebRequest();
            }
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first so that the backslashes added before quotes are not
            // doubled again; for example a"b\c becomes a\"b\\c. No other characters are escaped.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
