// Stands in for Photon Realtime (PhotonRealtime.dll: Photon.Realtime and ExitGames.Client.Photon),
// the game's online rooms and lobbies, and for Photon's servers (Cloud): each region's rooms, held
// in this process with their players and properties. A client connects to a region's master server
// and lobby (it is sent that region's room list), creates, joins and leaves rooms there and is told
// when others enter, leave or raise an event; as with Photon, what it is told reaches its callback
// targets when the game calls Service. Nothing goes over a network: the other players and their
// rooms come from the host program's typed input, and the peer's figures are values it sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's property table: a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(IDictionary<object, object> d) : base(d) { }

        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }

    /// <summary>An event raised in a room: its code, its content and the sender's actor number.</summary>
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }
}

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, Disconnected, ConnectedToMasterServer, JoinedLobby, Joined }

    public static class ErrorCode
    {
        public const short Ok = 0, GameDoesNotExist = 32758, GameFull = 32765, GameIdAlreadyExists = 32766;
    }

    public interface ILobbyCallbacks
    {
        void OnJoinedLobby();
        void OnLeftLobby();
        void OnRoomListUpdate(List<RoomInfo> roomList);
        void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics);
    }

    public interface IMatchmakingCallbacks
    {
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
    }

    public class TypedLobby { }
    public class TypedLobbyInfo : TypedLobby { }

    public class Player
    {
        public Player(string nickName, bool isLocal) { NickName = nickName; IsLocal = isLocal; }

        public int ActorNumber { get; internal set; } = -1;
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public Room RoomReference { get; internal set; }
        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Merges <paramref name="propertiesToSet"/> into the player's properties.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    /// <summary>A room as a lobby's room list shows it.</summary>
    public class RoomInfo
    {
        public string Name { get; set; }
        public bool IsOpen { get; set; } = true;
        public int MaxPlayers { get; set; }
        public int PlayerCount { get; set; }
        public bool RemovedFromList { get; set; }
        public Hashtable CustomProperties { get; set; } = new Hashtable();
    }

    /// <summary>A room on the servers: its players by actor number; the first one in is the master
    /// client until they leave, then the lowest actor number left.</summary>
    public class Room : RoomInfo
    {
        int _lastActor;
        internal string Region;

        public int MasterClientId { get; private set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public new int PlayerCount => Players.Count;

        /// <summary>Merges <paramref name="propertiesToSet"/> into the room's properties; the lobby sees the change.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            Cloud.Listed(this);
            return true;
        }

        internal void Add(Player p)
        {
            p.ActorNumber = ++_lastActor;
            p.RoomReference = this;
            Players[p.ActorNumber] = p;
            if (Players.Count == 1) MasterClientId = p.ActorNumber;
        }

        internal void Remove(Player p)
        {
            Players.Remove(p.ActorNumber);
            if (MasterClientId == p.ActorNumber && Players.Count > 0) MasterClientId = Players.Keys.Min();
            p.RoomReference = null;
            p.ActorNumber = -1;
        }
    }

    /// <summary>The connection's figures: round-trip time and its variance in ms, and the count of
    /// reliable commands sent again.</summary>
    public class LoadBalancingPeer
    {
        public int RoundTripTime { get; set; }
        public int RoundTripTimeVariance { get; set; }
        public int ResentReliableCommands { get; set; }
    }

    public class LoadBalancingClient
    {
        readonly List<object> _callbackTargets = new List<object>();
        readonly List<Action> _incoming = new List<Action>();

        public ClientState State { get; private set; } = ClientState.PeerCreated;
        public string CloudRegion { get; private set; }
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        public Player LocalPlayer { get; } = new Player(null, true);
        public Room CurrentRoom { get; private set; }
        public event Action<EventData> EventReceived;

        public void AddCallbackTarget(object target) { if (!_callbackTargets.Contains(target)) _callbackTargets.Add(target); }
        public void RemoveCallbackTarget(object target) => _callbackTargets.Remove(target);
        internal void Call<T>(Action<T> callback) => _incoming.Add(() => { foreach (var t in _callbackTargets.OfType<T>().ToList()) callback(t); });
        internal void Receive(EventData e) => _incoming.Add(() => EventReceived?.Invoke(e));

        /// <summary>Dispatches what arrived since the last call to the callback targets and EventReceived.</summary>
        public void Service()
        {
            var arrived = _incoming.ToArray();
            _incoming.Clear();
            foreach (var a in arrived) a();
        }

        /// <summary>Connects to the region's master server (leaving the current one) and joins its lobby.</summary>
        public bool ConnectToRegionMaster(string region)
        {
            Disconnect();
            CloudRegion = region;
            Cloud.Clients.Add(this);
            State = ClientState.ConnectedToMasterServer;
            JoinLobby();
            return true;
        }

        public void Disconnect()
        {
            LeaveRoom();
            Cloud.Clients.Remove(this);
            if (State != ClientState.PeerCreated) State = ClientState.Disconnected;
        }

        // On the master server the client sits in the lobby, which sends the region's room list.
        void JoinLobby()
        {
            State = ClientState.JoinedLobby;
            Call<ILobbyCallbacks>(c => c.OnJoinedLobby());
            RoomListUpdate(Cloud.Rooms(CloudRegion));
        }

        internal void RoomListUpdate(List<RoomInfo> rooms) => Call<ILobbyCallbacks>(c => c.OnRoomListUpdate(rooms));

        public bool OpCreateRoom(string roomName, int maxPlayers, Hashtable customRoomProperties)
        {
            if (State != ClientState.JoinedLobby) return false;
            if (Cloud.Find(CloudRegion, roomName) != null)
            {
                Call<IMatchmakingCallbacks>(c => c.OnCreateRoomFailed(ErrorCode.GameIdAlreadyExists, "A game with the specified id already exists."));
                return true;
            }
            Room room = Cloud.Create(CloudRegion, roomName, maxPlayers, customRoomProperties);
            Call<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
            Enter(room);
            return true;
        }

        public bool OpJoinRoom(string roomName)
        {
            if (State != ClientState.JoinedLobby) return false;
            Room room = Cloud.Find(CloudRegion, roomName);
            short code = room == null ? ErrorCode.GameDoesNotExist : room.PlayerCount >= room.MaxPlayers ? ErrorCode.GameFull : ErrorCode.Ok;
            if (code != ErrorCode.Ok) Call<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed(code, code == ErrorCode.GameFull ? "Game full" : "Game does not exist"));
            else Enter(room);
            return true;
        }

        void Enter(Room room)
        {
            CurrentRoom = room;
            State = ClientState.Joined;
            Cloud.Enter(room, LocalPlayer);
            Call<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
        }

        /// <summary>Leaves the room and goes back to the region's lobby.</summary>
        public bool OpLeaveRoom()
        {
            if (!LeaveRoom()) return false;
            JoinLobby();
            return true;
        }

        bool LeaveRoom()
        {
            Room room = CurrentRoom;
            if (room == null) return false;
            CurrentRoom = null;
            Cloud.Exit(room, LocalPlayer);
            Call<IMatchmakingCallbacks>(c => c.OnLeftRoom());
            return true;
        }
    }

    /// <summary>Stands in for Photon's servers; not a Photon API. Holds each region's rooms and the
    /// connected clients. The host program adds other players' rooms, moves other players in and out
    /// of the room a client is in, makes them raise events there and sets the clients' peer figures.</summary>
    public static class Cloud
    {
        static readonly List<Room> s_rooms = new List<Room>();
        internal static readonly List<LoadBalancingClient> Clients = new List<LoadBalancingClient>();

        internal static Room Find(string region, string name) => s_rooms.FirstOrDefault(r => r.Region == region && r.Name == name);
        internal static List<RoomInfo> Rooms(string region) => s_rooms.Where(r => r.Region == region).Select(Info).ToList();
        static RoomInfo Info(Room r) => new RoomInfo
        {
            Name = r.Name, IsOpen = r.IsOpen, MaxPlayers = r.MaxPlayers, PlayerCount = r.PlayerCount,
            RemovedFromList = !s_rooms.Contains(r), CustomProperties = new Hashtable(r.CustomProperties),
        };

        internal static Room Create(string region, string name, int maxPlayers, Hashtable properties)
        {
            var room = new Room { Name = name, Region = region, MaxPlayers = maxPlayers, CustomProperties = new Hashtable(properties) };
            s_rooms.Add(room);
            return room;
        }

        // The clients in the lobby of the room's region are sent the room's new state (or its removal).
        internal static void Listed(Room room)
        {
            var update = new List<RoomInfo> { Info(room) };
            foreach (var c in Clients.ToList())
                if (c.State == ClientState.JoinedLobby && c.CloudRegion == room.Region) c.RoomListUpdate(update);
        }

        static IEnumerable<LoadBalancingClient> In(Room room) => Clients.Where(c => c.CurrentRoom == room).ToList();

        internal static void Enter(Room room, Player p)
        {
            room.Add(p);
            foreach (var c in In(room)) if (c.LocalPlayer != p) c.Call<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(p));
            Listed(room);
        }

        // The last player out closes the room.
        internal static void Exit(Room room, Player p)
        {
            room.Remove(p);
            if (room.PlayerCount == 0) s_rooms.Remove(room);
            foreach (var c in In(room)) c.Call<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(p));
            Listed(room);
        }

        // Typed values: whole numbers and true/false become numbers and booleans, as the game sets them.
        static Hashtable Properties(string[] keyValues)
        {
            var h = new Hashtable();
            foreach (string kv in keyValues)
            {
                int eq = kv.IndexOf('=');
                if (eq <= 0) throw new ArgumentException("not key=value: " + kv);
                string v = kv.Substring(eq + 1);
                h[kv.Substring(0, eq)] = int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : bool.TryParse(v, out bool b) ? (object)b : v;
            }
            return h;
        }

        /// <summary>Another player's room in a region's lobby: <paramref name="players"/> is their count or their
        /// nicknames separated by commas; the first of them is the room's master client.</summary>
        public static void AddRoom(string name, string region, string players, int maxPlayers, string[] properties)
        {
            if (Find(region, name) != null) throw new ArgumentException("room " + name + " already exists in " + region);
            string[] nicks = int.TryParse(players, out int n) ? new string[n] : players.Split(',');
            if (nicks.Length == 0) throw new ArgumentException("a room has at least one player");
            Room room = Create(region, name, maxPlayers, Properties(properties));
            foreach (string nick in nicks) room.Add(new Player(nick, false));
            Listed(room);
        }

        static Room Current() => Clients.FirstOrDefault(c => c.CurrentRoom != null)?.CurrentRoom
            ?? throw new InvalidOperationException("not in a room");
        static Player Other(string nickName) => Current().Players.Values.FirstOrDefault(p => !p.IsLocal && p.NickName == nickName)
            ?? throw new ArgumentException("no player " + nickName + " in the room");

        /// <summary>Another player enters the room the local client is in, with their properties.</summary>
        public static void Join(string nickName, string[] properties)
        {
            var p = new Player(nickName, false);
            p.SetCustomProperties(Properties(properties));
            Enter(Current(), p);
        }

        public static void Leave(string nickName) => Exit(Current(), Other(nickName));

        /// <summary>Another player in the local client's room raises an event to everyone there.</summary>
        public static void RaiseEvent(string nickName, byte code, object content)
        {
            Player p = Other(nickName);
            foreach (var c in In(p.RoomReference)) c.Receive(new EventData { Code = code, CustomData = content, Sender = p.ActorNumber });
        }

        /// <summary>Sets the connected clients' peer figures.</summary>
        public static void Peer(int roundTripTime, int variance, int resentReliableCommands)
        {
            foreach (var c in Clients)
            {
                c.LoadBalancingPeer.RoundTripTime = roundTripTime;
                c.LoadBalancingPeer.RoundTripTimeVariance = variance;
                c.LoadBalancingPeer.ResentReliableCommands = resentReliableCommands;
            }
        }
    }
}
