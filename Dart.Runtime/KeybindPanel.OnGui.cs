/*
 * Builds and draws a draggable settings panel over a dimmed backdrop, with buttons driven by
 * mouse, keyboard or gamepad. Each OnGUI pass saves the GUI matrix and colour, advances the
 * opening tween, builds any missing textures and styles through EnsureTheme, and decides whether
 * pointer input belongs to a popup or the lobby browser. It then draws the body and close button
 * under a scaled, faded matrix, and restores the saved state. Buttons share focus state that OnGUI
 * resets before drawing and settles on each Repaint. Popups and the lobby browser draw afterwards,
 * outside the panel's scale and fade.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Dart.Runtime
{
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        // textures and styles are built lazily on the first OnGUI
        private void EnsureTheme()
        {
            if (s_card == null)    s_card    = BuildSolid(4, 4, PanelBgColor());
            if (s_cardSub == null) s_cardSub = BuildSolid(4, 4, new Color(0.02f, 0.02f, 0.02f, 1f));
            if (s_cardEdge == null) s_cardEdge = BuildSolid(2, 2, new Color(1f, 1f, 1f, 0.1f));
            if (s_header == null)  s_header  = BuildSolid(4, 4, new Color(0f, 0f, 0f, 1f));
            if (s_divider == null) s_divider = BuildSolid(2, 2, new Color(1f, 1f, 1f, 0.18f));
            if (s_dim == null)     s_dim     = BuildSolid(4, 4, new Color(0f, 0f, 0f, 0.72f));
            if (s_logo == null && !s_logoTried) { s_logoTried = true; s_logo = LoadEmbeddedLogo(); }
            if (s_tabIcons == null && !s_tabIconsTried) { s_tabIconsTried = true; s_tabIcons = LoadEmbeddedTabIcons(); }
            if (s_sideBg == null)     s_sideBg     = BuildSolid(4, 4, SidebarBgColor());
            if (s_sideHover == null)  s_sideHover  = BuildSolid(4, 4, new Color(1f, 1f, 1f, 0.05f));
            if (s_sideActive == null) s_sideActive = BuildSolid(4, 4, SidebarActiveColor());
            // LoadAccentColor runs on every call, but the accent texture below is built only while
            // it is still null.
            LoadAccentColor();
            if (s_accent == null)     s_accent     = BuildSolid(4, 4, AccentColor());
            if (_styTitle == null)
            {
                _styTitle = new GUIStyle {
                    fontSize = TitleFont, alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = Color.white } };
            }
            if (_styTitleCenter == null)
            {
                _styTitleCenter = new GUIStyle {
                    fontSize = TitleFont, alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = Color.white } };
            }
            if (_styVersion == null)
            {
                _styVersion = new GUIStyle {
                    fontSize = SmallFont, alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(0.66f, 0.66f, 0.66f, 1f) } };
            }
            // highlighted variant for the "TEST REALM" version line -- same size/position
            // as the normal line, just amber so it stands out.
            if (_styVersionTest == null)
            {
                _styVersionTest = new GUIStyle {
                    fontSize = SmallFont, alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(1f, 0.72f, 0.30f, 1f) } };
            }
            if (_stySection == null)
            {
                _stySection = new GUIStyle {
                    fontSize = SectionFont,
                    alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = Color.white } };
            }
            if (_styCatSub == null)
            {
                _styCatSub = new GUIStyle {
                    fontSize = SmallFont,
                    alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = new Color(0.75f, 0.75f, 0.75f, 1f) } };
            }
            if (_styBody == null)
            {
                _styBody = new GUIStyle {
                    fontSize = BodyFont, alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = new Color(0.92f, 0.92f, 0.92f, 1f) } };
            }
            // Needs word wrap and rich text, but sets both through reflection on the field and the
            // property setter. If every lookup fails or throws, the exception is swallowed and the
            // style stays single-line with plain text.
            if (_styBodyWrap == null)
            {
                _styBodyWrap = new GUIStyle {
                    fontSize = BodyFont, alignment = TextAnchor.UpperCenter,
                    normal = { textColor = new Color(0.92f, 0.92f, 0.92f, 1f) } };
                // word wrap / rich text are set through reflection, via the backing
                // field or the property setter, whichever exists.
                try
                {
                    Type gt = typeof(GUIStyle);
                    var wwField = gt.GetField("m_WordWrap", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (wwField != null) wwField.SetValue(_styBodyWrap, true);
                    var wwProp = gt.GetProperty("wordWrap");
                    if (wwProp != null) { var s = wwProp.GetSetMethod(true); if (s != null) s.Invoke(_styBodyWrap, new object[] { true }); }
                    var rtField = gt.GetField("m_RichText", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (rtField != null) rtField.SetValue(_styBodyWrap, true);
                    var rtProp = gt.GetProperty("richText");
                    if (rtProp != null) { var s = rtProp.GetSetMethod(true); if (s != null) s.Invoke(_styBodyWrap, new object[] { true }); }
                }
                catch (Exception) { }
            }
            if (_stySmall == null)
            {
                _stySmall = new GUIStyle {
                    fontSize = SmallFont, alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = new Color(0.62f, 0.62f, 0.62f, 1f) } };
            }
            if (_styBtn == null)
            {
                // Copies the skin's button look when a skin is available and falls back to a blank
                // style otherwise. GUI.skin is only valid inside OnGUI, which is where EnsureTheme
                // is called.
                _styBtn = new GUIStyle(GUI.skin != null && GUI.skin.button != null ? GUI.skin.button : new GUIStyle()) {
                    fontSize = BodyFont, alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = Color.white } };
            }
            if (_styBtnPrim == null)
            {
                // A plain copy of _styBtn. TintedButton sets its text colour on every call,
                // because the two styles are shared by all buttons.
                _styBtnPrim = new GUIStyle(_styBtn);
            }
            if (_styClose == null)
            {
                _styClose = new GUIStyle(_styBtn) { fontSize = 34, alignment = TextAnchor.MiddleCenter };
            }
            if (_styStatus == null)
            {
                _styStatus = new GUIStyle(_styBody);
            }
            if (_styOnline == null)
            {
                _styOnline = new GUIStyle {
                    fontSize = 20, alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = new Color(0.94f, 0.94f, 0.94f, 1f) } };
            }
        }

        // the link code once the account is linked, else the Steam id (never null)
        private static bool HasLinkCode { get { return DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.LinkCode); } }
        /// <summary>
        /// Returns the link code when one is set, otherwise the given steam value, and an empty
        /// string when that is null.
        /// </summary>
        private static string LinkToken(string steam) { return HasLinkCode ? DartNet.Instance.LinkCode : (steam ?? ""); }
        private bool TintedButton(Rect r, string label, bool primary) { return TintedButton(r, label, primary, null, false); }
        private bool GreenButton(Rect r, string label, string id) // green accent variant
        {
            // The override is read inside TintedButton. The finally block clears it even if
            // drawing throws, so later buttons do not stay green.
            _btnTintOverride = BtnGreenTint;
            try { return TintedButton(r, label, true, id, false); }
            finally { _btnTintOverride = null; }
        }
        private bool TintedButton(Rect r, string label, bool primary, string id) { return TintedButton(r, label, primary, id, false); }

        // `id` keys the per-button double-fire guard and focus persistence.
        //
        // mouseOnly=true: the button never joins the focus order (no focus slot, no
        // _firstLabeledIdx competition) and never responds to keyboard/gamepad activation.
        // Pointer presses still work.
        private bool TintedButton(Rect r, string label, bool primary, string id, bool mouseOnly)
        {
            // Focus slots are numbered in draw order, counting from zero after OnGUI resets
            // _focusCounter. Indices stay stable across the Layout, input and Repaint passes only
            // while the same buttons draw in the same order. _firstLabeledIdx records the first
            // button that has an id, which is the fallback focus target.
            int idx;
            if (!mouseOnly) { idx = _focusCounter++; if (id != null && _firstLabeledIdx < 0) _firstLabeledIdx = idx; }
            else idx = -1; // no controller coverage: never occupies a focus slot
            int mine = idx;
            if (!mouseOnly)
            {
                // A requested focus id takes focus as soon as its button draws. Clearing the
                // request stops the end-of-frame fallback from overriding it.
                if (id != null && _pendingFocusId != null && id == _pendingFocusId) { _focusIndex = mine; _pendingFocusId = null; }
                if ((object)Event.current != null && Event.current.type == EventType.Repaint && _mouseHasMoved && r.Contains(Event.current.mousePosition)) _focusIndex = mine; // hover drives focus (suppressed until mouse has actually moved)
                if (id != null && mine == _focusIndex) _frameFocusedId = id; // which button HAS focus this frame (drives persistence if a click moves it)
            }

            Color prevTint = GUI.backgroundColor;
            // An active override, such as the green tint, takes precedence over both the primary
            // and the normal tint. The previous backgroundColor is put back right after drawing so
            // it does not tint later controls.
            GUI.backgroundColor = _btnTintOverride.HasValue ? _btnTintOverride.Value : (primary ? BtnPrimTint : BtnTint);
            GUIStyle style = primary ? _styBtnPrim : _styBtn;
            style.normal.textColor = primary ? Color.black : Color.white;
            bool clicked = GUI.Button(r, label, style);
            GUI.backgroundColor = prevTint;

            // Keyboard and gamepad activation fires only on Repaint, and only for the button
            // holding focus. This lets the activation reach exactly one button per frame before
            // OnGUI clears _activatePending.
            bool activated = false;
            // mouseOnly buttons never take focus, and never consume keyboard/gamepad activation
            if (mine >= 0 && mine == _focusIndex && _activatePending && (object)Event.current != null && Event.current.type == EventType.Repaint) activated = true;
            // Draw focus outline last (Repaint only), so it paints ON TOP of the tinted button, not underneath it.
            if (mine >= 0 && mine == _focusIndex && (object)Event.current != null && Event.current.type == EventType.Repaint)
                DrawFocusOutline(r);

            // Combines a pointer click and a focus activation into one result, so the caller
            // handles both the same way.
            bool result = clicked || activated;
            if (id != null && result)
            {
                // A hit is dropped if the same id fired this frame or the previous one. Example: a
                // click on frame 100 returns true and stores 100. An activation on frame 101 finds
                // 100 >= 100, is suppressed, and stores 101. The frame is stored even when
                // suppressed, so firing on every frame keeps the button suppressed.
                int lastF; bool suppressed = _btnEdgeFrame.TryGetValue(id, out lastF) && lastF >= Time.frameCount - 1;
                _btnEdgeFrame[id] = Time.frameCount;
                if (suppressed) return false; // double-fire guard
            }
            return result;
        }

        /// <summary>
        /// Draws four strips of thickness t just outside r. The top and bottom strips are widened
        /// by t on each side so they fill the corners. Example: for r = (100,50,80,30) the strips
        /// are (98,48,84,2), (98,80,84,2), (98,50,2,30) and (180,50,2,30).
        /// </summary>
        private static void DrawFocusOutline(Rect r)
        {
            if (s_focusOutline == null) s_focusOutline = BuildSolid(2, 2, new Color(1f, 0.85f, 0.20f, 0.95f));
            float t = 2f;
            GUI.DrawTexture(new Rect(r.x - t, r.y - t, r.width + 2f * t, t), s_focusOutline);
            GUI.DrawTexture(new Rect(r.x - t, r.yMax, r.width + 2f * t, t), s_focusOutline);
            GUI.DrawTexture(new Rect(r.x - t, r.y, t, r.height), s_focusOutline);
            GUI.DrawTexture(new Rect(r.xMax, r.y, t, r.height), s_focusOutline);
        }

        // per-frame scale is computed HERE and written into GUI.matrix along
        // with the backdrop-open tween (see OpenAnimDuration). EnsureRect()
        // stays untouched, so dragging/focus/hit-testing are unaffected -- all
        // of which already run in virtual (unscaled) coordinates.
        private void OnGUI()
        {
            // UnityEngine.GUI.matrix could already be scaled when Unity calls
            // this -- capture whatever it was and always restore it, or the
            // scale (and the lifted view) silently leaks into every other panel.
            Matrix4x4 prevMatrix = UnityEngine.GUI.matrix;
            // The colour is captured for the same reason as the matrix: the fade below multiplies
            // its alpha, and the finally block restores it.
            Color prevColor = UnityEngine.GUI.color;
            try
            {
                RecomputeUiScale();

                // open-animation tween: backdrop dims toward its final alpha while
                // the panel scale-eases from 0.94x and fades in.
                float panelScale = 1f, animT = 1f;
                bool legacyAnim = false;
                // If the setting read throws, legacyAnim stays false and the tween runs. With
                // legacy animations on, the panel appears at full scale and alpha at once.
                try { legacyAnim = DartSettings.GetBool(K_LegacyAnimations, false); } catch { }
                if (!legacyAnim)
                {
                    // raw is the fraction of OpenAnimDuration since the open time, clamped to the
                    // range 0 to 1. The cubic ease-out makes it start fast and settle. Example:
                    // raw 0.5 gives eased 1 - 0.125 = 0.875, so panelScale = 0.94 + 0.06 * 0.875 =
                    // 0.9925.
                    float raw = Mathf.Clamp01((Time.unscaledTime - s_openAnimStartUnscaled) / OpenAnimDuration);
                    float eased = 1f - (1f - raw) * (1f - raw) * (1f - raw); // ease-out cubic
                    panelScale = Mathf.Lerp(0.94f, 1f, eased);
                    animT = eased;
                }

                EnsureTheme();
                // The dim is drawn before the matrix is changed, so it always covers the whole
                // screen at screen size. Only its alpha follows the tween.
                if (s_dim != null)
                {
                    Color prevC = UnityEngine.GUI.color;
                    UnityEngine.GUI.color = new Color(1f, 1f, 1f, animT);
                    UnityEngine.GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), s_dim, ScaleMode.StretchToFill, true);
                    UnityEngine.GUI.color = prevC;
                }

                // Pointer events are claimed first by an open popup, otherwise by the lobby
                // browser when the pointer is over it. The flag is cleared on every pass, so a
                // Repaint or key event is never blocked.
                bool popupOpen = AnyModalPopupOpen();
                _menuInputBlocked = false;
                Event evRaw = Event.current;
                if ((object)evRaw != null && (evRaw.type == EventType.MouseDown || evRaw.type == EventType.MouseUp
                    || evRaw.type == EventType.MouseDrag || evRaw.type == EventType.ScrollWheel))
                {
                    if (popupOpen)
                        _menuInputBlocked = true;   // popup owns clicks over the dim
                    else
                    {
                        try { if (DartLobbyBrowser.ContainsScreenPoint(evRaw.mousePosition)) _menuInputBlocked = true; } catch { }
                    }
                }

                // Lobby browser dragging is handled here, before the panel matrix is applied. It
                // is skipped while a popup owns the pointer.
                if (!popupOpen) { try { DartLobbyBrowser.Instance?.HandleDragInput(); } catch { } }

                // The translation pivot * (1 - panelScale) keeps the screen centre fixed for the
                // tween part of the scale. Example at 1920x1080 with s_uiScale 1 and panelScale
                // 0.94: the offset is (57.6, 32.4), and the centre 960 maps to 57.6 + 0.94 * 960 =
                // 960.
                float uiScale = s_uiScale * panelScale;
                // scale pivots off the screen center, so the panel visibly pops
                // out of the middle instead of a corner
                float pivotX = Screen.width * 0.5f;
                float pivotY = Screen.height * 0.5f;
                UnityEngine.GUI.matrix = Matrix4x4.TRS(
                    new Vector3(pivotX * (1f - panelScale), pivotY * (1f - panelScale), 0f),
                    Quaternion.identity,
                    new Vector3(uiScale, uiScale, 1f));
                // The fade multiplies the caller's alpha rather than replacing it, so an already
                // translucent GUI stays proportionally translucent.
                UnityEngine.GUI.color = new Color(prevColor.r, prevColor.g, prevColor.b, prevColor.a * animT);

                EnsureRect();

                // mouse-move detection: outside _focusCounter reset so it accumulates BETWEEN frames
                var ev = Event.current;
                if ((object)ev != null && ev.type == EventType.MouseMove)
                {
                    // _lastMousePos moves only once the pointer has travelled more than 2 units (a
                    // squared distance over 4). Slow creeping still adds up until it crosses that
                    // threshold, while small jitter is ignored.
                    var d = ev.mousePosition - _lastMousePos;
                    if (d.sqrMagnitude > 4f) { _mouseHasMoved = true; _lastMousePos = ev.mousePosition; }
                }

                // Resets the per-pass focus bookkeeping that TintedButton fills in, so button
                // indices restart at zero on every event pass.
                _focusCounter = 0;
                _firstLabeledIdx = -1;
                _frameFocusedId = null;

                if (s_card != null) UnityEngine.GUI.DrawTexture(s_rect, s_card, ScaleMode.StretchToFill, true);

                bool prevEnabled = UnityEngine.GUI.enabled;
                // A disabled GUI.Button does not report clicks, so a press that belongs to a popup
                // or the lobby browser cannot fall through to panel controls beneath it.
                if (_menuInputBlocked) UnityEngine.GUI.enabled = false; // suppress panel controls + edge frame
                DrawBody(s_rect);

                // ✕ close button (drawn last so it layers on top)
                float closeSize = 30f;
                float padR = 10f;                 // top-right corner of the content column
                float padT = 10f;
                Rect closeR = new Rect(s_rect.xMax - closeSize - padR, s_rect.y + padT, closeSize, closeSize);
                // Disabling this component stops Unity from calling OnGUI, which hides the panel.
                // The "panel_close" id puts the close button into the focus order and the
                // double-fire guard.
                if (TintedButton(closeR, "<b>✕</b>", false, "panel_close")) enabled = false;
                UnityEngine.GUI.enabled = prevEnabled;

                // Runs after the body, so any control that used the MouseDown has already changed
                // its type to Used. A drag therefore only arms on panel areas that no control
                // claimed.
                if (!_menuInputBlocked || ((object)Event.current != null && Event.current.type == EventType.MouseUp))
                    HandlePanelDrag(s_rect);

                HandleRebindCapture();

                // Repaint is the last pass of a frame, so the focus totals counted during it are
                // final and can be settled here.
                if ((object)Event.current != null && Event.current.type == EventType.Repaint)
                {
                    _focusCount = _focusCounter;
                    _activatePending = false;   // consumed this frame for whichever button held focus (TintedButton already drew/acted on it)
                    // Clamps focus when fewer buttons drew than before. Example: if focus was on
                    // index 9 and only 8 buttons drew, focus moves to 7.
                    if (_focusCount > 0 && _focusIndex >= _focusCount) _focusIndex = _focusCount - 1;
                    if (_pendingFocusId != null)
                    {
                        // If the requested id never matched a button this frame, focus falls back
                        // to the first button that has an id. The request is then cleared either
                        // way.
                        if (_firstLabeledIdx >= 0) _focusIndex = _firstLabeledIdx;
                        _pendingFocusId = null;
                    }
                    // The focused id is written to settings only when it changes, not on every
                    // Repaint.
                    if (!string.IsNullOrEmpty(_frameFocusedId) && _frameFocusedId != s_persistedFocusId)
                    {
                        s_persistedFocusId = _frameFocusedId;
                        try { DartSettings.SetString("panel_focus_id", s_persistedFocusId); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the panel is logged rather than thrown, and the finally
                // block still restores the matrix and colour for other GUI code.
                Debug.LogWarning("[DART.KeybindPanel] OnGUI: " + ex);
            }
            finally
            {
                UnityEngine.GUI.matrix = prevMatrix;
                UnityEngine.GUI.color = prevColor;
            }

            // the lobby browser draws outside the dim/pivot state; an open popup
            // blocks its pointer input.
            Event outerEv = Event.current;
            // Same pointer-event test as above, repeated after the panel state has been restored,
            // because the lobby browser draws at screen scale with its own input.
            bool popupBlocks = (object)outerEv != null && AnyModalPopupOpen() && (
                outerEv.type == EventType.MouseDown || outerEv.type == EventType.MouseUp
                || outerEv.type == EventType.MouseDrag || outerEv.type == EventType.ScrollWheel);
            bool prevOutsideEnabled = UnityEngine.GUI.enabled;
            if (popupBlocks) UnityEngine.GUI.enabled = false;
            try { DartLobbyBrowser.Instance?.DrawFromMenu(); } catch { }
            UnityEngine.GUI.enabled = prevOutsideEnabled;

            // overlays draw LAST and OUTSIDE the panel's scaled/tinted GUI state so
            // the backdrop dim can't cover them.
            try { DartRegionSwitchPopup.RenderOverlay(); } catch { }
            // Each overlay is drawn in its own try, so one that throws does not stop the rest.
            // Later calls paint over earlier ones, and the save banner is drawn last of all.
            try { DartPendingLobbyPopup.RenderOverlay(); } catch { }
            try { DartDiscordLinkPopup.RenderOverlay(); } catch { }
            try { DartConfirmPrompt.RenderOverlay(); } catch { }
            try { DartScorePrompt.RenderOverlay(); } catch { }
            try { DartSaveNamePopup.RenderOverlay(); } catch { }
            try { DartChallengeRun.DrawSaveBanner(UnityEngine.Event.current); } catch { }
        }

        // any DART popup that currently owns pointer input
        private static bool AnyModalPopupOpen()
        {
            // If reading any flag throws, the result is false and no popup is treated as owning
            // input.
            try
            {
                return DartPendingLobbyPopup.IsOpen || DartConfirmPrompt.IsOpen
                    || DartScorePrompt.IsOpen || DartSaveNamePopup.IsOpen
                    || DartRegionSwitchPopup.IsOpen || DartDiscordLinkPopup.IsOpen || DartUninstallPopup.IsOpen;
            }
            catch { return false; }
        }

        // drag anywhere on the panel; the position is saved once a drag ends
        private void HandlePanelDrag(Rect panel)
        {
            // A press only arms the drag and stores the offset from the panel's top-left corner.
            // The panel then moves on MouseDrag and keeps that same grab point under the pointer.
            Event ev = Event.current;
            if ((object)ev == null) return;
            if (ev.type == EventType.MouseDown && ev.button == 0 && panel.Contains(ev.mousePosition))
            {
                _dragArmed = true;
                _dragOff = ev.mousePosition - new Vector2(s_rect.x, s_rect.y);
                return;
            }
            if (ev.type == EventType.MouseDrag && _dragArmed)
            {
                _dragging = true;
                s_rect.x = ev.mousePosition.x - _dragOff.x;
                s_rect.y = ev.mousePosition.y - _dragOff.y;
                // The clamps keep at least 200 units of the panel horizontally inside the VW
                // width, and keep its top between 0 and VH - 80. Example: for width 900, x stays
                // within -700 to VW - 200.
                s_rect.x = Mathf.Clamp(s_rect.x, -s_rect.width + 200f, VW - 200f);
                s_rect.y = Mathf.Clamp(s_rect.y, 0f, VH - 80f);
                ev.Use();
                return;
            }
            // Any MouseUp disarms the drag, wherever the pointer is. The position is saved as
            // "x,y" with one decimal, and only when the panel actually moved.
            if (ev.type == EventType.MouseUp)
            {
                if (_dragging)
                {
                    try { DartSettings.SetString("panel_pos", s_rect.x.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "," + s_rect.y.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)); } catch { }
                }
                _dragArmed = false;
                _dragging = false;
            }
        }

        // drag by the header strip, except over its close button
        private void HandleHeaderDrag(Rect header)
        {
            // Unlike HandlePanelDrag, a press on the header starts dragging at once and uses the
            // event. Presses inside the 56x56 area, 20 units from the right and centred in
            // HeaderH, are left for the close button.
            Event ev = Event.current;
            if ((object)ev == null) return;
            float closeW = 56f;
            float closeH = 56f;
            Rect closeR = new Rect(header.xMax - closeW - 20f, header.y + (HeaderH - closeH) * 0.5f, closeW, closeH);
            if (ev.type == EventType.MouseDown && ev.button == 0 && header.Contains(ev.mousePosition) && !closeR.Contains(ev.mousePosition))
            {
                _dragging = true;
                _dragOff = ev.mousePosition - new Vector2(s_rect.x, s_rect.y);
                ev.Use();
                return;
            }
            if (ev.type == EventType.MouseDrag && _dragging)
            {
                s_rect.x = ev.mousePosition.x - _dragOff.x;
                s_rect.y = ev.mousePosition.y - _dragOff.y;
                s_rect.x = Mathf.Clamp(s_rect.x, -s_rect.width + 200f, VW - 200f);
                // The top is clamped to VH - HeaderH, so the header strip always stays reachable
                // for dragging back.
                s_rect.y = Mathf.Clamp(s_rect.y, 0f, VH - HeaderH);
                ev.Use();
                return;
            }
            if (ev.type == EventType.MouseUp && _dragging)
            {
                _dragging = false;
                ev.Use();
            }
        }

        // logo, online/queue counters, title, version line and close button
        private void DrawHeader(Rect r)
        {
            // The items are laid out left to right: the logo, a gap, the status dot, then the
            // text. Example with r.x = 0: logoX is 12, dotX is 92 and textX is 114.
            float logoSize = 68f;
            float logoX = r.x + 12f;
            float logoGap = 12f;
            float dotW = 18f;
            float onlineW = 260f;
            float dotX = logoX + logoSize + logoGap;
            float textX = dotX + dotW + 4f;
            if (s_logo != null)
                GUI.DrawTexture(new Rect(logoX, r.y + 8f, logoSize, logoSize), s_logo, ScaleMode.ScaleToFit, true);

            bool connected = DartNet.Instance != null && DartNet.Instance.Connected;
            int online = connected ? DartNet.Instance.OnlineCount : -1;
            // The label string is rebuilt only when the count changes. A count of -1 means
            // disconnected and shows a dash.
            if (online != s_lastOnlineCount)
            {
                s_lastOnlineCount = online;
                s_onlineLabel = online < 0 ? "Currently online: —" : "Currently online: " + online.ToString();
            }
            bool linked = connected && DartNet.Instance != null && DartNet.Instance.IsLinked;
            Color dotColor = GetLinkDotColor(connected, linked);
            // The dot is filled while connected and hollow otherwise. Its colour depends on both
            // connection and link state.
            string dot = connected ? "●" : "○";
            float rowY = r.y + 18f;
            Color prevColor = GUI.color;
            GUI.color = dotColor;
            GUI.Label(new Rect(dotX, rowY, dotW, 24f), dot, _styStatus);
            GUI.color = prevColor;
            GUI.Label(new Rect(textX, rowY, onlineW, 24f), s_onlineLabel, _styOnline);

            // Each count is -1 when there is no network instance, and shows a dash. A count above
            // zero is drawn green, while zero and the dash are drawn amber.
            int queued = DartNet.Instance != null ? DartNet.Instance.QGlobalQueued : -1;
            int ongoing = DartNet.Instance != null ? DartNet.Instance.QGlobalOngoing : -1;
            string queuedText = queued < 0 ? "—" : queued.ToString();
            string ongoingText = ongoing < 0 ? "—" : ongoing.ToString();
            Color idleColor = new Color(0.96f, 0.7f, 0.26f, 1f);
            Color busyColor = new Color(0.3f, 0.82f, 0.42f, 1f);
            Color queuedColor = queued > 0 ? busyColor : idleColor;
            Color ongoingColor = ongoing > 0 ? busyColor : idleColor;
            float statsY = rowY + 24f;
            string queuedLabel = "Queued: ";
            string ongoingLabel = "   Ongoing: ";
            // Each segment is measured with the same style it is drawn in, so the label and value
            // pieces sit flush on one line even though they have different colours.
            float queuedLabelW = _styOnline.CalcSize(new GUIContent(queuedLabel)).x;
            float queuedTextW = _styOnline.CalcSize(new GUIContent(queuedText)).x;
            float ongoingLabelW = _styOnline.CalcSize(new GUIContent(ongoingLabel)).x;
            float ongoingTextW = _styOnline.CalcSize(new GUIContent(ongoingText)).x;
            GUI.Label(new Rect(textX, statsY, queuedLabelW, 24f), queuedLabel, _styOnline);
            float x = textX + queuedLabelW;
            GUI.color = queuedColor;
            GUI.Label(new Rect(x, statsY, queuedTextW, 24f), queuedText, _styOnline);
            x += queuedTextW;
            GUI.color = prevColor;
            GUI.Label(new Rect(x, statsY, ongoingLabelW, 24f), ongoingLabel, _styOnline);
            x += ongoingLabelW;
            GUI.color = ongoingColor;
            GUI.Label(new Rect(x, statsY, ongoingTextW, 24f), ongoingText, _styOnline);
            GUI.color = prevColor;

            // The title is centred across the whole header rect, independent of the logo and
            // counters on the left.
            GUI.Label(r, "<b>DART</b>", _styTitleCenter);
            bool testRealm = DartBuildInfo.IsTestRealm;
            // The local build check comes first, so a local build shows LOCAL DEV even when the
            // test-realm flag is set. The amber style still follows only the test-realm flag.
            string versionLine = DartBuildInfo.IsLocal
                ? "<b>v" + DartBuildInfo.Version + "  ·  LOCAL DEV</b>"
                : testRealm ? "<b>v" + DartBuildInfo.Version + "  ·  TEST REALM</b>" : "v" + DartBuildInfo.Version + "  ·  prod";
            float versionH = 22f;
            GUI.Label(new Rect(r.x, r.y + 42f + 22f, r.width, versionH), versionLine, testRealm ? _styVersionTest : _styVersion);

            float closeW = 44f;
            float closeH = 44f;
            // This close button has no id, so it is left out of focus persistence and the
            // double-fire guard.
            Rect closeR = new Rect(r.xMax - closeW - 14f, r.y + (HeaderH - closeH) * 0.5f, closeW, closeH);
            if (TintedButton(closeR, "<b>✕</b>", false)) enabled = false;
        }

        // sidebar on the left, page title and active card on the right
        private void DrawBody(Rect r)
        {
            // The sidebar spans the full panel height. The content column starts after
            // SidebarContentGap and keeps a 22-unit right margin. The card takes the height left
            // below the page header, after a 14-unit top and 10-unit bottom margin.
            Rect sidebar = new Rect(r.x, r.y, SidebarW, r.height);
            DrawSidebarNav(sidebar);
            float contentX = r.x + SidebarW + SidebarContentGap;
            float contentW = r.width - SidebarW - SidebarContentGap - 22f;
            Rect pageHeader = new Rect(contentX, r.y + 14f, contentW, PageHeaderH);
            DrawPageHeader(pageHeader);
            Rect card = new Rect(contentX, pageHeader.yMax, contentW, r.height - PageHeaderH - 14f - 10f);
            DrawActiveCard(card);
        }
    }
}
