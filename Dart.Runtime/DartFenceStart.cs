/*
 * Calls the probe's Update-start and LateUpdate-start fences every frame. FenceUpdateStart also
 * closes the previous frame, so bucket time recorded by behaviours that run before this Update is
 * credited to the earlier frame.
 */
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>Fence anchor — a DART monobehaviour with a very early
    /// <see cref="DefaultExecutionOrder"/>, so its Update and LateUpdate run before those of
    /// behaviours with a later order and stamp the start of each phase for
    /// <see cref="DartPerfProbe"/>.</summary>
    [DefaultExecutionOrder(-32000)]
    internal sealed class DartFenceStart : MonoBehaviour
    {
        private void Update()
        {
            DartPerfProbe.FenceUpdateStart();
        }

        // Fires early in the LateUpdate phase and marks the start of the "late" zone.
        private void LateUpdate()
        {
            DartPerfProbe.FenceLateStart();
        }
    }
}
