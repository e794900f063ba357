/*
 * Draws the events card as two stacked parts and returns y advanced by their fixed combined
 * height. Every draw asks DartEventLeaderboard and DartEvents to refresh, with exceptions
 * swallowed, and then reads only the data those providers already report as loaded. The events
 * part shows a status line, a manual Refresh button, and a three-slot window over the event list,
 * scrolled by the wheel through the static s_eventsScroll. Each slot shows a title, a live or
 * countdown pill, a local time range, a location, a wrapped description and a link button. The
 * leaderboard part is a scrolling table snapped to whole rows through s_evlbScroll, with a thin
 * scrollbar.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime {
    /// <summary>
    /// "EVENTS" — displays upcoming + live events from
    /// <see cref="DartEvents"/>, and the event leaderboard
    /// (wins / podiums / EP) from <see cref="DartEventLeaderboard"/>.
    /// </summary>
    internal sealed partial class KeybindPanel {
        /// <summary>
        /// EVENTS card. Two stacked sub-sections:
        ///   1) Upcoming / live events list (DartEvents) — each row shows
        ///      title, state pill (LIVE / time until start), date/time,
        ///      location, description and a Discord link.
        ///   2) Event Leaderboard rows (DartEventLeaderboard) with rank,
        ///      name, wins, podiums and EP.
        /// Either sub-section can be empty/loading independently of the
        /// other.
        /// </summary>
        private float DrawEventsCard(float x, float y, float w) {
            float y0;
            CardBegin(CardId._Count, x, y, w, "EVENTS", out y0);
            // Kick off event-LB refresh. Wrapped in try/catch so a failing
            // provider just no-ops rather than tearing down the card.
            var evlb = DartEventLeaderboard.Instance;
            if (evlb != null) {
                try { evlb.RequestRefresh(); } catch { /* provider being torn down */ }
            }
            // Entries are used only once Loaded is true. Anything else counts as zero entries, so
            // the empty-state message below is shown.
            var evlbList = (evlb != null && evlb.Loaded && evlb.Entries != null) ? evlb.Entries : null;
            int evlbCount = evlbList != null ? evlbList.Count : 0;

            // Also kick off the events list refresh; failures fall through
            // to the "no data" state below.
            var evs = DartEvents.Instance;
            if (evs != null) {
                try { evs.RequestRefresh(); } catch { /* provider being torn down */ }
            }
            // Falls back to an empty array, so evsList is never null in the code below.
            var evsList = (evs != null && evs.Loaded && evs.Current != null)
                ? evs.Current
                : new DartEvents.Event[0];

            // Card sizing: Upcoming/Live eyebrow (30) + 3 event rows
            // (each 134 = pill+title, datetime, description, RSVP row) +
            // 16 padding between rows, then a "Showing x–y of N. Scroll
            // for more." hint row at the end.
            const float eventRowH   = 134f;
            const float upcomingHint   = 30f;
            const float upcomingVisible= eventRowH * 3f + 16f; // 2 inter-row gaps
            // This total must match the y0b advances in the non-empty branch: 30 for the heading,
            // 418 for the three-slot viewport, and RowH for the scroll hint. The empty branch
            // advances less, but the card still reserves the full height.
            float upcomingTotalH = upcomingHint + upcomingVisible + RowH;
            // Then the leaderboard sub-section.
            const float lbViewH = 160f;
            // Reserves 68px for the leaderboard heading and its Refresh button above the fixed
            // 160px viewport.
            float lbTotalH = 68f + lbViewH;
            var sub = DrawSubCard(x, y, w, upcomingTotalH + 8f + lbTotalH, "EVENTS");
            float x0 = sub.x, y0b = sub.y, cw = sub.width;
            string status;
            // Status precedence is: provider missing, then error, then first load in progress,
            // then not loaded. Otherwise it shows a count, such as "1 event" or "3 events".
            if (evs == null) {
                status = "events provider not loaded";
            } else if (!string.IsNullOrEmpty(evs.Error)) {
                status = "error: " + evs.Error;
            } else if (evs.Loading && !evs.Loaded) {
                status = "loading…";
            } else if (!evs.Loaded) {
                status = "no data";
            } else {
                status = evsList.Length + " event" + (evsList.Length == 1 ? "" : "s");
            }
            // The shared section style is switched to BodyFont only for this label and restored
            // right after.
            int prevEvFs = _stySection.fontSize;
            _stySection.fontSize = BodyFont;
            GUI.Label(new Rect(x0, y0b, cw - 90f, SkinExtraRowH),
                "<b>Upcoming & Live</b>  <color=#FFFFFFAA>· " + status + "</color>", _stySection);
            _stySection.fontSize = prevEvFs;

            // Unlike the per-frame RequestRefresh above, this button calls ForceRefresh, and any
            // failure is ignored.
            if (TintedButton(new Rect(x0 + cw - 80f, y0b + 2f, 80f, 22f), "Refresh", false, "btn_events_refresh")) {
                if (evs != null) { try { evs.ForceRefresh(); } catch { } }
            }
            y0b += upcomingHint;

            // In the empty state a load in progress is reported before an error, so a retry hides
            // a stale error message.
            if (evsList.Length == 0) {
                string msg2;
                if (evs != null && evs.Loading) msg2 = "Loading events from Discord…";
                else if (evs != null && !string.IsNullOrEmpty(evs.Error)) msg2 = "Couldn't fetch events: " + evs.Error;
                else msg2 = "No upcoming events on Discord right now.";
                GUI.Label(new Rect(x0, y0b, cw, 64f), msg2, _stySmall);
                y0b += 80f;
            } else {
                // Viewport: 3 rows × (eventRowH + 8 inter-row gap). Anything
                // beyond that scrolls.
                int evsMaxIdx = Mathf.Max(0, evsList.Length - EventsVisibleRows);
                s_eventsScroll = Mathf.Clamp(s_eventsScroll, 0f, evsMaxIdx);
                var vp = new Rect(x0, y0b, cw, eventRowH * 3f + 16f);
                if (Event.current != null && Event.current.type == EventType.ScrollWheel && vp.Contains(Event.current.mousePosition)) {
                    // Wheel delta is halved, so small deltas move the window by fractional slots
                    // that the rounding below absorbs.
                    s_eventsScroll = Mathf.Clamp(s_eventsScroll + Event.current.delta.y * 0.5f, 0f, evsMaxIdx);
                    Event.current.Use();
                }
                int evsStart = Mathf.Clamp(Mathf.RoundToInt(s_eventsScroll), 0, evsMaxIdx);
                for (int rowSlot = 0; rowSlot < EventsVisibleRows; rowSlot++) {
                    int srcIdx = evsStart + rowSlot;
                    if (srcIdx >= evsList.Length) break;
                    var ev = evsList[srcIdx];
                    // The slot pitch is 134+8=142. The third slot ends at 2×142+134=418, which is
                    // exactly the viewport height.
                    float rowTop = y0b + rowSlot * (eventRowH + 8f);
                    var rowR = new Rect(x0, rowTop, cw, eventRowH);
                    if (s_sideHover != null)
                        GUI.DrawTexture(rowR, s_sideHover, ScaleMode.StretchToFill, true);

                // Pill row: title (left) + time until / live state (right).
                const float rowPad = 10f;
                float innerX   = x0 + rowPad;
                float rowW     = cw - rowPad * 2f;
                float rowInnerY = rowTop + 8f;
                string pill = "";
                Color pillColor = Color.white;
                // Current Unix seconds in UTC, the same scale as startTime and endTime.
                var nowSec = (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
                // An event is live when status is 2, or when now falls in [start, end), with end ≤
                // 0 treated as open-ended. Otherwise a known start gives a countdown, and a
                // non-positive difference shows "starting soon". With no start time there is no
                // pill.
                if (ev.status == 2 || (ev.startTime > 0
                        && nowSec >= ev.startTime
                        && (ev.endTime <= 0 || nowSec < ev.endTime))) {
                    pill = "● LIVE"; pillColor = new Color(0.30f, 0.82f, 0.42f);
                } else if (ev.startTime > 0) {
                    long rel = ev.startTime - nowSec;
                    pill = rel > 0 ? "in " + HumanDuration(rel) : "starting soon";
                    pillColor = new Color(1f, 1f, 1f, 0.65f);
                }
                var pillSize = _stySection.CalcSize(new GUIContent(pill));
                // No pill gives pillW 0, so the title gets the full row width. Otherwise the
                // measured text gets 8px of padding.
                float pillW  = string.IsNullOrEmpty(pill) ? 0f : pillSize.x + 8f;
                // Title is left-aligned; pill stays right-aligned at the row edge.
                int prevTitleFs = _stySection.fontSize;
                _stySection.fontSize = BodyFont;
                GUI.Label(new Rect(innerX, rowInnerY,
                                   rowW - pillW, 22f),
                    "<b>" + (string.IsNullOrEmpty(ev.name) ? "(untitled event)" : ev.name) + "</b>", _stySection);
                _stySection.fontSize = prevTitleFs;
                if (pillW > 0f) {
                    var prevCol2 = GUI.color;
                    GUI.color = pillColor;
                    int prevFs = _stySmall.fontSize;
                    _stySmall.fontSize = 14;
                    var prevAn = _stySmall.alignment;
                    _stySmall.alignment = TextAnchor.MiddleRight;
                    GUI.Label(new Rect(innerX + rowW - pillW, rowInnerY,
                                       pillW, 22f), pill, _stySmall);
                    _stySmall.fontSize = prevFs;
                    _stySmall.alignment = prevAn;
                    GUI.color = prevCol2;
                }
                rowInnerY += CardTitleH;

                // A missing start shows "TBD", and a missing location defaults to "Discord".
                string when = ev.startTime > 0 ? FormatEventTime(ev.startTime, ev.endTime) : "TBD";
                string where = string.IsNullOrEmpty(ev.location) ? "Discord" : ev.location;
                GUI.Label(new Rect(innerX, rowInnerY, rowW, 18f), "<color=#FFFFFFAA>" + when + "  ·  " + where + "</color>", _stySmall);
                rowInnerY += 20f;

                // Description is clipped to 3 lines so unusually long Discord
                // posts don't push the "Open in Discord" link offscreen and
                // crop the card. We hard-wrap by character count plus append
                // "…" when truncation happens so the user knows to click through.
                const int descMaxCols = 56;
                const int descMaxLines = 3;
                string desc = string.IsNullOrEmpty(ev.description) ? "(no description)" : ev.description;
                // Limits the description to 56 columns and 3 lines so it fits the 54px label
                // beneath.
                desc = HardWrapLines(desc, descMaxCols, descMaxLines);
                int prevDescFs = _styBodyWrap.fontSize;
                var prevAlign = _styBodyWrap.alignment;
                _styBodyWrap.fontSize = 14;
                _styBodyWrap.alignment = TextAnchor.UpperLeft;
                _styBodyWrap.normal.textColor = new Color(0.78f, 0.78f, 0.80f, 1f);
                var prevCol  = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.92f);
                GUI.Label(new Rect(innerX, rowInnerY, rowW, 54f), desc, _styBodyWrap);
                GUI.color = prevCol;
                _styBodyWrap.fontSize = prevDescFs;
                _styBodyWrap.alignment = prevAlign;
                rowInnerY += 56f;

                // Footer: interested count + "Open in Discord" button.
                string footerParts = ev.interested > 0 ? ev.interested + " interested" : "—";
                GUI.Label(new Rect(innerX, rowInnerY, rowW - 140f - 8f, 18f),
                    "<color=#FFFFFFAA>" + footerParts + "</color>", _stySmall);
                if (!string.IsNullOrEmpty(ev.url) && TintedButton(new Rect(innerX + rowW - 140f, rowInnerY - 2f, 140f, 22f), "Open in Discord", false, "btn_event_open_" + ev.id)) {
                    try { Application.OpenURL(ev.url); } catch { /* ignore */ }
                }
                }
                // Advances by the full viewport even when fewer than three events are drawn,
                // matching the reserved height.
                y0b += eventRowH * 3f + 16f;
                // Scroll positions are rounded to whole-slot increments on render
                // so every visible row is fully drawn.
                // Footer hint shows current window and total, plus a
                // "Scroll for more." nudge whenever the list is paginated.
                string scrollHint;
                // For example, 7 events with evsStart 4 give "Showing 5–7 of 7. Scroll for more.".
                if (evsList.Length <= EventsVisibleRows) {
                    scrollHint = "Showing all " + evsList.Length + " event" + (evsList.Length == 1 ? "" : "s") + ".";
                } else {
                    int winStart = evsStart + 1;
                    int winEnd   = Mathf.Min(evsStart + EventsVisibleRows, evsList.Length);
                    scrollHint = "Showing " + winStart + "–" + winEnd + " of " + evsList.Length + ". Scroll for more.";
                }
                GUI.Label(new Rect(x0, y0b, cw, RowH), "<color=#FFFFFF88>" + scrollHint + "</color>", _stySmall);
                y0b += RowH;
            }

            // ---- EVENT LEADERBOARD sub-section. ----------------------
            y0b += 8f;
            GUI.Label(new Rect(x0, y0b, cw, CardTitleH), "<b>EVENT LEADERBOARD</b>", _stySection);
            y0b += ChalItemH;
            string evlbLabel = (evlb != null && evlb.Loading) ? "Loading…" : "Refresh";
            // The button is disabled while loading. GUI.enabled is set back to the caller's value
            // straight after so later controls are not greyed out.
            bool prevEnabled = GUI.enabled;
            GUI.enabled = prevEnabled && evlb != null && !evlb.Loading;
            if (TintedButton(new Rect(x0, y0b, cw, BtnH), evlbLabel, false, "btn_evlb_refresh")) {
                try { if (evlb != null) evlb.Refresh(); } catch { }
            }
            GUI.enabled = prevEnabled;
            y0b += 40f;
            const float rankColW  = 46f;
            const float winsColW = 80f;
            const float podiumsColW = 100f;
            const float epColW = 90f;
            const float fixedColsW = rankColW + winsColW + podiumsColW + epColW;
            // The name column takes the smaller of half the card minus the rank column and
            // whatever the fixed columns leave (46+80+100+90=316). For cw 600 that is min(254,
            // 284) = 254.
            float nameColW = Mathf.Min(cw * 0.5f - rankColW, cw - fixedColsW);
            float evlbRowH = RowH;
            if (evlbCount == 0) {
                string msg;
                if (evlb == null) msg = "Event leaderboard unavailable.";
                else if (evlb.Loading) msg = "Loading…";
                else if (!string.IsNullOrEmpty(evlb.Error)) msg = "Error: " + evlb.Error;
                else msg = "No entries yet.";
                GUI.Label(new Rect(x0, y0b, cw, evlbRowH), msg, _stySmall);
            } else {
                float viewH = lbViewH;
                var vp = new Rect(x0, y0b, cw, viewH);
                float totalH = evlbCount * evlbRowH;
                // maxScroll is the content height beyond the 160px viewport, and zero when every
                // row fits.
                float maxScroll = Mathf.Max(0f, totalH - viewH);
                Event e = Event.current;
                if (e != null && e.type == EventType.ScrollWheel && vp.Contains(e.mousePosition)) {
                    // Each wheel event moves exactly one row in the sign of the delta, whatever
                    // its magnitude.
                    s_evlbScroll += Mathf.Sign(e.delta.y) * evlbRowH;
                    s_evlbScroll = Mathf.Clamp(s_evlbScroll, 0f, maxScroll);
                    e.Use();
                }
                // Clamped again outside the wheel branch because the entry count can drop between
                // frames.
                s_evlbScroll = Mathf.Clamp(s_evlbScroll, 0f, maxScroll);
                // Snap scroll position to a whole-row boundary so rows are
                // never partially clipped at the viewport edges.
                s_evlbScroll = Mathf.Round(s_evlbScroll / evlbRowH) * evlbRowH;
                int startRow = Mathf.FloorToInt(s_evlbScroll / evlbRowH);
                for (int i = startRow; i < evlbCount; i++) {
                    float ry = vp.y + (i - startRow) * evlbRowH;
                    // Stops at the first row whose bottom would pass the viewport edge by more
                    // than half a pixel.
                    if (ry + evlbRowH > vp.yMax + 0.5f) break;
                    var row = evlbList[i];
                    // A null entry is skipped but still uses up its slot and stripe position.
                    if (row == null) continue;
                    // Alternates two grey tints by absolute index parity, so stripes stay attached
                    // to entries while scrolling.
                    Color rowCol = ((i & 1) == 0) ? new Color(0.92f, 0.92f, 0.92f, 1f) : new Color(0.80f, 0.80f, 0.80f, 1f);
                    var prevCol = GUI.color;
                    GUI.color = rowCol;
                    float rx = vp.x;
                    GUI.Label(new Rect(rx, ry, rankColW, evlbRowH), "#" + row.rank, _styBody);
                    string nameTrunc = TruncateToFitPx(row.name ?? "", nameColW - 4f, _styBody);
                    GUI.Label(new Rect(rx + rankColW, ry, nameColW, evlbRowH), nameTrunc, _styBody);
                    GUI.Label(new Rect(rx + rankColW + nameColW, ry, winsColW, evlbRowH), row.event_wins + " Wins", _styBody);
                    GUI.Label(new Rect(rx + rankColW + nameColW + winsColW, ry, podiumsColW, evlbRowH), row.podiums + " Podiums", _styBody);
                    GUI.Label(new Rect(rx + rankColW + nameColW + winsColW + podiumsColW, ry, epColW, evlbRowH), row.ep + " EP", _styBody);
                    GUI.color = prevCol;
                }
                if (maxScroll > 0f && s_divider != null) {
                    float tw = 3f;
                    var tr = new Rect(vp.xMax - tw, vp.y, tw, vp.height);
                    var prevC = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.08f);
                    GUI.DrawTexture(tr, Texture2D.whiteTexture);
                    // The thumb height is the visible fraction of the track, with a floor of
                    // CardTitleH, and its position maps 0..maxScroll onto the top..bottom of the
                    // track. With 320px of content, the thumb is 80px and sits 80px down at
                    // maximum scroll.
                    float th = Mathf.Max(CardTitleH, vp.height * (vp.height / totalH));
                    float ty = vp.y + (s_evlbScroll / maxScroll) * (vp.height - th);
                    var accent = AccentColor(); accent.a = 0.55f;
                    GUI.color = accent;
                    GUI.DrawTexture(new Rect(tr.x, ty, tw, th), Texture2D.whiteTexture);
                    GUI.color = prevC;
                }
            }
            // Returns the same total that was passed to DrawSubCard, whatever the branches drew.
            return y + GetSubCardHeight(upcomingTotalH + 8f + lbTotalH);
        }

        // --- Event-card helpers ---

        /// <summary>
        /// Hard-wraps a string into at most <paramref name="maxLines"/> lines of
        /// <paramref name="maxCols"/> characters each, appending "…" when text
        /// is dropped.
        /// </summary>
        private static string HardWrapLines(string s, int maxCols, int maxLines) {
            // Null input returns an empty string, and non-positive limits return the text
            // unchanged.
            if (string.IsNullOrEmpty(s) || maxCols <= 0 || maxLines <= 0) return s ?? string.Empty;
            // Normalise CRLF and tabs — keep real \n so authors' paragraph
            // breaks survive the wrap.
            s = s.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ');
            var lines = new List<string>(maxLines + 1);
            int i = 0;
            // Handles one source paragraph per pass. An empty paragraph adds no line because the
            // inner loop never runs, so blank lines are dropped.
            while (i < s.Length && lines.Count < maxLines) {
                // Pull a single source-paragraph at a time.
                int nl = s.IndexOf('\n', i);
                int paraEnd = (nl < 0) ? s.Length : nl;
                while (i < paraEnd && lines.Count < maxLines) {
                    int remaining = paraEnd - i;
                    if (remaining <= maxCols) {
                        lines.Add(s.Substring(i, remaining));
                        i = paraEnd;
                        break;
                    }
                    // Greedy word break — back up to the last space inside
                    // maxCols. If the run has no spaces (long URL/token),
                    // hard-cut at maxCols instead.
                    int hardEnd = i + maxCols;
                    // Searches backward from hardEnd−1 across maxCols characters for a space. With
                    // maxCols 10, "hello wonderful world" breaks at index 5 into "hello", then at
                    // index 15 into "wonderful", and leaves "world".
                    int sp = s.LastIndexOf(' ', hardEnd - 1, maxCols);
                    if (sp <= i) sp = hardEnd;     // overflow: cut mid-word
                    lines.Add(s.Substring(i, sp - i).TrimEnd());
                    i = sp;
                    if (i < paraEnd && s[i] == ' ') i++;   // skip the break space
                }
                // Steps past the newline only when the whole paragraph was consumed, so a
                // paragraph cut off by maxLines is not skipped.
                if (nl >= 0 && i == paraEnd) i = nl + 1;
            }
            // When text remains, "…" is appended to the last line. A line already at maxCols is
            // first shortened by one character so the result still fits.
            if (i < s.Length && lines.Count > 0) {
                string last = lines[lines.Count - 1];
                if (last.Length >= maxCols) last = last.Substring(0, System.Math.Max(0, maxCols - 1));
                lines[lines.Count - 1] = last + "…";
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Single-line truncation to a pixel cap with "..." appended. Used for
        /// the leaderboard name column.
        /// </summary>
        private static string TruncateToFitPx(string s, float maxWidth, GUIStyle style) {
            if (string.IsNullOrEmpty(s) || style == null || maxWidth <= 0f) return s ?? "";
            // Text that already fits is returned without an ellipsis.
            if (style.CalcSize(new GUIContent(s)).x <= maxWidth) return s;
            float ellW = style.CalcSize(new GUIContent("...")).x;
            // Walk back one char at a time until it fits.
            for (int n = s.Length - 1; n > 0; n--) {
                if (style.CalcSize(new GUIContent(s.Substring(0, n))).x + ellW <= maxWidth) {
                    return s.Substring(0, n) + "...";
                }
            }
            return "...";
        }


        /// <summary>
        /// Inserts ASCII spaces into <paramref name="s"/> every
        /// <paramref name="maxRun"/> consecutive non-whitespace characters,
        /// so long unbreakable tokens (player names, file paths, long words)
        /// can be broken. Display-only.
        /// </summary>
        private static string WrapLongTokens(string s, int maxRun) {
            // Strings no longer than maxRun are returned as they are.
            if (string.IsNullOrEmpty(s) || maxRun <= 0 || s.Length <= maxRun) return s;
            var sb = new System.Text.StringBuilder(s.Length + s.Length / maxRun);
            int run = 0;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (char.IsWhiteSpace(c)) {
                    sb.Append(c);
                    run = 0;
                    continue;
                }
                // Inserts a space before the character that would exceed the run. With maxRun 4,
                // "abcdefghij" becomes "abcd efgh ij". Existing whitespace resets the count.
                if (run >= maxRun) {
                    sb.Append(' ');
                    run = 0;
                }
                sb.Append(c);
                run++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Compact human-readable duration: "23h 17m", "5d 2h", "12s".
        /// Used for the upcoming-event "starts in N" pill.
        /// </summary>
        private static string HumanDuration(long sec) {
            // Integer division truncates each unit. 3700 gives "1h 1m", and 90061 gives "1d 1h",
            // with minutes dropped once days appear.
            if (sec < 60)     return sec + "s";
            if (sec < 3600)   return (sec / 60) + "m";
            if (sec < 86400)  return (sec / 3600) + "h " + ((sec % 3600) / 60) + "m";
            long d = sec / 86400;
            long h = (sec % 86400) / 3600;
            return d + "d " + h + "h";
        }

        /// <summary>
        /// "Sat May 9, 18:00 – 20:00" — local-time formatted display from
        /// Unix-seconds start/end. Falls back to "TBD" if formatting fails.
        /// </summary>
        private static string FormatEventTime(long startSec, long endSec) {
            try {
                // Seconds are read as UTC and shown in local time. When start and end fall on the
                // same local date, the end shows only the time. Out-of-range values throw and are
                // caught as "TBD".
                var dt = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(startSec);
                var localStart = dt.ToLocalTime();
                string s = localStart.ToString("ddd MMM d, HH:mm");
                if (endSec > 0) {
                    var dte = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(endSec);
                    var localEnd = dte.ToLocalTime();
                    if (localEnd.Date == localStart.Date) {
                        s += " – " + localEnd.ToString("HH:mm");
                    } else {
                        s += " – " + localEnd.ToString("ddd MMM d, HH:mm");
                    }
                }
                return s;
            } catch {
                return "TBD";
            }
        }
    }
}
