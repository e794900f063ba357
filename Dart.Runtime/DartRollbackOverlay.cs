/*
 * Draws a movable HUD panel with the lobby rollback status line and, while a session runs, a
 * second line of deterministic net stats. Both strings are refreshed at most every 0.25s, on
 * Repaint only, and cached in between. The panel's rect comes from DartOverlayLayout under the id
 * "hud_rollback". Visibility is a persisted toggle, but layout edit mode draws the panel
 * regardless.
 */
using UnityEngine;

namespace Dart.Runtime
{
    internal sealed class DartRollbackOverlay : MonoBehaviour
    {
        public static DartRollbackOverlay Instance { get; private set; }

        // Display toggle persists in settings
        private const string K_Show = "DART_HUD_ShowRollback";
        public static bool Show { get; private set; }

        /// <summary>
        /// Only flips and persists the flag. OnGUI reads Show on every call, so the change shows on
        /// the next GUI pass.
        /// </summary>
        public static void Toggle()
        {
            Show = !Show;
            try { DartSettings.SetBool(K_Show, Show); } catch { }
            Debug.Log("[DartRollbackOverlay] Show=" + Show);
        }

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            // On a read failure, Show keeps its current static value, which is false unless
            // toggled.
            try { Show = DartSettings.GetBool(K_Show, false); } catch { }
        }

        // Cached styles (no per-frame alloc)
        private GUIStyle _sty, _styNet;
        private string _cachedLine = "";
        private string _cachedNet = "";
        private float _textNext;

        private void OnGUI()
        {
            if (!Show && !DartOverlayLayout.EditMode) return;
            // Hidden while the keybind panel is open
            if (KeybindPanel.IsOpen && !DartOverlayLayout.EditMode) return;
            Event e = Event.current;
            if (e == null) return;
            EnsureStyles();
            // Recompute the text every 0.25s, only on Repaint
            if (e.type == EventType.Repaint && Time.unscaledTime >= _textNext)
            {
                _textNext = Time.unscaledTime + 0.25f;
                _cachedLine = DartRollbackLobby.GetStatusLine();
                _cachedNet = DartRollbackMode.GetNetStatsLine();
            }
            bool hasNet = !string.IsNullOrEmpty(_cachedNet);
            // The panel is 44 high without a session and 64 with the net line. Its default spot is
            // 380 wide, 12px from the right edge and 80px above the bottom.
            float h = 44f + (hasNet ? 20f : 0f);
            var defRect = new Rect(Screen.width - 380f - 12f, Screen.height - 80f, 380f, h);
            // BeginOverlay may return a moved or resized rect; drawing uses r, not defRect.
            Rect r = DartOverlayLayout.BeginOverlay("hud_rollback", defRect, "Rollback");
            // Background and labels are drawn on Repaint only
            if (e.type == EventType.Repaint)
            {
                DartOverlayStyle.DrawBg(r);
                float ty = r.y + 10f;
                if (_sty != null) DartOverlayStyle.Label(new Rect(r.x + 10f, ty, r.width - 20f, 24f), _cachedLine, _sty);
                if (hasNet && _styNet != null) DartOverlayStyle.Label(new Rect(r.x + 10f, ty + 24f, r.width - 20f, 20f), _cachedNet, _styNet);
            }

            // Runs for every event type, not just Repaint, so each BeginOverlay is always matched.
            DartOverlayLayout.EndOverlay();
        }

        private void EnsureStyles()
        {
            if (_sty == null)
            {
                // Styles are built lazily inside OnGUI because GUI.skin is only usable during a
                // GUI pass.
                _sty = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _sty.fontSize = 17;
                _sty.normal.textColor = new Color(0.95f, 0.95f, 0.95f, 1f);
                _sty.alignment = TextAnchor.MiddleLeft;
            }
            if (_styNet == null)
            {
                _styNet = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styNet.fontSize = 14;
                _styNet.normal.textColor = new Color(0.7f, 0.85f, 1.0f, 0.9f);
                _styNet.alignment = TextAnchor.MiddleLeft;
            }
        }
    }
}
