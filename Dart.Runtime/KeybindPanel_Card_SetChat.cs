/*
 * Draws the in-match chat card, and only while DartNet reports the "match" state; otherwise it
 * returns y unchanged so the card takes no space. It lays out a header, a bordered feed built from
 * a DartSetChat snapshot, a length-capped input with a Send button, a hint line and two keybind
 * rows. It then returns y advanced by the sub-card height for the precomputed total. The draft
 * text and a focus-next-frame flag live in static fields so they survive between IMGUI passes.
 * Sending by Enter or the button clears the draft and asks for the input to be refocused on a
 * later repaint.
 */
using System;
using UnityEngine;

namespace Dart.Runtime {
    internal sealed partial class KeybindPanel {
        private float DrawSetChatCard(float x, float y, float w) {
            if (DartNet.Instance == null) return y;
            if (DartNet.Instance.QState != "match") return y;

            const float feedH = 200f;
            const float inputH = BtnH;
            const float hintH = 86.0f;
            const float bindGap = SidebarContentGap;
            // totalH is the sum of the fixed advances made to y0 below: the header row, the feed
            // plus 8, the input plus 8, and the hint gap plus 4, with hintH left for what follows
            // the hint line. Changing a step height without changing this sum misaligns the card.
            float totalH = SkinExtraRowH + feedH + 8f + inputH + 8f + bindGap + 4f + hintH;

            var card = DrawSubCard(x, y, w, totalH, "SET CHAT");
            float y0 = card.y, x0 = card.x, cw = card.width;

            string accent = AccentHex();
            string versionBadgeChat = "";
            // Any exception while reading the version leaves the badge empty, and a "?" version is
            // treated the same as no version.
            try {
                string v = DartBuildInfo.Version;
                if (!string.IsNullOrEmpty(v) && v != "?")
                    versionBadgeChat = "  <color=#FFFFFF66><size=10>v" + v + "</size></color>";
            } catch { }
            GUI.Label(new Rect(x0, y0, cw, ChatHeaderH),
                      "<b><color=#" + accent + ">SET</color> <color=#FFFFFFEE>CHAT</color></b>" + versionBadgeChat, _stySection);
            if (s_cardEdge != null)
                GUI.DrawTexture(new Rect(x0, y0 + ChatHeaderH - 1f, cw, 1f), s_cardEdge);
            y0 += SkinExtraRowH;

            var snap = DartSetChat.Snapshot();
            var feedR = new Rect(x0, y0, cw, feedH);
            if (s_cardSub != null)
                GUI.DrawTexture(feedR, s_cardSub, ScaleMode.StretchToFill, true);
            if (s_cardEdge != null) {
                GUI.DrawTexture(new Rect(feedR.x, feedR.y,          feedR.width, 1f), s_cardEdge);
                GUI.DrawTexture(new Rect(feedR.x, feedR.yMax - 1f,  feedR.width, 1f), s_cardEdge);
                GUI.DrawTexture(new Rect(feedR.x, feedR.y,          1f, feedR.height), s_cardEdge);
                GUI.DrawTexture(new Rect(feedR.xMax - 1f, feedR.y,  1f, feedR.height), s_cardEdge);
            }

            float innerX = feedR.x + ChatInnerPad;
            float innerW = feedR.width - 20f;
            // An empty snapshot shows a centred placeholder. The alignment is put back afterwards
            // because _stySmall is shared with other labels.
            if (snap.Count == 0) {
                var prevAn = _stySmall.alignment;
                _stySmall.alignment = TextAnchor.MiddleCenter;
                GUI.Label(new Rect(innerX, feedR.y + feedH * 0.5f - 10f, innerW, 20f),
                    "<color=#FFFFFF55>No messages yet — say hi or use a /command.</color>", _stySmall);
                _stySmall.alignment = prevAn;
            } else {
                EnsureChatStyle();
                var chatSty = _styChat != null ? _styChat : _stySmall;
                float bottomY = feedR.yMax - ChatInnerPad;
                float topY    = feedR.y    + ChatInnerPad;
                // Walks from the end of the snapshot and stacks rows upward from the bottom edge,
                // so the last entry sits lowest. It stops at the first row that would cross topY,
                // which drops older lines. With 20px rows and 2px gaps, usable space runs from 10
                // to 190 inside the 200px feed, so eight rows fit.
                for (int i = snap.Count - 1; i >= 0; i--) {
                    var e = snap[i];
                    string col = e.Local ? "#9ECBFFFF" : ("#" + accent);
                    string bodyCol = e.Local ? "#D8E6FFFF" : "#FFFFFFFF";
                    string who = string.IsNullOrEmpty(e.Who) ? "?" : e.Who;
                    string txt = e.Text ?? "";
                    string raw = who + ":  " + txt;
                    string wrappedStr = WrapForChatWidth(chatSty, raw, innerW);
                    string row2;
                    string whoPrefix = who + ":";
                    // Wrapping is done on the plain "who:  text" string first, and the name prefix
                    // is coloured afterwards. If the wrapped string no longer starts with "who:",
                    // the whole line takes the body colour.
                    if (wrappedStr.StartsWith(whoPrefix, StringComparison.Ordinal)) {
                        string tail = wrappedStr.Substring(whoPrefix.Length);
                        row2 = "<color=" + col + "><b>" + who + ":</b></color>" +
                               "<color=" + bodyCol + ">" + tail + "</color>";
                    } else {
                        row2 = "<color=" + bodyCol + ">" + wrappedStr + "</color>";
                    }
                    float rh;
                    // A failing height measurement falls back to 20px, the same as the minimum row
                    // height enforced below.
                    try { rh = chatSty.CalcHeight(new GUIContent(row2), innerW); }
                    catch { rh = ChatLineH; }
                    if (rh < ChatLineH) rh = ChatLineH;
                    if (bottomY - rh < topY) break;
                    bottomY -= rh;
                    GUI.Label(new Rect(innerX, bottomY, innerW, rh), row2, chatSty);
                    bottomY -= 2f;
                }
            }
            s_chatStickVer = DartSetChat.Version;

            y0 += feedH + 8f;

            const float sendW = 96f;
            const float gap = 8f;
            IMGUIFocusBridge.SetNextControlName("DartSetChatInput");
            string tfVal = GUI.TextField(new Rect(x0, y0, cw - sendW - gap, inputH), s_chatDraft ?? "");
            // The draft is capped at 500 characters on every pass, which also truncates pasted
            // text.
            if (tfVal != null && tfVal.Length > 500) tfVal = tfVal.Substring(0, 500);
            bool inputFocused = IMGUIFocusBridge.GetFocusedControlName() == "DartSetChatInput";
            ChatInputFocused = inputFocused;
            // Focus is reapplied only during Repaint, and the flag is cleared at that moment. A
            // request raised by a send therefore takes effect on a later pass, once the named
            // field has been laid out.
            if (s_chatFocusNextFrame && Event.current.type == EventType.Repaint) {
                s_chatFocusNextFrame = false;
                IMGUIFocusBridge.FocusControl("DartSetChatInput");
            }
            var ev = Event.current;
            // Enter without Shift sends non-blank text, and the key is consumed even when the text
            // is blank. Escape clears keyboard focus and ChatInputFocused.
            if (inputFocused && ev != null && ev.type == EventType.KeyDown) {
                if ((ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter) && !ev.shift) {
                    if (!string.IsNullOrWhiteSpace(tfVal)) {
                        DartSetChat.Send(tfVal);
                        tfVal = "";
                        s_chatFocusNextFrame = true;
                    }
                    ev.Use();
                } else if (ev.keyCode == KeyCode.Escape) {
                    IMGUIFocusBridge.FocusControl(null);
                    ChatInputFocused = false;
                    ev.Use();
                }
            }
            // The draft is stored after key handling, so a send by Enter clears it within the same
            // pass.
            s_chatDraft = tfVal ?? "";
            // The button sends only non-blank text, but it requests refocus even when nothing was
            // sent.
            if (TintedButton(new Rect(x0 + cw - sendW, y0, sendW, inputH), "Send", true, "btn_set_chat_send")) {
                if (!string.IsNullOrWhiteSpace(s_chatDraft)) {
                    DartSetChat.Send(s_chatDraft);
                    s_chatDraft = "";
                }
                s_chatFocusNextFrame = true;
            }
            y0 += inputH + 8f;

            GUI.Label(new Rect(x0, y0, cw, bindGap),
                "<color=#FFFFFF66>Enter sends. Lines starting with <b>/</b> are forwarded to Discord as-is.</color>", _stySmall);
            y0 += bindGap + 4f;

            float bindLabelW = 200f;
            // The key caption width is capped at 280 and shrinks on narrow cards, keeping 14px
            // clear after the 200px label.
            float bindCapW   = Mathf.Min(280f, cw - bindLabelW - 14f);
            y0 = DrawBindRow(x0, y0, bindLabelW, bindCapW, SmallFont);
            y0 = DrawBindRow(x0, y0, bindLabelW, bindCapW, 17);

            return y + GetSubCardHeight(totalH);
        }
    }
}
