/*
 * Keeps a table of lobby rooms, keyed by room name, in step with the room-list updates Photon
 * pushes to an attached LoadBalancingClient, and hands the table out split into quick, ranked and
 * custom lists. EnsureAttached registers this object as a callback target, detaching from any
 * earlier client first. After that, OnRoomListUpdate merges each batch, parsing the game's custom
 * room properties into a Room value. Joining or leaving a lobby, or calling ResetRegion, empties
 * the table. Readers can poll Version and LastUpdateTime cheaply and rebuild only when they move.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace Dart.Runtime
{
    /// <summary>
    /// A live, push-updated copy of the Photon lobby room list.
    ///
    /// We register as an ILobbyCallbacks listener on the running LoadBalancingClient.
    /// Photon pushes OnRoomListUpdate deltas, which we fold into our own small room
    /// table keyed by room name.
    ///
    /// Version bumps only on a change (new or updated room, or removal) so the
    /// renderer can rebuild its text on change rather than per-frame.
    /// </summary>
    internal sealed class DartLobbyLive : Photon.Realtime.ILobbyCallbacks
    {
        /// <summary>
        /// One room as parsed from a RoomInfo. It is a plain value copied into the table and into
        /// the snapshot lists, so editing a copy never changes the table.
        /// </summary>
        public struct Room
        {
            public string Id, Host, Region;
            public int Count, Max;
            public int LobbyType;   // the game's lt value
            public bool Private, IsOpen;
            public bool MatchActive;   // someone in it already launched the match ("ma")
            public bool MaKnown;       // true only when the "ma" property was present
            public int MatchStage;     // "ms" room property
        }

        /// <summary>
        /// Maps room name to parsed room. A later update for the same name overwrites the entry.
        /// </summary>
        private readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>(64);
        /// <summary>
        /// Null means not attached. The client is cast back to LoadBalancingClient wherever it is
        /// used.
        /// </summary>
        private object _client;            // attached LoadBalancingClient
        private string _region = "";
        public int Version { get; private set; }
        /// <summary>
        /// Starts at -999 so it reads as long past until the first batch arrives.
        /// </summary>
        public float LastUpdateTime { get; private set; } = -999f;
        public string Region { get { return _region; } }
        public bool Attached { get { return _client != null; } }

        // ---- attach / detach ----

        public void EnsureAttached(LoadBalancingClient client, string region)
        {
            // The region is stored before the null and same-client checks, so it changes even when
            // the attachment does not.
            _region = region ?? "";
            if (client == null) return;
            if (ReferenceEquals(client, _client)) return;
            // Detaching first keeps this object registered on at most one client at a time.
            Detach();
            // If AddCallbackTarget throws, the object stays unattached rather than holding a
            // client it is not registered on.
            try { client.AddCallbackTarget(this); _client = client; }
            catch { _client = null; }
        }

        public void Detach()
        {
            var c = _client as LoadBalancingClient;
            // Failures while unregistering are ignored, and the reference is dropped either way.
            if (c != null) { try { c.RemoveCallbackTarget(this); } catch { } }
            _client = null;
        }

        /// <summary>Region change: the new region's rooms are disjoint, so drop the table.</summary>
        public void ResetRegion(string region)
        {
            _region = region ?? "";
            // Version only moves when there was something to clear, so repeated calls on an empty
            // table trigger no rebuild.
            if (_rooms.Count > 0) { _rooms.Clear(); Version++; }
        }

        /// <summary>
        /// True only when the attached client is actually sitting in a lobby.
        /// </summary>
        public bool InLobby
        {
            get
            {
                var c = _client as LoadBalancingClient;
                try { return c != null && c.State == ClientState.JoinedLobby; }
                catch { return false; }
            }
        }

        // ---- ILobbyCallbacks ----

        public void OnJoinedLobby()
        {
            // Entering the lobby resets the table; the server sends a fresh list.
            if (_rooms.Count > 0) { _rooms.Clear(); Version++; }
        }
        /// <summary>
        /// Same rule as OnJoinedLobby: the table is cleared and Version bumped only if it held
        /// rooms.
        /// </summary>
        public void OnLeftLobby() { if (_rooms.Count > 0) { _rooms.Clear(); Version++; } }

        public void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics) { }

        public void OnRoomListUpdate(List<RoomInfo> roomList)
        {
            if (roomList == null) return;
            bool changed = false;
            for (int i = 0; i < roomList.Count; i++)
            {
                RoomInfo ri = roomList[i];
                // Entries without a name are skipped, since the name is the table key.
                if (ri == null || string.IsNullOrEmpty(ri.Name)) continue;
                if (ri.RemovedFromList)
                {
                    // A removal for a room that is not in the table does not mark the batch as
                    // changed.
                    if (_rooms.Remove(ri.Name)) changed = true;
                    continue;
                }
                Room r = Parse(ri, _region);
                // Any non-removed entry counts as a change, even if its parsed values equal what
                // was stored.
                _rooms[ri.Name] = r;
                changed = true;
            }
            LastUpdateTime = SafeTime();
            // Version bumps on deltas. LastUpdateTime advances on EVERY server batch,
            // so the renderer can tell a fresh (possibly empty) list from no news.
            if (changed) Version++;
        }

        private static float SafeTime()
        {
            try { return UnityEngine.Time.unscaledTime; } catch { return 0f; }
        }

        private static Room Parse(RoomInfo ri, string region)
        {
            int lt = 0;
            int mpa = ri.MaxPlayers;     // overridden by the game's "mpa" property when present
            int ms = 0;                 // "ms" property
            string on = "";
            bool vi = false, ma = false, msKnown = false;
            Hashtable props = ri.CustomProperties;
            try
            {
                if (props != null)
                {
                    // All reads share one try block. A value that fails to convert therefore
                    // leaves itself and every later property at its default, while earlier ones
                    // keep their parsed values. Example: "lt"=3 with an unconvertible "mpa" gives
                    // LobbyType 3, Max from MaxPlayers, an empty Host and Private false.
                    if (props.ContainsKey("lt") && props["lt"] != null) lt = Convert.ToInt32(props["lt"]);
                    if (props.ContainsKey("mpa") && props["mpa"] != null) mpa = Convert.ToInt32(props["mpa"]);
                    if (props.ContainsKey("on") && props["on"] != null) on = props["on"].ToString();
                    if (props.ContainsKey("lvi") && props["lvi"] != null) vi = !Convert.ToBoolean(props["lvi"]); // "lvi"=false => invite-only => private
                    if (props.ContainsKey("ma") && props["ma"] != null) { ma = Convert.ToBoolean(props["ma"]); msKnown = true; }
                                                            // "ma"=true => a match already started
                    if (props.ContainsKey("ms") && props["ms"] != null) ms = Convert.ToInt32(props["ms"]);
                }
            }
            catch { }
            return new Room
            {
                Id = ri.Name, Host = on, Region = region,
                Count = ri.PlayerCount, Max = mpa,
                LobbyType = lt, Private = vi, IsOpen = ri.IsOpen,
                MatchActive = ma, MaKnown = msKnown, MatchStage = ms,
            };
        }

        // Bucketing: lt==5 is ranked; 2, 3, 4 and 6 are quick modes; everything
        // else is listed as custom.
        private static bool IsRanked(int lt) { return lt == 5; }
        private static bool IsQuick(int lt) { return lt == 2 || lt == 3 || lt == 4 || lt == 6; }

        /// <summary>Routes one room to its list.</summary>
        private static void Bucket(Room r, List<Room> quick, List<Room> ranked, List<Room> custom)
        {
            // Ranked is tested first, and each room lands in exactly one list. Example: lt 3 goes
            // to quick, lt 5 to ranked, and a room without "lt" (parsed as 0) to custom.
            if (IsRanked(r.LobbyType)) ranked.Add(r);
            else if (IsQuick(r.LobbyType)) quick.Add(r);
            else custom.Add(r);
        }

        /// <summary>
        /// Clears the three lists and fills them from the current room table.
        /// </summary>
        public void Snapshot(List<Room> quick, List<Room> ranked, List<Room> custom)
        {
            // Clearing first makes each call a full replacement of the caller's reused lists. No
            // ordering is applied here.
            quick.Clear(); ranked.Clear(); custom.Clear();
            foreach (var kv in _rooms) Bucket(kv.Value, quick, ranked, custom);
        }

        /// <summary>Appends the table to lists the caller already prepared.</summary>
        public void SnapshotAppend(List<Room> quick, List<Room> ranked, List<Room> custom)
        {
            // Nothing is cleared, so calling this twice without clearing adds every room twice.
            foreach (var kv in _rooms) Bucket(kv.Value, quick, ranked, custom);
        }
    }
}
