/*
 * Draws a movable HUD panel of run timing read from DartPbTracker, placed through
 * DartOverlayLayout. It stays hidden while the keybind panel is open or no stage is set, except in
 * layout edit mode. Instance keeps a single copy, and the on/off flag is a static that Toggle
 * flips and stores through DartSettings and that Awake reloads. OnGUI lays out on every event but
 * paints only on Repaint, rebuilding its three text lines at most every 0.1 s of unscaled time and
 * reusing them in between.
 */
using System.Reflection;
using UnityEngine;

// In-game PB HUD: a small panel showing the CURRENT stage, CURRENT-RUN time,
// PERSONAL BEST, and the difference between the LAST run and PB (green
// when faster, red when slower). Reads DartPbTracker directly.

namespace Dart.Runtime
{
    internal sealed class DartPbOverlay : MonoBehaviour
    {
        /// <summary>
        /// Static so Toggle works without an instance; Awake replaces this default with the stored
        /// value.
        /// </summary>
        public static bool Enabled { get; private set; } = true;
        public static DartPbOverlay Instance { get; private set; }

        // Persisted through DartSettings; default ON.
        const string K_Enabled = "DART_HUD_ShowPb";

        public static void Toggle()
        {
            Enabled = !Enabled;
            try { DartSettings.SetBool(K_Enabled, Enabled); } catch { /* settings layer optional */ }
            UnityEngine.Debug.Log("[DartPbOverlay] Enabled=" + Enabled);
        }

        void Awake()
        {
            // Destroys only this extra component, not its GameObject.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            try { Enabled = DartSettings.GetBool(K_Enabled, true); } catch { /* settings layer optional */ }
        }

        GUIStyle _styHeader, _styBody;
        Texture2D _bg;

        void OnGUI()
        {
            if (!Enabled && !DartOverlayLayout.EditMode) return;
            // self-suppress while the keybind panel is up so it's not painted
            // on top. Edit-mode wins.
            if (KeybindPanel.IsOpen && !DartOverlayLayout.EditMode) return;
            Event e = Event.current;
            if (e == null) return;
            if (string.IsNullOrEmpty(DartPbTracker.CurrentStage) && !DartOverlayLayout.EditMode) return;
            // Styles are created lazily on the first repaint, before any label uses them.
            if (e.type == EventType.Repaint) EnsureStyles();
            // Default panel is 200×84, anchored 14 px from the top-right corner: on a 1920-wide
            // screen its x is 1706.
            Rect defaultPos = new Rect(Screen.width - 200f - 14f, 14f, 200f, 84f);
            Rect panel = DartOverlayLayout.BeginOverlay("pb", defaultPos, "PB");
            // Only BeginOverlay sees the non-repaint events; all drawing happens on Repaint.
            if (e.type != EventType.Repaint) return;
            DartOverlayStyle.DrawBg(panel);

            // Header: the current stage, truncated to fit.
            string stage = string.IsNullOrEmpty(DartPbTracker.CurrentStage) ? "(no stage)" : DartPbTracker.CurrentStage;
            // A 25-character name becomes its first 19 characters plus an ellipsis, 20 characters
            // in all.
            if (stage.Length > 20) stage = stage.Substring(0, 19) + "…";
            GUI.Label(new Rect(panel.x + 10f, panel.y + 4f, panel.width - 20f, 20f), stage, _styHeader);

            // _textNext starts at 0, so the first repaint always builds the lines.
            if (Time.unscaledTime >= _textNext)
            {
                _textNext = Time.unscaledTime + 0.1f;
                float nowSec = DartPbTracker.CurrentRunSec;
                float pbSec = DartPbTracker.PbSec;
                float lastSec = DartPbTracker.LastRunSec;
                // When no run is going and the timer reads 0 or less, Format receives -1 instead
                // of the time.
                _nowLine = "Now   " + DartPbTracker.Format(DartPbTracker.IsRunning || nowSec > 0 ? nowSec : -1);
                _pbLine = "PB    " + DartPbTracker.Format(pbSec);
                // LAST line: diff vs PB.
                if (lastSec < 0f)
                {
                    _lastLine = "Last  —";
                }
                else
                {
                    string delta = "";
                    // Without a PB greater than 0, the Last line shows only the time, with no
                    // comparison.
                    if (pbSec > 0f)
                    {
                        float d = lastSec - pbSec;
                        // Landing within 0.01 s of the PB counts as matching it. Example: last
                        // 61.5 with PB 60.0 gives d = 1.5, shown red with a plus; last 59.2 gives
                        // d = -0.8, shown green with a minus sign.
                        if (Mathf.Abs(d) < 0.01f && lastSec <= pbSec + 0.01f) delta = "  <color=#9be36b>PB!</color>";
                        else delta = "  <color=" + (d < 0 ? "#9be36b" : "#ff8a8a") + ">" + (d >= 0 ? "+" : "−") + DartPbTracker.Format(Mathf.Abs(d)) + "</color>";
                    }
                    _lastLine = "Last  " + DartPbTracker.Format(lastSec) + delta;
                }
            }

            GUI.Label(new Rect(panel.x + 10f, panel.y + 24f, panel.width - 20f, 18f), _nowLine, _styBody);
            GUI.Label(new Rect(panel.x + 10f, panel.y + 42f, panel.width - 20f, 18f), _pbLine, _styBody);
            GUI.Label(new Rect(panel.x + 10f, panel.y + 60f, panel.width - 20f, 18f), _lastLine, _styBody);

            DartOverlayLayout.EndOverlay();
        }

        static void SetRichText(GUIStyle s, bool on)
        {
            try
            {
                // Sets GUIStyle's private rich-text field so the color tags in the Last line are
                // rendered as colors.
                FieldInfo fi = typeof(GUIStyle).GetField("m_RichText", BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null) fi.SetValue(s, on ? 1 : 0);
            }
            catch { /* rich-text toggle is cosmetic */ }
        }
        void EnsureStyles()
        {
            if (_bg == null)
            {
                _bg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.6f));
                _bg.Apply();
                // HideAndDontSave keeps the texture out of the hierarchy and stops it being saved
                // or unloaded as an unused asset.
                _bg.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_styHeader == null)
            {
                // Copies the skin's label style when a skin exists.
                _styHeader = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styHeader.fontSize = 13;
                _styHeader.alignment = TextAnchor.MiddleLeft;
                _styHeader.normal.textColor = new Color(0.85f, 0.95f, 1f, 1f);
                try
                {
                    FieldInfo fi = typeof(GUIStyle).GetField("m_FontStyle", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fi != null) fi.SetValue(_styHeader, 1);
                }
                catch { /* bold header is cosmetic */ }
            }
            if (_styBody == null)
            {
                _styBody = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styBody.fontSize = 14;
                _styBody.alignment = TextAnchor.MiddleLeft;
                SetRichText(_styBody, true);
                _styBody.normal.textColor = new Color(0.92f, 0.92f, 0.92f, 1f);
            }
        }


        /// <summary>
        /// Cached between the 0.1 s rebuilds and drawn on every repaint.
        /// </summary>
        string _nowLine = "", _pbLine = "", _lastLine = "";

        float  _textNext;
    }
}
