/*
 * Draws the maintenance, settings, appearance and key-rebinding sections of an IMGUI options panel
 * and handles what their buttons trigger. Each Draw method takes an x, y and width, lays out its
 * rows top-down through SettingRow or its own bind-row helpers, and returns the y where the next
 * section should start. Clicking a bind button stores its id in _rebindingBindId, and
 * HandleRebindCapture then turns the next key event into the new bind; -1 means no capture is in
 * progress. Update runs hotkeys, tab switching and per-frame input clearing while the panel is
 * open, and DisableGameInputDevices and RestoreGameInputDevices must be called as a pair around
 * the panel being shown.
 */
using System;
using System.IO;
using UnityEngine;

namespace Dart.Runtime {
    internal sealed partial class KeybindPanel : global::UnityEngine.MonoBehaviour {
        /// <summary>
        /// Returns the y just below the card. Each of the seven rows moves ry down by BtnH plus the
        /// gap, so the rows fill the content height exactly.
        /// </summary>
        private float DrawMaintenanceCard(float x, float y, float w) {
            float h;
            // When CardBegin reports that the body should not be drawn, the height it supplies is
            // returned so the caller's layout still advances.
            if (!CardBegin(CardId.Maintenance, x, y, w, "MAINTENANCE", out h)) return h;

            // 7 rows: Log folder, DART data folder, Debug menu,
            // Session stats, Lifetime stats, Report bug, Uninstall.
            const float maintGap = 6f;
            const int maintRows = 7;
            // The last row has no trailing gap, so one gap is taken off; if BtnH were 30, this
            // gives 7 * 36 - 6 = 246.
            const float maintContentH = maintRows * (BtnH + maintGap) - maintGap;

            Rect sub = DrawSubCard(x, y, w, maintContentH, "MAINTENANCE", CardId.Maintenance);
            float rx = sub.x;
            float ry = sub.y;
            float rw = sub.width;

            Rect r1 = SettingRow(rx, ref ry, rw, "Log folder", BtnH, maintGap);
            if (TintedButton(r1, "Open", false, "mt_log")) {
                OpenLogFolder();
            }

            Rect r2 = SettingRow(rx, ref ry, rw, "DART data folder", BtnH, maintGap);
            if (TintedButton(r2, "Open", false, "mt_data")) {
                OpenDartDataFolder();
            }

            Rect r3 = SettingRow(rx, ref ry, rw, "Debug menu", BtnH, maintGap);
            // The label and the tint both follow the overlay's current visibility, so the button
            // always shows the state a click would leave behind.
            if (TintedButton(r3, DartDebugOverlay.IsVisible ? "ON" : "OFF",
                             DartDebugOverlay.IsVisible, "mt_dbg")) {
                DartDebugOverlay.ToggleVisible();
            }
            Rect r4 = SettingRow(rx, ref ry, rw, "Session stats", BtnH, maintGap);
            if (TintedButton(r4, "Reset", false, "mt_session")) {
                DartStats.ResetSession();
            }

            Rect r5 = SettingRow(rx, ref ry, rw, "Lifetime stats", BtnH, maintGap);
            if (TintedButton(r5, "Reset", false, "mt_life")) {
                DartStats.ResetLifetime();
            }

            // Checked every frame so the bug-report label and whether a click does anything both
            // follow the live connection state.
            bool connected = DartNet.Instance != null && DartNet.Instance.Connected;
            // A toast set by SendBugReport replaces the normal label for 3.5 seconds after it was
            // set, then the label falls back to the connection-based text.
            string reportLabel = (Time.unscaledTime - s_bugReportToastAt < 3.5f && !string.IsNullOrEmpty(s_bugReportToast))
                ? s_bugReportToast
                : (connected ? "Send log to maintainer" : "Connect to bot first");
            Rect r6 = SettingRow(rx, ref ry, rw, "Report bug", BtnH, maintGap);
            // The click is only acted on while connected; when disconnected the button still draws
            // but its label tells the player to connect first.
            if (TintedButton(r6, reportLabel, false, "mt_bug") && connected) {
                SendBugReport();
            }

            Rect r7 = SettingRow(rx, ref ry, rw, "Uninstall DART", BtnH, maintGap);
            if (TintedButton(r7, "Uninstall", false, "mt_uninstall")) {
                // Only opens a confirmation popup; nothing is removed from this click directly.
                DartUninstallPopup.Show();
            }

            return y + GetSubCardHeight(maintContentH);
        }

