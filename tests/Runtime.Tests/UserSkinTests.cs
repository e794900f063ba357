/*
 * Exercises DartUserSkin on disk: each test builds skin folders or zips under the skins root, adds
 * the component, and reads back its Skins list and status messages. Exports, imports and skin
 * creation run as background PowerShell jobs, so tests poll IsConverting or the zip with RunUntil
 * before checking. WritePng and WriteGlb build minimal image and model inputs by hand for the
 * conversion scripts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dart.Runtime;
using Xunit;
using static Runtime.Tests.SkinTestEnv;

namespace Runtime.Tests
{
    [Collection("skins")]
    public sealed class UserSkinTests : IDisposable
    {
        /// <summary>
        /// The static-imported Start and Stop from SkinTestEnv give each test its own data folder
        /// and the PATH it needs.
        /// </summary>
        readonly string _dir = Start();

        public void Dispose() { Stop(_dir); }

        [Fact]
        public void A_skin_folder_loads_from_its_meta_and_textures()
        {
            // Spaces around keys and values are trimmed and "#" lines skipped; outline_pct=150
            // shows up as an outline width of 1.5, and scope=self as scope 1.
            string dir = SkinFolder("alpha",
                "name = Alpha One\n# comment\ncharacter=Frogman\ntarget=SR_CH_Frogman_Costume_01_Skin_02\n" +
                "outline= ff8800 \nbrightness=1.5\noutline_pct=150\nscope=self\n", TexBin(2, 2, 200));
            // A head.bin makes HasHead true, and with no head target in the meta the head takes
            // the body's target token.
            File.WriteAllBytes(Path.Combine(dir, "head.bin"), TexBin(1, 1, 9));

            var s = Assert.Single(StartSkins().Skins);

            Assert.Equal(("alpha", "Alpha One", "Frogman", "SR_CH_Frogman_Costume_01_Skin_02"), (s.Id, s.Name, s.Character, s.TargetToken));
            Assert.Equal("#FF8800", s.OutlineHex);
            Assert.True(s.OutlineEnabled);
            Assert.Equal((1.5f, 1.5f, 1), (s.Brightness, s.OutlineWidth, s.Scope));
            Assert.Equal((2, 2), (s.Tex.width, s.Tex.height));
            Assert.True(s.HasHead);
            Assert.Equal(s.TargetToken, s.HeadTargetToken);
            Assert.False(s.LoadFailed);
        }

        [Fact]
        public void The_loader_skips_hidden_and_deleted_folders_and_keeps_broken_ones_with_their_error()
        {
            // A leading underscore hides "_work" and a ".deleted" marker removes "gone"; "bad" has
            // a 12-byte all-zero texture, so its header reads w=0 h=0 and does not match; "notex"
            // has no tex.bin.
            SkinFolder("_work", "name=x\n", TexBin(1, 1, 0));
            string gone = SkinFolder("gone", "name=x\n", TexBin(1, 1, 0));
            File.WriteAllText(Path.Combine(gone, ".deleted"), "");
            SkinFolder("bad", "name=bad\n", new byte[12]);
            SkinFolder("notex", "outline=#00FF00\noutline_enabled=0\n", null);

            var skins = StartSkins().Skins;

            // Broken folders stay listed with their LoadError rather than being dropped.
            Assert.Equal(new[] { "bad", "notex" }, skins.Select(k => k.Id));
            // Its files are deleted; the empty folder itself goes through kernel32's RemoveDirectory,
            // which only Windows has.
            Assert.Empty(Directory.GetFiles(gone));
            Assert.Equal("tex header mismatch w=0 h=0 bytes=12", skins[0].LoadError);
            Assert.Equal("tex.bin missing", skins[1].LoadError);
            Assert.False(skins[1].OutlineEnabled);
            // With no target in the meta, the token falls back to
            // SR_CH_Frogman_Costume_01_Skin_01.
            Assert.Equal("SR_CH_Frogman_Costume_01_Skin_01", skins[1].TargetToken);
        }

        [Fact]
        public void A_skin_is_exported_to_a_zip_and_a_dropped_zip_is_imported_through_powershell()
        {
            SkinFolder("alpha", "name=Alpha\n", TexBin(2, 2, 7));
            var usk = StartSkins();

            // ExportSkinZip returns a status text at once and a background job writes the zip, so
            // WaitForZip polls until it opens.
            Assert.Equal("Exporting 'alpha.zip'…", usk.ExportSkinZip("alpha"));
            string zip = Path.Combine(DartPaths.SkinsRoot, "alpha.zip");
            WaitForZip(zip);
            // Renamed, the zip has no folder of its own yet, and the space in its name becomes an
            // underscore in the id "Beta_Skin".
            string dropped = Path.Combine(DartPaths.SkinsRoot, "Beta Skin.zip");
            File.Move(zip, dropped);

            // Returns how many zips it started importing: 1 here, and 0 below once "Beta_Skin"
            // exists.
            Assert.Equal(1, usk.ImportDroppedZips());
            RunUntil(() => !usk.IsConverting);
            Assert.Equal("Imported 1 dropped .zip(s).", usk.LastConvertMessage);
            var beta = usk.Skins.Single(k => k.Id == "Beta_Skin");
            Assert.Equal(("Alpha", 2), (beta.Name, beta.Tex.width));

            // The dropped zip now has its folder; importing it by hand takes the next free name.
            Assert.Equal(0, usk.ImportDroppedZips());
            // A hand import of the same zip does not overwrite: "_2" is appended to the taken id.
            usk.ImportSkinZip(dropped);
            RunUntil(() => !usk.IsConverting);
            Assert.Equal("Imported 'Beta_Skin_2'.", usk.LastConvertMessage);
            Assert.Contains(usk.Skins, k => k.Id == "Beta_Skin_2");
        }

        [Fact]
        public void A_dropped_zip_named_with_a_leading_bracket_is_listed_and_deleting_its_skin_deletes_that_zip()
        {
            Directory.CreateDirectory(DartPaths.SkinsRoot);
            // A name starting with "[" and holding a space still imports, and its id comes out as
            // "vE__Blue_Frog".
            string dropped = Path.Combine(DartPaths.SkinsRoot, "[vE] Blue Frog.zip");
            using (var z = ZipFile.Open(dropped, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(z.CreateEntry("meta.txt").Open())) w.Write("name=Blue Frog\n");
                using (var t = z.CreateEntry("tex.bin").Open()) t.Write(TexBin(1, 1, 5));
            }
            var usk = StartSkins();   // Awake imports dropped zips
            RunUntil(() => !usk.IsConverting);

            Assert.Equal("Blue Frog", usk.Skins.Single(k => k.Id == "vE__Blue_Frog").Name);
            // Deleting the skin also deletes the zip in the skins root that it came from.
            usk.Delete("vE__Blue_Frog");
            Assert.False(File.Exists(dropped));
        }

        [Fact]
        public void A_zip_without_a_skin_texture_is_not_imported()
        {
            Directory.CreateDirectory(DartPaths.SkinsRoot);
            // The zip holds only a readme and no tex.bin.
            using (var z = ZipFile.Open(Path.Combine(DartPaths.SkinsRoot, "junk.zip"), ZipArchiveMode.Create))
                using (var w = new StreamWriter(z.CreateEntry("readme.txt").Open())) w.Write("no texture");
            var usk = StartSkins();   // Awake imports dropped zips

            RunUntil(() => !usk.IsConverting);

            // The unzip step's exit code 3 ends up in the message, and no skin is added.
            Assert.Equal("No .zip imported (unzip exit 3).", usk.LastConvertMessage);
            Assert.Empty(usk.Skins);
        }

        [Fact]
        public void CreateSkin_turns_a_png_into_a_skin_through_its_conversion_script()
        {
            var usk = StartSkins();
            string png = Path.Combine(_dir, "base.png");
            // Top row red, green; bottom row blue, half-transparent white.
            WritePng(png, 2, 2, new byte[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255, 255, 255, 128 });
            var spec = new DartUserSkin.CreateSpec
            {
                Name = "Red Fox", Character = "Frogman", TargetToken = "SR_CH_Frogman_Costume_01_Skin_03",
                BasePngPath = png, OutlineHex = "ff0000", OutlineEnabled = true,
            };

            // CreateSkin checks its input, returns a status at once and leaves the conversion to a
            // background job that needs png2bin.ps1 from the installer folder.
            Assert.Equal("Creating 'Red Fox'…", usk.CreateSkin(Installer, spec));
            RunUntil(() => !usk.IsConverting);

            // The space in the name becomes an underscore in the id, and a successful creation
            // also leaves Red_Fox.zip in the skins root.
            Assert.Equal("Created 'Red_Fox'.", usk.LastConvertMessage);
            var s = usk.Skins.Single(k => k.Id == "Red_Fox");
            Assert.Equal(("Red Fox", "SR_CH_Frogman_Costume_01_Skin_03", "#FF0000"), (s.Name, s.TargetToken, s.OutlineHex));
            Assert.True(File.Exists(Path.Combine(DartPaths.SkinsRoot, "Red_Fox.zip")));
        }

        [Fact]
        public void CreateSkin_refuses_bad_input_and_reports_a_failed_conversion()
        {
            var usk = StartSkins();
            string notPng = Path.Combine(_dir, "base.png");
            File.WriteAllText(notPng, "not a png");
            Func<string, DartUserSkin.CreateSpec> spec = name => new DartUserSkin.CreateSpec
                { Name = name, TargetToken = "SR_CH_Frogman_Costume_01_Skin_03", BasePngPath = notPng };

            // Input checks come first and fail without starting a job: an empty name, a missing
            // PNG, and an installer folder without png2bin.ps1; no "x" folder is made.
            Assert.Equal("Name is required.", usk.CreateSkin(Installer, spec("")));
            Assert.Equal("BaseColor PNG not found.", usk.CreateSkin(Installer, new DartUserSkin.CreateSpec
                { Name = "x", TargetToken = "t", BasePngPath = notPng + ".missing" }));
            Assert.Equal("png2bin.ps1 missing from installer dir.", usk.CreateSkin(_dir, spec("x")));
            Assert.False(Directory.Exists(Path.Combine(DartPaths.SkinsRoot, "x")));

            // A file that is not a PNG passes the checks but fails in conversion: the folder stays
            // as a skin with "tex.bin missing", and no zip is written.
            usk.CreateSkin(Installer, spec("Broken"));
            RunUntil(() => !usk.IsConverting);

            Assert.StartsWith("Convert base PNG failed", usk.LastConvertMessage);
            Assert.Equal("tex.bin missing", usk.Skins.Single(k => k.Id == "Broken").LoadError);
            Assert.False(File.Exists(Path.Combine(DartPaths.SkinsRoot, "Broken.zip")));
        }

        [Fact]
        public void CreateSkin_turns_a_glb_model_into_a_skin_and_its_head_image_by_the_head_hint()
        {
            var usk = StartSkins();
            string body = Path.Combine(_dir, "body.png"), head = Path.Combine(_dir, "head.png");
            WritePng(body, 2, 1, new byte[] { 255, 0, 0, 255, 0, 255, 0, 255 });
            WritePng(head, 1, 1, new byte[] { 0, 0, 255, 255 });
            string glb = Path.Combine(_dir, "frog.glb");
            // Only the first image's name contains HeadTexHint, so it becomes the head texture and
            // the other image the body.
            WriteGlb(glb, ("Frog_Head_BaseColor", File.ReadAllBytes(head)), ("Frog_Body", File.ReadAllBytes(body)));
            var spec = new DartUserSkin.CreateSpec
            {
                Name = "Glb Frog", Character = "Frogman", TargetToken = "SR_CH_Frogman_Costume_01_Skin_03",
                HeadTargetToken = "SR_CH_Frogman_Costume_01_Skin_03", HeadTexHint = "Head_BaseColor", ModelPath = glb,
            };

            usk.CreateSkin(Installer, spec);
            RunUntil(() => !usk.IsConverting);

            Assert.Equal("Created 'Glb_Frog'.", usk.LastConvertMessage);
            var s = usk.Skins.Single(k => k.Id == "Glb_Frog");
            // RawRGBA holds the body's 2x1 pixels top-down, the same bytes WritePng was given.
            Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 255, 0, 255 }, s.RawRGBA);
            Assert.True(s.HasHead);
            Assert.Equal((1, 1), (s.HeadTex.width, s.HeadTex.height));
        }

        /// <summary>
        /// The stubs/Installer folder in the repository, holding the conversion scripts these tests
        /// run.
        /// </summary>
        static string Installer => Path.Combine(Repo, "stubs", "Installer");

        /// <summary>An 8-bit RGBA PNG from top-down pixels.</summary>
        static void WritePng(string path, int w, int h, byte[] rgba)
        {
            // Each scanline starts with filter byte 0 (none), then its w * 4 RGBA bytes, all in
            // one zlib stream; leaveOpen keeps idat readable after the zlib stream closes.
            var idat = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionLevel.Optimal, true))
                for (int y = 0; y < h; y++) { z.WriteByte(0); z.Write(rgba, y * w * 4, w * 4); }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
            var ihdr = new byte[13];
            // Width and height big-endian, then bit depth 8 and colour type 6 (RGBA); the
            // compression, filter and interlace bytes stay 0.
            BE(ihdr, 0, w); BE(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", idat.ToArray());
            Chunk(png, "IEND", new byte[0]);
            File.WriteAllBytes(path, png.ToArray());
        }

        /// <summary>A glTF 2.0 binary: one material per (name, PNG) pair, its BaseColor that image.</summary>
        static void WriteGlb(string path, params (string name, byte[] png)[] images)
        {
            var bin = new MemoryStream();
            var views = new List<string>();
            var imgs = new List<string>();
            var texs = new List<string>();
            var mats = new List<string>();
            for (int i = 0; i < images.Length; i++)
            {
                // Each PNG gets a buffer view at the current end of the binary buffer, and image,
                // texture and material i all point at index i.
                views.Add("{\"buffer\":0,\"byteOffset\":" + bin.Length + ",\"byteLength\":" + images[i].png.Length + "}");
                bin.Write(images[i].png);
                imgs.Add("{\"name\":\"" + images[i].name + "\",\"bufferView\":" + i + ",\"mimeType\":\"image/png\"}");
                texs.Add("{\"source\":" + i + "}");
                mats.Add("{\"pbrMetallicRoughness\":{\"baseColorTexture\":{\"index\":" + i + "}}}");
            }
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            string json = "{\"asset\":{\"version\":\"2.0\"},\"buffers\":[{\"byteLength\":" + bin.Length + "}],\"bufferViews\":[" + string.Join(",", views)
                + "],\"images\":[" + string.Join(",", imgs) + "],\"textures\":[" + string.Join(",", texs) + "],\"materials\":[" + string.Join(",", mats) + "]}";
            while (json.Length % 4 != 0) json += " ";
            var w = new BinaryWriter(File.Create(path));
            // The 28 in the total length is the 12-byte header plus the two 8-byte chunk headers;
            // the JSON chunk and then the binary chunk follow, each as length, type, data.
            w.Write(0x46546C67); w.Write(2); w.Write(28 + json.Length + (int)bin.Length);
            w.Write(json.Length); w.Write(0x4E4F534A); w.Write(System.Text.Encoding.ASCII.GetBytes(json));
            w.Write((int)bin.Length); w.Write(0x004E4942); w.Write(bin.ToArray());
            w.Dispose();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BE(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            // CRC-32 as PNG requires it: over the chunk type and data but not the length, with the
            // reflected polynomial 0xEDB88320, starting at all ones and inverted at the end.
            uint c = 0xFFFFFFFF;
            foreach (byte b in head.Skip(4).Concat(data))
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            var crc = new byte[4];
            BE(crc, 0, (int)~c);
            s.Write(crc);
        }

        /// <summary>
        /// Big-endian, as PNG stores its integers.
        /// </summary>
        static void BE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
    }
}
