// IMGUIFocusBridge — calls UnityEngine.GUI's control-name focus API through
// reflection, resolved once at first use. Every call is guarded, so a missing
// method is a silent no-op.
using System;
using System.Reflection;
using UnityEngine;

namespace Dart.Runtime
{
    internal static class IMGUIFocusBridge
    {
        static MethodInfo s_setNext;
        static MethodInfo s_getFocused;
        static MethodInfo s_focus;
        static bool s_probed;

        /// <summary>
        /// Runs the lookup at most once; s_probed is set first, so a throw leaves the remaining
        /// fields null for good. The exact parameter types select the single-string or
        /// parameterless overloads.
        /// </summary>
        static void Probe()
        {
            if (s_probed) return;
            s_probed = true;
            try
            {
                var t = typeof(UnityEngine.GUI);
                s_setNext   = t.GetMethod("SetNextControlName", BindingFlags.Public | BindingFlags.Static,
                                          null, new Type[] { typeof(string) }, null);
                s_getFocused = t.GetMethod("GetNameOfFocusedControl", BindingFlags.Public | BindingFlags.Static,
                                           null, Type.EmptyTypes, null);
                s_focus     = t.GetMethod("FocusControl", BindingFlags.Public | BindingFlags.Static,
                                          null, new Type[] { typeof(string) }, null);
            }
            catch { }
        }

        public static void SetNextControlName(string name)
        {
            Probe();
            // When the method is absent, ?. skips the call and the name is simply not set.
            try { s_setNext?.Invoke(null, new object[] { name }); } catch { }
        }

        public static string GetFocusedControlName()
        {
            Probe();
            // A missing method, a throw, or a null or non-string result all read as "", meaning no
            // focused control.
            try { return (s_getFocused?.Invoke(null, null) as string) ?? ""; } catch { return ""; }
        }

        public static void FocusControl(string name)
        {
            Probe();
            try { s_focus?.Invoke(null, new object[] { name }); } catch { }
        }
    }
}
