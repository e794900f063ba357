/*
 * Restyles the match chat box while its setting is on, reaching the live chat manager through
 * reflection every LateUpdate. Bind resolves the manager and caches its canvas groups, chat box,
 * message styles and member handles, and it snapshots the original style colours once for each new
 * manager instance. Opacity is applied every 0.03 s of unscaled time and colours every 0.2 s.
 * Lines are recoloured by calling UpdateText on each pooled chat line. On the first disabled frame
 * after being applied, Restore resets both alphas to 1 and writes the snapshot colours back.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Custom-chat feature. Overrides the in-match chat's appearance: opacity (background +
    /// message text independently) and per-part colour (username / message, each with a hex
    /// value and its own on/off toggle).
    ///
    /// Local-only: it edits presentation fields of the live ChatBoxManager (CanvasGroup alpha
    /// and the message styles' usernameColor / messageColor), then calls each pooled
    /// ChatInformations entry's UpdateText() so the existing text is recoloured.
    ///
    /// Reflection everywhere, each toggle's effect independent, and when disabled it restores
    /// every captured original so the box looks untouched.
    /// </summary>
    internal sealed class DartCustomChat : MonoBehaviour
    {
        // ---- settings keys (persisted via DartSettings) ----
        public const string K_Enabled    = "vis_chat_custom";
        /// <summary>
        /// Opacity values are stored as strings. ReadOpacity parses them and clamps the result to
        /// 0..100, and anything that is not a number reads as 100.
        /// </summary>
        public const string K_Opacity    = "vis_chat_opacity";      // % 0..100  (background)
        public const string K_TextOpacity = "vis_chat_textopacity"; // % 0..100  (message text)
        public const string K_NameOn     = "vis_chat_nameon";       // bool
        public const string K_NameHex    = "vis_chat_namehex";      // username colour
        public const string K_MsgOn      = "vis_chat_msgon";        // bool
        public const string K_MsgHex     = "vis_chat_msghex";       // message colour

        /// <summary>
        /// These are used when the stored hex is empty or does not parse. ParseHex forces alpha to
        /// 1 on whichever colour it returns.
        /// </summary>
        public const string DefaultNameHex = "#39C6FF";             // cyan
        public const string DefaultMsgHex  = "#FFFFFF";             // white
        public const int    OpacityDefault  = 100;

        /// <summary>
        /// Public and non-public instance members are both matched, so chat-type members are found
        /// whatever their visibility.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // ---- runtime-bound live refs (so the master toggle can restore them) ----
        private object _cbm;              // UI.ChatBoxManager
        /// <summary>
        /// Bind clears and refills all of these whenever it finds a different chat manager
        /// instance, so references from an earlier manager are not kept.
        /// </summary>
        private CanvasGroup _canvasGroup; // CBM.CanvasGroup   (background opacity)
        /// <summary>
        /// This may be a CanvasGroup that Bind itself added when chatContentBox had none. Restore
        /// only resets its alpha, so the component stays attached.
        /// </summary>
        private CanvasGroup _textGroup;   // CBM.chatContentBox's CanvasGroup (text opacity)
        private object _chatBox;          // CBM.ChatBox       (IsEnabled)
        private RectTransform _hoverRect;  // mouse-reveal zone
        private PropertyInfo _pIsEnabled;   // ChatBox.IsEnabled { get; }
        private PropertyInfo _pChatInfos;   // ChatBox.ChatInformations { get; }
        /// <summary>
        /// This is resolved lazily from the first non-null chat line in RefreshLines, and Bind
        /// resets it to null.
        /// </summary>
        private MethodInfo   _mUpdateText;  // ChatInformations[i].UpdateText()
        private object _recvStyle;        // CBM.ReceivedMessageStyle
        private object _localStyle;       // CBM.LocalMessageStyle
        /// <summary>
        /// Both handles come from the received style's type and are then used on the local style as
        /// well.
        /// </summary>
        private FieldInfo _fUserCol;      // MessageStyle.usernameColor
        private FieldInfo _fMsgCol;       // MessageStyle.messageColor

        // ---- originals snapshot ----
        private bool _captured;
        /// <summary>
        /// ApplyColors writes these back for any part whose toggle is off, and Restore writes all
        /// of them back. ReadCol yields Color.clear for any value it cannot read.
        /// </summary>
        private Color _origRecvUser, _origRecvMsg, _origLocalUser, _origLocalMsg;

        // ---- state ----
        private bool  _wasApplied;
        /// <summary>
        /// These hold the next unscaled time at which each pass may run.
        /// </summary>
        private float _nextOpacity;
        private float _nextColor;
        /// <summary>
        /// These hold the last colour state pushed to the live lines. ApplyColors compares against
        /// them so UpdateText runs only when something changed.
        /// </summary>
        private bool  _lastNameOn;
        private bool  _lastMsgOn;
        private Color _lastName = Color.clear, _lastMsg = Color.clear;

        /// <summary>
        /// It is static, so only the first successful bind across all instances is logged.
        /// </summary>
        private static bool _loggedOnce;

        private void LateUpdate()
        {
            try
            {
                bool enabled = false;
                // A failed settings read counts as disabled.
                try { enabled = DartSettings.GetBool(K_Enabled, false); } catch { /* default off */ }

                if (!enabled)
                {
                    if (_wasApplied) { Restore(); _wasApplied = false; }
                    return;
                }
                // Before a chat manager exists this returns false every frame, and nothing is
                // applied or marked as applied.
                if (!Bind()) return;
                _wasApplied = true;

                // Unscaled time keeps both throttles ticking when timeScale is 0. Opacity runs
                // about 33 times a second so hover reveals feel immediate.
                if (Time.unscaledTime >= _nextOpacity)
                {
                    _nextOpacity = Time.unscaledTime + 0.03f;
                    ApplyOpacity();
                }
                if (Time.unscaledTime >= _nextColor)
                {
                    _nextColor = Time.unscaledTime + 0.20f;
                    ApplyColors();
                }
            }
            catch { /* cosmetic */ }
        }

        /// <summary>
        /// Background + text opacity, separately controllable: while the local player is typing
        /// OR the mouse is over the chat zone BOTH are at 100%; otherwise at their configured alpha.
        /// </summary>
        private void ApplyOpacity()
        {
            // For example, with background 40 and text 80, an idle box gets alphas 0.4 and 0.8.
            // Typing or hovering sets both to 1.
            bool active = IsInputOpen() || MouseOverChat();
            int bgTarget   = ReadOpacity(K_Opacity);        // box background    (CBM.CanvasGroup)
            int textTarget = ReadOpacity(K_TextOpacity);    // message text body (chatContentBox group)

            if (_canvasGroup != null)
            {
                try { _canvasGroup.alpha = active ? 1f : bgTarget / 100f; } catch { }
            }
            if (_textGroup != null)
            {
                try { _textGroup.alpha = active ? 1f : textTarget / 100f; } catch { }
            }
        }

        private static int ReadOpacity(string key)
        {
            int v = OpacityDefault;
            try
            {
                int parsed;
                // Worked examples: "150" parses and clamps to 100, "-5" clamps to 0, and "abc"
                // keeps 100. An exception from the settings read also yields 100.
                if (int.TryParse(DartSettings.GetString(key, "100"), out parsed)) v = parsed;
                else v = OpacityDefault;
            }
            catch { }
            return Mathf.Clamp(v, 0, OpacityDefault);
        }

        /// <summary>ChatBox.IsEnabled  -  whether the player is typing.</summary>
        private bool IsInputOpen()
        {
            try
            {
                if (_pIsEnabled != null && _chatBox != null)
                    return (bool)_pIsEnabled.GetValue(_chatBox, null);
            }
            catch { }
            return false;
        }

        /// <summary>Mouse over the chat zone: the ChatBox's visibleChatBoundingBox, falling back
        /// to the box's own RectTransform. Uses a null camera.</summary>
        private bool MouseOverChat()
        {
            try
            {
                RectTransform rt = _hoverRect;
                if (rt == null) return false;
                // A null camera is how Unity treats a rect on a Screen Space - Overlay canvas.
                // Returns false when no hover rect was bound.
                return RectTransformUtility.RectangleContainsScreenPoint(
                    rt, Input.mousePosition, null);
            }
            catch { return false; }
        }

        /// <summary>
        /// Colour the username and message parts independently by editing the received/local
        /// MessageStyle fields and recolouring the live pooled chat lines. A disabled part
        /// gets its original colour.
        /// </summary>
        private void ApplyColors()
        {
            bool nameOn = false, msgOn = false;
            try { nameOn = DartSettings.GetBool(K_NameOn, false); } catch { }
            try { msgOn  = DartSettings.GetBool(K_MsgOn,  false); } catch { }

            // Hex is parsed only for an enabled part. A disabled part stays default(Color), so
            // editing its hex while it is off does not trigger a line refresh.
            Color nameC = nameOn ? ParseHex(DartSettings.GetString(K_NameHex, DefaultNameHex), DefaultNameHex) : default(Color);
            Color msgC  = msgOn  ? ParseHex(DartSettings.GetString(K_MsgHex,  DefaultMsgHex),  DefaultMsgHex)  : default(Color);

            // Both styles are rewritten on every pass even when unchanged; only the line refresh
            // is gated by the change check.
            WriteStyle(_recvStyle,  nameOn ? nameC : _origRecvUser,  msgOn ? msgC : _origRecvMsg);
            WriteStyle(_localStyle, nameOn ? nameC : _origLocalUser, msgOn ? msgC : _origLocalMsg);

            // Only recolour the live lines when the effective colours change.
            if (nameOn != _lastNameOn || msgOn != _lastMsgOn || nameC != _lastName || msgC != _lastMsg)
            {
                // The last-applied state is recorded only after the refresh, so the next pass
                // compares against what the lines actually received.
                RefreshLines();
                _lastNameOn = nameOn; _lastMsgOn = msgOn; _lastName = nameC; _lastMsg = msgC;
            }
        }

        /// <summary>Disable path: restore the alpha gates and every captured colour original,
        /// then recolour so the box looks as stock.</summary>
        private void Restore()
        {
            try
            {
                // An alpha of 1 on both groups is treated as the untouched look.
                if (_canvasGroup != null) _canvasGroup.alpha = 1f;
                if (_textGroup   != null) _textGroup.alpha   = 1f;
                // Without a snapshot the originals are still default values, so colours are left
                // as they are rather than overwritten.
                if (_captured)
                {
                    WriteStyle(_recvStyle,  _origRecvUser,  _origRecvMsg);
                    WriteStyle(_localStyle, _origLocalUser, _origLocalMsg);
                    RefreshLines();
                }
                // Clearing the toggles means that on re-enable, any part that is on registers as a
                // change, and the lines are refreshed.
                _lastNameOn = _lastMsgOn = false;
            }
            catch { }
        }

        /// <summary>
        /// Each colour is written as a boxed Color. A missing field skips only its own part.
        /// </summary>
        private void WriteStyle(object style, Color user, Color msg)
        {
            if (style == null) return;
            try { if (_fUserCol != null) _fUserCol.SetValue(style, user); } catch { }
            try { if (_fMsgCol  != null) _fMsgCol.SetValue(style, msg);  } catch { }
        }

        /// <summary>Call UpdateText() on every live pooled chat line (ChatInformations) so the
        /// freshly-written style is applied.</summary>
        private void RefreshLines()
        {
            try
            {
                if (_chatBox == null || _pChatInfos == null) return;
                // The collection is read as a non-generic IEnumerable, so any collection type the
                // property returns can be walked.
                IEnumerable infos = _pChatInfos.GetValue(_chatBox, null) as IEnumerable;
                if (infos == null) return;
                foreach (object ci in infos)
                {
                    if (ci == null) continue;
                    if (_mUpdateText == null)
                        _mUpdateText = ci.GetType().GetMethod("UpdateText", Any);
                    if (_mUpdateText != null) { try { _mUpdateText.Invoke(ci, null); } catch { } }
                }
            }
            catch { }
        }

        /// <summary>Resolve the live ChatBoxManager (GameManager.UIManager.ChatBoxManager, with a
        /// MatchHUD fallback) and capture the members we edit. Returns false until the
        /// ChatBoxManager exists  -  called every frame from LateUpdate so a later match
        /// start, or the CBM being recreated, simply re-binds.</summary>
        private bool Bind()
        {
            try
            {
                // GameManager and UIManager are used directly; reflection starts only below
                // UIManager.
                GameManager gm = GameManager.Instance;
                if (gm == null) return false;
                UIManager ui = gm.UIManager;
                // ui.Equals(null) uses UnityEngine.Object's overridden equality, which also
                // reports a destroyed object as null.
                if (ui == null || ui.Equals(null)) return false;

                object cbm = GetMember(ui, "ChatBoxManager");
                // When UIManager has no direct ChatBoxManager member, the one under MatchHUD is
                // tried instead.
                if (cbm == null) { object hud = GetMember(ui, "MatchHUD"); if (hud != null) cbm = GetMember(hud, "ChatBoxManager"); }
                if (cbm == null || cbm.Equals(null)) return false;

                // This is a reference comparison, so a recreated manager is a new instance and
                // triggers a full rebind.
                if (cbm == _cbm) return true; // already bound

                _cbm         = cbm;
                _canvasGroup = GetMember(cbm, "CanvasGroup") as CanvasGroup;
                _chatBox     = GetMember(cbm, "ChatBox");
                _recvStyle   = GetMember(cbm, "ReceivedMessageStyle");
                _localStyle  = GetMember(cbm, "LocalMessageStyle");

                // Every derived reference is cleared first, so a member missing on the new manager
                // cannot keep an old value.
                _pIsEnabled = _pChatInfos = null;
                _mUpdateText = null;
                _hoverRect = null;
                _textGroup = null;
                if (_chatBox != null)
                {
                    Type cbT = _chatBox.GetType();
                    _pIsEnabled = cbT.GetProperty("IsEnabled", Any);
                    _pChatInfos = cbT.GetProperty("ChatInformations", Any);
                    // The hover zone prefers visibleChatBoundingBox and otherwise falls back to
                    // the chat box's own RectTransform.
                    _hoverRect  = GetMember(_chatBox, "visibleChatBoundingBox") as RectTransform;
                    if (_hoverRect == null)
                    {
                        Component box = _chatBox as Component;
                        if (box != null) _hoverRect = box.transform as RectTransform;
                    }
                    // Message text body: the chatContentBox GameObject's own CanvasGroup
                    // (fallback: add one).
                    Component txt = GetMember(_chatBox, "chatContentBox") as Component;
                    if (txt != null)
                    {
                        _textGroup = txt.GetComponent<CanvasGroup>();
                        if (_textGroup == null)
                        {
                            try { _textGroup = txt.gameObject.AddComponent<CanvasGroup>(); } catch { }
                        }
                    }
                }

                // If the received style is missing, both colour handles stay null and WriteStyle
                // and ReadCol do nothing.
                _fUserCol = _fMsgCol = null;
                if (_recvStyle != null)
                {
                    Type sT = _recvStyle.GetType();
                    _fUserCol = sT.GetField("usernameColor", Any);
                    _fMsgCol  = sT.GetField("messageColor",  Any);
                }

                // Originals are captured before this bind's first ApplyColors, which runs later in
                // the same LateUpdate.
                _captured = false;
                CaptureOriginals();
                _lastNameOn = _lastMsgOn = false; _lastName = _lastMsg = Color.clear;

                if (!_loggedOnce)
                {
                    _loggedOnce = true;
                    Debug.Log("[DartCustomChat] bound cbm=" + cbm.GetType().Name
                        + " cg=" + (_canvasGroup != null)
                        + " textGroup=" + (_textGroup != null)
                        + " chatBox=" + (_chatBox != null)
                        + " isEnabledProp=" + (_pIsEnabled != null)
                        + " colFields=" + (_fUserCol != null && _fMsgCol != null)
                        + " hoverRect=" + (_hoverRect != null));
                }
                return true;
            }
            catch (Exception e)
            {
                // Returning false makes the next frame retry, so this warning can repeat every
                // frame while the failure lasts.
                Debug.LogWarning("[DartCustomChat] Bind: " + e.Message);
                return false;
            }
        }

        private void CaptureOriginals()
        {
            try
            {
                _origRecvUser  = ReadCol(_recvStyle,  _fUserCol);
                _origRecvMsg   = ReadCol(_recvStyle,  _fMsgCol);
                _origLocalUser = ReadCol(_localStyle, _fUserCol);
                _origLocalMsg  = ReadCol(_localStyle, _fMsgCol);
                _captured = true;
            }
            catch { _captured = false; }
        }

        private static Color ReadCol(object style, FieldInfo f)
        {
            try { if (style != null && f != null) { object v = f.GetValue(style); if (v is Color) return (Color)v; } }
            catch { }
            // Color.clear is returned for a null style, a missing field or a value that is not a
            // Color.
            return Color.clear;
        }

        /// <summary>Reflection read of an instance member (field or property) by name.</summary>
        private static object GetMember(object owner, string name)
        {
            if (owner == null) return null;
            Type t = owner.GetType();
            // Fields are tried before properties, so when a field and a property share a name, the
            // field wins.
            FieldInfo fi = t.GetField(name, Any);
            if (fi != null) return fi.GetValue(owner);
            PropertyInfo pi = t.GetProperty(name, Any);
            // A write-only property, or a name with no match, yields null.
            if (pi != null && pi.CanRead) return pi.GetValue(owner, null);
            return null;
        }

        private static Color ParseHex(string hex, string fallback)
        {
            Color c;
            if (!string.IsNullOrEmpty(hex))
            {
                // Input is normalised, so "39C6FF" becomes "#39C6FF".
                if (!hex.StartsWith("#")) hex = "#" + hex;
                // Alpha is forced to 1, so an #RRGGBBAA value's alpha is ignored and transparency
                // comes only from the CanvasGroups.
                if (ColorUtility.TryParseHtmlString(hex, out c)) { c.a = 1f; return c; }
            }
            // Unparsable input uses the default hex, and if that also fails the result is white.
            if (ColorUtility.TryParseHtmlString(fallback, out c)) { c.a = 1f; return c; }
            return Color.white;
        }
    }
}
