/*
 * Downloads the curated challenge list from the bot's HTTP service under a selectable sort key.
 * Each JSON entry is parsed with MiniJson and kept only if its base64 payload decodes into a
 * DartChallenges.Challenge. Callers read Entries, Loading, Loaded and Error, look entries up by id
 * or map, and start fetches with Refresh, the throttled RequestRefresh, or SetSortAndRefresh. Only
 * one coroutine runs at a time. A successful parse replaces the whole list, while a failed fetch
 * or parse keeps the previous entries and sets Error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    // Fetches /curated-challenges from the bot and exposes `Entries`.
    // Entries whose payload fails to decode are dropped.
    internal sealed class DartCuratedChallenges : MonoBehaviour
    {
        /// <summary>
        /// Fields mirror the JSON keys read in FetchCoroutine; missing strings come from MiniJson
        /// and missing numbers default to 0.
        /// </summary>
        [Serializable]
        public sealed class Entry
        {
            public string Id;
            public string MapKey;
            public string Name;
            public long   CreatedAtMs;
            public string PayloadB64;
            public long   PublishedAt;
            public string AuthorUserId;
            public string AuthorName;
            public int    Likes;
            public int    Dislikes;
            public int    Attempts;
            public int    Completions;
            public long   WorldRecordMs;
            public string WorldRecordUserId;
            public string WorldRecordName;
            // Decoded payload, populated on fetch.
            public DartChallenges.Challenge Decoded;
        }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component.
        /// </summary>
        public static DartCuratedChallenges Instance { get; private set; }
        /// <summary>
        /// Replaced as a whole on each successful parse, so a list a caller already holds is never
        /// modified.
        /// </summary>
        public List<Entry> Entries { get; private set; } = new List<Entry>();
        public bool Loading { get; private set; }
        public bool Loaded { get; private set; }
        public string Error { get; private set; } = "";

        public enum SortKey { Newest = 0, Likes, Dislikes, Attempts, Completions, Oldest = 5 }
        public SortKey CurrentSort { get; private set; } = SortKey.Newest;

        /// <summary>
        /// Any value without its own case, including out-of-range casts, is sent as newest.
        /// </summary>
        public static string SortToWire(SortKey k)
        {
            switch (k)
            {
                case SortKey.Likes:       return "likes";
                case SortKey.Dislikes:    return "dislikes";
                case SortKey.Attempts:    return "attempts";
                case SortKey.Completions: return "completions";
                case SortKey.Oldest:      return "oldest";
                case SortKey.Newest:
                default:                  return "newest";
            }
        }

        public void SetSortAndRefresh(SortKey k)
        {
            // Skips only when the same key already produced a non-empty list; an empty or failed
            // result fetches again.
            if (CurrentSort == k && Loaded && Entries.Count > 0) return;
            CurrentSort = k;
            // Resetting the stamp also makes a later RequestRefresh treat the data as stale.
            _lastFetchTime = -1000f;
            Refresh();
        }

        private float _lastFetchTime = -1000f;
        private const float RefreshIntervalSec = 60f;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private UnityWebRequest _req;
        private bool _resumeFetch;

        private void OnEnable()
        {
            if (!_resumeFetch) return;
            _resumeFetch = false;
            Refresh();
        }

        private void OnDisable()
        {
            if (!Loading) return;
            StopAllCoroutines();
            if (_req != null) { _req.Dispose(); _req = null; }
            Loading = false;
            _resumeFetch = true;
        }

        public void Refresh()
        {
            // Guards against parallel fetches; a call made while loading does nothing, and a sort
            // changed meanwhile is fetched when the running fetch ends.
            if (Loading) return;
            StartCoroutine(FetchCoroutine());
        }

        // Throttle re-fetches; treats 60s as fresh.
        public void RequestRefresh()
        {
            // With a last fetch at 100 s, calls at 150 s do nothing and a call at 161 s fetches.
            // The initial -1000 makes the first call always fetch.
            if (Time.realtimeSinceStartup - _lastFetchTime > RefreshIntervalSec) Refresh();
        }

        public Entry FindById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < Entries.Count; i++)
                if (Entries[i].Id == id) return Entries[i];
            return null;
        }

        public List<Entry> ForMap(string mapKey)
        {
            var result = new List<Entry>();
            if (string.IsNullOrEmpty(mapKey)) return result;
            for (int i = 0; i < Entries.Count; i++)
                if (string.Equals(Entries[i].MapKey, mapKey, StringComparison.Ordinal))
                    result.Add(Entries[i]);
            return result;
        }

        private IEnumerator FetchCoroutine()
        {
            Loading = true;
            Error = "";
            // Stamped at the start, so a failed fetch also counts toward the 60 s throttle.
            _lastFetchTime = Time.realtimeSinceStartup;
            // Falls back to a fixed base when DartNet is absent or has no base configured.
            string baseUrl = DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase)
                ? DartNet.Instance.BotHttpBase : "https://challenge-bot.example";
            SortKey sort = CurrentSort;
            string url = baseUrl + "/curated-challenges?sort=" + SortToWire(sort);
            var req = UnityWebRequest.Get(url);
            _req = req;
            req.timeout = 10;
            yield return req.SendWebRequest();
            bool ok = req.result == UnityWebRequest.Result.Success;
            // The body is read even on failure, but it is parsed only on success.
            string body = req.downloadHandler != null ? (req.downloadHandler.text ?? "") : "";
            if (!ok)
            {
                Error = "Fetch failed: " + req.error + " (HTTP " + req.responseCode + ")";
                Debug.LogWarning("[DartCuratedChallenges] " + Error);
            }
            else
            {
                try
                {
                    // Each array element arrives as object text that the GetString and GetInt
                    // lookups below read by key.
                    var arr = MiniJson.GetObjectArray(body, "entries");
                    var parsed = new List<Entry>(arr.Count);
                    for (int i = 0; i < arr.Count; i++)
                    {
                        string obj = arr[i];
                        var e = new Entry
                        {
                            Id = MiniJson.GetString(obj, "id"),
                            MapKey = MiniJson.GetString(obj, "mapKey"),
                            Name = MiniJson.GetString(obj, "name"),
                            CreatedAtMs = MiniJson.GetLong(obj, "createdAtMs", 0),
                            PayloadB64 = MiniJson.GetString(obj, "payloadB64"),
                            PublishedAt = MiniJson.GetLong(obj, "publishedAt", 0),
                            AuthorUserId = MiniJson.GetString(obj, "authorUserId"),
                            AuthorName = MiniJson.GetString(obj, "authorName"),
                            Likes = MiniJson.GetInt(obj, "likes", 0),
                            Dislikes = MiniJson.GetInt(obj, "dislikes", 0),
                            Attempts = MiniJson.GetInt(obj, "attempts", 0),
                            Completions = MiniJson.GetInt(obj, "completions", 0),
                            WorldRecordMs = MiniJson.GetInt(obj, "worldRecordMs", 0),
                            WorldRecordUserId = MiniJson.GetString(obj, "worldRecordUserId"),
                            WorldRecordName = MiniJson.GetString(obj, "worldRecordName"),
                        };
                        // A decode failure drops only this entry. The null check also drops
                        // entries whose decode returns null without throwing.
                        try { e.Decoded = DartChallenges.DecodeFromBase64(e.PayloadB64); }
                        catch (System.Exception ex)
                        {
                            Debug.LogWarning("[DartCuratedChallenges] decode id=" + e.Id + ": " + ex.Message);
                        }
                        if (e.Decoded != null) { e.Decoded.Name = e.Name; parsed.Add(e); }
                    }
                    Entries = parsed;
                    // Loaded stays true after later failures, so old entries remain usable
                    // alongside a new Error.
                    Loaded = true;
                    Debug.Log("[DartCuratedChallenges] Loaded " + Entries.Count + " entries");
                }
                catch (System.Exception e)
                {
                    Error = "Parse error: " + e.Message;
                    Debug.LogWarning("[DartCuratedChallenges] " + Error);
                }
            }
            // Runs on both the success and failure paths, because parse errors are caught above;
            // this releases the request and clears Loading so Refresh can run again.
            req.Dispose();
            _req = null;
            Loading = false;
            if (sort != CurrentSort) Refresh();
        }
    }
}
