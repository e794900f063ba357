/*
 * Polls numbered shortcut binds from DartKeyBinds every frame and turns each press into an action:
 * flipping a boolean setting and reapplying optimizations, applying a named or custom preset,
 * toggling an overlay, switching, saving or loading a savestate slot, or restarting a challenge
 * run. All checks run in one Update, so binds pressed in the same frame all fire, in the order
 * listed. Settings toggles go through ToggleSetting, which also logs the new state to
 * DartDebugOverlay.
 */
using System;
using UnityEngine;

namespace Dart.Runtime
{
    // Every frame, reads the shortcut binds and fires the matching feature toggle.
    internal sealed class DartUiBindPoller : MonoBehaviour
    {
        void Update()
        {
            try
            {
                // With no explicit default, an unset key reads as off, so the first press turns
                // the feature on.
                if (B(61))  ToggleSetting("opt_x_black_bg", "Kill backgrounds");
                if (B(62))  ToggleSetting("opt_x_fade_bg", "Fade backgrounds");
                if (B(63))  ToggleSetting("vis_bg_dim_enabled", "Black overlay");
                if (B(64))  ToggleSetting("vis_full_glow_all_chars", "Full glow");
                if (B(65))  ToggleSetting("vis_full_glow_others_only", "Full glow only me");
                if (B(106)) ToggleSetting("vis_no_others_trails", "Disable others trails");
                if (B(189)) ToggleSetting("vis_outline_ontop", "Custom outlines", false);
                if (B(197)) ToggleSetting("vis_sd_solid", "Solid Sudden Death", false);
                if (B(110)) ToggleSetting("opt_x_no_hook_vfx", "Disable grapple ceiling glow", false);
                if (B(223)) ToggleSetting("vis_grapple_color_on", "Custom grapple color", false);
                if (B(224)) ToggleSetting("vis_grapple_self_on", "Grapple colour (Self)", false);
                if (B(225)) ToggleSetting("vis_grapple_others_on", "Grapple colour (Others)", false);
                if (B(226)) ToggleSetting("vis_grapple_detailed", "Detailed rope effect", false);
                if (B(232)) ToggleSetting("vis_chat_custom", "Custom chat", false);
                if (B(233)) ToggleSetting("vis_chat_nameon", "Chat name colour", false);
                if (B(234)) ToggleSetting("vis_chat_msgon", "Chat message colour", false);
                // This bind only logs a message; no setting is changed.
                if (B(235))
                {
                    // Broken: toggling this earlier caused lag. Left bound but inert.
                    try { DartDebugOverlay.Log("Disable overlays emotes/chat is disabled (caused lag)"); } catch { }
                }
                if (B(201)) ToggleSetting("vis_no_cam_shake", "No shake", false);
                if (B(202)) ToggleSetting("vis_no_explosion_text", "No explosion text", false);
                if (B(203)) ToggleSetting("xopt_no_explosions", "No explosions", false);
                if (B(217)) ToggleSetting("opt_x_no_hook_hit_vfx", "No hook hit VFX", false);
                if (B(218)) ToggleSetting("opt_x_no_hook_launch_vfx", "No hook launch VFX", false);
                if (B(219)) ToggleSetting("opt_x_no_golden_hook_vfx", "No Golden Hook VFX", false);
                if (B(220)) ToggleSetting("opt_x_no_hook_miss_vfx", "No hook miss VFX", false);
                if (B(204)) ToggleSetting("vis_simple_tiles", "Custom Visuals", false);
                // The default of true matches DartSuperBoostOverlay.DefaultOn, so on an unset key
                // the first press turns the hitboxes off.
                if (B(236)) ToggleSetting("vis_sb_hitbox", "Superboost hitboxes", true);
                if (B(231)) ToggleSetting("vis_cine_menucam", "Cinematic menu cam", false);
                if (B(227)) ToggleSetting("snd_self_scope", "Sound Volume", false);
                if (B(228)) ToggleSetting("snd_cs_grapple", "Custom grapple sound", false);
                if (B(229)) ToggleSetting("snd_cs_jump", "Custom jump sound", false);
                if (B(230))
                {
                    // Handled inline with a default of on; unlike ToggleSetting, this does not
                    // call DartOptimizations.Apply.
                    bool rollbackCam = true;
                    try { rollbackCam = DartSettings.GetBool("cam_rollback", true); } catch { }
                    try { DartSettings.SetBool("cam_rollback", !rollbackCam); } catch { }
                    try { DartDebugOverlay.Log("Rollback cam -> " + (!rollbackCam ? "ON" : "OFF")); } catch { }
                }
                if (B(205)) ApplyPreset("DART");
                if (B(206)) ApplyPreset("Basic");
                if (B(207)) ApplyPreset("Extreme");
                if (B(208))
                {
                    // Vanilla goes through its own method rather than DartPresets.Apply.
                    try { DartPresets.ApplyVanilla(); } catch { }
                    try { DartDebugOverlay.Log("Preset -> Vanilla"); } catch { }
                }
                // Binds 209 to 216 select custom preset slots 0 to 7 in the order GetCustomNames
                // returns them, so bind 211 applies the third name; a slot past the end of the
                // list, or one with an empty name, does nothing.
                for (int slot = 0; slot < 8; slot++)
                {
                    if (B(209 + slot))
                    {
                        try
                        {
                            // The name list is fetched only when a slot's bind is pressed.
                            var names = DartPresets.GetCustomNames();
                            if (slot < names.Count)
                            {
                                string name = names[slot];
                                if (!string.IsNullOrEmpty(name)) { DartPresets.Apply(name); try { DartDebugOverlay.Log("Preset -> " + name); } catch { } }
                            }
                        }
                        catch { }
                    }
                }
                // Savestate slots: 10 cycles, 18-27 switch to, 28-37 save to, 38-47 load slot 1-10.
                if (B(DartKeyBinds.Bind_SwitchSlot)) DartSavestateSlots.CycleSlot();
                for (int slot = 0; slot < DartKeyBinds.MaxSlotCount; slot++)
                {
                    if (B(DartKeyBinds.Bind_SlotSwitchBase + slot)) DartSavestateSlots.SwitchTo(slot);
                    if (B(DartKeyBinds.Bind_SlotSaveBase + slot)) DartSavestateSlots.SaveTo(slot);
                    if (B(DartKeyBinds.Bind_SlotLoadBase + slot)) DartSavestateSlots.LoadFrom(slot);
                }
                // These overlay calls have no guard of their own, so an exception from one ends
                // the frame at the outer catch and skips every check after it.
                if (B(66))  DartOverlayHud.ToggleFps();
                if (B(67))  DartOverlayHud.ToggleStageInfo();
                if (B(68))  DartOverlayHud.ToggleStats();
                if (B(69))  DartSlotOverlay.Toggle();
                if (B(70))  DartQueueOverlay.Toggle();
                if (B(71))  DartNetStatsOverlay.Toggle();
                if (B(72))  DartSetScoreOverlay.Toggle();
                if (B(73))  DartLobbyOverlay.Toggle();
                if (B(74))  DartPbOverlay.Toggle();
                if (B(75))  DartInputOverlay.Toggle();
                if (B(199)) DartSpeedoOverlay.Toggle();
                if (B(196)) DartOverlayHud.ToggleVersion();
                if (B(76))  DartOverlayLayout.ToggleEdit();
                // Flips AutoReady by reading its current Enabled value.
                if (B(77))  DartAutoReady.SetEnabled(!DartAutoReady.Enabled);
                if (B(198)) DartAutoReadyLobby.Toggle();
                if (B(107)) DartPracticeUi.ToggleTimer();
                if (B(108)) DartPracticeUi.ToggleBottomHud();
                if (B(109)) DartPracticeUi.TogglePlayerHud();
                if (B(173)) DartCameraZoom.ZoomOutStep();
                if (B(174)) DartCameraZoom.ZoomInStep();
                if (B(175)) DartCameraZoom.ZoomReset();
                if (B(114))
                {
                    var ch = DartChallengeRun.Instance;
                    // Does nothing when no challenge run instance exists.
                    if (ch != null) ch.RestartRun();
                }

                if (B(83))  ToggleSetting("opt_uncap_fps", "Uncap FPS");
                if (B(84))  ToggleSetting("opt_no_msaa", "Disable MSAA");
                if (B(85))  ToggleSetting("opt_no_shadows", "Disable shadows");
                if (B(86))  ToggleSetting("opt_disable_post_fx", "Disable post-FX");
                if (B(87))  ToggleSetting("opt_no_pixel_lights", "Disable realtime lights");
                if (B(88))  ToggleSetting("opt_half_textures", "Half-res textures");
                if (B(89))  ToggleSetting("opt_no_aniso", "Disable anisotropic");
                if (B(90))  ToggleSetting("opt_no_soft_particles", "Disable soft particles");
                if (B(91))  ToggleSetting("opt_no_realtime_refl", "Disable realtime reflections");
                if (B(92))  ToggleSetting("opt_no_dynamic_bone", "Disable DynamicBone");
                if (B(93))  ToggleSetting("opt_no_char_trails", "Disable speed-trails");
                if (B(94))  ToggleSetting("opt_no_parallax", "Disable BG parallax");
                if (B(95))  ToggleSetting("opt_no_heavy_visualizers", "Disable debug visualizers");
                if (B(190)) ToggleSetting("opt_low_shadows", "Low shadows");
                if (B(191)) ToggleSetting("opt_mild_lod", "Mild LOD bias");
                if (B(192)) ToggleSetting("opt_no_refl_probes", "Disable reflection probes");
                if (B(193)) ToggleSetting("opt_no_ssao", "Disable ambient occlusion");
                if (B(221)) ToggleSetting("opt_high_priority", "High process priority");
                if (B(222)) ToggleSetting("opt_x_no_jump_vfx", "No jump particles");
                if (B(194))
                {
                    // The log reads Enabled after the toggle, so it reports the new state.
                    DartRollbackMode.Toggle();
                    try { DartDebugOverlay.Log("Rollback -> " + (DartRollbackMode.Enabled ? "ON" : "OFF")); } catch { }
                }

                if (B(195))
                {
                    DartRollbackOverlay.Toggle();
                    try { DartDebugOverlay.Log("Rollback overlay -> " + (DartRollbackOverlay.Show ? "ON" : "OFF")); } catch { }
                }
                if (B(96))  ToggleSetting("opt_x_half_res", "Half-resolution");
                if (B(97))  ToggleSetting("opt_x_low_lod", "Low LOD");
                if (B(98))  ToggleSetting("opt_x_no_depth_prepass", "Kill depth prepass");
                if (B(100)) ToggleSetting("opt_x_low_skin", "Low skinning quality");
                if (B(101)) ToggleSetting("opt_x_no_ui_fx", "Disable UI effects");
                if (B(102)) ToggleSetting("opt_x_no_particles", "Disable particles");
                if (B(103)) ToggleSetting("opt_x_no_vfx", "Disable VFX Graph");
                if (B(104)) ToggleSetting("opt_x_no_hdr", "Disable HDR");
            }
            catch { }
        }

        /// <summary>
        /// Any exception from IsBindDown is treated as the bind not being pressed.
        /// </summary>
        private static bool B(int bindId)
        {
            try { return DartKeyBinds.IsBindDown(bindId); }
            catch { return false; }
        }

        /// <summary>
        /// GetBool and SetBool are not guarded, so a failing settings call goes to Update's outer
        /// catch. DartOptimizations.Apply runs after every toggle, visual and sound keys included,
        /// and the log shows the new value.
        /// </summary>
        private static void ToggleSetting(string key, string label, bool defaultOn = false)
        {
            bool cur = DartSettings.GetBool(key, defaultOn);
            DartSettings.SetBool(key, !cur);
            try { DartOptimizations.Apply(); } catch { }
            try { DartDebugOverlay.Log(label + " -> " + (!cur ? "ON" : "OFF")); } catch { }
        }

        /// <summary>
        /// Apply and the log are guarded separately, so the log line is written even when Apply
        /// throws.
        /// </summary>
        private static void ApplyPreset(string presetName)
        {
            try { DartPresets.Apply(presetName); } catch { }
            try { DartDebugOverlay.Log("Preset -> " + presetName); } catch { }
        }
    }
}
