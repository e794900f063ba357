/*
 * Throttles the rope effect: each Update reads unscaled time and calls DartGrapple.Tick at most
 * once per interval, swallowing exceptions so a failing Tick does not escape Update.
 */
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>Main-thread driver for DartGrapple. Update runs
    /// DartGrapple.Tick() only every 0.066s of unscaled real time; other
    /// frames only do the cheap time check.
    /// </summary>
    internal sealed class DartGrappleApplier : MonoBehaviour
    {
        private const float TickInterval = 0.066f;
        /// <summary>
        /// _next starts at 0, so the first Update ticks at once; 0.066 s is about 15 ticks per
        /// second, and unscaled time keeps the rate steady when timeScale is slowed or zero.
        /// </summary>
        private float _next;

        private void Update()
        {
            float now;
            try { now = Time.unscaledTime; } catch { return; }
            if (now < _next) return;
            // The next deadline counts from now rather than the previous deadline, so one slow
            // frame does not cause a burst of catch-up ticks.
            _next = now + TickInterval;
            try { DartGrapple.Tick(); } catch { }
        }
    }
}
