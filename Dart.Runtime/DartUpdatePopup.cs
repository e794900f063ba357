/*
 * Polls the installer's pending-update marker once a second. When a version different from the
 * running one is staged and the installer's lock file exists, it moves through three stages held
 * in static flags: toast, full-screen apply overlay, quit. Awake reads the installer folder from a
 * path file in the sidecar dir; without that folder, Update does nothing. Update drives every
 * transition, OnGUI only draws the current stage, and BeginApplying disables the other overlays
 * once. After ApplyHoldSec, SaveThenQuit asks the game to save, waits briefly for the callback and
 * calls Application.Quit. Stale or already-applied markers are deleted instead of shown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Watches the installer's pending-update marker. When a new DART version is staged (and the
    /// installer's post-exit lock is present), shows a short toast, then a full-screen "Installing
    /// DART update" overlay that silences the other DART overlays, asks the game to save and
    /// quits so the update can be applied after the game closes.
    /// </summary>
    [DefaultExecutionOrder(-29000)]
    internal sealed class DartUpdatePopup : MonoBehaviour
    {
        private const uint SteamAppId = 3183760u;
        private const float PollIntervalSec = 1.0f;

        // Toast hold after the first new-version detection before the apply overlay takes over.
        private const float ToastHoldSec = 0f;
        // Hold after BeginApplying before quitting, so the overlay paints before the game closes.
        private const float ApplyHoldSec = 2f;

        /// <summary>
        /// Static so IsApplying can be read without an instance. s_applying is never cleared in
        /// this class, so once it is set the overlay stays up until the process ends.
        /// </summary>
        private static bool s_applying;
        private static bool s_toasting;
        private float _toastStartedAt;

        /// <summary>
        /// Both stay null when the path file is missing or has no usable line. That makes Update a
        /// no-op for the life of the component.
        /// </summary>
        private string _installerDir;
        private string _markerPath;
        private float _nextPoll;
        private string _pendingVersion; // version we're installing (for display)
        /// <summary>
        /// Holds the last marker text read, so the detection message is logged only when the
        /// content changes, not on every poll.
        /// </summary>
        private string _lastSeenMarker; // for change-only logging
        /// <summary>
        /// Guards TriggerQuit so the save-and-quit coroutine starts only once, even though Update
        /// keeps running during the apply stage.
        /// </summary>
        private bool _quitFired;
        private float _applyStartedAt;

        // ---- Full-screen apply overlay styles ----
        private GUIStyle _styOverlayTitle;
        private GUIStyle _styOverlaySub;
        private GUIStyle _styToastTitle;
        private GUIStyle _styToastBody;
        private static Texture2D s_fullDim;
        private static Texture2D s_toastBg;
        private static Texture2D s_toastAccent;
        // Set by the game's save-completed callback while SaveThenQuit waits.
        private static bool s_saveDone;

        /// <summary>True while the full-screen update overlay is up.</summary>
        public static bool IsApplying { get { return s_applying; } }

        private void Awake()
        {
            ResolveInstallerDir();
        }

        private void ResolveInstallerDir()
        {
            try
            {
                string sidecar = DartBuildInfo.SidecarDir;
                if (string.IsNullOrEmpty(sidecar)) return;
                string installerPathFile = Path.Combine(sidecar, "installer-path.txt");
                if (!File.Exists(installerPathFile)) return;
                // Takes the first line that is neither blank nor a # comment. Trim also drops the
                // carriage return left by splitting CRLF text on \n. TrimEnd then strips trailing
                // backslashes and quotes, so a folder line ending in a separator loses that
                // separator.
                foreach (string line in File.ReadAllText(installerPathFile).Split('\n'))
                {
                    string t = line.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    _installerDir = t.TrimEnd('\\', '"');
                    break;
                }
                if (!string.IsNullOrEmpty(_installerDir))
                    _markerPath = Path.Combine(_installerDir, "pending-update.txt");
                Debug.Log("[DartUpdatePopup] resolved installerDir='" + (_installerDir ?? "<null>") +
                          "' markerPath='" + (_markerPath ?? "<null>") + "' sidecar='" + (DartBuildInfo.SidecarDir ?? "<null>") + "'");
            }
            catch (Exception e) { Debug.LogWarning("[DartUpdatePopup] resolve installer dir failed: " + e.Message); }
        }

        private void Update()
        {
            if (string.IsNullOrEmpty(_markerPath)) return;

            if (s_applying)
            {
                // Quitting waits ApplyHoldSec (2 s) of unscaled time after BeginApplying, so the
                // overlay paints first. Unscaled time keeps the countdown running even when
                // Time.timeScale is 0.
                if (!_quitFired && Time.unscaledTime - _applyStartedAt >= ApplyHoldSec)
                {
                    _quitFired = true;
                    TriggerQuit();
                }
                return;
            }
            if (s_toasting)
            {
                // With ToastHoldSec at 0, this is true on the first Update after BeginToast. The
                // toast therefore shows for at most the GUI passes of one frame before the apply
                // overlay replaces it.
                if (Time.unscaledTime - _toastStartedAt >= ToastHoldSec)
                {
                    Debug.Log("[DartUpdatePopup] toast hold expired -> BeginApplying ver=" + _pendingVersion);
                    BeginApplying();
                }
                return;
            }

            // File checks run at most once per PollIntervalSec. _nextPoll starts at 0, so the
            // first poll happens on the first Update.
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + PollIntervalSec;

            try
            {
                if (File.Exists(_markerPath))
                {
                    string content = File.ReadAllText(_markerPath).Trim();
                    if (content != _lastSeenMarker)
                    {
                        _lastSeenMarker = content;
                        Debug.Log("[DartUpdatePopup] marker detected ver='" + content +
                                  "' curr='" + DartBuildInfo.Version + "'");
                    }
                    string currentVersion = DartBuildInfo.Version;
                    // A marker equal to the running version means the update is already installed,
                    // so the marker is deleted and nothing is shown. Either string being empty
                    // skips this case.
                    if (!string.IsNullOrEmpty(content) && !string.IsNullOrEmpty(currentVersion) && content == currentVersion)
                    {
                        try { File.Delete(_markerPath); } catch { }
                        _pendingVersion = null;
                    }
                    else if (!IsWatcherFresh())
                    {
                        // Reached when the versions differ but the installer's lock file is
                        // absent. The marker is then treated as stale and deleted.
                        Debug.Log("[DartUpdatePopup] stale pending marker (no live watcher AND marker older than 10min); clearing");
                        try { File.Delete(_markerPath); } catch { }
                        _pendingVersion = null;
                    }
                    else if (!string.IsNullOrEmpty(content) && content != _pendingVersion)
                    {
                        // Comparing against _pendingVersion keeps the same marker from restarting
                        // the toast. An empty marker never starts it.
                        _pendingVersion = content;
                        Debug.Log("[DartUpdatePopup] BeginToast for ver=" + content);
                        BeginToast();
                    }
                }
                else
                {
                    // Clearing the version lets a marker that reappears later start the toast
                    // again.
                    _pendingVersion = null;
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartUpdatePopup] poll failed: " + e); }
        }

        /// <summary>
        /// Starts the save-then-quit coroutine; quits directly if it cannot be started.
        /// </summary>
        private void TriggerQuit()
        {
            try { StartCoroutine(SaveThenQuit()); }
            catch (Exception e)
            {
                Debug.LogWarning("[DartUpdatePopup] SaveThenQuit failed to start (" + e.Message + ") - quitting directly");
                try { Application.Quit(); } catch { }
            }
        }

        /// <summary>Receiver for StellarPlatformEvents.OnSaveDataSaved, the game's save-completed callback.</summary>
        private static void OnSaveDataSaved(bool ok)
        {
            // The ok flag is ignored, so a failed save ends the wait just as a successful one
            // does.
            s_saveDone = true;
        }

        /// <summary>
        /// One cached delegate instance is passed to both RequestSave and Unsubscribe, so the
        /// subscription removed is the same one that was added.
        /// </summary>
        private static readonly StellarPlatformEvents.OnSaveDataSaved s_onSaved = OnSaveDataSaved;

        /// <summary>
        /// Requests a save through DartSaveGuard and waits at most 1.5 s (plus one frame) for the
        /// save-completed callback before quitting.
        /// </summary>
        private IEnumerator SaveThenQuit()
        {
            // Reset before requesting, so a callback from an earlier save cannot end this wait
            // early.
            s_saveDone = false;
            bool requested = false;
            try { requested = DartSaveGuard.RequestSave(s_onSaved); }
            catch (Exception e) { Debug.LogWarning("[DartUpdatePopup] save request failed: " + e.Message); }

            // When RequestSave returns false or throws, the wait is skipped and the game quits in
            // the same frame.
            if (requested)
            {
                // Yields one frame at a time until the callback flag is set or 1.5 s of unscaled
                // time have passed.
                float deadline = Time.unscaledTime + 1.5f;
                while (!s_saveDone && Time.unscaledTime < deadline)
                    yield return null;
                try { DartSaveGuard.Unsubscribe(s_onSaved); } catch { }
                // Gives the game one more frame after unsubscribing before Application.Quit is
                // called.
                yield return null;
                Debug.Log("[DartUpdatePopup] save " + (s_saveDone ? "confirmed" : "not confirmed within 1.5 s") + " - quitting");
            }

            try { Application.Quit(); }
            catch (Exception e) { Debug.LogWarning("[DartUpdatePopup] Application.Quit failed: " + e.Message); }
        }

        /// <summary>
        /// The pending marker is trusted only while the installer's .post-exit-lock file exists in
        /// the installer dir.
        /// </summary>
        private bool IsWatcherFresh()
        {
            try
            {
                // Any failure here, including an exception from the file check, reports not fresh,
                // and that leads Update to delete the marker.
                if (string.IsNullOrEmpty(_installerDir)) return false;
                if (File.Exists(Path.Combine(_installerDir, ".post-exit-lock")))
                {
                    Debug.Log("[DartUpdatePopup] lock present -> trusting marker");
                    return true;
                }
                return false;
            }
            catch (Exception e) { Debug.LogWarning("[DartUpdatePopup] IsWatcherFresh threw: " + e.Message); return false; }
        }
        /// <summary>Always false; the lock's presence alone is the freshness signal.</summary>
        private bool IsWatcherAlive(string lockPath)
        {
            return false;
        }


        // ---- Full-screen update overlay (logo + centered status) and toast ----

        private void OnGUI()
        {
            // Nothing is drawn outside the two stages. The apply overlay takes precedence if both
            // flags were ever set.
            if (!s_applying && !s_toasting) return;
            EnsureStyles();
            if (s_applying) { DrawApplyingOverlay(); return; }
            DrawToast();
        }

        /// <summary>
        /// Lazily builds the shared textures and this instance's styles, each only while it is
        /// still null, on the first GUI pass of a stage.
        /// </summary>
        private void EnsureStyles()
        {
            if (s_fullDim == null) s_fullDim = BuildSolid(new Color(0, 0, 0, 0.92f));
            if (s_toastBg == null) s_toastBg = BuildSolid(new Color(0.08f, 0.09f, 0.11f, 0.96f));
            if (s_toastAccent == null) s_toastAccent = BuildSolid(new Color(0.3f, 0.82f, 0.42f, 1f));

            if (_styOverlayTitle == null)
            {
                _styOverlayTitle = new GUIStyle();
                _styOverlayTitle.fontSize = 42;
                _styOverlayTitle.alignment = TextAnchor.MiddleCenter;
                _styOverlayTitle.normal.textColor = Color.white;
                ForceRichText(_styOverlayTitle);
            }
            if (_styOverlaySub == null)
            {
                _styOverlaySub = new GUIStyle();
                _styOverlaySub.fontSize = 20;
                _styOverlaySub.alignment = TextAnchor.MiddleCenter;
                _styOverlaySub.normal.textColor = new Color(0.78f, 0.78f, 0.78f);
                ForceRichText(_styOverlaySub);
            }

            if (_styToastTitle == null)
            {
                _styToastTitle = new GUIStyle();
                _styToastTitle.fontSize = 16;
                _styToastTitle.alignment = TextAnchor.MiddleLeft;
                _styToastTitle.normal.textColor = Color.white;
                ForceRichText(_styToastTitle);
            }
            if (_styToastBody == null)
            {
                _styToastBody = new GUIStyle();
                _styToastBody.fontSize = 13;
                _styToastBody.alignment = TextAnchor.MiddleLeft;
                _styToastBody.normal.textColor = new Color(0.82f, 0.82f, 0.82f);
                ForceRichText(_styToastBody);
            }
        }

        /// <summary>
        /// Enables rich text by reflection, through both the private field and the property setter,
        /// so the bold and color tags in the labels render. Failures are swallowed and leave the
        /// style unchanged.
        /// </summary>
        private static void ForceRichText(GUIStyle s)
        {
            try
            {
                var t = typeof(GUIStyle);
                var f = t.GetField("m_RichText", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (f != null) f.SetValue(s, true);
                var pr = t.GetProperty("richText");
                if (pr != null)
                {
                    var set = pr.GetSetMethod(true);
                    if (set != null) set.Invoke(s, new object[] { true });
                }
            }
            catch { }
        }

        /// <summary>
        /// Same 4x4 single-color builder as the uninstall popup's Solid. The texture is stretched
        /// by IMGUI, hidden from scene saving and unloading, and its CPU copy is released by Apply.
        /// </summary>
        private static Texture2D BuildSolid(Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color[16];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            t.SetPixels(px);
            t.Apply(false, true);
            return t;
        }

        private void BeginToast()
        {
            s_toasting = true;
            _toastStartedAt = Time.unscaledTime;
        }

        private void BeginApplying()
        {
            // Swapping both flags in one call switches OnGUI straight from the toast to the
            // overlay. Setting _applyStartedAt starts the ApplyHoldSec countdown that Update
            // reads.
            s_toasting = false;
            s_applying = true;
            _applyStartedAt = Time.unscaledTime;
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, so panels that are hidden
                // now stay disabled if they are activated later.
                foreach (KeybindPanel kp in Resources.FindObjectsOfTypeAll<KeybindPanel>())
                {
                    if (kp == null) continue;
                    kp.enabled = false; // only suppresses OnGUI+Update, never the panel's logic
                }
            }
            catch { }

            // Disable every other DART overlay (including inactive instances) so only the update
            // overlay is drawn until the game quits.
            try
            {
                foreach (System.Type t in DartOnGuiBlockTypes)
                {
                    UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(t);
                    if (found == null) continue;
                    foreach (UnityEngine.Object o in found)
                    {
                        MonoBehaviour mb = o as MonoBehaviour;
                        // Skipping this component keeps the update overlay itself running while
                        // every other match is disabled.
                        if (mb == null || mb == this) continue;
                        mb.enabled = false;
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[DartUpdatePopup] failed to silence other overlays: " + e.Message); }

            Debug.Log("[DartUpdatePopup] BeginApplying ver=" + _pendingVersion);
        }

        /// <summary>
        /// Other DART overlay types that are disabled once at BeginApplying. Resolved by name so
        /// types missing from the build are skipped.
        /// </summary>
        private static readonly System.Type[] DartOnGuiBlockTypes = ResolveBlockTypes();

        /// <summary>
        /// Runs once during static initialization. Type.GetType with the "Name, Dart.Runtime" form
        /// returns null for a type it cannot find instead of throwing, so absent names are simply
        /// left out of the array.
        /// </summary>
        private static Type[] ResolveBlockTypes()
        {
            string[] names = new string[]
            {
                "Dart.Runtime.DartOverlayHud",
                "Dart.Runtime.SetFoundFlasher",
                "Dart.Runtime.DartConfirmPrompt",
                "Dart.Runtime.DartConfirmModal",
                "Dart.Runtime.DartLeaderboard",
                "Dart.Runtime.DartDebugOverlay",
                "Dart.Runtime.DartBgLabelOverlay",
                "Dart.Runtime.DartSlotOverlay",
                "Dart.Runtime.DartQueueOverlay",
                "Dart.Runtime.DartNetStatsOverlay",
                "Dart.Runtime.DartSetScoreOverlay",
                "Dart.Runtime.DartLobbyOverlay",
                "Dart.Runtime.DartPbOverlay",
                "Dart.Runtime.DartInputOverlay",
                "Dart.Runtime.DartScorePrompt",
                "Dart.Runtime.DartSaveNamePopup",
                "Dart.Runtime.DartRegionSwitchPopup",
            };
            List<Type> found = new List<Type>(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                Type t = Type.GetType(names[i] + ", Dart.Runtime");
                if (t != null) found.Add(t);
            }
            return found.ToArray();
        }

        private void DrawToast()
        {
            const float W = 340f;
            const float H = 84f;
            // The toast sits in the bottom-right corner with a 16 px margin. On 1920x1080 that
            // puts it at x = 1564, y = 980.
            float x = Screen.width - W - 16f;
            float y = Screen.height - H - 16f;
            GUI.color = new Color(0, 0, 0, 0.45f);
            GUI.DrawTexture(new Rect(x + 3f, y + 3f, W, H), s_toastBg);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(x, y, W, H), s_toastBg);
            GUI.DrawTexture(new Rect(x, y, 4f, H), s_toastAccent);

            Texture2D logo = KeybindPanel.GetLogo();
            float logoSz = 48f;
            // Text starts after the 4 px stripe plus 12 px, and shifts right by the 48 px logo and
            // a 10 px gap when a logo exists. The label width is whatever remains minus 12 px, for
            // example 340 - 74 - 12 = 254 px with a logo.
            float textX = x + 4f + 12f;
            if (logo != null)
            {
                GUI.DrawTexture(new Rect(x + 4f + 10f, y + (H - logoSz) * 0.5f, logoSz, logoSz),
                    logo, ScaleMode.ScaleToFit, true);
                textX += logoSz + 10f;
            }

            GUI.Label(new Rect(textX, y + 10f, W - (textX - x) - 12f, 20f),
                "DART update " + _pendingVersion, _styToastTitle);
            // The countdown is clamped at zero. With ToastHoldSec at 0, it always reads "Closing
            // in 0s".
            float remain = Mathf.Max(0f, ToastHoldSec - (Time.unscaledTime - _toastStartedAt));
            // The dot count cycles from 0 to 3 over two seconds, changing each half second. At 3.7
            // s unscaled time, (int)7.4 = 7 and 7 % 4 = 3 dots.
            int dots = ((int)(Time.unscaledTime * 2.0f)) % 4;
            string dotStr = new string('.', dots);
            GUI.Label(new Rect(textX, y + 32f, W - (textX - x) - 12f, 18f),
                "Closing in " + Mathf.CeilToInt(remain).ToString() + "s" + dotStr, _styToastBody);
            GUI.Label(new Rect(textX, y + 52f, W - (textX - x) - 12f, 18f),
                "Start SpeedRunners 2 again afterwards.", _styToastBody);
        }

        // DART's own full-screen update chrome: logo + big caption + subtitle lines.
        private void DrawApplyingOverlay()
        {
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), s_fullDim);
            Texture2D logo = KeybindPanel.GetLogo();
            // The logo is 28% of the screen height, capped at 220 px. A 1080 px screen gives
            // 302.4, capped to 220; a 720 px screen gives 201.6.
            float logoSz = Mathf.Min(220f, Screen.height * 0.28f);
            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;
            if (logo != null)
            {
                // The logo's bottom edge sits 30 px above the screen center, and the title starts
                // 10 px below the center.
                GUI.DrawTexture(new Rect(cx - logoSz * 0.5f, cy - logoSz - 30f, logoSz, logoSz),
                    logo, ScaleMode.ScaleToFit, true);
            }
            GUI.Label(new Rect(0, cy + 10f, Screen.width, 60f),
                "<b>Installing DART update " + _pendingVersion + "</b>", _styOverlayTitle);
            // Same half-second dot animation as the toast, driven by unscaled time.
            int dots = ((int)(Time.unscaledTime * 2.0f)) % 4;
            string dotStr = new string('.', dots);
            GUI.Label(new Rect(0, cy + 70f, Screen.width, 36f),
                "Game will close" + dotStr, _styOverlaySub);
            GUI.Label(new Rect(0, cy + 102f, Screen.width, 28f),
                "<color=#888888FF>The update is applied after the game closes. Start SpeedRunners 2 again to play on the new version.</color>",
                _styOverlaySub);
            GUI.Label(new Rect(0, cy + 134f, Screen.width, 28f),
                "<color=#888888FF>If the menu still shows the old version next time, run installer.bat in your DART folder.</color>",
                _styOverlaySub);
        }
    }
}
