// Stands in for the game's scenes (the game ships them as scene files, not code): what the first
// scene brings up and keeps across loads (the managers, the stage list, the rating data, the UI
// manager, the event system and the input system with the keyboard and its default mapping), what
// the main menu scene holds (its camera and the menu with its header tabs) and what a stage scene
// holds (its layout loader, camera, light, foreground mesh, training HUD, the local runner's view,
// and the session's frame with the runner, a superboost volume and the training game mode). The
// scenes are filled as they load. Data only: nothing simulates; the host moves the runner and ends
// a lap (MoveRunner, FinishLap) where the simulation would. At start the save manager reads the
// SaveData file, as the game does.
using Photon.Deterministic;
using Quantum;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public static class GameScenes
{
    /// <summary>The main menu scene: the engine's first scene.</summary>
    public const string MainMenuScene = "Main";

    /// <summary>Brings up the first scene, as the player does when the game starts.</summary>
    public static void Start()
    {
        var gm = new GameObject("GameManager").AddComponent<GameManager>();
        var stellar = new GameObject("StellarManager").AddComponent<StellarManager>();
        Object.DontDestroyOnLoad(gm);
        Object.DontDestroyOnLoad(stellar);
        gm.Stellar = stellar;
        gm.SimulationManager.StellarSystem = stellar.SimulationSystem;
        stellar.OnlineSystem = gm.OnlineManager.StellarSystem;
        stellar.DataSystem = gm.DataManager.StellarSystem;
        gm.SaveManager.Load();
        gm.UIManager = gm.gameObject.AddComponent<UIManager>();
        gm.gameObject.AddComponent<UnityEngine.EventSystems.EventSystem>();
        // The input system with the keyboard and its default mapping; player 0 plays on it.
        stellar.InputSystem = stellar.gameObject.AddComponent<StellarInputSystem>();
        stellar.InputSystem.InputDevices.Add(new StellarPCKeyboard
        {
            CurrentInputMapping =
            {
                MovementInputs =
                {
                    new MovementInput { Direction = InputDirection.Left, Key = Key.LeftArrow },
                    new MovementInput { Direction = InputDirection.Right, Key = Key.RightArrow },
                },
                GameplayInputs =
                {
                    new GameplayInput { GameplayKey = InputFlag.Jump, Key = Key.Space },
                    new GameplayInput { GameplayKey = InputFlag.Grapple, Key = Key.Quote },
                    new GameplayInput { GameplayKey = InputFlag.Item, Key = Key.Slash },
                    new GameplayInput { GameplayKey = InputFlag.Boost, Key = Key.RightShift },
                    new GameplayInput { GameplayKey = InputFlag.Slide, Key = Key.DownArrow },
                    new GameplayInput { GameplayKey = InputFlag.Taunt, Key = Key.Backquote },
                    new GameplayInput { GameplayKey = InputFlag.UsePickup, Key = Key.Period },
                },
            },
        });
        stellar.InputSystem.AddPlayerInputData(0, 0, 0);

        foreach (HashString id in new[] { StageID.Metro, StageID.Genetics, StageID.Casino, StageID.Museum, StageID.SSRoyale, StageID.SwiftPeaks, StageID.Forest, StageID.Moon })
        {
            var stage = ScriptableObject.CreateInstance<StageData>();
            stage.name = id.Value + "StageData";
            stage.StageID = id;
            stage.Layouts.Add(new StageLayout { LayoutID = "A" });
            stage.Layouts.Add(new StageLayout { LayoutID = "B" });
            stellar.Data.StagesData.Stages.Add(stage);
        }
        var ranked = gm.OnlineManager.OnlineRatingManager.OnlineRankedData;
        foreach (var search in new[] { ranked.QuickplaySearchData, ranked.RankedSearchData, ranked.PlaygroundSearchData })
            search.Add(new RatingSearchData { CheckOtherRegions = true });

        SceneManager.sceneLoaded += (scene, mode) => Fill(scene.name);
        Fill(SceneManager.GetActiveScene().name);
    }

    // A newly loaded scene replaces the last one's simulation: only a stage runs one.
    static void Fill(string scene)
    {
        var sim = StellarManager.Instance.SimulationSystem;
        sim.PredictedFrame = sim.VerifiedFrame = null;
        sim.CurrentPlayers.Clear();
        StageData stage = StellarManager.Instance.Data.StagesData.Stages.Find(s => s.StageID.Value == scene);
        if (scene == MainMenuScene) MainMenu();
        else if (stage != null) Stage(stage);
    }

    // A training stage: the layout loader, the match data, the stage camera, the training HUD, and
    // the session's frame holding the local runner and the training game mode, with the runner's view.
    static void Stage(StageData stage)
    {
        var gm = GameManager.Instance;
        var stellar = StellarManager.Instance;
        // A stage loaded by name, not through the scene loader, is its first layout in training.
        var level = gm.SceneLoader;
        if (level.CurrentStageID.Hash != stage.StageID.Hash)
        {
            level.CurrentStageID = stage.StageID;
            level.CurrentLayoutID = stage.Layouts[0].LayoutID;
            level.CurrentGameMode = GameModeID.Training;
        }
        var loader = new GameObject("StageLayoutLoader").AddComponent<StellarStageLayoutLoader>();
        loader.StageData = stage;
        loader.LayoutID = level.CurrentLayoutID;
        stellar.DataSystem.MatchData = new MatchData { StageID = stage.StageID, StageLayout = level.CurrentLayoutID };
        stellar.GameModeSystem.CurrentGameMode = GameModeID.Training;

        Camera camera = MainCamera(true);
        // The stage camera stands back from the stage plane (z 0), looking along +z.
        camera.transform.position = new Vector3(0f, 0f, -10f);
        stellar.CameraSystem.Camera = stellar.CameraSystem.StageCamera = camera;
        stellar.CameraSystem.CinemachineBrain = camera.gameObject.AddComponent<Cinemachine.CinemachineBrain>();
        new GameObject("Virtual Camera").AddComponent<Cinemachine.CinemachineVirtualCamera>();
        new GameObject("Directional Light").AddComponent<Light>().shadows = LightShadows.Soft;
        new GameObject("SR_ENV_" + stage.StageID.Value + "_Foreground_B_01").AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));

        var hud = new GameObject("TrainingMatchHUD").AddComponent<TrainingMatchHUD>();
        hud.gameObject.AddComponent<Canvas>();
        hud.Chronometer = UI("Chronometer", hud.transform).AddComponent<TrainingMatchHUDChronometer>();
        hud.Chronometer.transform.localPosition = new Vector3(960f, Screen.height - 100f, 0f);
        hud.Chronometer.CurrentTimeText = UI("CurrentTime", hud.Chronometer.transform).AddComponent<TextMeshProUGUI>();
        hud.Chronometer.BestTimeText = UI("BestTime", hud.Chronometer.transform).AddComponent<TextMeshProUGUI>();
        gm.UIManager.MatchHUD = hud;

        var frame = new Frame();
        var runner = new EntityRef { Index = 1, Version = 1 };
        var entityData = new AssetRefGameEntityData { Id = 1 };
        var stateMachine = new AssetRefStateMachineData { Id = 2 };
        frame.AddAsset(entityData, new GameEntityData { StateMachineData = stateMachine });
        frame.AddAsset(stateMachine, new StateMachineData { InitialState = new HashString("Idle") });
        frame.Set(runner, new Transform2D());
        frame.Set(runner, new PhysicsBody());
        frame.Set(runner, new SpeedRunnersCharacter { Rank = 1 });
        frame.Set(runner, new GameEntity { FacingDirection = 1, GameEntityData = entityData });
        frame.Set(runner, new StellarCharacter());
        frame.Set(new EntityRef { Index = 2, Version = 1 }, new TrainingGameModeManager());
        var boost = new EntityRef { Index = 3, Version = 1 };
        frame.Set(boost, new Transform2D { Position = new FPVector2 { X = Fp(20), Y = Fp(4) } });
        frame.Set(boost, new SuperBoostVolume());
        frame.Set(boost, new TriggerSphereShape { Radius = Fp(2) });
        var sim = stellar.SimulationSystem;
        sim.PredictedFrame = sim.VerifiedFrame = frame;
        sim.EntityViewUpdater = new GameObject("EntityViewUpdater").AddComponent<EntityViewUpdater>();

        var view = new GameObject("Runner").AddComponent<EntityView>();
        view.EntityRef = runner;
        var character = view.gameObject.AddComponent<StellarCharacterManager>();
        Costume(view.transform);
        sim.CurrentPlayers.Add(new PlayerSimulationData
        {
            LocalPlayer = true,
            Characters = { new StellarCharacterData { EntityView = view, StellarCharacterManager = character } },
        });
        s_results = new GameObject("ResultScreen").AddComponent<ResultScreen>();
        s_results.WinnerScreen = UI("WinnerScreen", s_results.transform).AddComponent<WinnerScreen>();
        s_results.LevelUpScreen = UI("LevelUpScreen", s_results.transform).AddComponent<LevelUpScreen>();
        s_results.WinnerScreen.gameObject.SetActive(false);
        s_results.LevelUpScreen.gameObject.SetActive(false);
        s_results.gameObject.SetActive(false);
    }

    // The stage's result screen, hidden until the match ends.
    static ResultScreen s_results;

    // The runner's costume: a skinned body on an eight-bone chain, in the costume's material.
    static void Costume(Transform runner)
    {
        const string costume = "SR_CH_Frogman_Costume_01_Skin_01";
        var bones = new Transform[8];
        var bindposes = new Matrix4x4[8];
        string[] names = { "Root_Skl", "Hips_Skl", "Spine_Skl", "Chest_Skl", "Neck_Skl", "Head_Skl", "Arm_L_Skl", "Arm_R_Skl" };
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i] = new GameObject(names[i]).transform;
            bones[i].SetParent(i == 0 ? runner : bones[i - 1], false);
            bindposes[i] = Matrix4x4.identity;
        }
        var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(runner, false);
        body.sharedMesh = new Mesh { name = "Frogman_Body", vertices = new Vector3[8], bindposes = bindposes };
        body.bones = bones;
        var texture = new Texture2D(4, 4) { name = costume + "_BaseColor" };
        var material = new Material(Shader.Find("Standard")) { name = costume };
        material.SetTexture("_MainTexture", texture);
        body.sharedMaterials = new[] { material };
    }

    /// <summary>Puts the local runner at (x, y) on the frame (its view follows) and returns where it was.</summary>
    public static Vector2 MoveRunner(float x, float y)
    {
        EntityRef runner = StellarManager.Instance.SimulationSystem.CurrentPlayers[0].Characters[0].EntityView.EntityRef;
        StageFrame().TryGet(runner, out Transform2D was);
        StageFrame().Set(runner, new Transform2D { Position = new FPVector2 { X = Fp(x), Y = Fp(y) } });
        return new Vector2(was.Position.X.AsFloat, was.Position.Y.AsFloat);
    }

    /// <summary>Ends the running lap after <paramref name="seconds"/>: the training game mode holds
    /// the lap time and the race-end event is raised.</summary>
    public static unsafe void FinishLap(float seconds)
    {
        TrainingGameMode.TryFindTrainingModeManager(StageFrame(), out TrainingGameModeManager* mode);
        mode->LapTime = Fp(seconds);
        QuantumUnityStaticDispatcherAdapter<QuantumUnityEventDispatcher, EventBase>.Publish(new EventNotifyRaceEnd());
    }

    /// <summary>Ends the match on the loaded stage, won by the local runner (<paramref name="winner"/> "me")
    /// or by a rival runner: the runners' ranks are set, the match-finished event is raised and the
    /// result screen shown.</summary>
    public static void EndMatch(string winner)
    {
        var sim = StellarManager.Instance.SimulationSystem;
        Frame frame = StageFrame();
        EntityRef runner = sim.CurrentPlayers[0].Characters[0].EntityView.EntityRef, rival = new EntityRef { Index = 4, Version = 1 };
        if (winner != "me" && !frame.Exists(rival))
        {
            var view = new GameObject("Rival").AddComponent<EntityView>();
            view.EntityRef = rival;
            sim.CurrentPlayers.Add(new PlayerSimulationData { Characters = { new StellarCharacterData { PlayerRef = new PlayerRef { Index = 1 }, EntityView = view } } });
        }
        frame.TryGet(runner, out SpeedRunnersCharacter character);
        character.Rank = winner == "me" ? 1 : 2;
        frame.Set(runner, character);
        if (winner != "me") frame.Set(rival, new SpeedRunnersCharacter { Rank = 1 });
        QuantumUnityStaticDispatcherAdapter<QuantumUnityEventDispatcher, EventBase>.Publish(new EventNotifyMatchFinished());
        s_results.Show();
    }

    static Frame StageFrame()
        => StellarManager.Instance.SimulationSystem.PredictedFrame ?? throw new System.InvalidOperationException("no stage is loaded");

    static FP Fp(float value) => new FP { RawValue = (long)(value * 65536f) };

    static void MainMenu()
    {
        MainCamera(false);
        var menu = new GameObject("MainMenu").AddComponent<MainMenu>();
        menu.gameObject.AddComponent<Canvas>();
        menu.Header = UI("Header", menu.transform).AddComponent<MainMenuHeader>();
        menu.Header.TabsUINavigator = UI("Tabs", menu.Header.transform).AddComponent<UINavigator>();
        foreach (string label in new[] { "Play", "Online", "Options" })
        {
            var tab = UI(label, menu.Header.TabsUINavigator.transform);
            tab.AddComponent<UnityEngine.UI.Button>();
            UI("Label", tab.transform).AddComponent<TextMeshProUGUI>().text = label;
        }
        menu.Header.TabsUINavigator.Initialize();
        GameManager.Instance.UIManager.MainMenu = menu;
    }

    static Camera MainCamera(bool orthographic)
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        camera.orthographic = orthographic;
        return camera;
    }

    static GameObject UI(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        go.transform.SetParent(parent, false);
        return go;
    }
}
