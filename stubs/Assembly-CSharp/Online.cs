// Stands in for the game's matchmaking (Assembly-CSharp.dll, global namespace): it creates, joins and
// leaves the game's online lobbies (Photon rooms) and reports each result through StellarEvents as
// the game's flow does, JoinedPhotonRoom and then LobbyCreationResult or LobbyJoinResult. While in a
// lobby the room's Quantum session runs, the online character select shows its READY button, the
// local player is the one local player, the game context is online, and the main menu (if loaded)
// is on the map pick (the online level select) with the chat box hidden; leaving goes back to the
// menu's first screen.
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

public class MatchmakingSystem : IMatchmakingCallbacks
{
    readonly StellarOnlineSystem _online;
    bool _creating;
    GameObject _session, _characterSelect, _levelSelect;

    public MatchmakingSystem(StellarOnlineSystem online)
    {
        _online = online;
        online.Client.AddCallbackTarget(this);
    }

    public void CreateLobby(string roomName, string password, bool publicLobby, int maxPlayers, Hashtable customRoomProperties, string[] maps, bool platformLobby)
    {
        _creating = true;
        // How the lobby is listed: a custom lobby (type 1), its owner, its size, and whether it shows.
        var properties = new Hashtable(customRoomProperties)
        {
            ["lt"] = 1, ["on"] = _online.Client.LocalPlayer.NickName, ["mpa"] = maxPlayers, ["lvi"] = publicLobby,
        };
        if (!_online.Client.OpCreateRoom(roomName, maxPlayers, properties)) OnCreateRoomFailed(0, "Not connected");
    }

    /// <summary>Joins the room; a room in another region is joined from that region's master server.</summary>
    public void JoinLobbyWithPhotonRoomID(string roomID, string region, bool platformLobby)
    {
        _creating = false;
        if (!string.IsNullOrEmpty(region) && region != _online.Client.CloudRegion)
        {
            _online.CurrentOnlineRegion = region;
            _online.Client.ConnectToRegionMaster(region);
        }
        if (!_online.Client.OpJoinRoom(roomID)) OnJoinRoomFailed(0, "Not connected");
    }

    public void LeaveLobby() { _online.Client.OpLeaveRoom(); }

    public void OnCreatedRoom() { }

    public void OnCreateRoomFailed(short returnCode, string message)
    {
        StellarEvents.JoinedPhotonRoom?.Invoke(false, message);
        StellarEvents.LobbyCreationResult?.Invoke(false);
    }

    public void OnJoinRoomFailed(short returnCode, string message)
    {
        StellarEvents.JoinedPhotonRoom?.Invoke(false, message);
        StellarEvents.LobbyJoinResult?.Invoke(false, returnCode == ErrorCode.GameFull ? "ErrorLobbyFull" : "ErrorLobbyUnavailable");
    }

    public void OnJoinedRoom()
    {
        _session = new GameObject("QuantumRunner");
        Object.DontDestroyOnLoad(_session);
        _session.AddComponent<QuantumRunner>().Session = new Photon.Deterministic.DeterministicSession(DeterministicSessionConfigAsset.Instance.Config);
        _characterSelect = new GameObject("CharacterSelectOnline");
        var menu = _characterSelect.AddComponent<CharacterSelectReadyMenu>();
        menu.ReadySelection = new GameObject("ReadySelection");
        menu.ReadySelection.transform.SetParent(_characterSelect.transform);
        var gm = GameManager.Instance;
        gm.SetDefaultLocalPlayer(true);
        gm.DataManager.GameContext = GameContext.Online;
        if (gm.UIManager.MainMenu != null)
        {
            var levelSelect = (_levelSelect = new GameObject("LevelSelectOnline")).AddComponent<LevelSelectOnline>();
            levelSelect.ScreenActive = true;
            gm.UIManager.MainMenu.CurrentScreenID = "LevelSelectOnline";
            gm.UIManager.MainMenu.currentScreen = levelSelect;
            gm.UIManager.ChatBoxManager.gameObject.SetActive(false);
        }
        StellarEvents.JoinedPhotonRoom?.Invoke(true, "");
        if (_creating) StellarEvents.LobbyCreationResult?.Invoke(true);
        else StellarEvents.LobbyJoinResult?.Invoke(true, "");
    }

    public void OnLeftRoom()
    {
        Object.Destroy(_session);
        Object.Destroy(_characterSelect);
        Object.Destroy(_levelSelect);
        if (GameManager.Instance.UIManager.MainMenu != null) GameManager.Instance.UIManager.MainMenu.CurrentScreenID = MainMenu.FirstScreenID;
    }
}
