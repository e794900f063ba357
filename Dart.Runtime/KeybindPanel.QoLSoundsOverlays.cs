/*
 * Draws the settings panel's cards with Unity IMGUI. Each draw method is called on every GUI pass
 * with a left x, a top y and a width, and returns the y where the next card should start. A card
 * first asks CardBegin whether to draw its body. If it may, it computes its inner height up front,
 * reserves that space with DrawSubCard, then lays out rows top to bottom by advancing a running y
 * through SettingRow and the row helpers, so each precomputed height must fit the rows actually
 * drawn. Values are read from DartSettings and other static stores on every pass and written back
 * as soon as a control changes; the only state held here is the cached input-viewer colors, the
 * color target and the reset-defaults arming time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using FMODUnity;

namespace Dart.Runtime
{
    /// <summary>
    /// Drawn Keybind / settings panel (KeybindPanel MonoBehaviour).
    /// </summary>
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // LOBBY card
        // ------------------------------------------------------------------

        private float DrawLobbyCard(float x, float y, float w)
        {
            float cy;
            // When CardBegin returns false the body is skipped and the y it placed in cy is
            // returned as the next card's start.
            if (!CardBegin(CardId._Count, x, y, w, "LOBBY", out cy)) return cy;

            bool inRoom = false, isMaster = false;
            // Any exception from these lookups leaves both flags false, so the card then acts as
            // if no room is joined.
            try
            {
                var sys = StellarManager.Instance?.OnlineSystem;
                inRoom = sys?.Client?.CurrentRoom != null;
                isMaster = sys != null && sys.IsMasterClient;
            }
            catch { }

            // Three BtnH rows separated by two 6-unit gaps: the create button, the visibility row
            // and the max-players row.
            float subH = 3 * BtnH + 2 * 6f;
            Rect c = DrawSubCard(x, y, w, subH, "LOBBY", CardId._Count);
            float cx = c.x, ccy = c.y, cw = c.width;

            // 1) CREATE LOBBY (inline).
            string createLabel = inRoom ? (isMaster ? "Lobby active (you are host)" : "In a room (not host)") : "Create Lobby";
            // The label shows one of three states, and the button is tinted only when this client
            // is the host of the current room.
            if (TintedButton(new Rect(cx, ccy, cw, BtnH), createLabel, inRoom && isMaster, "lobby_create"))
            {
                // Clicks while already in a room do nothing; a lobby is only created from outside
                // a room.
                if (!inRoom) DartRollbackLobby.CreateLobby(announce: false);
            }
            ccy += BtnH + 6f;

            // 2) LOBBY VISIBILITY.
            bool isPublic = false;
            // A failed read leaves the button showing Private.
            try { isPublic = DartSettings.GetBool("dart_rb_public", false); } catch { }
            Rect visR = SettingRow(cx, ref ccy, cw, "Lobby visibility", BtnH, 6f);
            if (TintedButton(new Rect(visR.xMax - 96f, visR.y, 96f, visR.height), isPublic ? "Public" : "Private", isPublic, "lobby_public"))
            {
                // Writes the inverse of the value read this pass; the button label updates on the
                // next pass because it was chosen before the click.
                try { DartSettings.SetBool("dart_rb_public", !isPublic); } catch { }
            }

            // 3) MAX PLAYERS (2-8).
            int maxP = DartRollbackLobby.ReadMaxPlayers();
            Rect maxR = SettingRow(cx, ref ccy, cw, "Max players", BtnH, 6f);
            const float readW = 46f;
            // Centres the 14-unit slider vertically in the row; a 30-unit row puts it 8 units
            // down.
            float sliderY = maxR.y + (maxR.height - 14f) * 0.5f;
            // The slider yields a float, so it is rounded and clamped to a whole player count;
            // dragging to 4.6 gives 5, and anything outside 2..8 is pulled back in.
            float rounded = GUI.HorizontalSlider(new Rect(maxR.x, sliderY, maxR.width - readW - 6f, 14f), maxP, 2f, 8f);
            int nextMax = Mathf.Clamp(Mathf.RoundToInt(rounded), 2, 8);
            // The shared section style is borrowed for the right-aligned readout, and its font
            // size and alignment are restored right after so later labels using it are unchanged.
            int oldSize = _stySection.fontSize; TextAnchor oldAl = _stySection.alignment;
            _stySection.fontSize = BodyFont; _stySection.alignment = TextAnchor.MiddleRight;
            GUI.Label(new Rect(maxR.xMax - readW, maxR.y, readW, maxR.height), nextMax.ToString(), _stySection);
            _stySection.fontSize = oldSize; _stySection.alignment = oldAl;
            // Writes only when the rounded count differs from the stored one, so idle passes never
            // write; the count is stored as a string.
            if (nextMax != maxP) { try { DartSettings.SetString("dart_rb_maxplayers", nextMax.ToString()); } catch { } }

            // The returned y comes from the precomputed subH, not from ccy, so the layout depends
            // on subH staying in step with the rows.
            return y + GetSubCardHeight(subH);
        }

        // ------------------------------------------------------------------
        // HOTKEYS card
        // ------------------------------------------------------------------

        private float DrawHotkeysCard(float x, float y, float w)
        {
            float cy;
            if (!CardBegin(CardId.Hotkeys, x, y, w, "HOTKEYS", out cy)) return cy;

            // If there is a free open-menu slot, an extra "Add Open DART Menu key" button row is shown.
            int openMenuBound = DartKeyBinds.CountBoundOpenMenu();
            // A negative slot index means every open-menu slot is in use and no add row is shown.
            bool showAddOpen = DartKeyBinds.FirstFreeOpenMenuSlot() >= 0;

            // Example: 2 bound open-menu keys, a free slot, 3 mod binds and 2 Discord binds give 8
            // rows.
            int rows = openMenuBound + (showAddOpen ? 1 : 0) + s_kbMod.Length + s_kbDiscord.Length;
            // Each row takes BtnH plus a 6 gap; then an 8 gap, the reset-all button with its 6
            // gap, and the confirm-reset button with no trailing gap.
            float subH = rows * (BtnH + 6f) + 8f + BtnH + 6f + BtnH; // + reset-all button + reset-all-defaults button
            Rect c = DrawSubCard(x, y, w, subH, "HOTKEYS", CardId.Hotkeys);
            float cx = c.x, ccy = c.y, cw = c.width;
            // The key column is at most 180 units or 42% of the width, whichever is smaller; the
            // label column gets the rest minus a 10-unit gap.
            float keyW = Mathf.Min(180f, cw * 0.42f);
            float labelW = cw - keyW - 10f;

            // Open DART Menu bind rows (multi-bind). Each row gets its own rebind + delete buttons.
            int obound = DartKeyBinds.CountBoundOpenMenu();
            int[] obIds = DartKeyBinds.OpenMenuBindIds();
            int orow = 0;
            for (int i = 0; i < obIds.Length; i++)
            {
                int bid = obIds[i];
                // Unbound slots are skipped so the drawn rows match the count used for the height
                // above.
                if (DartKeyBinds.GetBindFull(bid).IsUnbound) continue; // skip empty slots (user-deleted)
                // orow is the index among visible rows, which differs from the slot index once any
                // slot is empty.
                ccy = DrawOpenMenuKeyRow(cx, ccy, labelW, keyW, bid, orow, removeAllowed: obound > 1);
                orow++;
            }

            int newSlot = DartKeyBinds.FirstFreeOpenMenuSlot();
            if (newSlot >= 0)
            {
                Rect add = new Rect(cx, ccy, cw, BtnH);
                // The add button stays tinted while that free slot is the one waiting for a key.
                if (TintedButton(add, "+  Add Open DART Menu key", _rebindingBindId == newSlot, "addopen"))
                {
                    // Arms key capture for the free slot; the prompt says Esc cancels.
                    _rebindingBindId = newSlot;
                    SetUiStatus("Press a key for the new Open DART Menu bind… (Esc to cancel)", UiStatusKind.Warn);
                }
                ccy += BtnH + 6f;
            }

            // Mod and Discord binds share DrawBindRow, which returns the y after its row.
            for (int i = 0; i < s_kbMod.Length; i++)
                ccy = DrawBindRow(cx, ccy, labelW, keyW, s_kbMod[i]);
            for (int i = 0; i < s_kbDiscord.Length; i++)
                ccy = DrawBindRow(cx, ccy, labelW, keyW, s_kbDiscord[i]);

            ccy += 8f;
            Rect reset = new Rect(cx, ccy, cw, BtnH);
            if (TintedButton(reset, "Reset all keybinds", false, "hk_reset"))
            { DartKeyBinds.ResetToDefaults(); _rebindingBindId = -1; SetUiStatus("All keybinds reset to defaults", UiStatusKind.Info); }
            ccy += BtnH + 6f;

            // Two-tap confirmation: the button is armed while the unscaled real time is before the
            // stored deadline, so pausing or slowing game time does not stretch the window.
            bool armed = Time.realtimeSinceStartup < s_resetDefaultsArmedUntil;
            Rect rdef = new Rect(cx, ccy, cw, BtnH);
            string rdefLabel = armed ? "CONFIRM: tap again to reset everything" : "Reset defaults";
            if (TintedButton(rdef, rdefLabel, armed, "hk_reset_defaults"))
            {
                float now = Time.realtimeSinceStartup;
                if (armed)
                {
                    try
                    {
                        // Full reset order: clear every setting into an empty case-insensitive
                        // map, reset keybinds, seed defaults again, cancel capture, then reapply
                        // optimizations; an exception in the earlier steps skips the rest and is
                        // reported, while an optimization failure is ignored.
                        DartSettings.ReplaceAll(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                        DartKeyBinds.ResetToDefaults();
                        DartDefaults.SeedOnLaunch();
                        _rebindingBindId = -1;
                        try { DartOptimizations.Apply(); } catch { }
                        SetUiStatus("All settings and keybinds reset to defaults", UiStatusKind.Warn);
                    }
                    catch (Exception e) { SetUiStatus("Reset failed: " + e.Message, UiStatusKind.Error); }
                    // Disarms after the confirming tap whether or not the reset succeeded.
                    s_resetDefaultsArmedUntil = 0f;
                }
                else
                {
                    // Example: a first tap at 100s arms until 105s; a second tap at 103s resets
                    // everything, while a tap at 106s only arms again.
                    s_resetDefaultsArmedUntil = now + 5f;
                    SetUiStatus("Tap again within 5s to confirm full reset", UiStatusKind.Warn);
                }
            }

            return y + GetSubCardHeight(subH);
        }

        // ------------------------------------------------------------------
        // QoL card
        // ------------------------------------------------------------------

        private float DrawQoLCard(float x, float y, float w)
        {
            float cy;
            // This card is registered under CardId.Practice.
            if (!CardBegin(CardId.Practice, x, y, w, "QoL", out cy)) return cy;

            // Fixed height for the two toggle rows; it is not derived from BtnH, so it must be
            // updated if row height or gap changes.
            float subH = 74f; // 2 toggle rows
            Rect c = DrawSubCard(x, y, w, subH, "QoL");
            float cx = c.x, ccy = c.y, cw = c.width;

            // Each toggle row takes a getter, a toggle action, a bind id, an element id and a font
            // size; Auto Skip XP flips through SetEnabled with the inverse, Auto Ready through
            // Toggle.
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Auto Skip XP",
                () => DartAutoReady.Enabled, () => DartAutoReady.SetEnabled(!DartAutoReady.Enabled), 77, "qol_autoready", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Auto Ready",
                () => DartAutoReadyLobby.Enabled, () => DartAutoReadyLobby.Toggle(), 198, "qol_autoready_lobby", BodyFont);

            return y + GetSubCardHeight(subH);
        }

        // ------------------------------------------------------------------
        // SOUNDS cards
        // ------------------------------------------------------------------

        private float DrawSoundsTopCard(float x, float y, float w)
        {
            float cy;
            if (!CardBegin(CardId._Count, x, y, w, "SOUNDS", out cy)) return cy;

            // A single row, with no gap to drop.
            float subH2 = BtnH;
            Rect c = DrawSubCard(x, y, w, subH2, "SOUNDS");
            float cx = c.x, ccy = c.y, cw = c.width;

            // One toggle row backed by the snd_self_scope setting, with its own bind id.
            DrawToggleBindRow(cx, ref ccy, cw, BtnH, 6f, "Sound Volume", "snd_self_scope", 227, BodyFont, true, false);

            return y + GetSubCardHeight(subH2);
        }

        /// <summary>SOUNDS &gt; SELF or OTHERS: 1 "ALL" slider, and then for each of the 11 types one slider, and at the end a dedicated "RESTORE TO DEFAULT" button.</summary>
        private float DrawSoundMixCard(float x, float y, float w, bool self)
        {
            string scopeLabel = self ? "Self" : "Others";
            float cy;
            if (!CardBegin(CardId._Count, x, y, w, scopeLabel, out cy)) return cy;

            // Default volume is 100% for Self and 30% for Others; it feeds every slider default
            // and the reset label.
            int def = self ? 100 : 30;
            int rows = 12 + 1; // ALL + 11 types + reset
            // Thirteen rows at 30 units each minus the final 4-unit gap: 30 * 13 - 4 = 386.
            float subH = 30f * rows - 4f;
            Rect c = DrawSubCard(x, y, w, subH, scopeLabel);
            float cx = c.x, ccy = c.y, cw = c.width;

            // The ALL slider stores its own value and then calls SetAll for this scope; since
            // DrawIntSliderRow runs the callback only when the value changes, SetAll does not run
            // on idle passes.
            DrawIntSliderRow(cx, ref ccy, cw, SkinExtraRowH, 4f, "All (set every slider)",
                self ? "snd_s_all" : "snd_o_all", def, 0, 200, "%", () => DartSoundScope.SetAll(self));
            // The label and key arrays are indexed together, so each must hold at least 11 entries
            // in the same order.
            for (int i = 0; i < 11; i++)
                DrawIntSliderRow(cx, ref ccy, cw, SkinExtraRowH, 4f, DartSoundScope.TypeLabels[i],
                    self ? DartSoundScope.SKeys[i] : DartSoundScope.OKeys[i], def, 0, 200, "%", null);
            Rect rst = new Rect(cx, ccy, cw, SkinExtraRowH);
            if (TintedButton(rst, "Reset to default (" + def + "%)", false, self ? "snd_reset_s" : "snd_reset_o"))
            {
                // The status message quotes the same default the sliders use.
                DartSoundScope.ResetCategory(self);
                SetUiStatus((self ? "Self" : "Others") + " sounds reset to " + def + "%.", UiStatusKind.Info);
            }
            ccy += SkinExtraRowH + 4f;
            return y + GetSubCardHeight(subH);
        }

        /// <summary>SOUNDS > CUSTOM SOUNDS: per-effect custom replacement — toggle
        /// + Select file...</summary>
        private float DrawSoundCustomCard(float x, float y, float w)
        {
            float cy;
            if (!CardBegin(CardId._Count, x, y, w, "CUSTOM SOUNDS", out cy)) return cy;
            // Each slot takes a toggle row plus a file row, 2 * BtnH + 6, and the card adds one
            // 6-unit gap between the two slots.
            float slotRowH = 2 * BtnH + 6f;
            float subH = 2 * slotRowH + 6f;
            Rect c = DrawSubCard(x, y, w, subH, "CUSTOM SOUNDS");
            float cx = c.x, ccy = c.y, cw = c.width;

            // Each slot passes a display label, the base name for its file and element ids, the
            // setting key for its toggle and a bind id.
            DrawCustomSoundSlot(cx, ref ccy, cw, BtnH, 6f, "Grapple hook", "grapple",
                "snd_cs_grapple", 228);
            DrawCustomSoundSlot(cx, ref ccy, cw, BtnH, 6f, "Jump", "jump",
                "snd_cs_jump", 229);
            return y + GetSubCardHeight(subH);
        }

        /// <summary>One custom-sound slot row set: enable toggle + Select file... +
        /// optional Deselect + a status line.</summary>
        private void DrawCustomSoundSlot(float cx, ref float cy, float cw, float R, float G,
            string label, string fileBase, string key, int bindId)
        {
            // First row: the toggle that stores under key whether this replacement is used.
            DrawToggleBindRow(cx, ref cy, cw, R, G, label, key, bindId, BodyFont, false, false);

            float bx = cx;
            // Second row begins with a fixed 150-unit Select file button followed by an 8-unit
            // gap.
            if (TintedButton(new Rect(bx, cy, 150f, R), "Select file", false,
                "snd_cs_pick_" + fileBase))
            {
                // On success the status reminds the user to turn the toggle on; an error of
                // exactly "cancelled" shows no message, so dismissing the picker stays quiet.
                if (DartSoundScope.ImportCustom(fileBase, out string err))
                    SetUiStatus(label + " sound set — toggle it on to use it.", UiStatusKind.Success);
                else if (err != "cancelled")
                    SetUiStatus("Couldn't set " + label + " sound: " + err, UiStatusKind.Info);
            }
            bx += 158f;
            // Deselect is drawn only when FindCustomFile returns a non-empty result.
            if (!string.IsNullOrEmpty(DartSoundScope.FindCustomFile(fileBase)))
            {
                if (TintedButton(new Rect(bx, cy, 90f, R), "Deselect", false,
                    "snd_cs_clear_" + fileBase))
                {
                    if (DartSoundScope.ClearCustom(fileBase, out string derr))
                        SetUiStatus(label + " sound deselected.", UiStatusKind.Success);
                    else
                        SetUiStatus("Couldn't deselect " + label + " sound: " + derr, UiStatusKind.Info);
                }
                // Moving bx past each drawn button makes the status label start after whichever
                // buttons are present.
                bx += 98f;
            }
            TextAnchor oldAlign = _stySmall.alignment;
            _stySmall.alignment = TextAnchor.MiddleLeft;
            // The status label fills the rest of the row but is never narrower than 20 units.
            GUI.Label(new Rect(bx, cy, Mathf.Max(20f, (cx + cw) - bx), R), DartSoundScope.CustomStatus(fileBase), _stySmall);
            _stySmall.alignment = oldAlign;
            // Advances past the file row only; the toggle row advanced cy itself.
            cy += R + G;
        }

        /// <summary>SOUNDS > GLOBAL: global volume sliders.</summary>
        private float DrawSoundGlobalCard(float x, float y, float w)
        {
            float cy;
            if (!CardBegin(CardId._Count, x, y, w, "GLOBAL SOUNDS", out cy)) return cy;
            int rows = 3;
            // Three rows of BtnH plus a 6 gap, minus the trailing gap.
            float subH = (BtnH + 6f) * rows - 6f;
            Rect c = DrawSubCard(x, y, w, subH, "GLOBAL SOUNDS");
            float cx2 = c.x, ccy = c.y, cw2 = c.width;
            // GLabels and GKeys are indexed together; each global slider defaults to 100 within
            // 0..200.
            for (int i = 0; i < 3; i++)
                DrawIntSliderRow(cx2, ref ccy, cw2, BtnH, 6f, DartSoundScope.GLabels[i],
                    DartSoundScope.GKeys[i], 100, 0, 200, "%", null);
            return y + GetSubCardHeight(subH);
        }

        /// <summary>QoL ON/OFF sub-row — current value read from DartSettings on every draw.</summary>
        private void DrawQoLSubToggle(float cx, ref float cy, float cw, float rowH, float gap, string label, string settingKey)
        {
            // Reads the setting on every pass with false as default; a click writes the inverse,
            // and the element id is the key prefixed with "tg_".
            bool on = DartSettings.GetBool(settingKey, false);
            Rect r = SettingRow(cx, ref cy, cw, label, rowH, gap);
            if (TintedButton(r, on ? "ON" : "OFF", on, "tg_" + settingKey)) DartSettings.SetBool(settingKey, !on);
        }

        // ------------------------------------------------------------------
        // OVERLAYS card + CUSTOMIZE (input viewer) card + LAYOUT card
        //
        // OVERLAYS card carries the HUD/info overlay toggles stacked vertically
        // (FPS counter / Input viewer / Savestate slot / Speedo / Stage info /
        // Run stats / In-queue timer / Net stats / Set score mirror /
        // Lobby roster / PB / last-run delta / DART version / Rollback info)
        // + the shared Style picker (Background / Outline) + Outline
        // thickness/opacity sliders (or Overlay BG darkness when background
        // style is selected). The CUSTOMIZE card beside it carries the input
        // viewer settings (Mode / Background panel / Margins / Scale /
        // Opacity / Color / Reset). The LAYOUT card below holds Edit Layout
        // and Reset positions.
        // ------------------------------------------------------------------

        private float DrawOverlaysCard(float x, float y, float w)
        {
            float cy;
            if (!CardBegin(CardId.Overlays, x, y, w, "OVERLAYS", out cy)) return cy;

            // The strip is split into two equal columns with an 8-unit gap.
            float halfW = (w - 8f) / 2f;
            bool outlineMode = DartOverlayStyle.OutlineMode;
            // Outline mode counts 16 row slots, background mode 15, each BtnH plus 6 with the
            // trailing gap dropped below.
            int rowsInner = 13 + 1 + (outlineMode ? 2 : 1); // toggles + style picker + (2 or 1) slider rows
            float overlayRowsH = (BtnH + 6f) * rowsInner - 6f;
            // Tall enough to fit the OVERLAYS rows AND never clip the CUSTOMIZE card that shares this strip.
            float colorExtraH = ColExtraH(s_ivColorTarget == 0 ? "iv_idle" : "iv_prs", BtnH, 6f);
            float customExtraH = 40f + colorExtraH;
            // The CUSTOMIZE card's height is eight rows plus 40 units plus the picker's extra
            // height.
            float customizeH = (BtnH + 6f) * 8f - 6f + customExtraH;
            // Taking the larger height for the OVERLAYS card puts the LAYOUT card below whichever
            // column is taller.
            float overlayH = Mathf.Max(overlayRowsH, customizeH);

            Rect c = DrawSubCard(x, y, halfW, overlayH, "OVERLAYS", CardId.Overlays);
            float cx = c.x, ccy = c.y, cw = c.width;

            // Each overlay toggle gets a getter, a toggle action, a bind id and its own element
            // id.
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "FPS counter",
                () => DartOverlayHud.ShowFps, () => DartOverlayHud.ToggleFps(), 66, "ov_fps", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Input viewer",
                () => DartInputOverlay.Enabled, () => DartInputOverlay.Toggle(), 75, "ov_input", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Savestate slot",
                () => DartSlotOverlay.Enabled, () => DartSlotOverlay.Toggle(), 69, "ov_slot", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Speedo (gameplay stats)",
                () => DartSpeedoOverlay.Enabled, () => DartSpeedoOverlay.Toggle(), 199, "ov_speedo", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Stage info",
                () => DartOverlayHud.ShowStageInfo, () => DartOverlayHud.ToggleStageInfo(), 67, "ov_stg", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Run stats",
                () => DartOverlayHud.ShowStats, () => DartOverlayHud.ToggleStats(), 68, "ov_stats", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "In-queue timer",
                () => DartQueueOverlay.Enabled, () => DartQueueOverlay.Toggle(), 70, "ov_q", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Net stats (ping/loss)",
                () => DartNetStatsOverlay.Enabled, () => DartNetStatsOverlay.Toggle(), 71, "ov_net", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Set score mirror",
                () => DartSetScoreOverlay.Enabled, () => DartSetScoreOverlay.Toggle(), 72, "ov_score", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Lobby roster",
                () => DartLobbyOverlay.Enabled, () => DartLobbyOverlay.Toggle(), 73, "ov_lobby", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "PB / last-run delta",
                () => DartPbOverlay.Enabled, () => DartPbOverlay.Toggle(), 74, "ov_pb", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "DART version",
                () => DartOverlayHud.ShowVersion, () => DartOverlayHud.ToggleVersion(), 196, "ov_version", BodyFont);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Rollback info",
                () => DartRollbackOverlay.Show, () => DartRollbackOverlay.Toggle(), 195, "ov_rb", BodyFont);

            // OVERLAY STYLE PICKER (shared style row) — Background / Outline.
            Rect styleR = SettingRow(cx, ref ccy, cw, "Style", BtnH, 6f);
            // The style row is split into two equal buttons with a 6-unit gap.
            float hw0 = (styleR.width - 6) / 2f;
            // Selecting a style stores it and marks the style dirty; outlineMode was read at the
            // top, so the tint and slider rows change on the next pass.
            if (TintedButton(new Rect(styleR.x, styleR.y, hw0, styleR.height), "Background", !outlineMode, "ov_style_bg"))
            { DartSettings.SetString("overlay_style", "background"); DartOverlayStyle.MarkDirty(); }
            if (TintedButton(new Rect(styleR.x + hw0 + 6, styleR.y, hw0, styleR.height), "Outline", outlineMode, "ov_style_ol"))
            { DartSettings.SetString("overlay_style", "outline"); DartOverlayStyle.MarkDirty(); }

            // OUTLINE / BACKGROUND sliders (2 rows when outline, 1 when background).
            if (outlineMode)
            {
                // Thickness is 1..4 with default 2, opacity 0..100 with default 100; neither
                // passes a callback, unlike the darkness slider, which calls MarkDirty on change.
                DrawIntSliderRow(cx, ref ccy, cw, BtnH, 6f, "Outline thickness", "overlay_outline_thickness", 2, 1, 4, "");
                DrawIntSliderRow(cx, ref ccy, cw, BtnH, 6f, "Outline opacity", "overlay_outline_opacity", 100, 0, 100, "%");
            }
            else
            {
                DrawIntSliderRow(cx, ref ccy, cw, BtnH, 6f, "Overlay BG darkness", "overlay_bg_alpha", 70, 0, 100, "%", DartOverlayStyle.MarkDirty);
            }

            // The second column starts one column width plus the 8-unit gap to the right of x.
            float customizeX = x + 8f + halfW;
            // CUSTOMIZE card — dedicated settings card for the input viewer.
            Rect cr = DrawSubCard(customizeX, y, halfW, customizeH, "CUSTOMIZE", CardId.Overlays);
            float cx2 = cr.x, ccy2 = cr.y, cw2 = cr.width;
            // INPUT VIEWER header in row 0.
            Rect ivHdr = SettingRow(cx2, ref ccy2, cw2, "", BtnH, 6f);
            // Section style size and alignment are saved and restored around the header, as in the
            // lobby readout.
            int ivOld = _stySection.fontSize; TextAnchor ivOldA = _stySection.alignment;
            _stySection.fontSize = 14; _stySection.alignment = TextAnchor.MiddleLeft;
            GUI.Label(ivHdr, "<b>INPUT VIEWER</b>", _stySection);
            _stySection.fontSize = ivOld; _stySection.alignment = ivOldA;
            // The mode is a string, default "binds"; each button is tinted when it matches, so an
            // unknown stored value tints none.
            string ivMode = DartSettings.GetString("iv_mode", "binds");
            Rect modeR = SettingRow(cx2, ref ccy2, cw2, "Mode", BtnH, 6f);
            // Three buttons share the row with two 6-unit gaps: (width - 12) / 3 each.
            float modW = (modeR.width - 12f) / 3f;
            if (TintedButton(new Rect(modeR.x, modeR.y, modW, modeR.height), "Basic", ivMode == "basic", "iv_m_basic")) DartSettings.SetString("iv_mode", "basic");
            if (TintedButton(new Rect(modeR.x + modW + 6f, modeR.y, modW, modeR.height), "Binds", ivMode == "binds", "iv_m_binds")) DartSettings.SetString("iv_mode", "binds");
            if (TintedButton(new Rect(modeR.x + (modW + 6f) * 2f, modeR.y, modW, modeR.height), "Adv", ivMode == "advanced", "iv_m_adv")) DartSettings.SetString("iv_mode", "advanced");
            DrawSettingToggleRow(cx2, ref ccy2, cw2, BtnH, 6f, "Background panel", "iv_bg", true);
            DrawSettingToggleRow(cx2, ref ccy2, cw2, BtnH, 6f, "Margins (gaps)", "iv_margins", true);
            // Scale ranges 50..200 and opacity 0..100, both defaulting to 100.
            DrawIntSliderRow(cx2, ref ccy2, cw2, BtnH, 6f, "Scale", "iv_scale", 100, 50, 200, "%");
            DrawIntSliderRow(cx2, ref ccy2, cw2, BtnH, 6f, "Opacity", "iv_opacity", 100, 0, 100, "%");
            Rect clR = SettingRow(cx2, ref ccy2, cw2, "Color", BtnH, 6f);
            float ctW = (clR.width - 6f) * 0.5f;
            // s_ivColorTarget picks which color the single picker edits: 0 for idle, 1 for
            // pressed; being static, the choice lasts across passes.
            if (TintedButton(new Rect(clR.x, clR.y, ctW, clR.height), "Idle", s_ivColorTarget == 0, "iv_ct_idle")) s_ivColorTarget = 0;
            if (TintedButton(new Rect(clR.x + ctW + 6f, clR.y, ctW, clR.height), "Pressed", s_ivColorTarget == 1, "iv_ct_prs")) s_ivColorTarget = 1;
            if (s_ivColorTarget == 0)
            {
                // The color is parsed from settings once into static bytes and then edited in
                // place; the loaded flag stops stored values from overwriting edits on later
                // passes, and the color is saved as six hex digits only when the picker reports a
                // change.
                if (!s_ivIdleLoaded) { LoadIvColor("iv_color_idle", "333842", out s_ivIdleR, out s_ivIdleG, out s_ivIdleB); s_ivIdleLoaded = true; }
                if (DrawRgbPicker(cx2, ref ccy2, cw2, BtnH, 6f, "Idle block color", "iv_idle", ref s_ivIdleR, ref s_ivIdleG, ref s_ivIdleB, ref s_ivIdleHexEdit, ref s_ivIdleHexEditing, null, true))
                    DartSettings.SetString("iv_color_idle", Hex6(s_ivIdleR, s_ivIdleG, s_ivIdleB));
            }
            else
            {
                if (!s_ivPrsLoaded) { LoadIvColor("iv_color_press", "F2C733", out s_ivPrsR, out s_ivPrsG, out s_ivPrsB); s_ivPrsLoaded = true; }
                if (DrawRgbPicker(cx2, ref ccy2, cw2, BtnH, 6f, "Pressed block color", "iv_prs", ref s_ivPrsR, ref s_ivPrsG, ref s_ivPrsB, ref s_ivPrsHexEdit, ref s_ivPrsHexEditing, null, true))
                    DartSettings.SetString("iv_color_press", Hex6(s_ivPrsR, s_ivPrsG, s_ivPrsB));
            }
            Rect rvR = SettingRow(cx2, ref ccy2, cw2, "Reset input viewer", BtnH, 6f);
            // Writes the same defaults the reads above fall back to, then clears both loaded flags
            // so the pickers reload the new colors on the next pass.
            if (TintedButton(new Rect(rvR.xMax - 96f, rvR.y, 96f, rvR.height), "DEFAULTS", false, "iv_reset"))
            {
                DartSettings.SetString("iv_mode", "binds"); DartSettings.SetBool("iv_bg", true); DartSettings.SetBool("iv_margins", true);
                DartSettings.SetString("iv_scale", "100"); DartSettings.SetString("iv_opacity", "100");
                DartSettings.SetString("iv_color_idle", "333842"); DartSettings.SetString("iv_color_press", "F2C733");
                s_ivIdleLoaded = false; s_ivPrsLoaded = false;
                SetUiStatus("Input viewer reset to defaults.", UiStatusKind.Info);
            }

            // LAYOUT (Edit Layout + Reset) — full width below the two cards.
            float ovY = y + GetSubCardHeight(overlayH);
            float ovBtnH = BtnH;
            Rect layR = DrawSubCard(x, ovY, w, ovBtnH, "LAYOUT", CardId.Overlays);
            // Two equal buttons split the full width with an 8-unit gap.
            float cx3 = layR.x, cw3 = (layR.width - 8f) / 2f;
            if (TintedButton(new Rect(cx3, layR.y, cw3, BtnH), DartOverlayLayout.EditMode ? "EDITING LAYOUT" : "EDIT LAYOUT (drag/resize)", DartOverlayLayout.EditMode, "ov_edit"))
            {
                DartOverlayLayout.ToggleEdit();
                // After toggling, if edit mode is now on, this MonoBehaviour is disabled, so Unity
                // stops calling its GUI callbacks and the panel is no longer drawn.
                if (DartOverlayLayout.EditMode) { try { this.enabled = false; } catch { } }
            }
            if (TintedButton(new Rect(cx3 + cw3 + 8f, layR.y, cw3, BtnH), "RESET OVERLAY POSITIONS", false, "ov_reset"))
            {
                DartOverlayLayout.ResetAll();
            }

            // Returns the y below the LAYOUT card, which is the lowest part of this card group.
            return ovY + GetSubCardHeight(ovBtnH);
        }

        // ------------------------------------------------------------------
        // CUSTOMIZE card helpers (input viewer color settings)
        // ------------------------------------------------------------------
        private static void LoadIvColor(string key, string def, out byte r, out byte g, out byte b)
        {
            // A null result falls back to the default; if the stored text is not valid six-digit
            // hex, the default string is parsed instead, so "zz" yields the default color.
            string hx = DartSettings.GetString(key, def) ?? def;
            if (!TryParseHex6(hx, out r, out g, out b)) TryParseHex6(def, out r, out g, out b);
        }
        private void DrawSettingToggleRow(float cx, ref float cy, float cw, float rowH, float gap, string label, string settingKey, bool def)
        {
            // Same ON/OFF toggle as DrawQoLSubToggle, but with a caller-supplied default.
            bool val = DartSettings.GetBool(settingKey, def);
            Rect row = SettingRow(cx, ref cy, cw, label, rowH, gap);
            if (TintedButton(row, val ? "ON" : "OFF", val, "tg_" + settingKey)) DartSettings.SetBool(settingKey, !val);
        }
        /// <summary>INT slider backed by a Setting key; value clamps into [min, max].</summary>
        private void DrawIntSliderRow(float cx, ref float cy, float cw, float rowH, float gap, string label, string settingKey, int def, int min, int max, string suffix, Action onChange = null)
        {
            int cur = def;
            // If GetString throws, cur keeps def; if the text doesn't parse, TryParse sets cur to
            // 0, which the clamp then raises to min, so stored "abc" with min 50 reads as 50.
            try { int.TryParse(DartSettings.GetString(settingKey, def.ToString()), out cur); } catch { }
            cur = Mathf.Clamp(cur, min, max);
            Rect row = SettingRow(cx, ref cy, cw, label, rowH, gap);
            float readW = 46f;
            float sliderY = row.y + (row.height - 14f) * 0.5f;
            // The slider is centred like the lobby slider and leaves a 46-unit readout plus a
            // 6-unit gap on the right.
            float v = GUI.HorizontalSlider(new Rect(row.x, sliderY, row.width - readW - 6f, 14f), cur, min, max);
            // Rounds the float to the nearest whole value and clamps it; 99.6 becomes 100.
            int next = Mathf.Clamp(Mathf.RoundToInt(v), min, max);
            TextAnchor oldAl = _stySmall.alignment;
            _stySmall.alignment = TextAnchor.MiddleRight;
            // The readout shows the value this pass will store, followed by the suffix.
            GUI.Label(new Rect(row.xMax - readW, row.y, readW, row.height), next + suffix, _stySmall);
            _stySmall.alignment = oldAl;
            // Saves and calls onChange only when the rounded value differs from the stored one.
            if (next != cur) { DartSettings.SetString(settingKey, next.ToString()); if (onChange != null) onChange(); }
        }
    }
}
