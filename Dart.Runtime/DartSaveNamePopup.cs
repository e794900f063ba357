/*
 * Shows one modal text prompt at a time for naming a savestate. It hands the trimmed name to the
 * caller's callback, or null on cancel. Show stores the prompt's text and callback in static
 * fields, creates a persistent host object on demand and opens the dialog. DrawFromMenu then lays
 * out and handles the card on each GUI event, called either from this component's OnGUI or from
 * another menu through RenderOverlay. The callback is cleared before it runs, so it fires at most
 * once per Show.
 */
using System;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Save-name modal. Independent IMGUI host; can also be drawn from
    /// another menu via <see cref="RenderOverlay"/>.
    /// </summary>
    [DefaultExecutionOrder(-30000)]
    internal sealed class DartSaveNamePopup : MonoBehaviour
    {
        static DartSaveNamePopup s_instance;
        /// <summary>
        /// Shared by all callers. A second Show while the dialog is open replaces the text and the
        /// callback, and the first callback is never called.
        /// </summary>
        static string s_input, s_title, s_hint;
        static Action<string> s_onResult;

        const float CardW = 520f;

        public static bool IsOpen { get; private set; }

        public static void Show(string defaultName, string title, string hint, Action<string> onResult)
        {
            EnsureHost();
            s_input = defaultName ?? "";
            s_title = string.IsNullOrEmpty(title) ? "Name this savestate" : title;
            s_hint = hint ?? "";
            s_onResult = onResult;
            // EnsureHost has just set s_instance, so this opens the dialog unless that component
            // was destroyed.
            if (s_instance != null) s_instance.OpenInternal();
        }

        public static void EnsureHost()
        {
            if (s_instance != null) return;
            var go = new GameObject("DART.SaveNamePopup");
            DontDestroyOnLoad(go);
            s_instance = go.AddComponent<DartSaveNamePopup>();
        }

        /// <summary>
        /// Awake also sets s_instance, so a component added any other way becomes the host.
        /// </summary>
        private void Awake() { s_instance = this; }

        private void OnGUI()
        {
            // Only this component's own pass is held back while the keybind panel is open;
            // RenderOverlay has no such check.
            if (KeybindPanel.IsOpen) return;
            DrawFromMenu();
        }

        /// <summary>
        /// Exceptions from drawing inside a foreign menu are swallowed so they cannot break that
        /// menu's GUI pass.
        /// </summary>
        internal static void RenderOverlay() { try { s_instance?.DrawFromMenu(); } catch { } }

        private void OpenInternal()
        {
            IsOpen = true;
            try { Cursor.visible = true; Cursor.lockState = CursorLockMode.None; } catch { }
        }

        private void CloseInternal() { IsOpen = false; }

        private void Submit()
        {
            string name = (s_input ?? "").Trim();
            // An empty or all-whitespace name keeps the dialog open and calls nothing.
            if (name.Length == 0) return;
            var cb = s_onResult;
            s_onResult = null;
            CloseInternal();
            try { cb?.Invoke(name); } catch (Exception e) { Debug.LogWarning("[DartSaveNamePopup] save cb: " + e.Message); }
        }

        private void Cancel()
        {
            var cb = s_onResult;
            s_onResult = null;
            CloseInternal();
            // Cancel reports null. Submit never passes an empty string, so callers can tell the
            // two apart.
            try { cb?.Invoke(null); } catch (Exception e) { Debug.LogWarning("[DartSaveNamePopup] cancel cb: " + e.Message); }
        }

        // ----- Tight card layout -----
        /// <summary>Draw from an IMGUI host or OnGUI.</summary>
        public void DrawFromMenu()
        {
            if (!IsOpen) return;
            DartPopupChrome.EnsureTheme();

            const float PAD = 16f;
            const float BTN_H = 36f;
            const float TITLE_H = 28f;
            const float HINT_H = 26f;
            const float LABEL_H = 18f;
            const float FIELD_H = 32f;

            bool hasHint = !string.IsNullOrEmpty(s_hint);
            // Worked height: 16+28+6+18+2+32+12+36+16 gives 166 without a hint; a hint adds 26+6,
            // giving 198.
            float cardH = PAD + TITLE_H + 6f + (hasHint ? HINT_H + 6f : 0f)
                        + LABEL_H + 2f + FIELD_H + 12f + BTN_H + PAD;

            float cx = (Screen.width - CardW) * 0.5f;
            // The 0.38 factor puts the card somewhat above the vertical centre.
            float cy = (Screen.height - cardH) * 0.38f;

            DartPopupChrome.DrawDimFullscreen();
            DartPopupChrome.DrawCardBg(new Rect(cx, cy, CardW, cardH));

            // Content
            float y = cy + PAD;
            GUI.Label(new Rect(cx + PAD, y, CardW - PAD * 2f, TITLE_H), s_title ?? "", DartPopupChrome.StyTitle);
            y += TITLE_H + 6f;

            if (hasHint)
            {
                GUI.Label(new Rect(cx + PAD, y, CardW - PAD * 2f, HINT_H), s_hint, DartPopupChrome.StyText);
                y += HINT_H + 6f;
            }

            GUI.Label(new Rect(cx + PAD, y, CardW - PAD * 2f, LABEL_H), "Name", DartPopupChrome.StyLabel);
            y += LABEL_H + 2f;

            // Sharp field, theme border
            Rect field = new Rect(cx + PAD, y, CardW - PAD * 2f, FIELD_H);
            GUI.DrawTexture(field, DartPopupChrome.Field);
            DartPopupChrome.DrawBorder(field);
            Rect inner = new Rect(field.x + 8f, field.y + 1f, field.width - 16f, field.height - 2f);
            var prev = GUI.contentColor;
            GUI.contentColor = new Color(0.96f, 0.97f, 0.98f, 1f);
            string next = GUI.TextField(inner, s_input ?? "");
            GUI.contentColor = prev;
            // The reference test skips the cleanup when TextField hands back the very string it
            // was given.
            if (!ReferenceEquals(next, s_input))
            {
                if (next == null) next = "";
                next = next.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
                // Tabs and line breaks become spaces, and the text is capped at 64 chars, so a
                // 70-char paste keeps its first 64.
                if (next.Length > 64) next = next.Substring(0, 64);
                s_input = next;
            }
            y += FIELD_H + 12f;

            float btnW = (CardW - PAD * 2f - PAD) * 0.5f;
            Rect btnCancel = new Rect(cx + PAD, y, btnW, BTN_H);
            Rect btnSave = new Rect(cx + PAD + btnW + PAD, y, btnW, BTN_H);

            // Save is disabled while the trimmed input is empty; Enter is then ignored too and its
            // event left unused.
            bool ok = !string.IsNullOrEmpty((s_input ?? "").Trim());
            if (DartPopupChrome.DrawFlatButton(btnCancel, "Cancel", false)) Cancel();
            GUI.enabled = ok;
            if (DartPopupChrome.DrawFlatButton(btnSave, "Save", true)) Submit();
            // Restores GUI.enabled so that later GUI drawing in the same pass is not left
            // disabled.
            GUI.enabled = true;

            Event e = Event.current;
            if (e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    if (ok) { e.Use(); Submit(); }
                }
                else if (e.keyCode == KeyCode.Escape)
                {
                    // The key event is consumed before Cancel so it doesn't also reach other GUI
                    // handlers.
                    e.Use();
                    Cancel();
                }
            }
        }
    }
}
