// Stands in for the game executable (SpeedRunners 2.exe, the Unity player running the game): the
// process carries the game's name, loads <install>/SpeedRunners 2_Data/Managed/Assembly-CSharp.dll
// and everything it references from that Managed folder (the stand-in engine assemblies and the
// Dart.Runtime.dll the patcher installed there), creates the CheatsManager component (its patched
// Awake starts the runtime) and runs frames through the engine stand-in's host API (StubHost),
// driven by typed commands on stdin. The game's flags (-local, -darty) stay on the command line.
//   SpeedRunners 2 <install folder> [-local] [-darty]
// Commands: press [ctrl+][shift+][alt+]<KeyCode> | hold <KeyCode> | release <KeyCode> |
//           click <x> <y> | type <text> | frames <n> | scene <name> | screen | quit |
//           move <x> <y> (the local runner) | lap <seconds> (ends the running lap) |
//           drag <x1> <y1> <x2> <y2> (the mouse) | wheel <delta> (at the pointer)
// Online (the Photon servers' side, typed): online [region] | room <name> <region> <players>/<max> [key=value ...] |
//           player join <nick> [key=value ...] | player leave <nick> | player chat <nick> <text> |
//           net <round-trip ms> <variance ms> <resent commands> | stall on|off |
//           rating <rating> <league> <peak> (the signed-in player's) | end <me|rival> (the match on the stage)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Game
{
    // Loads every assembly that the Managed folder holds from there, so one copy of the engine,
    // the game and the runtime is used; the rest (the .NET libraries) comes from the default context.
    public sealed class ManagedLoadContext : AssemblyLoadContext
    {
        private readonly string _managed;

        public ManagedLoadContext(string managed) : base("Managed") { _managed = managed; }

        protected override Assembly Load(AssemblyName name)
        {
            string path = Path.Combine(_managed, name.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }

    // The player: the install's assemblies in their own load context, the engine reached by reflection.
    public sealed class Player
    {
        public const string DataFolder = "SpeedRunners 2_Data";
        // Application.productName; the data folder, <local app data>/<product>, has no company level.
        public const string ProductName = "SpeedRunners 2";

        public readonly AssemblyLoadContext Context;
        private readonly Type _host;
        private readonly Type _keyCode;
        private readonly Type _application;
        private readonly Type _scenes;

        public Player(string installDir, string persistentDataPath)
        {
            string data = Path.Combine(Path.GetFullPath(installDir), DataFolder);
            Context = new ManagedLoadContext(Path.Combine(data, "Managed"));
            Assembly core = Load("UnityEngine.CoreModule");
            _host = Load("UnityEngine.IMGUIModule").GetType("UnityEngine.StubHost", true);
            _keyCode = core.GetType("UnityEngine.KeyCode", true);
            _application = core.GetType("UnityEngine.Application", true);
            Directory.CreateDirectory(persistentDataPath);
            _host.GetProperty("ProductName").SetValue(null, ProductName);
            _host.GetProperty("DataPath").SetValue(null, data);
            _host.GetProperty("PersistentDataPath").SetValue(null, persistentDataPath);

            // The first scene: the game's managers and the main menu.
            _scenes = Load("Assembly-CSharp").GetType("GameScenes", true);
            _scenes.GetMethod("Start").Invoke(null, null);
            Type cheats = Load("Assembly-CSharp").GetTypes().First(t => t.Name == "CheatsManager");
            Type gameObject = core.GetType("UnityEngine.GameObject", true);
            object go = Activator.CreateInstance(gameObject, "CheatsManager");
            // The game's managers outlive scene loads, so the patched hotkeys keep working.
            core.GetType("UnityEngine.Object", true).GetMethod("DontDestroyOnLoad").Invoke(null, new[] { go });
            gameObject.GetMethods().First(m => m.Name == "AddComponent" && m.IsGenericMethodDefinition)
                .MakeGenericMethod(cheats).Invoke(go, null);
        }

        public Assembly Load(string name) { return Context.LoadFromAssemblyName(new AssemblyName(name)); }

        public bool QuitRequested { get { return (bool)_host.GetProperty("QuitRequested").GetValue(null); } }

        // Runs n frames, stopping early once the game has asked to quit.
        public void Frames(int n)
        {
            MethodInfo run = _host.GetMethod("RunFrame");
            for (int i = 0; i < n && !QuitRequested; i++) run.Invoke(null, new object[] { 1f / 60f });
        }

        public IReadOnlyList<string> Screen() { return (IReadOnlyList<string>)_host.GetMethod("Screen").Invoke(null, null); }

        private void Host(string method, params object[] args) { _host.GetMethod(method).Invoke(null, args); }

        private object Key(string name) { return Enum.Parse(_keyCode, name, true); }

        // Runs one command line; the text it prints goes to output. False ends the game.
        public bool Command(string line, TextWriter output)
        {
            string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            string arg = w.Length > 1 ? w[1].Trim() : "";
            switch (w[0].ToLowerInvariant())
            {
                case "press":
                {
                    // Modifiers are held around the key. The engine delivers one queued input a
                    // frame, so each down and up takes a frame.
                    var keys = arg.Split('+').Select(k => Key(Modifier(k))).ToList();
                    foreach (object k in keys) Host("KeyDown", k);
                    for (int i = keys.Count - 1; i >= 0; i--) Host("KeyUp", keys[i]);
                    Frames(2 * keys.Count);
                    break;
                }
                case "hold": Host("KeyDown", Key(Modifier(arg))); break;
                case "release": Host("KeyUp", Key(Modifier(arg))); break;
                case "click":
                {
                    string[] xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Host("Click", Number(xy[0]), Number(xy[1]));
                    Frames(2);
                    break;
                }
                case "move":
                {
                    // The local runner on the loaded stage; its view follows on the next frame.
                    string[] xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    object was = _scenes.GetMethod("MoveRunner").Invoke(null, new object[] { Number(xy[0]), Number(xy[1]) });
                    output.WriteLine("runner " + was + " -> (" + xy[0] + ", " + xy[1] + ")");
                    Frames(1);
                    break;
                }
                case "lap": _scenes.GetMethod("FinishLap").Invoke(null, new object[] { Number(arg) }); Frames(1); break;
                case "end": _scenes.GetMethod("EndMatch").Invoke(null, new object[] { arg }); Frames(1); break;
                case "drag":
                {
                    string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Host("Drag", Number(p[0]), Number(p[1]), Number(p[2]), Number(p[3]));
                    Frames(3);
                    break;
                }
                case "wheel": Host("ScrollWheel", Number(arg)); Frames(1); break;
                case "type": Host("TypeText", arg); Frames(arg.Length); break;
                case "frames": Frames(int.Parse(arg)); break;
                case "scene": Host("LoadScene", arg); break;
                case "screen":
                    foreach (string s in Screen()) output.WriteLine(s);
                    break;
                case "online":
                {
                    // Opening the online menu: the game connects to the region's master server and lobby.
                    object os = Managers("StellarManager", "OnlineSystem");
                    if (arg.Length > 0) os.GetType().GetProperty("CurrentOnlineRegion").SetValue(os, arg);
                    os.GetType().GetMethod("ConnectOnline").Invoke(os, null);
                    break;
                }
                case "room":
                {
                    // Another player's room in a region's lobby; <players> is a count or nicknames joined by commas.
                    string[] a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    string[] size = a[2].Split('/');
                    Cloud("AddRoom", a[0], a[1], size[0], int.Parse(size[1]), a.Skip(3).ToArray());
                    break;
                }
                case "player":
                {
                    // Another player in the room the game is in.
                    string[] a = arg.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    string rest = a.Length > 2 ? a[2] : "";
                    if (a[0] == "join") Cloud("Join", a[1], rest.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    else if (a[0] == "leave") Cloud("Leave", a[1]);
                    else if (a[0] == "chat") Cloud("RaiseEvent", a[1], Load("Assembly-CSharp").GetType("StellarOnlineSystem", true).GetField("ChatEvent").GetValue(null), rest);
                    else output.WriteLine("unknown player command: " + a[0]);
                    break;
                }
                case "net":
                {
                    int[] n = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                    Cloud("Peer", n[0], n[1], n[2]);
                    // The room's Quantum session measures the same round trip.
                    object session = Session();
                    session?.GetType().GetMethod("Measure").Invoke(session, new object[] { n[0] });
                    break;
                }
                case "rating":
                {
                    // The signed-in player's ranked rating, league and peak, as the rating manager holds them.
                    int[] n = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                    object ratings = Managers("GameManager", "OnlineManager");
                    ratings = ratings.GetType().GetField("OnlineRatingManager").GetValue(ratings);
                    foreach (var (field, value) in new[] { ("RankedRating", n[0]), ("RankedLeagueIndex", n[1]), ("HighestRankedRating", n[2]) })
                        ratings.GetType().GetField(field).SetValue(ratings, value);
                    break;
                }
                case "stall":
                {
                    // The room's session stalls (on) or runs on (off).
                    object session = Session() ?? throw new InvalidOperationException("no session runs");
                    session.GetType().GetField("IsStalling").SetValue(session, arg == "on");
                    break;
                }
                case "quit":
                    // Closing the window: the engine runs the wantsToQuit handlers, which may cancel it.
                    _application.GetMethod("Quit", Type.EmptyTypes).Invoke(null, null);
                    if (!QuitRequested) output.WriteLine("quit cancelled");
                    break;
                default:
                    output.WriteLine("unknown command: " + w[0]);
                    break;
            }
            return !QuitRequested;
        }

        // Photon's servers (the Photon stand-in's Cloud), where the other players and their rooms are.
        private void Cloud(string method, params object[] args)
        {
            Load("PhotonRealtime").GetType("Photon.Realtime.Cloud", true).GetMethod(method).Invoke(null, args);
        }

        // The running Quantum session (the room's), or null.
        private object Session()
        {
            object runner = Load("Assembly-CSharp").GetType("QuantumRunner", true).GetProperty("Default").GetValue(null);
            return runner?.GetType().GetField("Session").GetValue(runner);
        }

        // A field of one of the game's manager singletons, e.g. StellarManager.Instance.OnlineSystem.
        private object Managers(string manager, string field)
        {
            Type t = Load("Assembly-CSharp").GetType(manager, true);
            return t.GetField(field).GetValue(t.GetField("Instance").GetValue(null));
        }

        private static float Number(string s) { return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture); }

        private static string Modifier(string k)
        {
            switch (k.Trim().ToLowerInvariant())
            {
                case "ctrl": return "LeftControl";
                case "shift": return "LeftShift";
                case "alt": return "LeftAlt";
                default: return k.Trim();
            }
        }

        // Reads commands until quit, Application.Quit or the end of input.
        public void Run(TextReader input, TextWriter output)
        {
            string line;
            while (!QuitRequested && (line = input.ReadLine()) != null)
            {
                try
                {
                    if (!Command(line, output)) break;
                }
                catch (Exception e)
                {
                    output.WriteLine("error: " + (e.InnerException ?? e).Message);
                }
                output.Flush();
            }
            if (!QuitRequested) _application.GetMethod("Quit", Type.EmptyTypes).Invoke(null, null);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args[0].StartsWith("-"))
            {
                Console.Error.WriteLine("usage: \"SpeedRunners 2\" <install folder holding " + Player.DataFolder + "> [-local] [-darty]");
                return 1;
            }
            string persistent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Player.ProductName);
            var player = new Player(args[0], persistent);
            player.Run(Console.In, Console.Out);
            return 0;
        }
    }
}
