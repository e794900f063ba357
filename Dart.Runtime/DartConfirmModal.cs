/*
 * Shows an immediate-mode OK/Cancel dialog over a dimmed screen and reports the choice to one
 * callback. Show stores the texts and callback in static fields, makes the cursor usable and
 * creates a persistent host object on first use. The host's OnGUI then draws the card every GUI
 * event, with colors re-read from the keybind panel's theme through EnsureTheme. A button click,
 * Enter or Esc goes to Resolve, which closes the dialog before calling the callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Dart.Runtime
{
    // Themed OK / Cancel dialog drawn with immediate-mode GUI, colored from the keybind panel's
    // theme. The result is delivered through a callback once the user picks a button.
    //
    // Modal behaviour: while IsOpen the screen is dimmed and the dialog is drawn on top.
    // Enter confirms, Esc cancels.
    [DefaultExecutionOrder(30000)]
    internal sealed class DartConfirmModal : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake, which runs inside AddComponent, so EnsureHost never creates a second host.
        /// </summary>
        private static DartConfirmModal s_instance;

        private static string s_title = "Confirm";
        private static string s_message = "";
        private static string s_okLabel = "OK";
        private static string s_cancelLabel = "Cancel";
        private static bool s_destructive;
        /// <summary>
        /// Only one callback is held; calling Show while the dialog is open replaces it, and the
        /// replaced callback is never called.
        /// </summary>
        private static Action<bool> s_onResult;

        public static bool IsOpen { get; private set; }

        public static void Show(string title, string message, string okLabel, string cancelLabel,
            bool destructive, Action<bool> onResult)
        {
            EnsureHost();
            // Empty or null title and button labels fall back to the defaults; a null message
            // becomes an empty line.
            s_title = string.IsNullOrEmpty(title) ? "Confirm" : title;
            s_message = message ?? "";
            s_okLabel = string.IsNullOrEmpty(okLabel) ? "OK" : okLabel;
            s_cancelLabel = string.IsNullOrEmpty(cancelLabel) ? "Cancel" : cancelLabel;
            s_destructive = destructive;
            s_onResult = onResult;
            IsOpen = true;
            try
            {
                Cursor.visible = true; // the modal click needs a visible, unlocked cursor
                Cursor.lockState = CursorLockMode.None;
            }
            catch { }
        }

        public static void EnsureHost()
        {
            if (s_instance != null) return;
            var go = new GameObject("DART.ConfirmModal");
            // The host survives scene loads, so a dialog opened before a load can still be
            // answered afterwards.
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_instance = go.AddComponent<DartConfirmModal>();
        }

        // ------------------------------------------------------------- GUI

        private const float CardW = 460f;
        private const float Pad = 16f;
        /// <summary>
        /// Layout in screen pixels; see OnGUI for how they add up to the card height.
        /// </summary>
        private const float TitleH = 26f, MsgLineH = 18f, BtnH = 34f;

        /// <summary>
        /// Shared 2x2 textures stretched into solid rectangles; s_danger is the fill of the OK
        /// button when destructive is set.
        /// </summary>
        private static Texture2D s_dim, s_card, s_field, s_accent, s_border, s_danger;
        private static GUIStyle s_styTitle, s_styMsg, s_styBtn;

        private void Awake()
        {
            s_instance = this;
            try
            {
                // Only fixed-rect GUI calls are used, so turning off GUI layout skips the Layout
                // pass for OnGUI.
                useGUILayout = false;
            }
            catch { }
        }

        private void Resolve(bool ok)
        {
            // The callback and IsOpen are cleared before the call, so a callback may call Show
            // again and its new dialog stays open.
            var cb = s_onResult;
            s_onResult = null;
            IsOpen = false;
            try
            {
                if (cb != null) cb(ok);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DartConfirmModal] cb: {ex.Message}");
            }
        }

        private void OnGUI()
        {
            if (!IsOpen) return;
            EnsureTheme();

            // Each newline in the message gives one 18 px label line; an empty message still
            // reserves one line.
            var lines = string.IsNullOrEmpty(s_message) ? new[] { "" } : s_message.Split('\n');
            float bodyH = lines.Length * MsgLineH + 4f;
            // Example for a one-line message: bodyH = 18 + 4 = 22, so cardH = 16 + 26 + 6 + 22 +
            // 12 + 34 + 16 = 132, placed at 38 % of the free vertical space, above center.
            float cardH = Pad + TitleH + 6f + bodyH + 12f + BtnH + Pad;
            float cx = (Screen.width - CardW) * 0.5f;
            float cy = (Screen.height - cardH) * 0.38f;

            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), s_dim, ScaleMode.StretchToFill);
            var card = new Rect(cx, cy, CardW, cardH);
            GUI.DrawTexture(card, s_card, ScaleMode.StretchToFill);
            DrawBorder(card);

            float y = cy + Pad;
            GUI.Label(new Rect(cx + Pad, y, CardW - 2f * Pad, TitleH), s_title, s_styTitle);
            y += TitleH + 6f;
            for (int i = 0; i < lines.Length; ++i)
            {
                GUI.Label(new Rect(cx + Pad, y, CardW - 2f * Pad, MsgLineH), lines[i], s_styMsg);
                y += MsgLineH;
            }
            y += 12f;

            // Two equal buttons with an 8 px gap: (460 - 32 - 8) / 2 = 210 px each, Cancel on the
            // left and OK on the right.
            float bw = (CardW - 2f * Pad - 8f) * 0.5f;
            var cancelR = new Rect(cx + Pad, y, bw, BtnH);
            var okR = new Rect(cx + Pad + bw + 8f, y, bw, BtnH);
            if (FlatButton(cancelR, s_cancelLabel, false, false)) Resolve(false);
            if (FlatButton(okR, s_okLabel, true, s_destructive)) Resolve(true);

            var ev = Event.current;
            // Keys are checked after the buttons are drawn; Use marks the key event handled so
            // other OnGUI handlers in the same event skip it.
            if (ev.type == EventType.KeyDown)
            {
                if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                {
                    ev.Use(); Resolve(true);
                }
                else if (ev.keyCode == KeyCode.Escape)
                {
                    ev.Use(); Resolve(false);
                }
            }
        }

        // Flat pill: solid fill + 1px hairline on every side.
        private static bool FlatButton(Rect r, string label, bool primary, bool danger)
        {
            // Destructive OK buttons use the red fill, other OK buttons the accent color, and
            // Cancel the sub-card color.
            var bg = danger ? s_danger : (primary ? s_accent : s_field);
            GUI.DrawTexture(r, bg, ScaleMode.StretchToFill);
            DrawBorder(r);
            s_styBtn.normal.textColor = (primary || danger) ? Color.black : Color.white;
            // Danger buttons get white text on red, primary buttons black text on the accent, and
            // Cancel white text.
            if (danger) s_styBtn.normal.textColor = Color.white;
            return GUI.Button(r, label, s_styBtn);
        }

        private static void DrawBorder(Rect r)
        {
            // Before the first EnsureTheme call no border texture exists, so no hairline is drawn.
            if (s_border == null) return;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1f), s_border, ScaleMode.StretchToFill);
            GUI.DrawTexture(new Rect(r.x, r.y + r.height - 1f, r.width, 1f), s_border, ScaleMode.StretchToFill);
            GUI.DrawTexture(new Rect(r.x, r.y, 1f, r.height), s_border, ScaleMode.StretchToFill);
            GUI.DrawTexture(new Rect(r.x + r.width - 1f, r.y, 1f, r.height), s_border, ScaleMode.StretchToFill);
        }

        // Theme colors are read every frame so a theme switch recolors the modal on the next frame.
        private static void EnsureTheme()
        {
            var bg = KeybindPanel.PanelBgColor();
            var panelAlt = KeybindPanel.SubCardColor();
            var accent = KeybindPanel.AccentColor();
            var border = KeybindPanel.HairlineColor();

            // The dim overlay is a fixed 62 % black, created once, and does not follow the theme.
            if (s_dim == null)
            {
                s_dim = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                var dp = new Color[4];
                for (int i = 0; i < 4; ++i) dp[i] = new Color(0f, 0f, 0f, 0.62f);
                s_dim.SetPixels(dp);
                s_dim.Apply();
                s_dim.hideFlags = HideFlags.HideAndDontSave;
            }
            // All theme textures are refilled and re-uploaded on every call, that is every GUI
            // event while the dialog is open.
            RebuildSolid(ref s_card, bg);
            RebuildSolid(ref s_field, panelAlt);
            RebuildSolid(ref s_accent, accent);
            RebuildSolid(ref s_border, border);
            RebuildSolid(ref s_danger, new Color(0.78f, 0.22f, 0.22f, 1f));

            if (s_styTitle == null)
            {
                s_styTitle = new GUIStyle();
                s_styTitle.fontSize = 18;
                s_styTitle.alignment = TextAnchor.MiddleLeft;
                s_styTitle.normal.textColor = new Color(0.96f, 0.97f, 0.98f, 1f);
            }
            if (s_styMsg == null)
            {
                s_styMsg = new GUIStyle();
                s_styMsg.fontSize = 13;
                s_styMsg.alignment = TextAnchor.MiddleLeft;
                s_styMsg.normal.textColor = new Color(0.82f, 0.84f, 0.88f, 1f);
            }
            if (s_styBtn == null)
            {
                // GUI.skin is only usable inside OnGUI, which is where EnsureTheme runs; the
                // button style copies the skin's button and then changes its size and alignment.
                s_styBtn = new GUIStyle(GUI.skin != null && GUI.skin.button != null ? GUI.skin.button : new GUIStyle());
                s_styBtn.fontSize = 14;
                s_styBtn.alignment = TextAnchor.MiddleCenter;
            }
        }

        private static void RebuildSolid(ref Texture2D t, Color c)
        {
            // Textures are created lazily and hidden from saving and unloading, so the same 2x2
            // texture is reused across scenes.
            if (t == null)
            {
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                t.hideFlags = HideFlags.HideAndDontSave;
            }
            var px = new Color[4];
            for (int i = 0; i < 4; ++i) px[i] = c;
            t.SetPixels(px);
            t.Apply();
        }
    }
}
