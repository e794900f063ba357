using System;
using System.Collections.Generic;
using Multiplayer;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
#endif

namespace Dart.Runtime
{
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        float DrawChallengesCard(float x, float y, float w)
        {
            // The caller's GUI.enabled (off under a popup) is ANDed into each gate and restored after.
            bool prevEnabled = GUI.enabled;
            if (DartNet.Instance == null || !DartNet.Instance.IsLinked)
            {
                Rect r = DrawSubCard(x, y, w, 220f, "CHALLENGES");
                GUIStyle stySt = new GUIStyle(_stySection) { fontSize = 24, alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(r.x, r.y + 10f, r.width, BtnH), "<b>Discord Not Linked</b>", stySt);
                GUIStyle stySm = new GUIStyle(_stySmall) { fontSize = SmallFont, alignment = TextAnchor.MiddleCenter };
                stySm.normal.textColor = new Color(1f, 1f, 1f, 0.8f);
                string _steamStub = DartNet.SteamId64 ?? "";
                string _stubHelp = _steamStub.Length > 0
                    ? "Link your DART account to Discord to play\nChallenges and compete in the DART Circuit."
                    : "Link your DART account to Discord to play\nChallenges and compete in the DART Circuit.\n(Start Steam first, then re-open DART.)";
                GUI.Label(new Rect(r.x + 20f, r.y + 48f, r.width - 40f, 64f), _stubHelp, stySm);
                GUIStyle styTip = new GUIStyle(_stySmall) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
                styTip.normal.textColor = new Color(1f, 1f, 1f, 0.55f);
                GUI.Label(new Rect(r.x, r.y + 118f, r.width, 20f), "SpeedRunners 2 Community Discord", styTip);
                float _bw = (r.width - NavRowH - 12f) * 0.5f;
                float _by = r.y + 148f;
                // Copy button — shows the link code when one exists, otherwise the Steam ID.
                string _link = LinkToken(_steamStub);
                bool _hasAnyToken = _link.Length > 0;
                bool _copiedFlash = _stubCopiedAtUnscaled > 0f && (Time.unscaledTime - _stubCopiedAtUnscaled) < 1.5f;
                string _copyLbl = !_hasAnyToken ? "Copy link code (connecting...)"
                                                : (_copiedFlash ? "Copied!" : (HasLinkCode ? "Copy link code: " + _link : "Copy Steam ID"));
                GUI.enabled = prevEnabled && _hasAnyToken;
                if (DartPopupChrome.DrawFlatButton(new Rect(r.x + 30f, _by, _bw, PageHeaderH), _copyLbl, true))
                {
                    try { GUIUtility.systemCopyBuffer = _link; _stubCopiedAtUnscaled = Time.unscaledTime; }
                    catch (Exception ex) { Debug.LogWarning("[KeybindPanel] stub copy: " + ex.Message); }
                }
                GUI.enabled = prevEnabled;
                if (DartPopupChrome.DrawFlatButton(new Rect(r.x + 30f + _bw + 12f, _by, _bw, PageHeaderH), "Join Discord", false))
                {
                    try { Application.OpenURL(K_DiscordInviteUrl); }
                    catch (Exception ex) { Debug.LogWarning("[KeybindPanel] stub join: " + ex.Message); }
                }
                return y + GetSubCardHeight(220f) + 8f;
            }
            EnsureChalTabLoaded();
            // Under the trophy popup nothing beneath it takes clicks; the popup gets the caller's.
            bool callerEnabled = prevEnabled;
            if (!string.IsNullOrEmpty(s_chalPopupId)) GUI.enabled = prevEnabled = false;
            float chBindRowH = 90f;
            Rect r2 = DrawSubCard(x, y, w, chBindRowH, "CHALLENGES");
            float gap2 = 8f;
            float bindW = (r2.width - 100f - 8f - gap2 * 3f) / 4f;
            float bindX = r2.x;
            float bindRowTop = r2.y + 10f;

            // ── In-game challenge binds (four pills) + Leave button on the right ───
            DrawChallengeBindPill(new Rect(bindX, bindRowTop, bindW, ChalItemH), "Set Spawn", 111);
            DrawChallengeBindPill(new Rect(bindX + bindW + gap2, bindRowTop, bindW, ChalItemH), "Set Ending", 112);
            DrawChallengeBindPill(new Rect(bindX + (bindW + gap2) * 2f, bindRowTop, bindW, ChalItemH), "Restart Run", 114);
            DrawChallengeBindPill(new Rect(bindX + (bindW + gap2) * 3f, bindRowTop, bindW, ChalItemH), "Delete KZ", 115);

            DartChallengeRun run = DartChallengeRun.Instance;
            bool inRun = run != null && (run.Mode == DartChallengeRun.ModeKind.Attempting || run.Mode == DartChallengeRun.ModeKind.Editing);
            Rect leaveRect = new Rect(r2.x + r2.width - 100f, bindRowTop, 100f, ChalItemH);
            Color prevBg = GUI.backgroundColor;
            GUI.enabled = prevEnabled && inRun;
            GUI.backgroundColor = inRun ? new Color(0.7f, 0.22f, 0.22f, 1f) : new Color(0.35f, 0.15f, 0.15f, 1f);
            if (TintedButton(leaveRect, "Leave", true, "chal_leave"))
            {
                try { if (run != null) run.ExitToMainMenu(); }
                catch (Exception ex) { Debug.LogWarning("[KeybindPanel] chal_leave: " + ex.Message); }
            }
            GUI.backgroundColor = prevBg;
            GUI.enabled = prevEnabled;

            // ── Create Challenge button (only available in practice, outside a run) ───
            DartChallengeRun cr = DartChallengeRun.Instance;
            bool canCreate = cr != null && cr.CanEditHere() && cr.Mode == DartChallengeRun.ModeKind.None;
            string createLbl = "Create Challenge";
            if (cr != null)
            {
                if (cr.Mode == DartChallengeRun.ModeKind.Editing) createLbl = "Editor open (see overlay)";
                else if (cr.Mode == DartChallengeRun.ModeKind.Attempting) createLbl = "Attempt in progress (Restart Run to retry)";
                else if (!canCreate) createLbl = "Create Challenge (enter practice first)";
            }
            float createY = bindRowTop + ChalItemH + 8f;
            GUI.enabled = prevEnabled && canCreate;
            if (TintedButton(new Rect(r2.x, createY, r2.width, BtnH), createLbl, false, "chal_create") && cr != null)
                cr.BeginCreate();
            GUI.enabled = prevEnabled;
            y += GetSubCardHeight(chBindRowH) + 6f;

            // ── Tab selector (3 tabs — completion counters are drawn to their right) ───
            float tabGap = 6f;
            float tabW = (w - tabGap * 2f - 340f) / 3f;
            float tabY = y;
            if (DrawTabPill(new Rect(x, tabY, tabW, 30f), "Curated", s_chalTab == ChalTab.Curated, "chal_tab_cur"))
            { SetChalTab(ChalTab.Curated); if (DartCuratedChallenges.Instance != null) DartCuratedChallenges.Instance.RequestRefresh(); }
            if (DrawTabPill(new Rect(x + tabW + tabGap, tabY, tabW, 30f), "User Created", s_chalTab == ChalTab.UserCreated, "chal_tab_usr"))
            { SetChalTab(ChalTab.UserCreated); if (DartUserChallenges.Instance != null) DartUserChallenges.Instance.RequestRefresh(); }
            if (DrawTabPill(new Rect(x + (tabW + tabGap) * 2f, tabY, tabW, 30f), "Saved", s_chalTab == ChalTab.Saved, "chal_tab_sav"))
            { SetChalTab(ChalTab.Saved); }

            // Completion counters: PB counter on row 1, WR counter on row 2 (only on the Curated tab — that's
            // the only tab where WR is tracked). The Public quota sits to their right as its own block.
            GetTabCompletionTotals(out int doneShort, out int totalShort);
            float compX = x + w - 340f;
            bool isCurated = s_chalTab == ChalTab.Curated;
            float compRowH = isCurated ? 15f : 30f;          // half height when two rows stack
            GUIStyle styDone = new GUIStyle(_stySmall) { fontSize = 14, alignment = TextAnchor.MiddleRight };
            styDone.normal.textColor = (doneShort >= totalShort && totalShort > 0)
                ? new Color(0.55f, 1f, 0.55f, 0.95f) // green when 100%
                : new Color(1f, 1f, 1f, 0.85f);
            // When showing two stacked rows (curated tab), each gets a tighter height; otherwise full-height single row.
            GUI.Label(new Rect(compX, tabY, 170f, compRowH), "Completions " + doneShort + " / " + totalShort, styDone);
            if (isCurated)
            {
                GetCuratedWorldRecordTotals(out int wrHeld, out int wrTotal);
                GUIStyle styWr = new GUIStyle(_stySmall) { fontSize = 14, alignment = TextAnchor.MiddleRight };
                styWr.normal.textColor = wrHeld > 0
                    ? new Color(1f, 0.85f, 0.30f, 0.95f) // pale gold when you hold any WR
                    : new Color(1f, 1f, 1f, 0.65f);
                GUI.Label(new Rect(compX, tabY + compRowH, 170f, compRowH), "World Records " + wrHeld + " / " + wrTotal, styWr);
            }

            // Public Challenge Quota — stat block at the right end of the tab row.
            DartUserChallenges quotaInst = DartUserChallenges.Instance;
            bool quotaAvail = quotaInst != null && quotaInst.QuotaKnown;
            if (quotaAvail)
            {
                GUIStyle styQ = new GUIStyle(_stySmall) { fontSize = 14, alignment = TextAnchor.MiddleRight };
                Color qCol = quotaInst.QuotaUsed >= quotaInst.QuotaMax ? new Color(1f, 0.55f, 0.55f, 1f)
                           : (quotaInst.QuotaUsed >= quotaInst.QuotaMax - 3 ? new Color(1f, 0.85f, 0.35f, 1f) : new Color(1f, 1f, 1f, 0.85f));
                styQ.normal.textColor = qCol;
                GUI.Label(new Rect(x + w - 170f, tabY, 166f, 30f), "Public: " + quotaInst.QuotaUsed + " / " + quotaInst.QuotaMax, styQ);
            }
            y += 38f;

            // ── Simple Killzones toggle: outline-only KillZones. ──
            GUIStyle styKzCap = new GUIStyle(_stySmall) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
            styKzCap.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
            GUI.Label(new Rect(x, y + 2f, w - 120f, CardTitleH), "Simple Killzones (outline only — saves FPS)", styKzCap);
            bool _simpleKzOn = DartChallenges.SimpleKillzones;
            if (DrawTabPill(new Rect(x + w - 110f, y, 110f, CardTitleH), _simpleKzOn ? "On" : "Off", _simpleKzOn, "chal_simplekz"))
            { DartChallenges.SimpleKillzones = !_simpleKzOn; }
            y += RowH;

            // ── Search box (drawn only on Curated and User Created tabs; hidden on Saved) ───
            if (s_chalTab == ChalTab.Curated || s_chalTab == ChalTab.UserCreated)
            {
                float searchX = x;
                float searchY = y;
                GUIStyle styLbl = new GUIStyle(_stySmall) { fontSize = 12, alignment = TextAnchor.MiddleLeft };
                styLbl.normal.textColor = new Color(1f, 1f, 1f, 0.55f);
                GUI.Label(new Rect(searchX, searchY, 60f, 26f), "Search:", styLbl);
                float fieldX = searchX + 60f;
                float fieldW = w - 60f - 26f - 4f;
                string nextQuery = GUI.TextField(new Rect(fieldX, searchY + 1f, fieldW, 24f), s_chalSearchQuery ?? "");
                if (nextQuery != null && nextQuery.Length > 40) nextQuery = nextQuery.Substring(0, 40);
                if (nextQuery != s_chalSearchQuery) s_chalSearchQuery = nextQuery;
                if (TintedButton(new Rect(fieldX + fieldW + 4f, searchY, 26f, 26f), "×", false, "chal_search_clr"))
                { s_chalSearchQuery = ""; }
                y += RowH;
            }

            // ── Sort order selector (one row of pills) — Curated and User Created tabs. ──
            if (s_chalTab == ChalTab.UserCreated)
            {
                DartUserChallenges inst = DartUserChallenges.Instance;
                if (inst != null)
                {
                    string[] labels      = { "Likes", "Newest", "Oldest", "Attempts", "Completions", "Dislikes" };
                    DartUserChallenges.SortKey[] keys = { DartUserChallenges.SortKey.Likes, DartUserChallenges.SortKey.Newest,
                                       DartUserChallenges.SortKey.Oldest, DartUserChallenges.SortKey.Attempts,
                                       DartUserChallenges.SortKey.Completions, DartUserChallenges.SortKey.Dislikes };
                    float pillW = (w - 4f * (labels.Length - 1)) / labels.Length;
                    for (int pi = 0; pi < labels.Length; pi++)
                    {
                        Rect pr = new Rect(x + pi * (pillW + 4f), y, pillW, 26f);
                        if (DrawTabPill(pr, labels[pi], inst.CurrentSort == keys[pi], "chal_sort_u_" + pi))
                            inst.SetSortAndRefresh(keys[pi]);
                    }
                    y += RowH;
                }
            }
            else if (s_chalTab == ChalTab.Curated)
            {
                DartCuratedChallenges inst = DartCuratedChallenges.Instance;
                if (inst != null)
                {
                    string[] labels      = { "Likes", "Newest", "Oldest", "Attempts", "Completions", "Dislikes" };
                    DartCuratedChallenges.SortKey[] keys = { DartCuratedChallenges.SortKey.Likes, DartCuratedChallenges.SortKey.Newest,
                                       DartCuratedChallenges.SortKey.Oldest, DartCuratedChallenges.SortKey.Attempts,
                                       DartCuratedChallenges.SortKey.Completions, DartCuratedChallenges.SortKey.Dislikes };
                    float pillW = (w - 4f * (labels.Length - 1)) / labels.Length;
                    for (int pi = 0; pi < labels.Length; pi++)
                    {
                        Rect pr = new Rect(x + pi * (pillW + 4f), y, pillW, 26f);
                        if (DrawTabPill(pr, labels[pi], inst.CurrentSort == keys[pi], "chal_sort_c_" + pi))
                            inst.SetSortAndRefresh(keys[pi]);
                    }
                    y += RowH;
                }
            }

            // Refresh the active tab data on demand while the Challenges card is drawn.
            if (s_chalTab == ChalTab.Curated)
            {
                DartCuratedChallenges cInst = DartCuratedChallenges.Instance;
                if (cInst != null) cInst.RequestRefresh();
            }
            else if (s_chalTab == ChalTab.UserCreated)
            {
                DartUserChallenges uInst = DartUserChallenges.Instance;
                if (uInst != null) uInst.RequestRefresh();
            }

            // ── Maps list (virtualized) ── Each visible challenge map block is drawn inside one clipping group at
            // LOCAL coordinates. BeginGroup both moves the coordinate origin AND clips to the group rect, so rows
            // scroll together as one block and never extend past card borders.
            float mapsTop  = y;
            float viewportY = s_rect.height > 0f ? s_rect.yMax : Screen.height;
            float stickyBarH = CardTitleH;
            float maxH     = (viewportY - stickyBarH) - mapsTop;
            float visibleContainerH = Mathf.Max(160f, maxH);

            // While a search is active, map blocks with no matching challenges are skipped entirely.
            bool searchActive = !string.IsNullOrEmpty(s_chalSearchQuery) && s_chalSearchQuery.Trim().Length > 0 &&
                                (s_chalTab == ChalTab.Curated || s_chalTab == ChalTab.UserCreated);

            float virtualContentH = 0f;
            for (int mi = 0; mi < s_chalMaps.Length; mi++)
            {
                if (searchActive && GetTabChallengesForMap(s_chalMaps[mi].MapKey).Count == 0) continue;
                virtualContentH += MeasureChallengeMapBlockHeight(w, s_chalMaps[mi]) + 2f; // +2 between blocks
            }
            virtualContentH = Mathf.Max(virtualContentH, visibleContainerH);
            float mapsMaxScroll = Mathf.Max(0f, virtualContentH - visibleContainerH);

            Rect listRect = new Rect(x, mapsTop, w, visibleContainerH);

            s_chalMapsScrollY = Mathf.Clamp(s_chalMapsScrollY, 0f, mapsMaxScroll);

            float innerW = mapsMaxScroll > 0.5f ? w - 6f - 4f : w;
            GUI.BeginGroup(listRect, GUIContent.none, GUIStyle.none);
            float mapY = -s_chalMapsScrollY;
            for (int mi = 0; mi < s_chalMaps.Length; mi++)
            {
                if (searchActive && GetTabChallengesForMap(s_chalMaps[mi].MapKey).Count == 0) continue;
                float blockH = MeasureChallengeMapBlockHeight(innerW, s_chalMaps[mi]);
                if (mapY + blockH >= 0f && mapY < visibleContainerH)
                {
                    DrawChallengeMapBlockAt(0f, mapY, innerW, blockH, s_chalMaps[mi]);
                }
                mapY += blockH + 2f;
            }
            GUI.EndGroup();
            GUI.enabled = prevEnabled;

            // Scroll wheel handling for the virtualized list — BeginGroup doesn't intercept Event.current,
            // so we keep the manual handler.
            Event ev = Event.current;
            if (ev != null && ev.type == EventType.ScrollWheel && listRect.Contains(ev.mousePosition))
            {
                s_chalMapsScrollY = Mathf.Clamp(s_chalMapsScrollY + ev.delta.y * 22f, 0f, mapsMaxScroll);
                ev.Use();
            }

            // Re-clamp after ev handling so the drawing code uses the updated value.
            s_chalMapsScrollY = Mathf.Clamp(s_chalMapsScrollY, 0f, mapsMaxScroll);

            // Scrollbar — same DrawSimpleScrollbar style the main content panel uses.
            if (mapsMaxScroll > 0.5f)
                DrawSimpleScrollbar(listRect, 6f, virtualContentH, s_chalMapsScrollY, mapsMaxScroll);

            // ── Popup (drawn last so it overlays the virtualized list) ────────────── ──
            GUI.enabled = callerEnabled;
            if (!string.IsNullOrEmpty(s_chalPopupId)) DrawChallengeTrophyPopup();

            return mapsTop + visibleContainerH + 4f;
        }

