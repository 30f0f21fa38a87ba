/*
 * Builds and drives the mod at runtime. Start constructs it and runs Initialize, and disposes
 * whatever was already registered if setup throws. Initialize binds settings, creates each
 * feature, and registers its patch group or cleanup with the PluginLifetime. It then hands the
 * features to the menu and installs the menu and late-join patches last. Tick is the per-frame
 * loop: it resets room-scoped state when the current room object changes, runs heavier room upkeep
 * at most every half second, and handles loading status, shortcuts and labels every frame.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoomTools.Features.Changelog;
using RoomTools.Features.Display;
using RoomTools.Features.Items;
using RoomTools.Features.Players;
using RoomTools.Features.Saves;
using RoomTools.Features.Vehicles;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Menu;
using UnityEngine;

namespace RoomTools.Plugin;

internal sealed class RoomToolsRuntime : IDisposable
{
    private readonly ConfigFile config;
    private readonly ManualLogSource logger;
    private readonly string pluginVersion;
    private readonly Action<string> writeDiagnostic;
    private readonly PluginLifetime lifetime;
    private RoomToolsMenu menu;
    private ConfigEntry<bool> loadingPerformanceLog;
    private ConfigEntry<bool> loadingPanelLog;
    private ConfigEntry<bool> lateJoinLog;
    private readonly LoadingStatus loadingStatus = new();
    private PlayerAbilities playerAbilities;
    private ThirdPersonCamera thirdPerson;
    private OutOfBodyCamera outOfBody;
    private PlayerBans playerBans;
    private PlayerActions playerActions;
    private CrouchHealRules crouchHeal;
    private RoomAdmins roomAdmins;
    private RunCheckpoints checkpoints;
    private ManualExtraction manualExtraction;
    private DepartureGate departureGate;
    private VehicleRules vehicleRules;
    private VehicleCargoRules vehicleCargoRules;
    private ShopDrawRules shopDrawRules;
    private LabelSettings labelSettings;
    private MinimapSettings minimapSettings;
    private EnemyHealthSync enemyHealthSync;
    /// <summary>
    /// Last room object seen by Tick. It is compared by reference to detect joining, leaving or
    /// switching rooms, and playerActions reads it through a delegate.
    /// </summary>
    private Photon.Realtime.Room activeRoom;
    /// <summary>
    /// Unscaled time at or after which Tick runs its next throttled refresh. Zero forces a refresh
    /// on the next frame.
    /// </summary>
    private float nextRoomCheck;
    private RoomStateSync roomStateSync;
    private LateJoining lateJoining;
    private TeamUpgrades teamUpgrades;

    private RoomToolsRuntime(ConfigFile config, ManualLogSource logger, string pluginId, string pluginVersion)
    {
        this.config = config;
        this.logger = logger;
        this.pluginVersion = pluginVersion;
        // Passed on to loadingStatus only while the matching diagnostic setting is on. Null is
        // passed otherwise.
        this.writeDiagnostic = message => logger.LogInfo(message);
        this.lifetime = new(pluginId, logger);
    }

    internal static RoomToolsRuntime Start(ConfigFile config, ManualLogSource logger, Transform parent, string pluginId, string pluginVersion)
    {
        // If Initialize throws part way, Dispose runs the cleanups already registered before the
        // exception is rethrown to the caller.
        RoomToolsRuntime runtime = new(config, logger, pluginId, pluginVersion);
        try
        {
            runtime.Initialize(parent);
            return runtime;
        }
        catch
        {
            runtime.Dispose();
            throw;
        }
    }

    private void Initialize(Transform parent)
    {
        RoomActivity roomActivity = new(logger);
        loadingPerformanceLog = config.Bind("Diagnostics", "LoadingPerformance", false, "Log loading performance events on the host.");
        loadingPanelLog = config.Bind("Diagnostics", "LoadingPanel", false, "Log loading panel visibility changes and blockers.");
        lateJoinLog = config.Bind("Diagnostics", "LateJoin", false, "Log late-join access, arrival stages, world sync and intro waits.");
        ReviveRules reviveRules = new(config);
        crouchHeal = new(config);
        // The lambdas read activeRoom and menu at call time, because menu is not built yet and
        // Tick changes activeRoom. menu?. skips the call while the menu is null.
        playerActions = new(reviveRules, roomActivity, logger, () => activeRoom, () => menu?.InvalidatePlayers());
        // Order matters here. ConfigureRoom binds playerActions.ApplyAdminAction and creates
        // teamUpgrades and roomAdmins. ConfigureSaves binds playerActions methods. roomStateSync
        // and the menu below consume the fields these steps fill.
        LateJoining joins = ConfigureRoom(roomActivity);
        ConfigEntry<int> enemySpawnMultiplier = ConfigureEnemies();
        ConfigEntry<bool> microphoneMusic = ConfigurePlayers(roomActivity);
        ConfigEntry<int> shopStockPercentage = ConfigureRound(roomActivity);
        var (itemProtection, enemyOrbRules, batteryRules, chargingStationRules) = ConfigureItems();
        ConfigureVehicles();
        var (preventSaveDeletion, restartAfterWipe) = ConfigureSaves(roomActivity);
        // Registered after every feature group. Dispose therefore releases the menu, then this
        // sync, before any patch group registered earlier.
        roomStateSync = new(teamUpgrades, loadingStatus, config, roomAdmins, joins);
        lifetime.Add(roomStateSync.Dispose);
        menu = new RoomToolsMenu(config, logger, parent, loadingStatus, joins, labelSettings, minimapSettings, enemyHealthSync, new ChangelogDocument(pluginVersion));
        lifetime.Add(menu.Dispose);
        menu.AddRoom(preventSaveDeletion, restartAfterWipe, roomActivity);
        menu.AddPlayers(playerActions, reviveRules, playerBans, roomAdmins, roomActivity, playerAbilities);
        menu.AddGameplay(shopStockPercentage, shopDrawRules, manualExtraction, departureGate, batteryRules, chargingStationRules, teamUpgrades, roomStateSync, reviveRules, crouchHeal, roomActivity);
        menu.AddEnemies(enemySpawnMultiplier, enemyOrbRules);
        menu.AddItems(itemProtection);
        menu.AddVehicles(vehicleRules, vehicleCargoRules, batteryRules);
        menu.AddLocal(thirdPerson, outOfBody, playerAbilities, minimapSettings);
        menu.AddMods();
        menu.AddSettings(microphoneMusic, roomActivity, loadingPerformanceLog, loadingPanelLog, lateJoinLog);
        menu.Initialize();
        // Menu and late-join patches are installed after the menu is fully built, so they are the
        // first to be undone.
        InstallMenuPatches();
        InstallLateJoining(joins);
        logger.LogInfo("RoomTools player list initialized.");
    }

    private LateJoining ConfigureRoom(RoomActivity roomActivity)
    {
        LateJoining joins = new(config, logger) { Activity = roomActivity };
        loadingStatus.Activity = roomActivity;
        teamUpgrades = new(config, logger);
        // The static Instance is set only after the patches apply. The release clears it before
        // disposing the object.
        lifetime.Install("teamupgrades", harmony =>
        {
            TeamUpgradePatches.Install(harmony);
            TeamUpgrades.Instance = teamUpgrades;
        }, () =>
        {
            TeamUpgrades.Instance = null;
            teamUpgrades.Dispose();
        });
        lifetime.Install("inventory", harmony =>
        {
            RoomInventory.Install(harmony);
            RoomInventory.Instance = new RoomInventory(config, logger);
        }, () => RoomInventory.Instance = null);
        // Admin requests are routed to the player, world and spawn action handlers, and
        // NotifyAdminResult reports the outcome through the menu.
        roomAdmins = new(config, logger, roomActivity, playerActions.ApplyAdminAction, AdminWorldActions.Execute, AdminSpawnActions.Execute, NotifyAdminResult);
        lifetime.Add(roomAdmins.Dispose);
        return joins;
    }

    private ConfigEntry<int> ConfigureEnemies()
    {
        labelSettings = new(config);
        minimapSettings = new(config);
        enemyHealthSync = new();
        lifetime.Add(enemyHealthSync.Dispose);
        ConfigEntry<int> enemySpawnMultiplier = config.Bind("Enemies", "SpawnMultiplier", 1, new ConfigDescription("Enemy count multiplier applied when generating the next level.", new AcceptableValueRange<int>(1, 5)));
        // The multiplier entry, limited to 1 through 5, is published on EnemyControls only while
        // this group is installed. The release sets it back to null.
        lifetime.Install("enemy-spawn", harmony =>
        {
            harmony.PatchAll(typeof(EnemyControls.SpawnCounts));
            EnemyControls.SpawnMultiplier = enemySpawnMultiplier;
        }, () => EnemyControls.SpawnMultiplier = null);
        lifetime.Install("enemy-protection", EnemyControls.InstallProtection, EnemyControls.UninstallProtection);
        lifetime.Install("enemy-freeze", EnemyControls.InstallFreeze, EnemyControls.UninstallFreeze);
        lifetime.Install("enemy-respawn", harmony =>
        {
            harmony.PatchAll(typeof(EnemyControls.MenuKillRespawn));
            harmony.PatchAll(typeof(EnemyControls.MenuKillRespawnRpc));
        }, EnemyControls.ResetMenuKills);
        return enemySpawnMultiplier;
    }

    private ConfigEntry<bool> ConfigurePlayers(RoomActivity roomActivity)
    {
        playerAbilities = new(config);
        lifetime.Install("abilities", playerAbilities.Install, playerAbilities.Dispose);
        playerBans = new(config, logger, roomActivity);
        lifetime.Install("bans", harmony =>
        {
            PlayerBans.Install(harmony);
            PlayerBans.Instance = playerBans;
        }, () => PlayerBans.Instance = null);
        // No release action is given, so undoing this group only removes its Harmony patches.
        lifetime.Install("mute", PlayerMute.Install);

        ConfigEntry<bool> microphoneMusic = config.Bind("Voice", "MicrophoneMusicMode", false, "Bypass Photon Voice microphone processing when playing music.");
        MicrophoneMusicMode microphone = new(microphoneMusic);
        lifetime.Install("microphone", microphone.Install, microphone.Dispose);
        thirdPerson = new(config);
        lifetime.Install("thirdperson", thirdPerson.Install, thirdPerson.Uninstall);
        outOfBody = new(config);
        lifetime.Install("outofbody", outOfBody.Install, outOfBody.Uninstall);
        return microphoneMusic;
    }

    private ConfigEntry<int> ConfigureRound(RoomActivity roomActivity)
    {
        manualExtraction = new(config, logger, roomActivity);
        lifetime.Install("extraction", manualExtraction.Install, manualExtraction.Uninstall);
        departureGate = new(config, MenuText);
        lifetime.Install("departure", departureGate.Install, departureGate.Uninstall);
        ConfigEntry<int> shopStockPercentage = config.Bind("Shop", "StockPercentage", 100, new ConfigDescription("Stock targets for the next generated shop, in steps of 100%. Values are rounded to the nearest step.", new AcceptableValueRange<int>(100, 500)));
        // The stock percentage, limited to 100 through 500, is published on ShopStock only while
        // the shop-stock patches are installed.
        lifetime.Install("shop-stock", harmony =>
        {
            harmony.PatchAll(typeof(ShopStock));
            harmony.PatchAll(typeof(ShopFloorStock));
            harmony.PatchAll(typeof(PurchasedItemCarry));
            ShopStock.Percentage = shopStockPercentage;
        }, () => ShopStock.Percentage = null);
        // Messages go to the menu with true as the third argument. The input check passes only
        // when the menu exists and is closed, the game's own menu does not block input, and no
        // text field is active. A null menu makes IsOpen == false evaluate to false.
        shopDrawRules = new(config, MenuText, (message, success) => menu?.Notify(message, success, true),
            () => menu?.IsOpen == false && !NativeMenu.BlocksGameInput && SemiFunc.NoTextInputsActive());
        lifetime.Install("shop-draw", shopDrawRules.Install, shopDrawRules.Uninstall);
        return shopStockPercentage;
    }

    private (SceneItemProtection, EnemyOrbRules, BatteryRules, ChargingStationRules) ConfigureItems()
    {
        SceneItemProtection itemProtection = new(config);
        lifetime.Install("item-protection", itemProtection.Install, itemProtection.Uninstall);
        EnemyOrbRules enemyOrbRules = new(config);
        lifetime.Install("orbs", harmony => enemyOrbRules.Install(harmony, logger), enemyOrbRules.Uninstall);
        BatteryRules batteryRules = new(config);
        lifetime.Install("battery", batteryRules.Install, batteryRules.Uninstall);
        ChargingStationRules chargingStationRules = new(config);
        lifetime.Install("charging-station", chargingStationRules.Install, chargingStationRules.Uninstall);
        return (itemProtection, enemyOrbRules, batteryRules, chargingStationRules);
    }

    private void ConfigureVehicles()
    {
        vehicleRules = new(config);
        vehicleCargoRules = new(config);
        lifetime.Install("vehicles", vehicleRules.Install, vehicleRules.Uninstall);
        lifetime.Install("vehicle-cargo", vehicleCargoRules.Install, vehicleCargoRules.Uninstall);
    }

    private (ConfigEntry<bool>, ConfigEntry<bool>) ConfigureSaves(RoomActivity roomActivity)
    {
        ConfigEntry<bool> preventDeletion = config.Bind("Saves", "PreventAutomaticDeletion", true, "Prevent automatic save deletion.");
        ConfigEntry<bool> restartAfterWipe = config.Bind("Saves", "RestartAfterWipe", true, "Restart the current level from its checkpoint after a team wipe.");
        // The bool returned for the save-protection group is passed to the RunCheckpoints
        // constructor. checkpoints must exist before the wipe-restart group binds
        // RestoreCheckpoint below.
        checkpoints = new(logger, lifetime.Install("saveprotection", harmony => SaveProtectionPatch.Install(harmony, preventDeletion), SaveProtectionPatch.Uninstall));
        lifetime.Install("publicroomsaves", harmony => PublicRoomSaves.Install(harmony, config, logger, roomActivity, MenuText), PublicRoomSaves.Uninstall);
        lifetime.Install("wipe-restart", harmony =>
        {
            harmony.PatchAll(typeof(WipeRestartPatch));
            // Method references on instances created earlier. The release nulls them, together
            // with the setting, when the group is undone.
            WipeRestartPatch.PollAutomaticRevival = playerActions.PollAutomaticRevival;
            WipeRestartPatch.RestoreCheckpoint = checkpoints.RestoreCheckpoint;
            WipeRestartPatch.RestartAfterWipe = restartAfterWipe;
        }, () =>
        {
            WipeRestartPatch.PollAutomaticRevival = null;
            WipeRestartPatch.RestoreCheckpoint = null;
            WipeRestartPatch.RestartAfterWipe = null;
        });
        return (preventDeletion, restartAfterWipe);
    }

    private void InstallMenuPatches()
    {
        lifetime.Install("menu-input", ModalInputPatches.Install);
        // Created outside the group so the release can confirm it is still the registered Instance
        // before restoring it. A different Instance is left untouched.
        NativePlayerListLayout playerList = new();
        lifetime.Install("player-list", harmony =>
        {
            NativePlayerListLayout.Install(harmony);
            NativePlayerListLayout.Instance = playerList;
        }, () =>
        {
            if (ReferenceEquals(NativePlayerListLayout.Instance, playerList))
            {
                NativePlayerListLayout.Instance = null;
                playerList.Restore();
            }
        });
    }

    private void InstallLateJoining(LateJoining joins)
    {
        // lateJoining is assigned only when this group installs, so Tick skips its upkeep
        // otherwise. The level patches are added only when LateJoining.IsSupported is true.
        if (lifetime.Install("latejoining", harmony =>
            {
                LateJoiningPatches.Install(harmony);
                LateJoining.Instance = joins;
            }, () =>
            {
                // Disposes joins only while it is still the static Instance, and clears Instance
                // either way.
                if (ReferenceEquals(LateJoining.Instance, joins)) joins.Dispose();
                LateJoining.Instance = null;
            }))
        {
            lateJoining = joins;
            if (LateJoining.IsSupported) lifetime.Install("latejoinlevel", harmony => harmony.PatchAll(typeof(LateJoinLevelPatches)), LateJoinLevelPatches.Reset);
        }
    }

    /// <summary>
    /// Falls back to English text while the menu is null, that is, before Initialize builds it or
    /// after Dispose.
    /// </summary>
    private UiText MenuText() => menu?.Text ?? new UiText(UiLanguage.English);

    /// <summary>
    /// Chooses the accepted or unconfirmed message key from the result. Nothing is shown while the
    /// menu is null.
    /// </summary>
    private void NotifyAdminResult(bool success) =>
        menu?.Notify(menu.Text[success ? "adminRequestAccepted" : "adminRequestUnconfirmed"], success);

    internal void Tick()
    {
        // Stops here until Initialize has assigned the menu, and again after Dispose nulls it. The
        // feature fields used below are assumed set once the menu exists.
        if (menu is null) return;
        Photon.Realtime.Room room = RoomControls.CurrentRoom;
        // Reference comparison, so entering, leaving (null) or switching rooms all count. Zeroing
        // nextRoomCheck makes the throttled refresh run on this same frame.
        if (!ReferenceEquals(room, activeRoom))
        {
            activeRoom = room;
            EnemyControls.ResetFreezes();
            thirdPerson.Reset();
            outOfBody.Reset();
            playerActions.Reset();
            checkpoints.Reset();
            menu.OnRoomChanged(room);
            nextRoomCheck = 0f;
        }
        float now = Time.unscaledTime;
        EnemyControls.RefreshFreezes(now);

        // With nextRoomCheck at 10.0, a frame at 9.8 skips this block. A frame at 10.0 runs it and
        // sets the next check to 10.5.
        bool refreshRoomState = now >= nextRoomCheck;
        if (refreshRoomState)
        {
            nextRoomCheck = now + .5f;
            teamUpgrades.RefreshSession();
            teamUpgrades.RestoreRules();
            teamUpgrades.RefreshPlayerState();
            menu.RefreshAppearance();
            roomStateSync.Refresh(now);
            playerAbilities.RefreshRoom(now);
            playerBans.Refresh();
            roomAdmins.Refresh();
            shopDrawRules.RefreshRoom();
            RoomInventory.Instance?.Refresh();
            if (lateJoining != null) lateJoining.RefreshAccess(now, false);
            if (lateJoining != null) lateJoining.RefreshProgress(now);
            playerActions.PollAutomaticRevival();
            crouchHeal.Tick(now);
            checkpoints.EnsureFirstCheckpoint();
            menu.Refresh(room);
        }
        // Runs every frame, not only on the throttled pass. The diagnostic writer is passed only
        // while LoadingPerformance is enabled.
        loadingStatus.Refresh(now, roomStateSync.Loading, loadingPerformanceLog.Value ? writeDiagnostic : null);
        if (lateJoining != null) lateJoining.Verbose = lateJoinLog.Value;
        LateJoinWorldState.Tick();

        manualExtraction.Refresh();
        MenuPage page = NativeMenu.GetCurrentPage();
        NativePlayerListLayout.Instance?.Refresh(page);
        loadingStatus.LogPanelState(loadingPanelLog.Value ? writeDiagnostic : null);
        // The menu reports whether the player list is open and whether game input is free. Every
        // shortcut and the vehicle lift read below depend on that flag.
        var (playerListOpen, gameInputEnabled) = menu.UpdateInput(page, refreshRoomState);
        // Lift input is read as disabled while the game window is unfocused.
        vehicleRules.LiftInput.Read(Application.isFocused && gameInputEnabled);
        vehicleRules.ApplyCameraHeight();
        playerAbilities.Refresh(gameInputEnabled);
        if (gameInputEnabled && ShortcutPressed(playerAbilities.FlightShortcut.Value))
            playerAbilities.ToggleFlight();
        if (gameInputEnabled && thirdPerson.Available && ShortcutPressed(thirdPerson.Shortcut.Value))
            thirdPerson.Toggle();
        if (gameInputEnabled && outOfBody.Available && ShortcutPressed(outOfBody.Shortcut.Value))
            outOfBody.Toggle();
        outOfBody.Refresh(gameInputEnabled);
        bool scanToggle = gameInputEnabled && labelSettings.Scan.Enabled.Value && ShortcutPressed(labelSettings.ScanShortcut.Value);
        // && binds tighter than ||. Health is synced while the enemy list is visible, or while the
        // player list is open and either always-on or scan labels include enemy health.
        enemyHealthSync.Refresh(menu.IsEnemyListVisible || playerListOpen && (
            labelSettings.Always.Includes(LabelSettings.Kind.Enemy, LabelSettings.Detail.Health) ||
            labelSettings.Scan.Includes(LabelSettings.Kind.Enemy, LabelSettings.Detail.Health)));
        menu.RefreshWorldLabels(playerListOpen, scanToggle);
        menu.FinishFrame();
    }

    /// <summary>
    /// Fires only on the frame the main key goes down while every listed modifier is held. An unset
    /// main key never fires, and other held keys do not block it.
    /// </summary>
    private static bool ShortcutPressed(KeyboardShortcut shortcut)
    {
        IInputSystem input = UnityInput.Current;
        if (shortcut.MainKey == KeyCode.None || !input.GetKeyDown(shortcut.MainKey)) return false;
        foreach (KeyCode modifier in shortcut.Modifiers) if (!input.GetKey(modifier)) return false;
        return true;
    }

    /// <summary>
    /// Clears per-scene state, as a room change does in Tick, and also resets vehicles, enemy
    /// protection, menu kills and flight. Zeroing nextRoomCheck makes the next Tick run the full
    /// refresh.
    /// </summary>
    internal void ResetScene()
    {
        vehicleRules.Reset();
        EnemyControls.ResetProtection();
        EnemyControls.ResetFreezes();
        EnemyControls.ResetMenuKills();
        playerAbilities.StopFlight();
        thirdPerson.Reset();
        outOfBody.Reset();
        playerActions.Reset();
        checkpoints.Reset();
        nextRoomCheck = 0f;
        menu?.OnSceneChanged();
    }

    public void Dispose()
    {
        // Runs every registered release in reverse order. The menu is nulled afterwards so a later
        // Tick returns at once.
        lifetime.Dispose();
        menu = null;
    }
}
