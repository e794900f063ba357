/*
 * Shows a dimmed modal card over the game that collects two scores of up to two digits each and
 * reports the outcome as a SCORE_RESULT message through DartNet. Show stores the request in shared
 * static state and creates a persistent host object if needed. OnGUI, or RenderOverlay when
 * another menu draws it, renders the card and score fields each frame. Update handles Tab, Enter
 * and Escape. Submitting or cancelling sends one message and then calls Dismiss, which restores
 * the saved cursor state and unblocks game input.
 */
using System;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Unity runs lower execution orders first, so this Update reads Enter and Escape and resets
    /// the input axes before most other scripts' Update in the same frame.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(-30000)]
    internal sealed class DartScorePrompt : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// True from OnPromptBecameActive until OnPromptBecameInactive, so other code can test it
        /// before reading game input.
        /// </summary>
        public static bool IsOpen { get; private set; }

        // ---- prompt identity / state ----
        private struct Prompt
        {
            public string Id;
            public string Mode;   // "submit" or "forfeit"
            public string Title;
            public string Hint;
            public string LabelA;
            public string LabelB;
            public string ValueA;
            public string ValueB;
        }

        private static DartScorePrompt s_instance;
        /// <summary>
        /// Null when no prompt is showing. Update and DrawFromMenu both return early on null, so
        /// clearing this value stops all drawing and key handling.
        /// </summary>
        private static Prompt? s_current;

        // ---- layout ----
        private const float CardW = 520f;
        private const float Pad = 16f;
        private const float BtnH = 36f;
        private const float TextSize = 16f;
        private const float TitleSize = 20f;
        private const float FieldH = 32f;

        // ---- solid textures (built lazily; theme-aware rebuild if user changes theme) ----
        private static Texture2D s_dim;
        private static Texture2D s_card;
        private static Texture2D s_field;
        private static Texture2D s_fieldFocus;
        private static Texture2D s_white;
        private static Texture2D s_border;

        // ---- styles ----
        private static GUIStyle s_styTitle;
        private static GUIStyle s_styText;
        private static GUIStyle s_styLabel;
        private static GUIStyle s_styField;
        private static GUIStyle s_styBtn;

        /// <summary>
        /// Scratch buffer shared by BuildSolid and RebuildSolid for every 2x2 texture, so a rebuild
        /// creates no new array.
        /// </summary>
        private static readonly Color[] s_pixBuf2x2 = new Color[4];
        /// <summary>
        /// Stays true while a saved cursor state is waiting to be restored. A second Show before
        /// Dismiss therefore keeps the first saved state and does not save the forced visible,
        /// unlocked cursor.
        /// </summary>
        private bool _cursorSaved;
        private bool _savedCursorVisible;
        private CursorLockMode _savedCursorLock;

        // ---- input state (two score fields + Cancel/Submit; row order = enum order) ----
        private static string s_inputA = "";
        private static string s_inputB = "";
        private enum Focus { FieldA = 0, FieldB = 1, Cancel = 2, Submit = 3 }
        /// <summary>
        /// Index into the Focus order. It only chooses which field or button is highlighted. Enter
        /// and Escape act the same whichever one is highlighted.
        /// </summary>
        private int _focus;            // current Focus value as index
        private bool _navLatched;

        // true once Enter/Esc has been handled for the current prompt
        private bool _activated;

        // cached theme tints so we know when to rebuild the tiny dim/card/field textures
        private static Color s_lastCard, s_lastField, s_lastFieldFocus;
        private static bool s_themeInit;

        private static MethodInfo s_resetInputAxes;
        /// <summary>
        /// Makes the reflective lookup of ResetInputAxes run once, even when it finds nothing.
        /// </summary>
        private static bool s_resetInputAxesProbed;

        /// <summary>
        /// Records whether this prompt blocked game input, so Restore unblocks only what was
        /// blocked here.
        /// </summary>
        private bool _didBlockGameInput;

        // ---- public API ----
        public static void Show(string id, string mode, string title, string hint,
                                string labelA, string labelB,
                                string valueA, string valueB)
        {
            // An empty id is ignored, because Dismiss matches prompts by id.
            if (string.IsNullOrEmpty(id)) return;
            // Null arguments get defaults. A null mode counts as a plain submit, and null labels
            // get the standard score captions.
            Prompt n = new Prompt
            {
                Id = id,
                Mode = mode ?? "submit",
                Title = title ?? "",
                Hint = hint ?? "",
                LabelA = labelA ?? "Your score",
                LabelB = labelB ?? "Opponent score",
                ValueA = valueA ?? "",
                ValueB = valueB ?? ""
            };

            EnsureHost();
            // A second Show replaces the current prompt without sending any result for the old
            // one, and the typed text resets to the new initial values.
            s_current = n;
            s_inputA = n.ValueA;
            s_inputB = n.ValueB;
            if (s_instance != null) s_instance.OnPromptBecameActive();
        }

        public static void Dismiss(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Ignores a stale or foreign id, so dismissing an old prompt cannot close a newer one.
            if (s_current == null || s_current.Value.Id != id) return;
            s_current = null;
            if (s_instance != null) s_instance.OnPromptBecameInactive();
        }

        // ---- ensure host exists ----
        // The first Show() creates the host GameObject; DontDestroyOnLoad keeps it and its
        // OnGUI loop alive across scene loads.
        public static void EnsureHost()
        {
            if (s_instance != null) return;
            // Awake runs inside AddComponent and already sets s_instance. The assignment on the
            // next line stores the same component again.
            GameObject go = new GameObject("DART.ScorePrompt");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_instance = go.AddComponent<DartScorePrompt>();
        }
        // ---- lifecycle ----
        private void Awake()
        {
            // Covers the case where the component is added by some other path, so Show, Dismiss
            // and RenderOverlay always reach the live instance.
            s_instance = this;
        }

        // When KeybindPanel is up, skip so the prompt does not stack on top of rebinding.
        private void OnGUI()
        {
            if (KeybindPanel.IsOpen) return;
            DrawFromMenu();
        }
        /// <summary>
        /// Lets other menu code draw the prompt inside its own OnGUI pass. Exceptions are swallowed
        /// so a drawing failure here cannot break the caller's menu.
        /// </summary>
        internal static void RenderOverlay()
        {
            try { s_instance?.DrawFromMenu(); } catch { }
        }

        private void OnPromptBecameActive()
        {
            IsOpen = true;
            // Highlighting always starts on the first score field for each new prompt.
            _focus = (int)Focus.FieldA;
            _navLatched = false;
            _activated = false;
            if (!_cursorSaved)
            {
                _savedCursorVisible = Cursor.visible;
                _savedCursorLock = Cursor.lockState;
                _cursorSaved = true;
            }
            // The cursor is forced visible and unlocked so the fields and buttons can be clicked.
            // The original state goes back in OnPromptBecameInactive.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            DisableGameInputDevices();
        }

        private void OnPromptBecameInactive()
        {
            IsOpen = false;
            if (_cursorSaved)
            {
                Cursor.visible = _savedCursorVisible;
                Cursor.lockState = _savedCursorLock;
                _cursorSaved = false;
            }
            RestoreGameInputDevices();
        }

        private void Update()
        {
            if (s_current == null) return;
            Prompt p = s_current.Value;

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // score fields first, then Cancel, then Submit
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // Adding 3 modulo 4 steps backwards. Example: Shift+Tab from FieldA gives (0+3)%4
                // = 3, so the highlight wraps to Submit. Tab from Submit gives (3+1)%4 = 0, back
                // to FieldA.
                _focus = (_focus + (shift ? 3 : 1)) % 4;
                _navLatched = true;
            }


            
            if (!_activated)
            {
                // Enter submits whatever the fields hold, wherever the highlight is. DoSubmit then
                // dismisses the prompt, so the next Update returns early.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    _activated = true;
                    DoSubmit(p);
                }
                else if (Input.GetKeyDown(KeyCode.Escape))
                {
                    _activated = true;
                    DoCancel(p);
                }
            }
            // Runs every frame while a prompt is showing, so axis input held from gameplay reads
            // as zero for the rest of that frame.
            ResetInputAxesReflected();
        }

        // ---- theme-aware solid textures ----
        internal static void EnsureTheme()
        {
            // The colours come from KeybindPanel on every draw, which lets the card follow a theme
            // change while it is open.
            Color card = KeybindPanel.PanelBgColor();
            Color field = KeybindPanel.SubCardColor();
            Color fieldFocus = KeybindPanel.AccentColor();
            Color hair = KeybindPanel.HairlineColor();

            // Dim, white and border are built only once. Only card, field and focus are compared
            // with the cached colours and rebuilt.
            if (s_dim == null) s_dim = BuildSolid(2, 2, new Color(0f, 0f, 0f, 0.70f));
            if (s_white == null) s_white = BuildSolid(2, 2, Color.white);
            if (s_border == null) s_border = BuildSolid(2, 2, hair);

            if (!s_themeInit)
            {
                s_card = BuildSolid(2, 2, card);
                s_field = BuildSolid(2, 2, field);
                s_fieldFocus = BuildSolid(2, 2, fieldFocus);
                s_lastCard = card; s_lastField = field; s_lastFieldFocus = fieldFocus;
                s_themeInit = true;
            }
            else
            {
                // RebuildSolid rewrites the existing texture in place instead of creating a new
                // one for each theme change.
                if (s_card == null || card != s_lastCard) { RebuildSolid(ref s_card, card); s_lastCard = card; }
                if (s_field == null || field != s_lastField) { RebuildSolid(ref s_field, field); s_lastField = field; }
                if (s_fieldFocus == null || fieldFocus != s_lastFieldFocus) { RebuildSolid(ref s_fieldFocus, fieldFocus); s_lastFieldFocus = fieldFocus; }
            }

            if (s_styTitle == null)
            {
                s_styTitle = new GUIStyle();
                s_styTitle.fontSize = (int)TitleSize;
                s_styTitle.alignment = TextAnchor.MiddleLeft;
                s_styTitle.normal.textColor = new Color(0.96f, 0.97f, 0.98f, 1f);
                TrySetRichText(s_styTitle, true);
            }
            if (s_styText == null)
            {
                s_styText = new GUIStyle();
                s_styText.fontSize = (int)TextSize;
                s_styText.alignment = TextAnchor.UpperLeft;
                s_styText.normal.textColor = new Color(0.749f, 0.769f, 0.792f, 1f);
                TrySetWordWrap(s_styText, true);
                TrySetRichText(s_styText, true);
            }
            if (s_styLabel == null)
            {
                s_styLabel = new GUIStyle();
                s_styLabel.fontSize = 14;
                s_styLabel.alignment = TextAnchor.MiddleLeft;
                s_styLabel.normal.textColor = new Color(0.71f, 0.74f, 0.78f, 1f);
                TrySetRichText(s_styLabel, true);
            }
            if (s_styField == null)
            {
                // Copies the skin's text field style when a skin exists. EnsureTheme is only
                // reached from DrawFromMenu during a GUI pass, where GUI.skin is available.
                s_styField = new GUIStyle(GUI.skin != null && GUI.skin.textField != null ? GUI.skin.textField : new GUIStyle());
                s_styField.fontSize = 18;
                s_styField.alignment = TextAnchor.MiddleLeft;
                s_styField.normal.textColor = new Color(0.96f, 0.97f, 0.98f, 1f);
            }
            if (s_styBtn == null)
            {
                // start from engine style; text colour is set per button when drawn
                s_styBtn = new GUIStyle(GUI.skin != null && GUI.skin.button != null ? GUI.skin.button : new GUIStyle());
                s_styBtn.fontSize = 16;
            }
        }

        public void DrawFromMenu()
        {
            // Both OnGUI and RenderOverlay reach this method, so it must cope with being called
            // with no prompt, which it does by drawing nothing.
            if (s_current == null) return;
            EnsureTheme();
            Prompt p = s_current.Value;

            // card height auto-sizes - title, hint lines, score rows, buttons.
                        string hintText = p.Hint == null ? "" : p.Hint.Replace("~n~", "\n");
            string[] hintLines = (hintText.Length == 0) ? new string[] { "" } : hintText.Split('\n');
            float hintH = 22f;
            // Example: a hint with two lines gives 22*2+4 = 48. An empty hint adds no height at
            // all.
            float hintBlockH = (hintText.Length == 0) ? 0f : (hintH * hintLines.Length) + 4f;

            float titleH = TitleSize + 8f;
            float fieldBlock = 100f; // two stacked score fields
            float okH = BtnH;
            // With an empty hint this is 16+28+6+0+6+100+8+36+16 = 216 pixels. A two-line hint
            // makes it 264.
            float cardH = Pad + titleH + 6f + hintBlockH + 6f + fieldBlock + 8f + okH + Pad;

            float cx = (Screen.width - CardW) * 0.5f;
            // The free vertical space is split 38/62, which places the card a little above the
            // screen centre.
            float cy = (Screen.height - cardH) * 0.38f;

            // dim the whole screen
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), s_dim, ScaleMode.StretchToFill, true);
            GUI.DrawTexture(new Rect(cx, cy, CardW, cardH), s_card, ScaleMode.StretchToFill, true);
            DrawBorder(new Rect(cx, cy, CardW, cardH));

            float y = cy + Pad;
            // title
            GUI.Label(new Rect(cx + Pad, y, CardW - 2f * Pad, titleH), p.Title ?? "", s_styTitle);
            y += titleH + 6f;

            // hints (multi-line body)
            if (hintBlockH > 0f)
            {
                for (int i = 0; i < hintLines.Length; i++)
                {
                    GUI.Label(new Rect(cx + Pad, y + i * hintH, CardW - 2f * Pad, hintH), hintLines[i], s_styText);
                }
                y += hintBlockH + 6f;
            }

            // LabelA / LabelB stack above each field (focus-ringed)
            GUI.Label(new Rect(cx + Pad, y, CardW - 2f * Pad, 16f), p.LabelA ?? "Your score", s_styLabel);
            y += 18f;

            Rect ra = new Rect(cx + Pad, y, CardW - 2f * Pad, FieldH);
            GUI.DrawTexture(ra, (_focus == (int)Focus.FieldA) ? s_fieldFocus : s_field, ScaleMode.StretchToFill, true);
            DrawBorder(ra);
            Color prevContent = GUI.contentColor;
            GUI.contentColor = new Color(0.96f, 0.97f, 0.98f, 1f);
            // FilterDigits runs on every frame's result, so typed or pasted letters disappear at
            // once and the field never holds more than two digits.
            s_inputA = FilterDigits(GUI.TextField(ra, s_inputA ?? ""));
            y += FieldH + 8f;

            GUI.Label(new Rect(cx + Pad, y, CardW - 2f * Pad, 16f), p.LabelB ?? "Opponent score", s_styLabel);
            y += 18f;

            Rect rb = new Rect(cx + Pad, y, CardW - 2f * Pad, FieldH);
            GUI.DrawTexture(rb, (_focus == (int)Focus.FieldB) ? s_fieldFocus : s_field, ScaleMode.StretchToFill, true);
            DrawBorder(rb);
            s_inputB = FilterDigits(GUI.TextField(rb, s_inputB ?? ""));
            // The content colour is restored only after both fields, so both draw in the same
            // light text colour.
            GUI.contentColor = prevContent;
            y += FieldH + 12f;

            // buttons
            float buttonW = (CardW - 2f * Pad - Pad) * 0.5f;
            Rect rCancel = new Rect(cx + Pad, y, buttonW, BtnH);
            Rect rSubmit = new Rect(cx + Pad + buttonW + Pad, y, buttonW, BtnH);

            // button focus outline
            bool focusCancel = _focus == (int)Focus.Cancel;
            bool focusSubmit = _focus == (int)Focus.Submit;
            // The outline is drawn before the buttons and just outside their rectangles, so the
            // buttons never cover it.
            if (focusCancel) DrawFocusOutline(rCancel);
            else if (focusSubmit) DrawFocusOutline(rSubmit);

            if (DrawFlatButton(rCancel, "Cancel", false)) DoCancel(p);
            if (DrawFlatButton(rSubmit, p.Mode == "forfeit" ? "Submit Forfeit" : "Submit", true)) DoSubmit(p);
            _navLatched = false;
        }

        internal static bool DrawFlatButton(Rect r, string label, bool primary)
        {
            // The primary Submit button uses the accent colour with black text. Cancel uses the
            // field colour with white text.
            Texture background = primary ? s_fieldFocus : s_field;
            GUI.DrawTexture(r, background, ScaleMode.StretchToFill, true);
            DrawBorder(r);
            s_styBtn.normal.textColor = primary ? Color.black : Color.white;
            s_styBtn.alignment = TextAnchor.MiddleCenter;

            Color prevBgColor = GUI.backgroundColor;
            // A fully transparent background colour stops the skin's button artwork from showing
            // over the flat texture drawn just before.
            GUI.backgroundColor = new Color(0f, 0f, 0f, 0f);
            // GUI.Button returns true on the GUI pass in which the click is released.
            bool pressed = GUI.Button(r, label, s_styBtn);
            GUI.backgroundColor = prevBgColor;
            return pressed;
        }

        // ---- tiny reflection helpers (Unity version mix) ----
        internal static void TrySetRichText(GUIStyle s, bool v)
        {
            try
            {
                Type t = typeof(GUIStyle);
                // Tries the private backing field first and falls back to the property's setter.
                // Any reflection failure leaves the style unchanged.
                FieldInfo f = t.GetField("m_RichText", BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null) { f.SetValue(s, v); return; }
                PropertyInfo p = t.GetProperty("richText");
                if (p != null && p.GetSetMethod(true) != null) p.GetSetMethod(true).Invoke(s, new object[] { v });
            }
            catch { }
        }

        internal static void TrySetWordWrap(GUIStyle s, bool v)
        {
            try
            {
                Type t = typeof(GUIStyle);
                FieldInfo f = t.GetField("m_WordWrap", BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null) { f.SetValue(s, v); return; }
                PropertyInfo p = t.GetProperty("wordWrap");
                if (p != null && p.GetSetMethod(true) != null) p.GetSetMethod(true).Invoke(s, new object[] { v });
            }
            catch { }
        }

        internal static Texture2D BuildSolid(int w, int h, Color c)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // HideAndDontSave keeps the texture out of the scene and out of unused-asset cleanup,
            // so it lasts as long as the host object does.
            t.hideFlags = HideFlags.HideAndDontSave;
            if (w == 2 && h == 2)
            {
                s_pixBuf2x2[0] = c;
                s_pixBuf2x2[1] = c;
                s_pixBuf2x2[2] = c;
                s_pixBuf2x2[3] = c;
                // SetPixels copies the colours into the texture, so the shared buffer can be
                // reused for the next texture at once.
                t.SetPixels(s_pixBuf2x2);
            }
            else
            {
                Color[] px = new Color[w * h];
                for (int i = 0; i < px.Length; i++) px[i] = c;
                t.SetPixels(px);
            }
            // Apply uploads the pixels to the GPU. Without it the texture would not show the new
            // colour.
            t.Apply();
            return t;
        }

        internal static void RebuildSolid(ref Texture2D tex, Color c)
        {
            if (tex == null)
            {
                tex = BuildSolid(2, 2, c);
                return;
            }
            s_pixBuf2x2[0] = c;
            s_pixBuf2x2[1] = c;
            s_pixBuf2x2[2] = c;
            s_pixBuf2x2[3] = c;
            tex.SetPixels(s_pixBuf2x2);
            tex.Apply();
        }

        // ---- tiny 1px solid tinted outline (shared/background) ----
        private static void DrawBorder(Rect r)
        {
            if (s_border == null) return;
            // Four 1-pixel strips along the inside edges of the rectangle.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1f), s_border);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 1f, r.width, 1f), s_border);
            GUI.DrawTexture(new Rect(r.x, r.y, 1f, r.height), s_border);
            GUI.DrawTexture(new Rect(r.xMax - 1f, r.y, 1f, r.height), s_border);
        }

        private static string FilterDigits(string s)
        {
            // Always returns a non-null string, so the fields can never hold null.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            // Stops after two digits and skips anything else. Example: "1a234" becomes "12".
            for (int i = 0; i < s.Length && sb.Length < 2; i++)
            {
                char c = s[i];
                if (c >= '0' && c <= '9') sb.Append(c);
            }
            return sb.ToString();
        }

        private static void DrawFocusOutline(Rect r)
        {
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.95f);
            // Four 2-pixel strips just outside the rectangle, drawn at 95% opacity.
            GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, 2f), s_white);
            GUI.DrawTexture(new Rect(r.x - 2f, r.y + r.height, r.width + 4f, 2f), s_white);
            GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, 2f, r.height + 4f), s_white);
            GUI.DrawTexture(new Rect(r.x + r.width, r.y - 2f, 2f, r.height + 4f), s_white);
            GUI.color = prev;
        }

        private void DoSubmit(Prompt p)
        {
            int sA = 0; int sB = 0;
            // Empty text fails to parse and leaves 0. The filter limits each score to the range 0
            // to 99.
            int.TryParse(s_inputA ?? "", out sA);
            int.TryParse(s_inputB ?? "", out sB);
            try
            {
                // Example message: SCORE_RESULT id=x mode=forfeit action=submit a=3 b=12.
                DartNet.Notify("SCORE_RESULT id=" + p.Id + " mode=" + p.Mode +
                                  " action=submit a=" + sA + " b=" + sB);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DART.ScorePrompt] submit: " + ex);
            }
            // Dismiss runs even when Notify throws, so a failed send still closes the prompt and
            // restores input.
            Dismiss(p.Id);
        }

        private void DoCancel(Prompt p)
        {
            try
            {
                DartNet.Notify("SCORE_RESULT id=" + p.Id + " mode=" + p.Mode + " action=cancel");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DART.ScorePrompt] cancel: " + ex);
            }
            Dismiss(p.Id);
        }

        private static void ResetInputAxesReflected()
        {
            if (!s_resetInputAxesProbed)
            {
                s_resetInputAxesProbed = true;
                // Looked up by reflection and invoked only when found. When it is missing, this
                // step does nothing.
                s_resetInputAxes = typeof(Input).GetMethod("ResetInputAxes",
                    BindingFlags.Public | BindingFlags.Static);
            }
            if (s_resetInputAxes != null)
            {
                try { s_resetInputAxes.Invoke(null, null); } catch { }
            }
        }

        private void DisableGameInputDevices()
        {
            // Cleared first, so a failed or skipped block leaves nothing for
            // RestoreGameInputDevices to undo.
            _didBlockGameInput = false;
            try
            {
                StellarInputSystem input = StellarManager.Instance != null ? StellarManager.Instance.InputSystem : null;
                // With no manager or input system there is nothing to block, and the flag stays
                // false.
                if (input == null) return;
                // gameplay inputs receive no commands while this prompt is open.
                input.BlockInput();
                _didBlockGameInput = true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DART.ScorePrompt] BlockInput: " + ex);
            }
        }

        private void RestoreGameInputDevices()
        {
            if (!_didBlockGameInput) return;
            try
            {
                StellarInputSystem input = StellarManager.Instance != null ? StellarManager.Instance.InputSystem : null;
                if (input != null) input.UnblockInput();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DART.ScorePrompt] UnblockInput: " + ex);
            }
            finally
            {
                // Cleared even when UnblockInput throws, so a later dismissal never tries to
                // unblock a second time.
                _didBlockGameInput = false;
            }
        }
    }
}
