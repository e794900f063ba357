/*
 * Builds every mod file path inside one folder under Unity's persistent data directory. Before the
 * first such path is handed out, it moves older files that sit directly in that directory into the
 * folder. Root, and every path derived from it, calls EnsureMigrated, which runs DoMigrate at most
 * once per process under a lock. The Legacy* paths point at the old location and never trigger
 * migration. DoMigrate writes a sentinel only after every move succeeds, so a finished migration
 * is skipped on later starts and an interrupted one is retried.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Single source of truth for DART on-disk paths. All mod files live in one
    /// folder under Application.persistentDataPath:
    /// %dataPath%/DART/{DART.binds.txt, DART.settings.txt, DART.savestates.txt,
    /// DART.autoready.txt, DART.challenges.txt, DART.skins/}.
    ///
    /// One-time idempotent migration MOVES legacy root-level files into DART/ on first
    /// access, gated by a `.migrated_v1` sentinel so re-entries no-op. An existing
    /// target is never overwritten; the legacy copy is kept instead.
    /// </summary>
    internal static class DartPaths
    {
        // The mod's single-folder name under %dataPath% (= UnityEngine.Application
        // .persistentDataPath).
        const string RootFolderName    = "DART";
        const string SkinsFolderName   = "DART.skins";
        const string MigrationSentinel = ".migrated_v1";
        const string BindsFileName     = "DART.binds.txt";
        const string SettingsFileName  = "DART.settings.txt";
        const string SavestatesFileName= "DART.savestates.txt";
        const string AutoreadyFileName = "DART.autoready.txt";
        const string ChallengesFileName = "DART.challenges.txt";

        /// <summary>
        /// Set after the first attempt whether or not DoMigrate threw, so a failed migration is
        /// retried only in a new process.
        /// </summary>
        static bool s_migrated;
        static readonly object s_migrateLock = new object();

        /// <summary>The mod's canonical home — UnityEngine.Application.persistentDataPath + "/DART".
        /// Triggers the one-time legacy migration the FIRST time it's accessed
        /// (idempotent via the .migrated_v1 sentinel inside DART/).</summary>
        public static string Root
        {
            // Computed on each access. Migration runs before the path is returned, so callers can
            // rely on the old files already having been moved.
            get { EnsureMigrated(); return Path.Combine(Application.persistentDataPath, RootFolderName); }
        }
        /// <summary>
        /// Every derived path goes through Root, so reading any of them also triggers migration.
        /// </summary>
        public static string BindsFile      { get { return Path.Combine(Root, BindsFileName); } }
        public static string SettingsFile   { get { return Path.Combine(Root, SettingsFileName); } }
        public static string SavestatesFile { get { return Path.Combine(Root, SavestatesFileName); } }
        public static string ChallengesFile { get { return Path.Combine(Root, ChallengesFileName); } }
        public static string AutoreadyFile  { get { return Path.Combine(Root, AutoreadyFileName); } }
        public static string SkinsRoot      { get { return Path.Combine(Root, SkinsFolderName); } }

        // ─── Legacy paths (pre-consolidation) — the old layout with every mod
        // file directly at the persistentDataPath root.
        public static string LegacyDir      { get { return UnityEngine.Application.persistentDataPath; } }
        /// <summary>
        /// These read persistentDataPath directly and never call EnsureMigrated.
        /// </summary>
        public static string LegacyBindsFile { get { return Path.Combine(LegacyDir, BindsFileName); } }
        public static string LegacySettingsFile { get { return Path.Combine(LegacyDir, SettingsFileName); } }
        public static string LegacySavestatesFile { get { return Path.Combine(LegacyDir, SavestatesFileName); } }
        public static string LegacyAutoreadyFile  { get { return Path.Combine(LegacyDir, AutoreadyFileName); } }
        public static string LegacySkinsRoot      { get { return Path.Combine(LegacyDir, SkinsFolderName); } }

        // ─── Migration entry point ───
        // Idempotent + lock-protected, so it's safe to call before any
        // individual path is used.
        public static void EnsureMigrated()
        {
            // Unlocked fast path. The second check inside the lock stops two threads that both
            // passed this one from migrating twice.
            if (s_migrated) return;
            lock (s_migrateLock)
            {
                if (s_migrated) return;
                try { DoMigrate(); }
                catch (Exception e) { Debug.LogWarning("[DartPaths] migrate failed: " + e.Message); }
                s_migrated = true;
            }
        }

        static void DoMigrate()
        {
            // Builds the folder path itself, because using Root here would re-enter EnsureMigrated
            // while s_migrated is still false and recurse.
            string root = Path.Combine(Application.persistentDataPath, RootFolderName);
            // CreateDirectory does nothing when the folder exists; the sentinel check below needs
            // the folder either way.
            Directory.CreateDirectory(root);
            string sentinel = Path.Combine(root, MigrationSentinel);
            if (File.Exists(sentinel)) return;   // already migrated — one-shot

            // Example: with only the binds file at the old location and nothing in DART yet, the
            // loop moves one file, skips three and logs filesMoved=1 filesSkipped=3.
            int filesMoved = 0, filesSkipped = 0;
            // Each legacy root file moves to DART/. If the target already exists
            // (mixed layout from prior manual work), KEEP the legacy copy and
            // log — never overwrite (user data).
            string[,] pairs = new string[,] {
                { Path.Combine(LegacyDir, BindsFileName),      Path.Combine(root, BindsFileName) },
                { Path.Combine(LegacyDir, SettingsFileName),   Path.Combine(root, SettingsFileName) },
                { Path.Combine(LegacyDir, SavestatesFileName), Path.Combine(root, SavestatesFileName) },
                { Path.Combine(LegacyDir, AutoreadyFileName),  Path.Combine(root, AutoreadyFileName) },
            };
            for (int i = 0; i < pairs.GetLength(0); i++)
            {
                string src = pairs[i, 0], dst = pairs[i, 1];
                if (!File.Exists(src)) { filesSkipped++; continue; }
                if (File.Exists(dst))
                {
                    Debug.Log("[DartPaths] migrate: '" + Path.GetFileName(src) + "' kept legacy copy (new path already exists)");
                    filesSkipped++; continue;
                }
                // A failed move ends the whole migration without writing the sentinel, so the
                // remaining files and the skins folder wait for the next start.
                try { MoveFileSafe(src, dst); Debug.Log("[DartPaths] migrate: moved '" + Path.GetFileName(src) + "' → DART/"); filesMoved++; }
                catch (Exception e) { Debug.LogWarning("[DartPaths] migrate: '" + Path.GetFileName(src) + "' move failed: " + e.Message); return; }
            }
            int foldersMoved = 0;
            string legacySkins = Path.Combine(LegacyDir, SkinsFolderName),
                   newSkins    = Path.Combine(root, SkinsFolderName);
            // The skins folder is merged into the new location; files that already exist there
            // are kept and their legacy copies are left untouched.
            if (Directory.Exists(legacySkins))
            {
                if (Directory.Exists(newSkins))
                    Debug.Log("[DartPaths] migrate: skins merging into existing folder (existing files kept)");
                try { MoveDirectorySafe(legacySkins, newSkins); Debug.Log("[DartPaths] migrate: moved DART.skins/ → DART/DART.skins/"); foldersMoved++; }
                catch (Exception e) { Debug.LogWarning("[DartPaths] migrate: DART.skins move failed: " + e.Message); return; }
            }
            // Sentinel LAST — a failure above leaves it absent so the next boot retries.
            try { File.WriteAllBytes(sentinel, new UTF8Encoding(false).GetBytes("v1\n")); } catch { /* sentinel optional, not critical */ }
            Debug.Log("[DartPaths] migrate complete: filesMoved=" + filesMoved + " filesSkipped=" + filesSkipped
                      + " foldersMoved=" + foldersMoved + " root='" + root + "'");
        }

        // Move = copy + delete.
        static void MoveFileSafe(string src, string dst)
        {
            // The whole file is read into memory and written to the new place before the source is
            // deleted. If the delete throws, both copies exist and the exception reaches
            // DoMigrate.
            byte[] copy = File.ReadAllBytes(src);
            string dir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(dst, copy);
            File.Delete(src);
        }
        // Directory move = recursive copy-then-delete.
        static void MoveDirectorySafe(string src, string dst)
        {
            // Files move first, then subfolders recurse. The final non-recursive delete succeeds
            // only when everything under src has been moved.
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) { string t = Path.Combine(dst, Path.GetFileName(f)); if (!File.Exists(t)) MoveFileSafe(f, t); }
            foreach (string d in Directory.GetDirectories(src)) MoveDirectorySafe(d, Path.Combine(dst, Path.GetFileName(d)));
            try { Directory.Delete(src, false); } catch { /* src might still be non-empty — ignore */ }
        }
    }
}
