/*
 * Tests DartChallenges: saving challenges to the challenges file and reading them back, renaming,
 * deleting, updating, transient entries, base64 encoding, personal bests, published-content
 * signatures and the point-in-quad check. ChallengeEnv gives each test a new persistent-data
 * folder and empties the static stores by reflection, so a reload sees only what reached the disk.
 * ReloadFromFile copies the current file into yet another such folder, as if a new process started
 * with that file. Dispose deletes every folder a test created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dart.Runtime;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    // DartChallenges, DartGhost and the persistent-data folder are process-wide statics, so these
    // classes run alone in one collection.
    [CollectionDefinition("challenges", DisableParallelization = true)]
    public sealed class ChallengesCollection { }

    internal static class ChallengeEnv
    {
        /// <summary>A fresh persistent-data folder on a reset engine stand-in, with the challenge
        /// and savestate stores unread, as in a new process.</summary>
        public static string NewDataDir()
        {
            // The engine state is reset before the data path is pointed at the new folder.
            StubHost.Reset();
            string dir = Path.Combine(Path.GetTempPath(), "dart-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            StubHost.PersistentDataPath = dir;
            // For each listed static field, the collection is emptied through its Clear method and
            // s_loaded is set to false, so the stores behave as never read. The names in these
            // strings must match the runtime's private fields.
            foreach (var (t, names) in new[] { (typeof(DartChallenges), "s_saved s_pb s_published"), (typeof(DartSavestateStorage), "s_entries") })
            {
                foreach (string n in names.Split(' '))
                {
                    // GetValue(null) reads a static field. The collection type is not named here;
                    // only a public parameterless Clear is required.
                    object v = SettingsEnv.Field(t, n).GetValue(null);
                    v.GetType().GetMethod("Clear").Invoke(v, null);
                }
                SettingsEnv.Field(t, "s_loaded").SetValue(null, false);
            }
            return dir;
        }

        /// <summary>Resets the engine stand-in and deletes a folder of NewDataDir.</summary>
        public static void DropDataDir(string dir)
        {
            StubHost.Reset();
            // A failed delete is ignored so cleanup cannot fail a test.
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>Bytes standing for a spawn savestate (the store keeps them as they are).</summary>
        public static byte[] Spawn(byte seed)
        {
            // 60 bytes counting up from seed and wrapping past 255. Spawn(7) starts 7, 8, 9, so
            // different seeds give different contents.
            var b = new byte[60];
            for (int i = 0; i < b.Length; i++) b[i] = (byte)(seed + i);
            return b;
        }

        public static List<DartChallenges.KillZone> Zones()
        {
            // Two 4 by 2 rectangles with corners listed top-left, top-right, bottom-right,
            // bottom-left. Only the second sets MinSpeed, which makes it the speed-gated zone in
            // the checks below.
            return new List<DartChallenges.KillZone>
            {
                new DartChallenges.KillZone { A = new Vector2(0, 1), B = new Vector2(4, 1), C = new Vector2(4, -1), D = new Vector2(0, -1) },
                new DartChallenges.KillZone { A = new Vector2(5, 1), B = new Vector2(9, 1), C = new Vector2(9, -1), D = new Vector2(5, -1), MinSpeed = 15f },
            };
        }
    }

    [Collection("challenges")]
    public sealed class ChallengeTests : IDisposable
    {
        /// <summary>
        /// The first data folder is made as the field initialises, before each test body;
        /// ReloadFromFile adds more to the list.
        /// </summary>
        readonly List<string> _dirs = new List<string> { ChallengeEnv.NewDataDir() };

        public void Dispose() => _dirs.ForEach(ChallengeEnv.DropDataDir);

        /// <summary>Points the runtime at a new folder holding a copy of the current challenges file.</summary>
        void ReloadFromFile()
        {
            // The source path is read before NewDataDir moves DartPaths to the new folder. The
            // copy goes to the new path only after DartPaths.Root has been created there.
            string file = DartPaths.ChallengesFile;
            string dir = ChallengeEnv.NewDataDir();
            _dirs.Add(dir);
            Directory.CreateDirectory(DartPaths.Root);
            File.Copy(file, DartPaths.ChallengesFile);
        }

        [Fact]
        public void A_challenge_is_saved_to_the_file_reloaded_renamed_and_deleted()
        {
            byte[] spawn = ChallengeEnv.Spawn(7);
            var c = DartChallenges.Create("Metro/A", "Roof run", new Vector2(1, 2), new Vector2(3, 5), spawn, true, ChallengeEnv.Zones());
            Assert.NotNull(c);

            ReloadFromFile();
            var loaded = Assert.Single(DartChallenges.All);
            // The reloaded challenge must be a new object read from the file, with the same
            // fields.
            Assert.NotSame(c, loaded);
            Assert.Equal((c.Id, "Metro/A", "Roof run", c.CreatedAtMs, true), (loaded.Id, loaded.MapKey, loaded.Name, loaded.CreatedAtMs, loaded.AllowItems));
            Assert.Equal((new Vector2(1, 2), new Vector2(3, 5)), (loaded.EndMin, loaded.EndMax));
            Assert.Equal(spawn, loaded.Savestate);
            // The first zone has no MinSpeed and is not speed-gated; the second has 15 and is.
            Assert.Equal(new[] { false, true }, loaded.KillZones.ConvertAll(z => z.IsSpeedGated).ToArray());
            Assert.Same(loaded, Assert.Single(DartChallenges.ForMap("Metro/A")));
            Assert.Empty(DartChallenges.ForMap("Metro/B"));

            // The first rename is expected to be trimmed to "Roof sprint", and the blank name
            // after it to leave that name in place.
            DartChallenges.Rename(c.Id, "  Roof sprint ");
            DartChallenges.Rename(c.Id, "   ");
            ReloadFromFile();
            Assert.Equal("Roof sprint", DartChallenges.FindById(c.Id).Name);

            DartChallenges.Delete(c.Id);
            ReloadFromFile();
            Assert.Null(DartChallenges.FindById(c.Id));
            Assert.Empty(DartChallenges.All);
        }

        [Fact]
        public void Update_stores_the_new_spawn_and_a_transient_is_found_but_not_saved()
        {
            // An empty name is stored as Untitled, and null kill zones are accepted.
            var c = DartChallenges.Create("Metro/A", "", Vector2.zero, Vector2.one, ChallengeEnv.Spawn(0), false, null);
            Assert.Equal("Untitled", c.Name);
            DartChallenges.Update(c.Id, "Moved", new Vector2(7, 7), new Vector2(8, 9), ChallengeEnv.Spawn(1), ChallengeEnv.Zones(), true);
            // The transient challenge can be found by id but must not be written: after the reload
            // only the updated saved challenge remains, with the new name, end box, two zones,
            // items flag and spawn.
            var t = new DartChallenges.Challenge { Id = "curated-1", MapKey = "Metro/A", Name = "Curated" };
            DartChallenges.RegisterTransient(t);

            Assert.Same(t, DartChallenges.FindById("curated-1"));
            ReloadFromFile();
            var u = Assert.Single(DartChallenges.All);
            Assert.Equal(("Moved", new Vector2(8, 9), 2, true), (u.Name, u.EndMax, u.KillZones.Count, u.AllowItems));
            Assert.Equal(ChallengeEnv.Spawn(1), u.Savestate);
        }

        [Fact]
        public void Encode_then_decode_gives_the_same_challenge_and_a_damaged_payload_is_refused()
        {
            var c = new DartChallenges.Challenge
            {
                Id = "abc", MapKey = "Forest/B", Name = "Ünïcode name", CreatedAtMs = 1700000000123,
                Savestate = ChallengeEnv.Spawn(42), EndMin = new Vector2(-1, -2), EndMax = new Vector2(3.5f, 4),
                AllowItems = true, KillZones = ChallengeEnv.Zones(),
            };
            // The challenge carries non-ASCII text and a 13-digit millisecond time, so the round
            // trip checks that both survive.
            string b64 = DartChallenges.EncodeToBase64(c);

            var d = DartChallenges.DecodeFromBase64(b64);
            Assert.Equal((c.Id, c.MapKey, c.Name, c.CreatedAtMs, c.AllowItems, c.EndMin, c.EndMax),
                         (d.Id, d.MapKey, d.Name, d.CreatedAtMs, d.AllowItems, d.EndMin, d.EndMax));
            Assert.Equal(c.Savestate, d.Savestate);
            Assert.Equal(c.KillZones.ConvertAll(z => (z.A, z.B, z.C, z.D, z.MinSpeed)), d.KillZones.ConvertAll(z => (z.A, z.B, z.C, z.D, z.MinSpeed)));

            // Any exception type is accepted for input that is not valid base64.
            Assert.ThrowsAny<Exception>(() => DartChallenges.DecodeFromBase64("not base64!"));
        }

        [Fact]
        public void A_pb_is_kept_only_when_faster_and_survives_a_reload()
        {
            // An unknown id reads 0 and a time of 0 is refused. Only a strictly smaller time
            // replaces the best: 5000 is kept, 5000 again is refused, and 4321 is kept.
            Assert.Equal(0, DartChallenges.GetPbMs("c1"));
            Assert.False(DartChallenges.TrySetPb("c1", 0));
            Assert.True(DartChallenges.TrySetPb("c1", 5000));
            Assert.False(DartChallenges.TrySetPb("c1", 5000));
            Assert.True(DartChallenges.TrySetPb("c1", 4321));
            // An id starting with __test__ is accepted in memory but reads 0 after the reload, so
            // it is not written to the file.
            Assert.True(DartChallenges.TrySetPb("__test__x", 100));

            ReloadFromFile();
            Assert.Equal(4321, DartChallenges.GetPbMs("c1"));
            Assert.Equal(0, DartChallenges.GetPbMs("__test__x"));
        }

        [Fact]
        public void Content_is_published_once_whatever_its_id_or_name()
        {
            var a = new DartChallenges.Challenge { Id = "a", MapKey = "Metro/A", Name = "One", Savestate = ChallengeEnv.Spawn(1), EndMax = Vector2.one };
            var renamedCopy = new DartChallenges.Challenge { Id = "b", MapKey = "Metro/A", Name = "Two", CreatedAtMs = 5, Savestate = ChallengeEnv.Spawn(1), EndMax = Vector2.one };
            var moved = new DartChallenges.Challenge { Id = "a", MapKey = "Metro/A", Name = "One", Savestate = ChallengeEnv.Spawn(1), EndMax = new Vector2(1, 2) };

            // The signature follows the content. The copy that differs only in id, name and
            // creation time matches after the reload, while the one with a different end box does
            // not.
            DartChallenges.MarkSignaturePublished(DartChallenges.ContentSignature(a));
            ReloadFromFile();

            Assert.True(DartChallenges.IsSignaturePublished(DartChallenges.ContentSignature(renamedCopy)));
            Assert.False(DartChallenges.IsSignaturePublished(DartChallenges.ContentSignature(moved)));
        }

        [Theory]
        [InlineData(0.5f, 0.5f, true)]
        [InlineData(1.5f, 1.5f, false)]   // inside the bounding box, outside the diamond
        public void PointInQuad_tells_inside_from_outside(float x, float y, bool inside)
        {
            // A diamond with its corners on the axes at distance 2, so a point is inside when
            // |x|+|y| is less than 2. (0.5, 0.5) gives 1 and is inside; (1.5, 1.5) gives 3 and is
            // outside, although it lies within the -2..2 bounding box.
            var diamond = new DartChallenges.KillZone { A = new Vector2(0, 2), B = new Vector2(2, 0), C = new Vector2(0, -2), D = new Vector2(-2, 0) };
            Assert.Equal(inside, DartChallenges.PointInQuad(new Vector2(x, y), diamond));
        }
    }
}
