/*
 * Tracks whether the local player is spectating an online set and keeps the game's spectator flags
 * in step around match end and leaving the room. BeginSpectating and NotifyMatchFinished arm
 * static state, and the instance Update reads it on a poll every 0.2 s. Each poll first turns a
 * match-review-to-character-select transition into room-to-character-select when no tournament is
 * active. While spectating, the poll also forces the online level selectors to random and ready,
 * and reasserts the spectator data flag while in an online Photon room. It calls StopSpectating
 * after two consecutive polls out of the room at a menu screen other than online character or
 * level select.
 */
using System;
using UnityEngine;

namespace Dart.Runtime
{
    internal sealed class DartSpectatorReturnFix : MonoBehaviour
    {
        /// <summary>
        /// Shared between the static entry points and the instance Update; while false, a poll does
        /// only the transition-context rewrite.
        /// </summary>
        internal static bool Spectating;
        /// <summary>
        /// Set once a poll has seen the player inside a room; the leave check requires it, so a
        /// spectator who has not joined yet is not treated as having left.
        /// </summary>
        private static bool _wasEverInRoom;
        private float _nextPoll;

        /// <summary>
        /// Clears _wasEverInRoom so leave detection stays off until a poll sees a room again.
        /// </summary>
        internal static void BeginSpectating(string room, string region)
        {
            Spectating = true;
            _wasEverInRoom = false;
        }

        internal static void StopSpectating()
        {
            Spectating = false;
            _wasEverInRoom = false;
            // The bridge call is skipped while DartSpectatorMode.Enabled is set, leaving the local
            // spectator setting untouched; bridge exceptions are swallowed.
            if (!DartSpectatorMode.Enabled) try { DartBridge.SetLocalSpectator(false); } catch { }
        }

        internal static void NotifyMatchFinished()
        {
            // With no bookkeeping, the match end is adopted as spectating only when the data
            // system reports the local player as spectator and no tournament runs. _wasEverInRoom
            // is set so Update's leave check can end it later.
            if (!Spectating)
            {
                if (!LocalSpectatorFlagOn() || TournamentActive())
                    return;
                Debug.Log("[DartSpectatorReturnFix] match end: spectator flag ON without bookkeeping -> treating as spectating");
                Spectating = true;
                _wasEverInRoom = true;
            }

            // While Spectating stays true, the next poll sets this data flag back on if the player
            // is still in an online room.
            try { DartBridge.SetLocalSpectatorData(false); } catch { }

            Debug.Log("[DartSpectatorReturnFix] match end -> spectator flag OFF (racer return keeps us in the room)");
        }

        private static bool LocalSpectatorFlagOn()
        {
            // Any missing link in the chain, no local players, or an exception reads as not
            // spectating.
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null) return false;
                StellarManager stellar = gm.Stellar;
                if (stellar == null || stellar.DataSystem == null) return false;
                StellarDataSystem data = stellar.DataSystem;
                if (data.LocalPlayers == null || data.LocalPlayers.Count == 0) return false;
                return data.PlayerIsSpectator;
            }
            catch { return false; }
        }

        private static bool TournamentActive()
        {
            // Failures and missing managers read as no tournament.
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null) return false;
                OnlineManager om = gm.OnlineManager;
                return om != null && om.TournamentManager != null && om.TournamentManager.TournamentActive;
            }
            catch { return false; }
        }

        private static bool AtNonSetMenuScreen()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null) return false;
                UIManager ui = gm.UIManager;
                if (ui == null) return false;
                MainMenu menu = ui.MainMenu;
                if (menu == null) return false;
                string s = menu.CurrentScreenID;
                if (string.IsNullOrEmpty(s)) return false;
                // True only for a known, non-empty screen ID other than the two online set
                // screens; an unknown screen gives false, which holds off the leave check.
                return s != "CharacterSelectOnline" && s != "LevelSelectOnline";
            }
            catch { return false; }
        }

        /// <summary>
        /// Cached level-select screen, dropped when it is inactive so a later poll searches again.
        /// </summary>
        private LevelSelectOnline _lso;
        /// <summary>
        /// Counts consecutive polls that look like the player left; reset by any other outcome.
        /// </summary>
        private int _leftPolls;

        private void Update()
        {
            if (Time.unscaledTime < _nextPoll)
                return;
            // Unscaled time keeps polling running while the game's time scale is zero.
            _nextPoll = Time.unscaledTime + 0.20f;
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null)
                    return;
                DataManager dm = gm.DataManager;
                if (dm != null && dm.TransitionContext == TransitionContext.MatchReviewToCharacterSelect)
                {
                    OnlineManager om = gm.OnlineManager;
                    // The rewrite runs whether or not the player is spectating; during an active
                    // tournament the review transition is kept.
                    if (om == null || om.TournamentManager == null || !om.TournamentManager.TournamentActive)
                    {
                        dm.TransitionContext = TransitionContext.RoomToCharacterSelect;
                    }
                }

                if (!Spectating)
                    return;
                LockSpectatorLevelSelect();

                bool inRoom = false;
                // A throwing bridge leaves inRoom false, which counts as out of the room.
                try { inRoom = DartBridge.IsInPhotonRoom(); } catch { }

                if (inRoom)
                {
                    _wasEverInRoom = true;
                    _leftPolls = 0;
                    if (dm != null && dm.GameContext == GameContext.Online)
                    {
                        try { DartBridge.SetLocalSpectatorData(true); } catch { }
                    }
                }
                else if (_wasEverInRoom && dm != null && dm.GameContext == GameContext.Online && AtNonSetMenuScreen())
                {
                    // Debounce: the first qualifying poll sets the count to 1, and the second
                    // (about 0.4 s later) reaches 2 and stops spectating.
                    if (++_leftPolls >= 2)
                    {
                        Debug.Log("[DartSpectatorReturnFix] left the spectated set (out of room at menu screen) -> stop spectating");
                        StopSpectating();
                        _leftPolls = 0;
                    }
                }
                else
                {
                    _leftPolls = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// Forces each enabled selector to random level and ready. Setters are called only when the
        /// value differs, so repeated polls do not call them again.
        /// </summary>
        private void LockSpectatorLevelSelect()
        {
            try
            {
                // The scene search runs only while no reference is cached.
                if (_lso == null)
                    _lso = UnityEngine.Object.FindObjectOfType<LevelSelectOnline>();
                LevelSelectOnline lso = _lso;
                if (lso == null || !lso.isActiveAndEnabled)
                {
                    _lso = null;
                    return;
                }
                System.Collections.Generic.List<LevelSelector> sels = lso.Selectors;
                if (sels == null)
                    return;
                for (int i = 0; i < sels.Count; i++)
                {
                    LevelSelector ls = sels[i];
                    if (ls == null || !ls.Enabled)
                        continue;
                    if (!ls.RandomLevel)
                        ls.SetRandomLevel(true);
                    if (!ls.Ready)
                        ls.SetReady(true);
                }
            }
            catch { }
        }
    }
}
