/*
 * Turns Photon room and match state into one-line text events for DartNet.Notify, and lets other
 * code post system chat lines and read the room roster. Update polls once per second: it emits
 * INGAME changes, tracks entering, changing and leaving rooms with debounces, and runs a
 * reconciler that diffs the room's other players against _knownActors. The static Photon hooks
 * OnPlayerJoined and OnPlayerLeft feed the same static state. _knownActors is shared so that a
 * hook and the reconciler announce an actor only once, and _pendingLeaveNick lets a hook queue a
 * leave that Update fires later. Game objects are reached by reflection, and every entry point
 * swallows exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Lobby opponent join / leave / chat events.
    ///
    /// Transport: Photon Realtime (LoadBalancingClient resolved by reflection on
    /// StellarOnlineSystem). PLAYER_JOINED = OnPlayerJoined; PLAYER_LEFT = OnPlayerLeft;
    /// CHAT_MESSAGE = PlayerChatMessage events on OnlineManager.MessageSent.
    /// Emits:
    ///   INGAME 0|1 [map=<name>]
    ///   JOINED <roomId>
    ///   LOBBY_JOINED nick=<name> room=<roomId> actor=<actor>
    ///   LOBBY_LEFT nick=<name> ingame=0|1 [actor=<actor>]
    ///   LOBBY_LEFT_SELF room=<roomId> ingame=0|1 <snapshot>
    ///   GAME_CHAT nick=<name> mine=0|1 msg=<text with spaces encoded as _>
    /// </summary>
    internal class DartLobbyEvents : MonoBehaviour
    {
        /// <summary>
        /// Last committed room ID, sent with JOINED and LOBBY_LEFT_SELF; empty means no room has
        /// been committed yet or the last one was left.
        /// </summary>
        private string _lastRoomId = "";
        /// <summary>
        /// Candidate room ID seen while already in a different room; it becomes _lastRoomId only
        /// after the debounce in Update confirms it.
        /// </summary>
        private string _pendingNewRoomId = "";
        /// <summary>
        /// Starts at -1, so it matches neither 0 nor 1 and the first poll always emits either
        /// INGAME 0 or INGAME 1.
        /// </summary>
        private int _lastIngameEmitted = -1;

        // Reconciler — diffs the current Photon OtherPlayers against a known-actor set each
        // poll and fires synthetic joins/leaves for any discrepancy.
        private struct KnownActor
        {
            public string Nick;
            /// <summary>
            /// Reset to 0 whenever the actor is seen again, so only an unbroken run of absences can
            /// reach PlayerCountLeaveDebounce.
            /// </summary>
            public int MissedReads; // # consecutive polls this actor wasn't in OtherPlayers
        }
        /// <summary>
        /// Keyed by ActorNumber and static, so the instance poll and the static Photon hooks read
        /// and write the same set; an entry here means LOBBY_JOINED has already been emitted for
        /// that actor.
        /// </summary>
        private static readonly Dictionary<int, KnownActor> _knownActors = new Dictionary<int, KnownActor>();
        // Reused scratch buffers — avoid per-poll allocs.
        private static readonly List<int> _leaveScanKeys = new List<int>();
        /// <summary>
        /// Returned by TryGetPhotonOtherActors and cleared on each call, so its contents are only
        /// valid until the next call.
        /// </summary>
        private static readonly Dictionary<int, string> _actorsScratch = new Dictionary<int, string>();

        /// <summary>
        /// Unscaled time of the next poll; Update returns early before it, which spaces polls about
        /// one second apart.
        /// </summary>
        private float _nextPollAt;
        private bool _subscribed;
        private bool _wasInRoom;
        /// <summary>
        /// Consecutive polls in which the client was in a room last poll but reads as out of one
        /// now; reset to 0 by any in-room poll.
        /// </summary>
        private int _missedReads;
        /// <summary>
        /// With one poll per second, two missed reads in the lobby make about two seconds before
        /// the client is reported as having left.
        /// </summary>
        private const int MissedReadsToLeave = 2;     // wasInRoom & missedReads>=this -> fire LOBBY_LEFT_SELF
        private bool _ingameAtFirstMissed;
        /// <summary>
        /// How many polls in a row _pendingNewRoomId has been seen; the first sighting sets it to
        /// 1.
        /// </summary>
        private int _pendingNewRoomConsecutive;
        /// <summary>
        /// Compared with a count that is already 1 after the first sighting and 2 on the next
        /// matching poll, so a new room ID is committed on its second consecutive poll.
        /// </summary>
        private const int RoomChangeDebounce = 1;
        // Opponent-leave removal threshold (reconciler): how many consecutive *lobby*
        // polls an actor must miss OtherPlayers before we declare LOBBY_LEFT. 6 ≈ 6s.
        private const int PlayerCountLeaveDebounce = 6;
        // Sticky in-game flag, cleared only after the stage unloads + this delay.
        private bool _stickyIngame;
        /// <summary>
        /// Unscaled time until which the sticky flag stays set; pushed forward on every poll that
        /// sees the stage loaded.
        /// </summary>
        private float _stickyIngameUntil;
        private const float StickyIngameHoldSec = 8f;

        // System nickname for broadcast chat (avoid colliding with real player nicks)
        private const string SystemNickname = "[DART]";

        // Cached reflection for StellarOnlineSystem.GetCurrentRoomID.
        private static System.Type _ssType;
        /// <summary>
        /// Cached together with _ssType and looked up again whenever the StellarOnlineSystem
        /// instance has a different runtime type.
        /// </summary>
        private static MethodInfo _miGetCurrentRoomID;
        // LoadBalancingClient member on StellarOnlineSystem, resolved at runtime —
        // prefer field, fall back to property.
        private static System.Reflection.FieldInfo _fiLoadBalancingClient;
        private static System.Reflection.PropertyInfo _piLoadBalancingClient;
        /// <summary>
        /// Set after the first search, even if it found nothing, so the member scan runs only once
        /// per process; if neither a field nor a property matched, every later call returns null.
        /// </summary>
        private static bool _lbcMemberResolved;
        /// <summary>
        /// Finds the first instance field, of any visibility, whose type can hold a
        /// LoadBalancingClient, falling back to the first matching property, and caches the result
        /// in static fields. The member is found on the first ss passed in and reused for every
        /// later instance. Returns null when ss is null, when nothing matched, or when reading the
        /// member throws.
        /// </summary>
        private static Photon.Realtime.LoadBalancingClient GetLoadBalancingClient(object ss)
        {
            if (ss == null) return null;
            try
            {
                if (!_lbcMemberResolved)
                {
                    var t = ss.GetType();
                    var lbcType = typeof(Photon.Realtime.LoadBalancingClient);
                    foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        if (lbcType.IsAssignableFrom(f.FieldType)) { _fiLoadBalancingClient = f; break; }
                    if (_fiLoadBalancingClient == null)
                        foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                            if (lbcType.IsAssignableFrom(p.PropertyType)) { _piLoadBalancingClient = p; break; }
                    _lbcMemberResolved = true;
                }
                if (_fiLoadBalancingClient != null) return _fiLoadBalancingClient.GetValue(ss) as Photon.Realtime.LoadBalancingClient;
                if (_piLoadBalancingClient != null) return _piLoadBalancingClient.GetValue(ss, null) as Photon.Realtime.LoadBalancingClient;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Unscaled time when OnPlayerLeft queued a lobby leave; Update confirms the leave once
        /// PendingLeaveDebounceSec has passed since then.
        /// </summary>
        private static float _pendingLeaveAt;
        /// <summary>
        /// Only one nick can be pending at a time; a later lobby leave replaces an earlier one, and
        /// an empty string means nothing is pending.
        /// </summary>
        private static string _pendingLeaveNick = "";
        private static int _pendingLeaveActor = -1;
        private const float PendingLeaveDebounceSec = 2f;

        /// <summary>
        /// Attaches the static handlers to the game's static events; _subscribed records success so
        /// OnDisable detaches only what was attached.
        /// </summary>
        private void OnEnable()
        {
            try
            {
                StellarEvents.OtherPlayerJoinPhotonRoom += OnPlayerJoined;
                StellarEvents.OtherPlayerLeavePhotonRoom += OnPlayerLeft;
                OnlineManager.MessageSent += OnChatMessage;
                _subscribed = true;
                Debug.Log("[DartLobbyEvents] subscribed (join/leave/chat)");
            }
            catch (Exception e) { Debug.LogWarning("[DartLobbyEvents] subscribe failed: " + e.Message); }
        }

        /// <summary>
        /// Detaches the handlers. Errors are ignored and _subscribed is cleared regardless, so a
        /// later OnEnable can subscribe again.
        /// </summary>
        private void OnDisable()
        {
            if (!_subscribed) return;
            try
            {
                StellarEvents.OtherPlayerJoinPhotonRoom -= OnPlayerJoined;
                StellarEvents.OtherPlayerLeavePhotonRoom -= OnPlayerLeft;
                OnlineManager.MessageSent -= OnChatMessage;
            }
            catch { }
            _subscribed = false;
        }

        /// <summary>
        /// Static because OnPlayerLeft is static. It is set on every poll that sees the stage
        /// loaded and cleared more than 3 seconds after the last such poll, so it marks a leave
        /// that happens just after a match ends.
        /// </summary>
        private static bool s_lastSeenIngame;
        private static float s_lastSeenIngameAt;

        private void Update()
        {
            // Uses unscaled time, so pausing or changing the time scale does not slow polling;
            // every poll-count threshold below therefore equals about that many seconds.
            if (Time.unscaledTime < _nextPollAt) return;
            _nextPollAt = Time.unscaledTime + 1.0f;

            // While spectating, reset room state and suppress all lobby events.
            bool spectating = false;
            // If reading the spectator flag throws, the poll treats the client as not spectating.
            try { spectating = DartSpectatorReturnFix.Spectating; } catch { }
            if (spectating)
            {
                // Clearing all room state and _knownActors means that when spectating ends, the
                // current room is announced again with JOINED and every actor with LOBBY_JOINED,
                // as on a fresh entry.
                _wasInRoom = false;
                _lastRoomId = "";
                _missedReads = 0;
                _pendingNewRoomId = "";
                _pendingNewRoomConsecutive = 0;
                _pendingLeaveNick = "";
                _pendingLeaveAt = 0f;
                if (_knownActors.Count > 0) _knownActors.Clear();
                return;
            }

            try
            {
                // Raw stage state for this poll; INGAME emission and the pending-leave
                // confirmation use it directly, while the leave thresholds use the sticky flag.
                bool rightNowIngame = DartBridge.IsStageLoaded();
                // Sticky in-game flag. Set the moment IsStageLoaded() returns true,
                // held for StickyIngameHoldSec after the stage unloads. The leave-self
                // threshold and the reconciler's fire gate use the sticky value so they
                // don't race with a single noisy IsStageLoaded read.
                if (rightNowIngame)
                {
                    _stickyIngame = true;
                    // Example: the stage unloads at t=100 after a read at t=99, so
                    // _stickyIngameUntil is 107 and the flag clears on the first poll at or after
                    // 107.
                    _stickyIngameUntil = Time.unscaledTime + StickyIngameHoldSec;
                    s_lastSeenIngame = true;
                    s_lastSeenIngameAt = Time.unscaledTime;
                }
                else if (_stickyIngame && Time.unscaledTime >= _stickyIngameUntil)
                {
                    _stickyIngame = false;
                }
                // The INGAME emission uses the current stage state, not the sticky flag.
                if (s_lastSeenIngame && (Time.unscaledTime - s_lastSeenIngameAt) > 3f)
                {
                    s_lastSeenIngame = false;
                }
                int ingameNow = rightNowIngame ? 1 : 0;
                // Emits only on changes: loading the stage sends INGAME 1 once, with the map if it
                // is known, and nothing more is sent until the stage unloads and INGAME 0 follows.
                if (ingameNow != _lastIngameEmitted)
                {
                    _lastIngameEmitted = ingameNow;
                    try
                    {
                        if (ingameNow == 1)
                        {
                            // A stage load starts a run for the stats.
                            DartStats.OnRunStarted();
                            // Append the current map name to INGAME 1 when known.
                            string mapEnc = DartScoreTracker.TryGetCurrentMapNameEncoded();
                            // The map value comes back already encoded from DartScoreTracker and
                            // is appended unchanged; if it is null or empty, the map= part is left
                            // out.
                            string tail = string.IsNullOrEmpty(mapEnc) ? "" : (" map=" + mapEnc);
                            DartNet.Notify("INGAME 1" + tail);
                        }
                        else
                        {
                            DartNet.Notify("INGAME 0");
                        }
                    }
                    catch { }
                }

                // TryGetCurrentRoomId never returns null, so currentRoomId is null only when the
                // client is out of a room, and an empty string when the ID could not be read.
                bool inRoom = DartBridge.IsInPhotonRoom();
                string currentRoomId = inRoom ? TryGetCurrentRoomId() : null;
                // A blank room ID while already in a room and not in-game is treated as
                // a missed read, so the leave-self debounce below takes over.
                if (inRoom && _wasInRoom && string.IsNullOrEmpty(currentRoomId)
                    && !_stickyIngame && !rightNowIngame)
                {
                    // Example: two lobby polls in a row with an empty room ID raise _missedReads
                    // to 2 and fire LOBBY_LEFT_SELF, just as a real exit would.
                    inRoom = false;
                }
                if (inRoom)
                {
                    string rid = currentRoomId ?? TryGetCurrentRoomId();
                    // Entering a room needs a non-empty ID; while the ID is still empty,
                    // _wasInRoom stays false and the entry is tried again on the next poll.
                    if (!_wasInRoom)
                    {
                        // First detection OR transition into a room — gate against empty room ID.
                        // Set _wasInRoom only on a non-empty rid.
                        if (!string.IsNullOrEmpty(rid))
                        {
                            _lastRoomId = rid;
                            _wasInRoom = true;
                            // JOINED goes out once per entry; the room ID passes through Encode so
                            // spaces cannot split the event's fields.
                            DartNet.Notify("JOINED " + Encode(rid));
                            Debug.Log("[DartLobbyEvents] entered room -> " + rid);
                            DartDebugOverlay.Log("entered room: " + rid);
                        }
                    }
                    else if (!string.IsNullOrEmpty(rid) && rid != _lastRoomId)
                    {
                        // Trace: in room A, the poll sees B, so pending becomes B with a count of
                        // 1. The next poll sees B again, the count reaches 2, which is at least
                        // RoomChangeDebounce, and JOINED B is emitted. If C appears instead, C
                        // replaces B as the candidate and its count starts again at 1.
                        if (rid == _pendingNewRoomId)
                        {
                            _pendingNewRoomConsecutive++;
                            if (_pendingNewRoomConsecutive >= RoomChangeDebounce)
                            {
                                _lastRoomId = rid;
                                _pendingNewRoomId = "";
                                _pendingNewRoomConsecutive = 0;
                                DartNet.Notify("JOINED " + Encode(rid));
                                Debug.Log("[DartLobbyEvents] room changed -> " + rid);
                            }
                        }
                        else
                        {
                            _pendingNewRoomId = rid;
                            _pendingNewRoomConsecutive = 1;
                            Debug.Log("[DartLobbyEvents] candidate room change -> " + rid + " (debouncing)");
                        }
                    }
                    else
                    {
                        // The ID matches _lastRoomId again, or is empty, so any candidate is
                        // dropped; a one-poll flicker from A to B and back to A never commits B.
                        if (_pendingNewRoomConsecutive > 0) { _pendingNewRoomId = ""; _pendingNewRoomConsecutive = 0; }
                    }
                    // Late-attach: once a real room id has landed, mark the room as entered.
                    if (!string.IsNullOrEmpty(_lastRoomId)) _wasInRoom = true;
                    // Any in-room poll ends a miss streak, so LOBBY_LEFT_SELF needs an unbroken
                    // run of out-of-room polls.
                    _missedReads = 0;

                    // Fire deferred LEAVE after debounce window — if the actor rejoined within
                    // the window, OnPlayerJoined cleared _pendingLeaveNick and this just no-ops.
                    if (!string.IsNullOrEmpty(_pendingLeaveNick) &&
                        (Time.unscaledTime - _pendingLeaveAt) >= PendingLeaveDebounceSec)
                    {
                        // Reports the stage state at the moment of confirmation, not when
                        // OnPlayerLeft queued the leave; it is only checked while in a room, so a
                        // pending leave waits while the client is out of one.
                        bool ingameAtConfirm = DartBridge.IsStageLoaded();
                        DartNet.Notify("LOBBY_LEFT nick=" + Encode(_pendingLeaveNick) + " ingame=" + (ingameAtConfirm ? "1" : "0"));
                        _knownActors.Remove(_pendingLeaveActor);
                        Debug.Log("[DartLobbyEvents] confirmed leave (after debounce): " + _pendingLeaveNick);
                        _pendingLeaveNick = "";
                        _pendingLeaveAt = 0f;
                    }
                }
                else if (_wasInRoom)
                {
                    // Records on the first miss whether a match was running, so the eventual
                    // LOBBY_LEFT_SELF still reports ingame=1 if the stage unloads during the miss
                    // streak.
                    if (_missedReads == 0) _ingameAtFirstMissed = _stickyIngame || DartBridge.IsStageLoaded();
                    _missedReads++;
                    // 8-poll threshold while in-game (sticky flag), otherwise MissedReadsToLeave.
                    {
                        // Example: in the lobby, two consecutive out-of-room polls, about 2
                        // seconds, fire the leave; while the sticky flag or the stage is set, it
                        // takes 8 polls.
                        int missThreshold = (_stickyIngame || DartBridge.IsStageLoaded()) ? 8 : MissedReadsToLeave;
                        if (_missedReads >= missThreshold)
                        {
                            // "?" stands in when no room ID was ever committed, so the room= field
                            // is never empty.
                            string leftRoom = string.IsNullOrEmpty(_lastRoomId) ? "?" : _lastRoomId;
                            bool ingameAtLeave = _ingameAtFirstMissed || _stickyIngame || DartBridge.IsStageLoaded();
                            DartNet.Notify("LOBBY_LEFT_SELF room=" + Encode(leftRoom) + " ingame=" + (ingameAtLeave ? "1" : "0") + " " + DartBridge.GetOnlineSnapshot());
                            Debug.Log("[DartLobbyEvents] LOBBY_LEFT_SELF room=" + leftRoom + " ingameAtLeave=" + ingameAtLeave + " (after " + _missedReads + " missed reads) snapshot=" + DartBridge.GetOnlineSnapshot());
                            DartDebugOverlay.Log("LEFT room: " + leftRoom + " ingame=" + (ingameAtLeave ? "1" : "0"));
                            _lastRoomId = "";
                            _wasInRoom = false;
                            _missedReads = 0;
                            _ingameAtFirstMissed = false;
                            _pendingNewRoomId = "";
                            _pendingNewRoomConsecutive = 0;
                            // Clearing the known actors makes the next room entry announce every
                            // player there again with LOBBY_JOINED.
                            _knownActors.Clear();
                        }
                    }
                }

                // ============== RECONCILER ==============
                // Every poll, diff the current Photon OtherPlayers list against our
                // _knownActors. New actors -> LOBBY_JOINED. Missing actors (debounced) -> LOBBY_LEFT.
                // The realtime hooks may ALSO fire; whichever shows up first wins, the other is a
                // safe no-op because the _knownActors lookup short-circuits the duplicate emit.
                if (inRoom)
                {
                    // A null result means the client or room could not be read; the join loop is
                    // then skipped, but the leave scan below counts every known actor as missing.
                    var actors = TryGetPhotonOtherActors();
                    // Gates the per-poll leave fires only (not the cache update).
                    // Uses the sticky flag so transient gaps don't drop events.
                    bool ingameGate = DartBridge.IsStageLoaded() || _stickyIngame;
                    // Known actors that are still present have MissedReads reset to 0 here, before
                    // the leave scan, so they never reach the threshold.
                    if (actors != null)
                    {
                        foreach (var kv in actors)
                        {
                            int actor = kv.Key;
                            string nick = kv.Value ?? "";
                            KnownActor existing;
                            if (!_knownActors.TryGetValue(actor, out existing))
                            {
                                // New actor — could be a real join OR the first-time discovery
                                // of an actor we missed (e.g. if we connected to the room late).
                                DartNet.Notify("LOBBY_JOINED nick=" + Encode(nick) + " room=" + Encode(_lastRoomId ?? "") + " actor=" + actor);
                                Debug.Log("[DartLobbyEvents] reconciler JOIN actor=" + actor + " nick=\"" + nick + "\"");
                                DartDebugOverlay.Log("recon JOIN: " + (string.IsNullOrEmpty(nick) ? "#" + actor : nick));
                                // Actors first seen with an empty nick are stored too, so the
                                // nick-refresh branch can re-emit LOBBY_JOINED once a real name
                                // arrives.
                                _knownActors[actor] = new KnownActor { Nick = nick, MissedReads = 0 };
                            }
                            else
                            {
                                // Already known. NICK-REFRESH REEMIT: when the actor was
                                // first seen with an empty nickname and the nickname is now
                                // populated, re-emit LOBBY_JOINED with the real nick.
                                if (string.IsNullOrEmpty(existing.Nick) && !string.IsNullOrEmpty(nick))
                                {
                                    DartNet.Notify("LOBBY_JOINED nick=" + Encode(nick) + " room=" + Encode(_lastRoomId ?? "") + " actor=" + actor);
                                    Debug.Log("[DartLobbyEvents] reconciler NICK-REFRESH actor=" + actor + " nick=\"" + nick + "\"");
                                    DartDebugOverlay.Log("recon NICK: #" + actor + " -> " + nick);
                                }
                                // KnownActor is a struct, so the copy from TryGetValue is changed
                                // and then written back with the indexer; without that write-back
                                // the reset would be lost.
                                existing.Nick = nick;
                                existing.MissedReads = 0;
                                _knownActors[actor] = existing;
                            }
                        }
                    }
                    // Scan for actors that disappeared from OtherPlayers. Gate the FIRE behind
                    // the in-game flag so in-match blips don't generate false disconnects. The
                    // cache rows stay; we just don't accumulate missed-reads while ingame.
                    if (!ingameGate)
                    {
                        _leaveScanKeys.Clear();
                        // The keys are copied first because the loop writes each entry back
                        // through the indexer, and on this framework that write would invalidate
                        // an enumerator running over the dictionary.
                        _leaveScanKeys.AddRange(_knownActors.Keys);
                        List<int> firedLeaves = null; // lazily allocated; usual path = no leaves
                        foreach (int actor in _leaveScanKeys)
                        {
                            KnownActor kn;
                            if (!_knownActors.TryGetValue(actor, out kn)) continue;
                            bool stillThere = actors != null && actors.ContainsKey(actor);
                            if (stillThere) continue;
                            // Each lobby poll without the actor adds one; a poll that sees the
                            // actor again resets the count through the join loop above.
                            kn.MissedReads++;
                            _knownActors[actor] = kn;
                            // Example: an actor missing from six consecutive lobby polls reaches
                            // MissedReads 6 on the sixth and fires; one that returns on the fourth
                            // goes back to 0.
                            if (kn.MissedReads < PlayerCountLeaveDebounce) continue;
                            string nickOut = string.IsNullOrEmpty(kn.Nick) ? "?" : kn.Nick;
                            // ingame is always 0 here, because this branch runs only when
                            // ingameGate is false.
                            DartNet.Notify("LOBBY_LEFT nick=" + Encode(nickOut) + " ingame=" + (ingameGate ? "1" : "0") + " actor=" + actor);
                            Debug.Log("[DartLobbyEvents] reconciler LEAVE actor=" + actor + " nick=\"" + nickOut + "\" after " + kn.MissedReads + " missed polls");
                            DartDebugOverlay.Log("recon LEAVE: " + nickOut);
                            if (firedLeaves == null) firedLeaves = new List<int>(1);
                            firedLeaves.Add(actor);
                        }
                        // Removal is deferred until after the loop, so _knownActors is not changed
                        // while its keys are being processed.
                        if (firedLeaves != null)
                            foreach (var a in firedLeaves) _knownActors.Remove(a);
                    }
                    else
                    {
                        // Ingame: zero the MissedReads counter so the post-match diff doesn't
                        // see artificial deficits accumulated during the gated window.
                        _leaveScanKeys.Clear();
                        // Keys are gathered first so the write-backs below do not run inside an
                        // enumeration of _knownActors, for the same reason as the leave scan.
                        foreach (var kvp in _knownActors) if (kvp.Value.MissedReads > 0) _leaveScanKeys.Add(kvp.Key);
                        foreach (int actor in _leaveScanKeys)
                        {
                            // Zeroing means a match never adds to an actor's missed-poll count;
                            // after the match, an actor needs six fresh lobby misses to be
                            // reported as gone.
                            var kn = _knownActors[actor]; kn.MissedReads = 0; _knownActors[actor] = kn;
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartLobbyEvents] poll: " + e.Message); }
        }

        /// <summary>
        /// Calls StellarOnlineSystem.GetCurrentRoomID through reflection, using the cached
        /// MethodInfo, and returns "" when anything is missing, throws, or returns something that
        /// is not a string; it never returns null.
        /// </summary>
        private static string TryGetCurrentRoomId()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                StellarOnlineSystem ss =
                    (gm != null && gm.OnlineManager != null) ? gm.OnlineManager.StellarSystem : null;
                if (ss == null) return "";
                var t = ss.GetType();
                // Looks the method up again only on the first call or when the runtime type
                // changes; a failed lookup stays null and is tried again on the next call.
                if (_miGetCurrentRoomID == null || _ssType != t)
                {
                    _ssType = t;
                    _miGetCurrentRoomID = t.GetMethod("GetCurrentRoomID",
                        BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                }
                if (_miGetCurrentRoomID != null)
                    return _miGetCurrentRoomID.Invoke(ss, null) as string ?? "";
            }
            catch { }
            return "";
        }

        // Returns the current OtherPlayers map keyed by ActorNumber, valued by NickName.
        // Returns null if the Photon client / room is unavailable.
        private static Dictionary<int, string> TryGetPhotonOtherActors()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                StellarOnlineSystem ss =
                    (gm != null && gm.OnlineManager != null) ? gm.OnlineManager.StellarSystem : null;
                if (ss == null) return null;
                // Resolve LoadBalancingClient by reflection. See GetLoadBalancingClient above.
                Photon.Realtime.LoadBalancingClient lbc = GetLoadBalancingClient(ss);
                var room = lbc != null ? lbc.CurrentRoom : null;
                if (room == null || room.Players == null) return null;
                // -1 is used when there is no local player, so the filter below cannot rely on a
                // real local actor number.
                int localActor = lbc.LocalPlayer != null ? lbc.LocalPlayer.ActorNumber : -1;
                // Filter spectators from the roster so LOBBY_JOINED / LOBBY_LEFT only fire
                // for real players.
                OnlineProperties props = gm.OnlineManager != null ? gm.OnlineManager.Properties : null;
                // Reused scratch dictionary — caller only reads (Count/ContainsKey/foreach),
                // so no mutation risk. Saves one Dictionary alloc per reconciler poll.
                var dict = _actorsScratch; dict.Clear();
                foreach (var kv in room.Players)
                {
                    Photon.Realtime.Player pp = kv.Value;
                    if (pp == null || pp.ActorNumber == localActor) continue;
                    try
                    {
                        // If the cast or the spectator query throws, the player is kept in the
                        // roster rather than dropped.
                        if (props != null && ((StellarOnlineProperties)props).GetPlayerIsSpectator(pp)) continue;
                    }
                    catch { }
                    // Null nicks become "", which the reconciler treats as a nick not yet known.
                    dict[pp.ActorNumber] = pp.NickName ?? "";
                }
                return dict;
            }
            catch { return null; }
        }

        /// <summary>
        /// Photon hook for a player entering the room. It cancels a matching pending leave, drops
        /// joins that have no nick yet, and otherwise emits LOBBY_JOINED and records the actor, so
        /// the reconciler treats it as already announced.
        /// </summary>
        private static void OnPlayerJoined(Player p)
        {
            try
            {
                if (p == null) return;
                if (DartSpectatorReturnFix.Spectating) return;
                string nick = p.NickName ?? "";
                int actor = p.ActorNumber;
                // A rejoin within the debounce window cancels the pending leave for that nick.
                if (!string.IsNullOrEmpty(_pendingLeaveNick) && _pendingLeaveNick == nick)
                {
                    Debug.Log("[DartLobbyEvents] cancelling pending leave for " + nick + " (rejoined within debounce)");
                    _pendingLeaveNick = "";
                    _pendingLeaveAt = 0f;
                    return;
                }
                // The realtime hook can fire before the nickname is populated. Drop the event
                // and let the reconciler pick it up on a later poll once NickName is non-empty.
                if (string.IsNullOrEmpty(nick))
                {
                    Debug.Log("[DartLobbyEvents] OnPlayerJoined fired with empty nick (actor=" + actor + ") — deferring to reconciler");
                    DartDebugOverlay.Log("join (empty nick, defer): #" + actor);
                    return;
                }
                // Reads the room ID live instead of using _lastRoomId, so a join right after
                // entering a room can carry an ID the poll has not committed yet.
                string roomId = TryGetCurrentRoomId();
                DartNet.Notify("LOBBY_JOINED nick=" + Encode(nick) + " room=" + Encode(roomId ?? "") + " actor=" + actor);
                // Track membership so the reconciler doesn't immediately re-emit a duplicate.
                _knownActors[actor] = new KnownActor { Nick = nick, MissedReads = 0 };
                Debug.Log("[DartLobbyEvents] join: " + nick + " room=" + roomId);
                DartDebugOverlay.Log("OnPlayerJoined: " + nick + " room=" + roomId);
            }
            catch (Exception e) { Debug.LogWarning("[DartLobbyEvents] join handler: " + e.Message); }
        }

        /// <summary>
        /// Photon hook for a player leaving. During a match, or within 3 seconds after one, it
        /// emits LOBBY_LEFT at once and forgets the actor; in the lobby it only queues the nick for
        /// Update to confirm after PendingLeaveDebounceSec.
        /// </summary>
        private static void OnPlayerLeft(Player p)
        {
            try
            {
                if (p == null) return;
                if (DartSpectatorReturnFix.Spectating) return;
                string nick = p.NickName ?? "";
                int actor = p.ActorNumber;
                // Leaves while in-game (or within 3s of the last in-game read) are emitted
                // immediately; lobby leaves are debounced to absorb transient hook quirks.
                bool ingameNow = DartBridge.IsStageLoaded();
                // Example: the stage unloaded 2 seconds ago and s_lastSeenIngame is still set, so
                // the leave is instant and ingame=1; at 4 seconds the flag has been cleared by the
                // poll and the leave is debounced.
                if (ingameNow || (s_lastSeenIngame && (Time.unscaledTime - s_lastSeenIngameAt) < 3f))
                {
                    DartNet.Notify("LOBBY_LEFT nick=" + Encode(nick) + " ingame=1 actor=" + actor);
                    _knownActors.Remove(actor);
                    Debug.Log("[DartLobbyEvents] INSTANT opponent leave (ingame): " + nick);
                    DartDebugOverlay.Log("OnPlayerLeft (INGAME): " + nick);
                    // Clear any matching pending-leave so the debounce Update() doesn't double-fire.
                    _pendingLeaveNick = "";
                    _pendingLeaveAt = 0f;
                    return;
                }
                // The actor stays in _knownActors here; the queued nick fires from Update only
                // while the client is in a room and at least 2 seconds have passed.
                _pendingLeaveNick = nick;
                _pendingLeaveActor = actor;
                _pendingLeaveAt = Time.unscaledTime;
                Debug.Log("[DartLobbyEvents] pending-leave (debouncing " + PendingLeaveDebounceSec + "s): " + nick);
                DartDebugOverlay.Log("OnPlayerLeft (lobby, debouncing): " + nick);
            }
            catch (Exception e) { Debug.LogWarning("[DartLobbyEvents] left handler: " + e.Message); }
        }

        /// <summary>
        /// Relays game chat as GAME_CHAT, skipping messages whose nickname starts with the system
        /// nickname so the add-on's own broadcasts are not sent back.
        /// </summary>
        private static void OnChatMessage(PlayerChatMessage msg)
        {
            try
            {
                if (msg.PlayerNickname != null && msg.PlayerNickname.StartsWith(SystemNickname)) return;
                string nick = msg.PlayerNickname ?? "?";
                string local = TryGetLocalPhotonNick();
                // A message counts as the local player's only when the local nick is known and
                // equals the sender's nick exactly; an unknown local nick always gives mine=0.
                bool mine = !string.IsNullOrEmpty(local) && nick == local;
                DartNet.Notify("GAME_CHAT nick=" + Encode(nick) + " mine=" + (mine ? "1" : "0") + " msg=" + Encode(msg.Message ?? ""));
            }
            catch (Exception e) { Debug.LogWarning("[DartLobbyEvents] chat handler: " + e.Message); }
        }

        /// <summary>
        /// Public accessor for the local Photon nickname; returns "" when the client or local
        /// player cannot be reached.
        /// </summary>
        public static string GetLocalNick() { return TryGetLocalPhotonNick(); }

        /// <summary>
        /// Resolves the game's Photon client and reads LocalPlayer.NickName, turning every missing
        /// step or exception into "".
        /// </summary>
        private static string TryGetLocalPhotonNick()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                StellarOnlineSystem ss =
                    (gm != null && gm.OnlineManager != null) ? gm.OnlineManager.StellarSystem : null;
                if (ss == null) return "";
                // Reflect on StellarOnlineSystem's LoadBalancingClient.
                Photon.Realtime.LoadBalancingClient lbc = GetLoadBalancingClient(ss);
                Player lp = lbc != null ? lbc.LocalPlayer : null;
                return (lp != null) ? (lp.NickName ?? "") : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// True if the chat box manager exists and its GameObject is active in the hierarchy.
        /// </summary>
        public static bool IsChatBoxActive()
        {
            try
            {
                var ui = GameManager.Instance != null ? GameManager.Instance.UIManager : null;
                if (ui == null) return false;
                // Reuse the same chat-manager resolution as SendIngameChat.
                var chatMgr = FindFieldOrProperty(ui, "ChatBoxManager");
                if (chatMgr == null)
                {
                    var matchHud = FindFieldOrProperty(ui, "MatchHUD");
                    if (matchHud != null) chatMgr = FindFieldOrProperty(matchHud, "ChatBoxManager");
                }
                // A chat manager that is not a Unity Component counts as inactive.
                var go = chatMgr as Component;
                if (go == null) return false;
                var gobj = go.gameObject;
                return gobj != null && gobj.activeInHierarchy;
            }
            catch { return false; }
        }

        /// <summary>
        /// Shows a line in the local chat box as if from the system nickname, using whichever
        /// RegisterChat overload exists. It does not go through Photon, so only this client sees
        /// it; it returns silently on empty text and logs when a step is missing.
        /// </summary>
        public static void SendIngameChat(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                var ui = GameManager.Instance != null ? GameManager.Instance.UIManager : null;
                if (ui == null) { Debug.Log("[DartLobbyEvents] SendIngameChat: no UI"); return; }
                var chatMgr = FindFieldOrProperty(ui, "ChatBoxManager");
                if (chatMgr == null)
                {
                    var matchHud = FindFieldOrProperty(ui, "MatchHUD");
                    if (matchHud != null) chatMgr = FindFieldOrProperty(matchHud, "ChatBoxManager");
                }
                if (chatMgr == null) { Debug.Log("[DartLobbyEvents] SendIngameChat: no chat mgr"); return; }
                var chatBox = FindFieldOrProperty(chatMgr, "ChatBox");
                if (chatBox == null) { Debug.Log("[DartLobbyEvents] SendIngameChat: no ChatBox"); return; }
                // Style object passed to the three-argument overload so the line looks like a
                // received message; it may be null.
                var styleObj = FindFieldOrProperty(chatMgr, "ReceivedMessageStyle");
                // Look up RegisterChat overloads: (string,string,string) shows a banner; (string,string) is a silent local log.
                MethodInfo bannerRegister = null;
                MethodInfo silentRegister = null;
                foreach (var m in chatBox.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name != "RegisterChat") continue;
                    var ps = m.GetParameters();
                    // Only the first two parameter types are checked for the three-argument
                    // overload; its third parameter can be of any type.
                    if (ps.Length == 3 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(string)) bannerRegister = m;
                    else if (ps.Length == 2 && ps[0].ParameterType == typeof(string) && ps[1].ParameterType == typeof(string)) silentRegister = m;
                }
                // Preference order: the banner overload with the chat manager's own style, then
                // the banner overload with a newly created style, then the silent two-argument
                // overload.
                if (bannerRegister != null && styleObj != null)
                {
                    bannerRegister.Invoke(chatBox, new object[] { SystemNickname, text, styleObj });
                    return;
                }
                // Fallback: try instantiating ReceivedMessageStyle via the banner-register type's 3rd param.
                if (bannerRegister != null)
                {
                    var styleType = bannerRegister.GetParameters()[2].ParameterType;
                    // Needs a parameterless constructor or a value type; if creation fails, the
                    // outer catch logs the error and nothing is shown.
                    var inst = Activator.CreateInstance(styleType);
                    bannerRegister.Invoke(chatBox, new object[] { SystemNickname, text, inst });
                    return;
                }
                if (silentRegister != null)
                {
                    silentRegister.Invoke(chatBox, new object[] { SystemNickname, text });
                    return;
                }
                Debug.LogWarning("[DartLobbyEvents] SendIngameChat: no RegisterChat overload found");
            }
            catch (Exception e) { Debug.LogWarning("[DartLobbyEvents] SendIngameChat: " + e.Message); }
        }

        /// <summary>
        /// Sends a system chat line to the room. It tries the Photon message event, then the chat
        /// manager's SendChatMessage or SendChatMessageAsync with the system nickname, and falls
        /// back to a local-only SendIngameChat when neither can be used or an exception occurs.
        /// </summary>
        public static void BroadcastIngameChat(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return;
                // Prefer the direct PlayerChatMessage event — reaches every player in the
                // Photon room regardless of UI visibility.
                if (BroadcastViaStellarEvent(text)) return;
                var ui = GameManager.Instance != null ? GameManager.Instance.UIManager : null;
                if (ui == null) { SendIngameChat(text); return; }
                var chatMgr = FindFieldOrProperty(ui, "ChatBoxManager");
                if (chatMgr == null)
                {
                    var matchHud = FindFieldOrProperty(ui, "MatchHUD");
                    if (matchHud != null) chatMgr = FindFieldOrProperty(matchHud, "ChatBoxManager");
                }
                if (chatMgr == null) { SendIngameChat(text); return; }
                Type[] sig2 = new Type[] { typeof(string), typeof(string) };
                // Both names are searched with any visibility and must take exactly (string,
                // string); the synchronous name is preferred and the async one is the fallback.
                MethodInfo send = chatMgr.GetType().GetMethod("SendChatMessage",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic,
                    null, sig2, null)
                    ?? chatMgr.GetType().GetMethod("SendChatMessageAsync",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic,
                    null, sig2, null);
                // The return value is ignored, so for the async variant nothing waits for
                // completion and later failures are not seen here.
                if (send != null) { send.Invoke(chatMgr, new object[] { SystemNickname, text }); return; }
                SendIngameChat(text);
            }
            catch (Exception e) { Debug.LogWarning("[DartLobbyEvents] BroadcastIngameChat: " + e.Message); try { SendIngameChat(text); } catch { } }
        }

        // Direct broadcast: construct a PlayerChatMessage and call StellarOnlineSystem.SendMessageEvent.
        // Works regardless of UIManager/ChatBoxManager visibility.
        private static bool BroadcastViaStellarEvent(string text)
        {
            try
            {
                // Only possible while in a Photon room (lobby or match).
                bool inRoom = false;
                // A failure while checking room membership counts as not in a room, which sends
                // BroadcastIngameChat to its UI fallbacks.
                try { inRoom = DartBridge.IsInPhotonRoom(); } catch { }
                if (!inRoom) return false;
                GameManager gm = GameManager.Instance;
                OnlineManager om = gm != null ? gm.OnlineManager : null;
                if (om == null) return false;
                // Reads StellarSystem by name through reflection, with a field tried before a
                // property, on the OnlineManager instance.
                object stellarSys = FindFieldOrProperty(om, "StellarSystem");
                if (stellarSys == null) return false;
                // Find SendMessageEvent (Public or NonPublic) on StellarOnlineSystem
                var ssType = stellarSys.GetType();
                // Needs an instance SendMessageEvent(string) of any visibility; without it the
                // method returns false before building any message.
                MethodInfo forward = ssType.GetMethod("SendMessageEvent",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new Type[] { typeof(string) }, null);
                if (forward == null) return false;

                // Construct PlayerChatMessage type from the game assembly
                Type pcmType = ssType.Assembly.GetType("PlayerChatMessage");
                string json;
                if (pcmType != null)
                {
                    object chatMsg = Activator.CreateInstance(pcmType);
                    // Missing fields are skipped, so the serialized message can lack the nickname
                    // or the text if the type's field names differ.
                    var nickField = pcmType.GetField("PlayerNickname");
                    if (nickField != null) nickField.SetValue(chatMsg, SystemNickname);
                    var msgField = pcmType.GetField("Message");
                    if (msgField != null) msgField.SetValue(chatMsg, text);
                    // JsonUtility serializes the object's serializable fields, so the JSON matches
                    // whatever shape the game's own type declares.
                    json = UnityEngine.JsonUtility.ToJson(chatMsg);
                }
                else
                {
                    // Fallback: hand-construct JSON using the same shape
                    json = "{\"PlayerNickname\":" + JsonStr(SystemNickname) + ",\"Message\":" + JsonStr(text) + "}";
                }

                // Returns true once the invoke finishes without throwing, whether or not the
                // message reaches anyone else.
                forward.Invoke(stellarSys, new object[] { json });
                return true;
            }
            catch (Exception e) { Debug.LogWarning("[DartLobbyEvents] BroadcastViaStellarEvent: " + e.Message); return false; }
        }

        private static string JsonStr(string s)
        {
            if (s == null) return "\"\"";
            var sb = new System.Text.StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Makes a value safe for the space-separated key=value events: spaces, pipes and line
        /// breaks become underscores. Example: "my room|2" gives "my_room_2", and
        /// "a b\nc" gives "a_b_c". Null or empty input
        /// gives "".
        /// </summary>
        private static string Encode(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace(' ', '_').Replace('|', '_')
                    .Replace('\n', '_').Replace('\r', '_');
        }

        /// <summary>
        /// Reads an instance member by name with any visibility, trying a field first and then a
        /// property; returns null for a null owner or when neither exists, so callers chain lookups
        /// with plain null checks.
        /// </summary>
        private static object FindFieldOrProperty(object owner, string name)
        {
            if (owner == null) return null;
            Type t = owner.GetType();
            FieldInfo fi = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (fi != null) return fi.GetValue(owner);
            PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (pi != null) return pi.GetValue(owner, null);
            return null;
        }

        // === Roster API ===

        /// <summary>Snapshot member of the current Photon room. ActorNumber is the only stable
        /// identifier (nicks can duplicate). IsLocal flags the local player; IsMaster
        /// flags the Photon master client.</summary>
        public struct LobbyPlayerInfo
        {
            /// <summary>
            /// Photon ActorNumber; TryGetRoster sorts on this value, and it is the only field meant
            /// for matching players across snapshots.
            /// </summary>
            public int Actor;
            public string Nick;
            public bool IsLocal;
            public bool IsMaster;
        }

        /// <summary>Resolve the LoadBalancingClient held by the current StellarOnlineSystem.
        /// Null if unavailable.</summary>
        public static Photon.Realtime.LoadBalancingClient TryGetLoadBalancingClient()
        {
            // Public entry to the same reflection path the polling uses; returns null when
            // GameManager, OnlineManager, StellarSystem or the client member is missing.
            try
            {
                GameManager gm = GameManager.Instance;
                StellarOnlineSystem ss =
                    (gm != null && gm.OnlineManager != null) ? gm.OnlineManager.StellarSystem : null;
                if (ss == null) return null;
                return GetLoadBalancingClient(ss);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the current Photon room's player roster as a SORTED array (by ActorNumber)
        /// so callers can diff two snapshots and detect exactly which player joined /
        /// left / became master. Null if not currently in any Photon room.
        /// </summary>
        public static LobbyPlayerInfo[] TryGetRoster()
        {
            try
            {
                var lbc = TryGetLoadBalancingClient();
                var room = lbc != null ? lbc.CurrentRoom : null;
                if (room == null || room.Players == null) return null;
                int localActor = lbc.LocalPlayer != null ? lbc.LocalPlayer.ActorNumber : -1;
                // Compared with each ActorNumber to set IsMaster, so at most the one player whose
                // number matches MasterClientId is flagged.
                int masterActor = room.MasterClientId;
                var list = new List<LobbyPlayerInfo>(room.Players.Count);
                foreach (var kv in room.Players)
                {
                    Photon.Realtime.Player pp = kv.Value;
                    if (pp == null) continue;
                    list.Add(new LobbyPlayerInfo
                    {
                        Actor = pp.ActorNumber,
                        Nick = pp.NickName ?? "",
                        IsLocal = pp.ActorNumber == localActor,
                        IsMaster = pp.ActorNumber == masterActor
                    });
                }
                // Sorting by actor number gives two snapshots of the same room the same order,
                // which lets callers diff them element by element.
                list.Sort((a, b) => a.Actor.CompareTo(b.Actor));
                return list.ToArray();
            }
            catch { return null; }
        }
    }
}
