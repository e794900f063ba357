/*
 * Keeps one character's body material wearing a bundled costume texture while a persisted setting
 * is on, and puts the original textures back when it is switched off or the component is disabled
 * or destroyed. Switching on loads the texture once from a raw width/height/RGBA file and runs a
 * scan at once. Update then rescans on a timer that slows down once anything is patched. Each scan
 * walks every loaded Material, filters it by name tokens, and for each slot bound to a target
 * texture records the original in a stash list before binding the override. RestoreAll replays
 * that stash and clears it, so the stash is the only record of what was changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Replaces Darth Frogger's body texture with a custom costume texture
    /// via RUNTIME MATERIAL SWAP.
    ///
    /// MECHANIC
    ///
    ///   A scanner loop runs every ~1 s while Active. It enumerates every
    ///   loaded Material, picks the ones whose name matches the known body
    ///   material tokens, and swaps any texture slot bound to a known body
    ///   texture for our DART-loaded Texture2D.
    ///
    ///   On disable, every material slot we touched gets its ORIGINAL texture
    ///   reference restored. Nothing on disk is modified.
    ///
    /// The texture itself lives in darthfrogger.bin (raw RGBA32).
    /// </summary>
    internal sealed class DartCustomCharacter : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component, so
        /// destroying an older instance does not unset a newer one.
        /// </summary>
        public static DartCustomCharacter Instance { get; private set; }

        /// <summary>
        /// Key under which the on/off state is persisted through DartSettings; the getter defaults
        /// to false when nothing is stored.
        /// </summary>
        private const string SettingKey = "cc_darthfrogger";

        public bool Active
        {
            get => DartSettings.GetBool(SettingKey, false);
            set
            {
                // Returning early when the stored value already matches keeps repeated sets from
                // reloading, rescanning or restoring a second time.
                if (DartSettings.GetBool(SettingKey, false) == value) return;
                DartSettings.SetBool(SettingKey, value);
                Debug.Log("[DART.CustomCharacter] Active=" + value);

                // Switching on loads the texture, flags a diagnostic dump and scans at once;
                // switching off restores every stashed slot and empties the stash.
                if (value)
                {
                    // Loads first because ScanAndApply returns without doing anything while the
                    // override texture is missing.
                    EnsureOverrideTexture();
                    _diagPending = true;             // dump full state on first scan
                    _nextScanTime = 0f;              // force immediate scan
                    _nextHeartbeatLog = 0f;
                    // Scans synchronously so the swap appears as soon as the option is switched
                    // on, rather than on the next Update tick.
                    ScanAndApply();
                }
                else
                    RestoreAll();
            }
        }

        // Exposed so DartCustomCharacterSlot can render a preview thumbnail
        // using the actual override texture, not just a fallback swatch.
        public bool OverrideReady => _overrideTex != null;
        /// <summary>
        /// Both report 0 until the texture has loaded, so callers can size a preview without
        /// checking for null.
        /// </summary>
        public int OverrideWidth  => _overrideTex != null ? _overrideTex.width  : 0;
        public int OverrideHeight => _overrideTex != null ? _overrideTex.height : 0;
        /// <summary>
        /// Number of material slots currently swapped; Update uses a non-zero count to choose the
        /// slower scan cadence.
        /// </summary>
        public int PatchedCount   => _stash.Count;

        /// <summary>
        /// The Darth Frogger texture the runtime swap would apply. Lazy-loads
        /// darthfrogger.bin on first access and returns null if DART's assets
        /// aren't reachable.
        /// </summary>
        public Texture DarthFroggerPreview
        {
            get
            {
                // Triggers the one-time load. After a failed attempt this keeps returning null,
                // because _overrideTried blocks any retry.
                EnsureOverrideTexture();
                return _overrideTex;
            }
        }

        // Scan every ~1 s normally. Once the body material has been patched
        // we shouldn't keep hammering it, so back off to 15 s as a safety net.
        private float _nextScanTime = DartScanPhase.Next();
        /// <summary>
        /// Example: if a scan at unscaledTime 10 leaves the stash non-empty, the next scan runs at
        /// 25; with an empty stash it runs at 11.
        /// </summary>
        private const float ScanInterval = 1f;
        private const float SettledSafetySec = 15f;

        /// <summary>
        /// Stays false until DartCharacterEvents.Subscribe returns true, and Update retries every
        /// frame while Active until it does.
        /// </summary>
        private bool _evtSubscribed;

        // The character can respawn mid-match; force an immediate scan so the
        // patch lands on the new instance without waiting for the next tick.
        private void OnCharacterSpawn()
        {
            // Zero is always below Time.unscaledTime, so the next Update scans without waiting.
            if (Active) _nextScanTime = 0f;
        }

        // ------------------------------------------------------------------
        // Diagnose hook — forces one-shot diag mode: next ScanAndApply dumps
        // every Frogman-named material's shader, every texture property bound
        // on that material, and the name + dimensions of frogman-named
        // Texture2Ds in the scene.
        // ------------------------------------------------------------------
        private bool _diagPending;
        /// <summary>
        /// Next unscaledTime at which the "still hunting" line may be logged; switching on resets
        /// it to 0 so the first fruitless scan logs straight away.
        /// </summary>
        private float _nextHeartbeatLog;
        private const float HeartbeatLogInterval = 5f;

        /// <summary>
        /// Public entry for a one-off dump. It scans immediately regardless of Active, and that
        /// scan applies patches like any other.
        /// </summary>
        public void RequestDiagnose()
        {
            _diagPending = true;
            _nextScanTime = 0f;          // force immediate pass
            Debug.Log("[DART.CustomCharacter] Diagnose requested.");
            // A load exception is logged and swallowed so the scan below still runs; ScanAndApply
            // itself returns early when no texture is available.
            try { EnsureOverrideTexture(); } catch (Exception e) { Debug.LogWarning("[DART.CustomCharacter] preload during diagnose: " + e); }
            ScanAndApply();
        }

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        private void Awake()
        {
            Instance = this;
            // Preloading here makes OverrideReady and the preview available before the option is
            // ever switched on; a failure is only logged.
            try { EnsureOverrideTexture(); } catch (Exception e) { Debug.LogWarning("[DART.CustomCharacter] preload: " + e); }
            if (Active) _nextScanTime = 0f;     // force immediate scan on menu load
            Debug.Log("[DART.CustomCharacter] Awake. Active=" + Active + " OverrideReady=" + OverrideReady);
        }

        private void OnDestroy()
        {
            // Restores on destruction so the materials do not keep the override binding once this
            // component is gone.
            try { RestoreAll(); } catch (Exception e) { Debug.LogWarning("[DART.CustomCharacter] RestoreAll on destroy: " + e); }
            if (_overrideTex != null) { Destroy(_overrideTex); _overrideTex = null; }
            if (Instance == this) Instance = null;
        }

        private void OnDisable()
        {
            // Also restores when the component is merely disabled. If it is enabled again with
            // Active still on, the scan loop patches again into a fresh stash.
            try { RestoreAll(); } catch { }
        }

        private void Update()
        {
            // Nothing happens while the option is off, including the event subscription.
            if (!Active) return;
            // Keep trying to register the spawn callback until it sticks.
            if (!_evtSubscribed) _evtSubscribed = DartCharacterEvents.Subscribe(this, OnCharacterSpawn);
            if (Time.unscaledTime < _nextScanTime) return;

            // Patch already in place — slow scanning to a long safety-net cadence.
            float interval = _stash.Count > 0 ? SettledSafetySec : ScanInterval;
            // The next deadline is set before scanning, so an exception inside ScanAndApply still
            // waits a full interval instead of retrying every frame.
            _nextScanTime = Time.unscaledTime + interval;
            try { ScanAndApply(); }
            catch (Exception e) { Debug.LogWarning("[DART.CustomCharacter] scan: " + e); }
        }

        // ------------------------------------------------------------------
        // Texture load
        //
        // Format of darthfrogger.bin:
        //   int32 width
        //   int32 height
        //   RGBA32 raw pixels (w * h * 4 bytes)
        // ------------------------------------------------------------------

        private Texture2D _overrideTex;
        private bool _overrideTried;

        /// <summary>
        /// Loads at most once per component. _overrideTried is set before reading so that a
        /// missing, truncated or malformed file is not read again on every scan.
        /// </summary>
        private void EnsureOverrideTexture()
        {
            if (_overrideTex != null || _overrideTried) return;
            _overrideTried = true;
            try
            {
                byte[] raw = DartAssets.ReadAll("darthfrogger.bin");
                // A null read means the asset is unreachable; this returns silently and leaves
                // _overrideTex null.
                if (raw == null) return;
                if (raw.Length < 8)
                {
                    Debug.LogWarning("[DART.CustomCharacter] darthfrogger.bin truncated (" + raw.Length + " bytes)");
                    return;
                }
                int w = BitConverter.ToInt32(raw, 0);
                int h = BitConverter.ToInt32(raw, 4);
                // Example: w=512 and h=512 give 8 + 1,048,576 = 1,048,584, which must equal the
                // file length exactly; any extra or missing bytes reject the file.
                int expected = 8 + (w * h * 4);
                if (w <= 0 || h <= 0 || expected != raw.Length)
                {
                    Debug.LogWarning("[DART.CustomCharacter] darthfrogger.bin header mismatch w=" + w + " h=" + h + " bytes=" + raw.Length);
                    return;
                }

                // Apply(false, makeNoLongerReadable=true) frees the
                // system-memory copy.
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                tex.name = "DART.DarthFrogger";
                // HideAndDontSave keeps the texture out of the hierarchy and out of scene
                // unloading, so it persists while patched materials reference it.
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;
                tex.anisoLevel = 4;

                var rgba = new byte[w * h * 4];
                // Skips the 8-byte header so only pixel bytes reach LoadRawTextureData, whose
                // input must be exactly w*h*4 bytes for RGBA32 without mipmaps.
                Buffer.BlockCopy(raw, 8, rgba, 0, rgba.Length);
                tex.LoadRawTextureData(rgba);
                tex.Apply(false, true);  // false = keep mipmaps off; true = mark no longer readable, free RAM copy
                // Assigned only after a successful upload, so OverrideReady never reports a
                // half-built texture.
                _overrideTex = tex;
                Debug.Log("[DART.CustomCharacter] DarthFrogger texture loaded (" + w + "x" + h + ")");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DART.CustomCharacter] override load failed: " + e);
            }
        }

        // ------------------------------------------------------------------
        // Material scan + swap
        // ------------------------------------------------------------------

        private const string PrimaryTextureProp = "_MainTexture";

        /// <summary>
        /// Each entry records one material/property pair and the texture it held before the first
        /// swap; RestoreAll consumes these entries and then clears the list.
        /// </summary>
        private readonly List<Stash> _stash = new List<Stash>();

        // Texture-name set: we accept a texture binding as a "candidate" if its
        // name matches ANY of these entries (case-insensitive substring).
        private static readonly string[] s_targetTextureNames = new string[]
        {
            "SR_CH_Frogman_Costume_01_Skin_01_BaseColor",
        };

        // Material-name tokens (case-insensitive substring match) that mark
        // the body materials eligible for the override.
        private static readonly string[] s_targetMaterialTokens = new string[]
        {
            "SR_CH_Frogman_Costume_01_Skin_01",
            "SR_CH_Frogman_Costume_01_Master",
        };

        // Property name fallback list — kept for any non-standard shaders
        private static readonly string[] s_fallbackTextureProps = new string[]
        {
            "_MainTex", "_BaseMap", "_BaseColorMap", "_AlbedoMap", "_Albedo", "_Diffuse",
        };

        private void ScanAndApply()
        {
            // Without an override texture there is nothing to bind, so the scan, the diagnostics
            // and the heartbeat are all skipped.
            if (_overrideTex == null)
            {
                EnsureOverrideTexture();
                if (_overrideTex == null) return;
            }

            // One pass over all materials:
            //   • diag dump once per "Diagnose" request
            //   • heartbeat log every 5 s while the body hasn't been staged yet
            bool diag = _diagPending;
            // Cleared before the scan, so one request produces exactly one dump even if the scan
            // below throws.
            _diagPending = false;

            // FindObjectsOfTypeAll also returns loaded assets that are not in the active scene, so
            // a loaded costume material is covered even before any object uses it.
            var mats = Resources.FindObjectsOfTypeAll<Material>();
            if (mats == null) mats = new Material[0];
            int totalMats = mats.Length;
            int frogmanMats = 0;
            int candidateMats = 0;
            int patchedThisScan = 0;
            int alreadyPatched = 0;
            int candidateNoMatch = 0;

            if (diag)
                Debug.Log("[DART.CustomCharacter.DIAG] === BEGIN === totalMaterials=" + totalMats +
                          " overrideTex='" + (_overrideTex != null ? _overrideTex.name : "<null>") + "'");

            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                // Destroyed materials compare equal to null under Unity's overloaded equality and
                // are skipped.
                if (m == null) continue;
                string mname = m.name ?? "";
                // isFrogman only drives the counters and the diagnostic snapshot; whether a
                // material is patched depends solely on IsTargetMaterial.
                bool isFrogman = mname.IndexOf("Frogman", StringComparison.OrdinalIgnoreCase) >= 0;
                if (isFrogman) frogmanMats++;
                bool isCandidate = IsTargetMaterial(m);
                if (isCandidate) candidateMats++;

                // Per-material DIAG only on the diag pass.
                if (diag && isFrogman) LogMaterialSnapshot(m, isCandidate);
                if (!isCandidate) continue;

                // A candidate counts as patched if any slot changed now, as already patched if it
                // has any stash entry, and otherwise as having no matching slot.
                int patched = TryPatchMaterial(m, diag);
                if (patched > 0) patchedThisScan++;
                else if (IsAlreadyFullyPatched(m)) alreadyPatched++;
                else candidateNoMatch++;   // candidate but no slot matched a target
            }

            if (diag)
            {
                Debug.Log("[DART.CustomCharacter.DIAG] === END === totalMats=" + totalMats +
                          " frogmanMats=" + frogmanMats + " candidateMats=" + candidateMats +
                          " patchedThisScan=" + patchedThisScan +
                          " alreadyPatched=" + alreadyPatched +
                          " candidateNoMatch=" + candidateNoMatch +
                          " stashTotal=" + _stash.Count);

                // Also dump up to 40 Texture2Ds named frogman anywhere
                // in the scene so we can see whether the target name exists
                // at all.
                try
                {
                    var texes = Resources.FindObjectsOfTypeAll<Texture2D>();
                    int dumped = 0;
                    // Logs at most 40 names, while texes.Length still reports how many textures
                    // were scanned.
                    for (int i = 0; i < texes.Length && dumped < 40; i++)
                    {
                        var t = texes[i];
                        if (t == null) continue;
                        string nm = t.name ?? "";
                        if (nm.IndexOf("Frogman", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        Debug.Log("[DART.CustomCharacter.DIAG]   tex name='" + nm + "' " + t.width + "x" + t.height);
                        dumped++;
                    }
                    Debug.Log("[DART.CustomCharacter.DIAG]   frogman-named textures dumped=" + dumped + " (of totalTex=" + texes.Length + ")");
                }
                catch (Exception e) { Debug.LogWarning("[DART.CustomCharacter.DIAG] texture dump: " + e); }
            }

            // The heartbeat fires only while nothing is stashed, so once a patch lands the log
            // goes quiet.
            if (patchedThisScan > 0)
                Debug.Log("[DART.CustomCharacter] patched " + patchedThisScan + " material(s) this scan (total stashed=" + _stash.Count + ")");
            else if (Active && _stash.Count == 0 && Time.unscaledTime >= _nextHeartbeatLog)
            {
                // Heartbeat: log at most every HeartbeatLogInterval so we can
                // see the scanner is alive without flooding the log.
                _nextHeartbeatLog = Time.unscaledTime + HeartbeatLogInterval;
                Debug.Log("[DART.CustomCharacter] still hunting — totalMats=" + totalMats +
                          " frogmanMats=" + frogmanMats + " candidateMats=" + candidateMats +
                          ". Pick Frogman in character select to load the costume materials.");
            }
        }

        /// <summary>
        /// Returns true when any slot of this material has a stash entry, compared by reference; it
        /// does not check that every matching slot is swapped.
        /// </summary>
        private bool IsAlreadyFullyPatched(Material m)
        {
            for (int i = 0; i < _stash.Count; i++)
                if (ReferenceEquals(_stash[i].Mat, m))
                    return true;
            return false;
        }

        private void LogMaterialSnapshot(Material m, bool isCandidate)
        {
            try
            {
                string shaderName = m.shader != null ? m.shader.name : "<null>";
                Debug.Log("[DART.CustomCharacter.DIAG]   mat='" + m.name + "' candidate=" + isCandidate + " shader='" + shaderName + "'");

                // List every texture property bound on this material so we
                // can see the slot names and the texture pointed at each.
                string[] props = null;
                // A failure reading the property names is treated the same as an empty list.
                try { props = m.GetTexturePropertyNames(); } catch { }
                if (props == null || props.Length == 0)
                {
                    Debug.Log("[DART.CustomCharacter.DIAG]     <no texture properties>");
                    return;
                }
                for (int i = 0; i < props.Length; i++)
                {
                    string prop = props[i];
                    Texture t = null;
                    try { t = m.GetTexture(prop); } catch { }
                    string tName = t != null ? t.name : "<null>";
                    int w = t != null ? t.width : 0, h = t != null ? t.height : 0;
                    Debug.Log("[DART.CustomCharacter.DIAG]     prop='" + prop + "' tex='" + tName + "' " + w + "x" + h);
                }

                // Dump the outline / rim / tint colours and scalar floats
                // present on the material.
                foreach (string propName in new string[] { "_OutlineColor", "_OutlineColour", "_RimColor", "_RimColour", "_EdgeColor", "_FresnelColor", "_BaseColor", "_Color", "_Tint" })
                {
                    // Each name is probed in its own try, so an error on one property does not
                    // stop the rest of the dump.
                    try
                    {
                        if (!m.HasProperty(propName)) continue;
                        Color c = m.GetColor(propName);
                        Debug.Log("[DART.CustomCharacter.DIAG]     color '" + propName + "' = #" + ColorUtility.ToHtmlStringRGBA(c));
                    }
                    catch { }
                }
                foreach (string propName in new string[] { "_OutlineWidth", "_RimPower", "_OutlineThickness" })
                {
                    try
                    {
                        if (!m.HasProperty(propName)) continue;
                        float f = m.GetFloat(propName);
                        Debug.Log("[DART.CustomCharacter.DIAG]     float '" + propName + "' = " + f);
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DART.CustomCharacter.DIAG] LogMaterialSnapshot: " + e);
            }
        }

        /// <summary>
        /// Example: a material named "sr_ch_frogman_costume_01_master (Instance)" matches the
        /// second token, because the comparison ignores case and accepts substrings.
        /// </summary>
        private static bool IsTargetMaterial(Material m)
        {
            string raw = m.name ?? "";
            for (int i = 0; i < s_targetMaterialTokens.Length; i++)
            {
                if (raw.IndexOf(s_targetMaterialTokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private int TryPatchMaterial(Material m, bool diag)
        {
            int patchedThis = 0;
            // Dedup property names — fallback list may overlap with engine-
            // discovered names from GetTexturePropertyNames().
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

            // PRIMARY: the body diffuse property. ALWAYS try this first.
            if (seen.Add(PrimaryTextureProp))
                patchedThis += TryPatchSlot(m, PrimaryTextureProp, diag);

            // Standard Unity names
            for (int i = 0; i < s_fallbackTextureProps.Length; i++)
            {
                // Fallback names that the shader does not define are rejected in TryPatchSlot by
                // HasProperty, so trying them costs only a lookup.
                string prop = s_fallbackTextureProps[i];
                if (seen.Add(prop)) patchedThis += TryPatchSlot(m, prop, diag);
            }

            // Discovered names — catches whatever this shader actually uses.
            try
            {
                // Names already tried above are skipped through seen, so each slot is patched at
                // most once per call.
                string[] allProps = m.GetTexturePropertyNames();
                if (allProps != null)
                {
                    for (int i = 0; i < allProps.Length; i++)
                    {
                        string prop = allProps[i];
                        if (seen.Add(prop)) patchedThis += TryPatchSlot(m, prop, diag);
                    }
                }
            }
            catch (Exception e)
            {
                if (diag) Debug.LogWarning("[DART.CustomCharacter.DIAG]   GetTexturePropertyNames(" + m.name + "): " + e.Message);
            }

            // The count is per slot, so a material with two matching slots returns 2; ScanAndApply
            // only compares it against zero.
            return patchedThis;
        }

        private int TryPatchSlot(Material m, string prop, bool diag)
        {
            try
            {
                if (!m.HasProperty(prop)) return 0;
                Texture cur = m.GetTexture(prop);
                // An empty slot has nothing to identify as a target texture, so it is left alone.
                if (cur == null)
                {
                    if (diag) Debug.Log("[DART.CustomCharacter.DIAG]     slot '" + prop + "' bound=<null>");
                    return 0;
                }

                if (diag) Debug.Log("[DART.CustomCharacter.DIAG]     slot '" + prop + "' bound='" + cur.name + "' " + cur.width + "x" + cur.height);

                // 1) Already our texture? Skip.
                if (ReferenceEquals(cur, _overrideTex)) return 0;

                // 2) Not an asset we should be replacing? Skip.
                if (!IsTargetTexture(cur)) return 0;

                // 3) Stash + swap.
                if (!IsAlreadyStashed(m, prop))
                {
                    // Only the first swap of a slot is stashed, so Original keeps the texture that
                    // was bound before any patch.
                    _stash.Add(new Stash { Mat = m, Prop = prop, Original = cur });
                }
                // If the slot was stashed earlier and has been rebound since, the swap is redone
                // here without a new entry, and RestoreAll still uses the first original.
                m.SetTexture(prop, _overrideTex);
                Debug.Log("[DART.CustomCharacter] PATCH mat='" + m.name + "' slot='" + prop + "' was='" + cur.name + "'");
                return 1;
            }
            catch (Exception e)
            {
                // Errors are counted as no patch; they are logged only during a diagnostic pass,
                // to keep regular scans quiet.
                if (diag) Debug.LogWarning("[DART.CustomCharacter.DIAG]   slot '" + prop + "' err: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Example: a texture named "SR_CH_Frogman_Costume_01_Skin_01_BaseColor_HD" matches through
        /// the substring test; an empty name never matches.
        /// </summary>
        private static bool IsTargetTexture(Texture t)
        {
            string n = t.name ?? "";
            if (string.IsNullOrEmpty(n)) return false;
            for (int i = 0; i < s_targetTextureNames.Length; i++)
            {
                if (string.Equals(n, s_targetTextureNames[i], StringComparison.OrdinalIgnoreCase))
                    return true;
                if (n.IndexOf(s_targetTextureNames[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private bool IsAlreadyStashed(Material m, string prop)
        {
            for (int i = 0; i < _stash.Count; i++)
            {
                var s = _stash[i];
                // Materials are compared by reference and property names by ordinal string
                // equality.
                if (ReferenceEquals(s.Mat, m) && s.Prop == prop) return true;
            }
            return false;
        }

        private void RestoreAll()
        {
            for (int i = 0; i < _stash.Count; i++)
            {
                var s = _stash[i];
                try
                {
                    // The Unity null check skips materials destroyed since the swap; their entries
                    // are still dropped by the Clear below.
                    if (s.Mat != null && s.Mat.HasProperty(s.Prop))
                        s.Mat.SetTexture(s.Prop, s.Original);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[DART.CustomCharacter] restore " + s.Prop + ": " + e.Message);
                }
            }
            if (_stash.Count > 0)
                Debug.Log("[DART.CustomCharacter] restored " + _stash.Count + " material slot(s)");
            // Clearing resets PatchedCount to 0, which also returns Update to the 1 s scan
            // cadence.
            _stash.Clear();
        }

        /// <summary>
        /// Held in a List as a value type, so reads return copies; the fields are set only once,
        /// when the entry is created.
        /// </summary>
        private struct Stash
        {
            public Material Mat;
            public string Prop;
            public Texture Original;
        }
    }
}
