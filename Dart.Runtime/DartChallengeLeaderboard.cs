/*
 * Keeps one cache record per challenge ID and fills it by a coroutine that downloads and parses
 * the leaderboard. The InFlight flag and LastFetchAt time on each record gate new fetches: both
 * are set before the coroutine starts, and InFlight is cleared in its finally block on every
 * outcome. A failed request leaves the previous entries in place and still counts toward the wait,
 * so the next automatic attempt comes no sooner than 15 seconds after the failed one began.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Client-side cache + fetcher for the per-challenge leaderboard.
    /// Calls GET /challenge-leaderboard for a challengeId, parses
    /// <c>entries[]</c>, and caches the result keyed on challengeId so the
    /// result panel can render without re-fetching every frame.
    ///
    /// Per-challenge cache TTL 15 s, so repeated calls don't spam the backend.
    /// </summary>
    internal sealed class DartChallengeLeaderboard : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component, so a
        /// newer instance is not cleared by an older one.
        /// </summary>
        public static DartChallengeLeaderboard Instance { get; private set; }

        const float RefreshTtlSec = 15.0f;

        [Serializable]
        public sealed class Entry
        {
            public int Rank;
            public string Name;
            public string UserId;
            public long Ms;
            public long SubmittedAt;
            public bool IsYou;
            /// <summary>True when the backend reports a ghost for this entry.</summary>
            public bool HasGhost;
        }

        sealed class Cache
        {
            public bool InFlight;
            public List<Entry> Entries = new List<Entry>();
            /// <summary>
            /// Starting at -1000 makes the first EnsureFetched pass the 15 s check at once, since
            /// the difference is at least 1000.
            /// </summary>
            public float LastFetchAt = -1000f;
        }

        /// <summary>
        /// Ordinal comparison keeps IDs that differ only in letter case as separate records.
        /// </summary>
        readonly Dictionary<string, Cache> _byId = new Dictionary<string, Cache>(StringComparer.Ordinal);

        readonly List<UnityEngine.Networking.UnityWebRequest> _pending = new List<UnityEngine.Networking.UnityWebRequest>();

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        void OnDisable()
        {
            StopAllCoroutines();
            foreach (var r in _pending) r.Dispose();
            _pending.Clear();
            foreach (var c in _byId.Values)
            {
                if (!c.InFlight) continue;
                c.InFlight = false;
                c.LastFetchAt = -1000f;
            }
        }

        /// <summary>
        /// Return cached entries for this challengeId, or null if we have nothing
        /// yet. Cache never expires until the next fetch replaces it; staleness
        /// is gated by <see cref="EnsureFetched"/>.
        /// </summary>
        public List<Entry> GetEntries(string challengeId)
        {
            if (string.IsNullOrEmpty(challengeId)) return null;
            // A record created by EnsureFetched hands back its empty list before the first fetch
            // finishes, so null only means no fetch was ever requested for this ID.
            if (_byId.TryGetValue(challengeId, out var c)) return c.Entries;
            return null;
        }

        /// <summary>
        /// Kick a fetch if the cache for this challengeId is stale (or empty).
        /// Safe to call every frame; the dedupe check skips when an inflight is
        /// pending or the cache was refreshed within the TTL window.
        /// </summary>
        public void EnsureFetched(string challengeId)
        {
            if (string.IsNullOrEmpty(challengeId)) return;
            if (!_byId.TryGetValue(challengeId, out var c))
            {
                c = new Cache();
                _byId[challengeId] = c;
            }
            if (c.InFlight) return;
            // With a fetch started at 100 s, a call at 110 s is skipped (10 < 15) and one at 116 s
            // starts a new fetch.
            if (Time.realtimeSinceStartup - c.LastFetchAt < RefreshTtlSec) return;
            c.InFlight = true;
            // The time is stamped when the request starts, not when it completes, so a slow or
            // failed request uses up the same window.
            c.LastFetchAt = Time.realtimeSinceStartup;
            StartCoroutine(FetchCoroutine(challengeId, c));
        }

        /// <summary>Unconditional refetch (ignores TTL).</summary>
        public void ForceRefresh(string challengeId)
        {
            if (string.IsNullOrEmpty(challengeId)) return;
            if (!_byId.TryGetValue(challengeId, out var c))
            {
                c = new Cache();
                _byId[challengeId] = c;
            }
            // Even a forced refresh never overlaps a request already running for the same ID.
            if (c.InFlight) return;
            c.InFlight = true;
            c.LastFetchAt = Time.realtimeSinceStartup;
            StartCoroutine(FetchCoroutine(challengeId, c));
        }

        IEnumerator FetchCoroutine(string challengeId, Cache c)
        {
            // Uses the DartNet base address when one is set, and the constant address otherwise.
            string baseUrl = (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase))
                ? DartNet.Instance.BotHttpBase
                : "https://challenge-bot.example";
            string steamId = DartNet.SteamId64 ?? "";
            // The query asks for a limit of 100; the Steam ID is appended only when it is known.
            string url = baseUrl + "/challenge-leaderboard?chal=" + challengeId + "&limit=100";
            if (!string.IsNullOrEmpty(steamId))
                url += "&steam=" + steamId;

            var req = UnityEngine.Networking.UnityWebRequest.Get(url);
            _pending.Add(req);
            req.timeout = 8;
            yield return req.SendWebRequest();
            // The finally block disposes the request and clears InFlight on every path through
            // this block, including the early yield break on failure.
            try
            {
                if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[DartChallengeLeaderboard] fetch failed: " + req.error
                        + " (HTTP " + req.responseCode + ") url=" + url);
                    // A failed fetch leaves the existing entries untouched, so the panel keeps
                    // showing the last good list.
                    yield break;
                }

                string body = req.downloadHandler?.text ?? "";
                // Parse with MiniJson.
                var entriesList = MiniJson.GetObjectArray(body, "entries");
                var parsed = new List<Entry>(entriesList.Count);
                for (int i = 0; i < entriesList.Count; i++)
                {
                    string obj = entriesList[i];
                    bool isYou = false;
                    {
                        // isYou is read by hand: after the key and its colon, spaces and tabs are
                        // skipped and a value starting with 't' counts as true, so "isYou": true
                        // gives true and "isYou":false gives false.
                        int k = obj.IndexOf("\"isYou\"", StringComparison.Ordinal);
                        if (k >= 0)
                        {
                            int colon = obj.IndexOf(':', k);
                            if (colon > 0)
                            {
                                int p = colon + 1;
                                while (p < obj.Length && (obj[p] == ' ' || obj[p] == '\t')) p++;
                                if (p < obj.Length && obj[p] == 't') isYou = true;
                            }
                        }
                    }
                    parsed.Add(new Entry
                    {
                        Rank        = MiniJson.GetInt   (obj, "rank", 0),
                        Name        = MiniJson.GetString(obj, "name"),
                        UserId      = MiniJson.GetString(obj, "userId"),
                        Ms          = MiniJson.GetInt   (obj, "ms", 0),
                        SubmittedAt = MiniJson.GetLong  (obj, "submittedAt", 0),
                        IsYou       = isYou,
                        HasGhost    = MiniJson.GetInt   (obj, "hasGhost", 0) == 1,
                    });
                }
                // The whole list is replaced, not edited, so a caller still holding the old list
                // from GetEntries keeps seeing the old data.
                c.Entries = parsed;
                Debug.Log("[DartChallengeLeaderboard] loaded chal=" + challengeId
                    + " entries=" + parsed.Count);
            }
            finally
            {
                _pending.Remove(req);
                req.Dispose();
                c.InFlight = false;
            }
        }
    }
}
