/*
 * Draws one settings card per user skin with immediate-mode GUI, reading current values from the
 * skin record and sending every edit straight to the DartUserSkin instance, which owns applied
 * state, targets, scope and appearance settings. Text typed into the name and outline-hex fields
 * is kept in static dictionaries keyed by "name:" or "hex:" plus the skin id, so drafts survive
 * from frame to frame until Return, Apply or Save commits them. Buttons and labels on the right
 * sit at fixed offsets, while rowY1 moves down the left column as optional rows (extra targets,
 * outline colour and width) appear. A built-in character row with an Apply/Remove button that
 * calls back to its caller is drawn the same way, next to helpers that read a slot number from a
 * target token and an installer path from a marker file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Quantum;

namespace Dart.Runtime
{
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        // ---------- Skin card ----------
        private void DrawUserSkinCard(
            float x, float y, float w, float h, float previewSize,
            DartUserSkin.Skin s, DartUserSkin usk, DartSkinCatalog.Character c)
        {
            Rect rect = new Rect(x, y, w, h);
            // The hover texture serves as the card background and is skipped when it hasn't
            // loaded.
            if (s_sideHover != null) GUI.DrawTexture(rect, s_sideHover, ScaleMode.StretchToFill, true);

            // Centres the thumbnail vertically, e.g. h = 150 and previewSize = 110 give ty = y +
            // 20.
            float ty = y + (h - previewSize) * 0.5f;
            Rect thumbRect = new Rect(x + 10f, ty, previewSize, previewSize);
            if (s.Tex != null) GUI.DrawTexture(thumbRect, s.Tex, ScaleMode.ScaleToFit, true);
            else if (s_sideActive != null) GUI.DrawTexture(thumbRect, s_sideActive, ScaleMode.StretchToFill, true);

            // The badge is drawn twice, first as a black copy offset by 2px and then in white on
            // top, which gives a drop shadow. Font size, alignment and GUI.color are saved and
            // restored afterwards because _stySmall is shared by every later label on the card.
            string pv = s.IsModel ? "<b>3D</b>" : "<b>PNG</b>";
            int prevFontSzPv = _stySmall.fontSize; TextAnchor prevAlignPv = _stySmall.alignment;
            Color prevColPv = GUI.color;
            _stySmall.fontSize = SectionFont; _stySmall.alignment = TextAnchor.MiddleCenter;
            GUI.color = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(thumbRect.x + 2f, thumbRect.y + 2f, thumbRect.width, thumbRect.height), pv, _stySmall);
            GUI.color = Color.white;
            GUI.Label(thumbRect, pv, _stySmall);
            GUI.color = prevColPv; _stySmall.fontSize = prevFontSzPv; _stySmall.alignment = prevAlignPv;

            float rowH = NavRowH;
            // rowX leaves a label column of width rowH between the thumbnail and the input
            // controls.
            float rowX = thumbRect.xMax + 12f + rowH;
            float btnApplyW = 110f;
            float btnApplyX = x + w - btnApplyW - 10f;
            // Input rows stretch up to 12px short of the right-hand button column.
            float rowW = btnApplyX - rowX - 12f;
            float rowY1 = y + 8f;
            // rowY2 and rowY3 are fixed from the card top, so Save, the scope buttons and Delete
            // stay in place however many left-column rows rowY1 passes through.
            float rowY2 = y + 8f + 30f + 6f;
            float rowY3 = rowY2 + 30f + 6f + 81f + 3f;

            GUI.Label(new Rect(thumbRect.xMax + 12f, rowY1, rowH, 22f),
                "<color=#FFFFFFAA>Name:</color>", _stySmall);
            string nameKey = "name:" + s.Id;
            string nameDraft;
            // With no stored draft, the field shows the current name (empty if null). A draft is
            // stored only once the text changes, so an untouched field keeps following the saved
            // name.
            if (!s_skinNameDraft.TryGetValue(nameKey, out nameDraft)) nameDraft = s.Name ?? "";
            string newName = GUI.TextField(new Rect(rowX, rowY1, rowW, 22f), nameDraft);
            if (newName != nameDraft) s_skinNameDraft[nameKey] = newName;
            // Return commits the draft only when it differs from the saved name.
            if (Event.current.type == EventType.KeyDown &&
                Event.current.keyCode == KeyCode.Return &&
                s_skinNameDraft.TryGetValue(nameKey, out string maybeName) &&
                maybeName != s.Name)
            {
                usk.Rename(s.Id, maybeName);
            }

            bool isActive = usk.IsActive(s.Id);
            // The button is tinted while the skin is active, and its id string is unique to this
            // skin.
            if (TintedButton(new Rect(btnApplyX, rowY1, btnApplyW, 30f),
                             isActive ? "Remove" : "Apply", isActive, "skin_apply_" + s.Id))
            {
                // Any pending name edit is committed before the toggle, so the rename is not lost
                // when the user clicks Apply without pressing Return.
                if (s_skinNameDraft.TryGetValue(nameKey, out string maybeName2) && maybeName2 != s.Name)
                    usk.Rename(s.Id, maybeName2);
                usk.SetActive(s.Id, !isActive);
                SetUiStatus("Skin '" + (s.Name ?? s.Id) + "' " + (!isActive ? "applied" : "removed"), UiStatusKind.Success);
            }

            rowY1 += ChalItemH;
            GUI.Label(new Rect(thumbRect.xMax + 12f, rowY1, rowH, 22f),
                "<color=#FFFFFFAA>Target:</color>", _stySmall);
            // ParseSlot takes the trailing number of the token and UiSlot turns it into a 1-based
            // UI slot. Any result outside 1..SlotCount is shown as slot 1.
            int slot = DartSkinCatalog.UiSlot(c, ParseSlot(s.TargetToken));
            if (slot < 1 || slot > c.SlotCount) slot = 1;
            float skinBtnW = 130f;
            if (TintedButton(new Rect(rowX, rowY1, skinBtnW, 22f),
                             "Skin " + slot.ToString("00") + "  ▾", false, "skin_slot_" + s.Id))
            {
                // Cycles through slots with wrap-around, e.g. with SlotCount 4, slot 2 goes to 3
                // and slot 4 goes back to 1.
                int next = (slot % c.SlotCount) + 1;
                usk.SetTarget(s.Id, DartSkinCatalog.BaseTarget(c, next));
            }
            float plusBtnW = 22f;
            if (TintedButton(new Rect(rowX + skinBtnW + 4f, rowY1, plusBtnW, 22f), "+", false, "skin_xt_add_" + s.Id))
            {
                // Looks for an extra slot starting after the primary one, skipping the primary
                // target (case-insensitive) and existing extras. The loop stops after at most
                // SlotCount steps, and whichever candidate it holds then is passed to
                // AddExtraTarget.
                int cand = (slot % c.SlotCount) + 1;
                string candTok = DartSkinCatalog.BaseTarget(c, cand);
                int safety = 0;
                while (safety++ < c.SlotCount &&
                       (string.Equals(candTok, s.TargetToken, StringComparison.OrdinalIgnoreCase) ||
                        ExtraTargetsContains(s, candTok)))
                {
                    cand = (cand % c.SlotCount) + 1;
                    candTok = DartSkinCatalog.BaseTarget(c, cand);
                }
                usk.AddExtraTarget(s.Id, candTok);
            }

            if (!string.IsNullOrEmpty(s.Author))
            {
                // The author credit starts right after the "+" button and fills the space up to
                // the Apply column.
                float authorX = rowX + skinBtnW + 4f + plusBtnW + 6f;
                GUI.Label(new Rect(authorX, rowY1 + 2f, btnApplyX - 12f - authorX, 22f),
                    "<color=#FFFFFF77>by " + s.Author + "</color>", _stySmall);
            }

            int prevFontSz = _stySmall.fontSize; _stySmall.fontSize = 13;
            // The status reads green "Applied" with the patched material count when active. When
            // inactive it shows the load error in red if loading failed, otherwise grey
            // "Inactive".
            string state = !isActive
                ? (s.LoadFailed ? "<color=#FF7777FF>● " + s.LoadError + "</color>" : "<color=#FFFFFF77>● Inactive</color>")
                : "<color=#5BD17EFF>● Applied · " + s.PatchedCount + " mat(s)</color>";
            GUI.Label(new Rect(btnApplyX, rowY1, 190f, 22f), state, _stySmall);
            _stySmall.fontSize = prevFontSz;

            rowY1 += ChalItemH;
            if (s.ExtraTargets != null && s.ExtraTargets.Count > 0)
            {
                for (int ei = 0; ei < s.ExtraTargets.Count; ei++)
                {
                    string etok = s.ExtraTargets[ei];
                    // Each extra target gets its own row, with the slot resolved and clamped the
                    // same way as the primary target.
                    int eslot = DartSkinCatalog.UiSlot(c, ParseSlot(etok));
                    if (eslot < 1 || eslot > c.SlotCount) eslot = 1;
                    GUI.Label(new Rect(thumbRect.xMax + 12f, rowY1, rowH, 22f),
                        "<color=#FFFFFF77>+also:</color>", _stySmall);
                    if (TintedButton(new Rect(rowX, rowY1, skinBtnW, 22f),
                                     "Skin " + eslot.ToString("00") + "  ▾", false,
                                     "skin_xt_" + s.Id + "_" + ei.ToString()))
                    {
                        // Cycling an extra target skips the primary target and every other extra
                        // target, but not its own index ei, so moving it never yields a duplicate
                        // unless all slots are taken.
                        int next = (eslot % c.SlotCount) + 1;
                        string candTok = DartSkinCatalog.BaseTarget(c, next);
                        int safety = 0;
                        while (safety++ < c.SlotCount &&
                               (string.Equals(candTok, s.TargetToken, StringComparison.OrdinalIgnoreCase) ||
                                ExtraTargetsContainsExcept(s, candTok, ei)))
                        {
                            next = (next % c.SlotCount) + 1;
                            candTok = DartSkinCatalog.BaseTarget(c, next);
                        }
                        usk.SetExtraTarget(s.Id, ei, candTok);
                    }
                    if (TintedButton(new Rect(rowX + skinBtnW + 4f, rowY1, plusBtnW, 22f), "×", false,
                                     "skin_xt_rm_" + s.Id + "_" + ei.ToString()))
                    {
                        // After a removal the list has shifted, so the loop stops for this frame.
                        // rowY1 still advances for the removed row, which keeps the rest of the
                        // card where it was until the next frame.
                        usk.RemoveExtraTarget(s.Id, ei);
                        rowY1 += SkinExtraRowH;
                        break;
                    }
                    rowY1 += SkinExtraRowH;
                }
            }

            // Save commits the name draft and writes outline hex, brightness and width back
            // through usk before exporting the zip. Brightness and width are written because the
            // sliders change them on the record directly and only push them live.
            if (TintedButton(new Rect(btnApplyX, rowY2, btnApplyW, 30f), "Save", false, "skin_save_" + s.Id))
            {
                if (s_skinNameDraft.TryGetValue(nameKey, out string maybeName3) && maybeName3 != s.Name)
                    usk.Rename(s.Id, maybeName3);
                usk.SetOutline(s.Id, s.OutlineHex ?? "");
                usk.SetBrightness(s.Id, s.Brightness);
                usk.SetOutlineWidth(s.Id, s.OutlineWidth);
                usk.ExportSkinZip(s.Id);
                SetUiStatus("Skin '" + (s.Name ?? s.Id) + "' saved (+ .zip updated).", UiStatusKind.Success);
            }
            // Scope indices are 0 All, 1 Self, 2 Others. They are stacked under Save, and the
            // current scope's button is tinted.
            int curScope = usk.GetScope(s.Id);
            float scopeY = rowY2 + 30f + 6f;
            string[] scopeNames = new[] { "All", "Self", "Others" };
            for (int si = 0; si < 3; si++)
            {
                int idx = si;
                if (TintedButton(new Rect(btnApplyX, scopeY + idx * (CardTitleH + 3f), btnApplyW, CardTitleH),
                                 scopeNames[idx], curScope == idx,
                                 "skin_scope" + idx.ToString() + "_" + s.Id))
                {
                    usk.SetScope(s.Id, idx);
                    SetUiStatus("Skin '" + (s.Name ?? s.Id) + "' scope: " +
                                scopeNames[idx] + (idx == 2 ? " (everyone but you)" : (idx == 1 ? " (only you)" : " (everyone)")),
                                UiStatusKind.Success);
                }
            }

            // The caption along the bottom of the thumbnail lists the extra layers, and props are
            // only read when head, hair or a prop is flagged. Trim removes the leading space, e.g.
            // hair alone gives " +hair" and then "+hair". A prop uses the character's lowercased
            // label at the same index, or "prop" when none exists.
            if (s.HasHead || s.HasHair || s.HasProp)
            {
                int prevFontSz2 = _stySmall.fontSize; _stySmall.fontSize = 11;
                string layers = (s.HasHead ? "+head" : "") + (s.HasHair ? " +hair" : "");
                for (int pi = 0; pi < s.Props.Length; pi++)
                {
                    var pt = s.Props[pi];
                    if (pt == null || pt.Tex == null) continue;
                    string lbl = (c.Props != null && pi < c.Props.Length && c.Props[pi] != null && !string.IsNullOrEmpty(c.Props[pi].Label))
                        ? c.Props[pi].Label.ToLowerInvariant() : "prop";
                    layers += " +" + lbl;
                }
                layers = layers.Trim();
                GUI.Label(new Rect(thumbRect.x, thumbRect.yMax - 14f, previewSize, 14f),
                    "<color=#FFE08088>" + layers + "</color>", _stySmall);
                _stySmall.fontSize = prevFontSz2;
            }

            GUI.Label(new Rect(thumbRect.xMax + 12f, rowY1, rowH, 22f),
                "<color=#FFFFFFAA>Bright:</color>", _stySmall);
            // Brightness runs from 0 to 3. The slider shows the clamped value, and the label shows
            // the value just dragged to.
            float curB = Mathf.Clamp(s.Brightness, 0f, 3f);
            float sliderW = 180f;
            float newB = GUI.HorizontalSlider(
                new Rect(rowX, rowY1 + 8f, sliderW, SidebarContentGap), curB, 0f, 3f);
            GUI.Label(new Rect(rowX + sliderW + 10f, rowY1, 60f, 22f),
                "<color=#FFFFFFCC>" + newB.ToString("0.00") + "×</color>", _stySmall);
            // Approximately keeps an unmoved slider from re-applying every frame. A change goes to
            // the custom-mesh path when that character is applied, otherwise to the texture path
            // only while the skin is active.
            if (!Mathf.Approximately(newB, curB))
            {
                s.Brightness = newB;
                if (DartCustomMesh.IsCharApplied(s.Folder)) DartCustomMesh.SetCharBrightness(s.Folder, newB);
                else if (usk.IsActive(s.Id)) usk.SetTextureBrightnessLive(s.Id, newB);
            }

            rowY1 += ChalItemH;
            string skHexKey = "hex:" + s.Id;
            string skHexDraft;
            // A missing or empty draft is reseeded from the saved hex, or white. Clearing the
            // field completely therefore restores a colour on the next frame.
            if (!s_skinOutlineDraft.TryGetValue(skHexKey, out skHexDraft) || string.IsNullOrEmpty(skHexDraft))
            {
                skHexDraft = string.IsNullOrEmpty(s.OutlineHex) ? "#FFFFFF" : s.OutlineHex;
                s_skinOutlineDraft[skHexKey] = skHexDraft;
            }
            // A local copy, so a toggle click shows the RGB and width rows on the same frame.
            bool skOutOn = s.OutlineEnabled;

            GUI.Label(new Rect(thumbRect.xMax + 12f, rowY1, rowH, 22f),
                "<color=#FFFFFFAA>Outline:</color>", _stySmall);
            float toggleW = 60f;
            if (TintedButton(new Rect(rowX, rowY1, toggleW, 22f),
                             skOutOn ? "● On" : "Off", skOutOn, "skin_outline_tgl_" + s.Id))
            {
                skOutOn = !skOutOn;
                usk.SetOutlineEnabled(s.Id, skOutOn);
                // Turning the outline on with no saved hex pushes the draft colour live, so the
                // outline shows straight away.
                if (skOutOn && string.IsNullOrEmpty(s.OutlineHex))
                {
                    usk.RecolorOutlineLive(s.Id, skHexDraft);
                    LiveRecolorOutline(s, skHexDraft);
                }
            }

            rowY1 += ChalItemH;
            if (skOutOn)
            {
                float leftPad = thumbRect.xMax + 12f;
                GUI.Label(new Rect(leftPad, rowY1, rowH, 22f),
                    "<color=#FFFFFFAA>RGB:</color>", _stySmall);
                float seedR = 1f, seedG = 1f, seedB = 1f;
                // The sliders start from the draft colour, or white if it doesn't parse. A '#' is
                // added because TryParseHtmlString reads text without it as a colour name.
                string seedHex = string.IsNullOrEmpty(skHexDraft) ? null
                    : (skHexDraft.StartsWith("#") ? skHexDraft : "#" + skHexDraft);
                if (!string.IsNullOrEmpty(seedHex) &&
                    ColorUtility.TryParseHtmlString(seedHex, out Color seedCol))
                {
                    seedR = seedCol.r; seedG = seedCol.g; seedB = seedCol.b;
                }
                float labW = 12f, slideW = 48f, gap = 5f;

                float baseX = rowX;
                GUI.Label(new Rect(baseX, rowY1 + 4f, labW, 22f), "<color=#FF8080>R</color>", _stySmall);
                float newR = GUI.HorizontalSlider(new Rect(baseX + labW, rowY1 + 8f, slideW, SidebarContentGap), seedR, 0f, 1f);

                float gX = baseX + labW + slideW + gap;
                GUI.Label(new Rect(gX, rowY1 + 4f, labW, 22f), "<color=#80FF80>G</color>", _stySmall);
                float newG = GUI.HorizontalSlider(new Rect(gX + labW, rowY1 + 8f, slideW, SidebarContentGap), seedG, 0f, 1f);

                float bX = gX + labW + slideW + gap;
                GUI.Label(new Rect(bX, rowY1 + 4f, labW, 22f), "<color=#8080FF>B</color>", _stySmall);
                float newBlue = GUI.HorizontalSlider(new Rect(bX + labW, rowY1 + 8f, slideW, SidebarContentGap), seedB, 0f, 1f);

                float swatchX  = bX + labW + slideW + gap + 2f;
                Color prevCol  = GUI.color;
                // The swatch uses the colour parsed at the start of the frame, so slider moves
                // show in it one frame later.
                GUI.color = new Color(seedR, seedG, seedB, 1f);
                GUI.DrawTexture(new Rect(swatchX, rowY1 + 1f, 20f, 20f), Texture2D.whiteTexture);
                GUI.color = prevCol;

                float hexX = swatchX + 22f + 6f;
                float hexW = 74f;
                string newHex = GUI.TextField(new Rect(hexX, rowY1, hexW, 22f), skHexDraft);
                bool hexUserChanged = false;
                if (newHex != skHexDraft)
                {
                    // Typed input is capped at 9 characters, the length of "#RRGGBBAA".
                    if (newHex != null && newHex.Length > 9) newHex = newHex.Substring(0, 9);
                    s_skinOutlineDraft[skHexKey] = newHex;
                    skHexDraft = newHex;
                    hexUserChanged = true;
                    usk.RecolorOutlineLive(s.Id, newHex);
                    LiveRecolorOutline(s, newHex);
                }

                // Typed hex takes priority over slider changes in the same frame, since the
                // sliders were seeded from the old draft.
                if (!hexUserChanged)
                {
                    if (newR != seedR ||
                        newG != seedG ||
                        newBlue != seedB)
                    {
                        // Builds uppercase hex from the sliders, e.g. R 1, G 0.5, B 0 gives 255,
                        // 128, 0, which gives "#FF8000". Alpha is always dropped here.
                        int rr = Mathf.Clamp(Mathf.RoundToInt(newR * 255f), 0, 255);
                        int gg = Mathf.Clamp(Mathf.RoundToInt(newG * 255f), 0, 255);
                        int bb2 = Mathf.Clamp(Mathf.RoundToInt(newBlue * 255f), 0, 255);
                        string newFull = "#" + rr.ToString("X2") + gg.ToString("X2") + bb2.ToString("X2");
                        s_skinOutlineDraft[skHexKey] = newFull;
                        usk.RecolorOutlineLive(s.Id, newFull);
                        LiveRecolorOutline(s, newFull);
                    }
                }

                rowY1 += ChalItemH;
                GUI.Label(new Rect(leftPad, rowY1, rowH, 22f),
                    "<color=#FFFFFFAA>Width:</color>", _stySmall);
                // Width is stored as a scale and edited as a percentage from 0 to 300, e.g. a
                // scale of 1.25 shows as 125. A value of 0 shows as "off".
                int curPct = Mathf.Clamp(Mathf.RoundToInt(s.OutlineWidth * 100f), 0, 300);
                float rawPct = GUI.HorizontalSlider(
                    new Rect(rowX, rowY1 + 8f, sliderW, SidebarContentGap), curPct, 0f, 300f);
                int wdPct = Mathf.Clamp(Mathf.RoundToInt(rawPct), 0, 300);
                GUI.Label(new Rect(rowX + sliderW + 10f, rowY1, 60f, 22f),
                    "<color=#FFFFFFCC>" + (wdPct <= 0 ? "off" : wdPct.ToString() + "%") + "</color>", _stySmall);
                if (wdPct != curPct)
                {
                    // Applied custom meshes get an absolute width of 0.06 × scale (150% gives
                    // 0.09), while the PNG path gets the scale itself.
                    float newScale = wdPct / 100f;
                    s.OutlineWidth = newScale;
                    if (DartCustomMesh.IsCharApplied(s.Folder))
                        DartCustomMesh.SetOutlineWidthLive(s.Folder, 0.06f * newScale);
                    else
                        usk.SetOutlineWidthLivePng(s.Id, newScale);
                }
                rowY1 += ChalItemH;
            }

            // Delete sits at the fixed rowY3 position regardless of how many left-column rows were
            // drawn.
            if (TintedButton(new Rect(btnApplyX, rowY3, btnApplyW, 30f), "Delete", false, "skin_del_" + s.Id))
            {
                string delName = s.Name ?? s.Id;
                string delId = s.Id;
                Debug.Log("[DART.UI] Delete clicked for skin id='" + delId + "' name='" + delName + "'");

                bool delOk = false;
                // An exception from Delete is logged and treated the same as a false result.
                try { delOk = usk.Delete(delId); }
                catch (Exception dex) { Debug.LogError("[DART.UI] Delete threw for '" + delId + "': " + dex); }

                // Both drafts are dropped whatever the result, so a later skin with the same id
                // starts from its saved values.
                s_skinNameDraft.Remove(nameKey);
                s_skinOutlineDraft.Remove(skHexKey);

                if (delOk) SetUiStatus("Skin '" + delName + "' deleted.", UiStatusKind.Success);
                else
                {
                    SetUiStatus("Skin '" + delName + "' removed (folder may still be on disk — see Player.log).", UiStatusKind.Error);
                    Debug.LogWarning("[DART.UI] Delete returned false for skin id='" + delId + "'");
                }
            }
        }

        /// <summary>
        /// Returns the integer after the last underscore, e.g. "char_03" gives 3. Returns 0 for
        /// null or empty input, no underscore, a trailing underscore or a non-numeric suffix.
        /// </summary>
        private static int ParseSlot(string targetToken)
        {
            if (string.IsNullOrEmpty(targetToken)) return 0;
            int us = targetToken.LastIndexOf('_');
            if (us < 0 || us == targetToken.Length - 1) return 0;
            int n;
            if (!int.TryParse(targetToken.Substring(us + 1), out n)) return 0;
            return n;
        }

        /// <summary>
        /// Reads installer-path.txt from the sidecar directory and returns its first line that is
        /// neither blank nor starting with '#'. Any failure, including an exception, gives null.
        /// </summary>
        private static string ResolveInstallerDirSafe()
        {
            try 
            {
                string dir = DartBuildInfo.SidecarDir;
                if (string.IsNullOrEmpty(dir)) return null;
                string marker = Path.Combine(dir, "installer-path.txt");
                if (!File.Exists(marker)) return null;
                string raw;
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (FileStream fs = new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8)) { raw = sr.ReadToEnd(); }
                // Splitting on '\n' and then trimming also removes any '\r' from CRLF line
                // endings.
                string[] lines = raw.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    string l = lines[i].Trim();
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    // Trailing backslashes and quotes are removed, e.g. C:\Tools\" becomes
                    // C:\Tools. A leading quote is kept.
                    return l.TrimEnd('\\', '"');
                }
            }
            catch {}
            return null;
        }

        // ---------- Character row (Darth Frogger built-in) ----------
        private void DrawCustomCharRow(
            float x, float y, float w, float rowH, float padV, float previewSize,
            string title, string subtitle, Texture preview, bool active, Action onClick)
        {
            // Lays out the row like a skin card: background, centred thumbnail, text column and a
            // right-hand button.
            Rect rect = new Rect(x, y, w, rowH);
            if (s_sideHover != null) GUI.DrawTexture(rect, s_sideHover, ScaleMode.StretchToFill, true);

            float ty = y + (rowH - previewSize) * 0.5f;
            Rect thumbRect = new Rect(x + 10f, ty, previewSize, previewSize);
            if (preview != null)
            {
                GUI.DrawTexture(thumbRect, preview, ScaleMode.ScaleToFit, true);
            }
            else
            {
                // With no preview image, a "?" is drawn over the placeholder texture at 28pt. Size
                // and alignment are restored after.
                if (s_sideActive != null) GUI.DrawTexture(thumbRect, s_sideActive, ScaleMode.StretchToFill, true);
                int prevFontSz = _stySection.fontSize; TextAnchor prevAlign = _stySection.alignment;
                _stySection.fontSize = 28; _stySection.alignment = TextAnchor.MiddleCenter;
                GUI.Label(thumbRect, "?", _stySection);
                _stySection.fontSize = prevFontSz; _stySection.alignment = prevAlign;
            }

            float textX = thumbRect.xMax + 12f;
            // The text column stops 172px short of the right edge, leaving room for the 160px
            // button plus a gap.
            float textW = x + w - textX - 160f - 12f;
            int prev = _stySection.fontSize; _stySection.fontSize = 20;
            GUI.Label(new Rect(textX, y + padV, textW, SkinExtraRowH), "<b>" + title + "</b>", _stySection);
            _stySection.fontSize = prev;
            int prevS = _stySmall.fontSize; _stySmall.fontSize = 14;
            GUI.Label(new Rect(textX, y + padV + SkinExtraRowH, textW, 20f),
                "<color=#FFFFFFAA>" + subtitle + "</color>", _stySmall);
            string state = active ? "<color=#5BD17EFF>● Applied</color>" : "<color=#FFFFFF77>● Inactive</color>";
            GUI.Label(new Rect(textX, y + padV + 46f, textW, 20f), state, _stySmall);
            _stySmall.fontSize = prevS;

            // The button is centred vertically. Its id is built from the title in lowercase with
            // underscores, e.g. "My Char" gives "cc_btn_my_char".
            Rect btn = new Rect(x + w - 160f - 10f, y + (rowH - QueueBtnH) * 0.5f, 160f, QueueBtnH);
            if (TintedButton(btn, active ? "Remove" : "Apply", active, "cc_btn_" + title.Replace(' ', '_').ToLowerInvariant()))
            {
                // The row only reports the click. Applying or removing is left entirely to the
                // callback, and a null callback does nothing.
                if (onClick != null) onClick();
            }
        }

        private static Texture GetDarthFroggerPreview(DartCustomCharacter dcc)
        {
            // Gives null when there is no character instance, which makes the row show the "?"
            // placeholder.
            return dcc != null ? dcc.DarthFroggerPreview : null;
        }
    }
}
