/*
 * Skips the post-match winner and level-up screens while the saved switch is on. Awake loads the
 * switch, and the scene load and unload callbacks find or drop the single ResultScreen reference.
 * Once per frame, Update hands that screen's two sub-screens to HandleWinner and HandleLevelUp.
 * Those read the screens' non-public timer fields through FieldInfos that are looked up once.
 * Per-instance latches keyed by InstanceID hold each visible screen to one action after a short
 * grace delay, and scene changes clear the latches so a reused screen is acted on again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Dart.Runtime;

namespace Dart.Runtime
{
    public sealed class DartAutoReady : MonoBehaviour
    {
        // Persisted enabled state — per-key bool in the shared settings. PrefFile is the
        // legacy file: read once as the migration source and still written on change.
        private const string SettingsKey = "auto_ready";
        /// <summary>
        /// Seconds a screen must stay visible, measured on unscaled time, before it is acted on; a
        /// screen first seen at 10.0 s is handled on the first frame at or after 10.25 s.
        /// </summary>
        private const float GraceSec = 0.25f;
        /// <summary>
        /// Countdown length written into TimerDuration so the screen's own countdown ends almost at
        /// once instead of being bypassed.
        /// </summary>
        private const float KickSec = 0.0001f;
        private static string PrefFile { get { return DartPaths.AutoreadyFile; } }

        /// <summary>Whether the winner and level-up screens are skipped automatically.</summary>
        public static bool Enabled { get; private set; }

        /// <summary>
        /// Set by the most recent Awake and cleared only by that same instance's OnDestroy;
        /// SetEnabled uses it to resolve the results screen right away and does nothing there while
        /// it is null.
        /// </summary>
        public static DartAutoReady Instance { get; private set; }

        // Resolved once (at startup, or when the results screen is found later) and held
        // until it's destroyed. Never re-searched per frame.
        private ResultScreen _resultScreen;

        // Hoisted reflection FieldInfos (resolved once) for the game's non-public state fields.
        private static bool s_reflDone;
        /// <summary>
        /// All four are looked up together on the first enabled frame that has a results screen;
        /// any left null makes the handlers fall back to their ReadBool defaults.
        /// </summary>
        private static System.Reflection.FieldInfo s_wsStartTimer;
        private static System.Reflection.FieldInfo s_lsStartTimer;
        private static System.Reflection.FieldInfo s_lsScreenActive;
        private static System.Reflection.FieldInfo s_lsGoingToMainMenu;

        void Awake()
        {
            Instance = this;
            // The shared settings file is authoritative once a value has been written there;
            // before that the state is seeded from this controller's own old file so an
            // enabled Auto Skip XP can never come up off. A deliberate OFF is itself a
            // written value, so it is never migrated back to ON.
            try
            {
                // Set only when the shared settings already hold a string under the key, which is
                // how a stored OFF is told apart from no value at all.
                bool decided = false;
                try
                {
                    if (DartSettings.GetString(SettingsKey, null) != null)
                    {
                        Enabled = DartSettings.GetBool(SettingsKey, false);
                        decided = true;
                    }
                }
                catch { /* shared settings backend unreadable - fall through to the legacy file */ }

                if (!decided)
                {
                    // Only a first line that reads exactly 1 after trimming counts as on; an empty
                    // file or any other text gives off, and an unreadable file gives off through
                    // the outer catch.
                    if (File.Exists(PrefFile))
                    {
                        using (StreamReader r = new StreamReader(PrefFile)) { string l = r.ReadLine(); Enabled = l != null && l.Trim() == "1"; }
                        // Copying the value into the shared settings means the next Awake takes
                        // the first branch and no longer consults this file.
                        try { DartSettings.SetBool(SettingsKey, Enabled); } catch { /* shared settings backend unavailable */ }
                    }
                    else { Enabled = false; }
                }
            }
            catch { Enabled = false; }
        }

        void OnEnable()
        {
            try { SceneManager.sceneLoaded += OnSceneLoaded; } catch { }
            try { SceneManager.sceneUnloaded += OnSceneUnloaded; } catch { }
            // Startup sweep only — if ResultScreen already exists in any loaded scene.
            // Only for an enabled run: when the feature is OFF (the default) there's no
            // per-scene cost at all.
            ClearLatches();
            if (Enabled) ResolveFromLoadedScenes();
        }

        void OnDisable()
        {
            try { SceneManager.sceneLoaded -= OnSceneLoaded; } catch { }
            try { SceneManager.sceneUnloaded -= OnSceneUnloaded; } catch { }
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Sets and persists the enabled state.</summary>
        public static void SetEnabled(bool on)
        {
            Enabled = on;
            try { DartSettings.SetBool(SettingsKey, on); } catch { /* shared settings backend unavailable */ }
            // Keep writing the legacy file too.
            try { using (StreamWriter w = new StreamWriter(PrefFile, false)) { w.WriteLine(on ? "1" : "0"); } } catch { /* persistence is best-effort */ }
            try { DartDebugOverlay.Log("Auto Skip XP " + (on ? "ON" : "OFF")); } catch { /* feedback best-effort */ }

            // Just enabled mid-session? The results screen may already be loaded —
            // resolve it now rather than waiting for another scene load.
            if (on) { try { Instance?.ResolveFromLoadedScenes(); } catch { } }
        }

        public static void Toggle() { SetEnabled(!Enabled); }

        // -----------------------------------------------------------------
        // Event-driven resolution + per-instance latches.
        // A latch is only cleared when its screen is actually gone, so the
        // repeater idles cheaply afterwards.
        // -----------------------------------------------------------------

        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // Scene change = a new stage / visit, not the same screen again. Clear stale
            // completion latches so an instance that is shown again is acted on again,
            // even if Unity reused its InstanceID.
            ClearLatches();
            if (!Enabled) return;
            // Once a screen is held, later scene loads don't replace it; only the unload of its
            // own scene or an Update failure clears it.
            if (_resultScreen != null) return;

            ResultScreen found = FindResultScreenIn(s);
            if (found != null) { _resultScreen = found; Debug.Log("[DartAutoReady] results screen resolved (scene loaded)"); }
        }

        private void OnSceneUnloaded(Scene s)
        {
            ClearLatches();
            ResultScreen cur = _resultScreen;
            // A destroyed Unity object compares equal to null, so this branch also drops a
            // reference whose object is already gone.
            if (cur == null) { _resultScreen = null; return; }
            // Drops the held screen only when the unloaded scene is the one that contains it; if
            // its scene can't be read, the screen is dropped anyway.
            try { if (cur.gameObject.scene == s) _resultScreen = null; }
            catch { _resultScreen = null; }
        }

        private void ClearLatches()
        {
            _winnerLatch.Clear();
            _levelUpLatch.Clear();
        }

        private void ResolveFromLoadedScenes()
        {
            if (_resultScreen != null) return;
            long t0 = DartPerfProbe.Begin();
            try
            {
                int sc = SceneManager.sceneCount;
                // Scans every loaded scene in index order and keeps the first ResultScreen found,
                // so when there are several, the lowest scene index wins.
                for (int i = 0; i < sc; i++)
                {
                    Scene scene = SceneManager.GetSceneAt(i);
                    if (!scene.isLoaded) continue;
                    ResultScreen found = FindResultScreenIn(scene);
                    if (found != null) { _resultScreen = found; Debug.Log("[DartAutoReady] results screen resolved (already-loaded scene #" + i + ")"); break; }
                }
            }
            catch (System.Exception e) { Debug.LogWarning("[DartAutoReady] resolve: " + e.Message); }
            DartPerfProbe.End(t0, "AutoSkipXP");
        }

        private static ResultScreen FindResultScreenIn(Scene s)
        {
            try
            {
                if (!s.IsValid() || !s.isLoaded) return null;
                GameObject[] roots = s.GetRootGameObjects();
                for (int i = 0; i < roots.Length; i++)
                {
                    GameObject go = roots[i];
                    if (go == null) continue;
                    // The true argument includes inactive children, so a results screen that is
                    // currently hidden is still found and held for later.
                    ResultScreen rs = go.GetComponentInChildren<ResultScreen>(true);
                    if (rs != null) return rs;
                }
            }
            catch { /* scene search best-effort */ }
            return null;
        }

        // ----- reflection -------------------------------------------------
        static void EnsureReflection()
        {
            if (s_reflDone) return;
            // The flag is set before the lookups, so a failed lookup is never retried and the
            // warning below is logged at most once per run.
            s_reflDone = true;
            try { s_wsStartTimer    = typeof(WinnerScreen).GetField("startTimer",     System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); } catch { }
            try { s_lsStartTimer    = typeof(LevelUpScreen).GetField("startTimer",     System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); } catch { }
            try { s_lsScreenActive  = typeof(LevelUpScreen).GetField("screenActive",   System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); } catch { }
            try { s_lsGoingToMainMenu = typeof(LevelUpScreen).GetField("goingToMainMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); } catch { }
            if (s_wsStartTimer == null || s_lsStartTimer == null || s_lsScreenActive == null || s_lsGoingToMainMenu == null)
                Debug.LogWarning("[DartAutoReady] some game fields not found (WinnerScreen.startTimer=" + (s_wsStartTimer != null) + " LevelUpScreen.startTimer=" + (s_lsStartTimer != null) + " screenActive=" + (s_lsScreenActive != null) + " goingToMainMenu=" + (s_lsGoingToMainMenu != null) + ") - offline skipping degraded to online-timer only");
        }

        static bool ReadBool(System.Reflection.FieldInfo f, object target, bool fallback)
        {
            if (f == null || target == null) return fallback;
            // A missing field, a null target, a non-bool value or a failing read all return the
            // caller's fallback.
            try { object v = f.GetValue(target); return v is bool ? (bool)v : fallback; }
            catch { return fallback; }
        }

        // -----------------------------------------------------------------
        // Drive loop
        // -----------------------------------------------------------------
        void Update()
        {
            // The key bind is checked before the Enabled gate so the switch can be turned back on
            // while it is off.
            try { if (DartKeyBinds.IsBindDown(7)) Toggle(); }
            catch { /* unsupported Input System layouts are skipped */ }
            // Disabled → no polling at all.
            if (!Enabled) return;

            ResultScreen rs = _resultScreen;
            // With no screen held there is nothing to poll; the screen is only looked up on scene
            // loads, on enable or when the switch is turned on, never here.
            if (rs == null) return;
            long t0 = DartPerfProbe.Begin();
            try
            {
                EnsureReflection();

                // Check the winner and level-up sub-screens; each acts only once per
                // visible instance.
                HandleWinner(rs.WinnerScreen);
                HandleLevelUp(rs.LevelUpScreen);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[DartAutoReady] update: " + e.Message);
                // Until a scene load or the switch being turned on finds a screen again, Update
                // returns early, because no search runs here.
                _resultScreen = null; // re-resolve next time
            }
            DartPerfProbe.End(t0, "AutoSkipXP");
        }

        /// <summary>
        /// Keyed by GetInstanceID; an entry is created when a screen is first seen visible and
        /// removed when it is seen hidden or when a scene changes.
        /// </summary>
        private readonly Dictionary<int, Latch> _winnerLatch = new Dictionary<int, Latch>();
        private readonly Dictionary<int, Latch> _levelUpLatch = new Dictionary<int, Latch>();

        private sealed class Latch { public float Since; public bool Fired; }

        /// <summary>Winner screen: starts its countdown when it isn't running yet and
        /// collapses the countdown duration. The grace window and latch keep this one
        /// shot per visible instance.</summary>
        private void HandleWinner(WinnerScreen w)
        {
            if (w == null) return;
            bool alive = false;
            // Both the screen's own Enabled flag and Unity's isActiveAndEnabled must hold; if
            // reading them throws, the screen counts as hidden.
            try { alive = w.Enabled && w.isActiveAndEnabled; } catch { }
            int id = w.GetInstanceID();
            // Removing the entry when the screen hides gives its next appearance a fresh grace
            // window and another action.
            if (!alive) { if (_winnerLatch.Count > 0) _winnerLatch.Remove(id); return; }

            Latch l;
            if (!_winnerLatch.TryGetValue(id, out l))
            {
                l = new Latch { Since = Time.unscaledTime };
                _winnerLatch[id] = l;
            }
            if (l.Fired) return;

            // Grace: let the screen settle before deciding whether the countdown
            // already started.
            if (Time.unscaledTime - l.Since < GraceSec) return;
            // Marked before the write, so a failure in the try block still counts as the one
            // attempt for this instance.
            l.Fired = true;

            // Fallback true: when startTimer can't be read, the screen is assumed to be counting
            // already and only the duration is changed.
            bool alreadyCounting = ReadBool(s_wsStartTimer, w, true);
            try
            {
                // Setting startTimer to true starts the countdown on a screen that hadn't begun
                // one, so the shortened duration applies either way.
                if (!alreadyCounting && s_wsStartTimer != null) s_wsStartTimer.SetValue(w, true);
                // Start the countdown if it hasn't, then collapse it so the screen's own
                // countdown finishes almost immediately.
                w.TimerDuration = KickSec;
                Debug.Log("[DartAutoReady] winner screen -> skip (" + (alreadyCounting ? "online countdown" : "offline, countdown started") + ")");
            }
            catch (System.Exception e) { Debug.LogWarning("[DartAutoReady] winner screen kick failed: " + e.Message); }
        }

        /// <summary>Level-up screen: with a running countdown the duration is collapsed;
        /// without one Next() is called directly, unless the screen is heading back to
        /// the main menu. Grace/one-shot as above.</summary>
        private void HandleLevelUp(LevelUpScreen s)
        {
            if (s == null) return;
            bool alive = false;
            try { alive = s.isActiveAndEnabled; } catch { }
            int id = s.GetInstanceID();
            if (!alive) { if (_levelUpLatch.Count > 0) _levelUpLatch.Remove(id); return; }
            // An unreadable screenActive field defaults to true, so the screen is still handled; a
            // false value returns before any latch is made, so the grace delay starts only once
            // the field turns true.
            if (!ReadBool(s_lsScreenActive, s, true)) return; // screen not active (yet)

            Latch l;
            if (!_levelUpLatch.TryGetValue(id, out l))
            {
                l = new Latch { Since = Time.unscaledTime };
                _levelUpLatch[id] = l;
            }
            if (l.Fired) return;
            if (Time.unscaledTime - l.Since < GraceSec) return;
            l.Fired = true;

            // Fallback true sends an unreadable startTimer down the duration path instead of
            // calling Next().
            bool countdownArmed = ReadBool(s_lsStartTimer, s, true);
            try
            {
                if (countdownArmed)
                {
                    // Online: the game already counts down — just collapse the wait.
                    s.TimerDuration = KickSec;
                    Debug.Log("[DartAutoReady] level-up screen -> skip (online countdown)");
                }
                else
                {
                    // Offline: no timer. Don't call Next() while the screen is going
                    // back to the main menu.
                    if (ReadBool(s_lsGoingToMainMenu, s, false)) return;
                    s.Next();
                    Debug.Log("[DartAutoReady] level-up screen -> skip (offline, Next())");
                }
            }
            catch (System.Exception e) { Debug.LogWarning("[DartAutoReady] level-up screen kick failed: " + e.Message); }
        }
    }
}
