/*
 * Sets the active render pipeline's renderScale from a 0–100 percent setting. The pipeline is
 * reached through reflection, so nothing happens when there is none or it has no such property.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Dart.Runtime
{
    internal static class DartResScale
    {
        public const string K_Scale = "opt_render_scale";

        const float MinScale = 0.1f; // safety floor — never fully zero
        static bool s_origCaptured;
        static float s_origScale = 1f;

        /// <summary>
        /// Reads the percent setting and clamps it to 0–100; a missing, unparsable or failing read
        /// gives 100.
        /// </summary>
        public static int Pct() { try { int v; if (int.TryParse(DartSettings.GetString(K_Scale, "100"), out v)) return Mathf.Clamp(v, 0, 100); } catch { } return 100; }

        // ---- Render pipeline asset ----
        static PropertyInfo _rsProp; static object _rsRp;
        static object GetRP()
        {
            try
            {
                Type gs = Type.GetType("UnityEngine.Rendering.GraphicsSettings, UnityEngine.CoreModule") ?? Type.GetType("UnityEngine.Rendering.GraphicsSettings, UnityEngine");
                var p = gs != null ? gs.GetProperty("currentRenderPipeline", BindingFlags.Public | BindingFlags.Static) : null;
                return p != null ? p.GetValue(null, null) : null;
            }
            catch { return null; }
        }
        static bool ReadWriteScale(object rp, bool write, ref float val)
        {
            try
            {
                if (rp == null) return false;
                // The PropertyInfo is cached per pipeline object and looked up again when the
                // pipeline object changes.
                if (_rsProp == null || _rsRp != rp) { _rsRp = rp; _rsProp = rp.GetType().GetProperty("renderScale"); }
                if (_rsProp == null) return false;
                if (write) { _rsProp.SetValue(rp, val, null); return true; }
                val = (float)_rsProp.GetValue(rp, null); return true;
            }
            catch { return false; }
        }

        // ---- Apply ----
        public static void Apply()
        {
            object rp = GetRP(); if (rp == null) return;
            float cur = 1f;
            if (!ReadWriteScale(rp, false, ref cur)) return;

            // The first readable scale is kept as the original, with values at or below 0.05 taken
            // as 1.
            if (!s_origCaptured) { s_origScale = cur > 0.05f ? cur : 1f; s_origCaptured = true; }

            int pct = Pct();
            float scale = pct / 100f;
            try { if (DartSettings.GetBool("opt_x_half_res", false)) scale = Mathf.Min(scale, 0.5f); } catch { }
            // At 100% without the half-res cap, the original scale is restored; otherwise the 0.1
            // floor applies. For example, 0% gives 0.1, and 70% with half-res gives 0.5.
            // Differences of 0.004 or less are not written.
            float want = (pct >= 100 && scale >= 0.999f) ? s_origScale : Mathf.Max(scale, MinScale);
            if (Mathf.Abs(want - cur) > 0.004f) { var v = want; ReadWriteScale(rp, true, ref v); }
        }
    }
}
