// DartNet — singleton TCP client for the community bot bridge. Sends HELLO on
// connect, relays outgoing verbs and applies incoming ones (link state, roles,
// queue / match state, lobby requests, prompts, set score, challenge acks).
//
// Wire protocol (line-delimited TCP, "\n" line endings):
//   C->S: HELLO 1 - [steam=<steam_id64>] mod=<mod_version>    (on connect)
//   C->S: PREFS region=<id|__none__> auto=<0|1>                (right after HELLO)
//   C->S: PONG                                                 (answer to PING)
//   S->C: LINK_ACK <displayName> [uid=<id>]                    (link completed)
//   S->C: ROLES <guildName>|<role1>|<role2>|...
//   S->C: LOBBY_OFFER <code>|<host_name>
//   S->C: QSTATUS queue <pos> <total> [cd <sec> <name>]
//         QSTATUS match <linked>|<name>|<steam64>
//         QSTATUS idle [cd <sec> <name>]
//   S->C: TOAST <body>                                         (general notification for player)

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Dart.Runtime
{
    internal sealed class DartNet : MonoBehaviour
    {
        private const int ProtocolVersion = 1;
        /// <summary>
        /// After any drop or failed connect, WorkerLoop sleeps for this many seconds (converted to
        /// 3000 ms) before it tries that port again.
        /// </summary>
        private const float ReconnectDelaySec = 3f;

        /// <summary>
        /// Set on the main thread by OnDestroy and read by every worker and reader thread. It is
        /// volatile so those loops see the change instead of keeping a cached false.
        /// </summary>
        private volatile bool _shutdown;

        // Raised by a worker when its port drops; Update applies the shared-state reset on the
        // main thread if no connection is up by then.
        private volatile bool _resetPending;

        // Bumped once per successful TCP connect, so other components can
        // detect bridge reconnections and re-emit their state.
        private static int s_connectGeneration;
        /// <summary>
        /// WorkerLoop raises the counter with Interlocked each time any connection completes a TCP
        /// connect. With two ports up, one reconnect round raises it by two. Callers compare it
        /// with a value they saved earlier to tell that a new connect has happened.
        /// </summary>
        public static int ConnectGeneration => s_connectGeneration;
        /// <summary>
        /// A static form of Connected for callers that hold no reference. It returns false when no
        /// instance exists and also when walking the connection list throws, because the exception
        /// is swallowed.
        /// </summary>
        public static bool AnyConnected
        {
            get
            {
                // The instance is read once into a local, so a later change to Instance during the
                // loop does not switch which list is walked.
                DartNet inst = DartNet.Instance;
                if (inst == null) return false;
                try
                {
                    for (int i = 0; i < inst._connections.Count; i++)
                        if (inst._connections[i].Connected) return true;
                }
                catch { }
                return false;
            }
        }

        // Set when the bridge (re)connects to the bot, so a join right after
        // a reconnect is deferred until the bot has had 6.5s to push fresh
        // QSTATUS state.
        private static long s_lastBridgeConnectUtcTicks;
        /// <summary>
        /// JOIN_ROOM compares the connection's age with this window. If the join arrives 2.0 s
        /// after connect, it waits the remaining 4.5 s before starting.
        /// </summary>
        private const float JoinFreshnessMinSeconds = 6.5f;

        /// <summary>
        /// Filled once in Awake from Steamworks. It stays empty when the read throws or returns id
        /// 0, and HELLO then omits the steam= field.
        /// </summary>
        public static string SteamId64 { get; private set; } = "";

        /// <summary>
        /// Assigned by the first Awake that runs. Any later instance removes its own component and
        /// leaves this value unchanged.
        /// </summary>
        public static DartNet Instance { get; private set; }
        /// <summary>
        /// Written both from worker threads, with connect progress, and from the main thread, by
        /// verbs and commands. Whichever writes last sets what the UI shows.
        /// </summary>
        public string LastStatusMessage { get; private set; } = "Starting...";
        public string GuildName { get; private set; } = "";
        public string[] Roles { get; private set; } = new string[0];
        public string LinkedUserId { get; private set; } = "";
        public string LinkedUserTag { get; private set; } = "";
        /// <summary>
        /// Trimmed and upper-cased from LINK_CODE. Nothing in this class ever clears it, so it
        /// keeps the last code even after a link or unlink.
        /// </summary>
        public string LinkCode { get; private set; } = "";
        /// <summary>
        /// True while at least one connection reports itself connected. WorkerLoop's finally block
        /// checks this to decide whether to wipe the shared state, so one surviving port keeps that
        /// state alive.
        /// </summary>
        public bool Connected
        {
            get
            {
                for (int i = 0; i < _connections.Count; i++)
                    if (_connections[i].Connected) return true;
                return false;
            }
        }
        /// <summary>
        /// LINK_ACK sets it. UNLINK_ACK clears it, and so does the moment every connection has
        /// dropped.
        /// </summary>
        public bool IsLinked { get; private set; }
        /// <summary>
        /// Only non-negative integers from ONLINE are accepted. The count drops to 0 when the last
        /// connection goes down.
        /// </summary>
        public int OnlineCount { get; private set; }

        // Matchmaking state
        public string QState { get; private set; } = "idle";
        /// <summary>
        /// QState holds the raw first token of QSTATUS. Only "queue" and "match" get their own
        /// branch; any other token falls into the idle branch, which resets the fields.
        /// </summary>
        public int QPos { get; private set; }
        public int QTotal { get; private set; }
        public string OpponentName { get; private set; } = "";
        public bool OpponentLinked { get; private set; }
        /// <summary>
        /// Written in the match branch and cleared in the idle branch. The queue branch leaves it
        /// unchanged.
        /// </summary>
        public string OpponentSteam64 { get; private set; } = "";
        // "none" | "host" | "guest" — guest means another player hosts this set; press
        // Join Lobby instead of Create Local Lobby.
        public string HostRole { get; private set; } = "none";
        /// <summary>
        /// Filled only when HOST_ROLE is "guest" and carries a name= token, with underscores turned
        /// into spaces. It is cleared by any other role or by an idle QSTATUS.
        /// </summary>
        public string HostName { get; private set; } = "";

        // Queue cooldown reported by the bot in QSTATUS; the client doesn't tick it.
        public int CooldownSecondsLeft { get; private set; }
        /// <summary>
        /// Both cooldown fields are reset on every QSTATUS and refilled only when that message
        /// carries a "cd" part. They therefore show only as long as the bot keeps repeating the
        /// cooldown.
        /// </summary>
        public string CooldownOpponentName { get; private set; } = "";

        // Region picker state.
        // state == "picking" while waiting for a pick; "locked" once a region
        // has been settled.
        public string RegionState { get; private set; } = "none";  // "none" | "picking" | "locked"
        /// <summary>
        /// The entries are trimmed and lower-cased, and empty ones are dropped. The array is
        /// non-empty only while RegionState is "picking".
        /// </summary>
        public string[] SharedRegions { get; private set; } = new string[0];
        public string LockedRegion { get; private set; } = "";     // canonical id of the locked region
        public string LockedRegionMethod { get; private set; } = ""; // human text; empty = no line yet
        /// <summary>
        /// A shortcut for UI code. It is true only between a SET_REGIONS picking message and the
        /// next locked, none or full-disconnect reset.
        /// </summary>
        public bool RegionPickActive => RegionState == "picking";

        // Global server counters (queued | ongoing match). -1 until the first
        // `QGLOBAL` push from the bot.
        public int QGlobalQueued { get; private set; } = -1;
        /// <summary>
        /// The first QGLOBAL replaces the -1 values. A field that fails to parse becomes 0, never
        /// -1 again.
        /// </summary>
        public int QGlobalOngoing { get; private set; } = -1;

        /// <summary>
        /// Both lobby fields come from the last LOBBY_OFFER and are cleared only when every
        /// connection is down.
        /// </summary>
        public string LastLobbyCode { get; private set; } = "";
        public string LastLobbyHost { get; private set; } = "";

        // Set scoreboard (last SET_SCORE).
        public string ScoreName1 { get; private set; } = "";
        public string ScoreName2 { get; private set; } = "";
        public int Score1 { get; private set; }
        public int Score2 { get; private set; }
        public int ScoreTarget { get; private set; }
        /// <summary>
        /// The score fields are overwritten together on every SET_SCORE. A key missing from the
        /// message resets its field to 0 or empty rather than keeping the old value.
        /// </summary>
        public string ScoreMap { get; private set; } = "";

        // Community published-set rooms (last fetched SET_ROOMS).
        public struct DartSetRoom
        {
            /// <summary>
            /// Room, Region and Kind are stored as sent. P1 and P2 have underscores turned into
            /// spaces, and the three numbers become 0 when they fail to parse.
            /// </summary>
            public string Room, Region, P1, P2, Kind;
            public int S1, S2, Target;
        }
        /// <summary>
        /// Each SET_ROOMS builds a new list and swaps the reference, rather than editing this list.
        /// A caller still holding the old list keeps an unchanged snapshot.
        /// </summary>
        private static List<DartSetRoom> s_dartSets = new List<DartSetRoom>();
        public static List<DartSetRoom> DartSets => s_dartSets;
        /// <summary>
        /// Holds Time.unscaledTime at the last SET_ROOMS, including one that carried no rooms.
        /// Readers can compare it with the current unscaled time to judge how old the list is.
        /// </summary>
        public static float DartSetsReceivedAt { get; private set; }

        // Dedup key for the set-found flash: last opponent identity the
        // overlay was fired for.
        private static string s_lastSetFoundKey = "";

        // Queue-rejoin offer.
        // Bot pushes "REQUEUE_OFFER id=<n> expires=<sec>". If accepted, the
        // client sends "REQUEUE_REQUEST id=<n>".
        public string RequeueOfferId { get; private set; } = "";
        /// <summary>
        /// Set to realtimeSinceStartup plus the offer's expires value, 60 when absent. For example,
        /// expires=45 arriving at 100 s gives 145 s. Accepting the offer clears the id but leaves
        /// this time.
        /// </summary>
        public float RequeueOfferExpiresAt { get; private set; }

        // Last Steam community profile URL the bot asked us to open via the
        // OPEN_STEAM_PROFILE verb.
        public string LastOpenedSteamProfile { get; private set; } = "";

        // Player rank / elo profile (pushed by bot as PROFILE).
        public bool HasProfile { get; private set; }
        /// <summary>
        /// All profile fields are replaced together on each PROFILE. A key missing from that
        /// message becomes 0 or empty, and HasProfile turns true even if every key was missing.
        /// </summary>
        public int ProfileRank { get; private set; }
        public string ProfileTier { get; private set; } = "";
        public int ProfileElo { get; private set; }
        public int ProfilePeakElo { get; private set; }
        public int ProfileWins { get; private set; }
        public int ProfileLosses { get; private set; }
        public int ProfileMatches { get; private set; }
        public int ProfileStreak { get; private set; }
        /// <summary>
        /// AUTOLINK_OK sets both to true. AUTOLINK_NEEDED and UNLINK_ACK set Answered true and
        /// Configured false, and a full disconnect sets both false. So Answered tells "no reply
        /// yet" apart from "reply says linking is needed".
        /// </summary>
        public bool AutoLinkConfigured { get; private set; }
        public bool AutoLinkAnswered { get; private set; }
        public string BotHost => _host;
        /// <summary>
        /// Local builds use loopback HTTP on port 8080. Other builds use HTTPS on the chosen bot
        /// host with no port, so the TCP bridge ports never appear in this URL.
        /// </summary>
        public string BotHttpBase => DartBuildInfo.IsLocal ? "http://127.0.0.1:8080" : "https://" + _host;

        /// <summary>
        /// Awake overwrites this default with a sidecar file value or the environment override when
        /// either is present.
        /// </summary>
        private string _host = "relay-host.example";
        private int _port = 27845;
        /// <summary>
        /// One Connection and worker thread is started per entry. Local builds and a valid port
        /// environment variable replace the list with a single port.
        /// </summary>
        private int[] _ports = new int[] { 27845 };

        // ---- Multi-port connections ----
        // Each port is backed by an independent TCP client with its own worker
        // thread, reader thread and reconnect loop. Every connection sends the
        // same HELLO, and every outgoing line is queued on all of them.

        private sealed class Connection
        {
            public readonly string Host;
            public readonly int Port;
            /// <summary>
            /// The worker field is set once in Awake. Client, Reader and Writer are replaced on
            /// every connect attempt and set back to null in WorkerLoop's finally block.
            /// </summary>
            public Thread Worker;
            public TcpClient Client;
            public StreamReader Reader;
            public StreamWriter Writer;
            /// <summary>
            /// A plain field written by the worker thread and read by the main thread through
            /// Connected and AnyConnected.
            /// </summary>
            public bool Connected;
            /// <summary>
            /// The queue outlives reconnects. Lines queued while the port is down are sent after
            /// the next HELLO and PREFS, subject to the 200-line cap in WorkerLoop.
            /// </summary>
            public readonly ConcurrentQueue<string> Outgoing = new ConcurrentQueue<string>();
            public Connection(string h, int p) { Host = h; Port = p; }
        }

        /// <summary>
        /// Filled only in Awake, before each worker starts, and never changed afterwards. The
        /// threads and properties that walk it therefore always see the same entries.
        /// </summary>
        private readonly List<Connection> _connections = new List<Connection>();
        /// <summary>
        /// Every reader thread pushes into this one queue, and only Update drains it. All verb
        /// handling therefore runs on the Unity main thread, and a line sent on several ports is
        /// handled once per copy.
        /// </summary>
        private readonly ConcurrentQueue<string> _incoming = new ConcurrentQueue<string>();

        // ---- Unity lifecycle ----

        private void Awake()
        {
            // A second instance destroys only this component, not its GameObject, so it never
            // starts threads of its own.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;

            // Bot URL selection:
            //   1. Local build → loopback bridge.
            //   2. Test build → host from sidecar bot-url-test.txt if present.
            //   3. Release build → host from sidecar bot-url.txt if present.
            //   4. No sidecar → built-in default host.
            // DART_BRIDGE_HOST / DART_BRIDGE_PORT env vars override the result
            // on every build.
            try
            {
                // Local builds ignore the sidecar files and use loopback with a single port. Test
                // and release builds keep the default port list and change only the host.
                if (DartBuildInfo.IsLocal)
                {
                    _host = "127.0.0.1";
                    _ports = new[] { 27846 };
                    _port = 27846;
                }
                else if (DartBuildInfo.IsTestRealm)
                {
                    string ts = ReadHostFromSidecar("bot-url-test.txt");
                    if (!string.IsNullOrEmpty(ts)) _host = ts;
                }
                else
                {
                    // Release build: release-realm sidecar override if present.
                    string ts = ReadHostFromSidecar("bot-url.txt");
                    if (!string.IsNullOrEmpty(ts)) _host = ts;
                }

                // The DART_ variables are checked first and the SR2E_ ones are used as a fallback.
                // A host override applies on every build, including local.
                var hostEnv = Environment.GetEnvironmentVariable("DART_BRIDGE_HOST")
                            ?? Environment.GetEnvironmentVariable("SR2E_BRIDGE_HOST");
                var portEnv = Environment.GetEnvironmentVariable("DART_BRIDGE_PORT")
                            ?? Environment.GetEnvironmentVariable("SR2E_BRIDGE_PORT");
                if (!string.IsNullOrEmpty(hostEnv)) _host = hostEnv;
                // A port value that does not parse as an int is ignored, and the port list from
                // the build branch stays in force.
                if (!string.IsNullOrEmpty(portEnv) && int.TryParse(portEnv, out int portInt))
                {
                    _ports = new[] { portInt };
                    _port = portInt;   // legacy alias = lead
                }
                else
                {
                    _port = _ports[0];
                }
            }
            catch { }

            // Steam id, read directly from the Steam API.
            try
            {
                // If the Steam call throws, the message is logged and SteamId64 stays empty, so
                // the bridge still starts, just without a steam= field.
                ulong myId = Steamworks.SteamUser.GetSteamID().m_SteamID;
                if (myId != 0ul) SteamId64 = myId.ToString();
            }
            catch (Exception e)
            {
                Debug.Log($"[DartNet] Steam id read failed: {e.Message}");
            }

            // Logs the final host, port list and Steam id before any thread starts, which shows
            // which override won.
            Debug.Log($"[DartNet] Awake. host={_host} ports=[{string.Join(",", Array.ConvertAll(_ports, x => x.ToString()))}] steam={(string.IsNullOrEmpty(SteamId64) ? "(none)" : SteamId64)}");

            // Spawn one TCP client per port.
            foreach (var p in _ports)
            {
                // conn is declared inside the loop, so each lambda captures its own Connection.
                // Each worker thread therefore serves exactly one port.
                var conn = new Connection(_host, p);
                // A background thread does not keep the process alive on exit. The name carries
                // the port so threads can be told apart in a debugger.
                conn.Worker = new Thread(() => WorkerLoop(conn)) { IsBackground = true, Name = "DartNet:" + p };
                _connections.Add(conn);
                // The connection is added to the list before its thread starts, so Connected and
                // the finally block's all-down check already include it.
                conn.Worker.Start();
            }
        }

        private void OnDestroy()
        {
            // The flag is set before the clients are closed. Closing a client breaks a blocked
            // read or write, and the loop then sees the flag and exits instead of reconnecting. A
            // worker asleep between attempts checks the flag once it wakes.
            _shutdown = true;
            foreach (var c in _connections)
            {
                try { c.Client?.Close(); } catch { }
            }
        }

        private void Update()
        {
            // Drain any incoming messages and apply to local state.
            while (_incoming.TryDequeue(out var line))
            {
                // Each line gets its own try, so a throwing handler is logged and the rest of the
                // queued lines are still applied in the same frame.
                try { HandleIncoming(line); }
                catch (Exception e) { Debug.LogWarning($"[DartNet] handle: {e.Message}"); }
            }
            if (_resetPending)
            {
                _resetPending = false;
                if (!Connected) ResetSharedState();
            }
        }

        // Wipes link, queue, region, lobby, profile and auto-link state after the last port
        // drops. Roles, linked user tag, host role, scores, cooldown and the opponent Steam id
        // are left as they were.
        private void ResetSharedState()
        {
            IsLinked = false;
            OnlineCount = 0;
            QState = "idle"; QPos = 0; QTotal = 0; OpponentName = ""; OpponentLinked = false;
            RegionState = "none"; SharedRegions = new string[0]; LockedRegion = ""; LockedRegionMethod = "";
            LastLobbyCode = ""; LastLobbyHost = "";
            HasProfile = false;
            AutoLinkAnswered = false;
            AutoLinkConfigured = false;
            LastStatusMessage = "Bridge offline (waiting for bot)";
        }

        // Public commands.
        public void SendRefreshRoles()
        {
            Send("REFRESH_ROLES");
            // The status text changes right away; the bot's ROLES reply later replaces the role
            // list.
            LastStatusMessage = "Refreshing roles…";
        }

        public void SendUnlink()
        {
            Send("UNLINK");
            LastStatusMessage = "Unlinking…";
        }

        /// <summary>
        /// Does nothing when no offer is pending. It does not compare RequeueOfferExpiresAt with
        /// the current time before sending.
        /// </summary>
        public void SendRequeueAccept()
        {
            // Accept the bot's requeue offer. Clears the prompt locally.
            if (string.IsNullOrEmpty(RequeueOfferId)) return;
            // Clearing the id right after sending makes a second press a no-op, since the guard
            // above then returns early.
            Send("REQUEUE_REQUEST id=" + RequeueOfferId);
            RequeueOfferId = "";
        }

        public void SendSettingsExportRequest()
        {
            // Pull the bot's last-saved settings snapshot for this user.
            Send("SETTINGS_EXPORT_REQUEST");
        }

        /// <summary>
        /// Empty input sends nothing. Spaces become underscores so the blob stays one token, and
        /// SETTINGS_EXPORT_RESULT reverses this by turning underscores back into spaces.
        /// </summary>
        public void SendSettingsImport(string b64Json)
        {
            // Push the local settings snapshot to the bot.
            if (string.IsNullOrEmpty(b64Json)) return;
            Send("SETTINGS_IMPORT b64=" + b64Json.Replace(' ', '_'));
        }

        /// <summary>
        /// A static entry point for other components. It does nothing while no instance exists and
        /// swallows any exception from Send.
        /// </summary>
        public static void Notify(string line)
        {
            try { Instance?.Send(line); } catch { }
        }

        // Queue a line on EVERY connection; each connection has its own queue,
        // so any one success covers the case where one port is rate-limited.
        public void Send(string line)
        {
            // Empty lines are dropped. Any other line is logged, shown on the overlay if the
            // filter lets it through, and queued on every connection. The bot receives one copy
            // per connected port, and a port that is down keeps its copy queued until it
            // reconnects.
            if (string.IsNullOrEmpty(line)) return;
            Debug.Log($"[DartNet] >> {line}");
            DartDebugOverlay.Log(FilterForOverlay("→ " + line));
            for (int i = 0; i < _connections.Count; i++)
                _connections[i].Outgoing.Enqueue(line);
        }

        // Whitelist-style filter: only hub-relevant outgoing verbs reach the
        // overlay (room / lobby lifecycle, queue transitions, roles). Per-tick
        // traffic and everything else is dropped.
        private static string FilterForOverlay(string s)
        {
            // Returns null for lines the overlay should not show. Matching is a substring test
            // anywhere in the line, so "→ REFRESH_ROLES" passes through the "ROLES" check. The
            // "_step " test comes first, so a step line that also contains a listed verb is still
            // dropped.
            if (string.IsNullOrEmpty(s)) return null;
            // Unconditional drop: per-frame input from the round sim.
            if (s.IndexOf("_step ", StringComparison.Ordinal) >= 0) return null;
            if (s.IndexOf("ROOM_CREATED", StringComparison.Ordinal)       >= 0) return s;
            if (s.IndexOf("JOINED ", StringComparison.Ordinal)            >= 0) return s;
            if (s.IndexOf("LOBBY_JOINED", StringComparison.Ordinal)       >= 0) return s;
            if (s.IndexOf("LOBBY_LEFT", StringComparison.Ordinal)         >= 0) return s;
            if (s.IndexOf("LOBBY_LEFT_SELF", StringComparison.Ordinal)    >= 0) return s;
            if (s.IndexOf("MAP_END", StringComparison.Ordinal)            >= 0) return s;
            if (s.IndexOf("ENQUEUE", StringComparison.Ordinal)            >= 0) return s;
            if (s.IndexOf("DEQUEUE", StringComparison.Ordinal)            >= 0) return s;
            if (s.IndexOf("MAKE_LOBBY", StringComparison.Ordinal)         >= 0) return s;
            if (s.IndexOf("JOIN_OPPONENT_LOBBY", StringComparison.Ordinal)>= 0) return s;
            if (s.IndexOf("ROLES", StringComparison.Ordinal)              >= 0) return s;
            return null;
        }

        // Incoming filter: hide high-volume background traffic (pings, queue
        // status, set info, roles); a whitelist of player-facing verbs passes.
        private static string FilterIncomingForOverlay(string s)
        {
            // The line arrives prefixed with "← ", so " PING" with its leading space matches the
            // verb right after the arrow. The drop checks run before the pass checks: "← QSTATUS
            // match …" is hidden and "← TOAST hi" is shown. Unlike outgoing traffic, incoming
            // ROLES is hidden.
            if (string.IsNullOrEmpty(s)) return null;
            if (s.IndexOf(" PING", StringComparison.Ordinal)  >= 0) return null;
            if (s.IndexOf(" QSTATUS", StringComparison.Ordinal) >= 0) return null;
            if (s.IndexOf(" SET_INFO", StringComparison.Ordinal) >= 0) return null;
            if (s.IndexOf(" ROLES", StringComparison.Ordinal)    >= 0) return null;
            if (s.IndexOf("CREATE_ROOM", StringComparison.Ordinal)      >= 0) return s;
            if (s.IndexOf("JOIN_ROOM", StringComparison.Ordinal)        >= 0) return s;
            if (s.IndexOf("LEAVE_ROOM", StringComparison.Ordinal)       >= 0) return s;
            if (s.IndexOf("LOBBY_OFFER", StringComparison.Ordinal)      >= 0) return s;
            if (s.IndexOf("TOAST", StringComparison.Ordinal)            >= 0) return s;
            if (s.IndexOf("INGAME_CHAT", StringComparison.Ordinal)      >= 0) return s;
            if (s.IndexOf("LINK_ACK", StringComparison.Ordinal)         >= 0) return s;
            return null;
        }

        // ---- Worker thread: connect, pump, reconnect ----

        private void WorkerLoop(Connection conn)
        {
            // Each pass connects, sends the handshake, pumps until the link drops, cleans up and
            // sleeps. The loop ends only when _shutdown is set, so a failing port is retried every
            // 3 s for as long as the component lives.
            while (!_shutdown)
            {
                try
                {
                    // Progress text is written from this background thread, so with several ports
                    // the status shows whichever port wrote last.
                    LastStatusMessage = $"Connecting to {conn.Host}:{conn.Port}...";
                    conn.Client = new TcpClient();
                    conn.Client.NoDelay = true;

                    // Time-bounded connect.
                    var ar = conn.Client.BeginConnect(conn.Host, conn.Port, null, null);
                    // The wait is capped at 2000 ms. On timeout the client is closed and a
                    // TimeoutException goes to the catch below, which leads to the finally cleanup
                    // and the reconnect delay.
                    if (!ar.AsyncWaitHandle.WaitOne(2000))
                    {
                        try { conn.Client.Close(); } catch { }
                        throw new TimeoutException("connect timeout");
                    }
                    // EndConnect raises any error from the connect attempt, such as a refused
                    // connection, so that failure takes the same catch-and-retry path.
                    conn.Client.EndConnect(ar);

                    var stream = conn.Client.GetStream();
                    conn.Reader = new StreamReader(stream, Encoding.UTF8);
                    // UTF8Encoding(false) writes no byte-order mark ahead of HELLO. AutoFlush
                    // pushes each WriteLine to the socket at once, and NewLine is "\n" to match
                    // the line-delimited protocol.
                    conn.Writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

                    // Marked connected and counted in the generation before HELLO is written. A
                    // listener reacting to the new generation may therefore queue lines that go
                    // out after HELLO and PREFS.
                    conn.Connected = true;
                    Interlocked.Increment(ref s_connectGeneration);
                    LastStatusMessage = $"Connected (:{conn.Port}).";
                    Debug.Log($"[DartNet:{conn.Port}] Connected. steam={(string.IsNullOrEmpty(SteamId64) ? "(none)" : SteamId64)}");

                    // HELLO must be the first line — bot parses verb-then-args.
                    // The steam id is included when known; the mod build
                    // identifier is always appended.
                    string hello = $"HELLO {ProtocolVersion} -";
                    // When SteamId64 is empty the line is "HELLO 1 -" followed only by the mod
                    // field.
                    if (!string.IsNullOrEmpty(SteamId64)) hello += $" steam={SteamId64}";
                    hello += $" mod={DartBuildInfo.Version}";
                    conn.Writer.WriteLine(hello);
                    // Stamp bridge-connect time so JoinRoom can defer until the
                    // bot has had a chance to push fresh QSTATUS state.
                    // Interlocked.Exchange makes the 64-bit store atomic, since the main thread
                    // reads this value in JOIN_ROOM.
                    System.Threading.Interlocked.Exchange(ref s_lastBridgeConnectUtcTicks, DateTime.UtcNow.Ticks);

                    // Push the local region preference settings to the bot.
                    // A blank preferred region is sent as "__none__".
                    try
                    {
                        string rp = DartSettings.GetString("preferred_region", "");
                        bool rauto = DartSettings.GetBool("auto_pick_region", false);
                        // For example, a preferred region of "eu west" with auto off sends "PREFS
                        // region=eu_west auto=0", and an empty setting sends region=__none__. A
                        // settings read that throws skips PREFS but keeps the connection.
                        if (string.IsNullOrEmpty(rp)) rp = "__none__";
                        string rp2 = rp.Replace(' ', '_');
                        // Written directly, not through Outgoing, so on every connection the bot
                        // always sees HELLO then PREFS before any queued line.
                        conn.Writer.WriteLine("PREFS region=" + rp2 + " auto=" + (rauto ? "1" : "0"));
                    }
                    catch { }

                    // Blocks until this connection drops or shutdown is set. A write failure
                    // inside it is rethrown and lands in the catch below.
                    PumpLoop(conn);
                }
                catch (Exception e)
                {
                    Debug.Log($"[DartNet:{conn.Port}] connect/pump failed: {e.GetType().Name}: {e.Message}");
                }
                finally
                {
                    // Disposing the reader and closing the client also makes the reader thread's
                    // blocked ReadLine return or throw, so that thread ends with the connection.
                    conn.Connected = false;
                    try { conn.Reader?.Dispose(); } catch { }
                    try { conn.Writer?.Dispose(); } catch { }
                    try { conn.Client?.Close(); } catch { }
                    conn.Reader = null;
                    conn.Writer = null;
                    conn.Client = null;
                    // Reset shared state only when ALL connections are down.
                    if (!Connected)
                    {
                        // The wipe itself runs on the main thread in Update.
                        _resetPending = true;
                    }
                }

                if (_shutdown) break;
                // Cap the stale outgoing backlog on this conn before reconnecting.
                while (conn.Outgoing.Count > 200 && conn.Outgoing.TryDequeue(out _)) { }
                Thread.Sleep((int)(ReconnectDelaySec * 1000));
            }
        }

        private void PumpLoop(Connection conn)
        {
            // Reader runs in its own thread (StreamReader.ReadLine blocks). We
            // poll the writer queue at 33ms while the reader pushes lines into
            // the shared incoming queue.
            var reader = conn.Reader;
            // A new reader thread starts per connection attempt. It ends when ReadLine returns
            // null because the peer closed, or throws because the socket was closed, and its
            // exceptions are swallowed. Lines from every port go into the shared incoming queue.
            var readerThread = new Thread(() =>
            {
                try
                {
                    string line;
                    while (!_shutdown && (line = reader.ReadLine()) != null)
                    {
                        _incoming.Enqueue(line);
                    }
                }
                catch { }
            }) { IsBackground = true, Name = "DartNet.Reader:" + conn.Port };
            readerThread.Start();

            // Loops while this client exists and reports itself connected. When the loop ends
            // without an exception, WorkerLoop's finally block still runs and the reconnect
            // follows.
            while (!_shutdown && conn.Client != null && conn.Client.Connected && readerThread.IsAlive)
            {
                bool wrote = false;
                while (conn.Outgoing.TryDequeue(out var line))
                {
                    // A line that fails to write is queued again at the tail, behind any later
                    // lines, before the exception ends the pump. It is retried after reconnect,
                    // but possibly out of its original order.
                    try { conn.Writer.WriteLine(line); wrote = true; }
                    catch { conn.Outgoing.Enqueue(line); throw; }
                }
                // Sleeps only when nothing was written, so a busy queue drains without pause while
                // an idle one is polled about every 33 ms.
                if (!wrote) Thread.Sleep(33);
            }
        }

        // ---- Incoming dispatch ----

        // Deferred JOIN_ROOM: waits, then skips if a join for the same room is
        // already in flight or we are already in it; otherwise starts the join.
        private IEnumerator DeferredJoinRoom(string name, float waitSec, string region = "")
        {
            if (waitSec > 0f)
                yield return new WaitForSecondsRealtime(waitSec);
            // Re-check in-flight guard: after the wait, a previous attempt
            // may still be running on its own coroutine and we'd be redundant.
            if (DartBridge.IsJoinPendingFor(name))
            {
                Debug.Log($"[DartNet] deferred JOIN_ROOM skipped (already in flight): {name}");
                yield break;
            }
            // If we ended up in the requested lobby while we waited, don't
            // start a fresh join flow; just resend the current room notification.
            if (DartBridge.IsAlreadyInRoom(name))
            {
                Debug.Log($"[DartNet] deferred JOIN_ROOM skipped (already in room): {name}");
                DartBridge.ResendCurrentRoomNotification(false);
                yield break;
            }
            Debug.Log($"[DartNet] deferred JOIN_ROOM firing: {name}{(string.IsNullOrEmpty(region) ? "" : " region=" + region)}");
            LastStatusMessage = "Joining room: " + name;
            // Reports to the bot that the deferred join is starting, using the same ERROR verb as
            // the defer report.
            Notify("ERROR join_room_deferred_firing room=" + name);
            // The join flow runs as its own coroutine, so this coroutine ends here while the join
            // continues.
            StartCoroutine(DartBridge.AutoJoinRoomFlow(name, region));
        }

        /// <summary>
        /// Always runs on the main thread from Update. The verb is the text before the first space
        /// and rest is everything after it. For example, "QSTATUS queue 3 10" gives verb QSTATUS
        /// and rest "queue 3 10", while a line with no space gets an empty rest. Verb matching is
        /// case-sensitive.
        /// </summary>
        private void HandleIncoming(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            Debug.Log($"[DartNet] << {line}");
            DartDebugOverlay.Log(FilterIncomingForOverlay("← " + line));
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1);

            switch (verb)
            {
                case "PING":
                {
                    // PONG goes through Send, so a PING on one port is answered on every connected
                    // port.
                    Send("PONG");
                    break;
                }
                case "AUTOLINK_NEEDED":
                {
                    AutoLinkConfigured = false;
                    AutoLinkAnswered = true;
                    Debug.Log("[DartNet] AUTOLINK_NEEDED " + rest);
                    break;
                }
                case "AUTOLINK_OK":
                {
                    AutoLinkConfigured = true;
                    AutoLinkAnswered = true;
                    Debug.Log("[DartNet] AUTOLINK_OK " + rest);
                    break;
                }
                case "LINK_CODE":
                {
                    LinkCode = (rest ?? "").Trim().ToUpperInvariant();
                    break;
                }
                case "LINK_ACK":
                {
                    // Formats accepted:
                    //   LINK_ACK
                    //   LINK_ACK <display_name>
                    //   LINK_ACK <display_name> uid=<id>
                    string raw = (rest ?? "").Trim();
                    string uid = "";
                    int uidAt = raw.IndexOf(" uid=", StringComparison.Ordinal);
                    if (uidAt >= 0)
                    {
                        uid = raw.Substring(uidAt + " uid=".Length).Trim();
                        raw = raw.Substring(0, uidAt).Trim();
                    }
                    LinkedUserTag = raw;
                    LinkedUserId = uid;
                    LastStatusMessage = "Linked: " + raw;
                    IsLinked = true;
                    break;
                }
                case "UNLINK_ACK":
                {
                    IsLinked = false;
                    AutoLinkConfigured = false;
                    AutoLinkAnswered = true;
                    Roles = new string[0];
                    HasProfile = false;
                    LinkedUserTag = "";
                    LinkedUserId = "";
                    LastStatusMessage = "Unlinked. Re-run /link to reconnect.";
                    Debug.Log("[DartNet] UNLINK_ACK");
                    break;
                }
                case "ROLES":
                {
                    // The first piece is the guild and the rest are roles, with empty pieces kept.
                    // For example, "G|A|B" gives guild G and roles [A, B]; "G" alone gives no
                    // roles; and an empty rest gives an empty guild name.
                    var parts = (rest ?? "").Split('|');
                    GuildName = parts.Length > 0 ? parts[0] : "";
                    if (parts.Length > 1)
                    {
                        var roles = new string[parts.Length - 1];
                        for (int i = 1; i < parts.Length; i++) roles[i - 1] = parts[i];
                        Roles = roles;
                    }
                    else Roles = new string[0];
                    Debug.Log($"[DartNet] Roles received from {GuildName}: {string.Join(", ", Roles)}");
                    break;
                }
                case "ONLINE":
                {
                    // A negative or unparsable value is ignored and the previous count stays.
                    if (int.TryParse(rest.Trim(), out int online) && online >= 0)
                        OnlineCount = online;
                    break;
                }
                case "TOAST":
                {
                    Debug.Log("[DartNet] TOAST " + rest);
                    // TOAST only replaces the status text. It drives no other state.
                    LastStatusMessage = rest;
                    break;
                }
                case "PROFILE":
                {
                    // PROFILE rank=<n> tier=<text> elo=<n> peak=<n> wins=<n> losses=<n> matches=<n> streak=<n>
                    string tier = "";
                    int rank = 0, elo = 0, peak = 0, wins = 0, losses = 0, matches = 0, streak = 0;
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        // Skips tokens without '=' and tokens that begin with '=', such as "=5",
                        // so an empty key is never matched.
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1);
                        if (k == "elo") int.TryParse(v, out elo);
                        else if (k == "peak") int.TryParse(v, out peak);
                        else if (k == "wins") int.TryParse(v, out wins);
                        else if (k == "losses") int.TryParse(v, out losses);
                        else if (k == "matches") int.TryParse(v, out matches);
                        else if (k == "streak") int.TryParse(v, out streak);
                        else if (k == "rank") int.TryParse(v, out rank);
                        else if (k == "tier") tier = v.Replace('_', ' ');
                    }
                    ProfileRank = rank;
                    ProfileTier = tier;
                    ProfileElo = elo;
                    ProfilePeakElo = peak;
                    ProfileWins = wins;
                    ProfileLosses = losses;
                    ProfileMatches = matches;
                    ProfileStreak = streak;
                    HasProfile = true;
                    Debug.Log($"[DartNet] PROFILE rank=#{rank} tier=\"{tier}\" elo={elo} peak={peak} {wins}W/{losses}L ({matches}) streak={streak}");
                    break;
                }
                case "HOST_ROLE":
                {
                    // HOST_ROLE <host|guest|none> [name=<host_display>]
                    int hsp = rest.IndexOf(' ');
                    string role = hsp < 0 ? rest : rest.Substring(0, hsp);
                    string args = hsp < 0 ? "" : rest.Substring(hsp + 1);
                    role = (role ?? "").Trim().ToLowerInvariant();
                    if (role != "host" && role != "guest") role = "none";
                    string hostName = "";
                    if (role == "guest" && !string.IsNullOrEmpty(args))
                    {
                        foreach (var seg in args.Split(' '))
                        {
                            int eq = seg.IndexOf('=');
                            if (eq > 0 && seg.Substring(0, eq) == "name")
                                hostName = seg.Substring(eq + 1).Replace('_', ' ');
                        }
                    }
                    HostRole = role;
                    HostName = hostName;
                    Debug.Log("[DartNet] HOST_ROLE " + HostRole + (HostRole == "guest" ? " host=\"" + HostName + "\"" : ""));
                    break;
                }
                case "CREATE_ROOM":
                {
                    // Spectating is stopped before the guards run, so it ends even when the create
                    // request is then refused or ignored.
                    string room = rest.Trim();
                    try { DartSpectatorReturnFix.StopSpectating(); } catch { }
                    // A guest must join the host's lobby instead of creating one.
                    if (string.Equals(HostRole, "guest", StringComparison.OrdinalIgnoreCase))
                    {
                        string host = string.IsNullOrEmpty(HostName) ? "the host" : HostName;
                        LastStatusMessage = host + " is hosting this set — press Join Lobby instead.";
                        Debug.LogWarning($"[DartNet] CREATE_ROOM refused: HostRole=guest host={HostName} requested={room}");
                        // Spaces in the host name become underscores so it stays one token in the
                        // ERROR report sent to the bot.
                        Notify("ERROR room_create_refused reason=guest_role host=" + HostName.Replace(' ', '_') + " requested=" + room);
                        break;
                    }
                    if (DartBridge.IsJoinPendingFor(room))
                    {
                        Debug.Log($"[DartNet] CREATE_ROOM ignored (already in flight): {room}");
                        LastStatusMessage = "Preparing lobby: " + room;
                        break;
                    }
                    // Already being in the room resends the current room notification, passing
                    // true here and false in the JOIN_ROOM path.
                    if (DartBridge.IsAlreadyInRoom(room))
                    {
                        Debug.Log($"[DartNet] CREATE_ROOM ignored (already in room): {room}");
                        DartBridge.ResendCurrentRoomNotification(true);
                        break;
                    }
                    LastStatusMessage = "Preparing lobby: " + room;
                    StartCoroutine(DartBridge.AutoCreateRoomFlow(room));
                    break;
                }
                case "JOIN_ROOM":
                {
                    // JOIN_ROOM <room> [region]
                    try { DartSpectatorReturnFix.StopSpectating(); } catch { }
                    string region = "";
                    // Splits into at most two parts, so the region is everything after the first
                    // space. For example, "r1 eu west" gives room r1 and region "eu west".
                    var parts = rest.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    string room = parts.Length > 0 ? parts[0] : "";
                    if (parts.Length > 1) region = parts[1].Trim();
                    if (DartBridge.IsJoinPendingFor(room))
                    {
                        Debug.Log($"[DartNet] JOIN_ROOM ignored (already in flight): {room}");
                        LastStatusMessage = "Joining room: " + room;
                        break;
                    }
                    if (DartBridge.IsAlreadyInRoom(room))
                    {
                        Debug.Log($"[DartNet] JOIN_ROOM ignored (already in room): {room}");
                        DartBridge.ResendCurrentRoomNotification(false);
                        break;
                    }
                    // Defer the join while the bridge connection is younger than
                    // the freshness window, so the bot can push current QSTATUS first.
                    float age = s_lastBridgeConnectUtcTicks != 0L
                        ? (float)(DateTime.UtcNow - new DateTime(s_lastBridgeConnectUtcTicks, DateTimeKind.Utc)).TotalSeconds
                        : float.MaxValue;
                    if (age < JoinFreshnessMinSeconds)
                    {
                        float wait = JoinFreshnessMinSeconds - age;
                        Debug.Log("[DartNet] JOIN_ROOM deferred " + wait.ToString("0.00") + "s (bridge age " + age.ToString("0.00") + "s < " + JoinFreshnessMinSeconds + "s): " + room);
                        LastStatusMessage = "Waiting for lobby to sync (" + Mathf.CeilToInt(wait) + "s)…";
                        // Tells the bot the join was deferred and for how long, with the values
                        // formatted to two decimals.
                        Notify("ERROR join_room_deferred reason=bridge_fresh age=" + age.ToString("0.00") + " wait=" + wait.ToString("0.00") + " room=" + room);
                        StartCoroutine(DeferredJoinRoom(room, wait, region));
                        break;
                    }
                    LastStatusMessage = "Joining room: " + room;
                    StartCoroutine(DartBridge.AutoJoinRoomFlow(room, region));
                    break;
                }
                case "LEAVE_ROOM":
                {
                    LastStatusMessage = "Leaving room.";
                    // Only the status text and the bridge's leave call happen here; no local queue
                    // or lobby field is cleared.
                    DartBridge.TryLeaveRoom();
                    break;
                }
                case "LOBBY_OFFER":
                {
                    // LOBBY_OFFER <code>|<host_name>
                    var parts = rest.Split(new[] { '|' }, 2);
                    LastLobbyCode = parts.Length > 0 ? parts[0] : "";
                    LastLobbyHost = parts.Length > 1 ? parts[1] : "";
                    LastStatusMessage = "Lobby offer from " + LastLobbyHost + ": " + LastLobbyCode;
                    Debug.Log($"[DartNet] LOBBY_OFFER {LastLobbyCode} host={LastLobbyHost}");
                    break;
                }
                case "INGAME_CHAT":
                {
                    // INGAME_CHAT [msg=]<text with underscores for spaces>
                    string msg = rest;
                    // The msg= prefix is optional. Every underscore becomes a space, so a literal
                    // underscore cannot reach the game chat.
                    if (msg.StartsWith("msg=")) msg = msg.Substring(4);
                    msg = msg.Replace('_', ' ');
                    Debug.Log("[DartNet] INGAME_CHAT local \"" + msg + "\"");
                    DartLobbyEvents.SendIngameChat(msg);
                    break;
                }
                case "QSTATUS":
                {
                    int qsp = rest.IndexOf(' ');
                    string state = qsp < 0 ? rest : rest.Substring(0, qsp);
                    string args = qsp < 0 ? "" : rest.Substring(qsp + 1);
                    // The previous state is kept so the match and idle branches can react only to
                    // transitions, for the flash and chat clearing.
                    string prevState = QState;
                    QState = state;
                    CooldownSecondsLeft = 0;
                    CooldownOpponentName = "";
                    if (state == "queue")
                    {
                        var parts = args.Split(' ');
                        int pos = 0, total = 0;
                        if (parts.Length >= 1) int.TryParse(parts[0], out pos);
                        if (parts.Length >= 2) int.TryParse(parts[1], out total);
                        QPos = pos;
                        QTotal = total;
                        OpponentName = "";
                        OpponentLinked = false;
                        // A cooldown is read only when at least five tokens are present and the
                        // third is "cd". For example, "3 10 cd 120 Blue_Fox" gives position 3,
                        // total 10, cooldown 120 s and opponent "Blue Fox".
                        if (parts.Length >= 5 && parts[2] == "cd")
                        {
                            int.TryParse(parts[3], out int cd);
                            CooldownSecondsLeft = cd;
                            CooldownOpponentName = parts[4].Replace('_', ' ');
                        }
                    }
                    else if (state == "match")
                    {
                        // Splits into at most three parts, so the Steam id keeps any trailing
                        // text. Only the exact string "1" counts as a linked opponent.
                        var parts = args.Split(new[] { '|' }, 3);
                        OpponentLinked = parts.Length > 0 && parts[0] == "1";
                        OpponentName = parts.Length > 1 ? parts[1] : "";
                        OpponentSteam64 = parts.Length > 2 ? parts[2].Trim() : "";
                        QPos = 0;
                        QTotal = 0;
                        // The flash fires only on entering match and only for an opponent key
                        // different from the last one. The key is the Steam id when present,
                        // otherwise the lower-cased name, and with neither there is no flash. The
                        // key is never cleared, so a rematch against the same opponent does not
                        // flash again.
                        if (prevState != "match")
                        {
                            string key = !string.IsNullOrEmpty(OpponentSteam64) ? "s64:" + OpponentSteam64
                                : !string.IsNullOrEmpty(OpponentName) ? "nick:" + OpponentName.ToLowerInvariant()
                                : "";
                            if (!string.IsNullOrEmpty(key) && key != s_lastSetFoundKey)
                            {
                                s_lastSetFoundKey = key;
                                try { SetFoundFlasher.Show(); } catch { }
                            }
                        }
                    }
                    else
                    {
                        // Every state other than queue or match lands here, clearing opponent and
                        // host-role data. Leaving a match also hides the flash and clears set
                        // chat.
                        QPos = 0;
                        QTotal = 0;
                        OpponentName = "";
                        OpponentLinked = false;
                        OpponentSteam64 = "";
                        HostRole = "none";
                        HostName = "";
                        if (prevState == "match")
                        {
                            try { SetFoundFlasher.Hide(); } catch { }
                            try { DartSetChat.Clear(); } catch { }
                        }
                        var parts = args.Length > 0 ? args.Split(' ') : new string[0];
                        // The idle form carries the cooldown from the first token. For example,
                        // "cd 90 Blue_Fox" gives 90 s against "Blue Fox".
                        if (parts.Length >= 3 && parts[0] == "cd")
                        {
                            int.TryParse(parts[1], out int cd);
                            CooldownSecondsLeft = cd;
                            CooldownOpponentName = parts[2].Replace('_', ' ');
                        }
                        // The status text changes only on a transition, so repeated idle pushes do
                        // not overwrite a newer message such as a TOAST.
                        if (prevState != "idle") LastStatusMessage = "Idle.";
                    }
                    Debug.Log($"[DartNet] QSTATUS {QState} opp=\"{OpponentName}\" linked={OpponentLinked} cd={CooldownSecondsLeft}s vs {CooldownOpponentName}");
                    break;
                }
                case "SET_INFO":
                {
                    // SET_INFO self=<display> opp=<display> target=<int> self_s=<int> opp_s=<int>
                    string selfName = "", oppName = "";
                    // The target defaults to 5 when absent or unparsable. Scores start at -1,
                    // meaning not sent, so the tracker's scores are set after the reset only for
                    // the fields present.
                    int target = 5;
                    int selfS = -1, oppS = -1;
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1).Replace('_', ' ');
                        if (k == "self") selfName = v;
                        else if (k == "opp") oppName = v;
                        else if (k == "target") int.TryParse(v, out target);
                        else if (k == "self_s") int.TryParse(v, out selfS);
                        else if (k == "opp_s") int.TryParse(v, out oppS);
                    }
                    DartScoreTracker.ResetSet(selfName, oppName, target);
                    if (selfS >= 0) DartScoreTracker.SelfScore = selfS;
                    if (oppS >= 0) DartScoreTracker.OppScore = oppS;
                    Debug.Log($"[DartNet] SET_INFO self=\"{selfName}\" opp=\"{oppName}\" target={target} self_s={(selfS >= 0 ? selfS.ToString() : "-")} opp_s={(oppS >= 0 ? oppS.ToString() : "-")}");
                    break;
                }
                case "SET_CHAT_MSG":
                {
                    // SET_CHAT_MSG who=<display> text=<text with underscores for spaces>
                    string who = "", text = "";
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1).Replace('_', ' ');
                        if (k == "who") who = v;
                        else if (k == "text") text = v;
                    }
                    // A message without text is dropped before reaching set chat; an empty sender
                    // is passed through as is.
                    if (string.IsNullOrEmpty(text)) break;
                    Debug.Log($"[DartNet] SET_CHAT_MSG who=\"{who}\" len={text.Length}");
                    DartSetChat.AddIncoming(who, text, local: false);
                    break;
                }
                case "AUTOPOINT":
                {
                    // Confirm prompt. Args are key=value with spaces encoded
                    // as underscores so each stays a single token.
                    string id = "", kind = "", text = "", btnA = "OK", btnB = "Cancel";
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1);
                        string dec = v.Replace('_', ' ');
                        if (k == "id") id = v;
                        else if (k == "kind") kind = dec;
                        else if (k == "text") text = dec;
                        else if (k == "btnA") btnA = dec;
                        else if (k == "btnB") btnB = dec;
                    }
                    Debug.Log($"[DartNet] AUTOPOINT id={id} kind={kind}");
                    // The prompt host is created first so Show always has something to attach to.
                    DartConfirmPrompt.EnsureHost();
                    DartConfirmPrompt.Show(id, kind, text, btnA, btnB);
                    break;
                }
                case "AUTOPOINT_END":
                {
                    // The last id= token wins. With no id token, an empty id is passed to Dismiss.
                    string id = "";
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        if (seg.Substring(0, eq) == "id") id = seg.Substring(eq + 1);
                    }
                    Debug.Log($"[DartNet] AUTOPOINT_END id={id}");
                    DartConfirmPrompt.Dismiss(id);
                    break;
                }
                case "PROMPT":
                {
                    // Generic confirm: PROMPT id=<id> kind=<kind> text=<text> btns=<A|B|...>
                    string id = "", kind = "", text = "", btns = "";
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1);
                        string dec = v.Replace('_', ' ');
                        if (k == "id") id = v;
                        else if (k == "kind") kind = dec;
                        else if (k == "text") text = dec;
                        else if (k == "btns") btns = dec;
                    }
                    string[] opts;
                    // Buttons are split on '|' after underscores become spaces, and each is
                    // trimmed. For example, "btns=Yes|Not_now" gives [Yes, Not now], and an empty
                    // or missing btns gives a single OK.
                    if (string.IsNullOrEmpty(btns)) opts = new[] { "OK" };
                    else
                    {
                        var split = btns.Split('|');
                        opts = new string[split.Length];
                        for (int i = 0; i < split.Length; i++) opts[i] = split[i].Trim();
                    }
                    Debug.Log($"[DartNet] PROMPT id={id} kind={kind} btns={opts.Length}");
                    DartConfirmPrompt.EnsureHost();
                    DartConfirmPrompt.Show(id, kind, text, opts);
                    break;
                }
                case "PROMPT_END":
                {
                    string id = "";
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        if (seg.Substring(0, eq) == "id") id = seg.Substring(eq + 1);
                    }
                    Debug.Log($"[DartNet] PROMPT_END id={id}");
                    DartConfirmPrompt.Dismiss(id);
                    break;
                }
                case "SCORE_PROMPT":
                {
                    // id=<id> mode=<submit|edit> title=<...> hint=<...> labelA labelB valueA valueB
                    string id = "", mode = "submit", title = "", hint = "";
                    string labelA = "Your score", labelB = "Opponent score";
                    string valueA = "", valueB = "";
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1).Replace('_', ' ');
                        string raw = seg.Substring(eq + 1);
                        if (k == "id") id = raw;
                        else if (k == "mode") mode = v;
                        else if (k == "title") title = v;
                        else if (k == "hint") hint = v;
                        else if (k == "labelA") labelA = v;
                        else if (k == "labelB") labelB = v;
                        else if (k == "valueA") valueA = v;
                        else if (k == "valueB") valueB = v;
                    }
                    Debug.Log($"[DartNet] SCORE_PROMPT id={id} mode={mode}");
                    DartScorePrompt.EnsureHost();
                    DartScorePrompt.Show(id, mode, title, hint, labelA, labelB, valueA, valueB);
                    break;
                }
                case "SCORE_PROMPT_END":
                {
                    string id = "";
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        if (seg.Substring(0, eq) == "id") id = seg.Substring(eq + 1);
                    }
                    Debug.Log($"[DartNet] SCORE_PROMPT_END id={id}");
                    DartScorePrompt.Dismiss(id);
                    break;
                }
                case "SET_REGIONS":
                {
                    // States:
                    //   state=none            — no set/match context for this player
                    //   state=locked          — single region locked
                    //   state=picking         — pool present, awaiting pick
                    //
                    // Args (locked):  state=locked region=<x> [method=<text>]
                    // Args (picking): state=picking [shared=<a>|<b>|<c>]
                    // Underscores decode to spaces.
                    string state = "none";
                    string shared = "";
                    string region = "", method = "";

                    // State and region are lower-cased; method keeps its case. An unrecognised
                    // state value falls into the none branch and clears all region fields.
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        var rawVal = seg.Substring(eq + 1);
                        var decoded = rawVal.Replace('_', ' ').Trim();
                        switch (k)
                        {
                            case "state":        state = decoded.ToLowerInvariant(); break;
                            case "shared":       shared = decoded; break;
                            case "region":       region = decoded.ToLowerInvariant(); break;
                            case "method":       method = decoded; break;
                        }
                    }

                    if (state == "picking")
                    {
                        RegionState = "picking";
                        // For example, "shared=EU_West|na" decodes to "EU West|na" and yields ["eu
                        // west", "na"]. Empty pieces between bars are dropped.
                        var arr = string.IsNullOrEmpty(shared) ? System.Array.Empty<string>() : shared.Split('|');
                        var list = new System.Collections.Generic.List<string>(arr.Length);
                        for (int i = 0; i < arr.Length; i++)
                        {
                            var canon = arr[i].Trim().ToLowerInvariant();
                            if (canon.Length > 0) list.Add(canon);
                        }
                        SharedRegions = list.ToArray();
                        // Picking invalidates any prior locked answer.
                        LockedRegion = "";
                        LockedRegionMethod = "";
                    }
                    else if (state == "locked")
                    {
                        RegionState = "locked";
                        LockedRegion = region;
                        LockedRegionMethod = method;
                        // Locking empties the shared pool, so SharedRegions and LockedRegion are
                        // never both filled after a SET_REGIONS.
                        SharedRegions = System.Array.Empty<string>();
                    }
                    else
                    {
                        RegionState = "none";
                        SharedRegions = System.Array.Empty<string>();
                        LockedRegion = "";
                        LockedRegionMethod = "";
                    }

                    Debug.Log($"[DartNet] SET_REGIONS state={RegionState} shared=[{string.Join(",", SharedRegions)}] region={LockedRegion} method={LockedRegionMethod}");
                    break;
                }
                case "QGLOBAL":
                {
                    // Args: <queued> <ongoing>
                    var parts = (rest ?? "").Split(' ');
                    // A missing or unparsable field becomes 0 and replaces the -1 value shown
                    // before the first push.
                    int q = 0, g = 0;
                    if (parts.Length >= 1) int.TryParse(parts[0], out q);
                    if (parts.Length >= 2) int.TryParse(parts[1], out g);
                    QGlobalQueued = q;
                    QGlobalOngoing = g;
                    break;
                }
                case "SET_SCORE":
                {
                    // Args: n1=<name> n2=<name> s1=<int> s2=<int> target=<int> map=<name>
                    // (Optional h1=<int> h2=<int> m1=<int> m2=<int> head-to-head totals.)
                    string name1 = "", name2 = "", map = "";
                    int s1 = 0, s2 = 0, target = 0;
                    int h1Tot = 0, h2Tot = 0, m1Tot = 0, m2Tot = 0;
                    // Set as soon as any of h1, h2, m1 or m2 appears; the ones not sent stay 0 in
                    // the head-to-head call.
                    bool haveHTH  = false;

                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1).Replace('_', ' ');
                        if      (k == "n1")     name1  = v;
                        else if (k == "n2")     name2  = v;
                        else if (k == "s1")     int.TryParse(v, out s1);
                        else if (k == "s2")     int.TryParse(v, out s2);
                        else if (k == "target") int.TryParse(v, out target);
                        else if (k == "map")    map = v;
                        // head-to-head fields
                        else if (k == "h1")     { int.TryParse(v, out h1Tot); haveHTH = true; }
                        else if (k == "h2")     { int.TryParse(v, out h2Tot); haveHTH = true; }
                        else if (k == "m1")     { int.TryParse(v, out m1Tot); haveHTH = true; }
                        else if (k == "m2")     { int.TryParse(v, out m2Tot); haveHTH = true; }
                    }

                    // The properties are updated before the outside writers run, so they hold the
                    // new score even if a later step throws.
                    ScoreName1  = name1;
                    ScoreName2  = name2;
                    Score1      = s1;
                    Score2      = s2;
                    ScoreTarget = target;
                    ScoreMap    = map;

                    Debug.Log($"[DartNet] SET_SCORE {name1} {s1}-{s2} {name2} (first to {target}) map={map}");

                    // The region passed is whatever SET_REGIONS last locked, which may be empty.
                    // An OBS write failure is logged and does not stop the score files update.
                    try { DartObsBridge.WriteSetScore(name1, s1, s2, name2, target, map, LockedRegion); }
                    catch (Exception e) { Debug.LogWarning("[DartNet] OBS write failed: " + e.Message); }

                    // Not wrapped in a try here. An exception from it skips the head-to-head call
                    // and is logged by Update's per-line catch.
                    DartScoreFiles.OnSetScore(name1, s1, name2, s2);

                    if (haveHTH)
                    {
                        DartScoreFiles.OnHeadToHead(h1Tot, h2Tot, m1Tot, m2Tot);
                    }
                    break;
                }

                case "SET_ROOMS":
                {
                    // Entries separated by ';', fields by '|':
                    // room|region|p1|p2|s1|s2|target|kind
                    var incoming = new List<DartSetRoom>();
                    // An empty message still replaces the list with an empty one and stamps the
                    // time. Entries with fewer than eight fields are skipped and extra fields are
                    // ignored. For example, "r1|eu|A_B|C|2|1|5|ranked" gives P1 "A B", scores 2–1
                    // and target 5.
                    var blob = (rest ?? "").Trim();
                    if (blob.Length > 0)
                    {
                        var pieces = blob.Split(';');
                        foreach (var p in pieces)
                        {
                            if (string.IsNullOrEmpty(p)) continue;
                            var f = p.Split('|');
                            if (f.Length < 8) continue;
                            int.TryParse(f[4], out int s1);
                            int.TryParse(f[5], out int s2);
                            int.TryParse(f[6], out int tgt);
                            incoming.Add(new DartSetRoom
                            {
                                Room     = f[0],
                                Region   = f[1],
                                P1       = f[2].Replace('_', ' '),
                                P2       = f[3].Replace('_', ' '),
                                S1       = s1,
                                S2       = s2,
                                Target   = tgt,
                                Kind     = f[7],
                            });
                        }
                    }
                    s_dartSets = incoming;
                    DartSetsReceivedAt = Time.unscaledTime;
                    break;
                }

                case "REQUEUE_OFFER":
                {
                    var parts = (rest ?? "").Split(' ');
                    // A new offer replaces any pending one. Expiry defaults to 60 s when absent or
                    // unparsable.
                    string id = ""; int expires = 60;
                    foreach (var seg in parts)
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1);
                        if (k == "id") id = v;
                        else if (k == "expires") int.TryParse(v, out expires);
                    }
                    RequeueOfferId = id;
                    RequeueOfferExpiresAt = Time.realtimeSinceStartup + expires;
                    Debug.Log($"[DartNet] REQUEUE_OFFER id={id} expires={expires}s");
                    break;
                }
                case "OPEN_STEAM_PROFILE":
                {
                    // Bot asks us to open a Steam community profile (id=<steam64>).
                    // The URL is cached and opened in the system browser.
                    string url = "";
                    // The last id= token wins and is appended unchanged as the profile path. With
                    // no id, nothing is stored or opened.
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        if (seg.Substring(0, eq) != "id") continue;
                        url = seg.Substring(eq + 1);
                    }
                    if (string.IsNullOrEmpty(url)) break;
                    string full = "https://steamcommunity.com/profiles/" + url;
                    LastOpenedSteamProfile = full;
                    try
                    {
                        Application.OpenURL(full);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[DartNet] OpenURL failed: {e.Message}");
                    }
                    break;
                }
                case "SETTINGS_EXPORT_RESULT":
                {
                    // Bot returns the user's last-saved settings blob.
                    string b64 = "";
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        // Underscores turn back into spaces, reversing the encoding
                        // SendSettingsImport applies. With no b64 token, an empty string is passed
                        // on.
                        if (seg.Substring(0, eq) == "b64") b64 = seg.Substring(eq + 1).Replace('_', ' ');
                    }
                    try { DartSettingsExport.OnExportFromBot(b64); }
                    catch (Exception e) { Debug.LogWarning($"[DartNet] settings export apply failed: {e.Message}"); }
                    break;
                }

                case "CHALLENGE_VOTE_ACK":
                {
                    string id = "", status = "";
                    int vote = 0, likes = 0, dislikes = 0;
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1);
                        if (k == "id") id = v;
                        else if (k == "status") status = v;
                        else if (k == "vote") int.TryParse(v, out vote);
                        else if (k == "likes") int.TryParse(v, out likes);
                        else if (k == "dislikes") int.TryParse(v, out dislikes);
                    }
                    // The vote and counts default to 0 when missing or unparsable. A failure in
                    // the vote handler is logged and does not reach Update.
                    try { DartChallengeVotes.OnAck(id, status, vote, likes, dislikes); }
                    catch (Exception e) { Debug.LogWarning($"[DartNet] CHALLENGE_VOTE_ACK apply failed: {e.Message}"); }
                    break;
                }

                case "USER_CHAL_PUBLISH_ACK":
                case "USER_CHAL_UNSHARE_ACK":
                {
                    // Per-user challenge publish / unshare acks. quota carries
                    // "<count>/<max>". Refresh the list on ok so the change shows up.
                    string id = "", status = "", quota = "";
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1);
                        if (k == "id")     id = v;
                        else if (k == "status") status = v;
                        else if (k == "quota")  quota = v;
                    }
                    // For example, "12/30" calls SetQuota(12, 30). A slash at position 0, no
                    // slash, or a non-numeric side skips the update.
                    if (!string.IsNullOrEmpty(quota))
                    {
                        int slash = quota.IndexOf('/');
                        if (slash > 0 && int.TryParse(quota.Substring(0, slash), out int cnt) &&
                            int.TryParse(quota.Substring(slash + 1), out int max))
                        {
                            var u = DartUserChallenges.Instance;
                            if (u != null) u.SetQuota(cnt, max);
                        }
                    }
                    Debug.Log($"[DartNet] {verb} id={id} status={status} quota={quota}");
                    var res = DartUserChallenges.Instance;
                    // Only an ok status refreshes the list. The status text changes for a publish
                    // ok, a quota or a too_big status; other outcomes leave it unchanged.
                    if (res != null && status == "ok") res.Refresh();
                    if (status == "ok" && verb == "USER_CHAL_PUBLISH_ACK")
                        LastStatusMessage = "Published to community.";
                    else if (status == "quota")
                        LastStatusMessage = "Publish blocked: you've hit the 30-per-user limit.";
                    else if (status == "too_big")
                        LastStatusMessage = "Publish blocked: payload too large.";
                    break;
                }

                case "CHAL_PROMOTE_ACK":
                case "CHAL_UNPROMOTE_ACK":
                case "USER_CHAL_RENAME_ACK":
                case "CHAL_RUN_REMOVE_ACK":
                {
                    // Admin-action acks. Common shape: id=<cid> status=<ok|...>.
                    // Reload both lists on ok so the UI reflects the new state.
                    string id = "", status = "";
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1);
                        if (k == "id")     id = v;
                        else if (k == "status") status = v;
                    }
                    Debug.Log($"[DartNet] {verb} id={id} status={status}");
                    // Any status other than ok is only logged, with no refresh and no status text.
                    if (status != "ok") break;
                    var u = DartUserChallenges.Instance;
                    if (u != null) u.Refresh();
                    var cur = DartCuratedChallenges.Instance;
                    if (cur != null) cur.Refresh();
                    // Footer status so the user sees the outcome.
                    if (verb == "CHAL_PROMOTE_ACK")        LastStatusMessage = "Promoted to Curated.";
                    else if (verb == "CHAL_UNPROMOTE_ACK") LastStatusMessage = "Removed from Curated.";
                    else if (verb == "USER_CHAL_RENAME_ACK") LastStatusMessage = "Renamed.";
                    // A removed run — also refresh the leaderboard so the
                    // removed row disappears.
                    if (verb == "CHAL_RUN_REMOVE_ACK" && !string.IsNullOrEmpty(id))
                    {
                        var lb = DartChallengeLeaderboard.Instance;
                        if (lb != null) lb.ForceRefresh(id);
                    }
                    break;
                }

                case "CHALLENGE_RUN_ACK":
                {
                    // Bot's answer to a submitted challenge run. newPb=1 means
                    // this submit beat the stored time — only then are the lists
                    // refreshed and the ghost uploaded (a slower run would
                    // overwrite a faster ghost).
                    string id = "", status = "";
                    int newPb = 0, rank = 0;
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq);
                        string v = seg.Substring(eq + 1);
                        if (k == "id")     id = v;
                        else if (k == "status") status = v;
                        else if (k == "newPb")  int.TryParse(v, out newPb);
                        else if (k == "rank")   int.TryParse(v, out rank);
                    }
                    Debug.Log($"[DartNet] CHALLENGE_RUN_ACK id={id} status={status} newPb={newPb} rank={rank}");
                    // Only an ok status with newPb equal to 1 goes on to the refreshes and the
                    // ghost upload.
                    if (status != "ok" || newPb != 1) break;
                    // Refresh the local lists and the leaderboard for this challenge.
                    try
                    {
                        var u = DartUserChallenges.Instance;
                        if (u != null) u.Refresh();
                        var cur = DartCuratedChallenges.Instance;
                        if (cur != null) cur.Refresh();
                        var lb = DartChallengeLeaderboard.Instance;
                        if (lb != null && !string.IsNullOrEmpty(id)) lb.ForceRefresh(id);
                    }
                    catch (Exception e) { Debug.LogWarning($"[DartNet] CHALLENGE_RUN_ACK refresh: {e.Message}"); }
                    // Upload the ghost recording of this run.
                    try { DartGhost.OnRunAccepted(id); }
                    catch (Exception e) { Debug.LogWarning($"[DartNet] ghost upload: {e.Message}"); }
                    break;
                }

                case "CHAL_GHOST_ACK":
                {
                    // Ghost upload answer: id=<cid> status=<...>.
                    string id = "", status = "";
                    foreach (var seg in (rest ?? "").Split(' '))
                    {
                        int eq = seg.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = seg.Substring(0, eq), v = seg.Substring(eq + 1);
                        if (k == "id") id = v; else if (k == "status") status = v;
                    }
                    // Any exception from the ghost handler is swallowed without logging.
                    try { DartGhost.OnGhostAck(id, status); } catch { }
                    break;
                }

                default:
                    // An unknown verb is only logged; it changes no state.
                    Debug.Log($"[DartNet] Unknown verb: {verb}");
                    break;
            }
        }

        /// <summary>
        /// Read the bot host from <see cref="DartBuildInfo.SidecarDir"/>/<paramref name="fileName"/>.
        /// Returns null if the file doesn't exist, has no value, or still holds a placeholder.
        /// </summary>
        private static string ReadHostFromSidecar(string fileName)
        {
            // Returns null when the sidecar directory is unset, the file is missing, reading
            // throws, or no usable line is found.
            try
            {
                string dir = DartBuildInfo.SidecarDir;
                if (string.IsNullOrEmpty(dir)) return null;
                string path = System.IO.Path.Combine(dir, fileName);
                if (!System.IO.File.Exists(path)) return null;

                // First non-empty, non-comment line.
                string raw = null;
                // Lines are split on '\n' and trimmed, which also removes a trailing '\r'. Blank
                // lines and lines starting with '#' are skipped, and the first remaining line is
                // used.
                foreach (var line in System.IO.File.ReadAllText(path).Split('\n'))
                {
                    var t = line.Trim();
                    if (t.Length > 0 && !t.StartsWith("#")) { raw = t; break; }
                }
                if (string.IsNullOrEmpty(raw)) return null;

                // Strip scheme + path — only the host is wanted.
                if (raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) raw = raw.Substring(8);
                else if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) raw = raw.Substring(7);
                int slash = raw.IndexOf('/');
                if (slash >= 0) raw = raw.Substring(0, slash);

                // Drop any port; keep only the hostname.
                int colon = raw.IndexOf(':');
                if (colon >= 0) raw = raw.Substring(0, colon);

                if (string.IsNullOrEmpty(raw)) return null;
                // Unedited template value.
                if (raw.IndexOf("REPLACE", StringComparison.OrdinalIgnoreCase) >= 0) return null;
                return raw;
            }
            catch { return null; }
        }
    }
}
