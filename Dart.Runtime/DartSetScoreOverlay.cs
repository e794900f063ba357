/*
 * Draws a small IMGUI panel at the top centre of the screen with both player names, the current
 * set score and a BO label derived from the set target. OnGUI reads the DartScoreTracker statics
 * fresh on each call and places the panel through DartOverlayLayout.BeginOverlay and EndOverlay so
 * its position can be edited. It draws only on Repaint events. Styles and a background texture are
 * built lazily on the first draw, and the shown or hidden state is loaded from and saved to
 * DartSettings under one key.
 */
using System.Reflection;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Small overlay that shows the current DART set score, both player names and
    /// the best-of count derived from the per-set target. Toggled via Toggle();
    /// the state is persisted in DartSettings. Source of truth is the
    /// DartScoreTracker statics.
    /// </summary>
    internal sealed class DartSetScoreOverlay : MonoBehaviour
    {
        public static DartSetScoreOverlay Instance { get; private set; }
        /// <summary>
        /// Defaults to shown; Awake replaces it with the stored value, and Toggle flips it and
        /// stores it as "1" or "0".
        /// </summary>
        public static bool Enabled { get; private set; } = true;
        private const string K_Enabled = "DART_HUD_ShowSetScore";

        private GUIStyle _styName;
        private GUIStyle _styScore;
        private GUIStyle _styBO;
        private Texture2D _bg;

        public static void Toggle()
        {
            Enabled = !Enabled;
            try { DartSettings.SetBool(K_Enabled, Enabled); } catch { }
            Debug.Log("[DartSetScoreOverlay] Enabled=" + Enabled);
        }

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            try { Enabled = DartSettings.GetBool(K_Enabled, true); } catch { }
        }

        private void OnGUI()
        {
            // Layout edit mode overrides both the disabled state and an open keybind panel, so the
            // panel can still be positioned.
            if (!Enabled && !DartOverlayLayout.EditMode) return;
            if (KeybindPanel.IsOpen && !DartOverlayLayout.EditMode) return;
            var e = Event.current;
            if (e == null) return;

            // Hide when there are neither names nor scores yet (unless the layout
            // is being edited). Snapshot the tracker statics once and reuse them.
            string selfName = DartScoreTracker.SelfDcName ?? "";
            string oppName  = DartScoreTracker.OppDcName  ?? "";
            int    snapSelf = DartScoreTracker.SelfScore;
            int    snapOpp  = DartScoreTracker.OppScore;
            // The panel stays hidden until ResetSet supplies a name or a race has been scored.
            if (string.IsNullOrEmpty(selfName) && string.IsNullOrEmpty(oppName) &&
                snapSelf <= 0 && snapOpp <= 0 && !DartOverlayLayout.EditMode) return;

            // Called from OnGUI because GUI.skin, which the styles clone, is only available during
            // OnGUI.
            EnsureStyles();

            // Ties highlight only the self side: at 2-2 the left number is gold and the right one
            // grey, while at 2-3 only the right number is gold.
            bool   selfLead = snapSelf >= snapOpp;
            string scoreHtml  = "<color=" + (selfLead ? "#FFE680" : "#dddddd") + ">" + snapSelf +
                "</color> <color=#999>—</color> <color=" + (snapOpp > snapSelf ? "#FFE680" : "#dddddd") + ">" + snapOpp + "</color>";
            string selfTrunc = Truncate(string.IsNullOrEmpty(selfName) ? "You" : selfName, 14);
            string oppTrunc  = Truncate(string.IsNullOrEmpty(oppName)  ? "Opponent" : oppName, 14);
            const float W = 360f;
            const float H = 64f;
            var rect = new Rect((Screen.width - W) * 0.5f, 14f, W, H);
            // All drawing below is positioned against the returned loc rather than rect.
            var loc = DartOverlayLayout.BeginOverlay("setscore", rect, "Set score");
            // Layout and input events stop here; labels are only drawn on Repaint.
            if (e.type != EventType.Repaint) return;

            DartOverlayStyle.DrawBg(loc);
            // Layout INSIDE loc: score centered at top, names on either side; BO at bottom.
            float centerX = loc.x + loc.width * 0.5f;
            float scoreY  = loc.y + 6f;
            GUI.Label(new Rect(centerX - 65f, scoreY, 130f, 30f), scoreHtml, _styScore);
            // Two columns flanking the score: [selfName][score][oppName]. We reserve
            // 130 px for the score itself (centered), and split the remaining
            // width evenly for the two name slots with an 8-px inset from each
            // edge.
            float nameColW = (loc.width - 130f) * 0.5f - 8f;
            var leftName  = new Rect(loc.x + 8f, scoreY + 4f, nameColW, 24f);
            var rightName = new Rect(centerX + 65f + 8f, scoreY + 4f, nameColW, 24f);
            // Both labels share _styName, so its alignment is switched between the two calls and
            // both names sit against the score.
            _styName.alignment = TextAnchor.MiddleRight;
            GUI.Label(leftName,  selfTrunc, _styName);
            _styName.alignment = TextAnchor.MiddleLeft;
            GUI.Label(rightName, oppTrunc,  _styName);

            // BO line: derive BO{N} from per-set target.
            int target = DartScoreTracker.SetTarget;
            // A first-to-N set is best of 2N - 1: target 5 gives BO9 and target 1 gives BO1; Max
            // keeps at least BO1 if SetTarget is set to 0 or less directly.
            int bo = Mathf.Max(1, target * 2 - 1);
            // The label's y position uses the fixed H, so it sits 42 px below loc.y whatever
            // height loc has.
            GUI.Label(new Rect(loc.x, loc.y + H - 22f, loc.width, 18f),
                "BO" + bo, _styBO);
            DartOverlayLayout.EndOverlay();
        }

        private static string ColorWrap(string s, string hex) => "<color=" + hex + ">" + s + "</color>";
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Keeps the result within max characters: with max 14, a 20-character name becomes its
            // first 13 characters plus an ellipsis.
            return s.Length > max ? s.Substring(0, max - 1) + "…" : s;
        }
        // Sets GUIStyle's m_RichText backing field via reflection; does nothing
        // if the field is missing.
        private static void SetRichText(GUIStyle s, bool on)
        {
            try
            {
                var fld = typeof(GUIStyle).GetField(
                    "m_RichText",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                // The backing field is written as an int, 1 for on and 0 for off.
                if (fld != null) fld.SetValue(s, on ? 1 : 0);
            }
            catch { }
        }

        private void EnsureStyles()
        {
            if (_bg == null)
            {
                // A 1x1 black pixel at 62% opacity, created once and flagged HideAndDontSave, so
                // it is neither listed in the hierarchy nor saved with a scene.
                _bg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.62f));
                _bg.Apply();
                _bg.hideFlags = HideFlags.HideAndDontSave;
            }

            if (_styScore == null)
            {
                // Clone, never mutate GUI.skin.label in place.
                _styScore = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styScore.fontSize  = 26;
                _styScore.alignment = TextAnchor.MiddleCenter;
                // Rich text is needed so the color tags in the score string render as colours
                // instead of showing as literal text.
                SetRichText(_styScore, true);
                try
                {
                    var fld = typeof(GUIStyle).GetField(
                        "m_FontStyle",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    // Bold is set through the m_FontStyle backing field in the same way and is
                    // skipped without error if that field is absent.
                    if (fld != null) fld.SetValue(_styScore, (int)FontStyle.Bold);
                }
                catch { }
            }
            if (_styName == null)
            {
                // Clone the engine label skin so the font matches the game's
                // stock UI. Never mutate GUI.skin.label directly.
                _styName = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styName.fontSize  = 14;
                _styName.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            }
            if (_styBO == null)
            {
                _styBO = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _styBO.fontSize  = 11;
                _styBO.alignment = TextAnchor.MiddleCenter;
                _styBO.normal.textColor = new Color(0.7f, 0.8f, 0.95f, 1f);
            }
        }
    }
}
