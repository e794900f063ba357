/*
 * Counts race wins for the local player and the opponent within one set and reports each result. A
 * MonoBehaviour singleton retries its subscription to EventNotifyMatchFinished from Update until
 * it succeeds. Each accepted callback asks the verified Quantum frame who ranked first, bumps the
 * matching static score unless the set is already decided, and sends a MAP_END line through
 * DartNet.Notify. ResetSet must be called at the start of a set to zero the scores and capture the
 * names and target that the message and the overlay read. The scores and names are static, so
 * every reader sees the same tally.
 */
using System;
using System.Reflection;
using UnityEngine;
using Quantum;

namespace Dart.Runtime
{
    /// <summary>
    /// Tracks the per-set score. Subscribes to EventNotifyMatchFinished; when the
    /// local player won, increments SelfScore, otherwise OppScore, and reports the
    /// result to the DART server.
    /// </summary>
    internal class DartScoreTracker : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance; later duplicates remove themselves.
        /// </summary>
        public static DartScoreTracker Instance { get; private set; }

        /// <summary>
        /// DartSetScoreOverlay reads these directly on every GUI call; only OnMatchFinished
        /// increments them and only ResetSet zeroes them.
        /// </summary>
        public static int SelfScore;
        public static int OppScore;
        // Set names + per-set target, captured via ResetSet.
        public static string SelfDcName = "";
        public static string OppDcName  = "";
        public static int SetTarget = 5;

        // Resets the score and captures the names + per-set target.
        public static void ResetSet(string selfName, string oppName, int target)
        {
            SelfScore = 0;
            OppScore  = 0;
            SelfDcName = selfName ?? "";
            OppDcName  = oppName  ?? "";
            // A target of 0 or less falls back to 5, so ResetSet("A", "B", 0) gives a first-to-5
            // set that the overlay shows as BO9.
            SetTarget  = target > 0 ? target : 5;
            Debug.Log("[DartScoreTracker] ResetSet self=\"" + SelfDcName +
                      "\" opp=\"" + OppDcName + "\" target=" + SetTarget);
        }

        private bool _subscribed;
        /// <summary>
        /// Time.unscaledTime of the last accepted match-finished callback, used to drop repeats
        /// that arrive within 2 seconds.
        /// </summary>
        private float _lastFiredAt;

        private void Awake()
        {
            // Destroy(this) removes only this component, leaving the GameObject and the existing
            // Instance in place.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            // Subscribe lazily; QDispatcher might not be initialised at Awake.
        }

        private void Start()
        {
            TrySubscribe();
        }

        private void Update()
        {
            // Tries again every frame until Subscribe stops throwing; once _subscribed is true
            // this line does nothing.
            if (!_subscribed) TrySubscribe();
        }

        private void TrySubscribe()
        {
            try
            {
                QuantumUnityStaticDispatcherAdapter<QuantumUnityEventDispatcher, EventBase>
                    .Subscribe<EventNotifyMatchFinished>(
                        this,
                        OnMatchFinished,
                        null, false, false, false
                    );
                // Only reached when Subscribe returned without throwing, so a failed attempt
                // leaves the flag false for the next Update.
                _subscribed = true;
                Debug.Log("[DartScoreTracker] subscribed to EventNotifyMatchFinished");
            }
            catch (Exception ex)
            {
                // Failures are expected while the dispatcher is not ready, so a warning is logged
                // only on every 600th frame to keep the retry loop from flooding the log.
                if (Time.frameCount % 600 == 0)
                    Debug.LogWarning("[DartScoreTracker] subscribe retry: " + ex.Message);
            }
        }

