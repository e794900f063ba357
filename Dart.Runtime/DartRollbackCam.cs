/*
 * Eases the main camera toward the position it has been given each frame, using an exponential
 * filter. The time constant depends on whether a stage is loaded, whether a Photon room is joined
 * and what the settings say. The smoothing state is dropped whenever the filter is off or the
 * camera object changes, so smoothing restarts from the raw position.
 */
using UnityEngine;

namespace Dart.Runtime {
    // Local visual smoothing under rollback presim (lastPositions snapshots can hop).
    // Adds a small presentation lag budget; server/rollback rules unchanged.
    [DefaultExecutionOrder(20001)]
    internal sealed class DartRollbackCam : MonoBehaviour {
        public const string K_Enabled = "cam_rollback";
        public const string K_Strength = "cam_rollback_strength";
        public const int StrengthDefault = 50;
        private const float MinTau = 0.02f;
        private const float MaxTau = 0.25f;
        private const float FixedStrength01 = 0.125f;
        private const float MenuTau = 0.40f;
        private const float SnapDist = 40f;

        private Camera _lastCam;
        private Vector3 _smoothed;
        private bool _has;

        private void LateUpdate() {
            try {
                bool on = true;
                try { on = DartSettings.GetBool(K_Enabled, true); } catch {}
                bool menuCam = false;
                try { menuCam = DartSettings.GetBool("vis_cine_menucam", false); } catch {}

                // Mansion / any loaded stage.
                bool stage = false;
                try { stage = DartBridge.IsStageLoaded(); } catch {}
                bool dartRoom = false;
                try { dartRoom = DartBridge.IsInPhotonRoom(); } catch {}

                // Off a stage, the menu-camera setting alone picks the 0.40s constant. On a stage,
                // smoothing needs both a joined room and the setting.
                float tau;
                if (!stage)
                    tau = menuCam ? MenuTau : 0f;
                else
                    tau = (dartRoom && on) ? StrengthTau() : 0f;

                // A near-zero constant switches smoothing off. Clearing the state here makes the
                // next active frame start from the raw position rather than a stale one.
                if (tau <= 0.0002f) {
                    _has = false;
                    _lastCam = null;
                    return;
                }

                Camera cam = Camera.main;
                if (cam == null) {
                    _has = false;
                    _lastCam = null;
                    return;
                }
                // A different camera object resets the filter so it does not blend between two
                // cameras.
                if (cam != _lastCam) {
                    _lastCam = cam;
                    _has = false;
                }
                Transform t = cam.transform;
                Vector3 raw = t.position;
                if (!_has) {
                    _smoothed = raw;
                    _has = true;
                    return;
                }
                // Don't smooth across cinematic pans (matchfound fly-in etc.).
                if ((raw - _smoothed).sqrMagnitude > SnapDist * SnapDist) {
                    _smoothed = raw;
                    return;
                }
                float dt = Time.unscaledDeltaTime;
                if (dt <= 0f) dt = 0.016f;
                // The decay does not depend on frame rate. With tau 0.04875 and dt 0.016, a is
                // about 0.72, so 72% of the previous offset from raw remains.
                float a = Mathf.Exp(-dt / Mathf.Max(tau, 0.0001f));
                _smoothed = raw + (_smoothed - raw) * a;
                t.position = _smoothed;
            } catch {
                _has = false;
            }
        }

        private static float StrengthTau() {
            // Always yields 0.02 + 0.23 * 0.125 = 0.04875 seconds.
            return Mathf.Lerp(MinTau, MaxTau, FixedStrength01);
        }
    }
}
