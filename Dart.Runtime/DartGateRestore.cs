/*
 * Reports whether gate restoring is on, read from settings and treated as on when unset or
 * unreadable.
 */
using Quantum;
using UnityEngine;

namespace Dart.Runtime
{
    internal static class DartGateRestore
    {
        public const string K_Enabled = "ss_restore_gates";

        public static bool Enabled
        {
            get { try { return DartSettings.GetBool(K_Enabled, true); } catch { return true; } }
        }
    }
}
