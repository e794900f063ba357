/*
 * Draws the sidebar, page header and active content card of a draggable IMGUI panel, and keeps the
 * remembered Challenges sub-tab. DrawSidebarNav lays out from top to bottom with a running y: the
 * brand strip (which is also the drag handle), the server stats, the queue button, then one row
 * per visible tab. The returned height of the queue block decides where the tab rows start. The
 * tab hit rectangles are rebuilt only on Repaint and read by the later MouseDown pass, so clicks
 * match what was last drawn. s_activeNav is shared by the sidebar, the page header and
 * DrawActiveCard, and it is saved to DartSettings along with the panel position and the Challenges
 * tab. Shared GUIStyles are changed for each label and then put back so other drawing code sees
 * the original values.
 */
using System;
using UnityEngine;

namespace Dart.Runtime {
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        /// <summary>
        /// Draws the whole sidebar inside r and handles its clicks. Each section moves y down by
        /// its own height plus a gap.
        /// </summary>
        private void DrawSidebarNav(Rect r) {
            // Sidebar background
            GUI.DrawTexture(r, s_sideBg, ScaleMode.StretchToFill, true);
            // The 1px strip on the sidebar's right column separates it from the content area. It
            // is skipped if the texture is not loaded.
            if (s_cardEdge != null) GUI.DrawTexture(new Rect(r.xMax - 1, r.y, 1, r.height), s_cardEdge);

            // The accent color as bare hex with no '#', placed inside rich-text color tags below.
            string a = AccentHex();
            // Branding header (draggable handle + logo + wordmark + version).
            // Logo sits LEFT of the wordmark with a small inset so it doesn't clip the edge.
            float logoX = r.x + 10f;
            float logoY = r.y + 8f;
            // The logo is a square with side PageHeaderH, and the wordmark and version labels
            // reuse that height as their row height.
            float logoSize = PageHeaderH; // header is 44px; logo now matches it exactly
            Rect logoRect = new Rect(logoX, logoY, logoSize, logoSize);
            // With no logo texture, the white texture is drawn tinted with the accent color
            // instead. GUI.color is restored right after so later draws are not tinted.
            if (s_logo != null) GUI.DrawTexture(logoRect, s_logo, ScaleMode.ScaleToFit, true);
            else { var prevCol = GUI.color; GUI.color = AccentColor(); GUI.DrawTexture(logoRect, Texture2D.whiteTexture); GUI.color = prevCol; }

            // Wordmark text right of the logo, aligned to the bottom of the logo.
            int prevT = _styTitle.fontSize; TextAnchor prevA = _styTitle.alignment;
            // These values are changed on the shared title style and restored once the wordmark
            // width has been measured.
            _styTitle.fontSize = 26; _styTitle.alignment = TextAnchor.LowerLeft;
            string brand = $"<color=#{a}><b>DART</b></color>";
            float textX = logoX + logoSize + 8f;
            // The text column takes the sidebar width left after the logo, with a 10px right
            // inset; for r.x 0 and width 260 with a 44px logo, textX is 62 and textW is 188.
            float textW = r.width - (textX - r.x) - 10f;
            GUI.Label(new Rect(textX, logoY, textW, logoSize), brand, _styTitle);

            // Estimate how wide the wordmark text rendered, so the version label follows it.
            float wordWidth;
            // The plain word is measured without its markup while the 26pt style is still active.
            // If CalcSize throws, an estimate of 60px is used.
            try { wordWidth = _styTitle.CalcSize(new GUIContent("DART")).x; } catch { wordWidth = 60f; }

            _styTitle.fontSize = prevT; _styTitle.alignment = prevA;

            bool isTest = false, isLocal = false; string verStr = "";
            // Any exception here leaves the version empty and both flags false. LOCAL takes
            // precedence over TEST when both are set.
            try { isTest  = DartBuildInfo.IsTestRealm; isLocal = DartBuildInfo.IsLocal; verStr = "v" + DartBuildInfo.Version;
                  if (isLocal) verStr += " · LOCAL"; else if (isTest) verStr += " · TEST"; } catch {}
            int prev = _styBody.fontSize; TextAnchor prevB = _styBody.alignment;
            _styBody.fontSize = 10; _styBody.alignment = TextAnchor.LowerLeft;
            // Test and local builds share one highlight color; all other builds use the third
            // color.
            string verColor = (isTest ? "FFB45CFF" : isLocal ? "FFB45CFF" : "AAAAAAFF");
            // The version label starts 6px after the measured wordmark and is bottom-aligned in
            // the same row.
            GUI.Label(new Rect(textX + wordWidth + 6f, logoY, textW - wordWidth - 6f, logoSize), $"<color=#{verColor}>{verStr}</color>", _styBody);
            _styBody.fontSize = prev; _styBody.alignment = prevB;

            // Drag the panel by the brand strip. Blocked while a menu holds input.
            if (!_menuInputBlocked) HandleSidebarBrandDrag(new Rect(r.x, r.y, r.width, BrandH));

            // Content below the header starts at BrandH, not at the bottom of the logo rect.
            float y = r.y + BrandH;
            // Server stats strip, inset from the sidebar edges.
            DrawSidebarStats(new Rect(r.x + 10f, y, r.width - 20f, StatsH));
            y += StatsH + 4f;
            // Queue button + queue-status line
            float queueH = DrawSidebarQueueButton(new Rect(r.x + 10f, y, r.width - 20f, 54f));
            // The divider sits 2px below whatever height the queue block returned.
            if (s_divider != null) GUI.DrawTexture(new Rect(r.x + 10f, y + queueH + 2f, r.width - 20f, 1f), s_divider);
            y += queueH + 10f;

            // Nav buttons
            float btnX = r.x + 2f;
            // Nav rows span from 2px inside the left edge to 6px short of the right edge.
            float btnW = r.xMax - 6f - btnX;

            // Shrink the rows so all visible tabs fit, between CardTitleH and NavRowH.
            int visibleCount = 0;
            for (int i = 0; i < s_groupIds.Length; i++) if (IsTabVisible(i)) visibleCount++;
            float navH = NavRowH;
            if (visibleCount > 0) {
                float availH = (r.yMax - 8f) - y;
                // Each row gets its share of the remaining height minus a 4px gap; for 400px and 8
                // tabs that is 46, kept if it lies between CardTitleH and NavRowH. When the value
                // hits the minimum, rows can run past the bottom.
                navH = Mathf.Clamp(availH / visibleCount - 4f, CardTitleH, NavRowH);
            }

            // Rebuild NavHit list once per repaint.
            bool needsHits = Event.current != null && Event.current.type == EventType.Repaint;
            // On non-Repaint events the lists still hold the rectangles from the last repaint,
            // which the click loop at the end relies on.
            if (needsHits) { _navHitIdx.Clear(); _navHitRect.Clear(); }

            for (int i = 0; i < s_groupIds.Length; i++) {
                if (!IsTabVisible(i)) continue;
                Rect bRect = new Rect(btnX, y, btnW, navH);
                bool active = i == s_activeNav;
                bool hover  = bRect.Contains(Event.current.mousePosition);
                if (active) GUI.DrawTexture(bRect, s_sideActive, ScaleMode.StretchToFill, true);
                else if (hover) GUI.DrawTexture(bRect, s_sideHover, ScaleMode.StretchToFill, true);
                // Active "current tab" left rail
                if (active) GUI.DrawTexture(new Rect(bRect.x, bRect.y + 8f, 4f, bRect.height - 16f), s_accent);

                // The active tab gets the accent icon and a white label. Hovered and idle rows use
                // white at decreasing opacity.
                Color iconTint = active ? AccentColor() : hover ? new Color(1f, 1f, 1f, 0.85f) : new Color(1f, 1f, 1f, 0.55f);
                Color labelTint = active ? Color.white : hover ? new Color(1f, 1f, 1f, 0.92f) : new Color(1f, 1f, 1f, 0.66f);
                string iconStr = ColorToHex(iconTint), labelStr = ColorToHex(labelTint);

                Rect icW = new Rect(bRect.x + 12f, bRect.y, RowH, bRect.height);
                // s_groupAtlasIdx maps a tab to its slot in the icon atlas. Tabs past the end of
                // that array use their own index.
                int wIdx = i >= 0 && i < s_groupAtlasIdx.Length ? s_groupAtlasIdx[i] : i;
                if (s_tabIcons != null && wIdx >= 0 && wIdx < s_tabIcons.Length && s_tabIcons[wIdx] != null) {
                    float pad = 4f;
                    Rect drawRect = new Rect(icW.x + pad, icW.y + pad, icW.width - pad * 2f, icW.height - pad * 2f);
                    float side = Mathf.Min(drawRect.width, drawRect.height);
                    // Centers a square of side min(width, height) in the padded cell; a 40×56 cell
                    // becomes a 40×40 square shifted 8px down.
                    drawRect = new Rect(drawRect.x + (drawRect.width - side) * 0.5f, drawRect.y + (drawRect.height - side) * 0.5f, side, side);
                    Color prevC = GUI.color;
                    GUI.color = iconTint;
                    GUI.DrawTexture(drawRect, s_tabIcons[wIdx], ScaleMode.ScaleToFit, true);
                    GUI.color = prevC;
                } else {
                    // Without an icon texture, the tab's s_groupIcons text is drawn as a centered
                    // 24pt glyph, tinted through a color tag.
                    int prevIconFs = _stySection.fontSize; TextAnchor prevIconAlign = _stySection.alignment;
                    _stySection.fontSize = 24; _stySection.alignment = TextAnchor.MiddleCenter;
                    GUI.Label(icW, $"<color=#{iconStr}>{s_groupIcons[i]}</color>", _stySection);
                    _stySection.fontSize = prevIconFs; _stySection.alignment = prevIconAlign;
                }

                // The label starts NavRowH/6 after the icon cell and is given the row width minus
                // NavRowH.
                Rect txW = new Rect(icW.xMax + NavRowH / 6f, bRect.y, bRect.width - NavRowH, bRect.height);
                int prevL = _styBody.fontSize; TextAnchor prevLA = _styBody.alignment;
                _styBody.fontSize = 20; _styBody.alignment = TextAnchor.MiddleLeft;
                string txt = active ? $"<b>{s_groupLabels[i]}</b>" : s_groupLabels[i];
                GUI.Label(txW, $"<color=#{labelStr}>{txt}</color>", _styBody);
                _styBody.fontSize = prevL; _styBody.alignment = prevLA;

                Event e = Event.current;
                // The tab index i is stored, not the row's visible position, so hidden tabs do not
                // shift which tab a rectangle selects.
                if (needsHits) { _navHitIdx.Add(i); _navHitRect.Add(bRect); }
                // The keyboard focus outline is drawn only on Repaint, when _focusZone is 1 and
                // this tab is _sidebarFocus.
                if (_focusZone == 1 && i == _sidebarFocus && e != null && e.type == EventType.Repaint) DrawFocusOutline(bRect);
                y += navH + 4f;
            }

            // Single click on a sidebar item switches the active card.
            Event evc = Event.current;
            // Only a left MouseDown while input is not blocked is handled. The first matching
            // rectangle wins, and the event is consumed and the method returns so no later control
            // sees the click.
            if (!_menuInputBlocked && evc != null && evc.type == EventType.MouseDown && evc.button == 0) {
                for (int i = 0; i < _navHitRect.Count; i++) {
                    if (_navHitRect[i].Contains(evc.mousePosition)) {
                        SetActiveNav(_navHitIdx[i]);
                        evc.Use();
                        return;
                    }
                }
            }
        }

