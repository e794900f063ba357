/*
 * IsOwner is true only when DartNet reports a non-empty 64-bit Steam id equal to OwnerSteamId.
 */
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Identifies the maintainer's Steam account, used for lobby flair.
    /// </summary>
    internal static class DartMaintainer
    {
        public const string OwnerSteamId = "76561190000000000";

        public static bool IsOwner
        {
            get
            {
                string id = DartNet.SteamId64;
                return !string.IsNullOrEmpty(id) && id == OwnerSteamId;
            }
        }
    }
}
