/*
 * The shared look of the small modal popups (region switch, pending lobby, Discord link, save
 * name) and the panel's Discord stub: a dimmed screen, a flat card with a hairline border, text
 * styles and flat two-tone buttons. EnsureTheme runs before each draw; it builds the dim, white
 * and border textures and the styles once, and rebuilds the card, field and accent textures only
 * when the panel theme colours change, so an open popup follows a theme change.
 */
using System;
using System.Reflection;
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
        private static Texture2D s_accent;
        private static Texture2D s_border;

        private static GUIStyle s_styTitle;
        private static GUIStyle s_styText;
        private static GUIStyle s_styLabel;
        private static GUIStyle s_styBtn;

        public static Texture2D Dim => s_dim;
        /// <summary>Text-field and secondary-button fill (the panel's sub-card colour).</summary>
        public static Texture2D Field => s_field;
        public static GUIStyle StyTitle => s_styTitle;
        public static GUIStyle StyText => s_styText;
        public static GUIStyle StyLabel => s_styLabel;

        private static Color s_lastCard, s_lastField, s_lastAccent;

        /// <summary>
        /// Scratch buffer for every 2x2 solid, so a rebuild allocates no new array.
        /// </summary>
        private static readonly Color[] s_pixBuf2x2 = new Color[4];

        public static void EnsureTheme()
        {
            // The colours come from KeybindPanel on every draw.
            Color card = KeybindPanel.PanelBgColor();
            Color field = KeybindPanel.SubCardColor();
            Color accent = KeybindPanel.AccentColor();

            if (s_dim == null) s_dim = BuildSolid(new Color(0f, 0f, 0f, 0.70f));
            if (s_border == null) s_border = BuildSolid(KeybindPanel.HairlineColor());
            if (s_card == null || card != s_lastCard) { RebuildSolid(ref s_card, card); s_lastCard = card; }
            if (s_field == null || field != s_lastField) { RebuildSolid(ref s_field, field); s_lastField = field; }
            if (s_accent == null || accent != s_lastAccent) { RebuildSolid(ref s_accent, accent); s_lastAccent = accent; }

            if (s_styTitle == null)
            {
                var s = new GUIStyle { fontSize = (int)TitleSize, alignment = TextAnchor.MiddleLeft };
                s.normal.textColor = new Color(0.96f, 0.97f, 0.98f, 1f);
                TrySetFlag(s, "m_RichText", "richText");
                s_styTitle = s;
            }
            if (s_styText == null)
            {
                var s = new GUIStyle { fontSize = (int)TextSize, alignment = TextAnchor.UpperLeft };
                s.normal.textColor = new Color(0.749f, 0.769f, 0.792f, 1f);
                TrySetFlag(s, "m_WordWrap", "wordWrap");
                TrySetFlag(s, "m_RichText", "richText");
                s_styText = s;
            }
            if (s_styLabel == null)
            {
                var s = new GUIStyle { fontSize = 14, alignment = TextAnchor.MiddleLeft };
                s.normal.textColor = new Color(0.71f, 0.74f, 0.78f, 1f);
                TrySetFlag(s, "m_RichText", "richText");
                s_styLabel = s;
            }
            if (s_styBtn == null)
            {
                // Starts from the engine's button style; the text colour is set per button.
                s_styBtn = new GUIStyle(GUI.skin != null && GUI.skin.button != null ? GUI.skin.button : new GUIStyle());
                s_styBtn.fontSize = (int)TextSize;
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
            EnsureTheme();
            GUI.DrawTexture(r, primary ? s_accent : s_field, ScaleMode.StretchToFill, true);
            DrawBorder(r);
            s_styBtn.normal.textColor = primary ? Color.black : Color.white;
            s_styBtn.alignment = TextAnchor.MiddleCenter;
            Color prev = GUI.backgroundColor;
            // A transparent background keeps the skin's button artwork from covering the flat fill.
            GUI.backgroundColor = new Color(0f, 0f, 0f, 0f);
            bool pressed = GUI.Button(r, label, s_styBtn);
            GUI.backgroundColor = prev;
            return pressed;
        }

        /// <summary>
        /// Sets a GUIStyle flag through its private backing field or, failing that, its property
        /// setter, as DartScorePrompt does for the Unity versions it meets. A failure leaves the
        /// style unchanged.
        /// </summary>
        private static void TrySetFlag(GUIStyle s, string field, string property)
        {
            try
            {
                Type t = typeof(GUIStyle);
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null) { f.SetValue(s, true); return; }
                PropertyInfo p = t.GetProperty(property);
                if (p != null && p.GetSetMethod(true) != null) p.GetSetMethod(true).Invoke(s, new object[] { true });
            }
            catch { }
        }

        private static Texture2D BuildSolid(Color c)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            for (int i = 0; i < 4; i++) s_pixBuf2x2[i] = c;
            t.SetPixels(s_pixBuf2x2);
            t.Apply();
            return t;
        }

        private static void RebuildSolid(ref Texture2D tex, Color c)
        {
            if (tex == null) { tex = BuildSolid(c); return; }
            for (int i = 0; i < 4; i++) s_pixBuf2x2[i] = c;
            tex.SetPixels(s_pixBuf2x2);
            tex.Apply();
        }
    }
}
