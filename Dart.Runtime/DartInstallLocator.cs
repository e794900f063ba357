/*
 * Resolves the tool's install folder from the first non-comment line of a path file in the sidecar
 * folder that DartBuildInfo reports. It prefers that folder when it holds DART.exe or update.ps1,
 * then a src subfolder holding either, and otherwise still returns the path read. Any missing
 * piece or exception gives null.
 */
using System.IO;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Finds the folder Dart was installed from, so in-game menu buttons can point the player
    /// there without asking them what the path is.
    ///
    /// Source of truth is installer-path.txt in Dart's own sidecar folder.
    /// </summary>
    internal static class DartInstallLocator
    {
        private const string k_PathFileName = "installer-path.txt";

        /// <summary>
        /// The install folder if it can be resolved, else null.
        /// Returns null rather than throwing.
        /// </summary>
        public static string InstallerDir
        {
            get
            {
                try
                {
                    string sidecarDir = DartBuildInfo.SidecarDir;
                    if (string.IsNullOrEmpty(sidecarDir))
                        return null;

                    string pathFile = Path.Combine(sidecarDir, k_PathFileName);
                    if (!File.Exists(pathFile))
                        return null;

                    // The path is not assumed to be the first line: skip '#' comment and blank
                    // lines, and strip trailing backslashes and quotes.
                    string p = null;
                    // Splitting on \n leaves a \r on Windows line endings, which Trim removes;
                    // trailing backslashes and quotes are stripped before the path is checked.
                    foreach (string line in File.ReadAllText(pathFile).Split('\n'))
                    {
                        string t = line.Trim();
                        if (t.Length == 0 || t.StartsWith("#")) continue;
                        p = t.TrimEnd('\\', '"');
                        break;
                    }
                    if (string.IsNullOrEmpty(p)) return null;

                    // Accept the install root, or the "src" folder inside it that carries the payloads.
                    if (File.Exists(Path.Combine(p, "DART.exe"))
                     || File.Exists(Path.Combine(p, "update.ps1")))
                        return p;

                    // Checked only when the root lacks both files, so a root that holds them wins
                    // over its own src folder.
                    string nested = Path.Combine(p, "src");
                    if (File.Exists(Path.Combine(nested, "DART.exe"))
                     || File.Exists(Path.Combine(nested, "update.ps1")))
                        return nested;

                    return p;   // path file content is authoritative even with no payload found
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
