/*
 * Runs the built patcher end to end as a separate dotnet process on a copied game folder, then
 * inspects the result with Mono.Cecil. The constructor lays out an install folder from the test
 * build output: the DART and Mono.Cecil files, Dart.Runtime.dll and dart-assets. It also copies
 * the game from the repository's out folder into the temp tree. Patch starts the patcher on that
 * copy and returns its exit code with stdout and stderr combined, and Patched looks for the field
 * the patch adds. One test checks the guard against a running game; the other checks the sidecar
 * files and that a second run patches a restored game only once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace Patcher.Tests
{
    /// <summary>The patcher as the installer runs it: from its own folder, on a copy of the stand-in game.</summary>
    public sealed class MainTests : IDisposable
    {
        /// <summary>
        /// Computed once for the test class by walking up from the test binaries to the folder that
        /// holds DART.sln.
        /// </summary>
        private static readonly string Repo = FindRepo();
        private readonly string _tmp = TestAssemblies.TempDir();
        private readonly string _patcher;
        private readonly string _game;

        private static string FindRepo()
        {
            var repo = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(repo.FullName, "DART.sln"))) repo = repo.Parent;
            return repo.FullName;
        }

        public MainTests()
        {
            // The patcher's build with the runtime and dart-assets beside it, as installed.
            _patcher = Directory.CreateDirectory(Path.Combine(_tmp, "installer")).FullName;
            // Copies every file whose name starts with DART or Mono.Cecil, which includes the
            // DART.dll that Patch launches. StartsWith is case-sensitive here, so Dart.Runtime.dll
            // does not match the DART prefix and is copied on its own on the next line.
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f).StartsWith("DART") || Path.GetFileName(f).StartsWith("Mono.Cecil")))
                File.Copy(f, Path.Combine(_patcher, Path.GetFileName(f)));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Dart.Runtime.dll"), Path.Combine(_patcher, "Dart.Runtime.dll"));
            Directory.CreateDirectory(Path.Combine(_patcher, "dart-assets"));
            foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "dart-assets")))
                File.Copy(f, Path.Combine(_patcher, "dart-assets", Path.GetFileName(f)));
            // Mirrors the full-install folder layout, so Managed resolves inside this copy and the
            // repository's out folder is never modified.
            _game = Path.Combine(_tmp, "game");
            CopyDir(Path.Combine(Repo, "out", "steamapps", "common", "Speedrunners 2 King of Speed"), _game);
        }

        public void Dispose() => Directory.Delete(_tmp, true);

        private string Managed => Path.Combine(_game, "SpeedRunners 2_Data", "Managed");

        /// <summary>
        /// Creates every subfolder first so each File.Copy has an existing target folder. The
        /// copies do not overwrite, which works because dst starts out new inside the temp tree.
        /// </summary>
        private static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(Path.Combine(dst, Path.GetRelativePath(src, d)));
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories)) File.Copy(f, Path.Combine(dst, Path.GetRelativePath(src, f)));
        }

        // Runs the patcher's Main on the game's Managed folder, outside the tests' folder; returns its exit code and output.
        private (int code, string output) Patch(bool allowRunning = true)
        {
            // Both streams are redirected. Stderr is read by a task while stdout is drained on
            // this thread, so neither pipe can fill up and block the child.
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = _tmp, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(_patcher, "DART.dll"));
            psi.ArgumentList.Add(Managed);
            // The inherited SR2_GAMEDIR and SR2_ALLOW_RUNNING are removed so the outer environment
            // cannot change which folder is patched. Only allowRunning decides whether
            // SR2_ALLOW_RUNNING is set.
            psi.Environment["SR2_NO_PAUSE"] = "1";
            psi.Environment.Remove("SR2_GAMEDIR");
            psi.Environment.Remove("SR2_ALLOW_RUNNING");
            if (allowRunning) psi.Environment["SR2_ALLOW_RUNNING"] = "1";
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            // Stdout is read to its end before the stderr task's result is taken, and WaitForExit
            // comes after both so ExitCode is available.
            string output = p.StandardOutput.ReadToEnd() + err.Result;
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        private static bool Patched(string dll)
        {
            // Disposing the definition releases the file, so the next patcher run can rewrite the
            // dll.
            using var asm = AssemblyDefinition.ReadAssembly(dll);
            // A dll counts as patched when CheatsManager has the SR2_ModEnabled field that the
            // patch adds.
            return asm.MainModule.GetType("CheatsManager").Fields.Any(f => f.Name == "SR2_ModEnabled");
        }

        [Fact]
        public void Main_refuses_with_exit_3_while_the_game_runs_and_patches_with_SR2_ALLOW_RUNNING()
        {
            // The stand-in game's executable carries the game's process name.
            string exe = Directory.GetFiles(Path.Combine(Repo, "stubs", "Game", "bin"), "SpeedRunners 2", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
            // Takes the newest build with that exact file name under stubs/Game/bin and starts it
            // with the game folder as its argument. Its input and output are redirected, and it
            // keeps running for both patch attempts until finally kills it.
            using var running = Process.Start(new ProcessStartInfo(exe, new[] { _game }) { RedirectStandardInput = true, RedirectStandardOutput = true });
            try
            {
                // Without SR2_ALLOW_RUNNING the patcher must exit with 3 and leave the dll
                // unpatched; the output is used as the failure message.
                var (code, output) = Patch(allowRunning: false);
                Assert.True(code == 3, output);
                Assert.False(Patched(Path.Combine(Managed, "Assembly-CSharp.dll")));
                // With the variable set, the same folder is patched while the process is still
                // running.
                Assert.Equal(0, Patch().code);
                Assert.True(Patched(Path.Combine(Managed, "Assembly-CSharp.dll")));
            }
            finally { running.Kill(); }
        }

        [Fact]
        public void Main_installs_the_sidecars_and_dart_assets_redirects_the_box_reset_and_a_rerun_patches_the_restored_game_once()
        {
            // The sidecars and an extra asset are written beside DART.dll before the first run,
            // and the test expects each of them copied into Managed unchanged.
            File.WriteAllText(Path.Combine(_patcher, "installed-version.txt"), "3.0");
            File.WriteAllText(Path.Combine(_patcher, "installer-path.txt"), _patcher);
            File.WriteAllText(Path.Combine(_patcher, "dart-assets", "thumb.bin"), "thumb");
            Assert.Equal(0, Patch().code);
            Assert.Equal("3.0", File.ReadAllText(Path.Combine(Managed, "installed-version.txt")));
            Assert.Equal(_patcher, File.ReadAllText(Path.Combine(Managed, "installer-path.txt")));
            // Every file in the installer's dart-assets, thumb.bin included, must match byte for
            // byte in Managed/dart-assets.
            foreach (string f in Directory.GetFiles(Path.Combine(_patcher, "dart-assets")))
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(Managed, "dart-assets", Path.GetFileName(f))));

            // A new version of the patcher run again: the game comes back from its backups and is patched once.
            File.WriteAllText(Path.Combine(_patcher, "installed-version.txt"), "3.1");
            // This run finds the files patched by the first run, so its output must report the
            // restore from backup before the save.
            var (code, output) = Patch();
            Assert.True(code == 0, output);
            Assert.Contains("Restored Assembly-CSharp.dll from backup.", output);
            Assert.Contains("Patched and saved Assembly-CSharp.dll", output);
            Assert.Equal("3.1", File.ReadAllText(Path.Combine(Managed, "installed-version.txt")));

            using (var game = AssemblyDefinition.ReadAssembly(Path.Combine(Managed, "Assembly-CSharp.dll")))
            {
                // Assert.Single fails if the second run added the field again on top of the first
                // patch.
                Assert.Single(game.MainModule.GetType("CheatsManager").Fields, f => f.Name == "SR2_ModEnabled");
                // The lap guard the patch inserts before the game's code is there once.
                Assert.Single(game.MainModule.GetType("TrainingMatchHUDChronometer").Methods.Single(m => m.Name == "OnLapFinished").Body.Instructions,
                    i => i.OpCode == OpCodes.Ldsfld && ((FieldReference)i.Operand).Name == "SR2_RunInvalidated");
            }
            using (var quantum = AssemblyDefinition.ReadAssembly(Path.Combine(Managed, "quantum.code.dll")))
            {
                // The box reset only forwards its frame to the runtime; the camera bypass is in once.
                MethodDefinition execute = quantum.MainModule.GetType("Quantum.CommandForceReloadStateMachine").Methods.Single(m => m.Name == "Execute");
                // Each instruction is formatted as its opcode and operand, trimmed when there is
                // no operand. The expected body loads the frame argument, calls the runtime and
                // returns, with nothing of the earlier body left.
                Assert.Equal(new[] { "ldarg.1", "call System.Void Dart.Runtime.DartBoxSim::ResetObstacles(Quantum.Frame)", "ret" },
                    execute.Body.Instructions.Select(i => (i.OpCode + " " + i.Operand).Trim()));
                // Exactly one instruction may refer to SR2_FastCam, so a second bypass stacked by
                // the rerun would fail here.
                Assert.Single(quantum.MainModule.GetType("Quantum.SpeedRunnersCameraManagerData").Methods.Single(m => m.Name == "InterpolateCameraToPosition").Body.Instructions,
                    i => i.Operand is FieldReference f && f.Name == "SR2_FastCam");
            }
        }
    }
}
