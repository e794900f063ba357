/*
 * Shared scene scans. FindAll and FindAllIncludingInactive run the engine's object search; Renderers
 * keeps one renderer list that callers reuse while it is younger than the age they accept. That list
 * is shared, so callers only read it, and objects destroyed since the scan show up as null.
 */
using UnityEngine;

namespace Dart.Runtime
{
    internal static class DartSceneScan
    {
        private static Renderer[] s_renderers;
        private static float s_renderersAt = -1f;

        /// <summary>Active objects of type T in the loaded scenes.</summary>
        public static T[] FindAll<T>() where T : UnityEngine.Object
        {
            return UnityEngine.Object.FindObjectsOfType<T>();
        }

        /// <summary>Objects of type T in the loaded scenes including inactive ones.</summary>
        public static T[] FindAllIncludingInactive<T>() where T : UnityEngine.Object
        {
            return UnityEngine.Object.FindObjectsOfType<T>(true);
        }

        /// <summary>
        /// Every active renderer, rescanned only when the shared list is older than maxAgeSec of
        /// unscaled time; for example two callers asking with 0.05 within the same 50 ms share one
        /// scan.
        /// </summary>
        public static Renderer[] Renderers(float maxAgeSec)
        {
            float now = Time.unscaledTime;
            if (s_renderers == null || s_renderersAt < 0f || now - s_renderersAt > maxAgeSec)
            {
                s_renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
                s_renderersAt = now;
            }
            return s_renderers;
        }
    }
}
