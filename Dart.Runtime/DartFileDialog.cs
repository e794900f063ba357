/*
 * Shows the Windows common open and save dialogs through comdlg32 and returns the chosen path. It
 * returns null on cancel, on an empty result or on any exception, which is logged as a warning.
 * The typed pickers only supply a title, a filter and a default extension, then hand off to
 * PickFile or SaveFile. Those build an OPENFILENAME around a zeroed 1024-character unmanaged
 * buffer, read back the path the dialog writes there, and free the buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    internal static class DartFileDialog
    {
        private const int OFN_FILEMUSTEXIST = 0x00001000;
        private const int OFN_PATHMUSTEXIST = 0x00000800;
        private const int OFN_HIDEREADONLY = 0x00000004;
        private const int OFN_NOCHANGEDIR  = 0x00000008;
        private const int OFN_EXPLORER     = 0x00080000;
        private const int OFN_OVERWRITEPROMPT = 0x00000002;

        /// <summary>
        /// Field order and sizes mirror the native OPENFILENAMEW layout, and structSize is taken
        /// from this struct's marshalled size, so fields must not be reordered or removed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OPENFILENAME
        {
            public int    structSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string filter;
            public string customFilter;
            public int    maxCustFilter;
            public int    filterIndex;
            public IntPtr file;
            public int    maxFile;
            public string fileTitle;
            public int    maxFileTitle;
            public string initialDir;
            public string title;
            public int    flags;
            public short  fileOffset;
            public short  fileExtension;
            public string defExt;
            public IntPtr custData;
            public IntPtr hook;
            public string templateName;
            public IntPtr pvReserved;
            public int    dwReserved;
            public int    flagsEx;
        }

        /// <summary>
        /// A false return covers both a cancel and a dialog error, and both end as null.
        /// </summary>
        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetOpenFileNameW(ref OPENFILENAME ofn);

        [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetSaveFileNameW(ref OPENFILENAME ofn);

        public static string PickPng(string title, string initialDir)
        {
            // A filter is a list of display-text and pattern pairs, each ended by a null char; the
            // marshaller's own terminator adds the second null that ends the list.
            return PickFile(title ?? "Pick PNG",
                            initialDir,
                            "PNG image (*.png)\0*.png\0All files (*.*)\0*.*\0",
                            "png");
        }

        public static string PickModel(string title, string initialDir)
        {
            return PickFile(title ?? "Pick model",
                            initialDir,
                            "glTF model (*.glb;*.gltf)\0*.glb;*.gltf\0All files (*.*)\0*.*\0",
                            "glb");
        }

        public static string PickSound(string title, string initialDir)
        {
            return PickFile(title ?? "Pick a sound file",
                            initialDir,
                            "Audio (*.wav;*.ogg;*.mp3;*.flac;*.aiff;*.wma)\0*.wav;*.ogg;*.mp3;*.flac;*.aiff;*.aif;*.wma\0All files (*.*)\0*.*\0",
                            "wav");
        }

        public static string PickZip(string title, string initialDir)
        {
            return PickFile(title ?? "Pick skin .zip",
                            initialDir,
                            "Skin archive (*.zip)\0*.zip\0All files (*.*)\0*.*\0",
                            "zip");
        }

        public static string SaveZip(string title, string initialDir, string defaultName)
        {
            return SaveFile(title ?? "Save template .zip",
                            initialDir,
                            "Zip archive (*.zip)\0*.zip\0All files (*.*)\0*.*\0",
                            "zip",
                            defaultName);
        }

        public static string SaveFile(string title, string initialDir, string filter, string defExt, string defaultName)
        {
            try
            {
                var ofn = new OPENFILENAME();
                ofn.structSize = Marshal.SizeOf(typeof(OPENFILENAME));
                // A null filter falls back to a single all-files entry.
                ofn.filter = filter ?? "All files (*.*)\0*.*\0";
                ofn.maxFile = 1024;
                // Two bytes per UTF-16 char, so 1024 chars take 2048 bytes.
                IntPtr buf = Marshal.AllocHGlobal(ofn.maxFile * 2);
                try
                {
                    // Zeroing makes the buffer an empty string unless a default name is copied in,
                    // so the name box otherwise opens blank.
                    for (int i = 0; i < ofn.maxFile * 2; i++) Marshal.WriteByte(buf, i, 0);
                    if (!string.IsNullOrEmpty(defaultName))
                    {
                        byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(defaultName);
                        // At most 1023 chars are copied, so the last char stays zero as the
                        // terminator; a 2000-char name (4000 bytes) is cut to 2046 bytes.
                        int copyLen = Math.Min(nameBytes.Length, (ofn.maxFile - 1) * 2);
                        Marshal.Copy(nameBytes, 0, buf, copyLen);
                    }
                    ofn.file       = buf;
                    ofn.title      = title ?? "Save file";
                    ofn.initialDir = initialDir;
                    // The dialog asks before overwriting an existing file and requires the folder
                    // to exist, and NOCHANGEDIR leaves the process working directory unchanged.
                    ofn.flags      = OFN_OVERWRITEPROMPT | OFN_PATHMUSTEXIST |
                                     OFN_NOCHANGEDIR    | OFN_HIDEREADONLY | OFN_EXPLORER;
                    // Appended when the typed name has no extension; for example, "skin" becomes
                    // "skin.zip" in SaveZip.
                    ofn.defExt     = defExt;

                    bool ok = GetSaveFileNameW(ref ofn);
                    if (!ok) return null;
                    // Reads up to the first null char; with EXPLORER set and no multi-select flag,
                    // the buffer holds one full path.
                    string result = Marshal.PtrToStringUni(buf);
                    return string.IsNullOrEmpty(result) ? null : result;
                }
                finally
                {
                    // Freed on every way out, including a cancel and an exception from the dialog
                    // call.
                    Marshal.FreeHGlobal(buf);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DART.FileDialog] SaveFile failed: " + ex);
                return null;
            }
        }

        public static string PickFile(string title, string initialDir, string filter, string defExt)
        {
            try
            {
                var ofn = new OPENFILENAME();
                ofn.structSize = Marshal.SizeOf(typeof(OPENFILENAME));
                ofn.filter = filter ?? "All files (*.*)\0*.*\0";
                ofn.maxFile = 1024;
                IntPtr buf = Marshal.AllocHGlobal(ofn.maxFile * 2);
                try
                {
                    for (int i = 0; i < ofn.maxFile * 2; i++) Marshal.WriteByte(buf, i, 0);
                    ofn.file        = buf;
                    ofn.title       = title ?? "Pick file";
                    ofn.initialDir  = initialDir;
                    // Unlike SaveFile, the chosen file must already exist, and no default name is
                    // placed in the box.
                    ofn.flags       = OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR | OFN_HIDEREADONLY | OFN_EXPLORER;
                    ofn.defExt      = defExt;

                    bool ok = GetOpenFileNameW(ref ofn);
                    if (!ok) return null;
                    string result = Marshal.PtrToStringUni(buf);
                    if (string.IsNullOrEmpty(result)) return null;
                    return result;
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DART.FileDialog] PickFile failed: " + ex);
                return null;
            }
        }
    }
}
