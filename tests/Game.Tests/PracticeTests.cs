using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Game.Tests
{
    // Practice on a stage in the patched game, with keys bound in the binds file the runtime reads at start.
    [Collection("game")]
    public sealed class PracticeTests
    {
        private readonly PatchedGame _game;

        public PracticeTests(PatchedGame game) { _game = game; }

        // Starts a copy of the patched game whose binds file binds each id to a letter key
        // (a letter's KeyCode is its lower-case character).
        private Player Start(out string dart, params (int id, char key)[] binds)
        {
            string install = _game.Copy();
            dart = Path.Combine(Path.GetDirectoryName(install), "persistent", "DART");
            Directory.CreateDirectory(dart);
            File.WriteAllLines(Path.Combine(dart, "DART.binds.txt"), new[] { "version=7" }.Concat(binds.Select(b => b.id + "=0|" + (int)char.ToLowerInvariant(b.key) + "|0|0")));
            return GameTests.Start(install);
        }

        private static string Screen(Player player) { return string.Join("\n", player.Screen()); }

        [Fact]
        public void Slow_mo_shows_SLOW_MO_and_drops_the_lap_with_no_PB_and_a_restart_runs_a_lap_that_counts()
        {
            // Restart T, slow-mo faster U and default Y, the PB overlay K.
            Player player = Start(out string dart, (1, 'T'), (14, 'U'), (15, 'Y'), (74, 'K'));
            GameTests.Commands(player, "scene Metro", "frames 30", "press K", "press U", "press U", "frames 5");
            Assert.Contains("UI SLOW-MO", Screen(player));

            // 2.0x: the chronometer drops the lap, and the PB tracker records nothing.
            GameTests.Commands(player, "frames 120", "lap 2.45", "frames 10");
            string slowed = Screen(player);
            Assert.Contains("Label PB    —", slowed);
            Assert.DoesNotContain("PB!", slowed);
            Assert.DoesNotContain("UI 0:02.45", slowed);
            Assert.DoesNotContain("pb_stage_", File.ReadAllText(Path.Combine(dart, "DART.settings.txt")));

            // Back to 1.0x and a restart: the runner is at the spawn again and the next lap counts.
            GameTests.Commands(player, "press Y", "move 9 9", "press T", "frames 5");
            Assert.Contains("runner (0.00, 0.00) -> (3, 3)", GameTests.Commands(player, "move 3 3"));
            GameTests.Commands(player, "lap 41", "frames 5");
            Assert.DoesNotContain("UI SLOW-MO", Screen(player));
            Assert.Contains("UI 0:41.00", Screen(player));
        }

        [Fact]
        public void A_restore_drops_one_lap_and_a_map_bind_after_a_restore_loads_its_stage_and_layout_where_the_first_lap_counts()
        {
            // Save and load state Q and R; Genetics B on G, Casino A on C, Moon B on M.
            Player player = Start(out _, (2, 'Q'), (3, 'R'), (179, 'G'), (180, 'C'), (171, 'M'));
            object stellar = player.Load("Assembly-CSharp").GetType("StellarManager", true).GetField("Instance").GetValue(null);
            string Loaded()
            {
                object data = stellar.GetType().GetField("DataSystem").GetValue(stellar);
                object match = data.GetType().GetField("MatchData").GetValue(data);
                object stage = match.GetType().GetField("StageID").GetValue(match);
                return stage.GetType().GetField("Value").GetValue(stage) + "/" + match.GetType().GetField("StageLayout").GetValue(match);
            }

            GameTests.Commands(player, "scene Metro", "frames 30", "press Q", "move 5 5", "press R", "frames 5");
            Assert.Contains("UI SAVESTATE", Screen(player));
            // The first lap after the restore is dropped, the second counts.
            GameTests.Commands(player, "lap 30", "frames 5");
            Assert.DoesNotContain("UI 0:30.00", Screen(player));
            GameTests.Commands(player, "lap 31", "frames 5");
            Assert.Contains("UI 0:31.00", Screen(player));

            GameTests.Commands(player, "press R", "frames 5", "press G", "frames 10");
            Assert.Equal("Genetics/B", Loaded());
            Assert.DoesNotContain("UI SAVESTATE", Screen(player));
            GameTests.Commands(player, "lap 41", "frames 5");
            Assert.Contains("UI 0:41.00", Screen(player));

            GameTests.Commands(player, "press C", "frames 10");
            Assert.Equal("Casino/A", Loaded());
            GameTests.Commands(player, "press M", "frames 10");
            Assert.Equal("Moon/B", Loaded());
        }

        [Fact]
        public void In_layout_edit_a_drag_on_the_FPS_box_saves_its_position_and_moves_no_other_box()
        {
            // Edit layout on E.
            Player player = Start(out string dart, (76, 'E'));
            GameTests.Commands(player, "frames 30", "press E", "frames 5");
            float[] fps = PanelTests.Rect(player, "Label FPS: 60");

            GameTests.Commands(player, FormattableString.Invariant($"drag {fps[0] + 20} {fps[1] + 10} 1000 500"), "press E", "frames 5");

            Assert.Equal(new[] { "overlay_pos_hud_fps" }, File.ReadAllLines(Path.Combine(dart, "DART.settings.txt"))
                .Where(l => l.StartsWith("overlay_pos_")).Select(l => l.Split('=')[0]));
            Assert.True(PanelTests.Rect(player, "Label FPS: 60")[1] < 600);
        }
    }
}
