/*
 * Turns camera shake off or back on from a stored boolean setting by zeroing the ShakeMultiplier
 * of each FOV preset on every camera of a type found by reflection, and restoring the saved values
 * when the setting is cleared. Update polls every half second; a changed setting, a scene load or
 * re-enabling marks the work dirty, and Apply is retried on later polls while it reports failure.
 * Originals are recorded per camera instance and preset the first time shake is removed, so
 * repeated applies never overwrite them with zero. A one-time migration carries an older setting
 * key over to the current one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace Dart.Runtime {

    internal sealed class DartCameraShake : UnityEngine.MonoBehaviour
    {
        public const string K_NoShake = "vis_no_cam_shake";
        const string K_LegacyDeathShake = "vis_no_death_shake"; 
        private const System.Reflection.BindingFlags PI = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;

        // --- One-time migration guard
        private bool _migrated;

        // --- apply state
        bool _needApply = true;
        float _nextScan = DartScanPhase.Next();
        int _attempts;
        /// <summary>
        /// At one poll every 0.5 s, 16 failed attempts give about 8 seconds of retries after each
        /// dirty mark before giving up until the next one.
        /// </summary>
        const int MaxAttempts = 16;

        // key = instanceId * 4 + fovIndex(0..2), value = original ShakeMultiplier
        private readonly Dictionary<int, float> _origMult = new Dictionary<int, float>();
        private bool _lastOn;
        private bool _seeded;
        private bool _subscribed;
        private bool _typesResolved;
        private Type _tCamera;
        private FieldInfo[] _fovFields;
        private FieldInfo _fiShakeMult;

        void OnEnable()
        {
            // _subscribed records whether the handler was attached, so OnDisable only detaches
            // what was actually added.
            try { UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded; _subscribed = true; } catch { }
            MarkDirty();
        }

        void OnDisable()
        {
            if (_subscribed)
            {
                try { UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded; } catch { }
                _subscribed = false;
            }
        }

        void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m) { MarkDirty(); }

        void MarkDirty() { _needApply = true; _attempts = 0; }

        void Update()
        {
            try
            {
                if (UnityEngine.Time.unscaledTime < _nextScan) return;
                _nextScan = UnityEngine.Time.unscaledTime + 0.5f;
                MigrateOnce();
                bool on = false;
                try { on = DartSettings.GetBool(K_NoShake, false); } catch { }
                // _seeded makes the very first poll count as a change, so a setting saved as on is
                // applied at startup as well.
                if (!_seeded || on != _lastOn) { _seeded = true; _lastOn = on; MarkDirty(); }
                if (!_needApply) return;
                // With the option off and nothing recorded, no camera was ever changed, so there
                // is nothing to restore.
                if (!on && _origMult.Count == 0) { _needApply = false; return; }
                if (!ResolveTypes()) { return; }
                // Only a false result from Apply counts as a failure; once MaxAttempts is reached
                // the component waits for the next setting change, scene load or enable.
                if (!Apply(on)) { if (++_attempts >= MaxAttempts) _needApply = false; }
                else _needApply = false;
            }
            catch { }
        }

        void MigrateOnce()
        {
            if (_migrated) return;
            _migrated = true;
            try
            {
                // A true legacy value can only switch the current option on; it never switches it
                // off.
                if (DartSettings.GetBool(K_LegacyDeathShake, false))
                    DartSettings.SetBool(K_NoShake, true);
                DartSettings.SetString(K_LegacyDeathShake, "0");
            }
            catch { }
        }

        bool ResolveTypes()
        {
            // Resolution runs once; if the camera type is missing, every later call returns false
            // and Update stops before Apply on each poll.
            if (_typesResolved) return _tCamera != null;
            _typesResolved = true;
            try
            {
                var a = typeof(BlastzoneHUD).Assembly;
                _tCamera = a.GetType("SpeedRunnersCamera");
                if (_tCamera != null)
                {
                    _fovFields = new FieldInfo[]
                    {
                        _tCamera.GetField("LowFOVCameraPreset",    PI),
                        _tCamera.GetField("MediumFOVCameraPreset", PI),
                        _tCamera.GetField("HighFOVCameraPreset",   PI),
                    };
                }
            }
            catch { }
            return _tCamera != null;
        }

        bool Apply(bool on)
        {
            // True here means nothing can be done, which ends the retries instead of spending
            // them.
            if (_tCamera == null || _fovFields == null) return true;
            if (!on && _origMult.Count == 0) return true;
            UnityEngine.Object[] cams;
            try { cams = UnityEngine.Object.FindObjectsOfType(_tCamera); }
            catch { return true; }
            // No cameras while turning shake off counts as done; while turning it on it counts as
            // a failure, so Update tries again on later polls.
            if (cams == null || cams.Length == 0) return !on;
            for (int i = 0; i < cams.Length; i++)
            {
                var cam = cams[i];
                if (cam == null) continue;
                int id = cam.GetInstanceID();
                for (int fi = 0; fi < _fovFields.Length; fi++)
                {
                    var fov = _fovFields[fi];
                    if (fov == null) continue;
                    object preset = fov.GetValue(cam);
                    if (preset == null) continue;
                    if (_fiShakeMult == null)
                    {
                        // The field is looked up on the first preset found and then reused for
                        // every preset of every camera.
                        _fiShakeMult = preset.GetType().GetField("ShakeMultiplier", PI);
                        if (_fiShakeMult == null) return true;
                    }
                    float cur = (float)_fiShakeMult.GetValue(preset);
                    // Each camera gets four key slots and uses three: instance ID 1200 with the
                    // high preset (index 2) gives key 4802.
                    int key = id * 4 + fi;
                    if (on)
                    {
                        // Only the first value seen is kept, so a later apply that reads the
                        // already zeroed 0 does not replace the original.
                        if (!_origMult.ContainsKey(key)) _origMult[key] = cur;
                        if (cur != 0f)
                        {
                            // If the preset is a value type, GetValue returns a boxed copy, and
                            // writing that box back through fov is what puts the change on the
                            // camera.
                            _fiShakeMult.SetValue(preset, 0f); fov.SetValue(cam, preset);
                        }
                    }
                    else
                    {
                        if (_origMult.TryGetValue(key, out var orig))
                        {
                            _fiShakeMult.SetValue(preset, orig); fov.SetValue(cam, preset);
                        }
                    }
                }
            }
            // Clearing after a restore lets the next switch-on record fresh originals and lets
            // Update skip work while the option stays off.
            if (!on) _origMult.Clear();
            return true;
        }
    }
}
