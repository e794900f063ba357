/*
 * Counts runs, completions, wins, losses, save and load states, play time and run time in two
 * parallel sets of static counters. The session set (S_) lives only in memory, and the lifetime
 * set (L_) is read from and written to DartPrefs. Static hooks bump both sets at once, and Update
 * adds unscaled frame time to both play-time totals. Awake makes one instance the singleton and
 * loads the lifetime values over whatever the statics held.
 */
using System;
using UnityEngine;

namespace Dart.Runtime
{
    // Public: the patched CheatsManager.Update calls OnSaveState and OnLoadState.
    public class DartStats : MonoBehaviour
    {
        public static DartStats Instance { get; private set; }
        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            LoadLifetime();
        }

        /// <summary>
        /// Session counters start at zero, are cleared by ResetSession, and are never saved.
        /// </summary>
        public static int   S_RunsStarted;
        public static int   S_RunsCompleted;
        public static int   S_Wins;
        public static int   S_Losses;
        public static int   S_SaveStates;
        public static int   S_LoadStates;
        public static float S_TimePlayedSec;
        public static float S_RunTimeTotalSec;

        /// <summary>
        /// Pairs OnRunStarted with OnRunCompleted, so run time is added once per started run.
        /// </summary>
        private static bool  s_runActive;
        private static float s_runStartedAt;

        public static int   L_RunsStarted;
        public static int   L_RunsCompleted;
        public static int   L_Wins;
        public static int   L_Losses;
        public static int   L_SaveStates;
        public static int   L_LoadStates;
        public static float L_TimePlayedSec;
        public static float L_RunTimeTotalSec;

        private const string K_RunsStarted    = "DART_L_RunsStarted";
        private const string K_RunsCompleted  = "DART_L_RunsCompleted";
        private const string K_Wins           = "DART_L_Wins";
        private const string K_Losses         = "DART_L_Losses";
        private const string K_SaveStates     = "DART_L_SaveStates";
        private const string K_LoadStates     = "DART_L_LoadStates";
        private const string K_TimePlayed     = "DART_L_TimePlayedSec";
        private const string K_RunTimeTotal   = "DART_L_RunTimeTotalSec";

        /// <summary>
        /// Not reset while a stage is loaded, so after 30 s have passed the save happens on the
        /// first frame with no stage loaded.
        /// </summary>
        private float _saveAccumulator;

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            S_TimePlayedSec += dt;
            L_TimePlayedSec += dt;

