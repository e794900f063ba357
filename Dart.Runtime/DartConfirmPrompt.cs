/*
 * Keeps a queue of confirmation prompts keyed by id, shows one at a time as a dimmed full-screen
 * card drawn with IMGUI, and reports the chosen button through DartNet.Notify before closing it.
 * The static Show and Dismiss calls edit the shared s_current and s_pending state. The single
 * hosted component created by EnsureHost promotes the next pending prompt from Update, but holds
 * it back while DartBridge reports a stage loaded. While a prompt is active, the cursor is saved
 * and freed and game input is blocked; both are restored when it closes. DartContextGate enables
 * the menu components only while KeybindPanel is open.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// The very low execution order makes this Update run before ordinary scripts each frame, so
    /// the input it reads, and then resets through ResetInputAxes, is handled early in the frame.
    /// </summary>
    [DefaultExecutionOrder(-30000)]
    internal sealed class DartConfirmPrompt : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake, which also runs inside EnsureHost's AddComponent. While it is null,
        /// prompts still queue but nothing promotes them or restores the cursor.
        /// </summary>
        private static DartConfirmPrompt s_instance;
        // Single active prompt + FIFO of pending.
        private struct Prompt { public string Id, Kind, Text, BtnA, BtnB; public string[] Btns; }
        /// <summary>
        /// Prompts wait here in arrival order; ShowImpl replaces entries in place, so an id occurs
        /// at most once across the queue and s_current.
        /// </summary>
        private static readonly Queue<Prompt> s_pending = new Queue<Prompt>();
        /// <summary>
        /// Null means no prompt is on screen; Update and DrawFromMenu both do nothing visible until
        /// TryActivateNext fills it.
        /// </summary>
        private static Prompt? s_current;

        /// <summary>
        /// True from OnPromptBecameActive until OnPromptBecameInactive, so it matches the periods
        /// when the cursor is freed and game input is blocked.
        /// </summary>
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// Two-button form: an empty btnB gives a single-button prompt, and the answer is reported
        /// as choice A or B.
        /// </summary>
        public static void Show(string id, string kind, string text, string btnA, string btnB)
        {
            // Ids are how prompts are replaced and dismissed, so a prompt without one is ignored.
            if (string.IsNullOrEmpty(id)) return;
            // Auto-accept joinas prompts when both sides are linked.
            if (!string.IsNullOrEmpty(kind) && kind == "joinas" && !string.IsNullOrEmpty(btnB) &&
                DartNet.Instance != null && DartNet.Instance.IsLinked && DartNet.Instance.OpponentLinked)
            {
                Debug.Log("[DartConfirmPrompt] auto-confirm joinas via steam-id binding id=" + id);
                // The joinas shortcut answers A at once and queues nothing, so no card appears
                // even if the notify call throws.
                try { DartNet.Notify("AUTOPOINT_RESPONSE id=" + id + " choice=A"); } catch { }
                return;
            }
            // Null strings become empty and BtnA defaults to OK. A null Btns array is what marks
            // this two-button form everywhere else in the class.
            ShowImpl(new Prompt { Id = id, Kind = kind ?? "", Text = text ?? "", BtnA = btnA ?? "OK", BtnB = btnB ?? "", Btns = null });
        }
        // Multi-button: N buttons in a grid.
        // The user's choice is reported as PROMPT_RESPONSE choice=N.
        public static void Show(string id, string kind, string text, string[] buttons)
        {
            if (string.IsNullOrEmpty(id)) return;
            // A null or empty array becomes a single OK button, so there is always at least one
            // cell; DrawFromMenu's clamp to btnCount - 1 depends on that.
            if (buttons == null || buttons.Length == 0) buttons = new[] { "OK" };
            ShowImpl(new Prompt { Id = id, Kind = kind ?? "", Text = text ?? "", BtnA = "", BtnB = "", Btns = buttons });
        }
        private static void ShowImpl(Prompt p)
        {
            string id = p.Id;
            // Re-showing the visible id swaps its content in place without touching focus, the
            // latch, or the saved cursor, so the card just redraws.
            if (s_current.HasValue && s_current.Value.Id == id)
            {
                s_current = p;
                return;
            }
            if (s_pending.Count > 0)
            {
                // The rebuild puts the new prompt where the first matching id stood, keeping queue
                // order. For example, pending x, y, z followed by Show(y) gives x, y', z.
                var rebuilt = new Queue<Prompt>();
                bool replaced = false;
                foreach (var prompt in s_pending)
                {
                    if (!replaced && prompt.Id == id)
                    {
                        rebuilt.Enqueue(p);
                        replaced = true;
                        continue;
                    }
                    rebuilt.Enqueue(prompt);
                }
                s_pending.Clear();
                foreach (var prompt in rebuilt) s_pending.Enqueue(prompt);
                // A replaced entry must not also be enqueued at the back, or the id would appear
                // twice.
                if (replaced)
                {
                    if (s_instance != null) s_instance.TryActivateNext();
                    return;
                }
            }
            s_pending.Enqueue(p);
            if (s_instance != null) s_instance.TryActivateNext();
        }
        public static void Dismiss(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Every pending entry with this id is removed. Cursor and input are restored and the
            // next prompt promoted only when the removed prompt was the one on screen.
            bool wasCurrent = s_current.HasValue && s_current.Value.Id == id;
            if (wasCurrent) s_current = null;
            if (s_pending.Count > 0)
            {
                var rebuilt = new Queue<Prompt>();
                foreach (var p in s_pending)
                {
                    if (p.Id != id) rebuilt.Enqueue(p);
                }
                s_pending.Clear();
                foreach (var p in rebuilt) s_pending.Enqueue(p);
            }
            if (wasCurrent && s_instance != null)
            {
                s_instance.OnPromptBecameInactive();
                s_instance.TryActivateNext();
            }
        }

        /// <summary>
        /// Must run once before prompts can appear. DontDestroyOnLoad keeps the host, and therefore
        /// the queue's driver, alive across scene loads.
        /// </summary>
        public static void EnsureHost()
        {
            if (s_instance != null) return;
            var go = new GameObject("DART.ConfirmPrompt");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_instance = go.AddComponent<DartConfirmPrompt>();
        }

        private void Awake() { s_instance = this; }

        private void OnGUI()
        {
            // While KeybindPanel is open this pass draws nothing; RenderOverlay is the other entry
            // point, and it swallows any drawing exception.
            if (KeybindPanel.IsOpen) return;
            DrawFromMenu();
        }

        internal static void RenderOverlay()
        {
            try { s_instance?.DrawFromMenu(); } catch { }
        }

        private const float CardW = 600f;
        private const float Pad = 14f;
        private const float BtnH = 36f;
        private const float TextSize = 16f;
        private const float TitleSize = 18f;

        /// <summary>
        /// Shared lazily built textures; EnsureTheme creates or rebuilds them before each draw.
        /// </summary>
        private static Texture2D s_dim;
        private static Texture2D s_card;
        private static Texture2D s_border;
        private static Texture2D s_btnPrim;
        private static Texture2D s_btnSec;
        private static Texture2D s_white;

        private static GUIStyle s_styText;
        private static GUIStyle s_styBtnA;
        private static GUIStyle s_styBtnB;

        /// <summary>
        /// _cursorSaved guards the saved cursor pair, so the state from before the first prompt is
        /// what gets restored.
        /// </summary>
        private bool _cursorSaved;
        private bool _savedCursorVisible;
        private CursorLockMode _savedCursorLock;
        /// <summary>
        /// 0 to btnCount - 1 selects a button; the value btnCount selects the close button.
        /// </summary>
        private int _focus;
        /// <summary>
        /// Holds one focus step per press, so a held key or stick does not spin the focus every
        /// frame.
        /// </summary>
        private bool _navLatched;
        /// <summary>
        /// Allows a single keyboard or gamepad activation per prompt; cleared when the next prompt
        /// becomes active.
        /// </summary>
        private bool _activated;

        private void OnPromptBecameActive()
        {
            IsOpen = true;
            _focus = 0;
            _navLatched = false;
            _activated = false;
            // Saving only when nothing is saved means a repeated activation cannot overwrite the
            // original cursor state with the overlay's own unlocked one.
            if (!_cursorSaved)
            {
                _savedCursorVisible = Cursor.visible;
                _savedCursorLock = Cursor.lockState;
                _cursorSaved = true;
            }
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

        private void TryActivateNext()
        {
            if (s_current.HasValue) return;
            if (s_pending.Count == 0) return;
            // While a stage is loaded the prompt stays queued; Update retries every frame. If the
            // check throws, activation goes ahead.
            try { if (DartBridge.IsStageLoaded()) return; } catch { } // stage in progress — defer
            s_current = s_pending.Dequeue();
            OnPromptBecameActive();
        }

        private void Update()
        {
            // This per-frame poll is what finally shows prompts that were deferred or queued
            // before a host existed.
            if (!s_current.HasValue) { TryActivateNext(); return; }
            var cur = s_current.Value;

            // Edge: A = Enter / keypad-enter / Space / controller button 0. ✕
            // = Esc / controller button 1.
            // D-pad/stick left-right cycles focus across the buttons and ✕.
            bool navLeft = Input.GetKey(KeyCode.LeftArrow)  || Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.JoystickButton14);
            bool navRight = Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.JoystickButton15);
            float navAxis = 0f;
            try { navAxis = Input.GetAxisRaw("Horizontal"); } catch { }
            // A stick pushed past half travel counts like an arrow key. If the axis lookup throws,
            // navAxis stays 0 and only keys navigate.
            if (!navLeft  && navAxis < -0.5f) navLeft  = true;
            if (!navRight && navAxis >  0.5f) navRight = true;
            int btnCount = cur.Btns != null ? cur.Btns.Length : (string.IsNullOrEmpty(cur.BtnB) ? 1 : 2);
            // The close button is the extra slot after the buttons, so focus cycles over btnCount
            // + 1 positions.
            int menuIndex = btnCount;
            int gridSize = btnCount;
            if (navLeft || navRight)
            {
                if (!_navLatched)
                {
                    // With two buttons, right from slot 2 gives (2+1)%3 = 0, and left from 0 gives
                    // (0+2)%3 = 2, the close button. Adding gridSize instead of subtracting 1
                    // keeps the modulo operand non-negative.
                    if (navRight) _focus = (_focus + 1) % (gridSize + 1);
                    else          _focus = (_focus + gridSize) % (gridSize + 1);
                    _navLatched = true;
                }
            }
            else _navLatched = false;

            if (!_activated)
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) ||
                    Input.GetKeyDown(KeyCode.Space)  || Input.GetKeyDown(KeyCode.JoystickButton0))
                {
                    _activated = true;
                    // The close slot dismisses without notifying the service. Multi-button prompts
                    // report the focused index, and two-button prompts map slot 0 to A and
                    // anything else to B.
                    if (_focus == menuIndex) DismissLocal(cur.Id);
                    else if (cur.Btns != null) RespondIndex(cur.Id, _focus);
                    else if (_focus == 0) Respond(cur.Id, "A");
                    else Respond(cur.Id, "B");
                }
                else if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton1))
                {
                    // Escape and gamepad button 1 always dismiss locally, whatever has focus.
                    _activated = true;
                    DismissLocal(cur.Id);
                }
            }
            // Runs every frame while a prompt is current, clearing the key and axis state this
            // method just read.
            ResetInputAxesReflected();
        }

        private static void EnsureTheme()
        {
            // Colours are re-read on every call, and the card and button textures are rebuilt each
            // time so they follow theme changes. The dim, border and white textures and the styles
            // are built only once.
            Color bg     = KeybindPanel.PanelBgColor();
            Color sub    = KeybindPanel.SubCardColor();
            Color accent = KeybindPanel.AccentColor();
            Color border = KeybindPanel.HairlineColor();

            if (s_dim == null)
            {
                s_dim = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The full-screen dim is black at 70 percent opacity.
                var px = new Color[4]; for (int i = 0; i < 4; i++) px[i] = new Color(0, 0, 0, 0.7f);
                s_dim.SetPixels(px); s_dim.Apply();
            }
            RebuildSolid(ref s_card, bg);
            RebuildSolid(ref s_btnPrim, accent);
            RebuildSolid(ref s_btnSec, sub);
            if (s_border == null) s_border = BuildSolid(2, 2, border);
            if (s_white == null)
            {
                s_white = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                var px = new Color[4]; for (int i = 0; i < 4; i++) px[i] = Color.white;
                s_white.SetPixels(px); s_white.Apply();
            }
            if (s_styText == null)
            {
                s_styText = new GUIStyle { fontSize = (int)TextSize, alignment = TextAnchor.UpperLeft };
                s_styText.normal.textColor = new Color(0.859f, 0.871f, 0.882f, 1f);
            }
            if (s_styBtnA == null)
            {
                // Buttons start from the current skin's button style when one exists; FlatButton
                // later overwrites the text colour and alignment.
                s_styBtnA = new GUIStyle(GUI.skin != null && GUI.skin.button != null ? GUI.skin.button : new GUIStyle());
                s_styBtnA.fontSize = (int)TextSize;
            }
            if (s_styBtnB == null)
            {
                s_styBtnB = new GUIStyle(GUI.skin != null && GUI.skin.button != null ? GUI.skin.button : new GUIStyle());
                s_styBtnB.fontSize = (int)TextSize;
            }
        }

        public void DrawFromMenu()
        {
            if (!s_current.HasValue) return;
            EnsureTheme();
            var r = s_current.Value;
            int btnCount = r.Btns != null ? r.Btns.Length : (string.IsNullOrEmpty(r.BtnB) ? 1 : 2);

            // A literal ~n~ in the text is a line break. Each line gets a 22 px row, and the block
            // is at least one button high; three lines give 66.
            string text = r.Text == null ? "" : r.Text.Replace("~n~", "\n");
            var lines = text.Length == 0 ? new[] { "" } : text.Split('\n');
            float lineH = 22f;
            float contentH = lineH * lines.Length;
            if (contentH < BtnH) contentH = BtnH;

            // Lay out the buttons as a 2-wide grid.
            int cols = btnCount <= 1 ? 1 : 2;
            // Ceiling division: five buttons in two columns give three rows, a block height of
            // 3*36 + 2*6 = 120, and a card height of 14 + contentH + 14 + 120 + 14.
            int rows = (btnCount + cols - 1) / cols;
            float rowGap = 6f;
            float btnsBlockH = rows * BtnH + Mathf.Max(0, rows - 1) * rowGap;
            float cardH = Pad + contentH + Pad + btnsBlockH + Pad;
            // Equals CardW minus both pads: 600 - 28 = 536.
            float textW = 536f;
            float x = (Screen.width  - CardW) * 0.5f;
            float y = (Screen.height - cardH) * 0.4f;  // sit higher than dead center

            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), s_dim);
            GUI.DrawTexture(new Rect(x, y, CardW, cardH), s_card);
            DrawBorder(new Rect(x, y, CardW, cardH));

            for (int i = 0; i < lines.Length; i++)
                GUI.Label(new Rect(x + Pad, y + Pad + i * lineH, textW, lineH), lines[i], s_styText);

            float btnsY = y + Pad + contentH + Pad;
            Color prevBg = GUI.backgroundColor;

            const float dismissW = 28f;
            // A 28 px square in the top-right corner, inset by Pad from the right and 7 px from
            // the top, so it overlaps the first text row's area.
            var dismissRect = new Rect(x + CardW - Pad - dismissW, y + 7f, dismissW, dismissW);

            var btnRects = new Rect[btnCount];
            float contentX0 = x + Pad;
            float contentW0 = CardW - Pad * 2;
            float gap = Pad;
            // With two columns each cell is (572 - 14) / 2 = 279 px wide; a single button spans
            // the full 572.
            float cellW = cols == 1 ? contentW0 : (contentW0 - gap) * 0.5f;
            for (int i = 0; i < btnCount; i++)
            {
                int row = i / cols;
                int col = i % cols;
                float bx = contentX0 + col * (cellW + gap);
                float by = btnsY + row * (BtnH + rowGap);
                btnRects[i] = new Rect(bx, by, cellW, BtnH);
            }

            // The clamp keeps the array index valid when focus sits on the close slot, where
            // dismissRect is used instead.
            int focusClamped = Mathf.Clamp(_focus, 0, btnCount - 1);
            Rect focusRect = _focus == btnCount ? dismissRect : btnRects[focusClamped];
            DrawFocusOutline(focusRect);

            // Mouse clicks go through the same Respond, RespondIndex and DismissLocal paths as
            // keyboard activation. Every multi-button cell uses the primary colour.
            if (r.Btns != null)
            {
                for (int i = 0; i < btnCount; i++)
                {
                    if (FlatButton(btnRects[i], r.Btns[i] ?? "", true, s_styBtnA))
                        RespondIndex(r.Id, i);
                }
            }
            else
            {
                if (FlatButton(btnRects[0], r.BtnA, true, s_styBtnA)) Respond(r.Id, "A");
                if (btnCount > 1 && FlatButton(btnRects[1], r.BtnB, false, s_styBtnB)) Respond(r.Id, "B");
            }
            if (FlatButton(dismissRect, "✕", false, s_styBtnB)) DismissLocal(r.Id);

            GUI.backgroundColor = prevBg;
        }

        private static void DrawBorder(Rect r)
        {
            if (s_border == null) return;
            // Four 1 px strips drawn just inside the rectangle's edges.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1), s_border);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 1, r.width, 1), s_border);
            GUI.DrawTexture(new Rect(r.x, r.y, 1, r.height), s_border);
            GUI.DrawTexture(new Rect(r.xMax - 1, r.y, 1, r.height), s_border);
        }

        /// <summary>
        /// Draws its own fill and border, then a GUI.Button with a transparent background for the
        /// label and click. It mutates the shared style passed in, so the colour set here persists
        /// on that style.
        /// </summary>
        private static bool FlatButton(Rect r, string label, bool primary, GUIStyle style)
        {
            GUI.DrawTexture(r, primary ? s_btnPrim : s_btnSec);
            DrawBorder(r);
            style.normal.textColor = primary ? Color.black : Color.white;
            style.alignment = TextAnchor.MiddleCenter;
            Color prev = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0, 0, 0, 0);
            bool clicked = GUI.Button(r, label, style);
            GUI.backgroundColor = prev;
            return clicked;
        }

        private static Texture2D BuildSolid(int w, int h, Color c)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var px = new Color[w * h]; for (int i = 0; i < px.Length; i++) px[i] = c;
            tex.SetPixels(px); tex.Apply();
            return tex;
        }
        /// <summary>
        /// The previous texture is destroyed before a new 2x2 is built, so each rebuild leaves only
        /// one live texture per field.
        /// </summary>
        private static void RebuildSolid(ref Texture2D tex, Color c)
        {
            if (tex != null) { try { UnityEngine.Object.Destroy(tex); } catch { } tex = null; }
            tex = BuildSolid(2, 2, c);
        }

        private static void DrawFocusOutline(Rect r)
        {
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.95f);
            // A 2 px white frame drawn just outside the rectangle, so it does not cover the
            // button's own border.
            GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, 2f), s_white);
            GUI.DrawTexture(new Rect(r.x - 2f, r.y + r.height, r.width + 4f, 2f), s_white);
            GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, 2f, r.height + 4f), s_white);
            GUI.DrawTexture(new Rect(r.x + r.width, r.y - 2f, 2f, r.height + 4f), s_white);
            GUI.color = prev;
        }

        /// <summary>
        /// Dismiss runs even if the notify throws, so the prompt always closes after a choice.
        /// </summary>
        private void Respond(string id, string choice)
        {
            try
            {
                DartNet.Notify("AUTOPOINT_RESPONSE id=" + id + " choice=" + choice);
                DartDebugOverlay.Log("AutoPoint response: " + id + " -> " + choice);
            }
            catch (System.Exception e) { Debug.LogWarning("[DART.ConfirmPrompt] respond: " + e); }
            Dismiss(id);
        }

        /// <summary>
        /// The index is zero-based, matching the position in the Btns array.
        /// </summary>
        private void RespondIndex(string id, int index)
        {
            try
            {
                DartNet.Notify("PROMPT_RESPONSE id=" + id + " choice=" + index.ToString());
                DartDebugOverlay.Log("Prompt response: " + id + " -> " + index.ToString());
            }
            catch (System.Exception e) { Debug.LogWarning("[DART.ConfirmPrompt] respond-index: " + e); }
            Dismiss(id);
        }

        /// <summary>
        /// Closes the prompt without sending anything to the service; only a debug log records it.
        /// </summary>
        private static void DismissLocal(string id)
        {
            try { DartDebugOverlay.Log("AutoPoint dismissed locally: " + id); } catch { }
            Dismiss(id);
        }

        private static MethodInfo s_resetInputAxes;
        /// <summary>
        /// Records that the lookup was tried, so a missing method is not searched for again every
        /// frame.
        /// </summary>
        private static bool s_resetInputAxesProbed;
        /// <summary>
        /// True only after BlockInput succeeded, so UnblockInput is called only to match a block
        /// that actually happened.
        /// </summary>
        private bool _didBlockGameInput;

        private static void ResetInputAxesReflected()
        {
            if (!s_resetInputAxesProbed)
            {
                s_resetInputAxesProbed = true;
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
            _didBlockGameInput = false;
            try
            {
                var sys = StellarManager.Instance != null ? StellarManager.Instance.InputSystem : null;
                if (sys == null) return;
                sys.BlockInput();
                _didBlockGameInput = true;
            }
            catch (System.Exception e) { Debug.LogWarning("[DART.ConfirmPrompt] BlockInput: " + e); }
        }

        private void RestoreGameInputDevices()
        {
            // The finally clears the flag even when unblocking throws, so a later deactivation
            // never unblocks twice.
            if (!_didBlockGameInput) return;
            try
            {
                var sys = StellarManager.Instance != null ? StellarManager.Instance.InputSystem : null;
                if (sys != null) sys.UnblockInput();
            }
            catch (System.Exception e) { Debug.LogWarning("[DART.ConfirmPrompt] UnblockInput: " + e); }
            finally { _didBlockGameInput = false; }
        }
    }

    /// <summary>
    /// Enables the listed menu components on the same GameObject only while KeybindPanel is open.
    /// It checks every 0.25 s of unscaled time, so it still works while game time is paused.
    /// </summary>
    internal sealed class DartContextGate : MonoBehaviour
    {
        private float _next;

        private void Update()
        {
            float now;
            try { now = Time.unscaledTime; } catch { return; }
            if (now < _next) return;
            _next = now + 0.25f;
            bool open = false;
            try { open = KeybindPanel.IsOpen; } catch { }
            SetEnabled<DartLeaderboard>(open);
            SetEnabled<DartEventLeaderboard>(open);
            SetEnabled<DartProfile>(open);
            SetEnabled<DartEvents>(open);
            SetEnabled<DartCuratedChallenges>(open);
            SetEnabled<DartUserChallenges>(open);
            SetEnabled<DartChallengeLeaderboard>(open);
        }

        /// <summary>
        /// A component missing from this GameObject is skipped. Writing enabled only when it
        /// differs means OnEnable and OnDisable fire only on real transitions.
        /// </summary>
        private void SetEnabled<T>(bool on) where T : MonoBehaviour
        {
            try
            {
                var c = GetComponent<T>();
                if (c != null && c.enabled != on) c.enabled = on;
            }
            catch { }
        }
    }
}
