/*
 * Protects the game's save file at startup and on quit without writing save contents itself.
 * Install adds a Host component once. Its Start copies the current save into a timestamped backup
 * folder and then, two frames later, hooks Application.wantsToQuit. On quit, the handler asks the
 * game's SaveManager to save, then polls the save system's private saving flag and an exclusive
 * open of the file for up to 3s before letting the quit through. RequestSave and Unsubscribe give
 * other code the same save kick with a completion callback instead of polling.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Dart.Runtime
{
    /// <summary>
    /// Save protection. Never writes the save contents itself; it guards the
    /// game's own save on quit and keeps boot-time backups.
    ///
    ///   • Quit handler on Application.wantsToQuit: kick the game's own save,
    ///     then wait (bounded to 3s) until the save pipeline is quiescent —
    ///     the save system's "saving" flag clear and the file unlocked —
    ///     before letting the quit proceed. Always returns true.
    ///   • RequestSave(): kicks the game's own saver and subscribes a
    ///     callback to its saved event; returns false if no save was kicked.
    ///   • Boot backup: keeps the newest SaveData snapshots.
    /// </summary>
    internal static class DartSaveGuard
    {
        /// <summary>
        /// Upper bound for the polling loop; the quit proceeds once it runs out.
        /// </summary>
        private const int QuitWaitMaxMs = 3000;   // budget for wantsToQuit wait-before-exit
        private const int BackupKeep = 6;          // newest N SaveData.bak kept (pruned oldest-first)
        /// <summary>
        /// Saves under 1024 bytes are not backed up, so a reset file never pushes real snapshots
        /// out of the kept set.
        /// </summary>
        private const long BackupMinBytes = 1024;  // refuse to back up tiny saves

        public static string SavePath
        {
            get
            {
                // Built from persistentDataPath with underscores removed. Any exception gives
                // null, and the quit handler and the backup then skip their work.
                try { return Path.Combine(Application.persistentDataPath.Replace("_", ""), "SaveData"); }
                catch { return null; }
            }
        }

        private static bool s_installed;
        public static void Install(GameObject host)
        {
            // The flag is set before AddComponent, so a failed install is not tried again.
            if (s_installed) return;
            s_installed = true;
            try { host.AddComponent<Host>(); }
            catch (Exception e) { Debug.LogWarning("[DartSaveGuard] install failed: " + e.Message); }
        }

        /// <summary>Unity quit funnel. Kick a save, then wait (bounded) until
        /// the save pipeline is quiescent before returning true. Returns true
        /// on every path, including the bounded-out one.</summary>
        private static bool OnWantsToQuit()
        {
            try
            {
                string path = SavePath;
                if (string.IsNullOrEmpty(path)) return true;   // no save path known -> don't add risk
                // Kick the game's own save, unless one is already in flight.
                try
                {
                    GameManager gm = GameManager.Instance;
                    SaveManager mgr = gm != null ? gm.SaveManager : null;
                    // Skips the kick while a save is already running. ClosedCorrectly is set
                    // before Save so that the written data carries it.
                    if (mgr != null && mgr.Data != null && !SaveInFlight()) { mgr.Data.ClosedCorrectly = true; mgr.Save(); }
                }
                catch (Exception e) { Debug.LogWarning("[DartSaveGuard] Save() in wantsToQuit threw: " + e.Message); }

                // Poll until the save system is idle and SaveData is unlocked,
                // bounded by QuitWaitMaxMs.
                var sw = Stopwatch.StartNew();
                bool sawWrite = false;
                bool wrote = false;
                while (sw.ElapsedMilliseconds < QuitWaitMaxMs)
                {
                    bool busy = SaveInFlight();
                    bool locked = IsLocked(path);
                    if (locked) sawWrite = true;
                    // Trace: after the kick, the file is seen locked, which sets sawWrite; once it
                    // unlocks, the length is checked. If no lock was ever seen, an unlocked file
                    // alone is not enough while the flag is busy, and the loop waits for the flag
                    // to clear or for a lock to appear.
                    if (!locked && (sawWrite || !busy))
                    {
                        // While the save is still busy, only accept "done"
                        // if the file actually has content; otherwise keep
                        // waiting up to the bound.
                        long len = 0;
                        try { len = new FileInfo(path).Length; } catch { }
                        // Breaks when the file has bytes or the system is idle. wrote only records
                        // a non-empty file, so an empty file with an idle system logs "NOT
                        // confirmed".
                        if (len > 0 || !busy) { wrote = len > 0; break; }
                    }
                    // The wait runs on the thread that raised wantsToQuit and sleeps 10ms between
                    // checks.
                    Thread.Sleep(10);
                }
                Debug.Log("[DartSaveGuard] wantsToQuit: save "
                    + (wrote ? "written" : "NOT confirmed") + " after " + sw.ElapsedMilliseconds
                    + " ms (sawWrite=" + sawWrite + ")");
            }
            catch (Exception e) { Debug.LogWarning("[DartSaveGuard] wantsToQuit guard: " + e.Message); }
            // backstop: ALWAYS true, no matter what
            return true;
        }

        /// <summary>True if the game's save system reports a save in flight.
        /// Read-only reflection on its private "saving" flag; resolved lazily
        /// so a missing field just yields "idle".</summary>
        private static FieldInfo s_savingField;
        private static bool SaveInFlight()
        {
            try
            {
                var c = StellarManager.Instance;
                if (c == null) return false;
                var platform = c.PlatformSystem;
                if (platform == null) return false;
                var save = platform.SaveSystem;
                if (save == null) return false;
                // The cached FieldInfo is looked up again whenever the save system's runtime type
                // differs from the one it was found on. A missing field leaves it null and the
                // result false.
                if (s_savingField == null || s_savingField.DeclaringType != save.GetType())
                    s_savingField = save.GetType().GetField("saving", BindingFlags.NonPublic | BindingFlags.Instance);
                return s_savingField != null && (bool)s_savingField.GetValue(save);
            }
            catch { return false; }
        }

        /// <summary>True if anything still holds SaveData locked.</summary>
        private static bool IsLocked(string path)
        {
            try
            {
                // A missing file counts as unlocked.
                if (!File.Exists(path)) return false;
                // FileShare.None makes the open throw an IOException while another handle holds
                // the file, which is read as locked. Other exceptions, such as access denied,
                // count as unlocked.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;   // opened exclusively -> not locked
            }
            catch (IOException) { return true; }
            catch { return false; }
        }

        // ===============================================================
        // Boot backup. Keep the last N SaveData snapshots so a corrupt /
        // zero-byte / lost save is recoverable.
        // <Root>/savebackups/SaveData-<timestamp>.bak; prune oldest beyond N.
        // ===============================================================
        public static string BackupDir
        {
            // Null on any exception, which makes BackupOnBoot return early.
            get { try { return Path.Combine(DartPaths.Root, "savebackups"); } catch { return null; } }
        }

        private static void BackupOnBoot()
        {
            string src = SavePath;
            string dir = BackupDir;
            // Nothing is backed up when a path is unknown or no save exists yet. A failed read
            // throws out to Host.Start, which logs it.
            if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(dir) || !File.Exists(src)) return;
            byte[] bytes = File.ReadAllBytes(src);
            // Skip "looks empty" saves so an empty/reset SaveData is never
            // snapshotted as if it were a recovery point.
            if (bytes.Length < BackupMinBytes)
            {
                Debug.LogWarning("[DartSaveGuard] SaveData is only " + bytes.Length + " bytes at boot - NOT backing it up (looks empty/reset). Backups in " + dir);
                return;
            }
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Skip if the newest backup is already an identical snapshot, so a
            // restart without in-game progress doesn't churn copies.
            var existing = ListBackups(dir);
            if (existing.Count > 0)
            {
                try
                {
                    byte[] newest = File.ReadAllBytes(existing[0].FullName);
                    // Only the newest backup is compared, so a save identical to an older snapshot
                    // still gets a new copy.
                    if (newest.Length == bytes.Length && SameBytes(newest, bytes)) return;
                }
                catch { }
            }
            // The fixed-width yyyyMMdd-HHmmss stamp is what makes the names in ListBackups sort by
            // time.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string name = "SaveData-" + stamp + ".bak";
            File.WriteAllBytes(Path.Combine(dir, name), bytes);
            // prune: keep newest CAP among ALL backups, PLUS always keep the
            // largest snapshot.
            existing = ListBackups(dir);
            // Example: 8 backups, newest first, with the largest at index 7. Indices 6 and 7 are
            // beyond the cap, 7 is kept as the largest, 6 is deleted, and 7 files remain.
            if (existing.Count > BackupKeep)
            {
                FileInfo largest = null;
                // On a tie the newer file stays, since only a strictly larger length replaces it.
                foreach (var f in existing) { if (largest == null || f.Length > largest.Length) largest = f; }
                for (int i = BackupKeep; i < existing.Count; i++)
                {
                    if (existing[i].FullName == (largest != null ? largest.FullName : null)) continue;
                    try { File.Delete(existing[i].FullName); } catch { }
                }
            }
            Debug.Log("[DartSaveGuard] SaveData backed up (" + bytes.Length + " bytes) -> " + Path.Combine(dir, name));
        }

        private static List<FileInfo> ListBackups(string dir)
        {
            var l = new List<FileInfo>();
            // A missing or unreadable folder gives an empty list.
            try { foreach (string p in Directory.GetFiles(dir, "SaveData-*.bak")) l.Add(new FileInfo(p)); } catch { }
            l.Sort(delegate (FileInfo a, FileInfo b) { return string.CompareOrdinal(b.Name, a.Name); }); // newest first (timestamped names sort lexically)
            return l;
        }

        internal static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            // The length check is repeated so the helper stands on its own.
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>Kick the game's own saver and subscribe a callback to
        /// StellarPlatformEvents.SaveDataSaved, so a caller can defer an exit
        /// until the write is done. Returns true only if a save was kicked;
        /// returns false when there is no save manager or Save() threw, in
        /// which case no notification will come.</summary>
        public static bool RequestSave(StellarPlatformEvents.OnSaveDataSaved onSaved)
        {
            var gm = GameManager.Instance;
            var mgr = gm != null ? gm.SaveManager : null;
            // Returns before subscribing, so no handler is left attached when nothing will be
            // saved.
            if (mgr == null || mgr.Data == null) return false;  // nothing coming -> caller exits NOW, no wait
            // Subscribed before Save, so a save that completes inside the Save call still reaches
            // the callback.
            if (onSaved != null) StellarPlatformEvents.SaveDataSaved += onSaved;
            try
            {
                mgr.Data.ClosedCorrectly = true;
                mgr.Save();
                Debug.Log("[DartSaveGuard] save requested before DART-initiated quit");
                // The handler stays attached after it fires; callers remove it with Unsubscribe.
                return true;   // save kicked -> caller must wait for the notification
            }
            catch (Exception e)
            {
                if (onSaved != null) StellarPlatformEvents.SaveDataSaved -= onSaved;  // undo the subscribe
                Debug.LogWarning("[DartSaveGuard] Save() threw: " + e.Message);
                return false;                 // nothing kicked -> caller must NOT wait
            }
        }

        /// <summary>Detach the confirm callback. Removing a handler that was
        /// never added is a no-op.</summary>
        public static void Unsubscribe(StellarPlatformEvents.OnSaveDataSaved onSaved)
        {
            if (onSaved != null) StellarPlatformEvents.SaveDataSaved -= onSaved;
        }

        /// <summary>
        /// Carries the Start-time work: first the backup, then the delayed quit hook.
        /// </summary>
        internal sealed class Host : MonoBehaviour
        {
            private void Start()
            {
                // Snapshot current SaveData before anything reads or writes it.
                try { DartSaveGuard.BackupOnBoot(); }
                catch (Exception e) { Debug.LogWarning("[DartSaveGuard] backup failed: " + e.Message); }
                try { StartCoroutine(SubscribeLate()); }
                catch (Exception e) { Debug.LogWarning("[DartSaveGuard] subscribe failed: " + e.Message); }
            }

            private IEnumerator SubscribeLate()
            {
                yield return null;
                yield return null;   // let StellarManager / SaveManager spawn first
                try
                {
                    // Quit handler: kick a save then hold the quit until the
                    // save pipeline is quiescent (bounded).
                    Application.wantsToQuit -= OnWantsToQuit;
                    Application.wantsToQuit += OnWantsToQuit;
                    Debug.Log("[DartSaveGuard] wantsToQuit guard installed (save path: " + (SavePath ?? "?") + ")");
                }
                catch (Exception e) { Debug.LogWarning("[DartSaveGuard] wantsToQuit hook failed: " + e.Message); }
            }
        }
    }
}
