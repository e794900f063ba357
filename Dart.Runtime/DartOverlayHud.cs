/*
 * Draws a right-aligned IMGUI overlay of up to four stacked panels: version, FPS, stage details
 * and play statistics. Update averages frame times into an FPS value. On each Repaint, OnGUI
 * rebuilds cached strings on timers (0.25 s for text, 1 s for stage data) and then lays out each
 * visible panel through a paired DartOverlayLayout.BeginOverlay/EndOverlay call. The static Show*
 * flags are shared with the settings panel through the Toggle* hooks, stored in DartSettings, and
 * loaded in Awake. Stage data comes from the cached stage loader, from reflection over
 * GameManager's managers and from a Quantum frame filter, and any failure there leaves that row
 * empty.
 */
namespace Dart.Runtime {
    using System;
    using System.Reflection;
    using Quantum;
    using UnityEngine;

    // Runtime info overlay: version / FPS / stage info / session stats.
    // -----------------------------------------------------------------------
    // Right-aligned overlay, anchored at (-12, -52) from the bottom-right corner,
    // panels stacked upward (version lowest, then FPS, STAGE, Stats). Stage info
    // is read lazily and throttled.
    // -----------------------------------------------------------------------
    // Visibility is wired through the settings panel, which calls the per-overlay
    // Toggle* hooks below.
    internal class DartOverlayHud : UnityEngine.MonoBehaviour {
        /// <summary>
        /// These keys are used both for DartSettings and for the older DartPrefs fallback in Awake,
        /// so renaming one drops the user's saved choice for that panel.
        /// </summary>
        private const string K_Version = "DART_HUD_ShowVersion";
        private const string K_Fps     = "DART_HUD_ShowFps";
        private const string K_Stage   = "DART_HUD_ShowStage";
        private const string K_Stats   = "DART_HUD_ShowStats";
        /// <summary>
        /// Set in Awake by the first component to wake; any later duplicate destroys itself before
        /// touching the flags.
        /// </summary>
        public static DartOverlayHud Instance { get; private set; }
        // Version and FPS default ON when the user has never saved a value, so the
        // HUD is visible out of the box. Settings panel toggles take effect immediately.
        public static bool ShowVersion { get; private set; }
        public static bool ShowFps { get; private set; }
        public static bool ShowStageInfo { get; private set; }
        public static bool ShowStats { get; private set; }
        /// <summary>
        /// The flag flips before the write, so the HUD reacts even if DartSettings throws; the
        /// catch swallows that error, and the choice then lasts only for the current session.
        /// </summary>
        public static void ToggleVersion() { ShowVersion = !ShowVersion;
            try { DartSettings.SetBool(K_Version, ShowVersion); } catch { }
            Debug.Log("[DartOverlayHud] ShowVersion=" + ShowVersion); }
        public static void ToggleFps()     { ShowFps = !ShowFps;
            try { DartSettings.SetBool(K_Fps, ShowFps); } catch { }
            Debug.Log("[DartOverlayHud] ShowFps=" + ShowFps); }
        public static void ToggleStageInfo() { ShowStageInfo = !ShowStageInfo;
            try { DartSettings.SetBool(K_Stage, ShowStageInfo); } catch { }
            Debug.Log("[DartOverlayHud] ShowStageInfo=" + ShowStageInfo); }
        public static void ToggleStats() { ShowStats = !ShowStats;
            try { DartSettings.SetBool(K_Stats, ShowStats); } catch { }
            Debug.Log("[DartOverlayHud] ShowStats=" + ShowStats); }
        /// <summary>
        /// Raw stage rows filled by RefreshStageInfo. An empty string means there is no data for
        /// that row, and RefreshStageTextCache drops it from the panel.
        /// </summary>
        private string _stageLine1 = "";
        private string _stageLine2 = "";
        private string _stageLine3 = "";
        /// <summary>
        /// Shown until the first RefreshTextCaches tick replaces it.
        /// </summary>
        private string _fpsText = "FPS: --";
        /// <summary>
        /// Overwritten in place by RefreshTextCaches. The fixed length of four keeps the Stats
        /// panel at pad*2+24+4*24, which is 140 px with vpad 10.
        /// </summary>
        private readonly string[] _statsText = new string[] { "", "", "", "" };
        private readonly string[] _stageBuf = new string[3];
        // Reused 1/2/3-line display views over _stageBuf: DrawPanel runs every
        // OnGUI while the HUD is visible, so building a fresh ternary-string
        // array each frame allocated; switching among these avoids that.
        private readonly string[] _stageView1 = new string[1];
        private readonly string[] _stageView2 = new string[2];
        private readonly string[] _stageView3 = new string[3];
        private static readonly string[] s_stageNoneMsg = new string[] { "(no stage loaded)" };
        /// <summary>
        /// A single shared slot: every s_oneLine call overwrites it, so OnGUI passes the same row
        /// to PanelHeight and DrawPanelAt right after each call.
        /// </summary>
        private static readonly string[] s_oneLineBuf = new string[1];
        /// <summary>
        /// Always points at the placeholder or at one of the views, never null, because PanelHeight
        /// reads its Length.
        /// </summary>
        private string[] _stageText = s_stageNoneMsg;
        private UnityEngine.GUIStyle _sty;
        private UnityEngine.GUIStyle _styHeader;
        private UnityEngine.Texture2D _bg;
        /// <summary>
        /// Deadlines in unscaled time. They start at 0, so the first Repaint refreshes immediately.
        /// </summary>
        private float _stageNext;
        private float _textNext;
        private int _stageCount;
        private float _fpsAccum;
        private int _fpsFrames;
        private float _fpsNext;
        private float _fpsValue;

