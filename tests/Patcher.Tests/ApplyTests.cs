using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Patcher.Tests
{
    public sealed class ApplyTests : IDisposable
    {
        private readonly string _tmp = TestAssemblies.TempDir();

        public void Dispose() => Directory.Delete(_tmp, true);

        private string Dir(string name) => Directory.CreateDirectory(Path.Combine(_tmp, name)).FullName;

        [Fact]
        public async Task Apply_CopiesStagedUpdateOverInstall_ThenPatchesTheGame()
        {
            // An install: the patcher build (copied from beside the tests) and an old version file.
            string install = Dir("install");
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory)
                         .Where(f => Path.GetFileName(f).StartsWith("DART") || Path.GetFileName(f).StartsWith("Mono.Cecil")))
                File.Copy(f, Path.Combine(install, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(install, "installed-version.txt"), "2.7");
            string staged = Dir("staged");
            File.WriteAllText(Path.Combine(staged, "installed-version.txt"), "2.8");
            Directory.CreateDirectory(Path.Combine(staged, "dart-assets"));
            File.WriteAllText(Path.Combine(staged, "dart-assets", "thumb.bin"), "x");
            string managed = Dir("Managed");
            File.WriteAllBytes(Path.Combine(managed, "Assembly-CSharp.dll"), TestAssemblies.Make("CheatsManager", "Build1"));
            File.WriteAllBytes(Path.Combine(managed, "quantum.code.dll"), TestAssemblies.Make("Quantum.SpeedRunnersCameraManagerData", "Build1"));

            var psi = new ProcessStartInfo(Path.Combine(install, OperatingSystem.IsWindows() ? "DART.exe" : "DART"))
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string a in new[] { "--apply", staged, managed }) psi.ArgumentList.Add(a);
            psi.Environment["SR2_NO_PAUSE"] = "1";
            psi.Environment.Remove("SR2_GAMEDIR");
            using var p = Process.Start(psi);
            var errTask = p.StandardError.ReadToEndAsync();
            await p.StandardOutput.ReadToEndAsync();
            string err = await errTask;
            await p.WaitForExitAsync();

            Assert.Equal("2.8", File.ReadAllText(Path.Combine(install, "installed-version.txt")));
            Assert.True(File.Exists(Path.Combine(install, "dart-assets", "thumb.bin")));
            // The patch run cleaned the moved-aside files, backed up both game DLLs, and then stopped
            // because no Dart.Runtime.dll can be found outside the repository; --apply returns its code.
            Assert.Empty(Directory.GetFiles(install, "*.old", SearchOption.AllDirectories));
            Assert.True(File.Exists(Path.Combine(managed, "Assembly-CSharp.dll.bak")));
            Assert.True(File.Exists(Path.Combine(managed, "quantum.code.dll.bak")));
            Assert.Contains("Dart.Runtime.dll not found", err);
            Assert.NotEqual(0, p.ExitCode);
        }

        [Fact]
        public void Apply_WithoutStagedFolder_Returns1()
        {
            Assert.Equal(1, DART.Apply.Run(new[] { "--apply" }));
            Assert.Equal(1, DART.Apply.Run(new[] { "--apply", Path.Combine(_tmp, "missing") }));
        }

        [Fact]
        public void CleanOldFiles_DeletesOldFiles_InSubfoldersToo()
        {
            string dir = Dir("exe");
            Directory.CreateDirectory(Path.Combine(dir, "dart-assets"));
            foreach (string f in new[] { "DART.dll.old", "dart-assets/a.bin.old", "DART.dll" })
                File.WriteAllText(Path.Combine(dir, f), "");

            DART.Apply.CleanOldFiles(dir);

            Assert.Equal(new[] { "DART.dll" },
                Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }
    }
}