        /// <summary>Draws a challenge keybind slot: the bind label on the left, the current key as a button
        /// (clicking it sets _rebindingBindId = bindId so a fresh key can be captured), and a reset button.</summary>
        void DrawChallengeBindPill(Rect r, string label, int bindId)
        {
            int oldSz = _stySection.fontSize;
            TextAnchor oldAlign = _stySection.alignment;
            _stySection.fontSize = 14; _stySection.alignment = TextAnchor.MiddleLeft;
            float labelW = r.width * 0.45f;
            float keyW = r.width - labelW - 24f - 6f;
            GUI.Label(new Rect(r.x + 4f, r.y, labelW, r.height), label, _stySection);
            _stySection.fontSize = oldSz; _stySection.alignment = oldAlign;

            string bindDisp;
            bool rebinding = (_rebindingBindId == bindId);
            if (rebinding) bindDisp = "press key.";
            else { try { bindDisp = DartKeyBinds.GetBindDisplay(bindId); } catch { bindDisp = "?"; } }

            float btnX = r.x + labelW + 3f;
            Rect keyBtn = new Rect(btnX, r.y, keyW, r.height);
            if (TintedButton(keyBtn, bindDisp, rebinding, "chal_bind_" + bindId))
                _rebindingBindId = bindId;

            btnX += keyW + 3f;
            Rect revBtn = new Rect(btnX, r.y, 24f, r.height);
            if (TintedButton(revBtn, "↺", false, "chal_bind_rev_" + bindId))
            {
                DartKeyBinds.ResetBind(bindId);
                if (_rebindingBindId == bindId) _rebindingBindId = -1;
            }
        }

