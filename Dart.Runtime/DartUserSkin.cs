/*
 * Loads user skins from subfolders of a skins root, tracks whether each is on and how it is set
 * up, and reapplies them to the scene's characters on a schedule. Awake prepares the folders,
 * wipes the inbox, loads skins through Refresh and subscribes to scene loads. Update hooks
 * character-spawn events, finishes background conversions by reloading, and decides when
 * ScanAndApplyAll runs: every 0.1 s during short bursts after a scene load, a spawn or a change in
 * the character-scene signature, and every 8 s otherwise. Brightness is applied by baking scaled
 * copies of raw RGBA pixels into cached textures, and each material's first-seen textures are
 * recorded so they can be restored. Settings changes restore the skin, then rescan.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dart.Runtime
{
    internal sealed partial class DartUserSkin : MonoBehaviour
    {
        private const string OutlineThickMultProp = "_OutlineThicknessMultiplier";
        private const float OutlineWidthDefault = 1f;
        private const string PrimaryTextureProp = "_MainTexture";
        /// <summary>
        /// Seconds between scans in steady state; Update uses FastScanInterval instead while
        /// unscaled time is before _fastScanUntil.
        /// </summary>
        private const float ScanInterval = 8f;
        private const float FastScanInterval = 0.1f;
        /// <summary>
        /// Unscaled time until which fast scanning lasts: set to now + 4 on scene load and now + 2
        /// on spawn, while a signature change only ever extends it.
        /// </summary>
        private float _fastScanUntil;
        /// <summary>
        /// Set in Awake; static helpers such as OutlineOwnedByActiveSkin read skins and active
        /// state through it.
        /// </summary>
        public static DartUserSkin Instance { get; private set; }

        /// <summary>
        /// Records a texture per material and property only the first time it is seen, so the
        /// stored value stays the pre-skin texture even after a skin has swapped it; null material
        /// or empty property does nothing.
        /// </summary>
        private static void CacheNativeTex(Material m, string prop, Texture native)
        {
            if (m == null || string.IsNullOrEmpty(prop)) return;
            System.Collections.Generic.Dictionary<string, Texture> d;
            if (!s_nativeTex.TryGetValue(m, out d))
            {
                d = new System.Collections.Generic.Dictionary<string, Texture>();
                s_nativeTex[m] = d;
            }
            if (!d.ContainsKey(prop)) d[prop] = native;
        }
        /// <summary>
        /// Returns the recorded original texture, or fallback when the material is null, unknown,
        /// or has no entry for prop.
        /// </summary>
        private static Texture NativeTexOr(Material m, string prop, Texture fallback)
        {
            System.Collections.Generic.Dictionary<string, Texture> d;
            Texture n;
            if (m != null && s_nativeTex.TryGetValue(m, out d) && d.TryGetValue(prop, out n))
                return n;
            return fallback;
        }

        /// <summary>
        /// Builds RGB = raw × b ÷ div per channel, clamped to 0–255, with alpha copied; e.g. raw
        /// red 100, b 1.5, div.r 0.5 gives 300, stored as 255. Returns null on bad size, a short
        /// buffer or any exception, and callers then fall back to the unbaked texture.
        /// </summary>
        private static Texture2D BakeBright(byte[] raw, int w, int h, float b, Color div, ref Texture2D cache, ref float cacheVal, string name)
        {
            if (raw == null || w <= 0 || h <= 0) return null;
            // The reuse check compares only brightness, within 0.004, so callers wanting a rebake
            // for another reason must spoil cacheVal first.
            if (cache != null && Mathf.Abs(cacheVal - b) < 0.004f) return cache;
            try
            {
                // Divisor channels at or below 0.01 count as 1, which keeps a near-black tint from
                // blowing every pixel up to 255.
                float dr = div.r > 0.01f ? div.r : 1f;
                float dg = div.g > 0.01f ? div.g : 1f;
                float db = div.b > 0.01f ? div.b : 1f;
                // n is the byte count of a w×h RGBA32 image; a raw buffer shorter than that
                // returns null instead of reading past its end.
                int n = w * h * 4;
                if (n > raw.Length) return null;
                byte[] o = new byte[n];
                for (int i = 0; i < n; i += 4)
                {
                    o[i]     = (byte)Mathf.Clamp(Mathf.RoundToInt(raw[i]     * b / dr), 0, 255);
                    o[i + 1] = (byte)Mathf.Clamp(Mathf.RoundToInt(raw[i + 1] * b / dg), 0, 255);
                    o[i + 2] = (byte)Mathf.Clamp(Mathf.RoundToInt(raw[i + 2] * b / db), 0, 255);
                    o[i + 3] = raw[i + 3];
                }
                // The texture is created only on the first bake; later bakes overwrite its pixels
                // in place, so it keeps the size it was created with.
                if (cache == null)
                {
                    cache = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                    cache.name = name;
                    // HideAndDontSave keeps it out of the hierarchy and out of scene unloads, so
                    // it lives until destroyed explicitly.
                    cache.hideFlags = HideFlags.HideAndDontSave;
                    cache.wrapMode = TextureWrapMode.Repeat;
                    cache.filterMode = FilterMode.Bilinear;
                    cache.anisoLevel = 4;
                }
                cache.LoadRawTextureData(o);
                // Uploads without mipmaps and keeps the CPU copy readable.
                cache.Apply(false, false);
                // cacheVal changes only after a successful upload, so a failed bake is retried
                // next call.
                cacheVal = b;
                return cache;
            }
            catch { return null; }
        }

        /// <summary>
        /// Each RGB channel must be within 0.02 of 1; alpha is ignored.
        /// </summary>
        private static bool ColorApproxWhite(Color c)
        {
            return Mathf.Abs(c.r - 1f) < 0.02f && Mathf.Abs(c.g - 1f) < 0.02f && Mathf.Abs(c.b - 1f) < 0.02f;
        }

        /// <summary>
        /// Returns s.Tex unless raw pixels exist and either brightness (clamped 0–4) is off 1 or
        /// the divisor isn't white. The divisor is MainColorNative unless Raw11 is set; e.g.
        /// brightness 1 with MainColorNative (0.5, 0.5, 0.5) still bakes, doubling each channel.
        /// </summary>
        private static Texture EffectiveBodyTex(Skin s)
        {
            if (s == null) return null;
            float b = Mathf.Clamp(s.Brightness, 0f, 4f);
            Color div = s.Raw11 ? Color.white : s.MainColorNative;
            bool needBake = (s.RawRGBA != null) && (Mathf.Abs(b - 1f) >= 0.004f || !ColorApproxWhite(div));
            if (!needBake) return s.Tex;
            // BrightTexDiv holds the brightness of the last bake; when it differs, NaN forces a
            // rebake, since any comparison with NaN fails the reuse check.
            if (!Mathf.Approximately(s.BrightTexDiv, b)) s.BrightTexVal = float.NaN;
            Texture2D baked = BakeBright(s.RawRGBA, s.RawW, s.RawH, b, div, ref s.BrightTex, ref s.BrightTexVal, "DART.SkinBright." + s.Id);
            s.BrightTexDiv = b;
            return baked != null ? (Texture)baked : s.Tex;
        }

        /// <summary>
        /// Like the body path, but the divisor is always white, so no bake happens when brightness
        /// is within 0.004 of 1 or no raw head pixels were kept.
        /// </summary>
        private static Texture EffectiveHeadTex(Skin s)
        {
            if (s == null || s.HeadTex == null) return null;
            float b = Mathf.Clamp(s.Brightness, 0f, 4f);
            if (Mathf.Abs(b - 1f) < 0.004f || s.HeadRawRGBA == null) return s.HeadTex;
            Texture2D baked = BakeBright(s.HeadRawRGBA, s.HeadRawW, s.HeadRawH, b, Color.white, ref s.HeadBrightTex, ref s.HeadBrightTexVal, "DART.SkinHeadBright." + s.Id);
            return baked != null ? (Texture)baked : s.HeadTex;
        }

        /// <summary>
        /// Hair follows the head rules: original texture at brightness 1 or without raw pixels,
        /// otherwise a cached baked copy.
        /// </summary>
        private static Texture EffectiveHairTex(Skin s)
        {
            if (s == null || s.HairTex == null) return null;
            float b = Mathf.Clamp(s.Brightness, 0f, 4f);
            if (Mathf.Abs(b - 1f) < 0.004f || s.HairRawRGBA == null) return s.HairTex;
            Texture2D baked = BakeBright(s.HairRawRGBA, s.HairRawW, s.HairRawH, b, Color.white, ref s.HairBrightTex, ref s.HairBrightTexVal, "DART.SkinHairBright." + s.Id);
            return baked != null ? (Texture)baked : s.HairTex;
        }

        /// <summary>
        /// An index outside Props, a null entry or a missing texture returns null; the index in the
        /// baked name gives each prop its own texture name.
        /// </summary>
        private static Texture EffectivePropTex(Skin s, int i)
        {
            if (s == null || i < 0 || i >= s.Props.Length) return null;
            var p = s.Props[i];
            if (p == null || p.Tex == null) return null;
            float b = Mathf.Clamp(s.Brightness, 0f, 4f);
            if (Mathf.Abs(b - 1f) < 0.004f || p.Raw == null) return p.Tex;
            Texture2D baked = BakeBright(p.Raw, p.W, p.H, b, Color.white, ref p.Bright, ref p.BrightVal, "DART.SkinPropBright." + i + "." + s.Id);
            return baked != null ? (Texture)baked : p.Tex;
        }

        /// <summary>
        /// Exposes the live list as a read-only view; Refresh clears and refills it, so callers
        /// should not keep entries across reloads.
        /// </summary>
        public IReadOnlyList<Skin> Skins { get { return _skins; } }
        public string SkinsRoot { get; private set; }
        public string InboxPath { get; private set; }

        /// <summary>
        /// Answers from s_claimedOutline, which SyncClaimedOutline rebuilds from
        /// _outlinedRenderers.
        /// </summary>
        public static bool IsOutlineRendererClaimed(Renderer r)
        {
            return r != null && s_claimedOutline.Contains(r);
        }

        /// <summary>
        /// Clearing and re-adding only non-null entries drops renderers Unity has destroyed, since
        /// those compare equal to null.
        /// </summary>
        private void SyncClaimedOutline()
        {
            s_claimedOutline.Clear();
            foreach (Renderer r in _outlinedRenderers)
                if (r != null) s_claimedOutline.Add(r);
        }

        /// <summary>
        /// True when some shared material on r is a drop-shadow or outline material whose name
        /// contains, ignoring case, the outline prefix of a skin that is textured, outline-enabled
        /// and active. No instance, no renderer or a failure reading materials gives false.
        /// </summary>
        public static bool OutlineOwnedByActiveSkin(Renderer r)
        {
            DartUserSkin inst = Instance;
            if (inst == null || r == null) return false;
            Material[] mats;
            try { mats = r.sharedMaterials; } catch { return false; }
            if (mats == null) return false;
            for (int s = 0; s < inst._skins.Count; s++)
            {
                Skin skin = inst._skins[s];
                if (skin == null || !skin.TexReady || !skin.OutlineEnabled || !inst.IsActive(skin.Id)) continue;
                string prefix = OutlinePrefix(skin);
                if (string.IsNullOrEmpty(prefix)) continue;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || string.IsNullOrEmpty(m.name)) continue;
                    if (!IsDropShadowOrOutlineMat(m.name)) continue;
                    if (m.name.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Each startup step has its own try, so a failing folder setup, migration or zip import
        /// still lets the later steps and the scene-load subscription run.
        /// </summary>
        void Awake()
        {
            Instance = this;
            try
            {
                SkinsRoot = DartPaths.SkinsRoot;
                InboxPath = System.IO.Path.Combine(SkinsRoot, "inbox");
                System.IO.Directory.CreateDirectory(SkinsRoot);
                // The inbox is deleted on every start, so nothing left there survives a restart.
                TryNukeInbox(InboxPath);
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] init folders: " + ex.Message); }
            Refresh();
            try { MigrateImportedZips(); } catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] migrate-zip: " + ex.Message); }
            try { ImportDroppedZips(); } catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] drop-zip: " + ex.Message); }
            SceneManager.sceneLoaded += OnSceneLoaded;
            UnityEngine.Debug.Log("[DART.UserSkin] Awake. root='" + SkinsRoot + "' skins=" + _skins.Count);
        }

        /// <summary>
        /// Zeroing _nextScanTime lets the next Update scan at once, and the direct call applies
        /// skins before that frame.
        /// </summary>
        private void OnSceneLoaded(Scene sc, LoadSceneMode mode)
        {
            _nextScanTime = 0f;
            _fastScanUntil = Time.unscaledTime + 4f;
            _charDirty = true;
            try { ScanAndApplyAll(); } catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] scene-load apply: " + ex.Message); }
        }

        /// <summary>
        /// Unsubscribes so the static scene event stops calling into a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            try { SceneManager.sceneLoaded -= OnSceneLoaded; } catch { }
        }

        /// <summary>
        /// Restores every skin when the component is disabled so characters go back to their own
        /// textures; errors are swallowed so disabling never throws.
        /// </summary>
        void OnDisable()
        {
            try
            {
                for (int i = 0; i < _skins.Count; i++) RestoreSkin(_skins[i]);
            }
            catch { }
        }
        /// <summary>
        /// Restores and destroys the current skins' textures, empties the list, loads each eligible
        /// subfolder, then scans immediately.
        /// </summary>
        public void Refresh()
        {
            for (int z = 0; z < _skins.Count; z++) RestoreSkin(_skins[z]); // undo BEFORE dispose
            foreach (Skin s in _skins)
            {
                if (s.Tex != null) UnityEngine.Object.Destroy(s.Tex);
                if (s.HeadTex != null) UnityEngine.Object.Destroy(s.HeadTex);
                if (s.HairTex != null) UnityEngine.Object.Destroy(s.HairTex);
                if (s.BrightTex != null) UnityEngine.Object.Destroy(s.BrightTex);
                if (s.HeadBrightTex != null) UnityEngine.Object.Destroy(s.HeadBrightTex);
                if (s.HairBrightTex != null) UnityEngine.Object.Destroy(s.HairBrightTex);
                for (int i = 0; i < s.Props.Length; i++)
                    if (s.Props[i] != null && s.Props[i].Tex != null)
                        UnityEngine.Object.Destroy(s.Props[i].Tex);
                for (int i = 0; i < s.Props.Length; i++)
                    if (s.Props[i] != null && s.Props[i].Bright != null)
                        UnityEngine.Object.Destroy(s.Props[i].Bright);
            }
            _skins.Clear();

            // With no root folder the list stays empty and no scan runs.
            if (string.IsNullOrEmpty(SkinsRoot) || !Directory.Exists(SkinsRoot)) return;

            try
            {
                // The _rig_templates folder is removed on every refresh; failures are ignored.
                string dbgRoot = Path.Combine(SkinsRoot, "_rig_templates");
                if (Directory.Exists(dbgRoot)) { string dErr; TryDeleteFolderHard(dbgRoot, out dErr); }
            }
            catch { }

            string[] dirs;
            try { dirs = Directory.GetDirectories(SkinsRoot); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] enum: " + ex.Message); return; }
            // Sorting by name, ignoring case, gives a load order that doesn't depend on how the
            // file system enumerates folders.
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            foreach (string dir in dirs)
            {
                string nm = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(nm)) continue;
                if (string.Equals(nm, "inbox", StringComparison.OrdinalIgnoreCase)) continue;
                // Skips the inbox, names starting with '_' or '.', and folder names in
                // s_sessionForgottenIds; a folder LoadSkinFolder can't load is left out.
                if (nm[0] == '_' || nm[0] == '.') continue;
                if (s_sessionForgottenIds.Contains(nm)) continue;
                Skin loaded = LoadSkinFolder(dir);
                if (loaded != null) _skins.Add(loaded);
            }
            // Zeroing _nextScanTime also makes the next Update scan again.
            _nextScanTime = 0f;
            ScanAndApplyAll();
        }

        public bool IsForgottenThisSession(string id)
        {
            return !string.IsNullOrEmpty(id) && s_sessionForgottenIds.Contains(id);
        }

        /// <summary>
        /// Active state is stored in DartSettings under "skin_" + id and defaults to off, so it
        /// persists across restarts and can be true for an id that isn't loaded.
        /// </summary>
        public bool IsActive(string id)
        {
            return DartSettings.GetBool("skin_" + id, false);
        }

        /// <summary>
        /// An unknown id is ignored and nothing is saved. Turning off restores the skin before the
        /// rescan, so its textures are reverted rather than left on.
        /// </summary>
        public void SetActive(string id, bool on)
        {
            Skin s = FindById(id);
            if (s == null) return;
            DartSettings.SetBool("skin_" + id, on);
            if (on)
            {
                _charDirty = true;
                _nextScanTime = 0f;
                ScanAndApplyAll();
            }
            else
            {
                RestoreSkin(s);
                _nextScanTime = 0f;
                ScanAndApplyAll();
            }
            UnityEngine.Debug.Log("[DART.UserSkin] " + id + " active=" + on);
        }

        public int GetScope(string id)
        {
            Skin s = FindById(id);
            return s == null ? 0 : s.Scope;
        }

        /// <summary>
        /// Scope is clamped to 0–2 (5 becomes 2) and saved; an active skin is restored and
        /// reapplied so the new scope takes effect at once.
        /// </summary>
        public void SetScope(string id, int scope)
        {
            Skin s = FindById(id);
            if (s == null) return;
            s.Scope = Mathf.Clamp(scope, 0, 2);
            SaveMeta(s);
            if (IsActive(id))
            {
                RestoreSkin(s);
                _charDirty = true;
                _nextScanTime = 0f;
                ScanAndApplyAll();
            }
        }

        /// <summary>
        /// The colour is normalized and saved; an active skin is restored and reapplied, without
        /// marking characters dirty.
        /// </summary>
        public void SetOutline(string id, string hex)
        {
            Skin s = FindById(id);
            if (s == null) return;
            s.OutlineHex = NormalizeHex(hex);
            SaveMeta(s);
            if (IsActive(id))
            {
                RestoreSkin(s);
                ScanAndApplyAll();
            }
        }

        /// <summary>
        /// -999 makes the next GetAllMaterialsCached call see more than 0.5 s elapsed and reload.
        /// </summary>
        private void InvalidateMaterialCache()
        {
            _allMatsCacheTime = -999f;
        }


        /// <summary>
        /// PowerShell that extracts the zip into a fresh temporary folder, picks the tex.bin with
        /// the shortest full path, copies everything beside it into DestDir and removes the
        /// temporary folder. It exits 2 for a missing zip, 3 for no tex.bin and 1 for other errors,
        /// printing tagged lines.
        /// </summary>
        private const string UnzipScriptText =
"param(\r\n" +
"  [Parameter(Mandatory=$true)][string]$ZipPath,\r\n" +
"  [Parameter(Mandatory=$true)][string]$DestDir\r\n" +
")\r\n" +
"$ErrorActionPreference = 'Stop'\r\n" +
"try {\r\n" +
"  if (-not (Test-Path -LiteralPath $ZipPath)) { Write-Output '[unzip_skin] ERROR zip-not-found'; exit 2 }\r\n" +
"  $tmp = Join-Path ([System.IO.Path]::GetTempPath()) ('dart_unzip_' + [System.Guid]::NewGuid().ToString('N'))\r\n" +
"  New-Item -ItemType Directory -Path $tmp -Force | Out-Null\r\n" +
"  try {\r\n" +
"    Expand-Archive -LiteralPath $ZipPath -DestinationPath $tmp -Force\r\n" +
"    $tex = Get-ChildItem -LiteralPath $tmp -Recurse -Filter 'tex.bin' -File -ErrorAction SilentlyContinue | Sort-Object { $_.FullName.Length }\r\n" +
"    if (-not $tex -or $tex.Count -eq 0) { Write-Output '[unzip_skin] ERROR no-tex-bin'; exit 3 }\r\n" +
"    $srcDir = Split-Path -Parent $tex[0].FullName\r\n" +
"    New-Item -ItemType Directory -Path $DestDir -Force | Out-Null\r\n" +
"    Get-ChildItem -LiteralPath $srcDir -Force | ForEach-Object { Copy-Item -LiteralPath $_.FullName -Destination $DestDir -Recurse -Force }\r\n" +
"    Write-Output ('[unzip_skin] OK dest=' + $DestDir)\r\n" +
"  }\r\n" +
"  finally {\r\n" +
"    try { Remove-Item -LiteralPath $tmp -Recurse -Force -ErrorAction SilentlyContinue } catch {}\r\n" +
"  }\r\n" +
"}\r\n" +
"catch {\r\n" +
"  Write-Output ('[unzip_skin] ERROR ' + $_.Exception.Message)\r\n" +
"  exit 1\r\n" +
"}\r\n";
        /// <summary>
        /// PowerShell that renames each *.zip.imported in the root back to .zip, or deletes it when
        /// that .zip already exists; all errors are ignored.
        /// </summary>
        private const string MigrateScriptText =
"param(\r\n" +
"  [Parameter(Mandatory=$true)][string]$SkinsRoot\r\n" +
")\r\n" +
"$ErrorActionPreference = 'SilentlyContinue'\r\n" +
"try {\r\n" +
"  Get-ChildItem -LiteralPath $SkinsRoot -Filter '*.zip.imported' -File | ForEach-Object {\r\n" +
"    $n = ($_.Name -replace '\\.imported$', '')\r\n" +
"    $t = Join-Path $_.DirectoryName $n\r\n" +
"    if (Test-Path -LiteralPath $t) { Remove-Item -LiteralPath $_.FullName -Force }\r\n" +
"    else { Rename-Item -LiteralPath $_.FullName -NewName $n -Force }\r\n" +
"  }\r\n" +
"} catch {}\r\n";
        /// <summary>
        /// PowerShell that zips the folder's contents into OutZip, replacing any existing file;
        /// exits 0 on success, 2 for a missing folder, 1 otherwise.
        /// </summary>
        private const string ZipScriptText =
"param(\r\n" +
"  [Parameter(Mandatory=$true)][string]$FolderPath,\r\n" +
"  [Parameter(Mandatory=$true)][string]$OutZip\r\n" +
")\r\n" +
"$ErrorActionPreference = 'Stop'\r\n" +
"try {\r\n" +
"  if (-not (Test-Path -LiteralPath $FolderPath)) { Write-Output '[zip_skin] ERROR folder-not-found'; exit 2 }\r\n" +
"  if (Test-Path -LiteralPath $OutZip) { Remove-Item -LiteralPath $OutZip -Force -ErrorAction SilentlyContinue }\r\n" +
"  Compress-Archive -Path (Join-Path $FolderPath '*') -DestinationPath $OutZip -Force\r\n" +
"  Write-Output ('[zip_skin] OK ' + $OutZip)\r\n" +
"  exit 0\r\n" +
"}\r\n" +
"catch {\r\n" +
"  Write-Output ('[zip_skin] ERROR ' + $_.Exception.Message)\r\n" +
"  exit 1\r\n" +
"}\r\n";
        /// <summary>
        /// PowerShell that stages an optional download from Url (a failure is only logged), copies
        /// ExtrasDir over it so extras overwrite same-named files, zips the stage, deletes it and
        /// opens the output folder in Explorer.
        /// </summary>
        private const string BundleScriptText =
"param(\r\n" +
"  [Parameter(Mandatory=$true)][string]$ExtrasDir,\r\n" +
"  [Parameter(Mandatory=$true)][string]$OutZip,\r\n" +
"  [string]$Url\r\n" +
")\r\n" +
"$ErrorActionPreference = 'SilentlyContinue'\r\n" +
"try {\r\n" +
"  $stage = Join-Path ([System.IO.Path]::GetTempPath()) ('dart_bundle_' + [System.Guid]::NewGuid().ToString('N'))\r\n" +
"  New-Item -ItemType Directory -Path $stage -Force | Out-Null\r\n" +
"  if ($Url) {\r\n" +
"    try {\r\n" +
"      [System.Net.ServicePointManager]::SecurityProtocol = [System.Net.SecurityProtocolType]::Tls12\r\n" +
"      $tmpZip = Join-Path $stage '__tex.zip'\r\n" +
"      Invoke-WebRequest -Uri $Url -OutFile $tmpZip -UseBasicParsing -TimeoutSec 60\r\n" +
"      Expand-Archive -LiteralPath $tmpZip -DestinationPath $stage -Force\r\n" +
"      Remove-Item -LiteralPath $tmpZip -Force\r\n" +
"    } catch { Write-Output ('[bundle] texture download skipped: ' + $_.Exception.Message) }\r\n" +
"  }\r\n" +
"  if (Test-Path -LiteralPath $ExtrasDir) {\r\n" +
"    Get-ChildItem -LiteralPath $ExtrasDir -Force | ForEach-Object { Copy-Item -LiteralPath $_.FullName -Destination $stage -Recurse -Force }\r\n" +
"  }\r\n" +
"  if (Test-Path -LiteralPath $OutZip) { Remove-Item -LiteralPath $OutZip -Force }\r\n" +
"  Compress-Archive -Path (Join-Path $stage '*') -DestinationPath $OutZip -Force\r\n" +
"  Remove-Item -LiteralPath $stage -Recurse -Force\r\n" +
"  Write-Output ('[bundle] OK ' + $OutZip)\r\n" +
"  try { Start-Process -FilePath explorer.exe -ArgumentList ([System.IO.Path]::GetDirectoryName($OutZip)) } catch {}\r\n" +
"  exit 0\r\n" +
"}\r\n" +
"catch {\r\n" +
"  Write-Output ('[bundle] ERROR ' + $_.Exception.Message)\r\n" +
"  exit 1\r\n" +
"}\r\n";
        /// <summary>
        /// PowerShell with a 120 s download timeout; on success it opens the folder holding the
        /// zip.
        /// </summary>
        private const string DirectDlScriptText =
"param(\r\n" +
"  [Parameter(Mandatory=$true)][string]$Url,\r\n" +
"  [Parameter(Mandatory=$true)][string]$OutZip\r\n" +
")\r\n" +
"$ErrorActionPreference = 'Stop'\r\n" +
"try {\r\n" +
"  [System.Net.ServicePointManager]::SecurityProtocol = [System.Net.SecurityProtocolType]::Tls12\r\n" +
"  $dir = [System.IO.Path]::GetDirectoryName($OutZip)\r\n" +
"  if ($dir -and -not (Test-Path -LiteralPath $dir)) { New-Item -ItemType Directory -Path $dir -Force | Out-Null }\r\n" +
"  if (Test-Path -LiteralPath $OutZip) { Remove-Item -LiteralPath $OutZip -Force }\r\n" +
"  # Download to a .part file first, then atomically rename. The final .zip only\r\n" +
"  # appears once it's fully written, so opening it can never hit a locked /\r\n" +
"  # half-written file (the 'Access to the Compressed (zipped) Folder is denied'\r\n" +
"  # error people get when they open a zip mid-download).\r\n" +
"  $part = $OutZip + '.part'\r\n" +
"  if (Test-Path -LiteralPath $part) { Remove-Item -LiteralPath $part -Force }\r\n" +
"  Invoke-WebRequest -Uri $Url -OutFile $part -UseBasicParsing -TimeoutSec 120\r\n" +
"  Move-Item -LiteralPath $part -Destination $OutZip -Force\r\n" +
"  Write-Output ('[dltpl] OK ' + $OutZip)\r\n" +
"  try { Start-Process -FilePath explorer.exe -ArgumentList $dir } catch {}\r\n" +
"  exit 0\r\n" +
"} catch {\r\n" +
"  Write-Output ('[dltpl] ERROR ' + $_.Exception.Message)\r\n" +
"  exit 1\r\n" +
"}\r\n";
        /// <summary>
        /// Same .part-then-rename download with a 60 s timeout, reporting only through the exit
        /// code.
        /// </summary>
        private const string FileDlScriptText =
"param(\r\n" +
"  [Parameter(Mandatory=$true)][string]$Url,\r\n" +
"  [Parameter(Mandatory=$true)][string]$Out\r\n" +
")\r\n" +
"$ErrorActionPreference = 'Stop'\r\n" +
"try {\r\n" +
"  [System.Net.ServicePointManager]::SecurityProtocol = [System.Net.SecurityProtocolType]::Tls12\r\n" +
"  $dir = [System.IO.Path]::GetDirectoryName($Out)\r\n" +
"  if ($dir -and -not (Test-Path -LiteralPath $dir)) { New-Item -ItemType Directory -Path $dir -Force | Out-Null }\r\n" +
"  $part = $Out + '.part'\r\n" +
"  if (Test-Path -LiteralPath $part) { Remove-Item -LiteralPath $part -Force }\r\n" +
"  Invoke-WebRequest -Uri $Url -OutFile $part -UseBasicParsing -TimeoutSec 60\r\n" +
"  Move-Item -LiteralPath $part -Destination $Out -Force\r\n" +
"  exit 0\r\n" +
"} catch { exit 1 }\r\n";

        private float _nextSigCheck;
        private int _lastSceneSig;
        /// <summary>
        /// The character-scene signature is compared at most every 0.5 s.
        /// </summary>
        private const float SigCheckInterval = 0.50f;
        private MaterialPropertyBlock _mpb;

        /// <summary>
        /// Read and cleared in Update, so the post-conversion work runs on the main thread;
        /// volatile makes a write from another thread visible there.
        /// </summary>
        private volatile bool _convertDone;
        private string _convertResult;
        /// <summary>
        /// Folder count before converting, used as the baseline for the added count.
        /// </summary>
        private int _convertBeforeCount;
        private int _convertPngCount;
        private float _convertStartTime;
        public bool IsConverting { get; private set; }
        public string LastConvertMessage { get; private set; }
        /// <summary>
        /// Real time since start, so it keeps counting while the game is paused; 0 when idle.
        /// </summary>
        public float ConvertElapsed { get { return IsConverting ? (Time.realtimeSinceStartup - _convertStartTime) : 0f; } }

        /// <summary>
        /// Update retries Subscribe every frame until it returns true.
        /// </summary>
        private bool _evtSubscribed;

        /// <summary>
        /// Both caches are rebuilt at most every AllMatsCacheSec (0.5 s).
        /// </summary>
        private SkinnedMeshRenderer[] _liveSmrCache;
        private float _liveSmrCacheTime;
        private Material[] _allMatsCache;
        private const float AllMatsCacheSec = 0.5f;

        /// <summary>
        /// Best-effort removal of the legacy Inbox folder. Deletes the inbox directly; if that fails
        /// or the folder is absent, it deletes the first sibling whose name matches ignoring case.
        /// All errors are swallowed.
        /// </summary>
        private static void TryNukeInbox(string inbox)
        {
            if (string.IsNullOrEmpty(inbox)) return;
            try
            {
                string parent = System.IO.Path.GetDirectoryName(inbox) ?? "";
                string name = System.IO.Path.GetFileName(inbox);
                if (System.IO.Directory.Exists(inbox))
                {
                    string e;
                    if (TryDeleteFolderHard(inbox, out e)) { UnityEngine.Debug.Log("[DART.UserSkin] removed legacy inbox folder."); return; }
                    // e can be null even on failure, which is why "(unknown)" is substituted.
                    UnityEngine.Debug.LogWarning("[DART.UserSkin] inbox folder still present: " + (e ?? "(unknown)"));
                }
                foreach (string d in System.IO.Directory.GetDirectories(parent))
                {
                    string bn = System.IO.Path.GetFileName(d);
                    if (!string.Equals(bn, name, StringComparison.OrdinalIgnoreCase)) continue;
                    string e2; if (TryDeleteFolderHard(d, out e2)) break;
                }
            }
            catch { }
        }

        private int _secCoverN;
        private static float s_secDiagNext;
        private Material _secDumpMat;
        private static bool _hotheadEyeDumped;

        private static float s_coverDiagNext;

        /// <summary>
        /// Win32 call that removes only an empty directory; SetLastError makes the error code
        /// readable through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool RemoveDirectory(string lpPathName);

        private SkinnedMeshRenderer[] _smrsAllThisScan;

        private string _appliedModelFolder;

        private static Texture2D s_whiteTex;
        private static Texture2D s_blackTex;
        private static Texture2D s_flatNormalTex;
        private static bool s_fireHairDumped;

        /// <summary>
        /// A spawn forces an immediate scan, a 2 s fast window, a character rescan and a fresh
        /// material list.
        /// </summary>
        private void OnCharacterSpawn()
        {
            _nextScanTime = 0f;
            _fastScanUntil = Time.unscaledTime + 2f;
            _charDirty = true;
            InvalidateMaterialCache();
        }

        /// <summary>
        /// Per frame: hook spawn events, sync part visibility, finish a completed conversion, check
        /// the scene signature, then run a scan when one is due and the director allows heavy work.
        /// </summary>
        private void Update()
        {
            if (!_evtSubscribed) _evtSubscribed = DartCharacterEvents.Subscribe(this, OnCharacterSpawn);
            try { DartCustomMesh.SyncPartVisibility(); } catch { }
            if (_convertDone)
            {
                _convertDone = false;
                IsConverting = false;
                try { Refresh(); } catch (Exception cx) { UnityEngine.Debug.LogWarning("[DART.UserSkin] post-convert refresh: " + cx.Message); }
                // added is after minus before; e.g. 3 before and 5 after gives "Converted 2
                // PNG(s). Skins now: 5.". A result from the converter itself takes priority over
                // this message.
                int after = CountSkinFolders();
                int added = after - _convertBeforeCount;
                string log = ReadConvertLogTail();
                UnityEngine.Debug.Log("[DART.UserSkin] ConvertInbox done. added=" + added + " before=" + _convertBeforeCount + " after=" + after + " elapsed=" + (Time.realtimeSinceStartup - _convertStartTime).ToString("F2") + "s\n" + log);
                if (!string.IsNullOrEmpty(_convertResult)) LastConvertMessage = _convertResult;
                else if (added > 0) LastConvertMessage = "Converted " + added + " PNG(s). Skins now: " + after + ".";
                else LastConvertMessage = "Convert finished but no new skins appeared (had " + _convertPngCount + " PNG(s)). See last_convert.log.";
                _convertResult = null;
            }

            // With no skins, signature checks and scans are skipped entirely.
            if (_skins.Count == 0) return;

            float now = Time.unscaledTime;
            if (now >= _nextSigCheck)
            {
                _nextSigCheck = now + SigCheckInterval;
                // The signature is computed only while some active skin is ready, which keeps idle
                // frames cheap.
                if (AnyActiveReadySkin())
                {
                    int sig = ComputeCharSceneSignature();
                    if (sig != _lastSceneSig)
                    {
                        _lastSceneSig = sig;
                        _nextScanTime = 0f;
                        InvalidateMaterialCache();
                        // The burst only extends a longer fast window and never shortens it.
                        float burstEnd = now + 1.5f;
                        if (burstEnd > _fastScanUntil) _fastScanUntil = burstEnd;
                    }
                }
            }

            if (now < _nextScanTime) return;
            // When heavy work is refused, _nextScanTime is left as it is, so the scan is retried
            // next frame; EndHeavy runs only after a successful begin.
            if (!DartDirector.TryBeginHeavy("Skin")) return;
            // E.g. at now 10 with _fastScanUntil 11.5 the next scan is due at 10.1; after the
            // window it is due 8 s later.
            float interval = now < _fastScanUntil ? FastScanInterval : ScanInterval;
            _nextScanTime = now + interval;
            try { ScanAndApplyAll(); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] scan: " + ex.Message); }
            finally { DartDirector.EndHeavy(); }
        }

        /// <summary>
        /// Returns the last 8 lines of last_convert.log in the inbox, or "" when the file is
        /// missing or can't be read.
        /// </summary>
        private string ReadConvertLogTail()
        {
            try
            {
                const int TailLines = 8;
                string log = System.IO.Path.Combine(InboxPath, "last_convert.log");
                if (!System.IO.File.Exists(log)) return "";
                List<string> all = ReadAllLinesSafe(log);
                int n0 = all.Count;
                int start = Math.Max(0, n0 - TailLines);
                var sb = new System.Text.StringBuilder();
                for (int i = start; i < n0; i++) sb.AppendLine(all[i]);
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another process still has it open for
        /// writing.
        /// </summary>
        private static List<string> ReadAllLinesSafe(string path)
        {
            var list = new List<string>();
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (var sr = new System.IO.StreamReader(fs, System.Text.Encoding.UTF8))
            {
                string ln;
                while ((ln = sr.ReadLine()) != null) list.Add(ln);
            }
            return list;
        }

        /// <summary>
        /// Truncates or creates the file and writes UTF-8 without a byte-order mark; null text
        /// writes an empty file.
        /// </summary>
        private static void WriteAllTextSafe(string path, string text)
        {
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
            using (var sw = new System.IO.StreamWriter(fs, new System.Text.UTF8Encoding(false)))
            {
                sw.Write(text ?? "");
            }
        }

        /// <summary>
        /// A failed search keeps the previous array (null the first time) but still updates the
        /// timestamp, so it isn't retried for 0.5 s.
        /// </summary>
        private SkinnedMeshRenderer[] GetSmrsCachedLive()
        {
            if (_liveSmrCache == null || Time.unscaledTime - _liveSmrCacheTime > AllMatsCacheSec)
            {
                try { _liveSmrCache = DartSceneScan.FindAll<SkinnedMeshRenderer>(); } catch { }
                _liveSmrCacheTime = Time.unscaledTime;
            }
            return _liveSmrCache;
        }

        /// <summary>
        /// FindObjectsOfTypeAll returns loaded material assets as well as scene ones; a failure
        /// keeps the old array until the next refresh.
        /// </summary>
        private Material[] GetAllMaterialsCached()
        {
            if (_allMatsCache == null || Time.unscaledTime - _allMatsCacheTime > AllMatsCacheSec)
            {
                try { _allMatsCache = Resources.FindObjectsOfTypeAll<Material>(); } catch { }
                _allMatsCacheTime = Time.unscaledTime;
            }
            return _allMatsCache;
        }

    }
}