        private void OnMatchFinished(EventNotifyMatchFinished cb)
        {
            try
            {
                // Ignore repeated callbacks for the same game.
                if (Time.unscaledTime - _lastFiredAt < 2.0f) return;
                // The timestamp is stored before any other work, so even a callback that later
                // fails to resolve a winner blocks further callbacks for 2 seconds.
                _lastFiredAt = Time.unscaledTime;

                // FIRST: drop the spectator return guard so peers viewing this
                // session can finish their post-game lifecycle.
                try { DartSpectatorReturnFix.NotifyMatchFinished(); } catch { }

                bool? localWon = DetermineLocalWon(out string detail);
                // With no winner the score stays unchanged and no MAP_END is sent; only an ERROR
                // line carrying the detail code goes out.
                if (!localWon.HasValue)
                {
                    Debug.LogWarning("[DartScoreTracker] could not determine winner: " + detail);
                    DartNet.Notify("ERROR score_winner_undetermined " + detail);
                    return;
                }

                // Once either side has reached SetTarget the tally is frozen: with a target of 5,
                // a further win at 5-3 still reports 5-3.
                if (!(SelfScore >= SetTarget || OppScore >= SetTarget))
                {
                    if (localWon.Value) SelfScore++;
                    else OppScore++;
                }

                // Record run aggregate.
                try { DartStats.OnRunCompleted(localWon.Value); } catch { }

                // Fall back to "Host"/"Opponent" when the names are unknown.
                string selfDc = string.IsNullOrEmpty(SelfDcName) ? "Host"     : SelfDcName;
                string oppDc  = string.IsNullOrEmpty(OppDcName)  ? "Opponent" : OppDcName;
                // Example: self name "Red Fox" with an empty opponent name gives "Red Fox vs
                // Opponent: 3-1" in the log.
                string msg = selfDc + " vs " + oppDc + ": " + SelfScore + "-" + OppScore;
                Debug.Log("[DartScoreTracker] " + msg + " (localWon=" + localWon.Value +
                          ", detail=" + detail + ")");

                // Notify DART server with the per-set score and names.
                // Names are encoded so they survive a single-token wire protocol:
                // spaces become '_' and newlines become spaces.
                string selfEnc = Encode(selfDc);
                string oppEnc  = Encode(oppDc);
                string cpName  = TryGetCurrentMapName();
                string cpPart  = string.IsNullOrEmpty(cpName) ? "" : " map=" + Encode(cpName);
                // Example after a local win at 3-1 on stage "Harbor", layout "B": MAP_END won=true
                // self=3 opp=1 selfName=Red_Fox oppName=Opponent map=Harbor/B; the map field is
                // left out when no map name resolves.
                DartNet.Notify(
                    "MAP_END won=" + (localWon.Value ? "true" : "false") +
                    " self=" + SelfScore + " opp=" + OppScore +
                    " selfName=" + selfEnc + " oppName=" + oppEnc + cpPart);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above lands here and is reported with only its type
                // name; a score that was already incremented stays incremented.
                Debug.LogWarning("[DartScoreTracker] OnMatchFinished threw: " + ex);
                DartNet.Notify("ERROR score_handler_threw " + ex.GetType().Name);
            }
        }

        // Encoded current map name, same shape as MAP_END's map field.
        internal static string TryGetCurrentMapNameEncoded()
        {
            // Gives the same token that OnMatchFinished appends after map=, or an empty string
            // when no map is known.
            string cp = TryGetCurrentMapName();
            return string.IsNullOrEmpty(cp) ? "" : Encode(cp);
        }
        private static string Encode(string s)
        {
            // Example: "Red Fox" becomes "Red_Fox"; null or empty input gives an empty string.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace(' ', '_').Replace('\n', ' ').Replace('\r', ' ');
        }

        /// <summary>
        /// Asks the sim who won. Filters SpeedRunnersCharacter entities for Rank == 1
        /// (1st place), resolves their PlayerRef, and checks whether that ref is local.
        /// Returns null when we cannot resolve — caller logs and stays silent rather
        /// than guessing wrong.
        /// </summary>
        private bool? DetermineLocalWon(out string detail)
        {
            // Each missing link in the GameManager, SimulationManager, StellarSystem,
            // VerifiedFrame chain returns null with its own detail code, so the ERROR line shows
            // where resolution stopped.
            detail = "";
            var gm = GameManager.Instance;
            if (gm == null) { detail = "no_gamemanager"; return null; }
            var simMgr = gm.SimulationManager;
            if (simMgr == null) { detail = "no_simmgr"; return null; }
            var stellar = simMgr.StellarSystem;
            if (stellar == null) { detail = "no_sim"; return null; }
            var frame = stellar.VerifiedFrame;
            if (frame == null) { detail = "no_frame"; return null; }

            try
            {
                var f = frame.Filter<SpeedRunnersCharacter>();
                while (f.Next(out var ent, out var ch))
                {
                    // The first filtered entity with a Rank of 1 or less decides the result; any
                    // remaining entities are not examined.
                    if (ch.Rank <= 1)
                    {
                        var data = stellar.GetCharacter(ent);
                        // The winner's PlayerRef is checked against the local player, so the
                        // result is true only when this client's character ranked first.
                        bool local = stellar.IsLocalPlayer(data.PlayerRef);
                        detail = "rank=" + ch.Rank + " local=" + local +
                                 " ent=" + ent.Index;
                        return local;
                    }
                }
            }
            catch (Exception ex)
            {
                detail = "filter_threw_" + ex.GetType().Name;
                return null;
            }

            // Reached when the filter ran out of entities without finding one ranked 1 or below.
            detail = "no_rank1_entity";
            return null;
        }

