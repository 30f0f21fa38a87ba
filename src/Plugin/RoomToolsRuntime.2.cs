/*
 * Builds every feature of the plugin, registers each feature's Harmony patch group with a
 * PluginLifetime, and drives those features from the game's main thread. Start constructs the
 * runtime and runs Initialize, which calls the Configure steps in a fixed order, then builds the
 * menu from the objects they produced and installs the menu and late-join patches last. Tick runs
 * every frame. It resets per-room state when the room reference changes, runs a heavier refresh
 * pass at most every half second, and then handles per-frame input and labels. ResetScene clears
 * scene-bound state, and Dispose tears everything down through the lifetime.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Realtime;
using RoomTools.Features.Display;
using RoomTools.Features.Items;
using RoomTools.Features.Players;
using RoomTools.Features.Saves;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Menu;
using UnityEngine;

namespace RoomTools.Plugin;

/// <summary>Live runtime borrowed by R.E.P.O. Enhanced after installed plugins start.</summary>
internal sealed class RoomToolsRuntime : IDisposable
{
    private readonly ConfigFile config;
    private readonly ManualLogSource logger;
    /// <summary>
    /// Collects each named patch group together with its teardown callback, so that a single
    /// Dispose releases every group registered so far, including after a partial Initialize.
    /// </summary>
    private readonly PluginLifetime lifetime;
    private readonly LoadingStatus loadingStatus = new();
    private RoomToolsMenu? menu;
    private PlayerAbilities? playerAbilities;
    private ThirdPersonCamera? thirdPerson;
    private OutOfBodyCamera? outOfBody;
    private PlayerBans? playerBans;
    private PlayerActions? playerActions;
    private RoomAdmins? roomAdmins;
    private RunCheckpoints? checkpoints;
    private ManualExtraction? manualExtraction;
    private Features.Vehicles.VehicleRules? vehicleRules;
    private Features.Vehicles.VehicleCargoRules? vehicleCargoRules;
    private CartCargoScaling? cartCargoScaling;
    private ShopDrawRules? shopDrawRules;
    private LabelSettings? labelSettings;
    private EnemyHealthSync? enemyHealthSync;
    private RoomStateSync? roomStateSync;
    private LateJoining? lateJoining;
    private TeamUpgrades? teamUpgrades;
    /// <summary>
    /// The room seen on the previous Tick, compared by reference to detect a room change.
    /// PlayerActions reads it through a closure, so it always sees the current value rather than a
    /// copy.
    /// </summary>
    private Room? activeRoom;
    /// <summary>
    /// Unscaled time at which the throttled refresh in Tick next runs. Setting it to zero forces
    /// that refresh on the next Tick.
    /// </summary>
    private float nextRoomCheck;
    private RoomToolsRuntime(ConfigFile config, ManualLogSource logger, string pluginId)
    {
        this.config = config;
        this.logger = logger;
        lifetime = new PluginLifetime(pluginId, logger);
    }

    /// <summary>Starts the complete R.E.P.O. Enhanced feature set on its live main thread.</summary>
    internal static RoomToolsRuntime Start(ConfigFile config, ManualLogSource logger, Transform parent, string pluginId)
    {
        var runtime = new RoomToolsRuntime(config, logger, pluginId);
        // If Initialize throws partway through, Dispose unregisters whatever groups were already
        // installed and the exception is rethrown, so the caller never receives a half-built
        // runtime.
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
        var activity = new RoomActivity(logger);
        var revives = new ReviveRules(config);
        // PlayerActions is created before any Configure step because ConfigureRoom and
        // ConfigureSaves dereference it. Its menu callback is a no-op until the menu is assigned
        // further down.
        playerActions = new PlayerActions(revives, activity, logger, () => activeRoom, () => menu?.InvalidatePlayers());
        var joins = ConfigureRoom(activity);
        var enemySpawnMultiplier = ConfigureEnemies();
        var allowsMicrophoneMusicMode = ConfigurePlayers(activity);
        var startingShopStockPercentage = ConfigureRound(activity);
        var (itemProtection, orbs, battery, chargingStation) = ConfigureItems();
        ConfigureVehicles();
        var (preventsSaveDeletion, restartsAfterWipe) = ConfigureSaves(activity);
        // Depends on fields that the Configure steps above have already assigned, such as
        // teamUpgrades from ConfigureRoom, which is why this runs after them.
        roomStateSync = new RoomStateSync(teamUpgrades!, loadingStatus, config, roomAdmins, joins);
        lifetime.Add(roomStateSync.Dispose);
        // The menu is created only after every feature exists, because the Add calls below take
        // those feature objects. Initialize runs once every section has been added.
        menu = new RoomToolsMenu(config, logger, parent, loadingStatus, joins, labelSettings!, enemyHealthSync!);
        lifetime.Add(menu.Dispose);
        menu.AddRoom(preventsSaveDeletion, restartsAfterWipe, activity);
        menu.AddPlayers(playerActions!, revives, playerBans, roomAdmins, activity, playerAbilities!);
        menu.AddRound(startingShopStockPercentage, shopDrawRules!, manualExtraction, activity);
        menu.AddEnemies(enemySpawnMultiplier);
        menu.AddItems(itemProtection, orbs, battery, chargingStation);
        menu.AddVehicles(vehicleRules!, vehicleCargoRules!, battery, cartCargoScaling!);
        menu.AddAppearance(thirdPerson!, outOfBody!);
        menu.AddLabels();
        menu.AddUpgrades(teamUpgrades!, roomStateSync, activity);
        menu.AddCarry();
        menu.AddSettings(allowsMicrophoneMusicMode, activity);
        menu.Initialize();
        InstallMenuPatches();
        InstallLateJoining(joins);
        logger.LogInfo("RoomTools player list initialized.");
    }

    /// <summary>
    /// Every path here returns a LateJoining instance. The nullable return type only feeds the
    /// nullable parameter of InstallLateJoining.
    /// </summary>
    private LateJoining? ConfigureRoom(RoomActivity activity)
    {
        var joins = new LateJoining(config, logger) { Activity = activity };
        loadingStatus.Activity = activity;
        teamUpgrades = new TeamUpgrades(config, logger);
        // The static Instance is set inside the install callback and cleared in the teardown, so
        // the static reference is tied to this group's registration.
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
        // Relies on playerActions having been created in Initialize before this step runs. Admin
        // results reach the menu through NotifyAdminResult.
        roomAdmins = new RoomAdmins(config, logger, activity, playerActions!.ApplyAdminAction,
            AdminWorldActions.Execute, AdminSpawnActions.Execute, NotifyAdminResult);
        lifetime.Add(roomAdmins.Dispose);
        return joins;
    }

    private ConfigEntry<int> ConfigureEnemies()
    {
        labelSettings = new LabelSettings(config);
        enemyHealthSync = new EnemyHealthSync();
        lifetime.Add(enemyHealthSync.Dispose);
        // Range 1 to 5 with a default of 1, so the default leaves enemy counts unmultiplied.
        var enemySpawnMultiplier = config.Bind("Enemies", "SpawnMultiplier", 1, new ConfigDescription(
            "Enemy count multiplier applied when generating the next level.", new AcceptableValueRange<int>(1, 5)));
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

    // Player ability patches must install before Passive.Start binds its ability listeners.
    private ConfigEntry<bool> ConfigurePlayers(RoomActivity activity)
    {
        playerAbilities = new PlayerAbilities(config);
        lifetime.Install("abilities", playerAbilities.Install, playerAbilities.Dispose);
        playerBans = new PlayerBans(config, logger, activity);
        lifetime.Install("bans", harmony =>
        {
            PlayerBans.Install(harmony);
            PlayerBans.Instance = playerBans;
        }, () => PlayerBans.Instance = null);
        // Registered without a teardown callback, unlike the other groups around it.
        lifetime.Install("mute", PlayerMute.Install);
        var microphoneMusicMode = config.Bind("Voice", "MicrophoneMusicMode", false,
            "Bypass Photon Voice microphone processing when playing music.");
        var voice = new MicrophoneMusicMode(microphoneMusicMode);
        lifetime.Install("microphone", voice.Install, voice.Dispose);
        thirdPerson = new ThirdPersonCamera(config);
        lifetime.Install("thirdperson", thirdPerson.Install, thirdPerson.Uninstall);
        outOfBody = new OutOfBodyCamera(config);
        lifetime.Install("outofbody", outOfBody.Install, outOfBody.Uninstall);
        return microphoneMusicMode;
    }

    private ConfigEntry<int> ConfigureRound(RoomActivity activity)
    {
        manualExtraction = new ManualExtraction(config, logger, activity);
        lifetime.Install("extraction", manualExtraction.Install, manualExtraction.Uninstall);
        var startingShopStockPercentage = config.Bind("Shop", "StockPercentage", 100, new ConfigDescription(
            "Stock targets for the next generated shop, in steps of 100%. Values are rounded to the nearest step.",
            new AcceptableValueRange<int>(100, 500)));
        lifetime.Install("shop-stock", harmony =>
        {
            harmony.PatchAll(typeof(ShopStock));
            harmony.PatchAll(typeof(ShopFloorStock));
            ShopStock.Percentage = startingShopStockPercentage;
        }, () => ShopStock.Percentage = null);
        // The input predicate is false while the menu is null, because null == false does not
        // hold. Shop draw input is therefore blocked until the menu exists and is closed, the
        // native menu does not block input, and no text field is active.
        shopDrawRules = new ShopDrawRules(config, MenuText,
            (message, success) => menu?.Notify(message, success, true),
            () => menu?.IsOpen == false && !NativeMenu.BlocksGameInput && SemiFunc.NoTextInputsActive());
        lifetime.Install("shop-draw", shopDrawRules.Install, shopDrawRules.Uninstall);
        return startingShopStockPercentage;
    }

    private (SceneItemProtection, EnemyOrbRules, BatteryRules, ChargingStationRules) ConfigureItems()
    {
        var itemProtection = new SceneItemProtection(config);
        lifetime.Install("item-protection", itemProtection.Install, itemProtection.Uninstall);
        var orbs = new EnemyOrbRules(config);
        lifetime.Install("orbs", harmony => orbs.Install(harmony, logger), orbs.Uninstall);
        var battery = new BatteryRules(config);
        lifetime.Install("battery", battery.Install, battery.Uninstall);
        var chargingStation = new ChargingStationRules(config);
        lifetime.Install("charging-station", chargingStation.Install, chargingStation.Uninstall);
        return (itemProtection, orbs, battery, chargingStation);
    }

    private void ConfigureVehicles()
    {
        vehicleRules = new Features.Vehicles.VehicleRules(config);
        vehicleCargoRules = new Features.Vehicles.VehicleCargoRules(config);
        cartCargoScaling = new CartCargoScaling(config, logger);
        lifetime.Install("cart-scale", cartCargoScaling.Install, cartCargoScaling.Uninstall);
        lifetime.Install("vehicles", vehicleRules.Install, vehicleRules.Uninstall);
        lifetime.Install("vehicle-cargo", vehicleCargoRules.Install, vehicleCargoRules.Uninstall);
    }

    private (ConfigEntry<bool>, ConfigEntry<bool>) ConfigureSaves(RoomActivity activity)
    {
        var preventsSaveDeletion = config.Bind("Saves", "PreventAutomaticDeletion", true,
            "Prevent automatic save deletion.");
        var restartsAfterWipe = config.Bind("Saves", "RestartAfterWipe", true,
            "Restart the current level from its checkpoint after a team wipe.");
        // RunCheckpoints receives the value that lifetime.Install returns for the save-protection
        // group, so it knows whether that group was installed.
        checkpoints = new RunCheckpoints(logger, lifetime.Install("saveprotection", harmony =>
            SaveProtectionPatch.Install(harmony, preventsSaveDeletion), SaveProtectionPatch.Uninstall));
        lifetime.Install("publicroomsaves", harmony =>
            PublicRoomSaves.Install(harmony, config, logger, activity, MenuText),
            PublicRoomSaves.Uninstall);
        lifetime.Install("wipe-restart", harmony =>
        {
            harmony.PatchAll(typeof(WipeRestartPatch));
            // These delegates are captured at install time. checkpoints is assigned before this
            // group installs, and the teardown nulls all three so the patch stops calling into
            // this runtime.
            WipeRestartPatch.PollAutomaticRevival = playerActions!.PollAutomaticRevival;
            WipeRestartPatch.RestoreCheckpoint = checkpoints.RestoreCheckpoint;
            WipeRestartPatch.RestartAfterWipe = restartsAfterWipe;
        }, () =>
        {
            WipeRestartPatch.PollAutomaticRevival = null;
            WipeRestartPatch.RestoreCheckpoint = null;
            WipeRestartPatch.RestartAfterWipe = null;
        });
        return (preventsSaveDeletion, restartsAfterWipe);
    }

    private void InstallMenuPatches()
    {
        lifetime.Install("menu-input", ModalInputPatches.Install);
        var playerList = new NativePlayerListLayout();
        lifetime.Install("player-list", harmony =>
        {
            NativePlayerListLayout.Install(harmony);
            NativePlayerListLayout.Instance = playerList;
        }, () =>
        {
            // Clears and restores only if the static Instance is still this layout, so a different
            // instance published later is not overwritten or restored by this teardown.
            if (NativePlayerListLayout.Instance == playerList)
            {
                NativePlayerListLayout.Instance = null;
                playerList.Restore();
            }
        });
    }

    private void InstallLateJoining(LateJoining? joins)
    {
        // Install returns false when this group is not installed. In that case lateJoining stays
        // null, every lateJoining call in Tick is skipped, and the level patches below are never
        // attempted.
        if (!lifetime.Install("latejoining", harmony =>
        {
            LateJoiningPatches.Install(harmony);
            LateJoining.Instance = joins;
        }, () =>
        {
            // Disposes the shared LateJoining only while it is still the published instance, then
            // clears the static reference either way.
            if (LateJoining.Instance == joins)
            {
                joins!.Dispose();
            }
            LateJoining.Instance = null;
        }))
        {
            return;
        }
        lateJoining = joins;
        if (LateJoining.IsSupported)
        {
            lifetime.Install("latejoinlevel", harmony => harmony.PatchAll(typeof(LateJoinLevelPatches)),
                LateJoinLevelPatches.Reset);
        }
    }

    /// <summary>
    /// Falls back to English text while the menu does not exist yet, for example when
    /// PublicRoomSaves or ShopDrawRules ask for text during Initialize.
    /// </summary>
    private UiText MenuText() => menu?.Text ?? new UiText(UiLanguage.English);

    /// <summary>
    /// Chooses the localized key from the success flag and forwards the same flag to the
    /// notification.
    /// </summary>
    private void NotifyAdminResult(bool success) => menu?.Notify(
        menu.Text[success ? "adminRequestAccepted" : "adminRequestUnconfirmed"], success);

    /// <summary>Refreshes live room state and applies ordered modal input on the game's main thread.</summary>
    internal void Tick()
    {
        // The menu is null before Initialize finishes and after Dispose, so Tick does nothing in
        // either state.
        if (menu == null)
        {
            return;
        }

        var room = RoomControls.CurrentRoom;
        // When the room changes, per-room state is reset. Setting nextRoomCheck to zero makes the
        // throttled refresh below run in this same Tick for the new room.
        if (!ReferenceEquals(room, activeRoom))
        {
            activeRoom = room;
            EnemyControls.ResetFreezes();
            thirdPerson!.Reset();
            outOfBody!.Reset();
            playerActions!.Reset();
            checkpoints!.Reset();
            menu.OnRoomChanged(room);
            nextRoomCheck = 0f;
        }

        // Unscaled time keeps the half-second throttle running in real time, independent of the
        // game's time scale.
        var now = Time.unscaledTime;
        EnemyControls.RefreshFreezes(now);
        var refreshRoom = now >= nextRoomCheck;
        if (refreshRoom)
        {
            // For example, a refresh at now = 12.3 schedules the next one for 12.8, so this block
            // runs at most about twice per real second.
            nextRoomCheck = now + 0.5f;
            teamUpgrades!.RefreshSession();
            teamUpgrades.RestoreRules();
            menu.RefreshAppearance();
            roomStateSync!.Refresh(now);
            CarryFriendSettings.Tick();
            playerAbilities!.RefreshRoom(now);
            loadingStatus.Refresh(now, roomStateSync.Loading);
            playerBans!.Refresh();
            roomAdmins!.Refresh();
            shopDrawRules!.RefreshRoom();
            RoomInventory.Instance?.Refresh();
            lateJoining?.RefreshAccess(now);
            lateJoining?.RefreshProgress(now);
            playerActions!.PollAutomaticRevival();
            checkpoints!.EnsureFirstCheckpoint();
            menu.Refresh(room);
        }

        // Everything from here runs every frame, whether or not the throttled refresh ran.
        LateJoinWorldState.Tick();
        cartCargoScaling!.Refresh();
        manualExtraction!.Refresh();
        var page = NativeMenu.GetCurrentPage();
        NativePlayerListLayout.Instance?.Refresh(page);
        // UpdateInput receives the page and whether a room refresh just ran. Its inputAvailable
        // result gates every gameplay shortcut below.
        var (menuOpen, inputAvailable) = menu.UpdateInput(page, refreshRoom);
        // Lift input is read only while the game window has focus and the menu leaves input
        // available.
        vehicleRules!.LiftInput.Read(Application.isFocused && inputAvailable);
        playerAbilities!.Refresh(inputAvailable);
        if (inputAvailable && ShortcutPressed(playerAbilities.FlightShortcut.Value))
        {
            playerAbilities.ToggleFlight();
        }
        // Third person can be toggled only while the local avatar is alive. The shortcut flips the
        // config value directly.
        if (inputAvailable && thirdPerson!.Available && ShortcutPressed(thirdPerson.Shortcut.Value) &&
            PlayerRoster.GetLife(SemiFunc.PlayerAvatarLocal()) == PlayerLife.Alive)
        {
            thirdPerson.Enabled.Value = !thirdPerson.Enabled.Value;
        }
        if (inputAvailable && outOfBody!.Available && ShortcutPressed(outOfBody.Shortcut.Value))
        {
            outOfBody.Toggle();
        }
        outOfBody!.Refresh(inputAvailable);
        var scansLabels = inputAvailable && labelSettings!.Scan.Enabled.Value &&
                         ShortcutPressed(labelSettings.ScanShortcut.Value);
        // Because && binds tighter than ||, health sync runs when the enemy list is visible, or
        // when the menu is open and a label setting includes enemy health.
        enemyHealthSync!.Refresh(menu.IsEnemyListVisible || menuOpen && (
            labelSettings!.Always.Includes(LabelSettings.Kind.Enemy, LabelSettings.Detail.Health) ||
            labelSettings.Scan.Includes(LabelSettings.Kind.Enemy, LabelSettings.Detail.Health)));
        menu.RefreshWorldLabels(menuOpen, scansLabels);
        menu.FinishFrame();
    }

    /// <summary>
    /// Returns true only on the frame the main key goes down while every modifier is held. A
    /// shortcut with no main key never fires. For example, with Ctrl+F, pressing F while Ctrl is
    /// held returns true, and holding F on later frames returns false. Keys outside the shortcut
    /// are not checked.
    /// </summary>
    private static bool ShortcutPressed(KeyboardShortcut shortcut)
    {
        var input = UnityInput.Current;
        if (shortcut.MainKey == KeyCode.None || !input.GetKeyDown(shortcut.MainKey))
        {
            return false;
        }
        foreach (var modifier in shortcut.Modifiers)
        {
            if (!input.GetKey(modifier))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Drops patched references after the game destroys its loaded scene.</summary>
    internal void ResetScene()
    {
        vehicleRules!.Reset();
        EnemyControls.ResetProtection();
        EnemyControls.ResetFreezes();
        EnemyControls.ResetMenuKills();
        playerAbilities!.StopFlight();
        thirdPerson!.Reset();
        outOfBody!.Reset();
        cartCargoScaling!.Reset();
        playerActions!.Reset();
        checkpoints!.Reset();
        nextRoomCheck = 0f;
        menu?.OnSceneChanged();
    }

    /// <summary>
    /// Lifetime disposal runs every registered teardown. Clearing the menu then makes any later
    /// Tick return immediately.
    /// </summary>
    public void Dispose()
    {
        lifetime.Dispose();
        menu = null;
    }
}
