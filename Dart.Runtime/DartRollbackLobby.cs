/*
 * Marks a Photon room as a rollback lobby and reports lobby events in the in-game chat. The host
 * writes the dart_rb property, formatted as "frames=N region=R", through PublishRbProp, usually at
 * the end of the CreateFlow coroutine that connects, creates a room and waits for it. A
 * once-per-second poll in Update, and room-info events when the reflected event field exists, both
 * run OnRoomInfoUpdate. That method lets guests switch rollback on, announces joins on the host
 * and guest sides, and keeps a per-room set of actor numbers for a backup join check. The status
 * helpers compare the local frame count with the one stored in the room property.
 */
using ExitGames.Client.Photon;
using Photon.Realtime;
using System.Collections;
using System.Reflection;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Dart.Runtime {
    // Rollback match sync via dart_rb room property + chat lines:
    //   Host creates the lobby and announces "Rollback room created: Nf · region ..."
    //   Guest announces "Joined rollback lobby" when it sees dart_rb from the host.
    //
    // Backup: any roomInfo update noticing a newly joined opponent also announces
    // (seeded from current Player list on room entry).
    internal sealed class DartRollbackLobby : MonoBehaviour {
        /// <summary>
        /// Room custom property key. Its value is space-separated key=value pairs, read by ParseRb,
        /// AnnounceStatus and GetStatusLine.
        /// </summary>
        private const string RbProp = "dart_rb";

        private bool _subscribed;
        /// <summary>
        /// Next unscaled time at which Update polls, kept one second ahead.
        /// </summary>
        private float _nextPoll;
        /// <summary>
        /// Player count from the previous pass; the host compares the current count against it to
        /// notice a join.
        /// </summary>
        private int _lastPlayerCount;
        private string _announcedRbVal;      // guest-side dedup, avoid double announcing
        /// <summary>
        /// False on the first pass inside a room, so the host does not report players already
        /// present as a join.
        /// </summary>
        private bool _wasInRoom;

        // ---- opponent-joined backup detector ----
        // Roster actor numbers seen while in a room. Reseeded whenever the
        // observed room name changes so leaving/returning re-baselines cleanly.
        private readonly System.Collections.Generic.HashSet<int> _seenActors =
            new System.Collections.Generic.HashSet<int>();
        // RoomInfo.Name we last observed (null = not tracking a room).
        private string _seenRoomKey;
        /// <summary>
        /// The delayed join announcement that is still waiting, if any.
        /// </summary>
        private Coroutine _pendingJoinAnnounce;

        /// <summary>
        /// Set by the first instance's Awake. Static entry points such as CreateLobby go through it
        /// and do nothing while it is null.
        /// </summary>
        public static DartRollbackLobby Instance { get; private set; }

        public static bool ReadPublic() {
            // Default private.
            try { return DartSettings.GetBool(K_Public, false); } catch { return false; }
        }

        /// <summary>
        /// Parses the setting text and clamps it to 2..8, so "12" gives 8. Text that does not
        /// parse, or a failing read, gives 2.
        /// </summary>
        public static int ReadMaxPlayers() {
            try {
                int v;
                if (int.TryParse(DartSettings.GetString(K_MaxPlayers, "2"), out v))
                    return Mathf.Clamp(v, 2, 8);
            } catch {}
            return 2;
        }

        public const string K_Public = "dart_rb_public";
        public const string K_MaxPlayers = "dart_rb_maxplayers";

        private void Awake() {
            // Keeps a single instance; a later duplicate removes only this component, not its
            // GameObject.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
        }

        /// <summary>
        /// Adds OnRoomInfoUpdate to a static delegate field found by reflection on the
        /// StellarEvents type, so room-info events run the same handling as the poll. The flag is
        /// set whenever no exception occurs, even if the type or field is absent, so the lookup is
        /// not retried on later enables.
        /// </summary>
        private void OnEnable() {
            if (!_subscribed) {
                try {
                    System.Type stellar = System.Type.GetType("StellarEvents, Assembly-CSharp");
                    if (stellar != null) {
                        FieldInfo f = stellar.GetField("PhotomRoomInfoUpdate");
                        if (f != null) {
                            var handler = System.Delegate.CreateDelegate(f.FieldType, this,
                                "OnRoomInfoUpdate");
                            // Delegate.Combine keeps the existing subscribers. The result is a new
                            // delegate object, so it has to be written back to the field.
                            f.SetValue(null, System.Delegate.Combine(
                                (System.Delegate)f.GetValue(null), handler));
                        }
                    }
                    _subscribed = true;
                } catch {}
            }
        }

        /// <summary>
        /// Removal needs an equal delegate; a fresh one bound to this instance and the same method
        /// matches the one added in OnEnable. The flag is cleared even if removal throws.
        /// </summary>
        private void OnDisable() {
            if (_subscribed) {
                try {
                    System.Type stellar = System.Type.GetType("StellarEvents, Assembly-CSharp");
                    if (stellar != null) {
                        FieldInfo f = stellar.GetField("PhotomRoomInfoUpdate");
                        if (f != null) {
                            var handler = System.Delegate.CreateDelegate(f.FieldType, this,
                                "OnRoomInfoUpdate");
                            f.SetValue(null, System.Delegate.Remove(
                                (System.Delegate)f.GetValue(null), handler));
                        }
                    }
                } catch {}
                _subscribed = false;
            }
        }

        private void Update() {
            // Polls once per second of real time, so the checks still run without event delivery
            // and while time is scaled.
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + 1f;
            try { OnRoomInfoUpdate(); } catch {}
        }

        /// <summary>
        /// Can run twice in quick succession, from the poll and from an event. The count
        /// comparison, the remembered property value and the actor set keep chat lines from
        /// repeating.
        /// </summary>
        private void OnRoomInfoUpdate() {
            try {
                StellarOnlineSystem so = StellarManager.Instance?.OnlineSystem;
                Room room = so?.Client?.CurrentRoom;

                // Leaving a room resets all tracking. In the next room the host skips its first
                // pass, and a guest announces the property again.
                if (room == null) {
                    _lastPlayerCount = 0;
                    _announcedRbVal = null;
                    _wasInRoom = false;
                    _seenRoomKey = null;
                    _seenActors.Clear();
                    return;
                }

                // Every connection reads the room state to decide its own local rollback.
                TryReadRbProp();

                bool isMaster = so.IsMasterClient;
                int playerCount = 0;
                try { playerCount = room.PlayerCount; } catch {}

                if (isMaster) {
                    // Host detects opponent join via player count change (polled).
                    if (_wasInRoom && playerCount > _lastPlayerCount) {
                        if (IsInRollbackRoom()) {
                            int rtt = 0;
                            try { rtt = so.Client.LoadBalancingPeer.RoundTripTime; } catch {}
                            int frames = DartRollbackMode.ReadFrames();
                            string line = "Opponent joined — " + rtt + "ms · rollback " + frames + "f";
                            Debug.Log("[DartRollbackLobby] " + line);
                            DartLobbyEvents.BroadcastIngameChat(line);
                        }
                    }
                } else {
                    // Guest side: watch dart_rb changes from the host.
                    object rb;
                    // The guest announces each distinct property value once. A host republish with
                    // the same value stays silent, while a changed frame count or region announces
                    // again.
                    if (room.CustomProperties.TryGetValue(RbProp, out rb)) {
                        string rbVal = rb as string;
                        if (!string.IsNullOrEmpty(rbVal) && rbVal != _announcedRbVal) {
                            _announcedRbVal = rbVal;
                            int frames; string region;
                            // For "frames=7 region=eu" this yields 7 and "eu".
                            ParseRb(rbVal, out frames, out region);
                            int rtt = 0;
                            try { rtt = so.Client.LoadBalancingPeer.RoundTripTime; } catch {}
                            string line = "Joined rollback lobby — host " + frames + "f · region " + region + " · " + rtt + "ms";
                            Debug.Log("[DartRollbackLobby] " + line);
                            DartLobbyEvents.SendIngameChat(line);
                        }
                    }
                }

                // ---- backup: opponent joined but my own Player-list diff missed the edge ----
                // Runs for host and guest. Seeds on first observe of a new room so existing
                // occupants are baselined; then any new actor id (not a reseed) announces.
                string roomKey = null;
                try { roomKey = room.Name; } catch {}
                // A room without a name falls back to the lobby password code, which may itself be
                // empty. An empty key still differs from null, so the room is still tracked.
                if (string.IsNullOrEmpty(roomKey)) roomKey = TryGetRoomCode();
                // Stays -1 when the local player cannot be read; it is used only to leave the
                // local player out of the actor set.
                int localActor = -1;
                try {
                    localActor = so.Client.LocalPlayer != null ? so.Client.LocalPlayer.ActorNumber : -1;
                } catch {}

                bool reseed = false;
                // A new room key clears the set and records everyone already present except the
                // local player. On a stage this baseline is silent. Off a stage, reseed schedules
                // a delayed presence announcement instead of running the diff below.
                if (roomKey != _seenRoomKey) {
                    _seenRoomKey = roomKey;
                    _seenActors.Clear();
                    bool stageNow = false;
                    try { stageNow = DartBridge.IsStageLoaded(); } catch {}
                    reseed = !stageNow;
                    try {
                        foreach (var kv in room.Players) {
                            Player p = kv.Value;
                            if (p != null && p.ActorNumber != localActor) _seenActors.Add(p.ActorNumber);
                        }
                    } catch {}
                }

                bool sawNewAfterSet = false;
                // After seeding, an actor number that is added to the set for the first time means
                // someone joined since the last pass. Re-adding a known number returns false.
                if (!reseed) {
                    try {
                        foreach (var kv in room.Players) {
                            Player p = kv.Value;
                            if (p == null) continue;
                            int actor = p.ActorNumber;
                            if (actor == localActor) continue;
                            if (_seenActors.Add(actor)) sawNewAfterSet = true;
                        }
                    } catch {}
                }

                // Nothing is announced while DartNet reports a match.
                if ((reseed || sawNewAfterSet) && !IsInSet()) {
                    if (reseed) {
                        // Entering the room usually happens before the chat UI is ready;
                        // wait for it before announcing.
                        if (_pendingJoinAnnounce != null) {
                            try { StopCoroutine(_pendingJoinAnnounce); } catch {}
                        }
                        // A newer seed cancels the older wait, so at most one delayed announcement
                        // is pending.
                        _pendingJoinAnnounce = StartCoroutine(AnnounceWhenChatActive(roomKey));
                    } else {
                        AnnouncePresence();
                    }
                }

                // Recorded on every successful pass, so a join that happens during a match does
                // not trigger a late count-based announcement.
                _lastPlayerCount = playerCount;
                _wasInRoom = true;
            } catch (System.Exception e) {
                Debug.LogWarning("[DartRollbackLobby] roomInfo: " + e.Message);
            }
        }

        /// <summary>
        /// Splits on single spaces, then each field on '='. A field without exactly one '=' is
        /// skipped, and a later duplicate key overwrites an earlier one. A bad frames number leaves
        /// 0, because TryParse writes 0 on failure. Missing keys leave 0 and an empty region.
        /// </summary>
        private static void ParseRb(string val, out int frames, out string region) {
            frames = 0;
            region = "";
            if (string.IsNullOrEmpty(val)) return;
            foreach (string p in val.Split(' ')) {
                string[] kvp = p.Split('=');
                if (kvp.Length != 2) continue;
                if (kvp[0] == "frames") int.TryParse(kvp[1], out frames);
                else if (kvp[0] == "region") region = kvp[1];
            }
        }

        private static bool IsInSet() {
            try {
                // Any exception counts as not being in a match.
                return DartNet.Instance != null && DartNet.Instance.QState == "match";
            } catch { return false; }
        }

        // Wait (up to 12s) for the in-game chat to be listening, then announce
        // if still in the same room and not in a match.
        private IEnumerator AnnounceWhenChatActive(string roomKey) {
            // Checks every 0.25s of real time, at most 48 times over 12s. It goes on to announce
            // even if chat never became active, as long as the later checks pass.
            float waited = 0f;
            while (waited < 12f && !DartLobbyEvents.IsChatBoxActive()) {
                yield return new WaitForSecondsRealtime(0.25f);
                waited += 0.25f;
            }
            // Waits one more frame after chat becomes active.
            yield return null;
            _pendingJoinAnnounce = null;
            // Drops the announcement if another room was seeded meanwhile, if the room was left,
            // or if a match began.
            if (_seenRoomKey != roomKey) yield break;
            bool inRoom = false;
            try { inRoom = DartBridge.IsInPhotonRoom(); } catch {}
            if (!inRoom) yield break;
            if (IsInSet()) yield break;
            Debug.Log("[DartRollbackLobby] join announce after " + waited.ToString("0.00")
                + "s (chat active=" + DartLobbyEvents.IsChatBoxActive() + ")");
            AnnouncePresence();
            yield break;
        }

        // Presence line broadcast to the room.
        private static void AnnouncePresence() {
            try {
                // An empty nick falls back to "Player"; the frame count is the local setting, not
                // the room property.
                string nick = DartLobbyEvents.GetLocalNick();
                if (string.IsNullOrEmpty(nick)) nick = "Player";
                int frames = DartRollbackMode.ReadFrames();
                string line = nick + " is using DART rollback at " + frames
                    + " frames mod is available at rollback-mod.example";
                DartLobbyEvents.BroadcastIngameChat(line);
                Debug.Log("[DartRollbackLobby] presence announced: " + line);
            } catch (System.Exception e) {
                Debug.LogWarning("[DartRollbackLobby] AnnouncePresence: " + e.Message);
            }
        }

        // ---- create: CreateLobby and announce rollback room over chat ----
        public static void CreateLobby() { CreateLobby(true); }
        /// <summary>
        /// Does nothing without a live instance, because the flow needs a MonoBehaviour to run its
        /// coroutine.
        /// </summary>
        public static void CreateLobby(bool announce) {
            DartRollbackLobby inst = Instance;
            if (inst == null) return;
            inst.StartCoroutine(inst.CreateFlow(announce));
        }

        /// <summary>
        /// Runs over many frames: it checks the online system, republishes if already in a room,
        /// connects if needed, creates a room, waits for it, then publishes. Each failure posts one
        /// local chat line and ends the flow.
        /// </summary>
        private IEnumerator CreateFlow(bool announce) {
            GameManager gm = GameManager.Instance;
            OnlineManager om = gm != null ? gm.OnlineManager : null;
            StellarOnlineSystem ss = om != null ? om.StellarSystem : null;
            if (ss == null) { DartLobbyEvents.SendIngameChat("Rollback: not ready"); yield break; }

            // Host already sitting in a room? re-publish instead of relocating.
            if (ss.Client != null && ss.Client.CurrentRoom != null) {
                // Inside a room, only the master client republishes; any other client just gets a
                // note.
                if (ss.IsMasterClient) PublishRbProp(announce);
                else DartLobbyEvents.SendIngameChat("Already in a room (not host)");
                yield break;
            }

            // Connect first if offline.
            if (!ss.IsConnected) {
                DartLobbyEvents.SendIngameChat("Rollback: connecting online…");
                bool connectStarted = false;
                try {
                    // Looks up a parameterless ConnectOnline, public or not. Only an invoke that
                    // does not throw counts as started.
                    MethodInfo m = ss.GetType().GetMethod("ConnectOnline",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, System.Type.EmptyTypes, null);
                    if (m != null) { m.Invoke(ss, null); connectStarted = true; }
                } catch (System.Exception e) {
                    DartLobbyEvents.SendIngameChat("Rollback: connect error — " + e.Message);
                }
                if (!connectStarted) { DartLobbyEvents.SendIngameChat("Rollback: ConnectOnline not found"); yield break; }
                // Wait for the connection before CreateRoom.
                float t = 0f;
                // Checks the connection every 0.5s for up to 25s, then waits another 0.5s before
                // creating the room.
                while (t < 25f && !ss.IsConnected) { yield return new WaitForSecondsRealtime(0.5f); t += 0.5f; }
                if (!ss.IsConnected) { DartLobbyEvents.SendIngameChat("Rollback: connect timed out"); yield break; }
                yield return new WaitForSecondsRealtime(0.5f);
            }

            bool isPublic = ReadPublic();
            int maxP = ReadMaxPlayers();
            DartLobbyEvents.SendIngameChat("Rollback: creating " + (isPublic ? "public" : "private") + " lobby (" + maxP + "p)…");
            var create = new System.ValueTuple<bool, string>(false, "?");
            // The room name is "rb" plus a number from 1000 to 9998, because Unity's integer
            // Random.Range excludes the upper bound.
            try { create = DartBridge.TryCreateRoom("rb" + Random.Range(1000, 9999), isPublic, maxP); }
            catch (System.Exception e) { DartLobbyEvents.SendIngameChat("Rollback: create threw — " + e.Message); yield break; }
            if (!create.Item1) { DartLobbyEvents.SendIngameChat("Rollback: create failed — " + (create.Item2 ?? "?")); yield break; }

            // Wait for the room and IsMasterClient to update, then publish.
            float waited = 0f;
            // Waits up to 20s for the room. It publishes only if this client is master by then;
            // otherwise it ends without a message.
            while (waited < 20f && (ss.Client == null || ss.Client.CurrentRoom == null)) {
                yield return new WaitForSecondsRealtime(0.5f);
                waited += 0.5f;
            }
            if (ss.Client != null && ss.Client.CurrentRoom != null && ss.IsMasterClient) {
                yield return new WaitForSecondsRealtime(0.5f); // property set needs a moment after join
                PublishRbProp(announce);
            }
        }

        public static void TryPublishRbProp() { PublishRbProp(true); }
        /// <summary>Re-assert dart_rb without a chat line.</summary>
        public static void RepublishRbPropQuiet() { PublishRbProp(false); }

        /// <summary>
        /// Only the master client in a room writes the property; for example, 7 frames in region eu
        /// gives "frames=7 region=eu". A missing region gives "region=" with an empty value, which
        /// ParseRb reads back as an empty region.
        /// </summary>
        public static void PublishRbProp(bool announce) {
            try {
                var om = StellarManager.Instance?.OnlineSystem;
                Room room = om?.Client?.CurrentRoom;
                if (room == null || !om.IsMasterClient) return;
                int frames = DartRollbackMode.ReadFrames();
                string region = om.CurrentOnlineRegion ?? "";
                string val = "frames=" + frames + " region=" + region;
                room.SetCustomProperties(new Hashtable { { RbProp, val } });
                Debug.Log("[DartRollbackLobby] published " + RbProp + "=" + val);
                if (announce) {
                    // The code part is left out when no lobby password can be read.
                    string code = TryGetRoomCode();
                    string codeStr = string.IsNullOrEmpty(code) ? "" : " · code " + code;
                    DartLobbyEvents.BroadcastIngameChat("Rollback room created: " + frames + "f · region " + region + codeStr);
                }
            } catch (System.Exception e) {
                Debug.LogWarning("[DartRollbackLobby] publish: " + e.Message);
            }
        }

        // When dart_rb is present and auto-join is on, a guest switches rollback on.
        public static void TryReadRbProp() {
            // Runs on every pass. It only ever turns rollback on, for a guest with auto-join set,
            // and never turns it off when the property disappears or the host's frames differ.
            try {
                var om = StellarManager.Instance?.OnlineSystem;
                Room room = om?.Client?.CurrentRoom;
                if (room == null) return;
                object rb;
                if (!room.CustomProperties.TryGetValue(RbProp, out rb)) return;
                string val = rb as string;
                if (string.IsNullOrEmpty(val)) return;
                bool autoJoin = false;
                try { autoJoin = DartSettings.GetBool("dart_rb_auto_join", false); } catch {}
                // Checking Enabled first keeps repeated passes from toggling rollback back off.
                if (autoJoin && !om.IsMasterClient && !DartRollbackMode.Enabled)
                    DartRollbackMode.Toggle();
            } catch (System.Exception e) {
                Debug.LogWarning("[DartRollbackLobby] read: " + e.Message);
            }
        }

        public static void AnnounceStatus() {
            try {
                var om = StellarManager.Instance?.OnlineSystem;
                Room room = om?.Client?.CurrentRoom;
                // Replies locally when not in a room. Otherwise it broadcasts, and it compares
                // against the property the same way for host and guest.
                if (room == null) { DartLobbyEvents.SendIngameChat("Not in a room"); return; }

                int frames = DartRollbackMode.ReadFrames();
                int rtt = 0;
                try { rtt = om.Client.LoadBalancingPeer.RoundTripTime; } catch {}
                string region = om.CurrentOnlineRegion ?? "?";
                bool isHost = om.IsMasterClient;

                // Starts equal to the local value, so a room without dart_rb, or without a frames
                // field, reports symmetric.
                int confirmedFrames = frames;
                object rbRaw;
                if (room.CustomProperties.TryGetValue(RbProp, out rbRaw)) {
                    string rbVal = rbRaw as string;
                    if (rbVal != null) {
                        foreach (string part in rbVal.Split(' ')) {
                            string[] kvp = part.Split('=');
                            if (kvp.Length == 2 && kvp[0] == "frames") int.TryParse(kvp[1], out confirmedFrames);
                        }
                    }
                }
                // A local 7 against a host 8 gives "⚠ you 7f / host 8f".
                string match = (frames == confirmedFrames) ? "✓ symmetric" : "⚠ you " + frames + "f / host " + confirmedFrames + "f";

                DartLobbyEvents.BroadcastIngameChat(
                    "Rollback " + frames + "f · " + rtt + "ms · " + region + " · " + match);
            } catch (System.Exception e) {
                Debug.LogWarning("[DartRollbackLobby] announce: " + e.Message);
            }
        }

        // Live one-line rollback status summary.
        public static string GetStatusLine() {
            // Returns only the frame count when not in a room or when rollback is off; any
            // exception gives "Rollback ?f".
            try {
                var om = StellarManager.Instance?.OnlineSystem;
                Room room = om?.Client?.CurrentRoom;
                int frames = DartRollbackMode.ReadFrames();
                int rtt = 0;
                try { rtt = om?.Client?.LoadBalancingPeer?.RoundTripTime ?? 0; } catch {}
                string region = om?.CurrentOnlineRegion ?? "—";
                bool isHost = om?.IsMasterClient ?? false;

                if (room == null || !DartRollbackMode.Enabled)
                    return "Rollback " + frames + "f";

                int confirmedFrames = frames;
                object rbRaw;
                if (room.CustomProperties.TryGetValue(RbProp, out rbRaw)) {
                    string rbVal = rbRaw as string;
                    if (rbVal != null) {
                        foreach (string part in rbVal.Split(' ')) {
                            string[] kvp = part.Split('=');
                            if (kvp.Length == 2 && kvp[0] == "frames") int.TryParse(kvp[1], out confirmedFrames);
                        }
                    }
                }

                // The host gets no mark. A guest gets ✓ when its frames match the property and ⚠
                // otherwise; a guest in a room without the property shows ✓.
                string match = (frames == confirmedFrames && !isHost) ? "✓"
                    : (isHost ? "" : "⚠");
                int liveOff = DartRollbackMode.GetLiveOffset();
                // A negative live offset is treated as unavailable and left out.
                string liveStr = liveOff >= 0 ? " · live=" + liveOff + "f" : "";
                return "Rollback " + frames + "f · " + rtt +
                    "ms · " + region + liveStr + (match.Length > 0 ? " · " + match : "");
            } catch {
                return "Rollback ?f";
            }
        }

        // Extract room code via reflection on OnlineProperties.GetLobbyPassword().
        private static string TryGetRoomCode() {
            // Looks for GetLobbyPassword among public and non-public instance methods. A missing
            // manager, properties object or method, a null result, or any exception yields an
            // empty string.
            try {
                OnlineManager om = GameManager.Instance?.OnlineManager;
                if (om == null) return "";
                OnlineProperties props = om.Properties;
                if (props == null) return "";
                MethodInfo mi = props.GetType().GetMethod("GetLobbyPassword",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (mi != null) return mi.Invoke(props, null) as string ?? "";
                return "";
            } catch { return ""; }
        }

        // Is dart_rb present on the photon room I'm connected to right now?
        public static bool IsInRollbackRoom() {
            try {
                Room room = StellarManager.Instance?.OnlineSystem?.Client?.CurrentRoom;
                if (room == null) return false;
                // The key's presence alone decides, whatever its value.
                return room.CustomProperties.ContainsKey(RbProp);
            } catch { return false; }
        }
    }
}