        private void Awake() {
            // Destroy(this) removes only this component, not its GameObject.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            // Version/FPS default ON when unset; older prefs seed the other rows.
            // Then persist the FPS/Stage/Stats values so their rows show the correct state.
            try {
                // Version reads DartSettings alone and defaults on. The others fall back to
                // DartPrefs: Fps is on unless DartPrefs holds a value other than 1, while Stage
                // and Stats are on only if DartPrefs holds 1. Example: no DartSettings entry and
                // DartPrefs K_Stage=1 gives ShowStageInfo true, which is then written to
                // DartSettings.
                ShowVersion = DartSettings.GetBool(K_Version, true);
                ShowFps = DartSettings.GetBool(K_Fps, DartPrefs.GetInt(K_Fps, 1) == 1);
                ShowStageInfo = DartSettings.GetBool(K_Stage, DartPrefs.GetInt(K_Stage, 0) == 1);
                ShowStats = DartSettings.GetBool(K_Stats, DartPrefs.GetInt(K_Stats, 0) == 1);
                DartSettings.SetBool(K_Fps, ShowFps);
                DartSettings.SetBool(K_Stage, ShowStageInfo);
                DartSettings.SetBool(K_Stats, ShowStats);
            } catch { }
        }

        private void Update() {
            // Unscaled time keeps pausing or time-scale changes from skewing the reading.
            _fpsAccum += Time.unscaledDeltaTime;
            _fpsFrames++;
            // Average the FPS over ~0.25 s windows; the readout string itself is
            // rebuilt separately in RefreshTextCaches.
            if (_fpsAccum >= 0.25f) {
                // Example: 15 frames over 0.26 s gives 57.7, which RefreshTextCaches later rounds
                // to "FPS: 58". Both accumulators then reset for the next window.
                _fpsValue = _fpsFrames / _fpsAccum;
                _fpsAccum = 0f;
                _fpsFrames = 0;
            }
        }