        // Compact online + queued + ongoing readout, read straight from the network singleton.
        private void DrawSidebarStats(Rect r) {
            // Online on the first row, queued and ongoing side by side on the second.
            int online = 0, queued = 0, ongoing = 0;
            // A missing instance or any exception leaves all three counts at 0. Negative counts
            // are clamped to 0.
            try {
                var n = DartNet.Instance;
                if (n != null) { online = Mathf.Max(0, n.OnlineCount); queued = Mathf.Max(0, n.QGlobalQueued); ongoing = Mathf.Max(0, n.QGlobalOngoing); }
            } catch {}

            int prev = _styBody.fontSize; TextAnchor prevA = _styBody.alignment;
            _styBody.fontSize = 13; _styBody.alignment = TextAnchor.MiddleLeft;

            string onlineLine = $"<color=#9CFFB2FF>●</color> <b>Online:</b> <color=#FFFFFFFF>{online}</color>";
            GUI.Label(new Rect(r.x, r.y,        r.width, 22), onlineLine, _styBody);

            // A count of zero is drawn in the dimmed color, and a nonzero count in its highlight
            // color.
            string qHex = queued  > 0 ? "FFB45CFF" : "FFFFFF66";
            string gHex = ongoing > 0 ? "9CFFB2FF" : "FFFFFF66";
            string queuedLine  = $"<b>Queued:</b> <color=#{qHex}>{queued}</color>";
            string ongoingLine = $"<b>Ongoing:</b> <color=#{gHex}>{ongoing}</color>";
            float half = r.width * 0.5f;
            GUI.Label(new Rect(r.x,        r.y + 22,  half, 22), queuedLine,  _styBody);
            // The Ongoing column starts 8px left of the midpoint and is 8px wider to make up for
            // it.
            GUI.Label(new Rect(r.x + half - 8, r.y + 22, r.width - half + 8, 22), ongoingLine, _styBody);

            _styBody.fontSize = prev; _styBody.alignment = prevA;
        }

