/*
 * Draws a modal popup for one challenge with Unity IMGUI, redrawn on each call while s_chalPopupId
 * names a challenge. DrawChallengeTrophyPopup takes author and vote data from the active tab,
 * sizes a centered box, and then either hands the best-times list to DrawTrophyLeaderboardList or
 * shows a single local best-time row for a saved challenge. The tab also picks the action buttons,
 * which change shared static state (s_chalPopupId, the two rename buffers, the remove-times arm
 * flag) or send space-separated text commands through DartNet. Setting s_chalPopupId to null
 * closes the popup, and every branch that does so returns at once so nothing more is drawn for a
 * closed popup. TryPublishLocalChallenge uploads a copy of a saved challenge once per content
 * signature, and the small helpers at the end keep card-collapse flags and foldout states in
 * static tables.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Dart.Runtime
{
    internal sealed partial class KeybindPanel : MonoBehaviour
    {
        private static string s_chalRenamePubId;
        /// <summary>
        /// Draws the popup for s_chalPopupId; all layout is recomputed from the screen size on
        /// every call, and any action that closes the popup clears that id and returns early.
        /// </summary>
        private void DrawChallengeTrophyPopup()
        {
            EnsureChalTabLoaded();
            var ch = DartChallenges.FindById(s_chalPopupId);
            // A stale id, for example a challenge deleted since the popup opened, closes the popup
            // instead of drawing an empty box.
            if (ch == null) { s_chalPopupId = null; return; }
            if (s_chalRenamePubActive && s_chalRenamePubId != ch.Id) { s_chalRenamePubActive = false; s_chalRenamePubBuf = ""; }

            // Only Saved is local; Curated and UserCreated count as browsing and get the author
            // line, the server leaderboard and the ghost controls.
            bool browsing = s_chalTab != ChalTab.Saved;
            string author = "";
            string authorUid = "";
            int likeCount = 0, dislikeCount = 0, attempts = 0;
            bool curated = s_chalTab == ChalTab.Curated;
            if (browsing)
            {
                if (s_chalTab == ChalTab.Curated)
                {
                    // Curated entries supply only the author, so likes, dislikes and attempts stay
                    // zero and the curated line reads "+0 liked / -0 disliked".
                    var entry = DartCuratedChallenges.Instance != null ? DartCuratedChallenges.Instance.FindById(ch.Id) : null;
                    if (entry != null) { author = entry.AuthorName; authorUid = entry.AuthorUserId; }
                }
                else
                {
                    var entry = DartUserChallenges.Instance != null ? DartUserChallenges.Instance.FindById(ch.Id) : null;
                    if (entry != null)
                    {
                        author = entry.AuthorName; authorUid = entry.AuthorUserId;
                        likeCount = entry.Likes; dislikeCount = entry.Dislikes; attempts = entry.Attempts;
                    }
                }
            }

            string linkedUserId = DartNet.Instance != null ? DartNet.Instance.LinkedUserId : "";
            bool canManage = DartMaintainer.IsOwner;
            // Both ids must be non-empty, so two missing ids are never taken as a match and never
            // show the owner buttons.
            bool isOwn = !string.IsNullOrEmpty(authorUid) && !string.IsNullOrEmpty(linkedUserId) && authorUid == linkedUserId;

            // Height budget; with C for CardTitleH, a saved challenge needs 46+10+2C+12+14+3C+2 =
            // 84+5C, while a browsed one needs 122+SkinExtraRowH+RowH+11C.
            float extraHeadH = s_chalTab == ChalTab.Saved ? CardTitleH * 3f + 2f : 40f;
            float headerExtra = browsing ? SkinExtraRowH : 0f;
            float listH = browsing ? CardTitleH * 11f : CardTitleH * 2f;
            float metaExtra = browsing ? RowH : 0f;
            float boxH = 46f + headerExtra + 10f + listH + metaExtra + 12f + 14f + extraHeadH;
            // The box is capped at 85% of the screen height, and any excess is taken out of the
            // list, which never drops below four rows; e.g. boxH 700 on a 720-high screen gives a
            // cap of 612, and the list shrinks by 88.
            float scrH = Screen.height * 0.85f;
            float scrCap = Mathf.Min(boxH, scrH);

            float overflow = boxH - scrCap;
            if (overflow > 0f) listH = Mathf.Max(4f * CardTitleH, listH - overflow);
            var box = new Rect((Screen.width - 620f) * 0.5f, (Screen.height - scrCap) * 0.5f, 620f, scrCap);
            // The veil dims the whole screen behind the box and is used again at the end to detect
            // clicks outside the box.
            var veil = new Rect(0, 0, Screen.width, Screen.height);
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(veil, Texture2D.whiteTexture);
            GUI.color = new Color(0.09f, 0.10f, 0.13f, 0.98f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = Color.white;

            var head = new GUIStyle(_stySection) { fontSize = 20 };
            // A leading star marks curated challenges.
            GUI.Label(new Rect(box.x + 14f, box.y + 10f, box.width - 28f, SkinExtraRowH), (curated ? "★ " : "") + ch.Name, head);
            // cy is the running vertical cursor; each optional row advances it so the leaderboard
            // header sits below whatever was drawn.
            float cy = box.y + 10f + QueueBtnH;
            if (browsing)
            {
                var uploaderLine = new GUIStyle(_stySmall) { fontSize = 14 };
                uploaderLine.normal.textColor = new Color(1f, 1f, 1f, 0.75f);
                string who = "by " + (string.IsNullOrEmpty(author) ? "unknown" : author);
                // The attempts count is added only when it is above zero.
                string votes = "     +" + likeCount + " liked / -" + dislikeCount + " disliked" + (attempts > 0 ? "     " + attempts + " attempts" : "");
                GUI.Label(new Rect(box.x + 14f, cy, box.width - 28f, 22f), who + votes, uploaderLine);
                cy += SkinExtraRowH;
            }

            // Local best time in milliseconds; it is read here but used only by the saved-tab row,
            // where a value of zero or less shows "--:--".
            long mine = DartChallenges.GetPbMs(ch.Id);
            float listTop = cy + 4f;
            var th = new GUIStyle(_stySmall) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            th.normal.textColor = new Color(1f, 1f, 1f, 0.55f);
            GUI.Label(new Rect(box.x + 22f, listTop, 100f, CardTitleH), "RANK", th);
            GUI.Label(new Rect(box.x + 110f, listTop, box.width - 240f, CardTitleH), "PLAYER", th);
            var thR = new GUIStyle(th) { alignment = TextAnchor.MiddleRight };
            GUI.Label(new Rect(box.xMax - 120f, listTop, 100f, CardTitleH), "TIME", thR);

            float listStartY = listTop + CardTitleH;
            // The list area excludes its header row, so the scrolling region is listH minus one
            // CardTitleH.
            float rowH2 = listH - CardTitleH;
            var listRect = new Rect(box.x + 8f, listStartY, box.width - 16f, rowH2);
            if (browsing)
            {
                DrawTrophyLeaderboardList(ch.Id, listRect, CardTitleH);
                // The ghost controls are laid out right to left from 14px inside the right edge:
                // with both buttons, Clear sits at xMax-84 and "My PB ghost" at xMax-210, and gx
                // ends at xMax-216.
                float gy = listRect.yMax + 6f;
                bool hasOwnGhost = false;
                // A failure here counts as no local ghost, which hides the PB-ghost button.
                try { hasOwnGhost = DartGhost.HasLocalPb(ch.Id); } catch { }
                float gx = box.xMax - 14f;
                if (DartGhost.HasSelection(ch.Id))
                {
                    const float clearW = 70f;
                    gx -= clearW;
                    if (TintedButton(new Rect(gx, gy, clearW, CardTitleH), "Clear", false, "chal_ghost_clear"))
                        DartGhost.ClearSelection();
                    gx -= 6f;
                }
                if (hasOwnGhost)
                {
                    bool mineSel = DartGhost.IsSelected(ch.Id, "me");
                    const float mineW = 120f;
                    gx -= mineW;
                    if (TintedButton(new Rect(gx, gy, mineW, CardTitleH), mineSel ? "My PB ghost: ON" : "My PB ghost", mineSel, "chal_ghost_mine"))
                        DartGhost.ToggleMyPbGhost(ch.Id);
                    gx -= 6f;
                }
                // The status text from DartGhost comes first; only when it is empty is a hint
                // chosen, preferring server ghosts over the player's own PB.
                string hint = null;
                try { hint = DartGhost.StatusText(ch.Id); } catch { }
                if (string.IsNullOrEmpty(hint))
                {
                    bool anyGhost = false;
                    try
                    {
                        var entries = DartChallengeLeaderboard.Instance != null ? DartChallengeLeaderboard.Instance.GetEntries(ch.Id) : null;
                        if (entries != null)
                            for (int gi = 0; gi < entries.Count; gi++)
                                if (entries[gi].HasGhost) { anyGhost = true; break; }
                    }
                    catch { }
                    hint = anyGhost ? "Ghost: click a time marked \"ghost\" to race that run"
                        : (hasOwnGhost ? "Ghost: race your own PB"
                        : "Ghost: no recordings yet — finish a run to upload yours");
                }
                var hintStyle = new GUIStyle(_stySmall) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                hintStyle.normal.textColor = new Color(0.55f, 0.92f, 1f, 0.85f);
                // The hint fills whatever width the ghost buttons leave, but is never narrower
                // than 60px.
                GUI.Label(new Rect(box.x + 14f, gy, Mathf.Max(60f, gx - (box.x + 14f)), SkinExtraRowH), hint, hintStyle);
            }
            else
            {
                var firstRect = new Rect(listRect.x + 4f, listRect.y + 2f, listRect.width - 8f, CardTitleH);
                // Drawn only on Repaint, so the highlight is painted once and not again on layout
                // or input events.
                if (Event.current.type == EventType.Repaint)
                {
                    GUI.color = new Color(0.2f, 0.85f, 0.35f, 0.3f);
                    GUI.DrawTexture(firstRect, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
                var trS = new GUIStyle(_stySmall) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
                trS.normal.textColor = Color.white;
                var trSR = new GUIStyle(trS) { alignment = TextAnchor.MiddleRight };
                string firstMs = mine > 0 ? DartChallenges.FormatMs(mine) : "--:--";
                // The saved tab has no server board, so it shows one "1ST / YOU" row with the
                // local best time.
                GUI.Label(new Rect(firstRect.x + 12f, firstRect.y, 100f, CardTitleH), "1ST", trS);
                GUI.Label(new Rect(firstRect.x + 100f, firstRect.y, firstRect.width - 220f, CardTitleH), "YOU", trS);
                GUI.Label(new Rect(firstRect.xMax - 120f, firstRect.y, 110f, CardTitleH), firstMs, trSR);
            }

            // Action buttons sit on a row 40px above the bottom edge; Publish on the saved tab
            // goes on a second row above it.
            float actY = box.yMax - 40f;
            float actX = box.x + 14f;

            // The inline rename editor replaces every tab's buttons, either when a local rename
            // targets this challenge or when a published rename is active for this challenge.
            if (s_chalRenameId == ch.Id || s_chalRenamePubActive)
            {
                var tr = new Rect(actX, actY, 220f, SkinExtraRowH);
                string editBuf = s_chalRenamePubActive ? (s_chalRenamePubBuf ?? "") : (s_chalRenameBuf ?? "");
                var nv = GUI.TextField(tr, editBuf);
                // Input is cut to TitleFont characters on every keystroke.
                if (nv != null && nv.Length > TitleFont) nv = nv.Substring(0, TitleFont);
                // The edited text goes back to whichever buffer is active, so the local and
                // published renames never share text.
                if (s_chalRenamePubActive) s_chalRenamePubBuf = nv; else s_chalRenameBuf = nv;
                actX += 228f;
                if (TintedButton(new Rect(actX, actY, 70f, SkinExtraRowH), "OK", false, "chal_rename_ok"))
                {
                    if (s_chalRenamePubActive)
                    {
                        // A published name is trimmed, and its spaces become underscores so it
                        // stays one token in the space-separated command; an empty name is not
                        // sent, but the editor still closes.
                        string newName = (s_chalRenamePubBuf ?? "").Trim();
                        if (newName.Length > 0 && DartNet.Instance != null)
                        {
                            try { DartNet.Instance.Send("USER_CHAL_RENAME id=" + ch.Id + " name=" + newName.Replace(' ', '_')); }
                            catch (Exception ex) { Debug.LogWarning("[Challenges] rename send: " + ex.Message); }
                        }
                        s_chalRenamePubActive = false; s_chalRenamePubBuf = "";
                    }
                    else { DartChallenges.Rename(ch.Id, s_chalRenameBuf); s_chalRenameId = null; s_chalRenameBuf = ""; }
                }
                actX += 76f;
                if (TintedButton(new Rect(actX, actY, 70f, SkinExtraRowH), "Cancel", false, "chal_rename_cx"))
                {
                    // Cancel clears both rename states because either one may be the one showing.
                    s_chalRenameId = null; s_chalRenameBuf = "";
                    s_chalRenamePubActive = false; s_chalRenamePubBuf = "";
                }
            }
            else if (s_chalTab == ChalTab.Saved)
            {
                var chalCheck = DartUserChallenges.Instance;
                // The quota counts as full only once the server has reported it; an unknown quota
                // never blocks publishing.
                bool quotaFull = chalCheck != null && chalCheck.QuotaKnown && chalCheck.QuotaUsed >= chalCheck.QuotaMax;
                bool pbCovered = DartChallenges.GetPbMs(ch.Id) > 0L;
                bool linked = DartNet.Instance != null && DartNet.Instance.IsLinked;
                bool alreadyPublished = DartChallenges.IsSignaturePublished(DartChallenges.ContentSignature(ch));
                // The label shows the first reason in this order: no personal best, already
                // uploaded, quota full, not linked; the button below is enabled only when none
                // applies.
                string publishLabel = !pbCovered ? "Complete challenge to upload"
                                        : alreadyPublished ? "Already uploaded"
                                        : quotaFull ? "Publish (quota " + chalCheck.QuotaUsed + "/" + chalCheck.QuotaMax + " full)"
                                        : !linked ? "Link Discord to publish"
                                        : "Publish to User Created";

                float row1Y = actY - SkinExtraRowH - 8f;
                // GUI.enabled greys out and blocks the Publish button; it is set back to the
                // caller's value on both paths so the buttons after it stay as they were.
                bool prevEnabled = GUI.enabled;
                GUI.enabled = prevEnabled && pbCovered && linked && !quotaFull && !alreadyPublished;
                // The && means TryPublishLocalChallenge runs only on a click, and a successful
                // publish closes the popup, switches to the User Created tab and asks for a fresh
                // list.
                if (TintedButton(new Rect(actX, row1Y, box.xMax - 14 - actX, SkinExtraRowH), publishLabel, false, "chal_publish")
                    && TryPublishLocalChallenge(ch))
                {
                    s_chalPopupId = null;
                    SetChalTab(ChalTab.UserCreated);
                    var userChal = DartUserChallenges.Instance;
                    if (userChal != null) userChal.RequestRefresh();
                    GUI.enabled = prevEnabled;
                    return;
                }
                GUI.enabled = prevEnabled;

                if (TintedButton(new Rect(actX, actY, 90f, SkinExtraRowH), "Edit", false, "chal_edit"))
                {
                    var r = DartChallengeRun.Instance;
                    // The popup closes even when no run instance exists, so Edit may do nothing
                    // visible but close.
                    if (r != null) r.BeginEditSaved(ch.Id);
                    s_chalPopupId = null;
                    return;
                }
                actX += 96f;
                if (TintedButton(new Rect(actX, actY, 90f, SkinExtraRowH), "Rename", false, "chal_rename"))
                {
                    s_chalRenameId = ch.Id;
                    s_chalRenameBuf = ch.Name;
                }
                actX += 96f;
                if (TintedButton(new Rect(actX, actY, 90f, SkinExtraRowH), "Delete", false, "chal_delete"))
                {
                    // Delete acts at once and returns so no further buttons are drawn for a
                    // challenge that is already gone.
                    DartChallenges.Delete(ch.Id);
                    s_chalPopupId = null;
                    return;
                }
                if (TintedButton(new Rect(box.xMax - 14 - 90f, actY, 90f, SkinExtraRowH), "Close", false, "chal_close")) s_chalPopupId = null;
            }
            else if (s_chalTab == ChalTab.UserCreated)
            {
                if (TintedButton(new Rect(actX, actY, 90f, SkinExtraRowH), "Play", false, "chal_play"))
                {
                    var r = DartChallengeRun.Instance;
                    // The popup closes only when a run actually starts; without a run instance it
                    // stays open.
                    if (r != null) { r.BeginAttempt(ch.Id); s_chalPopupId = null; return; }
                }
                actX += 96f;
                if (isOwn)
                {
                    if (TintedButton(new Rect(actX, actY, 100f, SkinExtraRowH), "Rename", false, "chal_rename_pub"))
                    {
                        s_chalRenamePubActive = true;
                        s_chalRenamePubId = ch.Id;
                        s_chalRenamePubBuf = ch.Name;
                    }
                    actX += 106f;
                    // Un-share sends the command and closes at once without waiting for a server
                    // reply.
                    if (TintedButton(new Rect(actX, actY, 100f, SkinExtraRowH), "Un-share", false, "chal_unshare"))
                    {
                        if (DartNet.Instance != null)
                        {
                            try { DartNet.Instance.Send("USER_CHAL_UNSHARE id=" + ch.Id); }
                            catch (Exception ex) { Debug.LogWarning("[Challenges] unshare send: " + ex.Message); }
                        }
                        s_chalPopupId = null;
                        return;
                    }
                    actX += 106f;
                }
                if (canManage)
                {
                    // Promotion is shown only to maintainers, after any owner buttons, so the
                    // button moves left when the viewer is not the author.
                    if (TintedButton(new Rect(actX, actY, 130f, SkinExtraRowH), "Promote to Curated", false, "chal_promote"))
                    {
                        if (DartNet.Instance != null)
                        {
                            try { DartNet.Instance.Send("CHAL_PROMOTE id=" + ch.Id); }
                            catch (Exception ex) { Debug.LogWarning("[Challenges] promote send: " + ex.Message); }
                        }
                        s_chalPopupId = null;
                        return;
                    }
                }
                if (TintedButton(new Rect(box.xMax - 14 - 90f, actY, 90f, SkinExtraRowH), "Close", false, "chal_close")) s_chalPopupId = null;
            }
            else if (s_chalTab == ChalTab.Curated)
            {
                if (TintedButton(new Rect(actX, actY, 90f, SkinExtraRowH), "Play", false, "chal_play"))
                {
                    var r = DartChallengeRun.Instance;
                    if (r != null) { r.BeginAttempt(ch.Id); s_chalPopupId = null; return; }
                }
                actX += 96f;
                if (canManage)
                {
                    if (TintedButton(new Rect(actX, actY, 110f, SkinExtraRowH), "Unpromote", false, "chal_unpromote"))
                    {
                        if (DartNet.Instance != null)
                        {
                            try { DartNet.Instance.Send("CHAL_UNPROMOTE id=" + ch.Id); }
                            catch (Exception ex) { Debug.LogWarning("[Challenges] unpromote send: " + ex.Message); }
                        }
                        s_chalPopupId = null;
                        return;
                    }
                    actX += 116f;
                    var prevBg = GUI.backgroundColor;
                    // Remove Times is a toggle: while armed it is tinted red and labelled
                    // "Removing…", and DrawTrophyLeaderboardList turns row clicks into removals.
                    if (s_chalRemoveTimesArmed) GUI.backgroundColor = new Color(0.75f, 0.22f, 0.22f, 1f);
                    string rmLabel = s_chalRemoveTimesArmed ? "Removing…" : "Remove Times";
                    if (TintedButton(new Rect(actX, actY, 130f, SkinExtraRowH), rmLabel, s_chalRemoveTimesArmed, "chal_rem_times"))
                        s_chalRemoveTimesArmed = !s_chalRemoveTimesArmed;
                    // The old background colour is restored so the Close button is not tinted.
                    GUI.backgroundColor = prevBg;
                }
                if (TintedButton(new Rect(box.xMax - 14 - 90f, actY, 90f, SkinExtraRowH), "Close", false, "chal_close")) s_chalPopupId = null;
            }

            // Runs after all buttons, so clicks inside the box have already been handled and only
            // outside clicks reach here.
            Event e2 = Event.current;
            if (e2.type == EventType.MouseDown && !box.Contains(e2.mousePosition))
            {
                // A click outside the screen-sized veil is ignored; a click on the veil closes the
                // popup and is consumed so nothing underneath reacts.
                if (!veil.Contains(e2.mousePosition)) return;
                s_chalPopupId = null;
                e2.Use();
            }
        }

        /// <summary>
        /// Draws the server leaderboard for challengeId inside listRect, with its own scrolling and
        /// clipping in rows rowH tall; a left click on a row toggles that run's ghost or, in remove
        /// mode, deletes that time.
        /// </summary>
        private void DrawTrophyLeaderboardList(string challengeId, Rect listRect, float rowH)
        {
            List<DartChallengeLeaderboard.Entry> entries = null;
            try
            {
                var lb = DartChallengeLeaderboard.Instance;
                if (lb != null)
                {
                    lb.EnsureFetched(challengeId);
                    entries = lb.GetEntries(challengeId);
                }
            }
            catch { }

            // On the first frame for a new challenge the scroll and the remove-times arm flag are
            // reset; the jump to the player's row happens only in that frame and uses whatever
            // entries exist then.
            if (s_trophyLbLastId != challengeId)
            {
                s_trophyLbLastId = challengeId;
                s_trophyLbScroll = Vector2.zero;
                s_chalRemoveTimesArmed = false;
                if (entries != null)
                {
                    int yourIndex = -1;
                    for (int i = 0; i < entries.Count; i++) if (entries[i].IsYou) { yourIndex = i; break; }
                    if (yourIndex >= 0)
                    {
                        // Puts the player's row about 40% down the list; e.g. index 20, rowH 30
                        // and a 300px list give 600-120 = 480, and rows near the top clamp to 0.
                        float target = yourIndex * rowH - listRect.height * 0.4f;
                        s_trophyLbScroll.y = Mathf.Max(0f, target);
                    }
                }
            }

            var e = Event.current;
            if (e != null && e.type == EventType.Repaint)
            {
                GUI.color = new Color(0, 0, 0, 0.35f);
                GUI.DrawTexture(listRect, Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // Null and empty lists look the same, so a board with no times also reads "Fetching
            // leaderboard…".
            if (entries == null || entries.Count == 0)
            {
                var emptyStyle = new GUIStyle(_stySmall) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
                emptyStyle.normal.textColor = new Color(1f, 1f, 1f, 0.55f);
                GUI.Label(listRect, "Fetching leaderboard…", emptyStyle);
                return;
            }

            // Content height includes 2px padding above and below; e.g. 30 rows of 30px give 904,
            // and a 300px list can scroll 604.
            float contentH = entries.Count * rowH + 4f;
            float maxScrollY = Mathf.Max(0f, contentH - listRect.height);
            // The wheel moves 18px per delta unit, only while the pointer is over the list, and
            // the event is consumed so nothing behind the popup scrolls.
            if (e != null && e.type == EventType.ScrollWheel && listRect.Contains(e.mousePosition))
            {
                s_trophyLbScroll.y = Mathf.Clamp(s_trophyLbScroll.y + e.delta.y * 18f, 0f, maxScrollY);
                e.Use();
            }
            // Clamped every frame because the entry count or the list height can shrink between
            // frames.
            s_trophyLbScroll.y = Mathf.Clamp(s_trophyLbScroll.y, 0f, maxScrollY);

            // The group clips rows to the list and makes positions relative to it, which is why
            // rows start at x=4 and hover tests use group-local mouse positions.
            GUI.BeginGroup(listRect, GUIContent.none, GUIStyle.none);
            var rkStyle = new GUIStyle(_stySmall) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
            rkStyle.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
            var nmStyle = new GUIStyle(rkStyle) { alignment = TextAnchor.MiddleRight };
            var youS = new GUIStyle(rkStyle); youS.normal.textColor = Color.white;
            var youR = new GUIStyle(youS) { alignment = TextAnchor.MiddleRight };

            // Remove mode needs the armed flag, maintainer rights and the Curated tab together, so
            // a flag left armed does nothing elsewhere.
            bool removeMode = s_chalRemoveTimesArmed && DartMaintainer.IsOwner && s_chalTab == ChalTab.Curated;
            string removeUserId = null;
            var trophyBadgeStyle = new GUIStyle(rkStyle) { fontSize = 11, alignment = TextAnchor.MiddleRight };

            // yw is the top of the current row relative to the list, starting 2px below the top
            // and shifted up by the scroll amount.
            float yw = -s_trophyLbScroll.y + 2f;
            for (int i = 0; i < entries.Count; i++)
            {
                var ent = entries[i];
                // Rows wholly above the view are skipped and the loop stops at the first row
                // starting below it, so only visible rows are drawn and take clicks.
                if (yw + rowH < 0f) { yw += rowH; continue; }
                if (yw > listRect.height) break;

                var rowR = new Rect(4f, yw, listRect.width - 8f, rowH);
                bool hover = rowR.Contains(e.mousePosition);
                bool removeHover = removeMode && hover;
                bool selected = ent.HasGhost && DartGhost.IsSelected(challengeId, ent.UserId);
                bool ghostHover = !removeMode && ent.HasGhost && hover;
                // Only one highlight is painted per row, in this order: removal hover red,
                // selected ghost blue, ghost hover faint white, then the player's own row green.
                if (e.type == EventType.Repaint)
                {
                    if (removeHover)
                    {
                        GUI.color = new Color(0.85f, 0.2f, 0.2f, 0.45f);
                        GUI.DrawTexture(rowR, Texture2D.whiteTexture);
                        GUI.color = Color.white;
                    }
                    else if (selected)
                    {
                        GUI.color = new Color(0.3f, 0.8f, 1f, 0.32f);
                        GUI.DrawTexture(rowR, Texture2D.whiteTexture);
                        GUI.color = Color.white;
                    }
                    else if (ghostHover)
                    {
                        GUI.color = new Color(1f, 1f, 1f, 0.10f);
                        GUI.DrawTexture(rowR, Texture2D.whiteTexture);
                        GUI.color = Color.white;
                    }
                    else if (ent.IsYou)
                    {
                        GUI.color = new Color(0.2f, 0.85f, 0.35f, 0.28f);
                        GUI.DrawTexture(rowR, Texture2D.whiteTexture);
                        GUI.color = Color.white;
                    }
                }

                string rk = DartChallengeRun.RankLabel(ent.Rank);
                string nm = string.IsNullOrEmpty(ent.Name) ? "?" : ent.Name;
                string ms = DartChallenges.FormatMs(ent.Ms);
                // The player's row and a selected ghost row use the brighter white text.
                var rkS = (ent.IsYou || selected) ? youS : rkStyle;
                var tmS = (ent.IsYou || selected) ? youR : nmStyle;
                GUI.Label(new Rect(rowR.x + 8f, yw, 88f, rowH), rk, rkS);
                GUI.Label(new Rect(rowR.x + 96f, yw, rowR.width - 96f - 122f, rowH), nm, rkS);
                GUI.Label(new Rect(rowR.xMax - 118f, yw, 112f, rowH), ms, tmS);
                if (ent.HasGhost)
                {
                    trophyBadgeStyle.normal.textColor = selected
                        ? new Color(0.55f, 0.92f, 1f, 1f)
                        : new Color(0.55f, 0.92f, 1f, 0.6f);
                    // The ghost badge sits just left of the time column and reads "GHOST ON" when
                    // that run is the selected ghost.
                    GUI.Label(new Rect(rowR.xMax - 118f - 78f, yw, 70f, rowH), selected ? "GHOST ON" : "ghost", trophyBadgeStyle);
                }

                // Only the left button acts; a removal is only recorded here, so the list is not
                // changed while the loop walks it.
                if (e.type == EventType.MouseDown && e.button == 0 && hover)
                {
                    if (removeMode)
                    {
                        removeUserId = ent.UserId;
                        e.Use();
                    }
                    else if (ent.HasGhost)
                    {
                        DartGhost.ToggleServerGhost(challengeId, ent.UserId, nm, ent.Ms);
                        e.Use();
                    }
                }
                yw += rowH;
            }
            // After the loop the removal command is sent, and the matching entry is dropped from
            // the local cache at once so the row vanishes before any refetch; at most one entry is
            // removed, searching from the end.
            if (!string.IsNullOrEmpty(removeUserId))
            {
                if (DartNet.Instance != null)
                {
                    try { DartNet.Instance.Send("CHAL_RUN_REMOVE id=" + challengeId + " userId=" + removeUserId); }
                    catch (Exception ex) { Debug.LogWarning("[Challenges] run-remove send: " + ex.Message); }
                }
                try
                {
                    var lb = DartChallengeLeaderboard.Instance;
                    if (lb != null)
                    {
                        var en = lb.GetEntries(challengeId);
                        if (en != null)
                            for (int ri = en.Count - 1; ri >= 0; ri--)
                                if (en[ri].UserId == removeUserId) { en.RemoveAt(ri); break; }
                    }
                }
                catch { }
            }

            GUI.EndGroup();

            // The scrollbar appears only when the content is more than half a pixel taller than
            // the list, which also keeps the division by maxScrollY below from using zero.
            if (maxScrollY > 0.5f)
            {
                float barW = 5f;
                var barRect = new Rect(listRect.xMax - barW - 2f, listRect.y + 2f, barW, listRect.height - 4f);
                if (e != null && e.type == EventType.Repaint)
                {
                    GUI.color = new Color(1, 1, 1, 0.1f);
                    GUI.DrawTexture(barRect, Texture2D.whiteTexture);
                }
                // The thumb is sized to the visible fraction, but never below CardTitleH; e.g. a
                // 296px track, a 300px list and 904px of content give about 98px, and at scroll
                // 302 of 604 the thumb sits about 99px down.
                float barH = Mathf.Max(CardTitleH, barRect.height * (listRect.height / contentH));
                float barY = barRect.y + (s_trophyLbScroll.y / maxScrollY) * (barRect.height - barH);
                if (e != null && e.type == EventType.Repaint)
                {
                    GUI.color = new Color(1, 1, 1, 0.55f);
                    GUI.DrawTexture(new Rect(barRect.x, barY, barW, barH), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
            }
        }

        /// <summary>
        /// Uploads a copy of a saved challenge and returns true only once the packet is handed to
        /// Send; the local challenge is not changed, and the copy gets a fresh id and the current
        /// creation time.
        /// </summary>
        private static bool TryPublishLocalChallenge(DartChallenges.Challenge ch)
        {
            if (ch == null) return false;
            if (DartNet.Instance == null || !DartNet.Instance.IsLinked)
            {
                Debug.LogWarning("[Challenges] publish refused: not linked");
                return false;
            }
            // The signature is built from the challenge content, so an identical challenge saved
            // under another id is still refused.
            string sig = DartChallenges.ContentSignature(ch);
            if (DartChallenges.IsSignaturePublished(sig))
            {
                Debug.Log("[Challenges] publish skipped: identical challenge already uploaded");
                return false;
            }
            // Creation time in milliseconds since the Unix epoch, in UTC.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            var pub = new DartChallenges.Challenge
            {
                Id = Guid.NewGuid().ToString("N"),
                MapKey = ch.MapKey,
                Name = ch.Name,
                CreatedAtMs = now,
                EndMin = ch.EndMin,
                EndMax = ch.EndMax,
                Savestate = ch.Savestate,
                AllowItems = ch.AllowItems,
                KillZones = ch.KillZones,
            };
            string b64;
            try { b64 = DartChallenges.EncodeToBase64(pub); }
            catch (Exception ex) { Debug.LogWarning("[Challenges] encode: " + ex.Message); return false; }
            if (string.IsNullOrEmpty(b64)) return false;
            // Fields are space-separated key=value tokens, so map and name spaces become
            // underscores and an empty name is sent as "Untitled".
            string pkt = "USER_CHAL_PUBLISH id=" + pub.Id
                + " map=" + (pub.MapKey ?? "").Replace(' ', '_')
                + " name=" + (string.IsNullOrEmpty(pub.Name) ? "Untitled" : pub.Name.Replace(' ', '_'))
                + " createdAtMs=" + pub.CreatedAtMs
                + " b64=" + b64;
            try { DartNet.Instance.Send(pkt); }
            catch (Exception ex) { Debug.LogWarning("[Challenges] publish send: " + ex.Message); return false; }
            // The signature is recorded only after a successful send, so an encode or send failure
            // can be tried again.
            DartChallenges.MarkSignaturePublished(sig);
            return true;
        }

        private static void SetCardVisible(CardId id, bool vis) { }

        /// <summary>
        /// Ids outside the flag array are ignored instead of throwing.
        /// </summary>
        private static void SetCardCollapsed(CardId id, bool collapsed)
        {
            int idx = (int)id;
            if (idx < 0 || idx >= s_cardCollapsed.Length) return;
            s_cardCollapsed[idx] = collapsed;
        }

        /// <summary>
        /// Clears the first ten collapse flags and forgets every stored foldout state, so
        /// GetFoldOpen falls back to its defaults.
        /// </summary>
        private static void ResetLayout()
        {
            for (int i = 0; i < 10; i++) s_cardCollapsed[i] = false;
            s_foldOpen.Clear();
        }

        /// <summary>
        /// Flips the caller's ref flag on a click and stores it under id, then returns the y for
        /// the next row: one RowH plus a 2px gap.
        /// </summary>
        private float DrawFoldout(float x, float y, float w, string id, string label, ref bool open)
        {
            string chev = open ? "▼" : "▶";
            if (TintedButton(new Rect(x, y, w, RowH), chev + "  " + label, false, "fold_" + id)) { open = !open; s_foldOpen[id] = open; }
            return y + RowH + 2;
        }

        /// <summary>
        /// The first lookup stores the default, so later calls return that value until DrawFoldout
        /// or ResetLayout changes it.
        /// </summary>
        private static bool GetFoldOpen(string id, bool defaultOpen)
        {
            if (s_foldOpen.TryGetValue(id, out bool v)) return v;
            s_foldOpen[id] = defaultOpen; return defaultOpen;
        }

        private Rect DrawSubCard(float x, float y, float w, float contentH, string title, CardId? id = null)
        {
            return new Rect(x, y, w, contentH);
        }
    }
}
