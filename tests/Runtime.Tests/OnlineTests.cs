/*
 * Tests DartNet's line protocol from both ends. BotStandIn starts the stubs BotServer as a child
 * process once for the collection. It waits for the process's start banner, sorts its output into
 * console replies and log lines, and Command types into its console; OnlineJobTests use it to link
 * accounts, push roles and relay lines. DartNetLineTests instead listen on a loopback port
 * themselves and feed DartNet raw lines through LineClient, waiting on an ONLINE count. OnlineEnv
 * points DartNet at a port through environment variables before starting the runtime, and drives
 * the panel by clicking drawn controls.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Dart.Runtime;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    // DartNet is a singleton on process-wide statics and environment variables, so these classes
    // run alone in one collection that holds the bot stand-in.
    [CollectionDefinition("online", DisableParallelization = true)]
    public sealed class OnlineCollection : ICollectionFixture<BotStandIn> { }

    /// <summary>The bot stand-in (stubs/BotServer) run from its build output: TCP on a free loopback
    /// port (given to DartNet with DART_BRIDGE_HOST and DART_BRIDGE_PORT); the jobs that read its
    /// HTTP, which only a -local game reaches, are tested in Game.Tests.</summary>
    public sealed class BotStandIn : IDisposable
    {
        /// <summary>
        /// The TCP port DartNet is pointed at; the HTTP port is chosen too but not kept.
        /// </summary>
        public readonly int TcpPort;
        readonly Process _p;
        /// <summary>
        /// Console replies in arrival order, taken one per Command.
        /// </summary>
        readonly BlockingCollection<string> _replies = new BlockingCollection<string>();
        /// <summary>
        /// Everything the process printed on stdout and stderr, added to failure messages.
        /// </summary>
        readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// A temporary files folder for this process, deleted in Dispose.
        /// </summary>
        readonly string _files = Path.Combine(Path.GetTempPath(), "dart-bot-" + Guid.NewGuid().ToString("N"));

        public BotStandIn()
        {
            // Takes the most recently written BotServer.dll under bin in any configuration folder;
            // First throws if none has been built.
            string dll = Directory.GetFiles(Path.Combine(SkinTestEnv.Repo, "stubs", "BotServer", "bin"), "BotServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            TcpPort = SettingsEnv.FreePort();
            // Uses the dotnet host running the tests when DOTNET_HOST_PATH is set, and otherwise
            // "dotnet" from the path.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (string a in new[] { dll, "--tcp", TcpPort.ToString(), "--http", SettingsEnv.FreePort().ToString(), "--files", _files }) psi.ArgumentList.Add(a);
            var ready = new System.Threading.ManualResetEventSlim();
            _p = new Process { StartInfo = psi };
            // Console answers have no time stamp; log lines do.
            _p.OutputDataReceived += (s, e) =>
            {
                // A null line marks the end of the stream.
                if (e.Data == null) return;
                lock (_out) _out.AppendLine(e.Data);
                // The start banner only sets the ready signal. Any other line without an "hh:mm:ss
                // " time stamp counts as a console reply.
                if (e.Data.Contains("bot stand-in: tcp")) ready.Set();
                else if (!Regex.IsMatch(e.Data, @"^\d\d:\d\d:\d\d ")) _replies.Add(e.Data);
            };
            // Stderr is only logged, never taken as a reply.
            _p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _p.Start();
            // The asynchronous line reads can only begin after Start.
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
            // If the banner has not appeared within 30 s, the process is killed and the
            // constructor throws with the output so far.
            if (!ready.Wait(TimeSpan.FromSeconds(30)))
            {
                try { _p.Kill(); } catch { }
                throw new InvalidOperationException("the bot stand-in did not start\n" + Output);
            }
        }

        public string Output { get { lock (_out) return _out.ToString(); } }

        /// <summary>Types a console command (the community side) and returns its answer.</summary>
        public string Command(string line)
        {
            // Takes the next reply line within 10 s, so each command is expected to answer with
            // exactly one line.
            _p.StandardInput.WriteLine(line);
            Assert.True(_replies.TryTake(out string reply, 10000), "no answer to '" + line + "'\n" + Output);
            return reply;
        }

        public void Dispose()
        {
            try
            {
                // Asks the process to quit and kills it after 5 s; errors from a process that has
                // already exited are ignored.
                _p.StandardInput.WriteLine("quit");
                if (!_p.WaitForExit(5000)) _p.Kill();
            }
            catch { }
            _p.Dispose();
            // Deleting the files folder is best effort.
            try { Directory.Delete(_files, true); } catch { }
        }
    }

    /// <summary>One line-protocol connection, for the other end of the wire.</summary>
    internal sealed class LineClient : IDisposable
    {
        readonly TcpClient _c;
        readonly StreamReader _r;
        readonly StreamWriter _w;

        public LineClient(TcpClient c)
        {
            _c = c;
            // With a 10 s receive timeout, a read throws instead of waiting forever for a line.
            _c.ReceiveTimeout = 10000;
            _r = new StreamReader(c.GetStream(), Encoding.UTF8);
            // UTF-8 without a byte order mark, "\n" line ends, and AutoFlush so each line goes out
            // at once.
            _w = new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        public string ReadLine() { return _r.ReadLine(); }
        public void Send(params string[] lines) { foreach (string l in lines) _w.WriteLine(l); }

        public string WaitFor(string prefix)
        {
            // Skips lines until one starts with the prefix (ordinal comparison).
            for (string l; (l = _r.ReadLine()) != null;)
                if (l.StartsWith(prefix, StringComparison.Ordinal)) return l;
            // ReadLine returning null means the other side closed the connection.
            throw new EndOfStreamException("closed before " + prefix);
        }

        /// <summary>Closes with a reset: the other side's next write fails, as on a dropped link.</summary>
        public void Drop() { _c.Client.Close(0); }
        public void Dispose() { _c.Dispose(); }
    }

    internal static class OnlineEnv
    {
        /// <summary>
        /// Counter behind NewSteam, shared across all tests in the process.
        /// </summary>
        static int s_steam;

        /// <summary>
        /// Each call adds one to the counter, so every test gets a Steam id not used before in this
        /// process.
        /// </summary>
        public static string NewSteam() { return (76561190000000100L + ++s_steam).ToString(); }

        /// <summary>The runtime started as the patched game starts it, for a Steam account, its
        /// DartNet reaching the bot on the given port.</summary>
        public static DartNet Connect(int port, string steam)
        {
            // The runtime reads these variables when it starts, so they must be set before
            // Initialize.
            Environment.SetEnvironmentVariable("SR2_STEAM_ID", steam);
            Environment.SetEnvironmentVariable("DART_BRIDGE_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("DART_BRIDGE_PORT", port.ToString());
            RuntimeBootstrap.Initialize();
            return DartNet.Instance;
        }

        /// <summary>The settings panel, opened with F2, on the given sidebar page.</summary>
        public static void OpenPanel(string page)
        {
            // Both F2 edges come before the frames, and four frames run before any page is looked
            // for.
            StubHost.KeyDown(KeyCode.F2);
            StubHost.KeyUp(KeyCode.F2);
            for (int i = 0; i < 4; i++) StubHost.RunFrame();
            // Sidebar labels are coloured rich text, so a label is matched by its ending
            // ">Page</color>"; with null the panel stays on the page it opened on.
            if (page != null) ClickOn(">" + page + "</color>");
        }

        /// <summary>Clicks the middle of the last drawn control whose screen line ends with the text.</summary>
        public static void ClickOn(string text)
        {
            // Last throws if no drawn line ends with the text.
            string line = StubHost.Screen().Last(l => l.EndsWith(text));
            // The first token of a screen line is "x,y,w,h", parsed with the invariant culture.
            // For example, "10,20,100,30 Button X" gives a click at (60, 35).
            float[] r = line.Split(' ')[0].Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            StubHost.Click(r[0] + r[2] / 2, r[1] + r[3] / 2);
            // Two frames let the click be handled.
            StubHost.RunFrame();
            StubHost.RunFrame();
        }

        /// <summary>Resets the engine stand-in, clears what Connect set and deletes the data folder.</summary>
        public static void Clear(string dir)
        {
            // Clears the three variables set by Connect so the next test starts from its own.
            Environment.SetEnvironmentVariable("SR2_STEAM_ID", null);
            Environment.SetEnvironmentVariable("DART_BRIDGE_HOST", null);
            Environment.SetEnvironmentVariable("DART_BRIDGE_PORT", null);
            ChallengeEnv.DropDataDir(dir);
        }
    }

    /// <summary>The online jobs against the bot stand-in: link, ladder, events, challenges.</summary>
    [Collection("online")]
    public sealed class OnlineJobTests : IDisposable
    {
        readonly BotStandIn _bot;
        readonly string _dir = ChallengeEnv.NewDataDir();

        public OnlineJobTests(BotStandIn bot) { _bot = bot; }

        public void Dispose() => OnlineEnv.Clear(_dir);

        /// <summary>
        /// Starts DartNet for a new Steam id, waits for its link code, links it from the bot
        /// console under the name, then waits until DartNet reports both the link and a profile.
        /// </summary>
        DartNet Linked(string name, out string steam)
        {
            steam = OnlineEnv.NewSteam();
            DartNet net = OnlineEnv.Connect(_bot.TcpPort, steam);
            SkinTestEnv.RunUntil(() => net.LinkCode.Length > 0);
            _bot.Command("link " + net.LinkCode + " " + name);
            SkinTestEnv.RunUntil(() => net.IsLinked && net.HasProfile);
            return net;
        }

        [Fact]
        public void A_new_player_gets_a_link_code_and_the_community_link_brings_name_uid_roles_and_profile()
        {
            string steam = OnlineEnv.NewSteam();
            DartNet net = OnlineEnv.Connect(_bot.TcpPort, steam);
            // Waiting on QGlobalQueued as well ensures DartNet has applied the queue count as well
            // as the link code before the checks.
            SkinTestEnv.RunUntil(() => net.LinkCode.Length > 0 && net.QGlobalQueued >= 0);
            // A new, unlinked account gets a six-character code of capitals and digits.
            Assert.Matches("^[A-Z0-9]{6}$", net.LinkCode);
            Assert.Equal((true, true, false, false, "idle"), (net.Connected, net.AutoLinkAnswered, net.AutoLinkConfigured, net.IsLinked, net.QState));

            // The console answers "linked <name>" on success.
            Assert.StartsWith("linked Test Runner", _bot.Command("link " + net.LinkCode + " Test Runner"));
            SkinTestEnv.RunUntil(() => net.HasProfile);
            // After the link, the user id is the Steam id and the guild is "Community".
            Assert.Equal((true, true, "Test Runner", steam, "Community"), (net.IsLinked, net.AutoLinkConfigured, net.LinkedUserTag, net.LinkedUserId, net.GuildName));
            Assert.Empty(net.Roles);
            Assert.True(net.ProfileRank >= 1);

            // The console pushes two roles for the account, and DartNet keeps them in that order.
            _bot.Command("roles " + steam + " eu us");
            SkinTestEnv.RunUntil(() => net.Roles.Length == 2);
            Assert.Equal(new[] { "eu", "us" }, net.Roles);
        }

        [Fact]
        public void A_linked_player_is_linked_again_on_the_next_hello_and_unlink_clears_the_link()
        {
            Linked("Return Runner", out string steam);
            _bot.Command("roles " + steam + " asia");
            StubHost.Reset();

            DartNet net = OnlineEnv.Connect(_bot.TcpPort, steam);
            SkinTestEnv.RunUntil(() => net.HasProfile);
            // An already linked account is linked again from its hello, with no code issued, and
            // the roles set earlier come back.
            Assert.Equal((true, true, "Return Runner", "", "asia"), (net.IsLinked, net.AutoLinkConfigured, net.LinkedUserTag, net.LinkCode, Assert.Single(net.Roles)));

            // Unlinking clears the name, id, roles and profile, and a new link code follows.
            net.SendUnlink();
            SkinTestEnv.RunUntil(() => net.LinkCode.Length > 0);
            Assert.Equal((false, false, true, "", "", false), (net.IsLinked, net.AutoLinkConfigured, net.AutoLinkAnswered, net.LinkedUserTag, net.LinkedUserId, net.HasProfile));
            Assert.Empty(net.Roles);
        }

        [Fact]
        public void A_line_sent_from_the_bot_console_reaches_the_game_and_opens_the_steam_profile()
        {
            DartNet net = Linked("Profile Opener", out string steam);
            // The bot's send command relays a raw protocol line to the linked player's game.
            Assert.Equal("sent to Profile Opener", _bot.Command("send " + steam + " OPEN_STEAM_PROFILE id=76561190000000999"));
            SkinTestEnv.RunUntil(() => net.LastOpenedSteamProfile.Length > 0);
            // The profile URL is built from the id in the line.
            Assert.Equal("https://steamcommunity.com/profiles/76561190000000999", net.LastOpenedSteamProfile);
        }

        [Fact]
        public void The_settings_page_backs_the_settings_up_to_the_bot_and_fetches_them_back_for_paste()
        {
            DartNet net = OnlineEnv.Connect(_bot.TcpPort, OnlineEnv.NewSteam());
            SkinTestEnv.RunUntil(() => net.Connected);
            // Turns a setting on, backs it up through the panel, then turns it off locally.
            DartSettings.SetBool("vis_sd_solid", true);
            OnlineEnv.OpenPanel("Settings");
            OnlineEnv.ClickOn("Button Send settings");
            DartSettings.SetBool("vis_sd_solid", false);

            OnlineEnv.ClickOn("Button Fetch to clipboard");
            SkinTestEnv.RunUntil(() => GUIUtility.systemCopyBuffer.Length > 0);
            // Fetching puts the backup on the clipboard, and pasting applies it, so the setting is
            // on again.
            OnlineEnv.ClickOn("Button Paste from clipboard");

            Assert.True(DartSettings.GetBool("vis_sd_solid", false));
        }
    }

    /// <summary>DartNet's handling of lines the stand-in does not send in these forms, fed from a
    /// loopback listener standing where the bot is.</summary>
    [Collection("online")]
    public sealed class DartNetLineTests : IDisposable
    {
        readonly string _dir = ChallengeEnv.NewDataDir();
        /// <summary>
        /// Port 0 lets the operating system choose a free loopback port.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        readonly LineClient _bot;
        readonly DartNet _net;
        readonly string _steam = OnlineEnv.NewSteam();
        readonly string _hello, _prefs;
        /// <summary>
        /// Each Feed uses the next number (1001, 1002, …), so each wait can only be met by its own
        /// ONLINE line.
        /// </summary>
        int _sync = 1000;

        public DartNetLineTests()
        {
            // The listener must be open before Connect, because DartNet connects as it starts.
            _listener.Start();
            _net = OnlineEnv.Connect(((IPEndPoint)_listener.LocalEndpoint).Port, _steam);
            var accept = _listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "DartNet did not connect");
            _bot = new LineClient(accept.Result);
            // The hello and prefs lines are read here so the tests can check them and so later
            // reads start after them.
            _hello = _bot.ReadLine();
            _prefs = _bot.ReadLine();
        }

        public void Dispose()
        {
            // The environment is cleared first, then the client socket is closed and the listener
            // stopped.
            OnlineEnv.Clear(_dir);
            _bot.Dispose();
            _listener.Stop();
        }

        /// <summary>Sends lines and runs frames until DartNet has applied them (an ONLINE count
        /// sent after them has arrived).</summary>
        void Feed(params string[] lines)
        {
            int n = ++_sync;
            _bot.Send(lines);
            _bot.Send("ONLINE " + n);
            // Lines are applied in order, so once the ONLINE count has arrived, every line sent
            // before it has been applied.
            SkinTestEnv.RunUntil(() => _net.OnlineCount == n);
        }

        [Fact]
        public void Hello_and_prefs_go_first_and_the_greeting_is_read_in_its_short_and_long_forms()
        {
            Assert.StartsWith("HELLO 1 - steam=" + _steam + " mod=", _hello);
            Assert.StartsWith("PREFS region=", _prefs);

            // The padded, lower-case code is trimmed and upper-cased. A bare LINK_ACK links with
            // no name or id. ROLES with one field gives a guild and no roles. In PROFILE, the
            // underscore in the tier becomes a space and the malformed "bogus =3" is skipped.
            Feed("AUTOLINK_NEEDED", "LINK_CODE  ab12cd ", "LINK_ACK", "ROLES Guild", "PROFILE rank=4 tier=Gold_III elo=1510 bogus =3");
            Assert.Equal(("AB12CD", true, "", "", "Guild"), (_net.LinkCode, _net.IsLinked, _net.LinkedUserTag, _net.LinkedUserId, _net.GuildName));
            Assert.Empty(_net.Roles);
            Assert.Equal((4, "Gold III", 1510, 0, true), (_net.ProfileRank, _net.ProfileTier, _net.ProfileElo, _net.ProfileWins, _net.HasProfile));

            // The name runs up to "uid=", so it keeps its spaces. Roles after the guild keep an
            // empty entry. A PROFILE line with only wins clears the other profile fields.
            Feed("AUTOLINK_OK", "LINK_ACK Blue Fox Jr uid=u-42", "ROLES Guild|eu||Admin", "PROFILE wins=3");
            Assert.Equal(("Blue Fox Jr", "u-42", true), (_net.LinkedUserTag, _net.LinkedUserId, _net.AutoLinkConfigured));
            Assert.Equal(new[] { "eu", "", "Admin" }, _net.Roles);
            Assert.Equal((0, "", 0, 3), (_net.ProfileRank, _net.ProfileTier, _net.ProfileElo, _net.ProfileWins));
        }

        [Fact]
        public void A_live_requeue_offer_shows_an_accept_button_under_the_queue_button_that_accepts_it()
        {
            OnlineEnv.OpenPanel(null);
            // An offer with expires=0 shows no accept button.
            Feed("REQUEUE_OFFER id=6 expires=0");
            StubHost.RunFrame();
            Assert.DoesNotContain(StubHost.Screen(), l => l.EndsWith("Button Accept requeue"));

            Feed("REQUEUE_OFFER id=7 expires=60");
            OnlineEnv.ClickOn("Button Accept requeue");

            // Clicking sends REQUEUE_REQUEST with the offer's id, and the button goes away.
            Assert.Equal("REQUEUE_REQUEST id=7", _bot.WaitFor("REQUEUE_REQUEST"));
            Assert.DoesNotContain(StubHost.Screen(), l => l.EndsWith("Button Accept requeue"));
        }

        [Fact]
        public void Queue_status_moves_through_queue_match_and_idle_and_idle_clears_the_opponent_and_host_role()
        {
            // Queue position and total come first, then "cd" with the cooldown seconds and the
            // opponent's name, its underscore read as a space.
            Feed("QSTATUS queue 3 10 cd 120 Blue_Fox");
            Assert.Equal(("queue", 3, 10, 120, "Blue Fox"), (_net.QState, _net.QPos, _net.QTotal, _net.CooldownSecondsLeft, _net.CooldownOpponentName));

            // The match field is "linked|name|steam64", with 1 read as linked. A match resets the
            // queue position and cooldown to 0.
            Feed("QSTATUS match 1|Blue Fox|76561190000000999", "HOST_ROLE guest name=Blue_Fox");
            Assert.Equal(("match", 0, "Blue Fox", true, "76561190000000999", 0), (_net.QState, _net.QPos, _net.OpponentName, _net.OpponentLinked, _net.OpponentSteam64, _net.CooldownSecondsLeft));
            Assert.Equal(("guest", "Blue Fox"), (_net.HostRole, _net.HostName));

            // Idle clears the opponent and sets the host role to "none", while a new cooldown of
            // 90 is still read.
            Feed("QSTATUS idle cd 90 Blue_Fox");
            Assert.Equal(("idle", "", false, "", "none", 90), (_net.QState, _net.OpponentName, _net.OpponentLinked, _net.OpponentSteam64, _net.HostRole, _net.CooldownSecondsLeft));
        }

        [Fact]
        public void Challenge_acks_set_quota_status_and_votes_and_refresh_a_leaderboard_only_for_an_ok_new_pb_or_removal()
        {
            var users = DartUserChallenges.Instance;
            // "quota=30/30" sets used and max and marks the quota as known; the quota status gives
            // a blocked message.
            Feed("USER_CHAL_PUBLISH_ACK id=a status=quota quota=30/30");
            Assert.Equal((30, 30, true), (users.QuotaUsed, users.QuotaMax, users.QuotaKnown));
            Assert.StartsWith("Publish blocked: you've hit the 30", _net.LastStatusMessage);
            // With the used part empty in "quota=/5", the used count stays 30.
            Feed("USER_CHAL_UNSHARE_ACK id=a status=too_big quota=/5");
            Assert.Equal((30, "Publish blocked: payload too large."), (users.QuotaUsed, _net.LastStatusMessage));

            // Only r3 (ok with a new PB) and r4 (a removal that went through) get a leaderboard;
            // r0 was not a new PB, r1 was invalid and r2 was forbidden.
            Feed("CHALLENGE_RUN_ACK id=r0 status=ok newPb=0 rank=3", "CHALLENGE_RUN_ACK id=r1 status=invalid newPb=1", "CHAL_RUN_REMOVE_ACK id=r2 status=forbidden",
                 "CHALLENGE_RUN_ACK id=r3 status=ok newPb=1 rank=1", "CHAL_RUN_REMOVE_ACK id=r4 status=ok");
            Assert.Equal(new[] { false, false, false, true, true }, new[] { "r0", "r1", "r2", "r3", "r4" }.Select(id => DartChallengeLeaderboard.Instance.GetEntries(id) != null));

            string v = Guid.NewGuid().ToString("N");
            // Counts and your vote are applied even from an ack with status=error.
            Feed("CHALLENGE_VOTE_ACK id=" + v + " status=error vote=-1 likes=4 dislikes=2");
            Assert.Equal(((4, 2), (int?)-1), (DartChallengeVotes.GetCounts(v), DartChallengeVotes.GetYourVote(v)));
            Feed("CHALLENGE_VOTE_ACK id=" + v + " status=ok vote=0 likes=4 dislikes=1");
            // A vote of 0 reads back as no vote.
            Assert.Equal(((4, 1), (int?)null), (DartChallengeVotes.GetCounts(v), DartChallengeVotes.GetYourVote(v)));
        }

        [Fact]
        public void Losing_the_last_connection_clears_link_queue_lobby_and_profile_but_keeps_roles_and_name()
        {
            // Fills in link, roles, profile, queue, lobby and region state so the loss can be seen
            // to clear each of them.
            Feed("AUTOLINK_OK", "LINK_ACK Kept Name uid=k1", "ROLES G|eu", "PROFILE rank=2", "QSTATUS queue 1 2", "LOBBY_OFFER room1|Host", "SET_REGIONS state=locked region=eu");
            Assert.Equal(("queue", "room1", "locked"), (_net.QState, _net.LastLobbyCode, _net.RegionState));

            // The reset close makes DartNet's next write fail, and the PONG sent next is that
            // write.
            _bot.Drop();
            _net.Send("PONG");
            // Waits for the status text DartNet sets once the link is down.
            SkinTestEnv.RunUntil(() => _net.LastStatusMessage == "Bridge offline (waiting for bot)");
            Assert.Equal((false, false, false, false, 0), (_net.Connected, _net.IsLinked, _net.HasProfile, _net.AutoLinkAnswered, _net.OnlineCount));
            Assert.Equal(("idle", "", "none", ""), (_net.QState, _net.LastLobbyCode, _net.RegionState, _net.LockedRegion));
            // The linked name and roles survive the loss.
            Assert.Equal(("Kept Name", "eu"), (_net.LinkedUserTag, Assert.Single(_net.Roles)));
        }

        [Fact]
        public void A_bot_that_closes_the_connection_while_nothing_is_sent_is_connected_to_again()
        {
            // Links once, then closes the connection while DartNet is sending nothing.
            Feed("LINK_ACK");
            _bot.Dispose();
            var again = _listener.AcceptTcpClientAsync();
            SkinTestEnv.RunUntil(() => again.IsCompleted);
            using var bot = new LineClient(again.Result);
            // DartNet connects to the listener again by itself and starts with a fresh hello.
            Assert.StartsWith("HELLO 1 - steam=" + _steam, bot.ReadLine());
            // The link is not carried over to the new connection.
            Assert.False(_net.IsLinked);
        }
    }
}
