/*
 * Turns in-game map keys into preview textures. MapKeyToAsset maps a key to an asset name, and Get
 * loads "maps.<name>.bin" through DartAssets, decodes the header and pixel data into a Texture2D,
 * and caches the result. Failures are cached as null too, so each asset is read at most once per
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Static map screenshots for the stage-select previews.
    ///
    /// File format (per maps.&lt;name&gt;.bin asset): 8-byte header
    ///   int32 width, int32 height
    /// Then either width*height/2 bytes DXT1 or width*height*4 bytes RGBA32,
    /// told apart by the payload size. Width/height may be non-square.
    /// </summary>
    internal static class DartMapImages
    {
        // Loaded textures, keyed by asset name; a failed load caches null.
        private static readonly Dictionary<string, Texture2D> s_cache =
            new Dictionary<string, Texture2D>();

        /// <summary>
        /// In-game mapKey uses "MetroStageData/A"; the asset name is
        /// "MetroA" (no slash).
        /// </summary>
        public static string MapKeyToAsset(string mapKey)
        {
            if (string.IsNullOrEmpty(mapKey)) return null;
            // Matching is exact and case-sensitive; any unlisted key yields null. The Genetics
            // stage maps to "SecretLab" names, and the SwiftPeaks layouts are keyed "Standard" and
            // "Swift Peaks B".
            switch (mapKey)
            {
                case "MetroStageData/A": return "MetroA";
                case "MetroStageData/B": return "MetroB";
                case "GeneticsStageData/A": return "SecretLabA";
                case "GeneticsStageData/B": return "SecretLabB";
                case "CasinoStageData/A": return "CasinoA";
                case "CasinoStageData/B": return "CasinoB";
                case "MuseumStageData/A": return "MuseumA";
                case "MuseumStageData/B": return "MuseumB";
                case "SSRoyaleStageData/A": return "SSRoyaleA";
                case "SSRoyaleStageData/B": return "SSRoyaleB";
                case "SwiftPeaksStageData/Standard": return "SwiftPeaksA";
                case "SwiftPeaksStageData/Swift Peaks B": return "SwiftPeaksB";
                case "ForestStageData/A": return "ForestA";
                case "ForestStageData/B": return "ForestB";
                case "MoonStageData/A": return "MoonA";
                case "MoonStageData/B": return "MoonB";
                default: return null;
            }
        }

        public static Texture2D Get(string mapKey)
        {
            string asset = MapKeyToAsset(mapKey);
            // Unknown keys return null without touching the cache.
            if (string.IsNullOrEmpty(asset)) return null;
            Texture2D cached;
            if (s_cache.TryGetValue(asset, out cached)) return cached;
            cached = LoadFromAssetFile("maps." + asset + ".bin");
            // Null results are stored too, so a missing or bad asset is never retried and Get
            // keeps returning null for it.
            s_cache[asset] = cached;
            return cached;
        }

        private static Texture2D LoadFromAssetFile(string logicalName)
        {
            return Decode(DartAssets.ReadAll(logicalName), logicalName);
        }

        /// <summary>Decodes an image in the file format above (badge images use it too).</summary>
        internal static Texture2D Decode(byte[] raw, string logicalName)
        {
            try
            {
                if (raw == null) return null;
                using (var ms = new MemoryStream(raw))
                using (var br = new BinaryReader(ms))
                {
                    int w = br.ReadInt32();
                    int h = br.ReadInt32();
                    // The 4096 limit keeps w * h * 4 within int range (at most 67,108,864).
                    if (w <= 0 || h <= 0 || w > 4096 || h > 4096)
                    {
                        Debug.LogWarning("[DartMapImages] bad dims " + w + "x" + h + " for " + logicalName);
                        return null;
                    }
                    // If file size - 8 == width*height/2, payload is DXT1;
                    // else RGBA32.
                    bool dxt1 = (ms.Length - 8) == ((long)w * h / 2);
                    int bytes = dxt1 ? (w * h / 2) : (w * h * 4);
                    byte[] data = br.ReadBytes(bytes);
                    // ReadBytes returns fewer bytes at end of stream instead of throwing, so this
                    // check catches a truncated payload.
                    if (data.Length != bytes)
                    {
                        Debug.LogWarning("[DartMapImages] short read for " + logicalName);
                        return null;
                    }
                    var tex = new Texture2D(w, h,
                        dxt1 ? TextureFormat.DXT1 : TextureFormat.RGBA32,
                        false);
                    tex.name = logicalName;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    tex.LoadRawTextureData(data);
                    // No mipmaps are built and the CPU-side copy is released, so the pixels cannot
                    // be read back or edited afterwards.
                    tex.Apply(false, true);
                    return tex;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a file shorter than the 8-byte header, ends here as a
                // warning and a null result.
                Debug.LogWarning("[DartMapImages] load " + logicalName + " failed: " + ex.Message);
                return null;
            }
        }
    }
}
