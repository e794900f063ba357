// Stands in for the game's own managers and systems (Assembly-CSharp.dll, global namespace): the
// GameManager and StellarManager singletons and what hangs off them. They hold data; no simulation
// runs (commands sent into a session only set the frame's data), and online is the Photon stand-in's
// rooms in this process. The first scene creates both singletons (GameScenes in Scenes.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Deterministic;
using Photon.Realtime;
using Quantum;
using Steamworks;
using UnityEngine;

/// <summary>
/// Both singletons publish themselves through a static Instance set in Awake, and much of the rest
/// reaches its peers through those fields, so StellarManager must have woken before
/// SaveManager.Save runs, since Save hands the JSON of SaveData to
/// StellarManager.Instance.PlatformSystem.SaveSystem, whose worker thread writes the file and
/// raises StellarPlatformEvents.SaveDataSaved from that thread. SceneLoader loads the scene named
/// by the stage HashString's Value. GameManager's OnlineManager builds its own StellarOnlineSystem,
/// separate from StellarManager.OnlineSystem, and only the latter's client is serviced each
/// LateUpdate; chat arriving on either client reaches the one static OnlineManager.MessageSent.
/// </summary>
public class GameManager : MonoBehaviour
{
    public static GameManager Instance;

    public DataManager DataManager = new DataManager();
    public OnlineManager OnlineManager = new OnlineManager();
    public SaveManager SaveManager = new SaveManager();
    public SceneLoader SceneLoader = new SceneLoader();
    public SimulationManager SimulationManager = new SimulationManager();
    public StellarManager Stellar;
    public UIManager UIManager;

    void Awake() { Instance = this; }

    /// <summary>Makes the first player the only local one.</summary>
    public void SetDefaultLocalPlayer(bool online)
    {
        var players = DataManager.StellarSystem.LocalPlayers;
        if (players.Count > 1) players.RemoveRange(1, players.Count - 1);
        if (players.Count == 0) players.Add(new StellarPlayer());
    }
}

public class StellarPlayer { }
public class CharacterSpawnData { }

public static class GameModeID
{
    public static readonly HashString Training = new HashString("Training");
}

public static class StageID
{
    public static readonly HashString Metro = new HashString("Metro");
    public static readonly HashString Genetics = new HashString("Genetics");
    public static readonly HashString Casino = new HashString("Casino");
    public static readonly HashString Museum = new HashString("Museum");
    public static readonly HashString SSRoyale = new HashString("SSRoyale");
    public static readonly HashString SwiftPeaks = new HashString("SwiftPeaks");
    public static readonly HashString Forest = new HashString("Forest");
    public static readonly HashString Moon = new HashString("Moon");
}

/// <summary>Takes level requests; the stage scene itself is loaded by the host (StubHost.LoadScene).</summary>
public class SceneLoader
{
    List<StellarPlayer> _players;
    List<CharacterSpawnData> _spawnData;

    public HashString CurrentStageID { get; internal set; }
    public string CurrentLayoutID { get; internal set; }
    public HashString CurrentGameMode { get; internal set; }

    public void LoadLevel(List<StellarPlayer> players, List<CharacterSpawnData> spawnData, HashString stageID, string layoutID, HashString gameMode)
    {
        _players = players; _spawnData = spawnData;
        CurrentStageID = stageID; CurrentLayoutID = layoutID; CurrentGameMode = gameMode;
        UnityEngine.SceneManagement.SceneManager.LoadScene(stageID.Value);
    }

    public void RestartCurrentLevel()
    {
        if (CurrentStageID.Value != null) LoadLevel(_players, _spawnData, CurrentStageID, CurrentLayoutID, CurrentGameMode);
    }
}

// ── save data ──
public static class StellarPlatformEvents
{
    public delegate void OnSaveDataSaved(bool success);
    public static event OnSaveDataSaved SaveDataSaved;

    internal static void RaiseSaveDataSaved(bool success) => SaveDataSaved?.Invoke(success);
}

