/*
 * Runs mid-run joining for a hosted room. It decides when the Photon room and its Steam lobby may
 * be opened, prepares a cached copy of the current stage for joiners to load, and moves each
 * joiner through spawn, state sync, intro and gameplay confirmation. RefreshAccess is polled with
 * the current time: AccessBlockReason picks a blocking reason, and SetAccess opens or closes
 * access, first removing the buffered GenerateDone RPC so newcomers wait in the loading phase.
 * Register creates an Arrival, QueueSpawn attaches its avatar, and the polled RefreshProgress
 * advances every Arrival and rebuilds Progress for display. RefreshRoom clears all per-room state
 * whenever the host room changes, and Dispose parks a prepared scene in AppDomain data so that a
 * later instance in the same room can pick it up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RoomTools.Network;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoomTools.Game;

/// <summary>
/// Reached through the static Instance. Most entry points compare room against
/// RoomControls.HostRoom, so they do nothing once the local client no longer hosts the room the
/// state was built for.
/// </summary>
internal sealed class LateJoining
{
    /// <summary>
    /// GetStage maps each level to one of these values, or to null. Every value has its own allow
    /// switch in allowedStages.
    /// </summary>
    internal enum Stage : int
    {
        Shop,
        Truck,
        Level
    }
    /// <summary>
    /// Progress label for a joiner whose own intro is done but who has neither moved nor confirmed
    /// yet. RecordProgress writes its periodic wait warning only for this label.
    /// </summary>
    internal const string GameplayUnconfirmedStage = "midRunAwaitRejoin";

    /// <summary>
    /// Name of the AppDomain data slot where Dispose saves a prepared-scene tuple for RefreshRoom
    /// to restore.
    /// </summary>
    private const string PreparedSceneKey = "alnoren.roomtools.latejoining.scene";
    /// <summary>
    /// RefreshRoom drops a saved tuple whose version differs from this one.
    /// </summary>
    private const int PreparedSceneVersion = 3;

    /// <summary>
    /// Seconds after BeginTransition before CanSkipOutro lets an unconfirmed joiner's avatar be
    /// skipped. It is also the point where the intro resend interval in RefreshProgress grows from
    /// 5 to 15 seconds.
    /// </summary>
    private const float OutroJoinTimeout = 30f;

    /// <summary>
    /// Reflected members are looked up once and are null if the member is missing. IsSupported
    /// requires most of them. Restarting, RestartingDone, OutroDone and PlayerInput are only read
    /// through null-conditional calls, so a missing one just turns off the check that uses it.
    /// </summary>
    private static readonly MethodInfo HandoffActive =
        AccessTools.PropertyGetter(typeof(RunManager), "SceneHandoffActive");
    private static readonly FieldInfo Restarting =
        AccessTools.Field(typeof(RunManager), "restarting");
    private static readonly FieldInfo RestartingDone =
        AccessTools.Field(typeof(RunManager), "restartingDone");
    private static readonly FieldInfo OutroDone =
        AccessTools.Field(typeof(PlayerAvatar), "outroDone");
    private static readonly FieldInfo Spawned =
        AccessTools.Field(typeof(PlayerAvatar), "spawned");
    private static readonly FieldInfo PlayerInput =
        AccessTools.Field(typeof(PlayerAvatar), "InputDirectionRaw");
    private static readonly FieldInfo ItemValue =
        AccessTools.Field(typeof(ItemAttributes), "value");
    private static readonly FieldInfo ShoppingNames =
        AccessTools.Field(typeof(ShopManager), "shoppingListItemNames");
    private static readonly FieldInfo ShoppingValues =
        AccessTools.Field(typeof(ShopManager), "shoppingListItemValues");
    private static readonly FieldInfo RunNetwork =
        AccessTools.Field(typeof(RunManager), "runManagerPUN");
    private static readonly MethodInfo SupportsCacheCleanup =
        AccessTools.DeclaredMethod(typeof(PhotonNetwork), "PersistentObjectsSupported");
    /// <summary>
    /// Its value is read as a byte and used as the hashtable key of the event raised in
    /// PrepareSceneCache.
    /// </summary>
    private static readonly FieldInfo CachePersistenceKey =
        AccessTools.Field(typeof(PhotonNetwork), "keyByteNine");

    private readonly ManualLogSource logger;
    private readonly ConfigEntry<bool> enabled;
    /// <summary>
    /// The constructor fills one entry per Stage, so the indexer in Allows and DisplayAllows always
    /// finds a key.
    /// </summary>
    private readonly Dictionary<Stage, ConfigEntry<bool>> allowedStages = new();
    /// <summary>
    /// Holds at most one entry per scene and player, because Register skips any pair FindArrival
    /// already knows.
    /// </summary>
    private readonly List<Arrival> arrivals = new();
    /// <summary>
    /// Holds at most one entry per player, because QueueVoiceFollowup removes the older one first.
    /// </summary>
    private readonly List<VoiceFollowup> voiceFollowups = new();
    /// <summary>
    /// Non-empty only inside PrepareArrival, around its PlayerSpawn call. The finally block there
    /// clears it again.
    /// </summary>
    private readonly List<PlayerAvatar> spawnPlayers = new(1);
    /// <summary>
    /// The host room that every per-room field below belongs to. RefreshRoom resets them when it
    /// changes.
    /// </summary>
    private Room? room;
    /// <summary>
    /// The scene for which SetAccess last opened the room. It is null after a successful close.
    /// </summary>
    private LevelGenerator? admissionScene;
    /// <summary>
    /// The scene whose buffered GenerateDone RPC has already been removed.
    /// DeferGenerationCompletion uses it to avoid doing the removal twice.
    /// </summary>
    private LevelGenerator? sceneWithDeferredCompletion;
    /// <summary>
    /// A scene restored from AppDomain data. It is consumed by the first DeferGenerationCompletion
    /// call for that scene.
    /// </summary>
    private LevelGenerator? restoredScene;
    /// <summary>
    /// Set by BeginTransition. AccessBlockReason, ConfirmGameplay and retries treat this scene as
    /// leaving.
    /// </summary>
    private LevelGenerator? closingScene;
    /// <summary>
    /// cachedLevel and sourceScene record the level and the active scene at the moment the cache
    /// was prepared. HasPreparedScene only accepts a scene instance other than sourceScene, holding
    /// the same level.
    /// </summary>
    private Level? cachedLevel;
    private Scene sourceScene;
    /// <summary>
    /// Set to true before the attempt in PrepareSceneCache and cleared only on success. An
    /// exception or a refused event therefore leaves access blocked as failed.
    /// </summary>
    private bool cachePreparationFailed;
    /// <summary>
    /// ViewID whose PrefabsLoadRPC was turned into a buffered call. Zero means nothing is buffered.
    /// </summary>
    private int prefabCacheView;
    /// <summary>
    /// True once SetAccess has opened the room. A close clears it only after the Steam lobby was
    /// also made unjoinable, so a failed close is retried.
    /// </summary>
    private bool managesAccess;
    /// <summary>
    /// Time ShowOutroProgress first saw a restart in progress. It is null when no outro is running.
    /// </summary>
    private float? outroStartedAt;
    private float closingStartedAt;
    private bool reportedOutroDelay;
    /// <summary>
    /// SetAccess pushes this one second ahead, so polled refreshes retry at most once a second
    /// unless called with immediate.
    /// </summary>
    private float nextAccessAttempt;
    /// <summary>
    /// Last access error. A warning is logged only when the error changes to a new non-null value.
    /// </summary>
    private string? lastAccessError;

    internal static LateJoining? Instance { get; set; }
    internal bool Enabled => enabled.Value;
    internal bool? DisplayEnabled => RoomStateSync.Read(enabled);
    internal ConfigEntry<bool> PrefixPublicRoomName { get; }
    /// <summary>
    /// Rebuilt on each RefreshProgress. It holds one tuple per joiner, or per player still in the
    /// outro.
    /// </summary>
    internal List<(Player Player, string Stage, int Seconds)> Progress { get; } = new();
    /// <summary>
    /// While it is null, activity entries for interruptions and delays are skipped.
    /// </summary>
    internal RoomActivity? Activity { private get; set; }

    /// <summary>
    /// Binds the config entries. Enabled defaults to false and each stage defaults to true, so
    /// nothing opens until Enabled is set. Stage keys use the enum member names, so renaming a
    /// member changes its config key.
    /// </summary>
    internal LateJoining(ConfigFile config, ManualLogSource logger)
    {
        this.logger = logger;
        enabled = config.Bind("LateJoining", "Enabled", false,
            "Allow mid-run joining when hosting.");
        PrefixPublicRoomName = config.Bind("LateJoining", "ShowRoomNamePrefix", false,
            "Add the late-join prefix when creating a named public room.");
        foreach (Stage stage in Enum.GetValues(typeof(Stage)))
            allowedStages.Add(stage, config.Bind("LateJoining", stage.ToString(), true,
                $"Allow mid-run joining during {stage}."));
    }

    /// <summary>
    /// True only for the current host room whose Steam lobby is owned by the signed-in Steam user.
    /// </summary>
    internal static bool CanConfigure(Room? current) =>
        current is not null && current == RoomControls.HostRoom &&
        SteamClient.IsValid && RoomControls.GetSteamLobby(current)?.IsOwnedBy(SteamClient.SteamId) == true;

    /// <summary>
    /// Requires every reflected member and helper that opening access depends on. When it is false,
    /// the setters and PrepareSceneCache return early, and AccessBlockReason reports a failure.
    /// </summary>
    internal static bool IsSupported => Instance is not null &&
        LateJoiningPatches.IsSupported && HandoffActive is not null &&
        LoadingStatus.AvatarsReady is not null &&
        Spawned is not null && ItemValue is not null &&
        ShoppingNames is not null && ShoppingValues is not null &&
        LoadingStatus.Modules is not null &&
        LoadingStatus.Spawn is not null &&
        RunNetwork is not null && SupportsCacheCleanup is not null &&
        CachePersistenceKey is not null &&
        LateJoinVouch.IsSupported;
    internal bool Allows(Stage stage) => allowedStages[stage].Value;
    internal bool? DisplayAllows(Stage stage) => RoomStateSync.Read(allowedStages[stage]);

    /// <summary>
    /// Order matters. Arena levels give null before anything else, the lobby level counts as Truck,
    /// then shops count as Shop. Any other level is Level only if it is a run level listed in the
    /// run's levels, and otherwise null, which AccessBlockReason reports as stage disabled.
    /// </summary>
    private static Stage? GetStage(Level level)
    {
        if (SemiFunc.IsLevelArena(level)) return null;
        if (level == RunManager.instance.levelLobby) return Stage.Truck;
        if (SemiFunc.IsLevelShop(level)) return Stage.Shop;
        return SemiFunc.RunIsLevel(level) && RunManager.instance.levels.Contains(level)
            ? Stage.Level : null;
    }

    /// <summary>
    /// An admin who does not own the lobby may change the value, but only the lobby owner refreshes
    /// access at once. Any other client only writes the setting.
    /// </summary>
    internal void SetEnabled(Room? current, bool value)
    {
        RefreshRoom();
        if (!IsSupported || current != room) return;
        bool local = CanConfigure(current);
        if (!local && !RoomAdmins.CanAdminRequest) return;
        enabled.Value = value;
        if (local)
        {
            // Clearing the throttle makes the following RefreshAccess act even if it ran less than
            // a second ago.
            nextAccessAttempt = 0f;
            RefreshAccess(Time.unscaledTime);
        }
        logger.LogInfo($"Late joining enabled={value}.");
    }

    /// <summary>
    /// The Level stage also requires LateJoinLevel support, on top of the general checks.
    /// </summary>
    internal bool CanSetStage(Room? current, Stage stage) =>
        Enabled && IsSupported && (CanConfigure(current) || RoomAdmins.CanAdminRequest) &&
        LateJoinLevelPatches.IsSupported && (stage != Stage.Level || LateJoinLevel.IsSupported);

    internal void SetStage(Room? current, Stage stage, bool enabled)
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
    /// Does nothing while the host room is unchanged. On a change it clears all per-room state,
    /// then restores a tuple saved by Dispose only when the version and room match, the saved scene
    /// is still the live LevelGenerator.Instance, and its view ID still equals the saved prefab
    /// view.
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
        if (current is not null && AppDomain.CurrentDomain.GetData(PreparedSceneKey)
            is (Room savedRoom, LevelGenerator savedScene, Level savedLevel, Scene savedSourceScene,
                int savedPrefabCacheView, int savedVersion) &&
            savedVersion == PreparedSceneVersion && savedRoom == current &&
            savedScene && savedScene == LevelGenerator.Instance &&
            savedScene.PhotonView && savedScene.PhotonView.ViewID == savedPrefabCacheView)
        {
            restoredScene = savedScene;
            cachedLevel = savedLevel;
            sourceScene = savedSourceScene;
            prefabCacheView = savedPrefabCacheView;
        }
        // The slot is cleared whether or not it was restored, so a saved tuple is used at most
        // once.
        AppDomain.CurrentDomain.SetData(PreparedSceneKey, null);
        arrivals.Clear();
        voiceFollowups.Clear();
        Progress.Clear();
        lastAccessError = null;
        nextAccessAttempt = 0f;
    }

    /// <summary>
    /// True only for a generated, active scene in the active Unity scene, whose level is the run's
    /// current level, while RoundControls.CanEdit holds and the handoff getter returns false. A
    /// missing getter makes it false.
    /// </summary>
    private static bool IsCurrentStage(LevelGenerator? scene) =>
        RunManager.instance is { } run && run && GameDirector.instance && NetworkManager.instance && PunManager.instance &&
        scene && scene == LevelGenerator.Instance && scene!.Generated && scene.isActiveAndEnabled &&
        scene!.gameObject.scene == SceneManager.GetActiveScene() && scene.Level &&
        RoundControls.CanEdit && scene.Level == run.levelCurrent &&
        HandoffActive?.Invoke(run, null) is bool handoff && !handoff;
    /// <summary>
    /// A scene counts as prepared only if it holds the cached level, lives in a scene other than
    /// sourceScene, and owns the view whose prefab RPC was buffered.
    /// </summary>
    private bool HasPreparedScene(LevelGenerator scene) => prefabCacheView != 0 &&
        scene.Level == cachedLevel && scene.gameObject.scene != sourceScene &&
        scene.PhotonView && scene.PhotonView.ViewID == prefabCacheView;

    /// <summary>
    /// Returns null when joining may open, or else the first reason that applies. Transitions are
    /// checked before Enabled, so a closing scene reports a transition even when the feature is
    /// off. Example: Truck is allowed but the local user does not own the lobby, which gives
    /// midRunWaitingForHost.
    /// </summary>
    private string? AccessBlockReason(Room current, LevelGenerator? scene)
    {
        if (RunManager.instance is not { } run || !run || !run.levelCurrent)
            return "midRunPreparingScene";
        if (SemiFunc.IsLevelArena(run.levelCurrent)) return "midRunArenaExcluded";
        // && binds tighter than ||, so this reads as (scene is the closing scene) or (handoff is
        // active).
        if (scene && scene == closingScene ||
            HandoffActive?.Invoke(run, null) is bool handoff && handoff)
            return "midRunTransition";
        if (!Enabled) return "midRunDisabled";
        if (!IsSupported || !LateJoinLevelPatches.IsSupported) return "midRunAccessFailed";
        if (GetStage(run.levelCurrent) is not { } stage || !Allows(stage))
            return "midRunStageDisabled";
        if (!CanConfigure(current)) return "midRunWaitingForHost";
        // Reads as (Level stage without LateJoinLevel support) or a failed cache preparation.
        if (stage == Stage.Level && !LateJoinLevel.IsSupported || cachePreparationFailed)
            return "midRunAccessFailed";
        // Even with every rule met, access stays shut until the scene is current and prepared,
        // automatic scene sync is on, and the room advertises this scene. The Level stage also
        // needs LateJoinLevel.CanAdmit, and the Shop stage needs a live ShopManager.
        if (!IsCurrentStage(scene) || !HasPreparedScene(scene!) ||
            !PhotonNetwork.AutomaticallySyncScene ||
            !IsAdvertisedScene(current, scene!.gameObject.scene) ||
            stage == Stage.Level && !LateJoinLevel.CanAdmit ||
            stage == Stage.Shop && !ShopManager.instance)
            return "midRunPreparingScene";
        return null;
    }

    /// <summary>
    /// Polled with the current time, and throttled by nextAccessAttempt unless immediate is true.
    /// If access is already open for the same scene, only a named public room's visibility is set
    /// again and SetAccess is skipped.
    /// </summary>
    internal void RefreshAccess(float now, bool immediate = false)
    {
        RefreshRoom();
        if (room is not { } current || !immediate && now < nextAccessAttempt) return;
        LevelGenerator? scene = LevelGenerator.Instance;
        string? blocked = AccessBlockReason(current, scene);
        bool open = blocked is null;
        if (open && managesAccess && current.IsOpen && scene == admissionScene)
        {
            if (!string.IsNullOrWhiteSpace(RoomControls.PublicRoomName(current)))
                current.IsVisible = true;
            return;
        }
        // True while a run level is live as the current stage and the run is not in the lobby
        // menu.
        bool midRun = RunManager.instance && RunManager.instance.levelCurrent &&
            IsCurrentStage(scene) && !SemiFunc.RunIsLobbyMenu();
        // Blocked, not managed, and not an open mid-run room means there is nothing to undo, so
        // only the error is cleared. An open mid-run room that this class did not open is still
        // closed through SetAccess with a null scene.
        if (!open && !managesAccess && !(current.IsOpen && midRun)) lastAccessError = null;
        else SetAccess(current, open ? scene : null, now);
        // Only immediate calls, such as the one from OnHostTakeover, log a closed room, giving the
        // block reason or last error.
        if (immediate && !current.IsOpen)
            logger.LogInfo($"Room remains closed after capacity change: players=" +
                $"{current.PlayerCount}/{current.MaxPlayers}, " +
                $"state={blocked ?? lastAccessError ?? "none"}.");
    }

    /// <summary>
    /// curScn may hold a scene name as a string or a build index as an int. A missing key or any
    /// other type counts as not advertised.
    /// </summary>
    private static bool IsAdvertisedScene(Room current, Scene scene)
    {
        if (!current.CustomProperties.TryGetValue("curScn", out object? value)) return false;
        return value is string name ? scene.name == name :
            value is int index && scene.buildIndex == index;
    }

    /// <summary>
    /// The throttle is set first, so a failed attempt also waits a second before the next polled
    /// try. Errors are collected as labels and logged once per change at the end.
    /// </summary>
    private void SetAccess(Room current, LevelGenerator? openScene, float now)
    {
        nextAccessAttempt = now + 1f;
        string? error = null;
        try
        {
            if (openScene)
            {
                if (!CanConfigure(current) || RoomControls.GetSteamLobby(current) is not { } lobby)
                {
                    // Without lobby ownership the Photon room is closed, but managesAccess stays
                    // set so the close is retried.
                    if (managesAccess && current.IsOpen)
                        PhotonNetwork.SetRoomOpen(false);
                    error = "roomSteamUnavailable";
                }
                else if (!PhotonNetwork.IsConnectedAndReady || !DeferGenerationCompletion(openScene!) ||
                    !RoomControls.SetSteamJoinable(current, lobby, true))
                {
                    // The || chain short-circuits. Steam is made joinable only after GenerateDone
                    // was deferred, and the Photon room below opens only after both succeeded.
                    error = "midRunAccessFailed";
                }
                else
                {
                    // Logs only when a new scene opens or a closed room reopens, not on repeated
                    // refreshes.
                    if (!ReferenceEquals(admissionScene, openScene) || !current.IsOpen)
                        logger.LogInfo($"Late joining opened: {GetStage(openScene!.Level)}, " +
                            $"type={RoomControls.RoomTypeKey(current)}.");
                    managesAccess = true;
                    admissionScene = openScene;
                    if (!string.IsNullOrWhiteSpace(RoomControls.PublicRoomName(current)))
                        current.IsVisible = true;
                    if (!current.IsOpen) PhotonNetwork.SetRoomOpen(true);
                }
            }
            else
            {
                if (current.IsOpen) PhotonNetwork.SetRoomOpen(false);
                if (!string.IsNullOrWhiteSpace(RoomControls.PublicRoomName(current)))
                    current.IsVisible = false;
                if (CanConfigure(current) && RoomControls.GetSteamLobby(current) is { } lobby &&
                    RoomControls.SetSteamJoinable(current, lobby, false))
                {
                    managesAccess = false;
                    admissionScene = null;
                }
                else
                {
                    error = "midRunAccessFailed";
                }
            }
        }
        catch (Exception exception)
        {
            // The full exception is logged only when no earlier error is recorded, to avoid
            // repeats every second.
            if (lastAccessError is null)
                logger.LogWarning($"Could not set late joining open={openScene is not null}: {exception}");
            error = "midRunAccessFailed";
        }
        // Example: midRunAccessFailed repeating every second produces one warning, and a null
        // error clears the record without logging.
        if (!Equals(error, lastAccessError) && error is not null)
            logger.LogWarning($"Late joining access update failed: " +
                $"open={openScene is not null}, state={error}.");
        lastAccessError = error;
    }

    /// <summary>
    /// Removes the local player's buffered GenerateDone RPCs on the scene view, so joiners do not
    /// receive it from the buffer. RefreshProgress later sends it to each joiner directly. Only the
    /// first call per scene does the removal. Returns false if the view is missing, unassigned, or
    /// the removal is refused.
    /// </summary>
    private bool DeferGenerationCompletion(LevelGenerator scene)
    {
        if (sceneWithDeferredCompletion == scene) return true;
        PhotonView? view = scene.PhotonView;
        if (!view || view.ViewID == 0 || !PhotonNetwork.RemoveBufferedRPCs(
            view.ViewID, "GenerateDone", [PhotonNetwork.LocalPlayer.ActorNumber]))
            return false;
        sceneWithDeferredCompletion = scene;
        // For a restored scene, each remote, active player still in the room who is already in the
        // scene's Spawn list gets a vouch. Clearing restoredScene afterwards limits this to one
        // time.
        if (scene == restoredScene && LoadingStatus.Spawn?.GetValue(scene) is List<Player> arrived)
            foreach (Player player in arrived)
                if (!player.IsLocal && !player.IsInactive &&
                    room?.GetPlayer(player.ActorNumber) == player) LateJoinVouch.SendTo(player);
        restoredScene = null;
        return true;
    }

    /// <summary>
    /// Turns an Others RPC on a view in the newly loaded scene of the cached level into
    /// OthersBuffered, and records its ViewID for Suspend to remove later. Any other target or case
    /// is returned unchanged.
    /// </summary>
    internal RpcTarget BufferPrefabPreparation(PhotonView view, RpcTarget target)
    {
        if (!IsSupported || target != RpcTarget.Others || !view || view.ViewID == 0 ||
            !cachedLevel || room != RoomControls.HostRoom ||
            cachedLevel != RunManager.instance.levelCurrent || view.gameObject.scene == sourceScene)
            return target;
        prefabCacheView = view.ViewID;
        return RpcTarget.OthersBuffered;
    }

    /// <summary>
    /// Same conditions as BufferPrefabPreparation, minus the target check.
    /// </summary>
    internal bool CanBufferLevelGeometry(PhotonView view) => IsSupported &&
        LateJoinLevelPatches.IsSupported && cachedLevel &&
        RunManager.instance && room is not null && room == RoomControls.HostRoom &&
        cachedLevel == RunManager.instance.levelCurrent && view.gameObject.scene != sourceScene;

    /// <summary>
    /// Closes managed access when the room is open or the throttle has passed. The buffered
    /// PrefabsLoadRPC is removed, and prefabCacheView is reset only if that removal succeeds.
    /// </summary>
    private void Suspend()
    {
        if (room is null || room != RoomControls.HostRoom) return;
        if (managesAccess && (room.IsOpen || Time.unscaledTime >= nextAccessAttempt))
            SetAccess(room, null, Time.unscaledTime);
        if (prefabCacheView != 0 && PhotonNetwork.RemoveBufferedRPCs(
            prefabCacheView, "PrefabsLoadRPC", [PhotonNetwork.LocalPlayer.ActorNumber]))
            prefabCacheView = 0;
    }

    /// <summary>
    /// Acts only on the scene whose GenerateDone was deferred, and only once per scene. The start
    /// time it records feeds CanSkipOutro.
    /// </summary>
    internal void BeginTransition()
    {
        LevelGenerator? scene = sceneWithDeferredCompletion;
        if (room is null || room != RoomControls.HostRoom || !scene ||
            scene != LevelGenerator.Instance || scene == closingScene) return;
        closingScene = scene;
        closingStartedAt = Time.unscaledTime;
        if (managesAccess) SetAccess(room, null, closingStartedAt);
    }

    /// <summary>
    /// Example: transition at 100 and now 125 gives false; from 130 on, the avatar of an
    /// unconfirmed arrival in the closing scene may be skipped.
    /// </summary>
    internal bool CanSkipOutro(PlayerAvatar avatar, float now)
    {
        if (room is null || room != RoomControls.HostRoom || !closingScene ||
            closingScene != LevelGenerator.Instance || now - closingStartedAt < OutroJoinTimeout ||
            !avatar || !avatar.photonView) return false;
        Arrival? arrival = FindArrival(closingScene, avatar.photonView.Owner);
        return arrival is not null && !arrival.GameplayConfirmed && arrival.Avatar == avatar;
    }

    /// <summary>
    /// Closes the room first when this client is master, rebuilds the cache, then refreshes
    /// immediately, which may reopen it.
    /// </summary>
    internal void OnHostTakeover()
    {
        RefreshRoom();
        if (room is null) return;
        if (room.IsOpen && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            PhotonNetwork.SetRoomOpen(false);
        PrepareSceneCache();
        RefreshAccess(Time.unscaledTime, true);
    }

    /// <summary>
    /// Clears the cache every time. When preparation does not apply it returns with
    /// cachePreparationFailed false, and otherwise marks it failed before trying.
    /// </summary>
    internal void PrepareSceneCache()
    {
        RefreshRoom();
        cachedLevel = null;
        cachePreparationFailed = false;
        Room? current = room;
        RunManager? run = RunManager.instance;
        if (!IsSupported || !LateJoinLevelPatches.IsSupported || current is null ||
            !CanConfigure(current) || !run || !run.levelCurrent ||
            GetStage(run.levelCurrent) is not { } stage ||
            (stage == Stage.Level && !LateJoinLevel.IsSupported)) return;
        cachePreparationFailed = true;
        try
        {
            // Runs only when the room is closed, the reflected support check returns true, and the
            // run's network component has an assigned PhotonView.
            if (!current.IsOpen && SupportsCacheCleanup?.Invoke(null, null) is true &&
                CachePersistenceKey?.GetValue(null) is byte cacheKey &&
                RunNetwork?.GetValue(run) is RunManagerPUN net && net &&
                net.TryGetComponent(out PhotonView view) && view.ViewID != 0)
            {
                // Raises event code 0 to the master client with the RemoveFromRoomCache option and
                // the reflected key set to false. If Photon refuses to send it, the method returns
                // with the failure flag still set.
                var closedRoom = new Hashtable { [cacheKey] = false };
                var options = new RaiseEventOptions
                {
                    CachingOption = EventCaching.RemoveFromRoomCache,
                    Receivers = ReceiverGroup.MasterClient
                };
                if (!PhotonNetwork.RaiseEvent((byte)0, closedRoom, options,
                    SendOptions.SendReliable)) return;
                // Buffered for others, so players who join later receive the current level name
                // and levels completed from the room buffer.
                view.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered,
                    run.levelCurrent!.name, run.levelsCompleted, false);
                // Recorded so that HasPreparedScene only accepts a different scene instance of
                // this level.
                sourceScene = SceneManager.GetActiveScene();
                cachedLevel = run.levelCurrent;
                cachePreparationFailed = false;
                logger.LogInfo($"Late join scene cache prepared: {cachedLevel!.name}.");
            }
            else
            {
                logger.LogWarning($"Late join scene cache unavailable for " +
                    $"{run.levelCurrent!.name}.");
            }
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not prepare late joining for " +
                $"{run.levelCurrent!.name}: {exception}");
        }
    }

    /// <summary>
    /// If the live scene is prepared and not closing, saves the tuple for RefreshRoom and closes
    /// access, keeping the buffered prefab RPC. Otherwise Suspend removes it. Then GenerateDone is
    /// buffered again for the deferred scene. Errors are only logged.
    /// </summary>
    internal void Dispose()
    {
        try
        {
            LevelGenerator? scene = LevelGenerator.Instance;
            if (room is not null && room == RoomControls.HostRoom && scene && scene != closingScene &&
                cachedLevel && HasPreparedScene(scene))
            {
                AppDomain.CurrentDomain.SetData(PreparedSceneKey,
                    (room, scene, cachedLevel, sourceScene, prefabCacheView,
                        PreparedSceneVersion));
                if (managesAccess) SetAccess(room, null, Time.unscaledTime);
            }
            else
            {
                Suspend();
            }
            LevelGenerator? deferred = sceneWithDeferredCompletion;
            if (room is not null && room == RoomControls.HostRoom && deferred &&
                deferred == LevelGenerator.Instance && deferred!.PhotonView &&
                deferred.PhotonView.ViewID != 0)
                deferred.PhotonView.RPC("GenerateDone", RpcTarget.OthersBuffered);
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not restore late joining state on unload: {exception}");
        }
    }

    /// <summary>
    /// Binds the joiner to the scene that access was opened for, falling back to the deferred
    /// scene. Local, banned, absent and already-registered players are ignored.
    /// </summary>
    internal void Register(Player player)
    {
        LevelGenerator? scene = admissionScene ? admissionScene : sceneWithDeferredCompletion;
        if (room is null || room != RoomControls.HostRoom || !scene ||
            scene != LevelGenerator.Instance || room.GetPlayer(player.ActorNumber) != player ||
            player.IsLocal || PlayerBans.Instance?.IsBanned(player) == true ||
            FindArrival(scene!, player) is not null) return;
        arrivals.Add(new Arrival(player, scene!, Time.unscaledTime));
        logger.LogInfo($"Late join entered: actor={player.ActorNumber}, phase={RoomControls.PhaseKey()}.");
    }

    private Arrival? FindArrival(LevelGenerator scene, Player player) =>
        arrivals.FirstOrDefault(entry => entry.Scene == scene && entry.Player == player);

    /// <summary>
    /// True for the avatar owner's arrival in any scene until the scene start is sent.
    /// </summary>
    internal bool IsJoining(PlayerAvatar avatar) => avatar.photonView &&
        arrivals.Any(entry => entry.Player == avatar.photonView.Owner &&
            entry.SceneStartSentAt is null);
    /// <summary>
    /// Returns false when no arrival exists for the avatar's owner in this scene. RefreshProgress
    /// waits for this avatar before preparing.
    /// </summary>
    internal bool QueueSpawn(LevelGenerator scene, PlayerAvatar avatar)
    {
        if (room is null || room != RoomControls.HostRoom || !avatar.photonView ||
            FindArrival(scene, avatar.photonView.Owner) is not { } arrival) return false;
        arrival.Avatar = avatar;
        return true;
    }

    /// <summary>
    /// Returns the director's full list unless PrepareArrival has put a single joiner in
    /// spawnPlayers.
    /// </summary>
    internal List<PlayerAvatar> GetSpawnPlayers(GameDirector director) =>
        spawnPlayers.Count == 0 ? director.PlayerList : spawnPlayers;

    /// <summary>
    /// True only for the avatar PrepareArrival is spawning while the current scene is a Level
    /// stage.
    /// </summary>
    internal bool UseTruckSpawn(PlayerAvatar avatar)
    {
        return spawnPlayers.Contains(avatar) && LevelGenerator.Instance &&
            GetStage(LevelGenerator.Instance.Level) == Stage.Level;
    }

    /// <summary>
    /// Polled. It iterates backwards so RemoveAt does not skip entries, then reverses Progress to
    /// restore arrival order. During an outro only outro waiters are listed and arrivals do not
    /// advance.
    /// </summary>
    internal void RefreshProgress(float now)
    {
        RefreshRoom();
        RefreshVoiceFollowups(now);
        Progress.Clear();
        if (room is null || ShowOutroProgress(room, now) || arrivals.Count == 0) return;
        NetworkManager? networks = NetworkManager.instance;
        // Reflected lists of players whose avatars loaded, whose modules loaded, and who reached
        // spawn. Each is null if missing.
        var loaded = networks ? LoadingStatus.AvatarsReady?.GetValue(networks) as List<Player> : null;
        LevelGenerator? currentScene = LevelGenerator.Instance;
        var modules = currentScene ? LoadingStatus.Modules?.GetValue(currentScene) as List<Player> : null;
        var layouts = currentScene ? LoadingStatus.Spawn?.GetValue(currentScene) as List<Player> : null;
        for (int index = arrivals.Count - 1; index >= 0; index--)
        {
            Arrival arrival = arrivals[index];
            int elapsed = Mathf.FloorToInt(now - arrival.Started);
            bool left = room.GetPlayer(arrival.Player.ActorNumber) != arrival.Player ||
                arrival.Player.IsInactive;
            // An arrival is dropped if the player left, its scene is gone or replaced, or the
            // player is now banned. An activity entry is written only if they left or had waited
            // at least 20 seconds.
            if (left || !arrival.Scene || arrival.Scene != currentScene ||
                PlayerBans.Instance?.IsBanned(arrival.Player) == true)
            {
                if (left || elapsed >= 20) Activity?.Add("activityLoadInterrupted", arrival.Player.NickName,
                    PlayerBans.Account(arrival.Player), "", arrival.Stage, elapsed, null, default, null);
                logger.LogInfo($"Late join interrupted: actor={arrival.Player.ActorNumber}, " +
                    $"stage={arrival.Stage}, elapsed={elapsed}s.");
                arrivals.RemoveAt(index);
                continue;
            }
            PlayerAvatar? avatar = arrival.Avatar;
            // After the scene start, intros are resent with backoff: every 2 seconds up to 10
            // seconds, every 5 seconds up to 30, then every 15, stopping at 180. Example: sent at
            // 100, now 140 means the next resend needs 15 seconds since the last one.
            if (arrival.SceneStartSentAt is float sentAt)
            {
                float introInterval = now - sentAt <= 10f ? 2f :
                    now - sentAt <= OutroJoinTimeout ? 5f : 15f;
                if (!arrival.GameplayConfirmed && now - arrival.LastIntroSentAt >= introInterval &&
                    now - sentAt <= 180f) SendIntro(arrival);
                // The Truck stage counts as done without waiting for the joiner's own intro
                // animation.
                bool ownSequenceDone = avatar && LateJoinIntro.OwnAnimationCompleted(avatar) ||
                    GetStage(arrival.Scene.Level) == Stage.Truck;
                // Raw input with squared length above 0.01 after the joiner's own sequence counts
                // as entering gameplay, just like a confirmation.
                bool playerInput = avatar && ownSequenceDone &&
                    PlayerInput?.GetValue(avatar) is Vector3 input && input.sqrMagnitude > 0.01f;
                // Restores a returning death, links voice, vouches and queues voice retries, then
                // forgets the arrival. Without an avatar only the log and removal happen.
                if (arrival.GameplayConfirmed || playerInput)
                {
                    if (avatar)
                    {
                        RoomInventory.Instance?.RestoreReturningDeath(avatar);
                        LinkVoice(arrival);
                        LateJoinVouch.SendTo(arrival.Player);
                        QueueVoiceFollowup(arrival);
                    }
                    logger.LogInfo($"Late join entered gameplay: actor={arrival.Player.ActorNumber}, " +
                        $"elapsed={elapsed}s, source=" +
                        $"{(arrival.GameplayConfirmed ? "confirm" : "movement")}.");
                    arrivals.RemoveAt(index);
                    continue;
                }
                // Delay is reported only while the joiner's own intro is unfinished 20 seconds
                // after the scene start.
                RecordProgress(arrival,
                    ownSequenceDone ? GameplayUnconfirmedStage : "midRunAwaitIntro", elapsed,
                    !ownSequenceDone && now - sentAt >= 20f);
                continue;
            }
            // Before the scene start, work begins only once the avatar is queued, the scene is
            // current and not closing, and the joiner's modules have loaded.
            if (avatar && arrival.Scene != closingScene && IsCurrentStage(arrival.Scene) &&
                modules?.Contains(arrival.Player) == true)
            {
                // Repeated each poll until the spawn is sent, because PrepareArrival may return
                // early while waiting on identity or membership.
                if (!arrival.SpawnSent) PrepareArrival(arrival, avatar);
                bool levelStage = GetStage(arrival.Scene.Level) == Stage.Level;
                // Runs on every poll until the scene start is sent. Errors are logged without
                // failing the arrival.
                if (arrival.SpawnSent && !arrival.PreparationFailed &&
                    layouts?.Contains(arrival.Player) == true)
                    try { TeamUpgrades.Instance?.SyncFinishingArrival(avatar, arrival.Player); }
                    catch (Exception exception)
                    {
                        logger.LogError($"Late join upgrade sync failed: " +
                            $"actor={arrival.Player.ActorNumber}, {exception}");
                    }
                // A failure leaves WorldSynced false, so it is retried on the next poll.
                if (arrival.SpawnSent && !arrival.PreparationFailed &&
                    layouts?.Contains(arrival.Player) == true && !arrival.WorldSynced)
                    try
                    {
                        LateJoinWorldState.Sync(arrival.Scene, arrival.Player);
                        arrival.WorldSynced = true;
                    }
                    catch (Exception exception)
                    {
                        logger.LogWarning($"Late join world sync failed: " +
                            $"actor={arrival.Player.ActorNumber}, {exception}");
                    }
                // The Level stage waits until LateJoinLevel.CanSyncExtraction. The order is:
                // stage-specific sync, equipment, intro, then GenerateDone sent to this joiner
                // only, replacing the buffered call that was removed.
                if (arrival.SpawnSent && !arrival.PreparationFailed &&
                    layouts?.Contains(arrival.Player) == true &&
                    (!levelStage || LateJoinLevel.CanSyncExtraction))
                    try
                    {
                        if (levelStage)
                        {
                            LateJoinLevel.SyncAfterSpawn(arrival.Scene, arrival.Player);
                            LateJoinLevel.SyncActiveExtraction(arrival.Scene, arrival.Player);
                        }
                        else if (GetStage(arrival.Scene.Level) == Stage.Shop)
                        {
                            SyncShop(arrival);
                        }
                        RoomInventory.Instance?.SyncEquippedItems(arrival.Scene, arrival.Player);
                        SendIntro(arrival);
                        arrival.Scene.PhotonView.RPC("GenerateDone", arrival.Player);
                        arrival.SceneStartSentAt = now;
                        arrival.Stage = "midRunAwaitIntro";
                        logger.LogInfo($"Late join spawn confirmed and scene start sent: " +
                            $"actor={arrival.Player.ActorNumber}, elapsed={elapsed}s.");
                        // Added directly and followed by continue, so RecordProgress is not called
                        // for this poll.
                        Progress.Add((arrival.Player, arrival.Stage, elapsed));
                        continue;
                    }
                    catch (Exception exception)
                    {
                        // Marking failure stops further final syncs, because each block above
                        // requires PreparationFailed to be false.
                        arrival.PreparationFailed = true;
                        logger.LogError($"Late join final sync failed: " +
                            $"actor={arrival.Player.ActorNumber}, {exception}");
                    }
            }
            // Labels are picked in priority order: failed, awaiting spawn, awaiting identity,
            // awaiting modules when the avatar loaded, otherwise awaiting avatar. A delay is
            // reported from 20 seconds.
            string stage = arrival?.PreparationFailed == true ? "midRunPreparationFailed" :
                arrival?.SpawnSent == true ? "midRunAwaitSpawn" :
                avatar && modules?.Contains(arrival!.Player) == true && arrival.AwaitingIdentity ?
                    "midRunAwaitIdentity" :
                loaded?.Contains(arrival!.Player) == true ? "midRunAwaitModules" : "midRunAwaitAvatar";
            RecordProgress(arrival!, stage, elapsed, elapsed >= 20);
        }
        Progress.Reverse();
    }

    /// <summary>
    /// Logs each stage change, writes one delay warning and activity entry per arrival, and always
    /// adds the arrival to Progress.
    /// </summary>
    private void RecordProgress(Arrival arrival, string stage, int seconds, bool delayed)
    {
        if (arrival.Stage != stage)
        {
            arrival.Stage = stage;
            logger.LogInfo($"Late join progress: actor={arrival.Player.ActorNumber}, " +
                $"stage={stage}, elapsed={seconds}s.");
        }
        if (!arrival.ReportedDelay && delayed)
        {
            arrival.ReportedDelay = true;
            logger.LogWarning($"Late join waiting: actor={arrival.Player.ActorNumber}, " +
                $"stage={stage}, elapsed={seconds}s.");
            Activity?.Add("activityLoadDelay", arrival.Player.NickName,
                PlayerBans.Account(arrival.Player), "", stage, seconds,
                null, default, null);
        }

        // Fires at multiples of 30 seconds. The 25-second gap stops repeated polls within the same
        // elapsed second from logging twice.
        if (stage == GameplayUnconfirmedStage && seconds > 0 && seconds % 30 == 0 &&
            Time.unscaledTime - arrival.LastWaitLog >= 25f)
        {
            arrival.LastWaitLog = Time.unscaledTime;
            logger.LogWarning($"Late join still waiting for gameplay: actor=" +
                $"{arrival.Player.ActorNumber}, elapsed={seconds}s, introSends=" +
                $"{arrival.IntroSends}.");
        }

        Progress.Add((arrival.Player, stage, seconds));
    }

    /// <summary>
    /// Active while Restarting is true and RestartingDone is false. It lists present players whose
    /// outro is not done, excluding those CanSkipOutro allows. Returns true during the outro so
    /// RefreshProgress stops there.
    /// </summary>
    private bool ShowOutroProgress(Room current, float now)
    {
        RunManager? run = RunManager.instance;
        GameDirector? director = GameDirector.instance;
        if (!run || !director || Restarting?.GetValue(run) is not true ||
            RestartingDone?.GetValue(run) is not false)
        {
            outroStartedAt = null;
            reportedOutroDelay = false;
            return false;
        }
        // The start time is stored only on the first outro poll.
        float started = outroStartedAt ?? (outroStartedAt = now).Value;
        int seconds = Mathf.FloorToInt(now - started);
        foreach (PlayerAvatar avatar in director.PlayerList)
        {
            if (!avatar || !avatar.photonView || OutroDone?.GetValue(avatar) is not false ||
                CanSkipOutro(avatar, now)) continue;
            Player? player = avatar.photonView.Owner;
            if (player is not null && !player.IsInactive &&
                current.GetPlayer(player.ActorNumber) == player)
                Progress.Add((player, "midRunAwaitOutro", seconds));
        }
        // Warns once per outro, after 20 seconds, for each player still listed.
        if (!reportedOutroDelay && seconds >= 20 && Progress.Count > 0)
        {
            reportedOutroDelay = true;
            foreach ((Player player, string _, int _) in Progress)
                logger.LogWarning($"Scene transition waiting for outro: " +
                    $"actor={player.ActorNumber}, elapsed={seconds}s.");
        }
        return true;
    }

    /// <summary>
    /// Accepted only from an active remote player whose arrival in the current, non-closing scene
    /// has had its scene start sent and is unconfirmed. viewId must match the scene view, so
    /// confirmations for other scenes are dropped. RefreshProgress removes the arrival on its next
    /// poll.
    /// </summary>
    internal void ConfirmGameplay(int sender, int viewId)
    {
        LevelGenerator? scene = LevelGenerator.Instance;
        if (room is null || room != RoomControls.HostRoom || !scene || scene == closingScene ||
            !scene!.PhotonView || viewId <= 0 || scene.PhotonView.ViewID != viewId ||
            room.GetPlayer(sender) is not { IsInactive: false, IsLocal: false } player ||
            FindArrival(scene, player) is not { SceneStartSentAt: not null,
                GameplayConfirmed: false } arrival) return;
        arrival.GameplayConfirmed = true;
        LinkVoice(arrival);
        LateJoinVouch.SendTo(arrival.Player);
        QueueVoiceFollowup(arrival);
        logger.LogInfo($"Late join gameplay confirmed: actor={sender}, " +
            $"elapsed={Mathf.FloorToInt(Time.unscaledTime - arrival.Started)}s.");
    }

    /// <summary>
    /// Marked linked only when at least one voice send happened, so later calls retry otherwise.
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
            logger.LogWarning($"Late join voice relink failed: " +
                $"actor={arrival.Player.ActorNumber}, {exception}");
        }
    }

    /// <summary>
    /// A newer follow-up replaces the player's earlier one, restarting its timer.
    /// </summary>
    private void QueueVoiceFollowup(Arrival arrival)
    {
        voiceFollowups.RemoveAll(entry => entry.Player == arrival.Player);
        voiceFollowups.Add(new VoiceFollowup(arrival.Player, arrival.Scene, arrival.Avatar,
            Time.unscaledTime));
    }

    /// <summary>
    /// Retries voice and vouch at 2 seconds and again at 5 seconds, then drops the entry. A player
    /// who left or a changed scene drops it at once.
    /// </summary>
    private void RefreshVoiceFollowups(float now)
    {
        for (int index = voiceFollowups.Count - 1; index >= 0; index--)
        {
            VoiceFollowup followup = voiceFollowups[index];
            if (room is null || room != RoomControls.HostRoom ||
                room.GetPlayer(followup.Player.ActorNumber) != followup.Player ||
                followup.Player.IsInactive || followup.Scene != LevelGenerator.Instance)
            {
                voiceFollowups.RemoveAt(index);
                continue;
            }
            float elapsed = now - followup.Started;
            if (followup.Step == 0 && elapsed >= 2f)
            {
                RetryVoice(followup);
                followup.Step = 1;
            }
            else if (followup.Step == 1 && elapsed >= 5f)
            {
                RetryVoice(followup);
                voiceFollowups.RemoveAt(index);
            }
        }
    }

    private void RetryVoice(VoiceFollowup followup)
    {
        try
        {
            LateJoinVouch.SendTo(followup.Player);
            if (followup.Avatar is { } avatar) LateJoinVouch.SendVoiceToOthers(avatar);
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Late join voice follow-up failed: " +
                $"actor={followup.Player.ActorNumber}, {exception}");
        }
    }

    /// <summary>
    /// Mirrors the conditions TryRetry checks, without sending anything.
    /// </summary>
    internal bool CanRetry(Player player) => GetRetryArrival(player) is not null;

    internal bool TryRetry(Player player)
    {
        if (GetRetryArrival(player) is not { } arrival) return false;
        arrival.LastRetryAt = Time.unscaledTime;
        return SendIntro(arrival);
    }

    /// <summary>
    /// A manual retry is allowed from 20 seconds after the scene start and 5 seconds after the
    /// previous retry. Example: sent at 100, last retry at 118 gives an earliest time of max(120,
    /// 123) = 123.
    /// </summary>
    private Arrival? GetRetryArrival(Player player)
    {
        LevelGenerator? scene = LevelGenerator.Instance;
        if (room is null || room != RoomControls.HostRoom || !scene || scene == closingScene ||
            !PhotonNetwork.IsConnectedAndReady || player.IsInactive ||
            room.GetPlayer(player.ActorNumber) != player ||
            FindArrival(scene, player) is not { SceneStartSentAt: float sentAt,
                GameplayConfirmed: false } arrival || Time.unscaledTime <
            Mathf.Max(sentAt + 20f, arrival.LastRetryAt + 5f)) return null;
        return arrival;
    }

    /// <summary>
    /// A LastIntroSentAt of zero marks the first send. The first send and every tenth are logged.
    /// Returns true only when the intro was queued for the scene's view ID.
    /// </summary>
    private bool SendIntro(Arrival arrival)
    {
        bool first = arrival.LastIntroSentAt == 0f;
        arrival.LastIntroSentAt = Time.unscaledTime;
        arrival.IntroSends++;
        if (first || arrival.IntroSends % 10 == 0)
            logger.LogInfo($"Late join intro attempt: actor={arrival.Player.ActorNumber}, " +
                $"sends={arrival.IntroSends}.");
        try
        {
            int repaired = LateJoinVouch.SendTo(arrival.Player);
            if (first)
            {
                if (repaired > 0)
                    logger.LogInfo($"Late join vouch: actor={arrival.Player.ActorNumber}, " +
                        $"avatars={repaired}.");
                else
                    logger.LogWarning($"Late join vouch found no avatars: " +
                        $"actor={arrival.Player.ActorNumber}.");
            }
            LinkVoice(arrival);
            int viewId = arrival.Scene.PhotonView.ViewID;
            if (RoomStateSync.SendLateJoinIntro(arrival.Player, viewId)) return true;
            logger.LogWarning($"Late join intro could not be queued: " +
                $"actor={arrival.Player.ActorNumber}.");
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Late join intro send failed: actor={arrival.Player.ActorNumber}, " +
                $"{exception}");
        }
        return false;
    }

    /// <summary>
    /// Returns without marking anything if the avatar is not in the director's list or identity or
    /// health is still pending, so the next poll retries. Otherwise it shows spawned teammates to
    /// the joiner, spawns only the joiner, and checks the spawned flag.
    /// </summary>
    private void PrepareArrival(Arrival arrival, PlayerAvatar avatar)
    {
        if (arrival.PreparationFailed || !StatsManager.instance) return;
        try
        {
            GameDirector director = GameDirector.instance;
            if (!director.PlayerList.Contains(avatar)) return;
            bool levelStage = GetStage(arrival.Scene.Level) == Stage.Level;
            // Reads as (identity required and no Steam ID yet) or (returning health could not be
            // prepared).
            arrival.AwaitingIdentity = TeamUpgrades.Instance?.RequiresPlayerIdentity == true &&
                string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(avatar)) ||
                    RoomInventory.Instance?.PrepareReturningHealth(avatar) == false;
            if (arrival.AwaitingIdentity) return;
            TeamUpgrades.Instance?.PreparePlayer(avatar);

            PunManager.instance.SyncAllDictionaries();
            if (levelStage) LateJoinLevel.SyncBeforeSpawn(arrival.Scene, arrival.Player);
            foreach (PlayerAvatar existing in director.PlayerList)
            {
                if (existing && existing != avatar &&
                    Spawned?.GetValue(existing) is true &&
                    existing.photonView && existing.photonView.ViewID != 0)
                {
                    existing.photonView.RPC("SpawnRPC", arrival.Player,
                        existing.transform.position, existing.transform.rotation, false);
                    if (levelStage) LateJoinLevel.SyncTeammate(existing, arrival.Player);
                }
            }

            // While it is non-empty, GetSpawnPlayers returns this one-avatar list in place of the
            // director's list.
            spawnPlayers.Add(avatar);
            arrival.Scene.PlayerSpawn();

            // A spawn that does not set the flag is thrown as an error, so the catch marks the
            // arrival failed.
            arrival.SpawnSent = Spawned?.GetValue(avatar) is true;
            if (!arrival.SpawnSent)
                throw new InvalidOperationException(
                    "The native spawn did not mark the avatar as spawned.");
        }
        catch (Exception exception)
        {
            arrival.PreparationFailed = true;
            logger.LogError($"Late join preparation failed: actor={arrival.Player.ActorNumber}, " +
                $"{exception}");
        }
        finally
        {
            spawnPlayers.Clear();
        }
    }

    /// <summary>
    /// Sends each positive item value in the arrival's scene to the joiner, then the shopping list
    /// through the PunManager view. A missing view or list throws, and the caller then marks the
    /// arrival failed.
    /// </summary>
    private static void SyncShop(Arrival arrival)
    {
        foreach (ItemAttributes item in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            if (item.gameObject.scene != arrival.Scene.gameObject.scene ||
                ItemValue?.GetValue(item) is not int value || value <= 0 ||
                !item.TryGetComponent(out PhotonView view) || view.ViewID == 0) continue;
            view.RPC("GetValueRPC", arrival.Player, value);
        }

        ShopManager shop = ShopManager.instance;
        if (!PunManager.instance.TryGetComponent(out PhotonView shopView) ||
            shopView.ViewID == 0 || ShoppingNames?.GetValue(shop) is not List<string> names ||
            ShoppingValues?.GetValue(shop) is not List<int> values)
            throw new InvalidOperationException(
                "The shop network view or shopping list is unavailable.");
        shopView.RPC("UpdateShoppingListRPC", arrival.Player,
            shop.totalCost, names.ToArray(), values.ToArray());
    }

    /// <summary>
    /// Per-joiner progress record. SceneStartSentAt stays null until GenerateDone is sent, and a
    /// zero LastIntroSentAt means no intro has been sent yet.
    /// </summary>
    private sealed class Arrival
    {
        internal readonly Player Player;
        internal readonly LevelGenerator Scene;
        internal readonly float Started;
        internal PlayerAvatar? Avatar;
        internal string Stage = "midRunAwaitAvatar";
        internal bool ReportedDelay;
        internal bool AwaitingIdentity;
        internal bool SpawnSent;
        internal bool PreparationFailed;
        internal float? SceneStartSentAt;
        internal bool GameplayConfirmed;
        internal int IntroSends;
        internal float LastWaitLog;
        internal bool VoiceLinked;
        internal float LastRetryAt;
        internal float LastIntroSentAt;
        internal bool WorldSynced;
        internal Arrival(Player player, LevelGenerator scene, float started)
        {
            Player = player;
            Scene = scene;
            Started = started;
        }
    }

    /// <summary>
    /// Step is 0 before the 2-second retry and 1 before the final 5-second retry.
    /// </summary>
    private sealed class VoiceFollowup
    {
        internal readonly Player Player;
        internal readonly LevelGenerator Scene;
        internal readonly PlayerAvatar? Avatar;
        internal readonly float Started;
        internal int Step;

        internal VoiceFollowup(Player player, LevelGenerator scene, PlayerAvatar? avatar,
            float started)
        {
            Player = player;
            Scene = scene;
            Avatar = avatar;
            Started = started;
        }
    }
}
