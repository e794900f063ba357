/*
 * Writes match details to plain text files in two folders: four player name and score files under
 * an OBS folder below DartPaths.Root, and the fuller set of players, score, target, map and region
 * under DART/obs in local application data. Each folder is resolved and created on first use and
 * cached; a failure caches an empty string, after which writes to that folder are skipped for the
 * rest of the session. Every write replaces the whole file as BOM-less UTF-8, and IO errors are
 * logged rather than thrown. EnsureRootFile and DeleteRootFile manage empty marker files whose
 * presence alone carries the state.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{

    // ------------------------------------------------------------------------
    //  DartObsBridge - text exports for OBS text sources.
    //
    //  Writes player names, set score, target, current map and region into
    //  fixed file names that OBS text sources read.
    // ------------------------------------------------------------------------
    internal static class DartObsBridge
    {
        /// <summary>
        /// Null until first resolved, empty after a failed create, otherwise the folder path; never
        /// reset, so a failed create is not retried.
        /// </summary>
        private static string s_dir;
        private static bool s_ready;               // True once the obs dir has been created.
        /// <summary>
        /// Same three states as s_dir, for the folder under DartPaths.Root.
        /// </summary>
        private static string s_rootObsDir;

        // Lazily create %LOCALAPPDATA%\DART\obs. Any IO failure (sandbox / read-only
        // folder) is logged once and then silently ignored - the HUD and the
        // mod MUST keep running; the OBS overlay is a bonus, never a dependency.
        private static string Dir
        {
            get
            {
                if (s_dir != null) return s_dir;
                try
                {
                    s_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DART", "obs");
                    Directory.CreateDirectory(s_dir);
                    s_ready = true;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[DartObs] dir create failed: " + e.Message);
                    s_dir = "";
                }
                return s_dir;
            }
        }

        // Player names and set score, written to both the root OBS dir and the obs dir.
        public static void WriteSetScore(
            string n1, int s1,
            int s2, string n2,
            int target, string map, string region)
        {
            WriteRoot("p1_name.txt", n1 ?? "");
            WriteRoot("p1_score.txt", s1.ToString());
            WriteRoot("p2_name.txt", n2 ?? "");
            WriteRoot("p2_score.txt", s2.ToString());
            // With s_ready set the Dir getter is skipped; otherwise reading it makes the first
            // creation attempt, or returns the cached empty string and stops here. The root files
            // above are written in either case.
            if (!s_ready && string.IsNullOrEmpty(Dir)) return;
            Write("player1.txt", n1 ?? "");
            Write("player2.txt", n2 ?? "");
            // Scores 2 and 1 give "2 - 1"; a target of 3 gives "First to 3", while 0 or less
            // writes an empty file.
            Write("set_score.txt", s1.ToString() + " - " + s2.ToString());
            Write("set_target.txt", target > 0 ? "First to " + target.ToString() : "");
            // An empty map or region leaves the previous file content in place, unlike Clear,
            // which blanks them; the region is upper-cased invariantly, so eu is written as EU.
            if (!string.IsNullOrEmpty(map)) Write("current_map.txt", map);
            if (!string.IsNullOrEmpty(region)) Write("region.txt", region.ToUpperInvariant());
        }

        public static void WriteCurrentMap(string map)
        {
            if (!s_ready && string.IsNullOrEmpty(Dir)) return;
            // A null map writes an empty file.
            Write("current_map.txt", map ?? "");
        }

        public static void Clear()
        {
            // Blanks every file instead of deleting it, so readers keep finding the files.
            WriteRoot("p1_name.txt", "");
            WriteRoot("p1_score.txt", "");
            WriteRoot("p2_name.txt", "");
            WriteRoot("p2_score.txt", "");
            if (!s_ready && string.IsNullOrEmpty(Dir)) return;
            Write("player1.txt", "");
            Write("player2.txt", "");
            Write("set_score.txt", "");
            Write("set_target.txt", "");
            Write("current_map.txt", "");
            Write("region.txt", "");
        }

        // Lazy accessor: <Root>\OBS. Any IO failure is logged and the
        // caller proceeds gracefully.
        private static string RootObsDir
        {
            get
            {
                if (s_rootObsDir != null) return s_rootObsDir;
                try
                {
                    s_rootObsDir = Path.Combine(DartPaths.Root, "OBS");
                    Directory.CreateDirectory(s_rootObsDir);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[DartObs] OBS dir create failed: " + e.Message);
                    s_rootObsDir = "";
                }
                return s_rootObsDir;
            }
        }

        // Create a 0-byte file at <Root>\OBS\<name>, doing nothing on error.
        // Used for state signals an OBS source can react to - never throws.
        internal static void EnsureRootFile(string name)
        {
            try
            {
                string d = RootObsDir;
                if (string.IsNullOrEmpty(d)) return;
                string p = Path.Combine(d, name);
                // An existing file is left as is, content included.
                if (!File.Exists(p)) File.WriteAllBytes(p, new byte[0]);
            }
            catch (Exception e) { Debug.LogWarning("[DartObs] ensure " + name + " failed: " + e.Message); }
        }

        internal static void DeleteRootFile(string name)
        {
            try
            {
                string d = RootObsDir;
                if (string.IsNullOrEmpty(d)) return;
                string p = Path.Combine(d, name);
                if (File.Exists(p)) File.Delete(p);
            }
            catch (Exception e) { Debug.LogWarning("[DartObs] delete " + name + " failed: " + e.Message); }
        }

        // Write a string to <Root>\OBS\<name>. Dir may be missing
        // (read-only sandbox) - error is logged and ignored per the policy above.
        internal static void WriteRoot(string name, string content)
        {
            try
            {
                string d = RootObsDir;
                if (string.IsNullOrEmpty(d)) return;
                string p = Path.Combine(d, name);
                // Null content writes an empty file.
                byte[] data = new UTF8Encoding(false).GetBytes(content ?? "");
                File.WriteAllBytes(p, data);
            }
            catch (Exception e) { Debug.LogWarning("[DartObs] write root " + name + " failed: " + e.Message); }
        }

        private static void Write(string name, string content)
        {
            try
            {
                string p = Path.Combine(Dir, name);
                // UTF8Encoding(false): with encoderShouldEmitUTF8Identifier=true the file
                // would start with a BOM and the first name row would read \uFEFF<name> in OBS.
                byte[] data = new UTF8Encoding(false).GetBytes(content ?? "");
                File.WriteAllBytes(p, data);       // create/truncate; ~dozen bytes
            }
            catch (Exception e) { Debug.LogWarning("[DartObs] write " + name + " failed: " + e.Message); }
        }
    }
}
