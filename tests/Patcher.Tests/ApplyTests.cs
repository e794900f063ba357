using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mono.Cecil;
using Xunit;

namespace Patcher.Tests
{
    public sealed class ApplyTests : IDisposable
    {
        private readonly string _tmp = TestAssemblies.TempDir();

        public void Dispose() => Directory.Delete(_tmp, true);

        private string Dir(string name) => Directory.CreateDirectory(Path.Combine(_tmp, name)).FullName;

        [Fact]
        public async Task Apply_UnderTheDotnetHost_CopiesStagedUpdateOverInstall_ThenPatchesTheGame()
        {
            // An install: the patcher build (copied from beside the tests) and an old version file.
            string install = Dir("install");
            // Only names starting with "DART" or "Mono.Cecil" are copied, and the check is
            // case-sensitive, so Dart.Runtime.dll stays out of the install and reaches Managed
            // only from the staged folder.
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory)
                         .Where(f => Path.GetFileName(f).StartsWith("DART") || Path.GetFileName(f).StartsWith("Mono.Cecil")))
                File.Copy(f, Path.Combine(install, Path.GetFileName(f)));
            // Different versions in the install and the staged folder let the later assert tell
            // whether the staged file replaced the installed one.
            File.WriteAllText(Path.Combine(install, "installed-version.txt"), "2.7");
            string staged = Dir("staged");
            File.WriteAllText(Path.Combine(staged, "installed-version.txt"), "2.8");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Dart.Runtime.dll"), Path.Combine(staged, "Dart.Runtime.dll"));
            Directory.CreateDirectory(Path.Combine(staged, "dart-assets"));
            File.WriteAllText(Path.Combine(staged, "dart-assets", "thumb.bin"), "x");
            // The game: a copy of the stand-in game's Managed folder.
            var repo = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(repo.FullName, "DART.sln"))) repo = repo.Parent;
            string managed = Dir("Managed");
            foreach (string f in Directory.GetFiles(Path.Combine(repo.FullName, "out", "steamapps", "common", "Speedrunners 2 King of Speed", "SpeedRunners 2_Data", "Managed")))
                File.Copy(f, Path.Combine(managed, Path.GetFileName(f)));

            // As the installer starts it under the dotnet host, outside the tests' folder (the
            // patcher's resolver also looks in the working directory).
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = _tmp, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string a in new[] { Path.Combine(install, "DART.dll"), "--apply", staged, managed }) psi.ArgumentList.Add(a);
            psi.Environment["SR2_NO_PAUSE"] = "1";
            psi.Environment["SR2_ALLOW_RUNNING"] = "1";
            // Removing SR2_GAMEDIR means the child sees only the arguments given here, not a value
            // inherited from the test's environment.
            psi.Environment.Remove("SR2_GAMEDIR");
            using var p = Process.Start(psi);
            // Reading stderr starts before stdout is awaited, so a full error pipe cannot stall
            // the child while the test waits on its output.
            var errTask = p.StandardError.ReadToEndAsync();
            string output = await p.StandardOutput.ReadToEndAsync() + await errTask;
            await p.WaitForExitAsync();

            // The combined output becomes the failure message.
            Assert.True(p.ExitCode == 0, output);
            Assert.Equal("2.8", File.ReadAllText(Path.Combine(install, "installed-version.txt")));
            Assert.True(File.Exists(Path.Combine(install, "dart-assets", "thumb.bin")));
            // The patch run cleaned the moved-aside files and patched the game with the staged runtime.
            Assert.Empty(Directory.GetFiles(install, "*.old", SearchOption.AllDirectories));
            // Byte equality with the staged copy shows the runtime in Managed came from the
            // update.
            Assert.Equal(File.ReadAllBytes(Path.Combine(staged, "Dart.Runtime.dll")), File.ReadAllBytes(Path.Combine(managed, "Dart.Runtime.dll")));
            using var game = AssemblyDefinition.ReadAssembly(Path.Combine(managed, "Assembly-CSharp.dll"));
            // The patched game carries the SR2_ModEnabled field on CheatsManager.
            Assert.Contains(game.MainModule.GetType("CheatsManager").Fields, f => f.Name == "SR2_ModEnabled");
        }

        [Fact]
        public void Apply_WithoutStagedFolder_Returns1()
        {
            // Run returns 1 both when no staged folder is named and when the named one does not
            // exist.
            Assert.Equal(1, DART.Apply.Run(new[] { "--apply" }));
            Assert.Equal(1, DART.Apply.Run(new[] { "--apply", Path.Combine(_tmp, "missing") }));
        }
    }
}
