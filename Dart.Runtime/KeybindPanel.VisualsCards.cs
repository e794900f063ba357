/*
 * Draws two cards of the settings panel, visual options and custom kill patterns, plus the row
 * helpers that build them. Everything is immediate-mode: each call both draws a control and
 * handles its click in the same pass. Current values are read from DartSettings and the
 * s_-prefixed color fields, and are written back only when they change. Rows share a `cy` passed
 * by ref, and each row moves it down by its own height. The shared `_stySmall` and `_stySection`
 * styles are changed for one label and then put back. All row helpers mark at most one bind as
 * listening through the single `_rebindingBindId` field.
 */
using UnityEngine;
using FMODUnity;
using System;
using System.Text;
using System.Linq;
using TMPro;
using System.Globalization;
using Steamworks;



namespace Dart.Runtime
{
	internal sealed partial class KeybindPanel : MonoBehaviour
	{
		/// <summary>
		/// Returns the y just below this card, so the caller can stack the next card there. When
		/// CardBegin reports false, its out height `h` is returned as is and nothing else is drawn.
		/// Otherwise the sub-card is opened with height 0, because its size is only known after
		/// every row has been drawn.
		/// </summary>
		private float DrawBackgroundCard(float x, float y, float w)
		{
			float h;
			if (!CardBegin(CardId._Count, x, y, w, "VISUALS", out h))
				return h;

			// Loads (picks up changes saved from the in-game menu - same path as vis checkboxes)
			LoadBgRgb();
			LoadDimRgb();
			LoadSdRgb();
			// The zero height passed here is not the final size; the height returned at the end
			// comes from how far `cy` moved.
			Rect r = DrawSubCard(x, y, w, 0f, "VISUALS");
			float cx = r.x, cy = r.y, cw = r.width;
			// Kept so that `content_used` at the end measures only the rows drawn inside the
			// sub-card.
			float section_start_y = cy;
			// Custom Sudden Death - color + optional color cycling
			bool sdChanged;
			// The returned bool gates the cycle rows below. Edits arrive through `sdChanged`, so
			// the save runs only on frames where the color actually changed.
			bool sdAExpanded = DrawVisColorRow(cx, ref cy, cw, RowH, 6f,
				"Custom Sudden Death", "vis_sd_solid", 197, true,
				"sd_a", ref s_sdAR, ref s_sdAG, ref s_sdAB, ref s_sdAHex, ref s_sdAHexEditing, out sdChanged, true);
			if (sdChanged) SaveSdA();
			if (sdAExpanded)
			{
				// Read again every frame; the button writes the flipped value, and the cycle rows
				// follow it from the next pass.
				bool cycle = DartSettings.GetBool("vis_sd_cycle", false);
				Rect cr = SettingRow(cx, ref cy, cw, "Cycle colors", BtnH, 6f);
				if (TintedButton(new Rect(cr.xMax - 96f, cr.y, 96f, cr.height), cycle ? "ON" : "OFF", cycle, "sd_cycle"))
					DartSettings.SetBool("vis_sd_cycle", !cycle);
				if (cycle)
				{
					if (DrawRgbPicker(cx, ref cy, cw, BtnH, 6f, "Cycle color", "sd_b", ref s_sdBR, ref s_sdBG, ref s_sdBB, ref s_sdBHex, ref s_sdBHexEditing, null, true))
						SaveSdB();
					// Cycle speed slider
					int curSpeed = 60;
					// On a failed parse, int.TryParse sets `curSpeed` to 0, which the clamp raises
					// to 1 rather than 60. For example, "abc" gives 0 and then 1, and "250" is
					// clamped to 100.
					try { int.TryParse(DartSettings.GetString("vis_sd_speed", "60"), out curSpeed); } catch { }
					curSpeed = Mathf.Clamp(curSpeed, 1, 100);
					Rect sr = SettingRow(cx, ref cy, cw, "Cycle speed", BtnH, 6f);
					// Centres the 14-pixel slider in the row: for a 30-pixel row the slider starts
					// 8 pixels below the row top.
					float ssy = sr.y + (sr.height - 14f) * 0.5f;
					// The slider leaves 44 pixels for the value label plus a 6-pixel gap. Rounding
					// and clamping keep the stored speed a whole number from 1 to 100.
					int newSpeed = Mathf.Clamp(Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(sr.x, ssy, sr.width - 44f - 6f, 14f), curSpeed, 1f, 100f)), 1, 100);
					// `_stySmall` is shared by other labels, so its alignment is saved here and
					// restored right after this one label.
					var st = _stySmall.alignment;
					_stySmall.alignment = TextAnchor.MiddleRight;
					GUI.Label(new Rect(sr.xMax - 44f, sr.y, 44f, sr.height), newSpeed.ToString(), _stySmall);
					_stySmall.alignment = st;
					// The value is written only when the slider moved, so idle frames write
					// nothing.
					if (newSpeed != curSpeed) DartSettings.SetString("vis_sd_speed", newSpeed.ToString());
				}
			}
			// Custom background color
			bool bgChanged;
			if (DrawVisColorRow(cx, ref cy, cw, RowH, 6f,
				"Custom background", "opt_x_black_bg", 61, false,
				"bg", ref s_bgR, ref s_bgG, ref s_bgB, ref s_bgHexEdit, ref s_bgHexEditing, out bgChanged, true))
			{
				// Extra full-width button below for reset (above the picker panel)
				byte dr, dg2, db;
				// The && short-circuits, so the hex string is parsed only on a click, and the
				// bytes change only if that parse succeeds.
				if (TintedButton(new Rect(cx, cy, cw, RowH), "Restore default color", false, "bg_color_reset") &&
					TryParseHex6("282C35", out dr, out dg2, out db))
				{
					s_bgR = dr; s_bgG = dg2; s_bgB = db;
					// Rebuilds the hex text from the restored bytes and leaves editing mode, so
					// the field shows the default instead of half-typed text.
					s_bgHexEdit = BgHex6();
					s_bgHexEditing = false;
					bgChanged = true;
				}
				// TintedButton does not move `cy`, so the reset button's row height is added by
				// hand.
				cy += RowH + 6f;
			}
			// Saving after the block means both picker edits and the reset button go through the
			// same single save.
			if (bgChanged) SaveBgRgb();
			// Outline on top + widths
			DrawToggleBindRow(cx, ref cy, cw, RowH, 6f, "Custom Character Outlines", "vis_outline_ontop", 189, defaultOn: false);
			if (DartSettings.GetBool("vis_outline_ontop", false))
			{
				// Outline widths appear only while the toggle is on; each is a percentage from 0
				// to 300, defaulting to 100.
				DrawIntSliderRow(cx, ref cy, cw, RowH, 6f, "  Self outline width", "vis_outline_w_self", 100, 0, 300, "%", null);
				DrawIntSliderRow(cx, ref cy, cw, RowH, 6f, "  Others outline width", "vis_outline_w_others", 100, 0, 300, "%", null);
			}
			// Grapple color (Custom grapple color) - master toggle + detailed rope + Self/Others color+opacity+width
			LoadGrpRgb();
			DrawToggleBindRow(cx, ref cy, cw, RowH, 6f, "Custom grapple color", "vis_grapple_color_on", 223, defaultOn: false);
			if (DartSettings.GetBool("vis_grapple_color_on", false))
			{
				DrawToggleBindRow(cx, ref cy, cw, RowH, 6f, "  Detailed rope effect", "vis_grapple_detailed", 226, SmallFont, defaultOn: false);
				bool gSelfChanged;
				bool gSelfExp = DrawVisColorRow(cx, ref cy, cw, RowH, 6f,
					"  Self", "vis_grapple_self_on", 224, true,
					"grpself", ref s_grpSelfR, ref s_grpSelfG, ref s_grpSelfB, ref s_grpSelfHex, ref s_grpSelfHexEditing, out gSelfChanged, true);
				if (gSelfChanged) SaveGrpSelf();
				if (gSelfExp)
				{
					DrawIntSliderRow(cx, ref cy, cw, RowH, 6f, "    Self opacity", "vis_grapple_self_opacity", 100, 0, 100, "%", null);
					// Width runs from 20 to 400 percent, while opacity above runs from 0 to 100.
					DrawIntSliderRow(cx, ref cy, cw, RowH, 6f, "    Self width", "vis_grapple_self_width", 100, 20, 400, "%", null);
				}
				bool gOthChanged;
				bool gOthExp = DrawVisColorRow(cx, ref cy, cw, RowH, 6f,
					"  Others", "vis_grapple_others_on", 225, false,
					"grpother", ref s_grpOthR, ref s_grpOthG, ref s_grpOthB, ref s_grpOthHex, ref s_grpOthHexEditing, out gOthChanged, true);
				if (gOthChanged) SaveGrpOthers();
				if (gOthExp)
				{
					DrawIntSliderRow(cx, ref cy, cw, RowH, 6f, "    Others opacity", "vis_grapple_others_opacity", 100, 0, 100, "%", null);
					DrawIntSliderRow(cx, ref cy, cw, RowH, 6f, "    Others width", "vis_grapple_others_width", 100, 20, 400, "%", null);
				}
			}
			// Custom chat - bg opacity + text opacity + name/msg colors
			DrawToggleBindRow(cx, ref cy, cw, RowH, 6f, "Custom chat", "vis_chat_custom", 232, defaultOn: false);
			if (DartSettings.GetBool("vis_chat_custom", false))
			{
				DrawIntSliderRow(cx, ref cy, cw, RowH, 6f, "  Background opacity", "vis_chat_opacity", 100, 0, 100, "%", null);
				DrawIntSliderRow(cx, ref cy, cw, RowH, 6f, "  Text opacity", "vis_chat_textopacity", 100, 0, 100, "%", null);
				// Chat colors are reloaded only while the chat section is on and visible.
				LoadChatRgb();
				bool chNameChanged;
				DrawVisColorRow(cx, ref cy, cw, RowH, 6f, "  Name color", "vis_chat_nameon", 233, false,
					"chatname", ref s_chatNameR, ref s_chatNameG, ref s_chatNameB, ref s_chatNameHex, ref s_chatNameHexEditing, out chNameChanged, true);
				if (chNameChanged) SaveChatName();
				bool chMsgChanged;
				DrawVisColorRow(cx, ref cy, cw, RowH, 6f, "  Message color", "vis_chat_msgon", 234, false,
					"chatmsg", ref s_chatMsgR, ref s_chatMsgG, ref s_chatMsgB, ref s_chatMsgHex, ref s_chatMsgHexEditing, out chMsgChanged, true);
				if (chMsgChanged) SaveChatMsg();
			}
			// Custom Visuals - tile color override (grapple ceiling, edges, tiles, gates, item pickup)
			DrawToggleBindRow(cx, ref cy, cw, RowH, 6f, "Custom Visuals", "vis_simple_tiles", 204, defaultOn: false);
			if (DartSettings.GetBool("vis_simple_tiles", false))
			{
				LoadCtRgb();
				// 2 per row - the 8 colors are grouped in pairs
				DrawCtPair(cx, ref cy, cw, "Grapple Ceiling", "ct_grapple", 0, "Wallclimb", "ct_wall", 1);
				DrawCtPair(cx, ref cy, cw, "Edges", "ct_edges", 2, "Tiles", "ct_tiles", 3);
				DrawCtPair(cx, ref cy, cw, "Gates", "ct_gates", 4, "Item Pickup", "ct_pickup", 5);
				DrawCtPair(cx, ref cy, cw, "Sprint Refill", "ct_srefill", 6, "Grapple Glow", "ct_hookglow", 7);
				// Disable Grapple Glow - separate opt_x_no_hook_vfx option
				{
					Rect tr = SettingRow(cx, ref cy, cw, "Disable Grapple Glow", BtnH, 6f);
					bool noHook = DartSettings.GetBool("opt_x_no_hook_vfx", false);
					if (TintedButton(new Rect(tr.xMax - 96f, tr.y, 96f, tr.height), noHook ? "ON" : "OFF", noHook, "ct_nohook"))
					{
						DartSettings.SetBool("opt_x_no_hook_vfx", !noHook);
						// A failure inside Apply is swallowed so the rest of the panel still draws
						// this frame; the setting stays written.
						try { DartOptimizations.Apply(); } catch { }
					}
				}
				// Restore defaults (colors + opacities of transparent tiles)
				{
					Rect dr = SettingRow(cx, ref cy, cw, "Restore default colors", BtnH, 6f);
					if (TintedButton(new Rect(dr.xMax - 96f, dr.y, 96f, dr.height), "DEFAULTS", false, "ct_reset"))
					{
						// Restores all eight groups: each color comes from ColDefaults and is
						// saved. Groups marked transparent also have their opacity set back to 160
						// and saved.
						for (int g = 0; g < 8; g++)
						{
							byte rr, gg, bb;
							TryParseHex6(DartCustomTiles.ColDefaults[g], out rr, out gg, out bb);
							s_ctR[g] = rr; s_ctG[g] = gg; s_ctB[g] = bb;
							// Leaves hex editing for each group so the fields show the restored
							// colors.
							s_ctHexEd[g] = false;
							SaveCt(g);
							if (DartCustomTiles.GroupTransparent[g]) { s_ctOp[g] = 160; SaveCtOp(g); }
						}
					}
				}
			}
			// Superboost hitboxes color
			LoadSbRgb();
			bool sbChanged;
			DrawVisColorRow(cx, ref cy, cw, RowH, 6f,
				"Superboost hitboxes", "vis_sb_hitbox", 236, true,
				"sbhit", ref s_sbR, ref s_sbG, ref s_sbB, ref s_sbHex, ref s_sbHexEditing, out sbChanged, true);
			if (sbChanged) SaveSbRgb();
			// The opacity row uses the same "sbhit" key that was passed to DrawVisColorRow, so it
			// appears only while that color row is open. Because of the &&, the opacity is saved
			// only when the row is drawn and reports a change.
			if (s_colExpanded.Contains("sbhit") && DrawOpacityRow255(cx, ref cy, cw, BtnH, 6f, ref s_sbOp)) SaveSbOp();
			// Disable other trails
			DrawToggleBindRow(cx, ref cy, cw, RowH, 6f, "Disable other trails", "vis_no_others_trails", 106, defaultOn: true);
			// Hide the tooltips over the emotes/messages (chat bubbles + speech) - shown disabled (caused lag)
			DrawToggleBindRow(cx, ref cy, cw, RowH, 6f, "Disable overlays emotes/chat  (disabled — caused lag)", "vis_hide_prompts", 235, defaultOn: false, disabled: true);
			// Black overlay (dim the scene) - opacity + distance
			bool dimChanged;
			if (DrawVisColorRow(cx, ref cy, cw, RowH, 6f, "Black overlay", "vis_bg_dim_enabled", 63, false,
				"dim", ref s_dimR, ref s_dimG, ref s_dimB, ref s_dimHexEdit, ref s_dimHexEditing, out dimChanged, true))
			{
				// Opacity slider (0 - 100%, stored as dbg_dim_alpha string)
				int dimA = 80;
				// A failed parse leaves 0, which stays 0 after the 0–100 clamp.
				try { int.TryParse(DartSettings.GetString("dbg_dim_alpha", "80"), out dimA); } catch { }
				dimA = Mathf.Clamp(dimA, 0, 100);
				Rect ar = SettingRow(cx, ref cy, cw, "Opacity", BtnH, 6f);
				float asy = ar.y + (ar.height - 14f) * 0.5f;
				int newA = Mathf.Clamp(Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(ar.x, asy, ar.width - 44f - 6f, 14f), dimA, 0f, 100f)), 0, 100);
				var aSt = _stySmall.alignment;
				_stySmall.alignment = TextAnchor.MiddleRight;
				GUI.Label(new Rect(ar.xMax - 44f, ar.y, 44f, ar.height), newA + "%", _stySmall);
				_stySmall.alignment = aSt;
				if (newA != dimA) DartSettings.SetString("dbg_dim_alpha", newA.ToString());
				// Distance slider (0.1 - 20, stored as dbg_dim_distance string)
				float dimD = 0.8f;
				// Invariant culture matches the "0.000" format used when saving, so "0.8" reads
				// the same under every locale. A failed parse gives 0, which is clamped up to 0.1.
				try { float.TryParse(DartSettings.GetString("dbg_dim_distance", "0.8"), NumberStyles.Float, CultureInfo.InvariantCulture, out dimD); } catch { }
				dimD = Mathf.Clamp(dimD, 0.1f, 20f);
				Rect dr2 = SettingRow(cx, ref cy, cw, "Distance", BtnH, 6f);
				float dsy = dr2.y + (dr2.height - 14f) * 0.5f;
				// This float slider is not rounded. The label shows one decimal while the stored
				// string keeps three: 3.14159 shows as "3.1" and is saved as "3.142".
				float newD = GUI.HorizontalSlider(new Rect(dr2.x, dsy, dr2.width - 44f - 6f, 14f), dimD, 0.1f, 20f);
				// Reuses `aSt`, saved for the opacity row, to restore the alignment after this
				// label.
				_stySmall.alignment = TextAnchor.MiddleRight;
				GUI.Label(new Rect(dr2.xMax - 44f, dr2.y, 44f, dr2.height), newD.ToString("0.0"), _stySmall);
				_stySmall.alignment = aSt;
				// Approximately ignores tiny float drift, so an untouched slider does not rewrite
				// the setting every frame.
				if (!Mathf.Approximately(newD, dimD))
					DartSettings.SetString("dbg_dim_distance", newD.ToString("0.000", CultureInfo.InvariantCulture));
				// Extra full-width reset button (above the color picker)
				byte dr, dg2, db;
				if (TintedButton(new Rect(cx, cy, cw, RowH), "Restore default color", false, "bg_dim_reset") &&
					TryParseHex6(DimHexDefault, out dr, out dg2, out db))
				{
					// Same reset pattern as the background color: the bytes change only when the
					// click's parse of DimHexDefault succeeds.
					s_dimR = dr; s_dimG = dg2; s_dimB = db;
					s_dimHexEdit = DimHex6();
					s_dimHexEditing = false;
					dimChanged = true;
				}
				cy += RowH + 6f;
			}
			// One save covers both picker edits and the reset button.
			if (dimChanged) SaveDimRgb();
			// Fade background + intensity
			DrawToggleBindRow(cx, ref cy, cw, RowH, 6f, "Fade background", "opt_x_fade_bg", 62, defaultOn: false);
			if (DartSettings.GetBool("opt_x_fade_bg", false))
			{
				int fbA = 90;
				try { int.TryParse(DartSettings.GetString("opt_x_fade_bg_alpha", "90"), out fbA); } catch { }
				// A failed parse gives 0, which stays 0 after clamping to the 0–100 range.
				fbA = Mathf.Clamp(fbA, 0, 100);
				Rect fr = SettingRow(cx, ref cy, cw, "Intensity", BtnH, 6f);
				float fsy = fr.y + (fr.height - 14f) * 0.5f;
				int newFb = Mathf.Clamp(Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(fr.x, fsy, fr.width - 44f - 6f, 14f), fbA, 0f, 100f)), 0, 100);
				var fbSt = _stySmall.alignment;
				_stySmall.alignment = TextAnchor.MiddleRight;
				GUI.Label(new Rect(fr.xMax - 44f, fr.y, 44f, fr.height), newFb + "%", _stySmall);
				_stySmall.alignment = fbSt;
				// A changed intensity both refreshes the fade appearance and re-applies
				// optimizations; each call's failure is swallowed on its own.
				if (newFb != fbA)
				{
					DartSettings.SetString("opt_x_fade_bg_alpha", newFb.ToString());
					try { DartExtremeOpt.OnFadeAppearanceChanged(); } catch { }
					try { DartOptimizations.Apply(); } catch { }
				}
			}
			// Full glow on all characters
			DrawToggleBindRow(cx, ref cy, cw, RowH, 6f, "Full glow", "vis_full_glow_all_chars", 64, defaultOn: false);
			if (DartSettings.GetBool("vis_full_glow_all_chars", false))
				DrawToggleBindRow(cx + 20, ref cy, cw - 20, RowH, 6f, "   └ Only me", "vis_full_glow_others_only", 65, defaultOn: false);
			float content_used = cy - section_start_y;
			// GetSubCardHeight turns the height the rows used into the card height, which is added
			// to the card's starting y.
			return y + GetSubCardHeight(content_used);
		}

		/// <summary>
		/// Unlike the visuals card, this card knows its height before drawing. It counts the
		/// patterns first, then lays out a note, an input field, add and clear buttons, a grid of
		/// removable pattern chips, the matched-mesh count and a copy button. Every add or remove
		/// is followed by RefreshKillState, and the result is reported through SetUiStatus.
		/// </summary>
		private float DrawUserPatternCard(float x, float y, float w)
		{
			float h;
			if (!CardBegin(CardId._Count, x, y, w, "CUSTOM KILL PATTERNS", out h))
				return h;

			// Build the pattern list FIRST so the card height can size to content
			var pats = DartExtremeOpt.GetUserPatterns();
			int n = pats.Count;
			// Ceiling division: 5 patterns give (5 + 3) / 4 = 2 rows, and 4 patterns give exactly
			// 1.
			int rows = n > 0 ? ((n + 4 - 1) / 4) : 0;                              // 4 patterns per row, ceiling-divide
			// Each row takes SkinExtraRowH, and the trailing gap is dropped; with a 26-pixel row,
			// 2 rows give 48.
			float gridH = rows > 0 ? (rows * SkinExtraRowH - 4f) : 0f;             // 26 each w/ 4 px gap, minus last gap
			// An empty list still reserves 22 pixels for the placeholder text.
			float contentH = n == 0 ? 22f : gridH;

			// Card layout: note (34) + input row (40) + 2 buttons (40) + list (contentH) + 6 + matched info (RowH + 6) + copy button
			float sub_h = BtnH + 40f + 40f + contentH + 6f + RowH + 6f + BtnH;
			Rect c = DrawSubCard(x, y, w, sub_h, "CUSTOM KILL PATTERNS");
			float cx = c.x, cy = c.y, cw = c.width;

			// Note
			GUI.Label(new Rect(cx, cy, cw, 28f),
				"Add custom background-kill patterns. '*' is a wildcard — \"BuildingA*\" matches anything starting with BuildingA. Patterns also test the renderer's 4 nearest parents.",
				_stySmall);
			// The note label is 28 pixels tall, but the cursor advances by BtnH.
			cy += BtnH;

			// Pattern input row (full width)
			IMGUIFocusBridge.SetNextControlName(UserPatFocusName);
			string inp = GUI.TextField(new Rect(cx, cy, cw, BtnH), s_userPatInput ?? "");
			// Typed text is cut to 128 characters before it is stored or added.
			if (inp != null && inp.Length > 128) inp = inp.Substring(0, 128);
			// Focus & Enter handling (TextField supports the IMGUIFocusBridge named-control focus like the other cards)
			bool inputFocused = (IMGUIFocusBridge.GetFocusedControlName() == UserPatFocusName);
			// One-shot re-focus right after a pattern was added, so the user can type the next pattern
			//   at once (TextField was just rebuilt with an empty string)
			if (s_userPatFocusNext && Event.current.type == EventType.Repaint)
			{
				s_userPatFocusNext = false;
				IMGUIFocusBridge.FocusControl(UserPatFocusName);
			}
			Event ev = Event.current;
			// Enter is handled only while this field has focus. ev.Use() consumes the key even for
			// blank input, so no other control reacts to it.
			if (inputFocused && ev != null && ev.type == EventType.KeyDown &&
				(ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
			{
				// Add on Enter
				if (!string.IsNullOrWhiteSpace(inp))
				{
					// A false return is reported as a warning, and the typed text stays in the
					// field so it can be corrected.
					if (DartExtremeOpt.AddUserPattern(inp))
					{
						DartExtremeOpt.RefreshKillState();
						SetUiStatus("Added kill pattern: " + inp.Trim(), UiStatusKind.Success);
						inp = "";
						s_userPatFocusNext = true;     // keep the cursor in the field for the next pattern
					}
					else
					{
						SetUiStatus("Pattern not added (empty or duplicate).", UiStatusKind.Warn);
					}
				}
				ev.Use();
			}
			else if (inputFocused && ev != null && ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
			{
				// Escape drops keyboard focus from the field and consumes the key.
				IMGUIFocusBridge.FocusControl(null);
				ev.Use();
			}
			// Stores the current text, including any cleared value after an add, so the next frame
			// and the Add button see it.
			s_userPatInput = inp ?? "";
			cy += 40f;

			// ADD button (Enter, starts ON) | CLEAR ALL button (starts OFF). Each takes half width.
			float halfW = (cw - 8f) * 0.5f;
			if (TintedButton(new Rect(cx, cy, halfW, BtnH), "Add pattern (Enter)", true, "btn_userkill_add"))
			{
				// Reads the field value stored a few lines above on this same frame.
				string v = s_userPatInput;
				if (!string.IsNullOrWhiteSpace(v))
				{
					if (DartExtremeOpt.AddUserPattern(v))
					{
						DartExtremeOpt.RefreshKillState();
						SetUiStatus("Added kill pattern: " + v.Trim(), UiStatusKind.Success);
						s_userPatInput = "";
						s_userPatFocusNext = true;     // keep focus in the field for the next pattern
					}
					else
					{
						SetUiStatus("Pattern not added (empty or duplicate).", UiStatusKind.Warn);
					}
				}
			}
			if (TintedButton(new Rect(cx + halfW + 8f, cy, halfW, BtnH), "Clear all (" + n + ")", false, "btn_userkill_clearall"))
			{
				// Removes each pattern from the list fetched at the top. The list is then fetched
				// again and `n` zeroed, so this frame draws the empty-state text.
				foreach (var p in pats) DartExtremeOpt.RemoveUserPattern(p);
				DartExtremeOpt.RefreshKillState();
				SetUiStatus("Cleared all custom kill patterns.", UiStatusKind.Info);
				// Re-collect after clear so the empty-state block lays out correctly on the same frame
				pats = DartExtremeOpt.GetUserPatterns();
				n = 0;
			}
			cy += 40f;

			// Pattern chips - 4 per row, each chip = label (flex) + ×delete button (20 px)
			if (n == 0)
			{
				GUI.Label(new Rect(cx, cy, cw, contentH), "<color=#888888FF><i>No custom patterns yet. Type a name above and press Enter.</i></color>", _stySmall);
				cy += contentH + 6f;
			}
			else
			{
				// 4 per row, gap 4 between. Per-chip width = (cw - 3*4) / 4.
				float itemW = (cw - 12f) / 4f;
				var savedFs = _stySmall.fontSize;
				_stySmall.fontSize = 11;
				var savedAlign = _stySmall.alignment;
				_stySmall.alignment = TextAnchor.MiddleLeft;
				try
				{
					for (int i = 0; i < pats.Count; i++)
					{
						// Index 5 lands in column 1 of row 1, at `cx` + 101 and `cy` +
						// SkinExtraRowH when `itemW` is 97.
						int col = i % 4;
						int row = i / 4;
						float px = cx + col * (itemW + 4f);
						float py = cy + row * SkinExtraRowH;   // 22 height + 4 gap between rows
						var pat = pats[i];
						float delW = 20f;
						// The caption width leaves room for the 20-pixel delete button and a
						// 2-pixel gap.
						float capW = itemW - delW - 2f;
						var saved = GUI.color;
						// Draws a faint 6%-alpha backing behind each chip and restores GUI.color
						// so later controls are not tinted.
						GUI.color = new Color(1f, 1f, 1f, 0.06f);
						GUI.DrawTexture(new Rect(px, py, itemW, 22f), Texture2D.whiteTexture);
						GUI.color = saved;
						GUI.Label(new Rect(px + 4f, py, capW - 4f, 22f), pat, _stySmall);
						// The index in the id keeps each chip's delete button distinct.
						if (TintedButton(new Rect(px + capW + 2f, py, delW, 22f), "×", false, "btn_userkill_del_" + i))
						{
							if (DartExtremeOpt.RemoveUserPattern(pat))
							{
								DartExtremeOpt.RefreshKillState();
								SetUiStatus("Removed kill pattern: " + pat, UiStatusKind.Info);
							}
						}
					}
				}
				finally
				{
					// Font size and alignment are restored in finally, so a failure inside the
					// loop still leaves `_stySmall` as it was.
					_stySmall.fontSize = savedFs;
					_stySmall.alignment = savedAlign;
				}
				cy += contentH + 6f;
			}

			// Matched meshes info + copy button
			int matched = DartExtremeOpt.UserMatchedCount();
			GUI.Label(new Rect(cx, cy, cw, RowH), "  └ meshes matched by your patterns: <b>" + matched + "</b>", _stySmall);
			cy += RowH + 6f;

			if (TintedButton(
				new Rect(cx, cy, cw, BtnH),
				matched > 0
					? "Copy affected mesh names (" + matched + ") to clipboard"
					: "Copy affected mesh names (none yet — enable Kill backgrounds)",
				false, "btn_userkill_copy"))
			{
				// Names are joined one per line. A clipboard failure is swallowed, and the success
				// status is still shown.
				var arr = DartExtremeOpt.GetUserMatchedNames();
				if (arr.Count > 0)
				{
					try { GUIUtility.systemCopyBuffer = string.Join("\n", arr.ToArray()); } catch { }
					SetUiStatus("Copied " + arr.Count + " mesh names to clipboard.", UiStatusKind.Success);
				}
				else
				{
					SetUiStatus("No matched meshes yet — make sure 'Kill backgrounds' is ON.", UiStatusKind.Warn);
				}
			}
			// The card height comes from the `sub_h` computed before drawing, not from how far
			// `cy` moved.
			return y + GetSubCardHeight(sub_h);
		}

		// Helper for Optimizations toggles: keyed by `settingKey` (e.g. "opt_x_lite") - mirrors the
		// same SetBool we added to the in-game Settings ESC menu so they read/write the same key.
		private void DrawOptToggleX(float cx, ref float cy, float cw, float rowH, float gap, string label, string settingKey)
		{
			// A single full-width button shows the label with its state. A click flips the stored
			// flag, re-applies optimizations and reports the new state; `cur` still holds the old
			// value, so a flag that was on is reported as "OFF".
			bool cur = DartSettings.GetBool(settingKey, false);
			var r = new Rect(cx, cy, cw, rowH);
			if (TintedButton(r, label + (cur ? "   [ON]" : "   [OFF]"), cur, "xopt_" + settingKey))
			{
				DartSettings.SetBool(settingKey, !cur);
				try { DartOptimizations.Apply(); } catch { }
				SetUiStatus(label + " → " + (cur ? "OFF" : "ON"), cur ? UiStatusKind.Info : UiStatusKind.Success);
			}
			// Advances past the row so the next control starts below it plus the gap.
			cy += rowH + gap;
		}

		// Self-persisting toggle bind row:
		//   [label]   [ON/OFF] [press key…] [↺]
		//
		// Reads the persisted toggle from `DartSettings` (settingKey), shows a bind button (rebind listening), draws a Rev (reset bind) button on the right.
		// defaultOn = value used when the setting was never saved.
		private void DrawToggleBindRow(float cx, ref float cy, float cw, float rowH, float gap, string label,
			string settingKey, int bindId, int labelFs = 18, bool defaultOn = false, bool disabled = false)
		{
			// Footprint: label + ON/OFF chip + bind-button + Rev.
			// Bind button takes ~1/3 width, capped to a sensible range.
			float revW = 26f, iw = 56f;                  // matches DrawToggleBindRowFn below
			// The bind button takes about a third of the width, capped to 110–180. With `cw` 500
			// it is 160 and the label gets 246. With `cw` 200, the label would be −4, so it is
			// forced to 60 and the bind button shrinks to 80.
			float bw = Mathf.Clamp(cw * 0.32f, 110f, 180f);
			float lw = cw - iw - bw - revW - 12f;            // label = remaining
			if (lw < 60f) { lw = 60f; bw = Mathf.Max(80f, cw - iw - revW - 12f - lw); }

			// Label first
			var oldFs = _stySection.fontSize;
			// The section style's font size and alignment are saved, changed for this label, and
			// restored right after it.
			var oldAlign = _stySection.alignment;
			_stySection.fontSize = labelFs;
			_stySection.alignment = TextAnchor.MiddleLeft;
			var oldLabelColor = GUI.color;
			// The 0.4 alpha fades both the label and the disabled chip; GUI.color is restored on
			// both paths.
			if (disabled) GUI.color = new Color(1f, 1f, 1f, 0.4f);
			GUI.Label(new Rect(cx, cy, lw, rowH), label, _stySection);
			_stySection.fontSize = oldFs;
			_stySection.alignment = oldAlign;

			if (disabled)
			{
				// Grey OFF chip, no click handler; bind button + Rev skipped.
				bool oldEnabled = GUI.enabled;
				// With GUI.enabled off, the chip cannot be clicked, and the early return skips
				// reading the setting at all.
				GUI.enabled = false;
				TintedButton(new Rect(cx + lw + 4f, cy, iw, rowH), "OFF", false, "tbr_dis_" + settingKey);
				GUI.enabled = oldEnabled;
				GUI.color = oldLabelColor;
				cy += rowH + gap;
				return;
			}
			GUI.color = oldLabelColor;

			// `defaultOn` only matters when the key has never been saved.
			bool cur = DartSettings.GetBool(settingKey, defaultOn);

			// ON/OFF button
			float x = cx + lw + 4f;
			if (TintedButton(new Rect(x, cy, iw, rowH), cur ? "ON" : "OFF", cur, "tbr_" + settingKey))
			{
				DartSettings.SetBool(settingKey, !cur);
				// Any toggle here re-applies optimizations, and a failure there is swallowed.
				try { DartOptimizations.Apply(); } catch { }
				SetUiStatus(label + " → " + (cur ? "OFF" : "ON"), cur ? UiStatusKind.Info : UiStatusKind.Success);
			}
			x += iw + 4f;
			// Bind button
			string bindTxt;
			// `_rebindingBindId` is one field shared by every row, so at most one bind shows
			// "press key…" at a time.
			if (_rebindingBindId == bindId) bindTxt = "press key…";
			else
			{
				// If the bind display call throws, the button shows "<err>" instead of breaking
				// the panel.
				try { bindTxt = DartKeyBinds.GetBindDisplay(bindId); } catch { bindTxt = "<err>"; }
			}
			// Highlighted while listening; clicking it makes this bind the one being listened for.
			if (TintedButton(new Rect(x, cy, bw, rowH), bindTxt, _rebindingBindId == bindId))
			{
				_rebindingBindId = bindId;
				SetUiStatus("Listening for " + label + "… (Esc to cancel)", UiStatusKind.Warn);
			}
			x += bw + 4f;
			// Rev (reset bind)
			if (TintedButton(new Rect(x, cy, revW, rowH), "↺", false, "rev_bind_" + bindId))
			{
				DartKeyBinds.ResetBind(bindId);
				// Resetting also stops listening if this bind was waiting, so the row stops
				// showing "press key…".
				if (_rebindingBindId == bindId) _rebindingBindId = -1;
			}

			cy += rowH + gap;
		}

		// Self-persisting toggle bind row driven by CALLBACKS (getter/setter) instead of a settingKey - for values kept
		//   outside of DartSettings. Same footprint as DrawToggleBindRow.
		private void DrawToggleBindRowFn(float cx, ref float cy, float cw, float rowH, float gap, string label,
			Func<bool> isOn, Action toggle, int bindId, string keyTag, int labelFs = 18)
		{
			// Uses the same width math as DrawToggleBindRow, so mixed rows line up; the two must
			// change together.
			float revW = 26f, iw = 56f;
			float bw = Mathf.Clamp(cw * 0.32f, 110f, 180f);
			float lw = cw - iw - bw - revW - 12f;
			if (lw < 60f) { lw = 60f; bw = Mathf.Max(80f, cw - iw - revW - 12f - lw); }

			var oldFs = _stySection.fontSize;
			var oldAlign = _stySection.alignment;
			_stySection.fontSize = labelFs;
			_stySection.alignment = TextAnchor.MiddleLeft;
			GUI.Label(new Rect(cx, cy, lw, rowH), label, _stySection);
			_stySection.fontSize = oldFs;
			_stySection.alignment = oldAlign;

			bool cur = false;
			// A null getter, or one that throws, shows the row as OFF.
			try { cur = (isOn != null) && isOn(); } catch { }

			float x = cx + lw + 4f;
			if (TintedButton(new Rect(x, cy, iw, rowH), cur ? "ON" : "OFF", cur, "tbrfn_" + keyTag))
			{
				try { if (toggle != null) toggle(); } catch { }
				// The status uses `cur`, read before the toggle ran, so it reports the flipped
				// state even if the toggle failed.
				SetUiStatus(label + " → " + (cur ? "OFF" : "ON"), cur ? UiStatusKind.Info : UiStatusKind.Success);
			}

			x += iw + 4f;
			{
				string bindTxt;
				if (_rebindingBindId == bindId) bindTxt = "press key…";
				else
				{
					try { bindTxt = DartKeyBinds.GetBindDisplay(bindId); } catch { bindTxt = "<err>"; }
				}
				if (TintedButton(new Rect(x, cy, bw, rowH), bindTxt, _rebindingBindId == bindId))
				{
					_rebindingBindId = bindId;
					SetUiStatus("Listening for " + label + "… (Esc to cancel)", UiStatusKind.Warn);
				}
				x += bw + 4f;
			}
			if (TintedButton(new Rect(x, cy, revW, rowH), "↺", false, "rev_bind_" + bindId))
			{
				DartKeyBinds.ResetBind(bindId);
				if (_rebindingBindId == bindId) _rebindingBindId = -1;
			}
			cy += rowH + gap;
		}

		// Action-row with keybind listening - clicking the action button runs `onClick`, clicking the bind button starts rebinding `bindId`.
		private void DrawActionBindRow(float cx, ref float cy, float cw, float rowH, float gap, string label,
			string actionText, Action onClick, int bindId, string keyTag, int labelFs = 18)
		{
			float revW = 26f;
			float bw = Mathf.Clamp(cw * 0.32f, 110f, 180f);
			// A fixed 73-pixel action button takes the place of the 56-pixel ON/OFF chip; the rest
			// of the width math is the same.
			float actW = 73f;
			float lw = cw - actW - bw - revW - 12f;
			if (lw < 60f) { lw = 60f; bw = Mathf.Max(80f, cw - actW - revW - 12f - lw); }

			var oldFs = _stySection.fontSize;
			var oldAlign = _stySection.alignment;
			_stySection.fontSize = labelFs;
			_stySection.alignment = TextAnchor.MiddleLeft;
			GUI.Label(new Rect(cx, cy, lw, rowH), label, _stySection);
			_stySection.fontSize = oldFs;
			_stySection.alignment = oldAlign;

			float x = cx + lw + 4f;
			if (TintedButton(new Rect(x, cy, actW, rowH), actionText, false, "act_" + keyTag))
			{
				// A throwing or null `onClick` is ignored, and unlike the toggle rows no status
				// message is set.
				try { if (onClick != null) onClick(); } catch { }
			}
			x += actW + 4f;

			string bindTxt;
			if (_rebindingBindId == bindId) bindTxt = "press key…";
			else
			{
				try { bindTxt = DartKeyBinds.GetBindDisplay(bindId); } catch { bindTxt = "<err>"; }
			}
			if (TintedButton(new Rect(x, cy, bw, rowH), bindTxt, _rebindingBindId == bindId))
			{
				_rebindingBindId = bindId;
				SetUiStatus("Listening for " + label + "… (Esc to cancel)", UiStatusKind.Warn);
			}
			x += bw + 4f;
			// Clears this bind and, if it was listening, resets the shared field so the row stops
			// showing "press key…".
			if (TintedButton(new Rect(x, cy, revW, rowH), "↺", false, "rev_bind_" + bindId))
			{
				DartKeyBinds.ResetBind(bindId);
				if (_rebindingBindId == bindId) _rebindingBindId = -1;
			}
			cy += rowH + gap;
		}
	} // internal sealed class KeybindPanel
} // namespace Dart.Runtime