[Serializable]
public struct BestLevelLapTime
{
    public HashString StageID;
    public string LayoutID;
    public float BestTime;
}

[Serializable]
public class SaveData
{
    public List<BestLevelLapTime> BestStageLapTimes = new List<BestLevelLapTime>();
    public bool ClosedCorrectly;
    public bool IsDetailedRopeEffectEnabled = true;
    public string OnlineRegion;
}

public class SaveManager
{
    public SaveData Data = new SaveData();

    /// <summary>Keeps <paramref name="time"/> as the stage layout's best lap unless a faster one is kept, then saves.</summary>
    public void SetBestLapTime(HashString stageID, string layoutID, float time)
    {
        int i = Data.BestStageLapTimes.FindIndex(b => b.StageID.Hash == stageID.Hash && b.LayoutID == layoutID);
        if (i >= 0 && Data.BestStageLapTimes[i].BestTime > 0f && Data.BestStageLapTimes[i].BestTime <= time) return;
        var best = new BestLevelLapTime { StageID = stageID, LayoutID = layoutID, BestTime = time };
        if (i >= 0) Data.BestStageLapTimes[i] = best; else Data.BestStageLapTimes.Add(best);
        Save();
    }

    static string FilePath => Path.Combine(Application.persistentDataPath.Replace("_", ""), "SaveData");

    /// <summary>Reads the SaveData file in the persistent data folder into <see cref="Data"/>, as the game does at start.</summary>
    public void Load()
    {
        if (File.Exists(FilePath)) JsonUtility.FromJsonOverwrite(File.ReadAllText(FilePath), Data);
    }

    /// <summary>Hands <see cref="Data"/> to the platform's save system for the SaveData file.</summary>
    public void Save()
    {
        StellarManager.Instance.PlatformSystem.SaveSystem.Write(FilePath, JsonUtility.ToJson(Data));
    }
}

// ── data ──
public enum GameContext { Offline, Online }
public enum TransitionContext { None, RoomToCharacterSelect, MatchReviewToCharacterSelect }

public class DataManager
{
    public GameContext GameContext;
    public TransitionContext TransitionContext;
    public StellarDataSystem StellarSystem { get; } = new StellarDataSystem();
}

public struct MatchData
{
    public HashString StageID;
    public string StageLayout;
}

public class StellarDataSystem
{
    public MatchData MatchData;
    public List<StellarPlayer> LocalPlayers = new List<StellarPlayer>();
    public bool PlayerIsSpectator { get; private set; }

    public void SetPlayerSpectatorState(bool spectator) { PlayerIsSpectator = spectator; }
}

public class StageLayout
{
    public string LayoutID;
}

public class StageData : ScriptableObject
{
    public HashString StageID;
    public List<StageLayout> Layouts = new List<StageLayout>();
}

public class StagesData
{
    public List<StageData> Stages = new List<StageData>();

    public StageData GetStageData(HashString stageID) => Stages.Find(s => s.StageID.Hash == stageID.Hash);
}

public class StellarData
{
    public StagesData StagesData = new StagesData();
    public int DefaultInputDelay;
}

// ── simulation ──
public class SimulationManager
{
    public StellarSimulationSystem StellarSystem = new StellarSimulationSystem();
}

public class StellarCharacterData
{
    public PlayerRef PlayerRef;
    public EntityView EntityView;
    public StellarCharacterManager StellarCharacterManager;
}

public class StellarCharacterManager : MonoBehaviour { }

public class PlayerSimulationData
{
    public bool LocalPlayer;
    public List<StellarCharacterData> Characters = new List<StellarCharacterData>();
}

public class StellarSimulationSystem
{
    public EntityViewUpdater EntityViewUpdater;
    public List<PlayerSimulationData> CurrentPlayers = new List<PlayerSimulationData>();

    /// <summary>The newest predicted and verified frames of the running session; null while none runs.</summary>
    public Frame PredictedFrame { get; set; }
    public Frame VerifiedFrame { get; set; }

