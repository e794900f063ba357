/*
 * Draws the create-skin form for one character with IMGUI and returns the height it used, so the
 * caller can place whatever follows. The form's inputs live in static fields, so they survive from
 * frame to frame. Pressing Create builds a CreateSpec from those fields and passes it to the
 * user-skin object with the installer directory. The result is shown as a status line and most
 * inputs are then reset. Small static helpers recolour the outline of a skin that is already
 * applied, work out card heights from the number of extra targets, and test a skin's extra-target
 * list for a token without regard to case.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime
{
	internal sealed partial class KeybindPanel : MonoBehaviour
	{
		// ---- Skins: user-mod skin section (Category.Skins) ---------------------

		private float DrawCreateSkinForm(float x, float y, float w, float h,
			DartSkinCatalog.Character c, DartUserSkin usk, bool busy)
		{
			// Hover background behind the create form.
			Rect pageRect = new Rect(x, y, w, h);
			if (s_sideHover != null)
				GUI.DrawTexture(pageRect, s_sideHover, ScaleMode.StretchToFill, true);

			// Every row moves rowY down, and the form's total height is rowY - y, returned at the
			// end.
			float rowY = y + 8f;
			// The shared section style's font size is raised only for this heading and restored
			// straight after, so other labels drawn with _stySection keep their size.
			int oldSize = _stySection.fontSize;
			_stySection.fontSize = 15;
			GUI.Label(new Rect(x + 10f, rowY, w - 20f, SkinExtraRowH),
				$"<b>CREATE NEW {c.Name.ToUpperInvariant()} SKIN</b>", _stySection);
			_stySection.fontSize = oldSize;
			rowY += ChalItemH;

			// Layout is a 90 px label column after a 10 px margin, and the cell fills the rest
			// minus a 10 px margin on the right. For example, w = 500 gives cellX = x + 100 and
			// cellW = 390.
			float labelW = 90f, cellX = x + 10f + labelW, cellW = w - 20f - labelW;

			// Name
			GUI.Label(new Rect(x + 10f, rowY, labelW, SkinExtraRowH), "<color=#FFFFFFAA>Name:</color>", _stySmall);
			s_createName = GUI.TextField(new Rect(cellX, rowY, cellW, CardTitleH), s_createName ?? "");
			rowY += SkinExtraRowH;

			// Target slot picker
			GUI.Label(new Rect(x + 10f, rowY, labelW, SkinExtraRowH), "<color=#FFFFFFAA>Target:</color>", _stySmall);
			float slotW = 130f;
			if (TintedButton(new Rect(cellX, rowY, slotW, CardTitleH), $"Skin {s_createSlot:00}  ▾", primary: false,
					id: "skin_create_slot"))
			{
				// Each click steps the slot through 1..SlotCount and wraps round. With SlotCount
				// 4, slot 4 becomes 1 and slot 2 becomes 3. A stored 0 becomes 1 on the first
				// click.
				s_createSlot = (s_createSlot % c.SlotCount) + 1;
			}
			rowY += SkinExtraRowH;

			// Brightness slider
			GUI.Label(new Rect(x + 10f, rowY, labelW, SkinExtraRowH), "<color=#FFFFFFAA>Bright:</color>", _stySmall);
			// The stored value is clamped before drawing, so a value outside 0..3 snaps into range
			// as soon as the slider is shown.
			s_createBrightness = GUI.HorizontalSlider(new Rect(cellX, rowY + 8f, 180f, 20f),
				Mathf.Clamp(s_createBrightness, 0f, 3f), 0f, 3f);
			GUI.Label(new Rect(cellX + 190f, rowY, 60f, SkinExtraRowH), $"<color=#FFFFFFCC>{s_createBrightness:0.00}×</color>", _stySmall);
			rowY += SkinExtraRowH;

			// Outline toggle (on/off). The form only renders the colour+width rows
			// when the toggle is on, and the create payload only carries the
			// colour when on.
			GUI.Label(new Rect(x + 10f, rowY, labelW, SkinExtraRowH), "<color=#FFFFFFAA>Outline:</color>", _stySmall);
			float toggleW = 60f;
			if (TintedButton(new Rect(cellX, rowY, toggleW, CardTitleH),
					s_createUseOutline ? "● On" : "Off", s_createUseOutline,
					id: "skin_create_outline_toggle"))
			{
				s_createUseOutline = !s_createUseOutline;
			}
			rowY += SkinExtraRowH;

			if (s_createUseOutline)
			{
					// Slider widths: 12 px label + 56 px slider + 5 px gap, three of them.
							GUI.Label(new Rect(x + 10f, rowY, labelW, SkinExtraRowH), "<color=#FFFFFFAA>RGB:</color>", _stySmall);
				const float labW = 12f, sliderW = 56f, sliderGap = 5f;
				float sx = cellX, sy = rowY;
				// Channel values are captured before the sliders run, so a slider drag can be told
				// apart from typing in the hex field further down.
				float startR = s_createOutR, startG = s_createOutG, startB = s_createOutB;

				GUI.Label(new Rect(sx, sy + 4f, labW, SkinExtraRowH), "<color=#FF8080>R</color>", _stySmall);
				s_createOutR = GUI.HorizontalSlider(new Rect(sx + labW, sy + 8f, sliderW, 20f), s_createOutR, 0f, 1f);

				// Each channel block moves 73 px to the right (12 label + 56 slider + 5 gap).
				sx += labW + sliderW + sliderGap;
				GUI.Label(new Rect(sx, sy + 4f, labW, SkinExtraRowH), "<color=#80FF80>G</color>", _stySmall);
				s_createOutG = GUI.HorizontalSlider(new Rect(sx + labW, sy + 8f, sliderW, 20f), s_createOutG, 0f, 1f);

				sx += labW + sliderW + sliderGap;
				GUI.Label(new Rect(sx, sy + 4f, labW, SkinExtraRowH), "<color=#8080FF>B</color>", _stySmall);
				s_createOutB = GUI.HorizontalSlider(new Rect(sx + labW, sy + 8f, sliderW, 20f), s_createOutB, 0f, 1f);

				// Sync hex string ONLY on actual slider movement.
				if (s_createOutR != startR || s_createOutG != startG || s_createOutB != startB)
				{
					// Each channel is rounded to a byte and written as two upper-case hex digits.
					// For example, R = 1, G = 0.25, B = 0 gives 255, 64, 0 and so "#FF4000".
					s_createOutHex = "#" + Mathf.Clamp(Mathf.RoundToInt(s_createOutR * 255f), 0, 255).ToString("X2")
					                    + Mathf.Clamp(Mathf.RoundToInt(s_createOutG * 255f), 0, 255).ToString("X2")
					                    + Mathf.Clamp(Mathf.RoundToInt(s_createOutB * 255f), 0, 255).ToString("X2");
				}

															// The colour preview swatch sits just after the blue
															// slider, with a 2 px extra gap.
															float swatchX = sx + labW + sliderW + sliderGap + 2f;
				const float swatchS = 20f;
				Color oldColor = GUI.color;
				// GUI.color tints the white texture to the current outline colour and is restored
				// at once, so later controls are not tinted.
				GUI.color = new Color(s_createOutR, s_createOutG, s_createOutB, 1f);
				GUI.DrawTexture(new Rect(swatchX, sy + 3f, swatchS, swatchS), Texture2D.whiteTexture);
				GUI.color = oldColor;

					float hexX = swatchX + swatchS + 8f;
				const float hexW = 80f;
				// The hex text only acts on the colour when it differs from the stored string, so
				// the string set by the sliders is not parsed back every frame.
				string newHex = GUI.TextField(new Rect(hexX, sy + 2f, hexW, 22f), s_createOutHex ?? "");
				if (newHex != s_createOutHex)
				{
					// Input is cut to 9 characters, which is room for "#RRGGBBAA". Only the RGB
					// part of a parsed colour is copied to the sliders.
					if (newHex != null && newHex.Length > 9) newHex = newHex.Substring(0, 9);
					s_createOutHex = newHex;
					// A missing '#' is added, so "FF0000" parses too. Text that fails to parse is
					// kept as typed, but the channel values stay unchanged.
					string parseable = string.IsNullOrEmpty(newHex) ? null : (newHex.StartsWith("#") ? newHex : "#" + newHex);
					if (!string.IsNullOrEmpty(parseable) && ColorUtility.TryParseHtmlString(parseable, out var pc))
					{
						s_createOutR = pc.r; s_createOutG = pc.g; s_createOutB = pc.b;
					}
				}

				rowY += SkinExtraRowH;

							// Width slider (0–300 %); 0 = line off.
				GUI.Label(new Rect(x + 10f, rowY, labelW, SkinExtraRowH),
					"<color=#FFFFFFAA>Width:</color>", _stySmall);
				float widthF = GUI.HorizontalSlider(new Rect(cellX, rowY + 8f, 180f, 20f),
					Mathf.Clamp(s_createOutlineWidth, 0, 300), 0f, 300f);
				// The width is kept as a whole percent from 0 to 300. A value of 0 shows as "off".
				s_createOutlineWidth = Mathf.Clamp(Mathf.RoundToInt(widthF), 0, 300);
				GUI.Label(new Rect(cellX + 190f, rowY, 60f, SkinExtraRowH),
					$"<color=#FFFFFFCC>{(s_createOutlineWidth <= 0 ? "off" : s_createOutlineWidth + "%")}</color>", _stySmall);
				rowY += SkinExtraRowH;
			}

			// BaseColor PNG
			GUI.Label(new Rect(x + 10f, rowY, labelW, SkinExtraRowH), "<color=#FFFFFFAA>BaseColor:</color>", _stySmall);
			float browseBtnW = 140f;
			string basePath = string.IsNullOrEmpty(s_createBasePng) ? "<color=#FFFFFF66>(none selected)</color>" : $"<color=#FFFFFFCC>{System.IO.Path.GetFileName(s_createBasePng)}</color>";
			GUI.Label(new Rect(cellX, rowY + 2f, cellW - browseBtnW - 10f, SkinExtraRowH), basePath, _stySmall);
			if (TintedButton(new Rect(cellX + cellW - browseBtnW, rowY, browseBtnW, CardTitleH), "Browse BaseColor…", primary: false,
					id: "skin_create_browse_base"))
			{
				// The file picker opens in SkinsRoot when a user-skin object exists. An empty
				// result, such as a cancelled dialog, keeps the previous choice.
				string picked = DartFileDialog.PickPng("Pick BaseColor PNG", usk != null ? usk.SkinsRoot : null);
				if (!string.IsNullOrEmpty(picked)) s_createBasePng = picked;
			}
			rowY += SkinExtraRowH;

			// Optional hair/head/face PNG; the label follows the character's
			// secondary kind ("Hair" / "Face" / "Head").
			bool hasHead = c.HasHeadTex;
			if (hasHead)
			{
				// HairFire characters get the label "Hair" and Face characters get "Face". Every
				// other secondary kind gets "Head".
				string hairHeadLabel = c.Secondary == DartSkinCatalog.SecondaryKind.HairFire ? "Hair"
				                       : (c.Secondary == DartSkinCatalog.SecondaryKind.Face ? "Face" : "Head");
				GUI.Label(new Rect(x + 10f, rowY, labelW, SkinExtraRowH),
					$"<color=#FFFFFFAA>{hairHeadLabel} PNG:</color>", _stySmall);
				string hairPath = string.IsNullOrEmpty(s_createHeadPng)
					? $"<color=#FFFFFF66>(optional — {hairHeadLabel.ToLowerInvariant()})</color>"
					: $"<color=#FFFFFFCC>{System.IO.Path.GetFileName(s_createHeadPng)}</color>";
				GUI.Label(new Rect(cellX, rowY + 2f, cellW - browseBtnW - 10f, SkinExtraRowH), hairPath, _stySmall);
				if (TintedButton(new Rect(cellX + cellW - browseBtnW, rowY, browseBtnW, CardTitleH),
						$"Browse {hairHeadLabel.ToLowerInvariant()}…", primary: false, id: "skin_create_browse_head"))
				{
					string pickedHair = DartFileDialog.PickPng($"Pick {hairHeadLabel} BaseColor PNG", usk != null ? usk.SkinsRoot : null);
					if (!string.IsNullOrEmpty(pickedHair)) s_createHeadPng = pickedHair;
				}
				rowY += SkinExtraRowH;
			}

			// Hair PNG (optional) — only for characters with a hair texture.
			bool hasHair = c.HasHairTex;
			if (hasHair)
			{
				GUI.Label(new Rect(x + 10f, rowY, labelW, SkinExtraRowH), "<color=#FFFFFFAA>Hair PNG:</color>", _stySmall);
				string hairPath = string.IsNullOrEmpty(s_createHairPng)
					? "<color=#FFFFFF66>(optional — hair)</color>"
					: $"<color=#FFFFFFCC>{System.IO.Path.GetFileName(s_createHairPng)}</color>";
				GUI.Label(new Rect(cellX, rowY + 2f, cellW - browseBtnW - 10f, SkinExtraRowH), hairPath, _stySmall);
				if (TintedButton(new Rect(cellX + cellW - browseBtnW, rowY, browseBtnW, CardTitleH), "Browse hair…",
						primary: false, id: "skin_create_browse_hair"))
				{
					string pickedHairFire = DartFileDialog.PickPng("Pick Hair BaseColor PNG", usk != null ? usk.SkinsRoot : null);
					if (!string.IsNullOrEmpty(pickedHairFire)) s_createHairPng = pickedHairFire;
				}
				rowY += SkinExtraRowH;
			}

			// Optional prop textures.
			int propCount = DartSkinCatalog.PropCount(c);
			for (int i = 0; i < propCount; i++)
			{
				var pd = c.Props[i];
				// A null prop entry or one with an empty label falls back to a numbered label, so
				// index 0 shows "Prop 1".
				string propLabel = (pd != null && !string.IsNullOrEmpty(pd.Label)) ? pd.Label : $"Prop {i + 1}";
				GUI.Label(new Rect(x + 10f, rowY, labelW, SkinExtraRowH),
					$"<color=#FFFFFFAA>{propLabel} PNG:</color>", _stySmall);
				string pPath = string.IsNullOrEmpty(s_createPropPng[i])
					? $"<color=#FFFFFF66>(optional — {propLabel.ToLowerInvariant()})</color>"
					: $"<color=#FFFFFFCC>{System.IO.Path.GetFileName(s_createPropPng[i])}</color>";
				GUI.Label(new Rect(cellX, rowY + 2f, cellW - browseBtnW - 10f, SkinExtraRowH), pPath, _stySmall);
				int idx = i;
				if (TintedButton(new Rect(cellX + cellW - browseBtnW, rowY, browseBtnW, CardTitleH),
						$"Browse {propLabel.ToLowerInvariant()}…", primary: false,
						id: $"skin_create_browse_prop{i}"))
				{
					string picked = DartFileDialog.PickPng($"Pick {propLabel} BaseColor PNG", usk != null ? usk.SkinsRoot : null);
					if (!string.IsNullOrEmpty(picked)) s_createPropPng[idx] = picked;
				}
				rowY += SkinExtraRowH;
			}

			// Optional re-textured model (.glb/.gltf).
			GUI.Label(new Rect(x + 10f, rowY, labelW, SkinExtraRowH),
				"<color=#FFFFFFAA>or Model:</color>", _stySmall);
			string modelName = string.IsNullOrEmpty(s_createModelPath)
				? "<color=#FFFFFF66>(.glb / .gltf)</color>"
				: $"<color=#FFFFFFCC>{System.IO.Path.GetFileName(s_createModelPath)}</color>";
			GUI.Label(new Rect(cellX, rowY + 2f, cellW - browseBtnW - 10f, SkinExtraRowH), modelName, _stySmall);
			if (TintedButton(new Rect(cellX + cellW - browseBtnW, rowY, browseBtnW, CardTitleH), "Browse model…", primary: false,
					id: "skin_create_browse_model"))
			{
				string picked = DartFileDialog.PickModel("Pick re-textured model (.glb / .gltf)", usk != null ? usk.SkinsRoot : null);
				if (!string.IsNullOrEmpty(picked)) s_createModelPath = picked;
			}
			rowY += SkinExtraRowH;

			// Create button — gates on required fields.
			bool hasModel = !string.IsNullOrEmpty(s_createModelPath);   // optional re-textured mesh
			// A head path only counts when the current character has a head texture. A path left
			// over from a character without one is ignored.
			bool headOk = hasHead && !string.IsNullOrEmpty(s_createHeadPng);   // optional hair/head/face
			bool hairOk = hasHair && !string.IsNullOrEmpty(s_createHairPng);    // optional hair prop
			// The prop arrays are handed to the spec as they are. Props with no chosen file keep
			// null entries in both arrays.
			string[] propPngs = new string[2], propHints = new string[2];
			for (int i = 0; i < propCount; i++)
			{
				if (!string.IsNullOrEmpty(s_createPropPng[i]) && c.Props[i] != null)
				{ propPngs[i] = s_createPropPng[i]; propHints[i] = c.Props[i].TexHint; }
			}
			// Creation needs a name, a base PNG or a model, a user-skin object, and no job already
			// running. Head, hair and prop textures are optional.
			bool canCreate = !busy
				&& !string.IsNullOrEmpty(s_createName)
				&& (!string.IsNullOrEmpty(s_createBasePng) || hasModel)
				&& usk != null;
			bool prevEnabled = GUI.enabled;
			// Disabling GUI makes the button inert while the form is incomplete. The previous
			// state is restored afterwards, so later controls are not greyed out.
			GUI.enabled = prevEnabled && canCreate;
			string btnLabel = busy ? "Creating…" : "Create skin";
			if (TintedButton(new Rect(x + 10f, rowY, w - 20f, ChalItemH), btnLabel, primary: false,
					id: "skin_create_go"))
			{
				// The head target and hint are sent when a model or a head PNG is present. When
				// the outline is on, a hex string that is not exactly seven characters starting
				// with '#' is rebuilt from the channels by truncation, so 0.5 gives 127, which is
				// "7F". When the outline is off, the hex is empty. A width of 150 % becomes a
				// multiplier of 1.5.
				var spec = new DartUserSkin.CreateSpec
				{
					Character = c.Name,
					Name = s_createName.Trim(),
					Author = DartNet.Instance != null ? (DartNet.Instance.LinkedUserTag ?? "") : "",
					TargetToken = DartSkinCatalog.BaseTarget(c, s_createSlot),
					HeadTargetToken = (hasModel || headOk) ? DartSkinCatalog.SecondaryTarget(c, s_createSlot) : null,
					HeadTexHint = (hasModel || headOk) ? DartSkinCatalog.SecondaryTexHint(c) : null,
					OutlineHex = s_createUseOutline
						? (
							(string.IsNullOrEmpty(s_createOutHex) || !s_createOutHex.StartsWith("#") || s_createOutHex.Length != 7)
								? "#" + ((int)(s_createOutR * 255f)).ToString("X2")
								          + ((int)(s_createOutG * 255f)).ToString("X2")
								          + ((int)(s_createOutB * 255f)).ToString("X2")
								: s_createOutHex)
						: "",
					OutlineEnabled = s_createUseOutline,
					Brightness = Mathf.Clamp(s_createBrightness, 0f, 3f),
					// Width slider 0..300 % → multiplier 0..3 (0 = line off).
					OutlineWidth = Mathf.Clamp(s_createOutlineWidth, 0, 300) / 100f,
					BasePngPath = s_createBasePng,
					HeadPngPath = (headOk ? s_createHeadPng : null),
					HairPngPath = (hairOk ? s_createHairPng : null),
					HairTexHint = (hairOk ? "Hair_BaseColor" : null),
					PropPngPaths = propPngs,
					PropTexHints = propHints,
					ModelPath = s_createModelPath,
				};
				// CreateSkin is called inside the GUI pass, and whatever string it returns is
				// shown with the success style.
				string result = usk.CreateSkin(ResolveInstallerDirSafe(), spec);
				SetUiStatus("Skins: " + result, UiStatusKind.Success);
				// Name, textures, model, brightness and width are reset after creating. Slot, the
				// outline toggle and the outline colour carry over to the next skin.
				s_createName = ""; s_createBasePng = null; s_createHeadPng = null;
				s_createHairPng = null; System.Array.Clear(s_createPropPng, 0, s_createPropPng.Length); s_createModelPath = null;
				s_createBrightness = 1f; s_createOutlineWidth = 100;
			}
			GUI.enabled = prevEnabled;
			rowY += ChalItemH;

			// This returned height is the full form, including the Create button row.
			return rowY - y; // height the form occupies
		}

		// Live outline recolor on an already-applied skin.
		private static void LiveRecolorOutline(DartUserSkin.Skin s, string hex)
		{
			// Nothing happens for a null skin, an empty hex, or a skin folder that is not
			// currently applied.
			if (s == null || string.IsNullOrEmpty(hex) || !DartCustomMesh.IsCharApplied(s.Folder)) return;
			Color col;
			// A '#' is added when missing. A hex that does not parse leaves the outline colour
			// unchanged.
			if (ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out col))
				DartCustomMesh.SetOutlineColor(s.Folder, col);
		}

		private static float GetUserSkinCardHeight(DartUserSkin.Skin s)
		{
			// Base card height plus one row per extra target.
			int extra = (s != null && s.ExtraTargets != null) ? s.ExtraTargets.Count : 0;
			// For example, a skin with 2 extra targets is SkinCardBaseH + 2 × SkinExtraRowH tall.
			// A null skin or a null list counts as 0 extras.
			return SkinCardBaseH + extra * SkinExtraRowH;
		}

		private static float SumUserSkinCardHeights(List<DartUserSkin.Skin> list)
		{
			float h = 0f;
			// An 8 px gap is added after every card, the last one included. An empty list gives 0.
			for (int i = 0; i < list.Count; i++) h += GetUserSkinCardHeight(list[i]) + SkinCardRowGap;
			return h;
		}

		// Whether a skin's manifest carries a given target token.
		private static bool ExtraTargetsContains(DartUserSkin.Skin s, string tok)
		{
			// A null skin, a null list or an empty token always gives false.
			if (s == null || s.ExtraTargets == null || string.IsNullOrEmpty(tok)) return false;
			for (int t = 0; t < s.ExtraTargets.Count; t++)
				if (string.Equals(s.ExtraTargets[t], tok, StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		// Same as ExtraTargetsContains, but skips the entry at exceptIndex.
		private static bool ExtraTargetsContainsExcept(DartUserSkin.Skin s, string tok, int exceptIndex)
		{
			// An exceptIndex outside the list skips nothing, so the result is then the same as
			// ExtraTargetsContains. This lets a caller ask whether an entry's token also appears
			// somewhere else in the list.
			if (s == null || s.ExtraTargets == null || string.IsNullOrEmpty(tok)) return false;
			for (int t = 0; t < s.ExtraTargets.Count; t++)
				if (t != exceptIndex && string.Equals(s.ExtraTargets[t], tok, StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}
	}
}
