/*
 * Runs on the hosting client. It decides when a room in mid-run may accept newcomers, and it walks
 * each newcomer through loading until they reach gameplay. RefreshAccess is driven by the caller's
 * clock; it checks the current stage against config and scene readiness, then opens or closes both
 * the Photon room and the Steam lobby through SetAccess. PrepareSceneCache and
 * BufferPrefabPreparation leave buffered RPCs that a joiner's client receives, while
 * DeferGenerationCompletion strips the buffered GenerateDone so each joiner gets it only once
 * synced. Register creates an Arrival, and RefreshProgress advances it each tick through spawn,
 * upgrade, world, shop or level sync, intro resends and gameplay confirmation, rebuilding Progress
 * as it goes. Dispose saves the prepared scene in an AppDomain slot, and RefreshRoom adopts it on
 * the next instance in the same process.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoomTools.Game {

/// <summary>
/// Reached through the static Instance. All per-room state belongs to one host room, and
/// RefreshRoom resets it whenever RoomControls.HostRoom changes to a different room.
/// </summary>
internal sealed class LateJoining
{
    /// <summary>
    /// Harmony returns null for members it cannot find. IsSupported requires most of these handles;
    /// Restarting, RestartingDone, OutroDone and PlayerInput are left out of it, and their readers
    /// use ?. so that a missing member reads as "not applicable".
    /// </summary>
    private static readonly MethodInfo HandoffActive = AccessTools.PropertyGetter(typeof(RunManager), "SceneHandoffActive");
    private static readonly FieldInfo Restarting = AccessTools.Field(typeof(RunManager), "restarting");
    private static readonly FieldInfo RestartingDone = AccessTools.Field(typeof(RunManager), "restartingDone");
    private static readonly FieldInfo OutroDone = AccessTools.Field(typeof(PlayerAvatar), "outroDone");
    private static readonly FieldInfo Spawned = AccessTools.Field(typeof(PlayerAvatar), "spawned");
    private static readonly FieldInfo PlayerInput = AccessTools.Field(typeof(PlayerAvatar), "InputDirectionRaw");
    private static readonly FieldInfo ItemValue = AccessTools.Field(typeof(ItemAttributes), "value");
    private static readonly FieldInfo ShoppingNames = AccessTools.Field(typeof(ShopManager), "shoppingListItemNames");
    private static readonly FieldInfo ShoppingValues = AccessTools.Field(typeof(ShopManager), "shoppingListItemValues");
    private static readonly FieldInfo RunNetwork = AccessTools.Field(typeof(RunManager), "runManagerPUN");
    private static readonly MethodInfo SupportsCacheCleanup = AccessTools.DeclaredMethod(typeof(PhotonNetwork), "PersistentObjectsSupported");
    private static readonly FieldInfo CachePersistenceKey = AccessTools.Field(typeof(PhotonNetwork), "keyByteNine");
    /// <summary>
    /// Key of the AppDomain slot that outlives this instance within the process. Dispose writes a
    /// tuple of this exact shape and RefreshRoom pattern-matches it, so the version must change
    /// whenever the tuple's layout does.
    /// </summary>
    private const string PreparedSceneKey = "alnoren.roomtools.latejoining.scene";
    private const int PreparedSceneVersion = 3;
    /// <summary>
    /// Seconds after BeginTransition before an unconfirmed joiner's avatar may skip the outro.
    /// RefreshProgress also uses it as the boundary between the 5s and 15s intro resend intervals.
    /// </summary>
    private const float OutroJoinTimeout = 30f;
    /// <summary>
    /// Each member gets a config entry named after it. GetStage maps a level to one of these, or to
    /// null when late joining never applies to that level.
    /// </summary>
    internal enum Stage
    {
        Shop,
        Truck,
        Level,
    }

    internal static LateJoining? Instance { get; set; }
    internal bool Verbose { private get; set; }
    internal bool Enabled => enabled.Value;
    internal bool? DisplayEnabled => RoomStateSync.Read(enabled);
    internal ConfigEntry<bool> PrefixPublicRoomName { get; }
    internal RoomActivity? Activity { private get; set; }
    private readonly ManualLogSource logger;
    private readonly ConfigEntry<bool> enabled;
    /// <summary>
    /// Filled for every enum value in the constructor, so the indexers in Allows and DisplayAllows
    /// never miss.
    /// </summary>
    private readonly Dictionary<Stage, ConfigEntry<bool>> allowedStages = new Dictionary<Stage, ConfigEntry<bool>>();
    private Room? room;
    /// <summary>
    /// Scene whose host-buffered GenerateDone has been removed. Joiners of this scene receive
    /// GenerateDone individually from RefreshProgress, and Dispose re-buffers it.
    /// </summary>
    private LevelGenerator? admissionScene;
    /// <summary>
    /// Scene adopted from the AppDomain slot. It is cleared after its first deferral, so the vouch
    /// resend in DeferGenerationCompletion happens only once.
    /// </summary>
    private LevelGenerator? sceneWithDeferredCompletion;
    /// <summary>
    /// Scene whose transition has begun. New admissions, confirmations and retries are refused for
    /// it, and CanSkipOutro times against it.
    /// </summary>
    private LevelGenerator? restoredScene;
    private LevelGenerator? closingScene;
    /// <summary>
    /// At most one entry per scene and player pair; Register enforces this through FindArrival.
    /// </summary>
    private readonly List<Arrival> arrivals = new List<Arrival>();
    private readonly List<VoiceFollowup> voiceFollowups = new List<VoiceFollowup>();
    /// <summary>
    /// Non-empty only while PrepareArrival calls PlayerSpawn. During that call GetSpawnPlayers
    /// hands out this list in place of the full player list, so only the newcomer is spawned.
    /// </summary>
    private readonly List<PlayerAvatar> spawnPlayers = new List<PlayerAvatar>(1);
    /// <summary>
    /// Level that PrepareSceneCache prepared. sourceScene is the scene that was active at that
    /// moment (buffering is refused for its views), and prefabCacheView is the view whose
    /// PrefabsLoadRPC was buffered, with zero meaning none.
    /// </summary>
    private Level? cachedLevel;
    private Scene sourceScene;
    /// <summary>
    /// Set before each cache attempt and cleared only on success. Any early return or exception
    /// therefore leaves it true, and AccessBlockReason reports midRunAccessFailed.
    /// </summary>
    private bool cachePreparationFailed;
    private int prefabCacheView;
    /// <summary>
    /// True once SetAccess has opened the room, and false again only after a close that also made
    /// the Steam lobby unjoinable. While true, refreshes keep calling SetAccess.
    /// </summary>
    private bool managesAccess;
    private float? outroStartedAt;
    private float closingStartedAt;
    private bool reportedOutroDelay;
    /// <summary>
    /// SetAccess sets this to now + 1, so non-immediate refreshes run at most once per second, even
    /// after a failure.
    /// </summary>
    private float nextAccessAttempt;
    /// <summary>
    /// Last access state that was warned about. Each distinct failure state is therefore logged
    /// once instead of every second.
    /// </summary>
    private string? lastAccessError;
    /// <summary>
    /// Rebuilt on every RefreshProgress call. Each entry holds a player, a state key and the whole
    /// seconds since that player's arrival or the outro start.
    /// </summary>
    internal List<(Player Player, string Stage, int Seconds)> Progress { get; } = new List<(Player Player, string Stage, int Seconds)>();

    /// <summary>
    /// Binds the master switch, the name-prefix option and one switch per Stage under the
    /// LateJoining section, all defaulting to true except the prefix.
    /// </summary>
    internal LateJoining(ConfigFile config, ManualLogSource logger)
    {
        this.logger = logger;
        enabled = config.Bind("LateJoining", "Enabled", true, "Allow mid-run joining when hosting.");
        PrefixPublicRoomName = config.Bind("LateJoining", "ShowRoomNamePrefix", false, "Add the late-join prefix when creating a named public room.");
        foreach (Stage stage in Enum.GetValues(typeof(Stage)))
        {
            allowedStages.Add(stage, config.Bind("LateJoining", stage.ToString(), true, $"Allow mid-run joining during {stage}."));
        }
    }

    /// <summary>
    /// True only for the current host room while the Steam client is valid and the local Steam user
    /// owns that room's lobby. A null room, or a room with no lobby, gives false.
    /// </summary>
    internal static bool CanConfigure(Room? current)
    {
        if (current != null && current == RoomControls.HostRoom && SteamClient.IsValid
            && RoomControls.GetSteamLobby(current) is { } lobby)
            return lobby.IsOwnedBy(SteamClient.SteamId);
        return false;
    }

    /// <summary>
    /// Every late-join path checks this first. It requires the instance, the patch sets, the
    /// reflected members used without fallbacks, the LoadingStatus fields and vouch support.
    /// </summary>
    internal static bool IsSupported => Instance != null
        && LateJoiningPatches.IsSupported
        && HandoffActive != null
        && LoadingStatus.AvatarsReady != null
        && Spawned != null
        && ItemValue != null
        && ShoppingNames != null
        && ShoppingValues != null
        && LoadingStatus.Modules != null
        && LoadingStatus.Spawn != null
        && RunNetwork != null
        && SupportsCacheCleanup != null
        && CachePersistenceKey != null
        && LateJoinVouch.IsSupported;

    internal bool Allows(Stage stage) => allowedStages[stage].Value;
    internal bool? DisplayAllows(Stage stage) => RoomStateSync.Read(allowedStages[stage]);

    internal void Diag(string message)
    {
        if (Verbose) logger.LogInfo(message);
    }

    /// <summary>
    /// Order matters. Arenas are excluded first; the lobby level maps to Truck before the shop
    /// test; and a level counts as Level only when it is a run level listed in RunManager.levels.
    /// Anything else gives null, which blocks access.
    /// </summary>
    private static Stage? GetStage(Level level)
    {
        // Arena rounds use network variables for mode and map selection, which native joins reset.
        if (SemiFunc.IsLevelArena(level)) return null;
        if (level == RunManager.instance.levelLobby) return Stage.Truck;
        if (SemiFunc.IsLevelShop(level)) return Stage.Shop;
        if (!SemiFunc.RunIsLevel(level) || !RunManager.instance.levels.Contains(level)) return null;
        return Stage.Level;
    }

    /// <summary>
    /// RefreshRoom runs first so the comparison uses the current host room. An admin who does not
    /// own the lobby may flip the value, but only the owner resets the throttle and applies access
    /// immediately; otherwise the owner's next refresh picks it up.
    /// </summary>
    internal void SetEnabled(Room current, bool value)
    {
        RefreshRoom();
        if (!IsSupported || current != room) return;
        bool owner = CanConfigure(current);
        if (!owner && !RoomAdmins.CanAdminRequest) return;
        enabled.Value = value;
        if (owner)
        {
            nextAccessAttempt = 0f;
            RefreshAccess(Time.unscaledTime);
        }
        logger.LogInfo($"Late joining enabled={value}.");
    }

    /// <summary>
    /// Stage switches need late joining enabled, owner or admin rights, level patches, and extra
    /// LateJoinLevel support for the Level stage.
    /// </summary>
    internal bool CanSetStage(Room? current, Stage stage)
    {
        return Enabled && IsSupported
            && (CanConfigure(current) || RoomAdmins.CanAdminRequest)
            && LateJoinLevelPatches.IsSupported && (stage != Stage.Level || LateJoinLevel.IsSupported);
    }

    /// <summary>
    /// Same pattern as SetEnabled: the value can be changed by owner or admin, but only the lobby
    /// owner applies access right away.
    /// </summary>
    internal void SetStage(Room current, Stage stage, bool enabled)
    {
        RefreshRoom();
        if (current != room || !CanSetStage(current, stage)) return;
        allowedStages[stage].Value = enabled;
        if (CanConfigure(current))
        {
            nextAccessAttempt = 0f;
            RefreshAccess(Time.unscaledTime);
        }
        logger.LogInfo($"Late joining rule: {stage}={enabled}.");
    }

    /// <summary>
    /// Runs at the top of every entry point. It does nothing while the host room is unchanged. On a
    /// change it clears all per-room state, then adopts the tuple saved by Dispose, but only if the
    /// version, room, live LevelGenerator and its view ID all match.
    /// </summary>
    private void RefreshRoom()
    {
        Room? current = RoomControls.HostRoom;
        if (room == current) return;
        room = current;
        admissionScene = null;
        sceneWithDeferredCompletion = null;
        restoredScene = null;
        closingScene = null;
        cachedLevel = null;
        sourceScene = default;
        cachePreparationFailed = false;
        prefabCacheView = 0;
        managesAccess = false;
        outroStartedAt = null;
        reportedOutroDelay = false;
        if (current != null
            && AppDomain.CurrentDomain.GetData(PreparedSceneKey)
                is (Room preparedRoom, LevelGenerator preparedScene, Level preparedLevel, Scene preparedSourceScene, int preparedViewId, int version)
            && version == PreparedSceneVersion
            && preparedRoom == current
            && preparedScene
            && preparedScene == LevelGenerator.Instance
            && preparedScene.PhotonView
            && preparedScene.PhotonView.ViewID == preparedViewId)
        {
            // Same-process restart leaves PUN state intact; a new matchmaking room clears this above.
            restoredScene = preparedScene;
            cachedLevel = preparedLevel;
            sourceScene = preparedSourceScene;
            prefabCacheView = preparedViewId;
        }
        // The slot is cleared on every room change whether or not it was adopted. A saved scene
        // can therefore be taken over at most once and never by a later room.
        AppDomain.CurrentDomain.SetData(PreparedSceneKey, null);
        arrivals.Clear();
        voiceFollowups.Clear();
        Progress.Clear();
        lastAccessError = null;
        nextAccessAttempt = 0f;
    }

    /// <summary>
    /// True only when all core managers exist, the scene is the generated, enabled, active-scene
    /// instance for the run's current level, rounds are editable and no scene handoff is in
    /// progress. If the handoff getter is missing, the pattern fails and the result is false.
    /// </summary>
    private static bool IsCurrentStage(LevelGenerator? scene)
    {
        RunManager runManager = RunManager.instance;
        return runManager
            && GameDirector.instance
            && NetworkManager.instance
            && PunManager.instance
            && scene
            && scene == LevelGenerator.Instance
            && scene.Generated
            && scene.isActiveAndEnabled
            && scene.gameObject.scene == SceneManager.GetActiveScene()
            && scene.Level
            && RoundControls.CanEdit
            && scene.Level == runManager.levelCurrent
            && HandoffActive?.Invoke(runManager, null) is bool handoff && !handoff;
    }

    /// <summary>
    /// True only for a scene loaded after PrepareSceneCache. The level must match, the scene must
    /// not be the one that was active during preparation, and its view must be the one whose
    /// PrefabsLoadRPC was buffered. The room therefore opens only once the prepared level has been
    /// loaded afresh.
    /// </summary>
    private bool HasPreparedScene(LevelGenerator scene)
    {
        return prefabCacheView != 0
            && scene.Level == cachedLevel
            && scene.gameObject.scene != sourceScene
            && scene.PhotonView
            && scene.PhotonView.ViewID == prefabCacheView;
    }

    /// <summary>
    /// Returns null when the room may open, or else the state key of the first check that fails,
    /// from the broadest to the most specific. midRunAccessFailed is special: RefreshAccess reopens
    /// the room and stops managing it. For example, a disabled Shop switch gives
    /// midRunStageDisabled, and the room is closed.
    /// </summary>
    private string? AccessBlockReason(Room current, LevelGenerator scene)
    {
        RunManager runManager = RunManager.instance;
        if (!runManager || !runManager.levelCurrent) return "midRunPreparingScene";
        if (SemiFunc.IsLevelArena(runManager.levelCurrent)) return "midRunArenaExcluded";
        // A scene already being closed ignores the handoff state.
        if ((!scene || scene != closingScene) && HandoffActive?.Invoke(runManager, null) is bool handoff && handoff)
            return "midRunTransition";
        if (!Enabled) return "midRunDisabled";
        if (!IsSupported || !LateJoinLevelPatches.IsSupported) return "midRunAccessFailed";
        if (GetStage(runManager.levelCurrent) is not { } stage || !Allows(stage))
            return "midRunStageDisabled";
        // Admins may change the rules, but only the lobby owner can open access, so other states
        // wait here.
        if (!CanConfigure(current)) return "midRunWaitingForHost";
        if ((stage == Stage.Level && !LateJoinLevel.IsSupported) || cachePreparationFailed)
            return "midRunAccessFailed";
        // Joiners follow the room's advertised scene through automatic scene sync. Opening
        // requires both that sync is on and that the advertisement matches this scene.
        if (!IsCurrentStage(scene) || !HasPreparedScene(scene) || !PhotonNetwork.AutomaticallySyncScene
            || !IsAdvertisedScene(current, scene.gameObject.scene))
            return "midRunPreparingScene";
        if ((stage == Stage.Level && !LateJoinLevel.CanAdmit) || (stage == Stage.Shop && !ShopManager.instance))
            return "midRunPreparingScene";
        return null;
    }

    /// <summary>
    /// The room's curScn property may hold either a scene name string or an int build index. A
    /// missing property, or any other type, counts as not advertised.
    /// </summary>
    private static bool IsAdvertisedScene(Room current, Scene scene)
    {
        if (!current.CustomProperties.TryGetValue("curScn", out object value)) return false;
        return value is string name ? scene.name == name
            : value is int buildIndex && scene.buildIndex == buildIndex;
    }

    /// <summary>
    /// A non-null openScene opens access for that scene; null closes it. The throttle is set before
    /// anything else, so even a failed attempt waits a second. Every failure path records its state
    /// in lastAccessError and warns only when the state changed.
    /// </summary>
    private void SetAccess(Room current, LevelGenerator? openScene, float now)
    {
        nextAccessAttempt = now + 1f;
        string? state = null;
        try
        {
            if (openScene)
            {
                // The Steam lobby is only used when the local user owns it. Without a lobby, a
                // room this instance opened is closed again and the state becomes
                // roomSteamUnavailable.
                Lobby? lobby = CanConfigure(current) ? RoomControls.GetSteamLobby(current) : null;
                if (lobby is not { } steamLobby)
                {
                    if (managesAccess && current.IsOpen) PhotonNetwork.CurrentRoom.IsOpen = false;
                    state = "roomSteamUnavailable";
                    if (state != lastAccessError && state != null)
                        logger.LogWarning($"Late joining access update failed: open={openScene != null}, state={state}.");
                    lastAccessError = state;
                    return;
                }
                // The steps run in order: connected, then the buffered GenerateDone removed for
                // this scene, then the Steam lobby made joinable. The Photon room opens only after
                // all three succeed, so a joiner never receives a replayed scene start before
                // being synced.
                if (!PhotonNetwork.IsConnectedAndReady || !DeferGenerationCompletion(openScene)
                    || !RoomControls.SetSteamJoinable(current, steamLobby, true))
                {
                    state = "midRunAccessFailed";
                    if (state != lastAccessError && state != null)
                        logger.LogWarning($"Late joining access update failed: open={openScene != null}, state={state}.");
                    lastAccessError = state;
                    return;
                }
                if (admissionScene != openScene || !current.IsOpen)
                    Diag($"Late joining opened: {GetStage(openScene.Level)}, type={RoomControls.RoomTypeKey(current)}.");
                managesAccess = true;
                admissionScene = openScene;
                // Visibility is only toggled for rooms that have a public name.
                if (!string.IsNullOrWhiteSpace(RoomControls.PublicRoomName(current))) current.IsVisible = true;
                if (!current.IsOpen) PhotonNetwork.CurrentRoom.IsOpen = true;
            }
            else
            {
                // When closing, the Photon room is closed before Steam. If making the Steam lobby
                // unjoinable fails, managesAccess stays true, so the next refresh tries again.
                if (current.IsOpen) PhotonNetwork.CurrentRoom.IsOpen = false;
                if (!string.IsNullOrWhiteSpace(RoomControls.PublicRoomName(current)))
                    current.IsVisible = false;
                if (CanConfigure(current) && RoomControls.GetSteamLobby(current) is { } steamLobby
                    && RoomControls.SetSteamJoinable(current, steamLobby, false))
                {
                    managesAccess = false;
                    admissionScene = null;
                    state = null;
                }
                else
                {
                    state = "midRunAccessFailed";
                    if (state != lastAccessError && state != null)
                        logger.LogWarning($"Late joining access update failed: open={openScene != null}, state={state}.");
                    lastAccessError = state;
                    return;
                }
            }
        }
        catch (Exception exception)
        {
            // The full exception is logged only when no earlier error was recorded. The state
            // warning below still fires on a change of state.
            if (lastAccessError == null) logger.LogWarning($"Could not set late joining open={openScene != null}: {exception}");
            state = "midRunAccessFailed";
            if (state != lastAccessError && state != null)
                logger.LogWarning($"Late joining access update failed: open={openScene != null}, state={state}.");
        }
        lastAccessError = state;
    }

    /// <summary>
    /// Throttled by nextAccessAttempt unless immediate is set. A hard failure reopens the room and
    /// drops management. Otherwise the room opens when AccessBlockReason is null and closes when
    /// this instance manages it or a native open room sits in a current stage.
    /// </summary>
    internal void RefreshAccess(float now, bool immediate = false)
    {
        RefreshRoom();
        Room? current = room;
        if (current == null || (!immediate && now < nextAccessAttempt)) return;
        LevelGenerator scene = LevelGenerator.Instance;
        string? blockReason = AccessBlockReason(current, scene);
        if (blockReason == "midRunAccessFailed")
        {
            // When late joining cannot work at all, the lobby owner reopens both the Steam lobby
            // and the Photon room. managesAccess is cleared so that later refreshes do not close
            // it again.
            if (CanConfigure(current) && !current.IsOpen && PhotonNetwork.IsConnectedAndReady)
            {
                try
                {
                    if (RoomControls.GetSteamLobby(current) is { } steamLobby)
                        RoomControls.SetSteamJoinable(current, steamLobby, true);
                    PhotonNetwork.CurrentRoom.IsOpen = true;
                }
                catch (Exception exception)
                {
                    logger.LogWarning($"Could not reopen room after late-join failure: {exception.Message}");
                }
            }
            managesAccess = false;
            admissionScene = null;
            if (lastAccessError != blockReason) logger.LogWarning("Late joining access is unavailable; leaving the room open.");
            lastAccessError = blockReason;
            return;
        }
        else
        {
            bool shouldOpen = blockReason == null;
            // Already opened by this instance for this same scene: only visibility is reasserted,
            // which avoids repeated Steam and Photon calls every second.
            if (shouldOpen && managesAccess && current.IsOpen && scene == admissionScene)
            {
                if (!string.IsNullOrWhiteSpace(RoomControls.PublicRoomName(current))) current.IsVisible = true;
            }
            else if (shouldOpen || managesAccess || current.IsOpen
                && RunManager.instance && RunManager.instance.levelCurrent && IsCurrentStage(scene)
                && !SemiFunc.RunIsLobbyMenu())
                SetAccess(current, shouldOpen ? scene : null, now);
            else lastAccessError = null;
        }
        // Immediate calls, such as the one from OnHostTakeover, log why the room stayed closed,
        // using the block reason, the last access error or "none".
        if (immediate && !current.IsOpen)
        {
            Diag($"Room remains closed after capacity change: players={current.PlayerCount}/{current.MaxPlayers}, "
                + $"state={blockReason ?? lastAccessError ?? "none"}.");
        }
    }

    /// <summary>
    /// Removes the host's buffered GenerateDone for this scene's view, so new joiners get it only
    /// when RefreshProgress sends it after sync. It runs once per scene. A missing view, a zero ID
    /// or a failed removal returns false, which SetAccess treats as an access failure.
    /// </summary>
    private bool DeferGenerationCompletion(LevelGenerator scene)
    {
        if (sceneWithDeferredCompletion == scene) return true;
        PhotonView? view = scene.PhotonView;
        if (!view || view.ViewID == 0 || !PhotonNetwork.RemoveBufferedRPCs(view.ViewID, "GenerateDone", [PhotonNetwork.LocalPlayer.ActorNumber]))
            return false;
        sceneWithDeferredCompletion = scene;
        if (scene == restoredScene && LoadingStatus.Spawn?.GetValue(scene) is List<Player> actors)
        {
            // A restored same-level scene may already have terminal status State.Done before this hook.
            // Native PlayerSpawnedRPC cannot fire again, so resend the same confirmation for another pass.
            foreach (Player actor in actors)
            {
                // Restored actors can leave while the server prepares the new host.
                if (!actor.IsLocal && !actor.IsInactive && room?.GetPlayer(actor.ActorNumber) == actor)
                    LateJoinVouch.SendTo(actor);
            }
        }
        // Cleared after the first deferral of any scene, so the restored-scene resend happens at
        // most once.
        restoredScene = null;
        return true;
    }

    /// <summary>
    /// Turns a broadcast to Others into OthersBuffered, so that later joiners receive it. This
    /// happens only while the cached level is current and the view belongs to a scene other than
    /// sourceScene. The view is recorded so Suspend can remove its buffered PrefabsLoadRPC; any
    /// other target, such as All, is returned unchanged.
    /// </summary>
    internal RpcTarget BufferPrefabPreparation(PhotonView view, RpcTarget target)
    {
        if (!IsSupported || target != RpcTarget.Others || !view || view.ViewID == 0 || !cachedLevel
            || room != RoomControls.HostRoom || cachedLevel != RunManager.instance.levelCurrent
            || view.gameObject.scene == sourceScene) return target;
        prefabCacheView = view.ViewID;
        return RpcTarget.OthersBuffered;
    }

    /// <summary>
    /// Same room, level and scene conditions as BufferPrefabPreparation, plus level patch support,
    /// for level geometry RPCs.
    /// </summary>
    internal bool CanBufferLevelGeometry(PhotonView view)
    {
        return IsSupported && LateJoinLevelPatches.IsSupported && cachedLevel && RunManager.instance
            && room != null && room == RoomControls.HostRoom
            && cachedLevel == RunManager.instance.levelCurrent
            && view.gameObject.scene != sourceScene;
    }

    /// <summary>
    /// Closes access if this instance manages it, either because the room is still open or because
    /// the throttle has expired. It then removes the buffered PrefabsLoadRPC; prefabCacheView is
    /// reset only when that removal succeeded.
    /// </summary>
    private void Suspend()
    {
        if (room == null || room != RoomControls.HostRoom) return;
        if (managesAccess && (room.IsOpen || Time.unscaledTime >= nextAccessAttempt))
            SetAccess(room, null, Time.unscaledTime);
        if (prefabCacheView != 0 && PhotonNetwork.RemoveBufferedRPCs(prefabCacheView, "PrefabsLoadRPC", [PhotonNetwork.LocalPlayer.ActorNumber]))
            prefabCacheView = 0;
    }

    /// <summary>
    /// Acts only once per deferred scene that is still live. It marks the scene as closing, starts
    /// the outro clock for CanSkipOutro and closes access at once, bypassing the throttle.
    /// </summary>
    internal void BeginTransition()
    {
        if (room == null || room != RoomControls.HostRoom || !sceneWithDeferredCompletion
            || sceneWithDeferredCompletion != LevelGenerator.Instance
            || sceneWithDeferredCompletion == closingScene) return;
        closingScene = sceneWithDeferredCompletion;
        closingStartedAt = Time.unscaledTime;
        if (managesAccess) SetAccess(room, null, closingStartedAt);
    }

    /// <summary>
    /// Allows skipping only for the avatar recorded on an arrival in the closing scene that never
    /// confirmed gameplay, and only once 30 seconds have passed. For example, it is false at
    /// closingStartedAt + 29.9 and true at + 30.
    /// </summary>
    internal bool CanSkipOutro(PlayerAvatar avatar, float now)
    {
        return room != null && room == RoomControls.HostRoom && closingScene && closingScene == LevelGenerator.Instance
            && now - closingStartedAt >= OutroJoinTimeout && avatar && avatar.photonView
            && FindArrival(closingScene, avatar.photonView.Owner) is { GameplayConfirmed: false } arrival
            && arrival.Avatar == avatar;
    }

    /// <summary>
    /// After becoming host, the room is closed first if this client is master, so no one joins
    /// during preparation. Then the scene cache is rebuilt and access is refreshed immediately.
    /// </summary>
    internal void OnHostTakeover()
    {
        RefreshRoom();
        if (room == null) return;
        if (room.IsOpen && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.CurrentRoom.IsOpen = false;
        PrepareSceneCache();
        RefreshAccess(Time.unscaledTime, true);
    }

    /// <summary>
    /// Clears the cached level, then prepares only for a lobby owner in a supported stage. The room
    /// must be closed and cleanup must be available. It raises event code 0 to the master client,
    /// with a one-entry table keyed by the reflected byte and RemoveFromRoomCache. Then it buffers
    /// UpdateLevelRPC, carrying the current level, so joiners learn which level to load.
    /// </summary>
    internal void PrepareSceneCache()
    {
        RefreshRoom();
        cachedLevel = null;
        cachePreparationFailed = false;
        Room? current = room;
        RunManager runManager = RunManager.instance;
        if (!IsSupported || !LateJoinLevelPatches.IsSupported || current == null || !CanConfigure(current)
            || !runManager || !runManager.levelCurrent
            || GetStage(runManager.levelCurrent) is not { } stage || stage == Stage.Level && !LateJoinLevel.IsSupported)
            return;
        // Set before the attempt so that every early exit below leaves the failure flag in place.
        cachePreparationFailed = true;
        try
        {
            if (!current.IsOpen && SupportsCacheCleanup?.Invoke(null, null) is true
                && CachePersistenceKey?.GetValue(null) is byte persistenceKey
                && RunNetwork?.GetValue(runManager) is RunManagerPUN network && network
                && network.TryGetComponent(out PhotonView networkView) && networkView.ViewID != 0)
            {
                Hashtable properties = new Hashtable { [persistenceKey] = false };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    CachingOption = EventCaching.RemoveFromRoomCache,
                    Receivers = ReceiverGroup.MasterClient,
                };
                // If the event cannot be sent, the level RPC is not buffered and the failure flag
                // stays set.
                if (!PhotonNetwork.RaiseEvent(0, properties, options, SendOptions.SendReliable))
                    return;
                networkView.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered, runManager.levelCurrent.name, runManager.levelsCompleted, false);
                // The scene active now is recorded as the source. Only views in a later load of
                // this level get buffered, and only such a load satisfies HasPreparedScene.
                sourceScene = SceneManager.GetActiveScene();
                cachedLevel = runManager.levelCurrent;
                cachePreparationFailed = false;
                Diag($"Late join scene cache prepared: {cachedLevel.name}.");
            }
            else logger.LogWarning($"Late join scene cache unavailable for {runManager.levelCurrent.name}.");
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not prepare late joining for {runManager.levelCurrent.name}: {exception}");
        }
    }

    /// <summary>
    /// When the live scene is prepared and not closing, its tuple is stored in the AppDomain slot
    /// for RefreshRoom and access is closed, keeping the buffered prefab RPC. Otherwise Suspend
    /// removes it. In both cases GenerateDone is buffered again for a deferred scene, so clients
    /// joining later still get the scene start.
    /// </summary>
    internal void Dispose()
    {
        try
        {
            LevelGenerator scene = LevelGenerator.Instance;
            if (room != null && room == RoomControls.HostRoom && scene && scene != closingScene && cachedLevel && HasPreparedScene(scene))
            {
                AppDomain.CurrentDomain.SetData(
                    PreparedSceneKey,
                    (
                        room,
                        scene,
                        cachedLevel,
                        sourceScene,
                        prefabCacheView,
                        PreparedSceneVersion));
                if (managesAccess) SetAccess(room, null, Time.unscaledTime);
            }
            else
            {
                Suspend();
            }
            // Termination must not depend on optional player/status cleanup.
            LevelGenerator? pendingScene = sceneWithDeferredCompletion;
            if (room != null && room == RoomControls.HostRoom && pendingScene && pendingScene == LevelGenerator.Instance
                && pendingScene.PhotonView && pendingScene.PhotonView.ViewID != 0)
                pendingScene.PhotonView.RPC("GenerateDone", RpcTarget.OthersBuffered);
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not restore late joining state on unload: {exception}");
        }
    }

    /// <summary>
    /// Uses the admission scene, or else the deferred scene. Local, banned and departed players are
    /// ignored, as are duplicates for the same scene. The arrival's clock starts now, and
    /// RefreshProgress measures every delay from it.
    /// </summary>
    internal void Register(Player player)
    {
        LevelGenerator? scene = admissionScene ? admissionScene : sceneWithDeferredCompletion;
        if (room == null || room != RoomControls.HostRoom || !scene || scene != LevelGenerator.Instance
            || room.GetPlayer(player.ActorNumber) != player || player.IsLocal || PlayerBans.Instance?.IsBanned(player) is true
            || FindArrival(scene, player) != null) return;
        arrivals.Add(new Arrival(player, scene, Time.unscaledTime));
        Diag($"Late join entered: actor={player.ActorNumber}, phase={RoomControls.PhaseKey()}.");
    }

    private Arrival? FindArrival(LevelGenerator scene, Player player)
    {
        return arrivals.Find(entry => entry.Scene == scene && entry.Player == player);
    }

    /// <summary>
    /// True for a player with an arrival in any scene until that arrival's scene start has been
    /// sent.
    /// </summary>
    internal bool IsJoining(PlayerAvatar avatar)
    {
        return avatar.photonView && arrivals.Exists(entry => entry.Player == avatar.photonView.Owner && !entry.SceneStartSentAt.HasValue);
    }

    /// <summary>
    /// Attaches the avatar to the player's arrival in this scene. It returns false when there is no
    /// such arrival or the room is not the host room.
    /// </summary>
    internal bool QueueSpawn(LevelGenerator scene, PlayerAvatar avatar)
    {
        if (room == null || room != RoomControls.HostRoom || !avatar.photonView
            || FindArrival(scene, avatar.photonView.Owner) is not { } arrival) return false;
        arrival.Avatar = avatar;
        return true;
    }

    /// <summary>
    /// Substitutes spawnPlayers only while PrepareArrival is spawning the newcomer; otherwise the
    /// director's full list is returned.
    /// </summary>
    internal List<PlayerAvatar> GetSpawnPlayers(GameDirector director)
    {
        return spawnPlayers.Count > 0 ? spawnPlayers : director.PlayerList;
    }

    /// <summary>
    /// True only for the newcomer being spawned by PrepareArrival during the Level stage.
    /// </summary>
    internal bool UseTruckSpawn(PlayerAvatar avatar)
    {
        return spawnPlayers.Contains(avatar) && LevelGenerator.Instance
            && GetStage(LevelGenerator.Instance.Level) == Stage.Level;
    }

    /// <summary>
    /// Accepts the confirmation only from an active, non-local sender in the room. The view ID must
    /// match the live, non-closing scene, and the arrival must have had its scene start sent and
    /// not yet be confirmed, so duplicates are ignored. RefreshProgress removes the confirmed
    /// arrival on its next pass.
    /// </summary>
    internal void ConfirmGameplay(int sender, int viewId)
    {
        LevelGenerator scene = LevelGenerator.Instance;
        if (room == null || room != RoomControls.HostRoom || !scene || scene == closingScene || !scene.PhotonView || viewId <= 0
            || scene.PhotonView.ViewID != viewId
            || room.GetPlayer(sender) is not { IsInactive: false, IsLocal: false } player
            || FindArrival(scene, player) is not { GameplayConfirmed: false, SceneStartSentAt: not null } arrival) return;
        arrival.GameplayConfirmed = true;
        LinkVoice(arrival);
        LateJoinVouch.SendTo(arrival.Player);
        QueueVoiceFollowup(arrival);
        Diag($"Late join gameplay confirmed: actor={sender}, elapsed={Mathf.FloorToInt(Time.unscaledTime - arrival.Started)}s.");
    }

    /// <summary>
    /// Marked as linked only when at least one voice send happened, so later calls from SendIntro
    /// or RefreshProgress try again.
    /// </summary>
    private void LinkVoice(Arrival arrival)
    {
        if (arrival.VoiceLinked || arrival.Avatar is not { } avatar) return;
        try
        {
            if (LateJoinVouch.SendVoiceToOthers(avatar) > 0) arrival.VoiceLinked = true;
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Late join voice relink failed: actor={arrival.Player.ActorNumber}, {exception}");
        }
    }

    /// <summary>
    /// Keeps one follow-up per player. A new confirmation replaces the old one and restarts its
    /// clock.
    /// </summary>
    private void QueueVoiceFollowup(Arrival arrival)
    {
        voiceFollowups.RemoveAll(entry => entry.Player == arrival.Player);
        voiceFollowups.Add(new VoiceFollowup(arrival.Player, arrival.Scene, arrival.Avatar, Time.unscaledTime));
    }

    /// <summary>
    /// Iterates backwards so RemoveAt is safe. For a follow-up queued at t=100, the first retry
    /// runs at the first tick at or after 102 and moves to step 1. The second runs at or after 105
    /// and removes the entry. Follow-ups for departed players or other scenes are dropped.
    /// </summary>
    private void RefreshVoiceFollowups(float now)
    {
        for (int index = voiceFollowups.Count - 1; index >= 0; index--)
        {
            VoiceFollowup followup = voiceFollowups[index];
            if (room == null || room != RoomControls.HostRoom || room.GetPlayer(followup.Player.ActorNumber) != followup.Player
                || followup.Player.IsInactive || followup.Scene != LevelGenerator.Instance)
            {
                voiceFollowups.RemoveAt(index);
                continue;
            }
            // Two delayed refreshes after the arrival has been confirmed.
            float age = now - followup.Started;
            if (followup.Step == 0 && age >= 2f)
            {
                RetryVoice(followup);
                followup.Step = 1;
            }
            else if (followup.Step == 1 && age >= 5f)
            {
                RetryVoice(followup);
                voiceFollowups.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Resends the vouch to the newcomer and, when an avatar is known, sends that avatar's voice to
    /// the others. Errors are logged and the follow-up still advances.
    /// </summary>
    private void RetryVoice(VoiceFollowup followup)
    {
        try
        {
            LateJoinVouch.SendTo(followup.Player);
            if (followup.Avatar is { } avatar) LateJoinVouch.SendVoiceToOthers(avatar);
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Late join voice follow-up failed: actor={followup.Player.ActorNumber}, {exception}");
        }
    }

    /// <summary>
    /// Manual retries use the same eligibility as TryRetry, but CanRetry sends nothing.
    /// </summary>
    internal bool CanRetry(Player player)
    {
        return GetRetryArrival(player) != null;
    }

    internal bool TryRetry(Player player)
    {
        if (GetRetryArrival(player) is not { } arrival) return false;
        arrival.LastRetryAt = Time.unscaledTime;
        return SendIntro(arrival);
    }

    /// <summary>
    /// An arrival may be retried once it is live, unconfirmed and not closing. The time must reach
    /// both 20s after its scene start and 5s after the last retry. For example, with the scene
    /// start at 50 and no retry yet, the first retry is allowed at max(70, 5) = 70; a retry made at
    /// 72 allows the next at max(70, 77) = 77.
    /// </summary>
    private Arrival? GetRetryArrival(Player player)
    {
        LevelGenerator scene = LevelGenerator.Instance;
        return room != null && room == RoomControls.HostRoom && scene && scene != closingScene
            && PhotonNetwork.IsConnectedAndReady && !player.IsInactive && room.GetPlayer(player.ActorNumber) == player
            && FindArrival(scene, player) is { GameplayConfirmed: false, SceneStartSentAt: float scenePacketAt } arrival
            && Time.unscaledTime >= Mathf.Max(scenePacketAt + 20f, arrival.LastRetryAt + 5f)
            ? arrival : null;
    }

    /// <summary>
    /// A LastIntroSentAt of zero marks the first send. The debug log runs on the first send and on
    /// every tenth one. The result is true only when the intro was queued; send errors are logged
    /// and give false.
    /// </summary>
    private bool SendIntro(Arrival arrival)
    {
        bool first = arrival.LastIntroSentAt == 0f;
        arrival.LastIntroSentAt = Time.unscaledTime;
        arrival.IntroSends++;
        if (first || arrival.IntroSends % 10 == 0)
            Diag($"Late join intro attempt: actor={arrival.Player.ActorNumber}, sends={arrival.IntroSends}.");
        try
        {
            int avatars = LateJoinVouch.SendTo(arrival.Player);
            if (first)
            {
                if (avatars > 0) Diag($"Late join vouch: actor={arrival.Player.ActorNumber}, avatars={avatars}.");
                else logger.LogWarning($"Late join vouch found no avatars: actor={arrival.Player.ActorNumber}.");
            }
            LinkVoice(arrival);
            // The intro carries the scene's view ID. ConfirmGameplay accepts only a reply with
            // that same ID.
            int sceneViewId = arrival.Scene.PhotonView.ViewID;
            if (RoomStateSync.SendLateJoinIntro(arrival.Player, sceneViewId)) return true;
            logger.LogWarning($"Late join intro could not be queued: actor={arrival.Player.ActorNumber}.");
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Late join intro send failed: actor={arrival.Player.ActorNumber}, {exception}");
        }
        return false;
    }

    /// <summary>
    /// Returns early without marking failure when the avatar is not yet in the player list or
    /// identity or health data is pending, so the next tick tries again. Otherwise it syncs
    /// dictionaries and level state, sends SpawnRPC for each spawned teammate to the newcomer, then
    /// spawns only the newcomer.
    /// </summary>
    private void PrepareArrival(Arrival arrival, PlayerAvatar avatar)
    {
        if (arrival.PreparationFailed || !StatsManager.instance) return;
        try
        {
            GameDirector director = GameDirector.instance;
            if (!director.PlayerList.Contains(avatar)) return;
            // Read as (identity required and Steam ID empty) or (inventory present and returning
            // health not ready); either waits.
            arrival.AwaitingIdentity = TeamUpgrades.Instance?.RequiresPlayerIdentity == true
                && string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(avatar))
                || RoomInventory.Instance is { } inventory && !inventory.PrepareReturningHealth(avatar);
            if (arrival.AwaitingIdentity) return;
            bool level = GetStage(arrival.Scene.Level) == Stage.Level;
            TeamUpgrades.Instance?.PreparePlayer(avatar);
            PunManager.instance.SyncAllDictionaries();
            if (level) LateJoinLevel.SyncBeforeSpawn(arrival.Scene, arrival.Player);
            foreach (PlayerAvatar source in director.PlayerList)
            {
                if (source && source != avatar && Spawned?.GetValue(source) is true
                    && source.photonView && source.photonView.ViewID != 0)
                {
                    source.photonView.RPC("SpawnRPC", arrival.Player, source.transform.position,
                        source.transform.rotation, false);
                    if (level) LateJoinLevel.SyncTeammate(source, arrival.Player);
                }
            }
            // PlayerSpawn sees only the newcomer through GetSpawnPlayers. The finally block
            // empties the list even after an exception.
            spawnPlayers.Add(avatar);
            arrival.Scene.PlayerSpawn();
            arrival.SpawnSent = Spawned?.GetValue(avatar) is true;
            // Throwing here routes a spawn that did not take into the catch below. That marks
            // preparation as failed, so it is not retried.
            if (!arrival.SpawnSent) throw new InvalidOperationException("The native spawn did not mark the avatar as spawned.");
        }
        catch (Exception exception)
        {
            arrival.PreparationFailed = true;
            logger.LogError($"Late join preparation failed: actor={arrival.Player.ActorNumber}, {exception}");
        }
        finally
        {
            spawnPlayers.Clear();
        }
    }

    /// <summary>
    /// Sends each positively valued item in the arrival's scene its value, then the host's shopping
    /// list and total cost, to the newcomer only. It throws when the PunManager view or the lists
    /// are missing; RefreshProgress catches this and marks the arrival failed.
    /// </summary>
    private static void SyncShop(Arrival arrival)
    {
        foreach (ItemAttributes item in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            if (item.gameObject.scene != arrival.Scene.gameObject.scene ||
                ItemValue?.GetValue(item)
                    is not int value || value <= 0 || !item.TryGetComponent(out PhotonView photonView) ||
                photonView.ViewID == 0)
                continue;
            photonView.RPC("GetValueRPC", arrival.Player, value);
        }
        ShopManager manager = ShopManager.instance;
        if (!PunManager.instance.TryGetComponent(out PhotonView view) || view.ViewID == 0
            || ShoppingNames?.GetValue(manager) is not List<string> shoppingNames
            || ShoppingValues?.GetValue(manager) is not List<int> shoppingValues)
            throw new InvalidOperationException("The shop network view or shopping list is unavailable.");

        view.RPC("UpdateShoppingListRPC", arrival.Player, manager.totalCost, shoppingNames.ToArray(), shoppingValues.ToArray());
    }

    /// <summary>
    /// Step 0 means the first delayed retry is still due, and 1 means only the final one remains.
    /// </summary>
    private sealed class VoiceFollowup
    {
        internal readonly Player Player;
        internal readonly LevelGenerator Scene;
        internal readonly PlayerAvatar? Avatar;
        internal readonly float Started;
        internal int Step;
        internal VoiceFollowup(Player player, LevelGenerator scene, PlayerAvatar? avatar, float started)
        { Player = player; Scene = scene; Avatar = avatar; Started = started; }
    }

    /// <summary>
    /// Per-joiner state machine driven by RefreshProgress. Arrival.Stage holds the last reported
    /// state key and starts at midRunAwaitAvatar. LastRetryAt and LastIntroSentAt stay zero until
    /// the first retry or intro.
    /// </summary>
    private sealed class Arrival
    {
        internal readonly Player Player;
        internal readonly LevelGenerator Scene;
        internal readonly float Started;
        internal PlayerAvatar? Avatar;
        internal bool ReportedDelay;
        internal bool AwaitingIdentity;
        internal bool SpawnSent;
        internal bool PreparationFailed;
        internal bool WorldSynced;
        internal bool UpgradesSynced;
        internal float? SceneStartSentAt;
        internal bool GameplayConfirmed;
        internal int IntroSends;
        internal float LastWaitLog;
        internal bool VoiceLinked;
        internal float LastRetryAt;
        internal float LastIntroSentAt;
        internal string Stage = "midRunAwaitAvatar";
        internal Arrival(Player player, LevelGenerator scene, float started)
        { Player = player; Scene = scene; Started = started; }
    }

    internal const string GameplayUnconfirmedStage = "midRunAwaitRejoin";

    /// <summary>
    /// Called each tick. While a restart outro is pending, Progress lists outro waits and arrivals
    /// are left untouched. Arrivals are walked backwards so RemoveAt is safe, and Progress is
    /// reversed at the end to restore arrival order. Each arrival is either before scene start
    /// (sync and spawn) or after it (intro resends until gameplay).
    /// </summary>
    internal void RefreshProgress(float now)
    {
        RefreshRoom();
        RefreshVoiceFollowups(now);
        Progress.Clear();
        if (room == null || ShowOutroProgress(room, now) || arrivals.Count == 0) return;
        NetworkManager network = NetworkManager.instance;
        var ready = network ? LoadingStatus.AvatarsReady?.GetValue(network) as List<Player> : null;
        LevelGenerator scene = LevelGenerator.Instance;
        var modules = scene ? LoadingStatus.Modules?.GetValue(scene) as List<Player> : null;
        var spawned = scene ? LoadingStatus.Spawn?.GetValue(scene) as List<Player> : null;
        for (int index = arrivals.Count - 1; index >= 0; index--)
        {
            Arrival arrival = arrivals[index];
            int seconds = Mathf.FloorToInt(now - arrival.Started);
            bool gone = room.GetPlayer(arrival.Player.ActorNumber) != arrival.Player || arrival.Player.IsInactive;
            // Arrivals whose player left, whose scene is no longer live or who became banned are
            // dropped. An activity entry is added when the player left or the wait reached 20
            // seconds.
            if (gone || !arrival.Scene || arrival.Scene != scene || PlayerBans.Instance?.IsBanned(arrival.Player) is true)
            {
                // Silent within 20s: a user navigating away mid-load is not worth a notification.
                if (gone || seconds >= 20)
                    Activity?.Add("activityLoadInterrupted", arrival.Player.NickName, PlayerBans.Account(arrival.Player), "", arrival.Stage, seconds);
                Diag($"Late join interrupted: actor={arrival.Player.ActorNumber}, stage={arrival.Stage}, elapsed={seconds}s.");
                arrivals.RemoveAt(index);
                continue;
            }
            PlayerAvatar? avatar = arrival.Avatar;
            if (arrival.SceneStartSentAt is float sceneStartedAt)
            {
                // Progressive backoff: most joins confirm in the first second, so re-sends are wasted traffic.
                float elapsedSinceScene = now - sceneStartedAt;
                // Example: 8s after scene start, intros resend every 2s; at 25s every 5s; at 60s
                // every 15s; after 180s they stop.
                float retryInterval = elapsedSinceScene <= 10f ? 2f : elapsedSinceScene <= OutroJoinTimeout ? 5f : 15f;
                if (!arrival.GameplayConfirmed && now - arrival.LastIntroSentAt >= retryInterval && elapsedSinceScene <= 180f)
                    SendIntro(arrival);
                // The Truck stage has no intro animation, so it counts as done at once.
                bool introDone = (avatar && LateJoinIntro.OwnAnimationCompleted(avatar))
                    || GetStage(arrival.Scene.Level) == Stage.Truck;
                // Movement input after the intro is also taken as proof of gameplay, for clients
                // that never send a confirmation.
                bool preOutroMovement = avatar && introDone
                    && PlayerInput?.GetValue(avatar) is Vector3 input
                    && input.sqrMagnitude > 0.01f;
                if (arrival.GameplayConfirmed || preOutroMovement)
                {
                    if (avatar)
                    {
                        RoomInventory.Instance?.RestoreReturningDeath(avatar);
                        LinkVoice(arrival);
                        LateJoinVouch.SendTo(arrival.Player);
                        QueueVoiceFollowup(arrival);
                    }
                    Diag($"Late join entered gameplay: actor={arrival.Player.ActorNumber}, elapsed={seconds}s, "
                        + $"source={(arrival.GameplayConfirmed ? "confirm" : "movement")}.");
                    arrivals.RemoveAt(index);
                }
                else
                    RecordProgress(arrival,
                        introDone ? GameplayUnconfirmedStage : "midRunAwaitIntro",
                        seconds, !introDone && now - sceneStartedAt >= 20f);
            }
            else
            {
                // Sync work starts only after the avatar is known, the scene is current and not
                // closing, and the scene's Modules list contains the player.
                if (avatar && arrival.Scene != closingScene && IsCurrentStage(arrival.Scene) && modules?.Contains(arrival.Player) == true)
                {
                    if (!arrival.SpawnSent) PrepareArrival(arrival, avatar);
                    bool level = GetStage(arrival.Scene.Level) == Stage.Level;
                    // Upgrades are synced once, after the scene's Spawn list shows the player. The
                    // arrival state is then refreshed on every tick until the scene start is sent.
                    if (arrival.SpawnSent && !arrival.PreparationFailed && spawned?.Contains(arrival.Player) == true)
                    {
                        try
                        {
                            if (!arrival.UpgradesSynced)
                            {
                                TeamUpgrades.Instance?.SyncFinishingArrival(avatar, arrival.Player);
                                arrival.UpgradesSynced = true;
                            }
                            TeamUpgrades.Instance?.RefreshArrivalState(avatar);
                        }
                        catch (Exception exception)
                        {
                            logger.LogError($"Late join upgrade sync failed: actor={arrival.Player.ActorNumber}, {exception}");
                        }
                    }
                    // World sync is retried each tick until it succeeds, because a failure here is
                    // only a warning.
                    if (arrival.SpawnSent && !arrival.PreparationFailed && spawned?.Contains(arrival.Player) == true && !arrival.WorldSynced)
                    {
                        try
                        {
                            LateJoinWorldState.Sync(arrival.Scene, arrival.Player);
                            arrival.WorldSynced = true;
                        }
                        catch (Exception exception)
                        {
                            logger.LogWarning($"Late join world sync failed: actor={arrival.Player.ActorNumber}, {exception}");
                        }
                    }
                    // The final step waits in the Level stage until extraction can be synced. It
                    // sends level or shop state, items and the intro, then sends GenerateDone to
                    // this player alone. The continue skips RecordProgress because the entry is
                    // added directly.
                    if (arrival.SpawnSent && !arrival.PreparationFailed && spawned?.Contains(arrival.Player) == true && (!level || LateJoinLevel.CanSyncExtraction))
                    {
                        try
                        {
                            if (level)
                            {
                                LateJoinLevel.SyncAfterSpawn(arrival.Scene, arrival.Player);
                                LateJoinLevel.SyncActiveExtraction(arrival.Scene, arrival.Player);
                            }
                            else if (GetStage(arrival.Scene.Level) == Stage.Shop) SyncShop(arrival);
                            RoomInventory.Instance?.SyncEquippedItems(arrival.Scene, arrival.Player);
                            SendIntro(arrival);
                            arrival.Scene.PhotonView.RPC("GenerateDone", arrival.Player);
                            arrival.SceneStartSentAt = now;
                            arrival.Stage ="midRunAwaitIntro";
                            Diag($"Late join spawn confirmed and scene start sent: actor={arrival.Player.ActorNumber}, elapsed={seconds}s.");
                            Progress.Add((arrival.Player, arrival.Stage, seconds));
                            continue;
                        }
                        catch (Exception exception)
                        {
                            // A final sync failure leaves the arrival in place with the
                            // midRunPreparationFailed state.
                            arrival.PreparationFailed = true;
                            logger.LogError($"Late join final sync failed: actor={arrival.Player.ActorNumber}, {exception}");
                        }
                    }
                }
                // Never send the gameplay-admission packet before the avatar has been accepted by host state.
                bool awaitingExtractionSync = arrival.SpawnSent && arrival.Scene
                    && GetStage(arrival.Scene.Level) == Stage.Level && !LateJoinLevel.CanSyncExtraction;
                // The first matching case wins: failure, then the spawn-sent states, then
                // identity, modules and avatar. For example, a player in the ready list but not
                // yet in Modules shows midRunAwaitModules.
                string stage = arrival switch
                {
                    { PreparationFailed: true } => "midRunPreparationFailed",
                    { SpawnSent: true } when awaitingExtractionSync => "midRunAwaitExtraction",
                    { SpawnSent: true } => "midRunAwaitSpawn",
                    _ when avatar && modules?.Contains(arrival.Player) == true && arrival.AwaitingIdentity => "midRunAwaitIdentity",
                    _ when ready?.Contains(arrival.Player) == true => "midRunAwaitModules",
                    _ => "midRunAwaitAvatar",
                };
                // Delays before scene start count from the arrival's start, so the one-time
                // warning fires at 20 seconds.
                RecordProgress(arrival, stage, seconds, seconds >= 20);
            }
        }
        Progress.Reverse();
    }

    /// <summary>
    /// Logs each state change, raises the delay warning and activity entry once per arrival, and
    /// appends the entry to Progress.
    /// </summary>
    private void RecordProgress(Arrival arrival, string stage, int seconds, bool delayed)
    {
        if (arrival.Stage != stage)
        {
            arrival.Stage = stage;
            Diag($"Late join progress: actor={arrival.Player.ActorNumber}, stage={stage}, elapsed={seconds}s.");
        }
        if (!arrival.ReportedDelay && delayed)
        {
            arrival.ReportedDelay = true;
            logger.LogWarning($"Late join waiting: actor={arrival.Player.ActorNumber}, stage={stage}, elapsed={seconds}s.");
            Activity?.Add("activityLoadDelay", arrival.Player.NickName, PlayerBans.Account(arrival.Player), "", stage, seconds);
        }
        // Only the gameplay wait is logged repeatedly: other delays are reported once above.
        if (stage == GameplayUnconfirmedStage && seconds > 0 && seconds % 30 == 0 && Time.unscaledTime - arrival.LastWaitLog >= 25f)
        {
            arrival.LastWaitLog = Time.unscaledTime;
            logger.LogWarning($"Late join still waiting for gameplay: actor={arrival.Player.ActorNumber}, "
                + $"elapsed={seconds}s, introSends={arrival.IntroSends}.");
        }
        Progress.Add((arrival.Player, stage, seconds));
    }

    /// <summary>
    /// Active only while RunManager is restarting and not yet done; in any other case the outro
    /// clock resets and false is returned. It lists every avatar still in the room that has not
    /// finished its outro and cannot skip it. One warning per waiting player is issued once, after
    /// 20 seconds.
    /// </summary>
    private bool ShowOutroProgress(Room current, float now)
    {
        RunManager runManager = RunManager.instance;
        GameDirector director = GameDirector.instance;
        if (!runManager || !director || Restarting?.GetValue(runManager) is not true
            || RestartingDone?.GetValue(runManager) is not false)
        {
            outroStartedAt = null;
            reportedOutroDelay = false;
            return false;
        }
        // The first call of an outro latches its start time, and later calls reuse it until the
        // restart ends.
        float startedAt = outroStartedAt ?? (outroStartedAt = now).Value;
        int seconds = Mathf.FloorToInt(now - startedAt);
        foreach (PlayerAvatar avatar in director.PlayerList)
        {
            if (!avatar || !avatar.photonView || OutroDone?.GetValue(avatar) is not false || CanSkipOutro(avatar, now)) continue;
            Player? owner = avatar.photonView.Owner;
            if (owner != null && !owner.IsInactive && current.GetPlayer(owner.ActorNumber) == owner)
                Progress.Add((owner, "midRunAwaitOutro", seconds));
        }
        if (!reportedOutroDelay && seconds >= 20 && Progress.Count > 0)
        {
            reportedOutroDelay = true;
            foreach ((Player player, _, _) in Progress)
                logger.LogWarning($"Scene transition waiting for outro: actor={player.ActorNumber}, elapsed={seconds}s.");
        }
        return true;
    }
}}
