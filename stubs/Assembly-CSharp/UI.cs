// Stands in for the game's UI, HUD and scene components (Assembly-CSharp.dll, global namespace):
// menus, result screens, match HUDs, the chat box manager, the audio tool and the stage loader.
// They hold the state the runtime reads and sets; nothing is drawn.
using System;
using System.Collections.Generic;
using Quantum;
using TankAndHealerStudioAssets;
using TMPro;
using UnityEngine;

public class UIManager : MonoBehaviour
{
    public ChatBoxManager ChatBoxManager;
    public SpeedRunnersMatchHUD MatchHUD;
    public MainMenu MainMenu { get; set; }

    void Awake()
    {
        ChatBoxManager = new GameObject("ChatBox").AddComponent<ChatBoxManager>();
        ChatBoxManager.transform.SetParent(transform);
    }

    /// <summary>Goes back to the main menu's first screen; from a stage it loads the main menu, which drops the stage.</summary>
    public void GoToMainMenu(bool withTransition)
    {
        if (MainMenu != null) MainMenu.CurrentScreenID = MainMenu.FirstScreenID;
        else UnityEngine.SceneManagement.SceneManager.LoadScene(GameScenes.MainMenuScene);
    }
}

public class MainMenu : MonoBehaviour
{
    public const string FirstScreenID = "MainMenu";

    public MainMenuHeader Header;
    public string CurrentScreenID { get; set; } = FirstScreenID;
    // The screen object shown; the main menu's first screen has none here.
    internal MonoBehaviour currentScreen;
}

/// <summary>The menu's header: its tabs sit under the navigator; a click on one selects it, which raises
/// OnHeaderOptionSelected, and Left/Right move the navigator's current tab.</summary>
public class MainMenuHeader : MonoBehaviour
{
    public UINavigator TabsUINavigator;
    public event Action<int> OnHeaderOptionSelected;

    void Update()
    {
        Transform tabs = TabsUINavigator.transform;
        int step = Input.GetKeyDown(KeyCode.RightArrow) ? 1 : Input.GetKeyDown(KeyCode.LeftArrow) ? -1 : 0;
        TabsUINavigator.CurrentIndex = Mathf.Clamp(TabsUINavigator.CurrentIndex + step, 0, tabs.childCount - 1);
        if (!Input.GetMouseButtonDown(0)) return;
        for (int i = 0; i < tabs.childCount; i++)
            if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)tabs.GetChild(i), Input.mousePosition, null)) OnTabOptionSelected(i);
    }

    public void OnTabOptionSelected(int index)
    {
        TabsUINavigator.CurrentIndex = index;
        OnHeaderOptionSelected?.Invoke(index);
    }
}

/// <summary>Navigation over the child elements (the current one); Initialize takes them in, in a row along the top of the screen.</summary>
public class UINavigator : MonoBehaviour
{
    public int CurrentIndex;

    public int GetCurrentIndex() => CurrentIndex;

    public void Initialize()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            var element = (RectTransform)transform.GetChild(i);
            element.sizeDelta = new Vector2(200f, 60f);
            element.localPosition = new Vector3(360f + 240f * i, Screen.height - 40f, 0f);
        }
    }
}

public class ChatBoxDisplayConfig { }

/// <summary>The game's chat box: shows the room's chat (OnlineManager.MessageSent) in its chat box; in a
/// room, the chat key (Return) opens the chat box's input, and again closes it.</summary>
public class ChatBoxManager : MonoBehaviour
{
    public UltimateChatBox ChatBox;
    public CanvasGroup CanvasGroup;
    public ChatStyle ReceivedMessageStyle = new ChatStyle();
    public ChatStyle LocalMessageStyle = new ChatStyle();
    public ChatBoxDisplayConfig CharacterSelectConfig = new ChatBoxDisplayConfig();
    public ChatBoxDisplayConfig CurrentConfig { get; private set; }

    void Awake()
    {
        if (ChatBox == null) ChatBox = gameObject.AddComponent<UltimateChatBox>();
        CanvasGroup = gameObject.AddComponent<CanvasGroup>();
    }

    void OnEnable() { OnlineManager.MessageSent += Show; }
    void OnDisable() { OnlineManager.MessageSent -= Show; }
    void Show(PlayerChatMessage m) { ChatBox.RegisterChat(m.PlayerNickname, m.Message, ReceivedMessageStyle); }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return) && GameManager.Instance.OnlineManager.StellarSystem.IsInPhotonRoom) ChatBox.InputFieldEnabled = !ChatBox.InputFieldEnabled;
    }

    public void EnableChatBox() { if (ChatBox != null) ChatBox.gameObject.SetActive(true); }
    public void UpdateDisplayConfig(ChatBoxDisplayConfig config) { CurrentConfig = config; }
}

// ── match HUDs ──
public class SpeedRunnersMatchHUD : MonoBehaviour { }

public class BlastzoneHUD : MonoBehaviour
{
    public Material BlastzoneFireMaterial;
    public UnityEngine.UI.Image BlastzoneImage;
}

public class RaceMatchHUD : SpeedRunnersMatchHUD
{
    public BlastzoneHUD BlastzoneHUD;
}

public class TrainingMatchHUD : SpeedRunnersMatchHUD
{
    public TrainingMatchHUDChronometer Chronometer;
}

