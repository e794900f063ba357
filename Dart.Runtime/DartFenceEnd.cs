/*
 * Calls the probe's Update-end and LateUpdate-end fences every frame. With the latest execution
 * order it runs after the other behaviours of each phase, so together with DartFenceStart it
 * brackets the Update and LateUpdate time of the frame.
 */
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>Fence anchor — the counterpart of <see cref="DartFenceStart"/> with a very late
    /// <see cref="DefaultExecutionOrder"/>, so its Update and LateUpdate run after those of
    /// behaviours with an earlier order and stamp the end of each phase for
    /// <see cref="DartPerfProbe"/>.</summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class DartFenceEnd : MonoBehaviour
    {
        private void Update()
        {
            DartPerfProbe.FenceUpdateEnd();
        }

        // Fires late in the LateUpdate phase and closes the "late" zone.
        private void LateUpdate()
        {
            DartPerfProbe.FenceLateEnd();
        }
    }
}
