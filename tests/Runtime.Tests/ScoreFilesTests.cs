/*
 * Drives the score-file writer through the bot bridge: a LoopbackBot sends SET_SCORE lines, frames
 * run until the output files appear, and their text is compared. SettingsEnv gives a fresh data
 * folder, and on Dispose it restores XDG_DATA_HOME and reloads settings.
 */
using System;
using System.IO;
using Dart.Runtime;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    [Collection("settings")]
    public sealed class ScoreFilesTests : IDisposable
    {
        readonly string _dir = SettingsEnv.Start();

        public void Dispose() => SettingsEnv.Stop(_dir);

        static string Read(string dir, string name) => File.ReadAllText(Path.Combine(dir, name));

        // The OBS folders are resolved once per process, so this is the only test that writes them.
        [Fact]
        public void A_set_score_from_the_bot_writes_the_obs_and_score_files()
        {
            string obs = Path.Combine(DartPaths.Root, "OBS");
            // LocalAppData points XDG_DATA_HOME at a folder inside the test's folder, so this
            // second output folder lands there.
            string local = Path.Combine(SettingsEnv.LocalAppData(_dir), "DART", "obs");
            using (var bot = new LoopbackBot())
            {
                bot.Connect();
                // Underscores in n1, n2 and map come out as spaces, and h1/h2 and m1/m2 feed the
                // head-to-head sets and maps files.
                bot.Send("SET_SCORE n1=Blue_Fox n2=Red_Cat s1=2 s2=1 target=3 map=Metro_A h1=4 h2=2 m1=9 m2=7");
                SkinTestEnv.RunUntil(() => File.Exists(Path.Combine(obs, "h2h_maps.txt")));

                Assert.Equal(("Blue Fox", "2", "Red Cat", "1"),
                    (Read(obs, "p1_name.txt"), Read(obs, "p1_score.txt"), Read(obs, "p2_name.txt"), Read(obs, "p2_score.txt")));
                Assert.Equal("Blue Fox 2 - 1 Red Cat", Read(obs, "score.txt"));
                Assert.Equal(("4 - 2", "9 - 7"), (Read(obs, "h2h_sets.txt"), Read(obs, "h2h_maps.txt")));
                Assert.Equal(("Blue Fox", "Red Cat", "2 - 1", "First to 3", "Metro A"),
                    (Read(local, "player1.txt"), Read(local, "player2.txt"), Read(local, "set_score.txt"), Read(local, "set_target.txt"), Read(local, "current_map.txt")));

                // A score without head-to-head totals leaves those files as they were.
                bot.Send("SET_SCORE n1=Blue_Fox n2=Red_Cat s1=3 s2=1 target=3 map=Metro_A");
                // The files already exist from the first message, so the wait is on the new score
                // text instead of on a file appearing.
                SkinTestEnv.RunUntil(() => Read(obs, "score.txt") == "Blue Fox 3 - 1 Red Cat");
                Assert.Equal(("4 - 2", "3 - 1"), (Read(obs, "h2h_sets.txt"), Read(local, "set_score.txt")));
            }
        }
    }
}
