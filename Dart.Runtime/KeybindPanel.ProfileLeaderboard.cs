/*
 * Draws two cards on an immediate-mode GUI panel: a ranking profile card and a leaderboard card.
 * Each draw call lays the card out from data held by shared singletons and returns the Y where the
 * next card starts. The profile card first computes its height from the row counts it will show,
 * then paints a header and stats block, rivalries, recent sets and events, and a row of badges.
 * Small lists scroll through one helper that keeps a row offset. The scroll offsets and one-shot
 * flags live in static fields, so they carry over between frames and between panel instances.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
namespace Dart.Runtime {
internal sealed partial class KeybindPanel : MonoBehaviour {
    // ───────────────────────── PROFILE card ─────────────────────────
    float DrawProfileCard(float x, float y, float w) {
        float contentY;
        if (!CardBegin(CardId.Profile, x, y, w, "PROFILE", out contentY)) return contentY;

        bool linked = DartNet.Instance != null && DartNet.Instance.IsLinked;
        string steamId = DartNet.SteamId64 ?? "";
        bool hasUsefulProfile = DartNet.Instance != null && DartNet.Instance.HasProfile;

        // Pull the rich bot profile (recent + rivalries) when linked. DartNet
        // only mirrors the basics; the extras live on DartProfile.
        DartProfile profile = DartProfile.Instance;
        // Runs on every draw while linked; exceptions are dropped so one failed request never
        // aborts the GUI pass.
        if (linked && profile != null) {
            try { profile.RequestRefresh(); } catch { }
        }
        // The detailed data is used only once it has loaded, so pd is null on every frame before
        // that; the stat lines then fall back to the basic DartNet mirror.
        DartProfile.Data pd = (profile != null && profile.Loaded) ? profile.Current : null;
        int rivalCount = (pd != null && pd.rivalries != null) ? pd.rivalries.Length : 0;
        int recentCount = (pd != null && pd.recent != null) ? pd.recent.Length : 0;
        bool profileErrored = profile != null && !string.IsNullOrEmpty(profile.Error);
        int eventsCount = (pd != null && pd.events != null) ? pd.events.Length : 0;
        // Each list shows at most three rows; longer lists scroll inside DrawScrollRows instead of
        // growing the card.
        int visRecent = Mathf.Min(recentCount, 3);
        int visEvents = Mathf.Min(eventsCount, 3);
        int visRivals = Mathf.Min(rivalCount, 3);

        float h;
        // Computes the card height before anything is painted, so it must follow the same branches
        // and row counts as the drawing code below; if they drift apart, content spills past or
        // falls short of the card frame.
        if (!linked || !hasUsefulProfile) {
            h = RowH;
        } else if (pd == null) {
            h = RowH * 5 + 4f;        // loading row
        } else {
            // Stats block: title plus four rows. This block and the rivalries block sit side by
            // side, so the taller of the two sets the height. Empty lists still reserve one row
            // for their "None yet" line.
            float headerH = CardTitleH + 4f + 4f * RowH;        // title + ELO/record/maps/streak rows
            float rivalH = CardTitleH + RowH * Mathf.Max(1, visRivals);
            float histH = Mathf.Max(headerH, rivalH);
            float recentH = CardTitleH + RowH * Mathf.Max(1, Mathf.Max(visRecent, visEvents));
            float badgeH = CardTitleH + 90f; // heading + badge row
            // Example with CardTitleH 20 and RowH 32: headerH 152, rivalH with 3 rivals 116,
            // recentH with 2 sets and 3 events 116, badgeH 110, giving h = 152+8+116+8+110 = 394.
            h = histH + 8f + recentH + 8f + badgeH;
        }
        float subH = ChalItemH + h;

        Rect content = DrawSubCard(x, y, w, subH, "PROFILE", CardId.Profile);
        float ix = content.x, iy = content.y, iw = content.width;
        Rect rTitle = new Rect(ix, iy, iw, CardTitleH);
        GUI.Label(rTitle, "<b>PROFILE</b>", _stySection);
        iy += ChalItemH;

        // Three states. Unlinked shows a link hint, with the account id filled in when one is
        // known. Linked without the basic profile shows a loading line. Otherwise the full layout
        // is drawn.
        if (!linked) {
            string pmsg = steamId.Length > 0
                ? string.Format("Run /link {0} in Discord to see your profile.", steamId)
                : "Start Steam, then /link <your_steam_id> in Discord.";
            Rect r = new Rect(ix, iy, iw, RowH);
            GUI.Label(r, pmsg, _stySmall);
        } else if (!hasUsefulProfile) {
            Rect r = new Rect(ix, iy, iw, RowH);
            GUI.Label(r, "Loading profile…", _stySmall);
        } else {
            DartNet dn = DartNet.Instance;
            // Each stat prefers the detailed profile and falls back to the DartNet mirror while pd
            // is still null.
            int elo = pd != null ? pd.elo : dn.ProfileElo;
            int peak = pd != null ? pd.peak : dn.ProfilePeakElo;
            int wins = pd != null ? pd.wins : dn.ProfileWins;
            int losses = pd != null ? pd.losses : dn.ProfileLosses;
            int matches = pd != null ? pd.matches : dn.ProfileMatches;
            int streak = pd != null ? pd.streak : dn.ProfileStreak;
            int rank = pd != null ? pd.rank : dn.ProfileRank;
            // Tier is taken from pd if it is non-empty, otherwise from the DartNet value, and
            // "Unranked" is used when both are empty.
            string tier = pd != null && !string.IsNullOrEmpty(pd.tier) ? pd.tier
                        : string.IsNullOrEmpty(dn.ProfileTier) ? "Unranked" : dn.ProfileTier;
            // The matches > 0 guard prevents division by zero; for example, 7 wins in 10 matches
            // gives 70.0.
            float rate = matches > 0 ? (100f * wins / matches) : 0f;
            // Maps W/L only come with the bot profile.
            int mw = pd != null ? pd.mapW : 0;
            int ml = pd != null ? pd.mapL : 0;
            float mapRate = (mw + ml) > 0 ? 100f * mw / (mw + ml) : 0f;
            // A signed streak becomes text: +4 gives "4W", -3 gives "3L", and 0 gives "None".
            string streakText = streak > 0 ? streak.ToString() + "W"
                              : streak < 0 ? Math.Abs(streak).ToString() + "L" : "None";
            string rankText = rank > 0 ? ("#" + rank.ToString()) : "—";

            // 56/44 split. Left column holds header/stats and Recent Sets;
            // right column holds Rivalries and Recent Events.
            float leftW = Mathf.Floor((iw - 12f) * 0.56f);
            // The 12-unit gutter is taken out first; for iw 512, leftW = floor(500*0.56) = 280 and
            // rightW = 220.
            float rightW = (iw - 12f) - leftW;
            float leftX = ix;
            float rightX = ix + leftW + 12f;

            // Sync badge textures from the profile's badge grants.
            try { DartBadges.SyncFromProfile(pd); } catch { }

            // ── LEFT: header + stats ──
            Rect hdrRect = new Rect(leftX, iy, leftW, CardTitleH);
            GUI.Label(hdrRect, string.Format("<b>{0} — {1}</b>", tier, rankText), _stySection);
            float ty = iy + CardTitleH + 4f;
            Rect r1 = new Rect(leftX, ty, leftW, RowH);
            GUI.Label(r1, string.Format("ELO {0}  (peak {1})", elo, peak), _styBody);
            Rect r2 = new Rect(leftX, ty + RowH, leftW, RowH);
            GUI.Label(r2, string.Format("Record {0}W/{1}L  {2:F1}% ({3})", wins, losses, rate, matches), _styBody);
            float r3y = ty + 2f * RowH;
            Rect r3 = new Rect(leftX, r3y, leftW, RowH);
            // The map line appears only with detailed data. When it is drawn it pushes the streak
            // row down by one, so the left column is three or four rows tall.
            if (pd != null) {
                GUI.Label(r3, string.Format("Maps {0}W/{1}L  {2:F1}%  \u00b7 streak {3}", mw, ml, mapRate, pd.mapStreak), _styBody);
                r3y += RowH;
            }
            Rect r4 = new Rect(leftX, r3y, leftW, RowH);
            GUI.Label(r4, "Streak " + streakText, _styBody);
            float leftEndY = r3y + RowH;

            // ── RIGHT: rivalries ──
            Rect rvLabel = new Rect(rightX, iy, rightW, 20f);
            GUI.Label(rvLabel, "<b>Rivalries</b>", _stySection);
            // The label is fixed at 20 units plus a 4-unit gap, while the height estimate uses
            // CardTitleH for this heading.
            float rvTy = iy + 20f + 4f;
            float rivalEndY;
            if (pd == null || rivalCount == 0) {
                Rect rvEmpty = new Rect(rightX, rvTy, rightW, RowH);
                GUI.Label(rvEmpty, "<color=#888888FF>None yet</color>", _stySmall);
                rivalEndY = rvTy + RowH;
            } else {
                int visRv = Mathf.Max(1, visRivals);
                // The lambda reads pd.rivalries by the absolute index that DrawScrollRows passes
                // in, so the shared static offset selects which rivals are shown.
                DrawScrollRows(new Rect(rightX, rvTy, rightW, RowH * visRv), rivalCount, visRv,
                    ref s_profileRivalScroll, (i, rr) => {
                        DartProfile.RivalRow row = pd.rivalries[i];
                        if (row == null) return;
                        float nameW = rr.width * 0.40f;
                        GUI.Label(new Rect(rr.x, rr.y, nameW, rr.height), Trunc(row.opponent, 9), _styBody);
                        GUI.Label(new Rect(rr.x + nameW, rr.y, rr.width - nameW, rr.height),
                            row.wins.ToString() + "W " + row.losses.ToString() + "L (" + row.games.ToString() + ")  " +
                            row.mapW.ToString() + "-" + row.mapL.ToString(), _stySmall);
                    });
                rivalEndY = rvTy + RowH * visRv;
            }
            // The next section starts below whichever column ended lower.
            iy = Mathf.Max(leftEndY, rivalEndY) + 8f;

            // Until detailed data arrives, one line replaces both lists; it shows the profile
            // error text when there is one, otherwise a loading message.
            if (pd == null) {
                string msg = profileErrored ? ("<color=#E0A53AFF>" + profile.Error + "</color>") :
                             "Loading recent sets & events…";
                Rect r = new Rect(ix, iy, iw, RowH);
                GUI.Label(r, msg, _stySmall);
                iy += RowH;
            } else {
                float sectionY = iy;

                // LEFT: Recent Sets
                Rect recLabel = new Rect(leftX, sectionY, leftW, 20f);
                GUI.Label(recLabel, "<b>Recent Sets</b>", _stySection);
                float recTy = sectionY + 20f + 4f;
                if (recentCount == 0) {
                    Rect r = new Rect(leftX, recTy, leftW, RowH);
                    GUI.Label(r, "<color=#888888FF>None yet</color>", _stySmall);
                } else {
                    int visSets = Mathf.Max(1, visRecent);
                    DrawScrollRows(new Rect(leftX, recTy, leftW, RowH * visSets), recentCount, visSets,
                        ref s_profileRecentScroll, (i, rr) => {
                            DartProfile.RecentRow row = pd.recent[i];
                            if (row == null) return;
                            string mark; Color tint;
                            // Any result other than "win" or "loss" gets the neutral mark and grey
                            // tint.
                            if (row.result == "win") { mark = "✓"; tint = new Color(0.45f, 0.85f, 0.50f, 1f); }
                            else if (row.result == "loss") { mark = "✗"; tint = new Color(0.95f, 0.45f, 0.45f, 1f); }
                            else { mark = "="; tint = new Color(0.75f, 0.75f, 0.75f, 1f); }
                            // Fixed 16-unit mark column and 46-unit score column; the opponent
                            // column takes the rest but never goes below 30.
                            float c1 = 16f, c3 = 46f; float c2 = Mathf.Max(30f, rr.width - c1 - c3);
                            // GUI.color is restored right after the mark, so the tint does not
                            // leak onto the opponent and score labels.
                            Color prev = GUI.color; GUI.color = tint;
                            GUI.Label(new Rect(rr.x, rr.y, c1, rr.height), mark, _styBody);
                            GUI.color = prev;
                            GUI.Label(new Rect(rr.x + c1, rr.y, c2, rr.height), "vs " + Trunc(row.opponent, 12), _styBody);
                            GUI.Label(new Rect(rr.x + c1 + c2, rr.y, c3, rr.height), row.score ?? "", _stySmall);
                        });
                }

                // RIGHT: Recent Events
                Rect evLabel = new Rect(rightX, sectionY, rightW, 20f);
                GUI.Label(evLabel, "<b>Recent Events</b>", _stySection);
                float evTy = sectionY + 20f + 4f;
                if (eventsCount == 0) {
                    Rect r = new Rect(rightX, evTy, rightW, RowH);
                    GUI.Label(r, "<color=#888888FF>None yet</color>", _stySmall);
                } else {
                    int visEv = Mathf.Max(1, visEvents);
                    DrawScrollRows(new Rect(rightX, evTy, rightW, RowH * visEv), eventsCount, visEv,
                        ref s_profileEventScroll, (i, rr) => {
                            DartProfile.EventRow ev = pd.events[i];
                            if (ev == null) return;
                            string evNm = ev.name ?? "";
                            // Only events of type "ttt" get this name shortened.
                            if (ev.type == "ttt") evNm = evNm.Replace("Time Trial Thursday", "TTT");
                            float placeW = 30f; float nameW = Mathf.Max(30f, rr.width - placeW);
                            GUI.Label(new Rect(rr.x, rr.y, nameW, rr.height), Trunc(evNm, 18), _styBody);
                            GUI.Label(new Rect(rr.x + nameW, rr.y, placeW, rr.height), Ordinal(ev.place), _stySmall);
                        });
                }

                // Moves past the taller of the two lists using the same row count as recentH in
                // the height estimate.
                iy = sectionY + 20f + 4f + RowH * Mathf.Max(1, Mathf.Max(visRecent, visEvents)) + 8f;

                // ── BADGE COLLECTION ──
                Rect bHdr = new Rect(ix, iy, iw, 20f);
                GUI.Label(bHdr, "<b>Badge Collection</b>", _stySection);
                iy += CardTitleH;
                // Only badges flagged owned are collected; nulls are skipped, so indices into
                // owned differ from indices into pd.badges.
                List<DartProfile.BadgeInfo> owned = new List<DartProfile.BadgeInfo>();
                if (pd.badges != null) {
                    for (int i = 0; i < pd.badges.Length; i++) {
                        if (pd.badges[i] != null && pd.badges[i].owned) owned.Add(pd.badges[i]);
                    }
                }
                int count = owned.Count;
                if (count == 0) {
                    Rect r = new Rect(ix, iy, iw, RowH);
                    GUI.Label(r, "<color=#888888FF>None granted</color>", _stySmall);
                } else {
                    float gap = 10f;
                    // Five cells with four 10-unit gaps fill the row; for iw 540, cellW =
                    // (540-40)/5 = 100.
                    float cellW = (iw - gap * 4) / 5f;
                    Rect viewport = new Rect(ix, iy, iw, 90f);
                    // The scroll value counts whole badges: with 8 owned badges maxScroll is 3,
                    // and each wheel notch moves one badge.
                    int maxScroll = Mathf.Max(0, count - 5);
                    Event e = Event.current;
                    if (e != null && e.type == EventType.ScrollWheel && viewport.Contains(e.mousePosition)) {
                        // Mathf.Sign returns 1 for a zero delta, so any wheel event inside the row
                        // moves forward. e.Use stops the same wheel event from scrolling other
                        // controls.
                        s_profileBadgeScroll += Mathf.Sign(e.delta.y);
                        s_profileBadgeScroll = Mathf.Clamp(s_profileBadgeScroll, 0f, maxScroll);
                        e.Use();
                    }
                    // Clamped again outside the wheel branch, so a carried offset shrinks when
                    // fewer badges are owned.
                    s_profileBadgeScroll = Mathf.Clamp(s_profileBadgeScroll, 0f, maxScroll);
                    int start = Mathf.RoundToInt(s_profileBadgeScroll);
                    string selKey = DartBadges.SelectedKey ?? "";
                    float cy = iy + 38f; // Y center of the badge image
                    for (int j = 0; j < 5; j++) {
                        int i = start + j;
                        if (i >= count) break;
                        DartProfile.BadgeInfo b = owned[i];
                        // Kick off an early texture download so the icon is ready
                        // by the time the player taps a badge.
                        try { DartBadges.PrefetchUrl(b.key, b.url); } catch { }
                        float cx = ix + j * (cellW + gap);
                        Rect cellRect = new Rect(cx, iy, cellW, 90f);
                        bool isSelected = b.key == selKey;
                        // The selected badge is drawn at 70 instead of 56, still centred on cy so
                        // the row does not shift.
                        float imgS = isSelected ? 70f : 56f;
                        Rect imgRect = new Rect(cx + (cellW - imgS) * 0.5f, cy - imgS * 0.5f, imgS, imgS);
                        Texture2D bt = DartBadges.TextureFor(b.key);
                        if (bt != null) {
                            // No silhouette backing — preserves the original
                            // alpha shape. Falls back to a plain rect only if
                            // the texture isn't downloaded yet.
                            GUI.DrawTexture(imgRect, bt, ScaleMode.ScaleToFit, true);
                        } else {
                            Color prevC = GUI.color;
                            GUI.color = new Color(1f, 1f, 1f, 0.10f);
                            GUI.DrawTexture(imgRect, Texture2D.whiteTexture);
                            GUI.color = prevC;
                        }
                        if (isSelected) {
                            // Small overlay marking the selected badge.
                            if (s_badgeSelStyle == null) {
                                s_badgeSelStyle = new GUIStyle();
                                s_badgeSelStyle.fontSize = 11;
                                s_badgeSelStyle.alignment = TextAnchor.MiddleCenter;
                                s_badgeSelStyle.normal.textColor = new Color(1f, 0.82f, 0.30f, 1f);
                            }
                            Rect selLabel = new Rect(cx, iy + 90f - 14f, cellW, 14f);
                            GUI.Label(selLabel, "SELECTED", s_badgeSelStyle);
                        }
                        // Click to select (or deselect when already selected).
                        if (GUI.Button(cellRect, GUIContent.none, GUIStyle.none)) {
                            if (isSelected) {
                                // Deselects by passing an empty key and url; the next frame then
                                // finds no match against selKey.
                                try { DartBadges.Select("", ""); } catch { }
                            } else {
                                try { DartBadges.Select(b.key, b.url); } catch { }
                            }
                        }
                    }
                }
            }
        }

        // Every branch falls through to here, so the frame height depends only on subH computed
        // above.
        return y + GetSubCardHeight(subH);
    }

    // ───────────────────── formatting helpers ─────────────────────
    static string FormatAge(int sec) {
        // Integer division floors each unit: 59 gives "59s ago", 150 gives "2m ago", 7200 gives
        // "2h ago", and 90000 gives "1d ago".
        if (sec < 60) return sec.ToString() + "s ago";
        if (sec < 3600) return (sec / 60).ToString() + "m ago";
        if (sec < 86400) return (sec / 3600).ToString() + "h ago";
        return (sec / 86400).ToString() + "d ago";
    }

    /// <summary>
    /// Null or empty input gives "". Longer text keeps max-1 characters plus an ellipsis, so
    /// ("Alexander", 5) gives "Alex…" and the result is max characters long.
    /// </summary>
    static string Trunc(string s, int max) {
        if (string.IsNullOrEmpty(s)) return "";
        if (s.Length <= max) return s;
        return s.Substring(0, Mathf.Max(1, max - 1)) + "…";
    }

    /// <summary>
    /// Zero or negative places give a dash. 11 to 13 in the last two digits always take "th", so 12
    /// and 112 give "th" while 22 gives "22nd".
    /// </summary>
    static string Ordinal(int n) {
        if (n <= 0) return "—";
        int h = n % 100;
        if (h >= 11 && h <= 13) return n.ToString() + "th";
        switch (n % 10) {
            case 1: return n.ToString() + "st";
            case 2: return n.ToString() + "nd";
            case 3: return n.ToString() + "rd";
            default: return n.ToString() + "th";
        }
    }

    // Clip-scroll container for small fixed lists. Uses RowH-tall rows;
    // wheel inside the viewport scrolls one row; rows are limited to
    // `area`. drawRow(index, rect) paints one full-width row.
    void DrawScrollRows(Rect area, int total, int visN, ref float scroll, Action<int, Rect> drawRow) {
        // When total fits in visN, maxScroll is 0, the offset is pinned to 0 and no bar is drawn.
        float maxScroll = Mathf.Max(0f, (total - visN) * 32f);
        Event e = Event.current;
        if (e != null && e.type == EventType.ScrollWheel && area.Contains(e.mousePosition)) {
            scroll += Mathf.Sign(e.delta.y) * 32f;
            scroll = Mathf.Clamp(scroll, 0f, maxScroll);
            e.Use();
        }
        // The clamp also runs on ordinary frames, so a list that shrank since the last frame pulls
        // the offset back into range.
        scroll = Mathf.Clamp(scroll, 0f, maxScroll);
        int firstVisible = Mathf.Clamp(Mathf.RoundToInt(scroll / 32f), 0, Mathf.Max(0, total - visN));
        int lastVisible = Mathf.Min(total, firstVisible + visN);
        for (int i = firstVisible; i < lastVisible; i++) {
            drawRow(i, new Rect(area.x, area.y + (i - firstVisible) * 32f, area.width, 32f));
        }
        // Scroll bar (only when content overflows).
        if (maxScroll > 0f) {
            Rect track = new Rect(area.xMax - 3f, area.y, 3f, area.height);
            Color pb = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.08f);
            GUI.DrawTexture(track, Texture2D.whiteTexture);
            float contentH = total * 32f;
            // The thumb is proportional to the visible fraction, at least 14 tall. With area 96
            // and content 224, thumbH is about 41, and at scroll 64 of 128 the thumb sits about 27
            // below the top.
            float thumbH = Mathf.Max(14f, area.height * (area.height / contentH));
            float thumbY = area.y + (scroll / maxScroll) * (area.height - thumbH);
            Color ac = AccentColor(); ac.a = 0.55f;
            GUI.color = ac;
            GUI.DrawTexture(new Rect(track.x, thumbY, 3f, thumbH), Texture2D.whiteTexture);
            GUI.color = pb;
        }
    }

    // ─────────────────────────────────────── Leaderboard card
    float DrawLeaderboardCard(float x, float y, float w) {
        float contentY;
        if (!CardBegin(CardId.Leaderboard, x, y, w, "LEADERBOARD", out contentY)) return contentY;

        DartLeaderboard board = DartLeaderboard.Instance;
        int count = (board != null && board.Entries != null) ? board.Entries.Count : 0;

        // Auto-retry an empty board at most every 10 seconds.
        if (board != null && !board.Loading) {
            float realT = Time.realtimeSinceStartup;
            bool emptyOrError = (count == 0 && !string.IsNullOrEmpty(board.Error)) || count == 0;
            if (emptyOrError && (realT - s_lbInlineLastAutoTry) > 10f) {
                s_lbInlineLastAutoTry = realT;
                try { board.Refresh(); } catch { }
            }
        }

        // Internal list viewport height (content scrolls inside).
        float viewportH = 160f;
        float subH = (ChalItemH) + 40f + viewportH;
        Rect content = DrawSubCard(x, y, w, subH, "LEADERBOARD", CardId.Leaderboard);
        float ix = content.x, iy = content.y, iw = content.width;

        // Title row
        Rect rLbTitle = new Rect(ix, iy, iw, CardTitleH);
        GUI.Label(rLbTitle, "<b>LEADERBOARD</b>", _stySection);
        iy += ChalItemH;

        // Refresh button on its own row, full width
        string btnLabel = (board != null && board.Loading) ? "Loading…" : "Refresh";
        // The button is greyed out while a fetch runs. GUI.enabled is set back to the caller's
        // value right after, or every later control this frame would also be disabled.
        bool prevEnabled = GUI.enabled;
        GUI.enabled = prevEnabled && (board != null && !board.Loading);
        if (TintedButton(new Rect(ix, iy, iw, BtnH), btnLabel, false, "btn_lb_refresh")) {
            try { if (board != null) board.Refresh(); } catch { }
        }
        GUI.enabled = prevEnabled;
        // Advances by RowH plus 8 even though the button is BtnH tall.
        iy += RowH + 8f;

        // Column geometry.
        float rankW = 46f;
        float nameW = 140f;
        float tierW = 70f;
        float peakW = 100f;
        float recW = 90f;
        // Columns are dropped in two steps as the width shrinks. For iw 500 the name column would
        // be 54, so the peak column goes and it becomes 154. For iw 400 the value is still 54
        // after that, so the nameW column goes as well and it becomes 194.
        float nameColW = iw - rankW - nameW - tierW - peakW - recW;
        if (nameColW < 80f) { peakW = 0f; nameColW = iw - rankW - nameW - tierW - recW; }
        if (nameColW < 60f) { nameW = 0f; nameColW = iw - rankW - tierW - recW; }

        // Layout: single-line message row OR scrollable list fitting in remaining height.
        // Empty/error states are visible here too (never hidden).
        if (count == 0) {
            // Clearing the flag here is the only reset shown, so the jump to the player's own row
            // fires again after the board has been empty.
            s_lbInlineCenteredOnSelf = false;
            string msg;
            if (board == null) msg = "Leaderboard unavailable.";
            else if (board.Loading) msg = "Loading…";
            else if (!string.IsNullOrEmpty(board.Error)) msg = "Error: " + board.Error;
            else msg = "No entries yet. <color=#888888FF>(HTTP " + board.LastHttpCode.ToString() + ", " + board.LastRawLen.ToString() + "B)</color>";
            Rect r = new Rect(ix, iy, iw, RowH);
            GUI.Label(r, msg, _stySmall);
            return y + GetSubCardHeight(subH);
        }

        Rect viewport = new Rect(ix, iy, iw, viewportH);
        // A rank of 0 or below counts as no self row; -1 is used when DartNet is absent.
        int selfRank = DartNet.Instance != null ? DartNet.Instance.ProfileRank : -1;
        // Scroll math in ROW units: the viewport shows 5 whole rows, so the
        // content is exactly rows * RowH and the scroll position snaps to a
        // row (Round below).
        float rowH = RowH;
        float contentH = count * rowH;
        float maxScroll = Mathf.Max(0, contentH - viewportH);

        // Jump to self only ONCE per fetch — never re-fires on refresh, so it
        // can't "jump back" when you refresh while scrolled elsewhere.
        if (!s_lbInlineCenteredOnSelf && selfRank > 0 && count > 0) {
            int idx = -1;
            for (int idx2 = 0; idx2 < board.Entries.Count; idx2++) {
                var e2 = board.Entries[idx2];
                if (e2 != null && e2.rank == selfRank) { idx = idx2; break; }
            }
            if (idx >= 0) {
                // Example: index 40 of 50 with rowH 32 and viewport 160 gives contentH 1600,
                // maxScroll 1440 and a scroll of 1280.
                s_lbInlineScroll = Mathf.Clamp(idx * rowH, 0, maxScroll);
                s_lbInlineCenteredOnSelf = true;
            }
        }

        // Pointer-over-viewport wheel scrolls the list.
        Event e = Event.current;
        if (e != null && e.type == EventType.ScrollWheel && viewport.Contains(e.mousePosition)) {
            s_lbInlineScroll += Mathf.Sign(e.delta.y) * rowH;
            s_lbInlineScroll = Mathf.Clamp(s_lbInlineScroll, 0f, maxScroll);
            e.Use();
        }
        s_lbInlineScroll = Mathf.Clamp(s_lbInlineScroll, 0f, maxScroll);
        // Snap the carried scroll to whole rows so the list is always consistent
        // across self-focus, refresh and paging.
        s_lbInlineScroll = Mathf.Round(s_lbInlineScroll / rowH) * rowH;

        int firstVisible = Mathf.FloorToInt(s_lbInlineScroll / rowH);
        for (int i = firstVisible; i < count; i++) {
            float ry = viewport.y + (i - firstVisible) * rowH;
            // Stops at the first row whose bottom would pass the viewport; the 0.5 slack keeps
            // rounding error from dropping the last full row.
            if (ry + rowH > viewport.yMax + 0.5f) break;
            var entry = board.Entries[i];
            if (entry == null) continue;
            // The player's row is matched by rank, not by name, and gets a green tint; the other
            // rows alternate between two greys by index parity.
            bool isSelf = entry.rank == selfRank && selfRank > 0;
            Color blockCol = isSelf ? new Color(0.62f, 1f, 0.78f, 1f) :
                             ((i & 1) == 0 ? new Color(0.92f, 0.92f, 0.92f, 1f) : new Color(0.80f, 0.80f, 0.80f, 1f));
            Color prev = GUI.color;
            GUI.color = blockCol;
            float cx = viewport.x;
            GUI.Label(new Rect(cx, ry, rankW, rowH), "#" + entry.rank.ToString(), _styBody);
            string nm = TruncateToFitPx(entry.name ?? "", nameColW - 4f, _styBody);
            GUI.Label(new Rect(cx + rankW, ry, nameColW, rowH), nm, _styBody);
            // The column sized nameW shows entry.tier and the tierW column shows elo; each
            // column's X adds the widths before it, so a zero width collapses that column.
            if (nameW > 0f) GUI.Label(new Rect(cx + rankW + nameColW, ry, nameW, rowH), entry.tier ?? "", _styBody);
            GUI.Label(new Rect(cx + rankW + nameColW + nameW, ry, tierW, rowH), entry.elo.ToString(), _styBody);
            if (peakW > 0f) GUI.Label(new Rect(cx + rankW + nameColW + nameW + tierW, ry, peakW, rowH), "peak " + entry.peak.ToString(), _stySmall);
            GUI.Label(new Rect(cx + rankW + nameColW + nameW + tierW + peakW, ry, recW, rowH), entry.wins.ToString() + " / " + entry.losses.ToString(), _styBody);
            GUI.color = prev;
        }

        // Scroll indicator — vertical bar at right of viewport when content overflows.
        if (maxScroll > 0f && s_divider != null) {
            Rect indRect = new Rect(viewport.xMax - 3f, viewport.y, 3f, viewport.height);
            Color prevColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.08f);
            GUI.DrawTexture(indRect, Texture2D.whiteTexture);
            float thumbH = Mathf.Max(24f, viewport.height * (viewport.height / contentH));
            float thumbY = viewport.y + (s_lbInlineScroll / maxScroll) * (viewport.height - thumbH);
            Color ac = AccentColor(); ac.a = 0.55f;
            GUI.color = ac;
            GUI.DrawTexture(new Rect(indRect.x, thumbY, 3f, thumbH), Texture2D.whiteTexture);
            GUI.color = prevColor;
        }

        return y + GetSubCardHeight(subH);
    }
}
}
