/*
 * Shows or hides three parts of the game's practice (training) HUD: the lap timer, the bottom HUD
 * and the player HUD (binds 107-109). Each toggle flips its persisted setting, which DartDefaults
 * seeds and the presets carry, and then applies all three settings to the training HUD that is
 * loaded, if any. The timer is the HUD's Chronometer; the other two are the HUD's direct children
 * whose names contain "bottom" or "player", matched ignoring case.
 */
using System;
using UnityEngine;

namespace Dart.Runtime
{
    internal static class DartPracticeUi
    {
        private const string K_Timer = "practice_show_timer";
        private const string K_BottomHud = "practice_show_bottom_hud";
        private const string K_PlayerHud = "practice_show_player_hud";

        public static void ToggleTimer() { Toggle(K_Timer, true, "Practice timer"); }
        public static void ToggleBottomHud() { Toggle(K_BottomHud, false, "Practice bottom HUD"); }
        public static void TogglePlayerHud() { Toggle(K_PlayerHud, true, "Practice player HUD"); }

        /// <summary>
        /// The defaults match the values DartDefaults seeds, so an unset key flips from what the
        /// HUD shows by default.
        /// </summary>
        private static void Toggle(string key, bool defaultOn, string label)
        {
            bool on = !DartSettings.GetBool(key, defaultOn);
            DartSettings.SetBool(key, on);
            Apply();
            try { DartDebugOverlay.Log(label + " -> " + (on ? "ON" : "OFF")); } catch { }
        }

        private static void Apply()
        {
            try
            {
                // Outside practice there is no training HUD, and nothing is changed.
                TrainingMatchHUD hud = UnityEngine.Object.FindObjectOfType<TrainingMatchHUD>();
                if (hud == null) return;
                TrainingMatchHUDChronometer chrono = hud.Chronometer;
                if (chrono != null) chrono.gameObject.SetActive(DartSettings.GetBool(K_Timer, true));
                bool bottom = DartSettings.GetBool(K_BottomHud, false);
                bool player = DartSettings.GetBool(K_PlayerHud, true);
                Transform root = hud.transform;
                for (int i = 0; i < root.childCount; i++)
                {
                    Transform c = root.GetChild(i);
                    // The timer's own object follows the timer setting only.
                    if (chrono != null && c == chrono.transform) continue;
                    string n = (c.name ?? "").ToLowerInvariant();
                    if (n.Contains("bottom")) c.gameObject.SetActive(bottom);
                    else if (n.Contains("player")) c.gameObject.SetActive(player);
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartPracticeUi] apply: " + e.Message); }
        }
    }
}
