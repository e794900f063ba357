/*
 * Works out, once and lazily, the installed build version and whether the game runs on the test
 * channel or locally, from command-line flags and a version text file in the folder of the running
 * assembly. Every public property calls Ensure first, so the first read of any of them does the
 * whole resolution and later reads return the cached fields. Any exception during resolution
 * leaves FallbackVersion and the production channel.
 */
using System;
using System.IO;
using System.Reflection;

namespace Dart.Runtime
{
    internal static class DartBuildInfo
    {
        public const string FallbackVersion = "2.7";

        static string _version;
        static bool _isTestRealm;
        static bool _isLocal;
        static bool _resolved;

        public static string Version { get { Ensure(); return _version; } }
        public static bool IsTestRealm { get { Ensure(); return _isTestRealm; } }
        public static bool IsLocal { get { Ensure(); return _isLocal; } }

        public static string ChannelLabel { get { Ensure(); return _isTestRealm ? "test" : "prod"; } }

        public static string SidecarDir
        {
            get
            {
                try
                {
                    var loc = Assembly.GetExecutingAssembly().Location;
                    // An empty assembly location gives null here, and Ensure then skips the file
                    // lookup and keeps FallbackVersion.
                    return string.IsNullOrEmpty(loc) ? null : Path.GetDirectoryName(loc);
                }
                catch { return null; }
            }
        }

        static void Ensure()
        {
            if (_resolved) return;
            // The flag is set before the work, so a throw inside never causes a second attempt;
            // the catch fills in fallback values instead.
            _resolved = true;
            try
            {
                _isLocal = HasArg("-local");
                // -local implies the test channel, so launching with only -local gives IsLocal and
                // IsTestRealm true and ChannelLabel "test".
                _isTestRealm = _isLocal || HasArg("-darty");

                var dir = SidecarDir;
                // Each channel has its own version file, so test and production installs can sit
                // side by side in one folder.
                var fileName = _isTestRealm ? "installed-version-test.txt" : "installed-version.txt";
                if (!string.IsNullOrEmpty(dir))
                {
                    var p = Path.Combine(dir, fileName);
                    if (File.Exists(p))
                        _version = File.ReadAllText(p).Trim();
                }
                // A missing file, or one holding only whitespace, ends up here and gets
                // FallbackVersion.
                if (string.IsNullOrEmpty(_version))
                    _version = FallbackVersion;
            }
            catch
            {
                _version = FallbackVersion;
                _isTestRealm = false;
                _isLocal = false;
            }
        }

        static bool HasArg(string needle)
        {
            try
            {
                string[] argv = Environment.GetCommandLineArgs();
                if (argv == null) return false;
                for (int i = 0; i < argv.Length; i++)
                {
                    var a = argv[i];
                    // Matches whole trimmed arguments, ignoring case: " -LOCAL " counts,
                    // "-local=1" does not.
                    if (a != null && string.Equals(a.Trim(), needle, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }
    }
}
