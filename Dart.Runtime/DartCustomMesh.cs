/*
 * Swaps characters' skinned meshes for models read from *.meshbin files and puts the originals
 * back. Three kinds of swap are kept apart: the body swap (a character's own body meshbin, used by
 * the Debug tab's test buttons and by skins that carry a model.txt sculpt), the custom character
 * models of model skins (a folder's char.txt and meshbin, reconciled on every skin scan), and a
 * crown attached to the Frogman head bone. Every swap records the renderer's original mesh and
 * materials, so restoring only rebinds what was there. The renderers come from the skin scan
 * (ScanRenderers) while it runs, otherwise from a scene search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// <para>Custom meshes for characters. A meshbin is the add-on's own mesh file (the game's
    /// meshes are not readable at run time, so their data is shipped or fetched as meshbins, and
    /// the model converters write custom models in the same form). All numbers are in the machine's
    /// byte order:</para>
    /// <code>
    ///   0   "DMSH"
    ///   4   int32 version
    ///   8   int32 vertex count (n)
    ///   12  int32 triangle index count (t)
    ///   16  n × float3 position, n × float2 uv
    ///       version 2+: n × float3 normal, n × (int32[4] bone index, float[4] weight)
    ///       t × int32 triangle index
    ///       version 3+: int32 part count, then per part int32 first index, int32 index count
    ///                   (one sub-mesh per part, so characters with per-part materials keep them)
    /// </code>
    /// <para>Bone indices refer to the bones of the renderer the mesh is put on, or, for a custom
    /// model, to the names listed in its char.txt, which are matched to the live rig by name.</para>
    /// </summary>
    internal static class DartCustomMesh
    {
        /// <summary>One active model skin as the skin scan hands it in.</summary>
        public sealed class ModelSpec
        {
            public string Folder, CharName, OutlineHex, Token;
            public float Brightness = 1f, OutlineWidth = 1f;
            /// <summary>0 = everyone, 1 = own character only, 2 = everyone else.</summary>
            public int Scope;
        }

        /// <summary>Installer folder: second place to look for meshbins after DartPaths.Root.</summary>
        public static string InstallerDir;
        /// <summary>The skin scan's renderers (inactive ones included) while it runs, else null.</summary>
        public static SkinnedMeshRenderer[] ScanRenderers;

        // Debug orientation toggles, applied to every mesh built from a meshbin.
        public static bool FlipX, FlipZ, FlipUV_V, ReverseWinding;

        /// <summary>How far the FAT sculpt pushes each vertex out along its normal.</summary>
        private const float FatInflate = 0.03f;
        /// <summary>Absolute outline width of a model at a width scale of 1.</summary>
        private const float OutlineWidthBase = 0.06f;
        private static readonly string[] s_texProps = { "_MainTexture", "_BaseMap", "_MainTex" };
        private static readonly string[] s_outlineColorProps = { "_OutlineColor", "_Outline_Color_Default", "_Outline_Color_Damage" };
        private static readonly string[] s_outlineWidthProps = { "_OutlineWidth", "_OutlineThickness" };

        internal sealed class MeshData
        {
            public int Version;
            public Vector3[] Vertices, Normals;
            public Vector2[] Uv;
            public BoneWeight[] Weights;
            public int[] Triangles;
            /// <summary>Per part {first index, index count}; null for a single part.</summary>
            public int[][] Parts;
        }

        private sealed class Swap
        {
            public SkinnedMeshRenderer Smr;
            public Mesh Original, Built;
            public Material[] OriginalMats;
            /// <summary>The character's other renderers, hidden while a custom model stands in.</summary>
            public readonly List<Renderer> Hidden = new List<Renderer>();
        }

        private sealed class CharModel
        {
            public string Folder;
            public ModelSpec Spec;
            public MeshData Data;
            public string[] BoneNames;
            public byte[] Raw;
            public int W, H;
            public Texture2D Tex;
            public float BakedBrightness = float.NaN;
            public readonly List<Swap> Swaps = new List<Swap>();
            public readonly List<Material> Mats = new List<Material>();
        }

        private static readonly List<Swap> s_body = new List<Swap>();
        private static string s_bodyFile;
        private static readonly Dictionary<string, CharModel> s_models = new Dictionary<string, CharModel>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Folders whose model failed to load, so the failure is logged once.</summary>
        private static readonly HashSet<string> s_loadFailed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static GameObject s_crown;

        // ------------------------------------------------------------------
        // Body swap (Debug tab, model.txt skins)
        // ------------------------------------------------------------------

        /// <summary>Swaps the Frogman body for frogbody.meshbin. Without rebuild an active swap of
        /// the same file is kept; with it the mesh is read and built again.</summary>
        public static string Apply(string installerDir, bool rebuild)
        {
            if (!string.IsNullOrEmpty(installerDir)) InstallerDir = installerDir;
            return SwapBody("Frogman", rebuild, null, 0f);
        }

        /// <summary>The Frogman body with every vertex pushed out along its normal.</summary>
        public static string ApplyFat(string installerDir)
        {
            if (!string.IsNullOrEmpty(installerDir)) InstallerDir = installerDir;
            return SwapBody("Frogman", true, null, FatInflate);
        }

        /// <summary>Swaps the character's body for its body meshbin with the vertex positions of
        /// the skin folder's model.txt (one "x y z" line per body vertex).</summary>
        public static void ApplySkinMesh(string folder, string charName)
        {
            Vector3[] pos = ReadModelTxt(Path.Combine(folder ?? "", "model.txt"));
            string r = pos == null ? "error: model.txt unreadable" : SwapBody(charName, true, pos, 0f);
            Debug.Log("[DART.CustomMesh] ApplySkinMesh '" + folder + "': " + r);
        }

        public static string Restore()
        {
            int n = RestoreBody();
            return n == 0 ? "nothing to restore" : "restored " + n + " renderer(s)";
        }

        /// <summary>Undoes everything: body swap, custom models and the crown.</summary>
        public static void RestoreAll()
        {
            RestoreBody();
            RestoreCharModel();
            DetachCrown();
        }

        private static string SwapBody(string charName, bool rebuild, Vector3[] positions, float inflate)
        {
            DartSkinCatalog.Character c = DartSkinCatalog.FindByName(charName);
            string token = c != null ? c.TokenName : charName;
            if (string.IsNullOrEmpty(token)) return "error: no character";
            // The shipped names (DartMeshFetcher): the lower-cased token plus body.meshbin, except
            // Frogman's frogbody.meshbin.
            string low = token.ToLowerInvariant();
            string file = (low == "frogman" ? "frog" : low) + "body.meshbin";
            if (!rebuild && s_body.Count > 0 && s_bodyFile == file) return "already applied (" + s_body.Count + " renderer(s))";
            string path = FindMeshbin(file, InstallerDir);
            if (path == null) return "error: " + file + " not found";
            MeshData d = ReadMeshbin(path);
            if (d == null) return "error: " + file + " is not a readable meshbin";

            Vector3[] verts = (Vector3[])d.Vertices.Clone();
            if (positions != null)
                for (int i = 0; i < verts.Length && i < positions.Length; i++) verts[i] = positions[i];
            if (inflate != 0f)
            {
                if (d.Normals == null) return "error: " + file + " has no normals";
                for (int i = 0; i < verts.Length; i++) verts[i] = verts[i] + d.Normals[i] * inflate;
            }

            RestoreBody();
            // The body is the renderer of that character whose own mesh has the meshbin's vertex
            // count; its other parts are left alone.
            foreach (SkinnedMeshRenderer smr in Renderers())
            {
                if (smr == null || !CarriesToken(smr, "_" + token + "_")) continue;
                Mesh orig = smr.sharedMesh;
                if (orig == null || orig.vertexCount != verts.Length) continue;
                Mesh m = BuildMesh(d, verts, d.Weights, orig.bindposes, "DART.Body." + token);
                s_body.Add(new Swap { Smr = smr, Original = orig, Built = m });
                smr.sharedMesh = m;
            }
            if (s_body.Count == 0) return "error: no " + token + " body renderer with " + verts.Length + " vertices in the scene";
            s_bodyFile = file;
            return "swapped " + s_body.Count + " renderer(s) with " + file + " (" + verts.Length + " verts, v" + d.Version + ")";
        }

        private static int RestoreBody()
        {
            int n = 0;
            foreach (Swap s in s_body) if (RestoreSwap(s)) n++;
            s_body.Clear();
            s_bodyFile = null;
            return n;
        }

        // ------------------------------------------------------------------
        // Custom character models (model skins with char.txt)
        // ------------------------------------------------------------------

        /// <summary>
        /// Makes the applied models match the specs: models of folders no longer listed are
        /// restored, and each listed model goes onto every in-scope renderer carrying its costume
        /// token, one per character (the character's other renderers are hidden). Renderers are
        /// searched again only on a fresh spawn or while a model has no renderer yet.
        /// </summary>
        public static void ReconcileModels(List<ModelSpec> specs, bool freshSpawn)
        {
            var drop = new List<string>();
            foreach (string folder in s_models.Keys)
                if (FindSpec(specs, folder) == null) drop.Add(folder);
            for (int i = 0; i < drop.Count; i++) RestoreModel(drop[i]);
            if (specs == null) return;

            SkinnedMeshRenderer[] smrs = null;
            Transform self = null;
            bool selfTried = false;
            foreach (ModelSpec spec in specs)
            {
                if (spec == null || string.IsNullOrEmpty(spec.Folder)) continue;
                CharModel cm;
                if (!s_models.TryGetValue(spec.Folder, out cm))
                {
                    cm = LoadModel(spec.Folder);
                    if (cm == null) continue;
                    s_models[spec.Folder] = cm;
                }
                cm.Spec = spec;
                // Swaps whose renderer is gone or whose mesh the game has replaced are dropped.
                for (int i = cm.Swaps.Count - 1; i >= 0; i--)
                {
                    Swap s = cm.Swaps[i];
                    if (s.Smr == null || s.Smr.sharedMesh != s.Built) { RestoreSwap(s); cm.Swaps.RemoveAt(i); }
                }
                if (freshSpawn || cm.Swaps.Count == 0)
                {
                    if (smrs == null) smrs = Renderers();
                    foreach (SkinnedMeshRenderer smr in smrs)
                    {
                        if (smr == null || !CarriesToken(smr, spec.Token) || IsTaken(smr)) continue;
                        if (spec.Scope != 0)
                        {
                            if (!selfTried) { selfTried = true; try { self = DartOutlineTuner.FindSelfRoot(); } catch { } }
                            if (self == null || IsUnder(smr.transform, self) != (spec.Scope == 1)) continue;
                        }
                        ApplyModel(cm, smr);
                    }
                }
                ApplyLook(cm);
            }
        }

        public static bool IsCharApplied(string folder)
        {
            CharModel cm;
            return !string.IsNullOrEmpty(folder) && s_models.TryGetValue(folder, out cm) && cm.Swaps.Count > 0;
        }

        /// <summary>Restores every custom model.</summary>
        public static void RestoreCharModel()
        {
            var folders = new List<string>(s_models.Keys);
            for (int i = 0; i < folders.Count; i++) RestoreModel(folders[i]);
        }

        /// <summary>Keeps the hidden parts of every modelled character hidden, as the game turns
        /// renderers back on (respawns, costume changes).</summary>
        public static void SyncPartVisibility()
        {
            foreach (CharModel cm in s_models.Values)
                foreach (Swap s in cm.Swaps)
                    foreach (Renderer r in s.Hidden)
                        if (r != null && r.enabled) r.enabled = false;
        }

        public static void SetCharBrightness(string folder, float brightness)
        {
            CharModel cm;
            if (string.IsNullOrEmpty(folder) || !s_models.TryGetValue(folder, out cm)) return;
            if (cm.Spec != null) cm.Spec.Brightness = brightness;
            ApplyLook(cm);
        }

        public static void SetOutlineColor(string folder, Color color)
        {
            CharModel cm;
            if (string.IsNullOrEmpty(folder) || !s_models.TryGetValue(folder, out cm)) return;
            foreach (Material m in cm.Mats) SetColorProps(m, color);
        }

        /// <summary>Sets the absolute outline width on the model's materials.</summary>
        public static void SetOutlineWidthLive(string folder, float width)
        {
            CharModel cm;
            if (string.IsNullOrEmpty(folder) || !s_models.TryGetValue(folder, out cm)) return;
            foreach (Material m in cm.Mats) SetWidthProps(m, width);
        }

        private static ModelSpec FindSpec(List<ModelSpec> specs, string folder)
        {
            if (specs == null) return null;
            foreach (ModelSpec s in specs)
                if (s != null && string.Equals(s.Folder, folder, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>
        /// char.txt holds key=value lines: mesh (the model's meshbin in the folder, default
        /// char.meshbin) and bones (the model's bone names, ';'-separated, in the order its bone
        /// indices use). The folder's tex.bin, when present, becomes the model's texture.
        /// </summary>
        private static CharModel LoadModel(string folder)
        {
            string meshFile = "char.meshbin";
            string[] boneNames = null;
            try
            {
                foreach (string raw in File.ReadAllLines(Path.Combine(folder, "char.txt")))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq <= 0) continue;
                    string k = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string v = line.Substring(eq + 1).Trim();
                    if (k == "mesh") meshFile = v;
                    else if (k == "bones") boneNames = v.Split(';');
                }
            }
            catch { }
            MeshData d = ReadMeshbin(Path.Combine(folder, meshFile));
            if (d == null)
            {
                if (s_loadFailed.Add(folder)) Debug.LogWarning("[DART.CustomMesh] model '" + folder + "': " + meshFile + " missing or not a meshbin");
                return null;
            }
            s_loadFailed.Remove(folder);
            var cm = new CharModel { Folder = folder, Data = d, BoneNames = boneNames };
            try
            {
                string tex = Path.Combine(folder, "tex.bin");
                if (File.Exists(tex))
                {
                    byte[] b = File.ReadAllBytes(tex);
                    int w = b.Length >= 8 ? BitConverter.ToInt32(b, 0) : 0, h = b.Length >= 8 ? BitConverter.ToInt32(b, 4) : 0;
                    if (w > 0 && h > 0 && 8 + w * h * 4 == b.Length)
                    {
                        cm.Raw = new byte[w * h * 4];
                        Buffer.BlockCopy(b, 8, cm.Raw, 0, cm.Raw.Length);
                        cm.W = w; cm.H = h;
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[DART.CustomMesh] model texture '" + folder + "': " + e.Message); }
            return cm;
        }

        private static void ApplyModel(CharModel cm, SkinnedMeshRenderer smr)
        {
            Mesh orig = smr.sharedMesh;
            Mesh m = BuildMesh(cm.Data, cm.Data.Vertices, MapWeights(cm, smr.bones), orig != null ? orig.bindposes : null,
                               "DART.Model." + Path.GetFileName(cm.Folder));
            var s = new Swap { Smr = smr, Original = orig, Built = m, OriginalMats = smr.sharedMaterials };
            Material[] src = s.OriginalMats;
            if (src != null && src.Length > 0)
            {
                int parts = cm.Data.Parts != null ? cm.Data.Parts.Length : 1;
                var mats = new Material[Math.Max(src.Length, parts)];
                for (int i = 0; i < mats.Length; i++)
                {
                    Material from = src[Math.Min(i, src.Length - 1)];
                    if (from == null) continue;
                    mats[i] = new Material(from);
                    mats[i].name = from.name;
                    cm.Mats.Add(mats[i]);
                }
                smr.sharedMaterials = mats;
            }
            smr.sharedMesh = m;
            // The character's other renderers (siblings of the body) make way for the model.
            Transform parent = smr.transform.parent;
            if (parent != null)
                foreach (Renderer r in parent.GetComponentsInChildren<Renderer>(true))
                    if (r != null && r != smr && r.enabled) { r.enabled = false; s.Hidden.Add(r); }
            cm.Swaps.Add(s);
            cm.BakedBrightness = float.NaN;
            Debug.Log("[DART.CustomMesh] model '" + cm.Folder + "' on '" + smr.name + "' (" + cm.Data.Vertices.Length + " verts, " + s.Hidden.Count + " part(s) hidden)");
        }

        /// <summary>Maps the model's bone indices onto the renderer's bones by name; names the rig
        /// lacks go to its first bone. Without bone names the indices are used as they are.</summary>
        private static BoneWeight[] MapWeights(CharModel cm, Transform[] bones)
        {
            MeshData d = cm.Data;
            if (d.Weights == null)
            {
                var one = new BoneWeight[d.Vertices.Length];
                for (int i = 0; i < one.Length; i++) one[i].weight0 = 1f;
                return one;
            }
            if (cm.BoneNames == null || bones == null) return d.Weights;
            var map = new int[cm.BoneNames.Length];
            for (int j = 0; j < map.Length; j++)
                for (int k = 0; k < bones.Length; k++)
                    if (bones[k] != null && bones[k].name == cm.BoneNames[j].Trim()) { map[j] = k; break; }
            var w = new BoneWeight[d.Weights.Length];
            for (int i = 0; i < w.Length; i++)
            {
                BoneWeight b = d.Weights[i];
                b.boneIndex0 = MapIndex(map, b.boneIndex0);
                b.boneIndex1 = MapIndex(map, b.boneIndex1);
                b.boneIndex2 = MapIndex(map, b.boneIndex2);
                b.boneIndex3 = MapIndex(map, b.boneIndex3);
                w[i] = b;
            }
            return w;
        }

        private static int MapIndex(int[] map, int i) { return i >= 0 && i < map.Length ? map[i] : 0; }

        /// <summary>Brightness is baked into the model's texture (rebaked only when it changed);
        /// outline colour and width follow the spec unless its outline colour is empty.</summary>
        private static void ApplyLook(CharModel cm)
        {
            ModelSpec spec = cm.Spec;
            if (spec == null || cm.Swaps.Count == 0) return;
            float b = Mathf.Clamp(spec.Brightness, 0f, 4f);
            if (cm.Raw != null && !(Mathf.Abs(cm.BakedBrightness - b) < 0.004f))
            {
                var o = new byte[cm.Raw.Length];
                for (int i = 0; i < o.Length; i += 4)
                {
                    o[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(cm.Raw[i] * b), 0, 255);
                    o[i + 1] = (byte)Mathf.Clamp(Mathf.RoundToInt(cm.Raw[i + 1] * b), 0, 255);
                    o[i + 2] = (byte)Mathf.Clamp(Mathf.RoundToInt(cm.Raw[i + 2] * b), 0, 255);
                    o[i + 3] = cm.Raw[i + 3];
                }
                if (cm.Tex == null)
                {
                    cm.Tex = new Texture2D(cm.W, cm.H, TextureFormat.RGBA32, false, false);
                    cm.Tex.name = "DART.Model." + Path.GetFileName(cm.Folder);
                    cm.Tex.hideFlags = HideFlags.HideAndDontSave;
                }
                cm.Tex.LoadRawTextureData(o);
                cm.Tex.Apply(false, false);
                cm.BakedBrightness = b;
            }
            Color outline = Color.black;
            bool hasOutline = !string.IsNullOrEmpty(spec.OutlineHex) && ColorUtility.TryParseHtmlString(spec.OutlineHex, out outline);
            foreach (Material m in cm.Mats)
            {
                if (m == null) continue;
                if (cm.Tex != null)
                    foreach (string p in s_texProps) if (m.HasProperty(p)) m.SetTexture(p, cm.Tex);
                if (hasOutline)
                {
                    SetColorProps(m, outline);
                    SetWidthProps(m, OutlineWidthBase * spec.OutlineWidth);
                }
            }
        }

        private static void SetColorProps(Material m, Color c)
        {
            if (m == null) return;
            foreach (string p in s_outlineColorProps) if (m.HasProperty(p)) m.SetColor(p, c);
        }

        private static void SetWidthProps(Material m, float w)
        {
            if (m == null) return;
            foreach (string p in s_outlineWidthProps) if (m.HasProperty(p)) m.SetFloat(p, w);
        }

        private static void RestoreModel(string folder)
        {
            CharModel cm;
            if (!s_models.TryGetValue(folder, out cm)) return;
            foreach (Swap s in cm.Swaps) RestoreSwap(s);
            foreach (Material m in cm.Mats) if (m != null) UnityEngine.Object.Destroy(m);
            if (cm.Tex != null) UnityEngine.Object.Destroy(cm.Tex);
            s_models.Remove(folder);
            Debug.Log("[DART.CustomMesh] model '" + folder + "' restored");
        }

        private static bool IsTaken(SkinnedMeshRenderer smr)
        {
            foreach (CharModel cm in s_models.Values)
                foreach (Swap s in cm.Swaps)
                    if (s.Smr == smr || s.Hidden.Contains(smr)) return true;
            return false;
        }

        // ------------------------------------------------------------------
        // Crown (Debug tab)
        // ------------------------------------------------------------------

        /// <summary>Hangs crown.meshbin on the Frogman head bone (Head_Skl), in the body's
        /// material.</summary>
        public static string AttachCrown(string installerDir)
        {
            if (!string.IsNullOrEmpty(installerDir)) InstallerDir = installerDir;
            DetachCrown();
            string path = FindMeshbin("crown.meshbin", InstallerDir);
            if (path == null) return "error: crown.meshbin not found";
            MeshData d = ReadMeshbin(path);
            if (d == null) return "error: crown.meshbin is not a readable meshbin";
            Transform head = null;
            Material mat = null;
            foreach (SkinnedMeshRenderer smr in Renderers())
            {
                if (smr == null || smr.bones == null || !CarriesToken(smr, "_Frogman_")) continue;
                foreach (Transform b in smr.bones)
                    if (b != null && b.name == "Head_Skl") { head = b; break; }
                if (head != null) { mat = smr.sharedMaterial; break; }
            }
            if (head == null) return "error: no Frogman head bone (Head_Skl) in the scene";
            s_crown = new GameObject("DART.Crown");
            s_crown.AddComponent<MeshFilter>().sharedMesh = BuildMesh(d, d.Vertices, null, null, "DART.Crown");
            MeshRenderer mr = s_crown.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;
            s_crown.transform.SetParent(head, false);
            return "crown attached to " + head.name + " (" + d.Vertices.Length + " verts)";
        }

        public static string DetachCrown()
        {
            if (s_crown == null) return "no crown attached";
            UnityEngine.Object.Destroy(s_crown);
            s_crown = null;
            return "crown detached";
        }

        // ------------------------------------------------------------------
        // Shared
        // ------------------------------------------------------------------

        private static bool RestoreSwap(Swap s)
        {
            bool ok = false;
            try
            {
                if (s.Smr != null)
                {
                    s.Smr.sharedMesh = s.Original;
                    if (s.OriginalMats != null) s.Smr.sharedMaterials = s.OriginalMats;
                    ok = true;
                }
                foreach (Renderer r in s.Hidden) if (r != null) r.enabled = true;
                if (s.Built != null) UnityEngine.Object.Destroy(s.Built);
            }
            catch (Exception e) { Debug.LogWarning("[DART.CustomMesh] restore: " + e.Message); }
            return ok;
        }

        private static SkinnedMeshRenderer[] Renderers()
        {
            if (ScanRenderers != null) return ScanRenderers;
            try { return DartSceneScan.FindAllIncludingInactive<SkinnedMeshRenderer>() ?? new SkinnedMeshRenderer[0]; }
            catch { return new SkinnedMeshRenderer[0]; }
        }

        /// <summary>True when a shared material's name contains the token, ignoring case.</summary>
        private static bool CarriesToken(SkinnedMeshRenderer smr, string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            Material[] mats;
            try { mats = smr.sharedMaterials; } catch { return false; }
            if (mats == null) return false;
            foreach (Material m in mats)
                if (m != null && m.name != null && m.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool IsUnder(Transform t, Transform root)
        {
            for (Transform c = t; c != null; c = c.parent)
                if (c == root) return true;
            return false;
        }

        /// <summary>The usable copy in DartPaths.Root, else in the installer folder, else null.</summary>
        internal static string FindMeshbin(string file, string installerDir)
        {
            string root = null;
            try { root = DartPaths.Root; } catch { }
            if (!string.IsNullOrEmpty(root) && DartMeshFetcher.IsUsableMeshbin(Path.Combine(root, file), file))
                return Path.Combine(root, file);
            if (!string.IsNullOrEmpty(installerDir) && DartMeshFetcher.IsUsableMeshbin(Path.Combine(installerDir, file), file))
                return Path.Combine(installerDir, file);
            return null;
        }

        /// <summary>Reads a meshbin (layout in the class summary); null when the file is missing,
        /// not DMSH, truncated or its indices or parts fall outside it.</summary>
        internal static MeshData ReadMeshbin(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                byte[] b = File.ReadAllBytes(path);
                if (b.Length < 16 || b[0] != 'D' || b[1] != 'M' || b[2] != 'S' || b[3] != 'H') return null;
                var d = new MeshData { Version = BitConverter.ToInt32(b, 4) };
                int n = BitConverter.ToInt32(b, 8), t = BitConverter.ToInt32(b, 12);
                long need = 16L + n * 20L + (d.Version >= 2 ? n * 44L : 0L) + t * 4L;
                if (n < 0 || t < 0 || t % 3 != 0 || need > b.Length) return null;
                int o = 16;
                d.Vertices = new Vector3[n];
                for (int i = 0; i < n; i++, o += 12)
                    d.Vertices[i] = new Vector3(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8));
                d.Uv = new Vector2[n];
                for (int i = 0; i < n; i++, o += 8)
                    d.Uv[i] = new Vector2(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4));
                if (d.Version >= 2)
                {
                    d.Normals = new Vector3[n];
                    for (int i = 0; i < n; i++, o += 12)
                        d.Normals[i] = new Vector3(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8));
                    d.Weights = new BoneWeight[n];
                    for (int i = 0; i < n; i++, o += 32)
                    {
                        BoneWeight w = new BoneWeight();
                        w.boneIndex0 = BitConverter.ToInt32(b, o);      w.boneIndex1 = BitConverter.ToInt32(b, o + 4);
                        w.boneIndex2 = BitConverter.ToInt32(b, o + 8);  w.boneIndex3 = BitConverter.ToInt32(b, o + 12);
                        w.weight0 = BitConverter.ToSingle(b, o + 16);   w.weight1 = BitConverter.ToSingle(b, o + 20);
                        w.weight2 = BitConverter.ToSingle(b, o + 24);   w.weight3 = BitConverter.ToSingle(b, o + 28);
                        d.Weights[i] = w;
                    }
                }
                d.Triangles = new int[t];
                for (int i = 0; i < t; i++, o += 4)
                {
                    d.Triangles[i] = BitConverter.ToInt32(b, o);
                    if (d.Triangles[i] < 0 || d.Triangles[i] >= n) return null;
                }
                if (d.Version >= 3)
                {
                    if (o + 4 > b.Length) return null;
                    int parts = BitConverter.ToInt32(b, o); o += 4;
                    if (parts < 0 || o + parts * 8L > b.Length) return null;
                    d.Parts = new int[parts][];
                    for (int p = 0; p < parts; p++, o += 8)
                    {
                        int first = BitConverter.ToInt32(b, o), count = BitConverter.ToInt32(b, o + 4);
                        if (first < 0 || count < 0 || first + (long)count > t) return null;
                        d.Parts[p] = new[] { first, count };
                    }
                }
                return d;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DART.CustomMesh] read " + path + ": " + e.Message);
                return null;
            }
        }

        private static Vector3[] ReadModelTxt(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var list = new List<Vector3>();
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    float x, y, z;
                    if (f.Length >= 3
                        && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                        && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                        list.Add(new Vector3(x, y, z));
                }
                return list.Count > 0 ? list.ToArray() : null;
            }
            catch { return null; }
        }

        /// <summary>Builds a mesh from meshbin data with the given positions and weights, one
        /// sub-mesh per part, and the debug flips applied.</summary>
        private static Mesh BuildMesh(MeshData d, Vector3[] verts, BoneWeight[] weights, Matrix4x4[] bindposes, string name)
        {
            int n = verts.Length;
            var v = new Vector3[n];
            var uv = new Vector2[n];
            Vector3[] nr = d.Normals != null ? new Vector3[n] : null;
            for (int i = 0; i < n; i++)
            {
                v[i] = Flip(verts[i]);
                if (nr != null) nr[i] = Flip(d.Normals[i]);
                uv[i] = FlipUV_V ? new Vector2(d.Uv[i].x, 1f - d.Uv[i].y) : d.Uv[i];
            }
            var m = new Mesh();
            m.name = name;
            m.vertices = v;
            if (nr != null) m.normals = nr;
            m.uv = uv;
            if (weights != null) m.boneWeights = weights;
            if (bindposes != null && bindposes.Length > 0) m.bindposes = bindposes;
            int[][] parts = d.Parts ?? new[] { new[] { 0, d.Triangles.Length } };
            m.subMeshCount = parts.Length;
            for (int p = 0; p < parts.Length; p++)
            {
                var tri = new int[parts[p][1]];
                Array.Copy(d.Triangles, parts[p][0], tri, 0, tri.Length);
                if (ReverseWinding)
                    for (int i = 0; i + 2 < tri.Length; i += 3) { int k = tri[i + 1]; tri[i + 1] = tri[i + 2]; tri[i + 2] = k; }
                m.SetTriangles(tri, p);
            }
            m.RecalculateBounds();
            return m;
        }

        private static Vector3 Flip(Vector3 p)
        {
            return new Vector3(FlipX ? -p.x : p.x, p.y, FlipZ ? -p.z : p.z);
        }
    }
}
