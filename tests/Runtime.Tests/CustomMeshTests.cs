/*
 * Tests DartCustomMesh, which swaps character meshes for ones read from meshbin files, along with
 * the rig export that works from the same scene. Each test builds characters with the SkinTestEnv
 * helpers and writes a meshbin into the data root, an installer folder or a skin folder. It then
 * checks the returned messages and the renderer's mesh, bone weights and materials. Dispose
 * restores every swapped renderer, clears the static flips and InstallerDir, then stops the
 * environment, so no setting carries into the next test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Dart.Runtime;
using UnityEngine;
using Xunit;
using static Runtime.Tests.SkinTestEnv;

namespace Runtime.Tests
{
    [Collection("skins")]
    public sealed class CustomMeshTests : IDisposable
    {
        readonly string _dir = Start();

        public void Dispose()
        {
            DartCustomMesh.RestoreAll();
            DartCustomMesh.FlipX = DartCustomMesh.FlipZ = DartCustomMesh.FlipUV_V = DartCustomMesh.ReverseWinding = false;
            DartCustomMesh.InstallerDir = null;
            Stop(_dir);
        }

        /// <summary>
        /// The material name by which the Frogman body renderer is picked in these tests.
        /// </summary>
        const string FrogMat = "SR_CH_Frogman_Costume_01_Skin_01";

        [Fact]
        public void Apply_puts_the_body_meshbin_on_the_character_and_Restore_takes_it_off()
        {
            Meshbin.Quad().Write(Path.Combine(DartPaths.Root, "frogbody.meshbin"));
            // Four vertices match the quad meshbin; the error cases below show that a renderer is
            // only taken when its vertex count agrees.
            var smr = Character(FrogMat, 4, "Root_Skl", "Head_Skl");
            Mesh orig = smr.sharedMesh;

            // A null folder makes Apply read frogbody.meshbin from DartPaths.Root. The message
            // reports the renderer count, the vertex count and version 2.
            Assert.Equal("swapped 1 renderer(s) with frogbody.meshbin (4 verts, v2)", DartCustomMesh.Apply(null, true));

            Mesh m = smr.sharedMesh;
            Assert.Equal(Meshbin.Quad().Verts, m.vertices);
            Assert.Equal(Meshbin.Quad().Tris, m.triangles);
            // Bone weights come from the meshbin and alternate between bones 0 and 1 across the
            // quad, while the bindposes are kept from the original mesh.
            Assert.Equal(new[] { 0, 1, 0, 1 }, m.boneWeights.Select(w => w.boneIndex0));
            Assert.Equal(orig.bindposes, m.bindposes);
            Assert.Equal("restored 1 renderer(s)", DartCustomMesh.Restore());
            Assert.Same(orig, smr.sharedMesh);
            // A second Restore has nothing left to put back and says so instead of failing.
            Assert.Equal("nothing to restore", DartCustomMesh.Restore());
        }

        [Fact]
        public void The_debug_flips_mirror_positions_and_uv_and_reverse_the_winding()
        {
            Meshbin.Quad().Write(Path.Combine(DartPaths.Root, "frogbody.meshbin"));
            var smr = Character(FrogMat, 4, "Root_Skl");
            DartCustomMesh.FlipX = DartCustomMesh.FlipZ = DartCustomMesh.FlipUV_V = DartCustomMesh.ReverseWinding = true;

            DartCustomMesh.Apply(null, true);

            Mesh m = smr.sharedMesh;
            // With all four debug flags set, position, uv and triangle order are all expected to
            // change, as the values checked here show.
            Assert.Equal(new Vector3(-1, 1, -1), m.vertices[3]);
            Assert.Equal(new Vector2(0, 1), m.uv[0]);
            Assert.Equal(new[] { 0, 2, 1, 2, 3, 1 }, m.triangles);
        }

        [Fact]
        public void Apply_takes_the_installer_copy_and_leaves_other_characters_and_meshes_alone()
        {
            string inst = Path.Combine(_dir, "installer");
            Directory.CreateDirectory(inst);
            var other = Character("SR_CH_Falcon_Costume_01_Skin_01", 4, "Root_Skl");
            var lod = Character(FrogMat, 5, "Root_Skl");

            // Before the installer folder holds the file, the error names it as missing. Once the
            // file is written, the only Frogman body in the scene has 5 vertices, so no renderer
            // matches.
            Assert.Equal("error: frogbody.meshbin not found", DartCustomMesh.Apply(inst, true));
            Meshbin.Quad().Write(Path.Combine(inst, "frogbody.meshbin"));
            Assert.Equal("error: no Frogman body renderer with 4 vertices in the scene", DartCustomMesh.Apply(inst, true));

            var body = Character(FrogMat, 4, "Root_Skl");
            // With a 4-vertex body present, only that renderer is swapped. A second Apply reports
            // the swap already in place instead of swapping again.
            Assert.StartsWith("swapped 1 renderer(s)", DartCustomMesh.Apply(inst, false));
            Assert.Equal("already applied (1 renderer(s))", DartCustomMesh.Apply(inst, false));
            Assert.Equal(Meshbin.Quad().Verts, body.sharedMesh.vertices);
            // The Falcon renderer and the 5-vertex Frogman keep their zero-filled original
            // vertices.
            Assert.Equal(new Vector3[4], other.sharedMesh.vertices);
            Assert.Equal(new Vector3[5], lod.sharedMesh.vertices);
        }

        [Fact]
        public void A_per_part_character_needs_a_v3_meshbin_whose_parts_become_submeshes()
        {
            string skin = SkinFolder("sculpt", "name=s\n", null);
            // vertices[3] is later expected to be (1, 3, 1), the fourth line that parses, so the
            // line that is not a vertex is not counted.
            File.WriteAllText(Path.Combine(skin, "model.txt"), "0 2 0\n1 2 0\nnot a vertex\n0 3 0\n1 3 1\n");
            var smr = Character("SR_CH_Starlight_Costume_01_Skin_01", 4, "Root_Skl");
            var q = Meshbin.Quad();
            q.Write(Path.Combine(DartPaths.Root, "starlightbody.meshbin"));

            // A version 2 meshbin is refused for this per-part character, whose mesh keeps its
            // zero vertices.
            DartCustomMesh.ApplySkinMesh(skin, "StarLight");
            Assert.Equal(new Vector3[4], smr.sharedMesh.vertices);

            q.Version = 3;
            // Each part is a start and a count into Tris: (0, 3) and (3, 3) split the quad's six
            // indices into two submeshes. The broken (3, 6) below would run to index 9, past the
            // six.
            q.Parts = new[] { new[] { 0, 3 }, new[] { 3, 3 } };
            q.Write(Path.Combine(DartPaths.Root, "starlightbody.meshbin"));
            DartCustomMesh.ApplySkinMesh(skin, "StarLight");

            Mesh m = smr.sharedMesh;
            Assert.Equal(new Vector3(1, 3, 1), m.vertices[3]);
            Assert.Equal(2, m.subMeshCount);
            Assert.Equal(q.Tris, m.triangles);
        }

        [Fact]
        public void Broken_meshbins_are_not_applied()
        {
            // Each case writes the bytes as frogbody.meshbin and applies with no character in the
            // scene. A readable file therefore gets as far as the renderer search, while a broken
            // one stops at reading.
            Func<byte[], string> apply = b => { File.WriteAllBytes(Path.Combine(DartPaths.Root, "frogbody.meshbin"), b); return DartCustomMesh.Apply(null, true); };
            const string broken = "error: frogbody.meshbin is not a readable meshbin";
            byte[] good = Meshbin.Quad().Bytes();

            Assert.Equal("error: no Frogman body renderer with 4 vertices in the scene", apply(good));
            Assert.Equal(broken, apply(good.Take(good.Length - 1).ToArray()));                 // truncated
            // A wrong four-byte magic is reported as no meshbin found, not as a broken one.
            Assert.Equal("error: frogbody.meshbin not found", apply(Encoding.ASCII.GetBytes("GLTF").Concat(good.Skip(4)).ToArray()));
            // Index 4 is out of range for the four quad vertices.
            var badIndex = Meshbin.Quad(); badIndex.Tris[5] = 4;
            Assert.Equal(broken, apply(badIndex.Bytes()));
            var badPart = Meshbin.Quad(); badPart.Version = 3; badPart.Parts = new[] { new[] { 3, 6 } };
            Assert.Equal(broken, apply(badPart.Bytes()));
        }

        [Fact]
        public void A_model_skin_replaces_the_character_with_its_model_and_gives_it_back_when_switched_off()
        {
            // The meta names the character and target material, an outline colour and brightness
            // 2. The texture is TexBin(1, 1, 100), whose red channel is expected at 200/255 once
            // brightness is applied.
            string dir = SkinFolder("frogking", "name=King\ncharacter=Frogman\ntarget=" + FrogMat + "\noutline=#FF0000\nbrightness=2\n", TexBin(1, 1, 100));
            // The model's bones are named in its own order; the rig has them the other way round.
            File.WriteAllText(Path.Combine(dir, "char.txt"), "mesh=king.meshbin\nbones=Head_Skl;Root_Skl\n");
            Meshbin.Quad().Write(Path.Combine(dir, "king.meshbin"));
            var smr = Character(FrogMat, 10, "Root_Skl", "Head_Skl");
            Mesh orig = smr.sharedMesh;
            Material[] origMats = smr.sharedMaterials;
            // An extra renderer under the same parent acts as another body part, which the model
            // skin must hide while it is active.
            var eyes = new GameObject("eyes").AddComponent<SkinnedMeshRenderer>();
            eyes.transform.SetParent(smr.transform.parent, false);
            var usk = StartSkins();

            usk.SetActive("frogking", true);

            Assert.True(DartCustomMesh.IsCharApplied(dir));
            // The model lists Head_Skl;Root_Skl while the rig orders Root_Skl, Head_Skl, so the
            // quad's 0,1,0,1 weights are remapped to 1,0,1,0.
            Assert.Equal(new[] { 1, 0, 1, 0 }, smr.sharedMesh.boneWeights.Select(w => w.boneIndex0));
            Assert.False(eyes.enabled);
            Material mat = smr.sharedMaterials[0];
            // The skin puts a new material on the renderer and keeps the original for when it is
            // switched off.
            Assert.NotSame(origMats[0], mat);
            var tex = (Texture2D)mat.GetTexture("_MainTexture");
            Assert.Equal(200 / 255f, tex.GetPixels()[0].r);   // brightness 2 baked in

            eyes.enabled = true;                  // the game turns a part back on
            // Parts turned back on while the skin is active are hidden again by this call.
            DartCustomMesh.SyncPartVisibility();
            Assert.False(eyes.enabled);

            // Switching off puts back the very same mesh and material objects and enables the
            // hidden part again.
            usk.SetActive("frogking", false);

            Assert.False(DartCustomMesh.IsCharApplied(dir));
            Assert.Same(orig, smr.sharedMesh);
            Assert.Same(origMats[0], smr.sharedMaterials[0]);
            Assert.True(eyes.enabled);
        }

        [Fact]
        public void DropRigTemplate_bundles_a_rig_glb_of_the_on_screen_armature_and_the_body_mesh()
        {
            // Staged under the name DropRigTemplate makes sure of, so nothing is downloaded.
            Meshbin.Quad().Write(Path.Combine(DartPaths.Root, "frogmanbody.meshbin"));
            // The character is on screen with two bones, which become the first two nodes of the
            // glb.
            Character(FrogMat, 4, "Root_Skl", "Head_Skl");
            var usk = StartSkins();
            string zip = Path.Combine(_dir, "Frogman.zip");

            // The message comes back before the zip exists, and WaitForZip waits until it has been
            // written.
            Assert.Equal("Bundling Frogman.zip (textures + rig armature only — BODY MESH MISSING) → " + zip,
                         usk.DropRigTemplate(null, "Frogman", null, zip));
            WaitForZip(zip);

            using var z = ZipFile.OpenRead(zip);
            Assert.Equal(new[] { "Frogman_Rig.glb", "README_rig.txt" }, z.Entries.Select(e => e.FullName).OrderBy(n => n));
            var glb = new MemoryStream();
            using (var s = z.GetEntry("Frogman_Rig.glb").Open()) s.CopyTo(glb);
            byte[] b = glb.ToArray();
            // Binary glTF layout: the magic, then the total length at byte 8, the first chunk's
            // length at byte 12 and its JSON from byte 20.
            Assert.Equal("glTF", Encoding.ASCII.GetString(b, 0, 4));
            Assert.Equal(b.Length, BitConverter.ToInt32(b, 8));
            var json = JsonDocument.Parse(Encoding.UTF8.GetString(b, 20, BitConverter.ToInt32(b, 12))).RootElement;
            // The two bone nodes come first, then the body node. Root_Skl's first child is node 1,
            // Head_Skl, and the skin's two joints are those bones.
            Assert.Equal(new[] { "Root_Skl", "Head_Skl", "Frogman_Body" }, json.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("name").GetString()));
            Assert.Equal(1, json.GetProperty("nodes")[0].GetProperty("children")[0].GetInt32());
            Assert.Equal(2, json.GetProperty("skins")[0].GetProperty("joints").GetArrayLength());
            // The last accessor counts 6, the number of triangle indices in the quad.
            Assert.Equal(6, json.GetProperty("accessors").EnumerateArray().Last().GetProperty("count").GetInt32());
        }

        [Fact]
        public void The_rig_builder_needs_the_character_on_screen()
        {
            string glb = Path.Combine(_dir, "Frogman_Rig.glb");

            // With no Frogman in the scene the builder returns an error and writes no file.
            Assert.Equal("error: no Frogman rig on screen", DartRigTemplate.BuildFrogmanGlb(null, "Frogman", glb));
            Assert.False(File.Exists(glb));
        }
    }
}
