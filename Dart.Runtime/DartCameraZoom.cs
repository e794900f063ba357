/*
 * Holds a static zoom multiplier that the step, reset and set methods change within 0.2 to 8, and
 * a late-running component that scales each eligible camera by it every frame. Update puts the
 * multiplier back to 1 as soon as a Photon room is joined or challenge editing ends, so a zoom
 * never carries into the next session; LateUpdate checks the same two conditions again before
 * touching any camera. Every real change is reported through Announce.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dart.Runtime
{
    /// <summary>
    /// Camera zoom multiplier that is only applied while editing a challenge
    /// outside a Photon room. Joining a room or leaving challenge editing
    /// resets it to native size.
    ///
    /// Zoom is applied via orthographic size (or FOV fallback) on every
    /// enabled camera except the HUD-only one.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    internal sealed class DartCameraZoom : MonoBehaviour
    {
        /// <summary>Current user zoom multiplier. 1 at native size, &lt;1 zoom in, &gt;1 zoom out.</summary>
        static float s_zoomMul = 1f;
        public static float ZoomMul => s_zoomMul;
        /// <summary>
        /// The comparison allows for float drift: a zoom-in step then a zoom-out step gives 0.8 ×
        /// 1.25, which may not be exactly 1.
        /// </summary>
        public static bool Active => !Mathf.Approximately(s_zoomMul, 1f);

        const float MinMul = 0.2f; // 5x zoom in
        const float MaxMul = 8.0f;   // 8x zoom out
        const float StepInFactor = 0.8f;   // zoom-in step (−20%)
        const float StepOutFactor = 1.25f;  // zoom-out step (+25%)

        public static void ZoomInStep()
        {
            // From 1, three zoom-in steps give 0.8, 0.64 and 0.512; the clamp keeps the value at
            // 0.2 once further steps would go below it.
            s_zoomMul = Mathf.Clamp(s_zoomMul * StepInFactor, MinMul, MaxMul);
            Announce();
        }

        public static void ZoomOutStep()
        {
            // From 1, zoom-out steps give 1.25, 1.5625 and so on; the tenth step would pass 8, so
            // the clamp stops there.
            s_zoomMul = Mathf.Clamp(s_zoomMul * StepOutFactor, MinMul, MaxMul);
            Announce();
        }

        public static void ZoomReset()
        {
            // Announces only when the value actually changes.
            if (!Mathf.Approximately(s_zoomMul, 1f))
            {
                s_zoomMul = 1f;
                Announce();
            }
        }

        public static void SetZoom(float mul)
        {
            float m = Mathf.Clamp(mul, MinMul, MaxMul);
            // Comparison is made after clamping, so SetZoom(20) while already at 8 is a no-op and
            // logs nothing.
            if (Mathf.Approximately(m, s_zoomMul)) return;
            s_zoomMul = m;
            Announce();
        }

        public static float MinZoom => MinMul;
        public static float MaxZoom => MaxMul;

        static bool IsChallengeEditing()
        {
            try
            {
                var chal = DartChallengeRun.Instance;
                // A missing run instance, or any exception while reading it, counts as not
                // editing.
                return chal != null
                    && chal.Mode == DartChallengeRun.ModeKind.Editing;
            }
            catch { return false; }
        }

        void Update()
        {
            // Drop zoom when joining a room or leaving challenge editing.
            try
            {
                bool photonRoom = false;
                try { photonRoom = DartBridge.IsInPhotonRoom(); } catch { }
                bool chalEdit = IsChallengeEditing();
                // Both conditions are read each frame; being in a room resets the zoom even while
                // editing.
                if ((photonRoom || !chalEdit) && !Mathf.Approximately(s_zoomMul, 1f))
                {
                    s_zoomMul = 1f;
                    Announce();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartCameraZoom] Update: " + ex.Message);
            }
        }

        void LateUpdate()
        {
            if (Mathf.Approximately(s_zoomMul, 1f)) return;

            try
            {
                // If the room check throws, the zoom still goes ahead on the editing check alone.
                if (DartBridge.IsInPhotonRoom()) return;
            }
            catch { }

            if (!IsChallengeEditing()) return; // only zoom during challenge edit

            try
            {
                // Zoom every enabled camera except the HUD-only one
                // (culling mask == UI layer only).
                foreach (var cam in Camera.allCameras)
                {
                    if (cam == null || !cam.isActiveAndEnabled) continue;
                    const int HudLayerMask = 1 << 5;
                    // Only a camera whose mask is exactly layer 5 is skipped; a camera that draws
                    // layer 5 together with other layers is still zoomed.
                    if (cam.cullingMask == HudLayerMask) continue;
                    if (cam.orthographic)
                    {
                        float target = cam.orthographicSize * s_zoomMul;
                        // The camera's size as it stands when this LateUpdate runs is multiplied,
                        // with a floor of 0.01 so it never reaches zero or below.
                        cam.orthographicSize = Mathf.Max(0.01f, target);
                    }
                    else
                    {
                        float targetFov = cam.fieldOfView * s_zoomMul;
                        // Perspective cameras have their field of view scaled instead and kept
                        // between 5 and 170 degrees.
                        cam.fieldOfView = Mathf.Clamp(targetFov, 5f, 170f);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartCameraZoom] LateUpdate: " + ex.Message);
            }
        }

        static void Announce()
        {
            try
            {
                DartDebugOverlay.Log("Zoom " + s_zoomMul.ToString("0.00") + "x");
            }
            catch { }
        }
    }
}
