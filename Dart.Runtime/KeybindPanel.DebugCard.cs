/*
 * Draws the DEBUG card of the settings overlay with Unity IMGUI and returns the y at which the
 * next card should start. The layout is worked out twice: first as a fixed sum of section heights
 * that becomes the return value, then as a running y cursor that each label, slider and button
 * moves down as it draws. Controls read and write persisted values through DartSettings string
 * keys, call DartCameraZoom and DartCustomMesh directly, and report results through SetUiStatus.
 * Dump buttons scan the live scenes, build a text report and send it to the Unity log and the
 * clipboard, and one of them also writes a file. The shared _stySmall style is changed in place
 * while drawing and put back before returning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace Dart.Runtime
{
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        /// <summary>
        /// Takes the card's top-left corner and width, draws every section from top to bottom, and
        /// returns the card's bottom edge. The bottom edge is y0 plus the precomputed contentsH,
        /// not the final value of the running cursor.
        /// </summary>
        private float DrawDebugCard(float x, float y, float w)
        {
            // CardBegin decides whether the card body is drawn at all. When it returns false, the
            // height it reports in ch is handed straight back and nothing below runs, so no
            // setting is read or written.
            if (!CardBegin(CardId._Count, x, y, w, "DEBUG", out float ch))
            {
                return ch;
            }

                // Each section's height is built from the same parts: a 22px header, a 2px gap,
                // the section's rows with their 6px spacers, and a trailing 10px gap. These
                // numbers must match the y increments used later in the drawing code.
                float sectionH  = 22f;
                float btnH      = QueueBtnH;
                // Example: if QueueBtnH were 40, the state block would be 22 + 2 + 40 + 10 = 74px.
                float stateH    = sectionH + 2f + btnH + 10f;

                float diagSectionH = 22f;
                float toggleH      = 70f;
                float toggleHLabel = 54f;
                // The diagnostics height allows for two toggle rows (toggleH) plus the 54px legend
                // label.
                float diagH     = diagSectionH + 2f + toggleH + 6f + toggleHLabel + 10f;

                float outlineSectionH = 22f;
                float outlineSliderH  = 22f;
                float outlineBtnH     = ChalItemH;
                float outlineRowH     = RowH;
                float outlineOpacityH = 22f;
                float outlineHintH    = 54f;
                // Outline block, in drawing order: header, width slider, Reset button,
                // force-opacity toggle, opacity row, hint text.
                float outlineH = outlineSectionH + 2f + outlineSliderH + 6f
                               + outlineBtnH + 6f + outlineRowH + 6f
                               + outlineOpacityH + 6f
                               + outlineHintH + 10f;

                float boundsSectionH = 22f;
                float boundsToggleH  = RowH;
                float boundsHintH    = QueueBtnH;
                // Bounds block: header, one toggle row and a hint label sized like a queue button.
                float boundsH = boundsSectionH + 2f + boundsToggleH + 6f + boundsHintH + 10f;

                // Camera zoom section sits between bounds viz and dumps.
                // Header + step buttons + slider row + hint label + section gap.
                float zoomSectionH = 22f;
                float zoomBtnH     = ChalItemH;
                float zoomSliderH  = 22f;
                float zoomHintH    = 54f;
                float zoomH = zoomSectionH + 2f + zoomBtnH + 6f + zoomSliderH + 6f + zoomHintH + 10f;

                float dumpSectionH = 22f;
                float dumpBtnH     = ChalItemH;
                // The dump block is one header plus nine button rows: the first row and then eight
                // more at (dumpBtnH + 6) each.
                float dumpH        = dumpSectionH + 2f + dumpBtnH + 6f
                                   + (dumpBtnH + 6f) * 8f;

                float maintSectionH = 22f;
                float maintBtnH     = 30f;
                float maintHintH    = QueueBtnH;
                // Two 30px maintenance buttons with their 6px spacers, then the hint. The -6f and
                // +6f terms cancel each other.
                float maintH = maintSectionH + 2f + (maintBtnH + 6f) * 2f - 6f + 6f + maintHintH + 10f;

                // Total contents height, added to the card's top for the return value.
                float contentsH = stateH + 10f
                                + diagH + 10f
                                + outlineH + 10f
                                + boundsH + 10f
                                + zoomH + 10f
                                + dumpH + 10f
                                + maintH;

                // Indents the drawable area by 6px on each side. The padding is not part of
                // contentsH, so it does not change the returned height.
                x += 6f; w -= 12f;
                // Keeps the card's top edge so the return value can be measured from it after y
                // has been moved down.
                float y0 = y;
                // _stySmall is a shared style that this method changes several times. Its
                // alignment and font size are saved here and restored at the end, so labels drawn
                // later keep their own look.
                TextAnchor _dbgAnchor = _stySmall.alignment;
                int _dbgSize = _stySmall.fontSize;

                // ---- State section ------------------------------------------------------------
                GUI.Label(new Rect(x, y, w, sectionH), "<b>State</b>", _stySection);
                // Every draw call is followed by an increment of y, so each row begins just below
                // the previous one.
                y += sectionH + 2f;

                // These defaults are what the State label shows if either lookup below throws.
                string sceneName = "<unknown>";
                bool inPhotonRoom = false;
                try
                {
                    // The scene name is read through reflection on the property called "name". If
                    // the property is missing or returns a non-string, the label keeps
                    // "<unknown>".
                    Scene active = SceneManager.GetActiveScene();
                    PropertyInfo nameProp = active.GetType().GetProperty("name");
                    if (nameProp != null)
                    {
                        sceneName = nameProp.GetValue(active, null) as string ?? "<unknown>";
                    }
                }
                catch { /* ignore */ }
                // Any exception from the room check is swallowed, so the label then shows "no".
                try { inPhotonRoom = DartBridge.IsInPhotonRoom(); } catch { /* ignore */ }

                // The status text uses 12pt, top-left alignment so its two lines stack under the
                // header.
                _stySmall.fontSize = 12;
                _stySmall.alignment = TextAnchor.UpperLeft;
                // The rich-text label shows the scene on one line and the room state on the next.
                // Being in a room is highlighted in red with the words "online match".
                GUI.Label(new Rect(x + 4f, y, w - 8f, btnH),
                    "scene: <b>" + sceneName + "</b>\n" +
                    "photon room: <b>" + (inPhotonRoom ? "<color=#ff9090>YES (online match)</color>" : "no") + "</b>",
                    _stySmall);
                y += btnH + 10f;

                // ---- Diagnostics section ------------------------------------------------------
                GUI.Label(new Rect(x, y, w, diagSectionH), "<b>Diagnostics</b>", _stySection);
                // Each DrawOptToggleX call draws one toggle bound to the named settings key and
                // moves y down by the row height plus the 6px spacer.
                y += diagSectionH + 2f;

                // Group A — overlay toggles (the previously-orphaned in-world renderer labels).
                DrawOptToggleX(x, ref y, w, RowH, 6f, "Show renderer-name labels in-world", "opt_x_label_bg_debug");
                DrawOptToggleX(x, ref y, w, RowH, 6f, "GameObject picker (hover + click to inspect)", "dbg_picker_enabled");
                // The legend text is drawn smaller (11pt) so that three lines fit inside the 54px
                // label.
                _stySmall.fontSize = 11;
                _stySmall.alignment = TextAnchor.UpperLeft;
                GUI.Label(new Rect(x + 4f, y, w - 8f, toggleHLabel),
                    "<b>Yellow</b> = visible renderer.  <b>Gray</b> = killed by BG sweep.\n" +
                    "Click a yellow label to add it to the user kill list. Click a gray\n" +
                    "label to restore. <b>Picker</b>: cyan label, left-click to inspect, right-click to clear.",
                    _stySmall);
                // The legend takes toggleHLabel plus the 10px gap that ends the section, which
                // matches the diagH sum.
                y += toggleHLabel + 10f;

                // ---- Outline width slider (live multiplier on every character outline) ---------
                // Group B — character outline debug controls.
                float ow_slider = 1f;
                // The width multiplier is kept as a string setting. The read is wrapped in
                // try/catch so a failing settings read leaves the default of 1.
                try {
                    string t = DartSettings.GetString("dbg_outline_mul", "1.00");
                    // Parsing uses the invariant culture, because the value is written back with
                    // the invariant culture below. A "1,50" written under a comma-decimal locale
                    // would therefore not round-trip. Text that cannot be parsed falls back to 1.
                    if (!float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out ow_slider)) ow_slider = 1f;
                } catch { /* ignore */ }
                // The stored value is clamped to the slider's 0 to 3 range before it is shown. A
                // stored "5.00" is displayed and used for the slider as 3.00x.
                ow_slider = Mathf.Clamp(ow_slider, 0f, 3f);
                // The header shows the current multiplier with two decimals, for example
                // "(1.25x)".
                GUI.Label(new Rect(x, y, w, outlineSectionH), "<b>Character outline width</b>  <size=10>(" + ow_slider.ToString("0.00") + "x)</size>", _stySection);
                y += outlineSectionH + 2f;
                // The slider rect is inset 4px on each side and shifted down 6px so the thumb sits
                // in the middle of the 22px row.
                float ow_new = GUI.HorizontalSlider(new Rect(x + 4f, y + 6f, w - 8f, outlineSliderH - 8f), ow_slider, 0f, 3f);
                // The setting is written only when the slider value has really changed, so idle
                // frames do not rewrite it. Dragging to 1.5 stores the string "1.50".
                if (!Mathf.Approximately(ow_new, ow_slider)) {
                    DartSettings.SetString("dbg_outline_mul", ow_new.ToString("0.00", CultureInfo.InvariantCulture));
                }
                y += outlineSliderH + 6f;
                // Reset writes the literal "1.00". On the next repaint the slider and header read
                // that value back.
                if (TintedButton(new Rect(x, y, 140f, outlineBtnH), "Reset 1.0x", false, "dbg_outl_reset")) {
                    DartSettings.SetString("dbg_outline_mul", "1.00");
                    SetUiStatus("Outline multiplier reset", UiStatusKind.Info);
                }
                y += outlineBtnH + 6f;

                // Force outline opacity to 100% on every frame (survives SetColor calls from game code).
                DrawOptToggleX(x, ref y, w, outlineRowH, 6f, "Force outline opacity to 100%", "dbg_outline_force_opaque");

                // Per-renderer outline opacity override (0-100%).
                int ow_opacity = 100;
                // If TryParse fails it sets ow_opacity to 0, so an unparseable stored value shows
                // as 0% rather than the 100 default. The catch covers exceptions from the settings
                // read itself.
                try {
                    int.TryParse(DartSettings.GetString("dbg_outline_opacity", "100"), out ow_opacity);
                } catch { /* ignore */ }
                // Keeps a stored value outside 0 to 100 inside the slider range. For example, 150
                // is shown as 100%.
                ow_opacity = Mathf.Clamp(ow_opacity, 0, 100);
                GUI.Label(new Rect(x, y, 80f, outlineOpacityH), "  Opacity:", _stySmall);
                // The 14px slider is centred vertically in the 22px row: (22 - 14) / 2 = 4px from
                // the top.
                float ow_sliderY = y + (outlineOpacityH - 14f) * 0.5f;
                // The slider starts after the 80px "Opacity:" label and stops PageHeaderH short of
                // the right edge to leave room for the percent readout. Its float result is
                // rounded and clamped, so 49.6 becomes 50.
                int ow_new2 = Mathf.Clamp(Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(x + 80f, ow_sliderY, w - 80f - PageHeaderH, 14f), ow_opacity, 0f, 100f)), 0, 100);
                TextAnchor ow_oa = _stySmall.alignment;
                // The percentage is drawn right-aligned, and the previous alignment is put back
                // straight after.
                _stySmall.alignment = TextAnchor.MiddleRight;
                GUI.Label(new Rect(x + w - PageHeaderH, y, PageHeaderH, outlineOpacityH), ow_new2.ToString() + "%", _stySmall);
                _stySmall.alignment = ow_oa;
                // As with the width slider, the setting is written only when the rounded value
                // differs from the stored one.
                if (ow_new2 != ow_opacity) {
                    DartSettings.SetString("dbg_outline_opacity", ow_new2.ToString());
                }
                y += outlineOpacityH + 6f;
                // The font size is reset to 11 because an earlier part of the card may have left a
                // different size.
                _stySmall.fontSize = 11;
                GUI.Label(new Rect(x + 4f, y, w - 8f, outlineHintH),
                    "Width multiplier touches every <i>_OutlineWidth</i> / <i>_OutlineThickness</i> / <i>_RimPower</i> on character mats.\n" +
                    "0.00x hides outlines, 3.00x triples them. <b>Force opacity</b> pins <i>_OutlineColor.a</i> = 1 so the\n" +
                    "outline stops getting dimmed by the BG dim overlay. Reapplies every LateUpdate.",
                    _stySmall);
                // This increment closes the outline section with the same 10px gap used in
                // outlineH.
                y += outlineHintH + 10f;

                // ---- Bounds visualizer section -------------------------------------------------
                // Group C — bounds wireframe diagnostic.
                GUI.Label(new Rect(x, y, w, boundsSectionH), "<b>Bounds visualizer</b>", _stySection);
                y += boundsSectionH + 2f;
                // The toggle stores dbg_bounds_viz. The hint below explains that the wireframe
                // list depends on a cache that the background kill or fade options rebuild.
                DrawOptToggleX(x, ref y, w, boundsToggleH, 6f, "Draw AABB wireframes for BG cosmetic cache", "dbg_bounds_viz");
                _stySmall.fontSize = 11;
                GUI.Label(new Rect(x + 4f, y, w - 8f, boundsHintH),
                    "<color=#5fff77>Green</color> = visible renderer.  <color=#ff5f5f>Red</color> = killed by sweep.\n" +
                    "Cache is rebuilt by Kill/Fade backgrounds; toggle one of those first if list is empty.",
                    _stySmall);
                // Closes the bounds section. It matches boundsH, which also uses QueueBtnH for the
                // hint.
                y += boundsHintH + 10f;

                // ---- Camera zoom maintenance section -------------------------------------------
                // Camera zoom multiplier: step buttons, slider and hotkey hint.
                float cz_sectionH = 22f;
                // The zoom section uses its own local sizes: 30px buttons and a QueueBtnH hint.
                // The zoomH sum above was built from ChalItemH and 54px instead.
                float cz_btnH     = 30f;
                float cz_sliderH  = 22f;
                float cz_hintH    = QueueBtnH;
                GUI.Label(new Rect(x, y, w, cz_sectionH),
                    "<b>Camera Zoom</b>  <size=10>(" + DartCameraZoom.ZoomMul.ToString("0.00") + "x)</size>",
                    _stySection);
                y += cz_sectionH + 2f;

                // Three equal buttons share the width with two 6px gaps. For example, w = 300
                // gives (300 - 12) / 3 = 96px per button.
                float cz_btnW = (w - 12f) / 3f;
                Rect czOutBtn = new Rect(x, y, cz_btnW, cz_btnH);
                Rect czResetBtn = new Rect(x + cz_btnW + 6f, y, cz_btnW, cz_btnH);
                // The third button starts after two button widths and two gaps: x + 2 × (96 + 6) =
                // x + 204 when w = 300.
                Rect czInBtn  = new Rect(x + (cz_btnW + 6f) * 2f, y, cz_btnW, cz_btnH);
                if (TintedButton(czOutBtn, "− Zoom out", false, "dbg_zoom_out"))
                {
                    // Stepping, resetting and clamping to the allowed range are left to
                    // DartCameraZoom. This panel only forwards the button presses.
                    DartCameraZoom.ZoomOutStep();
                }
                if (TintedButton(czResetBtn, "Reset 1.0x", false, "dbg_zoom_reset"))
                {
                    DartCameraZoom.ZoomReset();
                }
                if (TintedButton(czInBtn, "+ Zoom in", false, "dbg_zoom_in"))
                {
                    DartCameraZoom.ZoomInStep();
                }
                y += cz_btnH + 6f;

                // The slider starts from the live multiplier and its limits come from
                // DartCameraZoom.MinZoom and MaxZoom, so the panel always matches the zoom class's
                // own range.
                float cz_cur = DartCameraZoom.ZoomMul;
                float cz_newVal = GUI.HorizontalSlider(new Rect(x + 4f, y + 6f, w - 8f, cz_sliderH - 8f), cz_cur, DartCameraZoom.MinZoom, DartCameraZoom.MaxZoom);
                // SetZoom is called only on a real change, so the slider does not overwrite a zoom
                // changed by a hotkey in the same frame.
                if (!Mathf.Approximately(cz_newVal, cz_cur))
                {
                    DartCameraZoom.SetZoom(cz_newVal);
                }
                y += cz_sliderH + 6f;
                _stySmall.fontSize = 11;
                GUI.Label(new Rect(x + 4f, y, w - 8f, cz_hintH),
                    "Default hotkeys: <b>[</b> zoom out, <b>]</b> zoom in, <b>\\</b> reset.\nDisabled in online matches. Range " +
                    DartCameraZoom.MinZoom.ToString("0.00") + "x – " + DartCameraZoom.MaxZoom.ToString("0.00") + "x.",
                    _stySmall);
                y += cz_hintH + 10f;

                // ---- Dump section --------------------------------------------------------------
                GUI.Label(new Rect(x, y, w, dumpSectionH), "<b>Background sweep diagnostics</b>", _stySection);
                y += dumpSectionH + 2f;
                // Group D — dump action buttons.
                if (TintedButton(new Rect(x, y, w, dumpBtnH), "Dump killed BG renderer names → log + clipboard", false, "dbg_dump_bg")) {
                    StringBuilder sb = new StringBuilder(512);
                    sb.Append("[DART.BgSweep] === killed renderers ===\n");
                    // The footer count comes from CosmeticKilledCount, not from counting the lines
                    // listed.
                    int killed = DartExtremeOpt.CosmeticKilledCount();
                    foreach (Renderer r in FindObjectsOfType<Renderer>()) {
                        if (r == null) continue;
                        if (r.enabled) continue;
                        if (!DartExtremeOpt.IsRendererKilled(r)) continue;
                        sb.Append(r.gameObject.name).Append("  (parent=");
                        Transform par = r.transform.parent;
                        // Renderers directly under the scene root have no parent and are printed
                        // as "parent=?".
                        sb.Append(par != null ? par.name : "?").Append(")\n");
                    }
                    sb.Append("[DART.BgSweep] === end (").Append(killed).Append(" killed) ===\n");
                    string payload = sb.ToString();
                    Debug.Log(payload);
                    // Setting the clipboard can throw on some platforms, so a failure there is
                    // ignored and the log copy remains.
                    try { GUIUtility.systemCopyBuffer = payload; } catch { /* ignore */ }
                    SetUiStatus("Dumped " + killed + " killed renderers (clipboard + log)", UiStatusKind.Success);
                }
                y += dumpBtnH + 6f;

                // dump outline material properties → log + clipboard
                if (TintedButton(new Rect(x, y, w, dumpBtnH), "Dump outline material properties → log + clipboard", false, "dbg_dump_outline")) {
                    StringBuilder sb = new StringBuilder(1024);
                    sb.Append("[DART.Outline] === outline materials ===\n");
                    foreach (Renderer r in FindObjectsOfType<Renderer>()) {
                        if (r == null) continue;
                        SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                        if (smr == null) continue;
                        // sharedMaterials is used so the dump reads the material assets without
                        // creating per-renderer material copies.
                        Material[] mats = smr.sharedMaterials;
                        if (mats == null) continue;
                        for (int i = 0; i < mats.Length; i++) {
                            Material m = mats[i];
                            if (m == null || m.shader == null) continue;
                            string shName = m.shader.name;
                            // The material is kept if either name matches. A shader named "Toon"
                            // on a material named "Body_outline" still passes.
                            if (shName.IndexOf("Outline", StringComparison.OrdinalIgnoreCase) < 0 &&
                                m.name.IndexOf("Outline", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            sb.Append(r.gameObject.name).Append(" mat=").Append(m.name).Append(" shader=").Append(shName);
                            // Each shader property is read in its own try, so a material without
                            // one property prints "=?" for that field and the rest of the line is
                            // still written.
                            try { sb.Append(" _ZWrite=").Append(m.GetFloat("_ZWrite")); } catch { sb.Append(" _ZWrite=?"); }
                            try { sb.Append(" _Surface=").Append(m.GetFloat("_Surface")); } catch { sb.Append(" _Surface=?"); }
                            try { sb.Append(" _ZTest=").Append(m.GetFloat("_ZTest")); } catch { sb.Append(" _ZTest=?"); }
                            try { sb.Append(" _Cull=").Append(m.GetFloat("_Cull")); } catch { sb.Append(" _Cull=?"); }
                            try { Color oc = m.GetColor("_OutlineColor"); sb.Append(" _OutlineColor=").Append(oc.ToString()); } catch { sb.Append(" _OutlineColor=?"); }
                            // When _OutlineWidth cannot be read, _OutlineThickness is tried next.
                            // If both fail, the line shows _OutlineWidth=?.
                            try { float ow = m.GetFloat("_OutlineWidth"); sb.Append(" _OutlineWidth=").Append(ow); } catch { 
                                try { float ow = m.GetFloat("_OutlineThickness"); sb.Append(" _OutlineThickness=").Append(ow); } catch { sb.Append(" _OutlineWidth=?"); }
                            }
                            sb.Append('\n');
                        }
                    }
                    sb.Append("[DART.Outline] === end ===\n");
                    string payload = sb.ToString();
                    Debug.Log(payload);
                    try { GUIUtility.systemCopyBuffer = payload; } catch { /* ignore */ }
                    SetUiStatus("Dumped outline materials (clipboard + log)", UiStatusKind.Success);
                }
                y += dumpBtnH + 6f;

                // dump scene state (scenes, canvases, text) → log + clipboard
                if (TintedButton(new Rect(x, y, w, dumpBtnH), "Dump scene state (scenes, canvases, text) → log + clipboard", false, "dbg_dump_scene")) {
                    StringBuilder sb = new StringBuilder(4096);
                    sb.Append("[DART.SceneDump] === scene dump ===\n");
                    // A null path falls back to "?", so the line is always written.
                    sb.Append("Active scene: ").Append(SceneManager.GetActiveScene().path ?? "?").Append('\n');
                    sb.Append("Scene count: ").Append(SceneManager.sceneCount).Append('\n');
                    for (int si = 0; si < SceneManager.sceneCount; si++) {
                        Scene scn = SceneManager.GetSceneAt(si);
                        // buildIndex and isLoaded are printed for each scene index from 0 to
                        // sceneCount - 1.
                        sb.Append("  scene[").Append(si).Append("] buildIndex=").Append(scn.buildIndex).Append(" isLoaded=").Append(scn.isLoaded);
                        try { sb.Append(" path=").Append(scn.path ?? "?"); } catch { sb.Append(" path=?"); }
                        sb.Append('\n');
                        try {
                            // GetRootGameObjects is guarded because it can throw for a scene that
                            // is not loaded. The scene's header line has already been written by
                            // then.
                            GameObject[] roots = scn.GetRootGameObjects();
                            for (int r = 0; r < roots.Length; r++) {
                                GameObject name = roots[r];
                                if (name == null) continue;
                                sb.Append("    root[").Append(r).Append("] \"").Append(name.name).Append("\" active=").Append(name.activeInHierarchy).Append('\n');
                            }
                        } catch { sb.Append("    (GetRootGameObjects failed)\n"); }
                    }
                    sb.Append("--- Canvases ---\n");
                    // The true argument includes inactive canvases. renderMode is written as its
                    // integer value.
                    foreach (Canvas canvas in FindObjectsOfType<Canvas>(true)) {
                        if (canvas == null) continue;
                        sb.Append("  Canvas \"").Append(canvas.name).Append("\" enabled=").Append(canvas.enabled).Append(" renderMode=").Append((int)canvas.renderMode);
                        try { sb.Append(" sortingOrder=").Append(canvas.sortingOrder); } catch { }
                        sb.Append('\n');
                        // Inactive text objects are included too, while empty strings are skipped.
                        foreach (UnityEngine.UI.Text txt in canvas.gameObject.GetComponentsInChildren<UnityEngine.UI.Text>(true)) {
                            if (txt == null) continue;
                            string content = txt.text;
                            if (string.IsNullOrEmpty(content)) continue;
                            // Long text is cut to 80 characters with "..." added. A 200-character
                            // string therefore prints as its first 80 characters followed by the
                            // dots.
                            string preview = content.Length > 80 ? content.Substring(0, 80) + "..." : content;
                            // Newlines are escaped to a literal \n so each text entry stays on one
                            // line of the dump.
                            sb.Append("    Text \"").Append(txt.gameObject.name).Append("\" = \"").Append(preview.Replace("\n", "\\n")).Append("\"\n");
                        }
                    }
                    sb.Append("--- Active Scene Roots ---\n");
                    try {
                        Scene active = SceneManager.GetActiveScene();
                        foreach (GameObject root in active.GetRootGameObjects()) {
                            if (root == null) continue;
                            sb.Append("  \"").Append(root.name).Append("\" active=").Append(root.activeInHierarchy).Append('\n');
                        }
                    } catch { sb.Append("  (failed)\n"); }
                    sb.Append("[DART.SceneDump] === end ===\n");
                    string payload = sb.ToString();
                    Debug.Log(payload);
                    try { GUIUtility.systemCopyBuffer = payload; } catch { /* ignore */ }
                    SetUiStatus("Dumped scene state (clipboard + log)", UiStatusKind.Success);
                }
                y += dumpBtnH + 6f;

                // dump ALL renderers → file + clipboard.
                if (TintedButton(new Rect(x, y, w, dumpBtnH), "Dump ALL renderers (full inventory) → file + clipboard", false, "dbg_dump_renderers")) {
                    try {
                        Scene scene = SceneManager.GetActiveScene();
                        // Resolve the scene name, falling back to the file name of the scene path.
                        string renderSceneName = null;
                        // The scene name is looked up through reflection first, then from the file
                        // name of the scene path, and finally falls back to "unknown". The chosen
                        // name is also used in the output file name.
                        try {
                            PropertyInfo p = scene.GetType().GetProperty("name");
                            if (p != null) renderSceneName = p.GetValue(scene, null) as string;
                        } catch { }
                        if (string.IsNullOrEmpty(renderSceneName)) {
                            try { renderSceneName = System.IO.Path.GetFileNameWithoutExtension(scene.path); } catch { }
                        }
                        if (string.IsNullOrEmpty(renderSceneName)) renderSceneName = "unknown";

                        // The builder starts at 64 KB because there is one line per renderer in
                        // the scene.
                        StringBuilder sb = new StringBuilder(64 * 1024);
                        sb.Append("[DART.RenderDump] === full renderer inventory ===\n");
                        sb.Append("scene=").Append(renderSceneName).Append("  path=").Append(scene.path ?? "?").Append('\n');
                        sb.Append("sceneCount=").Append(SceneManager.sceneCount).Append("  time=")
                          .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append('\n');
                        sb.Append("flags: E=renderer.enabled A=activeInHierarchy K=killed-by-DART B=bgByName\n");
                        sb.Append("format: <flags> | <rendererType> | <hierarchyPath>\n");

                        // includeInactive=true so we also see renderers under inactive ancestors.
                        Renderer[] all = FindObjectsOfType<Renderer>(true);
                        int killedCount = 0;
                        int bgNameCount = 0;
                        StringBuilder pathBuf = new StringBuilder(256);
                        for (int i = 0; i < all.Length; i++) {
                            Renderer r = all[i];
                            if (r == null) continue;
                            // Each lookup is guarded on its own. If either throws, that flag stays
                            // false and the renderer is still listed.
                            bool killed = false, bgByName = false;
                            try { killed   = DartExtremeOpt.IsRendererKilled(r); } catch { }
                            try { bgByName = DartExtremeOpt.IsBackgroundRendererByName(r); } catch { }
                            if (killed)   killedCount++;
                            if (bgByName) bgNameCount++;

                            // Hierarchy path: walk parents up to the scene root and
                            // prepend each name.
                            pathBuf.Length = 0;
                            Transform t = r.transform;
                            while (t != null) {
                                // Names are inserted at the front while climbing the parents, with
                                // a '/' between each level. Mesh under Body under Root becomes
                                // "Root/Body/Mesh".
                                pathBuf.Insert(0, t.name);
                                t = t.parent;
                                if (t != null) pathBuf.Insert(0, '/');
                            }

                            // Compose flag string (E A K B) so the dump is grep-friendly.
                            sb.Append(r.enabled              ? 'E' : '-')
                              .Append(r.gameObject.activeInHierarchy ? 'A' : '-')
                              .Append(killed                 ? 'K' : '-')
                              .Append(bgByName               ? 'B' : '-')
                              .Append(" | ")
                              .Append(r.GetType().Name)
                              .Append(" | ")
                              .Append(pathBuf)
                              .Append('\n');
                        }
                        // The footer totals count every entry in the array, including null entries
                        // that were skipped above.
                        sb.Append("[DART.RenderDump] total=").Append(all.Length)
                          .Append(" killed=").Append(killedCount)
                          .Append(" bgByName=").Append(bgNameCount)
                          .Append('\n');

                        // Mesh-readability probe: for every heavy SkinnedMeshRenderer dump
                        // whether the mesh is readable + verts/indices/bones actually
                        // come back populated.
                        sb.Append("[DART.MeshProbe] === skinned mesh readability ===\n");
                        try {
                            // Skinned meshes are probed separately. A failure anywhere in the
                            // probe loop is caught below, so the inventory above is still saved.
                            SkinnedMeshRenderer[] skins = FindObjectsOfType<SkinnedMeshRenderer>(true);
                            int probed = 0;
                            for (int i = 0; i < skins.Length; i++) {
                                SkinnedMeshRenderer smr = skins[i];
                                if (smr == null) continue;
                                Mesh sm = smr.sharedMesh;
                                if (sm == null) continue;
                                int sharedVc = 0;
                                try { sharedVc = sm.vertexCount; } catch { }
                                // Meshes under 300 vertices are skipped and do not count toward
                                // probed.
                                if (sharedVc < 300) continue;       // only the heavy meshes
                                bool readable = false;
                                try { readable = sm.isReadable; } catch { }
                                int sharedBones = 0;
                                try { sharedBones = (smr.bones != null) ? smr.bones.Length : 0; } catch { }
                                // Each array is read in its own try. "NO" means the read threw or
                                // returned an empty array, and otherwise its length is printed.
                                string readVertsCount = "NO";
                                try {
                                    Vector3[] v = sm.vertices;
                                    if (v != null && v.Length > 0) readVertsCount = v.Length.ToString();
                                } catch { }
                                string readWeightsCount = "NO";
                                try {
                                    BoneWeight[] bw = sm.boneWeights;
                                    if (bw != null && bw.Length > 0) readWeightsCount = bw.Length.ToString();
                                } catch { }
                                string readBindsCount = "NO";
                                try {
                                    Matrix4x4[] bp = sm.bindposes;
                                    if (bp != null && bp.Length > 0) readBindsCount = bp.Length.ToString();
                                } catch { }
                                string readTrisCount = "NO";
                                try {
                                    int[] tri = sm.triangles;
                                    if (tri != null && tri.Length > 0) readTrisCount = tri.Length.ToString();
                                } catch { }
                                // The line places the header data (vertex count, isReadable, bone
                                // count) next to what could actually be read back, so the two can
                                // be compared side by side.
                                sb.Append("  smr='").Append(smr.name).Append("' mesh='").Append(sm.name).Append("'")
                                  .Append(" verts=").Append(sharedVc)
                                  .Append(" isReadable=").Append(readable)
                                  .Append(" bones=").Append(sharedBones)
                                  .Append(" | read verts=").Append(readVertsCount)
                                  .Append(" boneWeights=").Append(readWeightsCount)
                                  .Append(" bindposes=").Append(readBindsCount)
                                  .Append(" triangles=").Append(readTrisCount)
                                  .Append('\n');
                                probed++;
                            }
                            sb.Append("[DART.MeshProbe] probed=").Append(probed).Append('\n');
                        } catch (Exception ex) {
                            // Only the exception message is recorded, and the dump continues to
                            // its end marker.
                            sb.Append("[DART.MeshProbe] failed: ").Append(ex.Message).Append('\n');
                        }

                        sb.Append("[DART.RenderDump] === end ===\n");
                        string content = sb.ToString();

                        // File output under DartPaths.Root, named after the scene and a timestamp.
                        string renderDumpPath = null;
                        try {
                            // The scene name is made safe for a file name by turning every
                            // non-letter, non-digit character into '_'. "Level 1-A" becomes
                            // "Level_1_A".
                            StringBuilder safe = new StringBuilder();
                            string cleaned = string.IsNullOrEmpty(renderSceneName) ? "scene" : renderSceneName;
                            for (int i = 0; i < cleaned.Length; i++) {
                                char sc = cleaned[i];
                                safe.Append(char.IsLetterOrDigit(sc) ? sc : '_');
                            }
                            // The file goes under DartPaths.Root with a second-resolution
                            // timestamp, so dumps of the same scene taken at different times do
                            // not overwrite each other.
                            renderDumpPath = Path.Combine(DartPaths.Root, "render-dump-" + safe + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                            File.WriteAllText(renderDumpPath, content);
                        } catch (Exception e) {
                            // A failed write is only logged as a warning. The clipboard and log
                            // output below still go ahead.
                            Debug.LogWarning("[DART.RenderDump] file write failed: " + e.Message);
                        }

                        // The log names the file path, or "<log only>" when no path was built.
                        Debug.Log("[DART.RenderDump] wrote " + all.Length + " renderers to " +
                                  (renderDumpPath ?? "<log only>"));

                        // Clipboard gets a header so the user can paste the file path
                        // even after the on-screen status disappears.
                        try { GUIUtility.systemCopyBuffer = (renderDumpPath != null ? "FILE: " + renderDumpPath + "\n" : "") + content; } catch { }
                        // The status shows only the file name, not the full path.
                        SetUiStatus("Dumped " + all.Length + " renderers → " +
                                    (renderDumpPath != null ? Path.GetFileName(renderDumpPath) : "clipboard/log"),
                                    UiStatusKind.Success);
                    } catch (Exception e) {
                        SetUiStatus("Render dump failed: " + e.Message, UiStatusKind.Warn);
                    }
                }
                y += dumpBtnH + 6f;

                // Mesh-replacement debug actions (DartCustomMesh).
                if (TintedButton(new Rect(x, y, w, dumpBtnH), "TEST: rebuild + swap Frogman body mesh", false, "dbg_mesh_swap")) {
                    // Apply is given the installer folder from ResolveInstallerDirSafe and true
                    // for its second argument. The string it returns is shown as the status.
                    string mr = DartCustomMesh.Apply(ResolveInstallerDirSafe(), true);
                    SetUiStatus("Mesh: " + mr, UiStatusKind.Success);
                }
                y += dumpBtnH + 6f;

                {
                    // Two half-width buttons with a 6px gap: (w - 6) / 2 each.
                    float halfW = (w - 6f) * 0.5f;
                    if (TintedButton(new Rect(x, y, halfW, dumpBtnH), "Restore body mesh", false, "dbg_mesh_restore")) {
                        SetUiStatus("Mesh: " + DartCustomMesh.Restore(), UiStatusKind.Success);
                    }
                    if (TintedButton(new Rect(x + halfW + 6f, y, halfW, dumpBtnH), "Re-apply", false, "dbg_mesh_reapply")) {
                        // Re-apply makes the same call as the TEST button above.
                        SetUiStatus("Mesh: " + DartCustomMesh.Apply(ResolveInstallerDirSafe(), true), UiStatusKind.Success);
                    }
                }
                y += dumpBtnH + 6f;

                // Orientation toggles for the replacement body mesh.
                {
                    // Four toggle buttons, each a quarter of the width after removing
                    // SidebarContentGap. They are spaced 6px apart, with each one's x at n × (qw +
                    // 6).
                    float qw = (w - SidebarContentGap) * 0.25f;
                    if (TintedButton(new Rect(x, y, qw, dumpBtnH),
                            "X:" + (DartCustomMesh.FlipX ? "on" : "off"), DartCustomMesh.FlipX, "dbg_mesh_fx")) {
                        // Each press inverts the static DartCustomMesh flag. The panel keeps no
                        // copy of it.
                        DartCustomMesh.FlipX = !DartCustomMesh.FlipX;
                    }
                    if (TintedButton(new Rect(x + qw + 6f, y, qw, dumpBtnH),
                            "Z:" + (DartCustomMesh.FlipZ ? "on" : "off"), DartCustomMesh.FlipZ, "dbg_mesh_fz")) {
                        DartCustomMesh.FlipZ = !DartCustomMesh.FlipZ;
                    }
                    if (TintedButton(new Rect(x + (qw + 6f) * 2f, y, qw, dumpBtnH),
                            "V:" + (DartCustomMesh.FlipUV_V ? "on" : "off"), DartCustomMesh.FlipUV_V, "dbg_mesh_fv")) {
                        DartCustomMesh.FlipUV_V = !DartCustomMesh.FlipUV_V;
                    }
                    if (TintedButton(new Rect(x + (qw + 6f) * 3f, y, qw, dumpBtnH),
                            "Wind:" + (DartCustomMesh.ReverseWinding ? "on" : "off"), DartCustomMesh.ReverseWinding, "dbg_mesh_fw")) {
                        DartCustomMesh.ReverseWinding = !DartCustomMesh.ReverseWinding;
                    }
                }
                y += dumpBtnH + 6f;

                if (TintedButton(new Rect(x, y, w, dumpBtnH), "TEST: apply FAT sculpt to Frogman body (Phase 2)", false, "dbg_mesh_fat")) {
                    // ApplyFat uses the same installer folder and reports its result string
                    // through the status line.
                    SetUiStatus("Mesh: " + DartCustomMesh.ApplyFat(ResolveInstallerDirSafe()), UiStatusKind.Success);
                }
                y += dumpBtnH + 6f;

                // Crown attach / detach on the Frogman head.
                {
                    // Same two-column split as the restore row: (w - 6) / 2 per button.
                    float qh = (w - 6f) * 0.5f;
                    if (TintedButton(new Rect(x, y, qh, dumpBtnH), "TEST: attach crown to head", false, "dbg_mesh_crown")) {
                        SetUiStatus("Mesh: " + DartCustomMesh.AttachCrown(ResolveInstallerDirSafe()), UiStatusKind.Success);
                    }
                    if (TintedButton(new Rect(x + qh + 6f, y, qh, dumpBtnH), "Detach crown", false, "dbg_mesh_uncrown")) {
                        // Detach takes no arguments. Its result string is shown just like
                        // Attach's.
                        SetUiStatus("Mesh: " + DartCustomMesh.DetachCrown(), UiStatusKind.Success);
                    }
                }
                y += dumpBtnH + 6f;

                // ---- Maintenance section ------------------------------------------------------
                // Group E — settings dump + reset.
                GUI.Label(new Rect(x, y, w, maintSectionH), "<b>Maintenance</b>", _stySection);
                // The maintenance buttons are 30px high (maintBtnH), matching maintH.
                y += maintSectionH + 2f;

                // Dump DartSettings bag → log + clipboard.
                if (TintedButton(new Rect(x, y, w, maintBtnH), "Dump settings → Player.log + clipboard", false, "dbg_dump_settings")) {
                    try {
                        // ExportAll returns a snapshot. Its keys are copied into a list and sorted
                        // with ordinal order, so repeated dumps list keys in the same order.
                        var snap = DartSettings.ExportAll();
                        List<string> keys = new List<string>(snap.Keys);
                        keys.Sort(StringComparer.Ordinal);
                        StringBuilder sb = new StringBuilder(1024);
                        sb.Append("[DART.Settings] === dump (").Append(keys.Count).Append(" keys) ===\n");
                        for (int i = 0; i < keys.Count; i++) {
                            string k = keys[i];
                            // A key that cannot be looked up again prints with an empty value
                            // instead of failing the dump.
                            string v = snap.TryGetValue(k, out var vv) ? vv : "";
                            sb.Append(k).Append(" = ").Append(v).Append('\n');
                        }
                        sb.Append("[DART.Settings] === end ===\n");
                        string payload = sb.ToString();
                        Debug.Log(payload);
                        try { GUIUtility.systemCopyBuffer = payload; } catch { /* ignore */ }
                        SetUiStatus("Dumped " + keys.Count + " settings (clipboard + log)", UiStatusKind.Success);
                    } catch (Exception e) {
                        // Any failure during export or formatting is shown as an error status, and
                        // nothing is logged.
                        SetUiStatus("Dump failed: " + e.Message, UiStatusKind.Error);
                    }
                }
                y += maintBtnH + 6f;

                // Reset all DART settings — confirm-on-second-press.
                {
                    // The reset takes two presses. The first press arms it until
                    // s_dbgResetArmedUntil, and the button reads as armed while real time is below
                    // that mark. realtimeSinceStartup ignores timeScale, so pausing the game does
                    // not stretch the window.
                    bool resetArmed = Time.realtimeSinceStartup < s_dbgResetArmedUntil;
                    string resetLabel = resetArmed
                        ? "CONFIRM: tap again to WIPE all settings"
                        : "Reset all DART settings…";
                    // The armed state also tints the button and changes its label to the
                    // confirmation text.
                    if (TintedButton(new Rect(x, y, w, maintBtnH), resetLabel, resetArmed, "dbg_reset_all")) {
                        float now = Time.realtimeSinceStartup;
                        // Example: a press at t = 100 arms the reset until 105. A second press at
                        // 103 wipes the settings, while a press at 106 only arms it again.
                        if (resetArmed) {
                            try {
                                // The settings are replaced with an empty dictionary that compares
                                // keys ignoring case.
                                DartSettings.ReplaceAll(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                                SetUiStatus("All DART settings wiped", UiStatusKind.Warn);
                            } catch (Exception e) {
                                SetUiStatus("Reset failed: " + e.Message, UiStatusKind.Error);
                            }
                            // Disarms after the wipe attempt whether it succeeded or not, so a
                            // third press only arms again.
                            s_dbgResetArmedUntil = 0f;
                        } else {
                            // A 5-second window, counted from this press.
                            s_dbgResetArmedUntil = now + 5f;
                            SetUiStatus("Tap again within 5s to confirm reset", UiStatusKind.Warn);
                        }
                    }
                }
                // The reset row is followed by the same 6px spacer as the dump button.
                y += maintBtnH + 6f;

                // The hint goes back to 11pt, because the alignment left by earlier sections is
                // still top-left.
                _stySmall.fontSize = 11;
                GUI.Label(new Rect(x + 4f, y, w - 8f, maintHintH),
                    "Dump copies every <b>DartSettings</b> key/value to your OS clipboard and Player.log.\n" +
                    "Reset wipes the in-memory bag and the on-disk file — no recovery.",
                    _stySmall);
                // After this increment y marks the end of what was drawn, but the return value
                // uses contentsH instead.
                y += maintHintH + 10f;

                // Restores the alignment and size saved at the start, so other cards that use
                // _stySmall are not affected.
                _stySmall.alignment = _dbgAnchor;
                _stySmall.fontSize = _dbgSize;
                // The card's bottom edge is its top plus the precomputed contents height.
                return y0 + contentsH;
            }
    }
}
