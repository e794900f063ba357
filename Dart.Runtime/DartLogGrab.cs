/*
 * Copies the game's current and previous player logs into a logs folder under the installer
 * directory, stamped with local time and an optional suffix, then trims that folder to the 20
 * newest copies. Snapshot only acts in test builds, and only when both the installer directory
 * (read from installer-path.txt in the sidecar directory) and the persistent data directory exist.
 * KickOnce runs Snapshot a single time per process with the suffix "boot". Failures are logged as
 * warnings, not thrown.
 */
using System;
using System.IO;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Copy Unity's Player.log (+ Player-prev.log) out of
    /// persistentDataPath into the installer's logs/ dir so a tester can
    /// hand over recent logs. Shared-read copy — never fights Unity's write handle.
    /// File stem is lowercased, so the copies read uniformly in one directory:
    ///   logs\player-20260723-142501-boot.log
    ///   logs\player-prev-20260723-142501-boot.log
    /// </summary>
    internal static class DartLogGrab
    {
        /// <summary>
        /// Static, so only the first KickOnce in the process takes a snapshot.
        /// </summary>
        private static bool s_kicked;

        public static void KickOnce()
        {
            if (s_kicked) return;
            s_kicked = true;
            Snapshot("boot");
        }

        public static void Snapshot(string suffix)
        {
            try
            {
                // Only test builds copy the player's logs.
                if (!DartBuildInfo.IsTestRealm) return;

                string installer = ResolveInstallerDir();
                if (string.IsNullOrEmpty(installer)) return;
                if (!Directory.Exists(installer)) return;

                string unity = Application.persistentDataPath;
                if (string.IsNullOrEmpty(unity)) return;
                if (!Directory.Exists(unity)) return;

                string dst = Path.Combine(installer, "logs");
                if (!Directory.Exists(dst)) Directory.CreateDirectory(dst);

                string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // An empty suffix adds nothing; "boot" gives names ending in "-boot.log".
                string suf = string.IsNullOrEmpty(suffix) ? "" : "-" + suffix;
                string[] srcs = { "Player.log", "Player-prev.log" };
                for (int i = 0; i < srcs.Length; i++)
                {
                    string src = Path.Combine(unity, srcs[i]);
                    if (!File.Exists(src)) continue;
                    // Lowercasing gives the prefixes "player" and "player-prev", both of which
                    // PruneOld's "player-*.log" pattern matches.
                    string stem = Path.GetFileNameWithoutExtension(srcs[i])
                                      .ToLowerInvariant();
                    // Copies taken in the same second with the same suffix share a name, and the
                    // later one replaces the earlier.
                    string archive = Path.Combine(dst, stem + "-" + ts + suf + ".log");
                    CopyShared(src, archive);
                }
                PruneOld(dst, 20);
            }
            catch (Exception ex)
            {
                try { Debug.LogWarning("[DartLogGrab] " + ex.Message); } catch { }
            }
        }

        private static void CopyShared(string src, string dst)
        {
            // Read, write and delete sharing let the open succeed while another handle is writing
            // the log. FileMode.Create truncates an existing target.
            using (FileStream inFs = new FileStream(src, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream outFs = new FileStream(dst, FileMode.Create,
                FileAccess.Write, FileShare.None))
            {
                inFs.CopyTo(outFs);
            }
        }

        private static void PruneOld(string dir, int keep)
        {
            try
            {
                // Keep the newest copies, delete the oldest beyond the limit.
                string[] files = Directory.GetFiles(dir, "player-*.log");
                if (files.Length <= keep) return;
                // Sorts oldest first by last write time, so the first Length - keep entries are
                // removed. Example: 23 copies with keep 20 delete the 3 oldest.
                Array.Sort(files, delegate (string a, string b)
                {
                    return new FileInfo(a).LastWriteTimeUtc
                        .CompareTo(new FileInfo(b).LastWriteTimeUtc);
                });
                for (int i = 0; i < files.Length - keep; i++)
                {
                    // A file that cannot be deleted is skipped, which leaves more than keep copies
                    // behind.
                    try { File.Delete(files[i]); } catch { }
                }
            }
            catch { }
        }

        private static string ResolveInstallerDir()
        {
            try
            {
                string side = DartBuildInfo.SidecarDir;
                if (string.IsNullOrEmpty(side)) return null;
                string p = Path.Combine(side, "installer-path.txt");
                if (!File.Exists(p)) return null;
                string[] lines = File.ReadAllText(p).Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    string t = lines[i].Trim();
                    // Only the first line that is neither blank nor starting with "#" is used.
                    // Trim also removes the "\r" left by CRLF line endings.
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    while (t.EndsWith("\\") || t.EndsWith("\"")) t = t.Substring(0, t.Length - 1);
                    return t;
                }
            }
            catch { }
            return null;
        }
    }
}
