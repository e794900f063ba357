/*
 * Draws a small panel listing the players in the current room, with a colored dot per player and
 * host and local-player tags. OnGUI runs for every GUI event, but the text is only rebuilt from
 * DartLobbyEvents.TryGetRoster on Repaint, at most every half second. Between rebuilds, the stored
 * header, body and line count size and fill the panel. Placement goes through DartOverlayLayout
 * under the id "lobby". The panel hides when disabled, when the keybind panel is open, or when
 * there is no roster, except in layout edit mode.
 */
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// In-lobby roster overlay. Renders the current room's player list
    /// (nickname, master-client and local-player markers) so the player sees
    /// who else is in the lobby.
    ///
    /// Display text is rebuilt on a 500 ms cadence so OnGUI's per-frame layout
    /// pass doesn't thrash the allocator. Nothing is drawn while there is no
    /// roster (unless the overlay layout is being edited).
    ///
    /// Reads:    DartLobbyEvents.TryGetRoster
    /// </summary>
    internal sealed class DartLobbyOverlay : MonoBehaviour
    {
        // The enabled flag is persisted in settings under this id.
        private const string K_Enabled = "DART_HUD_ShowLobby";
        /// <summary>
        /// Holds the first component to wake; later duplicates remove themselves in Awake.
        /// </summary>
        public static DartLobbyOverlay Instance { get; private set; }

        public static bool Enabled { get; private set; } = true;

        /// <summary>
        /// Flips visibility and saves it. If the settings write fails, the in-memory flag stays
        /// flipped.
        /// </summary>
        public static void Toggle()
        {
            Enabled = !Enabled;
            try { DartSettings.SetBool(K_Enabled, Enabled); } catch { }
            Debug.Log("[DartLobbyOverlay] Enabled=" + Enabled);
        }

        private GUIStyle _styHeader;
        private GUIStyle _styBody;
        private string _header = "LOBBY";
        private string _body = "";
        private Texture2D _bg;

        // 500 ms refresh.
        private float _nextRefresh;

        // Box height varies with the player count so the panel doesn't reserve
        // empty space when the lobby has just 2 players.
        private int _lines;

        private void Awake()
        {
            // Destroy(this) removes only this duplicate component, not its GameObject.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            // Loads the saved flag, defaulting to shown. If the read fails, the current value is
            // kept.
            try { Enabled = DartSettings.GetBool(K_Enabled, true); } catch { }
        }

        private void OnGUI()
        {
            // In edit mode the panel is drawn even when disabled or while the keybind panel is
            // open.
            if (!Enabled && !DartOverlayLayout.EditMode) return;
            if (KeybindPanel.IsOpen && !DartOverlayLayout.EditMode) return;
            Event e = Event.current;
            if (e == null) return;

            if (e.type == EventType.Repaint)
            {
                EnsureStyles();
                // _nextRefresh starts at 0, so the first repaint rebuilds at once. Later repaints
                // reuse the cached strings until half a second has passed.
                if (Time.unscaledTime >= _nextRefresh)
                {
                    _nextRefresh = Time.unscaledTime + 0.5f;
                    Rebuild();
                }
            }

            // A zero line count, set when there is no roster, hides the panel outside edit mode.
            if (_lines == 0 && !DartOverlayLayout.EditMode) return;

            // Height is a 30 px header, 18 px per line (at least one) and 8 px of padding; for
            // example, 3 lines give 30 + 54 + 8 = 92.
            float h = 30f + (Mathf.Max(1, _lines) * 18f) + 8f;
            Rect defRect = new Rect(14f, 144f, 220f, h);
            // Drawing uses the rect returned here, not defRect directly.
            Rect box = DartOverlayLayout.BeginOverlay("lobby", defRect, "Lobby");
            // BeginOverlay runs for every event type, but the labels and EndOverlay run only on
            // Repaint.
            if (e.type != EventType.Repaint) return;

            DartOverlayStyle.DrawBg(box);
            GUI.Label(new Rect(box.x + 10f, box.y + 4f, box.width - 20f, 22f),
                      _header, _styHeader);
            GUI.Label(new Rect(box.x + 10f, box.y + 28f, box.width - 20f, box.height - 32f),
                      _body, _styBody);
            DartOverlayLayout.EndOverlay();
        }

        // ---- Text rebuild (throttled) --------------------------------------
        private void Rebuild()
        {
            DartLobbyEvents.LobbyPlayerInfo[] players =
                DartLobbyEvents.TryGetRoster();
            if (players == null || players.Length == 0)
            {
                _header = "LOBBY";
                _body = "(not in a room)";
                // In edit mode one line is kept so the placeholder text stays visible.
                _lines = DartOverlayLayout.EditMode ? 1 : 0;
                return;
            }

            int total = players.Length;
            // At most 8 players are listed, and the rest are summarized in one extra line.
            int cap = 8;
            StringBuilder sb = new StringBuilder(64);
            int shown = 0;
            for (int i = 0; i < total && shown < cap; i++)
            {
                DartLobbyEvents.LobbyPlayerInfo p = players[i];
                string nick = string.IsNullOrEmpty(p.Nick) ? ("Actor " + p.Actor) : p.Nick;
                // Names over 18 characters keep 17 and gain an ellipsis, so a shown name is never
                // longer than 18.
                if (nick.Length > 18) nick = nick.Substring(0, 17) + "…";
                string dot = p.IsLocal ? "<color=#FFE680>●</color>" : "<color=#9be36b>●</color>";
                if (shown > 0) sb.Append('\n');
                sb.Append(dot).Append(' ').Append(nick);
                if (p.IsMaster) sb.Append(" <color=#888>(host)</color>");
                // A local player who is also the master gets only the host tag.
                if (p.IsLocal && !p.IsMaster) sb.Append(" <color=#888>(you)</color>");
                shown++;
            }

            if (total > cap)
            {
                sb.Append("\n<color=#888>+").Append(total - cap).Append(" more</color>");
            }

            _body = sb.ToString();
            // Example: 11 players list 8 names plus "+3 more", giving 9 lines and the header
            // "LOBBY (11)". Two players give 2 lines.
            _lines = Mathf.Min(total, cap) + (total > cap ? 1 : 0);
            _header = "LOBBY (" + total + ")";
        }

        // ---- Style cache (rebuilt on Repaint only) --------------------------
        private static void SetRichText(GUIStyle s, bool on)
        {
            // Sets the non-public m_RichText field by reflection to 1 or 0. If the field is absent
            // or the set throws, the style is left unchanged.
            try
            {
                FieldInfo f = typeof(GUIStyle).GetField("m_RichText",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) f.SetValue(s, on ? 1 : 0);
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// Same reflection pattern as SetRichText, applied to m_WordWrap.
        /// </summary>
        private static void SetWordWrap(GUIStyle s, bool on)
        {
            try
            {
                FieldInfo f = typeof(GUIStyle).GetField("m_WordWrap",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) f.SetValue(s, on ? 1 : 0);
            }
            catch { /* non-fatal */ }
        }

        private void EnsureStyles()
        {
            // A 1x1 black texture at 60% alpha, hidden and not saved with scenes, created once and
            // then kept.
            if (_bg == null)
            {
                _bg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.60f));
                _bg.Apply();
                _bg.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_styHeader == null)
            {
                // Each style is built only while null, so the settings below apply once per
                // component.
                _styHeader = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styHeader.fontSize = 14;
                _styHeader.alignment = TextAnchor.MiddleLeft;
                _styHeader.normal.textColor = new Color(0.85f, 0.95f, 1.0f, 1.0f);
                try
                {
                    FieldInfo f = typeof(GUIStyle).GetField("m_FontStyle",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f != null) f.SetValue(_styHeader, 1); // Bold
                }
                catch { }
            }
            if (_styBody == null)
            {
                _styBody = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styBody.fontSize = 13;
                _styBody.alignment = TextAnchor.UpperLeft;
                // Rich text lets the body's color tags render. Word wrap is off so each player
                // stays on one line, which keeps the line count used for the height accurate.
                SetRichText(_styBody, true);
                _styBody.normal.textColor = new Color(0.92f, 0.92f, 0.92f, 1f);
                SetWordWrap(_styBody, false);
            }
        }
    }
}
