/*
 * Draws the challenge board's per-map card as IMGUI code that runs on every GUI event pass.
 * DrawChallengeMapBlockAt counts completions and draws the map header with a clickable thumbnail.
 * It pages the challenge rows and delegates each cell to DrawChallengeCard.
 * DrawClickableMapThumbnail returns true on a click so the caller can load the map. MapAccentColor
 * supplies a fallback tint when no preview image exists. Per-map page numbers live in the shared
 * s_chalMapPage dictionary, the active tab in s_chalTab, and the trophy popup request in
 * s_chalPopupId, so the page and tab survive between frames.
 */
using System;
using UnityEngine;

namespace Dart.Runtime
{
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        /// <summary>
        /// Draws one per-map card: the map's preview tile (loads the map on
        /// click) with the map name and completion status beside it, then a
        /// page of up to 6 challenge cards below (three across, two tall).
        /// Maps with more than 6 challenges page through them with the mouse
        /// wheel over the card list or with the prev/next buttons. Every button
        /// here reuses the existing pill styling via <see cref="TintedButton"/>.
        ///
        /// Layout inside the card's content area:
        ///   y+0          ┌──────────┬──────────────────────────┐
        ///                │  map     │ MAP NAME                 │
        ///                │  image   │ n challenges  |  m done  │
        ///   y+ChalHeadH  ├──────────┴──────────────────────────┤ (top edge of the card grid)
        ///                │ up to 6 challenge cards (scroll over │
        ///                │ the list to flip pages)              │
        ///                │ ◀ page i/n (total) ▶                 │
        /// </summary>
        private void DrawChallengeMapBlockAt(float x, float y, float w, float blockH, ChalMapDef def)
        {
            var rows = GetTabChallengesForMap(def.MapKey);
            int completed = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                // Completion is judged only by a positive personal-best time, so a row with PbMs
                // of 0 or less counts as not done.
                if (rows[i].PbMs > 0) completed++; // personal best => course completed at least once
            }

            // Card border spanning the whole block: map image and name across
            // the top, then the challenge cards below it.
            var blockR = DrawSubCard(x, y, w, blockH, null);

            // ── Map image in the top-left corner ──
            // Clickable: hovering lightens it and clicking loads the map.
            var imgR = new Rect(blockR.x, blockR.y, ChalImgW, ChalImgH);
            if (DrawClickableMapThumbnail(imgR, def))
            {
                // Any exception thrown while loading is logged rather than rethrown, so the rest of
                // this GUI pass still draws.
                try { DartMapLoader.LoadByMapKey(def.MapKey); }
                catch (Exception e) { Debug.LogException(e); }
            }

            // ── Map name next to the image ──
            var nameSty = new GUIStyle(_stySection) { fontSize = SectionFont };
            GUI.Label(new Rect(blockR.x + ChalImgW + 12f, blockR.y + 4f, blockR.width - ChalImgW - 12f, 30f),
                def.Display, nameSty);
            // _stySmall is a shared style, so its font size is changed only for the status line
            // and restored right after; otherwise every later label using it would draw at 14.
            int origStatusFont = _stySmall.fontSize;
            _stySmall.fontSize = 14;
            // For example, 1 row with a PB gives "1 challenge  |  1 completed"; the plural "s" is
            // dropped only when the count is exactly 1.
            string status = rows.Count + " challenge" + (rows.Count == 1 ? "" : "s") + "  |  " + completed + " completed";
            GUI.Label(new Rect(blockR.x + ChalImgW + 12f, blockR.y + QueueBtnH, blockR.width - ChalImgW - 12f, 22f),
                status, _stySmall);
            _stySmall.fontSize = origStatusFont;

            // Challenge cards sit below the image strip.
            float contentX = blockR.x;
            float contentY = blockR.y + ChalHeadH;

            if (rows.Count == 0)
            {
                var emptySty = new GUIStyle(_stySmall);
                emptySty.normal.textColor = new Color(1f, 1f, 1f, 0.55f);
                // The empty-state text depends on which tab is active, and the method returns
                // early so no grid or pager is drawn.
                string emptyMsg = s_chalTab == ChalTab.Saved
                    ? "No challenges yet on this map. Enter practice and hit Create Challenge above."
                    : s_chalTab == ChalTab.Curated
                        ? "No curated challenges on this map yet."
                        : "No community challenges on this map yet.";
                GUI.Label(new Rect(contentX, contentY + 2f, blockR.width, ChalItemH), emptyMsg, emptySty);
                return;
            }

