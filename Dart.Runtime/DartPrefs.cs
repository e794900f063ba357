/*
 * Reaches the engine's PlayerPrefs store through reflection. The first call to any accessor
 * resolves each needed static method once and caches it, and every later call invokes the cached
 * method with boxed arguments. A method that was not found stays null, so only that one operation
 * becomes a no-op or returns the caller's default, while the other operations keep working.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Dart.Runtime
{
    // Reflection facade over UnityEngine.PlayerPrefs. Wraps every call in
    // try/catch: a missing/failed settings store on a platform must
    // NEVER surface as an error — it just falls back to the default.
    internal static class DartPrefs
    {
        /// <summary>
        /// Each field stays null when GetMethod finds no public static overload with exactly the
        /// listed parameter types, and every caller tests for null before invoking.
        /// </summary>
        private static MethodInfo s_getInt, s_setInt, s_getFloat, s_setFloat, s_save, s_deleteKey, s_hasKey;
        private static bool s_resolved;

        public static void DeleteKey(string key)
        {
            Ensure();
            try { if (s_deleteKey != null) s_deleteKey.Invoke(null, new object[] { key }); }
            catch { /* best-effort */ }
        }

        public static bool HasKey(string key)
        {
            Ensure();
            // Returns false both when the method is missing and when the call throws, so callers
            // cannot tell an unknown key from an unavailable store.
            try { return s_hasKey != null && (bool)s_hasKey.Invoke(null, new object[] { key }); }
            catch { return false; }
        }

        private static void Ensure()
        {
            if (s_resolved) return;
            // Set before the lookups run, so a failed or partial resolve is never retried and the
            // missing operations stay inert for the rest of the session.
            s_resolved = true;
            try
            {
                var t = typeof(PlayerPrefs);
                s_getInt = t.GetMethod("GetInt", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(int) }, null);
                s_setInt = t.GetMethod("SetInt", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(int) }, null);
                s_getFloat = t.GetMethod("GetFloat", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(float) }, null);
                s_setFloat = t.GetMethod("SetFloat", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(float) }, null);
                s_save = t.GetMethod("Save", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                s_deleteKey = t.GetMethod("DeleteKey", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                s_hasKey = t.GetMethod("HasKey", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[DartPrefs] resolve: " + ex.Message);
            }
        }

        public static int GetInt(string key, int def)
        {
            Ensure();
            // Invoke returns the result boxed, and it is unboxed here; with no resolved method,
            // GetInt("k", 3) returns 3 without touching the store.
            try { return s_getInt != null ? (int)s_getInt.Invoke(null, new object[] { key, def }) : def; }
            catch { return def; }
        }

        public static void SetInt(string key, int v)
        {
            Ensure();
            try { if (s_setInt != null) s_setInt.Invoke(null, new object[] { key, v }); }
            catch { /* best-effort */ }
        }

        public static float GetFloat(string key, float def)
        {
            Ensure();
            try { return s_getFloat != null ? (float)s_getFloat.Invoke(null, new object[] { key, def }) : def; }
            catch { return def; }
        }

        public static void SetFloat(string key, float v)
        {
            Ensure();
            try { if (s_setFloat != null) s_setFloat.Invoke(null, new object[] { key, v }); }
            catch { /* best-effort */ }
        }

        public static void Save()
        {
            Ensure();
            // Save takes no parameters, so Invoke is given a null argument array.
            try { if (s_save != null) s_save.Invoke(null, null); }
            catch { /* best-effort */ }
        }
    }
}
