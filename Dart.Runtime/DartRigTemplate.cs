/*
 * Writes the rig file of a skin template: a binary glTF (.glb) with the armature of the character
 * as it stands in the scene and, when the character's body meshbin is at hand, the body mesh
 * skinned to that armature. The armature is read from the on-screen renderer that carries the
 * character's token, so the character has to be on screen; without a body meshbin the file holds
 * the armature alone, which DropRigTemplate recognises by its small size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Nothing is written to disk until WriteGlb, so an exception while gathering bones, reading
    /// the meshbin or building the JSON leaves outPath untouched.
    /// </summary>
    internal static class DartRigTemplate
    {
        /// <summary>
        /// Builds &lt;outPath&gt; for the character with this token. Returns the written path, or a
        /// line starting with "error" when there is no armature to write or the write fails. Unity's
        /// left-handed space is mirrored on X into glTF's right-handed one.
        /// </summary>
        public static string BuildFrogmanGlb(string installerDir, string charToken, string outPath)
        {
            // Any exception, from reading the meshbin or from writing the file, is turned into the
            // returned "error: ..." line instead of propagating.
            try
            {
                // A null or empty token falls back to "Frogman". The same token names the meshbin
                // file, e.g. "Frogman" gives "frogmanbody.meshbin", and the "_Body" mesh node.
                string token = string.IsNullOrEmpty(charToken) ? "Frogman" : charToken;
                SkinnedMeshRenderer smr = FindRig(token);
                if (smr == null) return "error: no " + token + " rig on screen";
                // Node i of the output is bones[i], so the skin's joint list and the meshbin's
                // bone indices both refer to this renderer's bone order.
                Transform[] bones = smr.bones;

                DartCustomMesh.MeshData d = null;
                string file = token.ToLowerInvariant() + "body.meshbin";
                string path = DartCustomMesh.FindMeshbin(file, installerDir);
                // When no meshbin is found, d stays null and only the bone nodes are written.
                if (path != null) d = DartCustomMesh.ReadMeshbin(path);

                // bin gathers every binary payload, while views and accs gather JSON fragments.
                // Add makes exactly one accessor per view, so nViews counts both.
                var bin = new MemoryStream();
                var views = new StringBuilder();
                var accs = new StringBuilder();
                int nViews = 0;

                // Nodes: one per bone, parented to the nearest bone above it; the mesh node last.
                var index = new Dictionary<Transform, int>();
                // Only the first slot of each distinct bone is recorded, so a bone listed twice
                // keeps its lower index.
                for (int i = 0; i < bones.Length; i++) if (bones[i] != null && !index.ContainsKey(bones[i])) index[bones[i]] = i;
                var nodes = new StringBuilder();
                var roots = new List<int>();
                for (int i = 0; i < bones.Length; i++)
                {
                    Transform b = bones[i];
                    if (i > 0) nodes.Append(',');
                    // Null or repeated entries still get a placeholder node, so the node count
                    // stays equal to bones.Length. Having no parent, they are listed as scene
                    // roots.
                    if (b == null || index[b] != i) { nodes.Append("{\"name\":\"unused_").Append(i).Append("\"}"); roots.Add(i); continue; }
                    Vector3 p = b.localPosition, s = b.localScale;
                    Quaternion q = b.localRotation;
                    // Mirroring on X negates translation x and the quaternion's y and z, and
                    // leaves scale unchanged. For example, localPosition (0.1, 0.5, 0) becomes
                    // [-0.1, 0.5, 0].
                    nodes.Append("{\"name\":\"").Append(Esc(b.name)).Append("\",\"translation\":[").Append(F(-p.x)).Append(',').Append(F(p.y)).Append(',').Append(F(p.z))
                         .Append("],\"rotation\":[").Append(F(q.x)).Append(',').Append(F(-q.y)).Append(',').Append(F(-q.z)).Append(',').Append(F(q.w))
                         .Append("],\"scale\":[").Append(F(s.x)).Append(',').Append(F(s.y)).Append(',').Append(F(s.z)).Append(']');
                    var kids = new List<int>();
                    // Children are found by scanning every bone for one whose direct parent is b,
                    // counting only each bone's first slot.
                    for (int k = 0; k < bones.Length; k++)
                        if (bones[k] != null && index[bones[k]] == k && bones[k].parent == b) kids.Add(k);
                    if (kids.Count > 0) nodes.Append(",\"children\":[").Append(string.Join(",", kids)).Append(']');
                    nodes.Append('}');
                    // Only the direct parent is checked, so a bone whose parent transform is
                    // missing from the list becomes a scene root.
                    if (b.parent == null || !index.ContainsKey(b.parent)) roots.Add(i);
                }

                string meshJson = "", skinJson = "";
                if (d != null)
                {
                    int n = d.Vertices.Length;
                    var pos = new float[n * 3];
                    // min starts at +MaxValue and max at -MaxValue, so the first vertex sets both.
                    // The POSITION accessor carries these bounds.
                    Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 v = d.Vertices[i];
                        pos[i * 3] = -v.x; pos[i * 3 + 1] = v.y; pos[i * 3 + 2] = v.z;
                        min = new Vector3(Math.Min(min.x, -v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                        max = new Vector3(Math.Max(max.x, -v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                    }
                    var attrs = new StringBuilder();
                    // 5126 is glTF FLOAT and 34962 is ARRAY_BUFFER. Later calls use 5123
                    // (UNSIGNED_SHORT), 5125 (UNSIGNED_INT) and 34963 (ELEMENT_ARRAY_BUFFER).
                    attrs.Append("\"POSITION\":").Append(Add(bin, views, accs, ref nViews, Floats(pos), 5126, n, "VEC3", 34962,
                        ",\"min\":[" + F(min.x) + "," + F(min.y) + "," + F(min.z) + "],\"max\":[" + F(max.x) + "," + F(max.y) + "," + F(max.z) + "]"));
                    var uv = new float[n * 2];
                    // V is flipped between Unity's and glTF's texture origins, so a v of 0.25 is
                    // written as 0.75.
                    for (int i = 0; i < n; i++) { uv[i * 2] = d.Uv[i].x; uv[i * 2 + 1] = 1f - d.Uv[i].y; }
                    attrs.Append(",\"TEXCOORD_0\":").Append(Add(bin, views, accs, ref nViews, Floats(uv), 5126, n, "VEC2", 34962, ""));
                    if (d.Normals != null)
                    {
                        var nr = new float[n * 3];
                        // Normals are mirrored on X like the positions.
                        for (int i = 0; i < n; i++) { nr[i * 3] = -d.Normals[i].x; nr[i * 3 + 1] = d.Normals[i].y; nr[i * 3 + 2] = d.Normals[i].z; }
                        attrs.Append(",\"NORMAL\":").Append(Add(bin, views, accs, ref nViews, Floats(nr), 5126, n, "VEC3", 34962, ""));
                    }
                    if (d.Weights != null && bones.Length > 0)
                    {
                        // Each vertex gets four unsigned 16-bit joint indices, stored as low byte
                        // then high byte, 8 bytes per vertex.
                        var j = new byte[n * 8];
                        var w = new float[n * 4];
                        for (int i = 0; i < n; i++)
                        {
                            BoneWeight bw = d.Weights[i];
                            int[] bi = { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 };
                            float[] bv = { bw.weight0, bw.weight1, bw.weight2, bw.weight3 };
                            for (int k = 0; k < 4; k++)
                            {
                                // An index outside the bone list falls back to joint 0. An index
                                // of 300 is stored as bytes 0x2C, 0x01.
                                int idx = bi[k] >= 0 && bi[k] < bones.Length ? bi[k] : 0;
                                j[i * 8 + k * 2] = (byte)idx; j[i * 8 + k * 2 + 1] = (byte)(idx >> 8);
                                w[i * 4 + k] = bv[k];
                            }
                        }
                        attrs.Append(",\"JOINTS_0\":").Append(Add(bin, views, accs, ref nViews, j, 5123, n, "VEC4", 34962, ""));
                        attrs.Append(",\"WEIGHTS_0\":").Append(Add(bin, views, accs, ref nViews, Floats(w), 5126, n, "VEC4", 34962, ""));

                        // Inverse bind matrices from the live mesh, mirrored like the nodes
                        // (M' = S·M·S with S = diag(-1,1,1,1)), column-major.
                        Mesh live = smr.sharedMesh;
                        Matrix4x4[] bp = live != null ? live.bindposes : null;
                        // The joints are 0..n-1 because node i is bones[i], placeholders included.
                        skinJson = "\"skins\":[{\"joints\":[" + Range(bones.Length) + "]";
                        // Inverse bind matrices are written only when the live mesh has exactly
                        // one bind pose per bone. Otherwise the skin lists joints alone.
                        if (bp != null && bp.Length == bones.Length)
                        {
                            var ibm = new float[bp.Length * 16];
                            for (int m = 0; m < bp.Length; m++)
                                for (int c = 0; c < 4; c++)
                                    for (int r = 0; r < 4; r++)
                                        ibm[m * 16 + c * 4 + r] = bp[m][r, c] * ((r == 0) != (c == 0) ? -1f : 1f);
                            // A target of -1 leaves the buffer view without a "target" property,
                            // because Add writes one only when it is positive.
                            skinJson += ",\"inverseBindMatrices\":" + Add(bin, views, accs, ref nViews, Floats(ibm), 5126, bp.Length, "MAT4", -1, "");
                        }
                        skinJson += "}],";
                    }
                    // Mirroring flips the winding, so each triangle is written reversed.
                    var tri = new int[d.Triangles.Length];
                    // Swapping the second and third index turns (a, b, c) into (a, c, b). A
                    // trailing group of fewer than three indices stays as zeros.
                    for (int i = 0; i + 2 < tri.Length; i += 3) { tri[i] = d.Triangles[i]; tri[i + 1] = d.Triangles[i + 2]; tri[i + 2] = d.Triangles[i + 1]; }
                    var ib = new byte[tri.Length * 4];
                    // The triangle indices are copied as raw 32-bit integers, matching the
                    // UNSIGNED_INT component type.
                    Buffer.BlockCopy(tri, 0, ib, 0, ib.Length);
                    int indices = Add(bin, views, accs, ref nViews, ib, 5125, tri.Length, "SCALAR", 34963, "");
                    meshJson = "\"meshes\":[{\"name\":\"" + Esc(token) + "_Body\",\"primitives\":[{\"attributes\":{" + attrs + "},\"indices\":" + indices + "}]}],";
                    // The mesh node is appended after every bone node, so its index is
                    // bones.Length, the value added to the roots next. A comma comes first only
                    // when bone nodes precede it.
                    nodes.Append(bones.Length > 0 ? "," : "").Append("{\"name\":\"").Append(Esc(token)).Append("_Body\",\"mesh\":0").Append(skinJson.Length > 0 ? ",\"skin\":0" : "").Append('}');
                    roots.Add(bones.Length);
                }

                var json = new StringBuilder();
                // Every section here ends with a comma, so the removal before the closing brace
                // always strips a comma.
                json.Append("{\"asset\":{\"version\":\"2.0\",\"generator\":\"DART rig template\"},\"scene\":0,\"scenes\":[{\"nodes\":[").Append(string.Join(",", roots)).Append("]}],");
                json.Append("\"nodes\":[").Append(nodes).Append("],");
                json.Append(meshJson).Append(skinJson);
                // Without a mesh, nViews is 0 and bin is empty, so no buffers, views or accessors
                // are emitted.
                if (nViews > 0)
                    json.Append("\"buffers\":[{\"byteLength\":").Append(bin.Length).Append("}],\"bufferViews\":[").Append(views).Append("],\"accessors\":[").Append(accs).Append("],");
                json.Length--;   // trailing comma
                json.Append('}');

                WriteGlb(outPath, Encoding.UTF8.GetBytes(json.ToString()), bin.ToArray());
                Debug.Log("[DART.RigTemplate] " + outPath + ": " + bones.Length + " bone(s)" + (d != null ? ", " + d.Vertices.Length + " body verts" : ", no body mesh (" + file + " missing)"));
                return outPath;
            }
            catch (Exception ex)
            {
                return "error: " + ex.Message;
            }
        }

        /// <summary>The renderer with the most bones among those whose material carries the
        /// character's token.</summary>
        private static SkinnedMeshRenderer FindRig(string token)
        {
            SkinnedMeshRenderer best = null;
            SkinnedMeshRenderer[] all = null;
            // A failing scan is treated the same as finding no renderer.
            try { all = DartSceneScan.FindAllIncludingInactive<SkinnedMeshRenderer>(); } catch { }
            if (all == null) return null;
            // The needle, e.g. "_Frogman_", may occur anywhere in a material name, ignoring case.
            // Because the comparison is a strict >, a tie on bone count keeps the renderer found
            // first.
            string needle = "_" + token + "_";
            foreach (SkinnedMeshRenderer smr in all)
            {
                if (smr == null || smr.bones == null || smr.bones.Length == 0) continue;
                bool match = false;
                foreach (Material m in smr.sharedMaterials)
                    if (m != null && m.name != null && m.name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) { match = true; break; }
                if (match && (best == null || smr.bones.Length > best.bones.Length)) best = smr;
            }
            return best;
        }

        /// <summary>Appends data (padded to 4 bytes) as a buffer view with one accessor; returns
        /// the accessor index.</summary>
        private static int Add(MemoryStream bin, StringBuilder views, StringBuilder accs, ref int nViews, byte[] data,
                               int componentType, int count, string type, int target, string extra)
        {
            // The previous call padded the stream, so offset is always a multiple of 4. The view's
            // byteLength records the unpadded size.
            long offset = bin.Length;
            bin.Write(data, 0, data.Length);
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            if (nViews > 0) { views.Append(','); accs.Append(','); }
            views.Append("{\"buffer\":0,\"byteOffset\":").Append(offset).Append(",\"byteLength\":").Append(data.Length);
            if (target > 0) views.Append(",\"target\":").Append(target);
            views.Append('}');
            accs.Append("{\"bufferView\":").Append(nViews).Append(",\"componentType\":").Append(componentType)
                .Append(",\"count\":").Append(count).Append(",\"type\":\"").Append(type).Append('"').Append(extra).Append('}');
            // Returns the index and then advances the counter, so the first call returns 0.
            return nViews++;
        }

        private static void WriteGlb(string path, byte[] json, byte[] bin)
        {
            // Both lengths are rounded up to a multiple of 4, so 13 becomes 16.
            int jsonLen = (json.Length + 3) & ~3, binLen = (bin.Length + 3) & ~3;
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var w = new BinaryWriter(fs))
            {
                // BinaryWriter writes little-endian, so these constants come out as the chunk tags
                // named beside them.
                w.Write(0x46546C67u);   // "glTF"
                w.Write(2u);
                // The total is the 12-byte header, plus the 8-byte JSON chunk header and jsonLen,
                // plus 8 + binLen when a binary chunk follows. With jsonLen 1000 and no bin, that
                // is 1020.
                w.Write((uint)(12 + 8 + jsonLen + (bin.Length > 0 ? 8 + binLen : 0)));
                w.Write((uint)jsonLen);
                w.Write(0x4E4F534Au);   // "JSON"
                w.Write(json);
                // The JSON chunk is padded with spaces and the binary chunk with zeros.
                for (int i = json.Length; i < jsonLen; i++) w.Write((byte)' ');
                if (bin.Length > 0)
                {
                    w.Write((uint)binLen);
                    w.Write(0x004E4942u);   // "BIN"
                    w.Write(bin);
                    for (int i = bin.Length; i < binLen; i++) w.Write((byte)0);
                }
            }
        }

        /// <summary>
        /// Each float is copied as its raw 4 bytes, in the order the array holds them.
        /// </summary>
        private static byte[] Floats(float[] f)
        {
            var b = new byte[f.Length * 4];
            Buffer.BlockCopy(f, 0, b, 0, b.Length);
            return b;
        }

        private static string Range(int n)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < n; i++) { if (i > 0) sb.Append(','); sb.Append(i); }
            return sb.ToString();
        }

        /// <summary>
        /// The "R" format with the invariant culture always writes a "." decimal point and reads
        /// back to the same float.
        /// </summary>
        private static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Only backslashes and double quotes are escaped; other characters pass through unchanged.
        /// </summary>
        private static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }
    }
}
