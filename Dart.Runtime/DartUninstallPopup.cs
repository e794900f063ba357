/*
 * Draws a modal uninstall confirmation with Unity IMGUI whenever the static flag s_show is set,
 * and passes the chosen removal mode to DartUninstall.Run. Show and Hide only flip that flag, so
 * any caller can open or close the popup without an instance, and every instance of the component
 * reads the same state. Each OnGUI pass lazily builds the shared textures and per-instance styles,
 * paints dim, shadow, card, stripe, logo and text, then handles the buttons. Any button clears the
 * flag, so the popup is gone on the next GUI pass.
 */
using System;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Warning popup shown before uninstalling DART. It offers three buttons - Cancel,
    /// "Remove DART (keep SR2)" and "Remove DART + uninstall SR2" - and the two removal choices
    /// invoke <see cref="DartUninstall.Run"/> with "dartonly" or "full".
    ///
    /// Draws its own inline-styled modal: full-screen dim, shadowed card with an accent stripe,
    /// logo, title, body text and three buttons.
    /// </summary>
    [DefaultExecutionOrder(30500)]
    internal sealed class DartUninstallPopup : MonoBehaviour
    {
        /// <summary>
        /// Static so Show and Hide reach every instance's OnGUI. False means OnGUI draws nothing.
        /// </summary>
        private static bool s_show;
        public static bool IsOpen { get { return s_show; } }

        public static void Show()
        {
            s_show = true;
        }

        public static void Hide()
        {
            s_show = false;
        }

        /// <summary>
        /// Built once by EnsureStyles and shared by all instances. Each is rebuilt only if it
        /// becomes null.
        /// </summary>
        private static Texture2D s_dim;
        private static Texture2D s_card;
        private static Texture2D s_accent;

        private GUIStyle _title;
        private GUIStyle _body;
        private GUIStyle _btn;
        private GUIStyle _btnDanger;
        private string _status;

        private void OnGUI()
        {
            if (!s_show) return;

            EnsureStyles();

            // ---- full-screen dim ----
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), s_dim);

            // The card is centered. On a 1920x1080 screen, x = (1920 - 620) / 2 = 650 and y =
            // (1080 - 340) / 2 = 370.
            const float cw = 620f, ch = 340f;
            float x = (Screen.width - cw) * 0.5f;
            float y = (Screen.height - ch) * 0.5f;
            // Shadow + card + accent stripe on the left edge.
            GUI.color = new Color(0f, 0f, 0f, 0.5f);
            // The shadow is the card texture tinted by the half-transparent GUI.color and offset
            // by 5 px. GUI.color must return to white before the real card is drawn, or the card
            // would be tinted as well.
            GUI.DrawTexture(new Rect(x + 5f, y + 5f, cw, ch), s_card);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(x, y, cw, ch), s_card);
            GUI.DrawTexture(new Rect(x, y, 6f, ch), s_accent);

            // The logo is optional. When GetLogo returns null, the text keeps its position and the
            // logo slot stays empty.
            Texture2D logo = KeybindPanel.GetLogo();
            const float logoSz = 66f;
            if (logo != null) GUI.DrawTexture(new Rect(x + (cw - logoSz) * 0.5f, y + 20f, logoSz, logoSz),
                logo, ScaleMode.ScaleToFit, true);

            const float padX = 30f;
            // Text starts below the logo slot: 20 px margin + 66 px logo + 8 px gap gives y + 94
            // for the title and y + 134 for the 560 px wide body.
            float textY = y + 20f + logoSz + 8f;
            GUI.Label(new Rect(x + padX, textY, cw - padX * 2f, 34f),
                "<b>Uninstall DART?</b>", _title);
            GUI.Label(new Rect(x + padX, textY + 40f, cw - padX * 2f, 70f),
                "This restores SpeedRunners 2 to the <b>unmodded</b> game and deletes <b>all</b> DART " +
                "data (settings, skins, savestates, stats). The game will close to finish. This can't be undone.",
                _body);

            // ---- buttons: the two removal options side by side at the bottom ("dartonly" / "full"
            // mode of DartUninstall.Run), Cancel centered above them. ----
            const float btnH = 40f;
            const float gap = 14f;
            float by = y + ch - btnH - 24f;

            const float redW = 270f; // each red button wide enough for its own label
            float redTotalW = redW * 2f + gap;
            // Two 270 px buttons plus a 14 px gap make 554 px, which leaves 33 px on each side of
            // the 620 px card.
            float redX = x + (cw - redTotalW) * 0.5f;

            if (GUI.Button(new Rect(redX, by, redW, btnH), "Remove DART (keep SR2)", _btnDanger))
            {
                // The flag is cleared before Run, so the popup closes even when Run throws. The
                // exception is only logged.
                s_show = false;
                try { DartUninstall.Run("dartonly"); }
                catch (Exception e) { Debug.LogWarning("[DartUninstallPopup] " + e.Message); }
            }
            if (GUI.Button(new Rect(redX + redW + gap, by, redW, btnH), "Remove DART + uninstall SR2", _btnDanger))
            {
                s_show = false;
                try { DartUninstall.Run("full"); }
                catch (Exception e) { Debug.LogWarning("[DartUninstallPopup] " + e.Message); }
            }

            const float cancelW = 160f;
            float cancelX = x + (cw - cancelW) * 0.5f;
            float cancelY = by - btnH - 10f;
            if (GUI.Button(new Rect(cancelX, cancelY, cancelW, btnH), "Cancel", _btn))
                s_show = false;
        }

        private void EnsureStyles()
        {
            if (s_dim == null) s_dim = Solid(new Color(0f, 0f, 0f, 0.86f));
            if (s_card == null) s_card = Solid(new Color(0.10f, 0.11f, 0.14f, 1f));
            if (s_accent == null) s_accent = Solid(new Color(0.90f, 0.30f, 0.30f, 1f));

            if (_title == null)
            {
                _title = new GUIStyle { fontSize = 26, alignment = TextAnchor.MiddleCenter };
                _title.normal.textColor = Color.white;
                Rich(_title);
            }
            if (_body == null)
            {
                _body = new GUIStyle { fontSize = 15, alignment = TextAnchor.UpperCenter };
                _body.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
                Rich(_body);
                Wrap(_body);
            }
            if (_btn == null) _btn = new GUIStyle(GUI.skin != null ? GUI.skin.button : new GUIStyle()) { fontSize = 15 };
            if (_btnDanger == null) _btnDanger = new GUIStyle(GUI.skin != null ? GUI.skin.button : new GUIStyle()) { fontSize = 15 };
        }

        /// <summary>
        /// Turns on rich text so the bold tags render. It writes the private backing field and then
        /// invokes the richText setter through reflection. Any missing member is skipped, and any
        /// error is swallowed, which leaves the style unchanged.
        /// </summary>
        private static void Rich(GUIStyle s)
        {
            try
            {
                var t = typeof(GUIStyle);
                var f = t.GetField("m_RichText", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (f != null) f.SetValue(s, true);
                var pr = t.GetProperty("richText");
                var set = pr != null ? pr.GetSetMethod(true) : null;
                if (set != null) set.Invoke(s, new object[] { true });
            }
            catch { }
        }
        /// <summary>
        /// Word wrapping is enabled the same way, so the long body text breaks inside its 560 px
        /// box.
        /// </summary>
        private static void Wrap(GUIStyle s)
        {
            try
            {
                var t = typeof(GUIStyle);
                var f = t.GetField("m_WordWrap", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (f != null) f.SetValue(s, true);
                var pr = t.GetProperty("wordWrap");
                var set = pr != null ? pr.GetSetMethod(true) : null;
                if (set != null) set.Invoke(s, new object[] { true });
            }
            catch { }
        }

        /// <summary>
        /// Builds a 4x4 single-color texture that IMGUI stretches to any rect. HideAndDontSave
        /// keeps it out of saved scenes and unused-asset unloading. Apply with makeNoLongerReadable
        /// uploads the texture and releases the CPU copy.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color[16];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            t.SetPixels(px);
            t.Apply(false, true);
            return t;
        }
    }
}
