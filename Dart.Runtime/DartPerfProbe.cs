/*
 * Measures frame times and the time spent in DART's own code, and explains frame-time spikes.
 * Sample runs per frame: it pushes the unscaled frame time into a 2048-entry ring that Summary
 * reads for average FPS and lows, and it rolls the DART-time accumulators once a second. Callers
 * time their work with Begin and End, Mark, AddMs or EndBucketOnly, which feed three scopes at
 * once: the current frame, the current second and a report window that WindowBreakdown and
 * WindowStats read and reset. When SpikeLogEnabled is set, the fence methods snapshot each frame's
 * phase times, GC count, heap change, log count and touched buckets, and SpikeCheck prints a line
 * for frames far above the running average.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>Frame-time sampler + DART-attribution accumulator + spike forensics.</summary>
    internal static class DartPerfProbe
    {
        /// <summary>
        /// Ring capacity; at 60 FPS, 2048 samples span about 34 seconds.
        /// </summary>
        private const int Cap = 2048;
        private static readonly float[] s_ms = new float[Cap];
        /// <summary>
        /// Number of valid samples, which stops growing at Cap once the ring has wrapped.
        /// </summary>
        private static int s_count;
        /// <summary>
        /// Slot for the next write; once the ring is full it also holds the oldest sample.
        /// </summary>
        private static int s_head;

        /// <summary>
        /// Start of the current one-second rollup, or -1 until the first Sample.
        /// </summary>
        private static float s_dartWindowStart = -1f;
        /// <summary>
        /// DART ms gathered since the window start; it moves to s_dartPerSec and resets each
        /// second.
        /// </summary>
        private static double s_dartAccum;
        private static double s_dartPerSec;

        /// <summary>
        /// Per-bucket ms for the current second; Sample copies it into s_byNamePerSec and then
        /// clears it.
        /// </summary>
        private static readonly Dictionary<string, double> s_byNameAccum = new Dictionary<string, double>();
        /// <summary>
        /// Buckets of the last completed second, replaced by a new array each time, so readers see
        /// a whole second.
        /// </summary>
        private static KeyValuePair<string, double>[] s_byNamePerSec = Array.Empty<KeyValuePair<string, double>>();

        private static float s_summaryNext;
        private static string s_summary = "perf: warming up…";
        /// <summary>
        /// Reusable sort space for Summary, sized to Cap so it is allocated only once.
        /// </summary>
        private static float[] s_sortBuf;

        /// <summary>Enables the per-frame fences and spike forensics.</summary>
        public static bool SpikeLogEnabled;

        /// <summary>
        /// A spike must be at least 8 ms long and at least 3.5 times the running average frame
        /// time.
        /// </summary>
        private const float SpikeMinMs = 8f;
        private const float SpikeMul = 3.5f;
        /// <summary>
        /// No more spike lines than this are printed per second; further spikes are still counted.
        /// </summary>
        private const int SpikeLinesPerSec = 8;

        /// <summary>Freeze DART's own in-race frame-loop appliers without changing anything else —
        /// for A/B isolation. Not persisted; defaults off every launch.</summary>
        public static bool BypassAll { get; private set; }

        /// <summary>Toggle <see cref="BypassAll"/> and note the new state in the debug overlay log.</summary>
        public static void ToggleBypass()
        {
            BypassAll = !BypassAll;
            try { DartDebugOverlay.Log($"Perf A/B: DART in-race appliers {(BypassAll ? "BYPASSED (isolating scan/pacing cost)" : "ENABLED")}"); }
            catch { }
        }

        // ---------------------------------------------------------------
        // per-frame DART-time fence
        // ---------------------------------------------------------------

        /// <summary>DART ms accumulated in the current frame (all Begin/End + AddMs callers).</summary>
        private static double s_frameDartMs;
        /// <summary>Previous frame's total — the spike line reports the frame before the spike.</summary>
        private static double s_prevFrameDartMs;
        /// <summary>Worst single-frame DART total in the current report window.</summary>
        private static double s_winMaxFrameDartMs;
        /// <summary>Bucket names touched in the CURRENT frame.</summary>
        private static readonly List<string> s_frameBuckets = new List<string>(8);
        /// <summary>Bucket names of the PREVIOUS frame — what the spike line prints.</summary>
        private static readonly List<string> s_prevFrameBuckets = new List<string>(8);

        /// <summary>
        /// Adds to the report-window DART total and, when a name is given, to that bucket's window
        /// total; a null name counts toward the total only.
        /// </summary>
        private static void WinAdd(string name, double ms)
        {
            s_winDartMs += ms;
            if (string.IsNullOrEmpty(name)) return;
            try
            {
                s_byNameWin.TryGetValue(name, out double prev);
                s_byNameWin[name] = prev + ms;
            }
            catch { }
        }

        // Profiler and GC counters are looked up by reflection so a missing API just yields -1.
        private static void ProbeRefl()
        {
            // The flag is set before the lookups, so a failed lookup is not retried and its method
            // stays null.
            if (s_reflProbed) return;
            s_reflProbed = true;
            try
            {
                // Finds the Profiler type by name in Unity's core assembly; if it is absent, both
                // heap methods stay null and report -1.
                Type profiler = typeof(UnityEngine.Object).Assembly.GetType("UnityEngine.Profiling.Profiler");
                if (profiler != null)
                {
                    s_miMonoUsed = profiler.GetMethod("GetMonoUsedSizeLong", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                    s_miMonoHeap = profiler.GetMethod("GetMonoHeapSizeLong", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null);
                }
            }
            catch { }
            // Binds GC.CollectionCount(int), which is later invoked with generation 0 through
            // s_gcArg0.
            try { s_miGcCount = typeof(GC).GetMethod("CollectionCount", new[] { typeof(int) }); }
            catch { }
        }

        public static long MonoUsedBytes()
        {
            ProbeRefl();
            // A null method or a failed invoke returns -1, which the fences treat as unknown.
            try { return s_miMonoUsed != null ? (long)s_miMonoUsed.Invoke(null, null) : -1L; }
            catch { return -1L; }
        }

        public static long MonoHeapBytes()
        {
            ProbeRefl();
            try { return s_miMonoHeap != null ? (long)s_miMonoHeap.Invoke(null, null) : -1L; }
            catch { return -1L; }
        }

        public static int GcCount()
        {
            ProbeRefl();
            try { return s_miGcCount != null ? (int)s_miGcCount.Invoke(null, s_gcArg0) : -1; }
            catch { return -1; }
        }

        /// <summary>Counts Unity log messages per frame via Application.logMessageReceived.</summary>
        public static void HookLogCounter()
        {
            // Only one attempt is made, even if the event or its add method is missing; LogHookOk
            // reports whether it succeeded.
            if (s_logHooked) return;
            s_logHooked = true;
            EventInfo ev = typeof(Application).GetEvent("logMessageReceived", BindingFlags.Static | BindingFlags.Public);
            if (ev == null) return;
            MethodInfo add = ev.GetAddMethod(true);
            if (add == null) return;
            MethodInfo handler = typeof(DartPerfProbe).GetMethod("OnUnityLog", BindingFlags.Static | BindingFlags.NonPublic);
            // Builds a delegate of the event's own handler type bound to OnUnityLog, so
            // OnUnityLog's parameters must match that type.
            Delegate d = Delegate.CreateDelegate(ev.EventHandlerType, handler);
            add.Invoke(null, new object[] { d });
            s_logHookOk = true;
        }

        public static bool LogHookOk => s_logHookOk;

        /// <summary>
        /// Counts every message whatever its type; FenceUpdateStart moves the count to s_prevLogs
        /// once per frame.
        /// </summary>
        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            s_logsThisFrame++;
        }

        /// <summary>
        /// Called at the start of each frame's Update phase. Fences the PREVIOUS frame:
        /// frame DART-ms, bucket names, log count and GC/heap deltas are snapshotted, and the
        /// frame accumulators reset. Guarded so it runs once per Unity frame even if called twice.
        /// </summary>
        public static void FenceUpdateStart()
        {
            if (!SpikeLogEnabled) return;
            int fc;
            try { fc = UnityEngine.Time.frameCount; }
            catch { return; }
            // Without this, a second call in the same frame would overwrite the previous-frame
            // snapshot with this frame's partial totals.
            if (fc == s_fenceFrame) return;
            s_fenceFrame = fc;

            // --- close the previous frame: snapshot totals, then reset ---
            s_prevFrameDartMs = s_frameDartMs;
            s_frameDartMs = 0;

            // Names are copied between the lists rather than swapped, so each list keeps its own
            // storage.
            s_prevFrameBuckets.Clear();
            s_prevFrameBuckets.AddRange(s_frameBuckets);
            s_frameBuckets.Clear();

            s_prevLogs = s_logsThisFrame;
            s_logsThisFrame = 0;

            int gcNow = GcCount();
            // A delta is taken only when both counts are known; otherwise the frame reports 0
            // collections.
            s_prevGcDelta = (gcNow >= 0 && s_gcLast >= 0) ? gcNow - s_gcLast : 0;
            if (gcNow >= 0) s_gcLast = gcNow;

            long heapNow = MonoUsedBytes();
            s_heapNow = heapNow;
            s_prevHeapDelta = (heapNow >= 0 && s_heapLast >= 0) ? heapNow - s_heapLast : 0;
            if (heapNow >= 0) s_heapLast = heapNow;
            // Only heap growth adds to the window allocation total, so +300 KB followed by −2 MB
            // adds just 300 KB.
            if (s_prevHeapDelta > 0) s_allocBytesWindow += s_prevHeapDelta;

            // --- start timing this frame's Update phase.
            s_updStartTs = Stopwatch.GetTimestamp();
        }

        /// <summary>Stamps the end of the Update phase started by <see cref="FenceUpdateStart"/>.</summary>
        public static void FenceUpdateEnd()
        {
            // A zero start stamp means FenceUpdateStart has not run yet, so no duration is taken.
            if (!SpikeLogEnabled || s_updStartTs == 0) return;
            // Converts Stopwatch ticks to ms: 30 000 ticks at a 10 MHz frequency is 3 ms.
            s_updMs = (float)((Stopwatch.GetTimestamp() - s_updStartTs) * 1000.0
                              / Stopwatch.Frequency);
        }

        /// <summary>Stamps the start of the LateUpdate phase.</summary>
        public static void FenceLateStart()
        {
            if (!SpikeLogEnabled) return;
            s_lateStartTs = Stopwatch.GetTimestamp();
        }

        /// <summary>Stamps the end of the LateUpdate phase; rolls this frame's pair into the
        /// previous-frame snapshot read by the spike line.</summary>
        public static void FenceLateEnd()
        {
            if (!SpikeLogEnabled || s_lateStartTs == 0) return;
            s_lateMs = (float)((Stopwatch.GetTimestamp() - s_lateStartTs) * 1000.0
                               / Stopwatch.Frequency);
            // Update and LateUpdate times are published together, and only after both phases of
            // the frame have been measured.
            s_prevUpdMs = s_updMs;
            s_prevLateMs = s_lateMs;
        }

        /// <summary>Records a bucket name as touched this frame, so the spike line shows
        /// which buckets ran.</summary>
        private static void NoteBucket(string name)
        {
            if (!SpikeLogEnabled || string.IsNullOrEmpty(name)) return;
            // A linear scan over a small List beats a Dictionary alloc churn on the hot path.
            for (int i = 0; i < s_frameBuckets.Count; i++)
                if (s_frameBuckets[i] == name) return;
            // At most eight distinct names are kept per frame; later names are left out of the
            // spike line.
            if (s_frameBuckets.Count < 8) s_frameBuckets.Add(name);
        }

        /// <summary>Sample one Unity frame: per-frame DT into the ring, once-per-second DART
        /// accumulator roll, and (gated) spike check.</summary>
        public static void Sample()
        {
            float now;
            try { now = UnityEngine.Time.unscaledTime; }
            catch { return; }
            float dtMs = UnityEngine.Time.unscaledDeltaTime * 1000f;
            if (dtMs > 0f && dtMs < 10000f) // reject editor pauses / alt-tab gaps
            {
                // Writes at the head and advances it modulo Cap, overwriting the oldest sample
                // once the ring is full.
                s_ms[s_head] = dtMs;
                s_head = (s_head + 1) % Cap;
                if (s_count < Cap) s_count++;

                // Only frames that pass the time filter are checked for spikes.
                if (SpikeLogEnabled) SpikeCheck(dtMs, now);
            }

            // frame DART-ms maxima: roll BEFORE the per-second zeroing below.
            if (!SpikeLogEnabled)
            {
                // Without fences, nothing else resets the per-frame DART total, so Sample closes
                // the frame itself.
                if (s_frameDartMs > s_winMaxFrameDartMs) s_winMaxFrameDartMs = s_frameDartMs;
                s_frameDartMs = 0;
            }
            else if (s_prevFrameDartMs > s_winMaxFrameDartMs)
            {
                // With fences on, FenceUpdateStart has already closed the frame, so the maximum
                // comes from its snapshot.
                s_winMaxFrameDartMs = s_prevFrameDartMs;
            }

            // 1Hz rollup of the DART accumulator + per-name attribution map.
            if (s_dartWindowStart < 0f) s_dartWindowStart = now;
            // The window closes on the first sample at least one second after it opened, so one
            // period can run slightly longer than 1 s, and s_dartPerSec is that period's total.
            if (now - s_dartWindowStart >= 1f)
            {
                s_dartPerSec = s_dartAccum;
                s_dartAccum = 0;
                s_dartWindowStart = now;

                try
                {
                    // Copies the dictionary into a new array before clearing it, so the published
                    // snapshot is not changed by the next second's additions.
                    var snap = new KeyValuePair<string, double>[s_byNameAccum.Count];
                    int i = 0;
                    foreach (var kv in s_byNameAccum) snap[i++] = kv;
                    s_byNamePerSec = snap;
                    s_byNameAccum.Clear();
                }
                catch { }
            }
        }

        // ---------------------------------------------------------------
        // spike forensics
        // ---------------------------------------------------------------

        private static float s_ema;
        /// <summary>
        /// Last frame count handled by FenceUpdateStart; -1 makes sure the first call runs.
        /// </summary>
        private static int s_fenceFrame = -1;
        private static long s_updStartTs;
        private static long s_lateStartTs;
        private static float s_updMs, s_lateMs;
        private static float s_prevUpdMs, s_prevLateMs;
        /// <summary>
        /// -1 marks the GC count as not yet read, so the first fence reports no delta; s_heapLast
        /// uses the same convention.
        /// </summary>
        private static int s_gcLast = -1;
        private static int s_prevGcDelta;
        private static long s_heapLast = -1, s_prevHeapDelta;
        private static long s_heapNow;
        private static int s_logsThisFrame;
        private static int s_prevLogs;
        private static bool s_logHooked;
        private static bool s_logHookOk;

        private static double s_allocBytesWindow;
        /// <summary>
        /// Spikes in the report window, and how many of them followed a collection, a long Update
        /// phase or log output.
        /// </summary>
        private static int s_spikesWindow, s_spikesGcWindow, s_spikesUpdWindow, s_spikesLogWindow;
        private static float s_maxDtWindow;
        /// <summary>
        /// Time of the last printed spike, or -1 before the first one.
        /// </summary>
        private static float s_lastSpikeAt = -1f;
        private static int s_spikeLinesThisSec;
        private static float s_spikeSecStart;

        private static readonly Dictionary<string, double> s_byNameWin = new Dictionary<string, double>();
        private static double s_winDartMs;

        private static bool s_reflProbed;
        private static MethodInfo s_miMonoUsed;
        private static MethodInfo s_miMonoHeap;
        private static MethodInfo s_miGcCount;
        private static readonly object[] s_gcArg0 = { 0 };

        private static void SpikeCheck(float dtMs, float now)
        {
            if (dtMs > s_maxDtWindow) s_maxDtWindow = dtMs;

            // A spike also needs a nonzero average and more than 60 ring samples: with an average
            // of 16.7 ms the threshold is 58.45 ms, while at a 2 ms average the 8 ms floor
            // applies.
            bool isSpike = s_ema > 0f && s_count > 60 && dtMs >= SpikeMinMs && dtMs >= s_ema * SpikeMul;
            if (s_ema <= 0f) s_ema = dtMs;
            else if (!isSpike) s_ema += (dtMs - s_ema) * 0.02f;
            if (!isSpike) return;

            s_spikesWindow++;
            if (s_prevGcDelta > 0) s_spikesGcWindow++;
            // A spike counts as Update-bound when the measured Update phase took at least 60% of
            // the frame, e.g. 30 ms of a 45 ms frame.
            if (s_prevUpdMs >= dtMs * 0.6f) s_spikesUpdWindow++;
            if (s_prevLogs > 0) s_spikesLogWindow++;

            if (now - s_spikeSecStart >= 1f)
            {
                s_spikeSecStart = now;
                s_spikeLinesThisSec = 0;
            }
            // The counters above are already updated, so spikes whose lines are dropped here still
            // show up in WindowStats.
            if (++s_spikeLinesThisSec > SpikeLinesPerSec) return;

            float sinceLast = s_lastSpikeAt >= 0f ? now - s_lastSpikeAt : -1f;
            s_lastSpikeAt = now;
            // Time outside the two fenced phases; it is clamped at zero because dt comes from
            // Unity's frame clock and the phase times from Stopwatch.
            float other = dtMs - s_prevUpdMs - s_prevLateMs;
            if (other < 0f) other = 0f;

            try
            {
                var sb = new StringBuilder(256);
                sb.Append("[DartSpike] dt=").Append(dtMs.ToString("0.0")).Append("ms (avg ").Append(s_ema.ToString("0.0")).Append(')');
                if (sinceLast >= 0f) sb.Append("  +").Append(sinceLast.ToString("0.00")).Append('s');
                sb.Append("  | upd=").Append(s_prevUpdMs.ToString("0.0")).Append(" late=").Append(s_prevLateMs.ToString("0.0")).Append(" other=").Append(other.ToString("0.0"));
                sb.Append("  | gc+").Append(s_prevGcDelta);
                // Heap is shown in MB and its change in KB with an explicit sign, e.g. 307 200
                // bytes prints Δ+300KB.
                if (s_heapNow >= 0)
                    sb.Append(" heap=").Append((s_heapNow / (1024.0 * 1024.0)).ToString("0.0")).Append("MB Δ").Append((s_prevHeapDelta / 1024.0).ToString("+0;-0")).Append("KB");
                sb.Append("  | dart=").Append(s_prevFrameDartMs.ToString("0.0")).Append("ms");
                if (s_prevFrameBuckets.Count > 0)
                {
                    sb.Append(" [");
                    for (int i = 0; i < s_prevFrameBuckets.Count; i++)
                    {
                        if (i > 0) sb.Append(' ');
                        sb.Append(s_prevFrameBuckets[i]);
                    }
                    sb.Append(']');
                }
                sb.Append("  | logs=").Append(s_prevLogs);
                sb.Append("  | t=").Append(now.ToString("0.00"));
                Console.WriteLine(sb.ToString());
            }
            catch { }
        }

        /// <summary>Allocation rate, heap and spike counts for the report window; resets the window counters.</summary>
        public static string WindowStats(float windowSec)
        {
            // When spike logging is off, returns "" and leaves the counters untouched.
            if (!SpikeLogEnabled) return "";
            string result;
            try
            {
                // Growth bytes divided by the window length: 52 428 800 bytes over 10 s gives 5.0
                // MB/s, and a zero-length window gives 0.
                double allocMbPerSec = windowSec > 0f ? s_allocBytesWindow / (1024.0 * 1024.0) / windowSec : 0.0;
                long heap = MonoHeapBytes();
                long used = MonoUsedBytes();
                var sb = new StringBuilder(160);
                sb.Append("alloc≈").Append(allocMbPerSec.ToString("0.0")).Append("MB/s");
                if (used >= 0)
                {
                    sb.Append(" heap=").Append((used / (1024.0 * 1024.0)).ToString("0"));
                    if (heap >= 0) sb.Append('/').Append((heap / (1024.0 * 1024.0)).ToString("0"));
                    sb.Append("MB");
                }
                sb.Append(" spikes=").Append(s_spikesWindow);
                if (s_spikesWindow > 0)
                    sb.Append(" (gc ").Append(s_spikesGcWindow).Append(", upd ").Append(s_spikesUpdWindow).Append(", logs ").Append(s_spikesLogWindow).Append(')');
                sb.Append(" maxDt=").Append(s_maxDtWindow.ToString("0.0")).Append("ms");
                result = sb.ToString();
            }
            catch { result = ""; }

            // The counters reset even if formatting failed, so each call covers only the time
            // since the previous one.
            s_allocBytesWindow = 0;
            s_spikesWindow = s_spikesGcWindow = s_spikesUpdWindow = s_spikesLogWindow = 0;
            s_maxDtWindow = 0f;
            return result;
        }

        /// <summary>
        /// Returns a Stopwatch timestamp to pass to one of the End methods.
        /// </summary>
        public static long Begin()
        {
            return Stopwatch.GetTimestamp();
        }

        public static void End(long startTs)
        {
            // Non-positive spans are ignored; an unnamed span adds to the per-second, frame and
            // window totals but to no bucket.
            long ticks = Stopwatch.GetTimestamp() - startTs;
            if (ticks > 0)
            {
                double ms = ticks * 1000.0 / Stopwatch.Frequency;
                s_dartAccum += ms;
                s_frameDartMs += ms;
                WinAdd(null, ms);
            }
        }

        public static void End(long startTs, string name)
        {
            long ticks = Stopwatch.GetTimestamp() - startTs;
            // Named spans go through Mark, which adds them to the totals and to the named buckets.
            if (ticks > 0) Mark(name, ticks * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>Adds the elapsed time to the named bucket only, not to the DART totals.</summary>
        public static void EndBucketOnly(long startTs, string name)
        {
            long ticks = Stopwatch.GetTimestamp() - startTs;
            // Unlike Mark, this leaves the DART totals alone, so its time appears in the bucket
            // listings without counting toward DART ms/s, the frame total or the window total.
            if (ticks <= 0 || string.IsNullOrEmpty(name)) return;
            double ms = ticks * 1000.0 / Stopwatch.Frequency;
            try
            {
                s_byNameAccum.TryGetValue(name, out double prev);
                s_byNameAccum[name] = prev + ms;
            }
            catch { }
            try
            {
                s_byNameWin.TryGetValue(name, out double prevWin);
                s_byNameWin[name] = prevWin + ms;
            }
            catch { }
            NoteBucket(name);
        }

        /// <summary>
        /// Takes a duration measured elsewhere and adds it to the same totals as an unnamed End.
        /// </summary>
        public static void AddMs(double ms)
        {
            if (ms > 0)
            {
                s_dartAccum += ms;
                s_frameDartMs += ms;
                WinAdd(null, ms);
            }
        }

        public static void Mark(string name, double ms)
        {
            // Zero or negative durations are dropped completely.
            if (ms <= 0) return;
            s_dartAccum += ms;
            s_frameDartMs += ms;
            WinAdd(name, ms);
            // WinAdd has already credited the window bucket; an empty name stops here, before the
            // per-second map and the frame's bucket list.
            if (string.IsNullOrEmpty(name)) return;
            try
            {
                s_byNameAccum.TryGetValue(name, out double prev);
                s_byNameAccum[name] = prev + ms;
            }
            catch { }
            NoteBucket(name);
        }

        /// <summary>DART totals for the report window with the top buckets by cost; resets the window.</summary>
        public static string WindowBreakdown(float windowSec)
        {
            string result;
            try
            {
                var sb = new StringBuilder(160);
                sb.Append("DART ").Append(s_winDartMs.ToString("0.0")).Append("ms/").Append(windowSec.ToString("0")).Append('s');
                sb.Append(" worstFrame=").Append(s_winMaxFrameDartMs.ToString("0.0")).Append("ms");
                if (s_byNameWin.Count > 0)
                {
                    var sorted = new KeyValuePair<string, double>[s_byNameWin.Count];
                    int n = 0;
                    foreach (var kv in s_byNameWin) sorted[n++] = kv;
                    // Sorts a copy by descending ms and lists at most eight buckets, stopping at
                    // the first below 0.1 ms.
                    Array.Sort(sorted, (a, b) => b.Value.CompareTo(a.Value));
                    sb.Append(" |");
                    for (int i = 0; i < sorted.Length && i < 8; i++)
                    {
                        if (sorted[i].Value < 0.1) break;
                        sb.Append(' ').Append(sorted[i].Key).Append('=').Append(sorted[i].Value.ToString("0.0"));
                    }
                }
                result = sb.ToString();
            }
            catch { result = ""; }

            // The window resets after formatting, even if formatting threw.
            s_winDartMs = 0;
            s_winMaxFrameDartMs = 0;
            s_byNameWin.Clear();
            return result;
        }

        /// <summary>Top per-second buckets, worst first.</summary>
        public static string Breakdown()
        {
            var snap = s_byNamePerSec;
            if (snap == null || snap.Length == 0) return "";
            // Sorts the published snapshot in place, worst first; Sample replaces it with a new
            // array rather than writing into it.
            try { Array.Sort(snap, (a, b) => b.Value.CompareTo(a.Value)); }
            catch { }
            var sb = new StringBuilder();
            for (int i = 0; i < snap.Length && i < 6; i++)
            {
                // Lists up to six entries, stopping at the first below 0.1 ms.
                if (snap[i].Value < 0.1) break;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(snap[i].Key).Append('=').Append(snap[i].Value.ToString("0.0"));
            }
            return sb.ToString();
        }

        /// <summary>FPS average and lows plus DART ms/s, refreshed twice a second.</summary>
        public static string Summary()
        {
            float now;
            try { now = UnityEngine.Time.unscaledTime; }
            catch { return s_summary; }
            // Between refreshes the cached text is returned, so the sort of up to 2048 samples
            // runs at most twice a second.
            if (now < s_summaryNext) return s_summary;
            s_summaryNext = now + 0.5f;

            int n = s_count;
            // With fewer than 30 samples, a placeholder is shown instead of figures.
            if (n < 30)
            {
                s_summary = "perf: warming up…";
                return s_summary;
            }
            if (s_sortBuf == null || s_sortBuf.Length < n) s_sortBuf = new float[Cap];

            // Index of the oldest valid sample: with s_head 5 and 2048 samples it is 5, and with
            // s_head 40 and 40 samples it is 0.
            int start = (s_head - n + Cap) % Cap;
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                float v = s_ms[(start + i) % Cap];
                s_sortBuf[i] = v;
                sum += v;
            }
            Array.Sort(s_sortBuf, 0, n);
            double avg = sum / n;
            // The ascending sort puts long frames last, so the 99th and 99.9th percentile frame
            // times give the 1% and 0.1% lows: with n = 2048 these are indices 2027 and 2045, and
            // a 25 ms frame shows as 40 FPS.
            float p99 = s_sortBuf[Mathf.Clamp((int)(n * 0.99f), 0, n - 1)];
            float p999 = s_sortBuf[Mathf.Clamp((int)(n * 0.999f), 0, n - 1)];
            // Each figure is converted from ms to FPS as 1000 / ms, and a zero value shows as 0.
            s_summary = string.Format("avg {0:0}  1%low {1:0}  .1%low {2:0}  DART {3:0.0}ms/s{4}",
                avg > 0 ? 1000.0 / avg : 0.0,
                p99 > 0f ? 1000.0 / p99 : 0.0,
                p999 > 0f ? 1000.0 / p999 : 0.0,
                s_dartPerSec,
                BypassAll ? "  [BYPASS]" : "");
            return s_summary;
        }
    }
}
