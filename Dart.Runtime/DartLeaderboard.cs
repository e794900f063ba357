/*
 * Fetches ranked standings over HTTP and draws them as a scrolling IMGUI table over a dimmed
 * backdrop. Open or Toggle shows the window. When the last fetch is older than the cooldown,
 * Refresh starts a coroutine that GETs the leaderboard, parses each element of the entries array
 * into an Entry and refills the shared Entries list. OnGUI reads that list, Loading and Error
 * every frame to pick the status line, and draws only the rows inside the scrolled viewport.
 * DrawRowCells lays out both the header and each row with the same fixed columns, so they line up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    /// <summary>
    /// Dart leaderboard window. Pulls top-N players from the bot's HTTP
    /// endpoint (GET /leaderboard) and renders them as a scrolling table.
    /// </summary>
    internal sealed class DartLeaderboard : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake and cleared by OnDestroy only while it still points at this component, so
        /// tearing down an older instance never wipes a newer one.
        /// </summary>
        public static DartLeaderboard Instance { get; private set; }

        public bool Visible { get; private set; }
        public bool Loading { get; private set; }
        public string Error { get; private set; } = "";
        public List<Entry> Entries { get; private set; } = new List<Entry>();

        // Last URL the client tried to fetch + raw response len. Helpful
        // for diagnosing "Loaded 0 entries" cases.
        public string LastUrl { get; private set; } = "";
        public int LastRawLen { get; private set; }
        public int LastHttpCode { get; private set; }

        // Cooldown between server hits so reopening the window repeatedly
        // doesn't hammer the bot.
        private float _lastFetchTime = -1000f;

        void Awake() { Instance = this; }
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (_texBg != null) Destroy(_texBg);
            if (_texDiv != null) Destroy(_texDiv);
            if (_texSelf != null) Destroy(_texSelf);
        }

        /// <summary>
        /// Hiding leaves any running fetch alone; showing goes through Open so the cooldown
        /// applies.
        /// </summary>
        public void Toggle()
        {
            if (Visible) { Visible = false; return; }
            Open();
        }

        public void Open()
        {
            Visible = true;
            _scrollY = 0f;
            // _lastFetchTime starts at -1000, so the first Open always fetches; reopening within
            // 10 s of the last fetch start reuses Entries. The Refresh button calls Refresh
            // directly and skips this check.
            if (Time.realtimeSinceStartup - _lastFetchTime > RefreshIntervalSec)
                Refresh();
        }

        public void Refresh()
        {
            // Only one fetch runs at a time; a call while Loading is true is dropped, not queued.
            if (Loading) return;
            StartCoroutine(FetchCoroutine());
        }

        private IEnumerator FetchCoroutine()
        {
            Loading = true;
            Error = "";
            // Stamped when the request starts, so the cooldown counts from the start and also
            // applies after a failed fetch.
            _lastFetchTime = Time.realtimeSinceStartup;
            // Uses DartNet's base URL when DartNet exists and the URL is non-empty, otherwise a
            // fixed host.
            string host = DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase)
                ? DartNet.Instance.BotHttpBase
                : "https://game-service.example";
            string url = host + "/leaderboard";
            LastUrl = url;
            using (var req = UnityWebRequest.Get(url))
            {
                // Timeout is in seconds; on expiry result is not Success and the error branch
                // runs.
                req.timeout = 8;
                yield return req.SendWebRequest();
                bool ok = (req.result == UnityWebRequest.Result.Success);
                LastHttpCode = (int)req.responseCode;
                // The body is read even on failure, so LastRawLen reflects whatever arrived.
                string body = req.downloadHandler?.text ?? "";
                LastRawLen = body.Length;
                // On failure Entries is left untouched, so the table keeps the last good list
                // under the error status.
                if (!ok) {
                    Error = "Fetch failed: " + req.error + " (HTTP " + LastHttpCode + ")";
                    Debug.LogWarning("[DartLeaderboard] " + Error + " (" + url + ")");
                } else {
                    try {
                        // The JSON shape is `{"entries":[{...},{...}]}`.
                        var entryArr = MiniJson.GetObjectArray(body, "entries");
                        // Cleared only after GetObjectArray returns, so a throw from it keeps the
                        // old list.
                        Entries.Clear();
                        for (int i = 0; i < entryArr.Count; i++) {
                            string o = entryArr[i];
                            // Missing numeric keys fall back to the default passed as the third
                            // argument, 0.
                            Entries.Add(new Entry {
                                rank = MiniJson.GetInt(o, "rank", 0),
                                name = MiniJson.GetString(o, "name"),
                                elo = MiniJson.GetInt(o, "elo", 0),
                                peak = MiniJson.GetInt(o, "peak", 0),
                                wins = MiniJson.GetInt(o, "wins", 0),
                                losses = MiniJson.GetInt(o, "losses", 0),
                                matches = MiniJson.GetInt(o, "matches", 0),
                                tier = MiniJson.GetString(o, "tier"),
                            });
                        }
                        Debug.Log("[DartLeaderboard] Loaded " + Entries.Count + " entries (" + LastRawLen + " bytes)");
                    } catch (Exception ex) {
                        Error = "Parse error: " + ex.Message;
                        Debug.LogWarning("[DartLeaderboard] " + Error + " (raw: " + body + ")");
                    }
                }
            }
            // Reset after either branch so Refresh can start again and OnGUI leaves the fetching
            // status.
            Loading = false;
        }

        // ---------------- IMGUI ----------------

        private const float WinW = 720f, WinH = 540f;
        /// <summary>
        /// Pixel offset into the list, clamped in OnGUI to 0..maxScroll; Open resets it to the top.
        /// </summary>
        private float _scrollY;
        private const float RefreshIntervalSec = 10f;

        private GUIStyle _styTitle, _styHeader, _styHeaderNum, _styRow, _styRowAlt, _styRowSelf, _styRowNum, _styRowAltNum, _styRowSelfNum;
        private Texture2D _texBg, _texDiv, _texSelf;
        private bool _resReady;

        /// <summary>
        /// A 1x1 texture of one color; Apply uploads the pixel so DrawTexture can stretch it over
        /// any rect.
        /// </summary>
        private static Texture2D Solid(Color c) {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c); t.Apply();
            return t;
        }

        private void EnsureResources()
        {
            if (_resReady) return;
            // The flag is set first; everything below runs once, on the first visible frame, and
            // the textures and styles are reused after that.
            _resReady = true;
            _texBg = Solid(new Color(0.07f, 0.07f, 0.09f, 0.97f));
            _texDiv = Solid(new Color(1f, 1f, 1f, 0.15f));
            _texSelf = Solid(new Color(0.35f, 0.7f, 0.45f, 0.18f));

            _styTitle = new GUIStyle { fontSize = 22, alignment = TextAnchor.MiddleLeft };
            _styTitle.normal.textColor = Color.white;

            _styHeader = new GUIStyle { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            _styHeader.normal.textColor = new Color(0.85f, 0.85f, 0.9f);
            // Num variants copy their base style and only switch to right alignment for numeric
            // columns.
            _styHeaderNum = new GUIStyle(_styHeader) { alignment = TextAnchor.MiddleRight };

            _styRow = new GUIStyle { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            _styRow.normal.textColor = new Color(0.92f, 0.92f, 0.95f);
            _styRowAlt = new GUIStyle { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            _styRowAlt.normal.textColor = new Color(0.78f, 0.78f, 0.82f);
            _styRowSelf = new GUIStyle { fontSize = 14, alignment = TextAnchor.MiddleLeft };
            _styRowSelf.normal.textColor = new Color(0.55f, 0.95f, 0.65f);
            _styRowNum = new GUIStyle(_styRow) { alignment = TextAnchor.MiddleRight };
            _styRowAltNum = new GUIStyle(_styRowAlt) { alignment = TextAnchor.MiddleRight };
            _styRowSelfNum = new GUIStyle(_styRowSelf) { alignment = TextAnchor.MiddleRight };
        }

        private void OnGUI()
        {
            // Nothing is drawn or consumed while hidden, so scroll events reach other GUI.
            if (!Visible) return;
            EnsureResources();

            // Centers the fixed 720x540 window; on a smaller screen x0 or y0 goes negative and the
            // window runs past the edges.
            float x0 = (Screen.width - WinW) * 0.5f;
            float y0 = (Screen.height - WinH) * 0.5f;
            Rect win = new Rect(x0, y0, WinW, WinH);

            // Backdrop dim
            Color bg = GUI.color;
            // GUI.color tints the white texture to translucent black over the whole screen;
            // restoring the saved color keeps the panel and text untinted.
            GUI.color = new Color(0, 0, 0, 0.45f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = bg;
            GUI.DrawTexture(win, _texBg);

            float pad = 14f;
            Rect inner = new Rect(win.x + pad, win.y + pad, win.width - pad * 2f, win.height - pad * 2f);
            GUI.Label(new Rect(inner.x, inner.y, inner.width - 220f, 30f), "LEADERBOARD", _styTitle);

            float btnW = 90f, btnH = 28f;
            string btnLabel = Loading ? "..." : "Refresh";
            // While Loading the label is an ellipsis and a click does nothing.
            if (GUI.Button(new Rect(inner.xMax - btnW * 2f - 8f, inner.y, btnW, btnH), btnLabel) && !Loading) Refresh();
            // Returns at once so nothing else is drawn in the frame the window closes.
            if (GUI.Button(new Rect(inner.xMax - btnW, inner.y, btnW, btnH), "Close")) { Visible = false; return; }

            float y = inner.y + 38f;
            string status;
            if (Loading) status = "Fetching from bot...";
            else if (Error.Length > 0) status = Error;
            else status = Entries.Count + " players  •  pulled from " + (DartNet.Instance != null ? DartNet.Instance.BotHost : "bot") + "/leaderboard";
            GUI.Label(new Rect(inner.x, y, inner.width, 18f), status, _styHeader);
            y += 22f;

            // Header row
            DrawRowCells(inner.x, y, "#", "Name", "Tier", "ELO", "Peak", "W / L", _styHeader, _styHeaderNum);
            y += 20f;
            GUI.DrawTexture(new Rect(inner.x, y, inner.width, 1f), _texDiv);
            y += 6f;

            // Scroll area
            float listH = inner.height - (y - inner.y) - 8f;
            // inner is 512 px tall and the list starts 86 px below its top, so listH = 512 - 86 -
            // 8 = 418, room for 19 rows of 22 px.
            Rect viewport = new Rect(inner.x, y, inner.width, listH);
            float rowH = 22f;
            float contentH = Entries.Count * rowH;
            float maxScroll = Mathf.Max(0f, contentH - listH);
            _scrollY = Mathf.Clamp(_scrollY, 0f, maxScroll);
            if (Event.current != null && Event.current.type == EventType.ScrollWheel && viewport.Contains(Event.current.mousePosition)) {
                // Each wheel unit moves 14 px, and the clamp stops at the first and last rows.
                // Use() marks the event consumed so it isn't handled again this frame.
                _scrollY = Mathf.Clamp(_scrollY + Event.current.delta.y * 14f, 0f, maxScroll);
                Event.current.Use();
            }

            // Inside the group, coordinates are relative to the viewport and drawing outside it is
            // clipped, which is why rows start at x 0.
            GUI.BeginGroup(viewport);
            int myRank = DartNet.Instance != null ? DartNet.Instance.ProfileRank : 0;
            for (int i = 0; i < Entries.Count; i++) {
                float rowY = i * rowH - _scrollY;
                // Rows wholly above the viewport are skipped; rows are in order, so the first one
                // starting below it ends the loop.
                if (rowY + rowH < 0f) continue;
                if (rowY > viewport.height) break;
                var e = Entries[i];
                // The local row is found by rank, not name; a ProfileRank of 0 or less never
                // matches.
                bool isMe = myRank > 0 && e.rank == myRank;
                GUIStyle strLeft = isMe ? _styRowSelf : (i % 2 == 0 ? _styRow : _styRowAlt);
                // The highlight is drawn before the labels so the text sits on top of it.
                if (isMe) GUI.DrawTexture(new Rect(0, rowY, viewport.width, rowH), _texSelf);
                GUIStyle strRight = isMe ? _styRowSelfNum : (i % 2 == 0 ? _styRowNum : _styRowAltNum);
                DrawRowCells(0f, rowY,
                    "#" + e.rank, e.name, e.tier, e.elo.ToString(), e.peak.ToString(), e.wins + " / " + e.losses,
                    strLeft, strRight);
            }
            GUI.EndGroup();

            // Simple scroll indicator
            if (contentH > listH) {
                // Only shown when the rows are taller than the viewport.
                float ix = inner.xMax - 4f, iy = viewport.y, ih = viewport.height;
                // With 50 entries, contentH = 1100 and maxScroll = 682; the thumb is max(20, 418 *
                // 418 / 1100) ≈ 159 px and moves across the remaining 259 px in proportion to
                // _scrollY / maxScroll.
                float thumbH = Mathf.Max(20f, listH * (listH / contentH));
                float thumbY = iy + (maxScroll > 0f ? (_scrollY / maxScroll) * (ih - thumbH) : 0f);
                GUI.DrawTexture(new Rect(ix, iy, 3f, ih), _texDiv);
                GUI.DrawTexture(new Rect(ix, thumbY, 3f, thumbH), Texture2D.whiteTexture);
            }
        }

        private void DrawRowCells(float x, float y, string c1, string c2, string c3, string c4, string c5, string c6, GUIStyle style, GUIStyle numStyle)
        {
            // Base widths in absolute px: 40+150+70+70+90 + 5 gaps*8 = 460.
            float col1 = 40f, col2 = 150f, col3 = 70f, col4 = 70f, col5 = 90f;
            float gap = 8f;
            // Name column width: whatever is left of 690px after the base widths.
            float total = col1 + col2 + col3 + col4 + col5 + 5*gap;
            // With these widths total is 460, so slack = min(305, 230) = 230: the name column is
            // 230 px and the name is cut to fit 226.
            float slack = Mathf.Min(Mathf.Max(345f - col1, 0f), 690f - total);
            // Truncate the name string to fit its column — IMGUI doesn't clip by default.
            string safe2 = TruncateToFitPx(c2, slack - 4f, style);

            // Cells run left to right: c1 in 40 px, the name in slack, c3 in col2's 150 px, c4 and
            // c5 in 70 px each and c6 in 90 px, with 8 px gaps, so a row spans 690 px from x.
            GUI.Label(new Rect(x, y, col1, 20f), c1, numStyle); x += col1 + gap;
            GUI.Label(new Rect(x, y, slack, 20f), safe2, style); x += slack + gap;
            GUI.Label(new Rect(x, y, col2, 20f), c3, style); x += col2 + gap;
            GUI.Label(new Rect(x, y, col3, 20f), c4, numStyle); x += col3 + gap;
            GUI.Label(new Rect(x, y, col4, 20f), c5, numStyle); x += col4 + gap;
            GUI.Label(new Rect(x, y, col5, 20f), c6, numStyle);
        }

        private static string TruncateToFitPx(string s, float maxWidth, GUIStyle style)
        {
            // Null comes back as an empty string; with no style or no room the text is returned
            // whole.
            if (string.IsNullOrEmpty(s) || style == null || maxWidth <= 0f) return s ?? "";
            if (style.CalcSize(new GUIContent(s)).x <= maxWidth) return s;
            // Measure the ellipsis width once.
            float ellW = style.CalcSize(new GUIContent("...")).x;
            // Linear back-off from the end — small labels mean a tight loop.
            for (int i = s.Length - 1; i > 0; i--) {
                // Prefixes are tried from the longest down, so the first that fits with the
                // ellipsis is the longest possible; each dropped character costs one measurement.
                if (style.CalcSize(new GUIContent(s.Substring(0, i))).x + ellW <= maxWidth)
                    return s.Substring(0, i) + "...";
            }
            // Reached when even a one-character prefix plus the ellipsis is too wide.
            return "...";
        }

        // ---------------- Wire format ----------------

        [Serializable]
        public class Entry
        {
            /// <summary>
            /// Fields are filled from the JSON keys of the same names in FetchCoroutine; rank is
            /// also what OnGUI compares with the local ProfileRank.
            /// </summary>
            public int rank;
            public string name = "";
            public int elo;
            public int peak;
            public int wins;
            public int losses;
            public int matches;
            public string tier = "";
        }
        [Serializable]
        private class Response { public Entry[] entries; }
    }
}
