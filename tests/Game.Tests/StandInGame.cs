using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using Xunit;

namespace Game.Tests
{
    // One copy of the stand-in game folder, patched once by the patcher built beside the tests;
    // each test works on its own copy of it.
    public sealed class PatchedGame : IDisposable
    {
        public readonly string Root = Temp.NewDir();
        public readonly string Install;
        public readonly string PatchOutput;

        public static readonly string Repo = FindRepo();

        private static string FindRepo()
        {
            var repo = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(repo.FullName, "DART.sln"))) repo = repo.Parent;
            return repo.FullName;
        }

        public PatchedGame()
        {
            Install = Path.Combine(Root, "game");
            Temp.CopyDir(Path.Combine(Repo, "out", "steamapps", "common", "Speedrunners 2 King of Speed"), Install);

            // Run outside the test folder: the patcher's resolver also looks in the working directory,
            // and the tests' folder holds the unpatched stand-in assemblies.
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DART.dll"));
            psi.ArgumentList.Add(Managed(Install));
            psi.Environment["SR2_NO_PAUSE"] = "1";
            psi.Environment["SR2_ALLOW_RUNNING"] = "1";
            using var p = Process.Start(psi);
            PatchOutput = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, PatchOutput);

            // The runtime's bot connection goes to a closed loopback port, never to the release host.
            Environment.SetEnvironmentVariable("DART_BRIDGE_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("DART_BRIDGE_PORT", "9");
        }

        public static string Managed(string install) { return Path.Combine(install, Player.DataFolder, "Managed"); }

        // A fresh copy of the patched install.
        public string Copy()
        {
            string dst = Path.Combine(Root, Guid.NewGuid().ToString("N"), "game");
            Temp.CopyDir(Install, dst);
            return dst;
        }

        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
    }

    // The bot stand-in (stubs/BotServer) on free loopback ports (HTTP on the given one, 8080 for -local):
    // its console is typed to and its log read.
    public sealed class Bot : IDisposable
    {
        public readonly int TcpPort = FreePort();
        private readonly Process _p;
        private readonly StringBuilder _log = new StringBuilder();

        public Bot(int http = 0)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            string dll = Directory.GetFiles(Path.Combine(PatchedGame.Repo, "stubs", "BotServer", "bin"), "BotServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            foreach (string a in new[] { dll, "--tcp", TcpPort.ToString(), "--http", (http == 0 ? FreePort() : http).ToString(), "--files", Temp.NewDir() })
                psi.ArgumentList.Add(a);
            _p = Process.Start(psi);
            _p.OutputDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
            for (int i = 0; i < 300 && !Log.Contains("bot stand-in: tcp"); i++) Thread.Sleep(100);
        }

        public string Log { get { lock (_log) return _log.ToString(); } }

        public void Command(string line) { _p.StandardInput.WriteLine(line); }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() { _p.Kill(); _p.Dispose(); }
    }

    public static class Temp
    {
        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "dart-game-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(dst, Path.GetRelativePath(src, d)));
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                File.Copy(f, Path.Combine(dst, Path.GetRelativePath(src, f)));
        }
    }

    // Everything the engine stand-in prints (Debug.Log goes to stdout) while a test runs.
    public sealed class ConsoleLog : IDisposable
    {
        private readonly TextWriter _old = Console.Out;
        private readonly StringWriter _log = new StringWriter();

        public ConsoleLog() { Console.SetOut(TextWriter.Synchronized(_log)); }

        public string Text { get { return _log.ToString(); } }

        public void Dispose() { Console.SetOut(_old); }
    }

    // Loads the runtime from its bytes (so it has no file location) and the rest from Managed.
    public sealed class RuntimeFromBytesContext : AssemblyLoadContext
    {
        private readonly string _managed;

        public RuntimeFromBytesContext(string managed) { _managed = managed; }

        protected override Assembly Load(AssemblyName name)
        {
            string path = Path.Combine(_managed, name.Name + ".dll");
            if (!File.Exists(path)) return null;
            if (name.Name == "Dart.Runtime") return LoadFromStream(new MemoryStream(File.ReadAllBytes(path)));
            return LoadFromAssemblyPath(path);
        }
    }

    // The tests swap Console.Out, which the whole process shares: one at a time.
    [CollectionDefinition("game", DisableParallelization = true)]
    public sealed class GameCollection : ICollectionFixture<PatchedGame> { }
}
