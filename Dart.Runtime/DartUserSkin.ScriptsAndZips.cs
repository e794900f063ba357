/*
 * Manages a player's skin folders by writing PowerShell helper scripts into the temp folder and
 * running them as hidden processes that unzip, zip, convert, download and bundle files. Every Run*
 * method builds its argument string with QuoteArg and waits a bounded time. It then judges success
 * by a zero exit code, by an expected output file existing, or by both, and it reports failure
 * text through an out parameter instead of throwing. The public entry points check their input,
 * stage a helper with EnsureScript, then hand the slow work to a background thread and return a
 * status line at once. Both importers refuse to start while IsConverting is set, and they publish
 * their outcome through _convertResult and then _convertDone. The rig-template path stages a body
 * mesh, builds a rig file and README in a temp folder, and has a worker bundle that folder and
 * then remove it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Dart.Runtime
{
    internal sealed partial class DartUserSkin
    {
        // Copy the first tex_*.rgba file found in the folder to tex.bin so an RGBA
        // painting can be imported without any external converter.
        private static void EnsureTexBinFromRgba(string folder, string texBin)
        {
            try
            {
                string[] files = null;
                // An unreadable or missing folder leaves files null, and the method then returns
                // without creating tex.bin.
                try { files = Directory.GetFiles(folder); } catch { }
                if (files == null) return;
                string src = null;
                // Only the first match in the order Directory.GetFiles returns is used. The prefix
                // and suffix tests ignore case, so TEX_front.RGBA qualifies as well as tex_a.rgba.
                for (int i = 0; i < files.Length; i++)
                {
                    string lf = Path.GetFileName(files[i]);
                    if (string.IsNullOrEmpty(lf)) continue;
                    if (lf.StartsWith("tex_", StringComparison.OrdinalIgnoreCase) &&
                        lf.EndsWith(".rgba", StringComparison.OrdinalIgnoreCase)) { src = files[i]; break; }
                }
                if (src == null) return;
                // The whole file is read into memory and written unchanged. FileMode.Create
                // truncates any existing tex.bin, so an earlier texture is replaced rather than
                // appended to.
                byte[] bytes = File.ReadAllBytes(src);
                using (FileStream fs = new FileStream(texBin, FileMode.Create, FileAccess.Write))
                    fs.Write(bytes, 0, bytes.Length);
                Debug.Log("[DART.UserSkin] synthesized tex.bin from " + Path.GetFileName(src) +
                          " (" + bytes.Length + " bytes)");
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and never thrown, so a caller has to check for
                // tex.bin itself.
                Debug.LogWarning("[DART.UserSkin] EnsureTexBinFromRgba: " + ex.Message);
            }
        }

        // Quote one command-line argument so quotes and trailing backslashes survive parsing.
        private static string QuoteArg(string s)
        {
            // A null argument becomes an empty quoted pair, so the helper still sees a value for
            // the parameter.
            if (s == null) s = "";
            StringBuilder sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            // Backslashes are counted rather than copied, because under the usual Windows
            // command-line parsing rules their meaning depends on whether a quote follows them.
            int slashes = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\') { slashes++; continue; }
                // Before a literal quote the pending backslashes are doubled and one more is added
                // to escape the quote. So a"b becomes a\"b, and a\"b with one backslash becomes
                // a\\\"b. Backslashes anywhere else are copied as they were.
                if (c == '"') sb.Append('\\', slashes * 2 + 1);
                else sb.Append('\\', slashes);
                slashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled because the closing quote follows them. For C:\dir\
            // the result is "C:\dir\\", which the parser reads back as C:\dir\.
            sb.Append('\\', slashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        // -- PNG -> .bin conversion ------------------------------------------

        private static bool RunPng2Bin(string scriptPath, string inputPng, string outBin, out string err)
        {
            // Converts a PNG through the given helper with a 30-second limit. Success is judged
            // only by outBin existing after the helper exits; the helper's exit code is not read.
            err = null;
            Process p = null;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                // -NoProfile and -ExecutionPolicy Bypass run the script without the user's
                // PowerShell profile and apart from the local script execution policy. Every path
                // goes through QuoteArg so that spaces and quotes stay inside one argument.
                psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArg(scriptPath) +
                                " -InputPng " + QuoteArg(inputPng) + " -OutBin " + QuoteArg(outBin);
                // With UseShellExecute off and CreateNoWindow on, the helper runs hidden. Its
                // output is not redirected, so nothing is read back from it.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                p = Process.Start(psi);
                if (p == null) { err = "Process.Start returned null"; return false; }

                if (!p.WaitForExit(30000))
                {
                    // On timeout the process is stopped through a parameterless Kill found by
                    // reflection. Any failure there is swallowed, and the call still reports timed
                    // out.
                    try { var k = p.GetType().GetMethod("Kill", Type.EmptyTypes); if (k != null) k.Invoke(p, null); } catch { }
                    err = "timed out";
                    return false;
                }
                return File.Exists(outBin);
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
            finally
            {
                // Dispose runs on every path, including timeout and exceptions, and releases the
                // process handle without waiting any longer.
                try { if (p != null) p.Dispose(); } catch { }
            }
        }

        // Launch-time migration: when *.zip.imported files sit in the skins folder,
        // run the migrate helper on them in the background.
        public void MigrateImportedZips()
        {
            try {
            // Nothing happens, not even a log line, when the skins root is unset or missing or
            // holds no *.zip.imported file.
            if (string.IsNullOrEmpty(SkinsRoot) || !Directory.Exists(SkinsRoot)) return;
            string[] hits;
            try { hits = Directory.GetFiles(SkinsRoot, "*.zip.imported"); } catch { return; }
            if (hits == null || hits.Length == 0) return;

            // The helper is staged only after at least one match is found, so a normal launch
            // writes no script.
            string script = EnsureScript("dart_migrate_zips.ps1", MigrateScriptText);
            if (string.IsNullOrEmpty(script)) return;
            // SkinsRoot and the script path are copied into locals, so the worker uses the values
            // from call time.
            string root = SkinsRoot, sc = script;
            Thread th = new Thread(() =>
            {
                Process p = null;
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = "powershell.exe";
                    psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArg(sc) +
                                    " -SkinsRoot " + QuoteArg(root);
                    psi.UseShellExecute = false; psi.CreateNoWindow = true;
                    p = Process.Start(psi);
                    // The worker waits up to 20 seconds and reports no result. Any error inside it
                    // is swallowed, and the outer catch covers only the setup done on this thread.
                    if (p != null) p.WaitForExit(20000);
                }
                catch { }
                finally { try { if (p != null) p.Dispose(); } catch { } }
            });
            // IsBackground lets the application exit without waiting for this thread.
            th.IsBackground = true;
            th.Name = "DART.skin.migratezip";
            th.Start();
            }
            catch (Exception ex) { Debug.LogWarning("[DART.UserSkin] migrate imported zips: " + ex.Message); }
        }

        // -- drop-a-file importers ---------------------------------------------

        // Run the bundle helper that packs the rig extras folder into the template zip;
        // an optional url is passed through to the helper.
        private static bool RunBundleTemplate(string scriptPath, string extrasDir, string outZip, string url, out string err)
        {
            // Success means the helper finished within two minutes and outZip exists; the exit
            // code is not read.
            err = null;
            Process p = null;
            try
            {
                string a = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArg(scriptPath) +
                           " -ExtrasDir " + QuoteArg(extrasDir) + " -OutZip " + QuoteArg(outZip);
                // The -Url switch is added only for a non-empty url, so the helper sees it as
                // absent rather than empty.
                if (!string.IsNullOrEmpty(url)) a += " -Url " + QuoteArg(url);
                p = Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Arguments = a, UseShellExecute = false, CreateNoWindow = true });
                if (p == null) { err = "Process.Start null"; return false; }
                if (!p.WaitForExit(120000)) { try { var k = p.GetType().GetMethod("Kill", Type.EmptyTypes); if (k != null) k.Invoke(p, null); p.WaitForExit(5000); } catch { } err = "timeout"; return false; }
                return File.Exists(outZip);
            }
            catch (Exception ex) { err = ex.Message; return false; }
            finally { try { if (p != null) p.Dispose(); } catch { } }
        }

        // Write a helper .ps1 into %TEMP% and return its path (null on failure).
        private static string EnsureScript(string fileName, string text)
        {
            try
            {
                // The helper is rewritten at a fixed name in the temp folder on every call, so the
                // text passed in always replaces whatever an earlier run left there. The path is
                // returned only if WriteAllTextSafe did not throw.
                string dir = Path.GetTempPath();
                string script = Path.Combine(dir, fileName);
                WriteAllTextSafe(script, text);
                return script;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DART.UserSkin] EnsureScript(" + fileName + "): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Maps a file name to a folder id by replacing every character other than ASCII letters,
        /// digits, _ and - with _, so My Skin! becomes My_Skin_. Leading _ are trimmed, since
        /// Refresh skips folders starting with _, so [vE] Blue Frog becomes vE__Blue_Frog. Null or
        /// empty input, or input that trims to nothing, yields skin.
        /// </summary>
        private static string SanitizeZipId(string name)
        {
            if (string.IsNullOrEmpty(name)) return "skin";
            StringBuilder sb = new StringBuilder(name.Length);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                          (c >= '0' && c <= '9') || c == '_' || c == '-';
                sb.Append(ok ? c : '_');
            }
            string s = sb.ToString().TrimStart('_');
            return s.Length > 0 ? s : "skin";
        }

        /// <summary>
        /// Unzips one archive into destDir through the helper, allowing 60 seconds. Unlike the
        /// converters, success here is decided by a zero exit code, not by checking for files in
        /// destDir.
        /// </summary>
        private static bool RunUnzipProcess(string scriptPath, string zipPath, string destDir, out string err)
        {
            err = null;
            Process p = null;
            try
            {
                string args = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArg(scriptPath) +
                              " -ZipPath " + QuoteArg(zipPath) + " -DestDir " + QuoteArg(destDir);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                p = Process.Start(psi);
                if (p == null) { err = "Process.Start returned null"; return false; }
                if (!p.WaitForExit(60000))
                {
                    try { var k = p.GetType().GetMethod("Kill", Type.EmptyTypes); if (k != null) k.Invoke(p, null); } catch { }
                    err = "timed out";
                    return false;
                }
                int code = -1;
                // ExitCode stays -1 if it cannot be read, and that case is reported as unzip exit
                // -1.
                try { code = p.ExitCode; } catch { }
                if (code != 0) { err = "unzip exit " + code; return false; }
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
            finally
            {
                try { if (p != null) p.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Zips a folder through the helper with a 60-second limit. It requires both a zero exit
        /// code and an existing outZip, the strictest check of the Run* methods here.
        /// </summary>
        private static bool RunZipFolder(string scriptPath, string folderPath, string outZip, out string err)
        {
            err = null;
            Process p = null;
            try
            {
                string args = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArg(scriptPath) +
                              " -FolderPath " + QuoteArg(folderPath) + " -OutZip " + QuoteArg(outZip);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                p = Process.Start(psi);
                if (p == null) { err = "Process.Start returned null"; return false; }
                if (!p.WaitForExit(60000))
                {
                    try { var k = p.GetType().GetMethod("Kill", Type.EmptyTypes); if (k != null) k.Invoke(p, null); } catch { }
                    err = "timed out";
                    return false;
                }
                int code = -1;
                try { code = p.ExitCode; } catch { }
                if (code != 0) { err = "zip exit " + code; return false; }
                return File.Exists(outZip);
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
            finally
            {
                try { if (p != null) p.Dispose(); } catch { }
            }
        }

        /// <summary>Import one skin .zip into a new, uniquely named folder under the skins
        /// root; the unzip runs in the background and reports through the convert state.</summary>
        public string ImportSkinZip(string zipPath)
        {
            // Both importers share the convert-state fields, so a second job is refused while
            // IsConverting is set instead of the two mixing their results.
            if (IsConverting) return "Already busy — wait for the current job to finish.";
            if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath)) return "Zip not found.";
            if (string.IsNullOrEmpty(SkinsRoot)) return "Skins folder not ready yet — try again next launch.";
            string script = EnsureScript("dart_unzip_skin.ps1", UnzipScriptText);
            if (string.IsNullOrEmpty(script)) return "Could not stage the unzip helper.";
            // The id comes from the zip's name through SanitizeZipId, so Cool Skin.zip targets the
            // folder Cool_Skin.
            string baseId = SanitizeZipId(Path.GetFileNameWithoutExtension(zipPath));
            string dest = Path.Combine(SkinsRoot, baseId);
            int n = 1;
            // Existing folders are never overwritten. If Cool_Skin exists, the next tries are
            // Cool_Skin_2, Cool_Skin_3 and so on, and the import gives up once Cool_Skin_2 through
            // Cool_Skin_999 are all taken.
            while (Directory.Exists(dest))
            {
                n++;
                dest = Path.Combine(SkinsRoot, baseId + "_" + n);
                if (n > 999) return "Too many duplicates — rename the zip.";
            }
            // The convert state is fully reset before IsConverting is raised, so a job seen as
            // running never carries a leftover result. The folder count taken here is the count
            // before the import.
            _convertBeforeCount = CountSkinFolders();
            _convertPngCount = 1;
            _convertStartTime = Time.realtimeSinceStartup;
            _convertResult = null;
            _convertDone = false;
            IsConverting = true;
            LastConvertMessage = "Importing '" + Path.GetFileName(zipPath) + "'…";
            string zp = zipPath, dst = dest, sc = script;
            Thread th = new Thread(() =>
            {
                string result = null;
                try
                {
                    string err;
                    if (!RunUnzipProcess(sc, zp, dst, out err)) result = "Import failed: " + err;
                }
                catch (Exception ex) { result = "import: " + ex.Message; }
                finally
                {
                    // The finally block sets the result string before _convertDone, so every
                    // outcome, including an exception, ends with both a message and the done flag.
                    // On success the message names the folder actually used, such as Cool_Skin_2.
                    _convertResult = result ?? "Imported '" + Path.GetFileName(dst) + "'.";
                    _convertDone = true;
                }
            });
            th.IsBackground = true;
            th.Name = "DART.skin.import";
            th.Start();
            // The returned text is only the starting message; the outcome arrives later through
            // _convertResult.
            return LastConvertMessage;
        }

        /// <summary>Unzip every *.zip dropped into the skins root that has no folder yet;
        /// returns how many were queued.</summary>
        public int ImportDroppedZips()
        {
            // Returns 0 and queues nothing while another import is running or when the skins root
            // is unset or missing.
            if (IsConverting) return 0;
            if (string.IsNullOrEmpty(SkinsRoot) || !Directory.Exists(SkinsRoot)) return 0;
            string[] hits;
            try { hits = Directory.GetFiles(SkinsRoot, "*.zip"); } catch { return 0; }
            if (hits == null || hits.Length == 0) return 0;

            List<string> zips = new List<string>();
            List<string> dests = new List<string>();
            for (int i = 0; i < hits.Length; i++)
            {
                string z = hits[i];
                // The EndsWith test keeps only names that truly end in .zip, because a
                // three-letter extension pattern such as *.zip can also match longer extensions
                // like .zipx.
                if (string.IsNullOrEmpty(z) || !z.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                string id = SanitizeZipId(Path.GetFileNameWithoutExtension(z));
                string dest = Path.Combine(SkinsRoot, id);
                // A zip is skipped when its sanitized folder already exists, so a zip imported
                // before, or exported from a folder that is still present, is not unpacked again.
                // Unlike ImportSkinZip, no numbered folder is tried.
                if (Directory.Exists(dest)) continue;
                zips.Add(z);
                dests.Add(dest);
            }
            if (zips.Count == 0) return 0;

            // The helper is staged only once something needs unzipping, and the convert state is
            // reset as in ImportSkinZip before IsConverting is raised.
            string script = EnsureScript("dart_unzip_skin.ps1", UnzipScriptText);
            if (string.IsNullOrEmpty(script)) return 0;
            _convertBeforeCount = CountSkinFolders();
            _convertPngCount = 1;
            _convertStartTime = Time.realtimeSinceStartup;
            _convertResult = null;
            _convertDone = false;
            IsConverting = true;
            LastConvertMessage = "Importing " + zips.Count + " dropped .zip(s)…";
            string sc = script;
            string[] zArr = zips.ToArray();
            string[] dArr = dests.ToArray();
            Thread th = new Thread(() =>
            {
                int ok = 0;
                string firstErr = null;
                try
                {
                    // Zips are unpacked one after another. A failure in one does not stop the
                    // rest, and only the first error text is kept.
                    for (int i = 0; i < zArr.Length; i++)
                    {
                        try
                        {
                            string err;
                            if (RunUnzipProcess(sc, zArr[i], dArr[i], out err)) ok++;
                            else if (firstErr == null) firstErr = err;
                        }
                        catch (Exception ex) { if (firstErr == null) firstErr = ex.Message; }
                    }
                }
                finally
                {
                    // Any success decides the message: if two of three zips unpack, the result is
                    // Imported 2 dropped .zip(s). and the failure is not mentioned. Only when none
                    // succeed is the first error shown.
                    _convertResult = ok > 0
                        ? "Imported " + ok + " dropped .zip(s)."
                        : "No .zip imported" + (firstErr != null ? " (" + firstErr + ")" : "") + ".";
                    _convertDone = true;
                }
            });
            th.IsBackground = true;
            th.Name = "DART.skin.dropzip";
            th.Start();
            // The count is the number of zips queued, not the number that will succeed.
            return zips.Count;
        }

        /// <summary>Export: zip one local skin folder to &lt;skins root&gt;/&lt;id&gt;.zip in the
        /// background so it can be shared.</summary>
        public string ExportSkinZip(string id)
        {
            // FindById returning null for an unknown id is reported to the caller without touching
            // the disk.
            DartUserSkin.Skin sk = FindById(id);
            if (sk == null || string.IsNullOrEmpty(sk.Folder)) return "Skin not found.";
            if (string.IsNullOrEmpty(SkinsRoot)) return "Skins folder not ready.";
            string script = EnsureScript("dart_zip_skin.ps1", ZipScriptText);
            if (string.IsNullOrEmpty(script)) return "Could not stage the zip helper.";
            string folder = sk.Folder;
            // The archive lands in the skins root as <id>.zip. When the id passes SanitizeZipId
            // unchanged, ImportDroppedZips later finds the matching folder and leaves this zip
            // alone.
            string outZip = Path.Combine(SkinsRoot, sk.Id + ".zip");
            // Export neither uses nor checks the convert state, so it can run while an import is
            // in progress; its outcome goes only to the log.
            Thread th = new Thread(() =>
            {
                try
                {
                    string err;
                    if (RunZipFolder(script, folder, outZip, out err))
                        Debug.Log("[DART.UserSkin] exported '" + outZip + "'");
                    else
                        Debug.LogWarning("[DART.UserSkin] export zip failed: " + err);
                }
                catch (Exception ex) { Debug.LogWarning("[DART.UserSkin] export zip: " + ex.Message); }
            });
            th.IsBackground = true;
            th.Name = "DART.skin.export";
            th.Start();
            // The message is returned before the zip exists.
            return "Exporting '" + sk.Id + ".zip'…";
        }

        // -- model -> .bin conversion ----------------------------------------

        private static bool RunModel2Bin(string scriptPath, string modelPath, string outDir, string headHint, out string err)
        {
            // Converts a model into outDir through the helper within 60 seconds. Success requires
            // tex.bin in outDir, so a model that yields no texture fails even if the helper exits
            // normally.
            err = null;
            Process p = null;
            try
            {
                string args = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArg(scriptPath) +
                              " -InputModel " + QuoteArg(modelPath) + " -OutDir " + QuoteArg(outDir);
                // The head hint is passed only when one is given.
                if (!string.IsNullOrEmpty(headHint)) args += " -HeadHint " + QuoteArg(headHint);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                p = Process.Start(psi);
                if (p == null) { err = "Process.Start returned null"; return false; }

                if (!p.WaitForExit(60000))
                {
                    try { var k = p.GetType().GetMethod("Kill", Type.EmptyTypes); if (k != null) k.Invoke(p, null); } catch { }
                    err = "timed out";
                    return false;
                }
                if (!File.Exists(Path.Combine(outDir, "tex.bin"))) { err = "no texture extracted (see last_convert.log)"; return false; }
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
            finally
            {
                try { if (p != null) p.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Converts a model's mesh into outDir and passes the body vertex count as a plain integer,
        /// which needs no quoting. The helper gets two minutes, and success means model.txt exists
        /// in outDir.
        /// </summary>
        private static bool RunModel2Mesh(string scriptPath, string modelPath, string outDir, int bodyVertCount, out string err)
        {
            err = null;
            Process p = null;
            try
            {
                string args = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArg(scriptPath) +
                              " -InputModel " + QuoteArg(modelPath) + " -OutDir " + QuoteArg(outDir) +
                              " -BodyVertCount " + bodyVertCount;

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                p = Process.Start(psi);
                if (p == null) { err = "Process.Start returned null"; return false; }

                if (!p.WaitForExit(120000))
                {
                    try { var k = p.GetType().GetMethod("Kill", Type.EmptyTypes); if (k != null) k.Invoke(p, null); } catch { }
                    err = "timed out";
                    return false;
                }
                return File.Exists(Path.Combine(outDir, "model.txt"));
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
            finally
            {
                try { if (p != null) p.Dispose(); } catch { }
            }
        }

        // model -> char.txt conversion (custom-armature import in one click)
        private static bool RunModel2Char(string scriptPath, string modelPath, string outDir, out string err)
        {
            // This conversion gets the longest limit, three minutes, and succeeds only if char.txt
            // appears in outDir; the exit code is not read.
            err = null;
            Process p = null;
            try
            {
                string args = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArg(scriptPath) +
                              " -InputModel " + QuoteArg(modelPath) + " -OutDir " + QuoteArg(outDir);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                psi.Arguments = args;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                p = Process.Start(psi);
                if (p == null) { err = "Process.Start returned null"; return false; }
                if (!p.WaitForExit(180000))
                {
                    try { var k = p.GetType().GetMethod("Kill", Type.EmptyTypes); if (k != null) k.Invoke(p, null); } catch { }
                    err = "timed out";
                    return false;
                }
                return File.Exists(Path.Combine(outDir, "char.txt"));
            }
            catch (Exception ex) { err = ex.Message; return false; }
            finally { try { if (p != null) p.Dispose(); } catch { } }
        }

        // -- helpers ----------------------------------------------------------

        private static string Slugify(string s)
        {
            // Null or empty input yields an empty string here, unlike SanitizeZipId, which falls
            // back to skin.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Letters and digits are kept, space, - and _ become _, and every other character
                // is dropped. So -Red Fox! builds _Red_Fox and becomes Red_Fox after the trim, and
                // a name with no kept characters yields an empty string.
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
                else if (c == ' ' || c == '-' || c == '_') sb.Append('_');
            }
            return sb.ToString().Trim('_');
        }

        private static string SanitizeMetaValue(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Carriage returns and line feeds become spaces so the result always fits on one line;
            // the outer whitespace is then trimmed.
            return s.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Counts the direct subfolders of the skins root, leaving out one named inbox in any
        /// letter case. A missing root or any error gives 0, so a failed count cannot be told apart
        /// from an empty root.
        /// </summary>
        private int CountSkinFolders()
        {
            try
            {
                if (!Directory.Exists(SkinsRoot)) return 0;
                int n = 0;
                foreach (string d in Directory.GetDirectories(SkinsRoot))
                {
                    string name = Path.GetFileName(d);
                    if (string.Equals(name, "inbox", StringComparison.OrdinalIgnoreCase)) continue;
                    n++;
                }
                return n;
            }
            catch { return 0; }
        }

        // -- rig template -------------------------------------------------------

        // Download the template zip in the background through the download helper;
        // without an output path it goes to the user's Downloads folder (or %TEMP%).
        public string DownloadTemplateZip(string url, string outZipPath)
        {
            try
            {
                // An empty url is rejected before anything is staged.
                if (string.IsNullOrEmpty(url)) return "template error: no url";
                string dest = outZipPath;
                if (string.IsNullOrEmpty(dest))
                {
                    string home = null;
                    // Downloads under USERPROFILE is used only if it already exists; otherwise the
                    // file goes to the temp folder, named template.zip in either case.
                    try { string up = Environment.GetEnvironmentVariable("USERPROFILE"); if (!string.IsNullOrEmpty(up)) home = Path.Combine(up, "Downloads"); } catch { }
                    if (string.IsNullOrEmpty(home) || !Directory.Exists(home)) { home = Path.GetTempPath(); }
                    dest = Path.Combine(home, "template.zip");
                }
                string sc = EnsureScript("dart_dl_template.ps1", DirectDlScriptText);
                if (string.IsNullOrEmpty(sc)) return "could not stage the download helper";
                string sc2 = sc, dz = dest, uu = url;
                Thread th = new Thread(() =>
                {
                    // The worker only logs. The player sees the returned message, which appears
                    // before the download finishes and does not say whether it worked.
                    try { string e; RunDirectDl(sc2, uu, dz, out e); if (!string.IsNullOrEmpty(e)) Debug.LogWarning("[DART.UserSkin] dltpl: " + e); }
                    catch (Exception ex) { Debug.LogWarning("[DART.UserSkin] dltpl: " + ex.Message); }
                });
                th.IsBackground = true;
                th.Name = "DART.template.dl";
                th.Start();
                return "Downloading template → " + dest;
            }
            catch (Exception ex) { return "template error: " + ex.Message; }
        }

        // Synchronous direct download (returns true when the zip landed on disk).
        private static bool RunDirectDl(string scriptPath, string url, string outZip, out string err)
        {
            // Success means the helper finished within three minutes and outZip exists afterwards;
            // the exit code is not read.
            err = null;
            System.Diagnostics.Process p = null;
            try
            {
                string args = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArg(scriptPath) + " -Url " + QuoteArg(url) + " -OutZip " + QuoteArg(outZip);
                p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                if (p == null) { err = "Process.Start null"; return false; }
                if (!p.WaitForExit(180000)) { try { var k = p.GetType().GetMethod("Kill", Type.EmptyTypes); if (k != null) k.Invoke(p, null); } catch { } err = "timeout"; return false; }
                return System.IO.File.Exists(outZip);
            }
            catch (Exception ex) { err = ex.Message; return false; }
            finally { try { if (p != null) p.Dispose(); } catch { } }
        }


        // Build the rig extras (<char>_Rig.glb + README) in a temp folder and bundle them
        // into <char>.zip in the background; returns a status line for the player.
        public string DropRigTemplate(string installerDir, string charToken, string botZipUrl, string outZipPath)
        {
            // Every failure ends as a returned status line; nothing is thrown to the caller.
            try
            {
                // Make sure the character's body .meshbin is staged first.
                EnsureCharBodyMeshbin(charToken);
                // The staging result above is ignored, so the rig build below runs whether or not
                // the mesh arrived. That call runs on the caller's thread and can wait up to a
                // minute for its download.
                try
                {
                    // Stage the rig extras into a clean %TEMP% folder.
                    string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dart_rigextras_" + charToken);
                    // A folder left by an earlier run for the same character is removed first, so
                    // only this run's files are bundled.
                    try { if (System.IO.Directory.Exists(tmp)) { string md; TryDeleteFolderHard(tmp, out md); } } catch { } // clear a previous run
                    try { System.IO.Directory.CreateDirectory(tmp); } catch { }
                    // The rig file follows the charToken_Rig.glb pattern that the README tells the
                    // player to import.
                    string glbTmp = System.IO.Path.Combine(tmp, charToken + "_Rig.glb");
                    string rigRes = DartRigTemplate.BuildFrogmanGlb(installerDir, charToken, glbTmp);
                    // The rig counts as built only if the builder returned a non-null result that
                    // does not start with error in any letter case, and the file exists.
                    bool rigOk = rigRes != null && !rigRes.StartsWith("error", StringComparison.OrdinalIgnoreCase)
                              && System.IO.File.Exists(glbTmp);
                    // A tiny rig .glb holds only the armature shell, not the body mesh.
                    long rigGlbBytes = 0; try { if (rigOk) rigGlbBytes = new System.IO.FileInfo(glbTmp).Length; } catch { }
                    // For example, a 150,000-byte file is flagged shell-only and reported as BODY
                    // MESH MISSING, while a 2,000,000-byte file is reported as a full 3D rig. The
                    // flag changes only the status line, not what is bundled.
                    bool shellOnly = rigOk && rigGlbBytes > 0 && rigGlbBytes < 200000; // <200KB = no body verts
                    // The README text is built in readme and written beside the rig as
                    // README_rig.txt, so the bundle helper packs it from the same folder.
                    System.Text.StringBuilder readme = new System.Text.StringBuilder();
                    readme.Append(charToken).Append(" — DART skin template\n");
                    readme.Append("==============================\n\n");
                    readme.Append("This ONE zip has both:\n");
                    readme.Append("  • the texture/model painting template (Skin_NN/, Model/, README)\n");
                    readme.Append("  • ").Append(charToken).Append("_Rig.glb — the character mesh + the REAL SR2 armature\n");
                    readme.Append("    (bones: Root_Skl, Spine_Chest_Skl, L_Elbow_1_Skl, Head_Skl, ...)\n\n");
                    readme.Append("MAKE A 1:1 CUSTOM MODEL:\n");
                    readme.Append("  1. Blender > File > Import > glTF 2.0 > ").Append(charToken).Append("_Rig.glb (ready ARMATURE + mesh).\n");
                    readme.Append("  2. Sculpt / model your character; keep it weighted to the SAME armature\n");
                    readme.Append("     bones (same NAMES). Fatter, extra geometry — all fine.\n");
                    readme.Append("  3. Export glTF 2.0 (.glb) with 'Skinning' + 'Materials' ON.\n");
                    readme.Append("  4. In-game: DART > Skins > ").Append(charToken).Append(" > Create new skin > Browse model.\n");
                    readme.Append("     DART maps your bone weights onto the live rig by name (true 1:1).\n\n");
                    // The retry note, including the builder's message, is added only when the rig
                    // failed.
                    if (!rigOk)
                    {
                        readme.Append("NOTE: the 3D rig couldn't be built this time (").Append(rigRes).Append(").\n      Open the character screen so the model is on-screen, then retry.\n");
                    }
                    readme.Append("No rig? DART still auto-weights any plain model (good, not perfect).\n");
                    try { WriteAllTextSafe(System.IO.Path.Combine(tmp, "README_rig.txt"), readme.ToString()); } catch { }
                    // An explicit outZipPath is used as given; the default file name is
                    // charToken.zip.
                    string outZip = outZipPath;
                    if (string.IsNullOrEmpty(outZip))
                    {
                        // No output path given: default to the player's Downloads folder,
                        // with %TEMP% as a last-resort fallback.
                        string home = null;
                        try { string up = System.Environment.GetEnvironmentVariable("USERPROFILE"); if (!string.IsNullOrEmpty(up)) home = System.IO.Path.Combine(up, "Downloads"); } catch { }
                        if (string.IsNullOrEmpty(home) || !System.IO.Directory.Exists(home))
                            home = System.IO.Path.GetTempPath();
                        outZip = System.IO.Path.Combine(home, charToken + ".zip");
                    }
                    // If the helper cannot be staged, the temp folder stays in place and the
                    // caller gets a plain error line without the template error prefix.
                    string bundleScript = EnsureScript("dart_bundle_template.ps1", BundleScriptText);
                    if (string.IsNullOrEmpty(bundleScript))
                        return "could not stage the bundle helper";
                    string bsc = bundleScript, bex = tmp, boz = outZip;
                    string burl = botZipUrl;
                    // The worker bundles and then deletes the staging folder in finally, so the
                    // folder is removed whether bundling succeeded, failed or threw. The outcome
                    // goes only to the log.
                    Thread bt = new Thread(() =>
                    {
                        try { string e; RunBundleTemplate(bsc, bex, boz, burl, out e); if (!string.IsNullOrEmpty(e)) Debug.LogWarning("[DART.UserSkin] bundle: " + e); }
                        catch (Exception ex) { Debug.LogWarning("[DART.UserSkin] bundle: " + ex.Message); }
                        finally { try { string rm; TryDeleteFolderHard(bex, out rm); } catch { } }
                    });
                    bt.IsBackground = true;
                    bt.Name = "DART.template.bundle";
                    bt.Start();
                    // The status line is chosen from rigOk and shellOnly before the bundle is
                    // written, so it describes what was staged, not whether the zip was produced.
                    String kindLine = !rigOk
                        ? "textures only — rig build FAILED (is the character on screen?)"
                        : (shellOnly ? "textures + rig armature only — BODY MESH MISSING"
                                      : "textures + 3D rig");
                    return "Bundling " + charToken + ".zip (" + kindLine + ") → " + outZip;
                }
                catch (Exception ex) { return "template error: " + ex.Message; }
            }
            catch (Exception ex) { return "template error: " + ex.Message; }
        }

        // Make sure <root>\<char>body.meshbin is present: keep a usable staged copy, else
        // download it from the bot's /mesh/ endpoint and keep it only if it has the DMSH header.
        private bool EnsureCharBodyMeshbin(string charToken)
        {
            try
            {
                // Returns false when DartPaths.Root is empty. A missing root folder is created,
                // with errors ignored, so the download has somewhere to write.
                string root = DartPaths.Root;
                if (string.IsNullOrEmpty(root)) return false;
                if (!System.IO.Directory.Exists(root)) { try { System.IO.Directory.CreateDirectory(root); } catch { } }
                // The file name is the lower-cased token plus body.meshbin, so Abc becomes
                // abcbody.meshbin and a null token gives body.meshbin.
                string fname = (charToken ?? "").ToLowerInvariant() + "body.meshbin";
                string bout = System.IO.Path.Combine(root, fname);
                if (DartMeshFetcher.IsUsableMeshbin(bout, fname)) return true; // already staged
                // The download base is BotHttpBase when DartNet.Instance exists and has one,
                // otherwise the fixed fallback base; the file name is appended after /mesh/.
                string burl = (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase)
                    ? DartNet.Instance.BotHttpBase : "https://skin-mesh.example") + "/mesh/" + fname;
                string script = EnsureScript("dart_dl_file.ps1", FileDlScriptText);
                if (string.IsNullOrEmpty(script)) return IsDmsh(bout); // can't download; use what's staged
                try
                {
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                    psi.FileName = "powershell.exe";
                    psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArg(script) + " -Url " + QuoteArg(burl) + " -Out " + QuoteArg(bout);
                    psi.UseShellExecute = false; psi.CreateNoWindow = true;
                    // The helper gets up to 60 seconds, and the wait happens on the calling
                    // thread; its exit code is not read.
                    using (var q = System.Diagnostics.Process.Start(psi)) { if (q != null) q.WaitForExit(60000); }
                }
                catch (System.Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] meshbin dl: " + ex.Message); }
                // drop a download that is not a DMSH file
                if (System.IO.File.Exists(bout) && !IsDmsh(bout)) { try { System.IO.File.Delete(bout); } catch { } }
                // The result rests on the DMSH header alone, so after a failed download an already
                // staged file that starts with DMSH still counts as ready.
                bool ready = IsDmsh(bout);
                UnityEngine.Debug.Log("[DART.UserSkin] EnsureCharBodyMeshbin " + fname + " -> " + (ready ? "ready" : "unavailable") + " (" + burl + ")");
                return ready;
            }
            catch (System.Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] EnsureCharBodyMeshbin: " + ex.Message); return false; }
        }
        /// <summary>
        /// Compares only the first four bytes of the file with the ASCII letters D, M, S and H. A
        /// missing file, a file shorter than four bytes or any read error gives false.
        /// </summary>
        private static bool IsDmsh(string path)
        {
            try
            {
                if (!System.IO.File.Exists(path)) return false;
                byte[] mg = new byte[4];
                using (var fs = System.IO.File.OpenRead(path)) { if (fs.Read(mg,0,4) < 4) return false; }
                return mg[0]=='D' && mg[1]=='M' && mg[2]=='S' && mg[3]=='H';
            }
            catch { return false; }
        }
    }
}
