/*
 * Edits a user skin's outline, brightness, name and target renderers, deletes a skin along with
 * its textures, folder and zip, and builds new skins by running PowerShell conversion scripts on a
 * background thread. Each setter looks the skin up with FindById and returns quietly on an unknown
 * id. Setters that persist call SaveMeta. When the skin is active, the structural setters call
 * RestoreSkin, zero _nextScanTime and run ScanAndApplyAll, while the live setters rerun only the
 * outline or texture pass on the cached renderers. ConvertInbox and CreateSkin share IsConverting
 * and the _convert* fields: the caller fills them before starting the worker, and the worker
 * writes _convertResult and _convertDone in a finally block.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    internal sealed partial class DartUserSkin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Hashes the enabled skinned renderers whose shared material name contains "SR_CH_"
        /// (ignoring case), so a change in which renderers or materials are present gives a
        /// different number. Starting from 17, each match folds in its instance ID and its material
        /// name hash by multiplying by 31, wrapping on overflow, and the match count goes in last.
        /// Example: one match with ID 5 gives 17*31+5 = 532, then 532*31 + name hash, then that *31
        /// + 1. With no matches the result is 527; only a null array gives 0.
        /// </summary>
        private int ComputeCharSceneSignature()
        {
            var smrs = GetSmrsCachedLive();
            if (smrs == null) return 0;
            int sig = 17, n = 0;
            for (int i = 0; i < smrs.Length; i++)
            {
                var s = smrs[i];
                if (s == null || !s.enabled) continue;
                // Reading sharedMaterial is guarded, so a renderer whose getter throws or that has
                // no material is skipped and not counted.
                Material m; try { m = s.sharedMaterial; } catch { continue; } if (m == null) continue;
                string mn = m.name ?? "";
                if (mn.IndexOf("SR_CH_", StringComparison.OrdinalIgnoreCase) < 0) continue;
                unchecked { sig = sig * 31 + s.GetInstanceID(); sig = sig * 31 + mn.GetHashCode(); }
                n++;
            }
            return unchecked(sig * 31 + n);
        }

        /// <summary>
        /// Returns true at the first skin that has TexReady and is active according to IsActive; an
        /// empty list gives false.
        /// </summary>
        private bool AnyActiveReadySkin()
        {
            for (int i = 0; i < _skins.Count; i++)
                if (_skins[i].TexReady && IsActive(_skins[i].Id)) return true;
            return false;
        }

        /// <summary>
        /// A null or empty hex clears OutlineHex, and so does a hex that NormalizeHex rejects,
        /// rather than keeping the old colour. The value is only set in memory here; no SaveMeta is
        /// called. For an active skin it restores, also reverts every outline in the scene when the
        /// outline is now cleared, and then rescans. Exceptions are logged, not thrown.
        /// </summary>
        public void SetOutlineApplyNow(string id, string hex)
        {
            Skin sk = FindById(id); if (sk == null) return;

            if (string.IsNullOrEmpty(hex)) sk.OutlineHex = "";
            else { string c = NormalizeHex(hex); sk.OutlineHex = string.IsNullOrEmpty(c) ? "" : c; }

            if (!IsActive(id)) return;
            try
            {
                RestoreSkin(sk);
                if (string.IsNullOrEmpty(sk.OutlineHex)) ForceRevertAllOutlinesInScene();
                _nextScanTime = 0f;
                ScanAndApplyAll();
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] SetOutlineApplyNow: " + ex.Message); }
        }

        /// <summary>
        /// The flag is saved before the active check, so it persists even for an inactive skin;
        /// active skins are restored, _charDirty is set and a full rescan follows.
        /// </summary>
        public void SetOutlineEnabled(string id, bool on)
        {
            Skin sk = FindById(id); if (sk == null) return;
            sk.OutlineEnabled = on; SaveMeta(sk);
            if (!IsActive(id)) return;
            try { RestoreSkin(sk); _charDirty = true; _nextScanTime = 0f; ScanAndApplyAll(); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] SetOutlineEnabled: " + ex.Message); }
        }

        /// <summary>
        /// Unlike SetOutlineApplyNow, an empty or invalid hex returns and leaves the current colour
        /// in place. There is no restore or rescan: only the per-renderer outline pass reruns over
        /// the cached renderers, and the colour is not saved here.
        /// </summary>
        public void RecolorOutlineLive(string id, string hex)
        {
            Skin sk = FindById(id); if (sk == null) return;
            string c = NormalizeHex(hex); if (string.IsNullOrEmpty(c)) return;
            sk.OutlineHex = c;
            if (!IsActive(id)) return;
            try { ApplyOutlinesPerRenderer(GetSmrsCachedLive()); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] RecolorOutlineLive: " + ex.Message); }
        }

        /// <summary>
        /// The width is clamped to 0..3 (4.5 becomes 3) and only the outline pass is reapplied;
        /// nothing is saved, whereas SetOutlineWidth saves without reapplying.
        /// </summary>
        public void SetOutlineWidthLivePng(string id, float w)
        {
            var skin = FindById(id); if (skin == null) return;
            skin.OutlineWidth = Mathf.Clamp(w, 0f, 3f);
            if (!IsActive(id)) return;
            try { ApplyOutlinesPerRenderer(GetSmrsCachedLive()); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[DART.UserSkin] SetOutlineWidthLivePng: " + e.Message); }
        }

        /// <summary>
        /// Saves the brightness clamped to 0..4 (a value of 5 is stored as 4) without touching the
        /// live scene; SetTextureBrightnessLive is the live counterpart.
        /// </summary>
        public void SetBrightness(string id, float value)
        {
            Skin sk = FindById(id); if (sk == null) return;
            sk.Brightness = UnityEngine.Mathf.Clamp(value, 0f, 4f);
            SaveMeta(sk);
        }

        /// <summary>
        /// Clamps to 0..4 in memory only, then, for an active skin, calls EffectiveBodyTex and
        /// reruns the self-deskin and head-cover passes on the cached renderers, without a restore
        /// or full rescan.
        /// </summary>
        public void SetTextureBrightnessLive(string id, float b)
        {
            Skin sk = FindById(id);
            if (sk == null) return;
            sk.Brightness = UnityEngine.Mathf.Clamp(b, 0f, 4f);

            if (!IsActive(id)) return;
            try
            {
                EffectiveBodyTex(sk);
                var cachedSmrs = GetSmrsCachedLive();
                ApplySelfDeskin(cachedSmrs);
                ApplyHeadCoverPerRenderer(cachedSmrs);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[DART.UserSkin] brightness-live: " + e.Message); }
        }

        /// <summary>
        /// Persists the clamped width (0..3) but does not reapply it to the scene.
        /// </summary>
        public void SetOutlineWidth(string id, float value)
        {
            Skin sk = FindById(id); if (sk == null) return;
            sk.OutlineWidth = UnityEngine.Mathf.Clamp(value, 0f, 3f);
            SaveMeta(sk);
        }

        /// <summary>
        /// Toggling Raw11 resets MainColorCaptured and sets both BrightTexVal and BrightTexDiv to
        /// NaN, so previously captured values count as unset; an active skin is then restored and
        /// rescanned.
        /// </summary>
        public void SetRaw11(string id, bool on)
        {
            Skin sk = FindById(id); if (sk == null) return;
            sk.Raw11 = on; SaveMeta(sk);
            sk.MainColorCaptured = false; sk.BrightTexVal = float.NaN; sk.BrightTexDiv = float.NaN;
            if (IsActive(id)) { RestoreSkin(sk); _nextScanTime = 0f; ScanAndApplyAll(); }
        }

        /// <summary>
        /// Returns false for an unknown id as well as for a skin with Raw11 off.
        /// </summary>
        public bool GetRaw11(string id)
        {
            Skin sk = FindById(id); return sk != null && sk.Raw11;
        }

        public void Rename(string id, string newName)
        {
            Skin sk = FindById(id); if (sk == null) return;
            // The name is trimmed, and a null or whitespace-only name falls back to the id, so the
            // stored name is never empty.
            sk.Name = (newName ?? "").Trim(); if (sk.Name.Length == 0) sk.Name = id;
            SaveMeta(sk);
        }

        public void SetTarget(string id, string targetToken)
        {
            Skin sk = FindById(id); if (sk == null) return;
            // A null token becomes an empty string after the trim.
            sk.TargetToken = (targetToken ?? "").Trim();
            // Keep extras exclusive of the primary target.
            if (sk.ExtraTargets != null && sk.ExtraTargets.Count > 0)
            {
                // The loop walks backwards so RemoveAt does not shift entries it has yet to visit.
                for (int i = sk.ExtraTargets.Count - 1; i >= 0; i--)
                    if (string.Equals(sk.ExtraTargets[i], sk.TargetToken, StringComparison.OrdinalIgnoreCase))
                        sk.ExtraTargets.RemoveAt(i);
            }
            SaveMeta(sk);
            // Only MainColorCaptured and BrightTexVal are reset here, not BrightTexDiv, before the
            // restore and rescan.
            sk.MainColorCaptured = false; sk.BrightTexVal = float.NaN;
            if (IsActive(id)) { RestoreSkin(sk); _nextScanTime = 0f; ScanAndApplyAll(); }
        }

        public void AddExtraTarget(string id, string targetToken)
        {
            Skin sk = FindById(id); if (sk == null) return;
            // Returns without changes when the trimmed token is empty, equals the primary target,
            // or equals an existing extra, all compared ignoring case.
            string t = (targetToken ?? "").Trim(); if (t.Length == 0) return;
            // Dedup against the primary + existing extras.
            if (string.Equals(t, sk.TargetToken, StringComparison.OrdinalIgnoreCase)) return;
            for (int i = 0; i < sk.ExtraTargets.Count; i++)
                if (string.Equals(sk.ExtraTargets[i], t, StringComparison.OrdinalIgnoreCase)) return;
            sk.ExtraTargets.Add(t);
            SaveMeta(sk);
            // No restore: just re-apply so the new renderer picks up the skin.
            if (IsActive(id)) { _nextScanTime = 0f; ScanAndApplyAll(); }
        }

        /// <summary>
        /// An out-of-range index is ignored. A blank token, one equal to the primary target, or one
        /// equal to another extra turns into removal of that slot. Example: primary "P", extras
        /// ["A","B"]; SetExtraTarget(id, 1, "a") matches "A" at index 0 and removes index 1,
        /// leaving ["A"]. Otherwise the slot is overwritten, saved, and an active skin is restored
        /// and rescanned.
        /// </summary>
        public void SetExtraTarget(string id, int index, string targetToken)
        {
            Skin sk = FindById(id); if (sk == null) return;
            if (index < 0 || index >= sk.ExtraTargets.Count) return;
            string t = (targetToken ?? "").Trim();
            if (t.Length == 0) { RemoveExtraTarget(id, index); return; }
            // Collapse to "remove" if it now duplicates the primary or another extra.
            if (string.Equals(t, sk.TargetToken, StringComparison.OrdinalIgnoreCase))
            { RemoveExtraTarget(id, index); return; }
            for (int i = 0; i < sk.ExtraTargets.Count; i++)
                if (i != index && string.Equals(sk.ExtraTargets[i], t, StringComparison.OrdinalIgnoreCase))
                { RemoveExtraTarget(id, index); return; }
            sk.ExtraTargets[index] = t;
            SaveMeta(sk);
            if (IsActive(id)) { RestoreSkin(sk); _nextScanTime = 0f; ScanAndApplyAll(); }
        }

        /// <summary>
        /// Removal shifts later extras down by one, so indexes callers held for later entries
        /// change.
        /// </summary>
        public void RemoveExtraTarget(string id, int index)
        {
            Skin sk = FindById(id); if (sk == null) return;
            if (index < 0 || index >= sk.ExtraTargets.Count) return;
            sk.ExtraTargets.RemoveAt(index);
            SaveMeta(sk);
            if (IsActive(id)) { RestoreSkin(sk); _nextScanTime = 0f; ScanAndApplyAll(); }
        }

        /// <summary>
        /// Returns false for an unknown id or when the folder could not be removed. Every other
        /// step is best effort, with failures logged or swallowed, so the skin always leaves the
        /// in-memory list once it was found.
        /// </summary>
        public bool Delete(string id)
        {
            Skin sk = FindById(id);
            if (sk == null)
            {
                UnityEngine.Debug.LogWarning("[DART.UserSkin] Delete: no skin with id='" + id + "'");
                return false;
            }

            // 1) Clear persisted pick
            try { DartSettings.SetBool("skin_" + id, false); } catch { }

            // 2) Release live mesh/material changes
            try { RestoreSkin(sk); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[DART.UserSkin] Delete restore '" + id + "': " + e.Message); }

            // 3) If this skin's custom 3D model is currently applied, tear it down before deleting.
            try
            {
                // When DartCustomMesh reports this skin's folder as applied, the original
                // character model is restored and _appliedModelFolder is cleared before any files
                // go away.
                if (DartCustomMesh.IsCharApplied(sk.Folder))
                {
                    DartCustomMesh.RestoreCharModel();
                    _appliedModelFolder = null;
                }
            }
            catch { }

            // 4) Destroy cached Textures of this skin
            try { if (sk.Tex != null) UnityEngine.Object.Destroy(sk.Tex); }           catch { }
            try { if (sk.HeadTex != null) UnityEngine.Object.Destroy(sk.HeadTex); }   catch { }
            try { if (sk.BrightTex != null) UnityEngine.Object.Destroy(sk.BrightTex); } catch { }
            try { if (sk.HeadBrightTex != null) UnityEngine.Object.Destroy(sk.HeadBrightTex); } catch { }
            try { if (sk.HairTex != null) UnityEngine.Object.Destroy(sk.HairTex); } catch { }
            try { if (sk.HairBrightTex != null) UnityEngine.Object.Destroy(sk.HairBrightTex); } catch { }
            // Prop entries may be null and are skipped; each prop can hold both a texture and a
            // bright copy, and both are destroyed.
            for (int i = 0; i < sk.Props.Length; i++)
            {
                var pt = sk.Props[i]; if (pt == null) continue;
                try { if (pt.Tex != null) UnityEngine.Object.Destroy(pt.Tex); }       catch { }
                try { if (pt.Bright != null) UnityEngine.Object.Destroy(pt.Bright); } catch { }
            }

            // 5) Folder must go
            bool ok = true;
            // ok stays true when the skin has no folder or the folder is already gone.
            if (!String.IsNullOrEmpty(sk.Folder) && System.IO.Directory.Exists(sk.Folder))
            {
                string err;
                ok = TryDeleteFolderHard(sk.Folder, out err);
                if (!ok)
                {
                    // On failure a ".deleted" marker is written into the surviving folder, and ok
                    // stays false, so the caller still sees the failure.
                    UnityEngine.Debug.LogWarning("[DART.UserSkin] Delete folder '" + sk.Folder + "': " + err);
                    // Last-resort: drop a marker
                    try { WriteAllTextSafe(Path.Combine(sk.Folder, ".deleted"), ""); }
                    catch (Exception e) { UnityEngine.Debug.LogWarning("[DART.UserSkin] Delete marker '" + sk.Folder + "': " + e.Message); }
                }
            }

            // 5b) Companion .zip that sits in the same Skins dir.
            try
            {
                // Every zip in SkinsRoot whose name sanitizes to the id goes: the <id>.zip that
                // CreateSkin writes, and a dropped one that ImportDroppedZips would unpack again.
                foreach (string zip in System.IO.Directory.GetFiles(SkinsRoot, "*.zip"))
                    if (string.Equals(SanitizeZipId(System.IO.Path.GetFileNameWithoutExtension(zip)), id, StringComparison.OrdinalIgnoreCase)) System.IO.File.Delete(zip);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[DART.UserSkin] Delete zip '" + id + "': " + e.Message); }

            // 6) Gone from the in-memory list for the rest of this session
            _skins.Remove(sk);
            // The id is added to a static set, so it is recorded beyond this instance for the rest
            // of the session.
            s_sessionForgottenIds.Add(id);

            // 7) Revert any live outline this skin pushed.
            try { ForceRevertAllOutlinesInScene(); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[DART.UserSkin] Delete outline-revert '" + id + "': " + e.Message); }

            // 8) Re-scan so the renderer falls back to whatever's active now
            try { _nextScanTime = 0f; ScanAndApplyAll(); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[DART.UserSkin] Delete rescan '" + id + "': " + e.Message); }

            return ok;
        }

        /// <summary>
        /// Runs DeleteDirManual up to three times and stops as soon as the folder is gone. errorOut
        /// holds the message of the last pass that threw, or null. Because DeleteDirManual catches
        /// most errors itself, a false result can come back with errorOut still null.
        /// </summary>
        private static bool TryDeleteFolderHard(string folder, out string errorOut)
        {
            errorOut = null;
            // Manual delete — avoids cmd.exe / PowerShell popups. Three passes.
            for (int pass = 0; pass < 3; pass++)
            {
                try { DeleteDirManual(folder); if (!Directory.Exists(folder)) return true; }
                catch (Exception e) { errorOut = e.Message; }
            }
            return !System.IO.Directory.Exists(folder);
        }

        /// <summary>
        /// Failures are swallowed; DeleteDirManual depends on this so that a non-empty directory
        /// does not abort the recursion.
        /// </summary>
        private static void RemoveEmptyDir(string dir) { try { RemoveDirectory(dir); } catch { } }

        // Manual recursive delete: avoids cmd.exe/PowerShell entirely.
        // Deletes files, then subdirs, then the dir itself.
        private static void DeleteDirManual(string dir)
        {
            // Every listing and deletion catches its own exception, so one locked file does not
            // stop the rest. Leftover entries only make the final directory removal fail, which is
            // what TryDeleteFolderHard's repeated passes retry.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

            string[] files = null;
            try { files = Directory.GetFiles(dir); } catch { }
            if (files != null) foreach (string f in files) { try { File.Delete(f); } catch { } }

            string[] dirs = null;
            try { dirs = Directory.GetDirectories(dir); } catch { }
            if (dirs != null) foreach (string d in dirs) { try { DeleteDirManual(d); } catch { } }

            // Must be empty now
            RemoveEmptyDir(dir);
        }


        // ---------- Convert inbox PNGs via png2bin.ps1 (host-side script) ----------
        public string ConvertInbox(string installerDir)
        {
            // Returns a status string on every path; only the "Converting N PNG(s)…" message means
            // a worker was started.
            if (IsConverting) return "Already converting…";
            try             {
            if (string.IsNullOrEmpty(installerDir))
                return "Installer path not resolved yet — try again next launch.";

            string scriptPath = Path.Combine(installerDir, "png2bin.ps1");
            if (!File.Exists(scriptPath)) return "png2bin.ps1 missing from installer dir.";

            int pngCount = 0;
            // Only top-level *.png files are counted, and a listing error counts as zero, giving
            // the inbox-empty message.
            try { pngCount = Directory.GetFiles(InboxPath, "*.png").Length; } catch { }
            if (pngCount == 0) return "Inbox is empty. Drop .png files into " + InboxPath;

            // The pre-conversion folder count, PNG count and start time are recorded before the
            // worker starts. IsConverting is set here and is cleared by this method only when the
            // kickoff itself throws.
            _convertBeforeCount = CountSkinFolders();
            _convertPngCount    = pngCount;
            _convertStartTime   = UnityEngine.Time.realtimeSinceStartup;
            _convertResult      = null;
            _convertDone        = false;
            IsConverting        = true;
            LastConvertMessage  = "Converting " + pngCount + " PNG(s)…";
            UnityEngine.Debug.Log("[DART.UserSkin] ConvertInbox: spawning png2bin.ps1 inbox='" + InboxPath + "' outRoot='" + SkinsRoot + "' pngs=" + pngCount + " existingSkins=" + _convertBeforeCount);

            string inbox   = InboxPath;   // capture before releasing the UI thread
            string outRoot = SkinsRoot;

            // The worker only launches PowerShell and waits; it touches no Unity objects and
            // reports back only through _convertResult and _convertDone.
            var t = new System.Threading.Thread(delegate ()
            {
                string err = null;
                Process p = null;
                try
                {
                    var psi = new ProcessStartInfo();
                    psi.FileName              = "powershell.exe";
                    // Each path is wrapped in double quotes, and the profile is skipped with the
                    // execution policy bypassed for this one process.
                    psi.Arguments             = "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath +
                                                "\" -Inbox \"" + inbox + "\" -OutRoot \"" + outRoot + "\"";
                    psi.UseShellExecute       = false;
                    psi.CreateNoWindow        = true;

                    p = Process.Start(psi);
                    if (p == null) { err = "Failed to launch png2bin.ps1."; return; }

                    // Waits at most 30000 ms.
                    if (!p.WaitForExit(30000))   // 30s hard cap; avoid hanging the game if PS stalls
                    {
                        // .NET 3.x / some Unity profiles don't expose void Kill() as a compile-time member,
                        // so go through reflection to stay compatible.
                        try
                        {
                            var kill = p.GetType().GetMethod("Kill", Type.EmptyTypes);
                            if (kill != null) kill.Invoke(p, null);
                        }
                        catch { }
                        err = "png2bin.ps1 timed out after 30s. See last_convert.log";
                    }
                }
                catch (Exception e) { err = "convert: " + e.Message; }
                finally
                {
                    // The finally runs on every exit, including the early return when
                    // Process.Start gives null, so the process is disposed when present and
                    // _convertDone is always set.
                    try { if (p != null) p.Dispose(); } catch { }
                    _convertResult = err;      // null == success
                    _convertDone   = true;
                }
            });
            t.IsBackground = true;
            t.Name         = "DART.png2bin";
            t.Start();

            return LastConvertMessage;
            }
            catch (Exception e)
            {
                // Covers only the synchronous setup; exceptions inside the worker end up in
                // _convertResult instead.
                IsConverting = false;
                UnityEngine.Debug.LogWarning("[DART.UserSkin] ConvertInbox kickoff exception: " + e);
                return "convert: " + e.Message;
            }
        }

        // ---------- Create a skin from the Skin Maker UI ----------
        public string CreateSkin(string installerDir, CreateSpec spec)
        {
            // Checks run in order: busy flag, spec, name, target, source files, installer dir,
            // script. Each failure returns its message and starts nothing.
            if (IsConverting) return "Already busy — wait for the current job to finish.";
            if (spec == null) return "Internal: spec is null.";
            if (string.IsNullOrEmpty(spec.Name))        return "Name is required.";
            if (string.IsNullOrEmpty(spec.TargetToken)) return "Target is required.";

            // A non-empty ModelPath selects model mode, in which the base and head PNG checks
            // below are skipped.
            bool useModel = !string.IsNullOrEmpty(spec.ModelPath);
            if (useModel)
            {
                if (!File.Exists(spec.ModelPath)) return "Model file not found.";
            }
            else
            {
                if (string.IsNullOrEmpty(spec.BasePngPath)) return "Pick a BaseColor PNG or a model first.";
                if (!File.Exists(spec.BasePngPath)) return "BaseColor PNG not found.";
                if (!string.IsNullOrEmpty(spec.HeadPngPath) && !File.Exists(spec.HeadPngPath))
                    return "Head/Face PNG path is set but the file is missing.";
            }
            // Hair + props extras are independent of PNG-vs-model mode — same optional check either way.
            if (!string.IsNullOrEmpty(spec.HairPngPath) && !File.Exists(spec.HairPngPath))
                return "Hair PNG path is set but the file is missing.";
            // Only the first two prop slots are checked, matching the two outputs prop0.bin and
            // prop1.bin.
            for (int i = 0; i < 2; i++)
                if (spec.PropPngPaths != null && i < spec.PropPngPaths.Length
                    && !string.IsNullOrEmpty(spec.PropPngPaths[i]) && !File.Exists(spec.PropPngPaths[i]))
                    return "Prop PNG path is set but the file is missing.";
            if (string.IsNullOrEmpty(installerDir)) return "Installer path not resolved yet — try again next launch.";
            // DartCustomMesh.InstallerDir is set before the script check, so it changes even when
            // the script turns out to be missing.
            DartCustomMesh.InstallerDir = installerDir;
            string conv = useModel ? "model2bin.ps1" : "png2bin.ps1";
            string script = Path.Combine(installerDir, conv);
            if (!File.Exists(script)) return conv + " missing from installer dir.";

            // Slug collisions get a numeric suffix: if "hero" exists it tries "hero_2", then
            // "hero_3" and so on. When n reaches 1000 it returns an error, so "hero_999" is the
            // last name tried. An empty slug becomes "skin".
            string slug = Slugify(spec.Name);
            if (slug.Length == 0) slug = "skin";
            string folderId = slug;
            string folder = Path.Combine(SkinsRoot, folderId);
            int n = 1;
            while (Directory.Exists(folder))
            {
                folderId = slug + "_" + (++n);
                folder   = Path.Combine(SkinsRoot, folderId);
                if (n > 999) return "Too many duplicates — please pick another name.";
            }

            try
            {
                Directory.CreateDirectory(folder);
                // meta.txt holds one key=value pair per line, separated by '\n'.
                var meta = new StringBuilder();
                meta.Append("name=").Append(spec.Name).Append('\n');
                // Character and author lines are written only when set; only Author passes through
                // SanitizeMetaValue, while name, character, target and the hints are appended as
                // given.
                if (!string.IsNullOrEmpty(spec.Character)) meta.Append("character=").Append(spec.Character).Append('\n');                if (!string.IsNullOrEmpty(spec.Author)) meta.Append("author=").Append(SanitizeMetaValue(spec.Author)).Append('\n');                meta.Append("target=").Append(spec.TargetToken).Append('\n');
                if (!string.IsNullOrEmpty(spec.HeadTargetToken)) meta.Append("head_target=").Append(spec.HeadTargetToken).Append('\n');
                if (!string.IsNullOrEmpty(spec.HeadTexHint))     meta.Append("head_tex_hint=").Append(spec.HeadTexHint).Append('\n');
                // hair_tex_hint is written whenever a hair PNG is set, defaulting to
                // "Hair_BaseColor" when no hint was given.
                if (!string.IsNullOrEmpty(spec.HairPngPath))      meta.Append("hair_tex_hint=").Append(string.IsNullOrEmpty(spec.HairTexHint) ? "Hair_BaseColor" : spec.HairTexHint).Append('\n');
                // A prop hint line is written only when that slot has both a PNG path and a hint.
                for (int i = 0; i < 2; i++)
                    if (spec.PropPngPaths != null && i < spec.PropPngPaths.Length
                        && !string.IsNullOrEmpty(spec.PropPngPaths[i])
                        && spec.PropTexHints != null && i < spec.PropTexHints.Length
                        && !string.IsNullOrEmpty(spec.PropTexHints[i]))
                        meta.Append("prop").Append(i).Append("_tex_hint=").Append(spec.PropTexHints[i]).Append('\n');
                meta.Append("outline=").Append(NormalizeHex(spec.OutlineHex) ?? "").Append('\n');
                meta.Append("outline_enabled=").Append(spec.OutlineEnabled ? "1" : "0").Append('\n');
                // Invariant culture keeps '.' as the decimal separator, so 1.5 is written as "1.5"
                // under any locale; outline_pct stores the width times 100, rounded, so 1.25
                // becomes 125.
                meta.Append("brightness=").Append(spec.Brightness.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
                meta.Append("outline_pct=").Append(Mathf.RoundToInt(spec.OutlineWidth * 100f)).Append('\n');
                WriteAllTextSafe(Path.Combine(folder, "meta.txt"), meta.ToString());
            }
            catch (Exception e) { return "create folder/meta: " + e.Message; }

            // CountPngs
            _convertBeforeCount = CountSkinFolders();
            // Counts the input images: in PNG mode with a head, a hair and one prop it is 2+1+1 =
            // 4; in model mode the source counts as 1 even when a head PNG is given. Props are
            // counted across the whole array, not only the first two slots.
            _convertPngCount    = (!useModel && !string.IsNullOrEmpty(spec.HeadPngPath) ? 2 : 1)
                                  + (!string.IsNullOrEmpty(spec.HairPngPath) ? 1 : 0);
            if (spec.PropPngPaths != null)
                for (int i = 0; i < spec.PropPngPaths.Length; i++)
                    if (!string.IsNullOrEmpty(spec.PropPngPaths[i])) _convertPngCount++;
            _convertStartTime   = UnityEngine.Time.realtimeSinceStartup;
            _convertResult      = null;
            _convertDone        = false;
            IsConverting        = true;
            LastConvertMessage  = "Creating '" + spec.Name + "'…";

            UnityEngine.Debug.Log("[DART.UserSkin] CreateSkin '" + folderId + "' target='" + spec.TargetToken + "' head='" + spec.HeadTargetToken + "' mode=" + (useModel ? "model" : "png")
                + "' model='" + spec.ModelPath + "' basePng='" + spec.BasePngPath + "' headPng='" + spec.HeadPngPath + "' hairPng='" + spec.HairPngPath + "' propPngs='" + (spec.PropPngPaths != null ? string.Join("|", spec.PropPngPaths) : "") + "'");

            // Everything the worker needs is copied into locals here, so the thread never reads
            // spec or the instance's input fields after this method returns.
            string scriptPath = script;
            string outBase = Path.Combine(folder, "tex.bin");
            string outHead = Path.Combine(folder, "head.bin");
            string outHair = Path.Combine(folder, "hair.bin");
            string basePng = spec.BasePngPath;
            string headPng = spec.HeadPngPath;
            string hairPng = spec.HairPngPath;
            string[] propPngs = new string[2];
            string[] outProps = new string[2];
            for (int i = 0; i < 2; i++)
            {
                propPngs[i] = (spec.PropPngPaths != null && i < spec.PropPngPaths.Length) ? spec.PropPngPaths[i] : null;
                outProps[i] = Path.Combine(folder, "prop" + i + ".bin");
            }
            string modelPath = spec.ModelPath;
            string headHint = spec.HeadTexHint;
            bool isModel = useModel;
            string instDir = installerDir;
            DartSkinCatalog.BaseBodyVertCount(spec.Character);

            // The worker writes outputs into the new folder and reports only through
            // _convertResult and _convertDone.
            var t = new System.Threading.Thread(delegate ()
            {
                string err = null;
                try
                {
                    // PNG→tex.bin / model→tex.bin (±head.bin)
                    if (isModel)
                    {
                        string o;
                        // The model2bin result is not checked here; success is judged later by
                        // whether tex.bin or char.txt exists.
                        RunModel2Bin(scriptPath, modelPath, folder, headHint, out o);
                        bool charDone = false;                                  // char.txt written?
                        if (!string.IsNullOrEmpty(instDir))
                        {
                            string model2CharScript = Path.Combine(instDir, "model2char.ps1");
                            if (File.Exists(model2CharScript))
                            {
                                try { string o2; RunModel2Char(model2CharScript, modelPath, folder, out o2); } catch (Exception e2) { UnityEngine.Debug.LogWarning("[DART.UserSkin] model2char: " + e2.Message); }
                            }
                        }
                        // char.txt counts whichever script produced it.
                        try { charDone = File.Exists(Path.Combine(folder, "char.txt")); } catch { }
                        string outTex2 = Path.Combine(folder, "tex.bin");
                        // Falls back to building tex.bin from an RGBA dump when model2bin left
                        // none.
                        if (!File.Exists(outTex2)) EnsureTexBinFromRgba(folder, outTex2);
                        // In model mode the head, hair and prop PNGs go through png2bin.ps1 from
                        // the installer dir; each failure is only logged and never sets err.
                        if (!string.IsNullOrEmpty(headPng))
                        {
                            string png2BinScript = string.IsNullOrEmpty(instDir) ? null : Path.Combine(instDir, "png2bin.ps1");
                            if (!string.IsNullOrEmpty(png2BinScript) && File.Exists(png2BinScript))
                            {
                                try { string ho; if (!RunPng2Bin(png2BinScript, headPng, outHead, out ho)) UnityEngine.Debug.LogWarning("[DART.UserSkin] model head PNG failed: " + ho); } catch (Exception e2) { UnityEngine.Debug.LogWarning("[DART.UserSkin] model head PNG: " + e2.Message); }
                            }
                            else UnityEngine.Debug.LogWarning("[DART.UserSkin] model head PNG: png2bin.ps1 not found in " + (instDir ?? "<null>"));
                        }
                        if (!string.IsNullOrEmpty(hairPng))
                        {
                            string png2BinScript = string.IsNullOrEmpty(instDir) ? null : Path.Combine(instDir, "png2bin.ps1");
                            if (!string.IsNullOrEmpty(png2BinScript) && File.Exists(png2BinScript))
                            {
                                try { string ho; if (!RunPng2Bin(png2BinScript, hairPng, outHair, out ho)) UnityEngine.Debug.LogWarning("[DART.UserSkin] model hair PNG failed: " + ho); } catch (Exception e2) { UnityEngine.Debug.LogWarning("[DART.UserSkin] model hair PNG: " + e2.Message); }
                            }
                        }
                        for (int i = 0; i < propPngs.Length; i++)
                        {
                            if (string.IsNullOrEmpty(propPngs[i])) continue;
                            string png2BinScript = string.IsNullOrEmpty(instDir) ? null : Path.Combine(instDir, "png2bin.ps1");
                            if (!string.IsNullOrEmpty(png2BinScript) && File.Exists(png2BinScript))
                            {
                                try { string ho; if (!RunPng2Bin(png2BinScript, propPngs[i], outProps[i], out ho)) UnityEngine.Debug.LogWarning("[DART.UserSkin] model prop" + i + " PNG failed: " + ho); } catch (Exception e2) { UnityEngine.Debug.LogWarning("[DART.UserSkin] model prop" + i + " PNG: " + e2.Message); }
                            }
                        }
                        // Model mode fails only when neither tex.bin nor char.txt exists; the
                        // model2bin output is appended to the message.
                        if (!File.Exists(outTex2) && !charDone)
                            err = "Model has no usable texture. In Blender give it a BaseColor image (or bake your colours to one) and export glTF 2.0 with 'Materials' on + images embedded, then re-upload. (" + (o ?? "") + ")";
                    }
                    else
                    {
                        // PNG mode converts base, head, hair, then props in that order. The first
                        // failure sets err and skips the rest, while files already written stay in
                        // the folder.
                        string o;
                        if (!RunPng2Bin(scriptPath, basePng, outBase, out o))
                            err = "Convert base PNG failed: " + o;
                        else
                        {
                            string o2;
                            if (!string.IsNullOrEmpty(headPng) && !RunPng2Bin(scriptPath, headPng, outHead, out o2))
                                err = "Base ok, but head PNG failed: " + o2;
                            else
                            {
                                string hairErr;
                                if (!string.IsNullOrEmpty(hairPng) && !RunPng2Bin(scriptPath, hairPng, outHair, out hairErr))
                                    err = "Base ok, but hair PNG failed: " + hairErr;
                                else
                                {
                                    for (int i = 0; i < propPngs.Length; i++)
                                    {
                                        if (string.IsNullOrEmpty(propPngs[i])) continue;
                                        string propErr;
                                        if (!RunPng2Bin(scriptPath, propPngs[i], outProps[i], out propErr))
                                        { err = "Base ok, but prop PNG failed: " + propErr; break; }
                                    }
                                }
                            }
                        }
                    }

                    // Packaging runs only when conversion succeeded; a zip failure is logged and
                    // does not change the result. When EnsureScript returns an empty path, zipping
                    // is skipped.
                    if (err == null)
                    {
                        try
                        {
                            string zipScript = EnsureScript("dart_zip_skin.ps1", ZipScriptText);
                            if (!string.IsNullOrEmpty(zipScript))
                            {
                                // The archive sits in SkinsRoot next to the folder as folderId +
                                // ".zip", which is the name Delete removes.
                                string dest = Path.Combine(SkinsRoot, folderId + ".zip");
                                string oz;
                                RunZipFolder(zipScript, folder, dest, out oz);
                            }
                        }
                        catch (Exception e2) { UnityEngine.Debug.LogWarning("[DART.UserSkin] create-zip: " + e2.Message); }
                    }
                }
                catch (Exception ex) { err = "create: " + ex.Message; }
                finally
                {
                    // Unlike ConvertInbox, where null means success, success here leaves a
                    // non-null "Created '…'." message; on failure _convertResult holds the error
                    // text instead.
                    _convertResult = err ?? ("Created '" + folderId + "'.");
                    _convertDone = true;
                }
            });
            t.IsBackground = true;
            t.Name = "DART.skin.create";
            t.Start();

            return LastConvertMessage;
        }
    }
}