        bool DrawTabPill(Rect r, string label, bool selected, string id)
        {
            return TintedButton(r, label, selected, id);
        }

        /// <summary>Returns the set of challenges to render for a given map under the active tab.
        /// Curated: cached curated entries. User Created: cached community entries.
        /// Saved: every locally-saved challenge for this map from DartChallenges (with PB ms).</summary>
        static List<ChalTabRow> GetTabChallengesForMap(string mapKey)
        {
            EnsureChalTabLoaded();
            List<ChalTabRow> rows = new List<ChalTabRow>();
            if (string.IsNullOrEmpty(mapKey)) return rows;

            switch (s_chalTab)
            {
                case ChalTab.Curated:
                {
                    DartCuratedChallenges inst = DartCuratedChallenges.Instance;
                    if (inst == null) break;
                    List<DartCuratedChallenges.Entry> all = inst.ForMap(mapKey);
                    for (int i = 0; i < all.Count; i++)
                    {
                        DartCuratedChallenges.Entry e = all[i];
                        if (e == null || e.Decoded == null) continue;
                        // Register the decoded course as a transient so it can be found by id when started.
                        DartChallenges.RegisterTransient(e.Decoded);
                        rows.Add(new ChalTabRow
                        {
                            Id = e.Id, Name = e.Name, PbMs = DartChallenges.GetPbMs(e.Id),
                            AuthorUserId = e.AuthorUserId, AuthorName = e.AuthorName,
                            Likes = e.Likes, Dislikes = e.Dislikes, Attempts = e.Attempts, Completions = e.Completions,
                            IsCurated = true,
                            WorldRecordMs = e.WorldRecordMs, WorldRecordName = e.WorldRecordName,
                            Ref = e.Decoded,
                        });
                    }
                    break;
                }
                case ChalTab.UserCreated:
                {
                    DartUserChallenges inst = DartUserChallenges.Instance;
                    if (inst == null) break;
                    List<DartUserChallenges.Entry> all = inst.ForMap(mapKey);
                    for (int i = 0; i < all.Count; i++)
                    {
                        DartUserChallenges.Entry e = all[i];
                        if (e == null || e.Decoded == null) continue;
                        // Same as curated — register the decoded course as a transient.
                        DartChallenges.RegisterTransient(e.Decoded);
                        rows.Add(new ChalTabRow
                        {
                            Id = e.Id, Name = e.Name, PbMs = DartChallenges.GetPbMs(e.Id),
                            AuthorUserId = e.AuthorUserId, AuthorName = e.AuthorName,
                            Likes = e.Likes, Dislikes = e.Dislikes, Attempts = e.Attempts, Completions = e.Completions,
                            WorldRecordMs = e.WorldRecordMs, WorldRecordName = e.WorldRecordName,
                            Ref = e.Decoded,
                        });
                    }
                    break;
                }
                default: // Saved (locally-saved challenges)
                {
                    List<DartChallenges.Challenge> all = DartChallenges.ForMap(mapKey);
                    for (int i = 0; i < all.Count; i++)
                    {
                        DartChallenges.Challenge c = all[i];
                        rows.Add(new ChalTabRow { Id = c.Id, Name = c.Name, PbMs = DartChallenges.GetPbMs(c.Id), Ref = c });
                    }
                    break;
                }
            }

            // Search filter (Curated and User Created tabs) — case-insensitive substring match against name or
            // author. The Saved tab ignores the search so the user always sees their PBs.
            string q = s_chalSearchQuery;
            if (!string.IsNullOrEmpty(q) && s_chalTab != ChalTab.Saved)
            {
                q = q.Trim();
                if (q.Length > 0)
                {
                    string ql = q.ToLowerInvariant();
                    List<ChalTabRow> filtered = new List<ChalTabRow>(rows.Count);
                    for (int i = 0; i < rows.Count; i++)
                    {
                        string nm = (rows[i].Name        ?? "").ToLowerInvariant();
                        string au = (rows[i].AuthorName  ?? "").ToLowerInvariant();
                        if (nm.IndexOf(ql, StringComparison.Ordinal) >= 0 || au.IndexOf(ql, StringComparison.Ordinal) >= 0)
                            filtered.Add(rows[i]);
                    }
                    return filtered;
                }
            }

            return rows;
        }

