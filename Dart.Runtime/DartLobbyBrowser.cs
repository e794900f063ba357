/*
 * Draws a draggable lobby-browser panel in Unity's immediate-mode GUI and runs the region hops,
 * joins, spectating and lobby creation behind its buttons. Update polls room, match and connection
 * state every frame. Twice a second it keeps a DartLobbyLive feed attached to the current region,
 * and it copies the feed's rooms into three lists whenever the feed's version changes.
 * DrawFromMenu sizes the window from those lists, sorts rows into tabs by lobby type and draws
 * them with their Join or Spectate buttons. DoJoin, LeaveThenJoin and the RoomJoinFinished event
 * share one busy slot and a generation counter, and ScanAllRegions borrows the feed while Update
 * stands aside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Photon.Realtime;
using UnityEngine;

namespace Dart.Runtime
{
    // "Lobby Browser" panel: region selector + categorised lobby list with Join/Spectate and a
    // Create section. Drag via the title bar.
    internal sealed class DartLobbyBrowser : MonoBehaviour
    {
        // One join at a time; clears after the join result or a timeout (so a dead join can't
        // disable every Join button forever).
        private const float JoinBusyTimeoutSec = 25f;
        /// <summary>
        /// Id of the room whose join is in flight, or null when no join is pending. It is both the
        /// busy flag and the marker for the row that shows "..." instead of Join.
        /// </summary>
        private string _joinBusyRoom;
        /// <summary>
        /// Unscaled time at which the pending join started, so the timeout keeps running while the
        /// game is paused or time-scaled.
        /// </summary>
        private float _joinBusySince;
        // Bumped whenever a join supersedes/aborts an older one. Lets a join whose leave-wait is
        // still pending notice it was abandoned (e.g. the user picked a different lobby) instead
        // of joining a stale destination.
        private int _joinGen;
        /// <summary>
        /// Reading this property has a side effect: once a pending join is older than
        /// JoinBusyTimeoutSec, it drops the busy slot and posts a timeout notice. Example: a join
        /// started at 100 s reads as busy until 125 s and is cleared on the first read after that,
        /// such as at 125.1 s.
        /// </summary>
        private bool JoinBusy
        {
            get
            {
                if (_joinBusyRoom == null) return false;
                if (Time.unscaledTime - _joinBusySince > JoinBusyTimeoutSec)
                {
                    _joinBusyRoom = null;
                    _regionStatus = "join timed out - try again";
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Handler for DartBridge.RoomJoinFinished, subscribed in Awake. It only reports when this
        /// panel has a join pending, so a result that arrives after the timeout has already cleared
        /// the slot leaves the status line alone.
        /// </summary>
        private void OnRoomJoinFinished(bool success, string room, string reason)
        {
            if (_joinBusyRoom == null) return;
            _joinBusyRoom = null;
            _regionStatus = success ? "joined " + Short(room) : "join failed: " + PrettyJoinError(reason);
        }
        /// <summary>
        /// Trims to 14 characters plus an ellipsis for the status line: a 17-character id keeps its
        /// first 14 characters and gains "...", and null or empty gives an empty string.
        /// </summary>
        private static string Short(string s) { return string.IsNullOrEmpty(s) ? "" : (s.Length <= 14 ? s : s.Substring(0, 14) + "..."); }
        /// <summary>
        /// Maps known join error codes to readable text. Unknown codes are shown with underscores
        /// turned into spaces, so "some_code" becomes "some code", and a null or blank code reads
        /// "unknown".
        /// </summary>
        private static string PrettyJoinError(string code)
        {
            switch ((code ?? "").Trim())
            {
                case "ErrorLobbyFull":             return "lobby is full";
                case "ErrorLobbyUnavailable":      return "lobby is gone";
                case "LobbyUnavailableCrossplay":  return "crossplay is off for this lobby";
                case "ErrorJoiningLobby":          return "could not join (closed, full or gone)";
                case "client_not_ready_for_retry": return "not connected - try again";
                case "":                           return "unknown";
                default:                           return code.Replace('_', ' ');
            }
        }

        /// <summary>
        /// Layout metrics in GUI pixels. Rows are drawn RowH tall but advance by BtnH, which leaves
        /// a 2 px gap between them; the window height calculation in DrawFromMenu steps by the same
        /// BtnH.
        /// </summary>
        private const float PanelW = 364f; private const float Pad = 8f; private const float TitleH = 26f; private const float BtnH = 26f;
        private const float RowH = 24f; private const float LblH = 20f; private const float Gap = 5f;

        /// <summary>
        /// Styles are static and built once by EnsureStyles. The alignment and text colour of
        /// s_small are changed for single labels and must be set back to UpperLeft and
        /// SmallDefaultCol after each use, as the drawing code does.
        /// </summary>
        private static GUIStyle s_lbl; private static GUIStyle s_hdr; private static GUIStyle s_title; private static GUIStyle s_small; private static GUIStyle s_btn; private static GUIStyle s_btnPrim;
        /// <summary>
        /// Panel rectangle shared by all instances and by the static ContainsScreenPoint.
        /// EnsureRect loads its position once from settings, and its size is recomputed on every
        /// draw.
        /// </summary>
        private static Rect s_rect; private static bool s_rectLoaded;
        private bool _drag; private Vector2 _dragOff;
        /// <summary>
        /// Scroll offset of the list in pixels. It is clamped on each draw to the range from 0 to
        /// the content height minus the visible height, and reset to 0 when the tab or search text
        /// changes.
        /// </summary>
        private float _scrollY;
        /// <summary>
        /// Unscaled time of the next region poll; setting it to 0 forces a poll on the next Update.
        /// </summary>
        private float _nextScan;
        private bool _inMatch;
        private bool _inRoom;          // platform/Photon room, incl. a parked/spectated one
        private bool _online;
        private bool _connected;       // IsConnected (browsing allowed)
        private bool _inPractice;       // stage loaded but no platform/Photon room
        private bool _wasInRoomOrMatch; // for clearing the scan list on return to main menu
        /// <summary>
        /// _scanning is true only while ScanAllRegions runs. _showScan stays true afterwards, so
        /// the scan lists remain on screen until the Live button, a region switch, a disconnect or
        /// leaving a room or match turns it off.
        /// </summary>
        private bool _scanning;
        private bool _showScan;
        private static Texture2D s_px;
        private static float s_lbOpenAnimStart;
        private static bool s_lbWasOpenPrev;
        /// <summary>
        /// Scratch list reused for every section. CollectTab refills it and DrawSection reads it,
        /// so each DrawSection call must directly follow the CollectTab call for the same tab.
        /// </summary>
        private readonly List<DartLobbyLive.Room> _tabRows = new List<DartLobbyLive.Room>();
        private string _curRegion = "";   // Stellar region code the last poll ran for
        /// <summary>
        /// Single status line shown after the region in the header. Join, leave, region-switch and
        /// disconnect outcomes all write here, and the latest one wins.
        /// </summary>
        private string _regionStatus = "";

        // Client-side snapshot browser; no master hop.
        private static readonly string[] TabLabels = { "Quick Match", "Ranked", "Custom Pub", "Custom Priv", "Playground", "8 Player", "Tournament", "DART Sets" };
        /// <summary>
        /// Order of the sections in the All tab. DART Sets is left out because it has its own list
        /// and is always drawn last.
        /// </summary>
        private static readonly Tab[] Sections = { Tab.Quick, Tab.Ranked, Tab.CustomPub, Tab.CustomPriv, Tab.Playground, Tab.EightP, Tab.Tournament };
        /// <summary>
        /// Current tab and search text are static, so they outlive a destroyed and recreated panel.
        /// </summary>
        private static Tab s_tab = Tab.All;
        private static string s_search = "";
        /// <summary>
        /// Live feed for the connected region; the panel owns it and detaches it in OnDestroy.
        /// </summary>
        private readonly DartLobbyLive _live = new DartLobbyLive();
        /// <summary>
        /// Feed version last copied into the three lists; -1 forces the next Update to copy again
        /// even if the version has not moved.
        /// </summary>
        private int _lastSnapVersion = -1;
        /// <summary>
        /// Live rooms as split by DartLobbyLive.Snapshot. At draw time Classify re-sorts them into
        /// tabs by lobby type, whichever of the three lists holds them.
        /// </summary>
        private readonly List<DartLobbyLive.Room> _quick = new List<DartLobbyLive.Room>();
        private readonly List<DartLobbyLive.Room> _ranked = new List<DartLobbyLive.Room>();
        private readonly List<DartLobbyLive.Room> _custom = new List<DartLobbyLive.Room>();
        private enum Tab { Quick, Ranked, CustomPub, CustomPriv, Playground, EightP, Tournament, DartSets, All }
        /// <summary>
        /// Account id that IsCustomJoinOwner compares against; only rows in the Custom Priv section
        /// are gated by it.
        /// </summary>
        private const string K_OwnerSteamId = "76561190000000000";
        /// <summary>
        /// One line per player in the local room, rebuilt on each poll while the panel is open. For
        /// example, a local host with no nickname reads "(player) (you) (host)".
        /// </summary>
        private readonly List<string> _roster = new List<string>();
        // SCAN — the live feed stays on the region you're connected to, so to populate the others
        // we hop region (brief disconnect, stay on the main menu), snapshot, and move on. The list
        // only changes while you're on the main menu, never in a match.
        private string _scanStatus = "";
        /// <summary>
        /// Scan results accumulated across regions by SnapshotAppend; they are shown instead of the
        /// live lists while _showScan is set.
        /// </summary>
        private readonly List<DartLobbyLive.Room> _scanQuick = new List<DartLobbyLive.Room>();
        private readonly List<DartLobbyLive.Room> _scanRanked = new List<DartLobbyLive.Room>();
        private readonly List<DartLobbyLive.Room> _scanCustom = new List<DartLobbyLive.Room>();
        private const float RegionConnectTimeout = 5f;  // bounded connect wait — never stall the scan
        /// <summary>
        /// Extra wait after a region reports being in the lobby, or times out, so its room list can
        /// arrive before the snapshot. Each region costs at most 5 + 0.9 s, about 35 s for all six.
        /// </summary>
        private const float RegionSettle = 0.9f;

        private static readonly Color BtnDark = new Color(0.22f, 0.22f, 0.22f, 1f);
        private static readonly Color BtnPrim = new Color(0.95f, 0.95f, 0.95f, 1f);
        private static readonly Color SmallDefaultCol = new Color(0.62f, 0.62f, 0.62f);
        /// <summary>
        /// Parallel to RegionCodes: button i shows RegionLabels[i] and switches to RegionCodes[i],
        /// so both arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] RegionLabels = { "EU", "USA", "SA", "SAF", "AUS", "ASIA" };
        private static readonly string[] RegionCodes = { "eu", "us", "sa", "za", "au", "asia" };
        private static readonly Color LiveGreen = new Color(0.3f, 0.9f, 0.4f, 1f);
        private static readonly Color LiveOrange = new Color(1f, 0.62f, 0.12f, 1f);

        /// <summary>
        /// Last instance to run Awake; OnDestroy clears it only if it still points at this
        /// instance.
        /// </summary>
        public static DartLobbyBrowser Instance { get; private set; }
        /// <summary>
        /// If hooking the event throws, join results are never reported, and a started join holds
        /// the busy slot until its timeout, a disconnect or an immediate failure.
        /// </summary>
        private void Awake() { Instance = this; try { DartBridge.RoomJoinFinished += OnRoomJoinFinished; } catch { } }
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Detaching the feed and unhooking the event stops a destroyed panel from receiving
            // callbacks.
            try { _live.Detach(); } catch { }
            try { DartBridge.RoomJoinFinished -= OnRoomJoinFinished; } catch { }
        }

        /// <summary>
        /// Built lazily on the first draw because GUI.skin is only usable inside a GUI pass; the
        /// null check on s_lbl makes it run only once.
        /// </summary>
        private static void EnsureStyles()
        {
            if (s_lbl != null) return;
            s_lbl = new GUIStyle { fontSize = 15 };
            s_lbl.normal.textColor = new Color(0.92f, 0.92f, 0.92f);
            s_hdr = new GUIStyle { fontSize = 17 };
            s_hdr.normal.textColor = Color.white;
            s_title = new GUIStyle { fontSize = 19 };
            s_title.normal.textColor = Color.white;
            s_small = new GUIStyle { fontSize = 13 };
            s_small.normal.textColor = SmallDefaultCol;
            // Falls back to a bare style when no skin button exists, so both button styles always
            // get created.
            GUIStyle baseBtn = (GUI.skin != null && GUI.skin.button != null) ? GUI.skin.button : new GUIStyle();
            s_btn = new GUIStyle(baseBtn) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            s_btn.normal.textColor = Color.white;
            s_btnPrim = new GUIStyle(baseBtn) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            s_btnPrim.normal.textColor = Color.black;
        }
        /// <summary>
        /// Draws a tinted button and then restores the background colour. selected wins over
        /// primary and uses the theme accent. The text colour is reset on every call because the
        /// Disconnect and Main Menu buttons also write the text colour of s_btn.
        /// </summary>
        private static bool Btn(Rect r, string label, bool primary, bool selected)
        {
            Color prevBg = GUI.backgroundColor;
            GUI.backgroundColor = selected ? KeybindPanel.AccentColor() : (primary ? BtnPrim : BtnDark);
            GUIStyle st = primary ? s_btnPrim : s_btn;
            st.normal.textColor = primary ? Color.black : Color.white;
            bool hit = GUI.Button(r, label, st);
            GUI.backgroundColor = prevBg;
            return hit;
        }
        /// <summary>
        /// One white pixel used for every filled rectangle; GUI.color tints it when it is drawn.
        /// </summary>
        private static Texture2D Px()
        {
            if (s_px == null)
            {
                var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                // HideAndDontSave keeps the texture out of scene saves and away from unused-asset
                // unloading, so the cached reference stays usable across scene changes.
                tex.hideFlags = HideFlags.HideAndDontSave;
                s_px = tex;
                s_px.SetPixel(0, 0, Color.white);
                s_px.Apply();
            }
            return s_px;
        }
        /// <summary>
        /// A match means a loaded stage and a Photon room at the same time; any bridge exception
        /// counts as not in a match.
        /// </summary>
        private static bool InActiveMatch()
        {
            try { return DartBridge.IsStageLoaded() && DartBridge.IsInPhotonRoom(); } catch { return false; }
        }

        /// <summary>
        /// Short label for a region code. For example, "use" gives "USA-E", an unmapped "xx" gives
        /// "XX", and null or empty gives "?".
        /// </summary>
        private static string RegionTag(string code)
        {
            if (string.IsNullOrEmpty(code)) return "?";
            switch (code)
            {
                // Unmapped codes fall back to their own ALL-CAPS string.
                case "eu":   return "EU";
                case "us":   return "USA";
                case "use":  return "USA-E";
                case "usw":  return "USA-W";
                case "cae":  return "CA-E";
                case "sa":   return "SA";
                case "za":   return "SAF";
                case "au":   return "AUS";
                case "asia": return "ASIA";
                case "jp":   return "JP";
                case "kr":   return "KR";
                case "hk":   return "HK";
                case "sg":   return "SG";
                case "in":   return "IN";
                case "ru":   return "RU";
                case "rue":  return "RU-E";
                case "tr":   return "TR";
                default:     return code.ToUpperInvariant();
            }
        }
        /// <summary>
        /// Online system of the StellarManager singleton, or null when there is none or the lookup
        /// throws; callers treat null as offline.
        /// </summary>
        private static global::StellarOnlineSystem OS() { try { return global::StellarManager.Instance != null ? global::StellarManager.Instance.OnlineSystem : null; } catch { return null; } }

        /// <summary>
        /// Per-frame state poll. Every bridge call is wrapped separately so that one failing probe
        /// cannot stop the others, and the outer catch keeps Update from throwing every frame.
        /// </summary>
        private void Update()
        {
            try
            {
                _inMatch = InActiveMatch();
                try { _inRoom = DartBridge.IsInPhotonRoom(); } catch { _inRoom = false; }
                bool stage = false; try { stage = DartBridge.IsStageLoaded(); } catch { }
                // Practice means a loaded stage with no room at all, which is how the header tells
                // practice apart from a match.
                _inPractice = stage && !_inRoom;

                // While SCANNING, the scan owns the feed — never re-attach, or it races the scan
                // and the tags mis-stamp.
                if (_scanning) return;

                bool inRoomOrMatch = _inRoom || _inMatch;
                // On the frame the player leaves a room or match, this drops any scan view, resets
                // the feed for the current region and forces an immediate poll and re-snapshot, so
                // the list does not keep showing old rooms.
                if (_wasInRoomOrMatch && !inRoomOrMatch) { _showScan = false; _live.ResetRegion(_curRegion); _lastSnapVersion = -1; _nextScan = 0f; }
                _wasInRoomOrMatch = inRoomOrMatch;

                // The region poll and feed attach run at most twice a second.
                if (Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + 0.5f; RefreshRegionAndAttach(); }
                // The live lists are copied only when the feed version changes and never while
                // scan results are shown, so live data cannot overwrite a scan view.
                if (!_showScan && _live.Version != _lastSnapVersion)
                {
                    _lastSnapVersion = _live.Version;
                    _live.Snapshot(_quick, _ranked, _custom);
                }
            }
            catch { }
        }
        /// <summary>
        /// Refreshes the online and connected flags, tracks the region and keeps the feed attached,
        /// then rebuilds the roster, but only while the panel is open.
        /// </summary>
        private void RefreshRegionAndAttach()
        {
            var os = OS(); _online = os != null;
            try { _connected = os != null && os.IsConnected; } catch { _connected = false; }
            string cur = "";
            // Region codes are normalised and lowercased so they compare equal to RegionCodes and
            // to room regions; a failure yields an empty code.
            try { cur = (DartBridge.NormalizeRegionCode(DartBridge.GetCurrentRegion()) ?? "").ToLowerInvariant(); } catch { cur = ""; }
            // A changed region resets the feed, which drops rooms from the old region and forces a
            // re-snapshot.
            if (cur != _curRegion) { _curRegion = cur; _live.ResetRegion(cur); _lastSnapVersion = -1; }
            // Runs on every poll, handing the feed the current client and region each time, so a
            // new client or region reaches it within half a second.
            if (os != null) { try { if (os.Client != null) _live.EnsureAttached(os.Client, cur); } catch { } }

            bool open = false; try { open = KeybindPanel.IsOpen; } catch { }
            // While the panel is closed the roster is left as it was.
            if (!open) return;
            _roster.Clear();
            try
            {
                if (os != null)
                {
                    // Players come from the online system's list first, and each line gets "(you)"
                    // and "(host)" suffixes where they apply.
                    var list = os.GetPlayersList(false);
                    if (list != null) for (int i = 0; i < list.Count; i++)
                    { var pl = list[i]; if (pl != null) _roster.Add((string.IsNullOrEmpty(pl.NickName) ? "(player)" : pl.NickName) + (pl.IsLocal ? " (you)" : "") + (pl.IsMasterClient ? " (host)" : "")); }
                }
            }
            catch { }
            // Falls back to the roster from DartLobbyEvents only when the online system gave no
            // players.
            if (_roster.Count == 0)
            {
                try
                {
                    var rows = DartLobbyEvents.TryGetRoster();
                    if (rows != null) for (int i = 0; i < rows.Length; i++)
                        _roster.Add((string.IsNullOrEmpty(rows[i].Nick) ? "(player)" : rows[i].Nick) + (rows[i].IsLocal ? " (you)" : "") + (rows[i].IsMaster ? " (host)" : ""));
                }
                catch { }
            }
        }
        /// <summary>
        /// Decides the green or orange title dot. Live requires that no scan is running or shown,
        /// that the client is connected, and that the feed is both attached and in a lobby.
        /// </summary>
        private bool IsLiveNow()
        {
            if (_scanning || _showScan || !_connected) return false;
            try { return _live.Attached && _live.InLobby; } catch { return false; }
        }

        // Visit every region: hop (clearing the stale current-region cache before each hop),
        // wait a bounded time for the connect + feed, snapshot its master's games into the scan
        // lists, then move on to the next. Start is the region you're actually parked on.
        private System.Collections.IEnumerator ScanAllRegions()
        {
            // Both flags go up first. _scanning makes Update return early so it cannot re-attach
            // the feed mid-scan, and _showScan switches the view to the scan lists, which are
            // cleared for a fresh pass.
            _scanning = true; _showScan = true;
            _scanQuick.Clear(); _scanRanked.Clear(); _scanCustom.Clear();
            // Region to return to afterwards. If no poll has set _curRegion yet, it is read from
            // the bridge, and if that also fails the restore step is skipped.
            string start = _curRegion;
            if (string.IsNullOrEmpty(start)) { try { start = (DartBridge.NormalizeRegionCode(DartBridge.GetCurrentRegion()) ?? "").ToLowerInvariant(); } catch { } }
            for (int i = 0; i < RegionCodes.Length; i++)
            {
                // Checked before each hop. Entering a room or match stops the loop, but the
                // restore and cleanup below still run.
                if (_inRoom || InActiveMatch()) { _scanStatus = "aborted (in room/match)"; break; }
                string code = RegionCodes[i];
                _scanStatus = "scanning " + RegionTag(code) + " (" + (i + 1) + "/" + RegionCodes.Length + ")...";
                // Clearing the cached room list and resetting the feed to the target code before
                // hopping keeps rooms from the previous region from being stamped with the new
                // region's tag.
                try { var os0 = OS(); if (os0 != null) os0.CurrentPhotonRooms.Clear(); } catch { }
                _live.ResetRegion(code);
                try { DartBridge.ForceConnectToRegionMaster(code); } catch { }
                float deadline = Time.unscaledTime + RegionConnectTimeout;
                // Waits until the feed reports being in the lobby, a room or match is entered, or
                // 5 s pass, yielding one frame per loop so the game keeps running.
                while (Time.unscaledTime < deadline) { if (_inRoom || InActiveMatch()) break; bool lob = false; try { lob = _live.InLobby; } catch { } if (lob) break; yield return null; }
                // The settle wait runs even after a timeout, so an unreachable region still costs
                // up to 5.9 s and is snapshotted with whatever arrived, possibly nothing.
                yield return Wait(RegionSettle);
                _live.SnapshotAppend(_scanQuick, _scanRanked, _scanCustom);
            }
            // Hops back to the starting region with the same cache clear and feed reset; this wait
            // does not check for a room or match.
            if (!string.IsNullOrEmpty(start))
            {
                _scanStatus = "restoring " + RegionTag(start) + "...";
                try { var os1 = OS(); if (os1 != null) os1.CurrentPhotonRooms.Clear(); } catch { }
                _live.ResetRegion(start); try { DartBridge.ForceConnectToRegionMaster(start); } catch { }
                float deadline2 = Time.unscaledTime + RegionConnectTimeout;
                while (Time.unscaledTime < deadline2) { bool lob = false; try { lob = _live.InLobby; } catch { } if (lob) break; yield return null; }
            }
            // For example, 3 quick, 1 ranked and 4 custom rooms give "snapshot · 8 lobbies".
            _scanStatus = "snapshot · " + (_scanQuick.Count + _scanRanked.Count + _scanCustom.Count) + " lobbies";
            // Clearing _scanning hands the feed back to Update, and the reset version and poll
            // time make the next frame poll and re-attach at once. _showScan stays set, so the
            // results remain on screen.
            _scanning = false; _lastSnapVersion = -1; _nextScan = 0f;
        }
        /// <summary>
        /// Counts unscaled frame time, so the wait still ends when the game's time scale is 0.
        /// </summary>
        private static System.Collections.IEnumerator Wait(float sec) { float t = 0f; while (t < sec) { t += Time.unscaledDeltaTime; yield return null; } }

        /// <summary>
        /// Draws the whole panel during a GUI pass and returns early while the keybind panel is
        /// closed. GUI.matrix and GUI.color are restored in the finally block whichever path the
        /// method leaves by.
        /// </summary>
        public void DrawFromMenu()
        {
            bool open2 = false; try { open2 = KeybindPanel.IsOpen; } catch { }
            if (open2 && !s_lbWasOpenPrev) s_lbOpenAnimStart = Time.unscaledTime; // restart the 0.1s open animation
            s_lbWasOpenPrev = open2;
            if (!open2) return;

            var prevMatrix = GUI.matrix;
            var prevColor = GUI.color;
            // Open animation (legacy = 1:1 with the main menu/panels). Legacy off: scale 0.94→1 +
            // fade over 0.1s out-cubic about the screen centre.
            float animAlpha = 1f;
            float animScale = 1f;
            bool anim = false; try { anim = DartSettings.GetBool("vis_legacy_animations", false); } catch { }
            if (!anim)
            {
                // Eased opening: ot runs from 0 to 1 over 0.1 s, and et = 1 - (1 - ot)^3. At ot =
                // 0.5, et = 0.875, which gives a scale of 0.94 + 0.06 * 0.875 = 0.9925 and 87.5%
                // alpha.
                float ot = Mathf.Clamp01((Time.unscaledTime - s_lbOpenAnimStart) / 0.1f);
                float et = 1f - (1f - ot) * (1f - ot) * (1f - ot);
                animScale = Mathf.Lerp(0.94f, 1f, et); animAlpha = et;
            }
            float cpx = Screen.width * 0.5f, cpy = Screen.height * 0.5f;
            // Scales about the screen centre. Translating by c * (1 - scale) maps the centre c to
            // c * scale + c * (1 - scale) = c, so the panel grows in place.
            GUI.matrix = Matrix4x4.TRS(new Vector3(cpx * (1f - animScale), cpy * (1f - animScale), 0f), Quaternion.identity, new Vector3(animScale, animScale, 1f));
            // The fade multiplies the caller's alpha rather than replacing it.
            GUI.color = new Color(prevColor.r, prevColor.g, prevColor.b, prevColor.a * animAlpha);
            try
            {
                EnsureStyles();
                EnsureRect();
                // While _showScan is set, the scan results replace the live lists everywhere
                // below.
                var qList = _showScan ? _scanQuick : _quick;
                var rList = _showScan ? _scanRanked : _ranked;
                var cList = _showScan ? _scanCustom : _custom;
                // Region, scan and create actions need a connection, no current room and no scan
                // in progress; the Join and Spectate buttons use their own conditions.
                bool canAct = _connected && !_inRoom && !_scanning;
                // Header state in priority order: match, lobby, practice, browsing, offline.
                string matchTag = _inMatch ? "in match" : (_inRoom ? "in a lobby" : (_inPractice ? "practice" : (_connected ? "browsing" : "offline")));
                int rosterCount = _roster.Count;
                float rh = BtnH;
                // Height: header + region row + Scan/Disconnect + Main Menu rows + [status] + [roster]
                //         + tabs + [search] + the visible list + the Create section, + 16 padding.
                float tabH = 31f + 2f * 31f;                 // "All" row + two tab rows
                // The search row shows on All and on the custom tabs. On All it still filters only
                // the custom sections, because CollectTab ignores the search for the other tabs.
                bool filtering = (s_tab == Tab.All || IsCustomTab(s_tab));
                float searchH = filtering ? 31f : 0f;        // search input shown for All / Custom tabs
                int dsCount = 0;
                // The DART Sets count comes straight from DartNet rather than from the feed, so it
                // is also shown during a scan view.
                try { var dsw = DartNet.DartSets; dsCount = dsw != null ? dsw.Count : 0; } catch { }
                float totalRows;
                // totalRows must mirror what DrawSection and DrawDartSetsSection draw: a header of
                // LblH, then one BtnH per row or a single LblH "none" line, plus 5 px after each
                // section in All. Example: a tab with 3 rooms is 20 + 3 * 26 = 98 px, and an empty
                // one is 20 + 20 = 40 px.
                if (s_tab == Tab.All)
                {
                    // every lobby in every category, then every DART Set
                    totalRows = 0f;
                    for (int s = 0; s < Sections.Length; s++)
                    {
                        CollectTab(Sections[s], qList, rList, cList, _tabRows);
                        totalRows += LblH + (_tabRows.Count > 0 ? _tabRows.Count * rh : LblH) + 5f;
                    }
                    totalRows += LblH + (dsCount > 0 ? dsCount * rh : LblH);
                }
                else
                {
                    CollectTab(s_tab, qList, rList, cList, _tabRows);
                    int secRows = (s_tab == Tab.DartSets) ? dsCount : _tabRows.Count;
                    totalRows = LblH + (secRows > 0 ? secRows * rh : LblH);
                }

                // The list grows with its content up to a fixed cap; the window is as tall as it
                // must be to show everything it can.
                float maxListH = 80f + 16f * rh + 15f;
                // The cap is 80 + 16 * 26 + 15 = 511 px; longer content scrolls inside that
                // height.
                float listVisibleH = Mathf.Min(totalRows, maxListH);
                float createH = 97f;                         // Create header + buttons + Max players row
                // Starts at a fixed 118 px for the header rows, then adds the optional rows.
                // Example: online, no scan, no roster and the Quick tab with 3 rooms gives 118 +
                // 93 for the tabs + 0 for search + 98 for the list + 5 + 97 for Create + 16 = 427
                // px.
                float height = 118f;
                if (_scanning || _showScan) height += LblH;
                if (rosterCount > 0) height += LblH + rosterCount * LblH + 5f;
                // When offline and not showing scan results, only a 40 px notice follows the
                // header, matching the early return further down.
                if (!_online && !_showScan) height += 40f;
                else height += tabH + searchH + listVisibleH + 5f + createH;
                height += 16f;
                s_rect.width = PanelW; s_rect.height = height;
                // Keeps the panel on screen horizontally. Vertically, at least 40 px of the
                // panel's top stays inside the screen, so the title bar can still be grabbed.
                s_rect.x = Mathf.Clamp(s_rect.x, 0f, Mathf.Max(0f, Screen.width - PanelW));
                s_rect.y = Mathf.Clamp(s_rect.y, 0f, Mathf.Max(0f, Screen.height - 40f));
                // Panel styling via the shared theme helpers (dark bg + hairline frame + accent bar
                // under the title), so it picks up live colour changes.
                Color pBg, pAccent, pHair;
                // Theme colours are read on every frame so colour changes apply live, and each
                // read has its own fallback if the theme call throws.
                try { pBg = KeybindPanel.PanelBgColor(); } catch { pBg = new Color(0.06f, 0.06f, 0.07f, 1f); }
                try { pAccent = KeybindPanel.AccentColor(); } catch { pAccent = Color.white; }
                try { pHair = KeybindPanel.HairlineColor(); } catch { pHair = new Color(1f, 1f, 1f, 0.10f); }
                Color _savedCol = GUI.color;
                GUI.color = new Color(pBg.r, pBg.g, pBg.b, 0.97f);
                // Draws the background, four 1 px hairline edges and a 2 px accent bar at the
                // bottom of the title bar, all from the tinted pixel.
                GUI.DrawTexture(s_rect, Px());
                GUI.color = pHair;
                GUI.DrawTexture(new Rect(s_rect.x, s_rect.y, s_rect.width, 1f), Px());
                GUI.DrawTexture(new Rect(s_rect.x, s_rect.yMax - 1f, s_rect.width, 1f), Px());
                GUI.DrawTexture(new Rect(s_rect.x, s_rect.y, 1f, s_rect.height), Px());
                GUI.DrawTexture(new Rect(s_rect.x + s_rect.width - 1f, s_rect.y, 1f, s_rect.height), Px());
                GUI.color = pAccent; GUI.DrawTexture(new Rect(s_rect.x, s_rect.y + TitleH - 2f, s_rect.width, 2f), Px());
                GUI.color = _savedCol;
                Rect bar = new Rect(s_rect.x, s_rect.y, s_rect.width, TitleH);
                GUI.Label(new Rect(bar.x + 10f, bar.y + 3f, bar.width - 20f, TitleH), "Lobby Browser", s_title);

                // Green = live · orange = frozen (snapshot, scan, not connected, or in a room). Same
                // colour on the live dot AND the text; drawn at the right of the title bar.
                Color liveCol = IsLiveNow() ? LiveGreen : LiveOrange;
                Color wasC = GUI.color;
                s_small.alignment = TextAnchor.MiddleRight; s_small.normal.textColor = liveCol;
                const float liveDot = 12f, liveTextW = 34f;
                const float liveMove = 12f;
                // The dot sits 12 px in from the right edge, with the "Live" text just to its
                // left.
                Rect liveDotR = new Rect(bar.xMax - liveMove - liveDot, bar.y + 9f, 8f, 8f);
                GUI.Label(new Rect(bar.xMax - liveMove - liveDot - liveTextW - 2f, bar.y + 3f, liveTextW, TitleH), "Live", s_small);
                GUI.color = liveCol;
                GUI.DrawTexture(liveDotR, Px());
                GUI.color = wasC; s_small.alignment = TextAnchor.UpperLeft; s_small.normal.textColor = SmallDefaultCol;

                // bx is the inner left edge, by holds the inner width (364 - 16 = 348) and cy is
                // the running top edge; every row below advances cy by its own height.
                float bx = s_rect.x + 8f, by = s_rect.width - 16f, cy = s_rect.y + TitleH + 5f;

                // The hint explains why actions are disabled; during a scan with no room and a
                // live connection it stays empty.
                string dis = canAct ? "" : (_inRoom ? "  (leave lobby to browse)" : (!_connected ? "  (offline)" : ""));
                GUI.Label(new Rect(bx, cy, by, LblH), "Region: " + RegionTag(_curRegion) + "  ·  " + matchTag + dis + (string.IsNullOrEmpty(_regionStatus) ? "" : "   " + _regionStatus), s_lbl);
                cy += LblH + 5f;
                // One row of the six region buttons.
                float rbw = (by - 5f * (RegionLabels.Length - 1)) / RegionLabels.Length;
                // The six buttons share the width with 5 px gaps between them: (348 - 25) / 6 ≈
                // 53.8 px each.
                for (int i = 0; i < RegionLabels.Length; i++)
                {
                    Rect br = new Rect(bx + i * (rbw + 5f), cy, rbw, BtnH);
                    // The current region's button is drawn as selected. GUI.enabled is combined
                    // with the outer enabled state and restored afterwards, a pattern used for the
                    // other gated buttons below.
                    bool sel = _curRegion == RegionCodes[i];
                    bool was = GUI.enabled;
                    GUI.enabled = was && canAct;
                    if (Btn(br, RegionLabels[i], false, sel)) DoRegionSwitch(RegionCodes[i]);
                    GUI.enabled = was;
                }
                cy += 31f;
                bool menu = UnityEngine.GUI.enabled;
                GUI.enabled = menu && canAct;
                // The scan button is disabled while scanning because canAct includes !_scanning,
                // which keeps a second scan coroutine from starting.
                if (Btn(new Rect(bx, cy, 132f, BtnH), _scanning ? "Scanning..." : "Scan all regions", false, false)) StartCoroutine(ScanAllRegions());
                GUI.enabled = menu;
                // Returns to the live lists and forces an immediate poll.
                if (_showScan && Btn(new Rect(bx + 132f + 6f, cy, 48f, BtnH), "Live", false, false)) { _showScan = false; _nextScan = 0f; }
                // Disconnect — red button on the right.
                Color discol = UnityEngine.GUI.backgroundColor;
                UnityEngine.GUI.backgroundColor = new Color(0.7f, 0.22f, 0.22f, 1f);
                s_btn.normal.textColor = UnityEngine.Color.white;
                // Disconnect and Main Menu are not gated by canAct, so they stay clickable in a
                // room or during a scan.
                if (UnityEngine.GUI.Button(new Rect(bx + by - 100f, cy, 100f, BtnH), "Disconnect", s_btn)) DoDisconnect();
                UnityEngine.GUI.backgroundColor = discol;
                cy += 31f;
                // Main Menu under Disconnect — blue button.
                Color mmPrev = UnityEngine.GUI.backgroundColor;
                UnityEngine.GUI.backgroundColor = new Color(0.24f, 0.42f, 0.66f, 1f);
                s_btn.normal.textColor = UnityEngine.Color.white;
                if (UnityEngine.GUI.Button(new Rect(bx + by - 100f, cy, 100f, BtnH), "Main Menu", s_btn)) DartMapLoader.ReturnToMainMenu();
                UnityEngine.GUI.backgroundColor = mmPrev;
                cy += 31f;

                // Scan status line, matching the LblH added to the height while scanning or
                // showing scan results.
                if (_scanning || _showScan) { GUI.Label(new Rect(bx, cy, by, LblH), _scanStatus, s_small); cy += LblH; }
                if (rosterCount > 0)
                {
                    GUI.Label(new Rect(bx, cy, by, LblH), "Your lobby  (" + _roster.Count + ")", s_hdr);
                    cy += LblH;
                    for (int i = 0; i < rosterCount; i++) { GUI.Label(new Rect(bx + 10f, cy, by, LblH), "• " + _roster[i], s_lbl); cy += LblH; }
                    cy += 5f;
                }
                // Early return when offline; the finally block still restores the GUI matrix and
                // colour.
                if (!_online && !_showScan)
                {
                    GUI.Label(new Rect(bx, cy, by, 40f), "Not connected to online.\nOpen the online menu to browse lobbies.", s_lbl);
                    return;
                }

                // Tab bar: All on its own row at top-left, then the 8 categories in 4x2.
                // "All" lists every lobby across all categories, then the DART Sets list.
                if (Btn(new Rect(bx, cy, by, BtnH), "All", false, s_tab == Tab.All)) { if (s_tab != Tab.All) { s_tab = Tab.All; _scrollY = 0f; } }
                cy += 31f;
                // The eight tab buttons form a 4 x 2 grid, each (348 - 15) / 4 = 83.25 px wide.
                // Index i is cast to Tab, so TabLabels must follow the order of the Tab enum: DART
                // Sets is index 7, and All, index 8, has no label here.
                float gw = (by - 15f) / 4f;
                for (int i = 0; i < TabLabels.Length; i++)
                {
                    int gr = i / 4, gc = i % 4;
                    if (Btn(new Rect(bx + gc * (gw + 5f), cy + gr * 31f, gw, BtnH), TabLabels[i], false, s_tab == (Tab)i)) { if (s_tab != (Tab)i) { s_tab = (Tab)i; _scrollY = 0f; } }
                }
                cy += 2f * 31f;

                if (filtering)
                {
                    GUI.Label(new Rect(bx, cy + 3f, 56f, BtnH), "Search:", s_lbl);
                    float sBoxX = bx + 56f, sW = by - 56f - BtnH - Gap;
                    string ns = GUI.TextField(new Rect(sBoxX, cy + 1f, sW, RowH), s_search ?? "");
                    // Search text is capped at 40 characters, and any change, including the ×
                    // reset, scrolls the list back to the top.
                    if (ns != null && ns.Length > 40) ns = ns.Substring(0, 40);
                    if (ns != s_search) { s_search = ns; _scrollY = 0f; }
                    if (Btn(new Rect(sBoxX + sW + Gap, cy, BtnH, BtnH), "×", false, false)) { s_search = ""; _scrollY = 0f; }
                    cy += 31f;
                }

                // listVisibleH already computed above (it also sizes the window). An empty section
                // contributes one label, so it collapses.
                bool needScroll = totalRows > listVisibleH + 0.5f;
                // needScroll allows half a pixel of slack, so rounding cannot show a scrollbar for
                // content that just fits.
                Rect listRect = new Rect(bx, cy, by, listVisibleH);
                // Wheel scroll over the list.
                {
                    // The wheel moves 20 px per unit of delta, so a delta of 3 scrolls 60 px; the
                    // event is consumed only when the pointer is over the list.
                    Event e = Event.current;
                    if (e != null && e.type == EventType.ScrollWheel && listRect.Contains(e.mousePosition))
                    { _scrollY += e.delta.y * LblH; e.Use(); }
                }
                // Clamped on every draw, so shrinking content, such as a narrower search, cannot
                // leave the list scrolled past its end.
                _scrollY = Mathf.Clamp(_scrollY, 0f, Mathf.Max(0f, totalRows - listVisibleH));
                // Rows narrow by 8 px when a scrollbar is drawn, so the bar does not cover the
                // Join buttons.
                float lw = by - (needScroll ? 8f : 0f);
                // The group clips rows to the list rectangle, and starting at -_scrollY shifts
                // rows so that scrolled-off ones fall outside it; coordinates inside the group are
                // relative to it.
                GUI.BeginGroup(listRect, GUIContent.none, GUIStyle.none);
                float ly = -_scrollY;
                if (s_tab == Tab.All)
                {
                    for (int s = 0; s < Sections.Length; s++)
                    {
                        // CollectTab runs again here because _tabRows holds only one section at a
                        // time.
                        CollectTab(Sections[s], qList, rList, cList, _tabRows);
                        DrawSection(Sections[s], ref ly, lw, canAct);
                        ly += 5f;
                    }
                    DrawDartSetsSection(ref ly, lw, canAct);
                }
                else if (s_tab == Tab.DartSets) DrawDartSetsSection(ref ly, lw, canAct);
                else DrawSection(s_tab, ref ly, lw, canAct);
                GUI.EndGroup();
                if (needScroll)
                {
                    Color wasSb = GUI.color;
                    Rect sbTrack = new Rect(listRect.xMax - 6f, listRect.y, 4f, listRect.height);
                    GUI.color = new Color(1f, 1f, 1f, 0.12f); GUI.DrawTexture(sbTrack, Px());
                    // Thumb size and position are proportional to the content. Example: 1000 px of
                    // content in a 511 px list gives a 261 px thumb; scrolled to 244.5 of a
                    // possible 489, it sits halfway, (511 - 261) * 0.5 = 125 px from the top. The
                    // thumb is never shorter than 18 px.
                    float thumb = listVisibleH / totalRows;
                    float thumbH = Mathf.Max(18f, listRect.height * thumb);
                    float frac = (totalRows - listVisibleH) > 0f ? (_scrollY / (totalRows - listVisibleH)) : 0f;
                    Rect sbThumb = new Rect(sbTrack.x, listRect.y + frac * (listRect.height - thumbH), 4f, thumbH);
                    GUI.color = new Color(0.50f, 0.70f, 1f, 0.7f); GUI.DrawTexture(sbThumb, Px());
                    GUI.color = wasSb;
                }

                // The Create section starts below the list's visible height, not below its content
                // height.
                cy = listRect.yMax + 5f;

                // Host status only changes the label and highlight of the Create button.
                bool isMaster = false; try { var o = OS(); isMaster = o != null && o.IsMasterClient; } catch { isMaster = false; }
                // "Create lobby" section heading above the buttons.
                GUI.Label(new Rect(bx, cy, by, LblH), "Create lobby", s_hdr);
                cy += LblH + 5f;
                float cw = by, pubW = 96f, cbw = cw - pubW - Gap;
                // In a room the button turns into a status display and the label reflects host
                // status.
                string editLabel = _inRoom ? (isMaster ? "Lobby active (host)" : "In a room") : "Create Lobby";
                bool wasOn = UnityEngine.GUI.enabled;
                UnityEngine.GUI.enabled = wasOn && canAct;
                // CreateLobby runs only when canAct enables the button and no room is held.
                if (Btn(new Rect(bx, cy, cbw, BtnH), editLabel, false, _inRoom && isMaster) && !_inRoom) { try { DartRollbackLobby.CreateLobby(false); } catch { } }
                UnityEngine.GUI.enabled = wasOn;
                // The Public/Private toggle is a stored setting that is flipped on click and read
                // back on the next frame; it is not gated by canAct.
                bool pubOn = false; try { pubOn = DartSettings.GetBool("dart_rb_public", false); } catch { }
                if (Btn(new Rect(bx + cbw + Gap, cy, pubW, BtnH), pubOn ? "Public" : "Private", false, pubOn)) { try { DartSettings.SetBool("dart_rb_public", !pubOn); } catch { } }
                cy += 31f;
                // Falls back to 4 players if the stored value cannot be read.
                int cPlayers = 4; try { cPlayers = DartRollbackLobby.ReadMaxPlayers(); } catch { }
                GUI.Label(new Rect(bx, cy + 4f, 84f, LblH), "Max players", s_lbl);
                const float labW = 90f, valW = 28f;
                float sliderX = bx + labW, sliderW = by - labW - valW;
                // The slider value is rounded and clamped to the range 2 to 8, so 5.4 becomes 5.
                // It is saved as a string only when it differs from the stored value, so idle
                // frames write nothing.
                int newPlayers = Mathf.Clamp(Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(sliderX, cy + 6f, sliderW, 14f), cPlayers, 2f, 8f)), 2, 8);
                GUI.Label(new Rect(bx + by - RowH, cy + 4f, RowH, LblH), newPlayers.ToString(), s_hdr);
                if (newPlayers != cPlayers) { try { DartSettings.SetString("dart_rb_maxplayers", newPlayers.ToString()); } catch { } }
            }
            finally { GUI.matrix = prevMatrix; GUI.color = prevColor; }
        }

        // Row tag colors: red = in-game, gray = full, else green (open lobby). Returns the tag.
        private static string RoomStateTag(DartLobbyLive.Room r, out Color col)
        {
            // A room counts as full only when it has a known maximum, so 8/8 is full but 3/0 never
            // is.
            bool full = r.Max > 0 && r.Count >= r.Max;
            bool inGame = r.LobbyType != 1 ? r.Private : DartPresence.IsInGame(r.Id);
            // Colour priority is in-game red, then full gray, then open green; the tag text itself
            // is only INGAME or LOBBY.
            col = inGame ? new Color(1f, 0.45f, 0.35f) : (full ? new Color(0.6f, 0.6f, 0.6f) : new Color(0.45f, 0.9f, 0.5f));
            return inGame ? "INGAME" : "LOBBY";
        }

        // ----- Snapshot-browser tabs (client-side, no master hop) -----
        private void CollectTab(Tab t, List<DartLobbyLive.Room> quick, List<DartLobbyLive.Room> ranked, List<DartLobbyLive.Room> custom, List<DartLobbyLive.Room> outRows)
        {
            // Refills outRows for one tab by filtering all three source lists through Classify, in
            // quick, ranked, custom order.
            outRows.Clear();
            if (t == Tab.DartSets) return;                                  // own renderer
            string q = IsCustomTab(t) ? (s_search ?? "").Trim() : "";       // Custom Pub/Priv only
            Gather(quick, t, q, outRows);
            Gather(ranked, t, q, outRows);
            Gather(custom, t, q, outRows);
        }
        // Owner check for joining a CUSTOM lobby: only the owner account may click Join.
        private static bool IsCustomJoinOwner { get { return !string.IsNullOrEmpty(DartNet.SteamId64) && DartNet.SteamId64 == K_OwnerSteamId; } }
        /// <summary>
        /// Custom Pub and Custom Priv are the only tabs that show the [PUB]/[PRIV] marker and apply
        /// the search text.
        /// </summary>
        private static bool IsCustomTab(Tab t) { return t == Tab.CustomPub || t == Tab.CustomPriv; }
        private static void Gather(List<DartLobbyLive.Room> src, Tab t, string q, List<DartLobbyLive.Room> outRows)
        {
            // A room is added when its category equals the tab and, if a query is given, it also
            // matches; an empty query adds every room of that category.
            for (int i = 0; i < src.Count; i++)
            {
                DartLobbyLive.Room r = src[i];
                if (Classify(r) != t) continue;
                if (q.Length > 0 && !MatchesSearch(r, q)) continue;
                outRows.Add(r);
            }
        }
        // Category from the room's lobbyType data key: 2 Quick Match, 3 8-Player, 4 Tournament,
        // 5 Ranked, 6 Playground; anything else is Custom (pub/priv by its private flag).
        private static Tab Classify(DartLobbyLive.Room r)
        {
            // Lobby type 1 has no case here, so such rooms land in Custom Pub or Custom Priv.
            switch (r.LobbyType)
            {
                case 2: return Tab.Quick;       // QPlobby = Quick Match
                case 3: return Tab.EightP;      // 8PLOBBY
                case 4: return Tab.Tournament;  // TOURNEYLOBBY
                case 5: return Tab.Ranked;      // RANKEDLOBBY = Ranked
                case 6: return Tab.Playground;  // PLAYGROUNDLOBBY
                default: return r.Private ? Tab.CustomPriv : Tab.CustomPub;  // other lobbies (casual / unknown) = Custom
            }
        }
        private static bool MatchesSearch(DartLobbyLive.Room r, string q)
        {
            // Case-insensitive substring test on the host, then the id, so "ab" matches a host of
            // "xABy"; null fields count as empty.
            if ((r.Host ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if ((r.Id ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        private void DrawSection(Tab t, ref float ly, float lw, bool canAct)
        {
            // Custom tabs show the PUB/PRIV marker, and Custom Priv rows also get the owner-only
            // Join restriction.
            bool custom = IsCustomTab(t);
            bool privChan = t == Tab.CustomPriv;
            GUI.Label(new Rect(0f, ly, lw, LblH), TabLabels[(int)t] + "  (" + _tabRows.Count + ")", s_hdr);
            ly += LblH;
            if (_tabRows.Count == 0)
            {
                // The empty-section message depends on context: scan results say "none found", a
                // custom tab with search text names the query, and otherwise the current region is
                // reported as empty.
                string why = _showScan ? "none found" : ((custom && !string.IsNullOrEmpty(s_search)) ? ("no matches for \"" + s_search + "\"") : "none in this region");
                GUI.Label(new Rect(8f, ly, lw, LblH), why, s_lbl); ly += LblH;
            }
            for (int i = 0; i < _tabRows.Count; i++) DrawRoomRow(0f, ref ly, lw, _tabRows[i], canAct, custom, privChan);
        }
        private void DrawDartSetsSection(ref float ly, float lw, bool canAct)
        {
            // Reads the shared DartNet list directly on each draw and treats null as empty.
            List<DartNet.DartSetRoom> sets = DartNet.DartSets;
            int n = sets != null ? sets.Count : 0;
            GUI.Label(new Rect(0f, ly, lw, LblH), "DART Sets  (" + n + ")", s_hdr);
            ly += LblH;
            if (n == 0) { GUI.Label(new Rect(8f, ly, lw, LblH), "no live DART sets right now", s_lbl); ly += LblH; }
            for (int i = 0; i < n; i++) DrawDartSetRow(0f, ref ly, lw, sets[i], canAct);
        }
        private void DrawRoomRow(float x, ref float cy, float w, DartLobbyLive.Room r, bool canAct, bool showPrivPub = true, bool restrictJoinToOwner = false)
        {
            Rect row = new Rect(x, cy, w, RowH);
            Color wasC = GUI.color;
            GUI.color = new Color(0.02f, 0.02f, 0.02f, 0.55f); GUI.DrawTexture(row, Px());
            GUI.color = new Color(1f, 1f, 1f, 0.06f); GUI.DrawTexture(new Rect(row.x, row.yMax - 1f, row.width, 1f), Px());
            GUI.color = wasC;
            Color stateCol; string tag = RoomStateTag(r, out stateCol);
            string host = r.Host ?? "";  // no "(id…)" fallback — only show the host when the room actually has one
            // blocked applies only to rows drawn with the owner restriction, that is, the Custom
            // Priv section.
            bool blocked = restrictJoinToOwner && !IsCustomJoinOwner;
            // Private/Public shown only for categories that actually have pub/priv lobbies.
            string txt = "[" + RegionTag(r.Region) + "] " + (showPrivPub ? (r.Private ? "[PRIV] " : "[PUB] ") : "") + (host.Length > 0 ? host + "  " : "") + r.Count + "/" + (r.Max > 0 ? r.Max.ToString() : "?");
            // Example row text is "[EU] [PUB] host  3/8", or "3/?" when the maximum is unknown;
            // the label leaves 120 px on the right for the tag and the button.
            GUI.Label(new Rect(row.x + 6f, row.y + 2f, w - 120f, RowH), txt, s_lbl);
            s_small.alignment = TextAnchor.MiddleRight; s_small.normal.textColor = stateCol;
            GUI.Label(new Rect(row.xMax - 58f - 52f, row.y + 2f, 56f, RowH), tag, s_small);
            s_small.alignment = TextAnchor.UpperLeft; s_small.normal.textColor = SmallDefaultCol;
            Rect btn = new Rect(row.xMax - 54f, row.y + 2f, 52f, LblH);
            // Any pending join disables every Join button, and only the row being joined shows
            // "...". Reading JoinBusy here can also expire a join that has timed out.
            bool busy = JoinBusy;
            bool already = false; try { already = DartBridge.IsAlreadyInRoomLive(r.Id); } catch { }
            bool was = UnityEngine.GUI.enabled;
            UnityEngine.GUI.enabled = was && _connected && !_scanning && !blocked && !busy && !already;
            // Label priority: owner-blocked, already in this room, this room joining, then Join.
            string lbl = blocked ? "—" : (already ? "In" : (busy && _joinBusyRoom == r.Id ? "..." : "Join"));
            if (Btn(btn, lbl, true, false))
            {
                // Joining a normal lobby ends any spectate session first.
                try { DartSpectatorReturnFix.StopSpectating(); } catch { }
                // The room's private flag goes in as isPrivate, which DoJoin uses to pick the join
                // path.
                DoJoin(r.Id, r.Region, r.Private, false);
            }
            UnityEngine.GUI.enabled = was;
            cy += BtnH;
        }
        private void DrawDartSetRow(float x, ref float cy, float w, DartNet.DartSetRoom s, bool canAct)
        {
            Rect row = new Rect(x, cy, w, RowH);
            Color wasC = GUI.color;
            GUI.color = new Color(0.02f, 0.02f, 0.02f, 0.55f); GUI.DrawTexture(row, Px());
            GUI.color = new Color(1f, 1f, 1f, 0.06f); GUI.DrawTexture(new Rect(row.x, row.yMax - 1f, row.width, 1f), Px());
            GUI.color = wasC;
            // Any kind other than "tournament" shows as [R], and missing player names show as P1
            // and P2.
            string kind = s.Kind == "tournament" ? "[T]" : "[R]";
            string txt = "[" + RegionTag(s.Region) + "] " + kind + " " + (string.IsNullOrEmpty(s.P1) ? "P1" : s.P1) + " vs " + (string.IsNullOrEmpty(s.P2) ? "P2" : s.P2);
            GUI.Label(new Rect(row.x + 6f, row.y + 2f, w - 132f, RowH), txt, s_lbl);
            bool inRace = false; try { inRace = DartPresence.IsInGame(s.Room); } catch { }
            // Row tags: in race = red, otherwise (spectatable) = light blue score.
            s_small.alignment = TextAnchor.MiddleRight; s_small.normal.textColor = inRace ? new Color(1f, 0.55f, 0.40f) : new Color(0.80f, 0.85f, 1f);
            GUI.Label(new Rect(row.xMax - 70f - 62f, row.y + 2f, 66f, RowH), inRace ? "IN RACE" : (s.S1 + " - " + s.S2), s_small);
            s_small.alignment = TextAnchor.UpperLeft; s_small.normal.textColor = SmallDefaultCol;
            Rect btn = new Rect(row.xMax - 68f, row.y + 2f, 66f, LblH);
            bool was = UnityEngine.GUI.enabled;
            // Spectate greys out while the race is ongoing.
            UnityEngine.GUI.enabled = was && _connected && !_scanning && !inRace;
            // The label changes to "wait…" while the set's room is in a race, matching the
            // disabled state.
            if (Btn(btn, inRace ? "wait…" : "Spectate", true, false)) SpectateJoin(s.Room, s.Region);
            UnityEngine.GUI.enabled = was;
            cy += BtnH;
        }
        // Spectate flow: the spectator flags are armed BEFORE the join, so the new room sees us as
        // a spectator whatever path the join takes.
        private void SpectateJoin(string roomId, string region)
        {
            // If the coroutine cannot start, the join goes ahead directly but without the
            // spectator flags that SpectateFlow arms.
            if (string.IsNullOrEmpty(roomId)) return;
            try { StartCoroutine(SpectateFlow(roomId, region)); }
            catch { DoJoin(roomId, region, /*platformLobby*/ true, /*spectator*/ true); }
        }
        private System.Collections.IEnumerator SpectateFlow(string roomId, string region)
        {
            // Arm every spectator mechanism first, then join.
            try { DartBridge.SetNextJoinAsSpectator(true); } catch { }
            try { DartBridge.SetLocalSpectatorData(true); } catch { }
            try { DartSpectatorReturnFix.BeginSpectating(roomId, region); } catch { }
            // Spectator joins go through DoJoin with isPrivate set, so platformLobby is false for
            // them.
            DoJoin(roomId, region, /*platformLobby*/ true, /*spectator*/ true);
            // Post-move watch: re-assert the spectator state once we've actually landed.
            float deadline = Time.unscaledTime + 10f; int asserts = 0;
            // Re-asserts the spectator state every 0.6 s while in a Photon room, stopping after 12
            // successful calls, 10 s or the end of spectating; at most about 17 passes run.
            while (DartSpectatorReturnFix.Spectating && Time.unscaledTime < deadline && asserts < 12)
            {
                bool atms = false; try { atms = DartBridge.IsInPhotonRoom(); } catch { }
                if (atms) { try { if (DartBridge.SetLocalSpectator(true)) asserts++; } catch { } }
                yield return new WaitForSecondsRealtime(0.6f);
            }
        }
        // Leave the current lobby/match cleanly and end any spectate session.
        private void DoDisconnect()
        {
            try { DartSpectatorReturnFix.StopSpectating(); } catch { }
            _joinBusyRoom = null; _joinGen++;  // abort any pending join/leave sequence cleanly
            try { DartBridge.TryLeaveRoom(); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[DartLobbyBrowser] Disconnect: " + ex.Message); }
            // Leaving returns the view to live data and forces an immediate poll, so the list
            // refreshes on the next frame.
            _regionStatus = "left lobby"; _showScan = false; _lastSnapVersion = -1; _nextScan = 0f;
        }

        // Drag from the title bar (26 px tall).
        public void HandleDragInput()
        {
            // Does nothing while the panel is closed. The drag area is the title bar at the
            // panel's current position, which is loaded from settings on first use.
            bool open = false; try { open = KeybindPanel.IsOpen; } catch { }
            if (!open) return;
            EnsureRect(); HandleDrag(new Rect(s_rect.x, s_rect.y, PanelW, TitleH));
        }
        // Screen-space containment: lets panel-openers drop clicks that landed on this panel.
        public static bool ContainsScreenPoint(Vector2 p)
        {
            bool open = false; try { open = KeybindPanel.IsOpen; } catch { }
            // Uses the rectangle from the last draw, so it covers the whole window as last sized.
            return open && s_rect.Contains(p);
        }
        private void HandleDrag(Rect bar)
        {
            Event e = Event.current;
            if (e == null) return;
            // A MouseDown in the bar records the pointer's offset from the panel corner so the
            // panel does not jump. Dragging applies that offset, and release saves the position.
            // rawType also catches a release that another control has already used, so a drag
            // cannot stay stuck on.
            if (e.type == EventType.MouseDown && bar.Contains(e.mousePosition)) { _drag = true; _dragOff = e.mousePosition - new Vector2(s_rect.x, s_rect.y); e.Use(); }
            else if (_drag && e.type == EventType.MouseDrag) { s_rect.x = e.mousePosition.x - _dragOff.x; s_rect.y = e.mousePosition.y - _dragOff.y; e.Use(); }
            else if (_drag && (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp)) { _drag = false; SavePos(); e.Use(); }
        }
        /// <summary>
        /// Saved with one decimal and invariant culture, such as "1540.0,16.0", so EnsureRect
        /// parses it back the same way under any locale.
        /// </summary>
        private static void SavePos() { try { DartSettings.SetString("lobbybrowser_pos", s_rect.x.ToString("F1", CultureInfo.InvariantCulture) + "," + s_rect.y.ToString("F1", CultureInfo.InvariantCulture)); } catch { } }
        private static void EnsureRect()
        {
            if (s_rectLoaded) return;
            s_rectLoaded = true;
            // The default is the top-right corner with 16 px margins, e.g. x = 1920 - 364 - 16 =
            // 1540 on a 1920 px screen. A saved value that does not split into two parsable
            // numbers keeps this default, and the height of 10 is replaced on the first draw.
            float x = Screen.width - PanelW - 16f, y = 16f;
            try { string raw = DartSettings.GetString("lobbybrowser_pos", null); if (!string.IsNullOrEmpty(raw)) { string[] p = raw.Split(','); float fx, fy; if (p.Length == 2 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out fx) && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out fy)) { x = fx; y = fy; } } } catch { }
            s_rect = new Rect(x, y, PanelW, 10f);
        }

        private static bool InAnyRoom() { try { return DartBridge.IsInPhotonRoom(); } catch { return false; } }
        private void DoRegionSwitch(string code)
        {
            // Region switches are refused in a match or in any room, so the region can only change
            // from the main menu.
            if (InActiveMatch()) { _regionStatus = "blocked (in match)"; return; }
            if (InAnyRoom()) { _regionStatus = "return to main menu"; return; }
            try { var os = OS(); if (os != null) os.CurrentPhotonRooms.Clear(); } catch { }  // flush the cache
            // Sets both the preferred and the live online region; if the first call throws, the
            // second is skipped.
            try { DartBridge.SetPreferredRegion(code); DartBridge.TrySetOnlineRegion(code); } catch { }
            try
            {
                string cur = (DartBridge.NormalizeRegionCode(DartBridge.GetCurrentRegion()) ?? "").ToLowerInvariant();
                string pref = (DartBridge.NormalizeRegionCode(DartBridge.GetPreferredRegion()) ?? "").ToLowerInvariant();
                _curRegion = cur;
                // Reads the region back. If either the current or the preferred region already
                // equals the target, the status confirms it as "-> EU" and so on; otherwise it
                // reads "switching..." until a later poll sees the change.
                _regionStatus = (cur == code || pref == code) ? ("-> " + RegionTag(code)) : "switching...";
            }
            catch { }
            // Leaves any scan view and forces a poll, so the feed is reset for the new region on
            // the next frame.
            _showScan = false; _nextScan = 0f;
        }

        private void DoJoin(string roomId, string region, bool isPrivate, bool spectator)
        {
            if (string.IsNullOrEmpty(roomId)) return;
            // Already in the room being joined? Refuse cleanly with a short notice.
            bool amAlready = false; try { amAlready = DartBridge.IsAlreadyInRoomLive(roomId); } catch { }
            if (amAlready) { _regionStatus = "already in this lobby"; return; }
            // Only one join runs at a time; a second click while busy names the pending room
            // instead.
            if (JoinBusy) { _regionStatus = "joining " + Short(_joinBusyRoom) + " - please wait"; return; }
            // The busy slot is claimed before either path is taken, and the generation is bumped
            // so that any older LeaveThenJoin sees it was superseded.
            _joinBusyRoom = roomId; _joinBusySince = Time.unscaledTime;
            int gen = ++_joinGen;
            // Public, non-spectator joins use the platform lobby path; private rooms and
            // spectating do not.
            bool platformLobby = !isPrivate && !spectator;
            if (InActiveMatch() || InAnyRoom())
            {
                // In a room or match the leave must finish first, so the join moves to a
                // coroutine; if the coroutine cannot start, the busy slot is released.
                try { StartCoroutine(LeaveThenJoin(roomId, region, platformLobby, gen)); }
                catch { _joinBusyRoom = null; }
                return;
            }
            _regionStatus = "joining " + Short(roomId) + "...";
            JoinNow(roomId, region, platformLobby);
        }
        // Leave first (in-game → main menu), then wait until the leave has REALLY finished —
        // out of any room and back on the master with a connection we can act on — before moving
        // to the new lobby. Aborts if the user picked a different lobby meanwhile.
        private System.Collections.IEnumerator LeaveThenJoin(string roomId, string region, bool platformLobby, int gen)
        {
            _regionStatus = "leaving current lobby...";
            try { DartBridge.TryLeaveRoom(); } catch { }
            // Polls each frame for up to 8 s. Ready requires being out of every room and match and
            // back on the master.
            float deadline = Time.unscaledTime + 8f;
            bool ready = false;
            while (Time.unscaledTime < deadline)
            {
                if (gen != _joinGen) yield break;  // superseded — the newer join owns the busy flag
                try { ready = !InAnyRoom() && !InActiveMatch() && DartBridge.IsClientOnMaster(); } catch { ready = false; }
                if (ready) break;
                yield return null;
            }
            // Checked again after each wait, because a newer join or a disconnect can bump
            // _joinGen at any yield.
            if (gen != _joinGen) yield break;
            // A leave that never completes releases the busy slot, so other joins become possible
            // again.
            if (!ready) { _joinBusyRoom = null; _regionStatus = "could not leave the current lobby - try again"; yield break; }
            yield return new WaitForSecondsRealtime(0.3f);  // let the master settle before re-targeting
            if (gen != _joinGen) yield break;
            _regionStatus = "joining " + Short(roomId) + "...";
            JoinNow(roomId, region, platformLobby);
        }
        // platformLobby picks the join path (public lobbies use the native lobby flag).
        private void JoinNow(string roomId, string region, bool platformLobby)
        {
            if (string.IsNullOrEmpty(roomId)) return;
            try
            {
                string cur = (DartBridge.NormalizeRegionCode(DartBridge.GetCurrentRegion()) ?? "").ToLowerInvariant();
                // An empty region means joining in the current region, while a different region is
                // passed through for the bridge to use. Example: current "eu" and room "eu" give
                // "", while room "us" gives "us".
                string reg = (string.IsNullOrEmpty(region) || region == cur) ? "" : region;
                // Join options are set just before the attempt, with one try, and platformLobby
                // chooses the public or private path.
                DartBridge.SetNextJoinOptions(platformLobby, /*tryCount*/ 1);
                var r = DartBridge.TryJoinRoom(roomId, reg);
                // An immediate failure releases the busy slot here; otherwise OnRoomJoinFinished
                // or the 25 s timeout releases it later.
                if (!r.Item1) { _joinBusyRoom = null; _regionStatus = "join failed: " + (r.Item2 ?? "?"); }
                // success outcome arrives via the RoomJoinFinished event
            }
            catch (Exception e) { _joinBusyRoom = null; _regionStatus = "join failed: " + e.Message; }
        }
    }
}
