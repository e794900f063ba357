/*
 * Fixes the network input delay at a single frame count N, both on the session config asset and on
 * the running session. When the mode is turned off, it puts back the values it captured before its
 * first change. Update pins the live session's private input offset through reflection every frame
 * and re-runs Apply every 0.5s, so the values follow the setting. Every 0.25s, Update also checks
 * the setting for a lasting change that should be announced in the room. Apply captures the
 * original delay window once, then writes N as both the minimum and the maximum. Restore writes
 * the captured values back to the asset, the game data and every active runner's session, while
 * the static Enabled flag and the settings store are shared with Toggle, which can run before any
 * instance exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Deterministic;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Pure rollback mode. Forces an equal fixed input delay of N frames and
    /// pins the live session's input offset to the same N.
    ///
    /// N is read from the "dart_rb_frames" setting (clamped 0..8).
    /// Disabling restores the captured original delay values.
    /// </summary>
    internal sealed class DartRollbackMode : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake. Any later component destroys itself, so only this instance ever
        /// runs Apply and Restore.
        /// </summary>
        public static DartRollbackMode Instance { get; private set; }
        /// <summary>
        /// Static so that Toggle can flip it with no instance. Awake overwrites it from settings,
        /// and it defaults to true when the key is absent or the read throws.
        /// </summary>
        public static bool Enabled { get; private set; }

        private const string K_Enabled = "DART_NET_PureRollback";
        public const string K_Frames = "dart_rb_frames";

        /// <summary>
        /// Set once by Apply after it stores the originals. Restore does nothing until then, and
        /// later Applies never capture again, so the originals stay the values from before the
        /// first Apply even after a Restore.
        /// </summary>
        private bool _captured;
        private bool _capturedCfg, _capturedData;
        private int _origMin, _origMax, _origPingStart, _origDefaultDelay;
        /// <summary>
        /// Unscaled time of the next Apply. It starts at 0, so the first enabled Update applies at
        /// once.
        /// </summary>
        private float _nextApply;
        /// <summary>
        /// Last value read by ReadFrames in Awake or Apply. The per-frame pin uses it between
        /// Applies, so a changed setting reaches the live offset within about 0.5s.
        /// </summary>
        private int _frames;

        // Cached session config asset, so Apply and Restore touch the same object.
        private DeterministicSessionConfigAsset _assetCached;

        // Watches the frame setting for sustained changes (~0.5s) and
        // announces them as an in-game chat event while in a room.
        private float _pendingFramesAt;
        private float _nextWatch;
        /// <summary>
        /// Both sentinels mean "nothing seen yet" until Awake sets them to the current setting.
        /// </summary>
        private int _lastBroadcastFrames = int.MinValue;
        private int _pendingFrames = int.MinValue;

        /// <summary>
        /// Flips and persists Enabled. When an instance exists, it applies or restores at once
        /// instead of waiting for Update. A failed settings write is swallowed, so the flag may not
        /// survive a restart.
        /// </summary>
        public static void Toggle()
        {
            Enabled = !Enabled;
            try { DartSettings.SetBool(K_Enabled, Enabled); } catch { }
            Debug.Log("[DartRollbackMode] Enabled=" + Enabled);
            if (Instance != null)
            {
                if (Enabled) Instance.Apply(); else Instance.Restore();
            }
        }

        private void Awake()
        {
            // A duplicate destroys only this component, not its GameObject, and leaves the first
            // Instance in place.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            try { Enabled = DartSettings.GetBool(K_Enabled, true); } catch { Enabled = true; }
            // Baseline the watcher so loading never broadcasts a spurious
            // "rollback set" event from the freshly-read settings file.
            _frames = ReadFrames();
            _lastBroadcastFrames = _frames;
            _pendingFrames = _frames;
        }

        // The live session offset is pinned every frame; the config values
        // are re-applied every 0.5s.
        private void Update()
        {
            // The watcher runs every 0.25s of unscaled time before the Enabled check, so frame
            // changes are announced even when pinning is off.
            if (Time.unscaledTime >= _nextWatch)
            {
                _nextWatch = Time.unscaledTime + 0.25f;
                WatchFramesBroadcast();
            }
            if (!Enabled) return;
            // Uses the cached _frames rather than reading settings, so the per-frame cost is one
            // reflection write.
            ForceLiveSession(_frames);   // every frame: equal offset pin
            if (Time.unscaledTime < _nextApply) return;
            _nextApply = Time.unscaledTime + 0.5f;
            // Apply re-reads the setting, rewrites the config values and also pins the live
            // session.
            Apply();
        }

        /// <summary>Detects sustained changes to dart_rb_frames and broadcasts
        /// them as an in-game chat event. Reverting back to the last-broadcast
        /// value or blipping by &lt;0.5s does not trigger.</summary>
        private void WatchFramesBroadcast()
        {
            try
            {
                int cur = ReadFrames();
                // Trace: the setting goes from 3 to 5, with 3 last broadcast. The first poll sees
                // 5, which differs from pending 3, records 5 and the time, and returns. Polls
                // within 0.5s stop at the debounce, and the first poll at least 0.5s later
                // announces 5. If the value returns to 3 first, pending resets and then matches
                // the last broadcast, so nothing is sent.
                if (cur != _pendingFrames) { _pendingFrames = cur; _pendingFramesAt = Time.unscaledTime; return; }
                if (cur == _lastBroadcastFrames) return;
                if (Time.unscaledTime - _pendingFramesAt < 0.5f) return;   // debounce
                // Only announce when in a room and the stage is not loaded.
                bool inRoom = false;
                // If either check throws, that counts as not being in a room.
                try { inRoom = DartBridge.IsInPhotonRoom() && !DartBridge.IsStageLoaded(); }
                catch { }
                // Outside a room the value is still marked as broadcast below, so a change made
                // there is never announced later.
                if (inRoom)
                {
                    string nick = DartLobbyEvents.GetLocalNick();
                    if (string.IsNullOrEmpty(nick)) nick = "Player";
                    DartLobbyEvents.BroadcastIngameChat(nick + " set rollback to " + cur + "f");
                    // The host re-publishes the lobby rollback property.
                    try { if (StellarManager.Instance?.OnlineSystem?.IsMasterClient == true) DartRollbackLobby.RepublishRbPropQuiet(); } catch { }
                }
                _lastBroadcastFrames = cur;
            }
            catch { }
        }

        /// <summary>Frame count read from settings at call time (0..8).</summary>
        public static int ReadFrames()
        {
            try
            {
                // A missing key reads as "0", and non-numeric text or an exception also gives 0.
                // Numbers are clamped, so "12" gives 8 and "-3" gives 0.
                if (int.TryParse(DartSettings.GetString(K_Frames, "0"), out int f))
                    return Mathf.Clamp(f, 0, 8);
            }
            catch { }
            return 0;
        }

        /// <summary>Live session input-frame offset (-1 if unavailable).</summary>
        public static int GetLiveOffset()
        {
            try
            {
                // The reflection lookup runs once. If the private field was not found, the result
                // is -1.
                EnsureRefl();
                var r = QuantumRunner.Default;
                var s = r != null ? r.Session : null;
                if (s == null || _fOffset == null) return -1;
                // Reads the private _simulatorInputOffset of the default runner's session, the
                // same field ForceSession writes.
                return (int)_fOffset.GetValue(s);
            }
            catch { return -1; }
        }

        /// <summary>Deterministic stats summary for the overlay:
        /// "net 72ms · off 4f · pred 7 · resim 0" (+ " · STALL" while stalling).
        /// Returns "" when no session is running.</summary>
        public static string GetNetStatsLine()
        {
            try
            {
                var r = QuantumRunner.Default;
                var s = r != null ? r.Session : null;
                if (s == null) return "";
                // Every value comes from the session and its Stats. Any exception gives the empty
                // string, which the overlay treats as "no net line".
                var st = s.Stats;
                int ping = st.Ping;
                int off = st.Offset;
                int resim = st.ResimulatedFrames;
                int pred = s.PredictedFrames;
                bool stalling = s.IsStalling;
                return "net " + ping + "ms · off " + off + "f · pred " + pred + " · resim " + resim
                     + (stalling ? " · STALL" : "");
            }
            catch { return ""; }
        }

        private void Apply()
        {
            try
            {
                _frames = ReadFrames();
                int f = _frames;
                // Cached once, so Restore writes back to the same asset object that was changed
                // here.
                if (_assetCached == null)
                    _assetCached = DeterministicSessionConfigAsset.Instance;
                var cfg = _assetCached != null ? _assetCached.Config : null;
                var data = StellarManager.Instance != null ? StellarManager.Instance.Data : null;
                // cfg and data are each captured once, the first time they are available.
                if (!_capturedCfg || !_capturedData)
                {
                    if (cfg != null && !_capturedCfg)
                    {
                        _origMin = cfg.InputDelayMin;
                        _origMax = cfg.InputDelayMax;
                        _origPingStart = cfg.InputDelayPingStart;
                        _capturedCfg = true;
                        _captured = true;
                    }
                    if (data != null && !_capturedData) { _origDefaultDelay = data.DefaultInputDelay; _capturedData = true; _captured = true; }
                }
                // Equal delay: no adaptive drift; PingStart unreachable so the
                // fixed window always applies.
                if (cfg != null)
                {
                    cfg.InputDelayMin = f;
                    cfg.InputDelayMax = f;
                    cfg.InputDelayPingStart = int.MaxValue;
                }
                // The game data's DefaultInputDelay gets the same f. Its earlier value was
                // captured above for Restore.
                if (data != null) data.DefaultInputDelay = f;

                // Also pins the running session right away instead of waiting for the next Update.
                ForceLiveSession(f);
            }
            catch (Exception e) { Debug.LogWarning("[DartRollbackMode] Apply: " + e.Message); }
        }

        /// <summary>Writes the delay window onto the running session's configs
        /// and pins its input offset to <paramref name="f"/>. On test realm
        /// builds the live offset is printed every 5s.</summary>
        private void ForceLiveSession(int f)
        {
            try
            {
                var r = QuantumRunner.Default;
                var s = r != null ? r.Session : null;
                if (s == null) return;
                ForceSession(s, f);
                // _nextOffsetLog starts at 0, so a test realm build logs on the first call and
                // then at most every 5s.
                if (DartBuildInfo.IsTestRealm && Time.unscaledTime >= _nextOffsetLog)
                {
                    _nextOffsetLog = Time.unscaledTime + 5.0f;
                    int live = -1;
                    try { if (_fOffset != null) live = (int)_fOffset.GetValue(s); } catch { }
                    Console.WriteLine("[DartRollbackMode] live input offset=" + live + " (forced=" + f + ")");
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartRollbackMode] ForceLiveSession: " + e.Message); }
        }

        /// <summary>
        /// Resolved once by EnsureRefl. When a field is absent it stays null, and the offset pin or
        /// the local-config write is skipped.
        /// </summary>
        private static FieldInfo _fOffset, _fCfgLocal;
        private static bool _reflInit;
        private float _nextOffsetLog;

        private static object _boxedOffset;     // cached box, reused while the value is unchanged
        private static int _boxedOffsetVal = int.MinValue;
        /// <summary>
        /// Boxing f anew for every SetValue would allocate each frame. Reusing the box while f is
        /// unchanged avoids that: f staying 4 returns the same object, and a change to 2 makes one
        /// new box.
        /// </summary>
        private static object BoxOffset(int f)
        {
            if (_boxedOffset == null || _boxedOffsetVal != f)
            {
                _boxedOffset = f;
                _boxedOffsetVal = f;
            }
            return _boxedOffset;
        }

        private static void ForceSession(DeterministicSession session, int f)
        {
            EnsureRefl();
            // cfg may be null; the offset is still pinned below.
            var cfg = session.SessionConfig;
            if (cfg != null)
            {
                cfg.InputDelayMin = f;
                cfg.InputDelayMax = f;
                cfg.InputDelayPingStart = System.Int32.MaxValue;   // never reach
            }
            if (_fCfgLocal != null)
            {
                var loc = _fCfgLocal.GetValue(session) as DeterministicSessionConfig;
                if (loc != null && !ReferenceEquals(loc, cfg))
                {
                    // The local config may be a separate object from SessionConfig.
                    loc.InputDelayMin = f;
                    loc.InputDelayMax = f;
                    loc.InputDelayPingStart = System.Int32.MaxValue;
                }
            }
            // Writes the boxed value into the session's private offset field.
            if (_fOffset != null) _fOffset.SetValue(session, BoxOffset(f));
        }

        private static void EnsureRefl()
        {
            // The flag is set before the lookups, so a lookup that finds nothing is never tried
            // again.
            if (_reflInit) return;
            _reflInit = true;
            Type ds = typeof(DeterministicSession);
            // Private instance fields of DeterministicSession. The names must match that type's
            // fields exactly, or GetField returns null.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            _fOffset = ds.GetField("_simulatorInputOffset", flags);
            _fCfgLocal = ds.GetField("_sessionConfigLocal", flags);
        }


        /// <summary>
        /// Writes the captured originals back to the cached asset, the game data and every active
        /// runner's session. The live input offset itself is not written back here.
        /// </summary>
        private void Restore()
        {
            // With no Apply yet there is nothing captured, so the current values are left as they
            // are.
            if (!_captured) return;
            try
            {
                // Reuse our cached asset reference (or re-fetch if it got
                // destroyed) so the restore hits the same config Apply mutated.
                DeterministicSessionConfigAsset assetForRestore =
                    _assetCached != null ? _assetCached : DeterministicSessionConfigAsset.Instance;
                var cfg = assetForRestore != null ? assetForRestore.Config : null;
                var data = StellarManager.Instance != null ? StellarManager.Instance.Data : null;
                if (cfg != null && _capturedCfg)
                {
                    cfg.InputDelayMin = _origMin;
                    cfg.InputDelayMax = _origMax;
                    cfg.InputDelayPingStart = _origPingStart;
                }
                if (data != null && _capturedData) data.DefaultInputDelay = _origDefaultDelay;
                // Revert the sessions of all active runners too.
                IEnumerable<QuantumRunner> runners = QuantumRunner.ActiveRunners;
                if (runners != null && _capturedCfg)
                {
                    EnsureRefl();
                    foreach (var qr in runners)
                    {
                        var s = qr != null ? qr.Session : null;
                        if (s == null) continue;
                        var sc = s.SessionConfig;
                        if (sc != null)
                        {
                            sc.InputDelayMin = _origMin;
                            sc.InputDelayMax = _origMax;
                            sc.InputDelayPingStart = _origPingStart;
                        }
                        if (_fCfgLocal != null)
                        {
                            var loc = _fCfgLocal.GetValue(s) as DeterministicSessionConfig;
                            // The same separate-object check as ForceSession, so a config shared
                            // with SessionConfig is not written twice.
                            if (loc != null && !ReferenceEquals(loc, sc))
                            {
                                loc.InputDelayMin = _origMin;
                                loc.InputDelayMax = _origMax;
                                loc.InputDelayPingStart = _origPingStart;
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartRollbackMode] Restore: " + e.Message); }
        }
    }
}
