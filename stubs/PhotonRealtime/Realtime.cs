// Stands in for Photon Realtime (PhotonRealtime.dll: Photon.Realtime and ExitGames.Client.Photon),
// the game's online rooms and lobbies. Nothing connects here: a client stays in PeerCreated with no
// room, and callback targets are only registered.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's property table: a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, ConnectedToMasterServer, JoinedLobby }

    public interface ILobbyCallbacks
    {
        void OnJoinedLobby();
        void OnLeftLobby();
        void OnRoomListUpdate(List<RoomInfo> roomList);
        void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics);
    }

    public class TypedLobby { }
    public class TypedLobbyInfo : TypedLobby { }

    public class Player
    {
        public int ActorNumber { get; set; }
        public string NickName { get; set; }
        public bool IsLocal { get; set; }
        public bool IsMasterClient { get; set; }
    }

    public class RoomInfo
    {
        public string Name { get; set; }
        public bool IsOpen { get; set; } = true;
        public int MaxPlayers { get; set; }
        public int PlayerCount { get; set; }
        public bool RemovedFromList { get; set; }
        public Hashtable CustomProperties { get; set; } = new Hashtable();
    }

    public class Room : RoomInfo
    {
        public int MasterClientId { get; set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        /// <summary>Merges <paramref name="propertiesToSet"/> into the room's properties.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public class LoadBalancingPeer
    {
        public int RoundTripTime { get; set; }
    }

    public class LoadBalancingClient
    {
        readonly List<object> _callbackTargets = new List<object>();

        public ClientState State { get; set; } = ClientState.PeerCreated;
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        public Player LocalPlayer { get; } = new Player { IsLocal = true, ActorNumber = -1 };
        public Room CurrentRoom { get; set; }

        public void AddCallbackTarget(object target) { if (!_callbackTargets.Contains(target)) _callbackTargets.Add(target); }
        public void RemoveCallbackTarget(object target) => _callbackTargets.Remove(target);
    }
}
