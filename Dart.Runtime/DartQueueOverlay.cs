/*
 * Draws a small queue and match timer through the shared overlay layout, fed by the matchmaking
 * state that DartNet exposes as QState. Update watches that state each frame and records the
 * unscaled time whenever it switches into queue or match, and OnGUI turns those times into elapsed
 * text. The header and body strings are rebuilt at most every 0.25 s during Repaint events and
 * reused in between. Visibility is kept in Enabled and persisted through DartSettings, and layout
 * edit mode forces the overlay on so it can be positioned.
 */
using System.Reflection;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Draggable on-screen timer that runs whenever you're in a DART
    /// matchmaking state (queue / match). Uses the shared overlay
    /// layout system so it can be moved and sized in the layout editor.
    /// </summary>
    internal sealed class DartQueueOverlay : MonoBehaviour
    {
        /// <summary>
        /// Only one instance is kept: a later component that finds another Instance destroys itself
        /// in Awake.
        /// </summary>
        public static DartQueueOverlay Instance { get; private set; }

        private const string K_Enabled = "DART_HUD_ShowQueue";
        /// <summary>
        /// Static, so Toggle works without an instance; Awake reloads it from settings, with true
        /// as the fallback.
        /// </summary>
        public static bool Enabled { get; private set; } = true;

        public static void Toggle()
        {
            Enabled = !Enabled;
            // A settings failure is ignored, so the toggle still applies for this session even if
            // it is not saved.
            try { DartSettings.SetBool(K_Enabled, Enabled); } catch { }
            Debug.Log("[DartQueueOverlay] Enabled=" + Enabled);
        }

        private GUIStyle _styHeader;
        private GUIStyle _styBody;
        private Texture2D _bg;
        /// <summary>
        /// Times come from Time.unscaledTime, so the timers keep counting when the time scale is
        /// paused or slowed.
        /// </summary>
        private float _queueEnteredAt = 0f;
        private float _matchEnteredAt = 0f;
        /// <summary>
        /// Matches the null fallback for QState, so starting idle triggers no transition.
        /// </summary>
        private string _prevQState = "idle";
        private string _header = "QUEUE  0:00";
        private string _body   = "";
        /// <summary>
        /// Deadline for the next rebuild; starting at 0 makes the first Repaint rebuild at once.
        /// </summary>
        private float _nextRefresh = 0f;

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            try { Enabled = DartSettings.GetBool(K_Enabled, true); } catch { }
        }

        private void Update()
        {
            var net = DartNet.Instance;
            if (net == null) return;
            string qs = net.QState ?? "idle";
            // Only transitions reset a timer, so staying in queue keeps counting, and entering
            // queue again after a match starts from zero.
            if (qs != _prevQState)
            {
                if (qs == "queue") _queueEnteredAt = Time.unscaledTime;
                if (qs == "match") _matchEnteredAt = Time.unscaledTime;
                _prevQState = qs;
            }
        }

        private void OnGUI()
        {
            // Edit mode overrides both the Enabled toggle and the idle check below, so the box can
            // be placed even when nothing is running.
            if (!Enabled && !DartOverlayLayout.EditMode) return;
            // Hidden while the keybind panel is open; edit mode still shows it.
            if (KeybindPanel.IsOpen && !DartOverlayLayout.EditMode) return;
            Event e = Event.current;
            if (e == null) return;
            var net = DartNet.Instance;
            string qs = net != null ? (net.QState ?? "idle") : "idle";
            if (qs == "idle" && !DartOverlayLayout.EditMode) return;

            // Text is rebuilt only on Repaint and at most four times a second; layout and input
            // events reuse the last strings.
            if (e.type == EventType.Repaint)
            {
                EnsureStyles();
                if (Time.unscaledTime >= _nextRefresh)
                {
                    _nextRefresh = Time.unscaledTime + 0.25f;
                    Rebuild(net, qs);
                }
            }

            var defaultRect = new Rect(14f, 14f, 200f, 56f);
            // BeginOverlay is called on every event type, ahead of the Repaint-only drawing below.
            Rect r = DartOverlayLayout.BeginOverlay("queue", defaultRect, "Queue");
            if (e.type != EventType.Repaint) return;

            DartOverlayStyle.DrawBg(r);
            // The header fills the top 24 px and the body starts 28 px down, each inset 10 px on
            // both sides, which fits the default 56 px height.
            GUI.Label(new Rect(r.x + 10f, r.y + 4f,  r.width - 20f, 24f), _header, _styHeader);
            GUI.Label(new Rect(r.x + 10f, r.y + 28f, r.width - 20f, 22f), _body,   _styBody);
            DartOverlayLayout.EndOverlay();
        }

        private void Rebuild(DartNet net, string qs)
        {
            // net is null when edit mode shows the overlay without a DartNet, which gives an
            // offline placeholder.
            if (net == null)
            {
                _header = "QUEUE  —";
                _body   = "offline";
                return;
            }

            if (qs == "queue")
            {
                float sec = Mathf.Max(0f, Time.unscaledTime - _queueEnteredAt);
                _header = "QUEUE  " + FormatMS(sec);
                // The position appears only when QPos and QTotal are both positive, and a negative
                // QGlobalQueued hides the global count.
                string pos  = (net.QPos > 0 && net.QTotal > 0) ? (net.QPos + "/" + net.QTotal) : "—";
                string glob = net.QGlobalQueued >= 0 ? (net.QGlobalQueued + " queued") : "";
                _body = "pos " + pos + (string.IsNullOrEmpty(glob) ? "" : "   " + glob);
                return;
            }
            if (qs == "match")
            {
                float sec = Mathf.Max(0f, Time.unscaledTime - _matchEnteredAt);
                _header = "SET  " + FormatMS(sec);
                string opp = string.IsNullOrEmpty(net.OpponentName) ? "—" : net.OpponentName;
                // A linked opponent gets a trailing dot marker.
                _body = "vs " + opp + (net.OpponentLinked ? "  ●" : "");
                return;
            }
            // any other state
            _header = "QUEUE";
            // Idle shown in edit mode also lands here, with a static label and no timer.
            _body   = "idle";
        }

        private static string FormatMS(float sec)
        {
            // Seconds are floored and then split, so 125.7 s gives total 125, m 2, s 5, shown as
            // 2:05. Minutes are not capped, so 3725 s shows as 62:05.
            int total = Mathf.FloorToInt(sec);
            int m = total / 60;
            int s = total % 60;
            return m + ":" + s.ToString("00");
        }

        private void EnsureStyles()
        {
            // The texture and styles are created lazily inside OnGUI, where GUI.skin is available,
            // and kept for later frames.
            if (_bg == null)
            {
                _bg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.6f));
                _bg.Apply();
                // HideAndDontSave keeps the texture out of the hierarchy and out of scene saves.
                _bg.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_styHeader == null)
            {
                _styHeader = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styHeader.fontSize  = 18;
                _styHeader.alignment = TextAnchor.MiddleLeft;
                _styHeader.normal.textColor = new Color(0.75f, 0.95f, 1f, 1f);
                try {
                    // Bold is set through a private field found by reflection; if the field is
                    // missing or the assignment throws, the header keeps the skin's font style.
                    var fld = typeof(GUIStyle).GetField("m_FontStyle",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fld != null) fld.SetValue(_styHeader, (int)FontStyle.Bold);
                } catch { }
            }
            if (_styBody == null)
            {
                _styBody = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styBody.fontSize  = 14;
                _styBody.alignment = TextAnchor.MiddleLeft;
                _styBody.normal.textColor = new Color(0.88f, 0.88f, 0.88f, 1f);
            }
        }
    }
}
