/*
 * Swaps and neutralizes character material values for user skins while recording each original so
 * it can be put back, and moves skins in and out of a byte package. Every write to a material
 * first checks a per-skin stash list keyed by material reference and property name, and adds the
 * original only when that pair is absent, so repeated passes keep the first pre-skin value for
 * RestoreSkin. Shine and normal slots get two lazily built shared 1x1 textures, while colour,
 * float and vector recipes are applied only where the current value differs. Diagnostic dumps
 * write every shader property of a material to the log once per skin and material name, tracked by
 * a shared key set. BuildSharePayload and InstallSharedPayload write and read the same header
 * layout, and installing always creates a fresh folder and then reloads the skin list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dart.Runtime
{
    /// <summary>
    /// User-created skins. Each skin lives in its own folder:
    ///   &lt;id&gt;/meta.txt     (name / target / outline / brightness)
    ///   &lt;id&gt;/tex.bin
    /// </summary>
    internal sealed partial class DartUserSkin : MonoBehaviour
    {
        // 1x1 black, shared across all user skins. Set on specular /
        // roughness / reflective-matcap slots on body + hair materials
        // so the shader's specular term has nothing to sample.
        static Texture2D BlackTex()
        {
            // Builds the texture once and hands out the same instance afterwards; Unity's
            // overloaded null check is also true for a destroyed texture, so a destroyed one is
            // rebuilt here.
            if (s_blackTex != null) return s_blackTex;
            try
            {
                s_blackTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                // All four channels are zero, so a shader that reads alpha from the slot gets zero
                // as well.
                s_blackTex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
                // Uploads the pixel and drops the CPU copy; after this SetPixel can no longer be
                // used on it, so the texture stays a fixed 1x1 value for its whole life.
                s_blackTex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                s_blackTex.wrapMode = TextureWrapMode.Repeat;
                s_blackTex.filterMode = FilterMode.Point;
                s_blackTex.name = "DART_BlackSpec_1x1";
                // Lets the shared texture survive scene loads, so materials it was set on do not
                // lose it when a scene changes.
                UnityEngine.Object.DontDestroyOnLoad(s_blackTex);
            }
            catch { s_blackTex = Texture2D.blackTexture; }
            return s_blackTex;
        }

        // Flat-up normal map (R=0.5, G=0.5, B=1 in tangent space = no tilt).
        static Texture2D FlatNormalTex()
        {
            // Same lazy, rebuild-if-destroyed pattern as BlackTex, with its own static field.
            if (s_flatNormalTex != null) return s_flatNormalTex;
            try
            {
                // linear: true stops sRGB decoding of the stored values; read as sRGB, 0.5 would
                // come back as roughly 0.21 and the normal would lean instead of pointing straight
                // out.
                s_flatNormalTex = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false, linear: true);
                // Flat tangent normal (0.5, 0.5, 1.0) in a [-1,1]-decoded
                // tangent space = no perturbation.
                s_flatNormalTex.SetPixel(0, 0, new Color(0.5f, 0.5f, 1f, 1f));
                s_flatNormalTex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                s_flatNormalTex.wrapMode = TextureWrapMode.Repeat;
                s_flatNormalTex.filterMode = FilterMode.Point;
                s_flatNormalTex.name = "DART_FlatNormal_1x1";
                UnityEngine.Object.DontDestroyOnLoad(s_flatNormalTex);
            }
            catch { s_flatNormalTex = Texture2D.normalTexture; }
            // Falls back to Unity's built-in flat normal texture if creating the custom one threw.
            return s_flatNormalTex;
        }

        /// <summary>Replace known specular / reflective / glossy texture
        /// slots on character materials with a 1x1 black texture, and
        /// normal-map slots with a flat normal. Stashes originals via the
        /// standard texture-stash so they can be restored.</summary>
        static void NeutralizeShineTextures(Skin s, Material m)
        {
            // Only materials whose shader name matches the character body patterns or FireHair are
            // touched; any other material returns with nothing stashed or changed.
            if (m == null || m.shader == null) return;
            string sn = m.shader.name ?? string.Empty;
            bool isBody = sn.IndexOf("SR_SH_Character", StringComparison.OrdinalIgnoreCase) >= 0
                       || sn.IndexOf("SR_SH_CH_", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isHair = sn.IndexOf("FireHair", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isBody && !isHair) return;

            var black = BlackTex();
            // For each listed shine slot the original is stashed once and the slot is pointed at
            // the shared black texture. A slot that already holds black is skipped, so black is
            // never recorded as an original and RestoreSkin cannot put black back.
            for (int p = 0; p < s_shineTexProps.Length; p++)
            {
                string prop = s_shineTexProps[p];
                try
                {
                    if (!m.HasProperty(prop)) continue;
                    Texture target = m.GetTexture(prop);
                    if (ReferenceEquals(target, black)) continue;   // already neutralized
                    // The stash check keeps only the first original per material and slot, so
                    // running this again after other passes still restores the game's texture.
                    if (!IsTexStashed(s, m, prop))
                        s.TexStash.Add(new TextureStash { Mat = m, Prop = prop, Original = target });
                    m.SetTexture(prop, black);
                }
                catch { /* some property types may not allow texture set; ignore */ }
            }
            // Flat normal-map slots — separate pass, black would decode to
            // a maximally tilted tangent vector.
            var flatN = FlatNormalTex();
            // Same stash-then-replace flow as the shine pass, but the replacement is the flat
            // normal texture and a slot already holding it is skipped.
            for (int p = 0; p < s_normalTexProps.Length; p++)
            {
                string prop = s_normalTexProps[p];
                try
                {
                    if (!m.HasProperty(prop)) continue;
                    Texture target = m.GetTexture(prop);
                    if (ReferenceEquals(target, flatN)) continue;
                    if (!IsTexStashed(s, m, prop))
                        s.TexStash.Add(new TextureStash { Mat = m, Prop = prop, Original = target });
                    m.SetTexture(prop, flatN);
                }
                catch { /* ignore */ }
            }
        }

        /// <summary>Zero body emission (_MainColor_1 / _MainTexture_1) on materials named Hothead.</summary>
        static void NeutralizeHotheadBodyEmission(Skin s, Material m)
        {
            // Matches on the material name, not the shader name, so any material with Hothead
            // anywhere in its name, in any case, is changed whatever shader it uses.
            if (m == null || string.IsNullOrEmpty(m.name)) return;
            if (m.name.IndexOf("Hothead", StringComparison.OrdinalIgnoreCase) < 0) return;
            try
            {
                // The colour goes to all zeros including alpha; the stash keeps the full original
                // colour, alpha included, for RestoreSkin.
                if (m.HasProperty("_MainColor_1"))
                {
                    var c = m.GetColor("_MainColor_1");
                    if (!IsColorStashed(s, m, "_MainColor_1"))
                        s.ColorStash.Add(new ColorStash { Mat = m, Prop = "_MainColor_1", Original = c });
                    m.SetColor("_MainColor_1", new Color(0f, 0f, 0f, 0f));
                }
            }
            catch { /* ignore */ }
            try
            {
                if (m.HasProperty("_MainTexture_1"))
                {
                    var tex = m.GetTexture("_MainTexture_1");
                    // An empty texture slot is left alone and not stashed, unlike the colour
                    // above, which is zeroed whatever it held.
                    if (tex != null)
                    {
                        if (!IsTexStashed(s, m, "_MainTexture_1"))
                            s.TexStash.Add(new TextureStash { Mat = m, Prop = "_MainTexture_1", Original = tex });
                        var black = BlackTex();
                        // Each of the two properties has its own try, so a failure on the colour
                        // still lets the texture be handled.
                        if (black != null) m.SetTexture("_MainTexture_1", black);
                    }
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Tries to swap one texture slot on one material for the skin's effective head or body
        /// texture. tried holds the property names already handled for this material, so each slot
        /// is looked at once even when several lists name it. With recordOnly the slot's native
        /// texture is stashed and cached but not replaced. Any exception is swallowed, leaving the
        /// slot as it was.
        /// </summary>
        void TryPatchTexSlot(Skin s, Material m, string prop, HashSet<string> tried, bool head, bool recordOnly = false)
        {
            // HashSet.Add returns false for a name already present, which ends the call before any
            // material access.
            if (!tried.Add(prop)) return;
            try
            {
                if (!m.HasProperty(prop)) return;
                Texture original = m.GetTexture(prop);
                // Empty slots are never filled; only slots that already hold a texture can be
                // patched.
                if (original == null) return;
                Texture effective = head ? EffectiveHeadTex(s) : EffectiveBodyTex(s);
                if (effective == null) return;
                // A slot already showing the effective texture needs no write, but in recordOnly
                // mode it still goes on to the stash step, where the skin's own textures are
                // filtered out.
                if (!recordOnly && ReferenceEquals(original, effective)) return;

                // Skip slots that aren't a real albedo and match a hint instead.
                // Lets the user pin diffuse vs specular vs metallic by name.
                string oName = original.name ?? "";
                // Head slots are patched only when a head hint is set and the current texture name
                // contains it, ignoring case; with hint 'face', 'Hero_Face_D' matches and
                // 'Hero_Body_D' does not.
                if (head)
                {
                    if (string.IsNullOrEmpty(s.HeadTexHint)) return;
                    if (oName.IndexOf(s.HeadTexHint, StringComparison.OrdinalIgnoreCase) < 0) return;
                }
                else
                {
                    // When head_hint is set, any slot whose name contains
                    // the hint belongs to the head-role and must NOT be
                    // touched here.
                    if (!string.IsNullOrEmpty(s.HeadTexHint) &&
                        oName.IndexOf(s.HeadTexHint, StringComparison.OrdinalIgnoreCase) >= 0) return;

                    // A user target name narrows body slots to textures whose name contains it;
                    // with no target, only names holding BaseColor or Albedo, or the primary
                    // texture property itself, qualify.
                    if (!string.IsNullOrEmpty(s.TargetTexName))
                    {
                        if (oName.IndexOf(s.TargetTexName, StringComparison.OrdinalIgnoreCase) < 0) return;
                    }
                    else
                    {
                        // no user target_tex hint → only patch
                        // diffuse/albedo/_MainTexture.
                        if (oName.IndexOf("BaseColor", StringComparison.OrdinalIgnoreCase) < 0 &&
                            oName.IndexOf("Albedo", StringComparison.OrdinalIgnoreCase) < 0 &&
                            prop != PrimaryTextureProp) return;
                    }
                }

                // When the slot already holds one of this skin's own textures, an earlier pass put
                // it there, so it is not stashed or cached as native; otherwise restore would
                // bring back the skin texture instead of the game's.
                if (!ReferenceEquals(original, s.Tex) &&
                    !ReferenceEquals(original, s.BrightTex) &&
                    !ReferenceEquals(original, s.HeadTex) &&
                    !ReferenceEquals(original, s.HeadBrightTex))
                {
                    if (!IsTexStashed(s, m, prop))
                        s.TexStash.Add(new TextureStash { Mat = m, Prop = prop, Original = original });
                    CacheNativeTex(m, prop, original);
                }

                // recordOnly stops here, after the native texture has been stashed and cached but
                // before any write.
                if (recordOnly) return;

                // Writes and logs only after all filters passed, so every log line marks a real
                // change of one slot.
                m.SetTexture(prop, effective);
                Debug.Log($"[DART.UserSkin] {s.Id} patched mat='{m.name}' slot='{prop}' was='{oName}' kind={(head ? "head" : "body")}");
            }
            catch { }
        }

        /// <summary>
        /// Linear scan by material reference and property name; each stash-adding step above calls
        /// its matching check first, so the first original recorded for a pair is the one kept.
        /// </summary>
        static bool IsTexStashed(Skin s, Material m, string prop)
        {
            for (int i = 0; i < s.TexStash.Count; i++)
            {
                var st = s.TexStash[i];
                if (ReferenceEquals(st.Mat, m) && st.Prop == prop) return true;
            }
            return false;
        }

        /// <summary>
        /// Same lookup as IsTexStashed over the outline texture stash; the next four helpers do the
        /// same for outline colours, colours, floats and vectors.
        /// </summary>
        static bool IsOutlineTexStashed(Skin s, Material m, string prop)
        {
            for (int i = 0; i < s.OutlineTexStash.Count; i++)
            {
                var st = s.OutlineTexStash[i];
                if (ReferenceEquals(st.Mat, m) && st.Prop == prop) return true;
            }
            return false;
        }
        static bool IsOutlineStashed(Skin s, Material m, string prop)
        {
            for (int i = 0; i < s.OutlineStash.Count; i++)
            {
                var st = s.OutlineStash[i];
                if (ReferenceEquals(st.Mat, m) && st.Prop == prop) return true;
            }
            return false;
        }
        static bool IsColorStashed(Skin s, Material m, string prop)
        {
            for (int i = 0; i < s.ColorStash.Count; i++)
            {
                var st = s.ColorStash[i];
                if (ReferenceEquals(st.Mat, m) && st.Prop == prop) return true;
            }
            return false;
        }
        static bool IsFloatStashed(Skin s, Material m, string prop)
        {
            for (int i = 0; i < s.FloatStash.Count; i++)
            {
                var st = s.FloatStash[i];
                if (ReferenceEquals(st.Mat, m) && st.Prop == prop) return true;
            }
            return false;
        }
        static bool IsVectorStashed(Skin s, Material m, string prop)
        {
            for (int i = 0; i < s.VectorStash.Count; i++)
            {
                var st = s.VectorStash[i];
                if (ReferenceEquals(st.Mat, m) && st.Prop == prop) return true;
            }
            return false;
        }

        // ════════════════════════════════════════════════════════════════
        // Material / shader property dumper — diagnostic. Dumps EVERY
        // shader property and its current value on a material.
        // ════════════════════════════════════════════════════════════════
        static void DumpMaterialProps(Skin s, Material m)
        {
            // The key is skin id plus material name, so two different materials sharing a name are
            // dumped once per skin, and every null-skin caller shares the '?' id.
            try
            {
                string key = (s?.Id ?? "?") + "|" + (m != null ? m.name : "?");
                // The key is added before the null checks, so a null material still uses up its
                // '?' key.
                if (!s_dumpedKeys.Add(key)) return;     // already dumped
                if (m == null || m.shader == null) return;
                Shader sh = m.shader;
                // Property count and names come from the shader, so the dump lists every declared
                // property, including ones the skin code never sets.
                int n = sh.GetPropertyCount();
                var sb = new System.Text.StringBuilder(2048);
                sb.Append("[DART.UserSkin.dump] skin=").Append(s?.Id ?? "?")
                  .Append(" mat='").Append(m.name).Append("'")
                  .Append(" shader='").Append(sh.name).Append("'")
                  .Append(" props=").Append(n).Append('\n');
                for (int i = 0; i < n; i++)
                {
                    string pn = sh.GetPropertyName(i);
                    ShaderPropertyType pt = sh.GetPropertyType(i);
                    sb.Append("  ").Append(pt).Append(' ').Append(pn).Append(" = ");
                    // Each property read has its own try, so one failing getter writes an error
                    // marker and the rest of the list still prints.
                    try
                    {
                        switch (pt)
                        {
                            case ShaderPropertyType.Color:
                                Color c = m.GetColor(pn);
                                sb.Append("rgba(")
                                  .Append(c.r.ToString("0.###")).Append(", ")
                                  .Append(c.g.ToString("0.###")).Append(", ")
                                  .Append(c.b.ToString("0.###")).Append(", ")
                                  .Append(c.a.ToString("0.###")).Append(')');
                                break;
                            case ShaderPropertyType.Float:
                            case ShaderPropertyType.Range:
                                // Numbers print with at most three decimals, so 0.12345 shows as
                                // 0.123 and 1 shows as 1.
                                sb.Append(m.GetFloat(pn).ToString("0.###"));
                                break;
                            case ShaderPropertyType.Vector:
                                Vector4 v = m.GetVector(pn);
                                sb.Append('(')
                                  .Append(v.x.ToString("0.###")).Append(", ")
                                  .Append(v.y.ToString("0.###")).Append(", ")
                                  .Append(v.z.ToString("0.###")).Append(", ")
                                  .Append(v.w.ToString("0.###")).Append(')');
                                break;
                            case ShaderPropertyType.Texture:
                                Texture t = m.GetTexture(pn);
                                // Textures show only by name, with <null> for an empty slot.
                                sb.Append(t != null ? t.name : "<null>");
                                break;
                            default:
                                sb.Append('?');
                                break;
                        }
                    }
                    catch (Exception ex) { sb.Append("<err: ").Append(ex.Message).Append('>'); }
                    sb.Append('\n');
                }
                // The whole dump goes out as one log entry with one property per line.
                Debug.Log(sb.ToString());
            }
            catch { }
        }

        // One-shot: walk all materials, log every fire-hair material's
        // full prop list once.
        static void DumpAllFireHairNativeOnce()
        {
            // The flag is set before the walk, so a walk that throws is never retried.
            if (s_fireHairDumped) return;
            s_fireHairDumped = true;
            try
            {
                // FindObjectsOfTypeAll also returns materials that are loaded but not used in any
                // scene, so this walk is wider than the renderer walk elsewhere.
                var allMats = Resources.FindObjectsOfTypeAll<Material>();
                foreach (var m in allMats)
                {
                    if (m == null || m.shader == null) continue;
                    if (m.shader.name.IndexOf("FireHair", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // With a null skin every dump sits under the '?' id, so a FireHair material
                    // dumped here by name is not dumped again by later null-skin calls.
                    DumpMaterialProps(null, m);   // skin=? is fine for diagnostic dump
                }
            }
            catch { }
        }

        /// <summary>Static setter for the neutralize-body flag.</summary>
        public static void SetNeutralizeBody(bool on) { s_neutralizeBody = on; }

        /// <summary>Static setter for the dump flag; also clears the
        /// already-dumped keys.</summary>
        public static void SetDumpPatchedMats(bool on)
        {
            s_dumpPatchedMats = on;
            // Clearing the keys lets materials dumped before print again once the flag is set.
            s_dumpedKeys.Clear();
        }

        /// <summary>Diagnostic dump: walks the texture stash (materials
        /// touched for any skin) and writes one full material dump per
        /// unique material, plus outline materials of active skins.
        /// Returns the number of unique materials dumped.</summary>
        public int DumpActiveSkinMaterialsNow()
        {
            int dumped = 0;
            try
            {
                // The dump flag is forced on for this call and the previous value is put back once
                // both walks are done.
                bool prev = s_dumpPatchedMats;
                s_dumpPatchedMats = true;
                // Clearing the keys makes every material print even if it was dumped earlier.
                s_dumpedKeys.Clear();   // force re-dump

                // seen is shared by both walks, so a material found in a texture stash and again
                // as an outline material is dumped and counted once.
                HashSet<Material> seen = new HashSet<Material>();
                for (int i = 0; i < _skins.Count; i++)
                {
                    Skin s = _skins[i];
                    // Only materials with a texture-stash entry are dumped here; materials changed
                    // only through colour, float or vector stashes are not reached by this walk.
                    if (s == null || s.TexStash == null) continue;
                    for (int j = 0; j < s.TexStash.Count; j++)
                    {
                        Material m = s.TexStash[j].Mat;
                        if (m == null) continue;
                        if (!seen.Add(m)) continue;   // dedupe — many slots per mat
                        DumpMaterialProps(s, m);
                        dumped++;
                    }
                }

                // Also walk skinned renderers for the outline materials of
                // active skins.
                try
                {
                    SkinnedMeshRenderer[] allSmr = null;
                    // FindObjectsOfType returns only renderers on active objects in loaded scenes;
                    // if the call throws, the outline walk is skipped and the stash dumps still
                    // count.
                    try { allSmr = UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>(); } catch { }
                    if (allSmr != null)
                    {
                        for (int i = 0; i < _skins.Count; i++)
                        {
                            Skin os = _skins[i];
                            // Inactive skins are skipped, and so is any skin whose outline prefix
                            // is empty, since an empty prefix would match every name.
                            if (os == null || !IsActive(os.Id)) continue;
                            string prefix = OutlinePrefix(os);
                            if (string.IsNullOrEmpty(prefix)) continue;
                            for (int k = 0; k < allSmr.Length; k++)
                            {
                                SkinnedMeshRenderer r = allSmr[k];
                                if (r == null) continue;
                                Material[] mats;
                                try { mats = r.sharedMaterials; } catch { continue; }
                                if (mats == null) continue;
                                for (int mi = 0; mi < mats.Length; mi++)
                                {
                                    Material m = mats[mi];
                                    if (m == null || string.IsNullOrEmpty(m.name)) continue;
                                    // An outline material must pass the drop-shadow/outline name
                                    // test and also contain the skin's prefix in its name,
                                    // ignoring case.
                                    if (!IsDropShadowOrOutlineMat(m.name)) continue;
                                    if (m.name.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) < 0) continue;
                                    if (!seen.Add(m)) continue;
                                    // A header line is logged before the dump so outline materials
                                    // can be told apart from texture-patched ones.
                                    Debug.Log($"[DART.UserSkin] --- OUTLINE material dump (renderer='{r.name}') ---");
                                    DumpMaterialProps(os, m);
                                    dumped++;
                                }
                            }
                        }
                    }
                } catch (Exception ex) { Debug.LogWarning($"[DART.UserSkin] outline dump: {ex.Message}"); }

                s_dumpPatchedMats = prev;
                Debug.Log($"[DART.UserSkin] DumpActiveSkinMaterialsNow wrote {dumped} material dump(s) to Player.log");
            }
            catch (Exception e) { Debug.LogWarning("[DART.UserSkin] DumpActiveSkinMaterialsNow failed: " + e.Message); }
            // Returns the number of distinct materials dumped, and whatever count was reached if a
            // later step fails.
            return dumped;
        }

        /// <summary>
        /// Uses the same shader-name filter as NeutralizeShineTextures, then applies the shared
        /// colour, float and vector recipes through the stashing helpers, so every value it changes
        /// can be restored.
        /// </summary>
        static void NeutralizeBodyMaterial(Skin s, Material m)
        {
            if (m == null || m.shader == null) return;
            string sn = m.shader.name ?? string.Empty;
            bool isBody = sn.IndexOf("SR_SH_Character", StringComparison.OrdinalIgnoreCase) >= 0
                       || sn.IndexOf("SR_SH_CH_", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isHair = sn.IndexOf("FireHair", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isBody && !isHair) return;

            ApplyColorRecipe(s, m, s_recipe_CharacterCommon_Colors);
            ApplyFloatRecipe(s, m, s_recipe_CharacterCommon_Floats);
            ApplyVectorRecipe(s, m, s_recipe_CharacterCommon_Vectors);
        }

        /// <summary>Apply the neutralize recipe directly (no stash).</summary>
        public static void NeutralizeMaterialNoStash(Material m)
        {
            // Writes the same recipes and black shine textures with no stash and no difference
            // check, so old values are lost and RestoreSkin cannot undo it; unlike the stashing
            // path it leaves normal-map slots as they are.
            if (m == null || m.shader == null) return;
            string sn = m.shader.name ?? string.Empty;
            bool isBody = sn.IndexOf("SR_SH_Character", StringComparison.OrdinalIgnoreCase) >= 0
                       || sn.IndexOf("SR_SH_CH_", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isHair = sn.IndexOf("FireHair", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isBody && !isHair) return;

            for (int i = 0; i < s_recipe_CharacterCommon_Colors.Length; i++)
            {
                var kv = s_recipe_CharacterCommon_Colors[i];
                try
                {
                    if (!m.HasProperty(kv.Item1)) continue;
                    Color cur = m.GetColor(kv.Item1);
                    // The recipe supplies RGB only; the material's own alpha is kept.
                    m.SetColor(kv.Item1, new Color(kv.Item2, kv.Item3, kv.Item4, cur.a));
                }
                catch { }
            }
            for (int i = 0; i < s_recipe_CharacterCommon_Floats.Length; i++)
            {
                var kv = s_recipe_CharacterCommon_Floats[i];
                try { if (m.HasProperty(kv.Item1)) m.SetFloat(kv.Item1, kv.Item2); }
                catch { }
            }
            for (int i = 0; i < s_recipe_CharacterCommon_Vectors.Length; i++)
            {
                var kv = s_recipe_CharacterCommon_Vectors[i];
                try
                {
                    if (!m.HasProperty(kv.Item1)) continue;
                    m.SetVector(kv.Item1, new Vector4(kv.Item2, kv.Item3, kv.Item4, kv.Item5));
                }
                catch { }
            }
            var black = BlackTex();
            for (int i = 0; i < s_shineTexProps.Length; i++)
            {
                try
                {
                    if (m.HasProperty(s_shineTexProps[i]))
                        m.SetTexture(s_shineTexProps[i], black);
                }
                catch { }
            }
        }

        /// <summary>
        /// Each entry is a property name and RGB, and the material's alpha is carried into the
        /// target, so only RGB can differ. Matching colours are skipped so nothing is stashed for a
        /// value that would not change; current (1,1,1,0.5) with recipe (1,1,1) is left as is.
        /// </summary>
        static void ApplyColorRecipe(Skin s, Material m, (string Item1, float Item2, float Item3, float Item4)[] recipe)
        {
            for (int i = 0; i < recipe.Length; i++)
            {
                var kv = recipe[i];
                try
                {
                    if (!m.HasProperty(kv.Item1)) continue;
                    Color cur = m.GetColor(kv.Item1);
                    var want = new Color(kv.Item2, kv.Item3, kv.Item4, cur.a);
                    // Unity's Color equality allows a tiny tolerance, so a near match counts as
                    // already done.
                    if (cur == want) continue;
                    if (!IsColorStashed(s, m, kv.Item1))
                        s.ColorStash.Add(new ColorStash { Mat = m, Prop = kv.Item1, Original = cur });
                    m.SetColor(kv.Item1, want);
                }
                catch { }
            }
        }
        static void ApplyFloatRecipe(Skin s, Material m, (string Item1, float Item2)[] recipe)
        {
            for (int i = 0; i < recipe.Length; i++)
            {
                var kv = recipe[i];
                try
                {
                    if (!m.HasProperty(kv.Item1)) continue;
                    float cur = m.GetFloat(kv.Item1);
                    // Mathf.Approximately treats rounding-sized differences as equal, so a value
                    // already at the target is neither stashed nor rewritten.
                    if (Mathf.Approximately(cur, kv.Item2)) continue;
                    if (!IsFloatStashed(s, m, kv.Item1))
                        s.FloatStash.Add(new FloatStash { Mat = m, Prop = kv.Item1, Original = cur });
                    m.SetFloat(kv.Item1, kv.Item2);
                }
                catch { }
            }
        }

        static void ApplyVectorRecipe(Skin s, Material m, (string Item1, float Item2, float Item3, float Item4, float Item5)[] recipe)
        {
            for (int i = 0; i < recipe.Length; i++)
            {
                var kv = recipe[i];
                try
                {
                    if (!m.HasProperty(kv.Item1)) continue;
                    Vector4 cur = m.GetVector(kv.Item1);
                    var want = new Vector4(kv.Item2, kv.Item3, kv.Item4, kv.Item5);
                    // Unity's Vector4 equality also allows a tiny tolerance, so near matches are
                    // left as they are.
                    if (cur == want) continue;
                    if (!IsVectorStashed(s, m, kv.Item1))
                        s.VectorStash.Add(new VectorStash { Mat = m, Prop = kv.Item1, Original = cur });
                    m.SetVector(kv.Item1, want);
                }
                catch { }
            }
        }

        /// <summary>
        /// Case-insensitive substring test that returns on the first needle found; an empty needle
        /// array gives false, and a null name throws from IndexOf.
        /// </summary>
        static bool NameContainsAny(string name, string[] needles)
        {
            for (int i = 0; i < needles.Length; i++)
            {
                if (name.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>Put every stashed texture / color / float / vector
        /// back on its material and clear the stashes.</summary>
        static void RestoreSkin(Skin s)
        {
            // Each entry is written back only if the material still exists and still has the
            // property; entries that cannot be written are dropped anyway when the list is
            // cleared.
            for (int i = 0; i < s.TexStash.Count; i++)
            {
                var st = s.TexStash[i];
                try
                {
                    if (st.Mat != null && st.Mat.HasProperty(st.Prop))
                        st.Mat.SetTexture(st.Prop, st.Original);
                }
                catch { }
            }
            s.TexStash.Clear();

            // Lists are restored in a fixed order, so if one material and property appeared in two
            // lists, the later list's value would be the one left on the material.
            for (int i = 0; i < s.OutlineStash.Count; i++)
            {
                var st = s.OutlineStash[i];
                try
                {
                    if (st.Mat != null && st.Mat.HasProperty(st.Prop))
                        st.Mat.SetColor(st.Prop, st.Original);
                }
                catch { }
            }
            s.OutlineStash.Clear();

            for (int i = 0; i < s.OutlineTexStash.Count; i++)
            {
                var st = s.OutlineTexStash[i];
                try
                {
                    if (st.Mat != null && st.Mat.HasProperty(st.Prop))
                        st.Mat.SetTexture(st.Prop, st.Original);
                }
                catch { }
            }
            s.OutlineTexStash.Clear();
            // The applied flag is reset together with the outline stashes, so the outline counts
            // as not applied after a restore.
            s.OutlineAppliedNow = false;

            for (int i = 0; i < s.ColorStash.Count; i++)
            {
                var st = s.ColorStash[i];
                try
                {
                    if (st.Mat != null && st.Mat.HasProperty(st.Prop))
                        st.Mat.SetColor(st.Prop, st.Original);
                }
                catch { }
            }
            s.ColorStash.Clear();

            for (int i = 0; i < s.FloatStash.Count; i++)
            {
                var st = s.FloatStash[i];
                try
                {
                    if (st.Mat != null && st.Mat.HasProperty(st.Prop))
                        st.Mat.SetFloat(st.Prop, st.Original);
                }
                catch { }
            }
            s.FloatStash.Clear();

            for (int i = 0; i < s.VectorStash.Count; i++)
            {
                var st = s.VectorStash[i];
                try
                {
                    if (st.Mat != null && st.Mat.HasProperty(st.Prop))
                        st.Mat.SetVector(st.Prop, st.Original);
                }
                catch { }
            }
            s.VectorStash.Clear();
        }

        Skin FindById(string id)
        {
            // A null or empty id returns null without scanning; otherwise the first
            // case-insensitive match wins.
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < _skins.Count; i++)
            {
                if (string.Equals(_skins[i].Id, id, StringComparison.OrdinalIgnoreCase)) return _skins[i];
            }
            return null;
        }

        public Skin FindByIdPublic(string id) { return FindById(id); }

        public bool HasSkin(string id) { return FindById(id) != null; }

        public int GetTexBinSize(string id)
        {
            // Returns 0 for an unknown skin, a missing tex.bin or any file error, so 0 does not
            // tell these cases apart.
            Skin s = FindById(id);
            if (s == null) return 0;
            try
            {
                string path = Path.Combine(s.Folder, "tex.bin");
                if (!File.Exists(path)) return 0;
                return (int)new FileInfo(path).Length;
            }
            catch { return 0; }
        }

        /// <summary>First 8 bytes of the SHA-256 of tex.bin, as hex.</summary>
        public string GetTexBinHashShort(string id)
        {
            // Hashes the file as a stream and keeps the first 8 of the 32 hash bytes, giving 16
            // lowercase hex characters; any failure gives an empty string.
            Skin s = FindById(id);
            if (s == null) return "";
            try
            {
                string path = Path.Combine(s.Folder, "tex.bin");
                if (!File.Exists(path)) return "";
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                {
                    byte[] hash = sha.ComputeHash(fs);
                    var sb = new System.Text.StringBuilder(16);
                    for (int i = 0; i < 8 && i < hash.Length; i++)
                        sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>Share payload layout:
        ///   "DRT1" | meta length (u16 LE) | meta (UTF-8) | tex length (u32 LE) | tex.bin</summary>
        public byte[] BuildSharePayload(string id)
        {
            Skin s = FindById(id);
            if (s == null) return null;
            try
            {
                string path = Path.Combine(s.Folder, "tex.bin");
                // A skin with no tex.bin cannot be shared and gives null, as do an unknown id and
                // any caught error.
                if (!File.Exists(path)) return null;
                byte[] tex = File.ReadAllBytes(path);

                // The meta text is rebuilt from the loaded skin fields, one key=value per line,
                // rather than copied from meta.txt; target_tex appears only when set.
                var sb = new System.Text.StringBuilder();
                sb.Append("name=").Append(s.Name ?? "").Append('\n');
                sb.Append("target=").Append(s.TargetToken ?? "").Append('\n');
                if (!string.IsNullOrEmpty(s.TargetTexName))
                    sb.Append("target_tex=").Append(s.TargetTexName).Append('\n');
                sb.Append("outline=").Append(s.OutlineHex ?? "").Append('\n');
                sb.Append("outline_enabled=").Append(s.OutlineEnabled ? "1" : "0").Append('\n');
                // InvariantCulture keeps a dot decimal separator on every system locale, so 1.25
                // never becomes 1,25.
                sb.Append("brightness=").Append(s.Brightness.ToString(CultureInfo.InvariantCulture)).Append('\n');
                // Width is stored as a whole percent; a width of 0.25 is written as 25.
                sb.Append("outline_pct=").Append(Mathf.RoundToInt(s.OutlineWidth * 100f)).Append('\n');
                byte[] meta = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                // The meta length field is two bytes, so meta longer than 65535 bytes cannot be
                // encoded and the call returns null.
                if (meta.Length > 65535) return null;

                // Size is 4 magic bytes, 2 length bytes, the meta, 4 length bytes and the texture;
                // 200 bytes of meta and 1000 of texture give 1210.
                byte[] buf = new byte[6 + meta.Length + 4 + tex.Length];
                int pos = 0;
                buf[pos++] = (byte)'D';
                buf[pos++] = (byte)'R';
                buf[pos++] = (byte)'T';
                buf[pos++] = (byte)'1';
                // Lengths are little-endian, low byte first; 300, which is 0x012C, is written as
                // 0x2C then 0x01.
                buf[pos++] = (byte)(meta.Length & 0xFF);
                buf[pos++] = (byte)((meta.Length >> 8) & 0xFF);
                Buffer.BlockCopy(meta, 0, buf, pos, meta.Length);
                pos += meta.Length;
                // The texture length takes four bytes in the same low-first order, read back by
                // InstallSharedPayload.
                buf[pos++] = (byte)(tex.Length & 0xFF);
                buf[pos++] = (byte)((tex.Length >> 8) & 0xFF);
                buf[pos++] = (byte)((tex.Length >> 16) & 0xFF);
                buf[pos++] = (byte)((tex.Length >> 24) & 0xFF);
                Buffer.BlockCopy(tex, 0, buf, pos, tex.Length);
                return buf;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DART.UserSkin] BuildSharePayload " + id + ": " + e.Message);
                return null;
            }
        }

        /// <summary>Unpack a share payload into a new skin folder (never
        /// overwriting an existing one) and reload the skin list.</summary>
        public void InstallSharedPayload(string id, byte[] payload)
        {
            // Ten bytes is the smallest possible header: 4 magic, 2 meta length and 4 texture
            // length with empty meta. Problems are thrown, not logged, so the caller must catch
            // them.
            if (string.IsNullOrEmpty(id) || payload == null || payload.Length < 10)
                throw new Exception("payload too small");
            if (payload[0] != (byte)'D' || payload[1] != (byte)'R' || payload[2] != (byte)'T' || payload[3] != (byte)'1')
                throw new Exception("bad magic");

            int pos = 4;
            // Rebuilds the two-byte meta length low byte first, matching BuildSharePayload.
            int metaLen = payload[pos] | (payload[pos + 1] << 8);
            pos += 2;
            // Each length is checked against the bytes left before it is used, so a short or
            // inconsistent header throws instead of reading past the array.
            if (pos + metaLen > payload.Length) throw new Exception("meta overrun");
            string meta = System.Text.Encoding.UTF8.GetString(payload, pos, metaLen);
            pos += metaLen;
            if (pos + 4 > payload.Length) throw new Exception("hdr truncated");
            // The four bytes are assembled into an int, so a top byte of 0x80 or more gives a
            // negative value, which the next check rejects along with zero.
            int texLen = payload[pos] | (payload[pos + 1] << 8) | (payload[pos + 2] << 16) | (payload[pos + 3] << 24);
            pos += 4;
            // Comparing against the remaining count by subtraction avoids adding a large length to
            // pos; bytes after the texture are ignored.
            if (texLen <= 0 || texLen > payload.Length - pos) throw new Exception("tex overrun");

            // The folder name comes from SanitizeId, with 'skin' used when that result is empty.
            string baseId = SanitizeId(id);
            if (string.IsNullOrEmpty(baseId)) baseId = "skin";
            string folder = Path.Combine(SkinsRoot, baseId);
            int n = 1;
            // Picks the first free name: base, then base_1, base_2 and so on; it throws once base
            // and base_1 through base_998 are all taken, so an existing folder is never
            // overwritten.
            while (Directory.Exists(folder))
            {
                folder = Path.Combine(SkinsRoot, baseId + "_" + n);
                if (++n > 999) throw new Exception("can't dedupe folder");
            }
            Directory.CreateDirectory(folder);
            // The received meta text is written unchanged; it is not parsed at this point.
            WriteAllTextSafe(Path.Combine(folder, "meta.txt"), meta);
            // The folder was just created, so FileMode.Create makes a new tex.bin holding exactly
            // texLen bytes from the payload.
            using (var fs = new FileStream(Path.Combine(folder, "tex.bin"), FileMode.Create, FileAccess.Write))
            {
                fs.Write(payload, pos, texLen);
            }
            Debug.Log("[DART.UserSkin] installed shared '" + id + "' → " + folder);
            // Refresh reloads the skin list so the new folder appears as a skin.
            Refresh();
        }
    }
}
