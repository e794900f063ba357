/*
 * Drives the game's online lobby layer from outside, mostly through reflection and partly through
 * typed calls. It binds game types and members by name on first use, then creates rooms (the
 * coordinator's StartLobbyCreationProcess first, a direct MatchmakingSystem.CreateLobby as
 * fallback), joins rooms with bounded retries and a single fallback without the platform lobby,
 * leaves rooms, and switches, persists and reconnects the server region. Results arrive later
 * through proxies hooked onto the game's static event fields, and these share static state: the
 * pending room name, the create/join flag and the Photon-join latch. FireRoomResult is the single
 * place that clears this state and reports JOINED, ROOM_CREATED or a failure through
 * DartNet.Notify. Coroutines started on DartNet.Instance sequence the auto create/join flow, join
 * retries and repeated menu hand-offs, and EnsureResolved must succeed before GetOnlineSystem can
 * work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dart.Runtime
{
    /// <summary>
    /// Helpers that drive the game's online lobby internals via reflection.
    ///
    /// Resolves:
    ///   StellarManager.OnlineSystem                    (StellarOnlineSystem)
    ///     .MatchmakingSystem                            (the game's matchmaking helper)
    ///       .CreateLobby (7 params)                     (direct create fallback)
    ///       .JoinLobbyWithPhotonRoomID(RoomID, Region,
    ///                    PlatformLobby)
    ///       .LeaveLobby()
    ///     .IsConnected / .IsInPhotonRoom                (read-only gates)
    ///     .ConnectOnline
    /// and StellarEvents.JoinedPhotonRoom (static event field).
    ///
    /// Each accessor is resolved lazily on first call. Failures are logged
    /// and reported through return values — the bridge never throws across
    /// the boundary.
    /// </summary>
    internal static class DartBridge
    {
        // -----------------------------------------------------------------
        // Scene-change-driven cache for the FindObjectOfType lookup of the
        // stage loader. Pollers call IsStageLoaded() /
        // GetCachedStageLayoutLoader() every frame while a scene loads, and
        // FindObjectOfType scans every GameObject on each call.
        //
        // By subscribing to SceneManager.sceneLoaded / sceneUnloaded we
        // bump a scene epoch counter and null-out the cached loader. The
        // next IsStageLoaded() call then re-runs FindObjectOfType exactly
        // once per scene transition; afterwards results are served from
        // the cached MonoBehaviour reference + a one-int epoch compare.
        // -----------------------------------------------------------------
        private static StellarStageLayoutLoader s_cachedLoader;
        /// <summary>
        /// False until the first lookup and after every scene event. It separates "not looked up
        /// yet" from "looked up and found nothing", because s_cachedLoader is null in both cases.
        /// </summary>
        private static bool s_loaderCacheValid;
        private static bool s_sceneHooksWired;
        private static int s_sceneEpoch;
        /// <summary>
        /// Epoch at which s_cachedLoader was last resolved. A cached answer is served only when
        /// this equals s_sceneEpoch and s_loaderCacheValid is set, so any scene event between two
        /// calls forces exactly one fresh FindObjectOfType. The starting value of -1 never equals
        /// the counter, which starts at 0 and only grows.
        /// </summary>
        private static int s_lastResolvedEpoch = -1;

        /// <summary>
        /// Subscribes the two SceneManager handlers at most once. The lambdas are never removed, so
        /// this flag is what keeps repeated calls from stacking duplicates. It is set only after
        /// both subscriptions return, so if SceneManager throws, the flag stays false and lookups
        /// keep working without the cache shortcut being invalidated by events.
        /// </summary>
        private static void WireSceneHooksIfNeeded()
        {
            if (s_sceneHooksWired) return;
            try
            {
                // Each scene load or unload bumps the epoch and drops the cached loader, so the
                // next IsStageLoaded or GetCachedStageLayoutLoader call pays for one new search
                // and later polls in the same scene do not.
                SceneManager.sceneLoaded += (_, __) => { s_sceneEpoch++; s_loaderCacheValid = false; s_cachedLoader = null; };
                SceneManager.sceneUnloaded += (_) => { s_sceneEpoch++; s_loaderCacheValid = false; s_cachedLoader = null; };
                s_sceneHooksWired = true;
            }
            catch { /* SceneManager unavailable — fall back to per-call FindObjectOfType */ }
        }

        /// <summary>
        /// True when the current scene holds a StellarStageLayoutLoader. It shares its cache with
        /// GetCachedStageLayoutLoader, so a poll through either one primes the other. Any exception
        /// yields false.
        /// </summary>
        public static bool IsStageLoaded()
        {
            try
            {
                WireSceneHooksIfNeeded();
                if (s_loaderCacheValid && s_lastResolvedEpoch == s_sceneEpoch)
                {
                    // Unity's overloaded != treats a destroyed object as null, while "is null"
                    // tests the plain reference. Together the two checks split three cases: a live
                    // loader returns true, a lookup that found nothing returns false, and a
                    // reference to a loader destroyed without a scene event falls through to a
                    // fresh search.
                    if (s_cachedLoader != null) return true; // resolved to an object
                    if (s_cachedLoader is null) return false; // resolved to nothing this scene
                    // s_cachedLoader is UnityEngine.Object null-sentinel: that
                    // means the previously-cached scene loader got destroyed
                    // but no scene event fired. Re-resolve once.
                    s_loaderCacheValid = false;
                }
                // Runs only on first use, after a scene event, or after the destroyed-object case.
                // The result is stored with the current epoch even when it is null, so repeated
                // polls within one scene skip the search.
                var found = UnityEngine.Object.FindObjectOfType<StellarStageLayoutLoader>();
                s_cachedLoader = found;
                s_loaderCacheValid = true;
                s_lastResolvedEpoch = s_sceneEpoch;
                return found != null;
            }
            catch { return false; }
        }

        /// <summary>Returns the StellarStageLayoutLoader for the current
        /// scene, cached per-scene; null when the current scene has no
        /// stage loader.</summary>
        public static StellarStageLayoutLoader GetCachedStageLayoutLoader()
        {
            try
            {
                WireSceneHooksIfNeeded();
                if (s_loaderCacheValid && s_lastResolvedEpoch == s_sceneEpoch)
                {
                    // Same three-way test as IsStageLoaded. A live loader is returned, a resolved
                    // "nothing" returns null without searching, and a destroyed loader triggers
                    // one re-resolve.
                    if (s_cachedLoader != null) return s_cachedLoader;
                    if (s_cachedLoader is null) return null;
                    s_loaderCacheValid = false; // null-sentinel → re-resolve
                }
                var found = UnityEngine.Object.FindObjectOfType<StellarStageLayoutLoader>();
                s_cachedLoader = found;
                s_loaderCacheValid = true;
                s_lastResolvedEpoch = s_sceneEpoch;
                return found;
            }
            catch { return null; }
        }

        // Cached after first resolution.
        private static bool s_resolved;
        /// <summary>
        /// Outcome of the single EnsureResolved pass, returned unchanged on every later call. It is
        /// true when at least one of CreateLobby or JoinLobbyWithPhotonRoomID was bound.
        /// </summary>
        private static bool s_resolveOk;
        private static Type s_stellarManagerType;
        private static FieldInfo s_smInstanceField;
        private static FieldInfo s_smOnlineSystemField;

        private static FieldInfo s_osMatchmakingField;
        /// <summary>
        /// TryCreateRoom's fallback invokes this with seven arguments in a fixed order. The fifth
        /// argument is built from the parameter type declared here at call time.
        /// </summary>
        private static MethodInfo s_createLobby;  // 7 params
        private static MethodInfo s_joinLobby;    // JoinLobbyWithPhotonRoomID
        private static PropertyInfo s_osIsConnected;
        private static PropertyInfo s_osIsInPhotonRoom;
        private static MethodInfo s_osConnectOnline;
        private static MethodInfo s_mmLeaveLobby; // 0 params, on MatchmakingSystem
        private static Type s_eventsType;
        /// <summary>
        /// The event is handled through its backing field rather than add/remove accessors: the
        /// current delegate is read, combined or removed, and written back.
        /// SubscribeOneShotJoinedEvent adds s_pendingHandler, and TryLeaveRoom, ClearPendingJoin
        /// and FireRoomResult remove it.
        /// </summary>
        private static FieldInfo s_evJoined;       // static event field JoinedPhotonRoom
        private static Type s_evJoinedDelegateType;
        // Diagnostic events: hooked once at resolve time so every
        // intermediate state of create/join/connect shows up in the trace.
        private static FieldInfo s_evLobbyCreate;
        /// <summary>
        /// Each of these is hooked once by InstallDiagnosticEvents to a proxy with a matching
        /// signature. The LobbyCreationResult and LobbyJoinResult proxies also decide create and
        /// join outcomes, so these hooks carry more than trace output.
        /// </summary>
        private static FieldInfo s_evLobbyJoin;
        private static FieldInfo s_evConnected;
        private static FieldInfo s_evConnectOn;
        private static FieldInfo s_evOnlineDisc;

        /// <summary>
        /// StellarOnlineSystem.CurrentOnlineRegion. GetCurrentRegion reads it, and the region
        /// setters write it only when CanWrite is true.
        /// </summary>
        private static PropertyInfo s_osCurrentRegion;

        // ---- Preferred create path: coordinator + GameManager ----
        // OnlineCoordinator.StartLobbyCreationProcess is tried first; the
        // direct 7-arg MatchmakingSystem.CreateLobby is the fallback.
        //
        // Signature:
        //   StartLobbyCreationProcess(
        //        OnlineLobbyType lobbyType,
        //        bool             publicLobby,
        //        bool             setCustomRoomProperties,
        //        int              maxPlayers,
        //        MatchRules       matchRules,
        //        CreateLobbyMessage message)
        private static MethodInfo s_coordinatorStartLobbyCreation;
        private static PropertyInfo s_coordinatorCurrentRulesetName;
        /// <summary>
        /// Instance delegate field on the coordinator. Its delegate type decides, in
        /// SubscribeCreatingLobbyFinish, whether the one-parameter or two-parameter proxy is bound.
        /// </summary>
        private static FieldInfo s_coordinatorCreatingFinish;
        private static Type s_coordinatorCreatingFinishDelegateType;
        private static MethodInfo s_osGetCurrentRoomID;
        private static PropertyInfo s_osRoomData;        // OnlineSystem.RoomData — room object
        private static PropertyInfo s_photonRoomName;    // Room.Name string
        private static Type s_onlineLobbyTypeType;
        /// <summary>
        /// Parsed by name once in ResolveCoordinatorPath ("Default" here, "None" for the message
        /// below) and passed boxed to StartLobbyCreationProcess.
        /// </summary>
        private static object s_onlineLobbyTypeDefault;
        private static Type s_createLobbyMessageType;
        private static object s_createLobbyMessageNone;
        private static Type s_matchRulesType;
        // GameManager.Instance chain
        private static FieldInfo s_gmInstanceField;        // GameManager.Instance (static)
        private static FieldInfo s_gmOnlineManagerField;   // GameManager.OnlineManager
        private static FieldInfo s_gmDataManagerField;     // GameManager.DataManager
        private static FieldInfo s_gmUIManagerField;       // GameManager.UIManager
        private static FieldInfo s_omCoordinatorField;     // OnlineManager.Coordinator
        // For MatchRules construction: DataManager.StellarSystem.MatchData.MatchRules
        private static PropertyInfo s_dataMgrStellarSystemProp; // DataManager.StellarSystem
        private static FieldInfo s_stellarDataSystemMatchData; // StellarDataSystem.MatchData
        private static FieldInfo s_matchDataMatchRulesField;   // MatchData.MatchRules
        private static FieldInfo s_matchRulesGameModeField;    // MatchRules.GameMode
        private static Type s_createLobbyMenuWorldType;
        private static FieldInfo s_clmwGameModesField;         // GameModes array
        private static FieldInfo s_lobbyGameModeDataGameModeIDField; // GameModes element .GameModeID
        // UIManager / MainMenu reflection — used to push the game's
        // MainMenu state machine forward after a join completes.
        private static PropertyInfo s_uiMgrMainMenuProp;       // UIManager.MainMenu
        private static MethodInfo s_mainMenuChangeScreen;      // MainMenu.ChangeScreen(string, string, bool)
        private static FieldInfo s_mainMenuOnlineConnectUI;    // MainMenu.OnlineConnectUI
        private static MethodInfo s_onlineConnectUIHide;       // OnlineConnectUI.HideConnectingUI()
        private static FieldInfo s_mainMenuFooter;             // MainMenu.Footer
        private static MethodInfo s_screenFooterSetBackAction;  // ScreenFooter.SetBackAction()
        private static FieldInfo s_mainMenuHeader;             // MainMenu.Header
        private static FieldInfo s_mainMenuLeaningHeader;      // MainMenu.LeaningHeader
        private static MethodInfo s_mainMenuHeaderToggleTabs;  // Header.ToggleTabsInput(bool,bool)
        private static MethodInfo s_mainMenuHeaderHide;        // Header.Hide()
        private static Type s_mainMenuType;
        private static Type s_uiMgrType;
        private static Type s_mmLobbyMgrType;
        private static MethodInfo s_mmLobbyMgrJoinLobbyFinish; // MainMenuLobbyManager.JoinLobbyFinish (non-public)
        /// <summary>
        /// Set by TryCreateRoom only after the coordinator call has returned, and cleared by
        /// OnCreatingLobbyFinishProxy. While it is set, a CreatingLobbyFinish completes the create;
        /// if that event could not be hooked, a LobbyCreationResult does. When it is clear, a
        /// finish event only traces and unsubscribes.
        /// </summary>
        private static bool s_creatingViaStartProcess;
        // Handshake for JOIN: the JoinedPhotonRoom event is latched here and
        // the result is fired from the LobbyJoinResult callback.
        private static bool s_photonJoinedPending;
        // True once we've made the single platform-lobby -> local-fallback
        // retry for the in-flight join. See OnLobbyJoinResultProxy.
        private static bool s_platformFallbackUsed;
        /// <summary>
        /// Delegate last added to CreatingLobbyFinish, plus the coordinator that holds it.
        /// UnsubscribeCreatingLobbyFinish removes it and always nulls both. During a coordinator
        /// create, OnLobbyCreationResultProxy reads a null delegate as "CreatingLobbyFinish was
        /// never hooked".
        /// </summary>
        private static Delegate s_creatingFinishDelegate;
        private static object s_creatingFinishCoordinator;

        // Name of the room we are currently in, set on a successful result.
        private static string s_currentRoomName;

        // -----------------------------------------------------------------
        // Join hardening: retry on retryable LobbyJoinResult errors and
        // re-dial the same region on each retry.
        // -----------------------------------------------------------------
        private const int JOIN_RETRY_MAX = 4;
        private const float JOIN_RETRY_DELAY_SECONDS = 2.0f;
        /// <summary>
        /// Retries already spent on s_joinRetryRoomName. It is reset to 0 when a retryable failure
        /// names a different room, and when a join reaches its final result.
        /// </summary>
        private static int s_joinRetryCount;
        private static string s_joinRetryRoomName;
        /// <summary>
        /// Trimmed, lower-cased region from the last TryJoinRoom. RetryJoinWhenReady passes it back
        /// so a retry dials the same region. It is cleared when a join reaches its final result.
        /// </summary>
        private static string s_joinRetryRegion;

        // -----------------------------------------------------------------
        // Region switching.
        //
        // The preferred region is written to SaveData.OnlineRegion (and
        // persisted via SaveManager.Save), mirrored onto the OnlineSystem's
        // CurrentOnlineRegion property, and — when the client is connected
        // but not in a room — a reconnect is dispatched on the client via
        // ConnectToRegionMaster (or Disconnect on builds without it).
        // Bindings are resolved lazily by EnsureRegionSetterResolved().
        // -----------------------------------------------------------------
        private static FieldInfo s_gmSaveManagerField;       // GameManager.SaveManager
        private static FieldInfo s_smDataField;               // SaveManager.Data
        private static FieldInfo s_saveDataOnlineRegionField; // SaveData.OnlineRegion
        private static FieldInfo s_osClientField;             // StellarOnlineSystem.Client
        private static MethodInfo s_clientDisconnect;         // NetworkClient.Disconnect()
        /// <summary>
        /// Found by walking the client type and its base types, public or not, for an overload with
        /// exactly one string parameter. Without it, ForceConnectToRegionMaster falls back to
        /// s_clientDisconnect.
        /// </summary>
        private static MethodInfo s_clientConnectToRegionMaster; // LoadBalancingClient.ConnectToRegionMaster(string)
        private static PropertyInfo s_clientBestRegionSummaryProp;  // LoadBalancingClient.BestRegionSummaryFromStorage
        /// <summary>
        /// Used only when the property is absent or read-only. It is looked up under both a
        /// lower-camel and a Pascal-case spelling.
        /// </summary>
        private static FieldInfo s_clientBestRegionSummaryField; // fallback field binding
        private static MethodInfo s_smSaveMethod;             // SaveManager.Save() — persists SaveData to disk
        // Set true when we wrote a new region pref while a Photon link
        // was alive; AutoRoomFlow then drives the reconnect before the
        // create/join.
        private static bool s_regionSwitchPending;
        // Set after the first binding attempt; re-attempted only while the
        // client + ConnectToRegionMaster bindings are still unresolved.
        private static bool s_regionSetterTried = false;
        // Last resolved state we emitted as REGION_SETTER_BINDINGS, so the
        // notify fires only when it changes.
        private static bool s_regionSetterLastNotifyResolved = false;

        // Spectator-join intent. SetNextJoinAsSpectator(true) makes the
        // next TryJoinRoom write the local spectator flag BEFORE calling
        // into the game's join. Defaults to false and is reset by every
        // TryJoinRoom.
        private static bool s_joinAsSpectator = false;

        /// <summary>Mirror an intended "joining as spectator" state onto the
        /// local player record. Returns false if the game objects aren't
        /// ready yet.</summary>
        public static bool SetLocalSpectatorData(bool on)
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null) return false;
                var stellar = gm.Stellar;
                if (stellar == null || stellar.DataSystem == null) return false;
                var ds = stellar.DataSystem;
                // An empty local-player list counts as "not ready". The flag is written only when
                // at least one local player exists, and false tells the caller that nothing
                // changed.
                if (ds.LocalPlayers is null || ds.LocalPlayers.Count == 0) return false;
                ds.SetPlayerSpectatorState(on);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] SetLocalSpectatorData: " + ex.Message);
                return false;
            }
        }

        /// <summary>Mirror an intended "joining as spectator" state onto the
        /// local player record + online properties layer: the union of
        /// SetLocalSpectatorData and Properties.SetPlayerIsSpectator.</summary>
        public static bool SetLocalSpectator(bool on)
        {
            // Both writes are attempted independently, and the result is true if either landed.
            // For example, with no local players yet but OnlineManager.Properties present, ok1 is
            // false, ok2 is true, and the method returns true.
            bool ok1 = SetLocalSpectatorData(on);
            bool ok2 = false;
            try
            {
                var gm = GameManager.Instance;
                var om = gm != null ? gm.OnlineManager : null;
                if (om != null && om.Properties != null)
                {
                    om.Properties.SetPlayerIsSpectator(on);
                    ok2 = true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] SetLocalSpectator prop: " + ex.Message);
            }
            return ok1 || ok2;
        }

        /// <summary>Hint the bridge to put the local player into
        /// spectator state on the next TryJoinRoom. The flag is consumed
        /// by that call.</summary>
        public static void SetNextJoinAsSpectator(bool on = true)
        {
            // Only stored here. TryJoinRoom reads it and resets it to false, so a hint armed
            // without a following join stays armed for whichever join comes next.
            s_joinAsSpectator = on;
        }

        /// <summary>Returns true when the local client is currently
        /// inside a Photon room.</summary>
        public static bool IsInPhotonRoom()
        {
            // Typed access rather than reflection. Any null link in GameManager.Instance,
            // OnlineManager or StellarSystem gives false, and so does any exception.
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null) return false;
                OnlineManager om = gm.OnlineManager;
                if (om == null) return false;
                StellarOnlineSystem os = om.StellarSystem;
                return os != null && os.IsInPhotonRoom;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Raised only for joins, by FireRoomResult, with success, the target room name ("?" when
        /// none was pending) and the failure reason ("" on success). Exceptions from handlers are
        /// logged and swallowed.
        /// </summary>
        public static event Action<bool, string, string> RoomJoinFinished;

        /// <summary>
        /// A return of (true, null) means the join call was dispatched, not that the room was
        /// entered. The outcome arrives later through JoinedPhotonRoom and LobbyJoinResult and ends
        /// in FireRoomResult. Setup failures are both notified and returned, and an exception from
        /// the game's join is caught and reported the same way.
        /// </summary>
        public static (bool ok, string err) TryJoinRoom(string roomName, string lobbyRegion = "")
        {
            Debug.Log($"[DartBridge] TryJoinRoom name={roomName} region={(string.IsNullOrEmpty(lobbyRegion) ? "(default)" : lobbyRegion)} platformLobby={s_joinPlatformLobby} maxRetries={s_joinMaxRetries}");
            if (!EnsureResolved()) { Dart.Runtime.DartNet.Notify("ERROR room_join_failed reflection_setup_failed"); return (false, "reflection setup failed"); }
            if (s_joinLobby is null) { Dart.Runtime.DartNet.Notify("ERROR room_join_failed JoinLobby_method_not_found"); return (false, "JoinLobbyWithPhotonRoomID not found"); }
            try
            {
                var matchmaking = GetMatchmakingSystem(out var err);
                if (matchmaking is null) { Dart.Runtime.DartNet.Notify("ERROR room_join_failed " + (err ?? "matchmaking_null")); return (false, err); }
                EnsureOnlineActive("join");
                // Marks the join as in flight before anything is invoked. The proxies ignore
                // events when no room is pending, and they use s_pendingIsCreate to tell a join
                // from a create.
                s_pendingRoomName = roomName;
                s_pendingIsCreate = false;
                // The handler has to be on JoinedPhotonRoom before the game's join runs. Otherwise
                // an event raised quickly would be missed and the Photon-join latch would never be
                // set for this attempt.
                SubscribeOneShotJoinedEvent(roomName);
                // Example: "  EU " becomes "eu", and a null or empty region stays empty, which the
                // log shows as (default). No NormalizeRegionCode mapping is applied, so "Europe"
                // is passed as "europe".
                string resolvedRegion = string.IsNullOrEmpty(lobbyRegion) ? "" : lobbyRegion.Trim().ToLowerInvariant();
                // Stash for the retry path: a retry re-dials with the
                // same region.
                s_joinRetryRegion = resolvedRegion;
                // Spectator hint: if SetNextJoinAsSpectator was armed just
                // before this join, write the local spectator flag BEFORE
                // the join call.
                try { SetLocalSpectatorData(s_joinAsSpectator); } catch { }
                // SetLocalSpectatorData runs on every join, so a join without the hint writes
                // false. The spectate_join trace line is sent only when the hint was armed.
                if (s_joinAsSpectator)
                {
                    Dart.Runtime.DartNet.Notify("ERROR spectate_join room=" + roomName);
                }
                // The hint is one-shot. It is consumed here whether or not the join call below
                // succeeds.
                s_joinAsSpectator = false;
                bool platformLobby = s_joinPlatformLobby;
                // Remembers which lobby mode this attempt uses. The platform-lobby fallback in
                // OnLobbyJoinResultProxy fires only if it was true, and a regular retry reuses it.
                s_joinRetryPlatform = platformLobby;
                // Cleared so that a JoinedPhotonRoom success latched by an earlier attempt cannot
                // make this attempt look like a Photon-only success.
                s_photonJoinedPending = false;
                // SetNextJoinOptions is one-shot: restore the default for
                // the next join.
                s_joinPlatformLobby = true;
                // Arguments are matched to JoinLobbyWithPhotonRoomID by position: room name,
                // region string, platform-lobby flag.
                s_joinLobby.Invoke(matchmaking, new object[] { roomName, resolvedRegion, platformLobby });
                return (true, null);
            }
            catch (Exception ex)
            {
                // Spaces become underscores so the reason stays one token. When the game's method
                // itself throws, reflection wraps the exception, so the type named here is the
                // wrapper's.
                Dart.Runtime.DartNet.Notify("ERROR room_join_failed " + ex.GetType().Name + ":_" + (ex.Message ?? "?").Replace(' ', '_'));
                return (false, ex.Message);
            }
        }
        /// <summary>
        /// Overrides the lobby mode and retry budget for the next join only. The platform flag
        /// returns to true inside TryJoinRoom; the budget returns to JOIN_RETRY_MAX when
        /// FireRoomResult finishes a join.
        /// </summary>
        public static void SetNextJoinOptions(bool platformLobby, int maxRetries)
        {
            s_joinPlatformLobby = platformLobby;
            // Example: 10 becomes 4 and -1 becomes 0. A budget of 0 turns off the regular retry
            // path, because the retry counter is never below 0.
            s_joinMaxRetries = Mathf.Clamp(maxRetries, 0, JOIN_RETRY_MAX);
        }
        // Joins go through the platform lobby by default; SetNextJoinOptions
        // can override this for the next join only.
        private static bool s_joinPlatformLobby = true;
        /// <summary>
        /// Retry budget read by OnLobbyJoinResultProxy. RetryJoinWhenReady re-applies it for each
        /// retry, so a retry chain keeps the budget it started with.
        /// </summary>
        private static int s_joinMaxRetries = JOIN_RETRY_MAX;
        /// <summary>
        /// Lobby mode actually used by the in-flight attempt, as opposed to s_joinPlatformLobby,
        /// which is the setting for the next one.
        /// </summary>
        private static bool s_joinRetryPlatform = true;
        /// <summary>
        /// Drops all in-flight join bookkeeping and the cached room name. It then leaves through
        /// MatchmakingSystem.LeaveLobby, or through the Photon client's OpLeaveRoom when no
        /// parameterless LeaveLobby exists, and sends the menu to MainMenuHub. Nothing happens when
        /// EnsureResolved fails. No result is sent, and RoomJoinFinished is not raised for a join
        /// abandoned here.
        /// </summary>
        public static void TryLeaveRoom()
        {
            if (!EnsureResolved()) return;
            s_photonJoinedPending = false;
            s_platformFallbackUsed = false;
            s_currentRoomName = null;
            // Removing the handler keeps a late JoinedPhotonRoom from the abandoned join from
            // being counted toward any later attempt.
            if (s_pendingHandler is not null && s_evJoined is not null)
            {
                try
                {
                    Delegate cur = (Delegate)s_evJoined.GetValue(null);
                    Delegate next = Delegate.Remove(cur, s_pendingHandler);
                    s_evJoined.SetValue(null, next);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[DartBridge] TryLeaveRoom unsubscribe: " + ex.Message);
                }
            }
            s_pendingHandler = null;
            s_pendingRoomName = null;
            s_pendingIsCreate = false;
            try
            {
                var matchmaking = GetMatchmakingSystem(out var _);
                if (matchmaking is null) return;
                // Looked up by name on the runtime type at each call, instead of using
                // s_mmLeaveLobby. Only a parameterless overload qualifies.
                var leaveLobby = matchmaking.GetType().GetMethod("LeaveLobby",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (leaveLobby is not null)
                {
                    leaveLobby.Invoke(matchmaking, null);
                    // Bring the game UI back to the hub screen.
                    TryChangeMainMenuScreen("MainMenuHub");
                    return;
                }
                var onlineSystem = GetOnlineSystem();
                if (onlineSystem is not null)
                {
                    var clientField = onlineSystem.GetType().GetField("Client", BindingFlags.Public | BindingFlags.Instance);
                    var client = clientField?.GetValue(onlineSystem);
                    if (client is not null)
                    {
                        var opLeave = client.GetType().GetMethod("OpLeaveRoom", BindingFlags.Public | BindingFlags.Instance);
                        // Every parameter of OpLeaveRoom, if there are any, receives null.
                        // Reflection turns null into the default value for a value-type parameter.
                        opLeave?.Invoke(client, opLeave.GetParameters().Length == 0 ? null : new object[opLeave.GetParameters().Length]);
                    }
                }
                // Also reached when the online system or its client is missing, so the menu still
                // returns to the hub.
                TryChangeMainMenuScreen("MainMenuHub");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] TryLeaveRoom: " + ex.Message);
            }
        }

        // Public room create. Adds maxPlayers + publicLobby params so the
        // caller can expose a multi-player / private toggle. Defaults
        // (2 / false) are used when the caller passes nothing.
        public static (bool ok, string err) TryCreateRoom(string roomName,
                                                         bool publicLobby = false,
                                                         int maxPlayers = 2)
        {
            // Clamp into the 2..8 window.
            if (maxPlayers < 2) maxPlayers = 2;
            else if (maxPlayers > 8) maxPlayers = 8;
            // Example of the clamp above: a maxPlayers of 1 becomes 2, 12 becomes 8, and 4 stays
            // 4.
            Debug.Log($"[DartBridge] TryCreateRoom (suggested name={roomName}, public={publicLobby}, maxPlayers={maxPlayers})");
            // On the coordinator path the room name is only a suggestion. That path never passes
            // it, and its ROOM_CREATED carries the ID read back through GetCurrentRoomID.
            Dart.Runtime.DartNet.Notify("ERROR room_create_step starting suggested=" + roomName);

            if (!EnsureResolved()) { Dart.Runtime.DartNet.Notify("ERROR room_create_failed reflection_setup_failed"); return (false, "reflection setup failed"); }

            // Turns OnlineActive on before either path runs, so both the coordinator call and the
            // direct CreateLobby see an active online system.
            EnsureOnlineActive("create");

            // Try the StartLobbyCreationProcess path first; its
            // CreatingLobbyFinish event fires when the room is live.
            try
            {
                // True only when the coordinator's method was invoked without throwing. The room
                // itself is reported later by OnCreatingLobbyFinishProxy.
                if (TryStartLobbyCreationProcess(out var subscribeErr,
                                                  publicLobby: publicLobby,
                                                  maxPlayers: maxPlayers))
                {
                    // Clearing the pending name stops the JoinedPhotonRoom and LobbyCreationResult
                    // proxies from calling FireRoomResult for this create. Completion belongs to
                    // the CreatingLobbyFinish path alone.
                    s_pendingRoomName = null;  // this path doesn't use the JoinedPhotonRoom callback
                    s_pendingIsCreate = false;
                    // Set only after Invoke has returned. The finish proxies act on a coordinator
                    // create only while this is true.
                    s_creatingViaStartProcess = true;
                    Dart.Runtime.DartNet.Notify("ERROR room_create_step start_process_invoked");
                    return (true, null);
                }
                Debug.Log("[DartBridge] start-process path unavailable: " + (subscribeErr ?? "?") + " — falling back to direct matchmaking call");
                Dart.Runtime.DartNet.Notify("ERROR room_create_step start_process_unavailable_" + (subscribeErr ?? "?").Replace(' ', '_'));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] start-process path threw: " + ex);
                Dart.Runtime.DartNet.Notify("ERROR room_create_step start_process_threw_" + ex.GetType().Name);
            }

            // Fallback: direct MatchmakingSystem.CreateLobby.
            if (s_createLobby is null) { Dart.Runtime.DartNet.Notify("ERROR room_create_failed CreateLobby_method_not_found"); return (false, "CreateLobby not found"); }
            try
            {
                var matchmaking = GetMatchmakingSystem(out var err);
                if (matchmaking is null) { Dart.Runtime.DartNet.Notify("ERROR room_create_failed " + (err ?? "matchmaking_null")); return (false, err); }

                // The direct path reports through FireRoomResult. Whichever of JoinedPhotonRoom or
                // LobbyCreationResult arrives first while this create is pending sends
                // ROOM_CREATED or room_create_failed, and it clears the pending state so the other
                // event is then ignored.
                s_pendingRoomName = roomName;
                s_pendingIsCreate = true;
                SubscribeOneShotJoinedEvent(roomName);

                var pCp = s_createLobby.GetParameters();
                // The fifth argument is a default-constructed instance of whatever type that
                // parameter declares, built from the bound MethodInfo at call time.
                var lobbyType = Activator.CreateInstance(pCp[4].ParameterType);
                var emptyMaps = new string[0];
                Debug.Log($"[DartBridge] Invoking direct CreateLobby({roomName}, \"\", publicLobby={publicLobby}, maxPlayers={maxPlayers}, props=empty, [], platformLobby=true)");
                // Argument order: room name, an empty string, the public flag, the clamped player
                // count, the value built above, an empty string array, and true for the platform
                // lobby.
                s_createLobby.Invoke(matchmaking, new object[] { roomName, "", publicLobby, maxPlayers, lobbyType, emptyMaps, true });
                Dart.Runtime.DartNet.Notify("ERROR room_create_step direct_invoke_returned name=" + roomName);
                return (true, null);
            }
            catch (Exception ex)
            {
                // When reflection wraps the game's exception, the inner exception holds the actual
                // cause. Its type and message are appended, with spaces turned into underscores,
                // so the notify line keeps that cause.
                var inner = ex.InnerException is not null ? " inner=\"\" " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message : "";
                Debug.LogWarning("[DartBridge] CreateLobby threw: " + ex);
                Dart.Runtime.DartNet.Notify("ERROR room_create_failed " + ex.GetType().Name + ":_" + (ex.Message ?? "?").Replace(' ', '_') + inner.Replace(' ', '_'));
                return (false, ex.Message);
            }
        }

        // ----- proper-create: OnlineCoordinator.StartLobbyCreationProcess -----

        // Walks the resolution chain GameManager.Instance -> .OnlineManager
        // -> .Coordinator and binds StartLobbyCreationProcess + the enum
        // types it needs. Returns early once everything is bound.
        private static bool ResolveCoordinatorPath(out string err)
        {
            err = null;
            // Fast path. These six are the bindings TryStartLobbyCreationProcess needs. The
            // optional ones (ruleset name, MatchData chain, menu members) are not checked, so once
            // the six are set the optional lookups are never retried.
            if (s_coordinatorStartLobbyCreation is not null &&
                s_osGetCurrentRoomID is not null &&
                s_onlineLobbyTypeDefault is not null &&
                s_matchRulesType is not null &&
                s_createLobbyMessageNone is not null &&
                s_coordinatorCreatingFinish is not null)
                return true;

            try
            {
                Type gmT = null, omT = null, coordT = null, onT = null;
                Type tLobbyT = null, msgT = null, matchT = null;
                Type dmT = null, sdT = null, mdT = null, uiT = null, mmT = null;
                // Scans every loaded assembly and keeps the first match for each name. GetType
                // with false returns null instead of throwing, so assemblies without a type are
                // skipped quietly.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (gmT    is null) gmT    = a.GetType("GameManager", false);
                    if (omT    is null) omT    = a.GetType("OnlineManager", false);
                    if (coordT is null) coordT = a.GetType("OnlineCoordinator", false);
                    if (onT    is null) onT    = a.GetType("StellarOnlineSystem", false);
                    if (dmT    is null) dmT    = a.GetType("DataManager", false);
                    if (sdT    is null) sdT    = a.GetType("StellarDataSystem", false);
                    if (mdT    is null) mdT    = a.GetType("MatchData", false);
                    if (uiT    is null) uiT    = a.GetType("UIManager", false);
                    if (mmT    is null) mmT    = a.GetType("MainMenu", false);
                    if (s_createLobbyMenuWorldType is null) s_createLobbyMenuWorldType = a.GetType("CreateLobbyMenuWorld", false);
                    // OnlineLobbyType + CreateLobbyMessage live at assembly scope, no namespace.
                    if (tLobbyT is null) tLobbyT = a.GetType("OnlineLobbyType", false);
                    if (msgT    is null) msgT    = a.GetType("CreateLobbyMessage", false);
                    // Tries the namespace-qualified name first, then the bare name.
                    if (matchT  is null) matchT  = a.GetType("Quantum.MatchRules", false) ?? a.GetType("MatchRules", false);
                    // The shared statics are filled from the loop locals on the first hit and
                    // never overwritten, so a type found in an earlier assembly wins.
                    if (s_onlineLobbyTypeType is null) s_onlineLobbyTypeType = tLobbyT;
                    if (s_createLobbyMessageType is null) s_createLobbyMessageType = msgT;
                    if (s_matchRulesType is null) s_matchRulesType = matchT;
                }
                // Each missing type stops resolution with its own error token. TryCreateRoom turns
                // that token into a start_process_unavailable trace line and then uses the direct
                // path.
                if (gmT is null) { err = "GameManager_type_missing"; return false; }
                if (omT is null) { err = "OnlineManager_type_missing"; return false; }
                if (coordT is null) { err = "OnlineCoordinator_type_missing"; return false; }
                if (onT is null) { err = "StellarOnlineSystem_type_missing"; return false; }
                if (s_onlineLobbyTypeType is null) { err = "OnlineLobbyType_missing"; return false; }
                if (s_createLobbyMessageType is null) { err = "CreateLobbyMessage_missing"; return false; }
                if (s_matchRulesType is null) { err = "MatchRules_missing"; return false; }

                // GameManager.Instance (static), OnlineManager, UIManager (instance).
                s_gmInstanceField = gmT.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                s_gmOnlineManagerField = gmT.GetField("OnlineManager", BindingFlags.Public | BindingFlags.Instance);
                s_gmDataManagerField = gmT.GetField("DataManager", BindingFlags.Public | BindingFlags.Instance);
                s_gmUIManagerField = gmT.GetField("UIManager", BindingFlags.Public | BindingFlags.Instance);
                s_omCoordinatorField = omT.GetField("Coordinator", BindingFlags.Public | BindingFlags.Instance);
                // DataManager and UIManager are optional here. Only Instance, OnlineManager and
                // Coordinator are needed to reach the coordinator.
                if (s_gmInstanceField is null || s_gmOnlineManagerField is null || s_omCoordinatorField is null)
                { err = "field_chain_missing"; return false; }

                // Pick the 6-arg StartLobbyCreationProcess overload whose
                // first parameter is OnlineLobbyType.
                MethodInfo pick = null;
                // Scans public instance overloads and takes the first one with six parameters
                // whose first parameter is OnlineLobbyType, which matches the argument list built
                // in TryStartLobbyCreationProcess.
                foreach (var m in coordT.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name != "StartLobbyCreationProcess") continue;
                    var ps = m.GetParameters();
                    if (ps.Length != 6) continue;
                    if (ps[0].ParameterType != s_onlineLobbyTypeType) continue;
                    pick = m;
                    break;
                }
                if (pick is null) { err = "StartLobbyCreationProcess_missing"; return false; }
                s_coordinatorStartLobbyCreation = pick;

                s_coordinatorCurrentRulesetName = coordT.GetProperty("CurrentRulesetName",
                    BindingFlags.Public | BindingFlags.Instance);
                s_coordinatorCreatingFinish = coordT.GetField("CreatingLobbyFinish",
                    BindingFlags.Public | BindingFlags.Instance);
                if (s_coordinatorCreatingFinish != null)
                {
                    s_coordinatorCreatingFinishDelegateType = s_coordinatorCreatingFinish.FieldType;
                }
                // A coordinator create cannot finish without this event, so its absence fails the
                // whole path.
                if (s_coordinatorCreatingFinish is null) { err = "CreatingLobbyFinish_field_missing"; return false; }

                s_osGetCurrentRoomID = onT.GetMethod("GetCurrentRoomID",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (s_osGetCurrentRoomID is null) { err = "GetCurrentRoomID_missing"; return false; }

                // Pre-resolve enum singletons once.
                try { s_onlineLobbyTypeDefault = Enum.Parse(s_onlineLobbyTypeType, "Default"); }
                catch (Exception ex) { err = "lobby_type_default_parse_" + ex.GetType().Name; return false; }
                // Enum.Parse throws when the name is not a member of the enum. Each failure
                // becomes its own error token naming the exception type.
                try { s_createLobbyMessageNone = Enum.Parse(s_createLobbyMessageType, "None"); }
                catch (Exception ex) { err = "lobby_message_none_parse_" + ex.GetType().Name; return false; }

                // Optional bindings from here on. Each is attempted only if its owner type was
                // found, and a null result only disables the step that uses it: setting GameMode,
                // writing MatchData, or menu navigation.
                s_matchRulesGameModeField = s_matchRulesType.GetField("GameMode",
                    BindingFlags.Public | BindingFlags.Instance);
                if (dmT is not null)
                    s_dataMgrStellarSystemProp = dmT.GetProperty("StellarSystem", BindingFlags.Public | BindingFlags.Instance);
                if (sdT is not null)
                    s_stellarDataSystemMatchData = sdT.GetField("MatchData", BindingFlags.Public | BindingFlags.Instance);
                if (mdT is not null)
                    s_matchDataMatchRulesField = mdT.GetField("MatchRules", BindingFlags.Public | BindingFlags.Instance);

                if (uiT is not null)
                    s_uiMgrMainMenuProp = uiT.GetProperty("MainMenu", BindingFlags.Public | BindingFlags.Instance);
                if (mmT is not null)
                {
                    s_mainMenuChangeScreen = mmT.GetMethod("ChangeScreen",
                        BindingFlags.Public | BindingFlags.Instance, null,
                        new Type[] { typeof(string), typeof(string), typeof(bool) }, null);
                    s_mainMenuOnlineConnectUI = mmT.GetField("OnlineConnectUI", BindingFlags.Public | BindingFlags.Instance);
                    s_mainMenuFooter         = mmT.GetField("Footer", BindingFlags.Public | BindingFlags.Instance);
                    s_mainMenuHeader         = mmT.GetField("Header", BindingFlags.Public | BindingFlags.Instance);
                    s_mainMenuLeaningHeader  = mmT.GetField("LeaningHeader", BindingFlags.Public | BindingFlags.Instance);
                    if (s_mainMenuOnlineConnectUI != null)
                        s_onlineConnectUIHide = s_mainMenuOnlineConnectUI.FieldType.GetMethod("HideConnectingUI",
                            BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (s_mainMenuFooter != null)
                        s_screenFooterSetBackAction = s_mainMenuFooter.FieldType.GetMethod("SetBackAction",
                            BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (s_mainMenuHeader != null)
                    {
                        var headerType = s_mainMenuHeader.FieldType;
                        s_mainMenuHeaderToggleTabs = headerType.GetMethod("ToggleTabsInput",
                            BindingFlags.Public | BindingFlags.Instance, null,
                            new Type[] { typeof(bool), typeof(bool) }, null);
                        s_mainMenuHeaderHide = headerType.GetMethod("Hide",
                            BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    }
                }
                // GameModes must be an array for the element binding. GetElementType returns null
                // for any other field type, which leaves the GameModeID binding unset.
                if (s_createLobbyMenuWorldType is not null)
                {
                    s_clmwGameModesField = s_createLobbyMenuWorldType.GetField("GameModes",
                        BindingFlags.Public | BindingFlags.Instance);
                    var elemType = s_clmwGameModesField?.FieldType?.GetElementType();
                    if (elemType is not null)
                        s_lobbyGameModeDataGameModeIDField = elemType.GetField("GameModeID",
                            BindingFlags.Public | BindingFlags.Instance);
                }

                return true;
            }
            catch (Exception ex)
            {
                err = "resolve_threw_" + ex.GetType().Name;
                Debug.LogWarning("[DartBridge] ResolveCoordinatorPath threw: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Walks GameManager.Instance, then OnlineManager, then Coordinator through the bound
        /// fields, and names the first null link in err. It needs ResolveCoordinatorPath to have
        /// succeeded, because the three FieldInfos are used without null checks.
        /// </summary>
        private static object GetCoordinator(out string err)
        {
            err = null;
            var gm = s_gmInstanceField.GetValue(null);
            if (gm is null) { err = "GameManager.Instance_null"; return null; }
            var om = s_gmOnlineManagerField.GetValue(gm);
            if (om is null) { err = "OnlineManager_null"; return null; }
            var coord = s_omCoordinatorField.GetValue(om);
            if (coord is null) { err = "Coordinator_null"; return null; }
            return coord;
        }

        /// <summary>
        /// Steps, in order: resolve bindings, get the coordinator, build a MatchRules, clear
        /// CurrentRulesetName, copy the rules into MatchData, hook CreatingLobbyFinish, and only
        /// then invoke. False with err set tells the caller to try the direct CreateLobby. True
        /// means the call was made and the outcome will arrive on the finish event.
        /// </summary>
        private static bool TryStartLobbyCreationProcess(out string err, bool publicLobby, int maxPlayers)
        {
            err = null;
            if (!ResolveCoordinatorPath(out err)) return false;
            var coordinator = GetCoordinator(out err);
            if (coordinator is null) return false;

            // Build a default MatchRules and pick the lobby's first GameMode
            // from the create-lobby menu's GameModes array.
            var defaultGameMode = TryGetDefaultGameModeID();

            object matchRules;
            // MatchRules is created through its parameterless constructor, or zero-initialised if
            // it is a struct. A class without such a constructor throws here and fails the path.
            try { matchRules = Activator.CreateInstance(s_matchRulesType); }
            catch (Exception ex) { err = "match_rules_ctor_threw_" + ex.GetType().Name; return false; }
            // When no default game mode could be read, GameMode keeps whatever the constructor
            // set.
            if (defaultGameMode is not null && s_matchRulesGameModeField is not null)
            {
                try { s_matchRulesGameModeField.SetValue(matchRules, defaultGameMode); }
                catch (Exception ex) { Debug.LogWarning("[DartBridge] set MatchRules.GameMode: " + ex.Message); }
            }

            // Pre-clear CurrentRulesetName.
            try { s_coordinatorCurrentRulesetName?.SetValue(coordinator, ""); }
            catch (Exception ex) { Debug.LogWarning("[DartBridge] set CurrentRulesetName: " + ex.Message); }

            // Also set DataManager.StellarSystem.MatchData.MatchRules.
            TrySetMatchDataMatchRules(matchRules);

            // Subscribe to the coordinator's CreatingLobbyFinish event BEFORE
            // kicking off, so we don't miss the lobbyCreated callback.
            SubscribeCreatingLobbyFinish(coordinator);

            try
            {
                // Argument order follows the signature documented above the coordinator fields:
                // lobby type Default, the public flag, true for custom room properties, the
                // clamped player count, the rules built here, and message None.
                s_coordinatorStartLobbyCreation.Invoke(coordinator, new object[] {
                    s_onlineLobbyTypeDefault,   // OnlineLobbyType = Default
                    publicLobby,                // publicLobby flag
                    true,                       // setCustomRoomProperties
                    maxPlayers,                 // maxPlayers (host-supplied)
                    matchRules,                 // matchRules object
                    s_createLobbyMessageNone,   // no message
                });
                return true;
            }
            catch (Exception ex)
            {
                string inner = ex.InnerException is not null ? "_inner_" + ex.InnerException.GetType().Name : "";
                err = "start_process_threw_" + ex.GetType().Name + inner;
                Debug.LogWarning("[DartBridge] StartLobbyCreationProcess threw: " + ex);
                // Undoes the subscription made above, so a failed call leaves no proxy attached to
                // the coordinator.
                UnsubscribeCreatingLobbyFinish(coordinator);
                return false;
            }
        }

        // Find a CreateLobbyMenuWorld (including inactive ones) and pull
        // the first GameModes entry's GameModeID. Returns null if any
        // step fails — the caller then leaves MatchRules.GameMode
        // untouched.
        private static object TryGetDefaultGameModeID()
        {
            try
            {
                if (s_createLobbyMenuWorldType == null) return null;
                // The second argument, true, includes inactive objects, so a create-lobby menu
                // that is not on screen is still found. The first object returned is used.
                var objects = UnityEngine.Object.FindObjectsOfType(s_createLobbyMenuWorldType, true);
                if (objects == null || objects.Length == 0) return null;
                var worldObj = objects[0];
                if (s_clmwGameModesField == null) return null;
                var gameModes = s_clmwGameModesField.GetValue(worldObj) as Array;
                if (gameModes == null || gameModes.Length == 0) return null;
                var firstEntry = gameModes.GetValue(0);
                if (firstEntry == null || s_lobbyGameModeDataGameModeIDField == null) return null;
                // Returns the GameModeID boxed as its own type. TryStartLobbyCreationProcess
                // writes it unchanged into MatchRules.GameMode; if the types do not match,
                // SetValue throws and the error is logged.
                return s_lobbyGameModeDataGameModeIDField.GetValue(firstEntry);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] TryGetDefaultGameModeID: " + ex.Message);
                return null;
            }
        }

        // Replaces whatever DataManager.StellarSystem.MatchData.MatchRules
        // currently holds with our freshly-built matchRules. Best-effort:
        // failure is logged but doesn't abort the create.
        private static void TrySetMatchDataMatchRules(object matchRules)
        {
            try
            {
                // All four bindings must exist. If any is missing, the method does nothing and
                // says nothing.
                if (s_gmDataManagerField == null || s_dataMgrStellarSystemProp == null) return;
                if (s_stellarDataSystemMatchData == null || s_matchDataMatchRulesField == null) return;
                var gm = s_gmInstanceField.GetValue(null);
                if (gm == null) return;
                var dm = s_gmDataManagerField.GetValue(gm);
                if (dm == null) return;
                var sds = s_dataMgrStellarSystemProp.GetValue(dm, null);
                if (sds == null) return;
                // For a reference-type MatchData, the write below already reaches the live object.
                // For a struct, GetValue returns a boxed copy, so the field is set on that box and
                // the box is then written back.
                var md = s_stellarDataSystemMatchData.GetValue(sds);
                s_matchDataMatchRulesField.SetValue(md, matchRules);
                // Write MatchData back so the change also lands if it is a
                // boxed struct.
                s_stellarDataSystemMatchData.SetValue(sds, md);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] TrySetMatchDataMatchRules: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds a static proxy to the coordinator's CreatingLobbyFinish and records it for later
        /// removal. Nothing happens when the field or its delegate type is missing. Any bind
        /// failure leaves s_creatingFinishDelegate null, which lets OnLobbyCreationResultProxy
        /// finish the create instead.
        /// </summary>
        private static void SubscribeCreatingLobbyFinish(object coordinator)
        {
            try
            {
                if (s_coordinatorCreatingFinish is null || s_coordinatorCreatingFinishDelegateType is null) return;
                // CreatingLobbyFinish may be a 1-param or a 2-param
                // delegate depending on the game build. Read the param
                // count off the delegate type and pick the matching proxy.
                int paramCount = 1;
                try
                {
                    var invokeM = s_coordinatorCreatingFinishDelegateType.GetMethod("Invoke");
                    if (invokeM is not null) paramCount = invokeM.GetParameters().Length;
                }
                catch { }

                // Example: a delegate whose Invoke takes (bool, string) has paramCount 2 and binds
                // OnCreatingLobbyFinishProxy2; one taking (bool) binds OnCreatingLobbyFinishProxy.
                // If reading the count failed, 1 is assumed.
                string proxyName = paramCount >= 2
                    ? "OnCreatingLobbyFinishProxy2"
                    : "OnCreatingLobbyFinishProxy";
                var proxy = typeof(DartBridge).GetMethod(proxyName,
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (proxy is null)
                {
                    Debug.LogWarning("[DartBridge] " + proxyName + " method not found");
                    Dart.Runtime.DartNet.Notify("ERROR room_create_step proxy_method_missing");
                    return;
                }
                // With false as the last argument, CreateDelegate returns null instead of throwing
                // when the method signature does not fit the delegate type. The other proxy shape
                // is then tried.
                var d = Delegate.CreateDelegate(s_coordinatorCreatingFinishDelegateType, proxy, false);
                if (d is null)
                {
                    // Last-ditch: try the other proxy shape.
                    var fallbackName = paramCount >= 2
                        ? "OnCreatingLobbyFinishProxy"
                        : "OnCreatingLobbyFinishProxy2";
                    var fallback = typeof(DartBridge).GetMethod(fallbackName,
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (fallback is not null)
                        d = Delegate.CreateDelegate(s_coordinatorCreatingFinishDelegateType, fallback, false);
                }
                if (d is null)
                {
                    Debug.LogWarning("[DartBridge] CreatingLobbyFinish delegate bind failed type=" + s_coordinatorCreatingFinishDelegateType.FullName + " params=" + paramCount);
                    Dart.Runtime.DartNet.Notify("ERROR room_create_step delegate_bind_failed type=" + s_coordinatorCreatingFinishDelegateType.Name + " params=" + paramCount);
                    return;
                }
                Dart.Runtime.DartNet.Notify("ERROR room_create_step creating_finish_subscribed");
                // Combined with the existing invocation list, so the game's own subscribers keep
                // running. The delegate and coordinator are stored so the same instance can be
                // removed later.
                var cur = (Delegate)s_coordinatorCreatingFinish.GetValue(coordinator);
                s_coordinatorCreatingFinish.SetValue(coordinator, Delegate.Combine(cur, d));
                s_creatingFinishDelegate = d;
                s_creatingFinishCoordinator = coordinator;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] SubscribeCreatingLobbyFinish: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the stored proxy from the given coordinator, or from the one recorded at
        /// subscribe time when null is passed. The finally block clears both stored references even
        /// if removal fails or nothing was subscribed, so each subscription is removed at most
        /// once.
        /// </summary>
        private static void UnsubscribeCreatingLobbyFinish(object coordinator)
        {
            try
            {
                if (s_creatingFinishDelegate is null || s_coordinatorCreatingFinish is null) return;
                var c = coordinator ?? s_creatingFinishCoordinator;
                if (c is null) return;
                var cur = (Delegate)s_coordinatorCreatingFinish.GetValue(c);
                s_coordinatorCreatingFinish.SetValue(c, Delegate.Remove(cur, s_creatingFinishDelegate));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] UnsubscribeCreatingLobbyFinish: " + ex.Message);
            }
            finally
            {
                s_creatingFinishDelegate = null;
                s_creatingFinishCoordinator = null;
            }
        }

        // Proxy invoked when CreatingLobbyFinish fires with signature
        //   (bool success, string errorCode).
        // Logs the errorCode and forwards to the 1-param proxy below.
        public static void OnCreatingLobbyFinishProxy2(bool success, string errorCode)
        {
            if (!string.IsNullOrEmpty(errorCode))
            {
                Debug.Log("[DartBridge] CreatingLobbyFinish errorCode=" + errorCode);
            }
            // The error code only reaches the log. Outcome handling is identical to the
            // one-parameter event.
            OnCreatingLobbyFinishProxy(success);
        }

        // Proxy invoked when OnlineCoordinator.CreatingLobbyFinish fires.
        // Only acts for creates started through StartLobbyCreationProcess:
        // on success it moves the menu on and reports ROOM_CREATED.
        public static void OnCreatingLobbyFinishProxy(bool success)
        {
            Debug.Log("[DartBridge] CreatingLobbyFinish success=" + success);
            Dart.Runtime.DartNet.Notify("ERROR creating_lobby_finish success=" + success);
            // Unsubscribes on every call, including one that arrives when no coordinator create is
            // in flight, so each subscription handles exactly one finish event.
            UnsubscribeCreatingLobbyFinish(s_creatingFinishCoordinator);
            // Clearing the flag also stops a later LobbyCreationResult from routing back into this
            // method, so a create is reported once.
            if (!s_creatingViaStartProcess) return;
            s_creatingViaStartProcess = false;
            if (success)
            {
                // The room ID, not the suggested name, goes into ROOM_CREATED, and "?" is used
                // when it cannot be read. This path does not set s_currentRoomName.
                string roomID = TryGetCurrentRoomID() ?? "?";
                string region = GetCurrentRegion() ?? "unknown";
                // Put the host on the online character select screen.
                TryChangeMainMenuScreen("CharacterSelectOnline");
                Dart.Runtime.DartNet.Notify("ROOM_CREATED " + roomID + " " + region);
            }
            else
            {
                Dart.Runtime.DartNet.Notify("ERROR room_create_failed creating_lobby_finish_false");
            }
        }

        // ----- room introspection -----

        public static string TryGetCurrentRoomID()
        {
            try
            {
                var os = GetOnlineSystem();
                // Null when the online system is absent or GetCurrentRoomID is unbound. That
                // binding is made only by ResolveCoordinatorPath, so this returns null until a
                // coordinator create has been attempted.
                if (os is null || s_osGetCurrentRoomID is null) return null;
                return s_osGetCurrentRoomID.Invoke(os, null) as string;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] GetCurrentRoomID: " + ex.Message);
                return null;
            }
        }

        // Room NAME read from OnlineSystem.RoomData.Name, as opposed to the
        // ID returned by GetCurrentRoomID.
        public static string TryGetCurrentRoomName()
        {
            try
            {
                var os = GetOnlineSystem();
                if (os is null) return null;
                // RoomData and Name are bound lazily, non-public members included, from the
                // runtime types of the first objects seen, and then reused for later calls.
                if (s_osRoomData is null)
                    s_osRoomData = os.GetType().GetProperty("RoomData",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (s_osRoomData is null) return null;
                var room = s_osRoomData.GetValue(os, null);
                if (room is null) return null;
                if (s_photonRoomName is null)
                    s_photonRoomName = room.GetType().GetProperty("Name",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (s_photonRoomName is null) return null;
                return s_photonRoomName.GetValue(room, null) as string;
            }
            catch { return null; }
        }

        public static bool IsOnlineConnected()
        {
            try
            {
                if (!EnsureResolved()) return false;
                var os = GetOnlineSystem();
                if (os is null || s_osIsConnected is null) return false;
                return (bool)s_osIsConnected.GetValue(os);
            }
            catch { return false; }
        }

        // Pushes the game's MainMenu state machine to a target screen.
        private static void TryChangeMainMenuScreen(string screenID)
        {
            try
            {
                // Uses only bindings made by ResolveCoordinatorPath or
                // EnsureMainMenuBindingsResolved. If neither has run, it returns without doing
                // anything.
                if (s_gmInstanceField is null || s_gmUIManagerField is null
                    || s_uiMgrMainMenuProp is null || s_mainMenuChangeScreen is null)
                    return;
                var gm = s_gmInstanceField.GetValue(null);
                if (gm is null) return;
                var ui = s_gmUIManagerField.GetValue(gm);
                if (ui is null) return;
                var mm = s_uiMgrMainMenuProp.GetValue(ui, null);
                if (mm is null) return;
                // Arguments are the screen ID, an empty string and false. TryFinishJoinLobbyUI
                // passes true as the third argument for its own transition.
                s_mainMenuChangeScreen.Invoke(mm, new object[] { screenID, "", false });
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] TryChangeMainMenuScreen: " + ex.Message);
            }
        }

        // Resolve MainMenu / UIManager / MainMenuLobbyManager-related accessors
        // without requiring the coordinator chain. JoinLobbyFinish is a
        // non-public method on MainMenuLobbyManager; the screen transition uses
        // MainMenu.ChangeScreen. Safe to call repeatedly; caches after first hit.
        private static bool EnsureMainMenuBindingsResolved()
        {
            // Returns early once ChangeScreen and the MainMenu type are known, so the other
            // optional members are not looked up again after that.
            if (s_mainMenuChangeScreen is not null && s_mainMenuType is not null) return true;
            try
            {
                Type gmT = null;
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (gmT    is null) gmT    = a.GetType("GameManager", false);
                    if (s_uiMgrType is null) s_uiMgrType = a.GetType("UIManager", false);
                    if (s_mainMenuType is null) s_mainMenuType = a.GetType("MainMenu", false);
                    if (s_mmLobbyMgrType is null) s_mmLobbyMgrType = a.GetType("MainMenuLobbyManager", false);
                    // The scan stops at the first assembly after which all four types have been
                    // found.
                    if (gmT is not null && s_uiMgrType is not null && s_mainMenuType is not null && s_mmLobbyMgrType is not null) break;
                }
                // Each binding is filled only if it is still null, so values already set by
                // ResolveCoordinatorPath or EnsureRegionSetterResolved are kept.
                if (s_gmInstanceField is null && gmT is not null)
                    s_gmInstanceField = gmT.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                if (s_gmUIManagerField is null && gmT is not null)
                    s_gmUIManagerField = gmT.GetField("UIManager", BindingFlags.Public | BindingFlags.Instance);
                if (s_uiMgrMainMenuProp is null && s_uiMgrType is not null)
                    s_uiMgrMainMenuProp = s_uiMgrType.GetProperty("MainMenu", BindingFlags.Public | BindingFlags.Instance);
                if (s_mainMenuType is not null)
                {
                    if (s_mainMenuChangeScreen is null)
                        s_mainMenuChangeScreen = s_mainMenuType.GetMethod("ChangeScreen",
                            BindingFlags.Public | BindingFlags.Instance, null,
                            new Type[] { typeof(string), typeof(string), typeof(bool) }, null);
                    if (s_mainMenuOnlineConnectUI is null)
                        s_mainMenuOnlineConnectUI = s_mainMenuType.GetField("OnlineConnectUI", BindingFlags.Public | BindingFlags.Instance);
                    if (s_mainMenuFooter is null)
                        s_mainMenuFooter = s_mainMenuType.GetField("Footer", BindingFlags.Public | BindingFlags.Instance);
                    if (s_mainMenuHeader is null)
                        s_mainMenuHeader = s_mainMenuType.GetField("Header", BindingFlags.Public | BindingFlags.Instance);
                    if (s_mainMenuLeaningHeader is null)
                        s_mainMenuLeaningHeader = s_mainMenuType.GetField("LeaningHeader", BindingFlags.Public | BindingFlags.Instance);
                    if (s_onlineConnectUIHide is null && s_mainMenuOnlineConnectUI is not null)
                        s_onlineConnectUIHide = s_mainMenuOnlineConnectUI.FieldType.GetMethod("HideConnectingUI",
                            BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (s_screenFooterSetBackAction is null && s_mainMenuFooter is not null)
                        s_screenFooterSetBackAction = s_mainMenuFooter.FieldType.GetMethod("SetBackAction",
                            BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (s_mainMenuHeader is not null)
                    {
                        if (s_mainMenuHeaderToggleTabs is null)
                            s_mainMenuHeaderToggleTabs = s_mainMenuHeader.FieldType.GetMethod("ToggleTabsInput",
                                BindingFlags.Public | BindingFlags.Instance, null,
                                new Type[] { typeof(bool), typeof(bool) }, null);
                        if (s_mainMenuHeaderHide is null)
                            s_mainMenuHeaderHide = s_mainMenuHeader.FieldType.GetMethod("Hide",
                                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    }
                }
                if (s_mmLobbyMgrType is not null && s_mmLobbyMgrJoinLobbyFinish is null)
                {
                    // JoinLobbyFinish can be (bool, string) or (bool) and is
                    // non-public on MainMenuLobbyManager.
                    s_mmLobbyMgrJoinLobbyFinish = s_mmLobbyMgrType.GetMethod("JoinLobbyFinish",
                        BindingFlags.NonPublic | BindingFlags.Instance, null,
                        new Type[] { typeof(bool), typeof(string) }, null);
                    // Tried second, so the two-parameter overload wins when both exist.
                    if (s_mmLobbyMgrJoinLobbyFinish is null)
                        s_mmLobbyMgrJoinLobbyFinish = s_mmLobbyMgrType.GetMethod("JoinLobbyFinish",
                            BindingFlags.NonPublic | BindingFlags.Instance, null,
                            new Type[] { typeof(bool) }, null);
                }
                // Reports only what menu navigation needs. JoinLobbyFinish and the header, footer
                // and connect-UI members may still be missing when this returns true.
                return s_mainMenuChangeScreen is not null && s_uiMgrMainMenuProp is not null && s_gmUIManagerField is not null;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] EnsureMainMenuBindingsResolved threw: " + ex);
                return false;
            }
        }

        // First preference: use the game's own JoinLobbyFinish path instead
        // of MainMenu.ChangeScreen directly. Returns true if a
        // MainMenuLobbyManager instance was found and the method invocation
        // resolved without throwing.
        private static bool TryInvokeGameJoinLobbyFinish()
        {
            try
            {
                EnsureMainMenuBindingsResolved();
                if (s_mmLobbyMgrType is null || s_mmLobbyMgrJoinLobbyFinish is null)
                {
                    // Reports as 1 or 0 which of the type and method were found.
                    // TryFinishJoinLobbyUI then falls back to its manual steps.
                    Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_native_skip reason=type_or_method_null type=" + (s_mmLobbyMgrType is not null ? 1 : 0) + " method=" + (s_mmLobbyMgrJoinLobbyFinish is not null ? 1 : 0));
                    return false;
                }
                // Takes whichever MainMenuLobbyManager FindObjectOfType returns first. Inactive
                // objects are not searched by this overload.
                var inst = UnityEngine.Object.FindObjectOfType(s_mmLobbyMgrType);
                if (inst == null)
                {
                    Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_native_skip reason=instance_not_found");
                    return false;
                }
                var ps = s_mmLobbyMgrJoinLobbyFinish.GetParameters();
                // Calls the game's handler as if the join had succeeded: (true, "") for the
                // two-parameter form, (true) otherwise.
                object[] args = ps.Length == 2 ? new object[] { true, "" } : new object[] { true };
                s_mmLobbyMgrJoinLobbyFinish.Invoke(inst, args);
                Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_native_invoked");
                return true;
            }
            catch (Exception ex)
            {
                Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_native_threw " + ex.GetType().Name + " inner=" + (ex.InnerException is not null ? ex.InnerException.GetType().Name : "none"));
                Debug.LogWarning("[DartBridge] TryInvokeGameJoinLobbyFinish: " + ex);
                return false;
            }
        }

        // After a join lands, move the game's menu off its connect panel.
        // Try the game's JoinLobbyFinish path first; otherwise fall back to
        // MainMenu.ChangeScreen(CharacterSelectOnline).
        private static void TryFinishJoinLobbyUI()
        {
            // When the game's own JoinLobbyFinish ran without throwing, none of the manual steps
            // below are performed.
            if (TryInvokeGameJoinLobbyFinish()) return;
            try
            {
                EnsureMainMenuBindingsResolved();
                if (s_gmInstanceField is null || s_gmUIManagerField is null || s_uiMgrMainMenuProp is null)
                {
                    Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_skip reason=bindings_unresolved gmField=" + (s_gmInstanceField is not null ? 1 : 0) + " uiField=" + (s_gmUIManagerField is not null ? 1 : 0) + " mainMenuProp=" + (s_uiMgrMainMenuProp is not null ? 1 : 0));
                    return;
                }
                var gm = s_gmInstanceField.GetValue(null);
                if (gm is null) { Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_skip reason=gm_null"); return; }
                var ui = s_gmUIManagerField.GetValue(gm);
                if (ui is null) { Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_skip reason=ui_null"); return; }
                var mm = s_uiMgrMainMenuProp.GetValue(ui, null);
                // Falls back to a scene search when UIManager does not expose a MainMenu.
                if (mm is null && s_mainMenuType is not null) mm = UnityEngine.Object.FindObjectOfType(s_mainMenuType);
                if (mm is null) { Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_skip reason=main_menu_null"); return; }

                string prevScreen = null;
                try
                {
                    // CurrentScreenID is read only to log the screen being left. Failing to read
                    // it changes nothing.
                    var curProp = mm.GetType().GetProperty("CurrentScreenID", BindingFlags.Public | BindingFlags.Instance);
                    if (curProp is not null) prevScreen = curProp.GetValue(mm, null) as string;
                }
                catch { }
                Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_run prev_screen=" + (string.IsNullOrEmpty(prevScreen) ? "(none)" : prevScreen));

                // 1. Hide the connecting UI first.
                try
                {
                    // Each of the five steps has its own try, so a failure in one is logged and
                    // the later steps still run in order.
                    if (s_mainMenuOnlineConnectUI is not null && s_onlineConnectUIHide is not null)
                    {
                        var connectUI = s_mainMenuOnlineConnectUI.GetValue(mm);
                        if (connectUI is not null) s_onlineConnectUIHide.Invoke(connectUI, null);
                    }
                }
                catch (Exception ex) { Debug.LogWarning("[DartBridge] HideConnectingUI: " + ex.Message); }

                // 2. Set footer back action so the next screen has a working back button.
                try
                {
                    if (s_mainMenuFooter is not null && s_screenFooterSetBackAction is not null)
                    {
                        var footer = s_mainMenuFooter.GetValue(mm);
                        if (footer is not null) s_screenFooterSetBackAction.Invoke(footer, null);
                    }
                }
                catch (Exception ex) { Debug.LogWarning("[DartBridge] Footer.SetBackAction: " + ex.Message); }

                // 3. Header.ToggleTabsInput(false, false).
                try
                {
                    if (s_mainMenuHeader is not null && s_mainMenuHeaderToggleTabs is not null)
                    {
                        var header = s_mainMenuHeader.GetValue(mm);
                        if (header is not null) s_mainMenuHeaderToggleTabs.Invoke(header, new object[] { false, false });
                    }
                }
                catch (Exception ex) { Debug.LogWarning("[DartBridge] Header.ToggleTabsInput: " + ex.Message); }

                // 4. The actual screen transition to CharacterSelectOnline.
                try
                {
                    if (s_mainMenuChangeScreen is not null)
                    {
                        // The third argument is true here, while TryChangeMainMenuScreen passes
                        // false for the hub and create transitions.
                        s_mainMenuChangeScreen.Invoke(mm, new object[] { "CharacterSelectOnline", "", true });
                        Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_changed_screen to=CharacterSelectOnline");
                    }
                    else
                    {
                        Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_skip reason=change_screen_method_null");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[DartBridge] ChangeScreen(CharacterSelectOnline): " + ex.Message);
                    Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_change_screen_threw " + ex.GetType().Name);
                }

                // 5. Hide the leaning header on the new screen.
                try
                {
                    if (s_mainMenuLeaningHeader is not null && s_mainMenuHeaderHide is not null)
                    {
                        var lh = s_mainMenuLeaningHeader.GetValue(mm);
                        if (lh is not null) s_mainMenuHeaderHide.Invoke(lh, null);
                    }
                }
                catch (Exception ex) { Debug.LogWarning("[DartBridge] LeaningHeader.Hide: " + ex.Message); }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] TryFinishJoinLobbyUI: " + ex.Message);
            }
        }

        // Re-fire the finish-join UI a few times after the join so the
        // game's lobby presenter gets another chance to finish building.
        private static System.Collections.IEnumerator FinishJoinLobbyUIRetryCo()
        {
            // Six retries spread over ~6 s, stopping early once we are on
            // the lobby UI or have left the room.
            float[] retryDelays = new float[] { 0.15f, 0.35f, 0.60f, 1.0f, 1.6f, 2.2f };
            // Delays are waited in sequence, so checks happen about 0.15, 0.5, 1.1, 2.1, 3.7 and
            // 5.9 seconds after start. The timing uses real time, unaffected by Time.timeScale.
            for (int i = 0; i < retryDelays.Length; i++)
            {
                yield return new UnityEngine.WaitForSecondsRealtime(retryDelays[i]);
                try
                {
                    // Leaving the room ends the coroutine, so the menu is never pushed forward
                    // after the player has left.
                    if (!IsInPhotonRoom())
                    {
                        Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_retry_abort no_longer_in_room idx=" + i);
                        yield break;
                    }
                    var currentScreen = TryGetCurrentMainMenuScreenID();
                    // Either screen ID counts as done. A null ID from a failed read counts as not
                    // done, and another TryFinishJoinLobbyUI runs.
                    if (currentScreen == "CharacterSelectOnline" || currentScreen == "LobbyMenu")
                    {
                        Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_retry_abort already_on_lobby screen=" + currentScreen + " idx=" + i);
                        yield break;
                    }
                    Dart.Runtime.DartNet.Notify("ERROR finish_join_ui_retry idx=" + i);
                    TryFinishJoinLobbyUI();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[DartBridge] retry FinishJoinLobbyUI: " + ex.Message);
                }
            }
        }

        // Read the current MainMenu screen id so the retry coroutine
        // can decide whether we're already on the lobby UI. Null on
        // any failure, which causes the caller to assume we're not.
        private static string TryGetCurrentMainMenuScreenID()
        {
            try
            {
                // Null when the menu bindings are incomplete; the retry coroutine then keeps
                // retrying until its delays run out.
                if (!EnsureMainMenuBindingsResolved()) return null;
                if (s_gmInstanceField is null || s_gmUIManagerField is null || s_uiMgrMainMenuProp is null)
                    return null;
                var gm = s_gmInstanceField.GetValue(null);
                if (gm is null) return null;
                var ui = s_gmUIManagerField.GetValue(gm);
                if (ui is null) return null;
                var mm = s_uiMgrMainMenuProp.GetValue(ui, null);
                if (mm is null && s_mainMenuType is not null) mm = UnityEngine.Object.FindObjectOfType(s_mainMenuType);
                if (mm is null) return null;
                var curProp = mm.GetType().GetProperty("CurrentScreenID",
                    BindingFlags.Public | BindingFlags.Instance);
                if (curProp is null) return null;
                return curProp.GetValue(mm, null) as string;
            }
            catch { return null; }
        }

        // ----- internals -----

        // Resolves StellarManager / StellarEvents and the OnlineSystem +
        // MatchmakingSystem members. Runs once; the result is cached.
        private static bool EnsureResolved()
        {
            // The flag is set before any work, so a failed pass is never repeated. Every later
            // call returns the cached false for as long as these statics live.
            if (s_resolved) return s_resolveOk;
            s_resolved = true;
            try
            {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (s_stellarManagerType is null) s_stellarManagerType = a.GetType("StellarManager", false);
                    if (s_eventsType is null) s_eventsType = a.GetType("StellarEvents", false);
                    if (s_stellarManagerType is not null && s_eventsType is not null) break;
                }
                if (s_stellarManagerType is null)
                {
                    Debug.LogWarning("[DartBridge] StellarManager not found");
                    return s_resolveOk = false;
                }
                s_smInstanceField = s_stellarManagerType.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                s_smOnlineSystemField = s_stellarManagerType.GetField("OnlineSystem", BindingFlags.Public | BindingFlags.Instance);
                if (s_smInstanceField is null || s_smOnlineSystemField is null)
                {
                    Debug.LogWarning("[DartBridge] StellarManager.Instance / OnlineSystem fields not found");
                    return s_resolveOk = false;
                }
                // OnlineSystem members are looked up on the field's declared type, not on a
                // runtime object, so no game instance needs to exist yet.
                var osType = s_smOnlineSystemField.FieldType;
                s_osMatchmakingField = osType.GetField("MatchmakingSystem", BindingFlags.Public | BindingFlags.Instance);
                if (s_osMatchmakingField is null)
                {
                    Debug.LogWarning("[DartBridge] StellarOnlineSystem.MatchmakingSystem field not found");
                    return s_resolveOk = false;
                }
                s_osIsConnected = osType.GetProperty("IsConnected", BindingFlags.Public | BindingFlags.Instance);
                s_osIsInPhotonRoom = osType.GetProperty("IsInPhotonRoom", BindingFlags.Public | BindingFlags.Instance);
                s_osConnectOnline = osType.GetMethod("ConnectOnline", BindingFlags.Public | BindingFlags.Instance);
                s_osCurrentRegion = osType.GetProperty("CurrentOnlineRegion", BindingFlags.Public | BindingFlags.Instance);

                // When several public methods qualify, the last one enumerated is kept.
                // JoinLobbyWithPhotonRoomID is taken whatever its parameter count, while
                // TryJoinRoom always passes three arguments.
                foreach (var m in s_osMatchmakingField.FieldType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name == "CreateLobby" && m.GetParameters().Length == 7) s_createLobby = m;
                    if (m.Name == "JoinLobbyWithPhotonRoomID") s_joinLobby = m;
                    if (m.Name == "LeaveLobby" && m.GetParameters().Length == 0) s_mmLeaveLobby = m;
                }

                // The diagnostic and completion hooks are installed during this first resolve, so
                // they are in place before any create or join is issued.
                if (s_eventsType is not null)
                {
                    s_evJoined = s_eventsType.GetField("JoinedPhotonRoom", BindingFlags.Public | BindingFlags.Static);
                    if (s_evJoined is not null) s_evJoinedDelegateType = s_evJoined.FieldType;
                    s_evLobbyCreate = s_eventsType.GetField("LobbyCreationResult", BindingFlags.Public | BindingFlags.Static);
                    s_evLobbyJoin = s_eventsType.GetField("LobbyJoinResult", BindingFlags.Public | BindingFlags.Static);
                    s_evConnected = s_eventsType.GetField("ConnectedToPhotonServers", BindingFlags.Public | BindingFlags.Static);
                    s_evConnectOn = s_eventsType.GetField("ConnectOnline", BindingFlags.Public | BindingFlags.Static);
                    s_evOnlineDisc = s_eventsType.GetField("OnlineDisconnection", BindingFlags.Public | BindingFlags.Static);
                    InstallDiagnosticEvents();
                }

                // One of the two entry points is enough. TryCreateRoom and TryJoinRoom each check
                // their own MethodInfo before use.
                s_resolveOk = s_createLobby is not null || s_joinLobby is not null;
                if (!s_resolveOk)
                    Debug.LogWarning("[DartBridge] Matchmaking methods not found via reflection.");
                else
                    Debug.Log("[DartBridge] Resolved. createLobby=" + (s_createLobby != null) + " joinLobby=" + (s_joinLobby != null) + " evJoined=" + (s_evJoined != null));
                return s_resolveOk;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] resolve failed: " + ex);
                return s_resolveOk = false;
            }
        }

        // ----- diagnostic plumbing -----

        // One-shot flag: handlers for StellarEvents.LobbyCreationResult,
        // LobbyJoinResult, ConnectedToPhotonServers, ConnectOnline and
        // OnlineDisconnection are installed once so the trace shows every
        // state boundary in the lobby create / join flow.
        private static bool s_diagInstalled = false;

        // ---- runtime region switching ----

        // Lazily binds:
        //   (1) GameManager.SaveManager → SaveManager.Data → SaveData.OnlineRegion
        //       + SaveManager.Save(),
        //   (2) StellarOnlineSystem.Client (or any LoadBalancingClient field),
        //   (3) the client's ConnectToRegionMaster(string), Disconnect() and
        //       BestRegionSummaryFromStorage.
        // Re-attempted until the client + ConnectToRegionMaster bindings
        // resolve; REGION_SETTER_BINDINGS is notified when the resolved
        // state changes.
        private static void EnsureRegionSetterResolved()
        {
            // Returns early only when an earlier pass bound both the client field and
            // ConnectToRegionMaster. Otherwise every call rescans the assemblies and logs the
            // binding state, so bindings that need a live OnlineSystem can appear on a later call.
            bool alreadyResolved = s_osClientField is not null && s_clientConnectToRegionMaster is not null;
            if (s_regionSetterTried && alreadyResolved) return;
            s_regionSetterTried = true;
            try
            {
                Type gmT = null, smT = null, sdT = null;
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (gmT is null) gmT = a.GetType("GameManager", false);
                    if (smT is null) smT = a.GetType("SaveManager", false);
                    if (sdT is null) sdT = a.GetType("SaveData", false);
                    if (gmT is not null && smT is not null && sdT is not null) break;
                }
                if (gmT is not null)
                {
                    if (s_gmSaveManagerField is null)
                        s_gmSaveManagerField = gmT.GetField("SaveManager", BindingFlags.Public | BindingFlags.Instance);
                    if (s_gmInstanceField is null)
                        s_gmInstanceField = gmT.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
                }
                if (smT is not null)
                {
                    if (s_smDataField is null)
                        s_smDataField = smT.GetField("Data", BindingFlags.Public | BindingFlags.Instance);
                    if (s_smSaveMethod is null)
                        s_smSaveMethod = smT.GetMethod("Save", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                }
                if (sdT is not null && s_saveDataOnlineRegionField is null)
                    s_saveDataOnlineRegionField = sdT.GetField("OnlineRegion", BindingFlags.Public | BindingFlags.Instance);

                // The online system type comes from the declared type of
                // StellarManager.OnlineSystem when EnsureResolved has bound it. Otherwise the
                // runtime type of the live object is used.
                Type osT = null;
                if (s_smOnlineSystemField is not null)
                    osT = s_smOnlineSystemField.FieldType;
                if (osT is null)
                {
                    try
                    {
                        var os = GetOnlineSystem();
                        if (os is not null) osT = os.GetType();
                    }
                    catch { }
                }
                if (osT is not null && s_osClientField is null)
                {
                    s_osClientField = osT.GetField("Client", BindingFlags.Public | BindingFlags.Instance)
                        ?? osT.GetField("Client", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (s_osClientField is null)
                    {
                        // Fall back to any field whose type derives from LoadBalancingClient.
                        foreach (var f in osT.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        {
                            // Walks each field type's base chain by simple name, so a field typed
                            // as a subclass of LoadBalancingClient also qualifies. The first such
                            // field in reflection order is taken.
                            for (var t = f.FieldType; t is not null && t != typeof(object); t = t.BaseType)
                            {
                                if (t.Name == "LoadBalancingClient")
                                {
                                    s_osClientField = f;
                                    break;
                                }
                            }
                            if (s_osClientField is not null) break;
                        }
                    }
                }
                if (s_osClientField is not null)
                {
                    var clientT = s_osClientField.FieldType;
                    // Disconnect is looked up among public parameterless methods of the field's
                    // declared type, inherited public ones included.
                    if (s_clientDisconnect is null)
                        s_clientDisconnect = clientT.GetMethod("Disconnect", new Type[0]);
                    const BindingFlags anyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                    // Reflection on a derived type does not return private members of its base
                    // types, so the chain is walked one level at a time. The walk stops once
                    // ConnectToRegionMaster and one best-region binding are found.
                    for (var t = clientT; t is not null && t != typeof(object); t = t.BaseType)
                    {
                        if (s_clientConnectToRegionMaster is null)
                            s_clientConnectToRegionMaster = t.GetMethod("ConnectToRegionMaster", anyInstance, null, new Type[] { typeof(string) }, null);
                        if (s_clientBestRegionSummaryProp is null)
                            s_clientBestRegionSummaryProp = t.GetProperty("BestRegionSummaryFromStorage", anyInstance);
                        if (s_clientBestRegionSummaryField is null)
                            s_clientBestRegionSummaryField = t.GetField("bestRegionSummaryFromStorage", anyInstance)
                                ?? t.GetField("BestRegionSummaryFromStorage", anyInstance);
                        if (s_clientConnectToRegionMaster is not null &&
                            (s_clientBestRegionSummaryProp is not null || s_clientBestRegionSummaryField is not null))
                            break;
                    }
                }

                bool resolved = s_osClientField is not null && s_clientConnectToRegionMaster is not null;
                Debug.Log("[DartBridge] EnsureRegionSetterResolved: gmInst=" + (s_gmInstanceField != null) +
                    " gmSave=" + (s_gmSaveManagerField != null) +
                    " smData=" + (s_smDataField != null) +
                    " sdRegion=" + (s_saveDataOnlineRegionField != null) +
                    " osClient=" + (s_osClientField != null) +
                    " disconnect=" + (s_clientDisconnect != null) +
                    " smSave=" + (s_smSaveMethod != null) +
                    " connectToRegion=" + (s_clientConnectToRegionMaster != null) +
                    " bestRegionProp=" + (s_clientBestRegionSummaryProp != null) +
                    " bestRegionField=" + (s_clientBestRegionSummaryField != null) +
                    " smOSField=" + (s_smOnlineSystemField != null) +
                    " resolved=" + resolved);
                // Sent only when the resolved state differs from the last one sent. The last state
                // starts as false, so an unresolved first pass sends nothing and the first
                // successful pass sends one line.
                if (resolved != s_regionSetterLastNotifyResolved)
                {
                    s_regionSetterLastNotifyResolved = resolved;
                    Dart.Runtime.DartNet.Notify(
                        "REGION_SETTER_BINDINGS resolved=" + (resolved ? 1 : 0) +
                        " os_client=" + (s_osClientField is not null ? 1 : 0) +
                        " ctrm=" + (s_clientConnectToRegionMaster is not null ? 1 : 0) +
                        " disconnect=" + (s_clientDisconnect is not null ? 1 : 0) +
                        " best_prop=" + (s_clientBestRegionSummaryProp is not null ? 1 : 0) +
                        " best_field=" + (s_clientBestRegionSummaryField is not null ? 1 : 0) +
                        " sm_os=" + (s_smOnlineSystemField is not null ? 1 : 0));
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] EnsureRegionSetterResolved failed: " + ex.Message);
            }
        }

        // Nudge Photon to connect to a specific region immediately:
        //   1. write the region into the live OnlineSystem's CurrentOnlineRegion,
        //   2. clear the client's BestRegionSummaryFromStorage,
        //   3. dispatch ConnectToRegionMaster(code).
        // Builds without ConnectToRegionMaster fall back to Disconnect().
        public static bool ForceConnectToRegionMaster(string photonCode)
        {
            // Null or empty codes are rejected before normalization. For example, "US West" is
            // dialed as "usw".
            if (string.IsNullOrEmpty(photonCode)) return false;
            photonCode = NormalizeRegionCode(photonCode);
            try
            {
                EnsureRegionSetterResolved();
                object os = GetOnlineSystem();
                if (os is null)
                {
                    Dart.Runtime.DartNet.Notify("REGION_FORCE_RECONNECT region=" + photonCode
                        + " dispatched=0 best_nuked=0 used_ctrm=0 reason=os_null");
                    return false;
                }
                if (s_osClientField is null)
                {
                    // Binding is broken — emit a distinct reason so the log post-mortem doesn't
                    // conflate "Client is transiently null" with "our binding is unresolved."
                    Dart.Runtime.DartNet.Notify("REGION_FORCE_RECONNECT region=" + photonCode
                        + " dispatched=0 best_nuked=0 used_ctrm=0"
                        + " reason=os_client_field_unbound");
                    return false;
                }
                object client = s_osClientField.GetValue(os);
                if (client is null)
                {
                    Dart.Runtime.DartNet.Notify("REGION_FORCE_RECONNECT region=" + photonCode
                        + " dispatched=0 best_nuked=0 used_ctrm=0 reason=client_null");
                    return false;
                }

                // Keep the OnlineSystem's current-region property in sync
                // before the reconnect.
                try
                {
                    // Written only when the property has a setter. A throw here is ignored,
                    // because the reconnect below does not depend on it.
                    if (s_osCurrentRegion is not null && s_osCurrentRegion.CanWrite)
                        s_osCurrentRegion.SetValue(os, photonCode, null);
                }
                catch { }

                // Clear the stored best-region summary so it doesn't
                // override the requested region.
                bool bestNuked = false;
                try
                {
                    // The property is preferred when writable; otherwise the field is written.
                    // bestNuked only reports whether the write happened.
                    if (s_clientBestRegionSummaryProp is not null && s_clientBestRegionSummaryProp.CanWrite)
                    {
                        s_clientBestRegionSummaryProp.SetValue(client, "", null);
                        bestNuked = true;
                    }
                    else if (s_clientBestRegionSummaryField is not null)
                    {
                        s_clientBestRegionSummaryField.SetValue(client, "");
                        bestNuked = true;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[DartBridge] BestRegion clear failed: " + ex.Message);
                }

                bool dispatched = false;
                // dispatched means a call was made without throwing, not that the new region
                // connected. AutoRoomFlow watches IsConnected and CurrentOnlineRegion to see that.
                if (s_clientConnectToRegionMaster is not null)
                {
                    try
                    {
                        s_clientConnectToRegionMaster.Invoke(client, new object[] { photonCode });
                        dispatched = true;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[DartBridge] ConnectToRegionMaster threw: " + ex.Message);
                    }
                }
                else
                {
                    Debug.LogWarning("[DartBridge] ForceConnectToRegionMaster: ConnectToRegionMaster not bound, falling back to Disconnect");
                    // Disconnect-only fallback for builds without ConnectToRegionMaster.
                    if (s_clientDisconnect is not null)
                    {
                        try
                        {
                            s_clientDisconnect.Invoke(client, null);
                            dispatched = true;
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning("[DartBridge] fallback Disconnect threw: " + ex.Message);
                        }
                    }
                }

                Debug.Log("[DartBridge] ForceConnectToRegionMaster(" + photonCode
                    + ") dispatched=" + dispatched
                    + " bestNuked=" + bestNuked
                    + " usedConnectToRegion=" + (s_clientConnectToRegionMaster is not null));
                Dart.Runtime.DartNet.Notify("REGION_FORCE_RECONNECT region=" + photonCode
                    + " dispatched=" + (dispatched ? 1 : 0)
                    + " best_nuked=" + (bestNuked ? 1 : 0)
                    + " used_ctrm=" + (s_clientConnectToRegionMaster is not null ? 1 : 0));
                // True for either the ConnectToRegionMaster dispatch or the Disconnect fallback.
                // The used_ctrm token in the notify line tells the two apart.
                return dispatched;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] ForceConnectToRegionMaster failed: " + ex);
                return false;
            }
        }

        /// <summary>Read GameManager.SaveManager.Data.OnlineRegion — the
        /// preferred Photon region string. Returns null if any binding is
        /// missing.</summary>
        public static string GetPreferredRegion()
        {
            try
            {
                // EnsureRegionSetterResolved is where the SaveData bindings are made. The stored
                // string is returned as is, without normalization.
                EnsureRegionSetterResolved();
                if (s_gmInstanceField is null || s_gmSaveManagerField is null ||
                    s_smDataField is null || s_saveDataOnlineRegionField is null)
                    return null;
                var gm = s_gmInstanceField.GetValue(null);
                if (gm is null) return null;
                var sm = s_gmSaveManagerField.GetValue(gm);
                if (sm is null) return null;
                var data = s_smDataField.GetValue(sm);
                if (data is null) return null;
                return s_saveDataOnlineRegionField.GetValue(data) as string;
            }
            catch { return null; }
        }
        /// <summary>
        /// Writes the normalized code to SaveData.OnlineRegion and calls SaveManager.Save, without
        /// touching the live online system or reconnecting. A value that is equal ignoring case
        /// returns true with no write and no save. A failing Save is only logged, and the method
        /// still returns true because the in-memory field changed.
        /// </summary>
        public static bool PersistPreferredRegionToSaveData(string photonCode)
        {
            if (string.IsNullOrEmpty(photonCode)) return false;
            photonCode = NormalizeRegionCode(photonCode);
            try
            {
                EnsureRegionSetterResolved();
                if (s_gmInstanceField is null || s_gmSaveManagerField is null ||
                    s_smDataField is null || s_saveDataOnlineRegionField is null)
                {
                    Debug.LogWarning("[DartBridge] PersistPreferredRegionToSaveData: bindings unresolved");
                    return false;
                }
                object gm = s_gmInstanceField.GetValue(null);
                if (gm is null) return false;
                object sm = s_gmSaveManagerField.GetValue(gm);
                if (sm is null) return false;
                object data = s_smDataField.GetValue(sm);
                if (data is null) return false;
                string existing = s_saveDataOnlineRegionField.GetValue(data) as string;
                // Example: a stored "EU" and a requested "Europe" (normalized to "eu") compare
                // equal, so nothing is written or saved.
                if (string.Equals(existing, photonCode, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.Log("[DartBridge] PersistPreferredRegionToSaveData(" + photonCode + ") no-op (already=" + existing + ")");
                    return true;
                }
                s_saveDataOnlineRegionField.SetValue(data, photonCode);
                try { if (s_smSaveMethod is not null) s_smSaveMethod.Invoke(sm, null); }
                catch (Exception saveEx) { Debug.LogWarning("[DartBridge] PersistPreferredRegionToSaveData: Save threw: " + saveEx.Message); }
                Debug.Log("[DartBridge] PersistPreferredRegionToSaveData(" + photonCode + ") wrote (was=" + (existing ?? "?") + ")");
                Dart.Runtime.DartNet.Notify("REGION_PREFERRED_SET region=" + photonCode + " before=" + (string.IsNullOrEmpty(existing) ? "?" : existing) + " wrote=1");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] PersistPreferredRegionToSaveData threw: " + ex);
                return false;
            }
        }

        /// <summary>Write SaveData.OnlineRegion (persisted via
        /// SaveManager.Save) AND StellarOnlineSystem.CurrentOnlineRegion
        /// together, so the next connect dials the new region. If already
        /// connected but not in a room, also forces a reconnect to the new
        /// region.</summary>
        public static bool SetPreferredRegion(string photonCode)
        {
            // Writes both the saved preference and the live region, then reconnects if that is
            // possible outside a room. The return value reflects only whether the SaveData write
            // stuck.
            if (string.IsNullOrEmpty(photonCode)) return false;
            photonCode = NormalizeRegionCode(photonCode);
            try
            {
                EnsureRegionSetterResolved();
                if (s_gmInstanceField is null || s_gmSaveManagerField is null ||
                    s_smDataField is null || s_saveDataOnlineRegionField is null)
                {
                    Debug.LogWarning("[DartBridge] SetPreferredRegion: bindings unresolved gmInst=" +
                        (s_gmInstanceField != null) + " gmSave=" + (s_gmSaveManagerField != null) +
                        " smData=" + (s_smDataField != null) + " sdRegion=" + (s_saveDataOnlineRegionField != null));
                    return false;
                }
                object gm = s_gmInstanceField.GetValue(null);
                if (gm is null) { Debug.LogWarning("[DartBridge] SetPreferredRegion: GameManager.Instance null"); return false; }
                object sm = s_gmSaveManagerField.GetValue(gm);
                if (sm is null) { Debug.LogWarning("[DartBridge] SetPreferredRegion: SaveManager null"); return false; }
                object data = s_smDataField.GetValue(sm);
                if (data is null) { Debug.LogWarning("[DartBridge] SetPreferredRegion: SaveData null"); return false; }
                string before = s_saveDataOnlineRegionField.GetValue(data) as string;

                // Write the SaveData field, read it back to verify, and
                // persist via SaveManager.Save.
                s_saveDataOnlineRegionField.SetValue(data, photonCode);
                // Reading the field back confirms the write. ok becomes the return value and also
                // gates the reconnect logic below.
                string after = s_saveDataOnlineRegionField.GetValue(data) as string;
                bool ok = string.Equals(after, photonCode, StringComparison.OrdinalIgnoreCase);

                // Save is attempted even when the read-back did not match, and its failure does
                // not change the result.
                try { if (s_smSaveMethod is not null) s_smSaveMethod.Invoke(sm, null); }
                catch (Exception saveEx) { Debug.LogWarning("[DartBridge] SaveManager.Save threw: " + saveEx.Message); }

                // Also override CurrentOnlineRegion on the live OnlineSystem
                // so the next dial doesn't read a stale value.
                try
                {
                    object os = GetOnlineSystem();
                    if (os is not null && s_osCurrentRegion is not null && s_osCurrentRegion.CanWrite)
                        s_osCurrentRegion.SetValue(os, photonCode, null);
                }
                catch { /* CurrentOnlineRegion is the optimization; SaveData is the load-bearing field */ }

                // If we're connected but not in a room, reconnect to the
                // new region right away.
                bool liveReconnect = false;
                // Being connected at all marks a pending switch for AutoRoomFlow, even inside a
                // room. An immediate reconnect is made only outside a room. Example: connected and
                // in a room gives a pending switch but no reconnect; connected in the lobby gives
                // both; offline gives neither.
                if (ok)
                {
                    try
                    {
                        object os = GetOnlineSystem();
                        bool isConnected = false; bool inRoom = false;
                        if (os is not null && s_osIsConnected is not null)
                            isConnected = (bool)s_osIsConnected.GetValue(os);
                        if (os is not null && s_osIsInPhotonRoom is not null)
                            inRoom = (bool)s_osIsInPhotonRoom.GetValue(os);
                        if (isConnected)
                        {
                            s_regionSwitchPending = true;
                        }
                        if (isConnected && !inRoom)
                        {
                            liveReconnect = ForceConnectToRegionMaster(photonCode);
                        }
                    }
                    catch { }
                }
                Debug.Log("[DartBridge] SetPreferredRegion(" + photonCode + ") before=" + before + " after=" + after + " wrote=" + ok + " live_reconnect=" + liveReconnect);
                Dart.Runtime.DartNet.Notify(
                    "REGION_PREFERRED_SET region=" + photonCode +
                    " before=" + (string.IsNullOrEmpty(before) ? "?" : before) +
                    " wrote=" + (ok ? 1 : 0));
                // The reconnect outcome is only logged. The caller learns only whether the saved
                // preference was written.
                return ok;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] SetPreferredRegion threw: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Changes only the live StellarOnlineSystem.CurrentOnlineRegion, not SaveData, and
        /// reconnects when connected outside a room. It returns whether that property was written.
        /// Unlike the other setters, it needs EnsureResolved to succeed.
        /// </summary>
        public static bool TrySetOnlineRegion(string photonCode)
        {
            if (string.IsNullOrEmpty(photonCode)) return false;
            photonCode = NormalizeRegionCode(photonCode);
            try
            {
                if (!EnsureResolved()) { Debug.LogWarning("[DartBridge] TrySetOnlineRegion: EnsureResolved false"); return false; }
                EnsureRegionSetterResolved();
                bool wrote = false;
                // Primary write surface: StellarOnlineSystem.CurrentOnlineRegion.
                object os = GetOnlineSystem();
                if (os is not null && s_osCurrentRegion is not null && s_osCurrentRegion.CanWrite)
                {
                    try { s_osCurrentRegion.SetValue(os, photonCode, null); wrote = true; }
                    catch (Exception ex) { Debug.LogWarning("[DartBridge] set CurrentOnlineRegion failed: " + ex.Message); }
                }
                bool wasConnected = false;
                bool inRoom = false;
                try
                {
                    wasConnected = os is not null && s_osIsConnected is not null && (bool)s_osIsConnected.GetValue(os);
                }
                catch { }
                try
                {
                    inRoom = os is not null && s_osIsInPhotonRoom is not null && (bool)s_osIsInPhotonRoom.GetValue(os);
                }
                catch { }
                // Connected but not in a room: reconnect to the new region now.
                bool disconnected = false;
                if (wasConnected && !inRoom)
                {
                    disconnected = ForceConnectToRegionMaster(photonCode);
                }
                // A successful write while the Photon link is alive marks a
                // pending region switch for AutoRoomFlow.
                if (wrote && wasConnected)
                {
                    // Set when the live property was written while connected, so AutoRoomFlow
                    // reconnects before its next create or join.
                    s_regionSwitchPending = true;
                }
                if (wrote && !wasConnected)
                {
                    // Cleared when the write happened while offline. When nothing was written, the
                    // pending flag is left as it was.
                    s_regionSwitchPending = false;
                }
                Debug.Log("[DartBridge] TrySetOnlineRegion(" + photonCode + ") wrote=" + wrote + " was_connected=" + wasConnected + " in_room=" + inRoom + " disconnected=" + disconnected);
                Dart.Runtime.DartNet.Notify(
                    "REGION_SWITCH region=" + photonCode +
                    " wrote=" + (wrote ? 1 : 0) +
                    " was_connected=" + (wasConnected ? 1 : 0) +
                    " in_room=" + (inRoom ? 1 : 0) +
                    " disconnected=" + (disconnected ? 1 : 0));
                return wrote;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] TrySetOnlineRegion failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Maps a code or friendly name to a display label through NormalizeRegionCode; null or
        /// empty means not connected. Example: "US_West" normalizes to "usw" and shows "USA, West".
        /// An unknown "xyz" is logged by NormalizeRegionCode and returned as "XYZ", upper-cased
        /// from the original input.
        /// </summary>
        public static string PrettyRegion(string code)
        {
            if (string.IsNullOrEmpty(code)) return "(not connected)";
            string c = (NormalizeRegionCode(code) ?? "").Trim().ToLowerInvariant();
            switch (c)
            {
                case "eu":   return "Europe";
                // "us" and "use" show the same label, although NormalizeRegionCode keeps them as
                // distinct codes.
                case "us":   return "USA, East";
                case "use":  return "USA, East";
                case "usw":  return "USA, West";
                case "cae":  return "Canada, East";
                case "sa":   return "South America";
                case "asia": return "Asia";
                case "jp":   return "Japan";
                case "kr":   return "South Korea";
                case "hk":   return "Hong Kong";
                case "sg":   return "Singapore";
                case "in":   return "India";
                case "au":   return "Australia";
                case "za":   return "South Africa";
                case "ru":   return "Russia";
                case "rue":  return "Russia, East";
                case "tr":   return "Turkey";
                default:     return code.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Accepts any of the region naming conventions a player or the
        /// network might present and returns the canonical Photon code.
        /// Friendly display names are included for human inputs. Unknown
        /// values are passed through lower-cased.
        /// </summary>
        public static string NormalizeRegionCode(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            // Underscores and hyphens become spaces and runs of spaces collapse to one, so
            // "north__america" and "North-America" both become "north america" before the lookup.
            string k = input.Trim().ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
            while (k.Contains("  ")) k = k.Replace("  ", " ");
            switch (k)
            {
                case "eu":              return "eu";
                case "europe":          return "eu";
                // "na", "north america" and "us east" all map to "us", while "use" stays "use".
                // Code that compares regions sees "us" and "use" as different strings.
                case "us":              return "us";
                case "na":              return "us";
                case "north america":   return "us";
                case "us east":         return "us";
                case "use":             return "use";
                case "usw":             return "usw";
                case "us west":         return "usw";
                case "cae":             return "cae";
                case "canada":          return "cae";
                case "canada east":     return "cae";
                case "sa":              return "sa";
                case "south america":   return "sa";
                case "asia":            return "asia";
                case "jp":              return "jp";
                case "japan":           return "jp";
                case "kr":              return "kr";
                case "korea":           return "kr";
                case "south korea":     return "kr";
                case "hk":              return "hk";
                case "hong kong":       return "hk";
                case "sg":              return "sg";
                case "singapore":       return "sg";
                case "in":              return "in";
                case "india":           return "in";
                case "au":              return "au";
                case "australia":       return "au";
                case "za":              return "za";
                case "south africa":    return "za";
                case "ru":              return "ru";
                case "russia":          return "ru";
                case "rue":             return "rue";
                case "russia east":     return "rue";
                case "tr":              return "tr";
                case "turkey":          return "tr";
                default:
                    Debug.LogWarning("[DartBridge] NormalizeRegionCode: unknown region '" + input + "', passing through as-is");
                    // Unknown input comes back as the cleaned key, trimmed, lower-cased and
                    // space-collapsed. For example, " My_Region " returns "my region".
                    return k;
            }
        }

        /// <summary>
        /// Runs once. Each hook is attempted independently and is skipped when its event field was
        /// not found.
        /// </summary>
        private static void InstallDiagnosticEvents()
        {
            if (s_diagInstalled) return;
            s_diagInstalled = true;
            TryHookStaticEvent(s_evLobbyCreate, nameof(OnLobbyCreationResultProxy));
            TryHookStaticEvent(s_evLobbyJoin, nameof(OnLobbyJoinResultProxy));
            TryHookStaticEvent(s_evConnected, nameof(OnConnectedToPhotonServersProxy));
            TryHookStaticEvent(s_evConnectOn, nameof(OnConnectOnlineProxy));
            TryHookStaticEvent(s_evOnlineDisc, nameof(OnOnlineDisconnectionProxy));
        }

        /// <summary>
        /// Binds the named static proxy to the event field's delegate type and appends it to the
        /// static invocation list. A signature mismatch makes CreateDelegate return null, which is
        /// logged rather than thrown. Nothing is ever removed, so these proxies stay attached.
        /// </summary>
        private static void TryHookStaticEvent(FieldInfo field, string proxyName)
        {
            if (field is null) return;
            try
            {
                var mi = typeof(DartBridge).GetMethod(proxyName,
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (mi is null)
                {
                    Debug.LogWarning("[DartBridge] proxy method missing: " + proxyName);
                    return;
                }
                Delegate d = Delegate.CreateDelegate(field.FieldType, mi, false);
                if (d is null)
                {
                    Debug.LogWarning("[DartBridge] CreateDelegate failed for " + field.Name + " (expected " + field.FieldType.Name + ")");
                    return;
                }
                Delegate cur = (Delegate)field.GetValue(null);
                field.SetValue(null, Delegate.Combine(cur, d));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] hook " + field.Name + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles LobbyCreationResult for both create paths. A coordinator create whose finish
        /// event could not be hooked is completed here, and a direct create still pending is
        /// reported through FireRoomResult. For a join, or when nothing is pending, the event is
        /// only traced.
        /// </summary>
        public static void OnLobbyCreationResultProxy(bool success)
        {
            Debug.Log("[DartBridge] LobbyCreationResult success=" + success);
            Dart.Runtime.DartNet.Notify("ERROR lobby_creation_result success=" + success);
            // When the coordinator's CreatingLobbyFinish could not be
            // hooked, complete a StartLobbyCreationProcess create from
            // this event instead.
            if (s_creatingViaStartProcess && s_creatingFinishDelegate is null)
            {
                Debug.Log("[DartBridge] CreatingLobbyFinish not hooked - completing the create from LobbyCreationResult");
                Dart.Runtime.DartNet.Notify("ERROR room_create_step finish_via_lobby_creation_result");
                OnCreatingLobbyFinishProxy(success);
                return;
            }
            // JoinedPhotonRoom may already have finished this create. FireRoomResult cleared
            // s_pendingRoomName in that case, so this branch does not report twice.
            if (s_pendingRoomName is not null && s_pendingIsCreate)
            {
                FireRoomResult(success, success ? "" : "lobby_creation_result_false");
            }
        }

        /// <summary>
        /// Decides a join's final outcome, in this order: the single platform-lobby fallback,
        /// treating an already-live target room as success, bounded retries for retryable codes,
        /// and otherwise FireRoomResult. Events that arrive while no join is pending, or while a
        /// create is pending, are only traced.
        /// </summary>
        public static void OnLobbyJoinResultProxy(bool success, string errorCode)
        {
            // Spaces are replaced so the code stays a single token in the
            // notify line; it is also used as the failure reason.
            string safeCode = (errorCode ?? "").Replace(' ', '_');
            Debug.Log("[DartBridge] LobbyJoinResult success=" + success + " errorCode=\"" + errorCode + "\"");
            // An empty code prints as (empty), so the token is never blank.
            Dart.Runtime.DartNet.Notify("ERROR lobby_join_result success=" + success + " code=" + (safeCode.Length == 0 ? "(empty)" : safeCode));

            // Only act while a join is in flight.
            if (s_pendingRoomName is not null && !s_pendingIsCreate)
            {
                // The Photon join succeeded but the platform lobby join
                // failed: retry once without the platform lobby.
                if (!success &&
                    string.Equals(errorCode, "ErrorJoiningLobby", StringComparison.OrdinalIgnoreCase) &&
                    s_photonJoinedPending && s_joinRetryPlatform && !s_platformFallbackUsed)
                {
                    // The fallback needs all of these: the code is ErrorJoiningLobby,
                    // JoinedPhotonRoom reported success for this attempt, the attempt used the
                    // platform lobby, and the fallback has not yet run for this join. The retry
                    // passes platformLobby false and a budget of 0, so a failure of that attempt
                    // goes straight to a final failure.
                    string target = s_pendingRoomName;
                    s_platformFallbackUsed = true;
                    Dart.Runtime.DartNet.Notify("ERROR room_join_step platform_lobby_failed name=" + target + " -> retrying without platform lobby");
                    Debug.Log("[DartBridge] platform lobby join failed for " + target + " (Photon join was OK) - retrying once without the Steam lobby");
                    // Clearing the pending state removes the JoinedPhotonRoom handler. Further
                    // events for this attempt are ignored until the retry registers a new join.
                    ClearPendingJoin();
                    try
                    {
                        // The retry runs as a coroutine on DartNet.Instance. If there is no
                        // instance, nothing is started and no final result is sent for this join.
                        var d = DartNet.Instance;
                        if (d != null)
                            d.StartCoroutine(RetryJoinWhenReady(target, false, 0));
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[DartBridge] platform fallback start failed: " + ex.Message);
                    }
                    return;
                }
                // Checked before the retry logic, so a failure code that arrives after the client
                // actually entered the target room becomes a success.
                if (!success && IsAlreadyInRoomLive(s_pendingRoomName))
                {
                    // Already live in the target room — treat as success.
                    Dart.Runtime.DartNet.Notify("ERROR lobby_join_result_ignored already_in_room name=" + s_pendingRoomName);
                    success = true;
                }
                if (!success && IsRetryableJoinError(errorCode))
                {
                    // Same target — don't reset the retry counter.
                    string target = s_pendingRoomName;
                    // Example with the default budget of 4: five retryable failures for the same
                    // room produce attempts 1 to 4, and the fifth gives retry_exhausted and a
                    // failure result. A failure for a different room name restarts the count at 0.
                    if (!string.Equals(target, s_joinRetryRoomName, StringComparison.OrdinalIgnoreCase))
                    {
                        s_joinRetryRoomName = target;
                        s_joinRetryCount = 0;
                    }
                    if (s_joinRetryCount < s_joinMaxRetries)
                    {
                        s_joinRetryCount++;
                        int attempt = s_joinRetryCount;
                        Dart.Runtime.DartNet.Notify("ERROR room_join_step retry attempt=" + attempt + " max=" + s_joinMaxRetries + " name=" + target + " prev_code=" + (safeCode.Length == 0 ? "(empty)" : safeCode));
                        ClearPendingJoin();
                        try
                        {
                            var d = DartNet.Instance;
                            if (d != null)
                                d.StartCoroutine(RetryJoinWhenReady(target, s_joinRetryPlatform, s_joinMaxRetries));
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning("[DartBridge] retry start failed: " + ex.Message);
                        }
                        return;
                    }
                    Dart.Runtime.DartNet.Notify("ERROR room_join_step retry_exhausted name=" + target + " attempts=" + s_joinRetryCount);
                }
                // Reached for success, a non-retryable code or an exhausted budget. The retry
                // bookkeeping is reset before the final result, so the next join starts fresh.
                s_joinRetryRoomName = null;
                s_joinRetryCount = 0;
                s_joinRetryRegion = null;
                // An empty error code is reported as lobby_join_result_failed; otherwise the
                // underscored code is the reason.
                FireRoomResult(success, success ? "" : (safeCode.Length == 0 ? "lobby_join_result_failed" : safeCode));
            }
        }

        /// <summary>
        /// Only an empty code or ErrorJoiningLobby, compared ignoring case, counts as retryable.
        /// Every other code ends the join at once.
        /// </summary>
        private static bool IsRetryableJoinError(string errorCode)
        {
            if (string.IsNullOrEmpty(errorCode)) return true;  // empty is a silent Photon failure, often transient
            if (string.Equals(errorCode, "ErrorJoiningLobby", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Waits until the client is back on the master server (not in a
        // room) before re-issuing the join. Capped at 8 s so a dead link
        // still falls through to the failure path.
        private static System.Collections.IEnumerator RetryJoinWhenReady(string roomName, bool platformLobby, int maxRetries)
        {
            const float maxWaitSeconds = 8.0f;
            // The 8-second deadline counts from coroutine start in unscaled time and includes the
            // first 0.3-second wait. After that the state is polled every 0.25 seconds.
            var deadline = Time.unscaledTime + maxWaitSeconds;
            yield return new WaitForSecondsRealtime(0.3f);
            while (Time.unscaledTime < deadline)
            {
                bool inRoom = false;
                bool onMaster = false;
                try
                {
                    inRoom = IsInPhotonRoom();
                    onMaster = IsClientOnMaster();
                }
                catch { }
                // The original join actually landed in the target room:
                // report success instead of retrying.
                if (inRoom && IsAlreadyInRoomLive(roomName))
                {
                    // The pending state was cleared before this coroutine started, so it is
                    // restored here for FireRoomResult to report JOINED under this room name.
                    Dart.Runtime.DartNet.Notify("ERROR room_join_step retry_unneeded already_in_room name=" + roomName);
                    s_pendingRoomName = roomName;
                    s_pendingIsCreate = false;
                    FireRoomResult(true, "");
                    yield break;
                }
                // Not in a room and back on master — proceed with the retry.
                if (!inRoom && onMaster) break;
                yield return new WaitForSecondsRealtime(0.25f);
            }
            // Only true when the loop ran out of time. A break on master happens within the same
            // frame as its check, before the deadline, and skips this.
            if (Time.unscaledTime >= deadline)
            {
                Dart.Runtime.DartNet.Notify("ERROR room_join_step retry_abort client_not_ready name=" + roomName);
                // Re-establish the pending so FireRoomResult reports this join.
                s_pendingRoomName = roomName;
                s_pendingIsCreate = false;
                s_joinRetryRoomName = null;
                s_joinRetryCount = 0;
                s_joinRetryRegion = null;
                FireRoomResult(false, "client_not_ready_for_retry");
                yield break;
            }
            // One extra beat so the client state settles before we re-enter
            // JoinLobbyWithPhotonRoomID.
            yield return new WaitForSecondsRealtime(0.25f);

            Dart.Runtime.DartNet.Notify("ERROR room_join_step retry_invoking name=" + roomName + " platformLobby=" + platformLobby);
            try
            {
                // Re-applies the lobby mode and budget for this attempt, because TryJoinRoom
                // resets the platform flag. The region is the one stashed by the previous attempt,
                // and the retry counter carries over because the room name matches
                // s_joinRetryRoomName.
                SetNextJoinOptions(platformLobby, maxRetries);
                TryJoinRoom(roomName, s_joinRetryRegion);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] retry TryJoinRoom threw: " + ex.Message);
                Dart.Runtime.DartNet.Notify("ERROR room_join_failed retry_threw_" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Detaches the JoinedPhotonRoom handler and forgets the pending room without reporting
        /// anything. Unlike FireRoomResult, it leaves the join handshake flags and retry
        /// bookkeeping untouched, so a retry keeps its count and the fallback flag.
        /// </summary>
        private static void ClearPendingJoin()
        {
            if (s_pendingHandler is not null && s_evJoined is not null)
            {
                try
                {
                    Delegate cur = (Delegate)s_evJoined.GetValue(null);
                    Delegate next = Delegate.Remove(cur, s_pendingHandler);
                    s_evJoined.SetValue(null, next);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[DartBridge] pending unsubscribe failed: " + ex.Message);
                }
            }
            s_pendingHandler = null;
            s_pendingRoomName = null;
            s_pendingIsCreate = false;
        }

        // True when the local Photon client is ALREADY in a room matching
        // `roomName` (case-insensitive), by room name or room ID.
        public static bool IsAlreadyInRoomLive(string roomName)
        {
            if (string.IsNullOrEmpty(roomName)) return false;
            try
            {
                if (!IsInPhotonRoom()) return false;
                // The room ID is used only when the name cannot be read at all, not when the name
                // differs. Example: inside a room named "alpha" with ID "R1", asking for "R1"
                // returns false.
                string current = TryGetCurrentRoomName() ?? TryGetCurrentRoomID();
                return !string.IsNullOrEmpty(current) && string.Equals(current, roomName, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static bool IsClientOnMaster()
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null) return false;
                var om = gm.OnlineManager;
                if (om == null) return false;
                var onlineSystem = om.StellarSystem;
                if (onlineSystem == null) return false;
                var client = onlineSystem.Client;
                if (client is null) return false;
                // Cast to Photon Realtime's ClientState. JoinedLobby and ConnectedToMasterServer
                // count as on master; every other state, such as joining, in a room or
                // disconnected, does not.
                var state = (Photon.Realtime.ClientState)client.State;
                // On the master server: in the lobby or connected to master.
                return state == Photon.Realtime.ClientState.JoinedLobby
                    || state == Photon.Realtime.ClientState.ConnectedToMasterServer;
            }
            catch { return false; }
        }

        /// <summary>
        /// Single completion point for pending creates and joins. It captures the pending name and
        /// kind, tears down the pending handler and state, then reports. A caller that wants a
        /// result for a room must make it pending first, as RetryJoinWhenReady does; with nothing
        /// pending the report uses "?" and is treated as a join.
        /// </summary>
        private static void FireRoomResult(bool success, string failureReason)
        {
            string target = s_pendingRoomName ?? "?";
            // Read before the state below is cleared, because the report depends on both values.
            bool wasCreate = s_pendingIsCreate;

            // Unsubscribe first so we don't double-fire if the event arrives again.
            if (s_pendingHandler is not null && s_evJoined is not null)
            {
                try
                {
                    Delegate cur = (Delegate)s_evJoined.GetValue(null);
                    Delegate next = Delegate.Remove(cur, s_pendingHandler);
                    s_evJoined.SetValue(null, next);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[DartBridge] FireRoomResult unsubscribe failed: " + ex.Message);
                }
            }
            s_pendingHandler = null;
            s_pendingRoomName = null;
            s_pendingIsCreate = false;

            // Reset the join-only handshake flags after a join.
            if (!wasCreate)
            {
                // Joins reset the one-time fallback flag and restore the retry budget here, so a
                // SetNextJoinOptions budget lasts until one join finishes, retries included.
                s_photonJoinedPending = false;
                s_platformFallbackUsed = false;
                s_joinMaxRetries = JOIN_RETRY_MAX;
            }

            if (success)
            {
                string region = GetCurrentRegion() ?? "unknown";
                // This cached name is what IsAlreadyInRoom and ResendCurrentRoomNotification rely
                // on.
                s_currentRoomName = target;

                if (wasCreate)
                {
                    Dart.Runtime.DartNet.Notify("ROOM_CREATED " + target + " " + region);
                }
                else
                {
                    // Move the game UI forward now that this peer is in
                    // the target room.
                    try { TryFinishJoinLobbyUI(); }
                    catch (Exception ex) { Debug.LogWarning("[DartBridge] joiner FinishJoinLobbyUI: " + ex.Message); }
                    try
                    {
                        var host = DartNet.Instance;
                        // The first hand-off has just run. The coroutine repeats it over about six
                        // seconds until the menu reaches a lobby screen or the room is left.
                        if (host != null) host.StartCoroutine(FinishJoinLobbyUIRetryCo());
                    }
                    catch (Exception ex) { Debug.LogWarning("[DartBridge] FinishJoinLobbyUI retry start: " + ex.Message); }
                    Dart.Runtime.DartNet.Notify("JOINED " + target + " " + region);
                }
            }
            else
            {
                s_currentRoomName = null;
                string verb = wasCreate ? "room_create_failed" : "room_join_failed";
                Dart.Runtime.DartNet.Notify("ERROR " + verb + " " + (failureReason ?? "unknown"));
            }

            // Joins also raise a structured completion event so callers
            // get a clean success/failure boundary without parsing log text.
            if (!wasCreate)
            {
                // Copied to a local before the null check. Handler exceptions are logged and do
                // not affect the notifications already sent.
                var fin = RoomJoinFinished;
                if (fin is not null)
                {
                    try { fin(success, target, failureReason ?? ""); }
                    catch (Exception ex) { Debug.LogWarning("[DartBridge] RoomJoinFinished handler: " + ex.Message); }
                }
            }
        }

        public static void OnConnectedToPhotonServersProxy()
        {
            // Purely diagnostic; the connection proxies change no bridge state.
            Debug.Log("[DartBridge] ConnectedToPhotonServers fired");
            // Pair the event with the current snapshot for the post-mortem.
            Dart.Runtime.DartNet.Notify("ERROR connected_to_photon_servers region=" + (GetCurrentRegion() ?? "?") + " " + GetOnlineSnapshot());
        }

        public static void OnConnectOnlineProxy(bool success, string errorID)
        {
            // Spaces in errorID become underscores and an empty ID prints as (empty), which keeps
            // the line splittable on spaces.
            string safeErr = (errorID ?? "").Replace(' ', '_');
            Debug.Log("[DartBridge] ConnectOnline result success=" + success + " errorID=\"" + errorID + "\"");
            Dart.Runtime.DartNet.Notify("ERROR connect_online_result success=" + success + " errorID=" + (safeErr.Length == 0 ? "(empty)" : safeErr) + " " + GetOnlineSnapshot());
        }

        public static void OnOnlineDisconnectionProxy()
        {
            Debug.LogWarning("[DartBridge] OnlineDisconnection fired");
            Dart.Runtime.DartNet.Notify("ERROR online_disconnection " + GetOnlineSnapshot());
        }

        /// <summary>
        /// Returns MatchmakingSystem from the live online system and names the null link in err. It
        /// depends on EnsureResolved having bound s_osMatchmakingField.
        /// </summary>
        private static object GetMatchmakingSystem(out string err)
        {
            err = null;
            var onlineSystem = GetOnlineSystem();
            if (onlineSystem is null) { err = "OnlineSystem null (game not at main menu yet?)"; return null; }
            var mm = s_osMatchmakingField.GetValue(onlineSystem);
            if (mm is null) { err = "MatchmakingSystem null"; return null; }
            return mm;
        }


        /// <summary>
        /// Reads StellarManager.Instance, then its OnlineSystem field. Both fields must have been
        /// bound by EnsureResolved; callers that skip that step rely on their own catch blocks.
        /// </summary>
        private static object GetOnlineSystem()
        {
            var sm = s_smInstanceField.GetValue(null);
            if (sm is null) return null;
            return s_smOnlineSystemField.GetValue(sm);
        }

        // Defensive: if OnlineActive is off, force it back on so the
        // following create/join calls don't bail out.
        private static void EnsureOnlineActive(string context)
        {
            try
            {
                var os = GetOnlineSystem();
                if (os is null) return;
                // Only a public, writable OnlineActive property is used; a missing or read-only
                // one is left alone. A trace line is sent only when the value was actually
                // switched on.
                var prop = os.GetType().GetProperty("OnlineActive", BindingFlags.Instance | BindingFlags.Public);
                if (prop is null || !prop.CanWrite) return;
                bool current = false;
                try { current = (bool)prop.GetValue(os, null); } catch { }
                if (!current)
                {
                    prop.SetValue(os, true, null);
                    Dart.Runtime.DartNet.Notify("ERROR online_active_forced ctx=" + (context ?? "?"));
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] EnsureOnlineActive: " + ex.Message);
            }
        }

        // ---------- join confirm/cancel ----------

        private static void SubscribeOneShotJoinedEvent(string roomName)
        {
            if (s_evJoined is null || s_evJoinedDelegateType is null) return;
            try
            {
                var mi = typeof(DartBridge).GetMethod(nameof(OnJoinedPhotonRoomProxy),
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                // This CreateDelegate overload throws on a signature mismatch. The catch logs it
                // and s_pendingHandler stays unset, so the join depends on LobbyJoinResult alone,
                // and the platform fallback, which needs the latch, cannot trigger.
                var handler = Delegate.CreateDelegate(s_evJoinedDelegateType, mi);
                Delegate cur = (Delegate)s_evJoined.GetValue(null);
                Delegate next = Delegate.Combine(cur, handler);
                // Each call adds a new handler instance. FireRoomResult, ClearPendingJoin and
                // TryLeaveRoom remove only the one recorded in s_pendingHandler.
                s_evJoined.SetValue(null, next);
                s_pendingRoomName = roomName;
                s_pendingHandler = handler;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] subscribe failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Non-null while a create or join awaits its result. Every proxy checks it first and
        /// ignores events while it is null, and s_pendingIsCreate tells them which kind is pending.
        /// </summary>
        private static string s_pendingRoomName;
        private static Delegate s_pendingHandler;
        private static bool s_pendingIsCreate;

        /// <summary>
        /// Compared ignoring case. A pending create with that name also gives true, because the
        /// create/join flag is not checked.
        /// </summary>
        public static bool IsJoinPendingFor(string roomName)
        {
            if (string.IsNullOrEmpty(roomName) || string.IsNullOrEmpty(s_pendingRoomName)) return false;
            return string.Equals(s_pendingRoomName, roomName, StringComparison.OrdinalIgnoreCase);
        }

        // True when the cached current room matches `roomName` and the
        // client is still live in a Photon room.
        public static bool IsAlreadyInRoom(string roomName)
        {
            if (string.IsNullOrEmpty(roomName)) return false;
            // The name match uses only the cached s_currentRoomName. The live check below confirms
            // only that the client is in some Photon room.
            if (string.IsNullOrEmpty(s_currentRoomName)) return false;
            if (!string.Equals(s_currentRoomName, roomName, StringComparison.OrdinalIgnoreCase))
                return false;
            // Live verify guards against a stale cached room name after a
            // server-side disconnect.
            try
            {
                if (!EnsureResolved()) return false;
                var os = GetOnlineSystem();
                if (os is null || s_osIsInPhotonRoom is null) return false;
                return (bool)s_osIsInPhotonRoom.GetValue(os);
            }
            catch { return false; }
        }

        // Re-emit the ROOM_CREATED / JOINED notification for the current
        // room without touching the pending-join bookkeeping.
        public static void ResendCurrentRoomNotification(bool isCreate)
        {
            // The caller chooses the message kind. Nothing is sent when no room name is cached,
            // and the region is read fresh at call time.
            if (string.IsNullOrEmpty(s_currentRoomName)) return;
            string region = GetCurrentRegion() ?? "unknown";
            if (isCreate)
                Dart.Runtime.DartNet.Notify("ROOM_CREATED "
                    + s_currentRoomName + " " + region);
            else
                Dart.Runtime.DartNet.Notify("JOINED "
                    + s_currentRoomName + " " + region);
        }

        /// <summary>
        /// Handles JoinedPhotonRoom through the one-shot handler. For a join it only latches
        /// success, because OnLobbyJoinResultProxy decides the outcome; for a direct create it
        /// reports at once. With nothing pending it only logs.
        /// </summary>
        public static void OnJoinedPhotonRoomProxy(bool success, string message)
        {
            try
            {
                Debug.Log($"[DartBridge] JoinedPhotonRoom event: success={success} message=\"{message}\"");
                if (s_pendingRoomName is not null)
                {
                    if (!s_pendingIsCreate)
                    {
                        // Join path: latch and let FireRoomResult run
                        // from OnLobbyJoinResultProxy.
                        s_photonJoinedPending = success;
                        return;
                    }
                    // Spaces in the failure message become underscores, and a null message becomes
                    // "unknown".
                    FireRoomResult(success, success ? "" : (message ?? "unknown").Replace(' ', '_'));
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[DartBridge] OnJoinedPhotonRoomProxy: " + ex.Message);
                Dart.Runtime.DartNet.Notify("ERROR room_callback_threw " + ex.GetType().Name);
            }
        }

        // ----------------------------------------------------------------
        // Auto create/join flow: waits for the OnlineSystem, aligns the
        // region with a locked target region, leaves a stale room,
        // completes a pending region switch, connects if needed, then
        // issues TryCreateRoom / TryJoinRoom.
        // Timeouts: online system 8s, leave 10s, region settle 15s,
        // connect 20s.
        // ----------------------------------------------------------------
        public static IEnumerator AutoCreateRoomFlow(string roomName)
        {
            // The returned iterator does nothing until it is run as a coroutine, for example on
            // DartNet.Instance as FirePendingLobbyAction does.
            return AutoRoomFlow(roomName, true);
        }

        public static IEnumerator AutoJoinRoomFlow(string roomName, string lobbyRegion = "")
        {
            return AutoRoomFlow(roomName, false, lobbyRegion);
        }

        // ----- pending lobby action (auto-region-switch) -----

        public struct PendingLobbyAction
        {
            public bool IsCreate;
            public string RoomName;
            public string Region;
            /// <summary>
            /// Time.unscaledTime when the action was queued, compared against
            /// PendingLobbyTtlSeconds.
            /// </summary>
            public float QueuedAtRealtime;
        }

        // Window after which a queued lobby action is considered stale
        // and dropped.
        private const float PendingLobbyTtlSeconds = 300f;

        /// <summary>
        /// Holds at most one queued action; a newer queue overwrites an older one.
        /// </summary>
        private static PendingLobbyAction? s_pendingLobby;

        public static PendingLobbyAction? GetPendingLobbyAction()
        {
            if (s_pendingLobby is null) return null;
            var a = s_pendingLobby.Value;
            // Example: an action queued at 100 s and read at 401 s has age 301, which is over 300,
            // so it is dropped and null is returned. Read at 400 s, it is still returned.
            if (Time.unscaledTime - a.QueuedAtRealtime > PendingLobbyTtlSeconds)
            {
                s_pendingLobby = null;
                return null;
            }
            return a;
        }

        public static void ClearPendingLobbyAction()
        {
            s_pendingLobby = null;
        }

        /// <summary>
        /// Consumes the action before starting anything, so a second call does nothing; with no
        /// DartNet instance the action is lost. The replayed flow runs the whole AutoRoomFlow
        /// again, including its own region check.
        /// </summary>
        public static void FirePendingLobbyAction()
        {
            var fired = GetPendingLobbyAction();
            if (fired is null) return;
            s_pendingLobby = null;
            var d = DartNet.Instance;
            if (d == null)
            {
                Debug.LogWarning("[DartBridge] FirePendingLobbyAction: DartNet.Instance null, dropping " + fired.Value.RoomName);
                return;
            }
            Dart.Runtime.DartNet.Notify("ERROR room_" + (fired.Value.IsCreate ? "create" : "join") +
                "_pending fired name=" + fired.Value.RoomName +
                " region=" + fired.Value.Region);
            if (fired.Value.IsCreate)
                d.StartCoroutine(AutoCreateRoomFlow(fired.Value.RoomName));
            else
                d.StartCoroutine(AutoJoinRoomFlow(fired.Value.RoomName, fired.Value.Region));
        }

        /// <summary>
        /// Every step sends a trace line, and each failure or refusal ends the coroutine with yield
        /// break. The flow sends no final result itself; that comes from TryCreateRoom or
        /// TryJoinRoom. The OnlineSystem object is read once and reused by all later steps.
        /// </summary>
        private static IEnumerator AutoRoomFlow(string roomName, bool isCreate, string lobbyRegion = "")
        {
            string verb = isCreate ? "create" : "join";
            Dart.Runtime.DartNet.Notify("ERROR room_" + verb + "_step starting_smart_flow name=" + roomName);

            // ----- Front-of-flow role gate -----
            // A guest must not create a room of its own.
            if (isCreate &&
                DartNet.Instance != null &&
                string.Equals(DartNet.Instance.HostRole, "guest", StringComparison.OrdinalIgnoreCase))
            {
                // The gate applies only to creates; a guest's join passes through.
                string hostName = DartNet.Instance.HostName ?? "";
                Debug.LogWarning("[DartBridge] AutoCreateRoomFlow refused: HostRole=guest host=" + hostName + " requested=" + roomName);
                Dart.Runtime.DartNet.Notify("ERROR room_create_refused reason=guest_role host=" + hostName.Replace(' ', '_') + " requested=" + roomName);
                yield break;
            }

            if (!EnsureResolved())
            {
                Dart.Runtime.DartNet.Notify("ERROR room_" + verb + "_failed reflection_setup_failed");
                yield break;
            }

            // Wait for OnlineSystem to materialise.
            object os = null;
            float waited = 0f;
            // Polls every 0.25 s for up to 8 s, about 32 polls. waited adds up the intended delays
            // rather than measured time.
            while (waited < 8f)
            {
                os = GetOnlineSystem();
                if (os is not null) break;
                yield return new WaitForSecondsRealtime(0.25f);
                waited += 0.25f;
            }
            if (os is null)
            {
                Dart.Runtime.DartNet.Notify("ERROR room_" + verb +
                    "_failed online_system_null");
                yield break;
            }

            // ----- Step 1a: pre-flight region check vs RegionState/LockedRegion -----
            // When the region is locked and differs from the current one,
            // switch the preferred region before the create/join. If we are
            // inside a room, queue the action instead and stop.
            string desiredRegion = null;
            try
            {
                DartNet dn = DartNet.Instance;
                // Only a RegionState of "locked", ignoring case, produces a target region. Any
                // other state skips the region check.
                if (dn != null && string.Equals(dn.RegionState, "locked", StringComparison.OrdinalIgnoreCase))
                    desiredRegion = NormalizeRegionCode((dn.LockedRegion ?? "").Trim().ToLowerInvariant());
            }
            catch { }
            if (!string.IsNullOrEmpty(desiredRegion))
            {
                string current = NormalizeRegionCode((GetCurrentRegion() ?? "").Trim().ToLowerInvariant());
                // Example: a locked "Europe" normalizes to "eu". If CurrentOnlineRegion reads
                // "us", the two differ and the switch or queue below runs. An unreadable current
                // region becomes an empty string and also counts as different.
                if (!string.Equals(current, desiredRegion, StringComparison.OrdinalIgnoreCase))
                {
                    bool inRoomNow = false;
                    try { inRoomNow = s_osIsInPhotonRoom is not null && (bool)s_osIsInPhotonRoom.GetValue(os); } catch { }
                    if (!inRoomNow)
                    {
                        // SetPreferredRegion writes SaveData and CurrentOnlineRegion, marks a
                        // pending switch if connected, and, since the client is outside a room
                        // here, reconnects at once.
                        bool wrote = false;
                        try { wrote = SetPreferredRegion(desiredRegion); }
                        catch (Exception ex) { Debug.LogWarning("[DartBridge] pre-flight SetPreferredRegion threw: " + ex.Message); }
                        Dart.Runtime.DartNet.Notify("ERROR room_" + verb +
                            "_step region_auto_switch from=" + (string.IsNullOrEmpty(current) ? "?" : current) +
                            " to=" + desiredRegion + " wrote=" + (wrote ? 1 : 0));
                        Debug.Log("[DartBridge] AutoRoomFlow auto-switched region " + verb + " name=" + roomName
                            + " from=" + current + " to=" + desiredRegion + " wrote=" + wrote
                            + " — Step 1b will drive reconnect");

                        s_pendingLobby = null;
                    }
                    else
                    {
                        // Already in a room somewhere else. Queue the action
                        // so it can be replayed once we are in the desired
                        // region.
                        s_pendingLobby = new PendingLobbyAction
                        {
                            IsCreate = isCreate,
                            RoomName = roomName,
                            Region = desiredRegion,
                            QueuedAtRealtime = Time.unscaledTime,
                        };
                        Dart.Runtime.DartNet.Notify("ERROR room_" + verb +
                            "_pending region_mismatch_in_room from=" +
                            (string.IsNullOrEmpty(current) ? "?" : current) +
                            " to=" + desiredRegion +
                            " name=" + roomName);
                        Debug.Log("[DartBridge] AutoRoomFlow queued pending " + verb + " (in-room) name=" + roomName
                            + " from=" + current + " to=" + desiredRegion
                            + " — waiting for region popup + lobby-ready popup");
                        // The flow stops here. The queued action runs only if
                        // FirePendingLobbyAction is called within 300 seconds.
                        yield break;
                    }
                }
            }

            // ----- Step 1b: ensure we're not in a stale Photon room -----
            // Leave the current room first so the create/join isn't issued
            // from inside another room.
            bool inRoom = false;
            // A failed read leaves inRoom false, so the leave step is skipped and the flow
            // continues.
            try { inRoom = s_osIsInPhotonRoom is not null && (bool)s_osIsInPhotonRoom.GetValue(os); }
            catch (Exception ex) { Debug.LogWarning("[DartBridge] IsInPhotonRoom read failed: " + ex.Message); }
            // Remember whether we entered in a room; the region-switch
            // reconnect below is skipped in that case.
            bool weJustLeftARoom = inRoom;
            // Uses the LeaveLobby binding from EnsureResolved, then waits up to 10 s in 0.25 s
            // steps for IsInPhotonRoom to turn false. The flow continues after the wait whether or
            // not the room was left.
            if (inRoom)
            {
                Dart.Runtime.DartNet.Notify("ERROR room_" + verb + "_step leaving_current_room");
                try
                {
                    var ms = s_osMatchmakingField.GetValue(os);
                    if (ms is not null && s_mmLeaveLobby is not null)
                        s_mmLeaveLobby.Invoke(ms, null);
                }
                catch (Exception ex) { Debug.LogWarning("[DartBridge] LeaveLobby threw: " + ex.Message); }
                waited = 0f;
                while (waited < 10f)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                    try
                    {
                        if (s_osIsInPhotonRoom is not null && !(bool)s_osIsInPhotonRoom.GetValue(os)) break;
                    }
                    catch { }
                    waited += 0.25f;
                }
            }

            // ----- Step 1c: reconnect if a region switch is pending -----
            if (s_regionSwitchPending && !weJustLeftARoom)
            {
                // Skipped when the flow began inside a room. s_regionSwitchPending then stays set
                // for a later flow, because it is cleared only at the end of this block. The
                // target is CurrentOnlineRegion as already written by the region setters.
                bool was_conn = false;
                try { was_conn = s_osIsConnected is not null && (bool)s_osIsConnected.GetValue(os); }
                catch { }
                string desired = NormalizeRegionCode((GetCurrentRegion() ?? "").Trim().ToLowerInvariant());
                Dart.Runtime.DartNet.Notify(
                    "ERROR room_" + verb +
                    "_step region_switch_reconnect was_conn=" + (was_conn ? 1 : 0) +
                    " desired=" + (string.IsNullOrEmpty(desired) ? "?" : desired));
                bool forced = false;
                if (!string.IsNullOrEmpty(desired))
                    forced = ForceConnectToRegionMaster(desired);

                // Settle window: up to 15s for the new region's master to come online
                bool nowConn = false;
                string curReg = "";
                waited = 0f;
                // Waits up to 15 s in 0.25 s steps. When no target region could be read, any
                // connected state ends the wait.
                while (waited < 15f)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                    try { nowConn = s_osIsConnected is not null && (bool)s_osIsConnected.GetValue(os); }
                    catch { }
                    curReg = NormalizeRegionCode((GetCurrentRegion() ?? "").Trim().ToLowerInvariant());
                    // Settle also requires the desired region, so a
                    // still-connected old link doesn't pass immediately.
                    if (nowConn &&
                        (string.IsNullOrEmpty(desired) ||
                         string.Equals(curReg, desired, StringComparison.OrdinalIgnoreCase)))
                        break;
                    waited += 0.25f;
                }
                Dart.Runtime.DartNet.Notify("ERROR room_" + verb + "_step region_switch_settled forced=" + (forced ? 1 : 0) +
                    " connected=" + (nowConn ? 1 : 0) +
                    " region=" + (string.IsNullOrEmpty(curReg) ? "?" : curReg) +
                    " desired=" + (string.IsNullOrEmpty(desired) ? "?" : desired));
                // Cleared whether or not the settle succeeded. The connect step below handles a
                // link that is still down.
                s_regionSwitchPending = false;
            }

            // ----- Step 2: wait for online connect (if needed) -----
            bool isConnected = false;
            try { isConnected = s_osIsConnected is not null && (bool)s_osIsConnected.GetValue(os); }
            catch (Exception ex) { Debug.LogWarning("[DartBridge] IsConnected read failed: " + ex.Message); }

            // ConnectOnline is called with no arguments, then IsConnected is polled every 0.5 s
            // for up to 20 s, about 40 polls. A timeout ends the flow with a snapshot of the link
            // state.
            if (!isConnected)
            {
                Dart.Runtime.DartNet.Notify("ERROR room_" + verb + "_step connecting_online");
                try
                {
                    if (s_osConnectOnline is not null) s_osConnectOnline.Invoke(os, null);
                }
                catch (Exception ex)
                {
                    Dart.Runtime.DartNet.Notify("ERROR room_" + verb + "_failed connect_online_threw_" + ex.GetType().Name);
                    yield break;
                }
                waited = 0f;
                while (waited < 20f)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    try
                    {
                        if (s_osIsConnected is not null && (bool)s_osIsConnected.GetValue(os)) { isConnected = true; break; }
                    }
                    catch { }
                    waited += 0.5f;
                }
                if (!isConnected)
                {
                    Dart.Runtime.DartNet.Notify("ERROR room_" + verb + "_failed connect_timeout " + GetOnlineSnapshot());
                    yield break;
                }
            }

            // Brief settle so the connect callback's internal teardown isn't racing
            // our MatchmakingSystem call.
            yield return new WaitForSecondsRealtime(0.25f);

            // Report observed region for diagnostics.
            string region = GetCurrentRegion();
            Dart.Runtime.DartNet.Notify("ERROR room_" + verb + "_step region=" +
                (string.IsNullOrEmpty(region) ? "unknown" : region));

            // ----- Step 3: invoke the actual create/join -----
            if (isCreate)
            {
                // Private lobby, up to 8 players.
                TryCreateRoom(roomName, publicLobby: false, maxPlayers: 8);
                // Result delivered via CreatingLobbyFinish / JoinedPhotonRoom
            }
            else
            {
                // The join region is the caller's lobbyRegion, not the locked or current region.
                // An empty value is passed to TryJoinRoom as an empty string.
                TryJoinRoom(roomName, lobbyRegion);
                // Result delivered via OnLobbyJoinResult → FireRoomResult
            }
        }

        /// <summary>
        /// Returns CurrentOnlineRegion as stored, without normalization. It is null when resolution
        /// failed, the property is missing, or the online system does not exist yet.
        /// </summary>
        public static string GetCurrentRegion()
        {
            try
            {
                if (!EnsureResolved()) return null;
                if (s_osCurrentRegion is null) return null;
                var os = GetOnlineSystem();
                if (os is null) return null;
                return s_osCurrentRegion.GetValue(os) as string;
            }
            catch { return null; }
        }

        // Snapshot of the OnlineSystem link state for log lines:
        // "connected={0|1} inRoom={0|1} region={code} stage={0|1}".
        // stage=1 means a StellarStageLayoutLoader is present (see
        // IsStageLoaded). region is sanitized (spaces → '_') so the row
        // stays single-token.
        internal static string GetOnlineSnapshot()
        {
            // Each read has its own try, so a failing read leaves its default (0 or "?") while the
            // others still report. Example output: connected=1 inRoom=0 region=eu stage=0.
            int connected = 0, inRoom = 0, stage = 0;
            string region = "?";
            try
            {
                if (EnsureResolved())
                {
                    var os = GetOnlineSystem();
                    if (os is not null)
                    {
                        try { if (s_osIsConnected is not null && (bool)s_osIsConnected.GetValue(os)) connected = 1; }
                        catch { }
                        try { if (s_osIsInPhotonRoom is not null && (bool)s_osIsInPhotonRoom.GetValue(os)) inRoom = 1; }
                        catch { }
                        try
                        {
                            string r = s_osCurrentRegion is not null
                                ? s_osCurrentRegion.GetValue(os) as string
                                : null;
                            if (!string.IsNullOrEmpty(r)) region = r.Replace(' ', '_');
                        }
                        catch { }
                    }
                }
            }
            catch { }
            try
            {
                // Goes through the cached stage lookup, so building a snapshot every frame does
                // not search the scene each time.
                if (IsStageLoaded()) stage = 1;
            }
            catch { }

            return "connected=" + connected + " inRoom=" + inRoom + " region=" + region + " stage=" + stage;
        }
    }
}
