using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Game.Tests
{
    /// <summary>The runtime's tools: model downloads, log copies, the Maintenance card's buttons, the bot's toasts.</summary>
    [Collection("game")]
    public sealed class ToolsTests
    {
        /// <summary>
        /// The patched install shared by the collection; each test works on its own Copy of it.
        /// </summary>
        private readonly PatchedGame _game;

        public ToolsTests(PatchedGame game) { _game = game; }

        // A click in the middle of the last control drawn as "<kind> <text>", on the row of the label rowOf if given.
        private static string Click(IEnumerable<string> screen, string control, string rowOf = null)
        {
            // Each screen line reads "x,y,w,h kind text". text drops everything before the first
            // space. A row match compares the y field as a string, so the control must share the
            // label's exact y. Last picks the most recently drawn match.
            var lines = screen.ToList();
            Func<string, string> text = l => l.Substring(l.IndexOf(' ') + 1);
            string y = rowOf == null ? null : lines.Last(l => text(l) == "Label " + rowOf).Split(',')[1];
            float[] r = lines.Last(l => text(l) == control && (y == null || l.Split(',')[1] == y)).Split(' ')[0].Split(',')
                .Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // For example, "100,200,80,20 Button Open" gives "click 140 210"; the invariant
            // culture keeps a decimal point in fractional values.
            return FormattableString.Invariant($"click {r[0] + r[2] / 2} {r[1] + r[3] / 2}");
        }

        // F2 → Settings, scrolled down to the Maintenance card.
        private static readonly string[] Maintenance = { "click 600 979", "frames 5", "click 800 130", "wheel 400", "frames 5" };

        // The installer folder that installer-path.txt in Managed names.
        private static string Installer(string install)
        {
            // Creates an "installer" folder beside the install folder and writes its full path,
            // ending in a newline, to installer-path.txt in Managed.
            string installer = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(install), "installer")).FullName;
            File.WriteAllText(Path.Combine(PatchedGame.Managed(install), "installer-path.txt"), installer + "\n");
            return installer;
        }

        [Fact]
        public void In_the_test_realm_a_mesh_downloads_logs_are_copied_and_a_toast_and_the_maintenance_buttons_work()
        {
            using var bot = new Bot(8080);
            // The bot prints its files folder at start; mesh files placed under it are what its
            // HTTP port serves.
            string files = Regex.Match(bot.Log, @"files (.+) \(type help\)").Groups[1].Value;
            Directory.CreateDirectory(Path.Combine(files, "mesh"));
            // A well-formed file and an HTML error page; the asserts below require the first to
            // arrive byte for byte and the second to be refused.
            byte[] mesh = "DMSH"u8.ToArray().Concat(BitConverter.GetBytes(3)).Concat(new byte[24]).ToArray();
            File.WriteAllBytes(Path.Combine(files, "mesh", "frogbody.meshbin"), mesh);
            File.WriteAllText(Path.Combine(files, "mesh", "falconbody.meshbin"), "<html>bad gateway</html>");

            string install = _game.Copy();
            string logs = Directory.CreateDirectory(Path.Combine(Installer(install), "logs")).FullName;
            // Twenty-five empty logs stamped a minute apart from a fixed date, so old0 is the
            // oldest; the asserts put the pruning cut between old8 and old9.
            for (int i = 0; i < 25; i++)
            {
                File.WriteAllText(Path.Combine(logs, "player-old" + i + ".log"), "");
                File.SetLastWriteTimeUtc(Path.Combine(logs, "player-old" + i + ".log"), new DateTime(2020, 1, 1).AddMinutes(i));
            }
            // Stands in for the game's data folder with the previous run's Player.log, whose text
            // the boot copy must carry.
            string data = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(install), "data", "SpeedRunners 2")).FullName;
            File.WriteAllText(Path.Combine(data, "Player.log"), "the last run");

            bot.Command("link 76561198000000001 Alice");
            using var game = new GameProcess(install, bot.TcpPort, name: "Alice", local: true);
            // Waits for both the link and a request for vidnabody's mesh before the files on disk
            // are checked.
            game.FramesUntil(() => bot.Log.Contains("<< LINK_ACK Alice") && bot.Log.Contains("/mesh/vidnabody.meshbin"));
            // The served mesh is written to the data folder; the damaged one is not.
            Assert.Equal(mesh, File.ReadAllBytes(Path.Combine(data, "DART", "frogbody.meshbin")));
            Assert.False(File.Exists(Path.Combine(data, "DART", "falconbody.meshbin")));

            // The logs at boot and at F2: the previous run's copied, the 20 newest copies kept.
            game.Run("frames 60", "press F2", "frames 10");
            Assert.Equal(20, Directory.GetFiles(logs).Length);
            Assert.Equal("the last run", File.ReadAllText(Directory.GetFiles(logs, "player-prev-*-boot.log").Single()));
            Assert.Single(Directory.GetFiles(logs, "player-2*-f2.log"));
            Assert.False(File.Exists(Path.Combine(logs, "player-old8.log")));
            Assert.True(File.Exists(Path.Combine(logs, "player-old9.log")));

            bot.Command("send Alice TOAST Server restart in 5 min");
            game.FramesUntil(() => game.Screen().Any(l => l.EndsWith("Server restart in 5 min")));

            // After the Maintenance steps, each button is clicked on its card label's row, since
            // more than one is labelled Open.
            game.Run(Maintenance);
            game.Run(Click(game.Screen(), "Button Open", "Log folder"));
            game.Run(Click(game.Screen(), "Button Open", "DART data folder"));
            game.Run(Click(game.Screen(), "Button Send log to maintainer", "Report bug"));
            game.FramesUntil(() => bot.Log.Contains(">> BUG_REPORT title=In-game_F2_report source=ingame"));
            // Opening the data folder logs both an xdg-open call and an OpenURL file URL; the
            // leading slash is trimmed because the URL already has three.
            Assert.Contains("[xdg-open] " + data, game.Log);
            Assert.Contains("[Application] OpenURL file:///" + data.TrimStart('/'), game.Log);
        }

        [Fact]
        public void Uninstall_starts_the_uninstaller_with_its_mode_and_quits_and_no_logs_are_copied_in_production()
        {
            string install = _game.Copy();
            string installer = Installer(install);
            File.Copy(Path.Combine(PatchedGame.Repo, "stubs", "Installer", "uninstaller.ps1"), Path.Combine(installer, "uninstaller.ps1"));
            // The uninstaller removes the DART data of the user it runs as: the test's own.
            string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Points XDG_DATA_HOME at a folder beside the install, so the uninstaller removes this
            // test's data; the finally restores the old value even when an assert fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(install), "data")).FullName);
            try
            {
                Player player = GameTests.Start(install);
                foreach (string c in new[] { "frames 200", "click 5 5", "press F2", "frames 10" }.Concat(Maintenance))
                    player.Command(c, TextWriter.Null);
                player.Command(Click(player.Screen(), "Button Uninstall", "Uninstall DART"), TextWriter.Null);
                player.Command(Click(player.Screen(), "Button Remove DART + uninstall SR2"), TextWriter.Null);
                Assert.True(player.QuitRequested);
                // The uninstaller runs apart from the game, so the test polls up to 300 × 100 ms
                // for the install folder to vanish.
                for (int i = 0; i < 300 && Directory.Exists(install); i++) Thread.Sleep(100);
                Assert.False(Directory.Exists(install));
                // No logs folder was created under the installer, so this run made no log copies.
                Assert.False(Directory.Exists(Path.Combine(installer, "logs")));
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData); }
        }
    }
}