/// <summary>The practice-mode lap timer: the running lap time and the best lap. A lap ends with the
/// race-end event, at the lap time the training game mode holds; a new best goes into the save data.</summary>
public class TrainingMatchHUDChronometer : MonoBehaviour
{
    public TMP_Text CurrentTimeText;
    public TMP_Text BestTimeText;
    float bestTime;
    float lastKnownLapTime;

    void Start()
    {
        QuantumUnityStaticDispatcherAdapter<QuantumUnityEventDispatcher, EventBase>.Subscribe<EventNotifyRaceEnd>(this, OnRaceEnd);
    }

    unsafe void OnRaceEnd(EventNotifyRaceEnd e)
    {
        if (TrainingGameMode.TryFindTrainingModeManager(StellarManager.Instance.SimulationSystem.PredictedFrame, out TrainingGameModeManager* mode))
            OnLapFinished(mode->LapTime.AsFloat);
    }

    void Update() { OnUpdate(); }

    void OnUpdate()
    {
        lastKnownLapTime += Time.deltaTime;
        if (CurrentTimeText != null) CurrentTimeText.text = Format(lastKnownLapTime);
    }

    void OnLapFinished(float lapTime)
    {
        if (bestTime <= 0f || lapTime < bestTime)
        {
            bestTime = lapTime;
            UpdateBestTimeText();
            MatchData match = StellarManager.Instance.DataSystem.MatchData;
            GameManager.Instance.SaveManager.SetBestLapTime(match.StageID, match.StageLayout, lapTime);
        }
        lastKnownLapTime = 0f;
    }

    void UpdateBestTimeText()
    {
        if (BestTimeText != null) BestTimeText.text = Format(bestTime);
    }

    static string Format(float seconds) => $"{(int)(seconds / 60f)}:{seconds % 60f:00.00}";
}

// ── screens ──
/// <summary>The match's winner: once shown it counts down TimerDuration seconds, then hides and the
/// level-up screen shows.</summary>
public class WinnerScreen : MonoBehaviour
{
    public bool Enabled;
    public float TimerDuration = 10f;
    bool startTimer;
    float timer;

    internal void Show() { gameObject.SetActive(true); Enabled = startTimer = true; timer = 0f; Debug.Log("[ResultScreen] winner screen"); }

    void Update()
    {
        if (!Enabled || !startTimer || (timer += Time.deltaTime) < TimerDuration) return;
        Enabled = startTimer = false;
        gameObject.SetActive(false);
        transform.parent.GetComponent<ResultScreen>().LevelUpScreen.Show();
    }
}

/// <summary>The experience gained: once shown it counts down TimerDuration seconds, then Next hides it.</summary>
public class LevelUpScreen : MonoBehaviour
{
    public float TimerDuration = 10f;
    bool startTimer, screenActive, goingToMainMenu;
    float timer;

    internal void Show() { gameObject.SetActive(true); screenActive = startTimer = true; timer = 0f; Debug.Log("[ResultScreen] level-up screen"); }

    void Update() { if (screenActive && startTimer && (timer += Time.deltaTime) >= TimerDuration) Next(); }

    public void Next() { screenActive = startTimer = false; gameObject.SetActive(false); Debug.Log("[ResultScreen] done"); }
}

/// <summary>The stage's result screen, hidden until the match ends: the winner screen, then the level-up screen.</summary>
public class ResultScreen : MonoBehaviour
{
    public WinnerScreen WinnerScreen;
    public LevelUpScreen LevelUpScreen;

    public void Show() { gameObject.SetActive(true); WinnerScreen.Show(); }
}

public class CharacterSelectReadyMenu : MonoBehaviour
{
    public GameObject ReadySelection;

    public void SelectReady()
    {
        if (ReadySelection != null) ReadySelection.SetActive(false);
        Debug.Log("[CharacterSelectReadyMenu] READY");
    }
}

public class LevelSelector
{
    public bool Enabled { get; set; } = true;
    public bool RandomLevel { get; private set; }
    public bool Ready { get; private set; }

    public void SetRandomLevel(bool random) { RandomLevel = random; }
    public void SetReady(bool ready) { Ready = ready; }
}

public class LevelSelectOnline : MonoBehaviour
{
    public bool ScreenActive;
    public List<LevelSelector> Selectors = new List<LevelSelector>();
    // Set once a stage starts from this screen.
    bool levelStarted;
}

// ── stage, audio and entities ──
public class StellarStageLayoutLoader : MonoBehaviour
{
    public string LayoutID;
    public StageData StageData;
}

public abstract class AudioTool { }

public class FMODSFXEvent
{
    public string EventID;
    public int SourceID;
    public FMOD.Studio.EventInstance EventInstance;
}

public class FMODAudioTool : AudioTool
{
    readonly List<FMODSFXEvent> _sfxEvents = new List<FMODSFXEvent>();

    public List<FMODSFXEvent> GetSFXEvents() => _sfxEvents;
}

public class StellarAudioSystem : MonoBehaviour
{
    public AudioTool AudioTool = new FMODAudioTool();
}

public class SimpleLineRendererManager : MonoBehaviour
{
    public LineRenderer LineRenderer;
}

public class GameEntityManager : MonoBehaviour
{
    public EntityView Entity;
    public SimpleLineRendererManager SimpleLineRendererManager;
}
