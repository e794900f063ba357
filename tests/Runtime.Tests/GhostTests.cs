using System;
using System.IO;
using System.Linq;
using Dart.Runtime;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>
    /// In the "challenges" xUnit collection, so it runs one at a time with the other classes in
    /// that collection.
    /// </summary>
    [Collection("challenges")]
    public sealed class GhostTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own data folder, which Dispose removes.
        /// </summary>
        readonly string _dir = ChallengeEnv.NewDataDir();
        readonly GameObject _player;

        /// <summary>A local player the simulation registry knows, as DartOutlineTuner finds it.</summary>
        public GhostTests()
        {
            var gm = new GameObject("GameManager").AddComponent<GameManager>();
            _player = new GameObject("player");
            var data = new PlayerSimulationData { LocalPlayer = true };
            data.Characters.Add(new StellarCharacterData { StellarCharacterManager = _player.AddComponent<StellarCharacterManager>() });
            gm.SimulationManager.StellarSystem.CurrentPlayers.Add(data);
            // Past the self-root lookup's cache from earlier tests (the clock restarts at each Reset).
            StubHost.RunFrame(1000f);
        }

        public void Dispose() => ChallengeEnv.DropDataDir(_dir);

        /// <summary>One attempt: the player moves 1 unit right and 2 up every 0.1 s.</summary>
        void Run(string chal, bool valid, bool newPb)
        {
            DartGhost.OnAttemptStarted(chal, "Metro/A", Time.unscaledTime);
            // Twenty frames of 0.1 s. At frame i the player is at (i, 2i, 0), so the recorded path
            // goes from (0,0,0) to (19,38,0) over 2 s.
            for (int i = 0; i < 20; i++)
            {
                _player.transform.position = new Vector3(i, 2 * i, 0);
                StubHost.RunFrame(0.1f);
            }
            // The valid and newPb flags decide whether a PB ghost is kept; the second test covers
            // the two cases where it is not.
            DartGhost.OnAttemptFinished(chal, 2000, valid, newPb);
        }

        [Fact]
        public void An_attempt_records_a_ghost_that_is_selectable_as_the_local_pb_and_raced_in_the_next_attempt()
        {
            // A random id keeps this challenge clear of any ghost from earlier runs.
            string chal = "g" + Guid.NewGuid().ToString("N");
            Assert.False(DartGhost.HasLocalPb(chal));

            Run(chal, valid: true, newPb: true);
            Assert.True(DartGhost.HasLocalPb(chal));
            // The ghost is saved as <challenge>.ghost under DART.ghosts in the data root.
            Assert.True(File.Exists(Path.Combine(DartPaths.Root, "DART.ghosts", chal + ".ghost")));

            // One toggle selects the local PB ghost under the key "me", for this challenge only.
            DartGhost.ToggleMyPbGhost(chal);
            Assert.True(DartGhost.IsSelected(chal, "me"));
            Assert.True(DartGhost.HasSelection(chal));
            Assert.False(DartGhost.HasSelection("other"));
            Assert.StartsWith("Ghost: racing My PB", DartGhost.StatusText(chal));

            // A main camera 10 units back on z faces the path at z=0, so the ghost's label has a
            // camera to be drawn through.
            var cam = new GameObject("cam") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.transform.position = new Vector3(0, 0, -10);
            DartGhost.OnAttemptStarted(chal, "Metro/A", Time.unscaledTime);
            // Half a second into the new attempt, the replayed ghost's label is among the drawn
            // screen lines.
            StubHost.RunFrame(0.5f);
            Assert.Contains(StubHost.Screen(), l => l.EndsWith("Label My PB"));

            // A second toggle clears the selection, and the open attempt is then cancelled rather
            // than finished.
            DartGhost.ToggleMyPbGhost(chal);
            Assert.False(DartGhost.HasSelection(chal));
            DartGhost.OnAttemptCancelled();
        }

        [Fact]
        public void Only_a_valid_new_pb_leaves_a_pb_ghost()
        {
            // One run is invalid but flagged as a new PB, and the other is valid but slower;
            // neither may leave a PB ghost.
            string invalid = "g" + Guid.NewGuid().ToString("N"), slower = "g" + Guid.NewGuid().ToString("N");
            Run(invalid, valid: false, newPb: true);
            Run(slower, valid: true, newPb: false);

            Assert.False(DartGhost.HasLocalPb(invalid));
            Assert.False(DartGhost.HasLocalPb(slower));
            // With no PB ghost recorded, toggling selects nothing and the status text says so.
            DartGhost.ToggleMyPbGhost(slower);
            Assert.False(DartGhost.HasSelection(slower));
            Assert.Equal("Ghost: no PB ghost recorded", DartGhost.StatusText(slower));
        }
    }
}
