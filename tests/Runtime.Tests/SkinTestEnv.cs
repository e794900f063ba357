/*
 * Shared setup for the skin and custom-mesh tests: Start puts the repository's stubs/bin folder on
 * PATH and makes a fresh data folder, RunUntil pumps frames through StubHost while background jobs
 * finish, and the builders write skin folders, texture files, test characters and meshbin files
 * for the runtime to load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Dart.Runtime;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    // Skin and custom-mesh tests share the engine stand-in, DartUserSkin.Instance and
    // DartCustomMesh's statics, so they run alone in one collection.
    [CollectionDefinition("skins", DisableParallelization = true)]
    public sealed class SkinsCollection { }

    /// <summary>A temporary persistent-data folder per test, and PowerShell on PATH: the
    /// powershell.exe shim in stubs/bin first, the dotnet global tools (pwsh) last.</summary>
    internal static class SkinTestEnv
    {
        /// <summary>
        /// Found once, by walking up from the test binaries to the first folder holding DART.sln;
        /// throws if there is none.
        /// </summary>
        public static readonly string Repo = FindRepo();

        static string FindRepo()
        {
            for (string d = AppContext.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
                if (File.Exists(Path.Combine(d, "DART.sln"))) return d;
            throw new InvalidOperationException("DART.sln not found above " + AppContext.BaseDirectory);
        }

        public static string Start()
        {
            string bin = Path.Combine(Repo, "stubs", "bin");
            string tools = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools");
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The check keeps repeated Start calls from adding the folders again; bin goes first
            // so its powershell.exe wins, and tools last as a fallback.
            if (!path.StartsWith(bin + Path.PathSeparator))
                Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path + Path.PathSeparator + tools);
            string dir = ChallengeEnv.NewDataDir();
            Directory.CreateDirectory(DartPaths.Root);
            return dir;
        }

        public static void Stop(string dir)
        {
            ChallengeEnv.DropDataDir(dir);
        }

        /// <summary>Runs frames until the condition holds (background PowerShell jobs finish in
        /// seconds), failing after a minute.</summary>
        public static void RunUntil(Func<bool> done)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            // The condition is checked before each frame, so one already true runs no frame;
            // otherwise each round is a timeout check, one frame, then a 20 ms sleep.
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                StubHost.RunFrame();
                Thread.Sleep(20);
            }
        }

        /// <summary>Waits until a background job has written a complete zip.</summary>
        public static void WaitForZip(string zip)
        {
            RunUntil(() =>
            {
                // A zip still being written fails to open and throws, which counts as not ready
                // yet.
                try { using (ZipFile.OpenRead(zip)) return true; } catch { return false; }
            });
        }

        /// <summary>Skin texture file: int32 width, int32 height, RGBA32 pixels.</summary>
        public static byte[] TexBin(int w, int h, byte fill)
        {
            // 8 header bytes then 4 per pixel: TexBin(2, 2, 200) is 8 + 16 = 24 bytes, every pixel
            // byte 200.
            var b = new byte[8 + w * h * 4];
            // BitConverter writes in the machine's byte order.
            BitConverter.GetBytes(w).CopyTo(b, 0);
            BitConverter.GetBytes(h).CopyTo(b, 4);
            for (int i = 8; i < b.Length; i++) b[i] = fill;
            return b;
        }

        public static string SkinFolder(string id, string meta, byte[] tex)
        {
            string dir = Path.Combine(DartPaths.SkinsRoot, id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "meta.txt"), meta);
            // A null texture leaves tex.bin out, for the missing-texture case.
            if (tex != null) File.WriteAllBytes(Path.Combine(dir, "tex.bin"), tex);
            return dir;
        }

        public static DartUserSkin StartSkins()
        {
            // Tests read Skins right after this call, so loading happens as the component is
            // added.
            return new GameObject("skins").AddComponent<DartUserSkin>();
        }

        /// <summary>A stand-in character: a skinned renderer in a costume material with the given
        /// vertex count and bones, under a character root.</summary>
        public static SkinnedMeshRenderer Character(string material, int verts, params string[] boneNames)
        {
            var root = new GameObject("char");
            var go = new GameObject("body");
            go.transform.SetParent(root.transform, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            var mesh = new Mesh();
            mesh.vertices = new Vector3[verts];
            var bones = new Transform[boneNames.Length];
            var binds = new Matrix4x4[boneNames.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject(boneNames[i]).transform;
                // Bone 0 hangs under the root and every other bone under bone 0; bind pose i is a
                // shift of i along x.
                bones[i].SetParent(i == 0 ? root.transform : bones[0], false);
                binds[i] = Matrix4x4.Translate(new Vector3(i, 0, 0));
            }
            mesh.bindposes = binds;
            smr.sharedMesh = mesh;
            smr.bones = bones;
            var mat = new Material(Shader.Find("Standard")) { name = material };
            // Every material gets a 1x1 texture under "_MainTexture".
            mat.SetTexture("_MainTexture", new Texture2D(1, 1));
            smr.sharedMaterials = new[] { mat };
            return smr;
        }
    }

    /// <summary>Writes meshbins (layout in DartCustomMesh's summary).</summary>
    internal sealed class Meshbin
    {
        /// <summary>
        /// Version 2 by default; the version decides which optional blocks Bytes writes.
        /// </summary>
        public int Version = 2;
        public Vector3[] Verts;
        public Vector2[] Uv;
        public int[] Bones;          // one bone per vertex, weight 1
        public int[] Tris;
        public int[][] Parts;

        /// <summary>A unit quad: 4 vertices, 2 triangles, vertex i on bone i % 2.</summary>
        public static Meshbin Quad()
        {
            // Parts stays null, which Bytes turns at version 3 into a single pair {0,
            // Tris.Length}.
            return new Meshbin
            {
                Verts = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 1) },
                Uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) },
                Bones = new[] { 0, 1, 0, 1 },
                Tris = new[] { 0, 1, 2, 2, 1, 3 },
            };
        }

        public byte[] Bytes()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Layout in order: four magic bytes, version, vertex count, triangle index count,
            // positions, UVs; from version 2, three floats (0, 0, 1) per vertex, then per vertex
            // four bone ints (the given bone, three zeros) and four weights (1 then zeros); then
            // the triangle indices; from version 3, a part count and two ints per part.
            w.Write(new[] { (byte)'D', (byte)'M', (byte)'S', (byte)'H' });
            // Tris.Length counts indices, not triangles: the quad writes 6.
            w.Write(Version); w.Write(Verts.Length); w.Write(Tris.Length);
            foreach (var v in Verts) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
            foreach (var u in Uv) { w.Write(u.x); w.Write(u.y); }
            if (Version >= 2)
            {
                foreach (var v in Verts) { w.Write(0f); w.Write(0f); w.Write(1f); }
                foreach (int b in Bones) { w.Write(b); w.Write(0); w.Write(0); w.Write(0); w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f); }
            }
            foreach (int t in Tris) w.Write(t);
            if (Version >= 3)
            {
                int[][] parts = Parts ?? new[] { new[] { 0, Tris.Length } };
                w.Write(parts.Length);
                foreach (var p in parts) { w.Write(p[0]); w.Write(p[1]); }
            }
            return ms.ToArray();
        }

        public void Write(string path) { File.WriteAllBytes(path, Bytes()); }
    }
}
