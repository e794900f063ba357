/*
 * Tests Program.EnsureBackup and Program.RepairIfCorrupt on an Assembly-CSharp.dll and its .bak in
 * a temp folder made for each test. Each row writes chosen builds to the two paths and runs one
 * call. It then compares the files byte for byte with the Builds table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Patcher.Tests
{
    public sealed class BackupTests : IDisposable
    {
        /// <summary>
        /// v1 and v2 are two unpatched builds, p1 is v1 with the SR2_ModEnabled field that marks
        /// patched output, and junk is a few bytes that do not load as an assembly.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Builds = new Dictionary<string, byte[]>
        {
            ["v1"] = TestAssemblies.Make("CheatsManager", "Build1"),
            ["v2"] = TestAssemblies.Make("CheatsManager", "Build2"),
            ["p1"] = TestAssemblies.Make("CheatsManager", "Build1", "SR2_ModEnabled"),
            ["junk"] = new byte[] { 0x4D, 0x5A, 1, 2, 3 },
        };

        private readonly string _tmp = TestAssemblies.TempDir();
        private string Dll => Path.Combine(_tmp, "Assembly-CSharp.dll");
        private string Bak => Dll + ".bak";

        public void Dispose() => Directory.Delete(_tmp, true);

        /// <summary>
        /// A null build writes nothing, so that row starts without the file.
        /// </summary>
        private void Put(string path, string build) { if (build != null) File.WriteAllBytes(path, Builds[build]); }
        private void AssertIs(string build, string path) => Assert.Equal(Builds[build], File.ReadAllBytes(path));

        [Theory]
        [InlineData(null, "v1", "v1", "v1")]   // first run: back up
        [InlineData("v1", "p1", "v1", "v1")]   // our own patched output: restore
        [InlineData("v1", "junk", "v1", "v1")] // unreadable DLL: restore
        [InlineData("v1", "v2", "v2", "v2")]   // game updated: refresh the backup, keep the new build
        public void EnsureBackup_Branches(string bak, string dll, string expectedDll, string expectedBak)
        {
            Put(Bak, bak);
            Put(Dll, dll);

            // The call is told which type and field mark patched output; for example, p1 over a v1
            // backup is recognised and replaced by v1.
            Program.EnsureBackup(Dll, Bak, "CheatsManager", "SR2_ModEnabled", "Assembly-CSharp.dll");

            AssertIs(expectedDll, Dll);
            AssertIs(expectedBak, Bak);
        }

        [Theory]
        [InlineData("junk", "v1", "v1")]   // truncated DLL: restored from the backup
        [InlineData("p1", "v1", "p1")]     // readable DLL: left alone
        [InlineData("junk", null, "junk")] // no backup: nothing to repair from
        public void RepairIfCorrupt_RestoresOnlyUnreadableDllsThatHaveABackup(string dll, string bak, string expectedDll)
        {
            Put(Dll, dll);
            Put(Bak, bak);

            // Only the DLL path is passed, so the rows with a backup pass only if it is found
            // under the .bak name beside the DLL.
            Program.RepairIfCorrupt(Dll);

            AssertIs(expectedDll, Dll);
        }
    }
}
