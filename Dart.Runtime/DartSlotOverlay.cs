/*
 * A single component draws a centred bar at the top of the screen. It lists savestate slots and,
 * when the current map has stored files, their names, colour-coded as active, filled, empty or
 * read-only. Outside DartOverlayLayout edit mode it draws only when enabled, when the keybind
 * panel is closed, when no challenge attempt is running, and when a stage is loaded outside a
 * Photon room. Each OnGUI pass samples state from DartSavestateSlots and DartSavestateStorage,
 * compares it with the cached _last* fields, and rebuilds the rich-text label only on a change.
 * The enabled flag is static and persisted through DartSettings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Small HUD badge showing active savestate slot + which slots hold content.
    /// Shown while enabled (see Toggle); the setting is persisted.
    /// </summary>
    internal sealed class DartSlotOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; any later duplicate component destroys itself.
        /// </summary>
        public static DartSlotOverlay Instance { get; private set; }
        /// <summary>
        /// Static so that Toggle works without an instance.
        /// </summary>
        public static bool Enabled { get; private set; } = true;

        const string K_Enabled = "DART_HUD_ShowSlot";

        GUIStyle _sty;
        Texture2D _bg;
        /// <summary>
        /// Inputs from the last label build; OnGUI compares fresh samples against these to decide
        /// whether to rebuild _label.
        /// </summary>
        int _lastActive = -1;
        int _lastUnlocked = -1;
        long _lastHasMask = -1;
        int _lastFileIdx = -2;
        int _lastFileCount = -1;
        string _lastFileNamesKey = "";
        string _label = "";
        bool _inPractice;
        /// <summary>
        /// Next unscaled time at which _inPractice is recomputed.
        /// </summary>
        float _practiceCheckAt;
        bool _lastInFile;

        public static void Toggle()
        {
            Enabled = !Enabled;
            // If persisting fails, the in-memory toggle still applies for this session.
            try { DartSettings.SetBool(K_Enabled, Enabled); } catch { }
            Debug.Log($"[DartSlotOverlay] Enabled={Enabled}");
        }

        void Awake()
        {
            // Destroy(this) removes only this component, not its GameObject.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            try
            {
                // The DartPrefs value (1 means on) is passed as the fallback, and the result is
                // written back to DartSettings.
                Enabled = DartSettings.GetBool(K_Enabled,
                    DartPrefs.GetInt(K_Enabled, 1) == 1); // default ON
                DartSettings.SetBool(K_Enabled, Enabled);
            }
            catch { }
        }

        void OnGUI()
        {
            // Edit mode bypasses these gates so the badge can be positioned even when it would
            // otherwise be hidden.
            if (!Enabled && !DartOverlayLayout.EditMode) return;
            if (KeybindPanel.IsOpen && !DartOverlayLayout.EditMode) return;

            // Practice only: hide during challenge attempts, without a stage, and online.
            if (!DartOverlayLayout.EditMode)
            {
                try
                {
                    var run = DartChallengeRun.Instance;
                    if (run != null && run.Mode == DartChallengeRun.ModeKind.Attempting)
                        return;
                }
                catch { /* ignore */ }

                float now = Time.unscaledTime;
                // Unscaled time keeps this 0.5 s throttle independent of Time.timeScale, for
                // example while slow motion is active.
                if (now >= _practiceCheckAt)
                {
                    _practiceCheckAt = now + 0.5f;
                    try
                    {
                        _inPractice = DartBridge.IsStageLoaded() && !DartBridge.IsInPhotonRoom();
                    }
                    catch { _inPractice = false; }
                }
                if (!_inPractice) return;
            }

            var e = Event.current;
            if (e == null) return;
            EnsureStyles();

            int active = DartSavestateSlots.ActiveSlot;
            int unlocked = DartSavestateSlots.UnlockedCount;

            // Bitmask: bit i set if slot i has content for current map.
            long hasMask = 0;
            // 1L makes the shift 64-bit, so bit positions above 31 do not wrap as they would with
            // an int.
            for (int i = 0; i < unlocked; i++)
                if (DartSavestateSlots.HasState(i)) hasMask |= (1L << i);

            bool inFile = DartSavestateSlots.InFileMode;
            int fileIdx = DartSavestateSlots.ActiveFileIndex;
            string mapKey = DartSavestateSlots.CurrentMapKey ?? "";
            int fileCount = DartSavestateSlots.CurrentMapFileCount;
            IList<DartSavestateStorage.Entry> fileEntries = null;
            // The count is replaced by the length of the list actually fetched, so the width and
            // the label agree; a failed fetch makes it 0.
            if (fileCount > 0 && !string.IsNullOrEmpty(mapKey))
            {
                try { fileEntries = DartSavestateStorage.GetForMap(mapKey); } catch { }
                if (fileEntries == null || fileEntries.Count != fileCount)
                    fileCount = fileEntries == null ? 0 : fileEntries.Count;
            }
            // Cache name signature for change detection, not the underlying list (entries may mutate in place).
            string fileNamesKey = fileEntries == null ? "" : BuildFileNamesKey(fileEntries);

            // Any differing input triggers a rebuild; otherwise the cached _label from an earlier
            // pass is drawn.
            if (active != _lastActive || unlocked != _lastUnlocked || hasMask != _lastHasMask ||
                inFile != _lastInFile || fileIdx != _lastFileIdx ||
                fileCount != _lastFileCount || fileNamesKey != _lastFileNamesKey)
            {
                _lastActive = active;
                _lastUnlocked = unlocked;
                _lastHasMask = hasMask;
                _lastInFile = inFile;
                _lastFileIdx = fileIdx;
                _lastFileCount = fileCount;
                _lastFileNamesKey = fileNamesKey;
                _label = Build(active, unlocked, hasMask, inFile, fileIdx, fileEntries);
            }

            // Constant height; width grows with slot row + optional named-file row.
            float w = Mathf.Clamp(
                140f + unlocked * 56f + fileCount * 110f,
                200f, 920f);
            // Example: 4 slots and 2 files give 140 + 224 + 220 = 584, inside the 200..920 clamp,
            // and x centres that width on screen.
            float x = (Screen.width - w) * 0.5f;
            float y = 8f;
            var rect = new Rect(x, y, w, 30f);
            var drect = DartOverlayLayout.BeginOverlay("slot", rect, "Slot");
            // For non-repaint events the method returns after BeginOverlay, so the background,
            // label and EndOverlay run only during Repaint.
            if (e.type != EventType.Repaint) return;

            DartOverlayStyle.DrawBg(drect);
            DartOverlayStyle.Label(drect, _label, _sty);
            DartOverlayLayout.EndOverlay();
        }

        /// <summary>
        /// Slot tags read [1]..[n]. A slot is highlighted only when not in file mode, and a file
        /// only when in file mode, so at most one item is highlighted. A file with a null or empty
        /// name is shown as (unnamed).
        /// </summary>
        static string Build(int active, int unlocked, long hasMask, bool inFile,
                            int fileIdx, IList<DartSavestateStorage.Entry> fileEntries)
        {
            var sb = new System.Text.StringBuilder(160);
            sb.Append("SLOT   ");
            for (int i = 0; i < unlocked; i++)
            {
                if (i > 0) sb.Append(' ');
                bool isActive = !inFile && active == i;
                bool hasContent = (hasMask & (1L << i)) != 0;
                string tag = "[" + (i + 1) + "]";
                if (isActive)
                    sb.Append("<color=#FFE680><b>").Append(tag).Append("</b></color>");
                else if (hasContent)
                    sb.Append("<color=#E0E0E0>").Append(tag).Append("</color>");
                else
                    sb.Append("<color=#707070>").Append(tag).Append("</color>");
            }

            int fileCount = fileEntries == null ? 0 : fileEntries.Count;
            if (fileCount > 0)
            {
                sb.Append("  <color=#606060>|</color>  ");
                for (int i = 0; i < fileCount; i++)
                {
                    if (i > 0) sb.Append(' ');
                    var f = fileEntries[i];
                    string name = (f == null || string.IsNullOrEmpty(f.Name)) ? "(unnamed)" : f.Name;
                    bool isActive = inFile && fileIdx == i;
                    bool ro = DartSavestateStorage.IsReadOnly(name);
                    // Plain name; rich-text colors applied as wrapping tags below.
                    string disp = name;
                    if (isActive)
                        sb.Append("<color=#FFE680><b>").Append(disp).Append("</b></color>");
                    else if (ro)
                        sb.Append("<color=#7FD0FF>").Append(disp).Append("</color>");
                    else
                        sb.Append("<color=#D0D0D0>").Append(disp).Append("</color>");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Count prefix plus names joined by '|', so entries "a" and "b" give 2|a|b; this catches
        /// renames that an unchanged count would miss.
        /// </summary>
        static string BuildFileNamesKey(IList<DartSavestateStorage.Entry> list)
        {
            if (list == null || list.Count == 0) return "";
            var sb = new System.Text.StringBuilder(list.Count * 12);
            sb.Append(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                sb.Append('|');
                sb.Append(list[i] == null ? "" : list[i].Name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Both resources are created lazily on the first draw and then reused.
        /// </summary>
        void EnsureStyles()
        {
            if (_bg == null)
            {
                // A 1x1 semi-transparent black texture; HideAndDontSave keeps it out of the scene
                // and out of asset unloading.
                _bg = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.55f));
                _bg.Apply();
                _bg.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_sty == null)
            {
                _sty = new GUIStyle(GUI.skin != null ? GUI.skin.label : null);
                _sty.alignment = TextAnchor.MiddleCenter;
                _sty.fontSize = 16;
                TrySetField(_sty, "m_FontStyle", 1); // bold
                TrySetField(_sty, "m_RichText", true);
                _sty.normal.textColor = Color.white;
            }
        }

        /// <summary>
        /// Looks up a non-public instance field of GUIStyle by name. A missing field or any
        /// exception is ignored, leaving the style's default.
        /// </summary>
        static void TrySetField(GUIStyle s, string name, object value)
        {
            try
            {
                var fi = typeof(GUIStyle).GetField(name,
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (fi != null) fi.SetValue(s, value);
            }
            catch { }
        }
    }
}
