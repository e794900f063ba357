/*
 * Draws a modal IMGUI card when a match set is locked to a server region and the player, outside
 * any room, has a preferred or live region that differs from it. DrawFromMenu runs from OnGUI or
 * RenderOverlay, checks the state on each call and publishes the result through IsOpen. Choosing
 * Switch calls PerformSwitchWithVerification, which writes and re-reads the preference, tries a
 * live region change, then logs and reports the outcome. Choosing Not now hides the card for that
 * exact combination of regions. Static fields hold the dismissal, a suppression deadline and a
 * debounce start shared across calls.
 */
using System;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// A very low order value runs this behaviour's event functions ahead of scripts with the
    /// default order.
    /// </summary>
    [DefaultExecutionOrder(-30000)]
    internal sealed class DartRegionSwitchPopup : MonoBehaviour
    {
        /// <summary>
        /// Set on every draw pass, so other code can read whether the card is showing.
        /// </summary>
        public static bool IsOpen { get; private set; }

        private static DartRegionSwitchPopup s_instance;
        /// <summary>
        /// Key of the region combination the player dismissed; empty when nothing is dismissed.
        /// </summary>
        private static string s_dismissedKey = "";
        private static float s_suppressUntil = 0f;
        /// <summary>
        /// Time a mismatch was first seen; zero means no mismatch is being timed.
        /// </summary>
        private static float s_mismatchSince = 0f;
        private const float MismatchHoldSecs = 0.5f;
        private const float CardW = 520f;

        void Awake() { s_instance = this; }

        void OnGUI()
        {
            // Gives way to the keybind panel; IsOpen keeps its last value meanwhile.
            if (KeybindPanel.IsOpen) return;
            DrawFromMenu();
        }

        internal static void RenderOverlay()
        {
            // Lets other drawing code show the card; does nothing before Awake has set the
            // instance.
            try { s_instance?.DrawFromMenu(); } catch { }
        }

        const int MaxAttempts = 3;

        public void DrawFromMenu()
        {
            if (DartNet.Instance == null) { ResetDebounce(); IsOpen = false; return; }
            if (DartNet.Instance.QState != "match") { ResetDebounce(); IsOpen = false; return; }

            string locked = (DartNet.Instance.LockedRegion ?? "").Trim();
            if (string.IsNullOrEmpty(locked)) { ResetDebounce(); IsOpen = false; return; }
            if (Time.unscaledTime < s_suppressUntil) { ResetDebounce(); IsOpen = false; return; }
            bool inRoom;
            // If the room check throws, the player is treated as in a room, which hides the card.
            try { inRoom = DartBridge.IsInPhotonRoom(); } catch { inRoom = true; }
            if (inRoom) { ResetDebounce(); IsOpen = false; return; }

            string preferred = "";
            try { preferred = (DartBridge.GetPreferredRegion() ?? "").Trim(); } catch { }
            string liveRegion = "";
            try { liveRegion = (DartBridge.GetCurrentRegion() ?? "").Trim(); } catch { }
            string lockedCode = SafeNormalize(locked);
            string prefCode   = SafeNormalize(preferred);
            string liveCode   = SafeNormalize(liveRegion);

            bool prefMatches = string.Equals(prefCode, lockedCode, StringComparison.OrdinalIgnoreCase);
            // An empty live region counts as matching, so only a known, differing live region or a
            // differing preference opens the card.
            bool liveMatches = string.IsNullOrEmpty(liveCode) || string.Equals(liveCode, lockedCode, StringComparison.OrdinalIgnoreCase);
            if (prefMatches && liveMatches) { ResetDebounce(); IsOpen = false; return; }

            // Changing any of the three codes gives a new key, so a dismissed card returns when
            // the situation changes.
            string triggerKey = lockedCode + "|" + prefCode + "|" + liveCode;
            if (s_dismissedKey == triggerKey) { ResetDebounce(); IsOpen = false; return; }

            // The mismatch must last 0.5 s before the card shows. The first call records the
            // start, and later calls wait out the hold.
            if (s_mismatchSince <= 0f) { s_mismatchSince = Time.unscaledTime; IsOpen = false; return; }
            if (Time.unscaledTime - s_mismatchSince < MismatchHoldSecs) { IsOpen = false; return; }
            IsOpen = true;

            DartPopupChrome.EnsureTheme();
            // Falls back to 1280x720 when Screen reports a zero size.
            float sw = Screen.width  > 0 ? Screen.width  : 1280f;
            float sh = Screen.height > 0 ? Screen.height : 720f;
            GUI.DrawTexture(new Rect(0f, 0f, sw, sh), DartPopupChrome.Dim);

            string lockedPretty = DartBridge.PrettyRegion(lockedCode);
            string prefPretty   = string.IsNullOrEmpty(prefCode) ? "(unset)" : DartBridge.PrettyRegion(prefCode);
            string title = "<b>Switch preferred region?</b>";
            string body = "This set is locked to <b>" + lockedPretty + "</b>, but your "
                        + "<b>Settings > Online > Preferred Region</b> is set to <b>" + prefPretty + "</b>.\n\n"
                        + "Switch it now so you join on the right server.";

            const float pad = 16f, gap = 10f, btnH = 36f;
            Vector2 titleSz = DartPopupChrome.StyTitle.CalcSize(new GUIContent(title));
            float titleH = Mathf.Max(28f, titleSz.y);
            float innerW = CardW - pad * 2f;
            float bodyH  = DartPopupChrome.StyText.CalcHeight(new GUIContent(body), innerW);
            // Card height sums the padding, title, body and button rows; e.g. title 28 and body 60
            // give 16+28+10+60+16+36+16 = 182.
            float cardH = pad + titleH + gap + bodyH + gap * 1.6f + btnH + pad;
            float cardX = (sw - CardW) * 0.5f;
            float cardY = (sh - cardH) * 0.5f;
            Rect card = new Rect(cardX, cardY, CardW, cardH);
            DartPopupChrome.DrawCardBg(card);
            float innerX = card.x + pad, curY = card.y + pad, colW = card.width - pad * 2f;

            GUI.Label(new Rect(innerX, curY, colW, titleH), title, DartPopupChrome.StyTitle);
            curY += titleH + gap;
            GUI.Label(new Rect(innerX, curY, colW, bodyH), body, DartPopupChrome.StyText);
            curY += bodyH + gap * 1.6f;

            const float btnGap = 16f;
            // The two buttons share the inner width of 488 with a 16 gap between them, so each is
            // 236 wide.
            float btnW = (colW - btnGap) * 0.5f;
            Rect busyBtn   = new Rect(innerX,             curY, btnW, btnH);
            Rect switchBtn = new Rect(innerX + btnW + btnGap, curY, btnW, btnH);

            if (DartPopupChrome.DrawFlatButton(busyBtn, "Not now", false))
            {
                // Hides the card until one of the regions changes.
                s_dismissedKey = triggerKey;
            }
            if (DartPopupChrome.DrawFlatButton(switchBtn, "Switch to " + lockedPretty, true))
            {
                PerformSwitchWithVerification(lockedCode, prefCode, liveCode);
            }
        }

        private static void PerformSwitchWithVerification(string lockedCode, string previousCode, string previousLiveCode)
        {
            bool wroteAny = false;
            bool verified = false;
            string lastObserved = "?";
            int attempts = 0;

            // Writes the preference up to three times, re-reading and normalizing it after each
            // try. A match with the locked code counts as verified and stops the loop.
            for (int i = 0; i < MaxAttempts; i++)
            {
                attempts = i + 1;
                bool wrote = false;
                try { wrote = DartBridge.SetPreferredRegion(lockedCode); }
                catch (Exception ex) { Debug.LogWarning("[DartRegionSwitchPopup] attempt " + attempts + " threw: " + ex.Message); }
                if (wrote) wroteAny = true;

                string current = "";
                try { current = (DartBridge.GetPreferredRegion() ?? "").Trim(); } catch { }
                lastObserved = SafeNormalize(current);
                if (string.Equals(lastObserved, lockedCode, StringComparison.OrdinalIgnoreCase)) { verified = true; break; }
            }

            bool liveSwitched = false;
            // The live switch is tried whether or not the preference verified, and its result only
            // feeds the logs.
            try { liveSwitched = DartBridge.TrySetOnlineRegion(lockedCode); }
            catch (Exception ex) { Debug.LogWarning("[DartRegionSwitchPopup] TrySetOnlineRegion threw: " + ex.Message); }

            Debug.Log("[DartRegionSwitchPopup] user-initiated switch to=" + lockedCode
                      + " from_pref=" + previousCode + " from_live=" + previousLiveCode
                      + " attempts=" + attempts + " wrote=" + wroteAny + " verified=" + verified
                      + " observed=" + lastObserved + " live_switched=" + liveSwitched);
            if (verified)
            {
                // After success the card stays hidden for 15 s and any earlier dismissal is
                // cleared.
                s_suppressUntil = Time.unscaledTime + 15f;
                ResetDebounce();
                s_dismissedKey = "";
            }
            else
            {
                Debug.LogWarning("[DartRegionSwitchPopup] switch did NOT verify (observed=" + lastObserved
                                 + " expected=" + lockedCode + "). Popup remains visible.");
                // Without verification the debounce restarts, so the card returns after the hold
                // if the mismatch remains.
                ResetDebounce();
            }

            try
            {
                // Flags go out as 1 or 0, and empty codes as '?'.
                DartNet.Notify("REGION_SWITCH_LOCAL to=" + lockedCode
                               + " from_pref=" + previousCode + " from_live=" + (string.IsNullOrEmpty(previousLiveCode) ? "?" : previousLiveCode)
                               + " attempts=" + attempts
                               + " wrote=" + (wroteAny ? 1 : 0)
                               + " verified=" + (verified ? 1 : 0)
                               + " live_switched=" + (liveSwitched ? 1 : 0)
                               + " observed=" + (string.IsNullOrEmpty(lastObserved) ? "?" : lastObserved));
            } catch { }
        }

        private static void ResetDebounce()
        {
            s_mismatchSince = 0f;
        }

        private static string SafeNormalize(string s)
        {
            // Null becomes empty. If normalization throws or returns null, the input is returned
            // unchanged.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            try { return DartBridge.NormalizeRegionCode(s) ?? s; } catch { return s; }
        }
    }
}
