/*
 * Draws and stores the colour controls of a settings panel: hex-entry rows with a swatch that
 * opens an R/G/B slider strip, optional ON/OFF toggles, opacity sliders and key-bind buttons.
 * Colour state lives in static byte and int fields for each group. The Load methods fill these
 * fields once from DartSettings, guarded by a flag. The drawing methods change them by ref on
 * every IMGUI pass and return whether anything changed, and the caller then runs the matching Save
 * method, which writes the setting and asks the overlay or custom tiles to refresh. Which strips
 * are open is shared through s_colExpanded, keyed by string id, so the draw and height helpers
 * must all use the same id for a group.
 */
using UnityEngine;
using System;

namespace Dart.Runtime
{
    sealed partial class KeybindPanel : MonoBehaviour
    {
        // --- vis_chat_msghex: #RRGGBB string ---
        static void SaveChatMsg()
        {
            // Stores the colour as "#" plus the six digits from Hex6; any exception from the
            // settings store is swallowed so a failed write does not stop the panel from drawing.
            try { DartSettings.SetString("vis_chat_msghex", "#" + Hex6(s_chatMsgR, s_chatMsgG, s_chatMsgB)); }
            catch { }
        }
        /// <summary>
        /// The flag is set before the reads, so later calls return at once even if these reads did
        /// not complete.
        /// </summary>
        static void LoadSbRgb()
        {
            if (s_sbLoaded) return;
            s_sbLoaded = true;
            LoadHexInto("vis_sb_hitbox_col", "#2E91BF", ref s_sbR, ref s_sbG, ref s_sbB);
            // The opacity comes from the overlay's own reader, not directly from the
            // vis_sb_hitbox_op key that SaveSbOp writes.
            s_sbOp = DartSuperBoostOverlay.ReadOpacity();
        }
        static void SaveSbRgb()
        {
            try { DartSettings.SetString("vis_sb_hitbox_col", "#" + Hex6(s_sbR, s_sbG, s_sbB)); }
            catch { }
            // The refresh runs after the write and in its own try, so a failed write still lets
            // the refresh run, and a failed refresh is ignored.
            try { DartSuperBoostOverlay.RefreshColor(); }
            catch { }
        }
        static void SaveSbOp()
        {
            // Opacity is stored as a plain decimal integer string.
            try { DartSettings.SetString("vis_sb_hitbox_op", s_sbOp.ToString()); }
            catch { }
            try { DartSuperBoostOverlay.RefreshColor(); }
            catch { }
        }
        static void LoadCtRgb()
        {
            if (s_ctLoaded) return;
            s_ctLoaded = true;
            // Every array indexed here must hold at least eight entries, or the loop throws an
            // out-of-range exception.
            for (int i = 0; i < 8; i++)
            {
                LoadHexInto(DartCustomTiles.ColKeys[i], DartCustomTiles.ColDefaults[i], ref s_ctR[i], ref s_ctG[i], ref s_ctB[i]);
                if (DartCustomTiles.GroupTransparent[i])
                {
                    // Only transparent groups read an opacity, with "160" as the default.
                    // Unparsable text leaves s_ctOp[i] unchanged, and parsed values are clamped,
                    // so a stored "300" becomes 255 and "-5" becomes 0.
                    try { int v; if (int.TryParse(DartSettings.GetString(DartCustomTiles.OpacityKeys[i], 160.ToString()), out v)) s_ctOp[i] = Mathf.Clamp(v, 0, 255); }
                    catch { }
                }
            }
        }
        static void SaveCt(int g)
        {
            try { DartSettings.SetString(DartCustomTiles.ColKeys[g], "#" + Hex6(s_ctR[g], s_ctG[g], s_ctB[g])); }
            catch { }
            try { DartCustomTiles.RefreshColors(); }
            catch { }
        }
        static void SaveCtOp(int g)
        {
            try { DartSettings.SetString(DartCustomTiles.OpacityKeys[g], s_ctOp[g].ToString()); }
            catch { }
            try { DartCustomTiles.RefreshColors(); }
            catch { }
        }
        // One custom-tile colour group: the picker row (with its ON/OFF toggle) plus,
        // for transparent groups while expanded, the opacity row.
        void DrawCtGroup(float cx, ref float cy, float cw, float rowH, float gap, string label, string id, int g, bool withToggle = true)
        {
            // A null key makes DrawRgbPicker skip the ON/OFF toggle, because it checks with
            // IsNullOrEmpty.
            string enableKey = withToggle ? DartCustomTiles.GroupEnableKeys[g] : null;
            // Group 7 defaults to OFF when its enable setting has never been stored; every other
            // group defaults to ON.
            bool enableDefault = g != 7;
            if (DrawRgbPicker(cx, ref cy, cw, rowH, gap, label, id, ref s_ctR[g], ref s_ctG[g], ref s_ctB[g], ref s_ctHex[g], ref s_ctHexEd[g], enableKey, enableDefault))
                SaveCt(g);
            // The opacity row appears only for transparent groups whose strip is expanded, which
            // is the same condition CtGE uses to add height, so the two must change together.
            if (DartCustomTiles.GroupTransparent[g] && s_colExpanded.Contains(id) && DrawOpacityRow255(cx, ref cy, cw, rowH, gap, ref s_ctOp[g]))
                SaveCtOp(g);
        }
        // --- Opacity row: label + 0-255 slider + percentage in ONE horizontal row.
        bool DrawOpacityRow255(float cx, ref float cy, float cw, float rowH, float gap, ref int op)
        {
            // One SettingRow — Y comes FROM the row.
            var r = SettingRow(cx, ref cy, cw, "", rowH, gap);
            const float gapX = 2f;
            float pctW = 40f;
            int oldSz = _stySection.fontSize; TextAnchor oldAl = _stySection.alignment;
            _stySection.fontSize = 14; _stySection.alignment = TextAnchor.MiddleLeft;
            const float lblW = 54f;
            GUI.Label(new Rect(r.x, r.y, lblW, r.height), "Opacity", _stySection);
            float sx = r.x + lblW + gapX;
            float sr = r.xMax - pctW - gapX;
            // The slider fills the space between the label and the percentage column. For example,
            // a row 300 wide gives sx = x + 56 and sr = x + 258, so the slider is 202 wide; it
            // never drops below 30.
            float sw = Mathf.Max(30f, sr - sx);
            float v = GUI.HorizontalSlider(new Rect(sx, r.y + (r.height - 14f) * 0.5f, sw, 14f), op, 0f, 255f);
            // Rounds and clamps the slider value. For example, 127.6 becomes 128, and the
            // percentage is round(128 / 255 × 100) = 50.
            int nv = Mathf.Clamp(Mathf.RoundToInt(v), 0, 255);
            int pct = Mathf.RoundToInt(nv / 255f * 100f);
            _stySection.alignment = TextAnchor.MiddleRight;
            GUI.Label(new Rect(r.xMax - pctW, r.y, pctW, r.height), pct + "%", _stySection);
            // _stySection is shared with the other rows, so its size and alignment are put back
            // exactly as they were found.
            _stySection.fontSize = oldSz; _stySection.alignment = oldAl;
            // Reports a change only when the rounded value differs, so a drag that stays within
            // one integer does not trigger a save.
            if (nv != op) { op = nv; return true; }
            return false;
        }

