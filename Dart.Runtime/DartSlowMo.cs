/*
 * Static state, a preset index plus an optional custom scale, decides the time scale, and the
 * single component instance writes it to Time.timeScale. Update reads three key binds and steps
 * through s_presets or resets to 1.0x only when an offline stage is loaded; otherwise it forces
 * the scale back to 1.0x. While the effective scale is not 1.0x, each Update and each Apply set
 * the CheatsManager run-invalidation flags through reflection. OnDisable restores the default
 * preset and a time scale of 1.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Practice slow-motion: scales Time.timeScale for stage runs (offline only).
    ///
    /// Any scale other than 1.0x invalidates the current run via
    /// CheatsManager.SR2_RunInvalidated (and SR2_RunInvalidatedBySlowMo when present).
    ///
    /// Key binds: one step slower, one step faster, reset to 1.0x.
    /// A percent setter (SetScalePercent) overrides the presets.
    /// Reset happens when disabled or when outside an offline stage.
    /// </summary>
    internal class DartSlowMo : MonoBehaviour
    {
        public static DartSlowMo Instance { get; private set; }

        // Speeds ordered slowest (left) to fastest (right).
        static readonly float[] s_presets = { 0.1f, 0.25f, 0.5f, 0.75f, 1.0f, 1.5f, 2.0f };
        /// <summary>
        /// Index of 1.0f in s_presets; the two must stay aligned if the array changes.
        /// </summary>
        const int DefaultIdx = 4; // 1.0x
        public static int PresetIndex { get; private set; } = DefaultIdx;

        // Percent-driven scale when >= 0; overrides presets. Stored as float 0..2.0.
        static float s_customScale = -1f;

        float _originalFixedDelta;
        bool _savedOriginal;
        /// <summary>
        /// Limits the forced-reset debug message to once per blocked period; it is cleared again
        /// once running is allowed.
        /// </summary>
        bool _forcedReset; // logged/applied reset while blocked (dedup)
        /// <summary>
        /// CanRun results are reused for 0.5 unscaled seconds to avoid querying the bridge every
        /// frame.
        /// </summary>
        static float s_canRunCacheUntil;
        static bool s_canRunCache;

        // Cached run-invalidation flag fields (resolved once).
        static bool s_invFieldResolved;
        /// <summary>
        /// Resolved once in InvalidateCurrentRun; stays null if CheatsManager has no such field.
        /// </summary>
        static FieldInfo s_invField;
        static FieldInfo s_invSlowMoField;

        /// <summary>Effective timeScale: custom value if set, else preset.</summary>
        public static float CurrentScale
        {
            get
            {
                // Any custom value of 0 or more wins over the preset, including 0, which stops
                // game time.
                return (s_customScale >= 0f) ? s_customScale : s_presets[PresetIndex];
            }
        }

        /// <summary>True when slow-mo is actively engaged (scale != 1.0) in an offline stage.</summary>
        public static bool ActiveInPractice
        {
            get
            {
                // Uses the uncached CanRun, so each read queries the bridge directly.
                return !Mathf.Approximately(CurrentScale, 1f) && CanRun();
            }
        }

        /// <summary>True in an offline stage (cached check).</summary>
        public static bool InPractice { get { return CanRunCached(); } }

        /// <summary>
        /// The percent is clamped to 0..200 and divided by 100. For example, 30 gives 0.3; the
        /// nearest preset is 0.25 (distance 0.05), so PresetIndex becomes 1. On a tie the lower
        /// index is kept because the comparison is strict, and 300 clamps to 2.0.
        /// </summary>
        public static void SetScalePercent(int pct)
        {
            float v = Mathf.Clamp(pct, 0, 200) / 100f;
            // Setting the same value again returns early, without reapplying or logging.
            if (s_customScale >= 0f && Mathf.Approximately(s_customScale, v)) return;
            s_customScale = v;

            // Keep PresetIndex on the nearest preset (0-6).
            int best = 0;
            float bestDist = float.MaxValue;
            for (int i = 0; i < s_presets.Length; i++)
            {
                float d = Mathf.Abs(s_presets[i] - v);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            PresetIndex = best;

            // Without an instance the value is only stored and Time.timeScale is left unchanged.
            if (Instance != null)
            {
                try { Instance.Apply(); }
                catch (Exception ex) { Debug.LogWarning("[DartSlowMo] SetScalePercent: " + ex.Message); }
            }
        }

        /// <summary>Set scale by percent: 50=0.5x, 100=1.0x, 200=2.0x.</summary>
        public static void SetPresetByPercent(int pct)
        {
            SetScalePercent(pct);
        }

        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            _originalFixedDelta = Time.fixedDeltaTime;
            _savedOriginal = true;
        }

        void Update()
        {
            try
            {
                bool downKey = DartKeyBinds.IsBindDown(13);
                bool upKey = DartKeyBinds.IsBindDown(14);
                bool resetKey = DartKeyBinds.IsBindDown(15);
                // Nothing engaged and no key pressed: skip the can-run gate entirely.
                if (!downKey && !upKey && !resetKey && PresetIndex == DefaultIdx && s_customScale < 0f) return;

                // Reaching here means a key was pressed or a non-default scale is engaged.
                bool canRun = CanRunCached();

                if (downKey)
                {
                    // Stepping clears the custom scale and moves from the index SetScalePercent
                    // chose, so a custom 0.3 followed by one step slower gives preset 0 (0.1x).
                    if (canRun) { s_customScale = -1f; PresetIndex = Mathf.Max(0, PresetIndex - 1); Apply(); }
                    else NotifyBlocked();
                }
                if (upKey)
                {
                    if (canRun) { s_customScale = -1f; PresetIndex = Mathf.Min(s_presets.Length - 1, PresetIndex + 1); Apply(); }
                    else NotifyBlocked();
                }
                if (resetKey)
                {
                    if (canRun)
                    {
                        // Already at the default, the reset key does nothing, so no Apply and no
                        // log.
                        if (PresetIndex != DefaultIdx || s_customScale >= 0f) { s_customScale = -1f; PresetIndex = DefaultIdx; Apply(); }
                    }
                    else NotifyBlocked();
                }

                // Blocked context (online/no stage) + previously engaged: force-reset once.
                if (!canRun && (PresetIndex != DefaultIdx || s_customScale >= 0f))
                {
                    // Once reset, the condition above is false, so this runs once per engaged
                    // period rather than every frame.
                    s_customScale = -1f;
                    PresetIndex = DefaultIdx;
                    Apply();
                    if (!_forcedReset) { _forcedReset = true; try { DartDebugOverlay.Log("Slow-mo reset (online/no stage)"); } catch { } }
                }
                if (canRun) _forcedReset = false;

                // Invalidation is asserted again on every frame while the scale differs from 1,
                // not just when it changes.
                if (!Mathf.Approximately(CurrentScale, 1f))
                    InvalidateCurrentRun();
            }
            catch (Exception ex) { Debug.LogWarning("[DartSlowMo] Update: " + ex.Message); }
        }

        static bool CanRunCached()
        {
            float now = Time.unscaledTime;
            // The cache expiry uses unscaled time, so slow motion does not stretch the 0.5 s
            // window.
            if (now >= s_canRunCacheUntil) { s_canRunCache = CanRun(); s_canRunCacheUntil = now + 0.5f; }
            return s_canRunCache;
        }

        static bool CanRun()
        {
            try { return DartBridge.IsStageLoaded() && !DartBridge.IsInPhotonRoom(); }
            catch { return false; }
        }

        void Apply()
        {
            try
            {
                float scale = CurrentScale;
                Time.timeScale = scale;
                if (!Mathf.Approximately(scale, 1f)) InvalidateCurrentRun();
                try { DartDebugOverlay.Log("Slow-mo " + scale.ToString("0.00") + "x"); } catch { }
            }
            catch (Exception ex) { Debug.LogWarning("[DartSlowMo] Apply: " + ex.Message); }
        }

        static void InvalidateCurrentRun()
        {
            try
            {
                // The lookup runs only once, even if it fails. A missing main field is logged once
                // and makes every later call return immediately.
                if (!s_invFieldResolved)
                {
                    s_invFieldResolved = true;
                    const BindingFlags inv = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                    s_invField = typeof(CheatsManager).GetField("SR2_RunInvalidated", inv);
                    s_invSlowMoField = typeof(CheatsManager).GetField(
                        "SR2_RunInvalidatedBySlowMo", inv);
                    if (s_invField == null)
                        UnityEngine.Debug.LogWarning(
                            "[DartSlowMo] CheatsManager.SR2_RunInvalidated missing — " +
                            "slow-mo cannot invalidate runs");
                }
                if (s_invField == null) return;
                object cur = s_invField.GetValue(null);
                // A flag is written only when its current value is a bool that is false, so it is
                // only ever set to true, never cleared.
                if (cur is bool && !(bool)cur) s_invField.SetValue(null, true);
                if (s_invSlowMoField != null)
                {
                    object curSm = s_invSlowMoField.GetValue(null);
                    if (curSm is bool && !(bool)curSm) s_invSlowMoField.SetValue(null, true);
                }
            }
            catch (Exception ex) { Debug.LogWarning("[DartSlowMo] InvalidateCurrentRun: " + ex.Message); }
        }

        void NotifyBlocked()
        {
            try { DartDebugOverlay.Log("Slow-mo blocked (practice only)"); }
            catch { }
        }

        void OnDisable()
        {
            // Resetting the static state here means a re-enabled component starts at 1.0x.
            try { s_customScale = -1f; PresetIndex = DefaultIdx; Time.timeScale = 1f; }
            catch { }
        }
    }
}