        // Single queue button: join while idle, leave while queued, disabled in a match.
        // Shows "queued for m:ss" under the button while in queue. Returns total height consumed.
        private float DrawSidebarQueueButton(Rect r) {
            // With no network instance, the state is treated as "idle" and the button is disabled.
            string q = DartNet.Instance != null ? DartNet.Instance.QState : "idle";
            bool linked = DartNet.Instance != null && DartNet.Instance.IsLinked;
            bool net    = DartNet.Instance != null && DartNet.Instance.Connected;
            bool inQueue = q == "queue";
            bool inMatch = q == "match";

            // Tracks state changes so the timer starts only on entering "queue" from another
            // state. Any other state sets it to -1, which hides the timer line.
            if (q != s_sidebarLastQState) {
                // unscaledTime keeps the timer independent of Time.timeScale.
                if (inQueue && s_sidebarLastQState != "queue") s_queueEnteredAt = Time.unscaledTime;
                else if (!inQueue) s_queueEnteredAt = -1f;
                s_sidebarLastQState = q;
            }

            string label;
            if (inMatch)      { label = "In match";   }
            else if (inQueue) { label = "Leave queue"; }
            else              { label = "Join queue";  }

            // The button is usable only when linked, connected and not in a match. GUI.enabled is
            // set back to the caller's value afterwards, so a popup's block on the panel stays.
            bool prevEnabled = GUI.enabled;
            GUI.enabled = prevEnabled && linked && net && !inMatch;
            Rect qbRect = new Rect(r.x, r.y, r.width, QueueBtnH);
            // inQueue is passed as the highlight flag, so the button is tinted while queued. A
            // true return means it was clicked this event.
            if (TintedButton(qbRect, label, inQueue, "sidebar_queue_cycle", true)) {
                try {
                    // Sends DEQUEUE or ENQUEUE depending on the state read this frame. Failures
                    // are logged as warnings and not rethrown.
                    if (inQueue) DartNet.Notify("DEQUEUE"); else DartNet.Notify("ENQUEUE");
                } catch (Exception ex) { Debug.LogWarning("[KeybindPanel] queue cycle: " + ex.Message); }
            }
            GUI.enabled = prevEnabled;

            // A value of -1 marks "no timer" and fails the > 0 check.
            if (inQueue && s_queueEnteredAt > 0f) {
                float elapsed = Mathf.Max(0f, Time.unscaledTime - s_queueEnteredAt);
                int mm = Mathf.FloorToInt(elapsed / 60f);
                // For 125.7 seconds elapsed, mm is 2 and ss is 5, shown as "queued for 2:05".
                int ss = Mathf.FloorToInt(elapsed - mm * 60f);
                string info = $"queued for {mm}:{ss:D2}";
                int prevF = _stySmall.fontSize; TextAnchor prevA = _stySmall.alignment;
                _stySmall.fontSize = 10; _stySmall.alignment = TextAnchor.UpperCenter;
                GUI.Label(new Rect(r.x, r.y + QueueBtnH + 2f, r.width, QueueElapsedH), $"<color=#AAAAAAFF>{info}</color>", _stySmall);
                _stySmall.fontSize = prevF; _stySmall.alignment = prevA;
                // The returned height includes the 2px gap and the 14px timer line, so the
                // caller's divider and nav rows move down.
                return QueueBtnH + QueueElapsedH + 2f;
            }
            // While the bot's requeue offer is live, an accept button sits under the queue button.
            if (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.RequeueOfferId)
                && Time.realtimeSinceStartup < DartNet.Instance.RequeueOfferExpiresAt) {
                if (TintedButton(new Rect(r.x, r.y + QueueBtnH + 4f, r.width, QueueBtnH), "Accept requeue", true, "sidebar_requeue_accept", true))
                    DartNet.Instance.SendRequeueAccept();
                return QueueBtnH * 2f + 4f;
            }
            return QueueBtnH;
        }

        private void HandleSidebarBrandDrag(Rect handle) {
            Event e = Event.current; if (e == null) return;
            // A left press inside the handle starts the drag and stores the cursor's offset from
            // the panel origin, so the panel does not jump to the cursor.
            if (e.type == EventType.MouseDown && e.button == 0 && handle.Contains(e.mousePosition)) {
                _dragging = true; _dragOff = e.mousePosition - new Vector2(s_rect.x, s_rect.y); e.Use();
            } else if (e.type == EventType.MouseDrag && _dragging) {
                // Once dragging has started, drag events move the panel even when the cursor
                // leaves the handle.
                s_rect.x = e.mousePosition.x - _dragOff.x; s_rect.y = e.mousePosition.y - _dragOff.y;
                // Keeps at least 200px of the panel on screen horizontally; for width 900 and VW
                // 1920, x stays within -700 to 1720. y stays between 0 and VH - 80.
                s_rect.x = Mathf.Clamp(s_rect.x, -s_rect.width + 200f, VW - 200f);
                s_rect.y = Mathf.Clamp(s_rect.y, 0f, VH - 80f);
                e.Use();
            } else if (e.type == EventType.MouseUp && _dragging) {
                _dragging = false;
                // The position is saved only on release, as "x,y" with one decimal such as
                // "120.0,64.5". Save errors are ignored.
                try { DartSettings.SetString("panel_pos", s_rect.x.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "," + s_rect.y.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)); } catch {}
                e.Use();
            }
        }

        /// <summary>
        /// Produces uppercase RRGGBBAA with no '#'. Each channel is rounded and clamped; for
        /// example, alpha 0.55 gives 140, or 8C, so white becomes "FFFFFF8C".
        /// </summary>
        private static string ColorToHex(Color c) {
            int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
            int a = Mathf.Clamp(Mathf.RoundToInt(c.a * 255f), 0, 255);
            return r.ToString("X2") + g.ToString("X2") + b.ToString("X2") + a.ToString("X2");
        }

        /// <summary>
        /// Draws the active tab's title, then a status line just after it, then a bottom divider.
        /// </summary>
        private void DrawPageHeader(Rect r) {
            int prev = _styTitle.fontSize; _styTitle.fontSize = 26;
            // The Set tab is "Set vs <opponent>".
            string panelHeader = s_activeNav >= 0 && s_activeNav < s_groupLabels.Length ? s_groupLabels[s_activeNav] : "";
            // Tab index 0 gets this heading no matter what its id is. An empty opponent name falls
            // back to "opponent".
            if (s_activeNav == 0) {
                string oppName = DartNet.Instance != null ? DartNet.Instance.OpponentName : "";
                if (string.IsNullOrEmpty(oppName)) oppName = "opponent";
                panelHeader = $"Set <color=#FFFFFFAA>vs</color> {oppName}";
            }
            string heading = $"<b><color=#{AccentHex()}>{panelHeader}</color></b>";
            float headingWidth = _styTitle.CalcSize(new GUIContent(heading)).x;
            // The heading rect is capped at r.width - 8, and the status text starts 14px after its
            // right edge.
            Rect hr = new Rect(r.x + 4f, r.y, Mathf.Min(headingWidth, r.width - 8f), r.height);
            GUI.Label(hr, heading, _styTitle);
            _styTitle.fontSize = prev;

            string statusText, dotHex; bool isTransient;
            ResolveStatus(out statusText, out dotHex, out isTransient);
            if (!string.IsNullOrEmpty(statusText)) {
                float age = Time.unscaledTime - s_uiStatusAt;
                // A transient status stays fully opaque for its first 6.5s, then fades linearly to
                // 0 by 8s; at 7.25s alpha is 0.5. Any other status uses 0.55.
                float alpha = isTransient && age < UiStatusHoldSec ? Mathf.Clamp01(1f - ((age - 6.5f) / 1.5f)) : 0.55f;
                string label = $"<color={dotHex}>●</color>  {statusText}";
                float sx = hr.xMax + 14f;
                // The status label always gets at least 40px, even when the heading fills the row.
                float sw = Mathf.Max(40f, r.xMax - sx - 8f);
                // The GUI.color alpha fades the whole label, dot included. The previous color is
                // restored afterwards.
                Color prevC = GUI.color; GUI.color = new Color(1f, 1f, 1f, alpha);
                TextAnchor prevAnc = _stySmall.alignment;
                _stySmall.alignment = TextAnchor.MiddleLeft;
                GUI.Label(new Rect(sx, r.y, sw, r.height), label, _stySmall);
                _stySmall.alignment = prevAnc;
                GUI.color = prevC;
            }

            if (s_divider != null) GUI.DrawTexture(new Rect(r.x, r.yMax - 1f, r.width, 1f), s_divider);
        }

        // Pull together the most recent intent for the page-level status indicator: most
        // recent UI feedback if it's fresh, otherwise the queue / network status line.
        private static void ResolveStatus(out string msg, out string dotHex, out bool isUi) {
            float since = Time.unscaledTime - s_uiStatusAt;
            // A UI message wins for 8 seconds after s_uiStatusAt. Its kind picks the dot color,
            // and unknown kinds use the accent.
            if (!string.IsNullOrEmpty(s_uiStatusText) && since <= UiStatusHoldSec) {
                msg = s_uiStatusText;
                isUi = true;
                switch (s_uiStatusKind) {
                    case UiStatusKind.Success: dotHex = "#5BD17EFF"; break;
                    case UiStatusKind.Warn:    dotHex = "#E0A53AFF"; break;
                    case UiStatusKind.Error:   dotHex = "#DA5560FF"; break;
                    // dotHex includes the '#' here, unlike other AccentHex uses, because the
                    // caller inserts it directly into the color tag.
                    default:                   dotHex = "#" + AccentHex();        break;
                }
                return;
            }
            // Otherwise the network's last status message is shown, or "Idle." when it is empty.
            string q = DartNet.Instance != null ? DartNet.Instance.LastStatusMessage : "";
            if (string.IsNullOrEmpty(q)) q = "Idle.";
            bool net = DartNet.Instance != null && DartNet.Instance.Connected;
            bool linked = DartNet.Instance != null && DartNet.Instance.IsLinked;
            msg = q;
            isUi = false;
            // One color marks a disconnected state, the Success color marks connected and linked,
            // and the Warn color marks connected but not linked.
            dotHex = !net ? "#888888FF" : linked ? "#5BD17EFF" : "#E0A53AFF";
        }

        // Stable module-idx click handler. Active slot is just this index; never recomputed
        // from a "currently visible" filter so the nav list stays in lock-step across rebuilds.
        // No-op when the requested index is out of range or already active.
        private static void SetActiveNav(int idx) {
            if (idx < 0 || idx >= s_groupIds.Length) return;
            if (s_activeNav == idx) return;
            s_activeNav = idx;
            // The tab is saved by its id string, not its index. Save failures are ignored and the
            // in-memory change still stands.
            try { DartSettings.SetString("panel_nav", s_groupIds[idx]); } catch {}
        }

        private void DrawActiveCard(Rect r) {
            float x = r.x;
            float y = r.y;
            float w = r.width;

            // An out-of-range index falls back to the "online" id. An id not listed in the switch
            // draws nothing.
            string idx = s_activeNav >= 0 && s_activeNav < s_groupIds.Length ? s_groupIds[s_activeNav] : "online";
            switch (idx) {
                case "set":      y = DrawSetPageCard(x, y, w);      break;
                case "online":
                    // Each card draw returns the y where the next card should start, so the three
                    // cards stack.
                    y = DrawAccountCard(x, y, w);
                    y = DrawProfileCard(x, y, w);
                    y = DrawLeaderboardCard(x, y, w);
                    break;
                case "challenges": y = DrawChallengesCard(x, y, w); break;
                case "events":     y = DrawEventsCard(x, y, w);     break;
                case "visuals":    y = DrawVisualPresetBar(x, y, w); y = DrawBackgroundCard(x, y, w); y = DrawUserPatternCard(x, y, w); break;
                case "optimizations": {
                    y = DrawPresetBar(x, y, w);
                    // Two columns of (w - 8)/2 each; for w 600 each column is 296 and the second
                    // starts at x + 304. Each column gets at least 220px of height.
                    float half = (w - 8f) * 0.5f;
                    float availH = Mathf.Max(220f, r.yMax - y);
                    float hOpt = DrawOptimizationsCard(x, y, half, availH);
                    float hEx  = DrawExtremeCard(x + half + 8f, y, half, availH);
                    // The taller column's returned value becomes y.
                    y = Mathf.Max(hOpt, hEx);
                    break;
                }
                case "skins":    y = DrawCustomCharactersCard(x, y, w); break;
                case "rollback": y = DrawRollbackCard(x, y, w); break;
                case "lobby":    y = DrawLobbyCard(x, y, w); break;
                case "practice": y = DrawPracticeCard(x, y, w); break;
                case "savestates": {
                    y = DrawSavestatesCard(x, y, w);
                    break;
                }
                case "qol":      y = DrawQoLCard(x, y, w); break;
                case "overlays": y = DrawOverlaysCard(x, y, w); break;
                case "sounds": {
                    y = DrawSoundsTopCard(x, y, w);
                    // When snd_self_scope is false (the default is true), only the top and custom
                    // sound cards are drawn.
                    if (DartSettings.GetBool("snd_self_scope", true)) {
                        float half2 = (w - 8f) * 0.5f;
                        // The two mix cards differ only in their x position and the final flag.
                        float hS = DrawSoundMixCard(x,            y, half2, false);
                        float hO = DrawSoundMixCard(x + half2 + 8f, y, half2, true);
                        y = Mathf.Max(hS, hO);
                        y = DrawSoundGlobalCard(x, y, w);
                    }
                    y = DrawSoundCustomCard(x, y, w);
                    break;
                }
                // The scrollable settings area is given the remaining height, with at least 220px.
                case "dart":     y = DrawSettingsScrollable(x, y, w, Mathf.Max(220f, r.yMax - y)); break;
                case "debug": {
                    y = DrawDebugCard(x, y, w);
                    break;
                }
            }
        }

        // Restores the remembered Challenges tab once; Curated is the default.
        private static void EnsureChalTabLoaded() {
            // The static flag makes this load happen once per run. Later calls return immediately
            // even if the stored value changes.
            if (s_chalTabLoaded) return;
            s_chalTabLoaded = true;
            try {
                // Comparison is on the lowercased value. Unrecognized values and read failures
                // both select Curated.
                string v = DartSettings.GetString("chal_tab", "curated").ToLowerInvariant();
                if      (v == "user")  s_chalTab = ChalTab.UserCreated;
                else if (v == "saved") s_chalTab = ChalTab.Saved;
                else                   s_chalTab = ChalTab.Curated;
            } catch { s_chalTab = ChalTab.Curated; }
        }

        private static void SetChalTab(ChalTab t) {
            s_chalTab = t;
            // Switching tabs resets the maps list scroll to the top.
            s_chalMapsScrollY = 0f;
            try {
                // Saves the same lowercase strings that EnsureChalTabLoaded recognizes, so the
                // choice survives a restart.
                string v = t == ChalTab.Saved ? "saved" : (t == ChalTab.UserCreated ? "user" : "curated");
                DartSettings.SetString("chal_tab", v);
            } catch {}
        }
    }
}
