using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Game.Tests
{
    [Collection("game")]
    public sealed class GameTests
    {
        private readonly PatchedGame _game;

        public GameTests(PatchedGame game) { _game = game; }

        private static Player Start(string install)
        {
            return new Player(install, Path.Combine(Path.GetDirectoryName(install), "persistent"));
        }

        private static object Call(Assembly asm, string type, string method, params object[] args)
        {
            return asm.GetType(type, true).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static object[] Components(Player player, object gameObject)
        {
            Type mb = player.Load("UnityEngine.CoreModule").GetType("UnityEngine.MonoBehaviour", true);
            MethodInfo get = gameObject.GetType().GetMethods().First(m => m.Name == "GetComponents" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            return ((Array)get.MakeGenericMethod(mb).Invoke(gameObject, null)).Cast<object>().ToArray();
        }

        private static object NewObject(Player player, string name, Type component)
        {
            Type goType = player.Load("UnityEngine.CoreModule").GetType("UnityEngine.GameObject", true);
            object go = Activator.CreateInstance(goType, name);
            goType.GetMethods().First(m => m.Name == "AddComponent" && m.IsGenericMethodDefinition).MakeGenericMethod(component).Invoke(go, null);
            return go;
        }

        [Fact]
        public void PatchedAwakeStartsTheRuntimeOnceAndUpdateReadsAForceFiredBind()
        {
            Assert.Contains("[Awake] Replaced body", _game.PatchOutput);
            using var log = new ConsoleLog();
            Player player = Start(_game.Copy());
            Assembly runtime = player.Load("Dart.Runtime");
            Assembly game = player.Load("Assembly-CSharp");

            object net = runtime.GetType("Dart.Runtime.DartNet", true).GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            object host = net.GetType().GetProperty("gameObject").GetValue(net);
            object[] comps = Components(player, host);
            Assert.Equal("DartNet", comps[0].GetType().Name);
            // The 65 listed, the bind frame end, the panel MenuTabInstaller adds and the save guard's host.
            Assert.Equal(68, comps.Length);

            // A second call (the patched Awake can run again) creates nothing twice.
            Call(runtime, "Dart.Runtime.RuntimeBootstrap", "Initialize");
            Assert.Equal(68, Components(player, host).Length);

            // Practice: a stage is loaded and no Photon room is joined (the runtime caches that
            // for half a second). Bind 4 (clear PB) is force-fired for one frame; the patched
            // Update reads it once.
            player.Command("scene Practice", TextWriter.Null);
            NewObject(player, "Stage", game.GetTypes().First(t => t.Name == "StellarStageLayoutLoader"));
            player.Frames(40);
            Call(runtime, "Dart.Runtime.DartKeyBinds", "RequestForceFire", 4);
            player.Frames(3);
            Assert.Single(log.Text.Split('\n'), l => l.Contains("[DART] '1' pressed -> attempting ResetCurrentPB"));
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
            Assert.True(int.Parse(line.Split(" after ")[1].Split(' ')[0]) >= 400, line);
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
