/*
 * Makes sure every character model file the add-on ships is present and readable, and fetches the
 * rest from the add-on's server. Start launches one coroutine unless a static flag shows that an
 * earlier run finished. The coroutine waits for the network client's server address. It then
 * checks each name in the game folder and the install folder with IsUsableMeshbin, which reads the
 * 8-byte header and asks NeedsV3 for the minimum version. Only names usable in neither folder are
 * requested, and a successful response that starts with the DMSH tag is written into the game
 * folder.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    /// <summary>
    /// <para>After the client resolves its bot URL, this looks for any shipped model files that
    /// are missing or unusable (<see cref="IsUsableMeshbin"/>) in the game folder or the install
    /// folder. It downloads those from the bot's /mesh/&lt;file&gt; route and saves them in the
    /// game folder. A download that is not a DMSH meshbin is discarded, so a corrupt file or an
    /// HTML error page never replaces a good copy.</para>
    /// </summary>
    internal sealed class DartMeshFetcher : MonoBehaviour
    {
        // Model files this mod ships, by the exact file names.
        static readonly string[] MeshBins =
        {
            "frogbody.meshbin",
            "cosmonautbody.meshbin", "cosmonauthelmet.meshbin", "cosmonautjetpack.meshbin",
            "cosmonautnecklace.meshbin",
            "hotheadbody.meshbin", "hotheadeyes.meshbin", "hotheadmask.meshbin",
            "unicbody.meshbin", "uniceyes.meshbin", "unicface.meshbin",
            "unichair.meshbin", "unicheadmask.meshbin",
            "falconbody.meshbin",
            "moonrakerbody.meshbin",
            "manekinekobody.meshbin",
            "speedrunnerbody.meshbin",
            "starlightbody.meshbin",
            "salembody.meshbin",
            "skullduggerybody.meshbin",
            "vidnabody.meshbin",
        };

        /// <summary>
        /// Static, so every instance shares it. It is set only when the loop runs to the end, so an
        /// early exit such as having no game folder leaves it false and a later Start tries again.
        /// </summary>
        static bool s_done;

        void Start()
        {
            if (s_done) return;
            // Exceptions from starting the coroutine are swallowed, so a failure here leaves the
            // component doing nothing.
            try { StartCoroutine(FetchMissing()); } catch { }
        }

        static bool SafeExists(string p)
        { try { return File.Exists(p); } catch { return false; } }

        /// <summary>True when <paramref name="path"/> holds a well-formed DMSH meshbin this
        /// build can parse (header, and version 3 or later for characters that need it).
        /// Missing, non-DMSH, truncated, or older-version files all fail.</summary>
        internal static bool IsUsableMeshbin(string path, string name)
        {
            try
            {
                if (!File.Exists(path)) return false;
                // Bytes 0–3 hold the tag and bytes 4–7 hold the version as a 32-bit integer, so a
                // file shorter than 8 bytes is rejected before either is read.
                byte[] hdr = new byte[8];
                using (FileStream fs = File.OpenRead(path))
                    if (fs.Read(hdr, 0, 8) < 8) return false;
                if (hdr[0] != 'D' || hdr[1] != 'M' || hdr[2] != 'S' || hdr[3] != 'H') return false; // "DMSH"
                // BitConverter reads the integer in the machine's byte order.
                int version = BitConverter.ToInt32(hdr, 4);
                // Files that belong to no per-part-materials character pass with any version,
                // including 0 or a negative number.
                if (NeedsV3(name) && version < 3) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Files of per-part-materials characters need meshbin version 3.</summary>
        static bool NeedsV3(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Matching is a case-insensitive prefix test, so a TokenName of "unic" would cover
            // unicbody, uniceyes and unicheadmask alike.
            string low = name.ToLowerInvariant();
            foreach (DartSkinCatalog.Character c in DartSkinCatalog.All)
                if (c != null && c.PerPartMaterials && !string.IsNullOrEmpty(c.TokenName)
                    && low.StartsWith(c.TokenName.ToLowerInvariant(), StringComparison.Ordinal))
                    return true;
            return false;
        }

        IEnumerator FetchMissing()
        {
            // Wait for DartNet.Instance to exist AND for its bot URL to be known.
            float give = Time.unscaledTime + 20f;
            // Polls every half second of real time, so paused or slowed game time does not stall
            // it. After 20 seconds it stops waiting, and the fallback address below is used.
            while (Time.unscaledTime < give
                   && (DartNet.Instance == null || string.IsNullOrEmpty(DartNet.Instance.BotHttpBase)))
                yield return new WaitForSecondsRealtime(0.5f);

            string gameDir;
            try
            {
                gameDir = DartPaths.Root;
                if (string.IsNullOrEmpty(gameDir)) yield break;
                // Creating the folder here means the later writes have a target even on a fresh
                // install.
                if (!Directory.Exists(gameDir)) Directory.CreateDirectory(gameDir);
            }
            catch { yield break; }

            string bot = (DartNet.Instance != null && !string.IsNullOrEmpty(DartNet.Instance.BotHttpBase))
                ? DartNet.Instance.BotHttpBase : "https://model-server.example";

            string installerDir = null;
            try { installerDir = DartInstallLocator.InstallerDir; } catch { }

            int fetched = 0;
            for (int i = 0; i < MeshBins.Length; i++)
            {
                string name = MeshBins[i];
                // A usable copy in the install folder alone also counts as present, so nothing is
                // downloaded into the game folder in that case.
                if (IsUsableMeshbin(Path.Combine(gameDir, name), name)
                    || (!string.IsNullOrEmpty(installerDir)
                        && IsUsableMeshbin(Path.Combine(installerDir, name), name)))
                    continue;

                string url = bot + "/mesh/" + name;
                using (UnityWebRequest uwr = UnityWebRequest.Get(url))
                {
                    // Requests run one at a time, each waiting for the previous one to finish.
                    yield return uwr.SendWebRequest();

                    if (uwr.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning("[DartMeshFetcher] " + name + " download failed: " + uwr.error);
                        continue;
                    }
                    byte[] data = uwr.downloadHandler != null ? uwr.downloadHandler.data : null;
                    // Only the tag and a minimum length of 16 bytes are checked here, not the
                    // version. A download older than NeedsV3 demands is still saved and would be
                    // requested again on a later run.
                    if (data == null || data.Length < 16 || data[0] != 'D' || data[1] != 'M' || data[2] != 'S' || data[3] != 'H')
                    {
                        Debug.LogWarning("[DartMeshFetcher] " + name + " bad payload ("
                            + (data != null ? data.Length : 0) + " B)");
                        continue;                         // never write a page that isn't a meshbin
                    }
                    try
                    {
                        string dest = Path.Combine(gameDir, name);
                        if (File.Exists(dest)) File.Delete(dest);   // replace an invalid/legacy copy
                        File.WriteAllBytes(dest, data);
                        // Drop a leftover ".part" file of the same name.
                        try { string part = dest + ".part"; if (File.Exists(part)) File.Delete(part); } catch { }
                        // Only files that were actually written are counted. Failed downloads,
                        // rejected payloads and write errors are each logged and skipped.
                        fetched++;
                        Debug.Log("[DartMeshFetcher] cached " + name + " (" + data.Length + " B)");
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[DartMeshFetcher] write " + name + ": " + ex.Message);
                    }
                }
            }

            s_done = true;
            if (fetched > 0)
                Debug.Log("[DartMeshFetcher] cached " + fetched + " mesh model(s) from the server");
        }
    }
}
