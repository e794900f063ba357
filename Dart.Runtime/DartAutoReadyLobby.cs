/*
 * Readies the local player once per lobby visit while the saved switch is on. Update checks every
 * 0.25 s whether a Photon room is joined. While in a room with no stage loaded, it scans for
 * CharacterSelectReadyMenu objects every 0.3 s and selects READY on the first visible one. A flag
 * stops further presses until the player leaves the room or comes back from a stage, and scene
 * events drop the cached menus.
 */
using System;
using Dart.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dart.Runtime
{
    /// <summary>
    /// Auto-ready in the online lobby: while enabled and in a Photon room, press the
    /// first visible READY prompt once per lobby.
    /// </summary>
    internal sealed class DartAutoReadyLobby : MonoBehaviour
    {
        private const string SettingsKey = "qol_auto_ready";
        public static bool Enabled { get; private set; }

        private CharacterSelectReadyMenu[] _readyMenus;
        /// <summary>
        /// Set once a READY press is attempted; cleared on leaving the room, on every frame spent
        /// outside one, or when a stage finishes.
        /// </summary>
        private bool _readiedThisLobby;
        private bool _wasInRoom;
        private bool _wasStageLoaded;
        private float _nextRoomCheck;
        private float _nextMenuScan;

        private void OnEnable()
        {
            try { SceneManager.sceneLoaded += OnSceneLoaded; } catch { }
            try { SceneManager.sceneUnloaded += OnSceneUnloaded; } catch { }
            InvalidateCache();
        }

        private void OnDisable()
        {
            try { SceneManager.sceneLoaded -= OnSceneLoaded; } catch { }
            try { SceneManager.sceneUnloaded -= OnSceneUnloaded; } catch { }
        }
        /// <summary>
        /// Only the shared settings are read here; an exception leaves Enabled at its current
        /// value.
        /// </summary>
        private void Awake() { try { Enabled = DartSettings.GetBool(SettingsKey, false); } catch { } }

        /// <summary>Sets and persists the enabled state.</summary>
        public static void SetEnabled(bool on)
        {
            Enabled = on;
            try { DartSettings.SetBool(SettingsKey, on); } catch { }
            try { DartDebugOverlay.Log("Auto Ready " + (on ? "ON" : "OFF")); } catch { }
        }

        public static void Toggle() { SetEnabled(!Enabled); }

        // A scene change destroys the loaded lobby's menus; drop the cache so the next
        // scan doesn't touch destroyed references.
        private void OnSceneLoaded(Scene s, LoadSceneMode m) { InvalidateCache(); }
        private void OnSceneUnloaded(Scene s) { InvalidateCache(); }
        /// <summary>
        /// Zeroing the next scan time lets the first Update after a scene change scan right away
        /// instead of waiting out the 0.3 s interval.
        /// </summary>
        private void InvalidateCache() { _readyMenus = null; _nextMenuScan = 0f; }

        private void Update()
        {
            if (!Enabled)
            {
                return;
            }

            float now = Time.unscaledTime;

            // Room state is polled a few times a second; leaving a room resets the
            // per-lobby state.
            if (now >= _nextRoomCheck)
            {
                _nextRoomCheck = now + 0.25f;
                bool inRoom = false;
                try { inRoom = DartBridge.IsInPhotonRoom(); } catch { }
                if (_wasInRoom && !inRoom) { _readiedThisLobby = false; _wasStageLoaded = false; }
                _wasInRoom = inRoom;
            }
            // Outside a room the per-lobby state is reset on every frame, and nothing else runs.
            if (!_wasInRoom) { _readiedThisLobby = false; _wasStageLoaded = false; return; }

            if (now < _nextMenuScan) return;
            _nextMenuScan = now + 0.3f;

            bool stageLoaded = false;
            try { stageLoaded = DartBridge.IsStageLoaded(); } catch { }
            // Returning from a stage resets the game's readiness; allow one fresh readiness per lobby.
            if (_wasStageLoaded && !stageLoaded) _readiedThisLobby = false;
            _wasStageLoaded = stageLoaded;
            // While a stage is loaded nothing is scanned, so a match in progress is never touched.
            if (stageLoaded) return;

            if (_readiedThisLobby) return;

            // The scan reruns every 0.3 s until a press happens, so a menu that appears later is
            // still found.
            try { _readyMenus = UnityEngine.Object.FindObjectsOfType<CharacterSelectReadyMenu>(); }
            catch { _readyMenus = null; }
            ReadyFirstVisible();
        }

        private void ReadyFirstVisible()
        {
            CharacterSelectReadyMenu[] menus = _readyMenus;
            if (menus == null) return;

            for (int i = 0; i < menus.Length; i++)
            {
                CharacterSelectReadyMenu menu = menus[i];
                if (menu == null) continue;
                // Only a menu that is active and shows its READY selection.
                if (!menu.isActiveAndEnabled) continue;
                if (menu.ReadySelection == null || !menu.ReadySelection.activeInHierarchy) continue;

                // The lobby counts as readied even if SelectReady throws, so a failing press isn't
                // repeated until the next reset.
                try { menu.SelectReady(); } catch { }
                _readiedThisLobby = true;
                try { DartDebugOverlay.Log("Auto Ready: readied"); } catch { }
                break;
            }
        }
    }
}
