/*
 * Drives the patched game's settings panel as a player would. Each test starts a copy of the game,
 * presses F2 and picks a sidebar page, then clicks whatever the last drawn pass shows. Results are
 * checked in three ways: in screen lines, in the runtime's console log, or through runtime types
 * reached by reflection. Screen lines begin with an "x,y,w,h" rect, so every click helper first
 * finds a line by its ending, parses that rect, and clicks its centre.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using Xunit;

namespace Game.Tests
{
    // The settings panel and its popups in the patched game, driven as a player drives it.
    [Collection("game")]
    public sealed class PanelTests
    {
        /// <summary>
        /// Only the source of copies: each test works on its own path from _game.Copy().
        /// </summary>
        private readonly PatchedGame _game;

        public PanelTests(PatchedGame game) { _game = game; }

        // A screen line's rect, "x,y,w,h".
        private static float[] Parse(string line)
        {
            // Only the text before the first space is read, and it is parsed with the invariant
            // culture so '.' is the decimal point on any locale; "80,1048,66,18 Label 0.48s" gives
            // [80, 1048, 66, 18].
            return line.Split(' ')[0].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        // The rect of the first thing drawn last pass whose line ends with the text.
        internal static float[] Rect(Player player, string text)
        {
            // First throws when nothing drawn ends with the text, so a missing element fails the
            // test here.
            return Parse(player.Screen().First(l => l.EndsWith(text)));
        }

        private static void Click(Player player, float x, float y)
        {
            // Formatted invariantly so the coordinates reach the command parser with '.' decimals;
            // the command's output is discarded.
            player.Command(FormattableString.Invariant($"click {x} {y}"), TextWriter.Null);
        }

        internal static void ClickOn(Player player, string text)
        {
            float[] r = Rect(player, text);
            // Clicks the centre, x + w/2 and y + h/2; a rect 80,1048,66,18 is clicked at 113,
            // 1057.
            Click(player, r[0] + r[2] / 2, r[1] + r[3] / 2);
        }

        // Clicks the button drawn right of a row's label on the same row.
        internal static void ClickInRow(Player player, string label, string button)
        {
            float[] l = Rect(player, "Label " + label);
            // A button belongs to the row only if its top equals the label's top exactly and it
            // lies further right; the first such match is clicked, and none throws.
            float[] r = player.Screen().Where(s => s.EndsWith(" Button " + button)).Select(Parse).First(b => b[1] == l[1] && b[0] > l[0]);
            Click(player, r[0] + r[2] / 2, r[1] + r[3] / 2);
        }

        internal static void Do(Player player, params string[] commands)
        {
            // Commands run in the given order, and each finishes before the next starts.
            foreach (string c in commands) player.Command(c, TextWriter.Null);
        }

        // Starts a copy of the patched game and opens the panel on a sidebar page.
        private Player OpenPage(string page)
        {
            Player player = GameTests.Start(_game.Copy());
            // The 30 frames let the menu come up before F2 opens the panel.
            Do(player, "frames 30", "press F2");
            // Sidebar captions are drawn with colour markup, so the match must include it.
            ClickOn(player, "Label <color=#FFFFFFA8>" + page + "</color>");
            return player;
        }

        [Fact]
        public void A_key_bound_to_the_second_custom_preset_applies_it_and_loads_no_map()
        {
            using var log = new ConsoleLog();
            Player player = OpenPage("Optimizations");
            Type presets = player.Load("Dart.Runtime").GetType("Dart.Runtime.DartPresets", true);
            // Saving twice makes "two" the second custom preset; two frames let the panel draw its
            // new rows.
            foreach (string name in new[] { "one", "two" }) presets.GetMethod("SaveCurrentAs").Invoke(null, new object[] { name });
            Do(player, "frames 2");
            // The hotkey cell of custom preset 2.
            ClickInRow(player, "two", "None");
            // After the cell is clicked, H is taken as its key rather than as a hotkey.
            Do(player, "press H", "frames 30");
            Assert.Contains(player.Screen(), l => l.Contains("Preset: Custom 2 → H"));
            // Escape closes the panel first, so this H goes to the preset bind.
            Do(player, "press Escape", "frames 30", "press H", "frames 5");

            Assert.Contains("[DartPresets] applied custom 'two'", log.Text);
            // Applying a custom preset must leave the current map alone.
            Assert.DoesNotContain("[DartMapLoader] LoadLevel", log.Text);
        }

        [Fact]
        public void Overlay_edit_mode_on_and_off_with_nothing_dragged_keeps_the_hud_stack()
        {
            Player player = OpenPage("Overlays");
            // Turning the version overlay on stacks it with the FPS panel, which is what the
            // layout check compares.
            ClickInRow(player, "DART version", "OFF");
            ClickOn(player, "Button EDIT LAYOUT (drag/resize)");
            Do(player, "frames 10");
            ClickOn(player, "click here to finish");
            Do(player, "frames 10");

            // The version panel stays below the FPS panel, not on it.
            Assert.True(Rect(player, "Label v2.7")[1] > Rect(player, "Label FPS: 60")[1]);
        }

        [Fact]
        public void A_stage_load_starts_a_run_in_the_stats_overlay()
        {
            Player player = OpenPage("Overlays");
            ClickInRow(player, "Run stats", "OFF");
            // Loading Metro after closing the panel is the stage load that must open a run.
            Do(player, "press Escape", "scene Metro", "frames 120");

            Assert.Contains(player.Screen(), l => l.EndsWith("Label Runs 0/1  W 0  L 0"));
        }

        [Fact]
        public void Saves_and_loads_count_savestates_captured_and_restored_not_slot_key_presses()
        {
            Player player = OpenPage("Overlays");
            ClickInRow(player, "Run stats", "OFF");
            ClickOn(player, "Label <color=#FFFFFFA8>Savestates</color>");
            // Each slot's bind buttons sit under their captions.
            foreach (var (caption, key) in new[] { ("Save to slot 1", "K"), ("Load slot 1", "L") })
            {
                float[] c = Rect(player, "Label " + caption);
                // A slot's bind button is clicked 17 px below its caption's bottom edge, at y + h
                // + 17.
                Click(player, c[0] + c[2] / 2, c[1] + c[3] + 17);
                Do(player, "press " + key, "frames 30");
            }
            // On the main menu there is no runner to capture.
            Do(player, "press Escape", "press K", "frames 10", "press K", "frames 10");
            // One capture on the stage, a move, then a restore; the two menu presses add nothing,
            // so both counts read 1.
            Do(player, "scene Metro", "frames 120", "press K", "frames 10", "move 3 4", "press L", "frames 30");

            Assert.Contains(player.Screen(), l => l.EndsWith("Label Saves 1  Loads 1  Avg —"));
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void An_item_use_restarts_an_attempt_only_when_the_challenge_does_not_allow_items(bool allowItems, bool restarts)
        {
            Player player = GameTests.Start(_game.Copy());
            Assembly runtime = player.Load("Dart.Runtime");
            // A challenge on Metro A whose spawn is a blank savestate and whose finish is far off.
            MethodInfo create = runtime.GetType("Dart.Runtime.DartChallenges", true).GetMethod("Create", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // The challenge's point and extra arguments are built from Create's own parameter
            // types, so no runtime type is named here.
            ParameterInfo[] p = create.GetParameters();
            object far = Activator.CreateInstance(p[2].ParameterType, 100f, 100f);
            // A 60-byte buffer that begins with the four ASCII bytes DSS1.
            byte[] spawn = new byte[60];
            "DSS1"u8.CopyTo(spawn);
            // Arguments in order: stage, name, two points at (100, 100), spawn bytes, whether
            // items are allowed, a default settings value.
            object chal = create.Invoke(null, new[] { "MetroStageData/A", "Items", far, far, spawn, allowItems, Activator.CreateInstance(p[6].ParameterType) });
            Type runType = runtime.GetType("Dart.Runtime.DartChallengeRun", true);
            object run = runType.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The attempt is begun by the created challenge's Id.
            runType.GetMethod("BeginAttempt").Invoke(run, new[] { chal.GetType().GetField("Id").GetValue(chal) });
            Do(player, "frames 240");
            // Restart Run ends the pre-start and starts the clock.
            runType.GetMethod("RestartRun").Invoke(run, null);
            Do(player, "frames 10");
            Assert.Equal("Attempting", runType.GetProperty("Mode").GetValue(run).ToString());
            // The attempt's start time; a restart shows up as a later value.
            float started = (float)runType.GetField("AttemptStartUnscaled").GetValue(run);

            // Use item is on Period in the keyboard's default mapping.
            Do(player, "hold Period", "frames 5", "release Period", "frames 5");

            // With items disallowed (false, true) the start must move forward; with items allowed
            // (true, false) it must stay put.
            Assert.Equal(restarts, (float)runType.GetField("AttemptStartUnscaled").GetValue(run) > started);
        }

        [Fact]
        public void Under_the_challenge_popup_a_click_reaches_its_button_and_not_the_map_thumbnail_beneath()
        {
            // The bot end of the bridge links the player, which the Challenges page needs.
            var bot = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 takes a free port from the OS; the variable is set before OpenPage so the
            // started game connects to it.
            bot.Start();
            string oldPort = Environment.GetEnvironmentVariable("DART_BRIDGE_PORT");
            Environment.SetEnvironmentVariable("DART_BRIDGE_PORT", ((IPEndPoint)bot.LocalEndpoint).Port.ToString());
            try
            {
                using var log = new ConsoleLog();
                Player player = OpenPage("Challenges");
                using TcpClient conn = bot.AcceptTcpClient();
                // AutoFlush sends the acknowledgement at once, which links the player.
                new StreamWriter(conn.GetStream()) { AutoFlush = true }.WriteLine("LINK_ACK Tester uid=1");
                Assembly runtime = player.Load("Dart.Runtime");
                MethodInfo create = runtime.GetType("Dart.Runtime.DartChallenges", true).GetMethod("Create", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                ParameterInfo[] p = create.GetParameters();
                object corner = Activator.CreateInstance(p[2].ParameterType);
                // The created challenge is named Roof run, with both points at the default value.
                create.Invoke(null, new[] { "MetroStageData/A", "Roof run", corner, corner, new byte[60], false, Activator.CreateInstance(p[6].ParameterType) });
                // Polls at most 100 times, sleeping 20 ms and running one frame each time, until
                // the Saved button is drawn; if it never is, the next click throws.
                for (int i = 0; i < 100 && !player.Screen().Any(l => l.EndsWith("Button Saved")); i++) { Thread.Sleep(20); player.Frames(1); }
                ClickOn(player, "Button Saved");
                ClickOn(player, "Button ★");
                // The foot of Rename lies over the Genetics Lab A thumbnail, left of the map's name.
                float[] rename = Rect(player, "Button Rename");
                // The click lands 2 px above Rename's bottom edge, where the button overlaps the
                // thumbnail.
                Click(player, rename[0] + rename[2] / 2, rename[1] + rename[3] - 2);

                // The rename field showing the old name proves the button took the click.
                Assert.Contains(player.Screen(), l => l.EndsWith("TextField Roof run"));
                Assert.DoesNotContain("[DartMapLoader] LoadLevel", log.Text);
            }
            finally
            {
                // Restoring the old value and stopping the listener run even when an assertion
                // fails, so later tests are not left with this port.
                Environment.SetEnvironmentVariable("DART_BRIDGE_PORT", oldPort);
                bot.Stop();
            }
        }
    }
}