        private void OnGUI() {
            // Hidden when no HUD entry is on AND no overlay layout is open (so HUD
            // boxes can be edited even while their toggle is off).
            if (!ShowVersion && !ShowFps && !ShowStageInfo && !ShowStats && !DartOverlayLayout.EditMode) return;
            // Hide behind the settings panel. Not while editing layout.
            if (KeybindPanel.IsOpen && !DartOverlayLayout.EditMode) return;
            // Event.current is only set during GUI event processing, so there is nothing to draw
            // without it.
            Event ev = Event.current;
            if (ev == null) return;
            // Styles are built lazily here because GUI.skin is only usable inside OnGUI.
            EnsureStyles();
            // Refresh cached text only on a Repaint and at bounded intervals, so
            // per-frame OnGUI callbacks just reuse the cached rows.
            if (ev.type == EventType.Repaint) {
                float now = Time.unscaledTime;
                if (now >= _textNext) { _textNext = now + 0.25f; RefreshTextCaches(); }
                // Stage data is only queried while the Stage panel is enabled. In edit mode with
                // it off, the box shows the last cached text or the placeholder.
                if (ShowStageInfo && now >= _stageNext) {
                    _stageNext = now + 1f; RefreshStageInfo(); RefreshStageTextCache();
                }
            }

            // Each overlay mode is a box at its own position (layout mode saves
            // custom positions, else defaults). Defaults stack upward from the
            // bottom-right corner (-12,-52): Version, then FPS, STAGE, Stats. An
            // overlay with a saved position floats on its own and doesn't push the stack.
            const float margin = 12f;
            const float topMargin = 52f;
            // Left edge of a 380-px column whose right edge sits 12 px from the screen edge.
            // Example at 1920x1080: x=1528, and the stack starts at y=1028.
            float defRight = Screen.width - 380f - margin;
            float nextY = Screen.height - topMargin;
            float vpad = 10f;
            // Every block follows the same steps: measure the panel, build a default rect
            // bottom-aligned at nextY, draw at whatever rect BeginOverlay returns, then call
            // EndOverlay. Example: the version panel is 10*2+24=44 px tall, so its default y is
            // 984 and the next panel ends at 980.
            if (ShowVersion || DartOverlayLayout.EditMode) {
                string vrow = "v" + DartBuildInfo.Version;
                float vh = PanelHeight(null, s_oneLine(vrow), vpad);
                Rect vdef = new Rect(defRight, nextY - vh, 380f, vh);
                Rect vpos = DartOverlayLayout.BeginOverlay("hud_version", vdef, "Version");
                DrawPanelAt(vpos, vpad, null, s_oneLine(vrow));
                DartOverlayLayout.EndOverlay();
                if (!HasUserPos("hud_version")) nextY = vdef.y - 4f;
            }
            if (ShowFps || DartOverlayLayout.EditMode) {
                float fh = PanelHeight(null, s_oneLine(_fpsText), vpad);
                Rect fdef = new Rect(defRight, nextY - fh, 380f, fh);
                Rect fpos = DartOverlayLayout.BeginOverlay("hud_fps", fdef, "FPS");
                DrawPanelAt(fpos, vpad, null, s_oneLine(_fpsText));
                DartOverlayLayout.EndOverlay();
                if (!HasUserPos("hud_fps")) nextY = fdef.y - 8f;
            }
            // The Stage panel is one to three lines tall, so the default position of Stats above
            // it shifts whenever stage data changes.
            if (ShowStageInfo || DartOverlayLayout.EditMode) {
                float sh = PanelHeight("STAGE", _stageText, vpad);
                Rect sdef = new Rect(defRight, nextY - sh, 380f, sh);
                Rect spos = DartOverlayLayout.BeginOverlay("hud_stage", sdef, "Stage");
                DrawPanelAt(spos, vpad, "STAGE", _stageText);
                DartOverlayLayout.EndOverlay();
                if (!HasUserPos("hud_stage")) nextY = sdef.y - 8f;
            }
            // Stats is topmost, so nothing after it needs nextY.
            if (ShowStats || DartOverlayLayout.EditMode) {
                float th = PanelHeight("STATS", _statsText, vpad);
                Rect tdef = new Rect(defRight, nextY - th, 380f, th);
                Rect tpos = DartOverlayLayout.BeginOverlay("hud_stats", tdef, "Stats");
                DrawPanelAt(tpos, vpad, "STATS", _statsText);
                DartOverlayLayout.EndOverlay();
            }
        }

        // True once the overlay has a layout position saved (or is mid-drag), so it
        // floats where set and stops pushing the default stack.
        private static bool HasUserPos(string id) { return DartOverlayLayout.HasUserPos(id); }

        // Reused wrapper for single-line panels (avoids a per-frame array).
        private static string[] s_oneLine(string l) { s_oneLineBuf[0] = l; return s_oneLineBuf; }

        // Refresh the cached display strings: FPS text every cache tick; the
        // 4-line Stats rows only while the Stats panel is actually shown.
        private void RefreshTextCaches() {
            // Rebuilt every tick whether or not the FPS panel is shown.
            _fpsText = "FPS: " + Mathf.RoundToInt(_fpsValue).ToString();
            // While the Stats panel is hidden its rows keep their old values, or empty strings
            // before the first build. They refresh within 0.25 s of being shown.
            if (!ShowStats && !DartOverlayLayout.EditMode) return;
            int rs = DartStats.S_RunsStarted, rc = DartStats.S_RunsCompleted;
            int w = DartStats.S_Wins, l = DartStats.S_Losses;
            int ss = DartStats.S_SaveStates, ls = DartStats.S_LoadStates;
            float avg = DartStats.AverageRunSec(false);
            // With no completed runs, the average shows a dash instead of a number.
            string avgS = (rc > 0) ? (avg.ToString("0.0") + "s") : "\u2014";
            _statsText[0] = "Time: " + DartStats.FormatDuration(DartStats.S_TimePlayedSec)
                + "  |  Total: " + DartStats.FormatDuration(DartStats.L_TimePlayedSec);
            // Example: rc=3, rs=5, w=2, l=1 gives "Runs 3/5  W 2  L 1".
            _statsText[1] = "Runs " + rc + "/" + rs + "  W " + w + "  L " + l;
            _statsText[2] = "Saves " + ss + "  Loads " + ls + "  Avg " + avgS;
            _statsText[3] = "Lifetime: " + DartStats.L_RunsCompleted + " runs, "
                + DartStats.L_Wins + "W/" + DartStats.L_Losses + "L";
        }