        // SETTINGS card: export / import settings as base64 blob via clipboard.
        private float DrawSettingsCard(float x, float y, float w) {
            float h;
            if (!CardBegin(CardId.Settings, x, y, w, "SETTINGS", out h)) return h;

            // Status line — only visible for 4 s after export/import resolves
            bool showNotice = !string.IsNullOrEmpty(s_settingsNotice) && (Time.unscaledTime - s_settingsNoticeAt) < 4f;

            const float gap = 6f;
            const int rows = 4;
            // Four button rows, each with a trailing gap, plus one RowH line for the notice only
            // while it is visible; if BtnH were 30, that is 144 with no notice.
            float contentH = rows * (BtnH + gap) + (showNotice ? RowH : 0f);
            Rect sub = DrawSubCard(x, y, w, contentH, "SETTINGS", CardId.Settings);
            float rx = sub.x;
            float rw = sub.width;
            float ry = sub.y;

            Rect r1 = SettingRow(rx, ref ry, rw, "Export settings", BtnH, gap);
            if (TintedButton(r1, "Copy to clipboard", false, "btn_export_settings")) {
                try {
                    // An empty or null path means nothing was written to disk, so the message then
                    // mentions only the clipboard.
                    string path = DartSettingsExport.ExportToClipboardAndDisk();
                    s_settingsNotice = string.IsNullOrEmpty(path)
                        ? "Settings copied to clipboard."
                        : "Settings copied to clipboard + " + System.IO.Path.GetFileName(path);
                    s_settingsNoticeAt = Time.unscaledTime;
                } catch (System.Exception e) {
                    Debug.LogWarning("[KeybindPanel] export: " + e);
                    s_settingsNotice = "Export failed: " + e.Message;
                    s_settingsNoticeAt = Time.unscaledTime;
                }
            }

            Rect r2 = SettingRow(rx, ref ry, rw, "Import settings", BtnH, gap);
            if (TintedButton(r2, "Paste from clipboard", false, "btn_import_settings")) {
                try {
                    string blob = "";
                    // A clipboard read that throws is swallowed, leaving blob empty so the player
                    // gets the empty-clipboard message.
                    try { blob = GUIUtility.systemCopyBuffer ?? ""; } catch {}
                    if (string.IsNullOrEmpty(blob)) {
                        s_settingsNotice = "Clipboard is empty — copy an export blob first.";
                    } else if (!DartSettingsExport.ImportFromBase64(blob)) {
                        s_settingsNotice = "Invalid settings blob on clipboard.";
                    } else {
                        s_settingsNotice = "Settings imported from clipboard.";
                    }
                    // Set for all three outcomes so each message starts its own 4-second display
                    // window.
                    s_settingsNoticeAt = Time.unscaledTime;
                } catch (System.Exception e) {
                    Debug.LogWarning("[KeybindPanel] import: " + e);
                    s_settingsNotice = "Import failed: " + e.Message;
                    s_settingsNoticeAt = Time.unscaledTime;
                }
            }

            // The bot keeps one copy per account: Send stores this one there, Fetch has the bot
            // send its copy back (SETTINGS_EXPORT_RESULT puts it on the clipboard for Paste).
            bool connected = DartNet.Instance != null && DartNet.Instance.Connected;
            Rect r3 = SettingRow(rx, ref ry, rw, "Back up to bot", BtnH, gap);
            if (TintedButton(r3, connected ? "Send settings" : "Connect to bot first", false, "btn_bot_settings_send") && connected) {
                DartNet.Instance.SendSettingsImport(DartSettingsExport.ExportToBase64());
                s_settingsNotice = "Settings sent to the bot.";
                s_settingsNoticeAt = Time.unscaledTime;
            }

            Rect r4 = SettingRow(rx, ref ry, rw, "Restore from bot", BtnH, gap);
            if (TintedButton(r4, connected ? "Fetch to clipboard" : "Connect to bot first", false, "btn_bot_settings_fetch") && connected) {
                DartNet.Instance.SendSettingsExportRequest();
                s_settingsNotice = "Asked the bot — then Paste from clipboard.";
                s_settingsNoticeAt = Time.unscaledTime;
            }

            if (showNotice) {
                GUI.Label(new Rect(rx, ry, rw, RowH), s_settingsNotice, _stySmall);
                // Moves ry past the notice so that height is covered by the RowH added to
                // contentH.
                ry += RowH;
            }

            return y + GetSubCardHeight(contentH);
        }

