/*
 * Re-applies the jump-effect option in short bursts. A scene load, a change to the option or a
 * character event arms a pass, and Update checks every 0.2 s, applying it up to twice once the
 * stage is loaded and the heavy-work gate admits it. Turning the option off runs one undo pass,
 * and only if something was applied earlier.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dart.Runtime
{
    internal sealed class DartBurstVfxKiller : MonoBehaviour
    {
        private float _nextScan = DartScanPhase.Next();
        private int _attempts;
        private const int MaxAttempts = 2;
        private bool _needApply = true;
        private const float BurstCooldown = 8f;
        private float _armCooldownUntil;

        private bool _evtSub, _sub, _seeded, _lastOn, _touchedAnything;

        private void OnEnable()
        {
            try { SceneManager.sceneLoaded += OnScene; _sub = true; } catch {}
            _needApply = true; _attempts = 0;
        }
        private void OnDisable()
        {
            if (_sub) { try { SceneManager.sceneLoaded -= OnScene; } catch {} _sub = false; }
        }
        private void OnScene(Scene s, LoadSceneMode m) { _needApply = true; _attempts = 0; }

        private void ReArm()
        {
            if (_needApply) return;
            // After a burst ends, character events are ignored until the cooldown expires; scene
            // loads arm a pass through OnScene without this check.
            if (Time.unscaledTime < _armCooldownUntil) return;
            _needApply = true;
            _attempts = 0;
        }

        private void Update()
        {
            try
            {
                if (!_evtSub) _evtSub = DartCharacterEvents.Subscribe(this, ReArm);
                float now; try { now = Time.unscaledTime; } catch { return; }
                if (now < _nextScan) return;
                _nextScan = now + 0.2f;

                bool userOn = DartSettings.GetBool("opt_x_no_jump_vfx", false)
                              && !DartPerfProbe.BypassAll;
                // The first scan, or any change to the option, restarts the burst, so switching it
                // off and on takes effect at the next scan.
                if (!_seeded || userOn != _lastOn)
                {
                    _seeded = true;
                    _lastOn = userOn;
                    _needApply = true;
                    _attempts = 0;
                }

                if (!_needApply) return;
                // The option is off and nothing was applied before, so there is nothing to undo.
                if (!userOn && !_touchedAnything) { _needApply = false; return; }

                if (userOn && !DartBridge.IsStageLoaded()) return;
                // If the gate refuses, _needApply stays set and the pass is retried at the next
                // scan.
                if (!DartDirector.TryBeginHeavy("JumpVfx")) return;
                DartExtremeOpt.ApplyJumpVfxKill(userOn);
                DartDirector.EndHeavy();
                _touchedAnything = userOn;

                if (!userOn) { _touchedAnything = false; _needApply = false; }
                else if (++_attempts >= MaxAttempts) _needApply = false;
                if (!_needApply) _armCooldownUntil = now + BurstCooldown;
            }
            catch { }
        }
    }
}
