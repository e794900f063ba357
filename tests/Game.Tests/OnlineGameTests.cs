/*
 * Runs the patched game as a child dotnet process and drives it over standard input, reading its
 * log and screen dump from standard output. GameProcess wraps that process, and the tests here use
 * it with a Bot for the online features. Each Run ends with a mark command that is unique to the
 * process and blocks until the game answers it as unknown, so commands run in order and their
 * output is already in Log. Screen asks for a dump and keeps only the geometry lines; Click finds
 * a control there and clicks its middle. FramesUntil polls a condition between ten-frame runs.
 * Start, Host, Set, Local and Published build the starting states the tests share.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Game.Tests
{
    /// <summary>The stand-in game as a user starts it, in its own process (the runtime finds the game's
    /// types among the process's assemblies, so one game a process): a patched copy, commands on stdin,
    /// the log and the screen on stdout; -local if asked.</summary>
    public sealed class GameProcess : IDisposable
    {
        /// <summary>
        /// The child game process; its standard input and output are both redirected.
        /// </summary>
        private readonly Process _p;
        /// <summary>
        /// Lines Run takes while waiting for its mark; each taken line stays in _log.
        /// </summary>
        private readonly BlockingCollection<string> _out = new BlockingCollection<string>();
        /// <summary>
        /// Every line the game has printed. The output handler writes it on another thread, so each
        /// use locks it.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// Counter that makes each Run's mark unique within this process.
        /// </summary>
        private int _marks;

        /// <summary>
        /// The game's per-user data goes under a data folder beside the install. The player ID, the
        /// name and the bot's port reach the game as environment variables.
        /// </summary>
        public GameProcess(string install, int botPort = 9, string steam = "76561198000000001", string name = "Tester", bool local = false)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // The game's entry assembly comes from the test output folder; the install path is its
            // first argument.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SpeedRunners 2.dll"));
            psi.ArgumentList.Add(install);
            if (local) psi.ArgumentList.Add("-local");
            psi.Environment["XDG_DATA_HOME"] = Path.Combine(Path.GetDirectoryName(install), "data");
            psi.Environment["SR2_STEAM_ID"] = steam;
            psi.Environment["SR2_STEAM_NAME"] = name;
            psi.Environment["DART_BRIDGE_PORT"] = botPort.ToString();
            _p = Process.Start(psi);
            // A null line ends the stream. Otherwise each line goes to the full log under its
            // lock, and to the queue that Run reads.
            _p.OutputDataReceived += (s, e) => { if (e.Data == null) return; lock (_log) _log.AppendLine(e.Data); _out.Add(e.Data); };
            _p.BeginOutputReadLine();
        }

        /// <summary>
        /// A snapshot of the output so far; callers record its Length and read the Substring after
        /// it.
        /// </summary>
        public string Log { get { lock (_log) return _log.ToString(); } }

        /// <summary>Runs the commands; returns once the game has run them (it answers an unknown command).</summary>
        public void Run(params string[] commands)
        {
            // A unique mark means an answer left from an earlier Run cannot end this one.
            string mark = "mark" + ++_marks;
            foreach (string c in commands) _p.StandardInput.WriteLine(c);
            _p.StandardInput.WriteLine(mark);
            // Each wait for a line is capped at 60 seconds; on a timeout the assertion fails with
            // the commands and the whole log.
            for (string l = null; l != "unknown command: " + mark;)
                Assert.True(_out.TryTake(out l, 60000), "the game did not run: " + string.Join(" | ", commands) + "\n" + Log);
        }

        /// <summary>What the last GUI pass drew: "x,y,w,h Kind text" lines.</summary>
        public List<string> Screen()
        {
            // The dump is printed before the mark is answered, so everything after this length is
            // this screen. Only lines that start with a digit and contain a comma are kept:
            // "10,20,100,30 Button Join" stays, while a bracketed log line is dropped.
            int from = Log.Length;
            Run("screen");
            return Log.Substring(from).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && char.IsDigit(l[0]) && l.Contains(',')).ToList();
        }

        /// <summary>Runs frames until done (checked between every ten).</summary>
        public void FramesUntil(Func<bool> done)
        {
            // The condition is checked before any frames run, so nothing runs if it already holds.
            for (int i = 0; !done(); i++)
            {
                // At most 300 batches of ten frames, 3000 frames in all, before the test fails
                // with the log.
                Assert.True(i < 300, "timed out\n" + Log);
                Run("frames 10");
            }
        }

        public void Dispose()
        {
            // Any exception is dropped, since the game may already have exited; a game that does
            // not quit within ten seconds is killed.
            try { _p.StandardInput.WriteLine("quit"); if (!_p.WaitForExit(10000)) _p.Kill(); } catch { }
            _p.Dispose();
        }
    }

    /// <summary>The online jobs, driven as a user does: typed commands (the Photon servers' side among
    /// them), clicks on what the screen shows, and the bot's lines.</summary>
    [Collection("game")]
    public sealed class OnlineGameTests
    {
        /// <summary>
        /// The collection's patched install; every game gets its own Copy.
        /// </summary>
        private readonly PatchedGame _game;

        public OnlineGameTests(PatchedGame game) { _game = game; }

        private GameProcess Start()
        {
            var game = new GameProcess(_game.Copy());
            // After the boot grace the link card opens for an unlinked player; a click beside it closes it.
            game.Run("frames 200", "click 5 5", "press F2");
            return game;
        }

        /// <summary>
        /// Strips the geometry: "10,20,100,30 Button Join" gives "Button Join".
        /// </summary>
        private static string Text(string screenLine) { return screenLine.Substring(screenLine.IndexOf(' ') + 1); }

        // Clicks the middle of the last control drawn as "<kind> <text>" (on the row of the control
        // drawn as rowOf, if given), or dx to the right of and dy below its middle.
        internal static void Click(GameProcess game, string control, float dx = 0, string rowOf = null, float dy = 0)
        {
            List<string> screen = game.Screen();
            // The row's y is compared as text, so a control counts as on the row only if its y
            // field is exactly the same. Last is used because the newest match is the one drawn on
            // top.
            string y = rowOf == null ? null : screen.Last(l => Text(l) == rowOf).Split(',')[1];
            string line = screen.Last(l => Text(l) == control && (y == null || l.Split(',')[1] == y));
            // For "100,200,80,20 Button OFF" with no offsets the click lands at 140,210. Parsing
            // and the click text both use the invariant culture, so the decimal point never
            // becomes a comma.
            float[] r = line.Substring(0, line.IndexOf(' ')).Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            game.Run(FormattableString.Invariant($"click {r[0] + r[2] / 2 + dx} {r[1] + r[3] / 2 + dy}"));
        }

        /// <summary>
        /// The screen dump as a single string for Contains checks.
        /// </summary>
        internal static string Screen(GameProcess game) { return string.Join("\n", game.Screen()); }

        // Online in Europe and host of a rollback lobby made with the Lobby Browser's Create Lobby.
        private GameProcess Host()
        {
            GameProcess game = Start();
            game.Run("online eu", "frames 60");
            Click(game, "Button Create Lobby");
            game.Run("frames 90");
            // The roster line confirms this game hosts the new lobby.
            Assert.Contains("Label • Tester (you) (host)", Screen(game));
            return game;
        }

        [Fact]
        public void The_lobby_browser_lists_typed_rooms_by_tab_and_search_and_joins_one()
        {
            using GameProcess game = Start();
            // Four typed rooms. The Custom Pub tab lists only the two EU rooms alike in lt and
            // lvi; q1, which differs in both, and u1, in region us, are left out. Carl's room
            // shows 2/4 from its two named players.
            game.Run("online eu", "frames 60", "room r1 eu Carl,Dana/4 lt=1 on=Carl lvi=true", "room r2 eu Zed/4 lt=1 on=Zed lvi=true",
                "room q1 eu 2/2 lt=2 on=Quick", "room u1 us Una/4 lt=1 on=Una lvi=true", "frames 2");
            Click(game, "Button Custom Pub");
            string pub = Screen(game);
            Assert.Contains("Label [EU] [PUB] Carl  2/4", pub);
            Assert.Contains("Label [EU] [PUB] Zed  1/4", pub);
            Assert.DoesNotContain("[EU] Quick", pub);
            Assert.DoesNotContain("Una", pub);

            // 100 pixels to the right of the Search label is its text field.
            Click(game, "Label Search:", 100);
            game.Run("type car");
            Assert.DoesNotContain("Zed", Screen(game));
            // After the search only Carl's room is listed, so Join takes it; the lobby then holds
            // three players: Carl, Dana and this game's player.
            Click(game, "Button Join");
            game.Run("frames 40");
            string lobby = Screen(game);
            Assert.Contains("Label Your lobby  (3)", lobby);
            Assert.Contains("Label • Carl (host)", lobby);
            Assert.Contains("Label • Tester (you)", lobby);
        }

        [Fact]
        public void Create_makes_a_rollback_lobby_a_joining_player_shows_in_roster_and_chat_and_auto_ready_readies()
        {
            using GameProcess game = Host();
            Click(game, "Label <color=#FFFFFFA8>Quality of Life</color>");
            // Auto Ready is turned on before anyone joins, so the join alone should lead to READY.
            Click(game, "Button OFF", rowOf: "Label Auto Ready");
            game.Run("player join Bob", "frames 90");

            string screen = Screen(game);
            Assert.Contains("Label • Bob", screen);
            Assert.Contains("Opponent joined — 0ms · rollback 0f", screen);
            Assert.Contains("[DartRollbackLobby] published dart_rb=frames=0 region=eu", game.Log);
            Assert.Contains("[CharacterSelectReadyMenu] READY", game.Log);
        }

        [Fact]
        public void In_a_room_the_net_stats_and_rollback_overlays_draw_the_connections_figures()
        {
            using GameProcess game = Host();
            // Ping 85 and 12 are drawn as 85 ms and ±12ms; the third figure is not checked.
            game.Run("net 85 12 3");
            Click(game, "Label <color=#FFFFFFA8>Overlays</color>");
            Click(game, "Button OFF", rowOf: "Label Net stats (ping/loss)");
            Click(game, "Button OFF", rowOf: "Label Rollback info");
            game.Run("press F2", "frames 30");

            string screen = Screen(game);
            Assert.Contains("Label <color=#ffd566>PING  85 ms</color>", screen);
            Assert.Contains("±12ms  [eu]", screen);
            Assert.Contains("Label Rollback 0f · 85ms · eu · live=0f", screen);
        }

        [Fact]
        public void The_watchdog_shows_its_banner_while_the_rooms_session_stalls()
        {
            using GameProcess game = Host();
            // After 60 stalled frames there is no banner yet; by 150 it shows, so the watchdog's
            // threshold lies between.
            game.Run("stall on", "frames 60");
            Assert.DoesNotContain("DESYNC", Screen(game));
            game.Run("frames 90");
            Assert.Contains("Label ⚠  DESYNC / NETCODE STALL DETECTED", Screen(game));
        }

        // Alice and Bob in a set on the bot stand-in, its region locked to Europe.
        private static (GameProcess alice, GameProcess bob) Set(PatchedGame patched, Bot bot)
        {
            // Two games on one bot, each with its own ID and name, which the link commands below
            // must match.
            var alice = new GameProcess(patched.Copy(), bot.TcpPort, "76561198000000001", "Alice");
            var bob = new GameProcess(patched.Copy(), bot.TcpPort, "76561198000000002", "Bob");
            foreach (string c in new[] { "link 76561198000000001 Alice", "link 76561198000000002 Bob", "roles Alice eu", "roles Bob eu" }) bot.Command(c);
            foreach (GameProcess g in new[] { alice, bob })
            {
                // Each game waits for its own link before opening the panel and joining the queue.
                g.FramesUntil(() => bot.Log.Contains("linked " + (g == alice ? "Alice" : "Bob")));
                g.Run("frames 60", "press F2", "frames 30");
                Click(g, "Button Join queue");
            }
            foreach (GameProcess g in new[] { alice, bob })
            {
                // Once the bot has paired them into set 1, both pick Europe, which the bot logs as
                // Both_picked.
                g.FramesUntil(() => bot.Log.Contains("set 1: "));
                g.Run("frames 10");
                Click(g, "Button Europe");
            }
            alice.FramesUntil(() => bot.Log.Contains("region=eu method=Both_picked"));
            // The set is locked to a region that is no one's preference yet: each game asks to switch.
            foreach (GameProcess g in new[] { alice, bob })
            {
                g.FramesUntil(() => g.Screen().Any(l => Text(l) == "Button Switch to Europe"));
                Click(g, "Button Switch to Europe");
            }
            return (alice, bob);
        }

        [Fact]
        public void A_sets_create_lobby_makes_a_room_the_bot_hears_of_and_the_opponents_join_lobby_joins_it()
        {
            using var bot = new Bot();
            var (alice, bob) = Set(_game, bot);
            using (alice)
            using (bob)
            {
                alice.Run("frames 30");
                // The set row holds both Create Lobby and Join Lobby; rowOf picks the one on that
                // row.
                Click(alice, "Button Create Lobby", rowOf: "Button Join Lobby");
                alice.FramesUntil(() => bot.Log.Contains("LOBBY_OFFER "));
                // A failed match leaves the group value empty, which the next assertion catches.
                string room = Regex.Match(bot.Log, @">> ROOM_CREATED (set1-\w+) eu").Groups[1].Value;
                Assert.NotEqual("", room);

                // Bob's game holds its own Photon servers: Alice's room is typed there.
                bob.Run("room " + room + " eu Alice/8 lt=1 on=Alice", "frames 30");
                Click(bob, "Button Join Lobby");
                // The bot hears of Bob's join in the same room and region.
                bob.FramesUntil(() => bot.Log.Contains(">> JOINED " + room + " eu"));
                bob.Run("frames 40");
                Assert.Contains("Label • Alice (host)", Screen(bob));
            }
        }

        [Fact]
        public void Enter_in_the_set_chat_sends_the_line_to_the_opponent()
        {
            using var bot = new Bot();
            var (alice, bob) = Set(_game, bot);
            using (alice)
            using (bob)
            {
                // The chat's text field lies 300 pixels left of the Send button.
                Click(alice, "Button Send", -300);
                alice.Run("type gl hf", "press Return");
                bob.FramesUntil(() => bob.Screen().Any(l => l.Contains("gl hf")));
                // The bot's log shows the line with its space written as an underscore.
                Assert.Contains(">> SET_CHAT_SEND msg=gl_hf", bot.Log);
            }
        }

        // Alice linked on the bot stand-in (after the console lines given), her game started with -local,
        // which reads the bot's HTTP at 127.0.0.1:8080, and the panel open on the Dart Circuit page.
        private GameProcess Local(Bot bot, string steam = "76561198000000001", params string[] console)
        {
            // The link always comes first, then the given console lines.
            foreach (string c in console.Prepend("link " + steam + " Alice")) bot.Command(c);
            var game = new GameProcess(_game.Copy(), bot.TcpPort, steam, "Alice", true);
            game.FramesUntil(() => bot.Log.Contains("<< LINK_ACK Alice"));
            game.Run("frames 60", "press F2");
            // The profile fetch returning 200 means the Dart Circuit page has data to draw.
            game.FramesUntil(() => bot.Log.Contains("GET /profile?steam=" + steam + " -> 200"));
            game.Run("frames 30");
            return game;
        }

        [Fact]
        public void The_dart_circuit_page_shows_the_linked_players_profile_and_the_ladder_refresh_lists_them()
        {
            using var bot = new Bot(8080);
            using GameProcess game = Local(bot);
            Assert.Contains("Label <b>Unranked — #1</b>", Screen(game));
            Assert.Contains("Label Record 0W/0L  0.0% (0)", Screen(game));
            Click(game, "Button Refresh");
            game.FramesUntil(() => game.Screen().Any(l => Text(l) == "Label Alice"));
        }

        [Fact]
        public void An_event_and_its_result_show_in_the_events_the_event_ladder_and_the_profile()
        {
            using var bot = new Bot(8080);
            using GameProcess game = Local(bot, "76561198000000001", "event ttt|Cup X|now|+2h|Main stage|https://cup.example/e|Finals night", "result 1 Alice 1 40");
            game.FramesUntil(() => game.Screen().Any(l => Text(l) == "Label Cup X"));
            Assert.Contains("Label 1st", Screen(game));

            Click(game, "Label <color=#FFFFFFA8>Events</color>");
            // The events and the event ladder come in two fetches.
            game.FramesUntil(() => Screen(game).Contains("Label 40 EP") && Screen(game).Contains("Label <b>Cup X</b>"));
            string screen = Screen(game);
            Assert.Contains("  ·  Main stage", screen);
            Assert.Contains("Label Finals night", screen);
            Assert.Contains("Label 40 EP", screen);
            Click(game, "Button Open in Discord");
            // The event's link button is logged as an OpenURL of the event's address.
            Assert.Contains("OpenURL https://cup.example/e", game.Log);
        }

        [Fact]
        public void A_badge_granted_on_the_bot_console_shows_on_the_profile_and_a_click_selects_it_for_the_bot()
        {
            using var bot = new Bot(8080);
            using GameProcess game = Local(bot, "76561198000000001", "badge Alice gold Gold_Cup", "badge Alice cup Spring_Cup /badges/cup.bin");
            // The bot serving the second badge's image means the profile has asked for its badges.
            game.FramesUntil(() => bot.Log.Contains("HTTP GET /badges/cup.bin"));
            Assert.DoesNotContain("None granted", Screen(game));

            // The second of the five cells in the row under the heading.
            Click(game, "Label <b>Badge Collection</b>", 147 + 137 / 2f - 725 / 2f, dy: 60);
            game.FramesUntil(() => bot.Log.Contains(">> BADGE_SELECT key=cup"));
            Assert.Contains("Label SELECTED", Screen(game));
        }

        // Alice's challenge, made in the editor, played to a finish and published from Saved.
        internal GameProcess Published(Bot bot, string steam = "76561198000000001")
        {
            var game = Local(bot, steam);
            // The shared challenge steps run with the panel closed, and the panel is opened again
            // for the Saved list.
            game.Run(GameTests.ChallengeToAFinish.Prepend("press F2").Append("press F2").ToArray());
            Click(game, "Button ★");
            Click(game, "Button Publish to User Created");
            // The author line shows once the publish has gone through.
            game.FramesUntil(() => Screen(game).Contains("Label by Alice"));
            return game;
        }

        [Fact]
        public void A_finished_challenge_is_published_once_and_listed_in_user_created()
        {
            using var bot = new Bot(8080);
            using GameProcess game = Published(bot);
            game.FramesUntil(() => Screen(game).Contains("Label Public: 1 / 30"));
            string screen = Screen(game);
            Assert.Contains("Button UntitledRoof", screen);
            Assert.Contains("Label Not completed yet", screen);
            // Another player's damaged upload is left out of the list.
            Other(bot, game, "USER_CHAL_PUBLISH id=b1 map=MetroStageData/A name=Broken createdAtMs=1 b64=RENIAAAA", "USER_CHAL_PUBLISH_ACK id=b1 status=ok");
            // A new User Created fetch is known by one more GET in the bot's log than before the
            // click.
            int lists = Regex.Matches(bot.Log, "GET /user-challenges").Count;
            Click(game, "Button User Created");
            game.FramesUntil(() => Regex.Matches(bot.Log, "GET /user-challenges").Count > lists);
            game.FramesUntil(() => Screen(game).Contains("Label 1 challenge  |  0 completed"));
            Assert.DoesNotContain("Broken", Screen(game));

            Click(game, "Button Saved");
            Click(game, "Button ★");
            // Once published, the same challenge offers only Already uploaded.
            Assert.Contains("Button Already uploaded", Screen(game));
        }

        // Another player's client on the bot (Carl, linked): its hello, then a line, until the bot answers it.
        private static void Other(Bot bot, GameProcess game, string line, string answer)
        {
            // Links a third player and waits for the bot to log that ID before the TCP client
            // connects as it.
            bot.Command("link 76561198000000009 Carl");
            game.FramesUntil(() => bot.Log.Contains("(uid 76561198000000009)"));
            using var other = new TcpClient("127.0.0.1", bot.TcpPort);
            // Lines end in a bare newline and are flushed at once; the connection closes when the
            // method returns.
            var w = new StreamWriter(other.GetStream()) { AutoFlush = true, NewLine = "\n" };
            w.WriteLine("HELLO 1 - steam=76561198000000009 mod=other");
            w.WriteLine(line);
            // The bot's answer to that ID shows the line was handled.
            game.FramesUntil(() => bot.Log.Contains("76561198000000009 << " + answer));
        }

        // The published challenge from its User Created popup, played to a finish.
        internal static void PlayedToAFinish(GameProcess game)
        {
            Click(game, "Button ★");
            Click(game, "Button Play");
            // F2 closes the panel, T and the two moves play the run, and 200 frames let it finish.
            game.Run("frames 60", "press F2", "press T", "frames 30", "move 5 5", "frames 30", "move 30 10", "frames 200");
        }

        [Fact]
        public void A_like_at_the_finish_goes_to_the_bot_and_the_counts_add_the_others_votes()
        {
            using var bot = new Bot(8080);
            using GameProcess game = Published(bot);
            // The challenge ID comes from the bot's publish line. The other player's dislike comes
            // first; then Return at the finish sends this player's like. The card counts both.
            string id = Regex.Match(bot.Log, @">> USER_CHAL_PUBLISH id=(\w+)").Groups[1].Value;
            Other(bot, game, "CHALLENGE_VOTE id=" + id + " vote=-1", "CHALLENGE_VOTE_ACK id=" + id);
            PlayedToAFinish(game);
            game.Run("press Return");
            game.FramesUntil(() => bot.Log.Contains(">> CHALLENGE_VOTE id=" + id + " vote=1"));
            game.Run("press F2", "frames 10");
            Click(game, "Button ★");
            game.FramesUntil(() => Screen(game).Contains("+1 liked / -1 disliked"));
        }

        [Fact]
        public void A_run_of_a_user_challenge_goes_onto_its_leaderboard()
        {
            using var bot = new Bot(8080);
            using GameProcess game = Published(bot);
            PlayedToAFinish(game);
            game.Run("press F2", "frames 10");
            Click(game, "Button ★");
            // Waits until the fetch is done; the finished run is then listed first under the
            // player's name.
            game.FramesUntil(() => !Screen(game).Contains("Fetching leaderboard"));
            string screen = Screen(game);
            Assert.Contains("Label 1ST", screen);
            Assert.Contains("Label Alice", screen);
        }
    }
}
