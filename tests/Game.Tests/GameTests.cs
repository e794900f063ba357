using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Game.Tests
{
    [Collection("game")]
    public sealed class GameTests
    {
        private readonly PatchedGame _game;

        public GameTests(PatchedGame game) { _game = game; }

        internal static Player Start(string install)
        {
            return new Player(install, Path.Combine(Path.GetDirectoryName(install), "persistent"));
        }

        // Types the lines on the game's stdin and returns what they printed.
        internal static string Commands(Player player, params string[] lines)
        {
            var output = new StringWriter();
            foreach (string line in lines) player.Command(line, output);
            return output.ToString();
        }

        internal static object Call(Assembly asm, string type, string method, params object[] args)
        {
            return asm.GetType(type, true).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static object[] Components(Player player, object gameObject)
        {
            Type mb = player.Load("UnityEngine.CoreModule").GetType("UnityEngine.MonoBehaviour", true);
            MethodInfo get = gameObject.GetType().GetMethods().First(m => m.Name == "GetComponents" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            return ((Array)get.MakeGenericMethod(mb).Invoke(gameObject, null)).Cast<object>().ToArray();
        }

        [Fact]
        public void PatchedAwakeStartsTheRuntimeOnceAndUpdateReadsAForceFiredBind()
        {
            Assert.Contains("[Awake] Replaced body", _game.PatchOutput);
            using var log = new ConsoleLog();
            Player player = Start(_game.Copy());
            Assembly runtime = player.Load("Dart.Runtime");

            object net = runtime.GetType("Dart.Runtime.DartNet", true).GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            object host = net.GetType().GetProperty("gameObject").GetValue(net);
            object[] comps = Components(player, host);
            Assert.Equal("DartNet", comps[0].GetType().Name);
            // The 65 listed, the bind frame end, the panel MenuTabInstaller adds and the save guard's host.
            Assert.Equal(68, comps.Length);
            // The costume texture the patcher installed from dart-assets/ beside it is loaded.
            Assert.Contains("OverrideReady=True", log.Text);

            // A second call (the patched Awake can run again) creates nothing twice.
            Call(runtime, "Dart.Runtime.RuntimeBootstrap", "Initialize");
            Assert.Equal(68, Components(player, host).Length);

            // Practice: a stage is loaded and no Photon room is joined (the runtime caches that
            // for half a second), and a lap has set the stage's best in the save data. Bind 4
            // (clear PB) is force-fired for one frame; the patched Update reads it once.
            Commands(player, "scene Metro", "frames 40", "lap 41");
            Call(runtime, "Dart.Runtime.DartKeyBinds", "RequestForceFire", 4);
            player.Frames(3);
            Assert.Single(log.Text.Split('\n'), l => l.Contains("[DART] '1' pressed -> attempting ResetCurrentPB"));
            Assert.Contains("[DART] ResetPB: cleared PB for current stage/layout and saved", log.Text);
        }

        [Fact]
        public void PracticeBindsCaptureIntoEachSlotAndRestoreTheRunnerThere()
        {
            using var log = new ConsoleLog();
            Player player = Start(_game.Copy());
            // F2 → Practice: save state on Q, load state on R, cycle slot on N.
            Commands(player, "scene Metro", "frames 30", "press F2", "click 600 675", "click 1360 237", "press Q",
                "click 1360 277", "press R", "click 1360 317", "press N", "press F2", "frames 40");

            // Slot 1 holds the spawn, slot 2 the runner moved away from it.
            Commands(player, "press Q", "press N", "move 2 2", "press Q", "press N", "press R");
            Assert.Contains("runner (0.00, 0.00) -> (9, 9)", Commands(player, "move 9 9"));
            Commands(player, "press N", "press R");
            Assert.Contains("runner (2.00, 2.00) -> (9, 9)", Commands(player, "move 9 9"));
            Assert.Contains("[DART] R -> savestate restored", log.Text);
        }

        // F2 → Challenges: Restart Run on T, Create Challenge; then the editor with the panel closed:
        // spawn here, the finish box at (30, 10), a kill zone at (15, 0), a name, save. Saved → the
        // challenge: its map loads and waits for T; the run leaves the spawn and ends in the box.
        internal static readonly string[] ChallengeToAFinish = { "scene Metro", "frames 30", "press F2", "click 600 372", "click 1141 142", "press T",
            "click 1095 181", "frames 10", "press F2", "click 724 121", "frames 10", "move 30 10", "click 959 121", "move 15 0", "click 1195 121",
            "click 892 86", "type Roof", "click 959 193", "click 1056 229", "click 829 385", "frames 60", "press F2", "press T", "frames 30",
            "move 5 5", "frames 30", "move 30 10", "frames 200" };

        // A game on the bot, once the bot has acknowledged Tester's link (the Challenges page needs it).
        private Player Linked(Bot bot, ConsoleLog log)
        {
            bot.Command("link 76561198000000001 Tester");
            Environment.SetEnvironmentVariable("DART_BRIDGE_PORT", bot.TcpPort.ToString());
            Player player = Start(_game.Copy());
            Environment.SetEnvironmentVariable("DART_BRIDGE_PORT", "9");
            for (int i = 0; i < 1000 && !log.Text.Contains("<< LINK_ACK"); i++) { player.Frames(1); Thread.Sleep(10); }
            return player;
        }

        [Fact]
        public void AChallengeMadeInTheEditorIsPlayedToAFinishWithAPbARunForTheBotAndAGhost()
        {
            using var bot = new Bot();
            using var log = new ConsoleLog();
            Player player = Linked(bot, log);

            Commands(player, ChallengeToAFinish);

            string screen = string.Join("\n", player.Screen());
            Assert.Contains("Label PB!", screen);
            Assert.Contains("My PB ghost", screen);
            for (int i = 0; i < 100 && !bot.Log.Contains(">> CHALLENGE_RUN id="); i++) Thread.Sleep(100);
            Assert.Contains(">> CHALLENGE_RUN id=", bot.Log);

            // The result's "My PB ghost" selects it; Restart Run (T) runs the challenge again beside it.
            Commands(player, "click 1600 782", "press T", "frames 40");
            Assert.Contains(player.Screen(), l => l.EndsWith(" Label My PB"));
        }

        // From the Saved list: the challenge's ★, then Edit; the editor opens at its spawn with the panel closed.
        private static readonly string[] EditSaved = { "frames 2", "click 943 385", "frames 2", "click 709 615", "frames 30", "press F2", "frames 10" };

        [Fact]
        public void EditingASavedChallengeCancelsAZoneDragDeletesOneZoneAPressAndSavesTheNewSpawn()
        {
            using var bot = new Bot();
            using var log = new ConsoleLog();
            Player player = Linked(bot, log);
            // The challenge made and saved (its kill zone at 15,0), then edited.
            Commands(player, ChallengeToAFinish.Take(19).Concat(EditSaved).ToArray());
            float[] zone = PanelTests.Rect(player, "Label KILL 1");

            // The zone dragged away, then Cancel: Edit again shows it where it was. Delete KZ on D.
            Commands(player, new[] { "drag 1770 540 1470 540", "click 1195 193", "press F2", "click 1297 142", "press D" }.Concat(EditSaved).ToArray());
            Assert.Equal(zone, PanelTests.Rect(player, "Label KILL 1"));

            // Re-Set Spawn at 5,5; a second zone on the first, and one press of D with the mouse over both deletes one.
            Commands(player, "move 5 5", "click 724 121", "frames 10", "move 15 0", "click 1195 121", "click 1770 540", "press D");
            Assert.Contains(player.Screen(), l => l.EndsWith(" Button + Kill Zone (1)"));

            // Saved, then started from Saved with T: the runner is at the new spawn.
            Commands(player, ChallengeToAFinish.Skip(17).Take(7).ToArray());
            Assert.Contains("runner (5.00, 5.00) -> (9, 9)", Commands(player, "move 9 9"));
        }

        [Fact]
        public void QuitWaitsForASaveInFlightAndKicksNoSecondOne()
        {
            string install = _game.Copy();
            using var log = new ConsoleLog();
            Player player = Start(install);
            Assembly game = player.Load("Assembly-CSharp");
            object stellar = game.GetType("StellarManager", true).GetField("Instance").GetValue(null);
            player.Frames(5);

            // The game's own save is still being written: its save system's flag is set, the file holds the last save.
            object platform = stellar.GetType().GetField("PlatformSystem").GetValue(stellar);
            object saveSystem = platform.GetType().GetField("SaveSystem").GetValue(platform);
            FieldInfo saving = saveSystem.GetType().GetField("saving", BindingFlags.NonPublic | BindingFlags.Instance);
            string file = Path.Combine(Path.GetDirectoryName(install), "persistent", "SaveData");
            File.WriteAllText(file, "last save");
            saving.SetValue(saveSystem, true);
            var done = new System.Threading.Thread(() => { System.Threading.Thread.Sleep(400); saving.SetValue(saveSystem, false); });
            done.Start();

            player.Command("quit", TextWriter.Null);
            done.Join();
            Assert.True(player.QuitRequested);
            string line = log.Text.Split('\n').Single(l => l.Contains("[DartSaveGuard] wantsToQuit: save written after "));
            // The flag clears 400 ms after the thread starts; the guard's clock starts a little later, at quit.
            Assert.True(int.Parse(line.Split(" after ")[1].Split(' ')[0]) >= 300, line);
            Assert.Equal("last save", File.ReadAllText(file));
        }

        [Fact]
        public void CameraZoomScalesTheLensEachFrameOnlyWhileAChallengeIsEdited()
        {
            Player player = Start(_game.Copy());
            Assembly runtime = player.Load("Dart.Runtime");
            // The stage camera, driven by the brain from the stage's virtual camera, whose lens is 10 high.
            player.Command("scene Metro", TextWriter.Null);
            object stellar = player.Load("Assembly-CSharp").GetType("StellarManager", true).GetField("Instance").GetValue(null);
            object cameras = stellar.GetType().GetField("CameraSystem").GetValue(stellar);
            object camera = cameras.GetType().GetField("Camera").GetValue(cameras);
            Func<float> size = () => (float)camera.GetType().GetProperty("orthographicSize").GetValue(camera);
            Type zoom = runtime.GetType("Dart.Runtime.DartCameraZoom", true);
            object challenge = runtime.GetType("Dart.Runtime.DartChallengeRun", true).GetProperty("Instance").GetValue(null);

            challenge.GetType().GetMethod("BeginCreate").Invoke(challenge, null);
            Call(runtime, "Dart.Runtime.DartCameraZoom", "SetZoom", 2f);
            player.Frames(10);
            Assert.Equal(20f, size(), 3);

            challenge.GetType().GetMethod("CancelEdit").Invoke(challenge, null);
            player.Frames(2);
            Assert.Equal(10f, size(), 3);
            Assert.Equal(1f, (float)zoom.GetProperty("ZoomMul").GetValue(null));
        }

        [Theory]
        [InlineData("3.1", true, true)]    // a new version staged while the installer waits
        [InlineData("3.0", true, false)]   // the running version: already applied
        [InlineData("3.1", false, false)]  // no installer waiting: stale
        public void UpdateMarkerShowsTheUpdateAndQuitsOnlyForANewVersionWithTheLock(string staged, bool locked, bool shows)
        {
            string install = _game.Copy();
            string managed = PatchedGame.Managed(install);
            string installer = Path.Combine(Path.GetDirectoryName(install), "installer");
            Directory.CreateDirectory(installer);
            File.WriteAllText(Path.Combine(managed, "installed-version.txt"), "3.0");
            File.WriteAllText(Path.Combine(managed, "installer-path.txt"), installer + "\n");
            string marker = Path.Combine(installer, "pending-update.txt");
            File.WriteAllText(marker, staged);
            if (locked) File.WriteAllText(Path.Combine(installer, ".post-exit-lock"), "");

            using var log = new ConsoleLog();
            Player player = Start(install);
            player.Frames(1);
            string toast = string.Join("\n", player.Screen());
            player.Frames(1);
            string overlay = string.Join("\n", player.Screen());
            player.Frames(300);

            if (shows)
            {
                Assert.Contains("DART update " + staged, toast);
                Assert.Contains("Installing DART update " + staged, overlay);
                Assert.True(player.QuitRequested);
                Assert.True(File.Exists(marker));
            }
            else
            {
                Assert.DoesNotContain("DART update", toast + overlay);
                Assert.False(player.QuitRequested);
                Assert.False(File.Exists(marker));
            }
        }

        [Theory]
        [InlineData("sidecar", "[DartUninstall] no sidecar dir")]
        [InlineData("installer", "[DartUninstall] installer dir unresolved")]
        [InlineData("script", "[DartUninstall] uninstaller.ps1 not found at ")]
        public void UninstallStartsNothingWithoutTheSidecarTheInstallerFolderOrTheScript(string missing, string warning)
        {
            string managed = PatchedGame.Managed(_game.Copy());
            string installer = Path.Combine(Path.GetDirectoryName(managed), "installer");
            Directory.CreateDirectory(installer);
            if (missing != "installer") File.WriteAllText(Path.Combine(managed, "installer-path.txt"), installer);
            var context = missing == "sidecar" ? (System.Runtime.Loader.AssemblyLoadContext)new RuntimeFromBytesContext(managed) : new ManagedLoadContext(managed);
            Assembly runtime = context.LoadFromAssemblyName(new AssemblyName("Dart.Runtime"));
            Type host = context.LoadFromAssemblyName(new AssemblyName("UnityEngine.IMGUIModule")).GetType("UnityEngine.StubHost", true);

            using var log = new ConsoleLog();
            Assert.False((bool)Call(runtime, "Dart.Runtime.DartUninstall", "Run", "full"));
            Assert.Contains(warning, log.Text);
            Assert.False((bool)host.GetProperty("QuitRequested").GetValue(null));
        }
    }
}
