/*
 * Hands out first-scan times for the components that scan the scene on a timer. Each call returns
 * the next phase of a 0.1 s step that wraps after one second, so components created together start
 * their scans on different frames instead of all scanning on the same one.
 */
namespace Dart.Runtime
{
    /// <summary>
    /// Staggered first-scan anchor for the scanners. The value is an unscaled time in seconds
    /// that a scanner compares against Time.unscaledTime; it is called from field initializers,
    /// so it touches no Unity API.
    /// </summary>
    internal static class DartScanPhase
    {
        private const float Step = 0.1f;
        private const int Phases = 10;
        private static int s_next;

        /// <summary>
        /// Returns 0, 0.1, 0.2 … 0.9 on successive calls, then starts again at 0.
        /// </summary>
        public static float Next()
        {
            int n = s_next++;
            return (n % Phases) * Step;
        }
    }
}
