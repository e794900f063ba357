/*
 * Keeps an in-memory mirror of the player's like/dislike vote and of the like/dislike counts for
 * each challenge, with the player's own vote also kept in DartSettings under the key
 * chal_vote:<id>. Readers call GetYourVote and GetCounts. EnsureFetched starts at most one HTTP
 * GET per challenge per session, run as a coroutine on DartNet, and fills the counts and vote from
 * the JSON reply. SubmitVote and SubmitUnvote change the mirror at once and then send a text
 * command over DartNet, and OnAck overwrites the counts with the values in the acknowledgement.
 * Every path that writes a vote updates s_localVote and the stored setting together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    // Daily-challenge like/dislike voting.
    //
    // State:
    //   - s_localVote     : map challenge_id -> +1 | -1 | missing(none)
    //   - s_counts        : map challenge_id -> (likes, dislikes)
    //   - s_fetchedThisSession: challenge_id already GET'd this Game session
    //
    // We hydrate lazily from GET /challenge-stats?chal=<id> the first time the
    // menu panel renders for a challenge in this session, then trust the local
    // mirror.
    //
    // SubmitVote sends the vote through DartNet and nudges the counts
    // optimistically. The bot ack updates `likes`/`dislikes` again via OnAck.
    internal static class DartChallengeVotes
    {
        // Host MonoBehaviour for the coroutine.
        private static MonoBehaviour s_host;
        /// <summary>
        /// Resolves lazily to the DartNet instance and caches it. Unity's overloaded null check
        /// means a destroyed host is looked up again on the next read, and the property stays null
        /// while no DartNet exists.
        /// </summary>
        private static MonoBehaviour Host
        {
            get
            {
                if (s_host == null && DartNet.Instance != null)
                {
                    s_host = DartNet.Instance;
                }
                return s_host;
            }
        }

        /// <summary>
        /// Holds only 1 or -1; a missing key means no vote. Ordinal comparison matches ids exactly
        /// as they are sent and received.
        /// </summary>
        private static readonly Dictionary<string, int> s_localVote =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Counts may be optimistic (from SubmitVote/SubmitUnvote) or come from the bot (from a
        /// fetch or OnAck); whichever write comes last wins.
        /// </summary>
        private static readonly Dictionary<string, (int likes, int dislikes)> s_counts =
            new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        /// <summary>
        /// Ids whose GET coroutine is still running. The coroutine's finally block removes them, as
        /// does a failed coroutine start.
        /// </summary>
        private static readonly HashSet<string> s_fetchInFlight =
            new HashSet<string>(StringComparer.Ordinal);
        // Challenges already GET'd this session, so we only hit the bot once
        // per challenge per session.
        private static readonly HashSet<string> s_fetchedThisSession =
            new HashSet<string>(StringComparer.Ordinal);

        // Null means no vote is known. 1 = you liked, -1 = you disliked.
        public static int? GetYourVote(string challengeId)
        {
            if (string.IsNullOrEmpty(challengeId)) return null;
            // An in-memory hit wins. Otherwise the stored setting is parsed and cached, so later
            // calls skip DartSettings. Any stored value other than exactly "1" or "-1" reads as no
            // vote.
            if (s_localVote.TryGetValue(challengeId, out int hit)) return hit;
            string get = DartSettings.GetString($"chal_vote:{challengeId}", "");
            if (get == "1") { s_localVote[challengeId] = 1; return 1; }
            if (get == "-1") { s_localVote[challengeId] = -1; return -1; }
            return null;
        }

        public static (int likes, int dislikes) GetCounts(string challengeId)
        {
            if (string.IsNullOrEmpty(challengeId)) return (0, 0);
            // Unknown challenges report (0, 0) until a fetch, vote or ack fills them in.
            return s_counts.TryGetValue(challengeId, out var v) ? v : (0, 0);
        }

        public static void SubmitVote(string challengeId, int vote)
        {
            if (string.IsNullOrEmpty(challengeId)) return;
            // Only 1 and -1 count as votes here; removing a vote goes through SubmitUnvote.
            if (vote != 1 && vote != -1) return;
            if (DartNet.Instance == null) return;
            // Nothing is changed locally while DartNet is unlinked.
            if (!DartNet.Instance.IsLinked)
            {
                Debug.LogWarning("[DartChallengeVotes] SubmitVote refused: not linked");
                return;
            }

            // Ignore re-press of the same vote.
            int? prev = GetYourVote(challengeId);
            // prev also comes from the stored setting, so repeating the same vote is ignored even
            // after the in-memory map was empty.
            if (prev == vote) return;

            // Preview-mirror: set localVote + counts immediately so the UI
            // flips highlighted / moves the segmented bar.
            s_localVote[challengeId] = vote;
            DartSettings.SetString($"chal_vote:{challengeId}", vote.ToString());

            (int likes, int dislikes) cur = GetCounts(challengeId);
            int likes = cur.likes, dislikes = cur.dislikes;
            // Example: switching from like to dislike on (5, 2) drops likes to 4 and then raises
            // dislikes to 3, giving (4, 3). Math.Max stops a count going below zero when the
            // counts were never loaded, so (0, 0) with a stored like becomes (0, 1).
            if (prev.HasValue)
            {
                if (prev == 1) likes = Math.Max(0, likes - 1);
                else dislikes = Math.Max(0, dislikes - 1);
            }
            if (vote == 1) likes += 1; else dislikes += 1;
            s_counts[challengeId] = (likes, dislikes);

            // Send is attempted only after the mirror is updated. A failure is only logged, and
            // the optimistic values stay until an ack or a later fetch overwrites them.
            try
            {
                DartNet.Instance.Send($"CHALLENGE_VOTE id={challengeId} vote={vote}");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DartChallengeVotes] Send failed: {ex.Message}");
            }
        }

        public static void SubmitUnvote(string challengeId)
        {
            if (string.IsNullOrEmpty(challengeId)) return;
            if (DartNet.Instance == null) return;
            if (!DartNet.Instance.IsLinked) return;
            int? prev = GetYourVote(challengeId);
            // There is nothing to undo without a known vote.
            if (prev == null) return;

            s_localVote.Remove(challengeId);
            DartSettings.SetString($"chal_vote:{challengeId}", "");

            (int likes, int dislikes) cur = GetCounts(challengeId);
            int likes = cur.likes, dislikes = cur.dislikes;
            // Example: unliking on (5, 2) gives (4, 2). On unloaded counts the value is held at 0.
            if (prev == 1) likes = Math.Max(0, likes - 1);
            else dislikes = Math.Max(0, dislikes - 1);
            s_counts[challengeId] = (likes, dislikes);

            try
            {
                // vote=0 is the wire form of removing a vote, matching the vote == 0 branch in
                // OnAck.
                DartNet.Instance.Send($"CHALLENGE_VOTE id={challengeId} vote=0");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DartChallengeVotes] Send unvote failed: {ex.Message}");
            }
        }

        // GET once per session per challenge.
        // No-op when already fetched or already in-flight.
        public static void EnsureFetched(string challengeId)
        {
            if (string.IsNullOrEmpty(challengeId)) return;
            if (s_fetchedThisSession.Contains(challengeId)) return;
            if (s_fetchInFlight.Contains(challengeId)) return;
            // With no host yet, neither set is marked, so a later call can still fetch.
            if (Host == null) return;
            // Both sets are marked before the coroutine starts, so repeated calls during the
            // request do nothing. If starting throws, only the in-flight mark is undone and the
            // challenge stays marked as fetched.
            s_fetchInFlight.Add(challengeId);
            // Mark as fetched even if the request fails — we do not retry per
            // session since it would just thrash the network.
            s_fetchedThisSession.Add(challengeId);
            try { Host.StartCoroutine(FetchCoroutine(challengeId)); }
            catch (Exception e)
            {
                s_fetchInFlight.Remove(challengeId);
                Debug.LogWarning($"[DartChallengeVotes] fetch start failed: {e.Message}");
            }
        }

        // Force a re-fetch on the next EnsureFetched call.
        public static void ResetFetchForAttempt(string challengeId)
        {
            if (string.IsNullOrEmpty(challengeId)) return;
            // Only the once-per-session gate is lifted. Cached counts and the vote stay as they
            // are, and a request already in flight still blocks a new one.
            s_fetchedThisSession.Remove(challengeId);
        }

        // ACK handler hook from DartNet. Updates the mirror with the bot's
        // authoritative counts and clears yourVote on vote=0.
        public static void OnAck(string id, string status, int vote, int likes, int dislikes)
        {
            // The ack's counts replace the mirror whatever status says. A vote value other than
            // -1, 0 or 1 leaves the player's vote unchanged.
            if (string.IsNullOrEmpty(id)) return;
            Debug.Log($"[DartChallengeVotes] ACK id={id} status={status} vote={vote} likes={likes} dislikes={dislikes}");
            s_counts[id] = (likes, dislikes);
            if (vote == 1 || vote == -1)
            {
                s_localVote[id] = vote;
                DartSettings.SetString($"chal_vote:{id}", vote.ToString());
            }
            else if (vote == 0)
            {
                s_localVote.Remove(id);
                DartSettings.SetString($"chal_vote:{id}", "");
            }
        }

        private static IEnumerator FetchCoroutine(string challengeId)
        {
            // Uses a fixed fallback base when DartNet is missing or has no BotHttpBase.
            string baseUrl = (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase))
                ? DartNet.Instance.BotHttpBase
                : "https://vote-bot.example";
            string steam = DartNet.SteamId64 ?? "";
            string url = $"{baseUrl}/challenge-stats?chal={Uri.EscapeDataString(challengeId)}";
            // The steam parameter is added only when SteamId64 is known. Both the challenge id and
            // the Steam id are URL-escaped.
            if (!string.IsNullOrEmpty(steam))
                url += $"&steam={Uri.EscapeDataString(steam)}";

            using (var req = UnityWebRequest.Get(url))
            {
                // The timeout is in seconds; a timed-out request comes back as a non-success
                // result and is handled like any other failed fetch.
                req.timeout = 8;
                yield return req.SendWebRequest();
                try
                {
                    // On failure the mirror is left untouched and the id stays marked as fetched
                    // for the session.
                    bool ok = req.result == UnityWebRequest.Result.Success;
                    string body = req.downloadHandler?.text ?? "";
                    if (!ok)
                    {
                        Debug.LogWarning($"[DartChallengeVotes] fetch failed: {req.error} (HTTP {req.responseCode}) url={url}");
                        yield break;
                    }
                    // Drill the three integer keys; yourVote is `null` or an int.
                    int likes = MiniJson.GetInt(body, "likes", 0);
                    int dislikes = MiniJson.GetInt(body, "dislikes", 0);
                    // These values overwrite any optimistic counts. A key missing from the reply
                    // defaults to 0.
                    s_counts[challengeId] = (likes, dislikes);
                    // yourVote is read by hand: find the key, skip the colon and any spaces or
                    // tabs, then look at the next character. For "yourVote": -1 it sees '-' then
                    // '1' and stores -1; a '1' stores 1; an 'n' (null) clears the vote. Any other
                    // token, or a missing key, leaves the current vote as it is.
                    int mirrorIdx = body.IndexOf("\"yourVote\"", StringComparison.Ordinal);
                    if (mirrorIdx >= 0)
                    {
                        int q = body.IndexOf(':', mirrorIdx);           // colon AFTER the key string
                        if (q > 0)
                        {
                            int i = q + 1;
                            while (i < body.Length && (body[i] == ' ' || body[i] == '\t')) i++;
                            if (i < body.Length)
                            {
                                if (body[i] == '1') { s_localVote[challengeId] = 1; DartSettings.SetString($"chal_vote:{challengeId}", "1"); }
                                else if (body[i] == '-' && i + 1 < body.Length && body[i + 1] == '1')
                                { s_localVote[challengeId] = -1; DartSettings.SetString($"chal_vote:{challengeId}", "-1"); }
                                else if (body[i] == 'n') { s_localVote.Remove(challengeId); DartSettings.SetString($"chal_vote:{challengeId}", ""); }
                            }
                        }
                    }
                    Debug.Log($"[DartChallengeVotes] loaded chal={challengeId} likes={likes} dislikes={dislikes} yourVote={(GetYourVote(challengeId).HasValue ? GetYourVote(challengeId).Value.ToString() : "null")}");
                }
                finally
                {
                    // The finally block also runs on the yield break in the failure path, so the
                    // in-flight mark is removed whether or not the reply was parsed.
                    req.Dispose();
                    s_fetchInFlight.Remove(challengeId);
                }
            }
        }
    }
}