    /// <summary>Sends a command into the running session: it is logged, and the commands that set
    /// data run on the predicted frame. Without a session it goes nowhere.</summary>
    public void SendCommand(DeterministicCommand command)
    {
        Debug.Log("[StellarSimulationSystem] SendCommand " + command.GetType().Name);
        if (PredictedFrame == null) return;
        switch (command)
        {
            case CommandApplyPosition c: c.Execute(PredictedFrame); break;
            case CommandClearSpeedBoost c: c.Execute(PredictedFrame); break;
            case CommandAddSpeedBoost c: c.Execute(PredictedFrame); break;
            case CommandEquipItem c: c.Execute(PredictedFrame); break;
            case CommandForceReloadStateMachine c: c.Execute(PredictedFrame); break;
        }
    }

    public StellarCharacterData GetCharacter(EntityRef entity)
    {
        foreach (var player in CurrentPlayers)
            foreach (var character in player.Characters)
                if (character.EntityView != null && character.EntityView.EntityRef.Equals(entity)) return character;
        return null;
    }

    public bool IsLocalPlayer(PlayerRef player)
        => CurrentPlayers.Exists(p => p.LocalPlayer && p.Characters.Exists(c => c.PlayerRef.Equals(player)));
}

public class StellarCameraSystem
{
    public Camera Camera;
    public Cinemachine.CinemachineBrain CinemachineBrain;
    public Camera StageCamera;
}

public class StellarGameModeSystem
{
    public HashString CurrentGameMode;

    public void ClearCurrentGameMode() { CurrentGameMode = default(HashString); }
}

public class StellarSaveSystem
{
    volatile bool saving;

    /// <summary>Writes the file on a worker thread; saving is set until the write ends, then SaveDataSaved is raised.</summary>
    internal void Write(string path, string text)
    {
        saving = true;
        System.Threading.Tasks.Task.Run(() =>
        {
            bool ok = true;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }
            catch (IOException) { ok = false; }
            saving = false;
            StellarPlatformEvents.RaiseSaveDataSaved(ok);
        });
    }
}

public class StellarPlatformSystem
{
    public StellarSaveSystem SaveSystem = new StellarSaveSystem();
}

public class StellarManager : MonoBehaviour
{
    public static StellarManager Instance;

    public StellarData Data = new StellarData();
    public StellarDataSystem DataSystem = new StellarDataSystem();
    public StellarSimulationSystem SimulationSystem = new StellarSimulationSystem();
    public StellarCameraSystem CameraSystem = new StellarCameraSystem();
    public StellarGameModeSystem GameModeSystem = new StellarGameModeSystem();
    public StellarInputSystem InputSystem;
    public StellarOnlineSystem OnlineSystem = new StellarOnlineSystem();
    public StellarPlatformSystem PlatformSystem = new StellarPlatformSystem();

    void Awake() { Instance = this; }

    // The online system's Photon client dispatches what arrived this frame.
    void LateUpdate() { OnlineSystem.Client.Service(); }
}

// ── input ──
public class StellarInputDevice { }

public class StellarInputSystem : MonoBehaviour
{
    readonly Dictionary<int, (int device, int profile)> _players = new Dictionary<int, (int, int)>();

    public List<StellarInputDevice> InputDevices = new List<StellarInputDevice>();
    public int LastActiveInputDevice;
    public int LastInputDeviceWithInput;
    public bool InputBlocked { get; private set; }

    public void BlockInput() { InputBlocked = true; }
    public void UnblockInput() { InputBlocked = false; }

    public void AddPlayerInputData(int player, int deviceIndex, int profile) { _players[player] = (deviceIndex, profile); }
    public int GetPlayerInputDeviceIndex(int player) => _players.TryGetValue(player, out var p) ? p.device : -1;
    public int GetPlayerProfile(int player) => _players.TryGetValue(player, out var p) ? p.profile : 0;

    /// <summary>Whether the player's device (for -1, the device last active) is the keyboard.</summary>
    public bool IsPlayerUsingKeyboard(int player)
        => (player < 0 ? InputDevices.ElementAtOrDefault(LastActiveInputDevice) : GetPlayerInputDevice(player)) is StellarPCKeyboard;

