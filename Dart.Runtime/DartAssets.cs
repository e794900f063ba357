/*
 * Locates the add-on's asset folder inside the sidecar directory reported by DartBuildInfo and
 * reads whole files from it. Every failure becomes a null result, so callers need only a null
 * check.
 */
using System;
using System.IO;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Direct file-read helpers for dart-assets.
    /// </summary>
    internal static class DartAssets
    {
        public const string FolderName = "dart-assets";

        /// <summary>Absolute folder path, or null when the sidecar isn't known yet.</summary>
        public static string Dir
        {
            get
            {
                // Any exception while asking for the sidecar directory is treated the same as an
                // unknown one.
                try
                {
                    string sidecar = DartBuildInfo.SidecarDir;
                    return string.IsNullOrEmpty(sidecar) ? null : Path.Combine(sidecar, FolderName);
                }
                catch { return null; }
            }
        }

        /// <summary>Read a whole file from <see cref="Dir"/>. Returns null when the folder/file is missing (warns) or unreadable.</summary>
        public static byte[] ReadAll(string name)
        {
            try
            {
                string dir = Dir;
                // An unknown folder returns null without a warning, unlike a missing file below.
                if (string.IsNullOrEmpty(dir))
                {
                    return null;
                }

                string path = Path.Combine(dir, name);
                if (!File.Exists(path))
                {
                    Debug.LogWarning("[DartAssets] missing " + path + " - run installer.bat to restore the DART asset files");
                    return null;
                }
                // Reads the whole file into memory in one call; I/O and access errors land in the
                // catch below.
                return File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DartAssets] read " + name + " failed: " + e.Message);
                return null;
            }
        }
    }
}