            _saveAccumulator += dt;
            if (_saveAccumulator >= 30f)
            {
                bool inMatch = true;
                // If the bridge throws, inMatch stays true and no save happens that frame.
                try { inMatch = DartBridge.IsStageLoaded(); } catch { }
                if (!inMatch)
                {
                    _saveAccumulator = 0f;
                    SaveLifetime();
                }
            }
        }

        private void OnApplicationQuit()
        {
            SaveLifetime();
        }

        private void OnDisable()
        {
            SaveLifetime();
        }

        public static void OnRunStarted()
        {
            S_RunsStarted++;
            L_RunsStarted++;
            s_runActive  = true;
            s_runStartedAt = Time.unscaledTime;
        }

        /// <summary>
        /// A completion counts even without a matching start; such runs add no run time but still
        /// raise the count AverageRunSec divides by.
        /// </summary>
        public static void OnRunCompleted(bool won)
        {
            S_RunsCompleted++;
            L_RunsCompleted++;
            if (s_runActive)
            {
                // Clamped so a run timed across a clock reset cannot subtract time.
                float dt = Mathf.Max(0f, Time.unscaledTime - s_runStartedAt);
                S_RunTimeTotalSec += dt;
                L_RunTimeTotalSec += dt;
                s_runActive = false;
            }
            if (won) { S_Wins++;   L_Wins++;   }
            else     { S_Losses++; L_Losses++; }
        }

        public static void OnSaveState()
        {
            S_SaveStates++;
            L_SaveStates++;
        }

        public static void OnLoadState()
        {
            S_LoadStates++;
            L_LoadStates++;
        }

        /// <summary>
        /// Returns 0 with no completed runs; e.g. 300 s over 4 runs gives 75 s.
        /// </summary>
        public static float AverageRunSec(bool lifetime)
        {
            if (lifetime)
            {
                if (L_RunsCompleted <= 0) return 0f;
                return L_RunTimeTotalSec / L_RunsCompleted;
            }
            if (S_RunsCompleted <= 0) return 0f;
            return S_RunTimeTotalSec / S_RunsCompleted;
        }

        public static void ResetSession()
        {
            S_RunsStarted = S_RunsCompleted = S_Wins = S_Losses = 0;
            S_SaveStates = S_LoadStates = 0;
            S_TimePlayedSec = S_RunTimeTotalSec = 0f;
            // Drops any run in progress, so a completion after the reset adds no run time.
            s_runActive = false;
        }

        public static void ResetLifetime()
        {
            L_RunsStarted = L_RunsCompleted = L_Wins = L_Losses = 0;
            L_SaveStates = L_LoadStates = 0;
            L_TimePlayedSec = L_RunTimeTotalSec = 0f;
            // A lifetime reset is written out at once.
            SaveLifetimeStatic();
        }

        /// <summary>
        /// Truncates to whole seconds, clamps negatives to 0, and drops seconds once hours appear:
        /// 3725 gives "1h 2m", 125 gives "2m 5s", 59.9 gives "59s".
        /// </summary>
        public static string FormatDuration(float seconds)
        {
            if (seconds < 0) seconds = 0;
            int total = (int)seconds;
            int h = total / 3600;
            int m = (total / 60) % 60;
            int s = total % 60;
            if (h > 0) return h + "h " + m + "m";
            if (m > 0) return m + "m " + s + "s";
            return s + "s";
        }

        // Lifetime stats live in DartPrefs. They are saved every 30 s while
        // no stage is loaded, on quit/disable, and on reset.
        private void LoadLifetime()
        {
            try
            {
                // Missing keys read as 0; if a read throws, the fields read before it keep their
                // new values and the rest keep their old ones.
                L_RunsStarted     = DartPrefs.GetInt(K_RunsStarted, 0);
                L_RunsCompleted   = DartPrefs.GetInt(K_RunsCompleted, 0);
                L_Wins            = DartPrefs.GetInt(K_Wins, 0);
                L_Losses          = DartPrefs.GetInt(K_Losses, 0);
                L_SaveStates      = DartPrefs.GetInt(K_SaveStates, 0);
                L_LoadStates      = DartPrefs.GetInt(K_LoadStates, 0);
                L_TimePlayedSec   = DartPrefs.GetFloat(K_TimePlayed, 0f);
                L_RunTimeTotalSec = DartPrefs.GetFloat(K_RunTimeTotal, 0f);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartStats] load: " + ex.Message);
            }
        }

        private void SaveLifetime()
        {
            SaveLifetimeStatic();
        }

        /// <summary>
        /// Static so ResetLifetime can save without an instance; all keys are set before a single
        /// Save.
        /// </summary>
        private static void SaveLifetimeStatic()
        {
            try
            {
                DartPrefs.SetInt(K_RunsStarted, L_RunsStarted);
                DartPrefs.SetInt(K_RunsCompleted, L_RunsCompleted);
                DartPrefs.SetInt(K_Wins, L_Wins);
                DartPrefs.SetInt(K_Losses, L_Losses);
                DartPrefs.SetInt(K_SaveStates, L_SaveStates);
                DartPrefs.SetInt(K_LoadStates, L_LoadStates);
                DartPrefs.SetFloat(K_TimePlayed, L_TimePlayedSec);
                DartPrefs.SetFloat(K_RunTimeTotal, L_RunTimeTotalSec);
                DartPrefs.Save();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartStats] save: " + ex.Message);
            }
        }
    }
}
