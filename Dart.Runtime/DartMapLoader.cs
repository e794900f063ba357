/*
 * Loads solo training levels. Update polls key binds every frame; a pressed map bind, LoadByBindId
 * and LoadByMapKey all end in LoadMap. LoadMap turns a stage and layout index into that stage's
 * layout key and asks the scene loader for a Training-mode level with the local players. LoadMap
 * does nothing while in a Photon room or before GameManager and its scene loader exist. Each step
 * catches and logs its own exceptions rather than throwing.
 */
using System;
using System.Collections.Generic;
using Quantum;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Solo-training level loading. Key binds map to stage/layout pairs; we use
    /// GameManager.SceneLoader.LoadLevel with GameModeID.Training so the engine
    /// takes its standard training-session path (spawns you in the level
    /// without needing matchmaking).
    /// </summary>
    internal sealed class DartMapLoader : MonoBehaviour
    {
        public static DartMapLoader Instance { get; private set; }

        // (bind id, stageID, layout index)
        // Each stage with TWO layouts gets two ids (first = layout 0, second = layout 1).
        private static readonly (int bindId, HashString stageId, int layout)[] s_maps = {
            (176, StageID.Metro,        0),
            (177, StageID.Metro,        1),
            (178, StageID.Genetics,     0),
            (179, StageID.Genetics,     1),
            (180, StageID.Casino,       0),
            (181, StageID.Casino,       1),
            (182, StageID.Museum,       0),
            (183, StageID.Museum,       1),
            (184, StageID.SSRoyale,     0),
            (185, StageID.SSRoyale,     1),
            (186, StageID.SwiftPeaks,   0),
            (187, StageID.SwiftPeaks,   1),
            (168, StageID.Forest,       0),
            (169, StageID.Forest,       1),
            (170, StageID.Moon,         0),
            (171, StageID.Moon,         1),
        };

        /// <summary>
        /// Instance is set by the most recent Awake and cleared only if the destroyed component is
        /// still the current one.
        /// </summary>
        private void Awake() { Instance = this; Debug.Log("[DartMapLoader] Awake"); }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            try
            {
                // Table order decides which bind wins when several are down in one frame, and only
                // one map loads per frame.
                for (int i = 0; i < s_maps.Length; i++)
                {
                    if (DartKeyBinds.IsBindDownIgnorePanel(s_maps[i].bindId))
                    {
                        LoadMap(s_maps[i].stageId, s_maps[i].layout);
                        return;
                    }
                }
                // Bind 188 is checked only when no map bind fired this frame.
                if (DartKeyBinds.IsBindDownIgnorePanel(188))
                {
                    ReturnToMainMenu();
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartMapLoader] Update: " + e.Message); }
        }

        public static void LoadByBindId(int bindId)
        {
            // An id not in the table is ignored.
            for (int i = 0; i < s_maps.Length; i++)
                if (s_maps[i].bindId == bindId) { LoadMap(s_maps[i].stageId, s_maps[i].layout); return; }
        }

        /// <summary>
        /// Load a map from its canonical "Stage/Layout" key
        /// (e.g. "MetroStageData/A"). Reuses the exact LoadMap path
        /// the map binds drive (GameModeID.Training + local player).
        /// </summary>
        public static bool LoadByMapKey(string mapKey)
        {
            if (string.IsNullOrEmpty(mapKey)) return false;
            // Example: "MetroStageData/A" splits into stage "MetroStageData" and layout "A". A key
            // with no slash, or with a leading slash, is rejected.
            int slash = mapKey.IndexOf('/');
            if (slash <= 0) return false;
            string stageRaw = mapKey.Substring(0, slash);
            string layoutId = mapKey.Substring(slash + 1);

            // Stage name = the stage data asset name:
            // "MetroStageData" -> "Metro". Strip "StageData" if present.
            string stageDir = stageRaw;
            // The suffix test is ordinal and case-sensitive. A stage name without the suffix is
            // used as is, so "Metro/A" also resolves.
            if (stageDir.EndsWith("StageData", StringComparison.Ordinal))
                stageDir = stageDir.Substring(0, stageDir.Length - "StageData".Length);

            HashString stageID = default(HashString);
            try
            {
                switch (stageDir)
                {
                    case "Metro":       stageID = StageID.Metro; break;
                    case "Genetics":    stageID = StageID.Genetics; break;
                    case "Casino":      stageID = StageID.Casino; break;
                    case "Museum":      stageID = StageID.Museum; break;
                    case "SSRoyale":    stageID = StageID.SSRoyale; break;
                    case "SwiftPeaks":  stageID = StageID.SwiftPeaks; break;
                    case "Forest":      stageID = StageID.Forest; break;
                    case "Moon":        stageID = StageID.Moon; break;
                    // Only these eight stage names are accepted; any other returns false before
                    // anything is loaded.
                    default: return false;
                }
            }
            catch { return false; }

            // Resolve the layout index from its LayoutID (string key A/B/...).
            int layoutIdx = 0;
            // If the stage data cannot be read, or no layout has a matching LayoutID, index 0 is
            // used, so an unknown layout loads the stage's first layout.
            try
            {
                List<StageLayout> layouts =
                    StellarManager.Instance.Data.StagesData.GetStageData(stageID).Layouts;
                if (layouts != null)
                {
                    for (int i = 0; i < layouts.Count; i++)
                        if (string.Equals(layouts[i].LayoutID, layoutId, StringComparison.Ordinal))
                        { layoutIdx = i; break; }
                }
            }
            catch { }

            LoadMap(stageID, layoutIdx);
            // True only means the key parsed and LoadMap was called; LoadMap may still decline,
            // for example while in a Photon room.
            return true;
        }

        /// <summary>
        /// Return to the main menu. Driven by bind 188 and callable from
        /// other UI. Routes through GameManager.UIManager.GoToMainMenu(true).
        ///
        /// This is purely a UI/state transition — it does NOT leave the
        /// Photon room or tear down the Steam session.
        /// </summary>
        public static void ReturnToMainMenu()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                // A missing GameManager or UIManager only logs a warning, and no retry follows.
                if (gm == null || gm.UIManager == null)
                {
                    Debug.LogWarning("[DartMapLoader] GameManager/UIManager not ready");
                    return;
                }
                gm.UIManager.GoToMainMenu(true);
                Debug.Log("[DartMapLoader] Return to main menu");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DartMapLoader] ReturnToMainMenu failed: " + e.Message);
            }
        }

        private static void LoadMap(HashString stageID, int layoutIdx)
        {
            // Training loads are refused while in a Photon room.
            if (DartBridge.IsInPhotonRoom())
            {
                Debug.Log("[DartMapLoader] ignored (in Photon room)");
                return;
            }
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.SceneLoader == null) { Debug.LogWarning("[DartMapLoader] GameManager/SceneLoader not ready"); return; }

            // LayoutID is a STRING key ("A","B",...), not an index.
            // Resolve layoutIdx -> the real LayoutID for that stage.
            string layoutKey = "A";
            // The index is turned back into its LayoutID. An out-of-range index falls back to the
            // first layout, and a lookup failure or empty layout list keeps "A". Example: Metro
            // with index 1 uses the second entry's LayoutID.
            try {
                List<StageLayout> layouts = StellarManager.Instance.Data.StagesData.GetStageData(stageID).Layouts;
                if (layouts != null && layouts.Count > 0)
                    layoutKey = (layoutIdx >= 0 && layoutIdx < layouts.Count) ? layouts[layoutIdx].LayoutID : layouts[0].LayoutID;
            } catch (Exception e) { Debug.LogWarning("[DartMapLoader] layout lookup failed (" + e.Message + "), using \"" + layoutKey + "\""); }

            try
            {
                // SOLO: the default local player only, offline.
                gm.SetDefaultLocalPlayer(false);
                // The local-player reset and the offline switch share one try block with
                // LoadLevel, so if either throws, the load is not attempted.
                gm.OnlineManager.StellarSystem.OnlineActive = false;

                // Clear any stale game mode before loading the training level.
                try { gm.Stellar.GameModeSystem.ClearCurrentGameMode(); } catch { }

                // The players passed are the local player list as it stands after
                // SetDefaultLocalPlayer, and the spawn list is empty.
                List<StellarPlayer> players = gm.DataManager.StellarSystem.LocalPlayers;
                List<CharacterSpawnData> spawnData = new List<CharacterSpawnData>();
                // As the restart bind does, the invalidation flags are cleared so they do not carry into the new run.
                DartChallengeRun.ClearInvalidated();
                gm.SceneLoader.LoadLevel(players, spawnData, stageID, layoutKey, GameModeID.Training);
                Debug.Log("[DartMapLoader] LoadLevel " + stageID.Value + "/" + layoutKey + " (Training)");
            }
            catch (Exception e) { Debug.LogWarning("[DartMapLoader] LoadMap failed: " + e.Message); }
        }
    }
}
