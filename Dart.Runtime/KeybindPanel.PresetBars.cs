/*
 * Lays out the preset and optimisation sections of the settings panel with Unity immediate-mode
 * GUI, so every method here runs on each GUI event and redraws from current state instead of
 * keeping widgets. Draw methods take a top-left position and a width, place rows by advancing a
 * local y cursor, and return the y below what they drew so callers can stack sections. A click
 * writes straight to the preset, optimisation, key-bind or settings store, then posts a status
 * line. Shared styles and GUI.color are changed only around a single draw and restored afterwards.
 * Colour fields are loaded once into static bytes and written back as hex strings.
 */
using System;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>Optimization / visual preset bar layout helpers.</summary>
    sealed partial class KeybindPanel
    {
        /// <summary>
        /// Draws the performance presets card: built-in preset buttons, a row of custom presets
        /// with delete buttons plus a save slot, the vanilla reset with a caption, then a
        /// two-column grid of hotkey cells. Returns the y below the card. The card height is worked
        /// out first because DrawSubCard needs it before any row is laid out.
        /// </summary>
        float DrawPresetBar(float x, float y, float w)
        {
            int customCount = DartPresets.GetCustomNames().Count;
            // Custom hotkey cells sit two to a row, so the row count rounds up: 3 custom presets
            // give (3 + 1) / 2 = 2 rows.
            int customRows = (customCount + 1) / 2;
            // The fixed rows under the header add up to 42 + 36 + 30 + 20 + 40 + 40 = 208, which
            // is 108 + 100. Each custom hotkey row adds 40, so 3 customs give a card height of 108
            // + 100 + 80 = 288.
            float presetBodyH = 100f + (customCount > 0 ? 40f * customRows : 0f);
            float cardH = 108f + presetBodyH;
            Rect b = DrawSubCard(x, y, w, cardH, "PERFORMANCE PRESETS");

            float py = b.y;
            string[] presetNames = DartPresets.Order;
            string current = DartPresets.Current();
            int pn = presetNames.Length;
            float gap = 6f;
            // Built-in buttons share the body width evenly after the 6-pixel gaps. For example, 4
            // names in a 600-wide body give (600 - 18) / 4 = 145.5 each.
            float pw = (b.width - gap * (pn - 1)) / pn;
            for (int i = 0; i < pn; i++)
            {
                string nm = presetNames[i];
                bool isActive = current == nm;
                Rect r = new Rect(b.x + i * (pw + gap), py, pw, QueueBtnH);
                if (TintedButton(r, nm, isActive, "preset_" + i))
                {
                    DartPresets.Apply(nm);
                    SetUiStatus("Preset applied: " + nm, UiStatusKind.Success);
                }
            }
            py += 42f;

            var cnames = DartPresets.GetCustomNames();
            // One extra slot is counted for the save button, which takes the position after the
            // last custom preset. For example, 2 customs in 600 pixels give (600 - 12) / 3 = 196
            // per slot. NavRowH is the floor on narrow bodies.
            int n = cnames.Count + 1;
            float cgap = 6f;
            float cw = (b.width - cgap * (n - 1)) / n;
            if (cw < NavRowH) { cw = NavRowH; }

            float cx = b.x;
            for (int i = 0; i < cnames.Count; i++)
            {
                string nm = cnames[i];
                bool isActive = current == nm;
                // Each slot splits into a name button and a 22-pixel delete button with a 2-pixel
                // gap, so a 196-pixel slot leaves 172 for the name. CardTitleH is the floor.
                float nameW = cw - 22f - 2f;
                if (nameW < CardTitleH) { nameW = CardTitleH; }
                Rect nameR = new Rect(cx, py, nameW, 30);
                if (TintedButton(nameR, nm, isActive, "cpreset_" + i))
                {
                    DartPresets.Apply(nm);
                    SetUiStatus("Preset applied: " + nm, UiStatusKind.Success);
                }
                Rect delR = new Rect(cx + nameW + 2f, py, 22, 30);
                if (TintedButton(delR, "×", false, "cpreset_del_" + i))
                {
                    // The delete runs at once on click, with no confirmation step.
                    DartPresets.DeleteCustom(nm);
                    SetUiStatus("Deleted preset: " + nm, UiStatusKind.Info);
                }
                cx += cw + cgap;
            }
            { bool saveRoom = cnames.Count < 8;
              // At 8 custom presets the save button stays visible but is drawn disabled. The
              // earlier GUI.enabled is combined with the new value and restored straight after, so
              // a caller that had already disabled the GUI stays disabled and later widgets are
              // unaffected.
              bool prevEn = GUI.enabled; GUI.enabled = prevEn && saveRoom;
              string saveLabel = saveRoom ? "+ " + "Save as own preset" : "(max 8 custom)";
              Rect saveR = new Rect(cx, py, cw, 30);
              // Nothing is saved here: the button opens a name popup, and the preset is stored
              // only when that popup reports a name.
              if (TintedButton(saveR, saveLabel, false, "cpreset_save")) { OpenSaveCustomPresetPopup(); }
              GUI.enabled = prevEn; }
            py += 36f;

            // The reset button takes a third of the body, capped at 150 pixels; the caption fills
            // the rest of the row to its right.
            float barW = Mathf.Min(150f, b.width * 0.34f);
            Rect vanR = new Rect(b.x, py, barW, CardTitleH);
            if (TintedButton(vanR, "Vanilla (reset)", current == "Vanilla", "preset_vanilla"))
            {
                DartPresets.ApplyVanilla();
                SetUiStatus("All optimizations reset to stock.", UiStatusKind.Warn);
            }
            // _stySection is a shared style, so its size and alignment are saved and restored
            // around this label. Leaving them changed would alter every later section label.
            int prevOptFs = _stySection.fontSize; TextAnchor prevOptAlign = _stySection.alignment;
            _stySection.fontSize = 13; _stySection.alignment = TextAnchor.MiddleRight;
            // Current() reports "Custom" and "Vanilla" as names of their own, and each gets a
            // fixed caption. Any other value is shown as the active preset name in bold rich text.
            string caption = current == "Custom" ? "<b>Custom</b> · hand-tuned"
                                      : (current == "Vanilla" ? "Stock · no optimizations"
                                                              : "Active preset: <b>" + current + "</b>");
            GUI.Label(new Rect(b.x + barW + 6f, py, b.width - barW - 6f, CardTitleH), caption, _stySection);
            _stySection.fontSize = prevOptFs; _stySection.alignment = prevOptAlign;
            py += 30f;

            int prevFs = _stySection.fontSize; TextAnchor prevAlign = _stySection.alignment;
            _stySection.fontSize = 13; _stySection.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(b.x, py, b.width, 20), "Preset hotkeys", _stySection);
            _stySection.fontSize = prevFs; _stySection.alignment = prevAlign;
            py += 20f;

            // Hotkey cells use two equal columns with a 6-pixel gutter. The four built-in presets
            // are bound to ids 205 to 208 in fixed slots.
            float twoColW = (b.width - 6f) * 0.5f;
            DrawPresetBindCell(b.x, py, twoColW, "DART", 205);
            DrawPresetBindCell(b.x + twoColW + 6f, py, twoColW, "Basic", 206);
            py += 40f;
            DrawPresetBindCell(b.x, py, twoColW, "Extreme", 207);
            DrawPresetBindCell(b.x + twoColW + 6f, py, twoColW, "Vanilla", 208);
            py += 40f;
            var custom = DartPresets.GetCustomNames();
            for (int i = 0; i < custom.Count; i++)
            {
                string nm = custom[i];
                // Custom presets take ids from 209 upwards by their position in the list, so the
                // id follows the slot, not the name. With 8 customs the last id is 216.
                int bindId = 209 + i;
                // Even indexes go in the left column and odd ones on the right. y moves down only
                // after a right-hand cell, so each pair shares a row.
                bool isLeftCol = (i % 2 == 0);
                float colX = isLeftCol ? b.x : (b.x + twoColW + 6f);
                DrawPresetBindCell(colX, py, twoColW, nm, bindId);
                if (!isLeftCol) py += 40f;
            }
            // An odd count leaves a lone left cell whose row still needs its 40 pixels.
            if (custom.Count % 2 == 1) py += 40f;
            // The returned bottom comes from the precomputed card height, not from py, so the two
            // must be kept in step whenever rows change.
            return y + GetSubCardHeight(cardH);
        }
        /// <summary>
        /// Draws one hotkey cell: a 62-pixel label, a key button showing the current binding, and a
        /// 22-pixel reset button. Clicking the key button only records this bind id in
        /// _rebindingBindId; nothing in this method reads a key.
        /// </summary>
        void DrawPresetBindCell(float x, float y, float w, string label, int bindId)
        {
            // The key button gets what is left after the label, the reset button and two 4-pixel
            // gaps: a 297-pixel cell leaves 297 - 62 - 22 - 8 = 205.
            float keyW = w - 62f - 22f - 8f;
            if (keyW < NavRowH) { keyW = NavRowH; }
            int prevFontSize = _stySection.fontSize; TextAnchor prevAlign = _stySection.alignment;
            _stySection.fontSize = 14; _stySection.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(x, y, 62f, BtnH), label, _stySection);
            _stySection.fontSize = prevFontSize; _stySection.alignment = prevAlign;

            string disp;
            // While this id is listening, the button shows a prompt. Otherwise the display text is
            // fetched, and any exception becomes "<err>" so one bad binding does not stop the
            // panel from drawing.
            if (_rebindingBindId == bindId) { disp = "press…"; }
            else { try { disp = DartKeyBinds.GetBindDisplay(bindId); } catch { disp = "<err>"; } }
            float kx = x + 62f + 4f;
            Rect keyR = new Rect(kx, y, keyW, BtnH);
            // The button is tinted active while listening. Only one id is held, so clicking
            // another cell moves listening to that id.
            if (TintedButton(keyR, disp, _rebindingBindId == bindId))
            {
                _rebindingBindId = bindId;
                SetUiStatus("Listening for Preset: " + label + "… (Esc to cancel)", UiStatusKind.Warn);
            }
            Rect resetR = new Rect(kx + keyW + 4f, y, 22f, BtnH);
            if (TintedButton(resetR, "↺", false, "rev_bind_" + bindId))
            {
                DartKeyBinds.ResetBind(bindId);
                // Resetting the bind that is being listened for also clears the listening id, so
                // the cell goes back to showing the reset binding.
                if (_rebindingBindId == bindId) { _rebindingBindId = -1; }
            }
        }
        /// <summary>
        /// Opens the name popup that saves the current optimisations as a custom preset; the lambda
        /// passed in does the saving. An exception while opening the popup is logged as a warning
        /// rather than thrown into the GUI pass.
        /// </summary>
        void OpenSaveCustomPresetPopup()
        {
            try
            {
                DartSaveNamePopup.Show("", "Save as own preset",
                    "Snapshot the current optimizations. The preset appears in the row above.",
                    name =>
                    {
                        // An empty name does nothing, with no status line.
                        if (string.IsNullOrEmpty(name)) { return; }
                        string saved = DartPresets.SaveCurrentAs(name);
                        // An empty result from SaveCurrentAs is reported as an invalid name.
                        // Otherwise the name it returns, not the typed text, is the one shown.
                        if (string.IsNullOrEmpty(saved))
                        {
                            SetUiStatus("Invalid preset name.", UiStatusKind.Warn);
                            return;
                        }
                        SetUiStatus("Saved preset: " + saved, UiStatusKind.Success);
                    });
            }
            catch (Exception ex) { Debug.LogWarning("[DART.KeybindPanel] SaveCustomPreset: " + ex.Message); }
        }
        /// <summary>
        /// Draws the visual presets card with the same layout as DrawPresetBar, minus the hotkey
        /// grid. Its height is a fixed 102 because custom visual presets share the one row with the
        /// save slot instead of adding rows.
        /// </summary>
        float DrawVisualPresetBar(float x, float y, float w)
        {
            float cardH = 102f;
            Rect b = DrawSubCard(x, y, w, cardH, "VISUAL PRESETS");

            float py = b.y;
            string[] presetNames = DartVisualPresets.Order;
            string current = DartVisualPresets.Current();
            int pn = presetNames.Length;
            float gap = 6f;
            float pw = (b.width - gap * (pn - 1)) / pn;
            for (int i = 0; i < pn; i++)
            {
                string nm = presetNames[i];
                bool isActive = current == nm;
                Rect r = new Rect(b.x + i * (pw + gap), py, pw, QueueBtnH);
                if (TintedButton(r, nm, isActive, "vpreset_" + i))
                {
                    DartVisualPresets.Apply(nm);
                    SetUiStatus("Visual preset applied: " + nm, UiStatusKind.Success);
                }
            }
            py += 42f;

            // Widths, the delete buttons and the 8-preset limit follow the same rules as in
            // DrawPresetBar. Only the button ids carry a "v" prefix, which keeps them apart from
            // the performance buttons.
            var cnames = DartVisualPresets.GetCustomNames();
            int n = cnames.Count + 1;
            float cgap = 6f;
            float cw = (b.width - cgap * (n - 1)) / n;
            if (cw < NavRowH) { cw = NavRowH; }

            float cx = b.x;
            for (int i = 0; i < cnames.Count; i++)
            {
                string nm = cnames[i];
                bool isActive = current == nm;
                float nameW = cw - 22f - 2f;
                if (nameW < CardTitleH) { nameW = CardTitleH; }
                Rect nameR = new Rect(cx, py, nameW, 30);
                if (TintedButton(nameR, nm, isActive, "vcpreset_" + i))
                {
                    DartVisualPresets.Apply(nm);
                    SetUiStatus("Visual preset applied: " + nm, UiStatusKind.Success);
                }
                Rect delR = new Rect(cx + nameW + 2f, py, 22, 30);
                if (TintedButton(delR, "×", false, "vcpreset_del_" + i))
                {
                    DartVisualPresets.DeleteCustom(nm);
                    SetUiStatus("Deleted visual preset: " + nm, UiStatusKind.Info);
                }
                cx += cw + cgap;
            }
            { bool saveRoom = cnames.Count < 8;
              bool prevEn = GUI.enabled; GUI.enabled = prevEn && saveRoom;
              string saveLabel = saveRoom ? "+ " + "Save as own preset" : "(max 8 custom)";
              Rect saveR = new Rect(cx, py, cw, 30);
              if (TintedButton(saveR, saveLabel, false, "vcpreset_save")) { OpenSaveCustomVisualPresetPopup(); }
              GUI.enabled = prevEn; }
            py += 36f;

            float barW = Mathf.Min(150f, b.width * 0.34f);
            Rect vanR = new Rect(b.x, py, barW, CardTitleH);
            if (TintedButton(vanR, "Vanilla (reset)", current == "Vanilla", "vpreset_vanilla"))
            {
                DartVisualPresets.ApplyVanilla();
                SetUiStatus("All visuals reset to stock.", UiStatusKind.Warn);
            }
            int prevVisBarFs = _stySection.fontSize; TextAnchor prevVisBarAlign = _stySection.alignment;
            _stySection.fontSize = 13; _stySection.alignment = TextAnchor.MiddleRight;
            string caption = current == "Custom" ? "<b>Custom</b> · hand-tuned"
                                      : (current == "Vanilla" ? "Stock · no visuals"
                                                              : "Active preset: <b>" + current + "</b>");
            GUI.Label(new Rect(b.x + barW + 6f, py, b.width - barW - 6f, CardTitleH), caption, _stySection);
            _stySection.fontSize = prevVisBarFs; _stySection.alignment = prevVisBarAlign;
            py += 30f;

            return y + GetSubCardHeight(cardH);
        }
        /// <summary>
        /// Visual counterpart of OpenSaveCustomPresetPopup, with the same empty-name and
        /// empty-result handling. The snapshot goes through DartVisualPresets, and failures are
        /// logged under their own tag.
        /// </summary>
        void OpenSaveCustomVisualPresetPopup()
        {
            try
            {
                DartSaveNamePopup.Show("", "Save as own visual preset",
                    "Snapshot the current Visuals settings. The preset appears in the row above.",
                    name =>
                    {
                        if (string.IsNullOrEmpty(name)) { return; }
                        string saved = DartVisualPresets.SaveCurrentAs(name);
                        if (string.IsNullOrEmpty(saved))
                        {
                            SetUiStatus("Invalid preset name.", UiStatusKind.Warn);
                            return;
                        }
                        SetUiStatus("Saved visual preset: " + saved, UiStatusKind.Success);
                    });
            }
            catch (Exception ex) { Debug.LogWarning("[DART.KeybindPanel] SaveCustomVisualPreset: " + ex.Message); }
        }
        /// <summary>
        /// Draws the regular optimisations card: a header gap, a scrolling list of toggles sized to
        /// the space the caller offers, then Apply-all and Reset buttons. When CardBegin returns
        /// false, the height it reports is returned and nothing else is drawn.
        /// </summary>
        float DrawOptimizationsCard(float x, float y, float w, float maxAvailH)
        {
            float cardH;
            if (!CardBegin(CardId._Count, x, y, w, "REGULAR", out cardH)) { return cardH; }
            // naturalH is the list's full height as a fixed figure, not a measurement. Adding or
            // removing rows in DrawScrollableTogglesRegular needs it changed to keep the scroll
            // range and scrollbar right.
            float naturalH = 794f;
            float reserved = BtnH + 6f + 40f + BtnH;
            // The card takes its natural height when that fits, otherwise the offered height less
            // 4, never under 180. The list gets what remains after the reserved rows, at least
            // 102. For example, with BtnH of 30, reserved is 106; if 500 is offered, the card is
            // min(900, 496) = 496 and the list is 390, so it scrolls.
            float cardHEff = Mathf.Max(180f, maxAvailH - 4f);
            float naturalCardH = reserved + naturalH;
            float listAreaHEff = Mathf.Min(naturalCardH, cardHEff);
            float listAreaHFinal = listAreaHEff - reserved;
            if (listAreaHFinal < 102f) { listAreaHFinal = 102f; }
            Rect b = DrawSubCard(x, y, w, listAreaHEff, "REGULAR");
            float cx = b.x, cy = b.y, cw = b.width;
            // The list starts one button height below the body top.
            cy = cy + (BtnH);
            DrawScrollableTogglesRegular(cx, cy, cw, listAreaHFinal, naturalH, BtnH, 6f, ref KeybindPanel.s_optRegScroll);
            cy = cy + (listAreaHFinal + 6f);
            Rect applyR = new Rect(cx, cy, cw, BtnH);
            if (TintedButton(applyR, "Apply ALL optimizations", false, "opt_apply_all"))
            {
                DartOptimizations.SetAll(true);
                SetUiStatus("Performance preset applied.", UiStatusKind.Success);
            }
            cy = cy + (BtnH + 6f);
            Rect resetR = new Rect(cx, cy, cw, BtnH);
            if (TintedButton(resetR, "Reset to default", false, "opt_reset_all"))
            {
                // Reset goes through the vanilla preset rather than switching the toggles off one
                // by one.
                DartPresets.ApplyVanilla();
                SetUiStatus("Graphics reset to default (uncap FPS stays on).", UiStatusKind.Info);
            }
            return y + GetSubCardHeight(listAreaHEff);
        }
        /// <summary>
        /// Draws the regular toggle rows inside a clipped area. The caller's scroll vector is
        /// passed by ref, so the scroll position survives between GUI passes.
        /// </summary>
        void DrawScrollableTogglesRegular(float cx, float cy, float cw, float availH,
                                                  float naturalH, float rowH, float gap, ref Vector2 scroll)
        {
            Rect listRect = new Rect(cx, cy, cw, availH);
            // Half a pixel of slack keeps float rounding from showing a scrollbar when the list
            // just fits.
            bool needScroll = naturalH > availH + 0.5f;
            float maxScroll = Mathf.Max(0f, naturalH - availH);
            // When everything fits, any old offset is dropped so the list is not left scrolled.
            if (!needScroll) { scroll.y = 0f; }
            else
            {
                Event ev = Event.current;
                if (ev != null && ev.type == EventType.ScrollWheel && listRect.Contains(ev.mousePosition))
                {
                    // Only wheel events over the list count, and each wheel unit moves 14 pixels.
                    // The event is used up so enclosing views do not also scroll.
                    scroll.y = Mathf.Clamp(scroll.y + ev.delta.y * 14f, 0f, maxScroll);
                    ev.Use();
                }
                // The offset is clamped again on every pass because availH may have grown since it
                // was set, which shrinks maxScroll.
                scroll.y = Mathf.Clamp(scroll.y, 0f, maxScroll);
            }
            float sbW = needScroll ? 6f : 0f;
            // Rows are narrowed by the 6-pixel bar and a 4-pixel gap only while scrolling, so the
            // bar never covers them.
            float contentW = cw - sbW - (needScroll ? 4f : 0f);

            // BeginGroup makes coordinates local to the list and clips to it. Rows start at minus
            // the offset, so rows scrolled above the top are drawn at negative y and cut off.
            GUI.BeginGroup(listRect, GUIContent.none, GUIStyle.none);
            float virtY = -scroll.y;
            // Each row call draws at virtY and advances it by ref. Row order here is the on-screen
            // order, and the total height must match naturalH in DrawOptimizationsCard.
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Uncap FPS (disable VSync)",    "opt_uncap_fps",             83, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable MSAA",                 "opt_no_msaa",               84, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable shadows",              "opt_no_shadows",            85, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable post-FX (bloom)",      "opt_disable_post_fx",       86, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable realtime lights",      "opt_no_pixel_lights",        87, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Half-res textures",            "opt_half_textures",         88, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable anisotropic",          "opt_no_aniso",              89, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable soft particles",       "opt_no_soft_particles",      90, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable realtime reflections", "opt_no_realtime_refl",       91, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable DynamicBone",          "opt_no_dynamic_bone",       92, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable speed-trails",         "opt_no_char_trails",        93, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable BG parallax",          "opt_no_parallax",           94, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable debug visualizers",    "opt_no_heavy_visualizers",  95, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Low shadows (cheap)",          "opt_low_shadows",           190, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable ambient occlusion",    "opt_no_ssao",               193, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable reflection probes",    "opt_no_refl_probes",        192, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Mild LOD bias",                "opt_mild_lod",              191, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "High process priority",        "opt_high_priority",         221, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "No jump particles",            "opt_x_no_jump_vfx",         222, 14);
            // The frame-cap row ends the list and advances virtY the same way.
            DrawFpsCapRow(0f,     ref virtY, contentW, rowH, gap);
            GUI.EndGroup();
            // The bar is drawn after EndGroup, in the outer coordinates of listRect.
            if (needScroll) { DrawSimpleScrollbar(listRect, sbW, naturalH, scroll.y, maxScroll); }
        }
        /// <summary>
        /// Draws the frame-rate cap row: an ON/OFF button and, when on, a slider snapped to steps
        /// of 5 between 30 and 360. Both settings are read from DartSettings on each pass and
        /// written back only on change. After a write, DartOptimizations.Apply is called with
        /// exceptions swallowed.
        /// </summary>
        void DrawFpsCapRow(float cx, ref float cy, float cw, float rowH, float gap)
        {
            bool on = DartSettings.GetBool("opt_fps_cap_enabled", false);
            int val = 144;
            // int.TryParse sets val to 0 when the text does not parse, and the clamp then raises
            // it to 30. In-range values such as 144 pass unchanged.
            try { int.TryParse(DartSettings.GetString("opt_fps_cap_value", "144"), out val); } catch { }
            val = Mathf.Clamp(val, 30, 360);

            int prevFs = _stySection.fontSize; TextAnchor prevAlign = _stySection.alignment;
            _stySection.fontSize = 14; _stySection.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(cx, cy, 84f, rowH), "Cap FPS", _stySection);
            _stySection.fontSize = prevFs; _stySection.alignment = prevAlign;
            float sx = cx + 84f + 4f;

            Rect onR = new Rect(sx, cy, 56f, rowH);
            if (TintedButton(onR, on ? "ON" : "OFF", on, "opt_fpscap"))
            {
                DartSettings.SetBool("opt_fps_cap_enabled", !on);
                try { DartOptimizations.Apply(); } catch { }
            }
            // The next column begins NavRowH along from the button's start, not at the button's
            // 56-pixel width.
            sx += NavRowH;

            TextAnchor prevAlign2 = _stySmall.alignment;
            _stySmall.alignment = TextAnchor.MiddleRight;
            // The slider gets what is left of the row after a 44-pixel value label and a 4-pixel
            // gap. At 30 pixels or less it is not drawn at all.
            float tailW = cx + cw - sx - 44f - 4f;
            if (on && tailW > 30f)
            {
                float sldY = cy + (rowH - 14f) * 0.5f;
                float sldW = tailW;
                float s = GUI.HorizontalSlider(new Rect(sx, sldY, sldW, 14f), val, 30f, 360f);
                // The slider returns a float, so it is snapped to the nearest 5: 143.7 gives
                // round(28.74) = 29, which becomes 145.
                int snapped = Mathf.Clamp(Mathf.RoundToInt(s / 5f) * 5, 30, 360);
                GUI.Label(new Rect(cx + cw - 44f, cy, 44f, rowH), snapped.ToString(), _stySmall);
                // Writing only when the snapped value differs keeps the setting write and Apply
                // from running on every GUI pass.
                if (snapped != val)
                {
                    DartSettings.SetString("opt_fps_cap_value", snapped.ToString());
                    try { DartOptimizations.Apply(); } catch { }
                }
            }
            else if (!on)
            {
                // When the cap is off, the stored value is still shown, so the player sees what
                // turning it on would use.
                GUI.Label(new Rect(sx, cy, cx + cw - sx, rowH),
                          "<size=11>off — uses (" + val + ")</size>", _stySmall);
            }
            // _stySmall is shared as well, so its alignment goes back to the earlier value.
            _stySmall.alignment = prevAlign2;

            cy = cy + (rowH + gap);
        }
        /// <summary>
        /// Stacks the appearance, settings, hotkeys and maintenance cards in one scrolling area.
        /// Their total height is not known in advance, so it is measured while drawing and stored
        /// in s_settingsNaturalH for the next pass. Scroll limits therefore lag one pass behind a
        /// change in content height.
        /// </summary>
        float DrawSettingsScrollable(float x, float y, float w, float availH)
        {
            Rect listRect = new Rect(x, y, w, availH);
            // Before the first measurement, the area is treated as exactly full, so no scrollbar
            // shows on the first pass.
            float naturalH = s_settingsNaturalH > 0f ? s_settingsNaturalH : availH;
            bool needScroll = naturalH > availH + 0.5f;
            float maxScroll = Mathf.Max(0f, naturalH - availH);
            if (!needScroll) { s_settingsScroll.y = 0f; }
            else
            {
                Event ev = Event.current;
                if (ev != null && ev.type == EventType.ScrollWheel && listRect.Contains(ev.mousePosition))
                {
                    s_settingsScroll.y = Mathf.Clamp(s_settingsScroll.y + ev.delta.y * 14f, 0f, maxScroll);
                    ev.Use();
                }
                s_settingsScroll.y = Mathf.Clamp(s_settingsScroll.y, 0f, maxScroll);
            }
            float sbW = needScroll ? 6f : 0f;
            // The content is narrowed by 6 for the bar plus a 6-pixel gap, wider than the 4-pixel
            // gap used in the toggle lists.
            float contentW = w - sbW - (needScroll ? 6f : 0f);
            GUI.BeginGroup(listRect, GUIContent.none, GUIStyle.none);
            float virtY = -s_settingsScroll.y;
            float startVirtY = virtY;
            virtY = DrawAppearanceCard(0f, virtY, contentW);
            virtY = DrawSettingsCard(0f, virtY, contentW);
            virtY = DrawHotkeysCard(0f, virtY, contentW);
            virtY = DrawMaintenanceCard(0f, virtY, contentW);
            GUI.EndGroup();
            // Measured as the distance virtY moved, which holds whatever the scroll offset: cards
            // drawn from -80 to 620 give 700.
            float capturedNatH = Mathf.Max(0f, virtY - startVirtY);
            // A zero or negative result keeps the previous measurement.
            if (capturedNatH > 0f) { s_settingsNaturalH = capturedNatH; }
            if (needScroll) { DrawSimpleScrollbar(listRect, sbW, naturalH, s_settingsScroll.y, maxScroll); }
            // The caller gets at most availH, so a short stack takes only its own height and a
            // long one stops at the area's edge.
            return y + Mathf.Min(capturedNatH, availH);
        }
        /// <summary>
        /// Draws a read-only scrollbar on the right edge of listRect: a faint track and a brighter
        /// thumb, both as tinted white textures. It has no dragging; only the wheel handling in the
        /// callers moves the offset.
        /// </summary>
        static void DrawSimpleScrollbar(Rect listRect, float sbW, float naturalH, float scrollY, float maxScroll)
        {
            float trackX = listRect.xMax - sbW;
            float trackY = listRect.y;
            float trackH = listRect.height;
            // The thumb shows the visible share of the content, with a minimum of 20 pixels: a
            // 400-pixel track over 800 of content gives 400 * 0.5 = 200.
            float thumbH = Mathf.Max(20f, trackH * (trackH / naturalH));
            // The thumb travels over the track length less the thumb length, in proportion to the
            // offset. In that example, an offset halfway through maxScroll puts the thumb 100
            // pixels down.
            float thumbY = trackY + (maxScroll > 0f ? (scrollY / maxScroll) * (trackH - thumbH) : 0f);
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.1f);
            GUI.DrawTexture(new Rect(trackX, trackY, sbW, trackH), Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, 0.45f);
            GUI.DrawTexture(new Rect(trackX, thumbY, sbW, thumbH), Texture2D.whiteTexture);
            // GUI.color affects all later drawing, so it is put back.
            GUI.color = prev;
        }
        /// <summary>
        /// Sizes and draws the extreme card the same way as DrawOptimizationsCard, with a natural
        /// list height of 674 that must track the rows in DrawScrollableTogglesExtreme. Its reset
        /// clears the extreme set with SetAll(false) instead of applying the vanilla preset.
        /// </summary>
        float DrawExtremeCard(float x, float y, float w, float maxAvailH)
        {
            float cardH;
            if (!CardBegin(CardId._Count, x, y, w, "EXTREME", out cardH)) { return cardH; }
            float naturalH = 674f;
            float reserved = BtnH + 6f + 40f + BtnH;
            float cardHEff = Mathf.Max(180f, maxAvailH - 4f);
            float naturalCardH = reserved + naturalH;
            float listAreaHEff = Mathf.Min(naturalCardH, cardHEff);
            float listAreaHFinal = listAreaHEff - reserved;
            if (listAreaHFinal < 102f) { listAreaHFinal = 102f; }
            Rect b = DrawSubCard(x, y, w, listAreaHEff, "EXTREME");
            float cx = b.x, cy = b.y, cw = b.width;
            cy = cy + (BtnH);
            DrawScrollableTogglesExtreme(cx, cy, cw, listAreaHFinal, naturalH, BtnH, 6f, ref KeybindPanel.s_optExtScroll);
            cy = cy + (listAreaHFinal + 6f);
            Rect applyR = new Rect(cx, cy, cw, BtnH);
            if (TintedButton(applyR, "Apply ALL extreme optimisations", false, "xopt_apply_all"))
            {
                DartExtremeOpt.SetAll(true);
                SetUiStatus("Extreme preset applied.", UiStatusKind.Success);
            }
            cy = cy + (BtnH + 6f);
            Rect resetR = new Rect(cx, cy, cw, BtnH);
            if (TintedButton(resetR, "Reset extreme to default", false, "xopt_reset_all"))
            {
                DartExtremeOpt.SetAll(false);
                SetUiStatus("Extreme optimisations cleared.", UiStatusKind.Info);
            }
            return y + GetSubCardHeight(listAreaHEff);
        }
        /// <summary>
        /// Extreme-list counterpart of DrawScrollableTogglesRegular, with the same wheel, clamping,
        /// clipping and scrollbar rules.
        /// </summary>
        void DrawScrollableTogglesExtreme(float cx, float cy, float cw, float availH,
                                                  float naturalH, float rowH, float gap, ref Vector2 scroll)
        {
            Rect listRect = new Rect(cx, cy, cw, availH);
            bool needScroll = naturalH > availH + 0.5f;
            float maxScroll = Mathf.Max(0f, naturalH - availH);
            if (!needScroll) { scroll.y = 0f; }
            else
            {
                Event ev = Event.current;
                if (ev != null && ev.type == EventType.ScrollWheel && listRect.Contains(ev.mousePosition))
                {
                    scroll.y = Mathf.Clamp(scroll.y + ev.delta.y * 14f, 0f, maxScroll);
                    ev.Use();
                }
                scroll.y = Mathf.Clamp(scroll.y, 0f, maxScroll);
            }
            float sbW = needScroll ? 6f : 0f;
            float contentW = cw - sbW - (needScroll ? 4f : 0f);
            GUI.BeginGroup(listRect, GUIContent.none, GUIStyle.none);
            float virtY = -scroll.y;
            // The render-scale slider runs from 0 to 100 with a default of 100. Its callback
            // reapplies the resolution scale and swallows any error.
            DrawIntSliderRow(0f, ref virtY, contentW, rowH, gap,
                             "Render scale", "opt_render_scale", 100, 0, 100, "%",
                             delegate { try { DartResScale.Apply(); } catch { } });
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Half-resolution (50%)",      "opt_x_half_res",              96,  14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Low LOD (lowest mesh)",      "opt_x_low_lod",               97,  14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Kill depth/normals prepass", "opt_x_no_depth_prepass",      98,  14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Low skinning (1 bone/vert)", "opt_x_low_skin",              100, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable UI effects",         "opt_x_no_ui_fx",              101, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable particle systems",   "opt_x_no_particles",            102, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable VFX Graph",          "opt_x_no_vfx",                103, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "Disable HDR",                "opt_x_no_hdr",                104, 14);
            // These rows write vis_ and xopt_ keys, so this list mixes visual settings in with the
            // opt_x_ ones.
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "No shake",                   "vis_no_cam_shake",            201, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "No explosion text",          "vis_no_explosion_text",       202, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "No explosions",              "xopt_no_explosions",          203, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "No hook hit VFX",            "opt_x_no_hook_hit_vfx",       217, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "No hook launch VFX",         "opt_x_no_hook_launch_vfx",    218, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "No Golden Hook VFX",         "opt_x_no_golden_hook_vfx",    219, 14);
            DrawToggleBindRow(0f, ref virtY, contentW, rowH, gap, "No hook miss VFX",           "opt_x_no_hook_miss_vfx",      220, 14);
            GUI.EndGroup();
            if (needScroll) { DrawSimpleScrollbar(listRect, sbW, naturalH, scroll.y, maxScroll); }
        }
        /// <summary>
        /// Copies the background clear colour into the cached bytes only once. The flag is set
        /// before reading, so even a failed read is not retried.
        /// </summary>
        static void LoadBgRgb()
        {
            if (s_bgRgbLoaded) { return; }
            s_bgRgbLoaded = true;
            Color c = DartExtremeOpt.GetBgClearColor();
            // Channels are scaled to 0–255 and rounded, then clamped so values outside 0–1 still
            // fit a byte: 0.2 gives 51.
            s_bgR = (byte)Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255);
            s_bgG = (byte)Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255);
            s_bgB = (byte)Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
        }
        /// <summary>
        /// Gives two uppercase hex digits per channel with no leading '#': 255, 128, 0 gives
        /// FF8000.
        /// </summary>
        static string BgHex6()
        {
            return s_bgR.ToString("X2") + s_bgG.ToString("X2") + s_bgB.ToString("X2");
        }
        /// <summary>
        /// Stores the cached bytes as hex, then has DartExtremeOpt refresh the colour. Any
        /// exception is swallowed so a failed save does not break the GUI pass.
        /// </summary>
        static void SaveBgRgb()
        {
            try
            {
                DartSettings.SetString("opt_x_bg_clear", BgHex6());
                DartExtremeOpt.RefreshBgClearColor();
            }
            catch { }
        }
        /// <summary>
        /// Loads the two colours under the vis_sd keys into the cached bytes only once, each with
        /// its own default.
        /// </summary>
        static void LoadSdRgb()
        {
            if (s_sdLoaded) { return; }
            s_sdLoaded = true;
            LoadHexInto("vis_sd_color_a", "#FF000D", ref s_sdAR, ref s_sdAG, ref s_sdAB);
            LoadHexInto("vis_sd_color_b", "#1E5AFF", ref s_sdBR, ref s_sdBG, ref s_sdBB);
        }
        /// <summary>
        /// Parses the stored text for key; if that fails, the default string is parsed instead. The
        /// result is written to the three ref bytes.
        /// </summary>
        static void LoadHexInto(string key, string def, ref byte r, ref byte g, ref byte b)
        {
            byte rr, gg, bb;
            if (!TryParseHex6(DartSettings.GetString(key, def), out rr, out gg, out bb))
                TryParseHex6(def, out rr, out gg, out bb);
            r = rr; g = gg; b = bb;
        }
        /// <summary>
        /// Same format as BgHex6, for any three bytes.
        /// </summary>
        static string Hex6(byte r, byte g, byte b)
        {
            return r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }
        /// <summary>
        /// Saved with a leading '#'; any error while saving is swallowed.
        /// </summary>
        static void SaveSdA()
        {
            try { DartSettings.SetString("vis_sd_color_a",
                                          "#" + Hex6(s_sdAR, s_sdAG, s_sdAB)); } catch { }
        }
        static void SaveSdB()
        {
            try { DartSettings.SetString("vis_sd_color_b",
                                          "#" + Hex6(s_sdBR, s_sdBG, s_sdBB)); } catch { }
        }
        /// <summary>
        /// Loads the two grapple colours only once. Their defaults have no '#', while the save
        /// methods below write one.
        /// </summary>
        static void LoadGrpRgb()
        {
            if (s_grpLoaded) { return; }
            s_grpLoaded = true;
            LoadHexInto("vis_grapple_self_hex",   "39C6FF", ref s_grpSelfR, ref s_grpSelfG, ref s_grpSelfB);
            LoadHexInto("vis_grapple_others_hex", "FF5A3C", ref s_grpOthR, ref s_grpOthG, ref s_grpOthB);
        }
        static void SaveGrpSelf()
        {
            try { DartSettings.SetString("vis_grapple_self_hex",
                                          "#" + Hex6(s_grpSelfR, s_grpSelfG, s_grpSelfB)); } catch { }
        }
        static void SaveGrpOthers()
        {
            try { DartSettings.SetString("vis_grapple_others_hex",
                                          "#" + Hex6(s_grpOthR, s_grpOthG, s_grpOthB)); } catch { }
        }
        /// <summary>
        /// Loads the chat name and message colours only once, falling back to their '#' defaults.
        /// </summary>
        static void LoadChatRgb()
        {
            if (s_chatLoaded) { return; }
            s_chatLoaded = true;
            LoadHexInto("vis_chat_namehex", "#39C6FF", ref s_chatNameR, ref s_chatNameG, ref s_chatNameB);
            LoadHexInto("vis_chat_msghex",  "#FFFFFF", ref s_chatMsgR,  ref s_chatMsgG,  ref s_chatMsgB);
        }
        /// <summary>
        /// Saves the chat name colour with a leading '#', swallowing any error.
        /// </summary>
        static void SaveChatName()
        {
            try { DartSettings.SetString("vis_chat_namehex",
                                          "#" + Hex6(s_chatNameR, s_chatNameG, s_chatNameB)); } catch { }
        }
    }
}