        // Extra panel height a colour group adds below its button: the RGB strip,
        // plus the opacity row for transparent groups while expanded.
        float CtGE(string id, int g)
        {
            float extra = ColExtraH(id, BtnH, 6f);
            // The opacity row is counted as a fixed 40 here, separate from the rowH and gap values
            // that DrawCtGroup passes to it.
            if (DartCustomTiles.GroupTransparent[g] && s_colExpanded.Contains(id)) extra += 40f;
            return extra;
        }
        void DrawCtPair(float cx, ref float cy, float cw, string lblL, string idL, int gL, string lblR, string idR, int gR)
        {
            // Splits the width into two columns with 8 between them. For example, cw 408 gives hw
            // 200, and the right column starts at cx + 208.
            float hw = (cw - 8f) * 0.5f;
            float yL = cy, yR = cy;
            DrawCtGroup(cx, ref yL, hw, BtnH, 6f, lblL, idL, gL);
            DrawCtGroup(cx + hw + 8f, ref yR, hw, BtnH, 6f, lblR, idR, gR);
            // Each side advances its own copy of y, so cy ends below the taller side, such as one
            // whose strip is expanded.
            cy = Mathf.Max(yL, yR);
        }
        bool RgbRowByte(float cx, ref float cy, float cw, float rowH, float gap,
                        ref byte r, ref byte g, ref byte b)
        {
            Rect rr = new Rect(cx, cy, cw, rowH);
            // cy moves past this strip before anything is drawn, so the caller's next row starts
            // below it.
            cy += rowH + gap;
            // Slider area: 3 sliders each preceded by a small letter tag in its own color.
            const float letW = 14f;
            const float tagW = 14f;
            const float sliderH = 14f;    // slim track height (matches hex row)
            const float colGap = 10f;     // gap between a slider and the next letter
            const float trailW = 42f;     // reserved trailing column
            // With cw 400 each slider is (400 − 42 − 20) / 3 ≈ 112.7, and three 14-wide tags,
            // three sliders and two gaps fill exactly 400.
            float sliderW = (cw - trailW - colGap * 2f) / 3f;
            // Below a cw of about 110 the 16-wide floor applies, and the strip then runs past cw.
            if (sliderW < 16f) sliderW = 16f;

            // Centres the 14-high slim track and the tags vertically within the row.
            float letY = rr.y + (rr.height - tagW) * 0.5f;
            int oldSz = _stySmall.fontSize; TextAnchor oldAl = _stySmall.alignment;
            _stySmall.alignment = TextAnchor.MiddleLeft;

            bool ch = false;
            // R
            float x = rr.x;
            // The colour markup takes effect only if the style renders rich text.
            GUI.Label(new Rect(x, rr.y, letW, rr.height), "<color=#FF8080><b>R</b></color>", _stySmall);
            float vR = GUI.HorizontalSlider(new Rect(x + letW, letY, sliderW, sliderH), (float)r, 0f, 255f);
            // The clamp keeps the byte cast in range; the int is compared against the current byte
            // so that only real moves set ch.
            int nr = Mathf.Clamp(Mathf.RoundToInt(vR), 0, 255);
            if (nr != r) { r = (byte)nr; ch = true; }
            // G
            x += letW + sliderW + colGap;
            GUI.Label(new Rect(x, rr.y, letW, rr.height), "<color=#80FF80><b>G</b></color>", _stySmall);
            float vG = GUI.HorizontalSlider(new Rect(x + letW, letY, sliderW, sliderH), (float)g, 0f, 255f);
            int ng = Mathf.Clamp(Mathf.RoundToInt(vG), 0, 255);
            if (ng != g) { g = (byte)ng; ch = true; }
            // B
            x += letW + sliderW + colGap;
            GUI.Label(new Rect(x, rr.y, letW, rr.height), "<color=#8080FF><b>B</b></color>", _stySmall);
            float vB = GUI.HorizontalSlider(new Rect(x + letW, letY, sliderW, sliderH), (float)b, 0f, 255f);
            int nb = Mathf.Clamp(Mathf.RoundToInt(vB), 0, 255);
            if (nb != b) { b = (byte)nb; ch = true; }
            // The font size is saved and restored here, although only the alignment was changed.
            _stySmall.alignment = oldAl;
            _stySmall.fontSize = oldSz;
            return ch;
        }
        // Extra panel height a colour group needs below its main button — the
        // RGB strip (one row + gap) when expanded, else 0.
        static float ColExtraH(string id, float rowH, float gap)
            => s_colExpanded.Contains(id) ? (rowH + gap) : 0f;
        // --- hex-field picker ------------------------
        // One row: label, optional ON/OFF toggle, "#RRGGBB" hex text field and a
        // colour swatch.  The swatch toggles the R/G/B slider strip drawn BELOW
        // the row; several strips can be open at once.
        bool DrawRgbPicker(float cx, ref float cy, float cw, float rowH, float gap, string label, string id,
                           ref byte r, ref byte g, ref byte b, ref string hexEdit, ref bool hexEditing,
                           string enableKey = null, bool enableDefault = true)   // persisted ON/OFF bool — any non-empty enableKey adds the inline toggle
        {
            bool changed = false;
            Rect rr = new Rect(cx, cy, cw, rowH);
            cy += rowH + gap;
            bool hasToggle = !string.IsNullOrEmpty(enableKey);
            bool enableOn = true;   // stays true when no toggle
            float toggleW = hasToggle ? 48f : 0f;
            // The label gets whatever width the other controls leave. For example, cw 300 with a
            // toggle gives 300 − 82 − 22 − 12 − 48 = 136, and the label is never narrower than 30.
            float lW   = rr.width - 82f - 22f - 12f - toggleW;   // hex field + preview swatch + gaps, carved off the label
            if (lW < 30f) lW = 30f;
            int oldSz = _stySection.fontSize; TextAnchor oldAl = _stySection.alignment;
            _stySection.fontSize = SmallFont; _stySection.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(rr.x, rr.y, lW, rowH), label, _stySection);
            _stySection.fontSize = oldSz; _stySection.alignment = oldAl;
            float fx = rr.x + lW + 6f;   // next column start: toggle, then hex entry
            if (hasToggle)
            {
                // The ON state is read from settings on every pass, so the button shows the stored
                // value right after a click.
                enableOn = DartSettings.GetBool(enableKey, enableDefault);
                if (TintedButton(new Rect(fx, rr.y, 42f, rowH), enableOn ? "ON" : "OFF", enableOn,
                                 "cten_" + id))
                {
                    // Writes the opposite of what was read; the new label appears on the next
                    // pass, when the value is read again.
                    DartSettings.SetBool(enableKey, !enableOn);
                    // Ask the custom tiles to reapply right away.
                    try { DartCustomTiles.RequestReapply(); } catch { }
                }
                fx += 42f + 6f;
            }
            // Hex entry — editable RGB source of truth; swatch preview beside it.
            float hexW2 = 82f;
            float swatch2 = 22f;
            float gap2 = 6f;
            // Mirror R/G/B sliders into the same buffer while NOT mid-edit on the hex text.
            if (!hexEditing) hexEdit = "#" + Hex6(r, g, b);
            string typed = GUI.TextField(new Rect(fx, rr.y + (rowH - 20f) * 0.5f, hexW2, 20f), hexEdit ?? "");
            if (typed != (hexEdit ?? ""))
            {
                hexEditing = true;
                // Trims the text to 7 characters ("#" plus six digits) and uppercases it. The
                // bytes change, and changed is set, only when TryParseHex6 succeeds, so incomplete
                // text leaves the colour unchanged.
                if (typed != null && typed.Length > 7) typed = typed.Substring(0, 7);
                hexEdit = (typed ?? "").ToUpperInvariant();
                byte nr, ng, nb2;
                if (TryParseHex6(hexEdit, out nr, out ng, out nb2)) { r = nr; g = ng; b = nb2; changed = true; }
            }
            // The literal 82 matches hexW2, so the swatch sits right after the hex field.
            Rect sw2 = new Rect(fx + 82f + gap2, rr.y + (rowH - swatch2) * 0.5f, swatch2, swatch2);
            Color prev2 = GUI.color;
            // Fills the swatch with the picked colour, then draws a one-pixel border on all four
            // edges in 35% white.
            GUI.color = new Color(r / 255f, g / 255f, b / 255f, 1f);
            GUI.DrawTexture(sw2, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, 0.35f);
            GUI.DrawTexture(new Rect(sw2.x, sw2.y, sw2.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(sw2.x, sw2.yMax - 1f, sw2.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(sw2.x, sw2.y, 1f, sw2.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(sw2.xMax - 1f, sw2.y, 1f, sw2.height), Texture2D.whiteTexture);
            // Restores GUI.color so that later controls are not tinted.
            GUI.color = prev2;
            // The preview swatch IS the expander — one click toggles the RGB sliders
            // open/closed.
            if (GUI.Button(sw2, GUIContent.none, GUIStyle.none))
            {
                if (s_colExpanded.Contains(id)) s_colExpanded.Remove(id); else s_colExpanded.Add(id);
                // Clearing hexEditing makes the text resync to the current bytes on the next pass.
                hexEditing = false;
            }
            // The strip is drawn below the row, which cy has already passed. A slider change ends
            // hex editing, so the text shows the slider's colour on the next pass.
            if (s_colExpanded.Contains(id) && RgbRowByte(cx, ref cy, cw, rowH, gap, ref r, ref g, ref b)) { changed = true; hexEditing = false; }
            return changed;
        }

        static void LoadDimRgb()
        {
            if (s_dimRgbLoaded) return;
            s_dimRgbLoaded = true;
            byte r, g, b;
            string touch = DartSettings.GetString("vis_bg_dim_hex", DimHexDefault);
            // Falls back to DimHexDefault when the stored text is null or cannot be parsed.
            if (touch != null && TryParseHex6(touch, out r, out g, out b)) { s_dimR = r; s_dimG = g; s_dimB = b; }
            else { TryParseHex6(DimHexDefault, out r, out g, out b); s_dimR = r; s_dimG = g; s_dimB = b; }
        }
        /// <summary>
        /// Produces six hex digits with no leading "#", and this is the form SaveDimRgb stores
        /// under vis_bg_dim_hex.
        /// </summary>
        static string DimHex6() => s_dimR.ToString("X2") + s_dimG.ToString("X2") + s_dimB.ToString("X2");
        static void SaveDimRgb() { try { DartSettings.SetString("vis_bg_dim_hex", DimHex6()); } catch { } }

        // Visuals-page row: label, ON/OFF, hex entry + swatch colour picker,
        // bind button and reset; the R/G/B strip opens below when expanded.
        bool DrawVisColorRow(float cx, ref float cy, float cw, float rowH, float gap, string label,
                             string settingKey, int bindId, bool defaultOn,
                             string colorId, ref byte cr, ref byte cg, ref byte cb, ref string hexEdit, ref bool hexEditing, out bool colorChanged, bool hexFirst = true)
        {
            // The colour change is reported through colorChanged, while the return value is the ON
            // state.
            colorChanged = false;
            // The bind button is 32% of the row width, clamped between 110 and 180. For example,
            // cw 400 gives 128.
            float btnW = Mathf.Clamp(cw * 0.32f, 110f, 180f);
            float hexW = 82f;
            float swatch = 22f;
            // Width taken by the trailing controls; the label gets the rest, but never less than
            // NavRowH.
            float trailW = 56f + hexW + swatch + btnW + SkinExtraRowH + 20f;
            float availW = cw - trailW;
            if (availW < NavRowH) availW = NavRowH;
            int oldSz = _stySection.fontSize; TextAnchor oldAl = _stySection.alignment;
            _stySection.fontSize = BodyFont; _stySection.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(cx, cy, availW, rowH), label, _stySection);
            _stySection.fontSize = oldSz; _stySection.alignment = oldAl;
            bool on = DartSettings.GetBool(settingKey, defaultOn);
            float bx = cx + availW + 4f;
            float ry = cy;
            // This local function captures bx and on. It advances bx by NavRowH rather than by the
            // button's 56, and hexFirst decides whether it runs before or after the hex entry.
            void DrawOn()
            {
                if (TintedButton(new Rect(bx, ry, 56f, rowH), on ? "ON" : "OFF", on, "vtbr_" + settingKey))
                {
                    DartSettings.SetBool(settingKey, !on);
                    try { DartOptimizations.Apply(); } catch { }
                    // on is flipped locally so that the status message and the return value
                    // reflect the new state in this same pass.
                    on = !on; SetUiStatus(label + " → " + (on ? "ON" : "OFF"), on ? UiStatusKind.Success : UiStatusKind.Info);
                }
                bx += NavRowH;
            }
            if (!hexFirst) DrawOn();
            // Hex entry + swatch.
            if (!hexEditing) hexEdit = "#" + Hex6(cr, cg, cb);
            string typed = GUI.TextField(new Rect(bx, cy + (rowH - 20f) * 0.5f, hexW, 20f), hexEdit ?? "");
            if (typed != (hexEdit ?? ""))
            {
                hexEditing = true;
                if (typed != null && typed.Length > 7) typed = typed.Substring(0, 7);
                hexEdit = (typed ?? "").ToUpperInvariant();
                byte nr, ng, nb;
                if (TryParseHex6(hexEdit, out nr, out ng, out nb)) { cr = nr; cg = ng; cb = nb; colorChanged = true; }
            }
            bx += hexW + 4f;
            Rect sw = new Rect(bx, cy + (rowH - swatch) * 0.5f, swatch, swatch);
            Color prev = GUI.color;
            GUI.color = new Color(cr / 255f, cg / 255f, cb / 255f, 1f);
            GUI.DrawTexture(sw, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, 0.35f);
            GUI.DrawTexture(new Rect(sw.x, sw.y, sw.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(sw.x, sw.yMax - 1f, sw.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(sw.x, sw.y, 1f, sw.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(sw.xMax - 1f, sw.y, 1f, sw.height), Texture2D.whiteTexture);
            GUI.color = prev;
            // Swatch button = the expander for this colour group.
            if (GUI.Button(sw, GUIContent.none, GUIStyle.none))
            {
                if (s_colExpanded.Contains(colorId)) s_colExpanded.Remove(colorId); else s_colExpanded.Add(colorId);
                hexEditing = false;
            }
            // Moves past the swatch column by SkinExtraRowH.
            bx += SkinExtraRowH;
            if (hexFirst) DrawOn();
            // Bind button + reset.
            string disp;
            // While this bind is listening, a placeholder is shown; otherwise the bind's display
            // text is shown, or "<err>" if fetching it throws.
            if (_rebindingBindId == bindId) disp = "press key…";
            else
            {
                try { disp = DartKeyBinds.GetBindDisplay(bindId); }
                catch { disp = "<err>"; }
            }
            if (TintedButton(new Rect(bx, cy, btnW, rowH), disp, _rebindingBindId == bindId))
            {
                // This only records which bind is listening; no keys are read in this method.
                _rebindingBindId = bindId; SetUiStatus("Listening for " + label + "… (Esc to cancel)", UiStatusKind.Warn);
            }
            bx += btnW + 4f;
            if (TintedButton(new Rect(bx, cy, SkinExtraRowH, rowH), "↺", false, "rev_bind_" + bindId))
            {
                DartKeyBinds.ResetBind(bindId);
                // Clears listening if this bind was capturing, so the button stops showing the
                // placeholder.
                if (_rebindingBindId == bindId) _rebindingBindId = -1;
            }
            cy += rowH + gap;
            // The strip opens beneath the whole row once cy has passed it; a slider move ends hex
            // editing just as it does in DrawRgbPicker.
            if (s_colExpanded.Contains(colorId) && RgbRowByte(cx, ref cy, cw, rowH, gap, ref cr, ref cg, ref cb)) { colorChanged = true; hexEditing = false; }
            return on;
        }
    }
}
