/*
 * Reads named savestates back from a hand-written savestates file: each test gets its own data
 * folder from ChallengeEnv, writes tab-separated lines of map, name, flag and base64 blob, then
 * queries the storage by map and by name.
 */
using System;
using System.IO;
using System.Linq;
using Dart.Runtime;
using Xunit;

namespace Runtime.Tests
{
    // Capture, restore and slots run on the patched game (Game.Tests); this is the savestate file.
    [Collection("challenges")]
    public sealed class SavestateTests : IDisposable
    {
        readonly string _dir = ChallengeEnv.NewDataDir();

        public void Dispose() => ChallengeEnv.DropDataDir(_dir);

        [Fact]
        public void The_savestate_file_holds_named_states_per_map()
        {
            string b64 = Convert.ToBase64String(new byte[60]);
            Directory.CreateDirectory(DartPaths.Root);
            File.WriteAllText(DartPaths.SavestatesFile,
                "# comment\n" +
                "Metro/A\tStart\trw\t" + b64 + "\n" +
                "Forest/B\tCave\tro\t" + b64 + "\n" +
                "Metro/A\tShortcut\tro\t" + b64 + "\n" +
                "Metro/A\tbroken\trw\n" +
                "Metro/A\tBad blob\trw\t***\n");

            // Only the Metro/A entries with all four columns and a decodable blob come back, in
            // file order; the comment line, the other map, the blobless line and the "***" line
            // are all left out.
            Assert.Equal(new[] { "Start", "Shortcut" }, DartSavestateStorage.GetForMap("Metro/A").Select(e => e.Name).ToArray());
            Assert.True(DartSavestateStorage.IsReadOnly("Shortcut"));
            Assert.False(DartSavestateStorage.IsReadOnly("Start"));
        }
    }
}
