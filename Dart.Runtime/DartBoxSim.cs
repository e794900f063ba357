/*
 * The in-simulation hook. The patcher replaces the body of
 * Quantum.CommandForceReloadStateMachine.Execute with a call to ResetObstacles, passing Execute's
 * frame argument, so this runs inside the simulation whenever that command is executed.
 * DartCharacterReset sends the command right after queuing a character reset, and the frame is
 * handed to DartCharacterReset.ApplyPendingInSim, which applies that pending reset once.
 */
using Quantum;

namespace Dart.Runtime
{
    public static class DartBoxSim
    {
        /// <summary>
        /// Called by the patched CommandForceReloadStateMachine.Execute (public, since the call
        /// comes from quantum.code); ApplyPendingInSim catches its own errors.
        /// </summary>
        public static void ResetObstacles(Frame f)
        {
            DartCharacterReset.ApplyPendingInSim(f);
        }
    }
}