        // APPEARANCE card: toggles + accent color picker.
        private float DrawAppearanceCard(float x, float y, float w) {
            float h;
            if (!CardBegin(CardId.Settings, x, y, w, "APPEARANCE", out h)) return h;

            const float gap = 6f;
            // The fixed part is added to the extra height ColExtraH reports for the accent picker,
            // so the card grows while that picker takes more room.
            float contentH = 230f + ColExtraH("accent", BtnH, gap) + 40f + 8f + 40f + 40f;

            Rect sub = DrawSubCard(x, y, w, contentH, "APPEARANCE", null);
            float rx = sub.x;
            float rw = sub.width;
            float ry = sub.y;

            Rect spr = SettingRow(rx, ref ry, rw, "Spectator Mode", BtnH, gap);
            bool spOn = DartSettings.GetBool("spectator_mode", false);
            if (TintedButton(spr, spOn ? "ON" : "OFF", spOn, "btn_spectator_mode")) {
                bool next = !spOn;
                DartSettings.SetBool("spectator_mode", next);
                // The new value is both stored and applied at once, so spectator mode changes
                // without waiting for a restart.
                DartSpectatorMode.Apply(next);
            }

            Rect rbr = SettingRow(rx, ref ry, rw, "Ranked leaderboard (menu)", BtnH, gap);
            // Defaults to true, so the leaderboard shows until the player turns it off; the two
            // chat toggles below also default to on.
            bool on = DartSettings.GetBool("ranked_board_show", true);
            if (TintedButton(rbr, on ? "ON" : "OFF", on, "btn_ranked_board")) {
                DartSettings.SetBool("ranked_board_show", !on);
            }

            Rect csr = SettingRow(rx, ref ry, rw, "Chat: mouse-wheel scrolling", BtnH, gap);
            bool cs = DartSettings.GetBool("chat_scroll", true);
            if (TintedButton(csr, cs ? "ON" : "OFF", cs, "btn_chat_scroll")) {
                DartSettings.SetBool("chat_scroll", !cs);
            }
            Rect cmr = SettingRow(rx, ref ry, rw, "Chat during map pick", BtnH, gap);
            bool cm = DartSettings.GetBool("chat_mappick", true);
            if (TintedButton(cmr, cm ? "ON" : "OFF", cm, "btn_chat_mappick")) {
                DartSettings.SetBool("chat_mappick", !cm);
            }

            // Accent-color picker: header + RGB sliders + hex field.
            GUI.Label(new Rect(rx, ry, rw, 22f), "<b>Accent color</b>", _stySection);
            ry += 30f;
            // Returns true when a slider or the hex field changed the colour; the R, G and B
            // values and the hex edit state are updated through ref.
            bool changedAccent = DrawRgbPicker(rx, ref ry, rw, BtnH, gap, "Color", "accent", ref s_accentR, ref s_accentG, ref s_accentB, ref s_accentHexEdit, ref _hexEditing, null, true);
            Rect resetR = SettingRow(rx, ref ry, rw, "Reset", BtnH, gap);
            if (TintedButton(resetR, "Restore default", false, "btn_accent_reset")) {
                // Default is 255 on every channel; hex editing is ended so the field shows the
                // reset value instead of a stale edit.
                s_accentR = s_accentG = s_accentB = 255;
                _hexEditing = false;
                changedAccent = true;
            }
            // Saved at most once per frame and only on a real change, so dragging a slider saves
            // once per changed frame.
            if (changedAccent) SaveAccentColor();

            // Animation toggle — legacy animations (instant transitions).
            ry += 8f;
            Rect rlegr = SettingRow(rx, ref ry, rw, "Legacy animations", BtnH, gap);
            bool rlegOn = DartSettings.GetBool(K_LegacyAnimations, false);
            if (TintedButton(rlegr, rlegOn ? "ON (instant)" : "OFF (animated)", rlegOn, "btn_legacy_anim")) {
                // Only the stored flag is flipped; the ON/OFF text tells the player whether
                // transitions become instant or stay animated.
                DartSettings.SetBool(K_LegacyAnimations, !rlegOn);
            }
            Rect cineR = SettingRow(rx, ref ry, rw, "Cinematic menu cam", BtnH, gap);
            bool cineOn = DartSettings.GetBool("vis_cine_menucam", false);

            if (TintedButton(cineR, cineOn ? "ON" : "OFF", cineOn, "btn_cine_menu")) {
                DartSettings.SetBool("vis_cine_menucam", !cineOn);
            }

            return y + GetSubCardHeight(contentH);
        }
        /// <summary>
        /// Draws the label column and returns the rect for the value control on the right, while
        /// moving y down by rowH plus rowGap for the next row.
        /// </summary>
        private Rect SettingRow(float x, ref float y, float w, string label, float rowH, float rowGap)
        {
            // SettingsView row: fixed-width label column + value button on the right.
            float labelW = w >= 600f ? Mathf.Clamp(w * 0.40f, 160f, 300f) : Mathf.Min(160f, w * 0.34f);

            // _stySection is shared with other labels, so its font size and alignment are saved
            // here and restored once the label is drawn.
            int _savedFs = _stySection.fontSize;
            TextAnchor _savedAnchor = _stySection.alignment;
            _stySection.fontSize = BodyFont;
            _stySection.alignment = TextAnchor.MiddleLeft;
            // Truncate labels that would run past the value column.
            string labelText = label;
            // The text must fit inside labelW less a 10-pixel margin; truncation aims 2 pixels
            // under that so the result is not cut off at the edge.
            try {
                float labelLimit = labelW - 10f;
                if (_stySection.CalcSize(new GUIContent(label)).x > labelLimit) {
                    labelText = TruncateToFitPx(label, labelLimit - 2f, _stySection);
                }
            } catch {}
            GUI.Label(new Rect(x, y, labelW - 10f, rowH), labelText, _stySection);
            _stySection.fontSize = _savedFs;
            _stySection.alignment = _savedAnchor;

            // The value column starts right where the label column ends and takes the rest of the
            // width.
            Rect btnRect = new Rect(x + labelW, y, w - labelW, rowH);
            y += rowH + rowGap;
            return btnRect;
        }
        private int ByteSlider(Rect r, int value) {
            // Centres a 14-pixel-high slider track vertically in the row.
            float sliderY = r.y + (r.height - 14f) * 0.5f;
            // The slider covers the whole row except a value column PageHeaderH wide and a 6-pixel
            // gap; its float value is rounded and held to 0..255, so 127.6 becomes 128.
            int next = Mathf.Clamp(Mathf.RoundToInt(GUI.HorizontalSlider(
                new Rect(r.x, sliderY, r.width - PageHeaderH - 6f, 14f), value, 0f, 255f)), 0, 255);
            // The small style is shared, so its alignment is changed only to right-align this
            // number and is then restored.
            int _savedFs = _stySmall.fontSize;
            TextAnchor _savedAnchor = _stySmall.alignment;
            _stySmall.alignment = TextAnchor.MiddleRight;
            GUI.Label(new Rect(r.xMax - PageHeaderH, r.y, PageHeaderH, r.height), next.ToString(), _stySmall);
            _stySmall.alignment = _savedAnchor;
            _stySmall.fontSize = _savedFs;
            return next;
        }
        /// <summary>
        /// Three-column variant: a bold label, a slider sliderW wide, then the number 6 pixels
        /// further right; the value is rounded and held to 0..255 the same way as ByteSlider.
        /// </summary>
        private int DrawByteSlider(Rect r, string label, int value, float labelW, float sliderW, float valueW) {
            GUI.Label(new Rect(r.x, r.y, labelW, r.height), "<b>" + label + "</b>", _stySection);
            // Slider occupies the middle column; value label sits to the right.
            float sliderY = r.y + (r.height - 14f) * 0.5f;
            int next = Mathf.Clamp(Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(r.x + labelW, sliderY, sliderW, 14f), value, 0f, 255f)), 0, 255);
            GUI.Label(new Rect(r.x + labelW + sliderW + 6f, r.y, valueW, r.height), next.ToString(), _stySmall);
            return next;
        }

        private static float GetSubCardHeight(float contentH) {
            // Retained as compatibility shim for older callers. DrawSubCard
            // already returns the final card height.
            return contentH;
        }

        // ── Maintenance data-access actions ───────────────────────────────
        // Open the log folder in the OS file explorer. The path is resolved
        // at click time from LocalLow\<companyName>\<productName>.
        private static void OpenLogFolder() {
            // Failures while resolving or opening the folder are logged as warnings and never
            // reach the GUI pass.
            try {
                // The Local suffix is converted to LocalLow.
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string appData = local;
                // For example, a folder ending in "\AppData\Local" becomes "\AppData\LocalLow"; a
                // folder without that suffix is used unchanged.
                if (local != null && local.EndsWith("Local", StringComparison.OrdinalIgnoreCase))
                    appData = local.Substring(0, local.Length - "Local".Length) + "LocalLow";
                string company = TryAppString("companyName");
                string product = TryAppString("productName");
                // An empty company or product name from TryAppString drops that level, so the path
                // still points at a real parent folder.
                string path = Path.Combine(Path.Combine(appData, company), product);
                // Also covers an empty name or a different layout, so the shell is always handed a
                // folder that exists.
                if (!Directory.Exists(path)) {
                    // Fall back to Application.persistentDataPath.
                    path = Application.persistentDataPath;
                }
                // With shell execute on, a folder path opens in the system file browser.
                var psi = new System.Diagnostics.ProcessStartInfo {
                    FileName = path,
                    UseShellExecute = true,
                };
                System.Diagnostics.Process.Start(psi);
                // Logging to the debug overlay is best-effort and cannot stop the folder from
                // opening.
                try { DartDebugOverlay.Log("Opened " + path); } catch {}
            } catch (Exception e) {
                Debug.LogWarning("[KeybindPanel] open log folder: " + e.Message);
            }
        }

        // DART data directory = Application.persistentDataPath.
        // Opened through Application.OpenURL with the file:// scheme, with a
        // process-based fallback.
        private static void OpenDartDataFolder() {
            try {
                string path = Application.persistentDataPath;
                // A missing folder is only logged to the overlay; no window is opened.
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) {
                    try { DartDebugOverlay.Log("DART data folder unavailable"); } catch {}
                    return;
                }
                string fileUrl = "file:///" + path.Replace('\\', '/').TrimStart('/');
                try {
                    Application.OpenURL(fileUrl);
                } catch {
                    var psi = new System.Diagnostics.ProcessStartInfo {
                        FileName = "explorer.exe",
                        Arguments = "\"" + path + "\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    System.Diagnostics.Process.Start(psi);
                }
                try { DartDebugOverlay.Log("Opened " + path); } catch {}
            } catch (Exception e) {
                Debug.LogWarning("[KeybindPanel] open DART data folder: " + e.Message);
            }
        }

        // Ship a bug report to the DART bot through the existing DartNet pipe.
        private static void SendBugReport() {
            try {
                // Checks the connection again here because this method can be reached without the
                // button's check; the reason is shown through the same toast.
                if (DartNet.Instance == null || !DartNet.Instance.Connected) {
                    s_bugReportToast = "Not connected to bot.";
                    s_bugReportToastAt = Time.unscaledTime;
                    return;
                }

                // Spaces are swapped for underscores so the title stays a single token in the
                // space-separated key=value command.
                string title = "In-game F2 report".Replace(' ', '_');

                DartNet.Instance.Send("BUG_REPORT title=" + title + " source=ingame");
                // The toast records that the message was handed to Send and is shown on the button
                // for 3.5 seconds.
                s_bugReportToast = "✓ Bug report submitted — thanks!";
                s_bugReportToastAt = Time.unscaledTime;
                try { DartDebugOverlay.Log("[bugreport] submitted via F2"); } catch {}
            } catch (Exception e) {
                // Any failure becomes a "Failed:" toast instead of an exception in the GUI pass.
                s_bugReportToast = "Failed: " + e.Message;
                s_bugReportToastAt = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Reads a public static property of Application by name through reflection; a missing
        /// property, a null value or any exception gives an empty string.
        /// </summary>
        private static string TryAppString(string propName) {
            try {
                var p = typeof(Application).GetProperty(propName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                object v = (p != null) ? p.GetValue(null, null) : null;
                return v != null ? v.ToString() : "";
            } catch { return ""; }
        }

        // binds is an ordered list of key ids.
        private float DrawKeybindCategory(float x, float y, float w, string title,
                                                     int[] binds)
        {
            // Bold upper-case heading 22 pixels high; the rows start directly below it.
            GUI.Label(new Rect(x, y, w, 22f), "<b>" + title.ToUpper() + "</b>", _styCatSub);
            y += 22f;

            // Each row is a label filling the width minus a fixed 160-pixel button and a 10-pixel
            // gap.
            float btnW = 160f, lblW = w - btnW - 10f;
            for (int i = 0; i < binds.Length; i++) {
                int bindId = binds[i];
                string lbl = SafeLabel(bindId);

                string val;
                // The row being captured shows a prompt in place of its current bind; if the
                // display lookup throws, "<err>" is shown and drawing continues.
                if (_rebindingBindId == bindId) {
                    val = "press key or button…";
                } else {
                    try { val = DartKeyBinds.GetBindDisplay(bindId); }
                    catch { val = "<err>"; }
                }

                GUI.Label(new Rect(x, y, lblW, RowH), lbl, _styBody);
                // The button is drawn 2 pixels down with height ChalItemH and is tinted while its
                // bind is being captured.
                if (TintedButton(new Rect(x + lblW + 10f, y + 2f, btnW, ChalItemH), val,
                                 _rebindingBindId == bindId)) {
                    // Only records which bind to capture; the key itself is read later by
                    // HandleRebindCapture.
                    _rebindingBindId = bindId;
                    SetUiStatus("Listening for " + SafeLabel(bindId) + "… (Esc to cancel)",
                                UiStatusKind.Warn);
                }
                // Rows are BtnH apart with no extra gap.
                y += BtnH;
            }
            return y;
        }

        // Rebind page: PRACTICE card.
        private float DrawPracticeCategory(float x, float y, float w) {
            GUI.Label(new Rect(x, y, w, 22f), "<b>PRACTICE</b>", _styCatSub);
            y += 22f;

            float btnW = 160f, lblW = w - btnW - 10f;
            // Bind ids are drawn in this fixed order (1, 4, 2, 3, 10), each row adding BtnH plus 6
            // pixels.
            y = DrawBindRow(x, y, lblW, btnW, 1);
            y = DrawBindRow(x, y, lblW, btnW, 4);
            y = DrawBindRow(x, y, lblW, btnW, 2);
            y = DrawBindRow(x, y, lblW, btnW, 3);
            y = DrawBindRow(x, y, lblW, btnW, 10);

            // Slow-motion trio (Slower / Default 1.0x / Faster)
            GUI.Label(new Rect(x, y, w, RowH), "Slow-mo", _styBody);
            y += RowH;
            // The three slow-motion ids in s_kbPracticeSlow are shown side by side, with fixed
            // captions in place of their stored labels.
            y = DrawBindTriple(x, y, w, s_kbPracticeSlow,
                               new string[] { "Slower", "Default 1.0x", "Faster" });
            return y;
        }

        // Single bind row: label on the left, bind button + reset button on the right.
        private float DrawBindRow(float x, float y, float lblW, float btnW, int bindId) {
            string lbl = SafeLabel(bindId);

            string val;
            if (_rebindingBindId == bindId) {
                val = "press key or button…";
            } else {
                try { val = DartKeyBinds.GetBindDisplay(bindId); }
                catch { val = "<err>"; }
            }

            // Width of the bind button: the reset button (SkinExtraRowH wide) and a 4-pixel gap
            // are taken from btnW, so both fit in btnW.
            float labelW = btnW - SkinExtraRowH - 4f;
            int _savedFs = _stySection.fontSize;
            TextAnchor _savedAnchor = _stySection.alignment;
            // The label uses the section style at body size, left-aligned; the shared style is
            // restored right after drawing.
            _stySection.fontSize = BodyFont;
            _stySection.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(x, y, lblW, BtnH), lbl, _stySection);
            _stySection.fontSize = _savedFs;
            _stySection.alignment = _savedAnchor;
            if (TintedButton(new Rect(x + lblW + 10f, y, labelW, BtnH), val,
                             _rebindingBindId == bindId)) {
                _rebindingBindId = bindId;
                SetUiStatus("Listening for " + SafeLabel(bindId) + "… (Esc to cancel)",
                            UiStatusKind.Warn);
            }
            if (TintedButton(new Rect(x + lblW + 10f + labelW + 4f, y, SkinExtraRowH, BtnH),
                             "↺", false, "rev_bind_" + bindId)) {
                // Per-row reset.
                DartKeyBinds.ResetBind(bindId);
                // Capture is cancelled if it targeted this bind, so a key pressed next cannot
                // overwrite the value just reset.
                if (_rebindingBindId == bindId) _rebindingBindId = -1;
            }
            return y + BtnH + 6f;
        }

        // Open DART Menu row: editable bind button plus a remove button.
        // Rows after the first append (n) where n is the 1-based display position.
        private float DrawOpenMenuKeyRow(float x, float y, float lblW, float btnW,
                                                    int bindId, int displayIndex, bool removeAllowed)
        {
            // displayIndex is zero-based: 0 gives "Open DART Menu", 1 gives "Open DART Menu (2)".
            string lbl = "Open DART Menu" + ((displayIndex > 0) ? " (" + (displayIndex + 1) + ")" : "");
            string val;
            if (_rebindingBindId == bindId) {
                val = "press key or button…";
            } else {
                try { val = DartKeyBinds.GetBindDisplay(bindId); }
                catch { val = "<err>"; }
            }
            float labelW = btnW - SkinExtraRowH - 4f;
            int _savedFs = _stySection.fontSize;
            TextAnchor _savedAnchor = _stySection.alignment;
            _stySection.fontSize = BodyFont;
            _stySection.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(x, y, lblW, BtnH), lbl, _stySection);
            _stySection.fontSize = _savedFs;
            _stySection.alignment = _savedAnchor;
            if (TintedButton(new Rect(x + lblW + 10f, y, labelW, BtnH), val,
                             _rebindingBindId == bindId)) {
                _rebindingBindId = bindId;
                SetUiStatus("Listening for Open DART Menu… (Esc to cancel)",
                            UiStatusKind.Warn);
            }
            // The ✕ button draws in the slot where DrawBindRow puts its reset button.
            if (TintedButton(new Rect(x + lblW + 10f + labelW + 4f, y, SkinExtraRowH, BtnH),
                             "✕", false, "rmopen_" + bindId)) {
                // removeAllowed comes from the caller; when it is false the bind is kept and the
                // player is told at least one key must stay.
                if (removeAllowed) {
                    // Removing means binding to KeyCode.None, and any capture aimed at this row is
                    // cancelled.
                    DartKeyBinds.SetBind(bindId, KeyCode.None);
                    if (_rebindingBindId == bindId) _rebindingBindId = -1;
                    SetUiStatus("Removed an Open DART Menu key", UiStatusKind.Info);
                } else {
                    SetUiStatus("Keep at least one Open DART Menu key", UiStatusKind.Warn);
                }
            }
            return y + BtnH + 6f;
        }

        private float DrawBindTriple(float x, float y, float w, int[] binds, string[] labels) {
            float gap = 8f;
            // Buttons share the width after gaps: w = 300 with three binds gives (300 - 16) / 3 ≈
            // 94.7 pixels each.
            float btnW = (w - gap * (binds.Length - 1)) / binds.Length;
            GUIStyle small = _stySmall;
            TextAnchor _previousAnchor = small.alignment;
            // Captions are centred over their buttons; the shared small style's alignment is
            // restored once the captions are drawn.
            small.alignment = TextAnchor.MiddleCenter;
            for (int i = 0; i < binds.Length; i++) {
                float bx = x + i * (btnW + gap);
                // A caption comes from labels when one exists for that index, otherwise from the
                // bind's own label.
                string lbl = (labels != null && i < labels.Length) ? labels[i] : SafeLabel(binds[i]);
                GUI.Label(new Rect(bx, y, btnW, 20f), lbl, small);
            }
            small.alignment = _previousAnchor;
            y += 20f;
            for (int i = 0; i < binds.Length; i++) {
                int bindId = binds[i];
                float bx = x + i * (btnW + gap);
                string val;
                if (_rebindingBindId == bindId) {
                    // The prompt is shortened to fit the narrower buttons.
                    val = "press…";
                } else {
                    try { val = DartKeyBinds.GetBindDisplay(bindId); }
                    catch { val = "<err>"; }
                }
                if (TintedButton(new Rect(bx, y, btnW, BtnH), val, _rebindingBindId == bindId)) {
                    _rebindingBindId = bindId;
                    SetUiStatus("Listening for " + SafeLabel(bindId) + "… (Esc to cancel)",
                                UiStatusKind.Warn);
                }
            }
            // Returns y below the button row plus 4 pixels; the 20-pixel caption row was already
            // added above.
            return y + BtnH + 4f;
        }

        // True while the player is in a Photon room or a stage is loaded.
        // Refreshed at most every 0.5 s.
        private bool BusyInGameCached() {
            float now = Time.unscaledTime;
            // The bridge is queried only once the 0.5-second window has ended; calls in between
            // return the stored result.
            if (now >= _busyCacheUntil) {
                _busyCache = DartBridge.IsInPhotonRoom() || DartBridge.IsStageLoaded();
                _busyCacheUntil = now + 0.5f;
            }
            return _busyCache;
        }

        private static string SafeLabel(int bindId) {
            // A label lookup that throws falls back to "row" plus the id, so drawing continues.
            try { return DartKeyBinds.GetLabel(bindId); }
            catch { return "row " + bindId; }
        }

        private static void SavePreferredRegion(string optionLabel) {
            // "No preference" is stored as an empty string; explicit names
            // are persisted verbatim.
            string toStore = (string.Equals(optionLabel, "No preference", StringComparison.OrdinalIgnoreCase))
                ? "" : optionLabel;
            DartSettings.SetString("preferred_region", toStore);
            // Saved first and then sent, because SendPrefsToBot reads the value back from
            // DartSettings.
            SendPrefsToBot();
        }

        // Push the local region preference + auto-pick flag to the bot.
        // Caller already persisted via DartSettings.SetString / SetBool.
        private static void SendPrefsToBot() {
            try {
                string pref = DartSettings.GetString("preferred_region", "");
                bool   auto = DartSettings.GetBool("auto_pick_region", false);
                // Send an empty preference as the reserved name __none__.
                if (string.IsNullOrEmpty(pref)) pref = "__none__";
                // Spaces become underscores so the name stays one token: "US East" with auto on
                // gives "PREFS region=US_East auto=1".
                string prefCSV = pref.Replace(' ', '_');
                DartNet.Notify("PREFS region=" + prefCSV + " auto=" + (auto ? "1" : "0"));
            } catch (Exception e) {
                Debug.LogWarning("[DART.KeybindPanel] SendPrefsToBot: " + e);
            }
        }

        /// <summary>
        /// Clears both captured joystick key codes and the expiry time together.
        /// </summary>
        private void ResetJoyCapture() {
            _joyCaptureA = KeyCode.None;
            _joyCaptureB = KeyCode.None;
            _joyCaptureExpire = 0f;
        }

        // ── REBIND CAPTURE ────────────────────────────────────────────────
        private void HandleRebindCapture() {
            // Negative _rebindingBindId means no capture is in progress.
            if (_rebindingBindId < 0) return;
            // One-frame grace so the same KeyDown that clicked the rebind button
            // doesn't get captured as the new bind.
            if (Time.frameCount <= _captureGraceUntilFrame) return;
            Event e = Event.current;
            // Only key-down events count; mouse events and key-ups are skipped.
            if (e == null || !e.isKey || e.type != EventType.KeyDown) return;

            if (e.keyCode == KeyCode.Escape) {
                // The id is kept before clearing so the status line can still name the bind that
                // was cancelled.
                int cancelled = _rebindingBindId;
                _rebindingBindId = -1;
                ResetJoyCapture();
                if (cancelled >= 0) {
                    SetUiStatus("Rebind cancelled: " + SafeLabel(cancelled), UiStatusKind.Warn);
                }
                // Consuming the event stops this Escape from reaching other GUI controls.
                e.Use();
                return;
            }
            // Modifier presses alone are not stored; capture stays open until a non-modifier key
            // arrives, and the modifiers held then become part of the bind.
            if (DartKeyBinds.IsModifierKey(e.keyCode)) return; // wait for the full chord
            // Joystick button codes are never stored as a bind here.
            if (DartKeyBinds.IsJoystickButton(e.keyCode)) return;

            // Empty key codes should not be captured as a bind.
            if (e.keyCode == KeyCode.None) return;

            // The bind pairs the modifiers held at this moment with the key pressed, so Ctrl held
            // with K is stored as one chord.
            DartKeyBinds.Bind captured = new DartKeyBinds.Bind {
                Mods = DartKeyBinds.CurrentModifiers(), Primary = e.keyCode
            };
            // If storing fails it is only logged; capture still ends below so the panel does not
            // stay in listening mode.
            try { DartKeyBinds.SetBindFull(_rebindingBindId, captured); }
            catch (Exception ex) {
                Debug.LogWarning("[DART.KeybindPanel] SetBind: " + ex);
            }
            // Capture ends and the joystick state is cleared whether or not the bind was stored,
            // and the key event is consumed.
            _rebindingBindId = -1; ResetJoyCapture();
            e.Use();
        }

        private void Update() {
            // Shift + ] toggles visibility of the "Debug" sidebar entry.
            // Not persisted — the tab is hidden again on restart.
            if (Input.GetKeyDown(KeyCode.RightBracket)) {
                // Either Shift key counts; ] on its own does nothing here.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
                    s_debugTabUnlocked = !s_debugTabUnlocked;
                    try {
                        SetUiStatus(s_debugTabUnlocked ? "Debug tab unlocked" : "Debug tab hidden", UiStatusKind.Info);
                    } catch {}
                    // Hiding the debug tab while it is selected moves the selection to index 1 so
                    // it does not stay on a hidden tab.
                    if (!s_debugTabUnlocked && s_activeNav >= 0 && s_activeNav < s_groupIds.Length
                        && s_groupIds[s_activeNav] == "debug") {
                        s_activeNav = 1;
                    }
                }
            }

            // Edge-trigger: when the SET tab becomes visible, switch the
            // active nav to it.
            try {
                bool setVisible = IsTabVisible(0);
                // Switches only on the frame the tab goes from hidden to visible, so the player
                // can still leave it afterwards.
                if (setVisible && !s_setTabWasVisible) {
                    SetActiveNav(0);
                }
                s_setTabWasVisible = setVisible;
            } catch {}

            // Everything below runs only while the panel is open.
            if (!IsOpen) return;
            if (ChatInputFocused) {
                // Clears game input axes while the chat field has focus.
                try { ResetInputAxesReflected(); } catch {}
            }

            // While capturing, joystick capture runs in place of navigation so nav input cannot
            // move the panel.
            if (_rebindingBindId >= 0) {
                TickJoyCapture();
            } else {
                TickNavigation();

                // Match chat hotkeys while the first tab is active in a match.
                if (s_activeNav == 0 && DartNet.Instance != null && DartNet.Instance.QState == "match") {
                    try {
                        // Bind 16 asks for chat focus on the next frame.
                        if (DartKeyBinds.IsBindDownIgnorePanel(16)) {
                            s_chatFocusNextFrame = true;
                        }
                        // Bind 17 sends only with chat focused and a draft that is not blank; the
                        // draft is then cleared and focus kept.
                        if (ChatInputFocused && DartKeyBinds.IsBindDownIgnorePanel(17)
                            && !string.IsNullOrWhiteSpace(s_chatDraft)) {
                            DartSetChat.Send(s_chatDraft);
                            s_chatDraft = "";
                            s_chatFocusNextFrame = true;
                        }
                    } catch {}
                }
            }

            // Runs every frame the panel is open, so game input axes are cleared each frame.
            try { ResetInputAxesReflected(); } catch {}
        }

        private static void ResetInputAxesReflected() {
            // The reflection lookup runs only once; after that the stored MethodInfo is reused,
            // and if it was not found the call is skipped.
            if (!s_resetInputAxesProbed) {
                s_resetInputAxesProbed = true;
                s_resetInputAxes = typeof(UnityEngine.Input)
                    .GetMethod("ResetInputAxes",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            }
            if (s_resetInputAxes != null) s_resetInputAxes.Invoke(null, null);
        }

        // Blocks the game's input while a DART panel is open, remembering the
        // player's device so it can be restored afterwards.
        private void DisableGameInputDevices() {
            // State is cleared first so that any early return or failure leaves _didBlockGameInput
            // false, and RestoreGameInputDevices then does not unblock.
            _didBlockGameInput = false;
            _savedInputDevice = null;
            _savedDeviceIndex = -1;
            try {
                var input = (StellarManager.Instance != null) ? StellarManager.Instance.InputSystem : null;
                if (input == null) return;

                // Capture the game's intended device BEFORE blocking input.
                try { _savedInputDevice = input.GetPlayerInputDevice(0); } catch {}
                try { _savedDeviceIndex = input.GetPlayerInputDeviceIndex(0); } catch {}

                input.BlockInput();
                // Set only after BlockInput returns, so the flag means input really was blocked.
                _didBlockGameInput = true;
            } catch (Exception e) {
                Debug.LogWarning("[DART.KeybindPanel] BlockInput: " + e);
            }
        }

        private void RestoreGameInputDevices() {
            // Without a matching block there is nothing to undo; the saved device fields are still
            // cleared.
            if (!_didBlockGameInput) {
                _savedInputDevice = null;
                _savedDeviceIndex = -1;
                return;
            }
            try {
                var input = (StellarManager.Instance != null) ? StellarManager.Instance.InputSystem : null;
                if (input != null) {
                    input.UnblockInput();
                    try {
                        if (_savedInputDevice != null) {
                            StellarInputDevice current = null;
                            try { current = input.GetPlayerInputDevice(0); } catch {}
                            // The device is put back only if it changed while input was blocked.
                            if (current != _savedInputDevice) {
                                bool switched = false;
                                try {
                                    // Tried first through reflection, so the call is skipped when
                                    // the input system has no public SwitchPlayerInputDevice
                                    // method.
                                    var grab = ((object)input).GetType()
                                        .GetMethod("SwitchPlayerInputDevice",
                                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                    if (grab != null) {
                                        grab.Invoke(input, new object[] { 0, _savedInputDevice });
                                        switched = true;
                                    }
                                } catch {}
                                // Fallback: the saved device index is registered again for player
                                // 0 with that player's current profile, or profile 0 if reading it
                                // fails.
                                if (!switched && _savedDeviceIndex >= 0) {
                                    int profile = 0;
                                    try { profile = input.GetPlayerProfile(0); } catch {}
                                    try { input.AddPlayerInputData(0, _savedDeviceIndex, profile); } catch {}
                                }
                                // The last-active and last-with-input device indices are set to
                                // the saved index too.
                                if (_savedDeviceIndex >= 0) {
                                    try { input.LastActiveInputDevice = _savedDeviceIndex; } catch {}
                                    try { input.LastInputDeviceWithInput = _savedDeviceIndex; } catch {}
                                }
                            }
                        }
                    } catch (Exception te) {
                        Debug.LogWarning("[DART.KeybindPanel] restore device: " + te.Message);
                    }
                }
            } catch (Exception e) {
                Debug.LogWarning("[DART.KeybindPanel] UnblockInput: " + e);
            } finally {
                // Always clears the block flag and saved device, so a second call does nothing
                // until DisableGameInputDevices runs again.
                _didBlockGameInput = false;
                _savedInputDevice = null;
                _savedDeviceIndex = -1;
            }
        }
    }
}