        // Compose the stage lines into the reused buffer (no per-frame array/
        // ternary allocation) and point at the matching pre-allocated view.
        private void RefreshStageTextCache() {
            // All three rows empty switches the panel to the shared one-line placeholder.
            if (string.IsNullOrEmpty(_stageLine1) && string.IsNullOrEmpty(_stageLine2) &&
                string.IsNullOrEmpty(_stageLine3)) {
                _stageText = s_stageNoneMsg;
                _stageCount = 0;
                return;
            }
            // Non-empty rows are packed to the front in order. Example: rows 1 and 3 set and row 2
            // empty gives n=2 and a view of [row1, row3].
            int n = 0;
            if (!string.IsNullOrEmpty(_stageLine1)) _stageBuf[n++] = _stageLine1;
            if (!string.IsNullOrEmpty(_stageLine2)) _stageBuf[n++] = _stageLine2;
            if (!string.IsNullOrEmpty(_stageLine3)) _stageBuf[n++] = _stageLine3;
            _stageCount = n;
            // Copying into a view of exactly n slots makes Length equal the real line count, which
            // PanelHeight and DrawPanelAt both rely on.
            if (n == 3) { _stageView3[0] = _stageBuf[0]; _stageView3[1] = _stageBuf[1];
                _stageView3[2] = _stageBuf[2]; _stageText = _stageView3; }
            else if (n == 2) { _stageView2[0] = _stageBuf[0]; _stageView2[1] = _stageBuf[1];
                _stageText = _stageView2; }
            else { _stageView1[0] = _stageBuf[0]; _stageText = _stageView1; }
        }

        private float DrawPanel(float x, float bottomY, float w, float pad, string header, string[] lines) {
            float h = PanelHeight(header, lines, pad);
            // Converts a bottom edge into a top edge, so the panel grows upward from bottomY.
            float y = bottomY - h;
            DrawPanelAt(new Rect(x, y, w, h), pad, header, lines);
            return h;
        }

        private static float PanelHeight(string header, string[] lines, float pad) {
            // Example: a "STAGE" header with 2 lines and pad 10 gives 20+24+48=92 px.
            float headH = string.IsNullOrEmpty(header) ? 0f : 24f;
            return pad * 2f + headH + lines.Length * 24f;
        }

        private void DrawPanelAt(Rect rect, float pad, string header, string[] lines) {
            // Only Repaint events draw; layout and input events fall through, and BeginOverlay
            // handles positioning and dragging.
            if (Event.current.type != EventType.Repaint) return;
            DartOverlayStyle.DrawBg(rect);
            float y = rect.y + pad;
            if (!string.IsNullOrEmpty(header)) {
                DartOverlayStyle.Label(new Rect(rect.x + pad, y, rect.width - pad * 2f, 24f), header, _styHeader);
                y += 24f;
            }
            for (int i = 0; i < lines.Length; i++) {
                DartOverlayStyle.Label(new Rect(rect.x + pad, y, rect.width - pad * 2f, 24f), lines[i], _sty);
                y += 24f;
            }
        }