        // Posts a line into the in-game chat via ChatBoxManager.SendChatMessage,
        // falling back to ChatBox.RegisterChat. Returns silently on miss.
        private void TryPostToInGameChat(string line)
        {
            try
            {
                // The chat manager is found by reflection, first directly on UIManager and then
                // under MatchHUD; a miss at any step returns without posting.
                var uiMgr = GameManager.Instance != null ? GameManager.Instance.UIManager : null;
                if (uiMgr == null) return;

                object chatMgr = FindFieldOrProperty(uiMgr, "ChatBoxManager");
                if (chatMgr == null)
                {
                    var matchHud = FindFieldOrProperty(uiMgr, "MatchHUD");
                    if (matchHud != null)
                        chatMgr = FindFieldOrProperty(matchHud, "ChatBoxManager");
                }
                if (chatMgr == null)
                {
                    Debug.Log("[DartScoreTracker] no chatMgr — skipping chat post");
                    return;
                }

                // SendChatMessage(prefix, message) on ChatBoxManager — same path the
                // local-player UI uses.
                var sendMethod = chatMgr.GetType().GetMethod(
                    "SendChatMessage",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(string), typeof(string) }, null);
                if (sendMethod != null)
                {
                    // The RegisterChat fallback below runs only when no SendChatMessage(string,
                    // string) method is found on the chat manager.
                    sendMethod.Invoke(chatMgr, new object[] { "[DART]", line });
                    return;
                }

                // Fallback: bypass ChatBoxManager and call ChatBox.RegisterChat
                // directly (no network send; only this client sees the line).
                var chatBox = FindFieldOrProperty(chatMgr, "ChatBox");
                if (chatBox == null)
                {
                    Debug.Log("[DartScoreTracker] no ChatBox — skipping");
                    return;
                }
                var regMethod = chatBox.GetType().GetMethod(
                    "RegisterChat",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(string), typeof(string) }, null);
                if (regMethod != null)
                {
                    regMethod.Invoke(chatBox, new object[] { "[DART]", line });
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartScoreTracker] chat post: " + ex.Message);
            }
        }

        // Local-only echo using RegisterChat (no network).
        private void TryPostToInGameChatLocal(string line)
        {
            try
            {
                // Uses the same UIManager to ChatBoxManager lookup as TryPostToInGameChat,
                // including the MatchHUD detour, but never tries SendChatMessage.
                var uiMgr = GameManager.Instance != null ? GameManager.Instance.UIManager : null;
                if (uiMgr == null) return;
                object chatMgr = FindFieldOrProperty(uiMgr, "ChatBoxManager");
                if (chatMgr == null)
                {
                    var matchHud = FindFieldOrProperty(uiMgr, "MatchHUD");
                    if (matchHud != null)
                        chatMgr = FindFieldOrProperty(matchHud, "ChatBoxManager");
                }
                if (chatMgr == null) return;
                var chatBox = FindFieldOrProperty(chatMgr, "ChatBox");
                if (chatBox == null) return;
                var regMethod = chatBox.GetType().GetMethod(
                    "RegisterChat",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(string), typeof(string) }, null);
                if (regMethod != null) regMethod.Invoke(chatBox, new object[] { "[DART]", line });
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartScoreTracker] chat post local: " + ex.Message);
            }
        }

        // Snapshot the current map (StageData + LayoutID) for the MAP_END message.
        // Returns "" when unresolvable.
        internal static string TryGetCurrentMapName()
        {
            try
            {
                var loader = DartBridge.GetCachedStageLayoutLoader();
                if (loader == null) return "";
                // Example: stage asset "Harbor" and LayoutID "B" give "Harbor/B"; if one part is
                // empty the other is returned alone, and both empty gives an empty string.
                string stage = loader.StageData != null ? loader.StageData.name : "";
                string layout = loader.LayoutID ?? "";
                if (string.IsNullOrEmpty(stage)) return layout;
                if (string.IsNullOrEmpty(layout)) return stage;
                return stage + "/" + layout;
            }
            catch { return ""; }
        }

        private static object FindFieldOrProperty(object owner, string name)
        {
            if (owner == null) return null;
            var t = owner.GetType();
            // Fields are checked before properties, so when both share a name the field wins;
            // static members are not searched.
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return f.GetValue(owner);
            var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p != null) return p.GetValue(owner, null);
            return null;
        }
    }
}
