// Stands in for the game's scenes (the game ships them as scene files, not code): what the first
// scene brings up and keeps across loads (the managers, the stage list, the UI manager and the
// event system) and what the main menu scene holds (its camera and the menu with its header
// tabs). The scenes are filled as they load. Data only: nothing here moves or simulates.
using Quantum;
using TMPro;
using UnityEngine;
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
        gm.UIManager = gm.gameObject.AddComponent<UIManager>();
        gm.gameObject.AddComponent<UnityEngine.EventSystems.EventSystem>();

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

    static void Fill(string scene)
    {
        if (scene == MainMenuScene) MainMenu();
    }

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
