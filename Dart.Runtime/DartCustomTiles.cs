/*
 * Recolours and hides level renderers. Each GameObject name is matched against an exact-name
 * table, then substring rules, then an optional hook-VFX check, then hide prefixes. A match either
 * gets a per-group flat unlit material, gets tinted through a property block, or has its renderer
 * disabled. Update polls the settings on a timer; while the feature is on and a stage is loaded it
 * calls ApplyOn. ApplyOn records each renderer's originals in a Cap keyed by instance id on first
 * claim, then reasserts the effect on every pass. Switching off, toggling hook VFX, or disabling a
 * group restores from those Caps, while a scene load or character event only resets the claim
 * cycle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dart.Runtime
{
    /// <summary>
    /// One live instance is expected: Awake publishes it as Instance so the static RequestReapply
    /// can reach its capture table. The target map, group materials and colours are static and
    /// shared by every caller.
    /// </summary>
    internal sealed class DartCustomTiles : MonoBehaviour
    {
        /// <summary>
        /// Master switch key; Update reads it on every scan with false as default, so nothing is
        /// claimed until it is set.
        /// </summary>
        public const string K_CustomTiles = "vis_simple_tiles"; // checkbox (simple tiles)

        /// <summary>
        /// Group indices address ColKeys, GroupEnableKeys, ColDefaults, GroupTransparent,
        /// OpacityKeys, s_mat and s_groupColor in parallel, so each of those arrays must keep
        /// exactly NumGroups entries in this order.
        /// </summary>
        public const int G_Grapple = 0;         // grapple hooks
        public const int G_Wallclimb = 1;       // wall-jump & grab walls
        public const int G_Edges = 2;           // tile paths and floors
        public const int G_Tiles = 3;           // terrain geometry
        public const int G_Gates = 4;           // switch doors and levers
        public const int G_Pickup = 5;          // orb pickups
        public const int G_SprintRefill = 6;    // sprint refill orbs
        public const int G_HookGlow = 7;        // hook VFX
        public const int NumGroups = 8;
        /// <summary>
        /// Used when the sprint-refill opacity setting is missing or not an integer; ReadOpacity's
        /// value is divided by 255, so 160 becomes an alpha of about 0.63.
        /// </summary>
        public const int DefaultOpacity = 160;

        /// <summary>
        /// Shared by the HookGlow group: GroupEnabled reads it for G_HookGlow, Update watches it
        /// for changes, and it is also the last GroupEnableKeys entry.
        /// </summary>
        public const string K_ColorHookVfx = "vis_ct_color_hookvfx";

        /// <summary>
        /// Built lazily by EnsureMap from s_labTargets with case-insensitive keys; a duplicate name
        /// in the table keeps the later entry because the indexer overwrites.
        /// </summary>
        static Dictionary<string, Target> s_targetMap;
        /// <summary>
        /// One flat material per group, created once by EnsureMaterials; it stays null when no
        /// usable shader is found, which makes ApplyOn and GetGroupMaterial back out.
        /// </summary>
        static UnityEngine.Material[] s_mat;
        // set by the scan when the loaded stage carries the Swift Peaks signature
        static bool s_swiftPeaks;
        /// <summary>
        /// Last seen value of the hook-VFX setting; ResolveTarget maps hook VFX names only while it
        /// is true.
        /// </summary>
        static bool s_colorHookVfx;
        /// <summary>
        /// Mirrors the master switch as of the last scan, so the static Owns and ColorsHookVfx can
        /// answer without reading settings.
        /// </summary>
        static bool s_active;

        /// <summary>
        /// _attempts, _stable and _everSettled drive the burst phase after MarkDirty. Each pass
        /// compares the captured count with _prevCaptured, and the phase settles after two
        /// unchanged passes in a row or after MaxAttempts.
        /// </summary>
        int _attempts;
        int _stable;
        bool _everSettled;
        const int MaxAttempts = 8;
        const float BurstSec = 0.5f;
        const float SteadyRescanSec = 1f;
        /// <summary>
        /// _subscribed guards the sceneLoaded unsubscribe. _evtSub records whether
        /// DartCharacterEvents.Subscribe reported success, so Update keeps retrying until it does.
        /// </summary>
        bool _subscribed;
        bool _evtSub;
        /// <summary>
        /// _seeded and _lastOn let Update detect the first pass and every flip of the master
        /// switch, each of which forces a fresh claim through MarkDirty.
        /// </summary>
        bool _seeded;
        bool _lastOn;

        public static DartCustomTiles Instance { get; private set; }

        /// <summary>
        /// An index outside 0..NumGroups-1, or a settings read that throws, counts as enabled.
        /// HookGlow reads its colour-VFX key with default false; the other groups default to true.
        /// </summary>
        public static bool GroupEnabled(int g)
        {
            if (g < 0 || g >= NumGroups) return true;
            try
            {
                if (g == G_HookGlow) return DartSettings.GetBool(K_ColorHookVfx, false);
                return DartSettings.GetBool(GroupEnableKeys[g], true);
            }
            catch { return true; }
        }

        /// <summary>
        /// Case-insensitive substring test; ResolveTarget checks it before any table, so a matching
        /// name is never claimed.
        /// </summary>
        static bool IsSuperBoostArt(string name) { return !string.IsNullOrEmpty(name) && name.IndexOf("SuperBoostBG", StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// A stage counts as Swift Peaks when any renderer name starts with one of the two ice
        /// prefixes or equals one of three exact names. The prefixes compare case-insensitively but
        /// the exact names compare case-sensitively.
        /// </summary>
        static bool IsSwiftPeaksSignature(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.StartsWith("StairIce", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("IceWallRoof", StringComparison.OrdinalIgnoreCase)) return true;
            return name == "FG_A_BLUE" || name == "FG_B_BLUE.001" || name == "FG_A_Orange";
        }

        /// <summary>
        /// Idempotent; every resolver calls it first, so lookups work even before the first scan.
        /// </summary>
        static void EnsureMap()
        {
            if (s_targetMap != null) return;
            s_targetMap = new Dictionary<string, Target>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < s_labTargets.Length; i++) s_targetMap[s_labTargets[i].Key] = s_labTargets[i].Value;
        }

        // runtime-customizable group colors
        public static readonly string[] ColKeys = { "vis_ct_col_grapple", "vis_ct_col_wallclimb", "vis_ct_col_edges", "vis_ct_col_tiles", "vis_ct_col_gates", "vis_ct_col_pickup", "vis_ct_col_sprintrefill", "vis_ct_col_hookglow" };
        // per-group enable switches
        public static readonly string[] GroupEnableKeys = { "vis_ct_en_grapple", "vis_ct_en_wallclimb", "vis_ct_en_edges", "vis_ct_en_tiles", "vis_ct_en_gates", "vis_ct_en_pickup", "vis_ct_en_sprintrefill", K_ColorHookVfx };
        /// <summary>
        /// Hex strings used by SyncColors when the setting is empty or absent. If the resulting
        /// text fails ParseHexColor, the group falls back to white, or to black for Tiles and
        /// yellow for Gates.
        /// </summary>
        public static readonly string[] ColDefaults = { "#FFFFFF", "#FFFFFF", "#FFFFFF", "#000000", "#FFD800", "#00E5FF", "#00E5FF", "#FF6A00" };
        // per-group see-through opacity (0..255 stored, 0 = invisible, 255 = fully solid). Empty OpacityKeys entries = solid-only group.
        public static readonly bool[] GroupTransparent = { false, false, false, false, false, false, true, false };
        /// <summary>
        /// ReadOpacity reads only entries that have a key; an empty string makes the group report
        /// 255. GroupTransparent alone decides whether that alpha is applied.
        /// </summary>
        public static readonly string[] OpacityKeys = { "", "", "", "", "", "", "vis_ct_op_sprintrefill", "" };
        /// <summary>
        /// Latest parsed colour per group, filled by SyncColors and read by AssertEffect for tint
        /// targets, which keep their own materials.
        /// </summary>
        static readonly Color[] s_groupColor = new Color[NumGroups];

        /// <summary>
        /// Exact-name table. Target(off, group, anim) hides the renderer when off is true, and the
        /// group is then unused. Otherwise it assigns the group, and with anim set it disables
        /// Animator and Animation components on the object. The four-argument form marks a tint
        /// target.
        /// </summary>
        static readonly KeyValuePair<string, Target>[] s_labTargets =
        {
            new KeyValuePair<string, Target>("SwitchDoorsSwitch_Mesh", new Target(false, G_Gates, false)),
            new KeyValuePair<string, Target>("SR_ENV_Metro_GP_SwitchDoor", new Target(false, G_Gates, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_B_Rocks", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_B_MainGeoDesert.001", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_B_MainGeoLab", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_B_LabLights.001", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_B_PATH", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_ForegroundTubes", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_ForegroundBigTubes", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_ForegroundPieces", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_ForegroundCircles", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_B_GrabEdge", new Target(false, G_Wallclimb, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_B_GrabHook", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_A_Rocks", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_A_MainGeoDesert.001", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_A_MainGeoLab", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_A_LabLights.001", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_A_PATH", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_A_GrabEdge", new Target(false, G_Wallclimb, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_FG_A_GrabHook", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("LabEnv_Geo_ForegrtoundDetails", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("FG_A_PATH.002", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("FG_A_MainGeoLab", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("LabEnv_GeoFG_A_MainGeoDessert", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_ForegroundATubes", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_ForegroundABigTubes", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_ForegroundAPieces", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_ForegrtoundADetails", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("LabEnv_Geo_ForegroundACircles", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("Grabhook_mesh", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("Path_mesh", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("ForegroundDetails_mesh", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("FloorLights_Mesh", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("ForegroundLightLines_mesh", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SP_ENV_Metro_Foreground_B_Grabhook", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("SP_ENV_Metro_Foreground_B_47", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SP_ENV_Metro_Foreground_B_01", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SP_ENV_Metro_Foreground_B_44", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("SP_ENV_Metro_Foreground_B_Details_04", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SP_ENV_Metro_Foreground_B_Details_03", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SP_ENV_Casino_Geo_Foreground_Details_A", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SP_ENV_Casino_Geo_Foreground_Floor_A", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("SP_ENV_Casino_Geo_Foreground_Grabhook_A", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("SP_ENV_Casino_Geo_Foreground_Base_A", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SP_ENV_Casino_Geo_Walls_A", new Target(false, G_Wallclimb, false)),
            new KeyValuePair<string, Target>("SP_ENV_Casino_Geo_Foreground_Details_B", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SP_ENV_Casino_Geo_Foreground_Floor_B", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("SP_ENV_Casino_Geo_Foreground_Grabhook_B", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("SP_ENV_Casino_Geo_Foreground_Base_B", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SP_ENV_Casino_Geo_Walls_B", new Target(false, G_Wallclimb, false)),
            // Switch Metro (SR_SSR_ENV_Geo_*)
            new KeyValuePair<string, Target>("SR_SSR_ENV_Geo_FG_MetalBlue", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SR_SSR_ENV_Geo_FG_WindowsBorders", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SR_SSR_ENV_Geo_FG_Text", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SR_SSR_ENV_Geo_FG_WindowsGlass", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SR_SSR_ENV_Geo_FG_MetalRed", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SR_SSR_ENV_Geo_FG_Submarines", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SR_SSR_ENV_Geo_FG_Fill", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SR_SSR_ENV_Geo_FG_PlatformsFill", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SR_SSR_ENV_Geo_FG_OrangeWallJump", new Target(false, G_Wallclimb, false)),
            new KeyValuePair<string, Target>("SR_SSR_ENV_Geo_FG_RunPlatforms", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("SR_SSR_ENV_Geo_FG_BlueHook_Band", new Target(false, G_Grapple, true)),
            // Museum
            new KeyValuePair<string, Target>("SP_ENV_Museum_Foreground_01", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("SP_ENV_Museum_Foreground_24", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SP_ENV_Museum_Foreground_02", new Target(false, G_Wallclimb, false)),
            new KeyValuePair<string, Target>("SP_ENV_Museum_Foreground_25", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("SP_ENV_Museum_Foreground_B_GrabHook_01", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("SP_ENV_Museum_Foreground_B_24", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SP_ENV_Museum_Foreground_B_25", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("SP_ENV_Museum_Foreground_B_GrabEdge_01", new Target(false, G_Wallclimb, false)),
            // Swift Peaks
            new KeyValuePair<string, Target>("FG_A_BLUE", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("FG_A_PATH.001", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("FG_A_FILLER", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("FG_A_Foreground_Original.001", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("FG_A_Orange", new Target(false, G_Wallclimb, false)),
            new KeyValuePair<string, Target>("FG_A_BASE.001", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("FG_B_BLUE.001", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("FG_B_ORANGE.001", new Target(false, G_Wallclimb, false)),
            new KeyValuePair<string, Target>("FG_A_BASE_Ice02.003", new Target(true, 0, false)),
            // Metro / Casino individuals
            new KeyValuePair<string, Target>("LeverSwitch_Mesh", new Target(false, G_Gates, false)),
            new KeyValuePair<string, Target>("SR_ENV_Metro_GP_Lever", new Target(false, G_Gates, false)),
            new KeyValuePair<string, Target>("SR_ENV_Casino_Geo_Foreground_Floor_B", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("SR_ENV_Casino_Geo_Foreground_Grabhook_B", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("SR_ENV_Casino_Geo_Foreground_Base_B", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SR_ENV_Casino_Geo_Foreground_Walls_B", new Target(false, G_Wallclimb, false)),
            new KeyValuePair<string, Target>("SR_ENV_Museum_Foreground_B_03", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SR_ENV_Museum_Foreground_B_GrabHook_01", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("FG_A_Floor_Lighta", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("FG_A_BASE_Ice_02.001", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("FG_A_Island_Details", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SR_ENV_Metro_Foreground_B_44", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("SR_ENV_Metro_Foreground_B_47", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SR_ENV_Metro_Foreground_B_01", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SR_ENV_Metro_Foreground_B_Grabhook", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("SR_ENV_Casino_Geo_Foreground_Details_B", new Target(true, 0, false)),
            // Moon (SR_ENV_Moon_Geo_*)
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_Details02_A", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_Details_A", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_Base_A", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_Floor_A", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_GrabHook_A", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_GrabHookVFX_A", new Target(false, G_HookGlow, false, true)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_Walls_A", new Target(false, G_Wallclimb, false)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_Details02_B", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_Details_B", new Target(true, 0, false)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_Base_B", new Target(false, G_Tiles, false)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_Floor_B", new Target(false, G_Edges, false)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_GrabHook_B", new Target(false, G_Grapple, true)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_GrabHookVFX_B", new Target(false, G_HookGlow, false, true)),
            new KeyValuePair<string, Target>("SR_ENV_Moon_Geo_Foreground_Walls_B", new Target(false, G_Wallclimb, false)),
        };

        // name prefixes that are hidden; SwiftPeaksOnly rules apply only when the Swift Peaks signature was seen
        static readonly PrefixRule[] s_prefixOff =
        {
            new PrefixRule("StairIce", false),
            new PrefixRule("IceWallRoof", false),
            new PrefixRule("SP_ENV_Museum_Foreground_", false),
            new PrefixRule("SR_ENV_Museum_Foreground_", false),
            new PrefixRule("FG_B_", true),
            new PrefixRule("SR_ENV_Moon", false),
        };

        /// <summary>
        /// Checked in order after the exact table, case-insensitively; the first match wins. A name
        /// containing both substrings therefore takes the orb pickup group.
        /// </summary>
        static readonly ContainsRule[] s_containsColor =
        {
            new ContainsRule("SR_ENV_Metro_GP_OrbPickup", new Target(false, G_Pickup, false)),
            new ContainsRule("SprintRefill", new Target(false, G_SprintRefill, false)),
        };

        /// <summary>
        /// Capture records keyed by Renderer instance id. An entry exists only while its renderer
        /// is claimed and holds what RestoreCap needs to undo the change.
        /// </summary>
        readonly Dictionary<int, Cap> _caps = new Dictionary<int, Cap>();
        /// <summary>
        /// Unscaled time before which Update does nothing; RequestReapply sets it to zero so the
        /// next frame scans at once.
        /// </summary>
        float _nextScan = DartScanPhase.Next(); // staggered first scan
        bool _needApply = true;      // dirty flag: (re)claim on enable / on a scene load
        /// <summary>
        /// -1 can never equal a real count, so the first pass after MarkDirty always counts as a
        /// change.
        /// </summary>
        int _prevCaptured = -1;

        void Awake()
        {
            // A later instance replaces an earlier one; OnDestroy clears the field only while it
            // still points at this object.
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void OnEnable()
        {
            // The flag is set only when the subscription succeeds, so OnDisable never removes a
            // handler it did not add.
            try { SceneManager.sceneLoaded += OnSceneLoaded; _subscribed = true; } catch { }
            // Enabling the component restarts the burst phase, so everything is claimed again.
            MarkDirty();
        }

        void OnDisable()
        {
            if (_subscribed) { try { SceneManager.sceneLoaded -= OnSceneLoaded; } catch { } _subscribed = false; }
        }

        /// <summary>
        /// Captures from the old scene are dropped without restoring them; the new scene is then
        /// claimed from scratch.
        /// </summary>
        void OnSceneLoaded(Scene s, LoadSceneMode m) { _caps.Clear(); MarkDirty(); }

        /// <summary>
        /// Resets only the burst phase and leaves _nextScan alone, so the reclaim waits for the
        /// next scheduled scan unless RequestReapply zeroes it.
        /// </summary>
        void MarkDirty() { _needApply = true; _attempts = 0; _prevCaptured = -1; _stable = 0; _everSettled = false; }

        /// <summary>
        /// Pushes the current settings colours into the group materials without waiting for a scan;
        /// it does nothing if the materials were never created.
        /// </summary>
        public static void RefreshColors() { try { SyncColors(); } catch { } }

        /// <summary>
        /// Entry point for changes that need a fresh claim on the next frame; it is silently
        /// ignored when no instance exists.
        /// </summary>
        public static void RequestReapply()
        {
            DartCustomTiles inst = Instance;
            if (inst == null) return;
            try
            {
                inst.MarkDirty();
                inst._nextScan = 0f;
            }
            catch { }
        }

        void Update()
        {
            try
            {
                // Runs every frame, ahead of the timer check, until the character-event
                // subscription reports success; each event then marks the state dirty.
                if (!_evtSub) _evtSub = DartCharacterEvents.Subscribe(this, new Action(MarkDirty));
                // Throttle: everything below runs at most once per BurstSec or SteadyRescanSec.
                if (Time.unscaledTime < _nextScan) return;

                bool on = false;
                try { on = DartSettings.GetBool(K_CustomTiles, false); } catch { }
                bool hookVfx = false;
                try { hookVfx = DartSettings.GetBool(K_ColorHookVfx, false); } catch { }

                // Toggling hook VFX changes which names resolve, so all captures are restored
                // first and then claimed again under the new rules.
                if (hookVfx != s_colorHookVfx)
                {
                    s_colorHookVfx = hookVfx;
                    if (_caps.Count > 0) RestoreAll();
                    MarkDirty();
                }
                s_active = on;
                // The first pass and every change of the master switch restart the burst.
                if (!_seeded || on != _lastOn)
                {
                    _seeded = true;
                    _lastOn = on;
                    MarkDirty();
                }

                // While off, restore whatever is still captured and keep polling every half second
                // so switching on is noticed quickly; clearing _needApply leaves nothing pending.
                if (!on)
                {
                    _nextScan = Time.unscaledTime + BurstSec;
                    if (_caps.Count > 0) RestoreAll();
                    _needApply = false;
                    return;
                }
                // No stage yet: poll again shortly without touching the captures.
                if (!DartBridge.IsStageLoaded())
                {
                    _nextScan = Time.unscaledTime + BurstSec;
                    return;
                }

                // The returned capture count is the only signal the settle logic uses.
                int captured = ApplyOn();
                // Example: counts 10, 14, 14, 14 on four passes. Pass one sets _prevCaptured to 10
                // and attempts to 1. Pass two sees a change, so stable stays 0 and attempts
                // becomes 2. Pass three makes stable 1. Pass four makes stable 2, which settles
                // the burst.
                if (!_everSettled)
                {
                    if (captured != _prevCaptured) { _prevCaptured = captured; _stable = 0; }
                    else _stable++;
                    if (_stable >= 2 || _attempts >= MaxAttempts) _everSettled = true;
                    else _attempts++;
                }
                // Once settled, one rescan per second still claims renderers that appear later and
                // reasserts effects on every claimed one.
                _nextScan = Time.unscaledTime + (_everSettled ? SteadyRescanSec : BurstSec);
            }
            catch { }
        }

        /// <summary>
        /// Returns the number of captured renderers. With no shader or no renderer list it returns
        /// early with the current count, leaving captures untouched.
        /// </summary>
        int ApplyOn()
        {
            EnsureMap();
            EnsureMaterials();
            if (s_mat == null) return _caps.Count;
            SyncColors();

            // Drops captures whose renderer was destroyed, which Unity's overloaded null test
            // reports as null. Keys are collected first because a Dictionary cannot be changed
            // while it is being enumerated.
            if (_caps.Count > 0)
            {
                List<int> dead = null;
                foreach (KeyValuePair<int, Cap> kv in _caps)
                {
                    if (kv.Value == null || kv.Value.R == null)
                    {
                        if (dead == null) dead = new List<int>();
                        dead.Add(kv.Key);
                    }
                }
                if (dead != null) for (int i = 0; i < dead.Count; i++) _caps.Remove(dead[i]);
            }

            Renderer[] renderers;
            // The argument is passed through to DartSceneScan unchanged; a throwing or null result
            // leaves the captures as they are.
            try { renderers = DartSceneScan.Renderers(0.05f); }
            catch { return _caps.Count; }
            if (renderers == null) return _caps.Count;

            // The signature pass runs over all renderers before any resolving, so the FG_B_ hide
            // rule sees the same flag whatever the renderer order.
            bool swiftPeaks = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                GameObject go = r.gameObject;
                if (go != null && IsSwiftPeaksSignature(go.name)) { swiftPeaks = true; break; }
            }
            // Stored statically so that Owns resolves with the same rule set as the last scan.
            s_swiftPeaks = swiftPeaks;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                GameObject go = r.gameObject;
                Target t;
                if (go == null || !ResolveTarget(go.name, swiftPeaks, out t)) continue;

                // A recolour group switched off in settings is released: its capture, if any, is
                // restored and removed, so the renderer keeps its own look. Hidden targets and
                // HookGlow skip this check; HookGlow is governed by the hook-VFX key in
                // ResolveTarget instead.
                if (!t.Off && t.Group != G_HookGlow && !GroupEnabled(t.Group))
                {
                    int offId = r.GetInstanceID();
                    Cap old;
                    if (_caps.TryGetValue(offId, out old))
                    {
                        RestoreCap(old);
                        _caps.Remove(offId);
                    }
                    continue;
                }

                // Called for every claimed renderer before capture; the result is ignored and
                // failures are swallowed.
                try { DartExtremeOpt.ForgetCosmetic(r); } catch { }
                int id = r.GetInstanceID();
                Cap cap;
                // Originals are captured only on first claim, so later passes never record this
                // class's own materials as the originals.
                if (!_caps.TryGetValue(id, out cap))
                {
                    cap = new Cap { R = r, T = t, OrigEnabled = r.enabled };
                    // Hidden targets need only the enabled flag back; recoloured ones also save
                    // their shared materials and any property block.
                    if (!t.Off)
                    {
                        cap.OrigMats = r.sharedMaterials;
                        try
                        {
                            if (r.HasPropertyBlock())
                            {
                                cap.OrigBlock = new MaterialPropertyBlock();
                                r.GetPropertyBlock(cap.OrigBlock);
                                cap.HadBlock = true;
                            }
                        }
                        catch { }
                        // Only a non-null list lets AssertEffect disable animators for this
                        // capture.
                        if (t.SuppressAnim) cap.DisabledAnims = new List<Behaviour>();
                    }
                    _caps[id] = cap;
                }
                // Runs on every pass, not only at capture, so any change made to the renderer
                // since the last pass is overwritten.
                AssertEffect(cap, r, go, t);
            }
            return _caps.Count;
        }

        /// <summary>
        /// Hidden targets are disabled. Tint targets keep their materials and receive the group
        /// colour through a property block. All others get the group's flat material in every slot,
        /// with any block cleared.
        /// </summary>
        void AssertEffect(Cap cap, Renderer r, GameObject go, Target t)
        {
            if (t.Off)
            {
                if (r.enabled) r.enabled = false;
                return;
            }

            if (t.Tint)
            {
                // A group index outside the colour array tints white.
                Color c = t.Group >= 0 && t.Group < s_groupColor.Length ? s_groupColor[t.Group] : Color.white;
                try
                {
                    // The existing block is read first so other per-renderer values survive. The
                    // same colour is written under four common shader property names so whichever
                    // one the shader uses picks it up.
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block);
                    block.SetColor("_BaseColor", c);
                    block.SetColor("_Color", c);
                    block.SetColor("_TintColor", c);
                    block.SetColor("_EmissionColor", c);
                    r.SetPropertyBlock(block);
                }
                catch { }
                if (!r.enabled) r.enabled = true;
                return;
            }

            Material mat = s_mat[t.Group];
            if (mat == null) return;
            // Only the first slot is compared, so an already converted renderer is not reassigned
            // on each pass.
            if (r.sharedMaterial != mat)
            {
                // One slot per original material keeps every submesh drawn with the flat material.
                // A renderer captured with three materials gets three copies, and an empty
                // original array still gets one slot.
                int n = cap.OrigMats != null ? cap.OrigMats.Length : 1;
                if (n < 1) n = 1;
                Material[] mats = new Material[n];
                for (int i = 0; i < n; i++) mats[i] = mat;
                r.sharedMaterials = mats;
            }
            // Clears per-renderer overrides so the group material's colour, which SyncColors
            // controls, is what shows.
            try { r.SetPropertyBlock(null); } catch { }
            if (!r.enabled) r.enabled = true;

            // Animator and Animation are matched by type name. Each component disabled here is
            // remembered once, so RestoreCap re-enables only these.
            if (t.SuppressAnim && cap.DisabledAnims != null)
            {
                try
                {
                    foreach (Behaviour b in go.GetComponents<Behaviour>())
                    {
                        if (b == null) continue;
                        string typeName = b.GetType().Name;
                        if ((typeName == "Animator" || typeName == "Animation") && b.enabled)
                        {
                            b.enabled = false;
                            if (!cap.DisabledAnims.Contains(b)) cap.DisabledAnims.Add(b);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Undoes one capture; the caller removes it from _caps. A property block is restored only
        /// if one existed at capture time, otherwise the block is cleared.
        /// </summary>
        void RestoreCap(Cap cap)
        {
            if (cap == null) return;
            Renderer r = cap.R;
            if (r == null) return;
            try
            {
                if (cap.T.Off)
                {
                    // Hidden targets never had materials saved, so only the enabled flag is
                    // restored.
                    r.enabled = cap.OrigEnabled;
                }
                else
                {
                    if (cap.OrigMats != null) r.sharedMaterials = cap.OrigMats;
                    try { r.SetPropertyBlock(cap.HadBlock ? cap.OrigBlock : null); } catch { }
                    r.enabled = cap.OrigEnabled;
                    if (cap.DisabledAnims != null)
                    {
                        for (int i = 0; i < cap.DisabledAnims.Count; i++)
                            if (cap.DisabledAnims[i] != null) cap.DisabledAnims[i].enabled = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Restores every capture and empties the table. If the opt_x_black_bg setting is on,
        /// DartExtremeOpt is then asked to refresh its own state.
        /// </summary>
        void RestoreAll()
        {
            foreach (KeyValuePair<int, Cap> kv in _caps) RestoreCap(kv.Value);
            _caps.Clear();
            try { if (DartSettings.GetBool("opt_x_black_bg", false)) DartExtremeOpt.RefreshKillState(); } catch { }
        }

        /// <summary>
        /// Reports whether a renderer's name resolves to any target under the last scan's rules,
        /// hidden ones included; it is false while the feature is off.
        /// </summary>
        public static bool Owns(Renderer r)
        {
            if (!s_active || r == null) return false;
            GameObject go = r.gameObject;
            if (go == null) return false;
            Target t;
            return ResolveTarget(go.name, s_swiftPeaks, out t);
        }

        public static bool ColorsHookVfx() { return s_active && s_colorHookVfx; }

        // exact name -> contains rules -> hook VFX (when enabled) -> hidden prefixes
        static bool ResolveTarget(string name, bool swiftPeaks, out Target t)
        {
            // Order matters: an exact name beats a substring rule, which beats hook VFX, which
            // beats the hide prefixes. FG_B_BLUE.001 is in the exact table, so it stays a grapple
            // target even though FG_B_ is a Swift Peaks hide prefix.
            EnsureMap();
            if (string.IsNullOrEmpty(name)) { t = default(Target); return false; }
            // never recolor the SuperBoost backdrop — it stays vanilla
            if (IsSuperBoostArt(name)) { t = default(Target); return false; }
            if (s_targetMap.TryGetValue(name, out t)) return true;
            for (int i = 0; i < s_containsColor.Length; i++)
            {
                ContainsRule b = s_containsColor[i];
                if (name.IndexOf(b.Sub, StringComparison.OrdinalIgnoreCase) >= 0) { t = b.T; return true; }
            }
            // Hook VFX names resolve only while the colour setting is on, and always as a tint
            // target, so their own material is kept.
            if (s_colorHookVfx && DartExtremeOpt.IsHookVfxName(name)) { t = new Target(false, G_HookGlow, false, true); return true; }
            for (int i = 0; i < s_prefixOff.Length; i++)
            {
                PrefixRule p = s_prefixOff[i];
                // FG_B_ is skipped outside Swift Peaks stages, so names with that prefix elsewhere
                // are left alone.
                if (p.SwiftPeaksOnly && !swiftPeaks) continue;
                if (name.StartsWith(p.Prefix, StringComparison.OrdinalIgnoreCase)) { t = new Target(true, 0, false); return true; }
            }
            t = default(Target); return false;
        }

        /// <summary>
        /// Answers from the static tables alone with the Swift Peaks flag forced false, so the
        /// master switch does not affect it. Only visible targets in the four solid-geometry groups
        /// count.
        /// </summary>
        public static bool IsOutlineOccluder(GameObject go)
        {
            if (go == null) return false;
            EnsureMap();
            Target t;
            if (!ResolveTarget(go.name, false, out t)) return false;
            if (t.Off) return false;
            return t.Group == G_Grapple || t.Group == G_Wallclimb || t.Group == G_Edges || t.Group == G_Tiles;
        }

        /// <summary>
        /// Consults only the exact table and the substring rules. True means the name maps to a
        /// recoloured target rather than a hidden one.
        /// </summary>
        public static bool IsColorTarget(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            EnsureMap();
            Target t;
            if (s_targetMap.TryGetValue(name, out t)) return !t.Off;
            for (int i = 0; i < s_containsColor.Length; i++) { ContainsRule b = s_containsColor[i]; if (name.IndexOf(b.Sub, StringComparison.OrdinalIgnoreCase) >= 0) return !b.T.Off; }
            return false;
        }

        /// <summary>
        /// Creates the group materials on demand and refreshes colours before returning, so callers
        /// see current settings; it returns null for a bad index or when no shader exists. The
        /// material is shared, so changing it affects every renderer in that group.
        /// </summary>
        public static Material GetGroupMaterial(int g)
        {
            EnsureMaterials();
            if (s_mat == null || g < 0 || g >= s_mat.Length) return null;
            SyncColors();
            return s_mat[g];
        }

        // flat unlit material; the caller owns the renderer assignment and its color
        public static UnityEngine.Material CreateFlatMaterial(bool transparent)
        {
            // Each call makes a new material that this class does not track; HideAndDontSave keeps
            // it hidden and exempt from unused-asset unloading.
            Shader sh = FindUnlitShader();
            if (sh == null) return null;
            Material m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            if (transparent) MakeTransparent(m);
            return m;
        }

        static void EnsureMaterials()
        {
            // The body runs once; if no shader is found, s_mat stays null and the next call tries
            // again.
            if (s_mat != null) return;
            Shader sh = FindUnlitShader();
            if (sh == null) return;
            s_mat = new Material[NumGroups];
            for (int i = 0; i < NumGroups; i++)
            {
                s_mat[i] = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                if (GroupTransparent[i]) MakeTransparent(s_mat[i]);
            }
            // Gives the new materials their settings colours before any renderer uses them.
            SyncColors();
        }

        // putting a material into URP transparent mode (surface=Transparent, alpha blend, no depth-write, double-sided, queue 3000)
        static void MakeTransparent(Material m)
        {
            // Each blend property is set only if the shader has it, so the same call works on URP
            // and on the fallback shaders; the keywords and render queue are set regardless.
            if (m == null) return;
            try
            {
                m.SetOverrideTag("RenderType", "Transparent");
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f); // 0=opaque 1=transparent
                if (m.HasProperty("_Blend"))   m.SetFloat("_Blend", 0f);   // 0=alpha
                if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                if (m.HasProperty("_ZWrite"))  m.SetFloat("_ZWrite", 0f);
                if (m.HasProperty("_Cull"))    m.SetFloat("_Cull", 0f);     // Off, show both faces
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.DisableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.renderQueue = 3000;
            }
            catch { }
        }

        /// <summary>
        /// Re-reads every group colour from settings on each call, so a settings change shows up on
        /// the next scan. Emission is forced black so only the base colour shows.
        /// </summary>
        static void SyncColors()
        {
            if (s_mat == null) return;
            for (int i = 0; i < NumGroups; i++)
            {
                Material m = s_mat[i];
                if (m == null) continue;
                Color c = Color.white;
                // These fallbacks apply only when the hex text fails to parse: a stored value of
                // abc yields black for Tiles and white for Edges.
                if (i == G_Tiles) c = Color.black;              // solid black
                else if (i == G_Gates) c = new Color(1f, 216f / 255f, 0f, 1f); // solid yellow (#FFD800)
                Color parsed = ParseHexColor(SafeGet(ColKeys[i], ColDefaults[i]), c);
                // alpha channel — solid-only groups stay 1.0; transparent groups use the group's opacity key (0..255 -> 0..1)
                if (GroupTransparent[i]) parsed.a = Mathf.Clamp01(ReadOpacity(i) / 255f);
                else parsed.a = 1f;
                // Cached for tint targets, which take the colour from here rather than from the
                // material.
                s_groupColor[i] = parsed;
                try { if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", parsed); } catch { }
                try { if (m.HasProperty("_Color")) m.SetColor("_Color", parsed); } catch { }
                try { if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black); } catch { }
            }
        }

        // opacity 0..255 from the matching key — 160 default for SprintRefill, 255 for solid-only groups.
        static int ReadOpacity(int g)
        {
            // Groups without an opacity key report fully opaque. A stored 300 clamps to 255, and a
            // non-number or a failing read gives DefaultOpacity.
            if (g < 0 || g >= OpacityKeys.Length || string.IsNullOrEmpty(OpacityKeys[g])) return 255;
            try
            {
                string key = OpacityKeys[g];
                int def = DefaultOpacity;
                int v;
                if (int.TryParse(DartSettings.GetString(key, def.ToString()), out v)) return Mathf.Clamp(v, 0, 255);
            }
            catch { }
            return DefaultOpacity;
        }

        static string SafeGet(string key, string fallback)
        {
            // An empty stored string is treated like a missing one.
            try { string v = DartSettings.GetString(key, fallback); return string.IsNullOrEmpty(v) ? fallback : v; }
            catch { return fallback; }
        }

        /// <summary>
        /// Accepts exactly six hex digits, with optional surrounding whitespace and a leading '#';
        /// alpha is always 1. Any other length or a non-hex digit returns the fallback. For
        /// example, " #00E5FF " gives red 0, green 229/255 and blue 1.
        /// </summary>
        public static Color ParseHexColor(string s, Color fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            string t = s.Trim();
            if (t.Length > 0 && t[0] == '#') t = t.Substring(1);
            if (t.Length != 6) return fallback;
            try
            {
                int r = Convert.ToInt32(t.Substring(0, 2), 16);
                int g = Convert.ToInt32(t.Substring(2, 2), 16);
                int b = Convert.ToInt32(t.Substring(4, 2), 16);
                return new Color(r / 255f, g / 255f, b / 255f, 1f);
            }
            catch { return fallback; }
        }

        // "Universal Render Pipeline/Unlit" -> "Unlit/Color" -> any shader name containing "Unlit" -> "Sprites/Default" -> "Hidden/Internal-Colored"
        static Shader FindUnlitShader()
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh != null) return sh;
            sh = Shader.Find("Unlit/Color");
            if (sh != null) return sh;
            try
            {
                // Checks every loaded shader and takes the first whose name contains Unlit, so the
                // order of that list decides which one wins.
                Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
                if (all != null) for (int i = 0; i < all.Length; i++) { Shader s = all[i]; if (s != null && s.name != null && s.name.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0) return s; }
            }
            catch { }
            sh = Shader.Find("Sprites/Default");
            if (sh != null) return sh;
            return Shader.Find("Hidden/Internal-Colored");
        }

        /// <summary>
        /// Result of name resolution. Off hides the renderer; Group picks the colour and material;
        /// SuppressAnim requests animator disabling; Tint keeps the original materials and colours
        /// through a property block.
        /// </summary>
        struct Target
        {
            public bool Off;
            public int Group;
            public bool SuppressAnim;
            public bool Tint;

            public Target(bool off, int group, bool anim)
            {
                Off = off;
                Group = group;
                SuppressAnim = anim;
                Tint = false;
            }

            public Target(bool off, int group, bool anim, bool tint)
            {
                Off = off;
                Group = group;
                SuppressAnim = anim;
                Tint = tint;
            }
        }

        /// <summary>
        /// Hide rule matched with a case-insensitive StartsWith; SwiftPeaksOnly rules are skipped
        /// unless the signature was seen in the same scan.
        /// </summary>
        struct PrefixRule
        {
            public readonly string Prefix;
            public readonly bool SwiftPeaksOnly;

            public PrefixRule(string p, bool sp)
            {
                Prefix = p;
                SwiftPeaksOnly = sp;
            }
        }

        /// <summary>
        /// Substring rule; Sub is matched case-insensitively anywhere in the name, and T is
        /// returned unchanged on a match.
        /// </summary>
        struct ContainsRule
        {
            public readonly string Sub;
            public readonly Target T;

            public ContainsRule(string s, Target t)
            {
                Sub = s;
                T = t;
            }
        }

        /// <summary>
        /// Per-renderer snapshot taken on first claim. R is the renderer itself and T the target it
        /// was claimed with, which tells RestoreCap which fields were saved.
        /// </summary>
        sealed class Cap
        {
            public Renderer R;
            public Target T;
            public bool OrigEnabled;
            public Material[] OrigMats;
            public bool HadBlock;
            public MaterialPropertyBlock OrigBlock;
            public List<Behaviour> DisabledAnims;
        }
    }
}
