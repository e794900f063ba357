/*
 * Keeps a position, scale and crop for each overlay id. The saved values are read from settings
 * the first time an id is seen, and written back when an edit-mode drag ends. Every frame an
 * overlay calls BeginOverlay. It picks the saved position over the natural origin, clamps the
 * crop, and while edit mode is on lets HandleEdit apply the current mouse event. On Repaint it
 * pushes a GUI matrix that scales about the overlay's origin. EndOverlay pops that matrix and
 * draws the outline and grips. The grab state is shared by all overlays, so only one can be
 * dragged at a time; toggling edit mode clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Moves, RESIZES (scales) and CROPS Dart's whole-canvas IMGUI overlays.
    ///
    /// HOW every overlay uses this (one pattern, uniform):
    /// <code>
    ///   Rect natural = new Rect(nx, ny, nw, nh);            // designed layout rect (BASE, scale-1 coords)
    ///   Rect area = DartOverlayLayout.BeginOverlay("id", natural, "Done label");
    ///   // clip region; draw the fixed whole-canvas geometry translated by (area.x-nx, area.y-ny)
    ///   DartOverlayLayout.EndOverlay();
    /// </code>
    ///
    /// PRECEDENCE per id: user value &gt; natural.
    ///  * user value: a saved (x, y) position, scale and crop, stored as soon as the player
    ///    finishes dragging, resizing or cropping an overlay in edit mode.
    ///  * natural: the rect the overlay passes to <c>BeginOverlay</c>.
    ///
    /// PERSISTENCE is per-key flat strings:
    ///   overlay_pos_{id} = "x,y"             overlay_scale_{id} = "1.25"
    ///   overlay_crop_{id} = "left,right,top,bottom"  (pixels)
    ///
    /// Edit mode: a "LAYOUT EDIT" banner is shown; each overlay is outlined with corner and
    /// mid-edge grips; drag the BODY to move, drag a corner to RESIZE or a mid-edge grip to CROP.
    /// Clicking the banner ends edit mode.
    /// </summary>
    internal static class DartOverlayLayout
    {
        /// <summary>
        /// Limits for the user scale, used both while a corner is dragged and when a saved value is
        /// loaded.
        /// </summary>
        const float MinScale = 0.4f;
        const float MaxScale = 3f;
        /// <summary>
        /// Side in px of every grip's hit square and drawn square, and also the smallest visible
        /// width or height a crop may leave.
        /// </summary>
        const float Handle = 16f;
        const float MinDim = 16f;

        /// <summary>
        /// Raised after ToggleEdit or SetEdit changes the mode; exceptions thrown by handlers are
        /// swallowed.
        /// </summary>
        public static event System.Action EditModeChanged;
        /// <summary>
        /// A null value means no user position, so the natural rect's origin is used.
        /// </summary>
        static readonly Dictionary<string, Vector2?> _pos = new Dictionary<string, Vector2?>();
        static readonly Dictionary<string, float> _scale = new Dictionary<string, float>();
        static readonly Dictionary<string, Vector4> _crop = new Dictionary<string, Vector4>(); // (left,right,top,bottom) px
        /// <summary>
        /// Holds the last non-empty label passed per id; EndOverlay shows the id itself when none
        /// was ever given.
        /// </summary>
        static readonly Dictionary<string, string> _labels = new Dictionary<string, string>();
        /// <summary>
        /// Only the presence of a key matters: it marks ids whose settings Load has already read,
        /// so each id is read once.
        /// </summary>
        static readonly Dictionary<string, bool> _loaded = new Dictionary<string, bool>();

        public static bool EditMode { get; private set; }
        public static void ToggleEdit()
        {
            // Clearing _activeId and _mode drops any grab in progress, so the next left press can
            // start a new one.
            EditMode = !EditMode;
            _activeId = null;
            _mode = Mode.None;
            try { var h = EditModeChanged; if (h != null) h(); } catch { }
            Debug.Log("[DartOverlayLayout] EditMode=" + EditMode);
        }
        /// <summary>
        /// Idempotent set (does nothing if already that value).
        /// </summary>
        public static void SetEdit(bool on)
        {
            // Unlike ToggleEdit, a real change here is not logged.
            if (EditMode == on) { return; }
            EditMode = on;
            _activeId = null;
            _mode = Mode.None;
            try { var h = EditModeChanged; if (h != null) h(); } catch { }
        }
        public static void ResetAll()
        {
            // The keys are copied first because the loop assigns into _pos. Only ids already seen
            // this session are reset; others keep their stored settings.
            var ids = new List<string>(_pos.Keys);
            for (int i = 0; i < ids.Count; i++)
            {
                // Null, 1 and zero are the defaults, and the empty strings make a later Load fall
                // back to them too, so the overlay returns to its natural rect.
                _pos[ids[i]] = null;
                _scale[ids[i]] = 1f;
                _crop[ids[i]] = Vector4.zero;
                try { DartSettings.SetString("overlay_pos_" + ids[i], ""); } catch { }
                try { DartSettings.SetString("overlay_scale_" + ids[i], ""); } catch { }
                try { DartSettings.SetString("overlay_crop_" + ids[i], ""); } catch { }
            }
            Debug.Log("[DartOverlayLayout] Reset all overlay positions + sizes + crops.");
        }
        public static void Reset(string id)
        {
            // Works for an id never loaded as well; _loaded stays unset, so a later Load reads the
            // now-empty settings and gets the same defaults.
            _pos[id] = null;
            _scale[id] = 1f;
            _crop[id] = Vector4.zero;
            try { DartSettings.SetString("overlay_pos_" + id, ""); } catch { }
            try { DartSettings.SetString("overlay_scale_" + id, ""); } catch { }
            try { DartSettings.SetString("overlay_crop_" + id, ""); } catch { }
        }

        public static bool HasUserPos(string id)
        {
            // Loads lazily, so this can be asked before the overlay has ever been drawn.
            if (!_loaded.ContainsKey(id)) { Load(id); }
            Vector2? p;
            return _pos.TryGetValue(id, out p) && p.HasValue;
        }

        static float GetScale(string id)
        {
            if (!_loaded.ContainsKey(id)) { Load(id); }
            float s;
            // A missing or non-positive scale is treated as 1.
            if (!_scale.TryGetValue(id, out s) || s <= 0f) { return 1f; }
            return s;
        }
        static Vector4 GetCrop(string id)
        {
            if (!_loaded.ContainsKey(id)) { Load(id); }
            Vector4 c;
            if (!_crop.TryGetValue(id, out c)) { return Vector4.zero; }
            return c;
        }
        // Keeps every crop side non-negative and leaves at least Handle px visible per axis.
        static void ClampCrop(ref Vector4 crop, float W, float H)
        {
            // Negative sides are raised to 0 first. If left plus right still leaves less than
            // Handle px, the right (or bottom) side is cut; left and top keep priority. Example:
            // W=200, left 150, right 60 gives 210 > 184, so right becomes 34.
            if (crop.x < 0f) { crop.x = 0f; }
            if (crop.y < 0f) { crop.y = 0f; }
            if (crop.z < 0f) { crop.z = 0f; }
            if (crop.w < 0f) { crop.w = 0f; }
            if (crop.x + crop.y > W - Handle) { crop.y = Mathf.Max(0f, W - Handle - crop.x); }
            if (crop.z + crop.w > H - Handle) { crop.w = Mathf.Max(0f, H - Handle - crop.z); }
        }

        /// <summary>
        /// Wraps one overlay. Returns the visible area in the overlay's unscaled coordinates,
        /// with its designed layout (natural), user position (drag), user size (corner drag),
        /// and/or user crop (edge drag) applied; on Repaint a scaling GUI matrix is pushed.
        /// MUST be paired with EndOverlay(). If the previous call left a matrix pushed (an
        /// exception path), it is restored first so nothing leaks.
        /// </summary>
        public static Rect BeginOverlay(string id, Rect natural, string label)
        {
            // Restores a matrix left pushed by an earlier BeginOverlay that never reached
            // EndOverlay.
            if (_matrixPushed) { GUI.matrix = _savedMatrix; _matrixPushed = false; }
            if (!_loaded.ContainsKey(id)) { Load(id); }
            if (!string.IsNullOrEmpty(label)) { _labels[id] = label; } // persist so closures may pass null

            // Precedence: a saved position replaces the natural origin; width and height always
            // come from natural.
            Vector2 p = new Vector2(natural.x, natural.y);
            Vector2? up;
            if (_pos.TryGetValue(id, out up) && up.HasValue) { p = up.Value; }
            float s = GetScale(id);
            Vector4 crop = GetCrop(id);
            // The crop is measured in these unscaled px. A saved crop that no longer fits a
            // smaller natural size is clamped before use.
            float W = natural.width, H = natural.height;
            ClampCrop(ref crop, W, H);

            // EDIT grabs (press = decide grip, drag = move/resize/crop, release = save).
            // Runs for every event type so the mouse events reach it.
            if (EditMode)
            {
                // HandleEdit updates p, s and crop in place. The results of the overlay being
                // dragged are kept in memory on every event, but settings are written only on
                // MouseUp inside HandleEdit.
                HandleEdit(id, ref p, ref s, ref crop, W, H);
                ClampCrop(ref crop, W, H);
                if (_activeId == id) { _pos[id] = p; _scale[id] = s; _crop[id] = crop; }
            }

            // The visible unscaled size after cropping, never below Handle.
            float cw = Mathf.Max(Handle, W - crop.x - crop.y);
            float ch = Mathf.Max(Handle, H - crop.z - crop.w);
            _curId = id;
            // The on-screen box is the crop offset and size scaled by s from p. Example:
            // p=(100,50), left 20, top 10, cw 160, ch 80, s=1.5 gives (130, 65, 240, 120).
            // EndOverlay outlines this box.
            _curVisible = new Rect(p.x + crop.x * s, p.y + crop.z * s, cw * s, ch * s);

            // The matrix is pushed only on Repaint. Mouse events are therefore in plain screen
            // coordinates, which is why HandleEdit works on the scaled box.
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                _savedMatrix = GUI.matrix;
                _matrixPushed = true;
                // no transform at s==1
                if (Mathf.Abs(s - 1f) > 0.0005f)
                {
                    // T(p)·S(s)·T(-p) maps a point q to p + s(q−p). The origin stays at p, and the
                    // returned area's corner lands on _curVisible's corner.
                    Matrix4x4 tr = Matrix4x4.Translate(new Vector3(p.x, p.y, 0f))
                        * Matrix4x4.Scale(new Vector3(s, s, 1f))
                        * Matrix4x4.Translate(new Vector3(-p.x, -p.y, 0f));
                    // The scale is multiplied onto the saved matrix, so any transform that was
                    // already active is kept.
                    GUI.matrix = _savedMatrix * tr;
                }
            }
            // Unscaled area that callers draw into, translated by area minus natural; the matrix
            // supplies the scaling.
            return new Rect(p.x + crop.x, p.y + crop.z, cw, ch);
        }

        public static void EndOverlay()
        {
            // The matrix is popped before the chrome is drawn, so the outline lines up with
            // _curVisible in screen space.
            if (_matrixPushed) { GUI.matrix = _savedMatrix; _matrixPushed = false; }
            if (EditMode && Event.current != null && Event.current.type == EventType.Repaint)
            {
                // _curId and _curVisible come from the latest BeginOverlay, so
                // BeginOverlay/EndOverlay pairs must not be nested across overlays.
                string name = (_curId != null && _labels.TryGetValue(_curId, out var lb)) ? lb : _curId;
                DrawEditChrome(_curVisible, name);
            }
        }

        // === edit grabs (drag body to move / corner to resize / mid-edge to
        //     crop) ============================================================== //
        static string _activeId;
        enum Mode { None, Move, Resize, Crop }
        static Mode _mode = Mode.None;
        /// <summary>
        /// Offset of the press point from the visible box's top-left, so the box does not jump
        /// under the cursor while it is moved.
        /// </summary>
        static Vector2 _dragOffWithin;
        /// <summary>
        /// Screen point of the corner opposite the grabbed one; it stays fixed while the scale
        /// changes.
        /// </summary>
        static Vector2 _resizeAnchor;
        /// <summary>
        /// True when the anchor is the right or bottom edge, so the box grows leftward or upward
        /// from it.
        /// </summary>
        static bool _anchorRight, _anchorBottom;
        /// <summary>
        /// The visible unscaled size captured on press; every drag computes the new scale against
        /// it.
        /// </summary>
        static float _baseW, _baseH; // cropped BASE box
        static int _cropEdge;        // HitHandle code: 5 left, 6 right, 7 top, 8 bottom
        static Matrix4x4 _savedMatrix;
        static bool _matrixPushed;
        static string _curId;
        static Rect _curVisible;

        /// <summary>
        /// Applies one event to one overlay. If this overlay owns the grab, a drag updates it and a
        /// release saves and ends it. Otherwise a left press may start a grab. Each handled event
        /// calls e.Use(), which marks the event as used, so overlays handled later do not also
        /// react to the same press.
        /// </summary>
        static void HandleEdit(string id, ref Vector2 p, ref float s,
                               ref Vector4 crop, float W, float H)
        {
            Event e = Event.current;
            if (e == null) { return; }
            // The same box BeginOverlay stores as _curVisible, in screen px.
            Rect vb = new Rect(p.x + crop.x * s, p.y + crop.z * s,
                               Mathf.Max(Handle, W - crop.x - crop.y) * s,
                               Mathf.Max(Handle, H - crop.z - crop.w) * s);
            if (_activeId == id && _mode == Mode.Move)
            {
                if (e.type == EventType.MouseDrag)
                {
                    // The box's corner follows the mouse and is clamped to stay on screen, e.g. a
                    // 240px-wide box on a 1920px screen gets x in [0,1680]. p is then worked back
                    // out by removing the scaled crop offset.
                    var v = e.mousePosition - _dragOffWithin;
                    v.x = Mathf.Clamp(v.x, 0f, Mathf.Max(0f, Screen.width - vb.width));
                    v.y = Mathf.Clamp(v.y, 0f, Mathf.Max(0f, Screen.height - vb.height));
                    p.x = v.x - crop.x * s;
                    p.y = v.y - crop.z * s;
                    e.Use();
                }
                else if (e.type == EventType.MouseUp) { SavePos(id, p); EndGrab(); e.Use(); }
                return;
            }
            if (_activeId == id && _mode == Mode.Resize)
            {
                if (e.type == EventType.MouseDrag)
                {
                    // The new scale is the larger of the two ratios: mouse distance from the
                    // anchor over the base size, per axis. Both axes use it, so the aspect is
                    // kept. Example: base 160x80, anchor (400,300), mouse (160,250): 240/160=1.5
                    // and 50/80=0.625, so d=1.5.
                    float d = Mathf.Max(Mathf.Abs(e.mousePosition.x - _resizeAnchor.x) / Mathf.Max(1f, _baseW),
                                        Mathf.Abs(e.mousePosition.y - _resizeAnchor.y) / Mathf.Max(1f, _baseH));
                    d = Mathf.Clamp(d, MinScale, MaxScale);
                    float nw = _baseW * d, nh = _baseH * d;
                    // With the anchor on the right, the box extends left from it: in the example,
                    // nx = 400 − 240 = 160.
                    float nx = _anchorRight ? (_resizeAnchor.x - nw) : _resizeAnchor.x;
                    float ny = _anchorBottom ? (_resizeAnchor.y - nh) : _resizeAnchor.y;
                    // p is placed so that the cropped corner, crop·d from p, lands exactly on (nx,
                    // ny).
                    p.x = nx - crop.x * d; p.y = ny - crop.z * d; s = d;
                    e.Use();
                }
                else if (e.type == EventType.MouseUp)
                {
                    // A resize moves the origin as well as the scale, so both are saved.
                    SavePos(id, p); SaveScale(id, s); EndGrab(); e.Use();
                }
                return;
            }
            if (_activeId == id && _mode == Mode.Crop)
            {
                if (e.type == EventType.MouseDrag)
                {
                    // screen px / s => natural px
                    switch (_cropEdge)
                    {
                        // The mouse's distance from p in screen px, divided by s, gives the
                        // unscaled left crop, so the left edge follows the cursor. The upper bound
                        // leaves Handle px before the right crop.
                        case 5: crop.x = Mathf.Clamp((e.mousePosition.x - p.x) / s, 0f, W - Handle - crop.y); break; // left
                        case 6: float rl = p.x + crop.x * s;
                                // (mouse − rl)/s is the new unscaled visible width, and the right
                                // crop is what remains of W. Example: W=200, left 20, s=2, p.x=100
                                // gives rl=140; mouse at 380 gives width 120, so right = 60.
                                crop.y = Mathf.Clamp(W - crop.x - (e.mousePosition.x - rl) / s, 0f, W - Handle - crop.x); break; // right
                        // Top and bottom mirror left and right on the y axis.
                        case 7: crop.z = Mathf.Clamp((e.mousePosition.y - p.y) / s, 0f, H - Handle - crop.w); break; // top
                        case 8: float bt = p.y + crop.z * s;
                                crop.w = Mathf.Clamp(H - crop.z - (e.mousePosition.y - bt) / s, 0f, H - Handle - crop.z); break; // bottom
                    }
                    e.Use();
                }
                else if (e.type == EventType.MouseUp) { SaveCrop(id, crop); EndGrab(); e.Use(); }
                return;
            }
            // PRESS only (mutually exclusive guards): corner -> scale, mid-edge
            // -> crop, body -> move.
            if (_activeId == null && e.type == EventType.MouseDown && e.button == 0)
            {
                // Grips reach half a Handle outside the box, so presses just outside it still
                // count. Corners are tested first.
                int hitPress = HitHandle(vb, e.mousePosition);
                if (hitPress >= 1 && hitPress <= 4)
                {
                    // Captures the visible unscaled size at press time as the base that drag
                    // scales are measured against.
                    _baseW = Mathf.Max(Handle, W - crop.x - crop.y);
                    _baseH = Mathf.Max(Handle, H - crop.z - crop.w);
                    BeginCornerResize(hitPress, vb);
                    _activeId = id; _mode = Mode.Resize; e.Use();
                }
                else if (hitPress >= 5 && hitPress <= 8)
                {
                    _cropEdge = hitPress; _activeId = id; _mode = Mode.Crop; e.Use();
                }
                else if (vb.Contains(e.mousePosition))
                {
                    _activeId = id; _mode = Mode.Move;
                    _dragOffWithin = e.mousePosition - new Vector2(vb.x, vb.y);
                    e.Use();
                }
            }
        }

        /// <summary>
        /// Releases all edit-grab state (move, resize, crop) to idle.
        /// </summary>
        static void EndGrab()
        {
            _activeId = null; _mode = Mode.None;
        }
        // 1..4 corners, 5..8 mid-edge grips; 0 = no grip.
        static int HitHandle(Rect vb, Vector2 m)
        {
            // Each grip is a Handle-sized square centred on a corner or edge midpoint, the same
            // squares DrawEditChrome draws. They are tested in order, so on small boxes a corner
            // wins where squares overlap. Codes: 1 top-left, 2 top-right, 3 bottom-left, 4
            // bottom-right.
            float g = Handle;
            if (new Rect(vb.x - g * 0.5f, vb.y - g * 0.5f, g, g).Contains(m)) { return 1; }
            if (new Rect(vb.xMax - g * 0.5f, vb.y - g * 0.5f, g, g).Contains(m)) { return 2; }
            if (new Rect(vb.x - g * 0.5f, vb.yMax - g * 0.5f, g, g).Contains(m)) { return 3; }
            if (new Rect(vb.xMax - g * 0.5f, vb.yMax - g * 0.5f, g, g).Contains(m)) { return 4; }
            if (new Rect(vb.x - g * 0.5f, vb.center.y - g * 0.5f, g, g).Contains(m)) { return 5; } // left
            if (new Rect(vb.xMax - g * 0.5f, vb.center.y - g * 0.5f, g, g).Contains(m)) { return 6; } // right
            if (new Rect(vb.center.x - g * 0.5f, vb.y - g * 0.5f, g, g).Contains(m)) { return 7; } // top
            if (new Rect(vb.center.x - g * 0.5f, vb.yMax - g * 0.5f, g, g).Contains(m)) { return 8; } // bottom
            return 0;
        }

        // Anchors the resize at the corner opposite the grabbed one.
        static void BeginCornerResize(int handle, Rect vb)
        {
            // The anchor is the corner opposite the grabbed one; the flags record on which side it
            // lies.
            switch (handle)
            {
                case 1: _resizeAnchor = new Vector2(vb.xMax, vb.yMax); _anchorRight = true; _anchorBottom = true; break;
                case 2: _resizeAnchor = new Vector2(vb.x, vb.yMax); _anchorRight = false; _anchorBottom = true; break;
                case 3: _resizeAnchor = new Vector2(vb.xMax, vb.y); _anchorRight = true; _anchorBottom = false; break;
                case 4: _resizeAnchor = new Vector2(vb.x, vb.y); _anchorRight = false; _anchorBottom = false; break;
            }
        }

        /// <summary>
        /// Draws a centred 520x44 banner and reacts only to Repaint and MouseDown. A press that an
        /// overlay already used no longer reaches it, and no press is accepted while a grab is
        /// active.
        /// </summary>
        public static void DrawEditBanner()
        {
            if (!EditMode) { return; }
            Event e = Event.current;
            if (e == null) { return; }
            if (e.type != EventType.Repaint && e.type != EventType.MouseDown) { return; }
            EnsureStyles();
            const float bw = 520f, bh = 44f;
            float x = (Screen.width - bw) * 0.5f, y = (Screen.height - bh) * 0.5f;
            Rect r = new Rect(x, y, bw, bh);
            if (e.type == EventType.Repaint)
            {
                GUI.DrawTexture(r, _editBg);
                GUI.Label(r, "LAYOUT EDIT  ·  drag to move  ·  grab edges/corners to resize  ·  click here to finish", _editLabel);
            }
            else if (e.type == EventType.MouseDown && _activeId == null && r.Contains(e.mousePosition))
            {
                SetEdit(false); e.Use();
            }
        }

        /// <summary>
        /// Draws a 2px border just inside rect, the eight grips on the rect's edges, and a name tag
        /// 18px above it that is at least 80px wide.
        /// </summary>
        static void DrawEditChrome(Rect rect, string label)
        {
            EnsureStyles();
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 2f), _editBorder);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 2f, rect.width, 2f), _editBorder);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 2f, rect.height), _editBorder);
            GUI.DrawTexture(new Rect(rect.xMax - 2f, rect.y, 2f, rect.height), _editBorder);
            DrawHandle(rect.x, rect.y);
            DrawHandle(rect.xMax, rect.y);
            DrawHandle(rect.x, rect.yMax);
            DrawHandle(rect.xMax, rect.yMax);
            DrawHandle(rect.x, rect.center.y);   // left
            DrawHandle(rect.xMax, rect.center.y);   // right
            DrawHandle(rect.center.x, rect.y);   // top
            DrawHandle(rect.center.x, rect.yMax);   // bottom
            Rect tag = new Rect(rect.x, rect.y - 18f, Mathf.Max(80f, rect.width), 16f);
            GUI.DrawTexture(tag, _editBg);
            GUI.Label(tag, "  " + label, _editLabel);
        }

        static void DrawHandle(float cx, float cy)
        {
            float s = Handle;
            GUI.DrawTexture(new Rect(cx - s * 0.5f, cy - s * 0.5f, s, s), _editHandle);
        }

        static Texture2D _editBg, _editBorder, _editHandle;
        static GUIStyle _editLabel;
        /// <summary>
        /// The textures and style are created lazily and made again whenever Unity reports them
        /// null. HideAndDontSave keeps Unity from showing, saving or unloading them.
        /// </summary>
        static void EnsureStyles()
        {
            if (_editBg == null)
            {
                _editBg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _editBg.SetPixel(0, 0, new Color(0f, 0.55f, 0.85f, 0.85f)); _editBg.Apply();
                _editBg.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_editBorder == null)
            {
                _editBorder = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _editBorder.SetPixel(0, 0, new Color(0.4f, 0.85f, 1f, 0.95f)); _editBorder.Apply();
                _editBorder.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_editHandle == null)
            {
                _editHandle = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _editHandle.SetPixel(0, 0, new Color(1f, 0.85f, 0.2f, 0.95f)); _editHandle.Apply();
                _editHandle.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_editLabel == null)
            {
                // Copies the skin's label style when a skin is present.
                _editLabel = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _editLabel.fontSize = 13;
                _editLabel.alignment = TextAnchor.MiddleCenter;
                _editLabel.normal.textColor = Color.white;
                try
                {
                    // Bold is set through the private field by reflection; if that fails the label
                    // keeps its normal weight.
                    var fi = typeof(GUIStyle).GetField("m_FontStyle",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    if (fi != null) { fi.SetValue(_editLabel, (int)FontStyle.Bold); }
                }
                catch { }
            }
        }

        // === persistence ===================================================== //
        static void Load(string id)
        {
            // The id is marked first, so a failed read is not retried. Each part falls back on its
            // own: a bad position gives null, a bad scale gives 1, a bad crop gives zero.
            _loaded[id] = true;
            string raw = "";
            // pos
            try { raw = DartSettings.GetString("overlay_pos_" + id, ""); } catch { }
            if (string.IsNullOrEmpty(raw)) { _pos[id] = null; }
            else
            {
                // The position is accepted only as exactly two invariant-culture numbers, "x,y".
                string[] parts = raw.Split(',');
                float px, py;
                if (parts.Length == 2 &&
                    float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out px) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out py))
                {
                    _pos[id] = new Vector2(px, py);
                }
                else { _pos[id] = null; }
            }
            // scale
            float sc = 1f;
            try
            {
                string s = DartSettings.GetString("overlay_scale_" + id, "");
                float v;
                if (!string.IsNullOrEmpty(s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    // A saved scale outside the allowed range is clamped rather than rejected.
                    sc = Mathf.Clamp(v, MinScale, MaxScale);
                }
            }
            catch { }
            _scale[id] = sc;
            // crop
            Vector4 cr = Vector4.zero;
            try
            {
                string c = DartSettings.GetString("overlay_crop_" + id, "");
                if (!string.IsNullOrEmpty(c))
                {
                    string[] parts = c.Split(',');
                    float li, ri, ti, bi;
                    if (parts.Length == 4 &&
                        float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out li) &&
                        float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out ri) &&
                        float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out ti) &&
                        float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out bi))
                    {
                        // Only negative sides are fixed here; the upper bound needs the natural
                        // size and is applied by ClampCrop in BeginOverlay.
                        cr = new Vector4(Mathf.Max(0f, li), Mathf.Max(0f, ri), Mathf.Max(0f, ti), Mathf.Max(0f, bi));
                    }
                }
            }
            catch { }
            _crop[id] = cr;
        }
        static void SavePos(string id, Vector2 p)
        {
            // Memory is updated before the write, so if the write fails the new position still
            // holds for this session; the failure is only logged.
            _pos[id] = p;
            try
            {
                // Written with at most two decimals in invariant culture, which Load parses the
                // same way whatever the locale.
                DartSettings.SetString("overlay_pos_" + id,
                    p.x.ToString("0.##", CultureInfo.InvariantCulture) + "," +
                    p.y.ToString("0.##", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { Debug.LogWarning("[DartOverlayLayout] save pos: " + ex.Message); }
        }
        static void SaveScale(string id, float s)
        {
            _scale[id] = s;
            // Scale keeps at most three decimals.
            try { DartSettings.SetString("overlay_scale_" + id, s.ToString("0.###", CultureInfo.InvariantCulture)); }
            catch (Exception ex) { Debug.LogWarning("[DartOverlayLayout] save scale: " + ex.Message); }
        }
        static void SaveCrop(string id, Vector4 c)
        {
            _crop[id] = c;
            try
            {
                // Crop sides keep at most one decimal, in left,right,top,bottom order as Load
                // expects.
                DartSettings.SetString("overlay_crop_" + id,
                    c.x.ToString("0.#", CultureInfo.InvariantCulture) + "," +
                    c.y.ToString("0.#", CultureInfo.InvariantCulture) + "," +
                    c.z.ToString("0.#", CultureInfo.InvariantCulture) + "," +
                    c.w.ToString("0.#", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { Debug.LogWarning("[DartOverlayLayout] save crop: " + ex.Message); }
        }
    }
}
