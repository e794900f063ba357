/*
 * During a challenge attempt, draws either the result panel or the pre-start card through the run
 * object's drawing methods, and reads input for the result panel. A taunt press exits to the main
 * menu, left/right keys or stick choose like or dislike, up/down scroll the leaderboard, and a
 * submit key casts or withdraws a vote. Nothing is drawn or read unless the run is in Attempting
 * mode; input also waits for the attempt to finish, and every tracker is reset while it has not.
 * Stick and taunt input act once per tilt or press, and the results go to the run's focus flag and
 * the static scroll position on DartChallengeRun.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    /// <summary>
    /// Overlay painter for the in-Attempting UI panels: hosts the OnGUI paths
    /// for the PreStart card and the result panel, and handles the result
    /// panel's input (taunt-exit, vote selection, leaderboard scroll, vote
    /// submit).
    /// </summary>
    [DefaultExecutionOrder(-30500)]
    internal sealed class DartChallengeOverlayPainter : MonoBehaviour
    {
        void OnGUI()
        {
            var run = DartChallengeRun.Instance;
            if (run == null)                                          return;
            if (run.Mode != DartChallengeRun.ModeKind.Attempting)      return;
            // An open keybind panel hides both overlays; if the check itself throws, drawing goes
            // on.
            try { if (KeybindPanel.IsOpen) return; } catch { }

            var ch = DartChallenges.FindById(run.AttemptId);
            if (ch == null) return;

            // A finished attempt shows the result panel even if the pre-start flag is also set.
            if (run.AttemptFinished)        { run.DrawAttemptOverlay(ch); return; }
            if (run.AttemptPreStart)        { run.DrawPreStartOverlay(ch);  return; }
        }

        // Taunt edge tracker for the result panel: wait for release, arm,
        // then fire on the next press.
        bool _prevTauntHeld;
        // Unscaled time after which a taunt press exits; 0 until the button
        // has been seen released on the result panel.
        float _tauntArmedAt;
        // Stick-state tracker for the result-panel vote selector and
        // leaderboard scroll — fire on "just tilted" only, no auto-repeat.
        // Reset to 0 when the stick comes back to neutral, set to 1 on any
        // tilt-edge, lock until neutral returns.
        float _stickArmedX;
        float _stickArmedY;
        const float StickDeadzone = 0.5f;
        /// <summary>
        /// Each scroll event moves the leaderboard by 34 pixels.
        /// </summary>
        const float LeaderboardScrollStepPx = 34f;   // scroll step per press

        void Update()
        {
            var run = DartChallengeRun.Instance;
            if (run == null)                                          return;
            if (run.Mode != DartChallengeRun.ModeKind.Attempting)      return;
            // Keys typed into an open keybind panel are not votes, as in OnGUI.
            try { if (KeybindPanel.IsOpen) return; } catch { }

            // Reset all trackers until the result panel is up. The taunt exit
            // arms 100 ms after the first frame the button is seen released.
            if (!run.AttemptFinished)
            {
                _prevTauntHeld = false;
                _tauntArmedAt = 0f;
                _stickArmedX = 0f;
                _stickArmedY = 0f;
                return;
            }
            bool held = false;
            try { held = DartChallengeRun.IsTauntHeldNow(); } catch { }
            // Arming needs one released frame first, so a taunt still held when the panel appears
            // cannot exit; released at 12.00 s, the gate opens at 12.10 s.
            if (_tauntArmedAt == 0f)
            {
                if (!held) _tauntArmedAt = Time.unscaledTime + 0.10f;
            }
            else if (Time.unscaledTime >= _tauntArmedAt)
            {
                // Only a fresh press counts: a button held down since before the gate opened
                // already has _prevTauntHeld set and does not fire.
                if (held && !_prevTauntHeld)
                {
                    // Rising edge after the gate — exit to the main menu and
                    // skip the rest of the result-panel input handling.
                    try { run.ExitToMainMenu(); }
                    catch (System.Exception ex) { UnityEngine.Debug.LogWarning("[DartChallengeOverlayPainter] taunt-exit: " + ex.Message); }
                    // Returning here skips the vote, scroll and submit handling for the frame in
                    // which the exit was triggered.
                    _prevTauntHeld = held;
                    return;
                }
            }
            _prevTauntHeld = held;

            // Result-panel vote selection: arrow keys or stick left/right pick
            // like/dislike; up/down scrolls the leaderboard. Stick input is
            // edge-detected with a deadzone so holding it doesn't fire every frame.
            bool leftFired = false, rightFired = false;
            bool upFired = false, downFired = false;
            try
            {
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.LeftArrow))  leftFired  = true;
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.RightArrow)) rightFired = true;
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.UpArrow))   upFired   = true;
                if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.DownArrow)) downFired = true;
            }
            catch { }
            float ax = 0f, ay = 0f;
            try { ax = UnityEngine.Input.GetAxisRaw("Horizontal"); ay = UnityEngine.Input.GetAxisRaw("Vertical"); }
            catch { }
            // With the 0.5 deadzone, ax = -0.7 counts as left and ax = 0.3 as neutral.
            bool stickL = ax < -StickDeadzone, stickR = ax > StickDeadzone;
            bool stickU = ay >  StickDeadzone, stickD = ay < -StickDeadzone;
            // Each axis has its own lock, so a diagonal tilt fires one horizontal and one vertical
            // event and then nothing until that axis returns to neutral.
            if (!stickL && !stickR) _stickArmedX = 0f;
            else if (_stickArmedX == 0f)
            {
                _stickArmedX = 1f;
                if (stickR) rightFired = true; else leftFired = true;
            }
            if (!stickU && !stickD) _stickArmedY = 0f;
            else if (_stickArmedY == 0f)
            {
                _stickArmedY = 1f;
                if (stickU) upFired = true; else downFired = true;
            }
            // If left and right both fire in one frame, right is applied last, so dislike wins.
            if (leftFired)  run.FinishFocusIsLike = true;
            if (rightFired) run.FinishFocusIsLike = false;
            if (upFired || downFired)
            {
                // Down adds 34 and up subtracts 34, never below 0: from 20, an up press gives
                // max(0, -14) = 0. If both fire in one frame, down wins.
                float dy = downFired ? +LeaderboardScrollStepPx : -LeaderboardScrollStepPx;
                DartChallengeRun.s_finishLbScroll.y = Mathf.Max(
                    0f, DartChallengeRun.s_finishLbScroll.y + dy);
            }

            // Enter / keypad-Enter / Space / controller button 0 submits the
            // selected vote; submitting the vote already cast removes it.
            if (!run.AttemptInvalid && DartNet.Instance != null && DartNet.Instance.IsLinked)
            {
                // Submission is only read for an attempt that is not invalid, while DartNet exists
                // and reports itself linked.
                bool submitFired = false;
                try
                {
                    if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return))        submitFired = true;
                    if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.KeypadEnter))   submitFired = true;
                    if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Space))         submitFired = true;
                    if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.JoystickButton0)) submitFired = true;
                }
                catch { }
                if (submitFired)
                {
                    var ch = DartChallenges.FindById(run.AttemptId);
                    if (ch != null)
                    {
                        int? already = DartChallengeVotes.GetYourVote(ch.Id);
                        int newV = run.FinishFocusIsLike ? 1 : -1;
                        // Submitting the vote already cast withdraws it: with a like on record,
                        // submitting like sends an unvote, while submitting dislike sends -1.
                        if (already.HasValue && already.Value == newV)
                            DartChallengeVotes.SubmitUnvote(ch.Id);
                        else
                            DartChallengeVotes.SubmitVote(ch.Id, newV);
                    }
                }
            }
        }
    }
}