            int n = rows.Count;
            // Six cards per page, rounded up: 14 challenges give ceil(14/6) = 3 pages, and the
            // last page shows rows 12 and 13.
            int pageCount = n <= 0 ? 1 : Mathf.CeilToInt(n / 6f);
            int visibleRows = VisibleChalRows(n);

            int page = 0;
            if (s_chalMapPage.TryGetValue(def.MapKey, out int storedPage))
                page = Mathf.Clamp(storedPage, 0, pageCount - 1);
            int start = page * ChalCardsPerPage;
            int end = Mathf.Min(n, start + ChalCardsPerPage);

            var ev = Event.current;
            var listRect = new Rect(contentX, contentY, blockR.width,
                visibleRows * (ChalCardH + ChalGridGap));
            // Wheel paging only reacts when the pointer is over the card grid and there is more
            // than one page. Scrolling down (positive delta.y) moves forward and scrolling up
            // moves back, stopping at either end.
            if (ev != null && ev.type == EventType.ScrollWheel && pageCount > 1 && listRect.Contains(ev.mousePosition))
            {
                if (ev.delta.y > 0f && page < pageCount - 1) page++;
                else if (ev.delta.y < 0f && page > 0) page--;
                s_chalMapPage[def.MapKey] = page;
                // Marking the event used stops later GUI code in this pass from also handling the
                // same wheel tick.
                ev.Use();
                // start and end are recomputed so this same frame already draws the new page
                // rather than waiting for the next event.
                start = page * ChalCardsPerPage;
                end = Mathf.Min(n, start + ChalCardsPerPage);
            }

            // Three columns of cards: cards widen to fill the row, and each
            // grid row is one card height plus a small gap.
            float cardW = (blockR.width - 16f) / 3f;
            for (int r = start; r < end; r++)
            {
                int localIdx = r - start;
                // Cells fill left to right, then top to bottom: local index 4 lands in column 1 of
                // grid row 1.
                int col = localIdx % ChalMaxCols;
                int gridRow = localIdx / ChalMaxCols;
                float rowY = contentY + gridRow * (ChalCardH + ChalGridGap);
                DrawChallengeCard(new Rect(contentX + col * (cardW + ChalGridGap), rowY, cardW, ChalCardH), rows[r]);
            }

