/*
 * Hands out a per-frame token for heavy presentation work. Callers run only when TryBeginHeavy
 * returns true, then call EndHeavy, which reports the bracket's start tick and name to
 * DartPerfProbe. All state is static and resets when Unity's frame count changes.
 */
namespace Dart.Runtime {
  using System;
  using System.Diagnostics;
  using UnityEngine;
  // Central heavy-work gate: heavy presentation paths ask for the per-frame budget
  // here instead of all running in the same frame. Single-thread only; touches no
  // simulation state, only presentation sequencing.
  internal static class DartDirector {
    private const int MaxHeavyPerFrame = 1;
    private static int s_frame = -1;
    private static int s_heavyThisFrame;
    private static long s_activeStart = 0L;   // Stopwatch tick of current outermost begin, 0 if idle
    private static bool s_active;             // reentrancy guard: at most ONE outermost begin per frame
    private static string s_activeName;

    private static void RollFrame() {
      int now;
      try { now = UnityEngine.Time.frameCount; } catch { return; }
      // If Time.frameCount throws, the previous frame's counters stay in place.
      if (now != s_frame) { s_frame = now; s_heavyThisFrame = 0; s_active = false; }
    }

    // Returns true when this caller owns the heavy budget for this frame.
    // ONE outermost begin per frame; any further call in the same frame returns false
    // and is deferred by the caller.
    public static bool TryBeginHeavy(string name = null) {
      RollFrame();
      if (s_active) return false;                 // at most one outermost begin per frame, reset next frame
      if (s_heavyThisFrame >= MaxHeavyPerFrame) return false;
      // Counted before the work runs, so after EndHeavy a second begin in the same frame still
      // gets false until RollFrame clears the count on the next frame.
      s_heavyThisFrame++;
      s_active = true;
      s_activeName = name;
      try { s_activeStart = System.Diagnostics.Stopwatch.GetTimestamp(); } catch { s_activeStart = 0L; }
      return true;
    }

    // Close the active bracket (harmless if called without an active begin).
    public static void EndHeavy() {
      if (!s_active) return;
      s_active = false;
      if (s_activeStart != 0L) DartPerfProbe.End(s_activeStart, s_activeName);
    }
  }
}
