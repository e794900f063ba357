/*
 * Starts the runtime. The patched CheatsManager.Awake calls Initialize, which can run more than
 * once, so the first call keeps the host it builds and later calls return at once. Initialize
 * migrates the data folder and seeds the default settings before any component reads them, then
 * creates one DontDestroyOnLoad GameObject carrying every component that nothing else creates,
 * DartNet first (it is the coroutine host and the bot bridge the others use), and makes the static
 * calls that have no other caller. DartBindFrameEnd, on the same object, counts force-fire
 * requests down once per frame, late, after the patched CheatsManager.Update has read the binds.
 */
using UnityEngine;

namespace Dart.Runtime
{
    public static class RuntimeBootstrap
    {
        /// <summary>
        /// The persistent host; set once the first call has built it.
        /// </summary>
        private static GameObject s_host;

        public static void Initialize()
        {
            if (s_host != null) return;

            // Settings are seeded before the components are added: many of them cache settings
            // in Awake, which runs inside AddComponent.
            DartPaths.EnsureMigrated();
            DartDefaults.SeedOnLaunch();

            var host = new GameObject("DART.Runtime");
            UnityEngine.Object.DontDestroyOnLoad(host);
            s_host = host;

            // Infrastructure. MenuTabInstaller adds KeybindPanel to this object itself.
            host.AddComponent<DartNet>();
            host.AddComponent<DartPadInputTicker>();
            host.AddComponent<DartUiBindPoller>();
            host.AddComponent<MenuTabInstaller>();
            host.AddComponent<DartDebugOverlay>();
            host.AddComponent<DartDesyncWatchdog>();

            // Menu data: DartContextGate switches these on the same object while the panel is open.
            host.AddComponent<DartContextGate>();
            host.AddComponent<DartLeaderboard>();
            host.AddComponent<DartEventLeaderboard>();
            host.AddComponent<DartProfile>();
            host.AddComponent<DartEvents>();
            host.AddComponent<DartCuratedChallenges>();
            host.AddComponent<DartUserChallenges>();
            host.AddComponent<DartChallengeLeaderboard>();

            // Network, lobby and set.
            host.AddComponent<DartPresence>();
            host.AddComponent<DartMeshFetcher>();
            host.AddComponent<DartLobbyBrowser>();
            host.AddComponent<DartLobbyEvents>();
            host.AddComponent<DartRankedDiag>();
            host.AddComponent<DartMatchmakingRegionPin>();
            host.AddComponent<DartRollbackLobby>();
            host.AddComponent<DartRollbackMode>();
            host.AddComponent<DartRollbackCam>();
            host.AddComponent<DartRollbackOverlay>();
            host.AddComponent<DartViewSmoothing>();
            host.AddComponent<DartScoreTracker>();
            host.AddComponent<DartSpectatorMode>();
            host.AddComponent<DartSpectatorReturnFix>();

            // Popups that do not host themselves.
            host.AddComponent<DartUpdatePopup>();
            host.AddComponent<DartUninstallPopup>();
            host.AddComponent<DartDiscordLinkPopup>();
            host.AddComponent<DartRegionSwitchPopup>();
            host.AddComponent<DartPendingLobbyPopup>();

            // Overlays.
            host.AddComponent<DartOverlayHud>();
            host.AddComponent<DartInputOverlay>();
            host.AddComponent<DartSpeedoOverlay>();
            host.AddComponent<DartSlotOverlay>();
            host.AddComponent<DartQueueOverlay>();
            host.AddComponent<DartNetStatsOverlay>();
            host.AddComponent<DartSetScoreOverlay>();
            host.AddComponent<DartLobbyOverlay>();
            host.AddComponent<DartPbTracker>();
            host.AddComponent<DartPbOverlay>();
            host.AddComponent<DartSuperBoostOverlay>();

            // Practice and challenges.
            host.AddComponent<DartStats>();
            host.AddComponent<DartSlowMo>();
            host.AddComponent<DartMapLoader>();
            host.AddComponent<DartChallengeRun>();
            host.AddComponent<DartChallengeOverlayPainter>();
            host.AddComponent<DartCameraZoom>();

            // Quality of life and visuals.
            host.AddComponent<DartAutoReady>();
            host.AddComponent<DartAutoReadyLobby>();
            host.AddComponent<DartChatPlus>();
            host.AddComponent<DartCustomChat>();
            host.AddComponent<DartCustomTiles>();
            host.AddComponent<DartCustomCharacter>();
            host.AddComponent<DartUserSkin>();
            host.AddComponent<DartOutlineTuner>();
            host.AddComponent<DartSuddenDeath>();
            host.AddComponent<DartExplosions>();
            host.AddComponent<DartCameraShake>();
            host.AddComponent<DartBurstVfxKiller>();
            host.AddComponent<DartGrappleApplier>();
            host.AddComponent<DartSoundScope>();
            host.AddComponent<DartObjectPicker>();

            host.AddComponent<DartBindFrameEnd>();

            // Static work nothing else starts.
            DartOptimizations.Init();
            DartSaveGuard.Install(host);
            DartLogGrab.KickOnce();
            Debug.Log("[RuntimeBootstrap] DART " + DartBuildInfo.Version + " (" + DartBuildInfo.ChannelLabel + ") started");
        }
    }

    // Counts force-fire requests down once per frame. LateUpdate at the latest order runs after
    // every Update, so the patched CheatsManager.Update has read the binds of this frame.
    [DefaultExecutionOrder(32000)]
    internal sealed class DartBindFrameEnd : MonoBehaviour
    {
        void LateUpdate()
        {
            DartKeyBinds.ClearForceFireFlags();
        }
    }
}
