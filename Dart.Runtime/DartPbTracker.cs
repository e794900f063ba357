/*
 * Tracks a best time per stage by polling the cached stage layout loader about four times a second
 * instead of waiting for an event. A change of stage name restarts the run clock and loads the
 * stored best from DartSettings under the key "pb_stage_" plus the stage name. An empty name means
 * no stage and stops the clock. The Quantum race-end event stops the clock, records the last run
 * and, if it was faster, saves it as the new best. Results are exposed through static properties
 * for the HUD, so only one instance may write them.
 */
using System;
using UnityEngine;
using Quantum;

namespace Dart.Runtime
{
    /// <summary>Stage NEW PB tracker. Run-time starts when the player enters a stage
    /// (StageData gets set) and is sampled on each <see cref="EventNotifyRaceEnd"/>. Per-stage PBs
    /// persist via <see cref="DartSettings"/>; the HUD tag renders the live timer.</summary>
    internal sealed class DartPbTracker : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; later copies remove themselves, so only one instance updates the
        /// static state.
        /// </summary>
        public static DartPbTracker Instance { get; private set; }

        /// <summary>Live stage local player is racing on, or "" (lobby/off).</summary>
        public static string CurrentStage { get; private set; } = "";
        /// <summary>Live in-race elapsed (sec), 0 when not racing.</summary>
        public static float CurrentRunSec { get; private set; }
        /// <summary>Cached PB (sec) for the current stage, or -1 = none.</summary>
        public static float PbSec { get; private set; } = -1f;
        /// <summary>Last completed run time (sec), or -1 = none.</summary>
        public static float LastRunSec { get; private set; } = -1f;
        /// <summary>True between stage load and race-end — drives the live HUD tag.</summary>
        public static bool IsRunning { get; private set; }

        /// <summary>
        /// Stays false until the Quantum dispatcher accepts the subscription; Update retries every
        /// frame while it is false.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Time.unscaledTime when the current stage was first seen; all elapsed run times are
        /// measured from here.
        /// </summary>
        private float _runStartedAt;
        private float _stagePollNext;
        private float _lastFiredAt;   // debounce: Quantum can replay EventNotifyRaceEnd on respawn

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Removes only this component and leaves its GameObject in place.
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            TrySubscribe();
        }

        private void TrySubscribe()
        {
            try
            {
                QuantumUnityStaticDispatcherAdapter<QuantumUnityEventDispatcher, EventBase>
                    .Subscribe<EventNotifyRaceEnd>(this, OnRaceEnd, null, false, false, false);
                _subscribed = true;
                Debug.Log("[DartPbTracker] subscribed to EventNotifyRaceEnd");
            }
            catch (Exception e)
            {
                // Because retries happen every frame, the warning is limited to frames whose count
                // is a multiple of 600.
                if (Time.frameCount % 600 == 0)
                    Debug.LogWarning($"[DartPbTracker] subscribe retry: {e.Message}");
            }
        }

        private void Update()
        {
            if (!_subscribed) TrySubscribe();

            // ~4 Hz poll for the live StageData; spots stage transitions without a Quantum event.
            if (Time.unscaledTime >= _stagePollNext)
            {
                _stagePollNext = Time.unscaledTime + 0.25f;
                string s = TryGetStageName();
                // Any change, including to or from "", calls OnStageChanged, while the same name
                // on consecutive polls never restarts the clock.
                if (s != CurrentStage) OnStageChanged(s);
            }

            if (IsRunning)
                CurrentRunSec = Mathf.Max(0f, Time.unscaledTime - _runStartedAt);
        }

        /// <summary>
        /// Returns "" when the loader, its StageData or its name is missing or throws, and callers
        /// treat that as being outside a stage.
        /// </summary>
        private static string TryGetStageName()
        {
            try
            {
                var loader = DartBridge.GetCachedStageLayoutLoader();
                if (loader == null || loader.StageData == null) return "";
                return loader.StageData.name ?? "";
            }
            catch { return ""; }
        }

        private void OnStageChanged(string stage)
        {
            CurrentStage = stage;
            // Leaving a stage clears the live run and the cached best but keeps LastRunSec.
            if (string.IsNullOrEmpty(stage)) { IsRunning = false; CurrentRunSec = 0f; PbSec = -1f; return; }

            try
            {
                // Values are written with the invariant culture and parsed the same way; an empty
                // or unparsable value means no best.
                string s = DartSettings.GetString("pb_stage_" + stage, "");
                if (!string.IsNullOrEmpty(s) && float.TryParse(s,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float sec))
                    PbSec = sec;
                else
                    PbSec = -1f;
            }
            catch { PbSec = -1f; }

            _runStartedAt = Time.unscaledTime;
            CurrentRunSec = 0f;
            IsRunning = true;
            Debug.Log($"[DartPbTracker] stage={stage} pb={PbSec}");
        }

        private void OnRaceEnd(EventNotifyRaceEnd cb)
        {
            try
            {
                if (Time.unscaledTime - _lastFiredAt < 2f) return;  // respawn replay guard
                // The stamp is taken before the running check, so an event that arrives while no
                // run is active still blocks further events for 2 s.
                _lastFiredAt = Time.unscaledTime;

                // Only the first accepted race end after a stage load counts, since IsRunning
                // stays false until the stage name changes again.
                if (!IsRunning || string.IsNullOrEmpty(CurrentStage)) return;
                // A run the patched game invalidated (slow-mo, a savestate restore) ends with nothing recorded.
                if (DartChallengeRun.ReadInvalidated()) { IsRunning = false; return; }
                float elapsed = Mathf.Max(0f, Time.unscaledTime - _runStartedAt);
                LastRunSec = elapsed;
                IsRunning = false;

                // A negative PbSec means no best yet, so any finished run becomes the best; with a
                // best of 62.4 s, a 61.9 s run replaces it and a 63.0 s run only logs.
                if (PbSec < 0f || elapsed < PbSec)
                {
                    PbSec = elapsed;
                    try
                    {
                        // The "R" round-trip format stores the exact float, so OnStageChanged
                        // parses back the same value.
                        DartSettings.SetString("pb_stage_" + CurrentStage,
                            elapsed.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch { }
                    Debug.Log($"[DartPbTracker] NEW PB {CurrentStage} = {elapsed}");
                }
                else
                {
                    Debug.Log($"[DartPbTracker] race end {CurrentStage} dur={elapsed} pb={PbSec}");
                }
            }
            catch (Exception e) { Debug.LogWarning($"[DartPbTracker] OnRaceEnd: {e.Message}"); }
        }

        /// <summary>Clear the PB for the current stage (UI hook).</summary>
        public static void ResetPbForCurrentStage()
        {
            if (string.IsNullOrEmpty(CurrentStage)) return;
            // An empty stored value reads as no best on the next load of this stage.
            try { DartSettings.SetString("pb_stage_" + CurrentStage, ""); } catch { }
            PbSec = -1f;
            Debug.Log($"[DartPbTracker] PB cleared for {CurrentStage}");
        }

        /// <summary>0:00.0 formatter for the HUD tag.</summary>
        public static string Format(float sec)
        {
            if (sec < 0f) return "—";
            // Whole minutes first, then the remaining seconds to one decimal: 75.3 gives m = 1 and
            // s = 15.3, shown as "1:15.3".
            int t = Mathf.RoundToInt(sec * 10f);
            int m = t / 600;
            float s = (t - m * 600) / 10f;
            return $"{m}:{s.ToString("00.0", System.Globalization.CultureInfo.InvariantCulture)}";
        }
    }
}
