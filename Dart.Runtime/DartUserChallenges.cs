/*
 * Fetches the community list of user-published challenges, keeps only entries whose payload
 * decodes, and serves them to callers by id or by map, along with the local player's submission
 * quota. Refresh starts FetchCoroutine, which swaps Entries wholesale on success and then chains
 * FetchQuotaCoroutine, so every list refresh also refreshes the quota. RequestRefresh throttles
 * polling through _lastFetchTime, and SetSortAndRefresh resets that time so a sort change is
 * fetched on the next poll even if the current fetch is busy. Loading guards against overlapping
 * list fetches, but quota-only fetches are not guarded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    // Browses user-published custom challenges. Each entry has a name (optional),
    // a creator, the map key, and a base64 challenge string that
    // DartChallenges.DecodeFromBase64 understands.
    internal sealed class DartUserChallenges : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the most recently woken component.
        /// </summary>
        public static DartUserChallenges Instance { get; private set; }

        [Serializable]
        public sealed class Entry
        {
            public string Id;
            public string MapKey;
            public string Name;
            public long CreatedAtMs;
            public string PayloadB64;
            public long PublishedAt;
            public string AuthorUserId;
            public string AuthorName;
            public int Likes;
            public int Dislikes;
            public int Attempts;
            public int Completions;
            public long WorldRecordMs;
            public string WorldRecordUserId;
            public string WorldRecordName;
            /// <summary>
            /// Filled from PayloadB64 during the fetch; entries whose decode returns null or throws
            /// are dropped, so every entry in Entries has this set.
            /// </summary>
            public DartChallenges.Challenge Decoded;
        }

        public enum SortKey
        {
            Likes,
            Dislikes,
            Attempts,
            Completions,
            Newest,
            Oldest,
        }

        private const float RefreshIntervalSec = 30f;

        public bool Loading { get; private set; }
        public bool Loaded { get; private set; }
        public string Error { get; private set; } = "";
        public List<Entry> Entries { get; private set; } = new List<Entry>();
        public SortKey CurrentSort { get; private set; } = SortKey.Likes;

        // Submission quota for the local Steam user.
        public int QuotaUsed { get; private set; }
        public int QuotaMax { get; private set; } = 30;
        public bool QuotaKnown { get; private set; }

        /// <summary>
        /// Starts far in the past so the first RequestRefresh always fires, because
        /// realtimeSinceStartup is never negative and 0 - (-1000) = 1000 exceeds the 30 s interval.
        /// </summary>
        private float _lastFetchTime = -1000f;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // Clears the static only when it still points here, so destroying an older duplicate
            // does not wipe a newer instance.
            if (Instance == this) Instance = null;
        }

        public static string SortToWire(SortKey k)
        {
            // Any unlisted value falls back to the likes ordering.
            switch (k)
            {
                case SortKey.Dislikes: return "dislikes";
                case SortKey.Attempts: return "attempts";
                case SortKey.Completions: return "completions";
                case SortKey.Newest: return "newest";
                case SortKey.Oldest: return "oldest";
                case SortKey.Likes:
                default: return "likes";
            }
        }

        public void SetSortAndRefresh(SortKey k)
        {
            // Skips the network only when this sort is already shown with data; an empty or failed
            // load is retried even for the same key.
            if (CurrentSort == k && Loaded && Entries.Count > 0) return;
            CurrentSort = k;
            // If a fetch is already running, Refresh below does nothing, and that fetch keeps the
            // old sort in its URL. Resetting the time makes the next RequestRefresh fetch again
            // with the new sort.
            _lastFetchTime = -1000f;
            Refresh();
        }

        public void Refresh()
        {
            // Prevents a second overlapping list fetch; the call is dropped, not queued.
            if (Loading) return;
            StartCoroutine(FetchCoroutine());
        }

        // Periodic poll helper — this only actually hits the network if it's been
        // > RefreshIntervalSec since the last refresh.
        public void RequestRefresh()
        {
            // Example: last fetch at 100 s, a poll at 125 s gives 25 and does nothing, while a
            // poll at 131 s gives 31 and refreshes.
            if (Time.realtimeSinceStartup - _lastFetchTime > RefreshIntervalSec) Refresh();
        }

        public Entry FindById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Linear scan that returns the first entry with a matching id.
            for (int i = 0; i < Entries.Count; i++)
                if (Entries[i].Id == id) return Entries[i];
            return null;
        }

        public List<Entry> ForMap(string mapKey)
        {
            var list = new List<Entry>();
            // Returns a fresh list each call, in the server's sort order, and compares map keys by
            // exact ordinal match.
            if (string.IsNullOrEmpty(mapKey)) return list;
            for (int i = 0; i < Entries.Count; i++)
                if (string.Equals(Entries[i].MapKey, mapKey, StringComparison.Ordinal))
                    list.Add(Entries[i]);
            return list;
        }

        public void SetQuota(int used, int max)
        {
            QuotaUsed = used;
            // A missing or non-positive max falls back to 30, so SetQuota(5, 0) yields 5 of 30.
            QuotaMax = max > 0 ? max : 30;
            QuotaKnown = true;
        }

        public void RefreshQuotaOnly()
        {
            // Has no Loading guard, so it can run alongside a list fetch or another quota fetch.
            StartCoroutine(FetchQuotaCoroutine());
        }

        private IEnumerator FetchCoroutine()
        {
            Loading = true;
            Error = "";
            // Stamped at the start rather than the end, so the throttle interval counts from when
            // the request began.
            _lastFetchTime = Time.realtimeSinceStartup;

            // Uses the networking component's base address when it has one, otherwise a fixed
            // fallback host.
            string base_;
            if (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase))
                base_ = DartNet.Instance.BotHttpBase;
            else
                base_ = "https://puzzles.example";
            string url = base_ + "/user-challenges?sort=" + SortToWire(CurrentSort) + "&limit=500";

            UnityWebRequest req = UnityWebRequest.Get(url);
            req.timeout = 10;
            yield return req.SendWebRequest();

            bool ok = req.result == UnityWebRequest.Result.Success;
            string text = req.downloadHandler != null ? req.downloadHandler.text ?? "" : "";

            if (!ok)
            {
                // On failure, Entries and Loaded keep their previous values, so an earlier list
                // stays visible while Error explains the failure.
                Error = "Fetch failed: " + req.error + " (HTTP " + req.responseCode + ")";
                Debug.LogWarning("[DartUserChallenges] " + Error);
            }
            else
            {
                try
                {
                    var items = MiniJson.GetObjectArray(text, "entries");
                    var list = new List<Entry>(items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        string obj = items[i];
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
                        // Decode errors are caught per entry, so one bad payload drops only that
                        // entry instead of aborting the whole list.
                        try
                        {
                            e.Decoded = DartChallenges.DecodeFromBase64(e.PayloadB64);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning("[DartUserChallenges] decode id=" + e.Id + ": " + ex.Message);
                        }
                        // The server's name is the one shown: a rename changes it, not the payload's.
                        if (e.Decoded != null) { e.Decoded.Name = e.Name; list.Add(e); }
                    }
                    // Replaces the list reference instead of mutating it, so a list a caller read
                    // earlier is not changed under them.
                    Entries = list;
                    Loaded = true;
                    Debug.Log("[DartUserChallenges] Loaded " + Entries.Count + " entries sort=" + SortToWire(CurrentSort));
                }
                catch (Exception ex)
                {
                    // Any parse failure leaves the previous Entries in place.
                    Error = "Parse error: " + ex.Message;
                    Debug.LogWarning("[DartUserChallenges] " + Error);
                }
            }
            req.Dispose();
            // Cleared before the quota request, so a new list refresh may start while the quota
            // fetch is still pending.
            Loading = false;

            // Runs the quota fetch as a nested coroutine after every list attempt, including
            // failed ones.
            yield return FetchQuotaCoroutine();
        }

        private IEnumerator FetchQuotaCoroutine()
        {
            string mySteam = DartNet.SteamId64 ?? "";
            // With no Steam id, QuotaKnown stays false and the quota values are left untouched.
            if (string.IsNullOrEmpty(mySteam)) yield break;
            string base_;
            if (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase))
                base_ = DartNet.Instance.BotHttpBase;
            else
                base_ = "https://puzzles.example";
            string url = base_ + "/my-quota?steam=" + mySteam;
            UnityWebRequest req = UnityWebRequest.Get(url);
            req.timeout = 6;
            yield return req.SendWebRequest();
            try
            {
                // A failed request leaves the previous quota and QuotaKnown unchanged, and the
                // finally block disposes the request on every path.
                if (req.result == UnityWebRequest.Result.Success)
                {
                    string text = req.downloadHandler != null ? req.downloadHandler.text ?? "" : "";
                    int used = MiniJson.GetInt(text, "used", 0);
                    int max = MiniJson.GetInt(text, "max", 30);
                    SetQuota(used, max);
                }
            }
            finally { req.Dispose(); }
        }
    }
}