            // The pager sits below visibleRows, which comes from the total count rather than the
            // current page. Its position therefore stays put when the last page holds fewer cards.
            float bottomContentH = visibleRows * (ChalCardH + ChalGridGap);
            float pagerY = contentY + bottomContentH;
            var pageSty = new GUIStyle(_stySmall) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
            pageSty.normal.textColor = new Color(1f, 1f, 1f, 0.55f);
            if (pageCount > 1)
            {
                float ctlW = 90f;
                float groupX = blockR.x + (blockR.width - ctlW) * 0.5f;
                bool canPrev = page > 0;
                bool canNext = page < pageCount - 1;
                // Disabling the button greys it out and blocks its click at the first or last
                // page. GUI.enabled is set back to the caller's value afterwards.
                bool prevEnabled = GUI.enabled;
                GUI.enabled = prevEnabled && canPrev;
                // The click only writes the new page to s_chalMapPage; the grid above was already
                // drawn this pass, so the change shows on the next GUI pass.
                if (TintedButton(new Rect(groupX - SkinExtraRowH - 4f, pagerY - 2f, SkinExtraRowH, 22f), "◀", primary: false, id: "chal_page_prev_" + def.MapKey)) s_chalMapPage[def.MapKey] = Mathf.Max(0, page - 1);
                GUI.enabled = prevEnabled && canNext;
                if (TintedButton(new Rect(groupX + ctlW + 4f, pagerY - 2f, SkinExtraRowH, 22f), "▶", primary: false, id: "chal_page_next_" + def.MapKey)) s_chalMapPage[def.MapKey] = Mathf.Min(pageCount - 1, page + 1);
                GUI.enabled = prevEnabled;

                // Page counter + total challenge count between the pager buttons.
                var pageInfoR = new Rect(groupX, pagerY, ctlW, 22f);
                // For example, the second of three pages over 14 challenges reads "2 / 3  (14
                // total)".
                GUI.Label(pageInfoR, (page + 1) + " / " + pageCount + "  (" + n + " total)", pageSty);
            }
        }

        /// <summary>One challenge card: name pill + info lines + outline + trophy popup trigger.</summary>
        private void DrawChallengeCard(Rect r, ChalTabRow ch)
        {
            // Highlight tile sits behind everything so elements read on top of it.
            var ev = Event.current;
            // The tile is painted only during Repaint, since layout and input events draw nothing.
            // It is painted before the buttons so they sit on top of it.
            if (ev != null && ev.type == EventType.Repaint)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.05f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = new Color(1f, 1f, 1f, 0.1f);
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.x, r.yMax - 1f, r.width, 1f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.x, r.y, 1f, r.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.xMax - 1f, r.y, 1f, r.height), Texture2D.whiteTexture);
                // GUI.color is global, so it is reset to white here; otherwise every later control
                // would draw faded.
                GUI.color = Color.white;
            }

            float padX = 6f;
            float padY = 6f;
            float gap = 6f;
            float innerW = r.width - padX * 2f;
            // The name button takes the full inner width minus a square BtnH slot and a gap, which
            // leaves room for the star button on the right.
            float nameW = innerW - BtnH - gap;
            float x = r.x + padX;
            float y = r.y + padY;

            // Button keys include the challenge id, so cards on different pages or maps never
            // share state.
            if (TintedButton(new Rect(x, y, nameW, BtnH), ch.Name, primary: false, id: "chal_btn_" + ch.Id))
            {
                DartChallengeRun runner = DartChallengeRun.Instance;
                // Starting an attempt needs a live DartChallengeRun instance; without one the
                // click does nothing.
                if (runner != null)
                {
                    runner.BeginAttempt(ch.Id);
                }
            }

            // Trophy popup trigger.
            if (TintedButton(new Rect(x + nameW + gap, y, BtnH, BtnH), "★", primary: false, id: "chal_troph_" + ch.Id))
            {
                // Only the requested popup's challenge id is recorded here; nothing is drawn for
                // it in this method.
                s_chalPopupId = ch.Id;
            }

            // Info lines: the Saved tab shows only the PB; other tabs show
            // creator, likes/dislikes, World Record and the player's own PB.
            y += BtnH + 4f;
            if (s_chalTab == ChalTab.Saved)
            {
                var pbSty = new GUIStyle(_stySmall) { fontSize = 14 };
                pbSty.normal.textColor = new Color(1f, 1f, 1f, 0.8f);
                string pbTxt = ch.PbMs > 0 ? "your PB: " + DartChallenges.FormatMs(ch.PbMs) : "not completed yet";
                GUI.Label(new Rect(x, y, innerW, SidebarContentGap), pbTxt, pbSty);
                // On the Saved tab the card stops after the PB line, skipping the creator, likes,
                // WR and own lines.
                return;
            }

            // Creator line.
            var creatorSty = new GUIStyle(_stySmall) { fontSize = 14 };
            creatorSty.normal.textColor = new Color(1f, 1f, 1f, 0.7f);
            string creator = string.IsNullOrEmpty(ch.AuthorName) ? "unknown" : ch.AuthorName;
            GUI.Label(new Rect(x, y, innerW, SidebarContentGap), "by " + creator, creatorSty);
            y += SidebarContentGap;

            // Likes / dislikes row.
            var likesSty = new GUIStyle(_stySmall) { fontSize = 14 };
            likesSty.normal.textColor = new Color(0.28f, 0.85f, 0.38f, 0.95f);
            var dislikesSty = new GUIStyle(_stySmall) { fontSize = 14 };
            dislikesSty.normal.textColor = new Color(0.9f, 0.32f, 0.32f, 0.95f);
            // Likes get 45% of the inner width, and dislikes take the rest after a 4px gap.
            float halfW = innerW * 0.45f;
            GUI.Label(new Rect(x, y, halfW, SidebarContentGap), "+" + ch.Likes, likesSty);
            GUI.Label(new Rect(x + halfW + 4f, y, innerW - halfW - 4f, SidebarContentGap), "-" + ch.Dislikes, dislikesSty);
            y += SidebarContentGap;

            // World Record line for this challenge.
            var wrSty = new GUIStyle(_stySmall) { fontSize = 14 };
            wrSty.normal.textColor = new Color(1f, 0.85f, 0.35f, 0.9f);
            string wrTxt;
            // A world record is shown only when its time is positive; a missing holder name shows
            // as "?".
            if (ch.WorldRecordMs > 0)
            {
                string holder = string.IsNullOrEmpty(ch.WorldRecordName) ? "?" : ch.WorldRecordName;
                wrTxt = "WR: " + DartChallenges.FormatMs(ch.WorldRecordMs) + " - " + holder;
            }
            else
            {
                wrTxt = "WR: -";
            }
            GUI.Label(new Rect(x, y, innerW, SidebarContentGap), wrTxt, wrSty);
            y += SidebarContentGap;

            // Own PB line, tagged with the linked account name when there is one.
            var ownSty = new GUIStyle(_stySmall) { fontSize = 14 };
            ownSty.normal.textColor = new Color(0.55f, 0.85f, 1f, 0.9f);
            string ownTxt;
            if (ch.PbMs > 0)
            {
                string holder = "YOU";
                // The account lookup is wrapped so that any exception from DartNet just leaves the
                // label as "YOU".
                try
                {
                    if (DartNet.Instance != null && DartNet.Instance.IsLinked && !string.IsNullOrEmpty(DartNet.Instance.LinkedUserTag))
                        holder = DartNet.Instance.LinkedUserTag;
                }
                catch {}
                ownTxt = "OWN: " + DartChallenges.FormatMs(ch.PbMs) + " - " + holder;
            }
            else
            {
                ownTxt = "Not completed yet";
            }
            GUI.Label(new Rect(x, y, innerW, SidebarContentGap), ownTxt, ownSty);
        }

        /// <summary>
        /// Map thumbnail on a challenge-board map card: the map's cached
        /// preview image filling <paramref name="r"/>, or a flat accent-colored
        /// backdrop when no image is available. Returns true on the frame the
        /// player clicks it — the caller then loads the map.
        /// </summary>
        private bool DrawClickableMapThumbnail(Rect r, ChalMapDef def)
        {
            Texture2D tex = DartMapImages.Get(def.MapKey);

            var ev = Event.current;
            // Hover is worked out on every event type; with no current event, Vector2.zero is
            // tested instead of the pointer.
            bool hovered = r.Contains(ev != null ? ev.mousePosition : Vector2.zero);
            if (ev != null && ev.type == EventType.Repaint)
            {
                // Backdrop

                if (tex != null)
                    GUI.DrawTexture(r, tex, ScaleMode.ScaleAndCrop, false);
                else
                {
                    // Without a cached preview, the tile is filled with a per-map tint so each map
                    // still looks distinct.
                    GUI.color = MapAccentColor(def.MapKey);
                    GUI.DrawTexture(r, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }

                // Thin 4-edge border, brighter on hover so the tile reads as clickable.
                GUI.color = hovered ? new Color(1f, 1f, 1f, 0.6f) : new Color(0f, 0f, 0f, 0.4f);
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.x, r.yMax - 1f, r.width, 1f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.x, r.y, 1f, r.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.xMax - 1f, r.y, 1f, r.height), Texture2D.whiteTexture);
                GUI.color = Color.white;

                // On hover a 35% black veil darkens the image and a centred "Load map" caption is
                // drawn over it.
                if (hovered)
                {
                    GUI.color = new Color(0f, 0f, 0f, 0.35f);
                    GUI.DrawTexture(r, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    var hoverSty = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14 };
                    hoverSty.normal.textColor = new Color(1f, 1f, 1f, 0.95f);
                    GUI.Label(r, "Load map", hoverSty);
                }
            }

            // Click-to-load: the left mouse-down over the tile is consumed so
            // nothing underneath reacts to it. A disabled GUI (a popup is open) takes no click.
            if (GUI.enabled && ev != null && ev.type == EventType.MouseDown && ev.button == 0 && r.Contains(ev.mousePosition))
            {
                // The left mouse-down over the tile is consumed, so this returns true only once
                // per press.
                ev.Use();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stable per-map backdrop color (HSV off the map key's hash, at fixed
        /// mid-low saturation/value so it reads as a tinted thumbnail rather than
        /// a flat primary swatch). Deterministic across sessions, so a map
        /// card's color never shifts.
        /// </summary>
        private static Color MapAccentColor(string mapKey)
        {
            // A null or empty key gets a fixed slate color instead of a hashed one.
            if (string.IsNullOrEmpty(mapKey)) return new Color(0.2f, 0.25f, 0.3f, 1f);
            int h = 5381;
            for (int i = 0; i < mapKey.Length; i++)
                h = ((h << 5) + h) ^ mapKey[i];
            // Masking to the low 16 bits keeps the hue in 0..1 even when h has wrapped negative; a
            // low half of 0x8000 gives a hue of about 0.5.
            float hue = (h & 0xFFFF) / 65535f;
            return Color.HSVToRGB(hue, 0.35f, 0.45f);
        }
    }
}
