/*
 * Runs one skin pass per scan over the scene's skinned renderers. It first works out which skins
 * are active and usable, reconciles custom models through DartCustomMesh, and gives each distinct
 * material to the skins whose body token or head prefix it matches. It then runs the head-cover,
 * outline and self-scope passes per renderer, and finally swaps or restores model meshes. Texture
 * and colour changes go through stash helpers that keep the first-seen original on the Skin so it
 * can be restored later. The per-scan caches (_rootMats, _variantByParent, _smrsAllThisScan) are
 * valid only inside ScanAndApplyAll, which resets them before the core pass and clears the
 * renderer array afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Dart.Runtime
{
    internal sealed partial class DartUserSkin : MonoBehaviour
    {
        // Binds a replacement texture, remembering the original binding the first time a slot is touched.
        private static void BindTexStash(Skin s, Material m, string prop, Texture tex)
        {
            // Any exception from the material calls is swallowed, so one bad material leaves the
            // slot unchanged and the scan continues.
            try
            {
                if (m == null || tex == null || !m.HasProperty(prop))
                {
                    return;
                }
                Texture current = m.GetTexture(prop);
                // Returning when the slot already holds the replacement keeps the stash from ever
                // recording our own texture as the "original" on a repeated scan.
                if (ReferenceEquals(current, tex))
                {
                    return;
                }
                // Only the first touch of a material/property pair is stashed, so later calls
                // never overwrite the true original with an earlier replacement.
                if (!IsTexStashed(s, m, prop))
                {
                    s.TexStash.Add(new TextureStash { Mat = m, Prop = prop, Original = current });
                }
                m.SetTexture(prop, tex);
            }
            catch
            {
            }
        }

        // Sets a colour's RGB exactly (alpha kept), remembering the original the first time.
        private static void SetColorExactStash(Skin s, Material m, string prop, Color col)
        {
            try
            {
                if (m == null || !m.HasProperty(prop))
                {
                    return;
                }
                Color current = m.GetColor(prop);
                // Unlike textures, the colour is written on every call even when unchanged; only
                // the stash is limited to the first call.
                if (!IsColorStashed(s, m, prop))
                {
                    s.ColorStash.Add(new ColorStash { Mat = m, Prop = prop, Original = current });
                }
                // Example: current (0.2, 0.3, 0.4, 0.5) with col (1, 0, 0, 1) gives (1, 0, 0,
                // 0.5), so the material's own transparency survives the tint.
                m.SetColor(prop, new Color(col.r, col.g, col.b, current.a));
            }
            catch
            {
            }
        }

        /// <summary>
        /// EnsureAccent runs before the loop because every property in s_fireHairColorProps is
        /// tinted with s.AccentDir.
        /// </summary>
        private static void TintFireHairShared(Skin s, Material m)
        {
            EnsureAccent(s);
            for (int i = 0; i < s_fireHairColorProps.Length; i++)
            {
                TintColorPropShared(s, m, s_fireHairColorProps[i], s.AccentDir);
            }
        }

        /// <summary>
        /// Same accent preparation as the fire-hair tint, but only the single "_MainColor_1"
        /// property is tinted.
        /// </summary>
        private static void TintHotheadEyesShared(Skin s, Material m)
        {
            EnsureAccent(s);
            TintColorPropShared(s, m, "_MainColor_1", s.AccentDir);
        }

        /// <summary>
        /// Returns the first texture property whose bound texture is a head base-colour map, or
        /// null. Head membership comes either from the material name, in which case every texture
        /// on it qualifies, or from each texture's own name.
        /// </summary>
        private static string FindHeadBaseColorSlot(Material m, string charPrefix, bool includeHair)
        {
            string[] props;
            try
            {
                // GetTexturePropertyNames can throw on some materials; that is reported as "no
                // slot" rather than an error.
                props = m.GetTexturePropertyNames();
            }
            catch
            {
                return null;
            }
            if (props == null)
            {
                return null;
            }
            bool matIsHead = NameHasHeadMarker(m.name, charPrefix, includeHair);
            for (int i = 0; i < props.Length; i++)
            {
                string prop = props[i];
                Texture tex;
                try
                {
                    // Per-property failures skip just that property, so one broken slot doesn't
                    // hide the others.
                    if (!m.HasProperty(prop))
                    {
                        continue;
                    }
                    tex = m.GetTexture(prop);
                }
                catch
                {
                    continue;
                }
                if (tex == null)
                {
                    continue;
                }
                string texName = tex.name;
                if (string.IsNullOrEmpty(texName))
                {
                    continue;
                }
                // When the material itself isn't marked as head, each texture must carry the
                // marker in its own name.
                if (!matIsHead && !NameHasHeadMarker(texName, charPrefix, includeHair))
                {
                    continue;
                }
                // A slot qualifies when its texture name contains "BaseColor" or "Albedo"
                // case-insensitively, or when it is the primary slot. Property order decides the
                // winner, so the first qualifying slot is returned.
                if (texName.IndexOf("BaseColor", StringComparison.OrdinalIgnoreCase) >= 0
                    || texName.IndexOf("Albedo", StringComparison.OrdinalIgnoreCase) >= 0
                    || prop == PrimaryTextureProp)
                {
                    return prop;
                }
            }
            return null;
        }

        private static bool NameHasHairMarker(string name, string charPrefix)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(charPrefix))
            {
                return false;
            }
            // Only the text after the first occurrence of the prefix is checked, so hair words
            // before the prefix don't count.
            int idx = name.IndexOf(charPrefix, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return false;
            }
            string rest = name.Substring(idx + charPrefix.Length);
            // Example with prefix "Abc_": "M_Abc_Hair_01" gives rest "Hair_01", so the result is
            // true. "M_Abc_Hair_Fire" is excluded as fire hair, and "Hair_Abc_Body" gives rest
            // "Body", so it is false.
            return rest.IndexOf("Hair", StringComparison.OrdinalIgnoreCase) >= 0
                && rest.IndexOf("Hair_Fire", StringComparison.OrdinalIgnoreCase) < 0
                && rest.IndexOf("FireHair", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Like the head search, but membership comes from a caller-supplied hint. It returns null
        /// when either the hint or the prefix is empty.
        /// </summary>
        private static string FindHintedBaseColorSlot(Material m, string charPrefix, string hint)
        {
            if (string.IsNullOrEmpty(hint) || string.IsNullOrEmpty(charPrefix))
            {
                return null;
            }
            string[] props;
            try
            {
                props = m.GetTexturePropertyNames();
            }
            catch
            {
                return null;
            }
            if (props == null)
            {
                return null;
            }
            // The stem drops a trailing "_BaseColor" part: hint "Head_BaseColor" gives stem
            // "Head". A hint that starts with "_BaseColor" (index 0) keeps the whole hint as its
            // stem.
            string stem = hint;
            int baseIdx = hint.IndexOf("_BaseColor", StringComparison.OrdinalIgnoreCase);
            if (baseIdx > 0)
            {
                stem = hint.Substring(0, baseIdx);
            }
            // When the material name after the prefix contains the stem, every base-colour texture
            // on it is accepted without checking texture names.
            bool matHasStem = false;
            try
            {
                string matName = m.name ?? "";
                int prefixIdx = matName.IndexOf(charPrefix, StringComparison.OrdinalIgnoreCase);
                if (prefixIdx >= 0)
                {
                    // Any failure reading the name leaves matHasStem false, which falls back to
                    // the stricter per-texture test.
                    matHasStem = matName.Substring(prefixIdx + charPrefix.Length).IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
            }
            for (int i = 0; i < props.Length; i++)
            {
                string prop = props[i];
                Texture tex;
                try
                {
                    if (!m.HasProperty(prop))
                    {
                        continue;
                    }
                    tex = m.GetTexture(prop);
                }
                catch
                {
                    continue;
                }
                if (tex == null)
                {
                    continue;
                }
                string texName = tex.name;
                if (string.IsNullOrEmpty(texName))
                {
                    continue;
                }
                // Without a material-level match, the texture name must contain both the character
                // prefix and the full hint, not just the stem.
                bool texMatches = matHasStem
                    || (texName.IndexOf(charPrefix, StringComparison.OrdinalIgnoreCase) >= 0
                        && texName.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!texMatches)
                {
                    continue;
                }
                // Same acceptance rule as the head search: BaseColor or Albedo in the texture
                // name, or the primary slot.
                if (texName.IndexOf("BaseColor", StringComparison.OrdinalIgnoreCase) >= 0
                    || texName.IndexOf("Albedo", StringComparison.OrdinalIgnoreCase) >= 0
                    || prop == PrimaryTextureProp)
                {
                    return prop;
                }
            }
            return null;
        }

        /// <summary>
        /// Mirrors the head search using the hair marker, so fire-hair materials and textures are
        /// never returned here.
        /// </summary>
        private static string FindHairBaseColorSlot(Material m, string charPrefix)
        {
            string[] props;
            try
            {
                props = m.GetTexturePropertyNames();
            }
            catch
            {
                return null;
            }
            if (props == null)
            {
                return null;
            }
            bool matIsHair = NameHasHairMarker(m.name, charPrefix);
            for (int i = 0; i < props.Length; i++)
            {
                string prop = props[i];
                Texture tex;
                try
                {
                    if (!m.HasProperty(prop))
                    {
                        continue;
                    }
                    tex = m.GetTexture(prop);
                }
                catch
                {
                    continue;
                }
                if (tex == null)
                {
                    continue;
                }
                string texName = tex.name;
                if (string.IsNullOrEmpty(texName))
                {
                    continue;
                }
                // The material-level hair marker, when present, admits every texture on the
                // material.
                if (!matIsHair && !NameHasHairMarker(texName, charPrefix))
                {
                    continue;
                }
                if (texName.IndexOf("BaseColor", StringComparison.OrdinalIgnoreCase) >= 0
                    || texName.IndexOf("Albedo", StringComparison.OrdinalIgnoreCase) >= 0
                    || prop == PrimaryTextureProp)
                {
                    return prop;
                }
            }
            return null;
        }

        // Resets the property blocks written on every renderer that received a head cover.
        private void ClearAllHeadCovered()
        {
            // Skips the loop entirely when no renderer has been covered since the last clear.
            if (_headCoveredRenderers.Count == 0)
            {
                return;
            }
            foreach (Renderer r in _headCoveredRenderers)
            {
                // Destroyed renderers compare equal to null in Unity and are skipped; they are
                // still dropped by the Clear below.
                if (r != null)
                {
                    ClearHeadCover(r);
                }
            }
            _headCoveredRenderers.Clear();
        }

        /// <summary>
        /// Overwrites each submesh's property block with an empty one, which removes any
        /// per-renderer overrides. The submesh count is taken from sharedMaterials.
        /// </summary>
        private void ClearHeadCover(Renderer R)
        {
            try
            {
                Material[] mats = R.sharedMaterials;
                int count = mats != null ? mats.Length : 0;
                if (count == 0)
                {
                    return;
                }
                // One empty block is reused for every index because SetPropertyBlock only reads
                // from it.
                MaterialPropertyBlock empty = new MaterialPropertyBlock();
                for (int i = 0; i < count; i++)
                {
                    // A per-index try lets the remaining submeshes be cleared when one index
                    // throws.
                    try
                    {
                        R.SetPropertyBlock(empty, i);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both caches map transforms to results that can change between scans, so they must be
        /// emptied before each scan; ScanAndApplyAll does this first.
        /// </summary>
        private void ResetPerScanCaches()
        {
            _rootMats.Clear();
            _variantByParent.Clear();
        }

        // Union of the shared materials of every SkinnedMeshRenderer under root, memoized per scan.
        private List<Material> RootMaterials(Transform root)
        {
            List<Material> mats;
            // The cache is keyed by the root Transform, so repeated LOD or parent lookups in one
            // scan cost one hierarchy walk.
            if (_rootMats.TryGetValue(root, out mats))
            {
                return mats;
            }
            mats = new List<Material>(12);
            try
            {
                // Passing true includes inactive children, so hidden LOD levels also contribute
                // materials.
                SkinnedMeshRenderer[] smrs = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (smrs != null)
                {
                    for (int i = 0; i < smrs.Length; i++)
                    {
                        SkinnedMeshRenderer smr = smrs[i];
                        if (smr == null)
                        {
                            continue;
                        }
                        // s_matScratch is a shared static buffer; it is cleared before every fill,
                        // and its contents are only valid until the next fill anywhere in this
                        // class.
                        s_matScratch.Clear();
                        try
                        {
                            smr.GetSharedMaterials(s_matScratch);
                        }
                        catch
                        {
                            continue;
                        }
                        for (int j = 0; j < s_matScratch.Count; j++)
                        {
                            Material mat = s_matScratch[j];
                            // The linear Contains keeps first-seen order and removes duplicates;
                            // the lists stay small, with a starting capacity of 12.
                            if (mat != null && !mats.Contains(mat))
                            {
                                mats.Add(mat);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // The result is cached even when empty or cut short by an exception, so a failing root
            // isn't queried again in this scan.
            _rootMats[root] = mats;
            return mats;
        }

        /// <summary>
        /// Resolves a renderer to a skin in this order: its own materials, then all materials under
        /// its LODGroup root, then a cached answer for its parent, and finally a walk up to four
        /// ancestors scanning their renderers. Both hits and misses are cached so sibling renderers
        /// resolve cheaply.
        /// </summary>
        private Skin FindVariantForRenderer(Renderer R, List<Skin> outs)
        {
            s_matScratch.Clear();
            try
            {
                // If reading the materials fails, the scratch list stays empty and the direct
                // match simply finds nothing.
                R.GetSharedMaterials(s_matScratch);
            }
            catch
            {
            }
            Skin direct = MatchVariantList(s_matScratch, outs);
            if (direct != null)
            {
                return direct;
            }
            LODGroup lod = null;
            try
            {
                // The search starts at R itself and, with true, also considers inactive ancestors.
                lod = R.GetComponentInParent<LODGroup>(true);
            }
            catch
            {
            }
            if (lod != null)
            {
                Transform lodRoot = lod.transform;
                Skin cached;
                if (_variantByParent.TryGetValue(lodRoot, out cached))
                {
                    return cached;
                }
                Skin resolved = MatchVariantList(RootMaterials(lodRoot), outs);
                // A null result is cached too, so other renderers under the same LOD root return
                // at once without rescanning.
                _variantByParent[lodRoot] = resolved;
                return resolved;
            }
            Transform parent = R.transform.parent;
            Skin parentHit;
            // TryGetValue also succeeds for a cached null, so a parent already found to have no
            // match ends the search here.
            if (parent != null && _variantByParent.TryGetValue(parent, out parentHit))
            {
                return parentHit;
            }
            Transform walk = R.transform;
            // The depth limit checks at most the parent, grandparent and two further ancestors.
            for (int depth = 0; depth < 4 && walk != null; depth++)
            {
                walk = walk.parent;
                if (walk == null)
                {
                    break;
                }
                SkinnedMeshRenderer[] smrs;
                try
                {
                    smrs = walk.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                }
                catch
                {
                    break;
                }
                if (smrs == null)
                {
                    continue;
                }
                // Higher ancestors only contain more renderers than this one, so climbing stops at
                // the first ancestor holding more than 64.
                if (smrs.Length > 64)
                {
                    break;
                }
                // With 13 to 64 renderers, the walk continues only if this ancestor sits under an
                // LODGroup or has exactly one LODGroup below it. Example: 20 renderers, no
                // LODGroup above and two below, so the walk stops.
                if (smrs.Length > 12)
                {
                    bool underLod = false;
                    try
                    {
                        // This overload includes walk itself in the search.
                        underLod = walk.GetComponentInParent<LODGroup>() != null;
                    }
                    catch
                    {
                    }
                    if (!underLod)
                    {
                        int lodCount = 0;
                        try
                        {
                            LODGroup[] lods = walk.GetComponentsInChildren<LODGroup>(true);
                            lodCount = lods != null ? lods.Length : 0;
                        }
                        catch
                        {
                        }
                        if (lodCount != 1)
                        {
                            break;
                        }
                    }
                }
                for (int i = 0; i < smrs.Length; i++)
                {
                    if (smrs[i] == null)
                    {
                        continue;
                    }
                    s_matScratch.Clear();
                    try
                    {
                        smrs[i].GetSharedMaterials(s_matScratch);
                    }
                    catch
                    {
                        continue;
                    }
                    Skin hit = MatchVariantList(s_matScratch, outs);
                    if (hit != null)
                    {
                        // The hit is cached under R's immediate parent, not under the ancestor
                        // where it was found, so siblings hit the check above.
                        if (parent != null)
                        {
                            _variantByParent[parent] = hit;
                        }
                        return hit;
                    }
                }
            }
            // A miss is recorded as null so siblings skip the ancestor walk in this scan.
            if (parent != null)
            {
                _variantByParent[parent] = null;
            }
            return null;
        }

        /// <summary>
        /// Returns the first skin, in list order, whose body token matches the first eligible
        /// material. Material order takes priority over skin order. Empty-named and shadow or
        /// outline materials never match.
        /// </summary>
        private static Skin MatchVariant(Material[] mats, List<Skin> outs)
        {
            if (mats == null)
            {
                return null;
            }
            for (int i = 0; i < mats.Length; i++)
            {
                Material mat = mats[i];
                if (mat == null)
                {
                    continue;
                }
                string name = mat.name;
                if (string.IsNullOrEmpty(name) || IsDropShadowOrOutlineMat(name))
                {
                    continue;
                }
                for (int j = 0; j < outs.Count; j++)
                {
                    Skin s = outs[j];
                    if (BodyTokenMatches(mat, s))
                    {
                        return s;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same matching rule as the array version, for List inputs such as the scratch buffer and
        /// RootMaterials.
        /// </summary>
        private static Skin MatchVariantList(List<Material> mats, List<Skin> outs)
        {
            if (mats == null)
            {
                return null;
            }
            for (int i = 0; i < mats.Count; i++)
            {
                Material mat = mats[i];
                if (mat == null)
                {
                    continue;
                }
                string name = mat.name;
                if (string.IsNullOrEmpty(name) || IsDropShadowOrOutlineMat(name))
                {
                    continue;
                }
                for (int j = 0; j < outs.Count; j++)
                {
                    Skin s = outs[j];
                    if (BodyTokenMatches(mat, s))
                    {
                        return s;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// matName must not be null once any skin yields a prefix, since IndexOf is called on it.
        /// The match is a case-insensitive substring test.
        /// </summary>
        private static bool PrefixMatchesAny(string matName, List<Skin> outs)
        {
            for (int i = 0; i < outs.Count; i++)
            {
                string prefix = OutlinePrefix(outs[i]);
                if (!string.IsNullOrEmpty(prefix) && matName.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        // True when some renderer in the scene (inactive included) carries the skin's costume token.
        private bool CharSlotEquipped(Skin cs)
        {
            // A skin without a target token can never be considered equipped.
            if (cs == null || string.IsNullOrEmpty(cs.TargetToken))
            {
                return false;
            }
            // Inside a scan with model skins, this reuses the array gathered for the scan.
            // Otherwise every call does its own scene-wide search.
            SkinnedMeshRenderer[] smrs = _smrsAllThisScan;
            if (smrs == null)
            {
                try
                {
                    smrs = DartSceneScan.FindAllIncludingInactive<SkinnedMeshRenderer>();
                }
                catch
                {
                    return false;
                }
            }
            if (smrs == null)
            {
                return false;
            }
            for (int i = 0; i < smrs.Length; i++)
            {
                SkinnedMeshRenderer smr = smrs[i];
                if (smr == null)
                {
                    continue;
                }
                // The shared scratch buffer is refilled for each renderer, so it holds only the
                // current renderer's materials.
                s_matScratch.Clear();
                try
                {
                    smr.GetSharedMaterials(s_matScratch);
                }
                catch
                {
                    continue;
                }
                List<Material> mats = s_matScratch;
                for (int j = 0; j < mats.Count; j++)
                {
                    Material mat = mats[j];
                    if (mat == null || string.IsNullOrEmpty(mat.name))
                    {
                        continue;
                    }
                    // The primary token is tested first, then each non-empty extra target; any
                    // single material carrying any token is enough.
                    if (MaterialCarriesToken(mat, cs.TargetToken))
                    {
                        return true;
                    }
                    if (cs.ExtraTargets != null)
                    {
                        for (int k = 0; k < cs.ExtraTargets.Count; k++)
                        {
                            if (!string.IsNullOrEmpty(cs.ExtraTargets[k]) && MaterialCarriesToken(mat, cs.ExtraTargets[k]))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when s_perfBuckets is off. If the flag turns on between this call and PE, PE
        /// receives 0 as the start value.
        /// </summary>
        private static long PB()
        {
            if (!s_perfBuckets)
            {
                return 0L;
            }
            return DartPerfProbe.Begin();
        }

        /// <summary>
        /// Records the bucket only while s_perfBuckets is set, so disabled timing costs only a flag
        /// check.
        /// </summary>
        private static void PE(long ts, string name)
        {
            if (s_perfBuckets)
            {
                DartPerfProbe.EndBucketOnly(ts, name);
            }
        }

        private void ScanAndApplyAll()
        {
            // Caches must be emptied before the core pass because FindVariantForRenderer and
            // RootMaterials trust them for the whole scan.
            ResetPerScanCaches();
            _smrsAllThisScan = null;
            try
            {
                ScanAndApplyAllCore();
            }
            finally
            {
                // The finally block clears the renderer array even on an exception, so
                // CharSlotEquipped called outside a scan falls back to a fresh search instead of a
                // stale array.
                _smrsAllThisScan = null;
            }
        }

        private void ScanAndApplyAllCore()
        {
            // A skin is usable when it is active and either has its textures ready or is a model
            // skin.
            bool anyUsable = false;
            for (int i = 0; i < _skins.Count; i++)
            {
                if (IsActive(_skins[i].Id) && (_skins[i].TexReady || _skins[i].IsModel))
                {
                    anyUsable = true;
                    break;
                }
            }
            if (!anyUsable)
            {
                // With nothing usable, ReconcileModels receives no specs and every head-cover,
                // outline, self-mask and model-mesh change is undone before returning.
                try
                {
                    DartCustomMesh.ReconcileModels(null, false);
                }
                catch
                {
                }
                ClearAllHeadCovered();
                ClearAllOutlinedRenderers();
                ClearAllSelfMasked();
                MaybeApplyModelMesh(false);
                return;
            }

            // The search that includes inactive renderers runs only when an active model skin
            // exists, and CharSlotEquipped then reuses its result.
            bool anyModel = false;
            for (int i = 0; i < _skins.Count; i++)
            {
                if (_skins[i].IsModel && IsActive(_skins[i].Id))
                {
                    anyModel = true;
                    break;
                }
            }
            long tsModels = PB();
            if (anyModel)
            {
                try
                {
                    _smrsAllThisScan = DartSceneScan.FindAllIncludingInactive<SkinnedMeshRenderer>();
                }
                catch
                {
                    _smrsAllThisScan = null;
                }
            }
            // DartCustomMesh sees the scan's renderer array only while ApplyActiveModels runs; the
            // finally block detaches it even if that call throws.
            DartCustomMesh.ScanRenderers = _smrsAllThisScan;
            try
            {
                ApplyActiveModels(_charDirty);
            }
            finally
            {
                DartCustomMesh.ScanRenderers = null;
            }
            // The dirty flag is passed once as freshSpawn and cleared only after ApplyActiveModels
            // returns normally.
            _charDirty = false;
            PE(tsModels, "Skin.models");

            bool anyTextureWork = false;
            for (int i = 0; i < _skins.Count; i++)
            {
                Skin s = _skins[i];
                if (!IsActive(s.Id))
                {
                    continue;
                }
                // Texture work means a ready non-model skin, or a model skin carrying a head
                // texture, a hair texture or a prop.
                if ((!s.IsModel && s.TexReady) || (s.IsModel && (s.HeadTex != null || s.HairTex != null || s.HasProp)))
                {
                    anyTextureWork = true;
                    break;
                }
            }
            // Without texture work, the same clean-up as the nothing-usable case runs, but after
            // the model reconcile above.
            if (!anyTextureWork)
            {
                ClearAllHeadCovered();
                ClearAllOutlinedRenderers();
                ClearAllSelfMasked();
                MaybeApplyModelMesh(false);
                return;
            }

            bool anyOutline = false;
            for (int i = 0; i < _skins.Count; i++)
            {
                if (IsActive(_skins[i].Id) && _skins[i].TexReady && _skins[i].OutlineEnabled)
                {
                    anyOutline = true;
                    break;
                }
            }
            long tsBody = PB();
            SkinnedMeshRenderer[] smrs = null;
            try
            {
                // The body pass uses DartSceneScan.FindAll, unlike the inactive-inclusive search
                // used for models; on failure smrs stays null and the later passes receive null.
                smrs = DartSceneScan.FindAll<SkinnedMeshRenderer>();
            }
            catch
            {
                smrs = null;
            }
            // Equipped material names are rebuilt only when an outline skin is active; otherwise
            // they are cleared so no stale names remain.
            if (anyOutline)
            {
                BuildEquippedMatNames(smrs);
            }
            else
            {
                _equippedMatNames.Clear();
            }
            for (int i = 0; i < _skins.Count; i++)
            {
                Skin s = _skins[i];
                // With no active outline skin, every skin's SlotEquippedThisScan is false. A skin
                // whose outline was applied but is no longer equipped has it restored here.
                bool equipped = anyOutline && IsActive(s.Id) && s.TexReady && SkinSlotEquipped(s);
                s.SlotEquippedThisScan = equipped;
                if (!equipped && s.OutlineAppliedNow)
                {
                    RestoreSkinOutline(s);
                }
            }

            // The TexStash total before and after the passes shows whether this scan patched any
            // material for the first time.
            int stashBefore = 0;
            for (int i = 0; i < _skins.Count; i++)
            {
                stashBefore += _skins[i].TexStash.Count;
            }

            // _matSeen removes materials shared by several renderers while _matCand keeps
            // first-seen order, so each material is patched at most once per skin per scan.
            _matCand.Clear();
            _matSeen.Clear();
            if (smrs != null)
            {
                for (int i = 0; i < smrs.Length; i++)
                {
                    SkinnedMeshRenderer smr = smrs[i];
                    if (smr == null)
                    {
                        continue;
                    }
                    Material[] mats = null;
                    try
                    {
                        mats = smr.sharedMaterials;
                    }
                    catch
                    {
                    }
                    if (mats == null)
                    {
                        continue;
                    }
                    for (int j = 0; j < mats.Length; j++)
                    {
                        if (mats[j] != null && _matSeen.Add(mats[j]))
                        {
                            _matCand.Add(mats[j]);
                        }
                    }
                }
            }

            for (int i = 0; i < _matCand.Count; i++)
            {
                Material mat = _matCand[i];
                if (mat == null)
                {
                    continue;
                }
                string matName = mat.name ?? "";
                if (matName.Length == 0)
                {
                    continue;
                }
                for (int j = 0; j < _skins.Count; j++)
                {
                    Skin s = _skins[j];
                    // Model skins and inactive or not-ready skins take no part in material
                    // patching.
                    if (s.IsModel || !s.TexReady || !IsActive(s.Id))
                    {
                        continue;
                    }
                    bool bodyMatch = BodyTokenMatches(mat, s);
                    // A head patch only accompanies a body-token match on a skin that has a head
                    // part.
                    bool headMatch = s.HasHead && bodyMatch;
                    // The prefix path handles materials that didn't match the body token: scope 0,
                    // a head texture present, not a shadow or outline material, and the name
                    // carries the character prefix for the target slot.
                    if (!bodyMatch && s.HasHead && s.HeadTex != null && s.Scope == 0 && !IsDropShadowOrOutlineMat(matName))
                    {
                        string prefix = OutlinePrefix(s);
                        if (!string.IsNullOrEmpty(prefix) && matName.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0 && HeadMatchesTargetSlot(s, matName))
                        {
                            // Fire-hair shader materials are recoloured with the skin's accent
                            // instead of texture-swapped, and continue moves on to the next skin.
                            if (IsFireHairShader(mat) && HeadMatchesTargetSlot(s, matName))
                            {
                                DumpAllFireHairNativeOnce();
                                TintFireHairShared(s, mat);
                                Debug.Log("[DART.UserSkin] " + s.Id + " fire-hair recolor mat='" + mat.name + "' accent=" + s.AccentDir.ToString());
                                continue;
                            }
                            // On this path a found head slot is only reported once in the
                            // diagnostic log; no texture is bound before continue.
                            string slot = FindHeadBaseColorSlot(mat, prefix, true);
                            if (slot != null)
                            {
                                try
                                {
                                    Texture origTex = mat.GetTexture(slot);
                                    // _headDiagLogged keys by material name, so the diagnostic
                                    // appears once per name across scans.
                                    if (!_headDiagLogged.Contains(mat.name))
                                    {
                                        _headDiagLogged.Add(mat.name);
                                        string shaderName = mat.shader != null ? mat.shader.name : "?";
                                        string origTexName = origTex != null ? origTex.name : "<null>";
                                        string mainColor = mat.HasProperty("_MainColor") ? mat.GetColor("_MainColor").ToString() : "?";
                                        string mainColor1 = mat.HasProperty("_MainColor_1") ? mat.GetColor("_MainColor_1").ToString() : "?";
                                        string mainTex1 = "?";
                                        if (mat.HasProperty("_MainTexture_1"))
                                        {
                                            Texture t1 = mat.GetTexture("_MainTexture_1");
                                            mainTex1 = t1 != null ? t1.name : "<null>";
                                        }
                                        Debug.Log("[DART.UserSkin.headdiag] mat='" + mat.name + "' shader='" + shaderName + "' slot='" + slot + "' origTex='" + origTexName + "' _MainColor=" + mainColor + " _MainColor_1=" + mainColor1 + " _MainTexture_1=" + mainTex1);
                                    }
                                }
                                catch
                                {
                                }
                                continue;
                            }
                        }
                    }
                    // A body-matched material whose name contains "Hothead" and which has
                    // "_MainColor_1" gets its eye colour tinted before the texture patch below.
                    if (bodyMatch && s.Scope == 0 && s.HasHead && s.HeadTex != null && !string.IsNullOrEmpty(matName)
                        && matName.IndexOf("Hothead", StringComparison.OrdinalIgnoreCase) >= 0 && mat.HasProperty("_MainColor_1"))
                    {
                        TintHotheadEyesShared(s, mat);
                    }
                    if (bodyMatch || headMatch)
                    {
                        // recordOnly is true, so PatchMaterial returns right after the
                        // texture-slot loops, and its neutralize and dump steps never run from
                        // this call.
                        PatchMaterial(s, mat, bodyMatch, headMatch, s.SlotEquippedThisScan, true);
                    }
                }
            }
            PE(tsBody, "Skin.body");

            // Each per-renderer pass has its own try, so a failure logs a warning and the
            // following passes and timings still run.
            long tsCover = PB();
            try
            {
                ApplyHeadCoverPerRenderer(smrs);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartUserSkin] head-cover pass: " + ex.Message);
            }
            PE(tsCover, "Skin.cover");

            long tsOutline = PB();
            try
            {
                ApplyOutlinesPerRenderer(smrs);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartUserSkin] outline pass: " + ex.Message);
            }
            PE(tsOutline, "Skin.outline");

            long tsSelf = PB();
            try
            {
                ApplySelfDeskin(smrs);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartUserSkin] self-scope pass: " + ex.Message);
            }
            PE(tsSelf, "Skin.self");

            int stashAfter = 0;
            for (int i = 0; i < _skins.Count; i++)
            {
                stashAfter += _skins[i].TexStash.Count;
            }
            // New stash entries open a 1.5-second window in unscaled time, so a paused timeScale
            // does not stretch it.
            if (stashAfter > stashBefore)
            {
                _fastScanUntil = Time.unscaledTime + 1.5f;
            }
            long tsMesh = PB();
            // Growth in the stash is passed as freshSpawn, so the model mesh is reapplied when new
            // materials were patched this scan.
            MaybeApplyModelMesh(stashAfter > stashBefore);
            PE(tsMesh, "Skin.mesh");
        }

        /// <summary>
        /// Builds one spec for each active model skin that has a folder, a char.txt and a costume
        /// token seen on some renderer. When none qualify, specs stays null and ReconcileModels
        /// receives null.
        /// </summary>
        private void ApplyActiveModels(bool freshSpawn)
        {
            List<DartCustomMesh.ModelSpec> specs = null;
            for (int i = 0; i < _skins.Count; i++)
            {
                Skin s = _skins[i];
                if (!IsActive(s.Id) || !s.IsModel || string.IsNullOrEmpty(s.Folder))
                {
                    continue;
                }
                bool hasChar = File.Exists(Path.Combine(s.Folder, "char.txt"));
                if (!hasChar || !CharSlotEquipped(s))
                {
                    // s_modelGateLogged logs the reason once per skin id. The entry is removed
                    // when the skin qualifies, so a later failure logs again.
                    if (s_modelGateLogged.Add(s.Id))
                    {
                        Debug.Log("[DART.CustomChar] model skin '" + s.Id + "' (" + (s.Character ?? "?") + ", target " + s.TargetToken + ") is active but "
                            + (hasChar
                                ? "no on-screen renderer carries its costume token yet (costume not equipped / character not on screen)"
                                : "char.txt is missing (model2char failed)"));
                    }
                }
                else
                {
                    s_modelGateLogged.Remove(s.Id);
                    if (specs == null)
                    {
                        specs = new List<DartCustomMesh.ModelSpec>();
                    }
                    // A disabled outline sends an empty colour and a width of 1 instead of the
                    // skin's values.
                    specs.Add(new DartCustomMesh.ModelSpec
                    {
                        Folder = s.Folder,
                        CharName = s.Character,
                        OutlineHex = s.OutlineEnabled ? s.OutlineHex : "",
                        Brightness = s.Brightness,
                        OutlineWidth = s.OutlineEnabled ? s.OutlineWidth : 1f,
                        Token = s.TargetToken,
                        Scope = s.Scope,
                    });
                }
            }
            try
            {
                // Reconcile failures are logged and not rethrown, so the rest of the scan
                // continues.
                DartCustomMesh.ReconcileModels(specs, freshSpawn);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DART.UserSkin] ApplyActiveModels: " + ex.Message);
            }
        }

        private void MaybeApplyModelMesh(bool freshSpawn)
        {
            try
            {
                Skin modelSkin = null;
                // The first active skin with a folder containing model.txt wins, whether or not it
                // is flagged IsModel; this checks the disk on every call.
                for (int i = 0; i < _skins.Count; i++)
                {
                    Skin s = _skins[i];
                    if (IsActive(s.Id) && !string.IsNullOrEmpty(s.Folder) && File.Exists(Path.Combine(s.Folder, "model.txt")))
                    {
                        modelSkin = s;
                        break;
                    }
                }
                if (modelSkin == null)
                {
                    // Meshes are restored only when one was applied earlier, and the remembered
                    // folder is then forgotten.
                    if (_appliedModelFolder != null)
                    {
                        DartCustomMesh.RestoreAll();
                        _appliedModelFolder = null;
                    }
                    return;
                }
                // Folders compare case-insensitively, so the mesh is reapplied only when the
                // folder really changes or freshSpawn is true.
                if (!string.Equals(modelSkin.Folder, _appliedModelFolder, StringComparison.OrdinalIgnoreCase) || freshSpawn)
                {
                    DartCustomMesh.ApplySkinMesh(modelSkin.Folder, modelSkin.Character);
                    _appliedModelFolder = modelSkin.Folder;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DART.UserSkin] MaybeApplyModelMesh: " + ex.Message);
            }
        }

        // Character prefix of the target token, up to and including the underscore before "Costume".
        private static string OutlinePrefix(Skin s)
        {
            string token = s.TargetToken;
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            // Example: token "Abc_Costume01" gives idx 3 and prefix "Abc_". A token that starts
            // with "_Costume" (idx 0) or lacks it yields null.
            int idx = token.IndexOf("_Costume", StringComparison.OrdinalIgnoreCase);
            if (idx <= 0)
            {
                return null;
            }
            return token.Substring(0, idx + 1);
        }

        /// <summary>
        /// mn must not be null. Any keyword from s_outlineMatKeywords as a case-insensitive
        /// substring, or a "_Outline" suffix, marks the material as shadow or outline.
        /// </summary>
        private static bool IsDropShadowOrOutlineMat(string mn)
        {
            for (int i = 0; i < s_outlineMatKeywords.Length; i++)
            {
                if (mn.IndexOf(s_outlineMatKeywords[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            if (mn.EndsWith("_Outline", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        private void PatchMaterial(Skin s, Material m, bool patchBody, bool patchHead, bool applyOutline, bool recordOnly = false)
        {
            // The native _MainColor is captured once per skin, from the first body-patched
            // material that has it. If reading fails, white is used, and BrightTexVal is reset to
            // NaN whenever a capture happens.
            if (patchBody && !s.MainColorCaptured && m.HasProperty("_MainColor"))
            {
                try
                {
                    s.MainColorNative = m.GetColor("_MainColor");
                }
                catch
                {
                    s.MainColorNative = Color.white;
                }
                s.MainColorCaptured = true;
                s.BrightTexVal = float.NaN;
            }
            bool alreadyBound = false;
            try
            {
                // alreadyBound is read before any patching: true when the primary slot already
                // holds this skin's body texture from an earlier call. It keeps the neutralize
                // steps below to the first patch.
                Texture bodyTex = EffectiveBodyTex(s);
                alreadyBound = patchBody && bodyTex != null && m.HasProperty(PrimaryTextureProp) && ReferenceEquals(m.GetTexture(PrimaryTextureProp), bodyTex);
            }
            catch
            {
            }
            // One done set is shared by the primary, fallback and remaining body calls, so
            // TryPatchTexSlot sees every slot handled across all three loops.
            HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
            if (patchBody)
            {
                // The primary slot is tried first, then the fallback list, then every texture
                // property on the material.
                TryPatchTexSlot(s, m, PrimaryTextureProp, done, false, recordOnly);
            }
            if (patchBody)
            {
                for (int i = 0; i < s_fallbackTextureProps.Length; i++)
                {
                    TryPatchTexSlot(s, m, s_fallbackTextureProps[i], done, false, recordOnly);
                }
            }
            try
            {
                string[] props = m.GetTexturePropertyNames();
                if (props != null)
                {
                    for (int i = 0; i < props.Length; i++)
                    {
                        if (patchBody)
                        {
                            TryPatchTexSlot(s, m, props[i], done, false, recordOnly);
                        }
                    }
                    if (patchHead && s.HeadTex != null)
                    {
                        // The head pass uses its own set, so slots already handled for the body
                        // can still be considered for the head texture.
                        HashSet<string> headDone = new HashSet<string>(StringComparer.Ordinal);
                        for (int i = 0; i < props.Length; i++)
                        {
                            TryPatchTexSlot(s, m, props[i], headDone, true, recordOnly);
                        }
                    }
                }
            }
            catch
            {
            }
            // In record-only mode the material keeps all other properties untouched.
            if (recordOnly)
            {
                return;
            }
            // Raw11 skins keep the material's other properties as they are even on a first patch.
            if (patchBody && !alreadyBound && !s.Raw11)
            {
                if (s_neutralizeBody)
                {
                    NeutralizeBodyMaterial(s, m);
                }
                NeutralizeShineTextures(s, m);
                NeutralizeHotheadBodyEmission(s, m);
                if (s_dumpPatchedMats)
                {
                    DumpMaterialProps(s, m);
                }
            }
        }

        private static Texture2D WhiteTex()
        {
            // The cached texture is returned while it exists; once destroyed, it compares equal to
            // null and is rebuilt.
            if (s_whiteTex != null)
            {
                return s_whiteTex;
            }
            try
            {
                s_whiteTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                s_whiteTex.SetPixel(0, 0, Color.white);
                // Apply with makeNoLongerReadable true uploads the pixel and drops the CPU copy,
                // so the pixel can't be read back later.
                s_whiteTex.Apply(false, true);
                s_whiteTex.wrapMode = TextureWrapMode.Repeat;
                s_whiteTex.filterMode = FilterMode.Point;
                s_whiteTex.name = "DART_WhiteOutline_1x1";
                // DontDestroyOnLoad keeps the texture alive across scene loads so materials bound
                // to it don't lose it.
                DontDestroyOnLoad(s_whiteTex);
            }
            catch
            {
                // If creation fails, Unity's built-in white texture is cached and returned
                // instead.
                s_whiteTex = Texture2D.whiteTexture;
            }
            return s_whiteTex;
        }
    }
}
