/*
 * The shared look of the small modal popups (region switch, pending lobby, Discord link, save
 * name) and the panel's Discord stub: a dimmed screen, a flat card with a hairline border, text
 * styles and DartScorePrompt's flat two-tone buttons. EnsureTheme runs before each draw; it builds
 * the dim and border textures and the styles once, and rebuilds the card and field textures only
 * when the panel theme colours change, so an open popup follows a theme change.
 */
using UnityEngine;

namespace Dart.Runtime
{
    internal static class DartPopupChrome
    {
        private const float TextSize = 16f;
        private const float TitleSize = 20f;

        private static Texture2D s_dim;
        private static Texture2D s_field;
        private static Texture2D s_card;
        private static Texture2D s_border;

        private static GUIStyle s_styTitle;
        private static GUIStyle s_styText;
        private static GUIStyle s_styLabel;

        public static Texture2D Dim => s_dim;
        /// <summary>Text-field fill (the panel's sub-card colour).</summary>
        public static Texture2D Field => s_field;
        public static GUIStyle StyTitle => s_styTitle;
        public static GUIStyle StyText => s_styText;
        public static GUIStyle StyLabel => s_styLabel;

        private static Color s_lastCard, s_lastField;

        public static void EnsureTheme()
        {
            // The colours come from KeybindPanel on every draw.
            Color card = KeybindPanel.PanelBgColor();
            Color field = KeybindPanel.SubCardColor();

            if (s_dim == null) s_dim = DartScorePrompt.BuildSolid(2, 2, new Color(0f, 0f, 0f, 0.70f));
            if (s_border == null) s_border = DartScorePrompt.BuildSolid(2, 2, KeybindPanel.HairlineColor());
            if (s_card == null || card != s_lastCard) { DartScorePrompt.RebuildSolid(ref s_card, card); s_lastCard = card; }
            if (s_field == null || field != s_lastField) { DartScorePrompt.RebuildSolid(ref s_field, field); s_lastField = field; }

            if (s_styTitle == null)
            {
                var s = new GUIStyle { fontSize = (int)TitleSize, alignment = TextAnchor.MiddleLeft };
                s.normal.textColor = new Color(0.96f, 0.97f, 0.98f, 1f);
                DartScorePrompt.TrySetRichText(s, true);
                s_styTitle = s;
            }
            if (s_styText == null)
            {
                var s = new GUIStyle { fontSize = (int)TextSize, alignment = TextAnchor.UpperLeft };
                s.normal.textColor = new Color(0.749f, 0.769f, 0.792f, 1f);
                DartScorePrompt.TrySetWordWrap(s, true);
                DartScorePrompt.TrySetRichText(s, true);
                s_styText = s;
            }
            if (s_styLabel == null)
            {
                var s = new GUIStyle { fontSize = 14, alignment = TextAnchor.MiddleLeft };
                s.normal.textColor = new Color(0.71f, 0.74f, 0.78f, 1f);
                DartScorePrompt.TrySetRichText(s, true);
                s_styLabel = s;
            }
        }

        public static void DrawDimFullscreen()
        {
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), s_dim, ScaleMode.StretchToFill, true);
        }

        public static void DrawCardBg(Rect r)
        {
            GUI.DrawTexture(r, s_card, ScaleMode.StretchToFill, true);
            DrawBorder(r);
        }

        /// <summary>
        /// Four 1 px hairline strips drawn just inside the rectangle's edges.
        /// </summary>
        public static void DrawBorder(Rect r)
        {
            if (s_border == null) return;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1f), s_border);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 1f, r.width, 1f), s_border);
            GUI.DrawTexture(new Rect(r.x, r.y, 1f, r.height), s_border);
            GUI.DrawTexture(new Rect(r.xMax - 1f, r.y, 1f, r.height), s_border);
        }

        /// <summary>
        /// A primary button is filled with the accent colour and labelled in black, a secondary one
        /// with the field colour and labelled in white. Returns true on the pass in which a click
        /// is released.
        /// </summary>
        public static bool DrawFlatButton(Rect r, string label, bool primary)
        {
            // The panel's Discord stub draws these buttons without drawing a popup first.
            DartScorePrompt.EnsureTheme();
            return DartScorePrompt.DrawFlatButton(r, label, primary);
        }
    }
}
