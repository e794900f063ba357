// Stands in for Photon Quantum's deterministic core (PhotonDeterministic.dll): fixed-point numbers,
// the command and frame base classes, and the session, its config and stats. A session holds its
// values (stalling, input offset, stats), which a measured round trip sets; no simulation runs in it.
namespace Photon.Deterministic
{
    /// <summary>Q48.16 fixed-point number.</summary>
    public struct FP
    {
        public long RawValue;

        public static FP _0 => default(FP);
        public float AsFloat => RawValue / 65536f;
    }

    public struct FPVector2
    {
        public FP X;
        public FP Y;
        public static FPVector2 Zero => default(FPVector2);
    }

    /// <summary>Base of the commands a client sends into the simulation.</summary>
    public abstract class DeterministicCommand { }

    /// <summary>Base of a simulation frame.</summary>
    public abstract class DeterministicFrame { }

    public class DeterministicSessionConfig
    {
        public int UpdateFPS = 60;
        public int InputDelayMin;
        public int InputDelayMax = 10;
        public int InputDelayPingStart = 100;
    }

    public class DeterministicStats
    {
        public int Ping;
        public int Offset;
        public int ResimulatedFrames;
    }

    public class DeterministicSession
    {
        int _simulatorInputOffset;

        /// <summary>Starts with a copy of <paramref name="config"/>; the input offset starts at its minimum delay.</summary>
        public DeterministicSession(DeterministicSessionConfig config)
        {
            SessionConfig = new DeterministicSessionConfig { UpdateFPS = config.UpdateFPS, InputDelayMin = config.InputDelayMin, InputDelayMax = config.InputDelayMax, InputDelayPingStart = config.InputDelayPingStart };
            _simulatorInputOffset = config.InputDelayMin;
        }

        public DeterministicSessionConfig SessionConfig;
        public DeterministicStats Stats = new DeterministicStats();
        public bool IsStalling;
        public int PredictedFrames;

        /// <summary>Takes the connection's round trip: the ping; from the ping start on, the input offset
        /// covers half the round trip's frames within the config's delays (below it, the least delay);
        /// the frames of the round trip the offset leaves are predicted, and resimulated once their input arrives.</summary>
        public void Measure(int roundTripMs)
        {
            int frames = (roundTripMs * SessionConfig.UpdateFPS + 999) / 1000;
            _simulatorInputOffset = roundTripMs < SessionConfig.InputDelayPingStart ? SessionConfig.InputDelayMin
                : System.Math.Clamp((frames + 1) / 2, SessionConfig.InputDelayMin, SessionConfig.InputDelayMax);
            Stats.Ping = roundTripMs;
            Stats.Offset = _simulatorInputOffset;
            PredictedFrames = Stats.ResimulatedFrames = System.Math.Max(0, frames - _simulatorInputOffset);
        }
    }
}
