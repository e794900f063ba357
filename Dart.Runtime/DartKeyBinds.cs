/*
 * Keeps one binding per action ID: a keyboard key with an exact Ctrl/Alt/Shift combination, plus
 * one controller button or a two-button chord. Every lookup first calls EnsureLoaded, which fills
 * the live table from the defaults once, overlays the binds file, and runs migrations for older
 * file versions. Per-frame code polls IsBindDown. That call checks, in order, force-fire requests,
 * the practice and challenge gates, the suppression windows, and then Unity key state. Every
 * setter saves the whole table to the file and raises OnBindChanged. ClearForceFireFlags must run
 * once per frame so that force-fire requests expire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    // Fully-rebindable keyboard + controller mapping for every DART hotkey.
    //
    //   1. Every rebindable action is declared as a stable integer ID.
    //
    //   2. Defaults live in BuildDefaults(); everything else starts unbound.
    //
    //   3. Custom bindings persist to DartPaths.BindsFile so a user who
    //      remapped a key doesn't get it reverted on every game launch.
    //
    //   4. Poll-style API: handlers call
    //      `if (DartKeyBinds.IsBindDown(DartKeyBinds.Bind_Restart)) ...`
    //      instead of reading a hard-coded KeyCode.
    //
    public static class DartKeyBinds
    {
        // -----------------------------------------------------------------
        // Bind categories — one int per action. The int values are
        // persisted in the binds file, so DON'T renumber existing entries
        // — only append new ones.
        // -----------------------------------------------------------------
        public const int Bind_Toggle            =  0;  // Show/hide DART menu
        /// <summary>
        /// Declaration order does not matter here: the file stores each bind by its integer value,
        /// and every per-bind array is indexed by that value.
        /// </summary>
        public const int Bind_Restart           =  1;  // Restart current map
        public const int Bind_SaveState         =  2;  // Save state (active slot)
        public const int Bind_LoadState         =  3;  // Load state (active slot)
        public const int Bind_ClearPB           =  4;  // Clear PB + restart
        public const int Bind_OpenMenu          =  5;  // Open DART menu
        public const int Bind_CopyLink          =  6;  // Copy code
        public const int Bind_AutoReady         =  7;  // Toggle auto-skip XP
        public const int Bind_ToggleDebug       =  8;  // Toggle debug menu
        public const int Bind_AutoCopy          =  9;  // Toggle auto-copy-code
        public const int Bind_SwitchSlot        = 10;  // Cycle active save-state slot
        public const int Bind_DeprSlot2         = 11;  // DEPRECATED — unused
        public const int Bind_DeprSlot3         = 12;  // DEPRECATED — unused
        public const int Bind_SlowDown          = 13;  // Slow-mo one step slower
        public const int Bind_SlowUp            = 14;  // Slow-mo one step faster
        public const int Bind_SlowReset         = 15;  // Slow-mo back to 1.0x
        public const int Bind_FocusSetChat      = 16;  // DART_SET: focus chat box
        public const int Bind_SendSetChat       = 17;  // DART_SET: send message

        // -----------------------------------------------------------------
        // N-slot save-state bind ranges.
        //
        // Contiguous 10-int blocks reserve IDs for slots 1-10 of each
        // action. Consumers compute the per-slot bind ID arithmetically
        // (`Bind_SlotSwitchBase + (slot - 1)`) instead of writing out ten
        // sequential constants.
        //
        // Bind_SlotSessionBase is RESERVED — it's defined and labelled so
        // the index space stays valid.
        // -----------------------------------------------------------------
        public const int MaxSlotCount             = 10;
        /// <summary>
        /// Per-slot IDs are computed as base + (slot - 1). For example, saving to slot 4 is 28 + 3
        /// = 31, and loading slot 10 is 38 + 9 = 47.
        /// </summary>
        public const int Bind_SlotSwitchBase      = 18;   // 18..27 = slots 1..10
        public const int Bind_SlotSaveBase        = 28;   // 28..37 = slots 1..10
        public const int Bind_SlotLoadBase        = 38;   // 38..47 = slots 1..10
        public const int Bind_SlotSessionBase     = 48;   // 48..57 = session-save slots 1..10 (RESERVED)
        /// <summary>
        /// From here on the values are not in numeric order. Each new action was given an unused
        /// number, so check every existing constant before picking a value for a new one.
        /// </summary>
        public const int Bind_ZoomOut             = 173;
        public const int Bind_ZoomIn              = 174;
        public const int Bind_ZoomReset           = 175;
        public const int Bind_LoadMetroA          = 176;
        public const int Bind_LoadMetroB          = 177;
        public const int Bind_LoadGeneticsA       = 178;
        public const int Bind_LoadGeneticsB       = 179;
        public const int Bind_LoadCasinoA         = 180;
        public const int Bind_LoadCasinoB         = 181;
        public const int Bind_LoadMuseumA         = 182;
        public const int Bind_LoadMuseumB         = 183;
        public const int Bind_LoadSSRoyaleA       = 184;
        public const int Bind_LoadSSRoyaleB       = 185;
        public const int Bind_LoadSwiftPeaks      = 186;
        public const int Bind_LoadSwiftPeaksB     = 187;
        public const int Bind_LoadForestA         = 168;
        public const int Bind_LoadForestB         = 169;
        public const int Bind_LoadMoonA           = 170;
        public const int Bind_LoadMoonB           = 171;
        public const int Bind_ReturnMenu          = 188;  // Return to main menu
        public const int Bind_Opt_LowShadows      = 190;
        public const int Bind_Opt_MildLod         = 191;
        public const int Bind_Opt_NoReflProbes    = 192;
        public const int Bind_Opt_NoSsao          = 193;

        // -----------------------------------------------------------------
        // Visuals toggles — bindable hotkeys mirroring the visuals panel.
        // -----------------------------------------------------------------
        public const int Bind_Vis_KillBg          = 61;
        public const int Bind_Vis_FadeBg          = 62;
        public const int Bind_Vis_BlackOverlay    = 63;
        public const int Bind_Vis_FullGlow        = 64;
        public const int Bind_Vis_FullGlowOnlyMe  = 65;
        public const int Bind_Vis_NoGrappleGlow   = 110;

        // Overlay toggles 66-76.
        public const int Bind_Ov_Fps              = 66;  // FPS counter
        public const int Bind_Ov_Stage            = 67;  // Stage info
        public const int Bind_Ov_Stats            = 68;  // Run stats table
        public const int Bind_Ov_Slot             = 69;  // Savestate slot indicator
        public const int Bind_Ov_Queue            = 70;  // In-queue elapsed timer
        public const int Bind_Ov_NetStats         = 71;  // Net stats
        public const int Bind_Ov_SetScore         = 72;  // Set score mirror
        public const int Bind_Ov_Lobby            = 73;  // Lobby roster
        public const int Bind_Ov_Pb               = 74;  // PB / last-run delta
        public const int Bind_Ov_Input            = 75;  // Input source + binds
        public const int Bind_Ov_EditLayout       = 76;  // Toggle edit-layout mode

        // Quality-of-life toggle — mirrors the panel Quality-of-life "Auto-Ready" checkbox.
        public const int Bind_Qol_AutoReady       = 77;

        /// <summary>
        /// Optimization toggles 83..95 continue the numbering after the QoL toggle at 77.
        /// </summary>
        public const int Bind_Opt_UncapFps        = 83;
        public const int Bind_Opt_NoMsaa          = 84;
        public const int Bind_Opt_NoShadows       = 85;
        public const int Bind_Opt_DisablePostFx   = 86;
        public const int Bind_Opt_NoPixelLights   = 87;
        public const int Bind_Opt_HalfTextures    = 88;
        public const int Bind_Opt_NoAniso         = 89;
        public const int Bind_Opt_NoSoftParticles = 90;
        public const int Bind_Opt_NoRealtimeRefl  = 91;
        public const int Bind_Opt_NoDynamicBone   = 92;
        public const int Bind_Opt_NoCharTrails    = 93;
        public const int Bind_Opt_NoParallax      = 94;
        public const int Bind_Opt_NoHeavyVis      = 95;

        // -----------------------------------------------------------------
        // Extreme-Optimizations (96-105) followed by visuals / practice
        // toggles (106-109).
        // -----------------------------------------------------------------
        public const int Bind_Xopt_HalfRes         = 96;
        public const int Bind_Xopt_LowLod          = 97;
        public const int Bind_Xopt_NoDepthPrepass  = 98;
        public const int Bind_Xopt_AnimatorCull    = 99;
        public const int Bind_Xopt_LowSkin         = 100;
        public const int Bind_Xopt_NoUiFx          = 101;
        public const int Bind_Xopt_NoParticles     = 102;
        public const int Bind_Xopt_NoVfx           = 103;
        public const int Bind_Xopt_NoHdr           = 104;
        public const int Bind_Xopt_LowFpsUnfocused = 105;
        public const int Bind_Vis_NoOthersTrails   = 106;
        public const int Bind_Practice_Timer       = 107;
        public const int Bind_Practice_BottomHud   = 108;
        public const int Bind_Practice_PlayerHud   = 109;
        public const int Bind_Vis_CustomOutlines   = 189;
        public const int Bind_Rb_Enable          = 194;
        public const int Bind_Ov_Rollback        = 195;
        public const int Bind_Ov_Version         = 196;
        // Bindable toggle for Solid SD — mirrors the panel checkbox.
        public const int Bind_Vis_SolidSD        = 197;
        // Bindable toggle for the Quality-of-life "Auto-ready" checkbox.
        public const int Bind_Qol_AutoReadyLobby = 198;
        // Bindable toggle for the speedo overlay.
        public const int Bind_Ov_Speedo         = 199;
        // Extreme: shake / explosion toggles.
        public const int Bind_Xopt_NoShake        = 201;
        public const int Bind_Xopt_NoExplosionText = 202;
        public const int Bind_Xopt_NoExplosions   = 203;
        // Bindable hotkey for the Visuals "Custom Visuals" toggle.
        public const int Bind_Vis_CustomTiles     = 204;
        // Preset binds — one bind per preset row, plus custom preset slots.
        public const int Bind_Preset_Dart         = 205;
        public const int Bind_Preset_Basic        = 206;
        public const int Bind_Preset_Extreme      = 207;
        public const int Bind_Preset_Vanilla      = 208;
        public const int Bind_Preset_CustomBase   = 209;
        /// <summary>
        /// Number of consecutive IDs, starting at Bind_Preset_CustomBase, that BuildLabels names
        /// "Preset: Custom 1" and up.
        /// </summary>
        public const int PresetCustomBindCount    = 8;

        // Bindable hotkeys for the Extreme-Optimizations individual options.
        public const int Bind_Xopt_NoHookHitVfx     = 217;
        public const int Bind_Xopt_NoHookLaunchVfx  = 218;
        public const int Bind_Xopt_NoGoldenHookVfx  = 219;
        public const int Bind_Xopt_NoHookMissVfx    = 220;

        public const int Bind_Opt_HighPriority      = 221;

        // Challenge-mode binds.
        public const int Bind_Challenge_SetSpawn    = 111;
        public const int Bind_Challenge_SetEnding   = 112;
        public const int Bind_Challenge_Reset       = 113;
        public const int Bind_Challenge_RestartRun  = 114;
        public const int Bind_Challenge_DeleteKZ    = 115;

        // Alternate slots for the open-menu bind (160..167).
        public const int Bind_OpenMenuAltBase       = 160;
        /// <summary>
        /// The alternate open-menu IDs are Bind_OpenMenuAltBase + 0 through + 7. OpenMenuBindIds,
        /// IsOpenMenuDown and the migrations all walk exactly this many.
        /// </summary>
        public const int OpenMenuAltCount           = 8;

        public const int Bind_Opt_NoJumpVfx         = 222;

        public const int Bind_Vis_GrappleColor      = 223;
        public const int Bind_Vis_GrappleSelf       = 224;
        public const int Bind_Vis_GrappleOthers     = 225;
        public const int Bind_Vis_GrappleDetailed   = 226;

        // Audio mods
        public const int Bind_Snd_SelfScope         = 227;
        public const int Bind_Snd_CustomGrapple     = 228;
        public const int Bind_Snd_CustomJump        = 229;

        // Rollback run-cam.
        public const int Bind_Cam_Rollback          = 230;
        // Cinematic menu camera.
        public const int Bind_Vis_CineMenu          = 231;

        // Custom chat.
        public const int Bind_Vis_CustomChat        = 232;
        public const int Bind_Vis_ChatName          = 233;
        public const int Bind_Vis_ChatMsg           = 234;
        public const int Bind_Vis_HidePrompts       = 235;
        public const int Bind_Vis_SbHitbox          = 236;

        /// <summary>
        /// Sizes every per-bind array: defaults, labels, live binds and force-fire state. It also
        /// bounds every ID check, and the loader drops file lines whose ID is not below it, so any
        /// new constant must be smaller than this value.
        /// </summary>
        public const int BindCount = 237;

        /// <summary>
        /// Written as the first line of every save. A loaded file with a lower number triggers the
        /// migrations in EnsureLoaded, which then rewrite the file at this version.
        /// </summary>
        private const int FileVersion = 7;

        // -----------------------------------------------------------------
        // State
        // -----------------------------------------------------------------
        public struct Bind
        {
            /// <summary>
            /// Must match the held modifiers exactly (see CheckBindDown). A bind with None will not
            /// fire while Shift, Ctrl or Alt is held.
            /// </summary>
            public BindMods Mods;       // Ctrl / Alt / Shift combo required
            public KeyCode  Primary;    // keyboard key (0 = none)
            public KeyCode  JoyA;       // first controller button (0 = none)
            /// <summary>
            /// A bind counts as unbound when Primary and JoyA are both None, whatever Mods or JoyB
            /// hold.
            /// </summary>
            public KeyCode  JoyB;       // optional second controller button (0 = single-button bind);
                                        //   when set, BOTH must be held
            public bool     IsUnbound => Primary == KeyCode.None && JoyA == KeyCode.None;
            /// <summary>
            /// Builds a keyboard-only bind with no modifiers and no controller buttons.
            /// Bind.Key(KeyCode.None) is the unbound value used throughout.
            /// </summary>
            public static Bind Key(KeyCode k)
            {
                return new Bind { Mods = BindMods.None, Primary = k };
            }
        }

        /// <summary>
        /// The three flags combine into one byte. For example, Ctrl+Shift is 1 | 4 = 5, which Save
        /// writes as "5" and TryParseBind reads back with mask 7.
        /// </summary>
        [Flags]
        public enum BindMods : byte
        {
            None  = 0,
            Ctrl  = 1 << 0,
            Alt   = 1 << 1,
            Shift = 1 << 2,
        }

        // Defaults — the panel uses these for the initial value AND for
        // "Reset to Defaults". Only the open-menu slots ship bound; every
        // other bind starts unbound.
        private static readonly Bind[] s_defaults = BuildDefaults();

        // Open-menu defaults: F2, plus alt slots Insert and Shift+P.
        // The remaining alt slots ship unbound.
        private static Bind[] BuildDefaults()
        {
            // Starts with every ID unbound, then overrides only the three open-menu entries.
            // ResetToDefaults, ResetBind and the first step of EnsureLoaded all copy from this
            // array.
            var arr = new Bind[BindCount];
            for (int i = 0; i < BindCount; i++)
                arr[i] = Bind.Key(KeyCode.None);

            // F2 on the main slot, Insert on alt slot 0, and Shift+P on alt slot 1. This is the
            // same set ResetAllButMenuV7 restores when the file is older than FileVersion.
            arr[Bind_OpenMenu]                  = Bind.Key(KeyCode.F2);
            arr[Bind_OpenMenuAltBase + 0]       = Bind.Key(KeyCode.Insert);
            arr[Bind_OpenMenuAltBase + 1]       = new Bind { Mods = BindMods.Shift, Primary = KeyCode.P };
            return arr;
        }

        /// <summary>
        /// Builds the display name per ID, used by the panel, the fire log and LogCustomBinds. An
        /// ID that gets no assignment here keeps a null entry, which GetLabel returns as is.
        /// </summary>
        private static string[] BuildLabels()
        {
            var arr = new string[BindCount];
            arr[Bind_Toggle]        = "Toggle Dart";
            arr[Bind_Restart]       = "Restart map";
            arr[Bind_SaveState]     = "Save state (active slot)";
            arr[Bind_LoadState]     = "Load state (active slot)";
            arr[Bind_ClearPB]       = "Clear PB + Restart";
            arr[Bind_OpenMenu]      = "Open DART Menu";
            arr[Bind_CopyLink]      = "Copy code";
            arr[Bind_AutoReady]       = "Toggle Auto-Skip XP";
            arr[Bind_ToggleDebug]   = "Toggle Debug menu";
            arr[Bind_AutoCopy]      = "Toggle Auto-copy-code";
            arr[Bind_SwitchSlot]    = "Switch slot (cycle)";
            arr[Bind_DeprSlot2]     = "(unused)";
            arr[Bind_DeprSlot3]     = "(unused)";
            arr[Bind_SlowDown]      = "Slow-mo: slower";
            arr[Bind_SlowUp]        = "Slow-mo: faster";
            arr[Bind_SlowReset]     = "Slow-mo: default (1.0x)";
            arr[Bind_FocusSetChat]  = "Focus Set chat";
            arr[Bind_SendSetChat]   = "Send Set chat message";
            arr[Bind_Vis_KillBg]       = "Visuals: Custom background";
            arr[Bind_Vis_FadeBg]       = "Visuals: Fade background";
            arr[Bind_Vis_BlackOverlay] = "Visuals: Black overlay";
            arr[Bind_Vis_FullGlow]     = "Visuals: Full glow";
            arr[Bind_Vis_FullGlowOnlyMe] = "Visuals: Full glow only me";
            arr[Bind_Vis_NoOthersTrails] = "Visuals: Disable other trails";
            arr[Bind_Vis_CustomOutlines] = "Visuals: Custom Character Outlines";
            arr[Bind_Vis_SolidSD]        = "Visuals: Custom Sudden Death";
            arr[Bind_Vis_NoGrappleGlow]  = "Visuals: Disable grapple ceiling glow";
            arr[Bind_Xopt_NoShake]       = "Extreme: No shake";
            arr[Bind_Xopt_NoExplosionText] = "Extreme: No explosion text";
            arr[Bind_Xopt_NoExplosions]    = "Extreme: No explosions";
            arr[Bind_Vis_CustomTiles]    = "Visuals: Custom Visuals";
            arr[Bind_Preset_Dart]        = "Preset: DART";
            arr[Bind_Preset_Basic]       = "Preset: Basic";
            arr[Bind_Preset_Extreme]     = "Preset: Extreme";
            arr[Bind_Preset_Vanilla]     = "Preset: Vanilla (reset)";
            // Custom preset i (zero-based) gets ID Bind_Preset_CustomBase + i and the label number
            // i + 1. For example, i = 2 gives ID 211 and the label "Preset: Custom 3".
            for (int i = 0; i < PresetCustomBindCount; i++)
                arr[Bind_Preset_CustomBase + i] = "Preset: Custom " + (i + 1);
            arr[Bind_Xopt_NoHookHitVfx]  = "Extreme: No hook hit VFX";
            arr[Bind_Xopt_NoHookLaunchVfx] = "Extreme: No hook launch VFX";
            arr[Bind_Xopt_NoGoldenHookVfx] = "Extreme: No Golden Hook VFX";
            arr[Bind_Xopt_NoHookMissVfx]   = "Extreme: No hook miss VFX";
            arr[Bind_Opt_HighPriority] = "Optimizations: High process priority";
            arr[Bind_Opt_NoJumpVfx] = "Opt: No jump particles";
            arr[Bind_Vis_GrappleColor] = "Visuals: Custom grapple color";
            arr[Bind_Vis_GrappleSelf] = "Visuals: Grapple colour (Self)";
            arr[Bind_Vis_GrappleOthers] = "Visuals: Grapple colour (Others)";
            arr[Bind_Vis_GrappleDetailed] = "Visuals: Detailed rope effect";
            arr[Bind_Snd_SelfScope] = "Sounds: Sound Volume";
            arr[Bind_Snd_CustomGrapple] = "Sounds: Custom grapple sound";
            arr[Bind_Snd_CustomJump] = "Sounds: Custom jump sound";
            arr[Bind_Cam_Rollback] = "Rollback: Rollback cam";
            arr[Bind_Vis_CineMenu] = "Visuals: Cinematic menu cam";
            arr[Bind_Vis_CustomChat] = "Visuals: Custom chat";
            arr[Bind_Vis_ChatName] = "Visuals: Chat name colour";
            arr[Bind_Vis_ChatMsg] = "Visuals: Chat message colour";
            arr[Bind_Vis_HidePrompts] = "Visuals: Disable overlays emotes/chat";
            arr[Bind_Vis_SbHitbox] = "Visuals: Superboost hitboxes";
            arr[Bind_Challenge_SetSpawn]    = "Challenge: Set spawn (edit mode)";
            arr[Bind_Challenge_SetEnding]   = "Challenge: Set ending (edit mode)";
            arr[Bind_Challenge_Reset]       = "Challenge: Reset attempt";
            arr[Bind_Challenge_RestartRun]  = "Challenge: Restart Run";
            arr[Bind_Challenge_DeleteKZ]    = "Challenge: Delete kill zone (hover)";
            arr[Bind_Qol_AutoReadyLobby]    = "QoL: Toggle Auto Ready";
            arr[Bind_Ov_Speedo]             = "Overlay: Speedo";
            arr[Bind_Practice_Timer]        = "Practice: Toggle timer";
            arr[Bind_Practice_BottomHud]    = "Practice: Toggle bottom HUD";
            arr[Bind_Practice_PlayerHud]    = "Practice: Toggle player HUD";
            arr[Bind_ZoomOut]               = "Camera: zoom out";
            arr[Bind_ZoomIn]                = "Camera: zoom in";
            arr[Bind_ZoomReset]             = "Camera: reset zoom";
            arr[Bind_LoadMetroA]            = "Map: Metro A";
            arr[Bind_LoadMetroB]            = "Map: Metro B";
            arr[Bind_LoadGeneticsA]         = "Map: Genetics Lab A";
            arr[Bind_LoadGeneticsB]         = "Map: Genetics Lab B";
            arr[Bind_LoadCasinoA]           = "Map: Casino A";
            arr[Bind_LoadCasinoB]           = "Map: Casino B";
            arr[Bind_LoadMuseumA]           = "Map: Museum A";
            arr[Bind_LoadMuseumB]           = "Map: Museum B";
            arr[Bind_LoadSSRoyaleA]         = "Map: SS Royale A";
            arr[Bind_LoadSSRoyaleB]         = "Map: SS Royale B";
            arr[Bind_LoadSwiftPeaks]        = "Map: Swift Peaks";
            arr[Bind_LoadSwiftPeaksB]       = "Map: Swift Peaks B";
            arr[Bind_LoadForestA]           = "Map: Forest A";
            arr[Bind_LoadForestB]           = "Map: Forest B";
            arr[Bind_LoadMoonA]             = "Map: Moon A";
            arr[Bind_LoadMoonB]             = "Map: Moon B";
            arr[Bind_ReturnMenu]            = "Return to main menu";
            arr[Bind_Ov_Fps]                = "Overlay: FPS counter";
            arr[Bind_Ov_Stage]              = "Overlay: Stage info";
            arr[Bind_Ov_Stats]              = "Overlay: Run stats";
            arr[Bind_Ov_Slot]               = "Overlay: Savestate slot";
            arr[Bind_Ov_Queue]              = "Overlay: In-queue timer";
            arr[Bind_Ov_NetStats]           = "Overlay: Net stats";
            arr[Bind_Ov_SetScore]           = "Overlay: Set score mirror";
            arr[Bind_Ov_Lobby]              = "Overlay: Lobby roster";
            arr[Bind_Ov_Pb]                 = "Overlay: PB / last-run delta";
            arr[Bind_Ov_Input]              = "Overlay: Input source + binds";
            arr[Bind_Ov_EditLayout]         = "Overlay: Edit layout";
            arr[Bind_Qol_AutoReady]            = "QoL: Auto-Ready";
            arr[Bind_Opt_UncapFps]          = "Opt: Uncap FPS";
            arr[Bind_Opt_NoMsaa]            = "Opt: Disable MSAA";
            arr[Bind_Opt_NoShadows]         = "Opt: Disable shadows";
            arr[Bind_Opt_DisablePostFx]     = "Opt: Disable post-FX";
            arr[Bind_Opt_NoPixelLights]     = "Opt: Disable realtime lights";
            arr[Bind_Opt_HalfTextures]      = "Opt: Half-res textures";
            arr[Bind_Opt_NoAniso]           = "Opt: Disable anisotropic";
            arr[Bind_Opt_NoSoftParticles]   = "Opt: Disable soft particles";
            arr[Bind_Opt_NoRealtimeRefl]    = "Opt: Disable realtime reflections";
            arr[Bind_Opt_NoDynamicBone]     = "Opt: Disable DynamicBone";
            arr[Bind_Opt_NoCharTrails]      = "Opt: Disable speed-trails";
            arr[Bind_Opt_NoParallax]        = "Opt: Disable BG parallax";
            arr[Bind_Opt_NoHeavyVis]        = "Opt: Disable debug visualizers";
            arr[Bind_Opt_LowShadows]        = "Opt: Low shadows";
            arr[Bind_Opt_MildLod]           = "Opt: Mild LOD bias";
            arr[Bind_Opt_NoReflProbes]      = "Opt: Disable reflection probes";
            arr[Bind_Opt_NoSsao]            = "Opt: Disable ambient occlusion";
            arr[Bind_Rb_Enable]             = "Rollback: Toggle on/off";
            arr[Bind_Ov_Rollback]           = "Rollback: Overlay";
            arr[Bind_Ov_Version]            = "Overlay: DART version";
            arr[Bind_Xopt_HalfRes]          = "Extreme: Half-resolution";
            arr[Bind_Xopt_LowLod]           = "Extreme: Low LOD";
            arr[Bind_Xopt_NoDepthPrepass]   = "Extreme: Kill depth prepass";
            arr[Bind_Xopt_LowSkin]          = "Extreme: Low skinning quality";
            arr[Bind_Xopt_NoUiFx]           = "Extreme: Disable UI effects";
            arr[Bind_Xopt_NoParticles]      = "Extreme: Disable particles";
            arr[Bind_Xopt_NoVfx]            = "Extreme: Disable VFX Graph";
            arr[Bind_Xopt_NoHdr]            = "Extreme: Disable HDR";
            arr[Bind_Xopt_LowFpsUnfocused]  = "Extreme: Cap FPS unfocused (removed)";
            // Labels all four 10-slot blocks in one pass. For example, slot n = 3 labels IDs 20,
            // 30, 40 and 50.
            for (int i = 0; i < MaxSlotCount; i++)
            {
                int n = i + 1;
                arr[Bind_SlotSwitchBase + i]  = "Switch to slot " + n;
                arr[Bind_SlotSaveBase + i]    = "Save to slot " + n;
                arr[Bind_SlotLoadBase + i]    = "Load slot " + n;
                arr[Bind_SlotSessionBase + i] = "Session-save slot " + n + " (reserved)";
            }
            // Every alternate open-menu slot shares the main slot's label, so the panel lists them
            // as the same action.
            for (int i = 0; i < OpenMenuAltCount; i++)
                arr[Bind_OpenMenuAltBase + i] = "Open DART Menu";
            return arr;
        }

        private static readonly string[] s_labels = BuildLabels();
        /// <summary>
        /// Returns "?" for an ID outside 0..BindCount-1 instead of throwing. This does not call
        /// EnsureLoaded, since labels do not depend on the file.
        /// </summary>
        public static string GetLabel(int bindId)
        {
            if (bindId < 0 || bindId >= BindCount) return "?";
            return s_labels[bindId];
        }

        // Live, current bindings. Backing store for IsBindDown().
        private static readonly Bind[] s_current = new Bind[BindCount];
        // Keys that were just bound stay quiet for a short window so the
        // press that captured them doesn't immediately fire the bind.
        private static readonly Dictionary<KeyCode, float> s_suppressUntil
            = new Dictionary<KeyCode, float>();

        /// <summary>
        /// Returns only the keyboard key, ignoring modifiers and controller buttons. Use
        /// GetBindFull when the whole combination matters.
        /// </summary>
        public static KeyCode GetBind(int bindId)
        {
            EnsureLoaded();
            if (bindId < 0 || bindId >= BindCount) return KeyCode.None;
            return s_current[bindId].Primary;
        }

        /// <summary>
        /// Returns a copy of the struct, so changing the result does nothing to the live table; go
        /// through SetBindFull to store a change. An out-of-range ID gives default(Bind), which is
        /// unbound.
        /// </summary>
        public static Bind GetBindFull(int bindId)
        {
            EnsureLoaded();
            if (bindId < 0 || bindId >= BindCount) return default(Bind);
            return s_current[bindId];
        }

        /// <summary>
        /// Replaces the whole bind, so any modifiers and controller buttons already set on this ID
        /// are cleared, not kept.
        /// </summary>
        public static void SetBind(int bindId, KeyCode code)
        {
            SetBindFull(bindId, new Bind
            {
                Mods      = BindMods.None,
                Primary   = code,
            });
        }

        /// <summary>
        /// An out-of-range ID is ignored without saving or raising the event. A valid ID overwrites
        /// the slot, suppresses each newly bound key, writes the full file, then notifies listeners
        /// with the new display string.
        /// </summary>
        public static void SetBindFull(int bindId, Bind bind)
        {
            EnsureLoaded();
            if (bindId < 0 || bindId >= BindCount) return;
            s_current[bindId] = bind;
            // The 0.3 s window stops the same key press that was captured during rebinding from
            // firing the bind on that frame or the next few frames.
            if (bind.Primary != KeyCode.None) SuppressKey(bind.Primary, 0.3f);
            if (bind.JoyA    != KeyCode.None) SuppressKey(bind.JoyA,    0.3f);
            if (bind.JoyB    != KeyCode.None) SuppressKey(bind.JoyB,    0.3f);
            // Saves on every change, rewriting every bind line, so a crash right after a rebind
            // still keeps it.
            Save();
            // Exceptions thrown by subscribers are swallowed so that a faulty listener cannot undo
            // a bind that has already been saved.
            try { OnBindChanged?.Invoke(bindId, GetBindDisplay(bindId)); } catch { }
        }

        // Fires when a bind slot changes (set, reset, or reset-all with
        // bindId -1). Subscribers receive (bindId, displayString).
        public static event Action<int, string> OnBindChanged;

        // Challenge-mode method binds are intentionally blocked while
        // ChallengeAttemptGate is ON.
        private static readonly HashSet<int> s_attemptBlockedBinds = BuildAttemptBlockedBinds();

        /// <summary>
        /// Covers the single-slot save/load actions plus every ID in all four per-slot blocks, so
        /// gating does not depend on which slot a user bound.
        /// </summary>
        private static HashSet<int> BuildAttemptBlockedBinds()
        {
            var s = new HashSet<int>
            {
                // Save / load state.
                Bind_SaveState,
                Bind_LoadState,
                Bind_SwitchSlot,
                Bind_ClearPB,
                Bind_Restart,

                // Challenge controls that would enter edit modes.
                Bind_Challenge_SetSpawn,
                Bind_Challenge_SetEnding,

                // Slow-mo controls.
                Bind_SlowDown,
                Bind_SlowUp,
                Bind_SlowReset,

                // Camera zoom.
                Bind_ZoomOut,
                Bind_ZoomIn,
                Bind_ZoomReset,
            };
            // Adds all 40 per-slot IDs (four blocks of MaxSlotCount), including the reserved
            // session-save block.
            for (int i = 0; i < MaxSlotCount; i++)
            {
                s.Add(Bind_SlotSwitchBase + i);
                s.Add(Bind_SlotSaveBase + i);
                s.Add(Bind_SlotLoadBase + i);
                s.Add(Bind_SlotSessionBase + i);
            }
            return s;
        }

        /// <summary>
        /// False whenever ChallengeAttemptGate is off. IsBindDownCore checks this only after the
        /// force-fire check, so forced binds are never blocked here.
        /// </summary>
        public static bool IsBindBlockedByAttemptGate(int bindId)
        {
            return ChallengeAttemptGate && s_attemptBlockedBinds.Contains(bindId);
        }

        // Suppress key presses of `code` for `seconds` real-time seconds.
        // Called by SetBindFull for every newly bound key.
        public static void SuppressKey(KeyCode code, float seconds)
        {
            // KeyCode.None never enters the table, so unbound fields cannot suppress anything.
            if (code == KeyCode.None) return;
            // Uses unscaled time, so slow-mo does not stretch the window. Calling again for the
            // same key replaces the end time instead of extending it, and entries are never
            // removed, only outlasted.
            try { s_suppressUntil[code] = UnityEngine.Time.unscaledTime + seconds; }
            catch { }
        }

        // True while `code` is inside its suppression window, or while
        // PanelOpenSuppressAll is set.
        private static bool IsSuppressed(KeyCode code)
        {
            // The panel-wide flag wins over the per-key table, so a key with no entry still reads
            // as suppressed while it is set.
            if (PanelOpenSuppressAll) return true;
            float until;
            if (!s_suppressUntil.TryGetValue(code, out until)) return false;
            return UnityEngine.Time.unscaledTime < until;
        }

        // Same as IsSuppressed except it ignores PanelOpenSuppressAll.
        private static bool IsSuppressedIgnorePanel(KeyCode code)
        {
            float until;
            if (!s_suppressUntil.TryGetValue(code, out until)) return false;
            return UnityEngine.Time.unscaledTime < until;
        }

        // Reset all bindings back to factory defaults and save them.
        // The panel's "Reset to Defaults" button calls this.
        public static void ResetToDefaults()
        {
            // Copies every slot from s_defaults, leaving only the open-menu binds set. The event
            // uses bindId -1 and a fixed text instead of a per-bind display string.
            EnsureLoaded();
            for (int i = 0; i < BindCount; i++)
                s_current[i] = s_defaults[i];
            Save();
            try { OnBindChanged?.Invoke(-1, "reset all"); } catch { }
        }

        // Reset a single bind back to its default.
        public static void ResetBind(int bindId)
        {
            // Unlike SetBindFull, this does not suppress the restored keys, so a default key that
            // is already held can fire right away.
            EnsureLoaded();
            if (bindId < 0 || bindId >= BindCount) return;
            s_current[bindId] = s_defaults[bindId];
            Save();
            try { OnBindChanged?.Invoke(bindId, GetBindDisplay(bindId)); }
            catch { }
        }

        // Snapshot of currently-held modifiers.
        public static BindMods CurrentModifiers()
        {
            // Left and right variants count the same, and AltGr counts as Alt. Command and Meta
            // are not read, so holding them never stops a bind from matching.
            BindMods m = BindMods.None;
            if (UnityEngine.Input.GetKey(KeyCode.LeftControl)
             || UnityEngine.Input.GetKey(KeyCode.RightControl))
                m |= BindMods.Ctrl;
            if (UnityEngine.Input.GetKey(KeyCode.LeftAlt)
             || UnityEngine.Input.GetKey(KeyCode.RightAlt)
             || UnityEngine.Input.GetKey(KeyCode.AltGr))
                m |= BindMods.Alt;
            if (UnityEngine.Input.GetKey(KeyCode.LeftShift)
             || UnityEngine.Input.GetKey(KeyCode.RightShift))
                m |= BindMods.Shift;
            return m;
        }

        /// <summary>
        /// Also reports Command and Meta, although CurrentModifiers never includes them.
        /// </summary>
        public static bool IsModifierKey(KeyCode k)
        {
            return k == KeyCode.LeftControl   || k == KeyCode.RightControl
                || k == KeyCode.LeftAlt       || k == KeyCode.RightAlt
                || k == KeyCode.AltGr
                || k == KeyCode.LeftShift     || k == KeyCode.RightShift
                || k == KeyCode.LeftCommand   || k == KeyCode.RightCommand
                || k == KeyCode.LeftMeta      || k == KeyCode.RightMeta;
        }

        public static bool IsJoystickButton(KeyCode k)
        {
            // The range runs from JoystickButton0 through 689, the last per-pad code named in
            // FormatJoyButton's comment. Codes the pad layer reports as synthetic also count.
            int v = (int)k;
            if (v >= (int)KeyCode.JoystickButton0 &&
                v <= 689) return true;
            if (DartPadInput.IsSyntheticPad(k)) return true;
            return false;
        }

        // -----------------------------------------------------------------
        // Force-fire API: callers can make IsBindDown(bindId) return true
        // without any physical key being pressed.
        //
        //   - `RequestForceFire(id)` — reads true until the next
        //     ClearForceFireFlags() pass.
        //
        //   - `RequestForceFireSticky(id, frames)` — reads true for the
        //     next `frames` ClearForceFireFlags() passes.
        //
        //   - `RequestForceFireOnce(id, maxFrames)` — sticky, but the first
        //     consuming IsBindDown read clears it.
        // -----------------------------------------------------------------
        private static readonly bool[]  s_forceFire           = new bool[BindCount];
        /// <summary>
        /// Frames left before a forced entry expires. A value above 0 means the entry counts toward
        /// s_forceFirePending.
        /// </summary>
        private static readonly int[]   s_forceFireFramesLeft = new int[BindCount];
        /// <summary>
        /// Marks entries that the first consuming IsBindDown read should clear, rather than leaving
        /// them to expire by countdown.
        /// </summary>
        private static readonly bool[]  s_forceFireOnce       = new bool[BindCount];  // edge-style consume
        // How many s_forceFire entries still have frames pending.
        // ClearForceFireFlags() early-outs when this is 0 instead of
        // walking every slot.
        private static int s_forceFirePending;

        // While true, every key press reads as suppressed, so no bind
        // fires from a physical key (force-fire still does).
        public static bool PanelOpenSuppressAll = false;

        // Challenge attempt gate — while true, binds listed in
        // s_attemptBlockedBinds never fire from a key press. Force-fire is
        // checked before this gate and still goes through.
        public static bool ChallengeAttemptGate = false;

        /// <summary>
        /// An entry that is already forced for more frames keeps its longer countdown. Only a
        /// 0-to-1 arm increments the pending count, so repeated calls within one frame are counted
        /// once.
        /// </summary>
        public static void RequestForceFire(int bindId)
        {
            if (bindId < 0 || bindId >= BindCount) return;
            s_forceFire[bindId] = true;
            if (s_forceFireFramesLeft[bindId] < 1)
            {
                // 0 → 1 transition: entry just became forced this frame.
                s_forceFireFramesLeft[bindId] = 1;
                s_forceFirePending++;
            }
        }

        /// <summary>
        /// A frames value of 0 or below is raised to 1.
        /// </summary>
        public static void RequestForceFireSticky(int bindId, int frames)
        {
            if (bindId < 0 || bindId >= BindCount) return;
            if (frames < 1) frames = 1;
            s_forceFire[bindId] = true;
            // Bump pending count only on the first-arm transition; a
            // subsequent extend keeps the same slot alive with a fresher
            // countdown.
            if (s_forceFireFramesLeft[bindId] < 1) s_forceFirePending++;
            // Extends but never shortens. For example, if 3 frames are left and the request is for
            // 2, it stays at 3; a later request for 5 raises it to 5.
            if (s_forceFireFramesLeft[bindId] < frames)
                s_forceFireFramesLeft[bindId] = frames;
        }

        // Sticky hold that is released by the first consuming read.
        public static void RequestForceFireOnce(int bindId, int maxFrames)
        {
            // An invalid ID is already rejected inside RequestForceFireSticky; the range check
            // here only guards the array write.
            RequestForceFireSticky(bindId, maxFrames);
            if (bindId >= 0 && bindId < BindCount)
                s_forceFireOnce[bindId] = true;
        }

        // Tear down force state for `bindId`. Symmetric with the
        // count-bookkeeping in Request*.
        private static void ConsumeForceFire(int bindId)
        {
            // Clears all three pieces of state so the next ClearForceFireFlags pass skips this
            // entry.
            s_forceFireOnce[bindId] = false;
            s_forceFire[bindId] = false;
            // Decrements pending only if the countdown was still live, mirroring the single
            // increment made when the entry was armed.
            if (s_forceFireFramesLeft[bindId] > 0)
            {
                s_forceFireFramesLeft[bindId] = 0;
                s_forceFirePending--;
            }
            // Clamped so that bookkeeping can never drive the early-out counter negative.
            if (s_forceFirePending < 0) s_forceFirePending = 0;
        }

        // Reads the bind without consuming one-shot force state.
        public static bool PeekBindDown(int bindId)
        {
            // Meant for UI or checks that must not use up a RequestForceFireOnce signal before the
            // real handler reads it.
            return IsBindDownCore(bindId, consume: false);
        }

        // Per-frame countdown of force-fire state: each pending entry loses
        // one frame and is cleared when it reaches zero.
        public static void ClearForceFireFlags()
        {
            // Skips the full scan of BindCount entries on frames with nothing armed.
            if (s_forceFirePending <= 0) return;
            for (int i = 0; i < BindCount; i++)
            {
                // Example: a sticky request of 3 frames reads true through the first two passes (3
                // to 2, then 2 to 1) and is cleared on the third pass, when the count reaches 0.
                if (s_forceFireFramesLeft[i] > 0)
                {
                    s_forceFireFramesLeft[i]--;
                    if (s_forceFireFramesLeft[i] == 0)
                    {
                        s_forceFire[i] = false;
                        s_forceFireOnce[i] = false;
                        s_forceFirePending--;
                    }
                }
                else
                {
                    // Entries with no countdown left are cleared too, covering any flag that is
                    // still set without a live count.
                    s_forceFire[i] = false;
                    s_forceFireOnce[i] = false;
                }
            }
            if (s_forceFirePending < 0) s_forceFirePending = 0;
        }

        // -----------------------------------------------------------------
        // Practice-only binds: guard IsBindDown so they only fire when
        // DartSlowMo.InPractice is true.
        // -----------------------------------------------------------------
        private static bool IsPracticeOnlyBind(int bindId)
        {
            // These four return false outside practice mode, even when force-fired, because the
            // practice check comes before the force-fire check.
            return bindId == Bind_Restart
                || bindId == Bind_SaveState
                || bindId == Bind_LoadState
                || bindId == Bind_ClearPB;
        }

        public static bool IsBindDown(int bindId)
        {
            // The consuming read: one-shot force-fire entries are cleared here when they fire.
            return IsBindDownCore(bindId, consume: true);
        }

        // `consume=false` peeks without clearing one-shot force flags.
        private static bool IsBindDownCore(int bindId, bool consume)
        {
            try
            {
                // Bind_Toggle never fires through this method, whether from a key or from
                // force-fire.
                if (bindId == Bind_Toggle) return false;
                EnsureLoaded();
                if (bindId < 0 || bindId >= BindCount) return false;
                // Practice-only binds: suppress outside practice mode.
                if (IsPracticeOnlyBind(bindId) && !DartSlowMo.InPractice) return false;

                // A forced entry reads true regardless of physical input, panel suppression or the
                // attempt gate.
                if (s_forceFire[bindId])
                {
                    // One-shot entries end at the first consuming read. Plain and sticky entries
                    // stay true until ClearForceFireFlags counts them down.
                    if (consume && s_forceFireOnce[bindId])
                        ConsumeForceFire(bindId);
                    return true;
                }

                // Applied only to physical presses, after force-fire has had its chance.
                if (IsBindBlockedByAttemptGate(bindId))
                    return false;

                // This is a press-edge test: CheckBindDown uses GetKeyDown and JoyKeyDown, so a
                // held key fires once rather than every frame.
                bool down = CheckBindDown(s_current[bindId],
                                           allowWhilePanelOpen: false);
                // Diagnostic: log when a practice bind actually fires.
                if (down && IsPracticeOnlyBind(bindId))
                {
                    try
                    {
                        UnityEngine.Debug.Log(
                            "[DART.DartKeyBinds] '" + GetLabel(bindId)
                            + "' fired via " + FormatBind(s_current[bindId])
                            + " (bind id " + bindId + ")");
                    }
                    catch { }
                }
                // Any exception anywhere in the path reads as not pressed, so a failing check
                // never triggers an action.
                return down;
            }
            catch { return false; }
        }

        // Like IsBindDown but bypasses the panel-open suppression, the
        // force-fire flags and the practice / attempt gates.
        public static bool IsBindDownIgnorePanel(int bindId)
        {
            // Still honours each key's short capture window; only the panel-wide flag is ignored.
            // Bind_Toggle and out-of-range IDs get no special handling beyond the range check.
            try
            {
                EnsureLoaded();
                if (bindId < 0 || bindId >= BindCount) return false;
                // Reads the same live table as IsBindDown, so rebinding affects both paths.
                return CheckBindDown(s_current[bindId], allowWhilePanelOpen: true);
            }
            catch { return false; }
        }

        // ID arrays for OpenMenu aggregation. The first slot is the
        // canonical Bind_OpenMenu; the rest are the alt slots.
        public static int[] OpenMenuBindIds()
        {
            // Returns a fresh array of 1 + OpenMenuAltCount IDs on each call; the migrations rely
            // on index 0 being the main slot.
            var ids = new int[1 + OpenMenuAltCount];
            ids[0] = Bind_OpenMenu;
            for (int i = 0; i < OpenMenuAltCount; i++)
                ids[1 + i] = Bind_OpenMenuAltBase + i;
            return ids;
        }

        // True if ANY of OpenMenu's bind slots was just pressed.
        public static bool IsOpenMenuDown()
        {
            // Panel-open suppression OFF for OpenMenu — pressing it while the
            // menu is already open should still register so the user can
            // close it from inside.
            if (IsBindDownIgnorePanel(Bind_OpenMenu)) return true;
            // Stops at the first slot that fires, so several bound slots pressed together still
            // count as one open-menu press.
            for (int i = 0; i < OpenMenuAltCount; i++)
                if (IsBindDownIgnorePanel(Bind_OpenMenuAltBase + i)) return true;
            return false;
        }

        // First unbound slot in the OpenMenu set, or -1 if all are
        // bound. The bind capture flow uses this to decide where a
        // fresh keypress should land.
        public static int FirstFreeOpenMenuSlot()
        {
            EnsureLoaded();
            // The main slot is filled first, then the alternates in order, so a new capture goes
            // to the lowest free open-menu slot.
            if (s_current[Bind_OpenMenu].IsUnbound) return Bind_OpenMenu;
            for (int i = 0; i < OpenMenuAltCount; i++)
            {
                int id = Bind_OpenMenuAltBase + i;
                if (s_current[id].IsUnbound) return id;
            }
            return -1;
        }

        // How many of the OpenMenu slots are currently bound.
        // 0..(1 + OpenMenuAltCount).
        public static int CountBoundOpenMenu()
        {
            EnsureLoaded();
            // Counts each slot once, even if two slots hold the same combination.
            int n = s_current[Bind_OpenMenu].IsUnbound ? 0 : 1;
            for (int i = 0; i < OpenMenuAltCount; i++)
                if (!s_current[Bind_OpenMenuAltBase + i].IsUnbound) n++;
            return n;
        }

        /// <summary>
        /// Compares all four fields, so binds with the same key but different modifiers or
        /// controller buttons are treated as different.
        /// </summary>
        private static bool BindsEqual(Bind a, Bind b)
        {
            return a.Mods == b.Mods
                && a.Primary == b.Primary
                && a.JoyA == b.JoyA
                && a.JoyB == b.JoyB;
        }

        /// <summary>
        /// Collects the bound open-menu combinations in slot order without duplicates, appends F2
        /// and Insert if they are missing, and writes the list back from the main slot onward.
        /// Example: slots [F2, F2, unbound, ...] become [F2, Insert, unbound, ...].
        /// </summary>
        private static void MigrateOpenMenuV5()
        {
            var preserved = new System.Collections.Generic.List<Bind>();
            foreach (int id in OpenMenuBindIds())
            {
                Bind b = s_current[id];
                if (b.IsUnbound) continue;
                bool dup = false;
                foreach (Bind p in preserved)
                    if (BindsEqual(p, b)) { dup = true; break; }
                if (!dup) preserved.Add(b);
            }
            // User combinations come first, so any custom open-menu key stays in the main slot and
            // the built-in keys fill the slots after it.
            foreach (Bind canon in new[]
            {
                Bind.Key(KeyCode.F2),
                Bind.Key(KeyCode.Insert),
            })
            {
                bool dup = false;
                foreach (Bind p in preserved)
                    if (BindsEqual(p, canon)) { dup = true; break; }
                if (!dup) preserved.Add(canon);
            }
            // Slots past the end of the list are cleared, so the result is packed with no gaps.
            int[] ids = OpenMenuBindIds();
            for (int i = 0; i < ids.Length; i++)
                s_current[ids[i]] = i < preserved.Count
                    ? preserved[i]
                    : Bind.Key(KeyCode.None);
        }

        // v7 migration: keep the open-menu binds only; every other bind → unbound.
        private static void ResetAllButMenuV7()
        {
            // Same dedupe-and-append pass as MigrateOpenMenuV5, but it also adds Shift+P, and then
            // wipes every bind outside the open-menu set.
            var preserved = new System.Collections.Generic.List<Bind>();
            foreach (int id in OpenMenuBindIds())
            {
                Bind b = s_current[id];
                if (b.IsUnbound) continue;
                bool dup = false;
                foreach (Bind p in preserved)
                    if (BindsEqual(p, b)) { dup = true; break; }
                if (!dup) preserved.Add(b);
            }
            // Shift+P must match exactly, with the Shift modifier, so it is built by hand rather
            // than with Bind.Key.
            var shiftP = new Bind { Mods = BindMods.Shift, Primary = KeyCode.P };
            foreach (Bind canon in new[]
            {
                Bind.Key(KeyCode.F2),
                Bind.Key(KeyCode.Insert),
                shiftP,
            })
            {
                bool dup = false;
                foreach (Bind p in preserved)
                    if (BindsEqual(p, canon)) { dup = true; break; }
                if (!dup) preserved.Add(canon);
            }
            // Wipes the whole table, including the open-menu slots. The packed list is written
            // back in the next loop, so it must have been collected before this step.
            for (int i = 0; i < BindCount; i++)
                s_current[i] = Bind.Key(KeyCode.None);
            int[] ids = OpenMenuBindIds();
            for (int i = 0; i < ids.Length; i++)
                s_current[ids[i]] = i < preserved.Count
                    ? preserved[i]
                    : Bind.Key(KeyCode.None);
        }

        /// <summary>
        /// The keyboard and controller parts are tested independently, and either one firing is
        /// enough. The allowWhilePanelOpen argument only chooses which suppression test is used.
        /// </summary>
        private static bool CheckBindDown(Bind b, bool allowWhilePanelOpen)
        {
            if (b.Primary != KeyCode.None)
            {
                bool suppressed = allowWhilePanelOpen
                    ? IsSuppressedIgnorePanel(b.Primary)
                    : IsSuppressed(b.Primary);
                // The key's press edge must coincide with an exact modifier match. For example, a
                // Shift+P bind does not fire on Ctrl+Shift+P, and a plain P bind does not fire
                // while Shift is held.
                if (!suppressed
                    && UnityEngine.Input.GetKeyDown(b.Primary)
                    && CurrentModifiers() == b.Mods)
                    return true;
            }
            // Only consult JoyA/JoyB when at least one is bound. JoyA alone
            // = single-button bind. JoyA + JoyB both held = combo that fires
            // on either button's press edge.
            if (b.JoyA != KeyCode.None)
            {
                bool suppA = allowWhilePanelOpen
                    ? IsSuppressedIgnorePanel(b.JoyA)
                    : IsSuppressed(b.JoyA);
                if (!suppA)
                {
                    // A single-button bind fires on that button's press edge alone; modifiers are
                    // never checked for controller input.
                    if (b.JoyB == KeyCode.None)
                    {
                        if (JoyKeyDown(b.JoyA)) return true;
                    }
                    else
                    {
                        bool suppB = allowWhilePanelOpen
                            ? IsSuppressedIgnorePanel(b.JoyB)
                            : IsSuppressed(b.JoyB);
                        if (!suppB)
                        {
                            // For a chord, both buttons must be held and one of them must have
                            // just been pressed. The order of pressing does not matter, and
                            // holding both does not repeat the bind.
                            bool heldA = JoyKeyHeld(b.JoyA);
                            bool heldB = JoyKeyHeld(b.JoyB);
                            bool edge  = JoyKeyDown(b.JoyA) || JoyKeyDown(b.JoyB);
                            if (heldA && heldB && edge) return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks Unity's input first, then the pad layer, each inside its own try. An error from
        /// one source still lets the other report a press.
        /// </summary>
        private static bool JoyKeyDown(KeyCode k)
        {
            if (k == KeyCode.None) return false;
            try
            {
                // Unity may throw for some key codes, so the exception is caught and the pad layer
                // is tried next.
                if (UnityEngine.Input.GetKeyDown(k)) return true;
            }
            catch { }
            try
            {
                if (DartPadInput.IsDownEdge(k)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Held-state version of JoyKeyDown, combining the same two sources, used only to check
        /// chords.
        /// </summary>
        private static bool JoyKeyHeld(KeyCode k)
        {
            if (k == KeyCode.None) return false;
            try
            {
                if (UnityEngine.Input.GetKey(k)) return true;
            }
            catch { }
            try
            {
                if (DartPadInput.IsDown(k)) return true;
            }
            catch { }
            return false;
        }

        // -----------------------------------------------------------------
        // Display
        // -----------------------------------------------------------------
        public static string FormatMods(BindMods m)
        {
            // Prefixes always follow the fixed order Ctrl, Alt, Shift, with a trailing "+", ready
            // to put in front of the key name.
            if (m == BindMods.None) return "";
            var sb = new StringBuilder();
            if ((m & BindMods.Ctrl) != 0) sb.Append("Ctrl+");
            if ((m & BindMods.Alt) != 0)  sb.Append("Alt+");
            if ((m & BindMods.Shift) != 0) sb.Append("Shift+");
            return sb.ToString();
        }

        public static string FormatJoyButton(KeyCode k)
        {
            // 330..349 = JoystickButton0..19, 350..689 = 20 per-pad × 17 pads.
            // 350+i: pad = i/20+1, slot = i%20 (0=A,1=B,2=X,3=Y,4=LB,5=RB,
            // 6=Back,7=Start,8=LS,9=RS).
            string synthetic = DartPadInput.Format(k);
            // A non-null name from the pad layer takes priority over the built-in table below.
            if (synthetic != null) return synthetic;
            switch (k)
            {
                case KeyCode.JoystickButton0: return "A";
                case KeyCode.JoystickButton1: return "B";
                case KeyCode.JoystickButton2: return "X";
                case KeyCode.JoystickButton3: return "Y";
                case KeyCode.JoystickButton4: return "LB";
                case KeyCode.JoystickButton5: return "RB";
                case KeyCode.JoystickButton6: return "Back";
                case KeyCode.JoystickButton7: return "Start";
                case KeyCode.JoystickButton8: return "LS";
                case KeyCode.JoystickButton9: return "RS";
                default:
                    // Legacy codes 330..349 that are not named above become "Joy<n>". For example,
                    // 340 gives "Joy10".
                    int v = (int)k;
                    const int legacyBase = 330; // JoystickButton0
                    if (v >= legacyBase && v <= (legacyBase + 19))
                        return "Joy" + (v - legacyBase);
                    if (v >= 350 && v <= 689)
                    {
                        // Example: code 375 gives pad (375 - 350) / 20 + 1 = 2 and slot 25 % 20 =
                        // 5, so it displays as "P2 RB".
                        int pad = (v - 350) / 20 + 1;
                        int slot = (v - 350) % 20;
                        string s;
                        switch (slot)
                        {
                            case 0: s = "A"; break;
                            case 1: s = "B"; break;
                            case 2: s = "X"; break;
                            case 3: s = "Y"; break;
                            case 4: s = "LB"; break;
                            case 5: s = "RB"; break;
                            case 6: s = "Back"; break;
                            case 7: s = "Start"; break;
                            case 8: s = "LS"; break;
                            case 9: s = "RS"; break;
                            default: s = "Joy" + slot; break;
                        }
                        return "P" + pad + " " + s;
                    }
                    return k.ToString();
            }
        }

        public static string FormatKey(KeyCode k)
        {
            // Number-row keys (Alpha0..Alpha9 = 48-57) print as "0".."9" and
            // numeric-pad keys (Keypad0..Keypad9 = 256-265) as
            // "Num 0".."Num 9".
            int v = (int)k;
            int alphaStart = (int)KeyCode.Alpha0;   // 48
            int alphaEnd   = (int)KeyCode.Alpha9;   // 57
            // Example: Alpha7 (55) gives 55 - 48 = 7, shown as "7".
            if (v >= alphaStart && v <= alphaEnd) return ((v - alphaStart)).ToString();
            int padStart = (int)KeyCode.Keypad0;    // 256
            int padEnd   = (int)KeyCode.Keypad9;    // 265
            // Example: Keypad3 (259) gives 259 - 256 = 3, shown as "Num 3". Any other key falls
            // back to its enum name.
            if (v >= padStart && v <= padEnd) return "Num " + (v - padStart);
            return k.ToString();
        }

        /// <summary>
        /// Modifiers only appear next to a keyboard key, never next to controller buttons. A chord
        /// prints as two button names joined by "+".
        /// </summary>
        public static string FormatBind(Bind b)
        {
            string mods = FormatMods(b.Mods);
            string key  = b.Primary != KeyCode.None ? mods + FormatKey(b.Primary) : "";
            string joy  = "";
            if (b.JoyA != KeyCode.None)
            {
                joy = FormatJoyButton(b.JoyA);
                if (b.JoyB != KeyCode.None) joy = joy + "+" + FormatJoyButton(b.JoyB);
            }
            // When both halves are bound they are shown with a spaced slash, for example "Ctrl+F5
            // /  A+B". A bind with neither shows "None".
            if (key.Length > 0 && joy.Length > 0) return key + "  /  " + joy;
            if (key.Length > 0) return key;
            if (joy.Length > 0) return joy;
            return "None";
        }

        /// <summary>
        /// Returns "?" for an out-of-range ID, matching GetLabel, so the panel can show both
        /// without further checks.
        /// </summary>
        public static string GetBindDisplay(int bindId)
        {
            EnsureLoaded();
            if (bindId < 0 || bindId >= BindCount) return "?";
            return FormatBind(s_current[bindId]);
        }

        // -----------------------------------------------------------------
        // Persistence — DartPaths.BindsFile
        //
        // Format:
        //   version=<n>
        //   <bindId>=<mods>|<keyCodeInt>|<joyA>|<joyB>
        // One per line, anything unrecognised is ignored. A bare
        // <bindId>=<keyCodeInt> line is also accepted.
        // -----------------------------------------------------------------
        private static string FilePath
        {
            // Read fresh on every access instead of cached, so the loader and the saver always use
            // whatever DartPaths reports at that moment.
            get
            {
                return DartPaths.BindsFile;
            }
        }

        /// <summary>
        /// Becomes true once the first load attempt starts and is never reset, so the file is read
        /// at most once per process.
        /// </summary>
        private static bool s_loaded;

        /// <summary>
        /// Flow: copy the defaults, read the file line by line, apply each valid line, migrate if
        /// the version is old, save the upgraded file, then log the custom binds.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (s_loaded) return;
            // Set before any work, so an exception during loading does not cause a retry on every
            // later call.
            s_loaded = true;
            // Seeding from defaults means IDs missing from the file keep their default value,
            // which covers files written before those IDs existed.
            for (int i = 0; i < BindCount; i++) s_current[i] = s_defaults[i];
            try
            {
                // With no file, this returns before migrating, saving or logging; the defaults
                // stay in memory and no file is written until the first change.
                if (!File.Exists(FilePath)) return;
                int fileVersion = 0;
                using (var r = new StreamReader(FilePath))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // A missing or unparsable version line leaves fileVersion at 0, so both
                        // migrations run.
                        if (line.StartsWith("version="))
                        {
                            int.TryParse(line.Substring("version=".Length), out fileVersion);
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        // Skips lines with no '=' and lines starting with '=', since neither has
                        // an ID before the separator.
                        if (eq <= 0) continue;
                        int id;
                        if (!int.TryParse(line.Substring(0, eq), out id)) continue;
                        // Unknown or out-of-range IDs are dropped without error, so a file with
                        // more IDs than BindCount still loads.
                        if (id < 0 || id >= BindCount) continue;
                        Bind b;
                        if (TryParseBind(line.Substring(eq + 1), out b))
                            s_current[id] = b;
                    }
                }
                // Only files older than version 5 get the open-menu packing. Its result is then
                // used as input by the version-7 step below, which runs as well.
                if (fileVersion < 5)
                    MigrateOpenMenuV5();
                // For any file older than FileVersion, every non-menu bind is cleared; only the
                // open-menu combinations survive the upgrade.
                if (fileVersion < FileVersion)
                    ResetAllButMenuV7();
                // Rewrites the file at FileVersion, so the migrations run only once. If loading
                // throws first, this save is skipped and the file stays at its old version.
                if (fileVersion < FileVersion)
                    Save();
            }
            catch (Exception ex)
            {
                // Lines applied before the failure stay in the live table. Later lines, the
                // migrations and the save do not run.
                UnityEngine.Debug.LogWarning(
                    "[DART.DartKeyBinds] Load failed: " + ex.Message);
            }
            // Runs after both a successful load and a caught failure, but not when the file is
            // missing.
            LogCustomBinds();
        }

        // Logs every bind that differs from its default so the log shows
        // the user's personal layout at launch.
        private static void LogCustomBinds()
        {
            // Built only for the launch log; any error is swallowed, since logging must not affect
            // loading.
            try
            {
                var sb = new StringBuilder();
                int n = 0;
                for (int i = 0; i < BindCount; i++)
                {
                    // A pair that differs only in fields ignored by IsUnbound, such as a leftover
                    // modifier with no key, is skipped by the next check.
                    if (BindsEqual(s_current[i], s_defaults[i])) continue;
                    if (s_current[i].IsUnbound && s_defaults[i].IsUnbound) continue;
                    if (sb.Length > 0) sb.Append("; ");
                    sb.Append(GetLabel(i)).Append('=')
                      .Append(FormatBind(s_current[i]));
                    n++;
                    // Stops adding entries past 1500 characters and appends "; ...". The count n
                    // then covers only the entries that were written.
                    if (sb.Length > 1500) { sb.Append("; ..."); break; }
                }
                UnityEngine.Debug.Log(
                    "[DART.DartKeyBinds] " + n + " custom bind(s) in "
                    + FilePath + (n > 0 ? ": " + sb : ""));
            }
            catch { }
        }

        /// <summary>
        /// Returns false only for empty text or an unparsable key field; the line's slot then keeps
        /// its previous value.
        /// </summary>
        private static bool TryParseBind(string raw, out Bind bind)
        {
            bind = default(Bind);
            if (string.IsNullOrEmpty(raw)) return false;
            // Two formats supported:
            //   1) legacy plain int        → primary KeyCode only
            //   2) "mods|key|joyA|joyB"    → full combination (written by Save)
            if (raw.IndexOf('|') < 0)
            {
                // The legacy single-number form sets only Primary, with no modifiers and no
                // controller buttons.
                int legacy;
                if (!int.TryParse(raw, out legacy)) return false;
                bind = new Bind { Primary = (KeyCode)legacy };
                return true;
            }
            var parts = raw.Split('|');
            // A string that contains '|' always splits into at least two parts, so this check is
            // defensive.
            if (parts.Length < 2) return false;
            int mods, key;
            // A bad modifier field reads as no modifiers instead of rejecting the line, but a bad
            // key field rejects it.
            if (!int.TryParse(parts[0], out mods)) mods = 0;
            if (!int.TryParse(parts[1], out key)) return false;
            int joyA = 0, joyB = 0;
            // Missing or unparsable controller fields read as 0 (KeyCode.None). For example,
            // "1|27" is a Ctrl combination with no controller buttons.
            if (parts.Length >= 3) int.TryParse(parts[2], out joyA);
            if (parts.Length >= 4) int.TryParse(parts[3], out joyB);
            // Only the low three bits of mods are kept. For example, "9" becomes 9 & 7 = 1, which
            // is Ctrl alone.
            bind = new Bind
            {
                Mods    = (BindMods)(byte)(mods & 7),
                Primary = (KeyCode)key,
                JoyA    = (KeyCode)joyA,
                JoyB    = (KeyCode)joyB,
            };
            return true;
        }

        /// <summary>
        /// Writes every bind, unbound ones included, in the full four-field form. A failure is
        /// logged as a warning, and the live table stays as it is.
        /// </summary>
        private static void Save()
        {
            try
            {
                // Overwrites the file instead of appending, so it always contains exactly one line
                // per ID.
                using (var w = new StreamWriter(FilePath, false))
                {
                    // The version line comes first so the loader knows whether migrations are
                    // needed before it applies any bind.
                    w.WriteLine("version=" + FileVersion);
                    for (int i = 0; i < BindCount; i++)
                    {
                        var b = s_current[i];
                        // Example: Shift+P with no controller buttons is written as "<id>=4|<P's
                        // key code>|0|0", since Shift is 4 and None is 0.
                        w.WriteLine(i + "=" + (byte)b.Mods + "|" + (int)b.Primary
                                   + "|" + (int)b.JoyA + "|" + (int)b.JoyB);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning(
                    "[DART.DartKeyBinds] Save failed: " + ex.Message);
            }
        }
    }
}
