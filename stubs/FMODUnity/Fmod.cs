// Stands in for the FMOD wrapper and FMOD for Unity (FMODUnity.dll: FMOD, FMOD.Studio, FMODUnity),
// the game's sound engine. No sound plays here: the engine is never initialised, every handle is
// empty, and each call on one answers ERR_INVALID_HANDLE.
using FMOD;
using IntPtr = System.IntPtr;

namespace FMOD
{
    public enum RESULT { OK, ERR_INVALID_HANDLE = 30 }
    public enum MODE : uint { DEFAULT = 0 }

    public struct VECTOR { public float x, y, z; }
    public struct ATTRIBUTES_3D { public VECTOR position; }

    public struct Sound
    {
        public IntPtr handle;
        public RESULT release() => RESULT.ERR_INVALID_HANDLE;
    }

    public struct ChannelGroup { public IntPtr handle; }

    public struct Channel
    {
        public IntPtr handle;
        public RESULT isPlaying(out bool isplaying) { isplaying = false; return RESULT.ERR_INVALID_HANDLE; }
        public RESULT setPaused(bool paused) => RESULT.ERR_INVALID_HANDLE;
        public RESULT setVolume(float volume) => RESULT.ERR_INVALID_HANDLE;
        public RESULT stop() => RESULT.ERR_INVALID_HANDLE;
    }

    public struct System
    {
        public IntPtr handle;

        public RESULT createSound(string name, MODE mode, out Sound sound) { sound = default(Sound); return RESULT.ERR_INVALID_HANDLE; }
        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup) { channelgroup = default(ChannelGroup); return RESULT.ERR_INVALID_HANDLE; }
        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel) { channel = default(Channel); return RESULT.ERR_INVALID_HANDLE; }
    }
}

namespace FMOD.Studio
{
    public struct EventInstance
    {
        public IntPtr handle;
        public RESULT setVolume(float volume) => RESULT.ERR_INVALID_HANDLE;
        public RESULT get3DAttributes(out ATTRIBUTES_3D attributes) { attributes = default(ATTRIBUTES_3D); return RESULT.ERR_INVALID_HANDLE; }
    }
}

namespace FMODUnity
{
    public class RuntimeManager : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Always false in this stub, whereas FMOD for Unity reports true once its runtime has
        /// initialised the engine.
        /// </summary>
        public static bool IsInitialized => false;
        /// <summary>
        /// Gives an empty handle here, unlike FMOD for Unity, which returns the initialised core
        /// system.
        /// </summary>
        public static FMOD.System CoreSystem => default(FMOD.System);
    }
}