    public StellarInputDevice GetPlayerInputDevice(int player)
    {
        int i = GetPlayerInputDeviceIndex(player);
        return i >= 0 && i < InputDevices.Count ? InputDevices[i] : null;
    }
}

public class MovementInput
{
    public InputDirection Direction;
    public UnityEngine.InputSystem.Key Key;
}

public class GameplayInput
{
    public InputFlag GameplayKey;
    public UnityEngine.InputSystem.Key Key;
}

public class InputMapping
{
    public List<MovementInput> MovementInputs = new List<MovementInput>();
    public List<GameplayInput> GameplayInputs = new List<GameplayInput>();
}

public class StellarPCKeyboard : StellarInputDevice
{
    public InputMapping CurrentInputMapping { get; set; } = new InputMapping();

    public bool GetGameplayInputHold(InputFlag flag)
    {
        foreach (var m in CurrentInputMapping.GameplayInputs)
            if (m.GameplayKey == flag && IsHeld(m.Key)) return true;
        return false;
    }

    public bool GetMovementInputHold(InputDirection direction)
    {
        foreach (var m in CurrentInputMapping.MovementInputs)
            if (m.Direction == direction && IsHeld(m.Key)) return true;
        return false;
    }

    static bool IsHeld(UnityEngine.InputSystem.Key key)
    {
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        return keyboard != null && keyboard[key].isPressed;
    }
}

// ── online ──
public enum OnlineLobbyType { Default, Rated }
public enum GamePlatform { undefined, valve, windows_pc, epic_games_store, microsoft_store, microsoft_xboxgame, microsoft_xbox_crossplay, playstation4_crossplay, playstationplus_crossplay, nintendo_switch, nintendo_switch_crossplay }

public class PlayerChatMessage
{
    public string PlayerNickname;
    public string Message;
}

public static class StellarEvents
{
    public static Action<Player> OtherPlayerJoinPhotonRoom;
    public static Action<Player> OtherPlayerLeavePhotonRoom;
    public static Action<bool, string> JoinedPhotonRoom;
    public static Action<bool> LobbyCreationResult;
    public static Action<bool, string> LobbyJoinResult;
}

public class RatingSearchData
{
    public bool CheckOtherRegions;
}

public class OnlineRankedData
{
    public List<RatingSearchData> QuickplaySearchData = new List<RatingSearchData>();
    public List<RatingSearchData> RankedSearchData = new List<RatingSearchData>();
    public List<RatingSearchData> PlaygroundSearchData = new List<RatingSearchData>();
}

public class OnlineRatingManager
{
    public OnlineRankedData OnlineRankedData = new OnlineRankedData();
    public int RankedRating;
    public int HighestRankedRating;
    public int RankedLeagueIndex;
}

public class TournamentManager
{
    public bool TournamentActive;
}

/// <summary>What each player in the room has published about themselves: their Photon player properties.</summary>
public class StellarOnlineProperties
{
    internal const string Spectator = "spectator", Platform = "platform", PlatformUserID = "platformUserID", Rating = "rating";

    public bool GetPlayerIsSpectator(Player player) => player?.CustomProperties[Spectator] is bool b && b;
    public GamePlatform GetPlayerPlatform(Player player)
        => Enum.TryParse(Convert.ToString(player?.CustomProperties[Platform]), true, out GamePlatform p) ? p : GamePlatform.undefined;
    public string GetPlayerPlatformUserID(Player player) => player?.CustomProperties[PlatformUserID]?.ToString();
}

public class OnlineProperties : StellarOnlineProperties
{
    readonly OnlineManager _online;

    public OnlineProperties(OnlineManager online) { _online = online; }

