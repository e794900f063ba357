/*
 * Shared scene scans. FindAll and FindAllIncludingInactive run the engine's object search at most
 * once per frame for each type and hand every caller of that frame the same array; Renderers keeps
 * one renderer list that callers reuse while it is younger than the age they accept. The arrays are
 * shared, so callers only read them, and objects destroyed since the scan show up as null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime
{
    internal static class DartSceneScan
    {
        private struct Scan
        {
            public int Frame;
            public UnityEngine.Object[] Items;
        }

        private static readonly Dictionary<Type, Scan> s_active = new Dictionary<Type, Scan>();
        private static readonly Dictionary<Type, Scan> s_withInactive = new Dictionary<Type, Scan>();

        private static Renderer[] s_renderers;
        private static float s_renderersAt = -1f;

        /// <summary>Active objects of type T in the loaded scenes, scanned once per frame.</summary>
        public static T[] FindAll<T>() where T : UnityEngine.Object
        {
            return Cached<T>(s_active, false);
        }

        /// <summary>Objects of type T in the loaded scenes including inactive ones, scanned once per
        /// frame.</summary>
        public static T[] FindAllIncludingInactive<T>() where T : UnityEngine.Object
        {
            return Cached<T>(s_withInactive, true);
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

        private static T[] Cached<T>(Dictionary<Type, Scan> cache, bool includeInactive) where T : UnityEngine.Object
        {
            int frame = Time.frameCount;
            Scan s;
            if (cache.TryGetValue(typeof(T), out s) && s.Frame == frame && s.Items is T[] hit) return hit;
            T[] found = includeInactive
                ? UnityEngine.Object.FindObjectsOfType<T>(true)
                : UnityEngine.Object.FindObjectsOfType<T>();
            cache[typeof(T)] = new Scan { Frame = frame, Items = found };
            return found;
        }
    }
}
