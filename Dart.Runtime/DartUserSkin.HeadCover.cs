/*
 * Paints each player's saved skin textures onto a character's skinned renderers, one renderer and
 * one material slot at a time, through a single reused MaterialPropertyBlock.
 * ApplyHeadCoverPerRenderer filters the eligible skins and picks one skin variant per renderer by
 * shared target and scope. For every material it tries the hair slot, then a hinted prop slot,
 * then the head slot. It keeps a set of covered renderers so that a renderer painted on the
 * previous call but not this one gets cleared. The Neutralize helpers either override grading and
 * accent properties on the block, leaving the material alone, or write them straight onto the
 * shared material and stash each original on the Skin for restore; FlattenHeadShaderRecipe and
 * TintColorPropShared follow the same stash-first pattern. Time-throttled diagnostics log what was
 * painted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dart.Runtime
{
    // Applies locally saved user skins: per renderer the matching skin's head, body, hair or prop
    // texture is painted onto the character's materials through a MaterialPropertyBlock.
    internal sealed partial class DartUserSkin : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds every renderer's paint in one pass and relies on state kept between calls:
        /// _headCoveredRenderers holds what the previous pass painted, _variantByParent is emptied
        /// here before variants are resolved, and _secCoverN / _secDumpMat collect diagnostic
        /// counts that are always reset before the method returns.
        /// </summary>
        private void ApplyHeadCoverPerRenderer(SkinnedMeshRenderer[] smrs)
        {
            List<Skin> eligible = null;
            for (int i = 0; i < _skins.Count; i++)
            {
                Skin s = _skins[i];
                // a model skin with no head, hair or prop texture has nothing to paint
                if (s.IsModel && s.HeadTex == null && s.HairTex == null && !s.HasProp) continue;
                if (!IsActive(s.Id)) continue;
                // After the filter above, any model skin reaching this line already has a head,
                // hair or prop texture, so in effect only non-model skins must be TexReady to
                // qualify.
                if (!s.TexReady && !(s.IsModel && (s.HeadTex != null || s.HairTex != null || s.HasProp))) continue;
                if (eligible == null) eligible = new List<Skin>();
                eligible.Add(s);
            }

            // No eligible skin or no renderer array means nothing may stay painted, so every cover
            // left from earlier passes is wiped before returning.
            if (eligible == null || smrs == null)
            {
                ClearAllHeadCovered();   // also covers a skinnedMeshRenderers === null wipe
                return;
            }
            // Deferred past the early-outs: most instances qualify for NO skin and must not allocate one.
            if (_mpb == null) _mpb = new MaterialPropertyBlock();

            Transform selfRoot = null;
            // A throw while locating the self root is swallowed; selfRoot then stays null and is
            // handed to ResolveSelfRoot as is for every scoped skin.
            try { selfRoot = DartOutlineTuner.FindSelfRoot(); } catch { }

            // Holds the renderers painted in this pass; after the loop it is compared with
            // _headCoveredRenderers to find the stale ones, then becomes the new record.
            var covered = new HashSet<Renderer>();
            _variantByParent.Clear();
            bool coverLog = false; StringBuilder coverRed = null;
            // Cover logging needs the s_coverDiag flag and a test realm, and runs at most once per
            // 5 seconds of unscaled time. The throttle field is static, so that window is shared
            // by every instance, and a line is only started when some eligible skin belongs to a
            // per-part character.
            if (s_coverDiag && DartBuildInfo.IsTestRealm && Time.unscaledTime >= s_coverDiagNext)
            {
                for (int v = 0; v < eligible.Count; v++) if (IsPerPartSkin(eligible[v])) { coverLog = true; break; }
                if (coverLog) { s_coverDiagNext = Time.unscaledTime + 5f; coverRed = new StringBuilder("[DART.UserSkin.cover] "); }
            }
            for (int i = 0; i < smrs.Length; i++)
            {
                SkinnedMeshRenderer smr = smrs[i];
                if (smr == null || !smr.enabled) continue;

                Material[] mats;
                // Only names and shader properties are read from the materials and all painting
                // goes through the property block, so the shared array is enough and no
                // per-renderer material copies are created; a renderer that throws here is
                // skipped.
                try { mats = smr.sharedMaterials; } catch { continue; }
                if (mats == null) continue;

                // The skin returned here only seeds the choice: the loop below picks among every
                // eligible skin that shares its target.
                Skin s = FindVariantForRenderer(smr, eligible);
                if (s == null)
                {
                    // Logs renderers that look like they belong to an eligible skin, judged by the
                    // first material's name prefix, yet got no variant.
                    if (coverLog && mats.Length > 0 && mats[0] != null && PrefixMatchesAny((mats[0].name ?? ""), eligible))
                        coverRed.Append(smr.name).Append(":nomatch ");
                    continue;
                }
                if (coverLog && IsPerPartSkin(s)) coverRed.Append(smr.name).Append(':');

                // Among the skins sharing this one's target, the first whose scope covers this renderer
                // wins, and a scoped skin beats a whole one. None covering it - the renderer is left alone.
                Skin pick = null;
                for (int e = 0; e < eligible.Count; e++)
                {
                    Skin alt = eligible[e];
                    if (!ReferenceEquals(alt, s) && !SkinsShareTarget(alt, s)) continue;
                    Transform ar = ResolveSelfRoot(alt, selfRoot);
                    // Scope 0 covers every renderer. A scoped skin needs a resolved root:
                    // ScopeSelf requires the renderer to sit under that root, otherwise it must
                    // sit outside it. Example: whole skin A and self-scoped skin B share a target;
                    // for a renderer under the root, A is picked first and B replaces it; for a
                    // renderer outside, B fails and A stays.
                    bool onTarget = alt.Scope == 0 || (ar != null &&
                        (alt.ScopeSelf ? IsUnder(smr.transform, ar) : !IsUnder(smr.transform, ar)));
                    if (!onTarget) continue;
                    // Only a whole-to-scoped swap replaces the pick, so among several scoped skins
                    // that cover the renderer the first one in eligible order is kept.
                    if (pick == null || (alt.Scope != 0 && pick.Scope == 0)) pick = alt;   // prefer the narrower variant
                }
                if (pick == null) continue;
                s = pick;

                bool hasHeadTex = s.HeadTex != null;
                DartSkinCatalog.Character renderChar = DartSkinCatalog.FindByName(s.Character);
                bool isPerPart = renderChar != null && renderChar.PerPartMaterials;
                // With its own head texture a skin paints that. Without one, a per-part character
                // gets no head paint, while any other character falls back to the body texture
                // painted into the head slot.
                Texture headToUse = hasHeadTex ? EffectiveHeadTex(s) : isPerPart ? null : EffectiveBodyTex(s);
                Texture hairToUse = s.HairTex != null ? EffectiveHairTex(s) : null;
                bool hasProp = s.HasProp;
                if (headToUse == null && hairToUse == null && !hasProp)
                    continue;

                // Passed to FindHeadBaseColorSlot; true only when the skin supplies its own head
                // texture and the character does not use per-part materials.
                bool drawModel = hasHeadTex && !isPerPart;
                string charPrefix = OutlinePrefix(s);
                if (string.IsNullOrEmpty(charPrefix)) continue;  // unknown character - never touch unrelated materials

                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    if (mat == null || string.IsNullOrEmpty(mat.name)) continue;
                    // Drop-shadow and outline materials and fire-hair shader materials are never
                    // painted, whatever the skin carries.
                    if (IsDropShadowOrOutlineMat(mat.name) || IsFireHairShader(mat)) continue;

                    if (hairToUse != null)
                    {
                        // no hair slot on this material - fall through to the prop / head paint
                        string slot = FindHairBaseColorSlot(mat, charPrefix);
                        if (slot != null)
                        {
                            try
                            {
                                smr.GetPropertyBlock(_mpb, m);           // keep any earlier slots' block intact
                                _mpb.SetTexture(slot, hairToUse);
                                // For per-part characters the material's main color, secondary
                                // color, hue and saturation are overridden on this slot's block
                                // only, so the material's own grading values do not apply to the
                                // painted texture.
                                if (isPerPart) NeutralizeGradingOnBlock(mat, _mpb);
                                smr.SetPropertyBlock(_mpb, m);
                                covered.Add(smr);
                                // _secCoverN counts painted slots for the seccover log, and
                                // _secDumpMat keeps the last painted material so its properties
                                // can be dumped.
                                _secCoverN++; _secDumpMat = mat;
                                if (coverLog && IsPerPartSkin(s)) coverRed.Append("[hair]");
                            }
                            catch { }
                            // Once a hair slot is found the material is finished, even if painting
                            // threw, so hair materials never receive prop or head paint.
                            continue;
                        }
                    }

                    // A prop texture paints the slot its hint names on this material; the first one
                    // that lands ends the material.
                    if (hasProp)
                    {
                        bool paintedFire = false;
                        for (int fv = 0; fv < s.Props.Length && !paintedFire; fv++)
                        {
                            Skin.PropTexture fpt = s.Props[fv];
                            // Props lacking a texture or a hint are skipped; fv is the prop's
                            // index, and EffectivePropTex takes the same index.
                            if (fpt == null || fpt.Tex == null || string.IsNullOrEmpty(fpt.Hint)) continue;
                            string fs = FindHintedBaseColorSlot(mat, charPrefix, fpt.Hint);
                            if (fs == null) continue;
                            Texture ftex = EffectivePropTex(s, fv);
                            if (ftex == null) continue;
                            try
                            {
                                smr.GetPropertyBlock(_mpb, m);
                                _mpb.SetTexture(fs, ftex);
                                if (isPerPart) NeutralizeGradingOnBlock(mat, _mpb);
                                smr.SetPropertyBlock(_mpb, m);
                                covered.Add(smr);
                                _secCoverN++; _secDumpMat = mat;
                                if (coverLog && IsPerPartSkin(s)) coverRed.Append("[prop").Append(fv).Append(']');
                            }
                            catch { }
                            paintedFire = true;                     // applied or fail-safe either way
                        }
                        if (paintedFire) continue;
                    }

                    // A skin that only carries hair or prop textures leaves every other material
                    // unpainted; the diagnostic records the material name with the character
                    // prefix stripped.
                    if (headToUse == null) { if (coverLog && IsPerPartSkin(s)) coverRed.Append("(nocover:").Append(mat.name.Replace(charPrefix, "")).Append(')'); continue; }
                    string slotName = FindHeadBaseColorSlot(mat, charPrefix, drawModel);
                    if (slotName == null) { if (coverLog && IsPerPartSkin(s)) coverRed.Append("(nohead:").Append(mat.name.Replace(charPrefix, "")).Append(')'); continue; }
                    // Per-part skins may cover only their selected slot. The saved target token binds
                    // the variant; extras let multi-material scans represent one target.
                    // Skins without a captured target keep the wider slotName pick.
                    if (!HeadMatchesTargetSlot(s, mat.name)) continue;

                    // The block is read first, then the texture is set and grading or secondary
                    // overrides are written on top, all before SetPropertyBlock, so one write
                    // stores every change for slot m.
                    try
                    {
                        smr.GetPropertyBlock(_mpb, m);                       // keep other params
                        _mpb.SetTexture(slotName, headToUse);
                        // Raw11 skins keep the material's secondary colors. Otherwise the
                        // secondary sweep runs with slotName as the base property, so the slot
                        // just painted is never blackened.
                        if (hasHeadTex && !s.Raw11)
                            NeutralizeSecondaryColor(mat, _mpb, slotName);
                        if (hasHeadTex && isPerPart)
                            NeutralizeGradingOnBlock(mat, _mpb);
                        smr.SetPropertyBlock(_mpb, m);
                        covered.Add(smr);
                        // Only a real head texture counts toward the seccover numbers; a
                        // body-texture fallback still marks the renderer covered but is not
                        // counted.
                        if (hasHeadTex) { _secCoverN++; _secDumpMat = mat; }
                        if (coverLog && IsPerPartSkin(s)) coverRed.Append("[head]");
                    }
                    catch { }
                }
                if (coverLog && IsPerPartSkin(s)) coverRed.Append(' ');
            }
            // The cover line goes to the process console rather than the Unity log; a failed write
            // is ignored.
            if (coverLog) { try { System.Console.WriteLine(coverRed.ToString()); } catch { } }

            // Renderers painted last time but not this time get their block cleared.
            foreach (Renderer r in _headCoveredRenderers)
                if (r != null && !covered.Contains(r)) ClearHeadCover(r);
            // Must run after the stale scan above, which still needs last pass's set; the covered
            // renderers then become the record the next call compares against.
            _headCoveredRenderers.Clear();
            foreach (Renderer r in covered) _headCoveredRenderers.Add(r);

            // The seccover report runs at most every 2 seconds and only when some eligible skin
            // has a head texture; in every branch the counters are reset, so each report covers
            // just the pass that emitted it.
            if (Time.unscaledTime >= s_secDiagNext)
            {
                Skin diagSkin = null;
                for (int d = 0; d < eligible.Count; d++) if (eligible[d].HeadTex != null) { diagSkin = eligible[d]; break; }
                if (diagSkin != null)
                {
                    s_secDiagNext = Time.unscaledTime + 2f;
                    UnityEngine.Debug.Log("[DART.UserSkin.seccover] skin=" + diagSkin.Id
                        + " char=" + diagSkin.Character + " painted=" + _secCoverN);
                    // Nothing painted: materials are listed so a maintainer can see which names
                    // and main textures failed to match the skin's prefix.
                    if (_secCoverN == 0)
                    {
                        string pfx = OutlinePrefix(diagSkin);
                        // At most 64 renderers are listed to keep the log bounded.
                        for (int d = 0; d < smrs.Length && d < 64; d++)
                        {
                            SkinnedMeshRenderer dsmr = smrs[d];
                            if (dsmr == null) continue;
                            Material[] dmats = dsmr.sharedMaterials;
                            if (dmats == null) continue;
                            for (int e = 0; e < dmats.Length; e++)
                            {
                                Material dm = dmats[e];
                                if (dm == null || string.IsNullOrEmpty(dm.name)) continue;
                                // With an empty prefix no name filter applies and every named
                                // material is listed.
                                if (!string.IsNullOrEmpty(pfx) && dm.name.IndexOf(pfx, StringComparison.OrdinalIgnoreCase) < 0) continue;
                                Texture dmt = null;
                                try { if (dm.HasProperty(PrimaryTextureProp)) dmt = dm.GetTexture(PrimaryTextureProp); } catch { }
                                UnityEngine.Debug.Log("[DART.UserSkin.seccover]   R='" + dsmr.name + "' mat='" + dm.name
                                    + "' mainTex='" + (dmt != null ? dmt.name : "<null>") + "'");
                            }
                        }
                    }
                    else if (_secDumpMat != null)
                    {
                        // Something painted: the properties of the last painted material are
                        // dumped instead.
                        DumpMaterialProps(diagSkin, _secDumpMat);
                    }
                    // The flag is set before the dump, so the full renderer and material listing
                    // for a Hothead character runs once while the flag stays set.
                    if (!_hotheadEyeDumped && !string.IsNullOrEmpty(diagSkin.Character)
                        && diagSkin.Character.IndexOf("Hothead", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _hotheadEyeDumped = true;
                        UnityEngine.Debug.Log("[DART.UserSkin.hothead] full renderer/material dump (once):");
                        for (int d = 0; d < smrs.Length; d++)
                        {
                            SkinnedMeshRenderer dsmr = smrs[d];
                            if (dsmr == null) continue;
                            Material[] dmats = dsmr.sharedMaterials;
                            if (dmats == null) continue;
                            for (int e = 0; e < dmats.Length; e++)
                            {
                                Material dm = dmats[e];
                                if (dm == null) continue;
                                string shName = dm.shader != null ? dm.shader.name : "<null>";
                                Texture mt = null;
                                try { if (dm.HasProperty(PrimaryTextureProp)) mt = dm.GetTexture(PrimaryTextureProp); } catch { }
                                UnityEngine.Debug.Log("[DART.UserSkin.hothead]   R='" + dsmr.name + "' sub=" + e
                                    + " mat='" + (dm.name ?? "<noname>") + "' shader='" + shName
                                    + "' mainTex='" + (mt != null ? mt.name : "<null>") + "'");
                            }
                        }
                    }
                }
                // Resets the per-pass counters after a report; the else branch does the same when
                // no report is due.
                _secCoverN = 0; _secDumpMat = null;
            }
            else { _secCoverN = 0; _secDumpMat = null; }
        }

        /// <summary>Whitens the base tints and zeroes / blackens the companion colors, floats and
        /// textures directly on the material, stashing every original on the skin for restore.
        /// The base slot itself is never blackened.</summary>
        private static void NeutralizeSecondaryColorShared(Skin s, Material m, string baseProp)
        {
            // BlackTex may yield null; the fixed texture list is then skipped, and in the keyword
            // sweep texture properties are left alone.
            Texture2D dummy = BlackTex();
            for (int i = 0; i < s_secWhiten.Length; i++)
            {
                string prop = s_secWhiten[i];
                try
                {
                    if (!m.HasProperty(prop)) continue;
                    Color orig = m.GetColor(prop);
                    // The original is stashed only the first time for this material and property,
                    // so repeated calls keep the true authored value rather than an already
                    // whitened one.
                    if (!IsColorStashed(s, m, prop))
                        s.ColorStash.Add(new ColorStash { Mat = m, Prop = prop, Original = orig });
                    // Alpha is kept from the original; only RGB is forced to white.
                    m.SetColor(prop, new Color(1f, 1f, 1f, orig.a));
                }
                catch { }
            }
            for (int i = 0; i < s_secZeroCol.Length; i++)
            {
                string prop = s_secZeroCol[i];
                try
                {
                    if (!m.HasProperty(prop)) continue;
                    Color orig = m.GetColor(prop);
                    if (!IsColorStashed(s, m, prop))
                        s.ColorStash.Add(new ColorStash { Mat = m, Prop = prop, Original = orig });
                    // Zero colors clear alpha as well as RGB.
                    m.SetColor(prop, new Color(0f, 0f, 0f, 0f));
                }
                catch { }
            }
            for (int i = 0; i < s_secZeroFloat.Length; i++)
            {
                string prop = s_secZeroFloat[i];
                try
                {
                    if (!m.HasProperty(prop)) continue;
                    float orig = m.GetFloat(prop);
                    if (!IsFloatStashed(s, m, prop))
                        s.FloatStash.Add(new FloatStash { Mat = m, Prop = prop, Original = orig });
                    m.SetFloat(prop, 0f);
                }
                catch { }
            }
            if (dummy != null)
            {
                for (int i = 0; i < s_secBlackTex.Length; i++)
                {
                    string prop = s_secBlackTex[i];
                    if (prop == baseProp) continue; // the 1.0-white path - never black it
                    try
                    {
                        if (!m.HasProperty(prop)) continue;
                        Texture orig = m.GetTexture(prop);
                        // A slot with no texture is neither stashed nor blackened.
                        if (orig == null) continue;
                        if (!IsTexStashed(s, m, prop))
                            s.TexStash.Add(new TextureStash { Mat = m, Prop = prop, Original = orig });
                        m.SetTexture(prop, dummy);
                    }
                    catch { }
                }
            }
            // Fixed lists miss some shader-specific props - also zero every shader property whose
            // name holds one of the accent keywords.
            try
            {
                // The fixed lists above can miss shader-specific properties, so every shader
                // property is also scanned. Names are lowercased and matched ordinally, so
                // s_secAddKw entries only match when written in lowercase. A property the fixed
                // lists already handled can be hit again; the stash checks keep its first
                // original.
                UnityEngine.Shader sh = m.shader;
                if (sh == null) return;
                int cnt = sh.GetPropertyCount();
                for (int i = 0; i < cnt; i++)
                {
                    string prop = sh.GetPropertyName(i);
                    if (string.IsNullOrEmpty(prop) || prop == baseProp) continue;
                    string lower = prop.ToLowerInvariant();
                    bool hit = false;
                    for (int k = 0; k < s_secAddKw.Length; k++)
                        if (lower.IndexOf(s_secAddKw[k], StringComparison.Ordinal) >= 0) { hit = true; break; }
                    if (!hit) continue;
                    // Each property type gets its neutral value: colors go to transparent black,
                    // floats and ranges to 0, and present textures to the black dummy.
                    switch (sh.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Color:
                            try
                            {
                                Color orig = m.GetColor(prop);
                                if (!IsColorStashed(s, m, prop))
                                    s.ColorStash.Add(new ColorStash { Mat = m, Prop = prop, Original = orig });
                                m.SetColor(prop, new Color(0f, 0f, 0f, 0f));
                            }
                            catch { }
                            break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            try
                            {
                                float orig = m.GetFloat(prop);
                                if (!IsFloatStashed(s, m, prop))
                                    s.FloatStash.Add(new FloatStash { Mat = m, Prop = prop, Original = orig });
                                m.SetFloat(prop, 0f);
                            }
                            catch { }
                            break;
                        case ShaderPropertyType.Texture:
                            try
                            {
                                if (dummy == null) break;
                                Texture orig = m.GetTexture(prop);
                                if (orig == null) break;
                                if (!IsTexStashed(s, m, prop))
                                    s.TexStash.Add(new TextureStash { Mat = m, Prop = prop, Original = orig });
                                m.SetTexture(prop, dummy);
                            }
                            catch { }
                            break;
                    }
                }
            }
            catch { }
        }

        /// <summary>Blackens <c>_SpecularMap</c> on a painted head material and sets the flat recipe
        /// floats and vectors from the constant tables, stashing every original on the skin.</summary>
        private static void FlattenHeadShaderRecipe(Skin s, Material m)
        {
            // A null material is ignored; every later step also swallows its own failures, so one
            // missing property never stops the rest.
            if (m == null) return;

            try
            {
                if (m.HasProperty("_SpecularMap"))
                {
                    Texture orig = m.GetTexture("_SpecularMap");
                    // The original is stashed even when it is null, and this happens before the
                    // black dummy is known to exist.
                    if (!IsTexStashed(s, m, "_SpecularMap"))
                        s.TexStash.Add(new TextureStash { Mat = m, Prop = "_SpecularMap", Original = orig });
                    Texture2D dummy = BlackTex();
                    if (dummy != null) m.SetTexture("_SpecularMap", dummy);
                }
            }
            catch { }

            // name / value pairs
            for (int i = 0; i + 1 < s_headFlatFloats.Length; i += 2)
            {
                string prop = s_headFlatFloats[i];
                float val;
                // Values are parsed with the invariant culture, so the decimal point does not
                // depend on the player's locale. Unparseable values are skipped, and an odd
                // trailing name without a value never runs because of the i + 1 bound.
                if (!float.TryParse(s_headFlatFloats[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out val)) continue;
                try
                {
                    if (!m.HasProperty(prop)) continue;
                    float orig = m.GetFloat(prop);
                    if (!IsFloatStashed(s, m, prop))
                        s.FloatStash.Add(new FloatStash { Mat = m, Prop = prop, Original = orig });
                    m.SetFloat(prop, val);
                }
                catch { }
            }

            // Entries come in groups of five: a property name followed by r, g, b and a as text.
            // An incomplete trailing group is ignored, and one bad component skips the whole
            // entry.
            for (int i = 0; i + 4 < s_headFlatVectors.Length; i += 5)
            {
                string prop = s_headFlatVectors[i];
                float r, g, b, a;
                CultureInfo inv = CultureInfo.InvariantCulture;
                if (!float.TryParse(s_headFlatVectors[i + 1], NumberStyles.Float, inv, out r) ||
                    !float.TryParse(s_headFlatVectors[i + 2], NumberStyles.Float, inv, out g) ||
                    !float.TryParse(s_headFlatVectors[i + 3], NumberStyles.Float, inv, out b) ||
                    !float.TryParse(s_headFlatVectors[i + 4], NumberStyles.Float, inv, out a)) continue;
                try
                {
                    if (!m.HasProperty(prop)) continue;
                    Vector4 orig = m.GetVector(prop);
                    if (!IsVectorStashed(s, m, prop))
                        s.VectorStash.Add(new VectorStash { Mat = m, Prop = prop, Original = orig });
                    m.SetVector(prop, new Vector4(r, g, b, a));
                }
                catch { }
            }
        }

        /// <summary>Whitens the main color and resets the secondary color, hue and saturation on the
        /// property block only - the material itself is left untouched.</summary>
        private static void NeutralizeGradingOnBlock(Material m, MaterialPropertyBlock mpb)
        {
            // Writes into the block only, so the caller must have loaded the slot's block with
            // GetPropertyBlock before this call and must store it with SetPropertyBlock after;
            // main color turns white with its alpha kept, _MainColor_1 becomes transparent black,
            // hue 0 and saturation 1.
            try
            {
                if (m.HasProperty("_MainColor"))
                {
                    Color orig = m.GetColor("_MainColor");
                    mpb.SetColor("_MainColor", new Color(1f, 1f, 1f, orig.a));
                }
            }
            catch { }

            try
            {
                if (m.HasProperty("_MainColor_1"))
                    mpb.SetColor("_MainColor_1", new Color(0f, 0f, 0f, 0f));
            }
            catch { }

            try { if (m.HasProperty("_Hue")) mpb.SetFloat("_Hue", 0f); } catch { }
            try { if (m.HasProperty("_Saturation")) mpb.SetFloat("_Saturation", 1f); } catch { }
        }

        private static Skin.PropTexture EnsureProp(Skin s, int i)
        {
            // Creates the prop entry lazily; i must already lie within Props, because the array is
            // never grown.
            if (s.Props[i] == null) s.Props[i] = new Skin.PropTexture();
            return s.Props[i];
        }

        /// <summary>Whether the skin's character uses per-part materials (cached on the skin).</summary>
        private static bool IsPerPartSkin(Skin s)
        {
            if (s == null) return false;
            // A negative PerPartCache means not yet computed; the catalog lookup then runs once
            // and its result is stored as 1 or 0.
            if (s.PerPartCache < 0)
            {
                DartSkinCatalog.Character ch = DartSkinCatalog.FindByName(s.Character);
                s.PerPartCache = (sbyte)(ch != null && ch.PerPartMaterials ? 1 : 0);
            }
            return s.PerPartCache == 1;
        }

        /// <summary>Property-block form of <see cref="NeutralizeSecondaryColorShared"/>: the same
        /// whiten / zero / blacken sweep, written to the block so the material stays untouched.</summary>
        private static void NeutralizeSecondaryColor(Material m, MaterialPropertyBlock mpb, string baseProp)
        {
            // Needs no stash because the material is never written. HasProperty is checked on the
            // material because the block itself accepts any property name.
            Texture2D dummy = BlackTex();
            for (int i = 0; i < s_secWhiten.Length; i++)
            {
                string prop = s_secWhiten[i];
                try
                {
                    if (!m.HasProperty(prop)) continue;
                    Color orig = m.GetColor(prop);
                    mpb.SetColor(prop, new Color(1f, 1f, 1f, orig.a));
                }
                catch { }
            }
            for (int i = 0; i < s_secZeroCol.Length; i++)
            {
                string prop = s_secZeroCol[i];
                try { if (m.HasProperty(prop)) mpb.SetColor(prop, new Color(0f, 0f, 0f, 0f)); } catch { }
            }
            for (int i = 0; i < s_secZeroFloat.Length; i++)
            {
                string prop = s_secZeroFloat[i];
                try { if (m.HasProperty(prop)) mpb.SetFloat(prop, 0f); } catch { }
            }
            if (dummy != null)
            {
                for (int i = 0; i < s_secBlackTex.Length; i++)
                {
                    string prop = s_secBlackTex[i];
                    if (prop == baseProp) continue; // the 1.0-white path - never black it
                    try
                    {
                        // The black dummy is only written for slots where the material currently
                        // holds a texture, matching the shared form.
                        if (m.HasProperty(prop) && m.GetTexture(prop) != null)
                            mpb.SetTexture(prop, dummy);
                    }
                    catch { }
                }
            }
            try
            {
                UnityEngine.Shader sh = m.shader;
                if (sh == null) return;
                int cnt = sh.GetPropertyCount();
                for (int i = 0; i < cnt; i++)
                {
                    string prop = sh.GetPropertyName(i);
                    if (string.IsNullOrEmpty(prop) || prop == baseProp) continue;
                    string lower = prop.ToLowerInvariant();
                    bool hit = false;
                    for (int k = 0; k < s_secAddKw.Length; k++)
                        if (lower.IndexOf(s_secAddKw[k], StringComparison.Ordinal) >= 0) { hit = true; break; }
                    if (!hit) continue;
                    switch (sh.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Color:
                            // Keyword-matched properties are written to the block without reading
                            // the material's current value first.
                            try { mpb.SetColor(prop, new Color(0f, 0f, 0f, 0f)); } catch { }
                            break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            try { mpb.SetFloat(prop, 0f); } catch { }
                            break;
                        case ShaderPropertyType.Texture:
                            try
                            {
                                if (dummy != null && m.GetTexture(prop) != null)
                                    mpb.SetTexture(prop, dummy);
                            }
                            catch { }
                            break;
                    }
                }
            }
            catch { }
        }

        /// <summary>True when the part of the name after the character prefix mentions Head or Face
        /// (or Hair, when asked).</summary>
        private static bool NameHasHeadMarker(string name, string charPrefix, bool includeHair)
        {
            // Only the text after the first case-insensitive prefix match is searched. Example:
            // with prefix "Xx", "Xx_Body_Face" is true, while "Xx_Hair_2" is true only when
            // includeHair is set.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(charPrefix)) return false;
            int at = name.IndexOf(charPrefix, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return false;
            string rest = name.Substring(at + charPrefix.Length);
            return rest.IndexOf("Head", StringComparison.OrdinalIgnoreCase) >= 0
                || rest.IndexOf("Face", StringComparison.OrdinalIgnoreCase) >= 0
                || (includeHair && rest.IndexOf("Hair", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>The trailing digits after the last underscore, or null when there are none.</summary>
        private static string SlotSuffix(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            int at = name.LastIndexOf('_');
            // Examples: "Mat_12" gives "12"; "Mat_", "Mat_1a" and "Mat" give null. char.IsDigit
            // also accepts non-ASCII Unicode digits.
            if (at < 0 || at >= name.Length - 1) return null;
            for (int i = at + 1; i < name.Length; i++)
                if (!char.IsDigit(name[i])) return null;
            return name.Substring(at + 1);
        }

        /// <summary>Head / face materials always match; others match when their slot suffix equals the
        /// skin's target token or one of its extra targets (no target captured - everything matches).</summary>
        private static bool HeadMatchesTargetSlot(Skin s, string matName)
        {
            // A null skin matches everything. The prefix is stripped at its first case-insensitive
            // match, but the slot suffix below is read from the full material name.
            if (s == null) return true;
            string prefix = OutlinePrefix(s);
            string rest = matName ?? "";
            if (!string.IsNullOrEmpty(prefix))
            {
                int at = rest.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
                if (at >= 0) rest = rest.Substring(at + prefix.Length);
            }
            if (rest.IndexOf("Head", StringComparison.OrdinalIgnoreCase) >= 0 ||
                rest.IndexOf("Face", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            string matSlot = SlotSuffix(matName);
            if (matSlot == null) return true;
            string targetSlot = SlotSuffix(s.TargetToken);
            // With target token "T_3" and no extras, "..._3" matches and "..._4" does not. With no
            // target token, an empty extras list matches everything, while a non-empty one is
            // consulted alone.
            if (targetSlot == null)
            {
                if (s.ExtraTargets == null || s.ExtraTargets.Count == 0) return true;
            }
            else if (string.Equals(matSlot, targetSlot, StringComparison.Ordinal)) return true;

            if (s.ExtraTargets != null)
            {
                for (int i = 0; i < s.ExtraTargets.Count; i++)
                {
                    string extraSlot = SlotSuffix(s.ExtraTargets[i]);
                    if (extraSlot != null && string.Equals(matSlot, extraSlot, StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }

        private static bool IsFireHairShader(Material m)
        {
            try
            {
                // The match is case-insensitive, and any exception, such as a failing shader
                // lookup, counts as not fire hair.
                return m != null && m.shader != null
                    && m.shader.name.IndexOf("FireHair", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>Computes once per skin the accent hue of the head photo: an average of the opaque
        /// pixels weighted by alpha, brightness and saturation, normalized so its largest channel is 1.
        /// Falls back to white.</summary>
        private static void EnsureAccent(Skin s)
        {
            if (s == null || s.AccentComputed) return;
            // Marked computed before any work, so a skin whose pixel data is missing now keeps
            // white and is not recomputed later.
            s.AccentComputed = true;
            s.AccentDir = new Color(1f, 1f, 1f, 1f);
            byte[] px = s.HeadRawRGBA;
            if (px == null || px.Length < 4) return;

            double sumR = 0d, sumG = 0d, sumB = 0d, sumW = 0d;
            // Bytes are read as RGBA, four per pixel; a trailing partial pixel is ignored.
            for (int k = 0; k + 3 < px.Length; k += 4)
            {
                float alpha = px[k + 3] / 255f;
                // Pixels under 40 % alpha are ignored.
                if (alpha < 0.4f) continue;
                float r = px[k] / 255f;
                float g = px[k + 1] / 255f;
                float b = px[k + 2] / 255f;
                float mx = Mathf.Max(r, Mathf.Max(g, b));
                float mn = Mathf.Min(r, Mathf.Min(g, b));
                float sat = mx > 0.001f ? (mx - mn) / mx : 0f;
                // Bright, saturated pixels dominate. An opaque pure red pixel weighs 1, while
                // opaque mid grey weighs about 0.502 × 0.25 ≈ 0.13.
                double w = alpha * mx * (0.25 + 0.75 * sat);
                sumR += r * w;
                sumG += g * w;
                sumB += b * w;
                sumW += w;
            }
            if (sumW <= 0.0001) return;

            float ar = (float)(sumR / sumW);
            float ag = (float)(sumG / sumW);
            float ab = (float)(sumB / sumW);
            float peak = Mathf.Max(ar, Mathf.Max(ag, ab));
            if (peak < 0.001f) return;
            // Example: a weighted average of (0.6, 0.3, 0.15) has peak 0.6 and becomes (1, 0.5,
            // 0.25).
            s.AccentDir = new Color(ar / peak, ag / peak, ab / peak, 1f);
        }

        /// <summary>Tints a color property toward the accent direction while keeping its brightness;
        /// the original is stashed on the skin for restore.</summary>
        private static void TintColorPropShared(Skin s, Material m, string prop, Color dir)
        {
            try
            {
                if (m == null || !m.HasProperty(prop)) return;
                Color orig = m.GetColor(prop);
                // Example: original (0.2, 0.4, 0.8) with dir (1, 0.5, 0.25) gives brightness 0.8
                // and becomes (0.8, 0.4, 0.2), alpha unchanged.
                float mx = Mathf.Max(orig.r, Mathf.Max(orig.g, orig.b));
                if (mx < 0.01f) return;   // authored pure-black accent stays pure black
                if (!IsColorStashed(s, m, prop))
                    s.ColorStash.Add(new ColorStash { Mat = m, Prop = prop, Original = orig });
                // accent hue at the original's brightness
                m.SetColor(prop, new Color(dir.r * mx, dir.g * mx, dir.b * mx, orig.a));
            }
            catch { }
        }
    }
}
