/*
 * Keeps per-renderer MaterialPropertyBlock overrides in step with the active custom skins, in two
 * passes over the same skinned renderers. The outline pass recolours and rescales drop-shadow or
 * outline material slots, and the body pass swaps textures on other slots whose material carries a
 * skin's token. Both passes pick one skin per slot by target and scope, track which renderers they
 * touched in their own sets, and write empty blocks to renderers that no longer qualify. The two
 * passes share the reused _mpb block and the self-root lookups, and the token-matching helpers
 * decide which materials a skin reaches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime
{
    // User-uploaded custom skins. Per-renderer overrides go through
    // MaterialPropertyBlock, which is purely a render-time overlay - the shared
    // sharedMaterials stay untouched, so there is no cross-character bleed.
    internal sealed partial class DartUserSkin : MonoBehaviour
    {
        // Refresh the drop-shadow outline recolour. Targets the outline shell
        // renderers with per-renderer MaterialPropertyBlock writes of colour,
        // base texture and width only; the shared material is never written.
        void ApplyOutlinesPerRenderer(SkinnedMeshRenderer[] smrs)
        {
            // Outline candidates must have a loaded texture, be active by id, not be a model skin
            // and have outlining enabled; the list stays null when none qualify, so the common
            // no-skin case allocates nothing.
            List<Skin> active = null;
            for (int i = 0; i < _skins.Count; i++)
            {
                Skin s = _skins[i];
                if (s.TexReady && IsActive(s.Id) && !s.IsModel && s.OutlineEnabled)
                {
                    if (active == null) active = new List<Skin>();
                    active.Add(s);
                }
            }
            // With no candidate skins or no renderers, every outline written earlier is reverted
            // rather than left stale.
            if (active == null) { ClearAllOutlinedRenderers(); return; }
            if (smrs == null) { ClearAllOutlinedRenderers(); return; }

            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            // Collects every renderer written this pass; it later becomes the tracked set and
            // decides which earlier renderers get reverted.
            var claimDesired = new HashSet<Renderer>();
            // Reset the per-round variant map; rebuilt by this pass's
            // FindVariantForRenderer hits below.
            _variantByParent.Clear();
            Transform ownTransform = null;
            // A failing self-root lookup leaves ownTransform null, and ResolveSelfRoot then falls
            // back to the per-token preview root.
            try { ownTransform = DartOutlineTuner.FindSelfRoot(); } catch { }

            for (int i = 0; i < smrs.Length; i++)
            {
                SkinnedMeshRenderer R = smrs[i];
                if (R == null) continue;
                if (!R.enabled) continue;
                Material[] mats;
                // Renderers whose material array throws on read are skipped without stopping the
                // pass.
                try { mats = R.sharedMaterials; } catch { continue; }
                if (mats == null) continue;

                bool hasShadow = false;
                for (int mi = 0; mi < mats.Length; mi++)
                {
                    Material m = mats[mi];
                    // Only renderers with at least one outline-type slot whose name
                    // PrefixMatchesAny accepts for the active skins go on to skin selection.
                    if (m != null && !string.IsNullOrEmpty(m.name) && IsDropShadowOrOutlineMat(m.name)
                        && PrefixMatchesAny(m.name, active)) { hasShadow = true; break; }
                }
                if (!hasShadow) continue;

                Skin s = FindVariantForRenderer(R, active);
                if (s == null) continue;
                {
                    // Among the skins sharing this target, the in-scope one wins;
                    // a scoped skin beats an unscoped one.
                    Skin pick = null;
                    for (int pi = 0; pi < active.Count; pi++)
                    {
                        Skin cand = active[pi];
                        // Only the variant itself and skins sharing any target token with it
                        // compete for this renderer.
                        if (cand != s && !SkinsShareTarget(cand, s)) continue;
                        Transform cself = ResolveSelfRoot(cand, ownTransform);
                        // Scope 0 is always in scope; otherwise a self root is needed, and
                        // ScopeSelf keeps renderers under it while the other setting keeps those
                        // outside it.
                        bool inScope = cand.Scope == 0 || (cself != null && (cand.ScopeSelf
                            ? IsUnder(R.transform, cself) : !IsUnder(R.transform, cself)));
                        if (!inScope) continue;
                        // The first in-scope candidate is kept unless a later scoped one replaces
                        // an unscoped pick, so with [A unscoped, B scoped] B wins, and with two
                        // scoped skins the first stays.
                        if (pick == null || (cand.Scope != 0 && pick.Scope == 0)) pick = cand;
                    }
                    if (pick == null) continue;
                    s = pick;
                    Color oc = default(Color);
                    // An empty or unparsable hex leaves haveColor false, and the slot then gets
                    // the material's own colours instead of a custom one.
                    bool haveColor = !string.IsNullOrEmpty(s.OutlineHex) && ColorUtility.TryParseHtmlString(s.OutlineHex, out oc);
                    // An exception anywhere in the slot loop skips the claim below, so this
                    // renderer is not tracked this round.
                    try
                    {
                        // The outline width acts as a plain multiplier: a width of 2 doubles each
                        // thickness read from the material.
                        float mult = s.OutlineWidth;
                        for (int mi = 0; mi < mats.Length; mi++)
                        {
                            Material m = mats[mi];
                            if (m == null || string.IsNullOrEmpty(m.name) || !IsDropShadowOrOutlineMat(m.name)
                                || !PrefixMatchesAny(m.name, active)) continue;
                            // Loads the slot's current block into the shared _mpb, replacing
                            // whatever the previous slot left in it, so only the properties set
                            // below change on this slot.
                            R.GetPropertyBlock(_mpb, mi);

                            // 1. COLOUR: the skin's hex over a white base texture,
                            // else the material's own colours and textures.
                            if (haveColor)
                            {
                                // The hex's alpha is dropped so the outline stays fully opaque.
                                oc.a = 1f;
                                // Every listed colour name is written without a HasProperty check,
                                // and the base texture is set to white so the colour shows without
                                // the texture tinting it.
                                for (int k = 0; k < s_outlineColorApply.Length; k++)
                                    _mpb.SetColor(s_outlineColorApply[k], oc);
                                Texture2D w = WhiteTex();
                                for (int k = 0; k < s_outlineBaseTexProps.Length; k++)
                                {
                                    string bp = s_outlineBaseTexProps[k];
                                    if (m.HasProperty(bp)) _mpb.SetTexture(bp, w);
                                }
                            }
                            else
                            {
                                // Without a custom colour, the material's own colours and textures
                                // are copied into the block, which overwrites any custom colour a
                                // block loaded for this slot might carry.
                                for (int k = 0; k < s_outlineColorApply.Length; k++)
                                {
                                    string cp = s_outlineColorApply[k];
                                    if (m.HasProperty(cp)) _mpb.SetColor(cp, m.GetColor(cp));
                                }
                                for (int k = 0; k < s_outlineBaseTexProps.Length; k++)
                                {
                                    string bp = s_outlineBaseTexProps[k];
                                    if (m.HasProperty(bp)) _mpb.SetTexture(bp, m.GetTexture(bp));
                                }
                            }

                            // 2. WIDTH: multiply the outline's own baked thickness props.
                            if (m.HasProperty(OutlineThickMultProp))
                            {
                                // A missing, throwing or near-zero multiplier falls back to 0.1,
                                // so a material reading 0 with width 2 ends at 0.2 rather than
                                // staying at 0.
                                float basev = 0.1f;
                                try { basev = m.GetFloat(OutlineThickMultProp); } catch { }
                                if (basev <= 0.0001f) basev = 0.1f;
                                _mpb.SetFloat(OutlineThickMultProp, basev * mult);
                            }
                            // The min and max thicknesses are scaled from the material's values;
                            // their fallbacks apply only when GetFloat throws.
                            if (m.HasProperty("_MinOutlineThickness"))
                            {
                                float basev = 0.07f;
                                try { basev = m.GetFloat("_MinOutlineThickness"); } catch { }
                                _mpb.SetFloat("_MinOutlineThickness", basev * mult);
                            }
                            if (m.HasProperty("_MaxOutlineThickness"))
                            {
                                float basev = 0.20f;
                                try { basev = m.GetFloat("_MaxOutlineThickness"); } catch { }
                                _mpb.SetFloat("_MaxOutlineThickness", basev * mult);
                            }
                            // A width near zero (at most 0.0005) also zeroes the default and
                            // damage thickness where the material has them.
                            if (mult <= 0.0005f)
                            {
                                if (m.HasProperty("_Outline_Thickness_Default")) _mpb.SetFloat("_Outline_Thickness_Default", 0f);
                                if (m.HasProperty("_Outline_Thickness_Damage")) _mpb.SetFloat("_Outline_Thickness_Damage", 0f);
                            }

                            R.SetPropertyBlock(_mpb, mi);
                        }
                        claimDesired.Add(R);
                    }
                    catch { }
                }
            }

            // Clear renderers we recoloured last round but that are no longer qualifying
            // this round (skin despawned / renderer out of scope).
            foreach (var prev in _outlinedRenderers)
            {
                if (prev == null) continue;
                if (!claimDesired.Contains(prev)) ClearRendererOutline(prev);
            }
            _outlinedRenderers.Clear();
            foreach (var c in claimDesired) _outlinedRenderers.Add(c);
            // Called only after the tracked set has been replaced with this round's renderers.
            SyncClaimedOutline();
            // Logs only when the recoloured count changes, so a steady state prints nothing each
            // round.
            if (claimDesired.Count != _lastOutlineLogCount)
            {
                _lastOutlineLogCount = claimDesired.Count;
                Debug.Log("[DART.UserSkin] custom-outline pass: recoloured/resized drop-shadow renderers=" + claimDesired.Count + " (colour+width -> _Outline_Color_Default/_Damage + _OutlineThicknessMultiplier only)");
            }
        }

        // Revert every outline shell we recoloured, then clear the local tracking
        // and the claim set. ZERO steady-state cost when empty.
        void ClearAllOutlinedRenderers()
        {
            // The static claim set is cleared even when nothing was tracked.
            if (_outlinedRenderers.Count == 0)
            {
                s_claimedOutline.Clear();
                return;
            }
            foreach (var R in _outlinedRenderers)
                if (R != null) ClearRendererOutline(R);
            _outlinedRenderers.Clear();
            s_claimedOutline.Clear();
        }

        // DIAGNOSTIC ONLY: dump every drop-shadow renderer's BEFORE state then
        // wipe the MPB on all scene renderers that carry one.
        public void ForceRevertAllOutlinesInScene()
        {
            SkinnedMeshRenderer[] all = null;
            // A failing scene search leaves all null; the tracking and claim sets are still reset
            // below.
            try { all = FindObjectsOfType<SkinnedMeshRenderer>(); } catch { all = null; }
            int dumped = 0;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            // Property IDs are computed once before the loop and reused for every renderer.
            int idDef = Shader.PropertyToID("_Outline_Color_Default");
            int idMult = Shader.PropertyToID(OutlineThickMultProp);
            if (all != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    SkinnedMeshRenderer R = all[i];
                    if (R == null) continue;
                    Material[] mats;
                    try { mats = R.sharedMaterials; } catch { continue; }
                    if (mats == null) continue;
                    Material ds = null;
                    for (int mi = 0; mi < mats.Length; mi++)
                    {
                        Material m = mats[mi];
                        // Only the first outline-type slot is inspected; no prefix check is made
                        // here, so every such renderer in the scene is affected.
                        if (m != null && !string.IsNullOrEmpty(m.name) && IsDropShadowOrOutlineMat(m.name)) { ds = m; break; }
                    }
                    if (ds == null) continue;
                    // Magenta and -1 mark values the material lacks or failed to return in the log
                    // line.
                    Color matDef = Color.magenta;
                    float matMult = -1f;
                    try { if (ds.HasProperty(idDef)) matDef = ds.GetColor(idDef); } catch { }
                    try { if (ds.HasProperty(idMult)) matMult = ds.GetFloat(idMult); } catch { }
                    Color mpbDefBefore = Color.magenta;
                    try
                    {
                        R.GetPropertyBlock(_mpb);
                        // Magenta stays logged when the renderer-level block is empty.
                        if (!_mpb.isEmpty) mpbDefBefore = _mpb.GetColor(idDef);
                    }
                    catch { }
                    try
                    {
                        // Writes an empty renderer-level block with no material index, then an
                        // empty block on each outline slot.
                        _mpb.Clear();
                        R.SetPropertyBlock(_mpb);
                        ClearRendererOutline(R);
                    }
                    catch { }
                    Debug.Log("[DART.UserSkin][diag] ds='" + R.name + "' mat='" + ds.name + "' sharedDefault=" + matDef + " sharedMult=" + matMult + " mpbDefaultBefore=" + mpbDefBefore);
                    dumped++;
                }
            }
            _outlinedRenderers.Clear();
            s_claimedOutline.Clear();
            // Resetting to -1, a count no pass produces, makes the next outline pass log its
            // count.
            _lastOutlineLogCount = -1;
            Debug.Log("[DART.UserSkin] ForceRevertAllOutlinesInScene: wiped MPB on " + dumped + " drop-shadow renderer(s)");
        }

        // Per-renderer outline revert: write an empty MPB to every drop-shadow /
        // outline material slot of the renderer.
        void ClearRendererOutline(Renderer R)
        {
            try
            {
                // Any exception, including one reading sharedMaterials, ends the revert for this
                // renderer silently.
                Material[] smats = R.sharedMaterials;
                if (smats == null) return;
                // A fresh empty block is written per outline slot; body-texture slots keep their
                // blocks.
                var blk = new MaterialPropertyBlock();
                for (int mi = 0; mi < smats.Length; mi++)
                {
                    Material m = smats[mi];
                    if (m == null || string.IsNullOrEmpty(m.name) || !IsDropShadowOrOutlineMat(m.name)) continue;
                    try
                    {
                        R.SetPropertyBlock(blk, mi);
                    }
                    catch { }
                }
            }
            catch { }
        }

        static bool IsUnder(Transform t, Transform root)
        {
            if (t == null || root == null) return false;
            // Walks up the parent chain from t itself, so a transform counts as under itself; a
            // null argument is never under anything.
            for (Transform c = t; c != null; c = c.parent)
                if (c == root) return c == root;
            return false;
        }

        // Resolve the self root used for scope checks: the given self transform,
        // else the preview root for the skin's token (cached for half a second).
        private Transform ResolveSelfRoot(Skin s, Transform matchSelf)
        {
            // A live self root always wins, so the cache is consulted only when none was found.
            if (matchSelf != null) return matchSelf;
            if (s == null) return null;
            // A null token shares the cache entry for the empty key.
            string key = s.TargetToken ?? "";
            // The whole cache is discarded once more than half a second of unscaled time has
            // passed, so preview roots are looked up again at most about twice a second per token.
            if (Time.unscaledTime - _menuSelfCacheTime > 0.5f) { _menuSelfCache.Clear(); _menuSelfCacheTime = Time.unscaledTime; }
            if (!_menuSelfCache.TryGetValue(key, out Transform cached))
            {
                try { cached = DartOutlineTuner.FindPreviewRoot(key); } catch { cached = null; }
                // Null results are cached too, so a missing preview root is not searched again
                // within the window.
                _menuSelfCache[key] = cached;
            }
            return cached;
        }

        // Body-skin pass: overlays the skin's texture on every non-outline material
        // slot that carries the skin's token, per renderer via MaterialPropertyBlock.
        // Renderers masked last round but not this round are reverted.
        void ApplySelfDeskin(SkinnedMeshRenderer[] smrs)
        {
            List<Skin> active = null;
            for (int i = 0; i < _skins.Count; i++)
            {
                Skin s = _skins[i];
                // Body candidates need a ready texture and an active id and must not be model
                // skins; outlining does not matter here.
                if (!s.IsModel && s.TexReady && IsActive(s.Id))
                {
                    if (active == null) active = new List<Skin>();
                    active.Add(s);
                }
            }
            // No active skins or no renderers reverts every body overlay set earlier.
            if (active == null || smrs == null) { ClearAllSelfMasked(); return; }

            Transform ownTransform = null;
            try { ownTransform = DartOutlineTuner.FindSelfRoot(); } catch { }
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            var maskDesired = new HashSet<Renderer>();

            for (int i = 0; i < smrs.Length; i++)
            {
                SkinnedMeshRenderer R = smrs[i];
                if (R == null) continue;
                if (!R.enabled) continue;
                Material[] mats;
                try { mats = R.sharedMaterials; } catch { continue; }
                if (mats == null) continue;

                bool touched = false;
                for (int mi = 0; mi < mats.Length; mi++)
                {
                    Material m = mats[mi];
                    // Outline-type slots are left to the outline pass; body overlays only go on
                    // other slots.
                    if (m == null || string.IsNullOrEmpty(m.name) || IsDropShadowOrOutlineMat(m.name)) continue;

                    Skin pick = null;
                    bool matched = false;
                    for (int pi = 0; pi < active.Count; pi++)
                    {
                        Skin cand = active[pi];
                        // matched records that some skin targets this material even when none is
                        // in scope; both must hold for the slot to be written.
                        if (!BodyTokenMatches(m, cand)) continue;
                        matched = true;
                        Transform cself = ResolveSelfRoot(cand, ownTransform);
                        bool inScope = cand.Scope == 0 || (cself != null && (cand.ScopeSelf
                            ? IsUnder(R.transform, cself) : !IsUnder(R.transform, cself)));
                        if (!inScope) continue;
                        // Same tie-break as the outline pass: first in-scope skin, replaced only
                        // by a scoped one when the pick is unscoped.
                        if (pick == null || (cand.Scope != 0 && pick.Scope == 0)) pick = cand;
                    }
                    if (!matched || pick == null) continue;

                    try
                    {
                        Texture tex = EffectiveBodyTex(pick);
                        // With no effective texture the slot is skipped and does not mark the
                        // renderer as touched.
                        if (tex == null) continue;
                        R.GetPropertyBlock(_mpb, mi);
                        for (int t = 0; t < pick.TexStash.Count; t++)
                        {
                            TextureStash st = pick.TexStash[t];
                            // The object casts compare the stash's material to this slot's
                            // material by reference, so only the stashed slots of this exact
                            // shared material receive the texture.
                            if ((object)st.Mat == (object)m && IsBodyStashProp(pick, st) && m.HasProperty(st.Prop))
                                _mpb.SetTexture(st.Prop, tex);
                        }
                        if (IsPerPartSkin(pick)) NeutralizeGradingOnBlock(m, _mpb);
                        R.SetPropertyBlock(_mpb, mi);
                        touched = true;
                    }
                    catch { }
                }
                // Only renderers with at least one written slot are tracked, so untouched ones are
                // reverted if they were masked before.
                if (touched) maskDesired.Add(R);
            }

            // Reverts renderers masked last round that received nothing this round, then replaces
            // the tracked set.
            foreach (var prev in _selfMaskedRenderers)
            {
                if (prev == null) continue;
                if (!maskDesired.Contains(prev)) ClearSelfMask(prev);
            }
            _selfMaskedRenderers.Clear();
            foreach (var c in maskDesired) _selfMaskedRenderers.Add(c);
        }

        // Name-only match predicate: primary token or an extra (sibling) token
        // contained in the material name.
        private static bool BodyTokenMatches(string mn, Skin s)
        {
            // Matching is a case-insensitive substring test on the name alone, with no
            // texture-name fallback.
            if (string.IsNullOrEmpty(mn) || s == null) return false;
            if (!string.IsNullOrEmpty(s.TargetToken) && mn.IndexOf(s.TargetToken, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (s.ExtraTargets != null)
                for (int t = 0; t < s.ExtraTargets.Count; t++)
                    if (!string.IsNullOrEmpty(s.ExtraTargets[t]) && mn.IndexOf(s.ExtraTargets[t], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // A material carries the token if its name contains it, or if one of its
        // base-colour textures is named for it.
        private static bool TokenMatchesMaterial(Material m, string token)
        {
            // The explicit UnityEngine.Object casts use Unity's equality, so a destroyed material
            // counts as null.
            if ((UnityEngine.Object)m == (UnityEngine.Object)null || string.IsNullOrEmpty(token)) return false;
            string mn = m.name;
            // A case-insensitive substring in the material name is enough; otherwise the
            // base-colour texture names decide.
            if (!string.IsNullOrEmpty(mn) && mn.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return TokenMatchesBaseColorTex(m, token);
        }

        internal static bool MaterialCarriesToken(Material m, string token)
        {
            if ((UnityEngine.Object)m == (UnityEngine.Object)null || string.IsNullOrEmpty(token)) return false;
            string mn = null;
            // A name read that throws leaves mn null, so only the texture-name check can succeed.
            try { mn = m.name ?? null; } catch { }
            if (!string.IsNullOrEmpty(mn) && mn.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return TokenMatchesBaseColorTex(m, token);
        }

        private static TokenNeedles NeedlesFor(string token)
        {
            TokenNeedles n;
            // Needles are built once per token and reused from the static cache.
            if (s_needles.TryGetValue(token, out n)) return n;
            n = new TokenNeedles();
            int ci = token.IndexOf("_Costume", System.StringComparison.OrdinalIgnoreCase);
            // The prefix keeps the underscore before "_Costume" and needs the marker past index 0:
            // "SR_CH_Foo_Costume2" gives "SR_CH_Foo_", while a token starting with "_Costume" gets
            // no prefix.
            n.CharPfx = ci > 0 ? token.Substring(0, ci + 1) : null;
            n.Needle = token + "_BaseColor";
            n.NeedleBody = token + "_Body_BaseColor";
            // "SR_CH_Foo_Costume2" yields the four needles "SR_CH_Foo_Costume2_BaseColor",
            // "SR_CH_Foo_Costume2_Body_BaseColor", "Foo_Costume2_BaseColor" and
            // "Foo_Costume2_Body_BaseColor".
            string stripped = token.StartsWith("SR_CH_", System.StringComparison.OrdinalIgnoreCase)
                ? token.Substring(6) : token;
            n.NeedleT = stripped + "_BaseColor";
            n.NeedleTBody = stripped + "_Body_BaseColor";
            // Once past 256 entries the cache is emptied wholesale before the new entry goes in.
            if (s_needles.Count > 256) s_needles.Clear(); // bound (token count is tiny in practice)
            s_needles[token] = n;
            return n;
        }

        // Matches a material whose base-colour texture is named for the token
        // (with or without the SR_CH_ prefix); when the token has a character
        // prefix before "_Costume", the material name must contain it too.
        private static bool TokenMatchesBaseColorTex(Material m, string token)
        {
            string mn = m.name; if (string.IsNullOrEmpty(mn)) return false;
            TokenNeedles n = NeedlesFor(token);
            // When the token has a character prefix, materials whose name lacks it are rejected
            // before any texture is read.
            if (n.CharPfx != null && mn.IndexOf(n.CharPfx, System.StringComparison.OrdinalIgnoreCase) < 0) return false;
            try
            {
                // Every listed base-colour property is tried in order; any needle found in a
                // texture name, case-insensitively, matches.
                for (int i = 0; i < s_baseColorTexProps.Length; i++)
                {
                    if (m.HasProperty(s_baseColorTexProps[i]))
                    {
                        Texture t = m.GetTexture(s_baseColorTexProps[i]);
                        if (t != null)
                        {
                            string tn = t.name;
                            if (!string.IsNullOrEmpty(tn))
                            {
                                if (tn.IndexOf(n.Needle, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                                if (tn.IndexOf(n.NeedleBody, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                                if (tn.IndexOf(n.NeedleT, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                                if (tn.IndexOf(n.NeedleTBody, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }
        // Shared match predicate: primary token or an extra (sibling) token.
        private static bool BodyTokenMatches(Material m, Skin s)
        {
            if (m == null || s == null) return false;
            // Each token goes through TokenMatchesMaterial, so the name or the base-colour
            // textures can match, for the primary token or any extra one.
            if (!string.IsNullOrEmpty(s.TargetToken) && TokenMatchesMaterial(m, s.TargetToken)) return true;
            if (s.ExtraTargets != null)
                for (int t = 0; t < s.ExtraTargets.Count; t++)
                    if (!string.IsNullOrEmpty(s.ExtraTargets[t]) && TokenMatchesMaterial(m, s.ExtraTargets[t])) return true;
            return false;
        }

        // A stashed texture slot belongs to the body unless its original texture
        // name contains the skin's head-texture hint.
        private static bool IsBodyStashProp(Skin s, TextureStash x)
        {
            // With no head hint every stashed slot counts as body.
            if (s == null || string.IsNullOrEmpty(s.HeadTexHint)) return true;
            Texture orig = x.Original;
            // A stash entry with no original texture compares against an empty name, so it counts
            // as body.
            string tn = orig != null ? (orig.name ?? "") : "";
            return tn.IndexOf(s.HeadTexHint, StringComparison.OrdinalIgnoreCase) < 0;
        }

        static bool HasTargetContention(List<Skin> active)
        {
            // Compares every unordered pair once; any shared token reports contention.
            for (int i = 0; i < active.Count; i++)
                for (int j = i + 1; j < active.Count; j++)
                    if (SkinsShareTarget(active[i], active[j])) return true;
            return false;
        }

        static bool SkinsShareTarget(Skin a, Skin b)
        {
            if (a == null || b == null) return false;
            // True when any of a's tokens equals any of b's, case-insensitively; since both lists
            // are compared in full, swapping a and b gives the same answer.
            if (TokenInSkin(a.TargetToken, b)) return true;
            if (a.ExtraTargets != null)
                for (int t = 0; t < a.ExtraTargets.Count; t++)
                    if (TokenInSkin(a.ExtraTargets[t], b)) return true;
            return false;
        }

        static bool TokenInSkin(string tok, Skin s)
        {
            // Empty or null tokens never match, so skins without tokens share no target.
            if (string.IsNullOrEmpty(tok) || s == null) return false;
            if (string.Equals(tok, s.TargetToken, StringComparison.OrdinalIgnoreCase)) return true;
            if (s.ExtraTargets != null)
                for (int t = 0; t < s.ExtraTargets.Count; t++)
                    if (string.Equals(tok, s.ExtraTargets[t], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private void ClearAllSelfMasked()
        {
            // Returns early when nothing was masked, so the idle case costs nothing.
            if (_selfMaskedRenderers.Count == 0) return;
            foreach (var R in _selfMaskedRenderers)
                if (R != null) ClearSelfMask(R);
            _selfMaskedRenderers.Clear();
        }

        // One property reset per masked renderer: every non-outline material slot
        // gets an empty MPB; outline shells are left alone.
        void ClearSelfMask(Renderer R)
        {
            try
            {
                Material[] smat = R.sharedMaterials;
                // A null material array means no slots, so nothing is written.
                int n = smat != null ? smat.Length : 0;
                var blk = new MaterialPropertyBlock();
                for (int mi = 0; mi < n; mi++)
                {
                    Material m = smat != null ? smat[mi] : null;
                    // Slots with null or unnamed materials are reset too; only named outline-type
                    // slots keep their blocks.
                    if (m != null && !string.IsNullOrEmpty(m.name) && IsDropShadowOrOutlineMat(m.name)) continue;
                    try { R.SetPropertyBlock(blk, mi); } catch { }
                }
            }
            catch { }
        }
    }
}