    /// <summary>The room's lobby type, from its listed `lt` property: 5 is a rated (ranked) lobby.</summary>
    public OnlineLobbyType GetLobbyType()
        => _online.StellarSystem.Client.CurrentRoom?.CustomProperties["lt"] is int lt && lt == 5 ? OnlineLobbyType.Rated : OnlineLobbyType.Default;
    public int GetPlayerRating(Player player) => player?.CustomProperties[Rating] is int r ? r : 0;
    public void SetPlayerRating(int rating) { Local(Rating, rating); }
    public void SetPlayerIsSpectator(bool spectator) { Local(Spectator, spectator); }

    void Local(string key, object value) => _online.StellarSystem.Client.LocalPlayer.SetCustomProperties(new Hashtable { { key, value } });
}

/// <summary>The game's online system: its Photon client, the region it connects to, the matchmaking that
/// creates and joins lobbies, and the room's news: other players entering and leaving (StellarEvents)
/// and their chat (OnlineManager.MessageSent).</summary>
public class StellarOnlineSystem : IInRoomCallbacks
{
    /// <summary>The Photon event code of a chat message; its content is the message text.</summary>
    public const byte ChatEvent = 1;

    public LoadBalancingClient Client = new LoadBalancingClient();
    public MatchmakingSystem MatchmakingSystem;
    public string CurrentOnlineRegion { get; set; }
    public List<RoomInfo> CurrentPhotonRooms = new List<RoomInfo>();
    public bool OnlineActive;

    public StellarOnlineSystem()
    {
        MatchmakingSystem = new MatchmakingSystem(this);
        Client.AddCallbackTarget(this);
        Client.EventReceived += OnEvent;
    }

    public bool IsConnected => Client.State >= ClientState.ConnectedToMasterServer;
    public bool IsInPhotonRoom => Client.CurrentRoom != null;
    public bool IsMasterClient => Client.LocalPlayer.IsMasterClient;
    Room RoomData => Client.CurrentRoom;

    public string GetCurrentRoomID() => Client.CurrentRoom?.Name;

    public List<Player> GetPlayersList(bool includeSpectators)
        => Client.CurrentRoom == null ? new List<Player>()
            : Client.CurrentRoom.Players.Values.Where(p => includeSpectators || !(p.CustomProperties[StellarOnlineProperties.Spectator] is true)).ToList();

    /// <summary>What opening the online menu does: connects to the live region's master server and lobby,
    /// else the saved region's. With neither, Photon would ping every region for the nearest; none is
    /// nearer here, so it takes Europe.</summary>
    public void ConnectOnline()
    {
        if (string.IsNullOrEmpty(CurrentOnlineRegion)) CurrentOnlineRegion = GameManager.Instance?.SaveManager.Data.OnlineRegion;
        if (string.IsNullOrEmpty(CurrentOnlineRegion)) CurrentOnlineRegion = "eu";
        Client.LocalPlayer.NickName = SteamFriends.GetPersonaName();
        Client.ConnectToRegionMaster(CurrentOnlineRegion);
    }

    public void OnPlayerEnteredRoom(Player newPlayer) => StellarEvents.OtherPlayerJoinPhotonRoom?.Invoke(newPlayer);
    public void OnPlayerLeftRoom(Player otherPlayer) => StellarEvents.OtherPlayerLeavePhotonRoom?.Invoke(otherPlayer);

    void OnEvent(EventData e)
    {
        if (e.Code == ChatEvent && Client.CurrentRoom != null && Client.CurrentRoom.Players.TryGetValue(e.Sender, out Player p))
            OnlineManager.MessageSent?.Invoke(new PlayerChatMessage { PlayerNickname = p.NickName, Message = e.CustomData as string });
    }
}

public class OnlineManager
{
    public static Action<PlayerChatMessage> MessageSent;

    public StellarOnlineSystem StellarSystem;
    public OnlineProperties Properties;
    public OnlineRatingManager OnlineRatingManager = new OnlineRatingManager();
    public TournamentManager TournamentManager = new TournamentManager();

    public OnlineManager()
    {
        StellarSystem = new StellarOnlineSystem();
        Properties = new OnlineProperties(this);
    }
}
