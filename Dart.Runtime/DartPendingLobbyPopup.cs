/*
 * Shows a centered Skip / Create-or-Join prompt when DartBridge holds a deferred lobby action, the
 * player is outside a Photon room, no region-switch popup is open and the current region matches
 * the action's region. Both regions are normalized before a case-insensitive comparison, and the
 * match must hold for half a second before the prompt appears, so a brief match during a region
 * change never shows it. The prompt is drawn from its own OnGUI and through RenderOverlay from the
 * menu, and both paths share the static match timer and cooldown. Skip clears the action, the
 * other button fires it, and either click starts a cooldown that hides the prompt.
 */
using System;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>Centered "Skip / Create now" prompt rendered each frame by
    /// <see cref="KeybindPanel"/>'s OnGUI while a deferred lobby action is pending. Skip clears it; the CTA
    /// fires it.</summary>
    [DefaultExecutionOrder(-29900)]
    internal sealed class DartPendingLobbyPopup : MonoBehaviour
    {
        private static DartPendingLobbyPopup s_instance;

        /// <summary>True while the centered prompt is rendering.</summary>
        public static bool IsOpen { get; private set; }

        private void Awake()
        {
            // Each new instance replaces the static reference that RenderOverlay draws through.
            s_instance = this;
        }

        // Self-renders so the prompt stays visible on its own. Skipped while the keybind editor is open.
        private void OnGUI()
        {
            if (KeybindPanel.IsOpen) return;
            DrawFromMenu();
        }

        /// <summary>Called each frame from <see cref="KeybindPanel"/>'s OnGUI to re-render topmost.</summary>
        internal static void RenderOverlay()
        {
            try { s_instance?.DrawFromMenu(); } catch { }
        }

        public void DrawFromMenu()
        {
            // During a cooldown the match timer is also cleared, so when it ends the regions must
            // match for the full hold time again.
            if (Time.unscaledTime < s_suppressUntil)
            {
                ResetDebounce();
                IsOpen = false;
                return;
            }

            var pending = DartBridge.GetPendingLobbyAction();
            if (pending == null) { ResetDebounce(); IsOpen = false; return; }
            var pa = pending.Value;
            if (DartRegionSwitchPopup.IsOpen) { ResetDebounce(); IsOpen = false; return; }

            bool inRoom;
            // A failed room check counts as being in a room, which hides the prompt.
            try { inRoom = DartBridge.IsInPhotonRoom(); } catch { inRoom = true; }
            if (inRoom) { ResetDebounce(); IsOpen = false; return; }

            string currentRegion = "";
            try { currentRegion = SafeNormalize((DartBridge.GetCurrentRegion() ?? "").Trim()); } catch { }
            string pendingRegion = SafeNormalize(pa.Region ?? "");
            // An unknown current region never matches, even when the pending region is also empty.
            if (string.IsNullOrEmpty(currentRegion) ||
                !string.Equals(currentRegion, pendingRegion, StringComparison.OrdinalIgnoreCase))
            { ResetDebounce(); IsOpen = false; return; }

            // The first matching frame only starts the timer: a match first seen at 10.0 s shows
            // the prompt from 10.5 s on.
            if (s_matchSince <= 0f) { s_matchSince = Time.unscaledTime; IsOpen = false; return; }
            if ((Time.unscaledTime - s_matchSince) < MatchHoldSecs) { IsOpen = false; return; }

            IsOpen = true;
            DrawPopup(pa, pendingRegion);
        }

        private static void DrawPopup(DartBridge.PendingLobbyAction pending, string regionCode)
        {
            DartPopupChrome.EnsureTheme();

            // A zero screen size falls back to 1280×720 for the dim overlay and centering.
            int sw = Screen.width > 0 ? Screen.width : 1280;
            int sh = Screen.height > 0 ? Screen.height : 720;
            GUI.DrawTexture(new Rect(0, 0, sw, sh), DartPopupChrome.Dim, ScaleMode.StretchToFill, true);

            string verb = pending.IsCreate ? "Create" : "Join";
            string pretty = DartBridge.PrettyRegion(regionCode);
            string title = $"<b>Lobby ready — {verb} now?</b>";
            string body = $"Your region is set to <b>{pretty}</b> and the lobby <b>{pending.RoomName ?? "?"}</b> is waiting.\n\n"
                        + (pending.IsCreate
                            ? $"Click <b>{verb} now</b> to host the lobby on {pretty}."
                            : $"Click <b>{verb} now</b> to enter the lobby on {pretty}.");

            const float cardW = CardW;
            const float pad = 16f;
            const float btnH = 36f;

            Vector2 titleSize = DartPopupChrome.StyTitle.CalcSize(new GUIContent(title));
            float titleH = Mathf.Max(28f, titleSize.y);
            float innerW = cardW - pad * 2f;
            float textH = DartPopupChrome.StyText.CalcHeight(new GUIContent(body), innerW);
            // The card grows with the wrapped body text: a 28 px title and a 60 px body give 16 +
            // 28 + 10 + 60 + 16 + 36 + 16 = 182 px.
            float cardH = pad + titleH + 10f + textH + 16f + btnH + pad;

            float cardX = (sw - cardW) * 0.5f;
            float cardY = (sh - cardH) * 0.5f;
            var card = new Rect(cardX, cardY, cardW, cardH);
            DartPopupChrome.DrawCardBg(card);

            float x = card.x + pad;
            float y = card.y + pad;
            float w = card.width - pad * 2f;
            GUI.Label(new Rect(x, y, w, titleH), title, DartPopupChrome.StyTitle);
            y += titleH + 10f;
            GUI.Label(new Rect(x, y, w, textH), body, DartPopupChrome.StyText);
            y += textH + 16f;

            // Two equal buttons split the inner width around one padding gap: (508 − 16) / 2 = 246
            // px each on the 540 px card.
            float btnW = (w - pad) * 0.5f;
            var skipR = new Rect(x, y, btnW, btnH);
            var goR = new Rect(x + btnW + pad, y, btnW, btnH);

            if (DartPopupChrome.DrawFlatButton(skipR, "Skip", false))
            {
                DartBridge.ClearPendingLobbyAction();
                ResetDebounce();
                // Hides the prompt for 1 s after Skip, whatever the pending state.
                s_suppressUntil = Time.unscaledTime + 1.0f;
                try { DartNet.Notify($"PENDING_LOBBY_SKIP name={pending.RoomName ?? "?"} region={regionCode}"); } catch { }
            }
            if (DartPopupChrome.DrawFlatButton(goR, $"{verb} now", true))
            {
                try { DartBridge.FirePendingLobbyAction(); }
                catch (Exception e) { Debug.LogWarning($"[DartPendingLobbyPopup] fire threw: {e.Message}"); }
                ResetDebounce();
                // For 5 s after firing, DrawFromMenu keeps the prompt hidden even if an action is
                // still pending.
                s_suppressUntil = Time.unscaledTime + 5.0f;
            }
        }

        private static void ResetDebounce()
        {
            s_matchSince = 0f;
        }

        private static string SafeNormalize(string s)
        {
            // Null becomes ""; a normalizer that returns null or throws leaves the raw string.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            try { return DartBridge.NormalizeRegionCode(s) ?? s; }
            catch { return s; }
        }

        // The regions must match for MatchHoldSecs before the prompt shows.
        private static float s_matchSince;
        private const float MatchHoldSecs = 0.5f;

        // Hard cooldown after Skip/fire so the prompt doesn't instantly re-arm.
        private static float s_suppressUntil;
        private const float CardW = 540f;
    }
}
