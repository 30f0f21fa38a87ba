/*
 * Builds and drives an in-game tool window and its on-screen overlays, with settings kept in a
 * BepInEx config file. Each Add* call registers a page factory. Initialize, and later
 * RefreshAppearance on a language or theme change, runs every factory in order to build a fresh
 * window, handing each the page it built last time so tab selections carry over. Every frame the
 * host calls UpdateInput, Refresh, RefreshWorldLabels and FinishFrame. These share the saved
 * cursor state, the input-capture flag and the player-list refresh time. AddRoom and AddPlayers
 * must run before Initialize, because later members use roomPage and playersPage without null
 * checks.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoomTools.Features.Display;
using RoomTools.Features.Items;
using RoomTools.Features.Players;
using RoomTools.Features.Rooms;
using RoomTools.Features.Rounds;
using RoomTools.Features.Saves;
using RoomTools.Features.Settings;
using RoomTools.Features.Spawning;
using RoomTools.Features.Enemies;
using RoomTools.Features.Upgrades;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Menu;

internal sealed class RoomToolsMenu(
    ConfigFile config,
    ManualLogSource logger,
    Transform parent,
    LoadingStatus loadingStatus,
    LateJoining lateJoining,
    LabelSettings labelSettings,
    EnemyHealthSync enemyHealthSync) : IDisposable
{
    /// <summary>
    /// Primary-constructor parameters are copied into readonly fields that the page factories and
    /// per-frame methods read.
    /// </summary>
    private readonly ConfigFile config = config;
    private readonly ManualLogSource logger = logger;
    private readonly Transform parent = parent;
    private readonly LoadingStatus loadingStatus = loadingStatus;
    private readonly LateJoining lateJoining = lateJoining;
    private readonly LabelSettings labelSettings = labelSettings;
    private readonly EnemyHealthSync enemyHealthSync = enemyHealthSync;
    /// <summary>
    /// Bind returns the stored entry when the key already exists in the config file, so these
    /// defaults apply only on first run.
    /// </summary>
    private readonly ConfigEntry<KeyboardShortcut> toggleShortcut = config.Bind(
        "Input",
        "ToggleMenu",
        new KeyboardShortcut(KeyCode.Insert),
        "Keyboard shortcut to open or close RoomTools.");
    /// <summary>
    /// Passed into LoadingPanel, which reads it through ShortcutHeld to show the roster while the
    /// key is held.
    /// </summary>
    private readonly ConfigEntry<KeyboardShortcut> rosterShortcut = config.Bind(
        "Input",
        "RoomRoster",
        new KeyboardShortcut(KeyCode.LeftAlt),
        "Hold to show the loading and room player panel during gameplay."
    );
    private readonly ConfigEntry<bool> rosterShortcutEnabled = config.Bind(
        "Input",
        "RoomRosterEnabled",
        true,
        "Allow the shortcut to show the loading and room player panel during gameplay."
    );
    /// <summary>
    /// Stored as a preference id and turned into a UiLanguage by UiText.ResolveLanguage on every
    /// build and appearance check.
    /// </summary>
    private readonly ConfigEntry<string> languagePreference = config.Bind(
        "Interface",
        "Language",
        "auto",
        new ConfigDescription(
            "RoomTools display language.",
            new AcceptableValueList<string>(UiLanguage.PreferenceIds)
        )
    );
    private readonly ConfigEntry<string> themePreference = config.Bind(
        "Interface",
        "Theme",
        UiTheme.Default.Key,
        new ConfigDescription(
            "RoomTools interface color scheme.",
            new AcceptableValueList<string>(UiTheme.Keys)
        )
    );
    /// <summary>
    /// Limited to SettingsPage.ScalePresets. The window reads it once at build, and the settings
    /// page applies later changes live through SetScale.
    /// </summary>
    private readonly ConfigEntry<int> interfaceScale = config.Bind(
        "Interface",
        "ScalePercent",
        100,
        new ConfigDescription(
            "RoomTools interface scale in percent.",
            new AcceptableValueList<int>(SettingsPage.ScalePresets)
        )
    );
    /// <summary>
    /// Written by SetRoomStatusDisplay when the room page toggles the status display, then read on
    /// every overlay refresh.
    /// </summary>
    private readonly ConfigEntry<bool> showRoomStatus = config.Bind(
        "Interface",
        "ShowRoomStatus",
        false,
        "Show room status and late join progress on screen."
    );
    /// <summary>
    /// One factory per Add* call. Registration order is the order of pages in the window.
    /// </summary>
    private readonly List<Func<UiText, (string Caption, string Icon, VisualElement Page)>> pageFactories = [];
    /// <summary>
    /// Refresh, reset and close callbacks for sub-pages. Any of them may be null and is then
    /// skipped. The list is cleared on every rebuild because the factories register again.
    /// </summary>
    private readonly List<(VisualElement Element, Action Refresh, Action Reset, Action Close)> watchedPages = [];
    /// <summary>
    /// Reused buffer that PlayerRoster fills and the players page displays.
    /// </summary>
    private readonly List<PlayerSummary> roster = [];
    /// <summary>
    /// Actor number mapped to the last seen nickname in knownRoom. Used to detect joins and leaves
    /// between refreshes.
    /// </summary>
    private readonly Dictionary<int, string> knownPlayers = [];
    private Photon.Realtime.Room knownRoom;
    private RoomToolsWindow window;
    private ShortcutCapture shortcutCapture;
    private PlayersPage playersPage;
    private RoomPage roomPage;
    private EnemiesPage enemiesPage;
    private LoadingPanel loadingPanel;
    private RoomStatusOverlay roomStatusOverlay;
    private WorldLabels worldLabels;
    private MenuPage menuPage;
    /// <summary>
    /// Unscaled time at which the player list may next refresh. Setting it to zero forces a refresh
    /// on the next FinishFrame while the players tab is shown.
    /// </summary>
    private float nextRefresh;
    private bool wasCursorVisible;
    private CursorLockMode previousCursorLock;
    private bool loadingCursor;
    /// <summary>
    /// True in frames where the open window's shortcut capture consumed the input. It suppresses
    /// the toggle key, the Escape handling and game input.
    /// </summary>
    private bool capturedInput;
    /// <summary>
    /// Text key reported by the settings page when saving fails. It is shown and cleared on the
    /// next RefreshAppearance.
    /// </summary>
    private string settingsSaveFailure;

    internal UiText Text { get; private set; }
    internal bool IsOpen => window?.IsOpen ?? false;
    /// <summary>
    /// A non-null panel means the enemy list is attached to the visible UI, so its tab is the one
    /// showing.
    /// </summary>
    internal bool IsEnemyListVisible => IsOpen && enemiesPage.panel != null;

    internal void AddRoom(
        ConfigEntry<bool> preventDeletion,
        ConfigEntry<bool> restartAfterWipe,
        RoomActivity activity)
    {
        // On rebuild, previous is the old RoomPage, so the new one reopens the tab that was
        // selected. With no previous page it opens the first tab.
        AddPage<RoomPage>("room", "home", (text, previous) =>
        {
            var saveSettings = new SaveSettingsPage(text, preventDeletion, restartAfterWipe);
            roomPage = new RoomPage(
                text,
                logger,
                saveSettings,
                lateJoining,
                activity,
                showRoomStatus.Value,
                SetRoomStatusDisplay,
                shortcutCapture,
                rosterShortcut,
                rosterShortcutEnabled,
                Notify);
            roomPage.Tabs.Select(previous?.Tabs.Selected ?? 0);
            return roomPage;
        });
    }

    internal void AddPlayers(
        PlayerActions actions, ReviveRules rules, PlayerBans bans, RoomAdmins admins,
        RoomActivity activity, PlayerAbilities abilities)
    {
        AddPage<PageTabs>("players", "user", (text, previous) =>
        {
            playersPage = new PlayersPage(text, actions, bans, activity, admins, abilities, shortcutCapture, Notify);
            // Forces an immediate roster refresh whenever the players tab is attached, instead of
            // waiting out the throttle.
            playersPage.RegisterCallback<AttachToPanelEvent>(_ => InvalidatePlayers());
            var abilitiesPage = new PlayerAbilitiesPage(text, rules, actions, admins, Notify);
            var bansPage = new BansPage(text, bans, admins, Notify);
            // No refresh callback is registered, because FinishFrame drives this list through
            // RefreshPlayers on its own timer.
            Watch(playersPage, null, playersPage.ClearSelection, null);
            Watch(abilitiesPage, abilitiesPage.Refresh, abilitiesPage.ResetConfirmation, null);
            Watch(bansPage, bansPage.Refresh, null, null);
            return Tabs(text, "players", previous,
                (text["playersOnline"], playersPage),
                (text["playerAbilities"], abilitiesPage),
                (text["playersBans"], bansPage));
        });
    }

    internal void AddRound(
        ConfigEntry<int> stock, ShopDrawRules draw,
        ManualExtraction extraction, RoomActivity activity)
    {
        AddPage<RoundPage>("round", "store", (text, previous) =>
        {
            var shop = new ShopPage(text, logger, stock, draw, activity, Notify);
            var page = new RoundPage(text, logger, shop, extraction, activity, Notify);
            page.Tabs.Select(previous?.Tabs.Selected ?? 0);
            Watch(page, page.Refresh, page.Reset, null);
            return page;
        });
    }

    internal void AddEnemies(ConfigEntry<int> multiplier)
    {
        AddPage<PageTabs>("spawnEnemies", "skull", (text, previous) =>
        {
            enemiesPage = new EnemiesPage(text, multiplier, enemyHealthSync, logger, Notify);
            var spawn = new SpawnPage(text, SpawnCatalog.Kind.Enemies, logger, Notify);
            Watch(enemiesPage, enemiesPage.Refresh, null, null);
            // The spawn tab is refreshed with removable set to false. The items and vehicles spawn
            // tabs below do the same.
            Watch(spawn, () => spawn.Refresh(removable: false), null, null);
            return Tabs(text, "spawnEnemies", previous,
                (text["enemyList"], enemiesPage),
                (text["spawnMonsters"], spawn));
        });
    }

    internal void AddItems(
        SceneItemProtection protection,
        EnemyOrbRules orbs,
        BatteryRules battery,
        ChargingStationRules station)
    {
        AddPage<ItemsPage>("items", "treasure", (text, previous) =>
        {
            // Unlike the other pages, ItemsPage receives previous directly and restores its own
            // state from it.
            var page = new ItemsPage(text, config, protection, orbs, battery, station, logger, Notify, previous);
            Watch(page.SceneList, page.SceneList.Refresh, page.SceneList.Reset, null);
            Watch(page.Protection, page.Protection.Refresh, null, null);
            Watch(page.Power, page.Power.Refresh, null, null);
            Watch(page.Spawn, () => page.Spawn.Refresh(removable: false), null, null);
            return page;
        });
    }

    internal void AddVehicles(
        Features.Vehicles.VehicleRules vehicleRules,
        Features.Vehicles.VehicleCargoRules cargoRules,
        BatteryRules battery,
        CartCargoScaling scaling)
    {
        AddPage<PageTabs>("vehicles", "cart", (text, previous) =>
        {
            var list = new SceneObjectsList(text, logger, Notify);
            Watch(list, list.Refresh, list.Reset, null);
            var spawn = new SpawnPage(text, SpawnCatalog.Kind.Vehicles, logger, Notify);
            Watch(spawn, () => spawn.Refresh(removable: false), null, null);
            return Tabs(
                text,
                "vehicles",
                previous,
                (text["sceneVehicles"], list),
                (text["spawnVehicles"], spawn),
                (text["vehicleSettings"], Features.Vehicles.VehicleSettingsPages.Vehicles(text, vehicleRules, cargoRules, battery)),
                (text["itemCartSettings"], Features.Vehicles.VehicleSettingsPages.Cart(text, scaling)));
        });
    }

    internal void AddAppearance(ThirdPersonCamera camera, OutOfBodyCamera outOfBody)
    {
        // This page keeps no state across rebuilds and registers no watched callbacks.
        AddPage<AppearancePage>("appearancePage", "shirt", (text, _) =>
            new AppearancePage(text, camera, outOfBody, shortcutCapture));
    }

    internal void AddLabels()
    {
        AddPage<PageTabs>("labelsPage", "eye", (text, previous) =>
        {
            var always = new LabelPage(text, labelSettings, shortcutCapture, contactOnly: false);
            var scan = new LabelPage(text, labelSettings, shortcutCapture, contactOnly: true);
            Watch(always, null, null, always.CloseColorPickers);
            Watch(scan, null, null, scan.CloseColorPickers);
            return Tabs(text, "labelsPage", previous,
                (text["labelsAlways"], always),
                (text["labelsScan"], scan));
        });
    }

    internal void AddUpgrades(TeamUpgrades upgrades, RoomStateSync roomSync, RoomActivity activity)
    {
        AddPage<UpgradesPage>("upgrades", "arrow_up", (text, _) =>
        {
            var page = new UpgradesPage(text, upgrades, roomSync, logger, activity, Notify);
            Watch(page, page.Refresh, null, null);
            return page;
        });
    }

    internal void AddCarry() =>
        AddPage<TeammateCarryPage>("carryTitle", "bag", (text, _) => new TeammateCarryPage(text));

    internal void AddSettings(ConfigEntry<bool> musicMode, RoomActivity activity)
    {
        AddPage<PageTabs>("settings", "settings", (text, previous) =>
        {
            // The scale callback resizes the current window at once. A save failure key is only
            // stored here and is surfaced later by RefreshAppearance.
            var settings = new SettingsPage(
                text, toggleShortcut, shortcutCapture, languagePreference, themePreference, interfaceScale, musicMode,
                percent => window?.SetScale(percent),
                key => settingsSaveFailure = key);
            var activityPage = new ActivityPage(text, activity);
            Watch(activityPage, activityPage.Refresh, null, null);
            return Tabs(text, "settings", previous,
                (text["settingsGeneral"], settings),
                (text["activity"], activityPage));
        });
    }

    /// <summary>
    /// The local previous is captured by this registration's closure only, so each factory
    /// remembers the page it last built. On the first build it is null, and afterwards it holds the
    /// page from the prior build.
    /// </summary>
    private void AddPage<T>(
        string caption,
        string icon,
        Func<UiText, T, T> build) where T : VisualElement
    {
        T previous = null;
        pageFactories.Add(text =>
        {
            var page = build(text, previous);
            previous = page;
            return (text[caption], icon, page);
        });
    }

    private void Watch(
        VisualElement element,
        Action refresh = null,
        Action reset = null,
        Action close = null) =>
        watchedPages.Add((element, refresh, reset, close));

    /// <summary>
    /// Builds a tab group titled by the localized title and selects the previously selected index,
    /// or the first tab when there was no earlier group.
    /// </summary>
    private static PageTabs Tabs(UiText text, string title, PageTabs previous, params (string Caption, VisualElement Page)[] tabs)
    {
        var group = new PageTabs(text[title], tabs);
        group.Select(previous?.Selected ?? 0);
        return group;
    }

    /// <summary>
    /// Must run after all Add* calls, because BuildWindow runs the factories only when it is
    /// called.
    /// </summary>
    internal void Initialize()
    {
        BuildWindow(UiText.ResolveLanguage(languagePreference.Value), GetTheme());
        // These delegates let NativeMenu ask about this window's state without holding a reference
        // to this class.
        NativeMenu.IsCapturingShortcut = () => IsOpen && shortcutCapture.IsCapturing;
        NativeMenu.IsOpeningShortcut = IsOpeningShortcut;
    }

    internal void Notify(string message, bool success) => Notify(message, success, false);

    internal void Notify(string message, bool success, bool duringGameplay) =>
        window?.Notify(message, success, duringGameplay);

    internal void InvalidatePlayers() => nextRefresh = 0f;

    /// <summary>
    /// The window is rebuilt only when the resolved language or theme differs by reference from the
    /// one in use. An unchanged setting costs only the two lookups.
    /// </summary>
    internal void RefreshAppearance()
    {
        var language = UiText.ResolveLanguage(languagePreference.Value);
        var theme = GetTheme();
        if (!ReferenceEquals(language, Text.Language) ||
            !ReferenceEquals(theme, UiStyle.Theme))
        {
            BuildWindow(language, theme);
        }
        // The key is cleared before notifying, so each save failure is reported once.
        if (settingsSaveFailure is { } key)
        {
            settingsSaveFailure = null;
            Notify(Text[key], false);
        }
    }

    /// <summary>
    /// The stored theme key is turned into an index into UiTheme.Options.
    /// </summary>
    private UiTheme GetTheme() => UiTheme.Options[UiTheme.IndexOf(themePreference.Value)];

    /// <summary>
    /// The old layout and open state are captured before the old window is closed and disposed,
    /// then handed to the new window. watchedPages is cleared before the factories run, so only the
    /// new pages' callbacks remain.
    /// </summary>
    private void BuildWindow(UiLanguage language, UiTheme theme)
    {
        var layout = window?.Layout;
        var wasOpen = window?.IsOpen ?? false;
        window?.Close();
        window?.Dispose();
        watchedPages.Clear();
        // Assigned before any control is created, so everything built below uses the new theme.
        UiStyle.Theme = theme;

        // Text is set first because the shared components and every factory take this new UiText.
        UiText text = Text = new UiText(language);
        shortcutCapture = new ShortcutCapture(text);
        loadingPanel = new LoadingPanel(text, loadingStatus, rosterShortcut);
        roomStatusOverlay = new RoomStatusOverlay(text);
        worldLabels = new WorldLabels(text, labelSettings, enemyHealthSync);
        // ToArray runs every factory now, in registration order, registering each new page's watch
        // callbacks.
        var pages = pageFactories.Select(build => build(text)).ToArray();
        window = new RoomToolsWindow(
            parent, text, loadingPanel, roomStatusOverlay, worldLabels, layout,
            interfaceScale.Value, pages);
        window.Closed += OnWindowClosed;
        NativeMenu.Window = window;
        // A window that was open before a language or theme change reopens, so the rebuild does
        // not close it.
        if (wasOpen)
        {
            OpenWindow();
        }
    }

    /// <summary>
    /// The status overlay and join or leave tracking run on every call. Window contents refresh
    /// only while it is open.
    /// </summary>
    internal void Refresh(Photon.Realtime.Room room)
    {
        RefreshRoomStatusOverlay();
        if (IsOpen)
        {
            RefreshWindow(room);
        }
    }

    /// <summary>
    /// The room page always refreshes because its status text becomes the window's room status.
    /// Other watched pages refresh only when attached, so hidden tabs cost nothing.
    /// </summary>
    private void RefreshWindow(Photon.Realtime.Room room)
    {
        roomPage.Refresh(room);
        foreach (var (element, refresh, _, _) in watchedPages)
        {
            if (element.panel != null)
            {
                refresh?.Invoke();
            }
        }
        window.SetRoomStatus(roomPage.StatusText);
    }

    /// <summary>
    /// Returns InRun when the window is closed, no menu page is active and the game is in its Main
    /// or Shop state. GameInput additionally needs no loading cursor, no NativeMenu block, no
    /// captured shortcut and no active text field.
    /// </summary>
    internal (bool InRun, bool GameInput) UpdateInput(MenuPage page, bool refreshRoom)
    {
        var activeWindow = window;
        // An open window closes if the host's menu page changed, or if the current context no
        // longer permits it: in-run rules apply when it owns gameplay input, page rules otherwise.
        if (activeWindow.IsOpen && (
                !ReferenceEquals(menuPage, page) ||
                (NativeMenu.OwnsGameplayInput
                    ? !NativeMenu.CanOpenInRun()
                    : !NativeMenu.IsAvailablePage(page))))
        {
            activeWindow.Close();
        }
        menuPage = page;
        // Shortcut capture is polled only while the window is open, and a captured key stops the
        // toggle from firing in the same frame.
        capturedInput = activeWindow.IsOpen && shortcutCapture.Poll();
        if (!capturedInput && !activeWindow.IsEditingText && toggleShortcut.Value.IsDown())
        {
            if (activeWindow.IsOpen)
            {
                activeWindow.Close();
            }
            else if (CanOpenWindow(page))
            {
                OpenWindow();
            }
        }

        var gameplay = !activeWindow.IsOpen
            && !page
            && GameDirector.instance
            && (GameDirector.instance.currentState is GameDirector.gameState.Main
                or GameDirector.gameState.Shop);
        // The roster may also show while this client hosts a room and any late joiner is waiting
        // at the "midRunAwaitOutro" stage.
        var lateJoinWaiting = !activeWindow.IsOpen
            && !page
            && RoomControls.HostRoom != null
            && lateJoining.Progress.Exists(entry => entry.Stage == "midRunAwaitOutro");
        var showRoster = (gameplay || lateJoinWaiting)
            && rosterShortcutEnabled.Value
            && loadingPanel.ShortcutHeld()
            && RunManager.instance
            && RunManager.instance.levelCurrent
            && !SemiFunc.MenuLevel()
            && SemiFunc.NoTextInputsActive();
        // The panel is told whether the roster should show and whether it may take focus, which
        // needs an app with focus, no open window and no menu page.
        loadingPanel.Refresh(
            RoomControls.CurrentRoom,
            lateJoining,
            showRoster,
            Application.isFocused && !activeWindow.IsOpen && !page,
            refreshRoom);
        // Gives or takes back the cursor depending on whether the loading panel is interactive
        // this frame.
        UpdateLoadingCursor(loadingPanel.Interactive);

        var inRun = gameplay;
        var gameInput = inRun
            && !loadingCursor
            && !NativeMenu.BlocksGameInput
            && !capturedInput
            && SemiFunc.NoTextInputsActive();

        return (inRun, gameInput);
    }

    internal void RefreshWorldLabels(bool gameplay, bool scanPressed) =>
        worldLabels.Refresh(gameplay, scanPressed);

    /// <summary>
    /// Runs after input handling each frame. It handles Escape and then, at most every half second,
    /// refreshes the player list.
    /// </summary>
    internal void FinishFrame()
    {
        var activeWindow = window;
        if (!activeWindow.IsOpen)
        {
            // While closed, Escape only dismisses a confirmation, and only when the loading panel
            // owns input.
            if (activeWindow.LoadingOwnsInput && UnityInput.Current.GetKeyDown(KeyCode.Escape))
            {
                activeWindow.DismissConfirmation();
            }
            return;
        }
        activeWindow.BlocksMouseInput();
        NativeMenu.ShowRoomToolsCursor(false);
        if (!capturedInput && UnityInput.Current.GetKeyDown(KeyCode.Escape))
        {
            // Escape first dismisses an open confirmation. Only when none was showing does it
            // close the window.
            if (!activeWindow.DismissConfirmation())
            {
                activeWindow.Close();
            }
            return;
        }
        // Example: refreshed at 10.0 s, nextRefresh becomes 10.5, so frames before 10.5 return
        // here unless the value was reset to zero.
        if (playersPage.panel == null || Time.unscaledTime < nextRefresh)
        {
            return;
        }
        RefreshPlayers();
    }

    /// <summary>
    /// Resets room-dependent state, returns the room page to its first tab and, when a room exists,
    /// shows page 0. It also forces a roster refresh.
    /// </summary>
    internal void OnRoomChanged(Photon.Realtime.Room room)
    {
        ResetScenePages();
        roomPage.Tabs.Select(0);
        if (room != null)
        {
            window?.ShowPage(0);
        }
        nextRefresh = 0f;
    }

    /// <summary>
    /// Clears the remembered menu page and closes every UI so nothing from the old scene stays
    /// visible or holds the cursor.
    /// </summary>
    internal void OnSceneChanged()
    {
        menuPage = null;
        ResetScenePages();
        loadingPanel.Hide();
        UpdateLoadingCursor(false);
        window?.Close();
    }

    /// <summary>
    /// Calls each registered reset and empties the displayed roster and world labels.
    /// </summary>
    private void ResetScenePages()
    {
        foreach (var (_, _, reset, _) in watchedPages)
        {
            reset?.Invoke();
        }
        roster.Clear();
        playersPage.SetPlayers(roster);
        worldLabels.Reset();
    }

    private void SetRoomStatusDisplay(bool shown)
    {
        showRoomStatus.Value = shown;
        RefreshRoomStatusOverlay();
    }

    private void RefreshRoomStatusOverlay()
    {
        var current = RoomControls.CurrentRoom;
        roomStatusOverlay.Refresh(current, showRoomStatus.Value);
        UpdatePlayerPresence(current);
    }

    /// <summary>
    /// Compares the room's players with knownPlayers to announce joins and leaves. The first
    /// sighting of a room only seeds the map, so players already present produce no notices.
    /// </summary>
    private void UpdatePlayerPresence(Photon.Realtime.Room current)
    {
        if (!ReferenceEquals(current, knownRoom))
        {
            knownRoom = current;
            knownPlayers.Clear();
            if (current != null)
            {
                foreach (var player in current.Players.Values)
                {
                    knownPlayers[player.ActorNumber] = player.NickName ?? string.Empty;
                }
            }
            return;
        }
        if (current == null)
        {
            return;
        }

        var present = new HashSet<int>();
        foreach (var player in current.Players.Values)
        {
            present.Add(player.ActorNumber);
            var name = player.NickName ?? string.Empty;
            // Example: known {1: "A", 2: "B"} and present {1, 3}: actor 3 is added with a join
            // notice, and actor 2 is announced as leaving below.
            if (!knownPlayers.TryGetValue(player.ActorNumber, out var known))
            {
                knownPlayers[player.ActorNumber] = name;
                roomStatusOverlay.ShowPlayerJoined(name);
            }
            else if (known != name)
            {
                // A nickname change is recorded silently, so a later leave notice uses the newest
                // name.
                knownPlayers[player.ActorNumber] = name;
            }
        }
        // ToArray snapshots the keys because entries are removed inside the loop.
        foreach (var actor in knownPlayers.Keys.Where(actor => !present.Contains(actor)).ToArray())
        {
            roomStatusOverlay.ShowPlayerLeft(knownPlayers[actor]);
            knownPlayers.Remove(actor);
        }
    }

    /// <summary>
    /// The game cursor state is saved only on the change from hidden to visible, and restored only
    /// on the change back, so repeated calls with the same value do nothing extra.
    /// </summary>
    private void UpdateLoadingCursor(bool visible)
    {
        if (visible)
        {
            if (!loadingCursor)
            {
                wasCursorVisible = Cursor.visible;
                previousCursorLock = Cursor.lockState;
                loadingCursor = true;
            }
            NativeMenu.ShowRoomToolsCursor(true);
            return;
        }
        if (!loadingCursor)
        {
            return;
        }
        loadingCursor = false;
        NativeMenu.RestoreGameCursor(wasCursorVisible, previousCursorLock);
        // Recording the frame makes CanOpenWindow refuse a toggle pressed in the same frame.
        NativeMenu.LastCloseFrame = Time.frameCount;
    }

    /// <summary>
    /// Schedules the next refresh half a second ahead. On the main menu page the roster is emptied
    /// instead of read.
    /// </summary>
    private void RefreshPlayers()
    {
        nextRefresh = Time.unscaledTime + 0.5f;
        if (menuPage && menuPage.menuPageIndex == MenuPageIndex.Main)
        {
            roster.Clear();
        }
        else
        {
            PlayerRoster.ReadInto(roster);
        }
        playersPage.SetPlayers(roster);
    }

    private bool IsOpeningShortcut() =>
        !IsOpen && toggleShortcut.Value.IsDown() && CanOpenWindow(NativeMenu.GetCurrentPage());

    /// <summary>
    /// Refuses to open in the frame the window or loading cursor last closed, so one key press
    /// cannot both close and reopen it.
    /// </summary>
    private static bool CanOpenWindow(MenuPage page) =>
        NativeMenu.LastCloseFrame != Time.frameCount &&
        (NativeMenu.IsAvailablePage(page) || NativeMenu.CanOpenInRun()) &&
        SemiFunc.NoTextInputsActive();

    /// <summary>
    /// The loading cursor is released before the cursor state is saved, so the restore on close
    /// returns to the game's own state. Contents refresh before Open so the first shown frame is
    /// current.
    /// </summary>
    private void OpenWindow()
    {
        UpdateLoadingCursor(false);
        shortcutCapture.Reset();
        RefreshWindow(RoomControls.CurrentRoom);
        wasCursorVisible = Cursor.visible;
        previousCursorLock = Cursor.lockState;
        // The window owns gameplay input only when it was opened without a menu page, which
        // switches UpdateInput to the in-run rule for closing.
        NativeMenu.OwnsGameplayInput = !menuPage;
        window.Open();
        logger.LogDebug($"RoomTools opened from {(menuPage ? menuPage.menuPageIndex.ToString() : "gameplay")}.");
    }

    /// <summary>
    /// Runs each page's close callback, hands input and cursor back to the game, blocks same-frame
    /// reopening and forces a roster refresh for the next open.
    /// </summary>
    private void OnWindowClosed()
    {
        foreach (var (_, _, _, close) in watchedPages)
        {
            close?.Invoke();
        }
        NativeMenu.OwnsGameplayInput = false;
        NativeMenu.RestoreGameCursor(wasCursorVisible, previousCursorLock);
        shortcutCapture.Reset();
        NativeMenu.LastCloseFrame = Time.frameCount;
        nextRefresh = 0;
    }

    /// <summary>
    /// The NativeMenu hooks are cleared only if they still belong to this window, so a newer
    /// window's registration is left in place.
    /// </summary>
    public void Dispose()
    {
        UpdateLoadingCursor(false);
        window?.Close();
        window?.Dispose();
        if (window != null && ReferenceEquals(NativeMenu.Window, window))
        {
            NativeMenu.Window = null;
            NativeMenu.IsCapturingShortcut = null;
            NativeMenu.IsOpeningShortcut = null;
        }
        window = null;
        watchedPages.Clear();
        pageFactories.Clear();
    }
}
