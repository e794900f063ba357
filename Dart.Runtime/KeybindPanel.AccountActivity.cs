/*
 * Draws two overlay cards with Unity immediate-mode GUI: the ACCOUNT card and the SET card, plus
 * chat text helpers. Each Draw method reads live state from DartNet.Instance and local settings
 * from DartSettings on every GUI pass. It works out its content height first, calls DrawSubCard,
 * lays rows out top to bottom and returns the y below the card, so DrawSetPageCard can stack the
 * SET card and the chat card. Clicks become DartNet calls or DartNet.Notify command strings.
 * Between frames this code keeps only the unlink arming time and the cached chat style, which
 * WrapForChatWidth can use to measure text.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Linq;

namespace Dart.Runtime
{
    /// <summary>
    /// IMGUI panel with the account card, the set card and the chat text helpers.
    /// </summary>
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        /// <summary>Collapsible sub-card with a small right-aligned meta line drawn in <paramref name="metaColor"/>
        /// at the top of the content area when <paramref name="meta"/> is not empty.</summary>
        private Rect DrawSubCardWithMeta(float x, float y, float w, float contentH,
            string title, string meta, Color metaColor, CardId? id = null)
        {
            var r = DrawSubCard(x, y, w, contentH, title, id);
            if (!string.IsNullOrEmpty(meta))
            {
                Color prev = GUI.color;
                GUI.color = metaColor;
                var sm = _stySmall;
                // _stySmall is a shared style object, so its alignment is saved and restored after
                // the label; leaving it at UpperRight would right-align every later small label
                // drawn with it.
                TextAnchor oldAlign = sm.alignment;
                sm.alignment = TextAnchor.UpperRight;
                // The meta label uses the top 16 pixels of the returned content rect, so it
                // overlaps whatever the caller draws at the start of that area.
                GUI.Label(new Rect(r.x, r.y, r.width, 16f), meta, sm);
                sm.alignment = oldAlign;
                GUI.color = prev;
            }
            return r;
        }

        /// <summary>Clickable text-only link (no button chrome). Returns true on click.</summary>
        private bool ChromeClick(Rect r, string label)
        {
            Event e = Event.current;
            // Hover is tested against the raw mouse position on every event, so the tint updates
            // on repaint even without a click.
            bool hover = r.Contains(e.mousePosition);
            Color prev = GUI.color;
            GUI.color = hover ? new Color(1f, 1f, 1f, 1f) : new Color(0.65f, 0.65f, 0.65f, 0.9f);
            GUI.Label(r, label, _stySection);
            GUI.color = prev;
            // Only a left-button MouseDown inside the rect counts. e.Use() marks the event
            // consumed so controls handled later in the same pass do not also react to that click.
            if (e.type == EventType.MouseDown && e.button == 0 && hover) { e.Use(); return true; }
            return false;
        }

        private bool CardBegin(CardId id, float x, float y, float w, string title, out float outY)
            { outY = y; return true; }

        /// <summary>
        /// Account card: auto-link status, regions, preferred region settings and the
        /// link / unlink buttons.
        /// </summary>
        private float DrawAccountCard(float x, float y, float w)
        {
            if (!CardBegin(CardId.Account, x, y, w, "ACCOUNT", out y)) return y;

            // Every DartNet.Instance read has a fallback (false or empty), so the card still draws
            // before the network object exists.
            bool connected = DartNet.Instance != null && DartNet.Instance.Connected;
            string status  = DartNet.Instance != null ? DartNet.Instance.LastStatusMessage : "";
            bool linked    = DartNet.Instance != null && DartNet.Instance.IsLinked;
            string steam   = DartNet.SteamId64 ?? "";
            bool autoLink  = DartNet.Instance != null && DartNet.Instance.AutoLinkConfigured;
            bool autoAns   = DartNet.Instance != null && DartNet.Instance.AutoLinkAnswered;
            // Unlink confirmation stays armed for 4 seconds of unscaled time. Armed at 10.0, a
            // click at 13.5 confirms; by 14.5 the label has reverted and a click only re-arms. A
            // value of -1 means disarmed.
            bool unlinkArmed = s_unlinkArmedAt > 0f && (Time.unscaledTime - s_unlinkArmedAt) <= UnlinkConfirmWindow;
            // Roles shown as regions; Admin is left out
            string[] roleArr = DartNet.Instance != null ? DartNet.Instance.Roles : Array.Empty<string>();
            // Empty role names and "Admin" in any letter case are skipped. The rest keep their
            // server order and feed both the Regions line and the preferred-region cycler.
            var rolesList = new List<string>(roleArr != null ? roleArr.Length : 0);
            if (roleArr != null)
                for (int ri = 0; ri < roleArr.Length; ri++)
                {
                    string rr = roleArr[ri];
                    if (string.IsNullOrEmpty(rr)) continue;
                    if (string.Equals(rr, "Admin", StringComparison.OrdinalIgnoreCase)) continue;
                    rolesList.Add(rr);
                }

            // Height: status + regions rows, the button row, and the optional extra rows
            int statusRowCount = 2;
            int armedRows = (autoLink && unlinkArmed) ? 1 : 0;   // warning line under Unlink
            // The height always reserves two status/region rows, whichever auto-link branch draws.
            // It adds one button row plus 6 pixels of padding and the armed warning row. The 76
            // and 38 additions match the 38-pixel steps the rows below advance by, so the card and
            // its contents stay the same height.
            float contentH = RowH * statusRowCount + BtnH + 6f + armedRows * RowH;
            if (autoLink) contentH += 76f;                       // preferred region picker + Auto Pick toggle
            bool showSteamProfile = linked && steam.Length > 0;
            if (showSteamProfile) contentH += 38f;               // Open Steam Profile

            Rect aCard = DrawSubCard(x, y, w, contentH, "ACCOUNT", CardId.Account);
            float ax = aCard.x, ayy = aCard.y, aw = aCard.width;

            // Auto-link status row
            if (autoLink) { GUI.Label(new Rect(ax, ayy, aw, RowH), "Auto-link: <color=#5BD17EFF>ON</color>" + (steam.Length > 0 ? "  (Steam " + steam + ")" : ""), _styBody); ayy += RowH; }
            else if (steam.Length > 0 && connected && autoAns)
            { GUI.Label(new Rect(ax, ayy, aw, RowH), "Auto-link: <color=#E0A53AFF>not set up</color>  —  Discord: <b>/link " + LinkToken(steam) + "</b>", _styBody); ayy += RowH; }
            else if (steam.Length == 0) { GUI.Label(new Rect(ax, ayy, aw, RowH), "Auto-link: <color=#888888FF>Steam not detected</color>", _styBody); ayy += RowH; }

            // The region list is joined in filtered order; with no usable roles the line tells the
            // player where to pick them.
            string regionsLine = rolesList.Count == 0 ? "Regions: (none — pick in Discord)" : "Regions: " + string.Join(", ", rolesList.ToArray());
            GUI.Label(new Rect(ax, ayy, aw, RowH), regionsLine, _styBody); ayy += RowH;
            if (showSteamProfile)
            {
                if (TintedButton(new Rect(ax, ayy, aw, BtnH), "Open Steam Profile", false, "btn_account_steam"))
                {
                    // OpenURL failures are caught and logged so an exception cannot break the rest
                    // of this GUI pass.
                    try { Application.OpenURL("https://steamcommunity.com/profiles/" + steam); } catch (Exception eO) { Debug.LogWarning("[Account] OpenURL failed: " + eO.Message); }
                }
                ayy += 38f;
            }

            if (autoLink)
            {
                // Preferred region: cycle through the player's regions (stored locally).
                var prefList = new System.Collections.Generic.List<string>(rolesList.Count + 1);
                prefList.Add("No preference");
                for (int pi = 0; pi < rolesList.Count; pi++) prefList.Add(rolesList[pi]);
                // The saved preference is matched case-insensitively from index 1 onward. A
                // missing value, one no longer in the role list, or the literal "No preference"
                // all leave the index at 0.
                string currPref = DartSettings.GetString("preferred_region", "");
                int prefIdx = 0;
                if (!string.IsNullOrEmpty(currPref))
                    for (int pj = 1; pj < prefList.Count; pj++)
                        if (string.Equals(prefList[pj], currPref, StringComparison.OrdinalIgnoreCase)) { prefIdx = pj; break; }

                // Cycler row.
                float arrowW = QueueBtnH;                  // 36px, same as leave/start buttons
                // Two arrow buttons plus two 8-pixel gaps are taken from the width. With aw = 300
                // and arrowW = 36, midW = 212, and 36+8+212+8+36 = 300.
                float midW = aw - (arrowW + 8f) * 2f;      // absorbs the row's 16px of gaps
                // Cycling wraps in both directions. With three entries at index 0, left gives (0 -
                // 1 + 3) % 3 = 2; right from index 2 gives (2 + 1) % 3 = 0. Clicking the middle
                // label advances like the right arrow.
                if (TintedButton(new Rect(ax, ayy, arrowW, BtnH), "◀", false, "btn_pref_left"))
                { prefIdx = (prefIdx - 1 + prefList.Count) % prefList.Count; SavePreferredRegion(prefList[prefIdx]); }
                string toggleLabel = "Preferred Region: " + prefList[prefIdx];
                if (TintedButton(new Rect(ax + arrowW + 8f, ayy, midW, BtnH), toggleLabel, false, "btn_pref_mid"))
                { prefIdx = (prefIdx + 1) % prefList.Count; SavePreferredRegion(prefList[prefIdx]); }
                if (TintedButton(new Rect(ax + arrowW + 8f + midW + 8f, ayy, arrowW, BtnH), "▶", false, "btn_pref_right"))
                { prefIdx = (prefIdx + 1) % prefList.Count; SavePreferredRegion(prefList[prefIdx]); }
                ayy += 38f;

                // Auto Pick Preferred Region toggle (stored locally and sent to the bot).
                bool autoPick = DartSettings.GetBool("auto_pick_region", false);
                // The toggle's tint state follows the stored flag, and every flip is saved locally
                // and then pushed with SendPrefsToBot.
                if (TintedButton(new Rect(ax, ayy, aw, BtnH),
                    "Auto Pick Preferred Region: " + (autoPick ? "ON" : "OFF"), autoPick, "btn_pref_auto"))
                { autoPick = !autoPick; DartSettings.SetBool("auto_pick_region", autoPick); SendPrefsToBot(); }
                ayy += 38f;
            }

            if (autoLink)
            {
                float halfW = (aw - 8f) / 2f;
                // Refreshing roles also disarms any pending unlink, so a confirm click cannot
                // carry over after another action.
                if (TintedButton(new Rect(ax, ayy, halfW, BtnH), "Update Roles & Regions",
                    false, "btn_update_roles_regions"))
                { try { if (DartNet.Instance != null) DartNet.Instance.SendRefreshRoles(); } catch (Exception eUp) { Debug.LogWarning("[KeybindPanel] refresh: " + eUp.Message); } s_unlinkArmedAt = -1f; }
                // Unlink + "click again to confirm" (two-step so a slip of the mouse can't unlink).
                string unlinkLabel = unlinkArmed ? "Click again to confirm" : "Unlink";
                Color prevCol = GUI.color;
                // The red tint is set before the button is drawn so it colors the armed Unlink
                // button. GUI.color is restored both inside the click branch and after it, so
                // later controls never inherit red.
                if (unlinkArmed) GUI.color = new Color(0.855f, 0.216f, 0.235f, 1f); // red when armed
                if (TintedButton(new Rect(ax + halfW + 8f, ayy, halfW, BtnH), unlinkLabel, unlinkArmed, "btn_unlink"))
                {
                    GUI.color = prevCol;
                    // The first click only stores the arming time; SendUnlink runs only on a
                    // second click inside the 4-second window, and then disarms.
                    if (unlinkArmed) { try { if (DartNet.Instance != null) DartNet.Instance.SendUnlink(); } catch (Exception eUl) { Debug.LogWarning("[KeybindPanel] unlink: " + eUl.Message); } s_unlinkArmedAt = -1f; }
                    else s_unlinkArmedAt = Time.unscaledTime;
                }
                GUI.color = prevCol;
                ayy += 40f;
                if (unlinkArmed) { GUI.Label(new Rect(ax, ayy, aw, RowH), "<color=#E0A53AFF>Warning:</color> clears your /link binding.", _stySmall); ayy += RowH; }
            }
            else
            {
                float halfW = (aw - 8f) / 2f;
                // Without a link token the copy button is disabled and its label says it is
                // connecting. The earlier GUI.enabled value is restored afterwards rather than
                // forced to true.
                string steamToken = LinkToken(steam);
                bool haveCodeOrId = steamToken.Length > 0;
                bool enabled = GUI.enabled;
                GUI.enabled = enabled && haveCodeOrId;
                if (TintedButton(
                    new Rect(ax, ayy, halfW, BtnH),
                    haveCodeOrId ? (HasLinkCode ? "Copy link code" : "Copy Steam ID") : "Copy link code (connecting...)",
                    false, "btn_copy_steam"))
                {
                    try { GUIUtility.systemCopyBuffer = steamToken; }
                    catch (Exception e) { Debug.LogWarning("[KeybindPanel] copy: " + e.Message); }
                }
                GUI.enabled = enabled;
                if (TintedButton(new Rect(ax + halfW + 8f, ayy, halfW, BtnH), "Join Discord", false, "btn_join_discord"))
                {
                    try { Application.OpenURL(K_DiscordInviteUrl); }
                    catch (Exception e) { Debug.LogWarning("[KeybindPanel] join discord: " + e.Message); }
                }
                ayy += 40f;
            }

            // The returned y is measured from the card's original top, not from ayy, so the layout
            // follows the precomputed contentH even when fewer rows were drawn.
            return y + GetSubCardHeight(contentH);
        }

        /// <summary>SET card, shown only while a match is live: opponent, score and region line,
        /// then region picking buttons, lobby / result buttons or a syncing note depending on the
        /// bot's region phase.</summary>
        private float DrawActivityCard(float x, float y, float w)
        {
            if (!CardBegin(CardId.Activity, x, y, w, "ACTIVITY", out y)) return y;

            bool linked = DartNet.Instance != null && DartNet.Instance.IsLinked;
            string qState = DartNet.Instance != null ? DartNet.Instance.QState : "idle";
            // Outside the "match" queue state no card is drawn and y comes back unchanged, so the
            // caller stacks the next card in its place.
            if (qState != "match") return y;

            string lobbyCode = DartNet.Instance != null ? DartNet.Instance.LastLobbyCode : "";
            string lobbyHost = DartNet.Instance != null ? DartNet.Instance.LastLobbyHost : "";
            bool haveOffer = !string.IsNullOrEmpty(lobbyCode);
            // busy comes from a cached in-game check and disables both lobby buttons while the
            // player is already in a room or match.
            bool busy = BusyInGameCached();
            string regionState = DartNet.Instance != null ? DartNet.Instance.RegionState : "none";
            string[] shared = DartNet.Instance != null ? DartNet.Instance.SharedRegions : Array.Empty<string>();
            string lockedRegion = DartNet.Instance != null ? DartNet.Instance.LockedRegion : "";

            // Region picker grid: shared regions + "No preference", three per row
            const int perRow = 3;
            // One extra slot is added for "No preference", and the row count is rounded up. Four
            // shared regions give (4 + 1 + 2) / 3 = 2 rows; none gives one row holding only "No
            // preference".
            int pickRows = 0;
            if (regionState == "picking")
                pickRows = ((shared != null ? shared.Length : 0) + 1 + perRow - 1) / perRow;

            float contentH;
            // Picking height covers the stats area, the grid rows, the Call Admin / Call Time row
            // and a hint row. The locked and syncing states use fixed heights that match the rows
            // they draw.
            if (regionState == "picking") contentH = StatsH + 38f * pickRows + 38f + RowH;
            else if (regionState == "locked") contentH = 196f;
            else contentH = 116f;

            Rect sCard = DrawSubCard(x, y, w, contentH, "SET", CardId.Activity);
            // The caller's GUI.enabled (off under a popup) is ANDed into each gate and restored after.
            bool enabled = GUI.enabled;
            float sx = sCard.x, sy = sCard.y, sw = sCard.width;

            // Opponent row
            string oppName = DartNet.Instance != null ? DartNet.Instance.OpponentName : "";
            if (string.IsNullOrEmpty(oppName)) oppName = "opponent";
            string oppLink = DartNet.Instance != null && DartNet.Instance.OpponentLinked ? "● linked" : "○ not linked";
            string badge = "● SET ONGOING";
            Vector2 badgeSize = _styBody.CalcSize(new GUIContent(badge));
            Color prevCol = GUI.color;
            GUI.color = new Color(0.3f, 0.82f, 0.42f);
            GUI.Label(new Rect(sx, sy, badgeSize.x + 4f, RowH), badge, _styBody);
            GUI.color = prevCol;
            string vsLine = "vs " + oppName + "   " + oppLink;
            if (DartNet.Instance != null
                && (DartNet.Instance.Score1 > 0 || DartNet.Instance.Score2 > 0 || DartNet.Instance.ScoreTarget > 0))
            {
                vsLine = vsLine + "   · " + DartNet.Instance.Score1.ToString() + "-" + DartNet.Instance.Score2.ToString();
                if (DartNet.Instance.ScoreTarget > 0)
                    vsLine = vsLine + " (FT " + DartNet.Instance.ScoreTarget.ToString() + ")";
            }
            string oppSteam = DartNet.Instance != null ? DartNet.Instance.OpponentSteam64 : "";
            // The opponent's Steam button takes a quarter of the usable width, with a floor of 90
            // pixels. With sw = 300, (300 - 8) × 0.25 = 73, raised to 90. The vs line shrinks by
            // the button width plus 6 pixels to make room.
            float steamBtnW = string.IsNullOrEmpty(oppSteam) ? 0f : (sw - 8f) * 0.5f * 0.5f;
            if (steamBtnW > 0f && steamBtnW < 90f) steamBtnW = 90f;
            string steamBtnLabel = steamBtnW > 0f ? oppName + "'s Steam ↗" : "";
            GUI.Label(new Rect(sx + badgeSize.x + 12f, sy, sw - badgeSize.x - 12f - (steamBtnW > 0f ? steamBtnW + 6f : 0f), RowH), vsLine, _styBody);
            // The opponent's Steam id is part of the control id, so each opponent gets a distinct
            // button id.
            if (steamBtnW > 0f && TintedButton(new Rect(sx + sw - steamBtnW, sy + 1f, steamBtnW, 30f), steamBtnLabel, false, "btn_open_steam_opp_" + oppSteam))
            {
                try { Application.OpenURL("https://steamcommunity.com/profiles/" + oppSteam); } catch { }
            }
            sy += RowH;

            // Region line: locked region vs. the region we are connected to
            string currRegion;
            // A failure reading the current region is treated as no region, so the line falls back
            // to the locked-only or picking text.
            try { currRegion = DartBridge.GetCurrentRegion() ?? ""; } catch { currRegion = ""; }
            string lockedPretty = string.IsNullOrEmpty(lockedRegion) ? "" : DartBridge.PrettyRegion(lockedRegion);
            string currPretty = string.IsNullOrEmpty(currRegion) ? "" : DartBridge.PrettyRegion(currRegion);
            string regionLine;
            if (!string.IsNullOrEmpty(lockedPretty) && !string.IsNullOrEmpty(currPretty))
            {
                // Raw region codes are compared trimmed and case-insensitively, not the pretty
                // names. A match shows one region as connected; a mismatch shows both, with the
                // connected one highlighted.
                if (string.Equals(lockedRegion.Trim(), currRegion.Trim(), StringComparison.OrdinalIgnoreCase))
                    regionLine = "<b>Region:</b> " + lockedPretty + "   <color=#5ED27AFF>✓ connected</color>";
                else
                    regionLine = "<b>Region:</b> " + lockedPretty + "   <color=#FFFFFF88>·</color>   <b>Connected:</b> <color=#E0A050FF>" + currPretty + "</color>";
            }
            else if (!string.IsNullOrEmpty(lockedPretty)) regionLine = "<b>Region:</b> " + lockedPretty;
            else if (!string.IsNullOrEmpty(currPretty)) regionLine = "<b>Connected:</b> " + currPretty;
            else regionLine = "<color=#FFFFFF88>Region: <i>picking…</i></color>";
            GUI.Label(new Rect(sx, sy, sw, SidebarContentGap), regionLine, _stySmall);
            sy += SidebarContentGap;

            if (regionState == "picking")
            {
                bool autoPick = DartSettings.GetBool("auto_pick_region", false);
                // The stored preference is trimmed and lowercased. It only takes effect when
                // auto-pick is on and the preference appears in this set's shared regions,
                // compared ignoring case.
                string pref = (DartSettings.GetString("preferred_region", "") ?? "").Trim().ToLowerInvariant();
                bool prefShared = false;
                if (autoPick && pref.Length > 0 && shared != null)
                    for (int si = 0; si < shared.Length; si++)
                        if (string.Equals(shared[si], pref, StringComparison.OrdinalIgnoreCase)) { prefShared = true; break; }

                if (autoPick && prefShared)
                {
                    string prettyPref = DartBridge.PrettyRegion(pref);
                    GUI.Label(new Rect(sx, sy, sw, BtnH), "Auto-picked: <b>" + prettyPref + "</b> — waiting for opponent to pick…", _styBody);
                    // No buttons are drawn here, but sy still advances by the full grid height, so
                    // the hint and action rows sit where they would with the grid and the
                    // precomputed height stays correct.
                    sy += 38f * pickRows;
                    GUI.Label(new Rect(sx, sy, sw, RowH), "Toggle Auto-Pick off in ACCOUNT if you want to change it.", _stySmall);
                }
                else
                {
                    // The last slot is always "No preference"; earlier slots index shared
                    // directly.
                    int total = (shared != null ? shared.Length : 0) + 1;
                    for (int bi = 0; bi < total; bi++)
                    {
                        int row = bi / perRow;
                        int col = bi % perRow;
                        // The last row may hold fewer buttons, and those share the full width.
                        // With 5 slots, row 1 has min(3, 5 − 3) = 2 buttons, each (sw − 8) / 2
                        // wide.
                        int inRow = Math.Min(perRow, total - row * perRow);
                        float bw = (sw - 8f * (inRow - 1)) / inRow;
                        float bx = sx + col * (bw + 8f);
                        float by = sy + row * 38f;
                        bool isNone = bi == total - 1;
                        string region = isNone ? "" : shared[bi];
                        string label = isNone ? "No preference" : DartBridge.PrettyRegion(region);
                        // Picking is disabled until the account is linked.
                        GUI.enabled = enabled && linked;
                        bool clicked = isNone
                            ? TintedButton(new Rect(bx, by, bw, BtnH), label, false, "btn_region_pick_none")
                            : GreenButton(new Rect(bx, by, bw, BtnH), label, "btn_region_pick_" + region);
                        if (clicked)
                        {
                            // Spaces in a region become underscores so the choice is one token in
                            // the command string; "No preference" is sent as "__none__".
                            string choice = isNone ? "__none__" : region.Replace(' ', '_');
                            DartNet.Notify("REGION_PICK choice=" + choice);
                        }
                        GUI.enabled = enabled;
                    }
                    sy += 38f * pickRows;
                    GUI.Label(new Rect(sx, sy, sw, RowH), "Pick the region you want to play this set on.", _stySmall);
                }

                float actY = sy + RowH;
                float halfW = (sw - 8f) * 0.5f;
                // Call Admin and Call Time stay available while picking, gated only by the link
                // status.
                GUI.enabled = enabled && linked;
                if (TintedButton(new Rect(sx, actY, halfW, BtnH), "Call Admin", false, "btn_set_admin_pick"))
                    DartNet.Notify("SET_ACTION action=call_admin");
                if (TintedButton(new Rect(sx + halfW + 8f, actY, halfW, BtnH), "Call Time", false, "btn_set_time_pick"))
                    DartNet.Notify("SET_ACTION action=call_time");
                GUI.enabled = enabled;
            }
            else if (regionState == "locked")
            {
                string hostRole = DartNet.Instance != null ? DartNet.Instance.HostRole : "none";
                string hostName = DartNet.Instance != null ? DartNet.Instance.HostName : "";
                // A guest cannot create the lobby; the Create button then names the host, or shows
                // a generic label if the host name is empty.
                bool isGuest = hostRole == "guest";
                float halfW = (sw - 8f) * 0.5f;

                // Lobby row
                GUI.enabled = enabled && linked && !busy && !isGuest;
                string createLabel = isGuest ? (string.IsNullOrEmpty(hostName) ? "Host has the lobby" : hostName + " hosts") : "Create Lobby";
                if (GreenButton(new Rect(sx, sy, halfW, BtnH), createLabel, "btn_lobby_create"))
                    DartNet.Notify("MAKE_LOBBY");
                // Join needs a lobby code offered by the bot, a linked account and no current
                // game.
                GUI.enabled = enabled && linked && haveOffer && !busy;
                if (GreenButton(new Rect(sx + halfW + 8f, sy, halfW, BtnH), "Join Lobby", "btn_lobby_join"))
                    DartNet.Notify("JOIN_OPPONENT_LOBBY");
                GUI.enabled = enabled;
                sy += 38f;

                // Result and admin rows
                GUI.enabled = enabled && linked;
                // Submit Result is drawn tinted to mark it as the primary action; all four set
                // actions are sent as SET_ACTION commands with no extra text.
                if (TintedButton(new Rect(sx, sy, halfW, BtnH), "Submit Result", true, "btn_set_submit"))
                    DartNet.Notify("SET_ACTION action=submit_result");
                if (TintedButton(new Rect(sx + halfW + 8f, sy, halfW, BtnH), "Forfeit", false, "btn_set_forfeit"))
                    DartNet.Notify("SET_ACTION action=forfeit");
                sy += 38f;
                if (TintedButton(new Rect(sx, sy, halfW, BtnH), "Call Admin", false, "btn_set_admin"))
                    DartNet.Notify("SET_ACTION action=call_admin");
                if (TintedButton(new Rect(sx + halfW + 8f, sy, halfW, BtnH), "Call Time", false, "btn_set_time"))
                    DartNet.Notify("SET_ACTION action=call_time");
                GUI.enabled = enabled;
                sy += 38f;

                // Only one hint line is shown: a pending offer first, then the busy warning,
                // otherwise the generic locked note.
                if (haveOffer)
                    GUI.Label(new Rect(sx, sy, sw, RowH), "Offer: " + lobbyCode + (string.IsNullOrEmpty(lobbyHost) ? "" : " (from " + lobbyHost + ")"), _stySmall);
                else if (busy)
                    GUI.Label(new Rect(sx, sy, sw, RowH), "Leave current room/match before creating a lobby.", _stySmall);
                else
                    GUI.Label(new Rect(sx, sy, sw, RowH), "Region locked. Submit/Forfeit need text — use Discord.", _stySmall);
            }
            else
            {
                GUI.Label(new Rect(sx, sy, sw, BtnH), "Syncing region picker…", _styBody);
                sy += 38f;
                GUI.Label(new Rect(sx, sy, sw, RowH), "Just a moment — fetching the set state from the bot.", _stySmall);
            }

            // As in the account card, y advances by the precomputed height and not by sy.
            y += GetSubCardHeight(contentH);
            return y;
        }

        /// <summary>
        /// Set page: the SET card followed by the set chat card.
        /// </summary>
        private float DrawSetPageCard(float x, float y, float w)
        {
            // DrawActivityCard returns y unchanged outside a match, so then only the chat card is
            // drawn at the original y.
            y = DrawActivityCard(x, y, w);
            y = DrawSetChatCard(x, y, w);
            return y;
        }

        private void EnsureChatStyle()
        {
            // One-time clone: wraps words across lines (role-colored spans) without forcing newlines.
            if (_styChat != null) return;
            // The style is cloned once from _stySmall, falling back to a blank style. Word wrap
            // and rich text are then forced on by writing GUIStyle's private backing fields
            // through reflection; if a field is missing, the public property's setter is used
            // instead.
            try
            {
                _styChat = _stySmall != null ? new GUIStyle(_stySmall) : new GUIStyle();
                _styChat.fontSize = KeybindPanel.SmallFont;        // chat text gets its own size (see SmallFont).
                _styChat.alignment = TextAnchor.UpperLeft;
                var T = typeof(GUIStyle);
                var fWrap = T.GetField("m_WordWrap", BindingFlags.Instance | BindingFlags.NonPublic);
                if (fWrap != null) fWrap.SetValue(_styChat, true);
                else { var setWw = T.GetProperty("wordWrap")?.GetSetMethod(true); setWw?.Invoke(_styChat, new object[] { true }); }
                var fRt = T.GetField("m_RichText", BindingFlags.Instance | BindingFlags.NonPublic);
                if (fRt != null) fRt.SetValue(_styChat, true);
                else { var setRt = T.GetProperty("richText")?.GetSetMethod(true); setRt?.Invoke(_styChat, new object[] { true }); }
            }
            catch { if (_styChat == null) _styChat = new GUIStyle(); }
            // The flag is set on every path that reaches this point, including the exception
            // fallback.
            s_chatWordWrapDone = true;
        }

        /// <summary>
        /// Soft-wrap for quick chat: breaks text at the given pixel width (measured with the style)
        /// while keeping '\n' as hard breaks. Words wider than the column are broken by character.
        /// </summary>
        private static string WrapForChatWidth(GUIStyle style, string plain, float width)
        {
            // With empty text, no style, or a width of 1 pixel or less, the input is returned
            // unwrapped; null comes back as an empty string.
            if (string.IsNullOrEmpty(plain) || style == null || width <= 1f) return plain ?? "";
            string[] paras = plain.Split(new[] { '\n' });
            var outSb = new System.Text.StringBuilder();
            for (int pi = 0; pi < paras.Length; pi++)
            {
                // Each '\n' in the input is kept as a hard break, and an empty paragraph adds
                // nothing more, so blank lines survive.
                if (pi > 0) outSb.Append('\n');
                string para = paras[pi];
                if (para.Length == 0) continue;
                string[] widx = para.Split(new[] { ' ' });
                string line = "";
                for (int wi = 0; wi < widx.Length; wi++)
                {
                    string wtok = widx[wi];
                    // Greedy fill: each word is tried on the current line and kept while the
                    // measured width fits. With a column that fits "hello world" but not "hello
                    // world again", the output is "hello world\nagain". A measurement failure
                    // counts as width 0, which always fits.
                    string candidate = line.Length == 0 ? wtok : line + " " + wtok;
                    float w0;
                    try { w0 = style.CalcSize(new GUIContent(candidate)).x; } catch { w0 = 0f; }
                    // A word that does not fit moves to a new line; a word wider than the column,
                    // including one that starts an empty line, reaches the character loop below.
                    if (w0 <= width) { line = candidate; continue; }
                    if (line.Length > 0) { outSb.Append(line); outSb.Append('\n'); }
                    float w1;
                    try { w1 = style.CalcSize(new GUIContent(wtok)).x; } catch { w1 = 0f; }
                    // After the break, a word that fits alone starts the next line.
                    if (w1 <= width) { line = wtok; continue; }
                    // Rare: one "word" wider than the column; char-wrap it.
                    string cur = "";
                    for (int ci = 0; ci < wtok.Length; ci++)
                    {
                        string trynext = cur + wtok[ci];
                        float w2;
                        try { w2 = style.CalcSize(new GUIContent(trynext)).x; } catch { w2 = 0f; }
                        // The first character of a chunk is always taken, so a single glyph wider
                        // than the column still moves forward instead of looping.
                        if (w2 <= width || cur.Length == 0) { cur = trynext; continue; }
                        outSb.Append(cur);
                        outSb.Append('\n');
                        cur = "" + wtok[ci];
                    }
                    // The last partial chunk stays as the current line, so the following words can
                    // continue on it.
                    line = cur;
                }
                // The final line of each paragraph is written here, because the loop above only
                // writes lines when a break is needed.
                if (line.Length > 0) outSb.Append(line);
            }
            return outSb.ToString();
        }
    }
}
