/*
 * Draws the Skins page for one character in the settings panel using immediate-mode GUI, so it
 * runs again on every GUI event. It first works out the whole card's height from the selected
 * character's texture flags and prop count, the filtered skin list, the scroll window and the
 * conversion state, because the sub-card is drawn before its contents. It then lays out rows from
 * top to bottom by advancing sy. Buttons call the skin manager and report through SetUiStatus. The
 * static fields s_skinCharIdx, s_skinScrollIdx and s_skinConvWas keep the selected tab, the scroll
 * position and the last conversion state from one frame to the next.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using Photon.Deterministic;
using Quantum;
using System.Runtime.CompilerServices;
namespace Dart.Runtime
{
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        /// <summary>Skins page (per-character): tabs + converting banner + its skin cards + the Create-skin
        /// form for the selected character.</summary>
        private float DrawCustomCharactersCard(float x, float y, float w)
        {
            float cardY;
            CardBegin(CardId._Count, x, y, w, "SKINS", out cardY);

            // mgr is null until the skin manager exists, so every action below checks it and shows
            // an error status instead of acting.
            var mgr = DartUserSkin.Instance;
            // This runs on every draw, and any exception from resolving the directory is swallowed
            // so the page still draws.
            try { DartCustomMesh.InstallerDir = ResolveInstallerDirSafe(); } catch { }   // let the manager find the converter + raw cache
            // If a conversion just finished, show its result one time (the converter has exited by now).
            if (s_skinConvWas && mgr != null && !mgr.IsConverting && !string.IsNullOrEmpty(mgr.LastConvertMessage))
                SetUiStatus("Skins: " + mgr.LastConvertMessage, UiStatusKind.Success);
            // Records this frame's converting state so the finish message fires only on the first
            // frame after IsConverting turns false; on the next frame s_skinConvWas is already
            // false, so the message is not repeated.
            s_skinConvWas = mgr != null && mgr.IsConverting;

            // This one snapshot drives both the banner height added to the layout and the banner
            // drawing, so the two agree within a frame.
            var cv = (mgr != null && mgr.IsConverting);

            // Skin page targets one character at a time: tabs choose which character's 2-skin window is visible.
            if (s_skinCharIdx < 0 || s_skinCharIdx >= DartSkinCatalog.All.Length) s_skinCharIdx = 0;
            // The selected character feeds the skin filter, the header, the template buttons and
            // the create form below.
            var tgtCh = DartSkinCatalog.All[s_skinCharIdx];
            var charHasHead = tgtCh.HasHeadTex;
            var charHasHair = tgtCh.HasHairTex;
            var charProps = DartSkinCatalog.PropCount(tgtCh);
            // The built-in Darth Frogger costume (DartCustomCharacter) gets its own row on the
            // Frogman tab.
            var ccDcc = DartCustomCharacter.Instance;
            var ccRow = ccDcc != null && tgtCh.TokenName == "Frogman";
            const float ccRowH = 88f;

            // For a character with a head texture, no hair, two props and outline off, the form
            // height is 202 + 4 × SkinExtraRowH: one row for the head, two for the props and one
            // that is always added.
            var formH = 202f + (charHasHead ? SkinExtraRowH : 0f) + (charHasHair ? SkinExtraRowH : 0f) + charProps * SkinExtraRowH + SkinExtraRowH + (s_createUseOutline ? 52f : 0f);
            // Filter to skins matching this tab (skins have a Character recorded; older ones get inferred from their target).
            var charSkins = new List<DartUserSkin.Skin>();
            if (mgr != null)
                foreach (var cs in mgr.Skins)
                    if (!mgr.IsForgottenThisSession(cs.Id)) {
                        // A recorded Character is compared case-insensitively, while an
                        // unrecognised target token makes InferFromTarget return null and the skin
                        // never matches any tab.
                        var sameChar = !string.IsNullOrEmpty(cs.Character)
                            ? string.Equals(cs.Character, tgtCh.Name, StringComparison.OrdinalIgnoreCase)
                            : DartSkinCatalog.InferFromTarget(cs.TargetToken)?.Name == tgtCh.Name;
                        if (sameChar) charSkins.Add(cs);
                    }
            var charNums = charSkins.Count;
            // With 5 skins, skMaxFirst is 3, so the index is clamped to 0..3; at 3, skLast is 5
            // and skins 4–5 show. One index serves every tab, so switching tabs or deleting skins
            // clamps it back into range.
            var skMaxFirst = Mathf.Max(0, charNums - 2);
            s_skinScrollIdx = Mathf.Clamp(s_skinScrollIdx, 0, skMaxFirst);
            var skLast = Mathf.Min(charNums, s_skinScrollIdx + 2);
            // Skins-page 2-at-a-time window — sum of the visible skins' (dynamic-height) cards,
            // so we know the Skins card's total height BEFORE drawing it.
            var skCardsH = 0f; for (var sv = s_skinScrollIdx; sv < skLast; sv++) skCardsH += GetUserSkinCardHeight(charSkins[sv]) + SkinCardRowGap;

            // Scroll/arrows only when THIS character has more than 2 skins.
            var skUseScroll = charNums > 2;
            // The arrow/label row is reserved only when scrolling is possible.
            var skScrollUiH = skUseScroll ? CardTitleH : 0;

            // Row heights: tab grid + import button + resolution banner + the visible skins' card heights + arrow/label row (only when scrolling) + the create-skin form.
            var tabsPerRow = (DartSkinCatalog.All.Length + 5) / 6;
            // tabsPerRow is the number of tab rows, ceil(n/6): 8 characters gives 2 rows, or 2 ×
            // ChalItemH + 4 of grid height.
            var chrome = 30f + (tabsPerRow * ChalItemH + (tabsPerRow - 1) * 4f) + 8f + ChalItemH + 4f + ChalItemH + 8f + 22f + (cv ? SkinExtraRowH : 0f);
            // With no skins, a fixed 64 stands in for the header, scroll row and cards; the form,
            // RowH and padding are always added.
            var skCardH = chrome
                + (charNums > 0 ? (QueueBtnH + skScrollUiH + skCardsH) : 64f) + formH + 8f + RowH + 6f
                + (ccRow ? ccRowH + 8f : 0f);
            // The sub-card is drawn at the precomputed height, and everything after it draws
            // inside the returned rect.
            var skRect = DrawSubCard(x, y, w, skCardH, "SKINS");
            var sx = skRect.x; var sy = skRect.y; var sw = skRect.width;

            // _stySection is a shared style, so its font size is changed only for this label and
            // then restored.
            var oldSkSec = _stySection.fontSize;
            _stySection.fontSize = BodyFont;
            // This total counts every character's skins, including ones forgotten this session,
            // unlike charNums.
            var skN = mgr != null ? mgr.Skins.Count : 0;
            GUI.Label(new Rect(sx, sy, sw, SkinExtraRowH), "<b>Skins</b>  <color=#FFFFFFAA>· " + skN + " custom skin(s) installed · current: " + tgtCh.Name + "</color>", _stySection);
            _stySection.fontSize = oldSkSec;
            sy += 30f;

            // Character tabs (rows of 6).
            var tabW = (sw - 5f * 4f) / 6f;   // 6 tabs per row
            for (var i = 0; i < DartSkinCatalog.All.Length; i++)
            {
                var row = i / 6;
                var col = i % 6;
                // A click changes s_skinCharIdx, but tgtCh was already chosen, so the new tab
                // shows on the next frame.
                if (TintedButton(new Rect(sx + col * (tabW + 4f), sy + row * RowH, tabW, ChalItemH), DartSkinCatalog.All[i].Name, i == s_skinCharIdx, "skin_tab_" + i)) s_skinCharIdx = i;
            }
            sy += tabsPerRow * ChalItemH + (tabsPerRow - 1) * 4f + 8f;

            if (TintedButton(new Rect(sx, sy, sw, ChalItemH), "Import skin (.zip)", false, "skin_import_zip"))
            {
                if (mgr != null)
                {
                    // The dialog opens in SkinsRoot, and an empty result (cancel) does nothing.
                    var picked = DartFileDialog.PickZip("Pick a skin .zip", mgr.SkinsRoot);   // file-explorer dialog (desktop)
                    if (!string.IsNullOrEmpty(picked)) SetUiStatus(mgr.ImportSkinZip(picked), UiStatusKind.Success);
                }
                else SetUiStatus("Skin manager not loaded yet.", UiStatusKind.Error);
            }
            sy += RowH;

            // Template for the current tab: prebuilt-template characters download their 3D-rig template,
            // the rest build one locally.
            var sverTc = DartSkinCatalog.All[s_skinCharIdx];
            var usePrebuilt = sverTc.PrebuiltTemplate;
            // Uses the networking host when it has one, otherwise a fixed fallback host, and
            // appends /skin-template/<TokenName>.zip.
            var skBotBaseT = (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase)
                ? DartNet.Instance.BotHttpBase : "https://skin-bot.example") + "/skin-template/" + sverTc.TokenName + ".zip";
            // Template zip lands in the user's Downloads folder (temp folder as fallback), not the skins folder,
            // whose .zip files get imported on refresh.
            var s_skDownloads = (string)null;
            // Runs on every draw: if USERPROFILE is missing, the lookup throws, or Downloads
            // doesn't exist, the system temp folder is used.
            try { var up = Environment.GetEnvironmentVariable("USERPROFILE");
                if (!string.IsNullOrEmpty(up)) s_skDownloads = System.IO.Path.Combine(up, "Downloads"); } catch { }
            if (string.IsNullOrEmpty(s_skDownloads) || !System.IO.Directory.Exists(s_skDownloads)) s_skDownloads = System.IO.Path.GetTempPath();

            // The file is named after TokenName, so repeated downloads for one character target
            // the same path.
            var skTplDest = System.IO.Path.Combine(s_skDownloads, sverTc.TokenName + ".zip");
            if (usePrebuilt)
            {
                if (TintedButton(new Rect(sx, sy, sw, ChalItemH), "Download " + sverTc.Name + " template (3D rig)", false, "skin_dl_template"))
                {
                    if (mgr != null)
                    {
                        var dlRes = mgr.DownloadTemplateZip(skBotBaseT, skTplDest);
                        // Success is judged only by the returned text not containing "error"; a
                        // null result counts as a failure.
                        var dlOk  = dlRes != null && dlRes.IndexOf("error", StringComparison.OrdinalIgnoreCase) < 0;
                        SetUiStatus(dlOk ? "Downloading " + sverTc.Name + " template → " + skTplDest : "Template: " + dlRes, dlOk ? UiStatusKind.Success : UiStatusKind.Error);
                    }
                    else SetUiStatus("Skin manager not loaded yet.", UiStatusKind.Error);
                }
            }
            else
            {
                if (TintedButton(new Rect(sx, sy, sw, ChalItemH), "Build " + sverTc.Name + " template (3D rig)", false, "skin_build_rig"))
                {
                    if (mgr != null)
                    {
                        var rigRes = mgr.DropRigTemplate(ResolveInstallerDirSafe(), sverTc.TokenName, skBotBaseT, skTplDest);
                        // Also rejects "failed"; a failure is shown as a warning, and a null
                        // result shows a fixed message.
                        var rigOk  = rigRes != null && rigRes.IndexOf("error", StringComparison.OrdinalIgnoreCase) < 0 && rigRes.IndexOf("failed",  StringComparison.OrdinalIgnoreCase) < 0;
                        SetUiStatus(rigRes ?? "Rig build: no result", rigOk ? UiStatusKind.Success : UiStatusKind.Warn);
                    }
                    else SetUiStatus("Skin manager not loaded yet.", UiStatusKind.Error);
                }
            }
            sy += QueueBtnH;

            // Row: folder buttons + refresh.
            var b4 = (sw - CardTitleH) / 4f;
            // Four buttons share the width left after CardTitleH, each step moving b4 + 8 to the
            // right.
            var bx0 = sx;
            if (TintedButton(new Rect(bx0, sy, b4, ChalItemH), "Open skins folder", false, "skin_open"))
            {
                if (mgr != null) SetUiStatus("Opening: " + mgr.OpenSkinsFolder(), UiStatusKind.Success);
                else SetUiStatus("Skin manager not loaded yet.", UiStatusKind.Error);
            }
            bx0 += b4 + 8f;
            if (TintedButton(new Rect(bx0, sy, b4, ChalItemH), "Copy folder path", false, "skin_copy"))
            {
                // Nothing happens when the root is unknown; a clipboard exception is swallowed and
                // the copied status is still shown.
                if (mgr != null && !string.IsNullOrEmpty(mgr.SkinsRoot))
                {
                    try { GUIUtility.systemCopyBuffer = mgr.SkinsRoot; } catch { }
                    SetUiStatus("Copied: " + mgr.SkinsRoot, UiStatusKind.Success);
                }
            }
            bx0 += b4 + 8f;
            if (TintedButton(new Rect(bx0, sy, b4, ChalItemH), "Refresh", false, "skin_refresh"))
            {
                // Dropped zips are imported before Refresh so the refresh sees them; the returned
                // count picks the message.
                if (mgr != null) { var picked = mgr.ImportDroppedZips(); mgr.Refresh(); SetUiStatus(picked > 0 ? "Importing " + picked + " dropped .zip(s)… + refreshed" : "Skins refreshed.", UiStatusKind.Success); }
            }
            bx0 += b4 + 8f;
            if (TintedButton(new Rect(bx0, sy, b4, ChalItemH), "Dump materials → log", false, "skin_dump"))
            {
                // Diagnostic aid: write the active skin's materials to Player.log.
                if (mgr != null)
                {
                    // Returns the number of materials written, and 0 means there is no active
                    // skin.
                    var dm = mgr.DumpActiveSkinMaterialsNow();
                    SetUiStatus(dm > 0 ? "Dumped " + dm + " material(s) to Player.log" : "No active skin to dump. Toggle a skin ON first.", dm > 0 ? UiStatusKind.Success : UiStatusKind.Error);
                }
            }
            sy += QueueBtnH;

            // Path display.
            var skPathDisp = mgr != null && !string.IsNullOrEmpty(mgr.SkinsRoot) ? mgr.SkinsRoot : "(skin manager not loaded)";
            GUI.Label(new Rect(sx, sy, sw, 20), "<color=#FFFFFF88>📁 " + skPathDisp + "</color>", _stySmall);
            sy += 22f;

            // Conversion in progress: spinner + message + elapsed time, with a sliding progress stripe below.
            if (cv)
            {
                // mgr is non-null here because cv requires it.
                var convSecs = mgr.ConvertElapsed;
                // Masking with & 3 cycles through the four characters, about eight changes per
                // second.
                var spin = "|/-\\"[(int)(Time.realtimeSinceStartup * 8f) & 3];
                GUI.Label(new Rect(sx, sy, sw - 90, 22), "<color=#FFD980><b>" + spin + "</b></color>  <color=#FFFFFFCC>" + (mgr.LastConvertMessage ?? "Working…") + "</color>", _stySmall);
                GUI.Label(new Rect(sx + sw - 90, sy, 90, 22), "<color=#FFFFFF88>" + convSecs.ToString("F1") + "s</color>", _stySmall);
                var barY = sy + SidebarContentGap;
                GUI.color = new Color(1f, 1f, 1f, 0.1f);
                GUI.DrawTexture(new Rect(sx, barY, sw, 4f), Texture2D.whiteTexture);
                // The slide fraction repeats about every 1.18 s. With sw = 400 and segW = 120,
                // slide 0.5 gives an offset of 140 and width 120, and slide 0.9 gives an offset of
                // 348 with the width trimmed to 52.
                var slide = Time.realtimeSinceStartup * 0.85f % 1f;
                var segW = sw * 0.30f;
                var segX = sx + (sw + segW) * slide - segW;
                // Clamping keeps the stripe from starting left of the track, and the next line
                // trims it at the right edge.
                segX = Mathf.Max(sx, segX);
                var segW2 = Mathf.Min(segW, sx + sw - segX);
                GUI.color = new Color(1f, 0.85f, 0.30f, 0.55f);
                GUI.DrawTexture(new Rect(segX, barY, segW2, 4f), Texture2D.whiteTexture);
                // Restores the global tint so later widgets are not drawn translucent.
                GUI.color = Color.white;
                sy += SkinExtraRowH;
            }

            if (ccRow)
            {
                DrawCustomCharRow(sx, sy, sw, ccRowH, 10f, 64f, "Darth Frogger", "Built-in costume for Frogman",
                    GetDarthFroggerPreview(ccDcc), ccDcc.Active, () => ccDcc.Active = !ccDcc.Active);
                sy += ccRowH + 8f;
            }

            // ===== Per-character skins section (2-at-a-time window when this character has > 2) =====
            var skHdrOldFov = _stySection.fontSize;
            _stySection.fontSize = 15;
            GUI.Label(new Rect(sx, sy, sw, RowH), "<b>" + tgtCh.Name.ToUpperInvariant() + " SKINS</b>  <color=#FFFFFF88>· " + charNums + " here</color>", _stySection);
            _stySection.fontSize = skHdrOldFov;
            sy += QueueBtnH;

            // While the manager loads, charNums is 0, so this branch shows a loading message
            // instead of the empty-list text.
            if (mgr == null)
            {
                GUI.Label(new Rect(sx, sy, sw, RowH), "<color=#FFFFFF88>Skin manager loading…</color>", _stySmall);
                sy += RowH;
            }
            else if (charNums == 0)
            {
                GUI.Label(new Rect(sx, sy, sw, RowH), "<color=#FFFFFF88>No " + tgtCh.Name + " skins yet. Use the Create form below.</color>", _stySmall);
                sy += RowH;
            }
            else
            {
                if (skUseScroll)
                {
                    var skEv = Event.current;
                    var scrR = new Rect(sx, sy, sw, skScrollUiH + skCardsH);
                    // The wheel acts only over the list area, and one notch moves the window by
                    // one skin; Use() consumes the event so no other control handles it.
                    if (skEv != null && skEv.type == EventType.ScrollWheel && scrR.Contains(skEv.mousePosition))
                    {
                        s_skinScrollIdx = Mathf.Clamp(s_skinScrollIdx + (skEv.delta.y > 0f ? 1 : -1), 0, skMaxFirst);
                        skEv.Use();
                    }
                    // Each arrow changes the index only while it stays inside 0..skMaxFirst.
                    if (TintedButton(new Rect(sx, sy, 30f, 22), "▲", false, "skin_up") && s_skinScrollIdx > 0) s_skinScrollIdx--;
                    if (TintedButton(new Rect(sx + 30f + 4f, sy, 30f, 22), "▼", false, "skin_dn") && s_skinScrollIdx < skMaxFirst) s_skinScrollIdx++;
                    var oldSkFov = _stySmall.fontSize;
                    var oldSkAlign = _stySmall.alignment;
                    _stySmall.alignment = TextAnchor.MiddleLeft;
                    // Shows a 1-based range: index 3 with 5 skins reads "showing 4–5 of 5".
                    GUI.Label(new Rect(sx + NavRowH + 14f, sy, sw - NavRowH - 14f, 22f), "<color=#FFFFFF99>showing " + (s_skinScrollIdx + 1) + "–" + skLast + " of " + charNums + "  ·  scroll / ▲▼</color>", _stySmall);
                    _stySmall.alignment = oldSkAlign;
                    _stySmall.fontSize = oldSkFov;
                    sy += skScrollUiH;
                }

                for (var i = s_skinScrollIdx; i < skLast; i++)
                {
                    var sk = charSkins[i];
                    // Each card's height is recomputed the same way as in skCardsH, so the drawn
                    // cards fill exactly the space reserved for them.
                    var sh = GetUserSkinCardHeight(sk);
                    DrawUserSkinCard(sx, sy, sw, sh, 64f, sk, mgr, tgtCh);
                    sy += sh + SkinCardRowGap;
                }
            }

            // Create-new-skin form for this character.
            sy += DrawCreateSkinForm(sx, sy, sw, formH, tgtCh, mgr, cv);
            sy += 8f;
            // The card's advance comes from the precomputed skCardH, not from sy, so the layout
            // depends on that estimate.
            y += GetSubCardHeight(skCardH);

            // Returns the y at which the next card starts.
            return y;
        }
    }
}
