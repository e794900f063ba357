/*
 * Flashes a "SET FOUND" banner when the bot puts the player into a set. DartNet calls Show on
 * entering the match state with a new opponent and Hide on leaving the match. The banner is drawn
 * by a small persistent host created on the first Show; it pulses for FlashSec seconds of unscaled
 * time and is then gone until the next Show, and Hide ends it at once.
 */
using UnityEngine;

namespace Dart.Runtime
{
    internal static class SetFoundFlasher
    {
        private const float FlashSec = 4f;
        private const float BannerH = 72f;

        private static Host s_host;
        /// <summary>
        /// Unscaled time at which the flash ends; -1 means no flash.
        /// </summary>
        private static float s_until = -1f;

        public static void Show()
        {
            if (s_host == null)
            {
                var go = new GameObject("DART.SetFoundFlasher");
                // The host survives scene loads, since a set is usually found from the menu right
                // before the game changes scene.
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_host = go.AddComponent<Host>();
            }
            s_until = Time.unscaledTime + FlashSec;
        }

        public static void Hide()
        {
            s_until = -1f;
        }

        internal sealed class Host : MonoBehaviour
        {
            private GUIStyle _sty;

            private void OnGUI()
            {
                if (Time.unscaledTime >= s_until) return;
                Event e = Event.current;
                if (e == null || e.type != EventType.Repaint) return;
                if (_sty == null)
                {
                    _sty = new GUIStyle { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                    _sty.normal.textColor = Color.black;
                }
                // Pulses twice a second between 55 % and full strength.
                float a = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f));
                Color accent = KeybindPanel.AccentColor();
                Rect r = new Rect(0f, Screen.height * 0.18f, Screen.width, BannerH);
                Color prev = GUI.color;
                GUI.color = new Color(accent.r, accent.g, accent.b, a * 0.9f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = new Color(1f, 1f, 1f, a);
                string opp = DartNet.Instance != null ? DartNet.Instance.OpponentName : "";
                GUI.Label(r, string.IsNullOrEmpty(opp) ? "SET FOUND" : "SET FOUND  —  vs " + opp, _sty);
                GUI.color = prev;
            }
        }
    }
}
