using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static Game.Tests.GameTests;

namespace Game.Tests
{
    // The save data across starts, the way back to the main menu, its header tabs and the boot backup.
    [Collection("game")]
    public sealed class MenuTests
    {
        private readonly PatchedGame _game;

        public MenuTests(PatchedGame game) { _game = game; }

        [Fact]
        public void ABestLapIsKeptAcrossARestartAndClearPbDropsOnlyTheStagesLap()
        {
            string install = _game.Copy();
            string file = Path.Combine(Path.GetDirectoryName(install), "persistent", "SaveData");
            using (new ConsoleLog())
            {
                Player first = GameTests.Start(install);
                Commands(first, "scene Metro", "frames 40", "lap 41", "scene Genetics", "frames 40", "lap 42", "quit");
                Assert.True(first.QuitRequested);
            }

            // Started again on the same data: Clear PB (bind 4) finds Metro's lap in the save data it
            // read, and the save it kicks writes the file without it; Genetics' lap stays.
            using var log = new ConsoleLog();
            Player player = GameTests.Start(install);
            Commands(player, "scene Metro", "frames 40");
            Call(player.Load("Dart.Runtime"), "Dart.Runtime.DartKeyBinds", "RequestForceFire", 4);
            player.Frames(3);
            Assert.Contains("[DART] ResetPB: cleared PB for current stage/layout and saved", log.Text);
            for (int i = 0; i < 100 && Best(file, "Metro") != 0f; i++) Thread.Sleep(20);
            Assert.Equal(0f, Best(file, "Metro"));
            Assert.Equal(42f, Best(file, "Genetics"));
        }

        // A stage's best lap in the game's SaveData file; NaN while the file is being written.
        private static float Best(string file, string stage)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
                return doc.RootElement.GetProperty("BestStageLapTimes").EnumerateArray()
                    .Single(b => b.GetProperty("StageID").GetProperty("Value").GetString() == stage).GetProperty("BestTime").GetSingle();
            }
            catch (Exception e) when (e is IOException || e is System.Text.Json.JsonException) { return float.NaN; }
        }

        // The menu tests run the game in its own process: the runtime looks the menu's types up by name
        // in every loaded assembly, and in this process each test's game has loaded its own.
        private static string Screen(GameProcess game, params string[] commands)
        {
            game.Run(commands);
            return string.Join("\n", game.Screen());
        }

        [Fact]
        public void ReturnToMenuBindDropsTheStageForTheMainMenu()
        {
            string install = _game.Copy();
            string binds = Path.Combine(Path.GetDirectoryName(install), "data", Player.ProductName, "DART", "DART.binds.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(binds));
            File.WriteAllText(binds, "version=7\n188=0|109|0|0\n");   // Return to main menu on M
            using var game = new GameProcess(install);
            Assert.Contains("·  practice", Screen(game, "scene Metro", "frames 40", "press F2", "frames 2"));
            string screen = Screen(game, "press F2", "press M", "frames 40", "press F2", "frames 2");
            Assert.Contains("·  offline", screen);
            Assert.Contains("UI DART", screen);
        }

        [Fact]
        public void AnotherHeaderTabClosesThePanelAndArrowingOntoTheDartTabOpensIt()
        {
            const string panel = "Quality of Life";
            using var game = new GameProcess(_game.Copy());
            Assert.Contains(panel, Screen(game, "frames 40", "press F2", "frames 2"));
            Assert.DoesNotContain(panel, Screen(game, "click 840 40", "frames 2"));       // Options
            Assert.Contains(panel, Screen(game, "press RightArrow", "frames 10"));         // Options -> DART
        }

        [Fact]
        public void BootBacksUpTheSaveDataUnlessItIsUnder1KB()
        {
            string install = _game.Copy();
            string persistent = Path.Combine(Path.GetDirectoryName(install), "persistent");
            string file = Path.Combine(persistent, "SaveData");
            string backups = Path.Combine(persistent, "DART", "savebackups");
            // A player's save with a best lap on sixteen stage layouts: over 1 KB.
            string laps = string.Join(",", Enumerable.Range(0, 16).Select(i => "{\"StageID\":{\"Hash\":" + i + ",\"Value\":\"S" + i + "\"},\"LayoutID\":\"A\",\"BestTime\":4" + i + "}"));
            string save = "{\"BestStageLapTimes\":[" + laps + "],\"ClosedCorrectly\":true,\"IsDetailedRopeEffectEnabled\":true,\"OnlineRegion\":\"eu\"}";
            Directory.CreateDirectory(persistent);
            File.WriteAllText(file, save);
            using var log = new ConsoleLog();
            Player player = GameTests.Start(install);
            player.Frames(3);
            Assert.Equal(save, File.ReadAllText(Directory.GetFiles(backups).Single()));
            player.Command("quit", TextWriter.Null);

            // A reset save is not backed up over it.
            File.WriteAllText(file, "{}");
            GameTests.Start(install).Frames(3);
            Assert.Equal(save, File.ReadAllText(Directory.GetFiles(backups).Single()));
            Assert.Contains("[DartSaveGuard] SaveData is only 2 bytes at boot - NOT backing it up", log.Text);
        }
    }
}
