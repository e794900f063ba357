/*
 * Keeps one scene-wide copy of the player's ladder profile, fetched over HTTP from the bot for the
 * current steam ID. Callers use RequestRefresh, which fetches only when the ID changed or the last
 * attempt is at least 15 seconds old, or ForceRefresh, which skips that check. Both refuse to
 * start while a fetch is running. FetchCoroutine builds the request URL, waits for the response
 * and parses it field by field into a Data graph, which replaces Current only after every part has
 * parsed. Failures land in Error while Current keeps its previous value, and the Last* properties
 * record the URL, status, size and row counts of the latest attempt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    /// <summary>
    /// Fetches the player's DART profile (Elo / W-L / recent matches /
    /// rivalries / events / badges) from the bot over HTTP.  Refreshes
    /// whenever the connected steam ID changes (or is unchanged but >15 s stale).
    /// On failure the error is recorded in <see cref="Error"/>.
    /// </summary>
    internal sealed class DartProfile : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this unconditionally, and OnDestroy clears it only for the same instance, so
        /// an older instance's teardown cannot null out a newer one.
        /// </summary>
        public static DartProfile Instance { get; private set; }

        /// <summary>
        /// One recently played match, with ageSec read from the response's ageSec field and 0
        /// passed as its fallback.
        /// </summary>
        [Serializable]
        public class RecentRow
        {
            public string opponent = "";
            public string result   = "";
            public string score    = "";
            public int    ageSec   = 0;
        }
        /// <summary>
        /// Head-to-head totals against one opponent, copied as sent, so wins plus losses is not
        /// checked against games.
        /// </summary>
        [Serializable]
        public class RivalRow
        {
            public string opponent = "";
            public int    wins     = 0;
            public int    losses   = 0;
            public int    games    = 0;
            public int    mapW     = 0;
            public int    mapL     = 0;
        }
        [Serializable]
        public class EventRow
        {
            public string type  = "";
            public string name  = "";
            public int    place = 0;
        }
        /// <summary>
        /// owned and selected come from integer fields, and url may have been made absolute during
        /// parsing.
        /// </summary>
        [Serializable]
        public class BadgeInfo
        {
            public string key      = "";
            public string name     = "";
            public string url      = "";
            public bool   owned    = false;
            public bool   selected = false;
        }

        /// <summary>
        /// Arrays start empty rather than null, so a Data built without parsing can still be
        /// iterated without null checks.
        /// </summary>
        [Serializable]
        public class Data
        {
            public string     name     = "";
            public string     tier     = "";
            public int        rank     = 0;
            public int        elo      = 0;
            public int        peak     = 0;
            public int        wins     = 0;
            public int        losses   = 0;
            public int        matches  = 0;
            public int        mapW     = 0;
            public int        mapL     = 0;
            public int        mapStreak = 0;
            public int        streak   = 0;
            public RecentRow[] recent    = new RecentRow[0];
            public RivalRow[]  rivalries = new RivalRow[0];
            public EventRow[]  events    = new EventRow[0];
            public BadgeInfo[] badges    = new BadgeInfo[0];
        }

        /// <summary>
        /// Minimum gap, in realtime seconds, between RequestRefresh fetches for an unchanged steam
        /// ID.
        /// </summary>
        private const float RefreshIntervalSec = 15f;

        public bool  Loading { get; private set; }
        /// <summary>
        /// Becomes true after the first successful parse and is never reset, so it stays true even
        /// when a later fetch fails.
        /// </summary>
        public bool  Loaded  { get; private set; }
        public string Error  { get; private set; } = "";
        /// <summary>
        /// Null until the first successful parse, then replaced as a whole object on each later
        /// success.
        /// </summary>
        public Data  Current { get; private set; }
        /// <summary>
        /// Diagnostics from the latest attempt: LastUrl, LastHttpCode and LastRawLen update even on
        /// failure, while the row counts update only on success.
        /// </summary>
        public string LastUrl { get; private set; } = "";
        public int    LastRawLen    { get; private set; }
        public int    LastHttpCode  { get; private set; }
        public int    LastRecentN   { get; private set; }
        public int    LastRivalN    { get; private set; }

        /// <summary>
        /// Starts far in the past so the first RequestRefresh is never held back by the interval
        /// check.
        /// </summary>
        private float  _lastFetchTime = -1000f;
        private string _lastFetchedSteam = "";

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Trigger a refetch if the steam id changed or the cache is stale.</summary>
        public void RequestRefresh()
        {
            // With no steam ID, no fetch happens and any earlier data and error stay as they were.
            var steam = DartNet.SteamId64 ?? "";
            if (string.IsNullOrEmpty(steam)) return;
            // Calls made while a fetch runs are dropped, including ones for a new steam ID; the
            // next call after completion picks the change up.
            if (Loading) return;
            bool steamChanged = !string.Equals(steam, _lastFetchedSteam, StringComparison.Ordinal);
            float now = Time.realtimeSinceStartup;
            // Example: after a fetch at t=100 s for the same ID, a call at t=110 s is skipped (10
            // < 15) and a call at t=115 s fetches.
            if (!steamChanged && now - _lastFetchTime < RefreshIntervalSec) return;
            // The time and ID are recorded before the request goes out, so a failed fetch also
            // waits the full interval before RequestRefresh retries.
            _lastFetchTime = now;
            _lastFetchedSteam = steam;
            // StartCoroutine runs FetchCoroutine up to its first yield at once, so Loading is
            // already true when this returns.
            StartCoroutine(FetchCoroutine(steam));
        }

        /// <summary>Force a fetch regardless of cache freshness.</summary>
        public void ForceRefresh()
        {
            var steam = DartNet.SteamId64 ?? "";
            if (string.IsNullOrEmpty(steam)) return;
            if (Loading) return;
            // Updates the same bookkeeping as RequestRefresh, so the next RequestRefresh counts
            // its interval from this fetch.
            _lastFetchTime = Time.realtimeSinceStartup;
            _lastFetchedSteam = steam;
            StartCoroutine(FetchCoroutine(steam));
        }

        // -----------------------------------------------------------------

        private IEnumerator FetchCoroutine(string steam)
        {
            // Error is cleared up front, so it reads empty while a fetch runs even if the previous
            // attempt failed.
            Loading = true;
            Error   = "";

            // A configured BotHttpBase wins, otherwise a fixed default base is used; the chosen
            // base is also used below to complete badge URLs.
            string baseUrl = DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase)
                ? DartNet.Instance.BotHttpBase
                : "https://ladder-bot.example";
            // The steam ID is escaped so reserved characters in it cannot alter the query string.
            string url = baseUrl + "/profile?steam=" + Uri.EscapeDataString(steam);
            LastUrl = url;

            using (var req = UnityWebRequest.Get(url))
            {
                // Short timeout so an unreachable bot fails fast.
                req.timeout = 8;
                yield return req.SendWebRequest();

                // Only a Success result takes the parsing path; every other result is reported as
                // a fetch failure. The response code is recorded either way.
                bool ok = req.result == UnityWebRequest.Result.Success;
                LastHttpCode = (int)req.responseCode;
                // A missing download handler or body becomes an empty string, so LastRawLen and
                // the logging below never see null.
                string raw = req.downloadHandler?.text ?? "";
                LastRawLen  = raw.Length;
                if (!ok)
                {
                    Error = "Fetch failed: " + req.error + " (HTTP " + LastHttpCode + ")";
                    Debug.LogWarning("[DartProfile] " + Error + " (" + url + ")");
                }
                else
                {
                    try
                    {
                        // The whole profile is built in a local before Current is touched, so an
                        // exception anywhere in parsing leaves the previous profile in place.
                        var d = new Data
                        {
                            name      = MiniJson.GetString(raw, "name"),
                            tier      = MiniJson.GetString(raw, "tier"),
                            rank      = MiniJson.GetInt   (raw, "rank",      0),
                            elo       = MiniJson.GetInt   (raw, "elo",       0),
                            peak      = MiniJson.GetInt   (raw, "peak",      0),
                            wins      = MiniJson.GetInt   (raw, "wins",      0),
                            losses    = MiniJson.GetInt   (raw, "losses",    0),
                            matches   = MiniJson.GetInt   (raw, "matches",   0),
                            mapW      = MiniJson.GetInt   (raw, "mapW",      0),
                            mapL      = MiniJson.GetInt   (raw, "mapL",      0),
                            mapStreak = MiniJson.GetInt   (raw, "mapStreak", 0),
                            streak    = MiniJson.GetInt   (raw, "streak",    0)
                        };

                        // Each array entry is the raw text of one object and is read again with
                        // the same helpers; the rivalries, events and badges lists follow the same
                        // pattern.
                        var rawRecent = MiniJson.GetObjectArray(raw, "recent");
                        var recent = new RecentRow[rawRecent.Count];
                        for (int i = 0; i < rawRecent.Count; i++)
                        {
                            string o = rawRecent[i];
                            recent[i] = new RecentRow
                            {
                                opponent = MiniJson.GetString(o, "opponent"),
                                result   = MiniJson.GetString(o, "result"),
                                score    = MiniJson.GetString(o, "score"),
                                ageSec   = MiniJson.GetInt(o, "ageSec", 0)
                            };
                        }
                        d.recent = recent;

                        var rawRiv = MiniJson.GetObjectArray(raw, "rivalries");
                        var riv = new RivalRow[rawRiv.Count];
                        for (int i = 0; i < rawRiv.Count; i++)
                        {
                            string o = rawRiv[i];
                            riv[i] = new RivalRow
                            {
                                opponent = MiniJson.GetString(o, "opponent"),
                                wins     = MiniJson.GetInt(o, "wins",     0),
                                losses   = MiniJson.GetInt(o, "losses",   0),
                                games    = MiniJson.GetInt(o, "games",    0),
                                mapW     = MiniJson.GetInt(o, "mapW",     0),
                                mapL     = MiniJson.GetInt(o, "mapL",     0)
                            };
                        }
                        d.rivalries = riv;

                        var rawEv = MiniJson.GetObjectArray(raw, "events");
                        var ev = new EventRow[rawEv.Count];
                        for (int i = 0; i < rawEv.Count; i++)
                        {
                            string o = rawEv[i];
                            ev[i] = new EventRow
                            {
                                type  = MiniJson.GetString(o, "type"),
                                name  = MiniJson.GetString(o, "name"),
                                place = MiniJson.GetInt   (o, "place", 0)
                            };
                        }
                        d.events = ev;

                        var rawBad = MiniJson.GetObjectArray(raw, "badges");
                        var bad = new BadgeInfo[rawBad.Count];
                        for (int i = 0; i < rawBad.Count; i++)
                        {
                            string o = rawBad[i];
                            string u = MiniJson.GetString(o, "url");
                            // Badge paths with a leading '/' get the base URL prepended, so
                            // "/img/a.png" becomes the base followed by "/img/a.png"; empty or
                            // other URLs pass through unchanged.
                            if (!string.IsNullOrEmpty(u) && u[0] == '/') u = baseUrl + u;
                            // owned and selected treat any nonzero integer as true and the 0
                            // fallback as false.
                            bad[i] = new BadgeInfo
                            {
                                key      = MiniJson.GetString(o, "key"),
                                name     = MiniJson.GetString(o, "name"),
                                url      = u,
                                owned    = MiniJson.GetInt(o, "owned",    0) != 0,
                                selected = MiniJson.GetInt(o, "selected", 0) != 0
                            };
                        }
                        d.badges = bad;

                        Current = d;
                        // Current is already set when badges sync; an exception from
                        // SyncFromProfile is swallowed, so it neither blocks Loaded nor becomes a
                        // parse error.
                        try { DartBadges.SyncFromProfile(d); } catch { }
                        Loaded  = true;
                        LastRecentN = recent.Length;
                        LastRivalN  = riv.Length;
                        Debug.Log("[DartProfile] Loaded profile for " + (d.name)
                                 + " (" + LastRecentN + " recent, " + LastRivalN + " rivals, "
                                 + LastRawLen + " bytes)");
                    }
                    catch (Exception ex)
                    {
                        // Loaded and Current keep the values from any earlier success, and the
                        // full raw body is logged with the warning.
                        Error = "Parse error: " + ex.Message;
                        Debug.LogWarning("[DartProfile] " + Error + " (raw: " + raw + ")");
                    }
                }
            }

            // Reached after both success and failure, which lets RequestRefresh and ForceRefresh
            // start fetches again.
            Loading = false;
        }
    }
}
