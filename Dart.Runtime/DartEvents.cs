/*
 * Fetches the list of community events from the bot server and exposes it as the Current array
 * through Instance. RequestRefresh fetches only when nothing is loading and the data is missing or
 * older than two minutes. ForceRefresh skips the age check. Both start FetchCoroutine, which
 * parses the events JSON into a new array. The new array is swapped in only when parsing finishes,
 * so readers never see a half-filled list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    internal sealed class DartEvents : MonoBehaviour
    {
        public static DartEvents Instance { get; private set; }

        public bool Loading { get; private set; }
        public bool Loaded { get; private set; }
        public string Error { get; private set; } = "";
        /// <summary>
        /// Empty until the first successful parse; it is replaced as a whole and never edited in
        /// place.
        /// </summary>
        public Event[] Current { get; private set; } = new Event[0];

        private const float RefreshIntervalSec = 120f;
        /// <summary>
        /// Starts far in the past so no data counts as fresh at launch.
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

        public void RequestRefresh()
        {
            if (Loading) return;
            float now = Time.realtimeSinceStartup;
            // Until a load succeeds, Loaded stays false and every call retries. After that, a call
            // 60 s after the last fetch is skipped and one at 130 s fetches.
            if (Loaded && (now - _lastFetchTime) < RefreshIntervalSec) return;
            // Stamped before starting, so the two-minute window runs from the request, not from
            // its completion.
            _lastFetchTime = now;
            StartCoroutine(FetchCoroutine());
        }

        public void ForceRefresh()
        {
            // Skips the age check but still refuses to start a second request while one is
            // running.
            if (Loading) return;
            _lastFetchTime = Time.realtimeSinceStartup;
            StartCoroutine(FetchCoroutine());
        }

        private IEnumerator FetchCoroutine()
        {
            Loading = true;
            Error = "";

            string baseUrl = (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase))
                ? DartNet.Instance.BotHttpBase
                : "https://events-bot.example";
            string url = baseUrl + "/events";

            UnityWebRequest req = UnityWebRequest.Get(url);
            req.timeout = 8;
            yield return req.SendWebRequest();

            bool ok = req.result == UnityWebRequest.Result.Success;
            string raw = req.downloadHandler != null ? (req.downloadHandler.text ?? "") : "";

            // A failed fetch leaves Current and Loaded as they were, so readers keep the last good
            // list.
            if (!ok)
            {
                Error = "Fetch failed: " + req.error + " (HTTP " + (int)req.responseCode + ")";
                Debug.LogWarning("[DartEvents] " + Error + " (" + url + ")");
            }
            else
            {
                try
                {
                    List<string> eventObjs = MiniJson.GetObjectArray(raw, "events");
                    // Filled in a local array and assigned to Current only after every element
                    // parses.
                    Event[] arr = new Event[eventObjs.Count];
                    for (int i = 0; i < eventObjs.Count; i++)
                    {
                        string obj = eventObjs[i];
                        // Missing numeric keys default to 0.
                        arr[i] = new Event
                        {
                            id = MiniJson.GetString(obj, "id"),
                            name = MiniJson.GetString(obj, "name"),
                            description = MiniJson.GetString(obj, "description"),
                            location = MiniJson.GetString(obj, "location"),
                            startTime = MiniJson.GetInt(obj, "startTime", 0),
                            endTime = MiniJson.GetInt(obj, "endTime", 0),
                            status = MiniJson.GetInt(obj, "status", 0),
                            interested = MiniJson.GetInt(obj, "interested", 0),
                            url = MiniJson.GetString(obj, "url")
                        };
                    }
                    Current = arr;
                    Loaded = true;
                    Debug.Log("[DartEvents] Loaded " + arr.Length + " events (" + raw.Length + " bytes)");
                }
                catch (Exception e)
                {
                    Error = "Parse error: " + e.Message;
                    Debug.LogWarning("[DartEvents] " + Error + " (raw: " + raw + ")");
                }
            }
            // The request is released on both paths before Loading is cleared.
            req.Dispose();
            Loading = false;
        }

        [Serializable]
        public class Event
        {
            public string id = "";
            public string name = "";
            public string description = "";
            public string location = "";
            public string url = "";
            public long startTime;
            public long endTime;
            public int status;
            public int interested;
        }
    }
}
