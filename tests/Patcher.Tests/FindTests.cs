/*
 * Tests Program.Find, which picks the folder holding the game's Assembly-CSharp.dll, and
 * TryParseKeyQuotedString, the line reader it uses on library-folder files. Each instance gets a
 * fresh temp folder. Field initialisers save SR2_GAMEDIR and the working folder, and the
 * constructor then clears the variable. Dispose puts both back and deletes the temp tree, so a
 * test that changes either leaves nothing behind. These settings are process-wide, which is why
 * the assembly-level attribute runs the tests one at a time.
 */
using System;
using System.IO;
using Xunit;

namespace Patcher.Tests
{
    public sealed class FindTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so this holds the value from before
        /// the constructor clears it.
        /// </summary>
        private readonly string _oldGameDir = Environment.GetEnvironmentVariable("SR2_GAMEDIR");
        private readonly string _oldCwd = Directory.GetCurrentDirectory();
        private readonly string _tmp = TestAssemblies.TempDir();

        public FindTests() => Environment.SetEnvironmentVariable("SR2_GAMEDIR", null);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SR2_GAMEDIR", _oldGameDir);
            Directory.SetCurrentDirectory(_oldCwd);
            Directory.Delete(_tmp, true);
        }

        /// <summary>
        /// Joins _tmp with the parts, creates the folder if it is absent and returns the path. For
        /// example, Dir("steam", "steamapps") gives &lt;_tmp&gt;/steam/steamapps, so a later call
        /// can build under a folder made earlier.
        /// </summary>
        private string Dir(params string[] parts)
        {
            string d = Path.Combine(_tmp, Path.Combine(parts));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void Find_UsesLibraryFoldersVdf_AndSkipsCandidateWithoutAssemblyCSharp()
        {
            // Off Windows the drive-letter fallbacks are relative paths, so their libraryfolders.vdf
            // is read from <working folder>/steamapps: the working folder plays the Steam folder.
            string steam = Dir("steam");
            Directory.SetCurrentDirectory(steam);
            string lib = Dir("lib");
            File.WriteAllText(Path.Combine(Dir("steam", "steamapps"), "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + lib + "\"\n\t\t\"contentid\"\t\t\"42\"\n\t}\n}\n");
            // The full install's folder exists but holds no Assembly-CSharp.dll, so the demo is taken.
            Dir("lib", "steamapps", "common", "Speedrunners 2 King of Speed", "SpeedRunners 2_Data", "Managed");
            // Only the demo folder gets the dll, so Find has to pass over the full-install folder,
            // which exists, and return this path.
            string demo = Dir("lib", "steamapps", "common", "SpeedRunners 2 King of Speed Demo", "SpeedRunners 2_Data", "Managed");
            File.WriteAllText(Path.Combine(demo, "Assembly-CSharp.dll"), "");

            // With no argument and SR2_GAMEDIR cleared, the library file under the working folder
            // is the only source left.
            Assert.Equal(demo, Program.Find(new string[0]));
        }

        [Fact]
        public void Find_PrefersExistingEnvOverArgument_AndThrowsWhenNothingFound()
        {
            Directory.SetCurrentDirectory(Dir("empty"));
            string env = Dir("env"), arg = Dir("arg");

            // An existing SR2_GAMEDIR wins over an existing argument. If the variable names a
            // missing folder, Find falls back to the argument. If neither exists and the working
            // folder is empty, Find throws.
            Environment.SetEnvironmentVariable("SR2_GAMEDIR", env);
            Assert.Equal(env, Program.Find(new[] { arg }));
            Environment.SetEnvironmentVariable("SR2_GAMEDIR", Path.Combine(_tmp, "missing"));
            Assert.Equal(arg, Program.Find(new[] { arg }));
            Environment.SetEnvironmentVariable("SR2_GAMEDIR", null);
            Assert.Throws<DirectoryNotFoundException>(() => Program.Find(new[] { Path.Combine(_tmp, "missing") }));
        }

        /// <summary>
        /// Each case pairs a line with the value expected for key "path", or with null when the
        /// line must be refused. In the first case the line's text holds C:\\Games and the result
        /// keeps both backslashes, so no unescaping is expected.
        /// </summary>
        [Theory]
        [InlineData("\t\t\"path\"\t\t\"C:\\\\Games\"", "C:\\\\Games")]
        [InlineData("\"pathx\"\t\"C:\\\\Games\"", null)]      // key only starts with "path
        [InlineData("\"path\"", null)]                         // no value
        [InlineData("\"path\"\tC:\\Games", null)]              // value not quoted
        [InlineData("\"path\"\t\"C:\\Games", null)]            // no closing quote
        [InlineData(null, null)]
        public void TryParseKeyQuotedString_EdgeCases(string line, string expected)
        {
            // The null case expects a null line to give null rather than throw.
            Assert.Equal(expected, Program.TryParseKeyQuotedString(line, "path"));
        }
    }
}