        private void EnsureStyles() {
            if (_bg == null) { _bg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.7f)); _bg.Apply(); _bg.hideFlags = HideFlags.HideAndDontSave; }
            if (_sty == null) {
                // Falls back to a default-constructed base style when no skin is set.
                _sty = new UnityEngine.GUIStyle(UnityEngine.GUI.skin != null ? UnityEngine.GUI.skin.label : null);
                _sty.fontSize = 17; _sty.normal.textColor = new Color(0.95f, 0.95f, 0.95f, 1f);
                _sty.alignment = UnityEngine.TextAnchor.MiddleLeft;
            }
            // The header clones the body style and only changes its colour, so it depends on _sty
            // being created first.
            if (_styHeader == null) { _styHeader = new UnityEngine.GUIStyle(_sty); _styHeader.normal.textColor = new Color(0.78f, 0.78f, 0.78f, 1f); }
        }

        // ---- Stage info: cached stage loader plus reflection over GameManager → Online/Simulation/DataManager.
        private void RefreshStageInfo() {
            // All rows are cleared first, so any source that yields nothing leaves its row empty
            // and out of the panel.
            _stageLine1 = _stageLine2 = _stageLine3 = "";
            try {
                // Level/layout from the cached stage layout loader.
                var l = DartBridge.GetCachedStageLayoutLoader();
                if (l != null) {
                    string level = l.StageData != null ? l.StageData.name : "";
                    string layout = l.LayoutID ?? "";
                    // The row reads "level / layout", or just the level. A layout without a level
                    // name shows nothing.
                    if (!string.IsNullOrEmpty(level)) _stageLine1 = string.IsNullOrEmpty(layout) ? level : (level + " / " + layout);
                }
                string roomName = TryGetRoomName();
                string region = TryGetRegion();
                if (!string.IsNullOrEmpty(roomName) || !string.IsNullOrEmpty(region))
                    _stageLine2 = "Room " + (string.IsNullOrEmpty(roomName) ? "\u2014" : roomName) + (string.IsNullOrEmpty(region) ? "" : "  [" + region + "]");
                int players = TryGetPlayerCount();
                string ch = TryGetSelfCharacter();
                if (players > 0 || !string.IsNullOrEmpty(ch))
                    _stageLine3 = (players > 0 ? players.ToString() + " players" : "") + (!string.IsNullOrEmpty(ch) ? ((players > 0 ? "  •  " : "") + ch) : "");
            } catch (Exception e) { _stageLine1 = "(stage err: " + e.GetType().Name + ")"; }
        }

        /// <summary>
        /// Looks up instance members, public or not, and checks fields before properties of the
        /// same name. It returns null for a null owner or a missing member. An exception from a
        /// property getter propagates to the caller's catch.
        /// </summary>
        private static object FieldOrProp(object owner, string name) {
            if (owner == null) return null;
            var t = owner.GetType();
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return f.GetValue(owner);
            var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p != null) return p.GetValue(owner, null);
            return null;
        }
        private static string TryGetRoomName() {
            try {
                var gm = GameManager.Instance; var om = gm != null ? gm.OnlineManager : null;
                var sys = om != null ? om.StellarSystem : null;
                if (sys == null) return "";
                // Only meaningful while actually in a Photon room.
                if (!sys.IsInPhotonRoom) return "";
                // A GetCurrentRoomID method is tried first. If it is absent or returns null, the
                // CurrentRoomID member is tried, then RoomName.
                var m = sys.GetType().GetMethod("GetCurrentRoomID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null) { var r = m.Invoke(sys, null); if (r != null) return r.ToString(); }
                var v = FieldOrProp(sys, "CurrentRoomID") ?? FieldOrProp(sys, "RoomName");
                return v != null ? v.ToString() : "";
            } catch { return ""; }
        }
        private static string TryGetRegion() {
            try {
                var gm = GameManager.Instance; var om = gm != null ? gm.OnlineManager : null;
                var sys = om != null ? om.StellarSystem : null;
                if (sys == null) return "";
                // Unlike the room name, the region is read even outside a Photon room.
                var v = FieldOrProp(sys, "CurrentOnlineRegion");
                return v != null ? v.ToString() : "";
            } catch { return ""; }
        }
        private static int TryGetPlayerCount() {
            try {
                var gm = GameManager.Instance; var sm = gm != null ? gm.SimulationManager : null;
                // Counts the entities holding a StellarCharacter component in the Quantum verified
                // frame. No simulation or frame yet reports 0, which hides the player count.
                var sss = sm != null ? sm.StellarSystem : null; var f = sss != null ? sss.VerifiedFrame : null;
                if (f == null) return 0;
                int count = 0;
                var filter = f.Filter<Quantum.StellarCharacter>();
                EntityRef e; StellarCharacter _c;
                while (filter.Next(out e, out _c)) count++;
                return count;
            } catch { return 0; }
        }
        private static string TryGetSelfCharacter() {
            try {
                var gm = GameManager.Instance; if (gm == null) return "";
                var dm = gm.DataManager; if (dm == null) return "";
                // The first non-null of the three members is used, checked in this order.
                var v = FieldOrProp(dm, "SelectedCharacterName") ?? FieldOrProp(dm, "CurrentCharacterName") ?? FieldOrProp(dm, "LocalCharacterName");
                return v != null ? v.ToString() : "";
            } catch { return ""; }
        }
    }
}