        /// <summary>Counts curated challenges and how many of their world records the linked user holds.</summary>
        static void GetCuratedWorldRecordTotals(out int held, out int total)
        {
            held = 0;
            total = 0;
            DartCuratedChallenges inst = DartCuratedChallenges.Instance;
            if (inst == null) return;
            string myUserId = null;
            try { myUserId = DartNet.Instance != null ? DartNet.Instance.LinkedUserId : null; }
            catch { }
            List<DartCuratedChallenges.Entry> entries = inst.Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                total++;
                if (!string.IsNullOrEmpty(myUserId) && !string.IsNullOrEmpty(entries[i].WorldRecordUserId) &&
                    string.Equals(entries[i].WorldRecordUserId, myUserId, StringComparison.Ordinal))
                    held++;
            }
        }

        /// <summary>Counts challenges on the active tab and how many of them have a saved PB.</summary>
        static void GetTabCompletionTotals(out int done, out int total)
        {
            done = 0;
            total = 0;
            EnsureChalTabLoaded();
            if (s_chalTab == ChalTab.Curated)
            {
                DartCuratedChallenges inst = DartCuratedChallenges.Instance;
                if (inst != null)
                {
                    List<DartCuratedChallenges.Entry> entries = inst.Entries;
                    for (int i = 0; i < entries.Count; i++)
                    {
                        total++;
                        if (DartChallenges.GetPbMs(entries[i].Id) > 0L) done++;
                    }
                }
            }
            else if (s_chalTab == ChalTab.UserCreated)
            {
                DartUserChallenges inst = DartUserChallenges.Instance;
                if (inst != null)
                {
                    List<DartUserChallenges.Entry> entries = inst.Entries;
                    for (int i = 0; i < entries.Count; i++)
                    {
                        total++;
                        if (DartChallenges.GetPbMs(entries[i].Id) > 0L) done++;
                    }
                }
            }
            else
            {
                IReadOnlyList<DartChallenges.Challenge> all = DartChallenges.All;
                for (int i = 0; i < all.Count; i++)
                {
                    total++;
                    if (DartChallenges.GetPbMs(all[i].Id) > 0L) done++;
                }
            }
        }

        /// <summary>Number of visible item rows (3 per row, at most 2) for a map block.</summary>
        int VisibleChalRows(int count)
        {
            if (count > 0) return Mathf.Clamp(Mathf.CeilToInt(count / 3f), 1, ChalMaxRows);
            return 0;
        }

        float MeasureChallengeMapBlockHeight(float w, ChalMapDef def)
        {
            int count = GetTabChallengesForMap(def.MapKey).Count;
            if (count <= 0) return 114f;
            float itemRowH = 126f;
            int rows = VisibleChalRows(count);
            int pages = (int)Math.Ceiling(count / 6f);
            float h = 82f + rows * itemRowH;
            if (pages > 1) h += ChalPagerH; // page navigation strip
            return h + 4f;
        }
    }
}
