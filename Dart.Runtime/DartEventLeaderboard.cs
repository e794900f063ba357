/*
 * Downloads the event leaderboard from the bot server and keeps it as a list of Entry rows, which
 * UI code reads through Instance. RequestRefresh limits fetches to one per 15 seconds and calls
 * Refresh, which starts FetchCoroutine unless one is already running. The coroutine records the
 * URL, HTTP code and body length for diagnostics. It then either sets Error or refills Entries
 * from the JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    internal sealed class DartEventLeaderboard : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake; OnDestroy clears it only if this object still holds it.
        /// </summary>
        public static DartEventLeaderboard Instance { get; private set; }

        public bool Loading { get; private set; }
        public bool Loaded { get; private set; }
        /// <summary>
        /// Empty after a successful fetch; reset at the start of every fetch.
        /// </summary>
        public string Error { get; private set; } = "";
        public List<Entry> Entries { get; private set; } = new List<Entry>();

        public int LastRawLen { get; private set; }
        public int LastHttpCode { get; private set; }
        public string LastUrl { get; private set; } = "";

        private const float RefreshIntervalSec = 15f;
        /// <summary>
        /// Starts at -1000 so the first RequestRefresh always fetches.
        /// </summary>
        private float _lastFetchTime = -1000f;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void Refresh()
        {
            // Only one request runs at a time; calls made while one is loading are dropped.
            if (Loading) return;
            StartCoroutine(FetchCoroutine());
        }

        public void RequestRefresh()
        {
            // Measured from the start of the last fetch: a call 10 s after a fetch is ignored,
            // while one at 16 s fetches.
            if (Time.realtimeSinceStartup - _lastFetchTime > RefreshIntervalSec)
            {
                Refresh();
            }
        }

        private IEnumerator FetchCoroutine()
        {
            Loading = true;
            Error = "";
            // Stamped before the request, so RequestRefresh stays throttled while a request is in
            // flight or after it fails.
            _lastFetchTime = Time.realtimeSinceStartup;

            // Uses DartNet's bot base when it is set, otherwise the built-in default host.
            string baseUrl = (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase))
                ? DartNet.Instance.BotHttpBase
                : "https://events-bot.example";
            string url = baseUrl + "/event-leaderboard";
            LastUrl = url;

            UnityWebRequest req = UnityWebRequest.Get(url);
            // Timeout in seconds; a timed-out request ends as a failed result.
            req.timeout = 8;
            yield return req.SendWebRequest();

            bool ok = req.result == UnityWebRequest.Result.Success;
            LastHttpCode = (int)req.responseCode;
            string raw = req.downloadHandler != null ? (req.downloadHandler.text ?? "") : "";
            LastRawLen = raw.Length;

            // On failure, Entries keeps its previous rows and Loaded keeps its value.
            if (!ok)
            {
                Error = "Fetch failed: " + req.error + " (HTTP " + LastHttpCode + ")";
                Debug.LogWarning("[DartEventLeaderboard] " + Error + " (" + url + ")");
            }
            else
            {
                try
                {
                    List<string> entryObjs = MiniJson.GetObjectArray(raw, "entries");
                    Entries.Clear();
                    for (int i = 0; i < entryObjs.Count; i++)
                    {
                        string obj = entryObjs[i];
                        Entries.Add(new Entry
                        {
                            rank = MiniJson.GetInt(obj, "rank", 0),
                            name = MiniJson.GetString(obj, "name"),
                            event_wins = MiniJson.GetInt(obj, "event_wins", 0),
                            podiums = MiniJson.GetInt(obj, "podiums", 0),
                            events_entered = MiniJson.GetInt(obj, "events_entered", 0),
                            streak = MiniJson.GetInt(obj, "streak", 0),
                            ep = MiniJson.GetInt(obj, "ep", 0)
                        });
                    }
                    // Once set, Loaded stays true even after later failures.
                    Loaded = true;
                    Debug.Log("[DartEventLeaderboard] Loaded " + Entries.Count + " entries (" + LastRawLen + " bytes)");
                }
                catch (Exception e)
                {
                    Error = "Parse error: " + e.Message;
                    Debug.LogWarning("[DartEventLeaderboard] " + Error + " (raw: " + raw + ")");
                }
            }
            // The request is disposed on both paths, then Loading is cleared so the next Refresh
            // can run.
            req.Dispose();
            Loading = false;
        }

        [Serializable] private class Response { public Entry[] entries; }

        [Serializable]
        public class Entry
        {
            public int rank;
            public string name = "";
            public int event_wins;
            public int podiums;
            public int events_entered;
            public int streak;
            public int ep;
        }
    }
}
