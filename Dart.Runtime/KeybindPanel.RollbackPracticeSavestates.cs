/*
 * Draws the cards of three sidebar pages: Rollback, Practice and Savestates. Like the other cards,
 * each is drawn on every GUI pass from a left x, a top y and a width, returns the y where the next
 * card starts, and builds its rows from the shared row helpers: toggle+bind rows, setting rows,
 * single bind rows, bind triples and bind categories. Values are read from their owners
 * (DartRollbackMode, DartRollbackOverlay, DartSettings, DartSavestateSlots) on every pass and
 * written back as soon as a control changes.
 */
using UnityEngine;
using System.Text;

namespace Dart.Runtime
{
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        private static readonly int[] s_kbPracticeHud = new int[] { 107, 108, 109 };
        private static readonly int[] s_kbCameraZoom = new int[] { 173, 174, 175 };
        /// <summary>
        /// One row per savestate slot: switch to, save to and load that slot (18+i, 28+i, 38+i).
        /// </summary>
        private static int[][] s_kbSlotRows;

        // ------------------------------------------------------------------
        // ROLLBACK card
        // ------------------------------------------------------------------

        private float DrawRollbackCard(float x, float y, float w)
        {
            float cy;
            if (!CardBegin(CardId._Count, x, y, w, "ROLLBACK", out cy)) return cy;

            // A status row, then five BtnH rows each with a 6-unit gap.
            float subH = RowH + 6f + 5 * (BtnH + 6f);
            Rect c = DrawSubCard(x, y, w, subH, "ROLLBACK");
            float cx = c.x, ccy = c.y, cw = c.width;

            // Live status ("Rollback 4f · 72ms · eu · ✓") with the room announcement beside it.
            const float announceW = 120f;
            GUI.Label(new Rect(cx, ccy, cw - announceW - 8f, RowH), DartRollbackLobby.GetStatusLine(), _stySmall);
            if (TintedButton(new Rect(cx + cw - announceW, ccy, announceW, RowH), "Announce", false, "rb_announce"))
                DartRollbackLobby.AnnounceStatus();
            ccy += RowH + 6f;

            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Rollback",
                () => DartRollbackMode.Enabled, () => DartRollbackMode.Toggle(), 194, "rb_enable", BodyFont);
            // Read by DartRollbackMode.ReadFrames, which clamps to the same 0..8.
            DrawIntSliderRow(cx, ref ccy, cw, BtnH, 6f, "Rollback frames", DartRollbackMode.K_Frames, 0, 0, 8, "f");
            DrawSettingToggleRow(cx, ref ccy, cw, BtnH, 6f, "Auto-join rollback rooms", "dart_rb_auto_join", false);
            DrawToggleBindRowFn(cx, ref ccy, cw, BtnH, 6f, "Rollback overlay",
                () => DartRollbackOverlay.Show, () => DartRollbackOverlay.Toggle(), 195, "rb_overlay", BodyFont);
            // Same default of on as DartRollbackCam and the bind 230 handler.
            DrawToggleBindRow(cx, ref ccy, cw, BtnH, 6f, "Rollback cam", DartRollbackCam.K_Enabled, 230, BodyFont, defaultOn: true);

            return y + GetSubCardHeight(subH);
        }

        // ------------------------------------------------------------------
        // PRACTICE card
        // ------------------------------------------------------------------

        private float DrawPracticeCard(float x, float y, float w)
        {
            float cy;
            if (!CardBegin(CardId.Practice, x, y, w, "PRACTICE", out cy)) return cy;

            // Opened with height 0 like the visuals card: the categories report how far they went.
            Rect c = DrawSubCard(x, y, w, 0f, "PRACTICE", CardId.Practice);
            float cx = c.x, ccy = c.y, cw = c.width;

            // Restart, clear PB, save/load state, slot cycle and the slow-mo trio (1-4, 10, 13-15).
            ccy = DrawPracticeCategory(cx, ccy, cw);
            ccy = DrawKeybindCategory(cx, ccy + 6f, cw, "Practice HUD", s_kbPracticeHud);
            ccy = DrawKeybindCategory(cx, ccy + 6f, cw, "Camera zoom", s_kbCameraZoom);

            return y + GetSubCardHeight(ccy - c.y);
        }

        // ------------------------------------------------------------------
        // SAVESTATES card
        // ------------------------------------------------------------------

        private float DrawSavestatesCard(float x, float y, float w)
        {
            float cy;
            if (!CardBegin(CardId.Savestates, x, y, w, "SAVESTATES", out cy)) return cy;

            if (s_kbSlotRows == null)
            {
                s_kbSlotRows = new int[DartKeyBinds.MaxSlotCount][];
                for (int i = 0; i < s_kbSlotRows.Length; i++)
                    s_kbSlotRows[i] = new int[] { DartKeyBinds.Bind_SlotSwitchBase + i, DartKeyBinds.Bind_SlotSaveBase + i, DartKeyBinds.Bind_SlotLoadBase + i };
            }

            // Status row, the cycle bind row, then one caption row of 20 plus a BtnH button row
            // and a 4-unit gap per slot (DrawBindTriple).
            float subH = RowH + 6f + BtnH + 6f + s_kbSlotRows.Length * (20f + BtnH + 4f);
            Rect c = DrawSubCard(x, y, w, subH, "SAVESTATES", CardId.Savestates);
            float cx = c.x, ccy = c.y, cw = c.width;

            GUI.Label(new Rect(cx, ccy, cw, RowH), SavestateStatusLine(), _stySmall);
            ccy += RowH + 6f;

            float keyW = Mathf.Min(180f, cw * 0.42f);
            ccy = DrawBindRow(cx, ccy, cw - keyW - 10f, keyW, DartKeyBinds.Bind_SwitchSlot);
            // The captions are the binds' own labels: "Switch to slot 3", "Save to slot 3",
            // "Load slot 3".
            for (int i = 0; i < s_kbSlotRows.Length; i++)
                ccy = DrawBindTriple(cx, ccy, cw, s_kbSlotRows[i], null);

            return y + GetSubCardHeight(subH);
        }

        /// <summary>
        /// "Active slot 2 of 3 · holding a state: 1, 2", or in the per-map file mode "Map file 1 of
        /// 2 · MetroStageData/A". Slots are shown 1-based, as on the slot overlay.
        /// </summary>
        private static string SavestateStatusLine()
        {
            if (DartSavestateSlots.InFileMode)
                return "Map file " + (DartSavestateSlots.ActiveFileIndex + 1) + " of " + DartSavestateSlots.CurrentMapFileCount
                    + " · " + (DartSavestateSlots.CurrentMapKey ?? "");
            int unlocked = DartSavestateSlots.UnlockedCount;
            var sb = new StringBuilder();
            sb.Append("Active slot ").Append(DartSavestateSlots.ActiveSlot + 1).Append(" of ").Append(unlocked).Append(" · holding a state: ");
            int filled = 0;
            for (int i = 0; i < unlocked; i++)
            {
                if (!DartSavestateSlots.HasState(i)) continue;
                if (filled++ > 0) sb.Append(", ");
                sb.Append(i + 1);
            }
            if (filled == 0) sb.Append("none");
            return sb.ToString();
        }
    }
}
