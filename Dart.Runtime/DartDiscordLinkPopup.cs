/*
 * Draws a modal card asking a player whose account is not linked to join the community chat, with
 * buttons to copy their Steam ID and open the invite link. Unity's OnGUI and other menus calling
 * RenderOverlay both go through DrawFromMenu. DrawFromMenu checks the session flag, the boot
 * delay, the link state and other popups before DrawPopup lays out the card. IsOpen is recomputed
 * on every draw so other overlays can defer to it. A click outside the card calls Dismiss, which
 * hides the card for the rest of the session. All state is static, so it outlives the component
 * instance.
 */
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// The negative order makes Awake run ahead of scripts with a higher order, so s_instance and
    /// s_bootAt are set early.
    /// </summary>
    [DefaultExecutionOrder(-29800)]
    internal sealed class DartDiscordLinkPopup : MonoBehaviour
    {
        private const float CardW = 620f;

        /// <summary>
        /// Set only by Dismiss; once true, the card stays hidden until the process restarts.
        /// </summary>
        private static bool s_shownThisSession;
        /// <summary>
        /// Unscaled time of the latest Awake; the card waits BootGraceSec after it before showing.
        /// </summary>
        private static float s_bootAt;
        /// <summary>
        /// Starts far in the past so the copy button never reads Copied! on the first draw.
        /// </summary>
        private static float s_copiedAt = -1000f;
        private const float BootGraceSec = 3f;

        private static Texture2D s_logo;
        /// <summary>
        /// Makes EnsureLogo try loading only once, so a missing or bad resource is not re-read
        /// every frame.
        /// </summary>
        private static bool s_logoTried;

        private static DartDiscordLinkPopup s_instance;
        public static bool IsOpen { get; private set; }

        private void Awake()
        {
            s_instance = this;
            s_bootAt = Time.unscaledTime;
        }

        private void OnGUI()
        {
            if (KeybindPanel.IsOpen) return;
            DrawFromMenu();
        }

        internal static void RenderOverlay()
        {
            // Exceptions are swallowed so a failing draw cannot break the caller's GUI pass; this
            // does nothing before any instance has run Awake.
            try { s_instance?.DrawFromMenu(); } catch { }
        }

        public void DrawFromMenu()
        {
            // Every early exit sets IsOpen false, so popups that check it never wait on a card
            // that is not drawn.
            if (s_shownThisSession) { IsOpen = false; return; }
            if (Time.unscaledTime - s_bootAt < BootGraceSec) { IsOpen = false; return; }

            bool linked = false;
            // If DartNet is absent or throws, linked stays false and the card can still show.
            try
            {
                DartNet net = DartNet.Instance;
                if (net != null) linked = net.IsLinked;
            }
            catch { }
            if (linked) { IsOpen = false; return; }

            if (DartRegionSwitchPopup.IsOpen) { IsOpen = false; return; }
            if (DartPendingLobbyPopup.IsOpen) { IsOpen = false; return; }
            try
            {
                if (DartUpdatePopup.IsApplying) { IsOpen = false; return; }
            }
            catch { }

            IsOpen = true;
            DrawPopup();
        }

        private static void DrawPopup()
        {
            DartPopupChrome.EnsureTheme();

            // Falls back to 1280x720 if Unity reports a zero screen size.
            float runtimeSw = (Screen.width > 0 ? Screen.width : 1280);
            float runtimeSh = (Screen.height > 0 ? Screen.height : 720);
            GUI.DrawTexture(new Rect(0, 0, runtimeSw, runtimeSh), DartPopupChrome.Dim);

            float pad = 16f, btnH = 36f;
            float logoH = 72f;
            // Sum of padding, logo, title, body, gaps and the button row:
            // 16+72+12+34+10+132+18+36+16 = 346 px.
            float cardH = pad + logoH + 12f + 34f + 10f + 132f + 18f + btnH + pad;

            // Centres the card; on 1280x720, cardX = (1280-620)/2 = 330 and cardY = (720-346)/2 =
            // 187.
            float cardX = (runtimeSw - CardW) * 0.5f;
            float cardY = (runtimeSh - cardH) * 0.5f;
            Rect card = new Rect(cardX, cardY, CardW, cardH);
            DartPopupChrome.DrawCardBg(card);

            float x = card.x + pad;
            float y = card.y + pad;
            float w = card.width - pad * 2f;

            Texture2D logo = EnsureLogo();
            if (logo != null)
            {
                // Keeps the logo's aspect ratio at 72 px tall, so a 256x128 logo is drawn 144 px
                // wide; Max(1, ...) avoids a division by zero.
                float lw = logoH * ((float)logo.width / Mathf.Max(1, logo.height));
                float lx = x + (w - lw) * 0.5f;
                GUI.DrawTexture(new Rect(lx, y, lw, logoH), logo, ScaleMode.ScaleToFit);
            }
            y += logoH + 12f;
            GUIStyle titleS = new GUIStyle(DartPopupChrome.StyTitle) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(x, y, w, 34f), "<b>Discord Not Linked</b>", titleS);
            y += 34f + 10f;

            GUIStyle bodyS = new GUIStyle(DartPopupChrome.StyText) { alignment = TextAnchor.MiddleCenter };
            string body =
                "Link your DART account to Discord\n" +
                "to play Challenges and compete\n" +
                "in the DART Circuit.\n\n" +
                "Type <b>/link</b> and enter your Steam ID.";
            GUI.Label(new Rect(x, y, w, 132f), body, bodyS);
            y += 132f + 18f;

            // Two equal buttons with a pad between them; with w = 588, each is (588-16)/2 = 286 px
            // wide.
            float btnW = (w - pad) * 0.5f;
            Rect copyR = new Rect(x, y, btnW, btnH);
            Rect joinR = new Rect(x + btnW + pad, y, btnW, btnH);

            string sid = DartNet.SteamId64 ?? "";
            bool haveSid = sid.Length > 0;
            // Disables the copy button while the Steam ID is empty; GUI.enabled is restored before
            // the join button so only the copy button is affected.
            GUI.enabled = haveSid;
            // Shows Copied! for 1.5 s after a successful copy, then returns to the normal label.
            string copyLabel = (Time.unscaledTime - s_copiedAt < 1.5f) ? "Copied!" :
                                (haveSid ? "Copy Steam ID" : "Copy Steam ID (unknown)");
            if (DartPopupChrome.DrawFlatButton(copyR, copyLabel, true))
            {
                try { GUIUtility.systemCopyBuffer = sid; s_copiedAt = Time.unscaledTime; }
                catch (System.Exception e) { Debug.LogWarning("[DartDiscordLinkPopup] copy: " + e.Message); }
            }
            GUI.enabled = true;
            if (DartPopupChrome.DrawFlatButton(joinR, "Join Discord", false))
            {
                try   { Application.OpenURL("https://community-invite.example/join"); }
                catch (System.Exception e) { Debug.LogWarning("[DartDiscordLinkPopup] open discord url: " + e.Message); }
            }

            Event cur = Event.current;
            // Only a press outside the card dismisses it; clicks on the card and its buttons leave
            // it open. Use() consumes the event so nothing beneath reacts to it.
            if (cur != null && cur.type == EventType.MouseDown && !card.Contains(cur.mousePosition))
            {
                Dismiss();
                cur.Use();
            }
        }

        private static void Dismiss()
        {
            s_shownThisSession = true;
            IsOpen = false;
        }

        private static Texture2D EnsureLogo()
        {
            // After the first attempt, returns the cached result, which may be null.
            if (s_logo != null || s_logoTried) return s_logo;
            s_logoTried = true;
            try
            {
                using (System.IO.Stream s = typeof(DartDiscordLinkPopup).Assembly.GetManifestResourceStream("Dart.Runtime.dartlogo.bin"))
                {
                    if (s == null) return null;
                    using (System.IO.BinaryReader br = new System.IO.BinaryReader(s))
                    {
                        // Resource layout: width and height as Int32, then width*height*4 RGBA
                        // bytes.
                        int w = br.ReadInt32();
                        int h = br.ReadInt32();
                        // Rejects sizes outside 1..4096 before allocating.
                        if (w <= 0 || h <= 0 || w > 4096 || h > 4096) return null;
                        byte[] raw = br.ReadBytes(w * h * 4);
                        // A truncated stream returns null rather than loading partial pixels.
                        if (raw.Length != w * h * 4) return null;
                        Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                        t.name = "Dart.Runtime.dartlogo.bin";
                        t.wrapMode = TextureWrapMode.Clamp;
                        t.filterMode = FilterMode.Bilinear;
                        t.LoadRawTextureData(raw);
                        // Uploads without mipmaps and marks the texture non-readable, which
                        // releases its CPU-side copy.
                        t.Apply(false, true);
                        s_logo = t;
                    }
                }
            }
            catch (System.Exception e) { Debug.LogWarning("[DartDiscordLinkPopup] logo load: " + e.Message); }
            return s_logo;
        }
    }
}
