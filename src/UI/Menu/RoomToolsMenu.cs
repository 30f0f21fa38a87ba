/*
 * Builds an in-game administration window from page factories and rebuilds it from scratch
 * whenever the language, theme or restored defaults change. Each Add method stores a factory that
 * gets the previous instance of its page on every rebuild, so selected tabs survive, and it may
 * register watchers whose refresh, reset and close actions run on refreshes, room or scene changes
 * and window closing. Initialize must follow all registration. After that, UpdateInput, Refresh,
 * RefreshWorldLabels and FinishFrame handle input, data and display, and OnRoomChanged and
 * OnSceneChanged reset scene-bound state. The window, input ownership, last close frame and cursor
 * are shared with NativeMenu, so the game and the window do not fight over input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Realtime;
using RoomTools.Features.Changelog;
using RoomTools.Features.Display;
using RoomTools.Features.Enemies;
using RoomTools.Features.Items;
using RoomTools.Features.Mods;
using RoomTools.Features.Players;
using RoomTools.Features.Rooms;
using RoomTools.Features.Rounds;
using RoomTools.Features.Saves;
using RoomTools.Features.Settings;
using RoomTools.Features.Spawning;
using RoomTools.Features.Upgrades;
using RoomTools.Features.Vehicles;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Pages;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.UI.Menu;

// Wires the page modules, the window and the game-facing services for one
// plugin lifetime. The window rebuilds with new text when the display language changes.
internal sealed class RoomToolsMenu : IDisposable
{
    private readonly ConfigFile config;
    private readonly ManualLogSource logger;
    private readonly Transform parent;
    private readonly LoadingStatus loadingStatus;
    private readonly LateJoining lateJoining;
    private readonly LabelSettings labelSettings;
    private readonly MinimapSettings minimapSettings;
    private readonly EnemyHealthSync enemyHealthSync;
    private readonly ConfigEntry<KeyboardShortcut> toggleShortcut;
    private readonly ConfigEntry<KeyboardShortcut> rosterShortcut;
    private readonly ConfigEntry<bool> rosterShortcutEnabled;
    private readonly ConfigEntry<string> languagePreference;
    private readonly ConfigEntry<string> themePreference;
    private readonly ConfigEntry<int> interfaceScale;
    private readonly ConfigEntry<int> roomCapacity;
    private readonly MatchStatusSettings matchStatusSettings;
    private readonly ChangelogDocument changelog;
    private readonly ChangelogUpdateCheck updateCheck;
    private readonly ConfigEntry<string> seenChangelogVersion;
    /// <summary>
    /// One factory per registered page, kept in registration order. BuildWindow runs them all in
    /// this order, so a page's position in the window equals its index here.
    /// </summary>
    private readonly List<Func<UiText, (string Caption, string Icon, VisualElement Content)>> pageFactories = [];
    /// <summary>
    /// Refilled on every rebuild by the factories as they build their pages. Clearing it and
    /// letting the factories run again keeps it holding only the live window's elements.
    /// </summary>
    private readonly List<(VisualElement Content, Action? Refresh, Action? Reset, Action? Close)> watchedPages = [];
    /// <summary>
    /// Reused across refreshes and filled in place by PlayerRoster.ReadInto, so no new list is made
    /// every half second.
    /// </summary>
    private readonly List<PlayerSummary> roster = [];
    /// <summary>
    /// Actor number to last seen nickname for knownRoom. After a leave, only this stored name is
    /// left to show.
    /// </summary>
    private readonly Dictionary<int, string> knownPlayers = [];
    /// <summary>
    /// Index of the settings page in pageFactories, used for its changelog badge. It stays -1 until
    /// AddSettings runs, and the badge code checks for that.
    /// </summary>
    private int settingsIndex = -1;
    /// <summary>
    /// Compared by reference, so a new Room object counts as a different room even with the same
    /// name.
    /// </summary>
    private Room? knownRoom;
    private RoomToolsWindow? window;
    private ShortcutCapture? shortcutCapture;
    private PlayersPage? playersPage;
    private RoomPage? roomPage;
    private EnemiesPage? enemiesPage;
    private LoadingPanel? loadingPanel;
    private MatchStatusHud? matchStatusHud;
    private WorldLabels? worldLabels;
    private Minimap? minimap;
    private MenuPage? menuPage;
    /// <summary>
    /// Time.unscaledTime after which FinishFrame may refresh the roster. Setting it to 0 forces a
    /// refresh on the next eligible frame.
    /// </summary>
    private float nextRefresh;
    private bool wasCursorVisible;
    private CursorLockMode previousCursorLock;
    private bool loadingCursor;
    /// <summary>
    /// True when shortcut capture used this frame's keys. The toggle shortcut, Escape and gameplay
    /// suppression then ignore the frame.
    /// </summary>
    private bool capturedInput;
    /// <summary>
    /// A text key set by the settings page when saving fails. RefreshAppearance reports it once and
    /// then clears it.
    /// </summary>
    private string? settingsSaveFailure;
    // Whether this session announced the unread entries once.
    private bool announcedChangelog;

    /// <summary>
    /// Binds this menu's own config entries. The injected services are kept for the page factories,
    /// which run later, inside BuildWindow.
    /// </summary>
    internal RoomToolsMenu(
        ConfigFile config,
        ManualLogSource logger,
        Transform parent,
        LoadingStatus loadingStatus,
        LateJoining lateJoining,
        LabelSettings labelSettings,
        MinimapSettings minimapSettings,
        EnemyHealthSync enemyHealthSync,
        ChangelogDocument changelog)
    {
        this.config = config;
        this.logger = logger;
        this.parent = parent;
        this.loadingStatus = loadingStatus;
        this.lateJoining = lateJoining;
        this.labelSettings = labelSettings;
        this.minimapSettings = minimapSettings;
        this.enemyHealthSync = enemyHealthSync;
        this.changelog = changelog;
        updateCheck = new ChangelogUpdateCheck(changelog.CurrentVersion);
        toggleShortcut = config.Bind(
            "Input",
            "ToggleMenu",
            new KeyboardShortcut(KeyCode.Insert),
            "Keyboard shortcut to open or close RoomTools.");
        rosterShortcut = config.Bind(
            "Input",
            "RoomRoster",
            new KeyboardShortcut(KeyCode.LeftAlt),
            "Hold to show the loading and room player panel during gameplay.");
        rosterShortcutEnabled = config.Bind(
            "Input",
            "RoomRosterEnabled",
            true,
            "Allow the shortcut to show the loading and room player panel during gameplay.");
        languagePreference = config.Bind(
            "Interface",
            "Language",
            "auto",
            new ConfigDescription(
                "RoomTools display language.",
                new AcceptableValueList<string>(UiLanguage.PreferenceIds)));
        themePreference = config.Bind(
            "Interface",
            "Theme",
            UiTheme.Default.Key,
            new ConfigDescription(
                "RoomTools interface color scheme.",
                new AcceptableValueList<string>(UiTheme.Keys)));
        interfaceScale = config.Bind(
            "Interface",
            "ScalePercent",
            100,
            new ConfigDescription(
                "RoomTools interface scale in percent.",
                new AcceptableValueList<int>(SettingsPage.ScalePresets)));
        // Out-of-range values are limited to 1–20 by BepInEx's range check. The default room holds
        // 6 players.
        roomCapacity = config.Bind(
            "Room",
            "Capacity",
            6,
            new ConfigDescription(
                "Saved room player limit.",
                new AcceptableValueRange<int>(1, 20)));
        matchStatusSettings = new MatchStatusSettings(config);
        seenChangelogVersion = config.Bind(
            "Changelog",
            "SeenVersion",
            string.Empty,
            "Last plugin version whose changelog was opened; empty means no read version yet.");
        // A fresh install has no read version to compare from, so record
        // the installed one as read instead of announcing the whole log.
        if (seenChangelogVersion.Value.Length == 0)
        {
            seenChangelogVersion.Value = changelog.CurrentVersion;
        }
    }

    // The dialog text of the current language.
    internal UiText Text { get; private set; }

    /// <summary>
    /// False until Initialize builds the window, and again after Dispose.
    /// </summary>
    internal bool IsOpen => window?.IsOpen ?? false;

    // Whether the enemy list page shows, so non-visual saves apply at once.
    internal bool IsEnemyListVisible => IsOpen && enemiesPage!.panel is not null;

    /// <summary>
    /// The factory runs on every rebuild. Passing the old page's selected tab keeps the same tab
    /// shown after a language or theme change. The shortcutCapture! dereference holds because
    /// BuildWindow assigns shortcutCapture before it runs the factories.
    /// </summary>
    internal void AddRoom(
        ConfigEntry<bool> preventDeletion,
        ConfigEntry<bool> restartAfterWipe,
        RoomActivity activity) => AddPage<RoomPage>("room", "home",
        (text, previous) =>
        {
            var savePage = new SaveSettingsPage(text, preventDeletion, restartAfterWipe);
            roomPage = new RoomPage(
                text,
                logger,
                savePage,
                lateJoining,
                activity,
                matchStatusSettings,
                roomCapacity,
                shortcutCapture!,
                rosterShortcut,
                rosterShortcutEnabled,
                Notify);
            roomPage.Tabs.Select(previous?.Tabs.Selected ?? 0);
            return roomPage;
        });

    internal void AddPlayers(
        PlayerActions actions,
        ReviveRules rules,
        PlayerBans bans,
        RoomAdmins admins,
        RoomActivity activity,
        PlayerAbilities abilities) => AddPage<PageTabs>("players", "user",
        (text, previous) =>
        {
            playersPage = new PlayersPage(text, actions, bans, activity, admins, abilities, shortcutCapture!, Notify);
            // Each time the players list attaches to a panel, the roster refresh timer resets, so
            // FinishFrame refills it on the next frame instead of up to half a second later.
            playersPage.RegisterCallback<AttachToPanelEvent>(_ => InvalidatePlayers());
            var banPage = new BansPage(text, bans, admins, Notify);
            // The online list has no refresh watcher because FinishFrame refreshes it on its own
            // timer. A reset only clears the selection.
            Watch(playersPage, reset: playersPage.ClearSelection);
            Watch(banPage, banPage.Refresh);
            return Tabs(text, "players", previous,
                (text["playersOnline"], playersPage),
                (text["playersBans"], banPage));
        });

    internal void AddGameplay(
        ConfigEntry<int> stock,
        ShopDrawRules draw,
        ManualExtraction extraction,
        DepartureGate departure,
        BatteryRules battery,
        ChargingStationRules station,
        TeamUpgrades upgrades,
        RoomStateSync roomSync,
        ReviveRules reviveRules,
        CrouchHealRules crouchHeal,
        RoomActivity activity) => AddPage<PageTabs>("gameplay", "store",
        (text, previous) =>
        {
            // The shop page is built inside the round page, so it has no watcher of its own. The
            // round watcher covers it.
            var round = new RoundPage(
                text,
                logger,
                new ShopPage(text, logger, stock, draw, activity, Notify),
                extraction,
                departure,
                activity,
                Notify);
            var upgradesPage = new UpgradesPage(text, upgrades, roomSync, logger, activity, Notify);
            var abilitiesPage = new PlayerAbilitiesPage(text, reviveRules, crouchHeal);
            var itemsPage = ItemRulesPage.Power(text, battery, station);
            Watch(round, round.Refresh, round.Reset);
            Watch(upgradesPage, upgradesPage.Refresh);
            Watch(itemsPage, itemsPage.Refresh);
            return Tabs(text, "gameplay", previous,
                (text["round"], round),
                (text["upgrades"], upgradesPage),
                (text["reviveRules"], abilitiesPage),
                (text["itemPowerAndCharging"], itemsPage));
        });

    // The enemies page: the scene's enemy list, enemy spawning and enemy settings.
    internal void AddEnemies(
        ConfigEntry<int> multiplier,
        EnemyOrbRules orbs) => AddPage<PageTabs>("spawnEnemies", "skull",
        (text, previous) =>
        {
            enemiesPage = new EnemiesPage(text, enemyHealthSync, logger, Notify);
            var enemySpawn = new SpawnPage(text, SpawnCatalog.Kind.Enemies, logger, Notify);
            var settingsPage = new EnemySettingsPage(text, multiplier, orbs);
            Watch(enemiesPage, enemiesPage.Refresh);
            // The false argument is passed on every routine refresh. Its meaning belongs to
            // SpawnPage.
            Watch(enemySpawn, () => enemySpawn.Refresh(false));
            Watch(settingsPage, settingsPage.Refresh);
            return Tabs(text, "spawnEnemies", previous,
                (text["enemyList"], enemiesPage),
                (text["spawnMonsters"], enemySpawn),
                (text["enemySettings"], settingsPage));
        });

    /// <summary>
    /// The items page gets the previous ItemsPage itself and handles its own state carryover,
    /// unlike the tabbed pages that go through Tabs.
    /// </summary>
    internal void AddItems(SceneItemProtection protection) => AddPage<ItemsPage>("items", "treasure",
        (text, previous) =>
        {
            var page = new ItemsPage(text, config, protection, logger, Notify, previous);
            Watch(page.SceneList, page.SceneList.Refresh, page.SceneList.Reset);
            Watch(page.Protection, page.Protection.Refresh);
            Watch(page.Spawn, () => page.Spawn.Refresh(false));
            return page;
        });

    internal void AddVehicles(
        VehicleRules vehicleRules,
        VehicleCargoRules cargoRules,
        BatteryRules battery) => AddPage<PageTabs>("vehicles", "cart",
        (text, previous) =>
        {
            var sceneVehicles = new SceneObjectsList(text, logger, Notify);
            Watch(sceneVehicles, sceneVehicles.Refresh, sceneVehicles.Reset);
            var vehicleSpawn = new SpawnPage(text, SpawnCatalog.Kind.Vehicles, logger, Notify);
            Watch(vehicleSpawn, () => vehicleSpawn.Refresh(false));
            var settings = VehicleSettingsPages.Vehicles(text, vehicleRules, cargoRules, battery);
            return Tabs(text, "vehicles", previous,
                (text["sceneVehicles"], sceneVehicles),
                (text["spawnVehicles"], vehicleSpawn),
                (text["vehicleSettings"], settings));
        });

    /// <summary>
    /// This parameter shadows the field of the same name, so the minimap page uses the instance
    /// passed here. World labels and the minimap overlay use the field.
    /// </summary>
    internal void AddLocal(
        ThirdPersonCamera camera,
        OutOfBodyCamera outOfBody,
        PlayerAbilities abilities,
        MinimapSettings minimapSettings) => AddPage<PageTabs>("local", "shirt",
        (text, previous) =>
        {
            var localAbilities = new LocalAbilitiesPage(text, abilities, shortcutCapture!, Notify);
            var appearance = new AppearancePage(text, camera, outOfBody, shortcutCapture!);
            var sceneLabels = new LabelPage(text, labelSettings, shortcutCapture!, false);
            var scanLabels = new LabelPage(text, labelSettings, shortcutCapture!, true);
            var minimapPage = new MinimapPage(text, minimapSettings);
            // Closing the window closes any open color picker.
            Watch(sceneLabels, close: sceneLabels.CloseColorPickers);
            Watch(scanLabels, close: scanLabels.CloseColorPickers);
            return Tabs(text, "local", previous,
                (text["localAbilities"], localAbilities),
                (text["appearancePage"], appearance),
                (text["labelsAlways"], sceneLabels),
                (text["labelsScan"], scanLabels),
                (text["minimapPage"], minimapPage));
        });

    // The mods page lists the installed and the recommended mods. It
    // registers no watcher, so a refresh leaves its cards as they are.
    internal void AddMods() => AddPage<PageTabs>("modsTitle", "cards",
        (text, previous) => Tabs(
            text,
            "modsTitle",
            previous,
            (text["modsInstalled"], new ModsPage(text)),
            (text["modsRecommended"], new RecommendedModsPage(text))));

    // Records the installed version as read and clears the tab's unread
    // badge.
    private void MarkChangelogRead()
    {
        // Writes only while the installed version is still unread, so reopening the changelog does
        // not write the config entry again.
        if (ChangelogDocument.IsUnread(seenChangelogVersion.Value, changelog.CurrentVersion))
        {
            seenChangelogVersion.Value = changelog.CurrentVersion;
        }
        // The null check covers a call that comes in while no window exists.
        window?.SetNavigationBadge(settingsIndex, false);
    }

    internal void AddSettings(
        ConfigEntry<bool> musicMode,
        RoomActivity activity,
        ConfigEntry<bool> loadingPerformanceLog,
        ConfigEntry<bool> loadingPanelLog,
        ConfigEntry<bool> lateJoinLog)
    {
        // Taken before AddPage appends, so it equals the index the settings factory lands at. For
        // example, with five pages already registered, settings becomes index 5.
        settingsIndex = pageFactories.Count;
        AddPage<PageTabs>("settings", "settings",
        (text, previous) =>
        {
            var general = new SettingsPage(
                text,
                toggleShortcut,
                shortcutCapture!,
                languagePreference,
                themePreference,
                interfaceScale,
                musicMode,
                percent => window?.SetScale(percent),
                key => settingsSaveFailure = key,
                RestoreDefaults);
            var activityPage = new ActivityPage(text, activity, loadingPerformanceLog, loadingPanelLog, lateJoinLog);
            var changelogPage = new ChangelogPage(text, changelog, updateCheck, MarkChangelogRead);
            Watch(activityPage, activityPage.Refresh);
            Watch(changelogPage, changelogPage.Refresh);
            return Tabs(text, "settings", previous,
                (text["settingsGeneral"], general),
                (text["activity"], activityPage),
                (text["changelogTitle"], changelogPage));
        });
    }

    private void RestoreDefaults()
    {
        // When the restore fails, the window is left as is and only the failure notice shows.
        if (!RoomToolsConfigStore.TryRestoreDefaults(config, out var reset))
        {
            Notify(Text["settingsRestoreDefaultsFailed"], false);
            return;
        }
        // Rebuilds the window because the restored language, theme and scale may differ. The
        // success notice goes to the new window, which is why Notify comes after BuildWindow.
        BuildWindow(UiText.ResolveLanguage(languagePreference.Value), GetTheme());
        Notify(Text.Format("settingsRestoreDefaultsDone", reset), true);
    }

    /// <summary>
    /// The previous variable is captured once per registration and updated on every build. Each
    /// build gets the element from the last rebuild, or null on the first build, and can copy state
    /// from it.
    /// </summary>
    private void AddPage<T>(string caption, string icon, Func<UiText, T?, T> build)
        where T : VisualElement
    {
        T? previous = null;
        pageFactories.Add(text =>
        {
            var title = text[caption];
            previous = build(text, previous);
            return (title, icon, previous);
        });
    }

    /// <summary>
    /// Any of the actions may be null. Refresh runs only while the element is attached to a panel,
    /// reset runs on room and scene changes, and close runs when the window closes.
    /// </summary>
    private void Watch(VisualElement element, Action? refresh = null, Action? reset = null, Action? close = null) =>
        watchedPages.Add((element, refresh, reset, close));

    private static PageTabs Tabs(
        UiText text,
        string title,
        PageTabs? previous,
        params (string Caption, VisualElement Content)[] tabs)
    {
        var page = new PageTabs(text[title], tabs);
        // Falls back to the first tab on the first build. Later builds keep whichever tab was
        // selected before the rebuild.
        page.Select(previous?.Selected ?? 0);
        return page;
    }

    // Call once after the build-time pages are registered.
    internal void Initialize()
    {
        // Builds the window, which runs every registered factory. Pages added after this call do
        // not appear until the next rebuild.
        BuildWindow(UiText.ResolveLanguage(languagePreference.Value), GetTheme());
        // Returns false while the window is closed, so a capture left over from the last session
        // does not count.
        NativeMenu.IsCapturingShortcut = () => IsOpen && shortcutCapture!.IsCapturing;
        NativeMenu.IsOpeningShortcut = IsOpeningShortcut;
    }

    // Shows a notification in whichever state the window is in; the window
    // only keeps a visible one.
    internal void Notify(string message, bool success) => Notify(message, success, false);

    /// <summary>
    /// Does nothing before Initialize or after Dispose, because window is then null.
    /// </summary>
    internal void Notify(string message, bool success, bool duringGameplay) =>
        window?.Notify(message, success, duringGameplay);

    /// <summary>
    /// FinishFrame compares unscaled time against this value. Zero is always in the past, so the
    /// next frame refreshes if the players page is attached.
    /// </summary>
    internal void InvalidatePlayers() => nextRefresh = 0;

    internal void RefreshAppearance()
    {
        var language = UiText.ResolveLanguage(languagePreference.Value);
        var theme = GetTheme();
        // Rebuilds only on a real change, so repeated calls with unchanged settings keep the
        // current window and its state.
        if (language != Text.Language || theme != UiStyle.Theme)
        {
            BuildWindow(language, theme);
        }
        // Taken after any rebuild, so the notice uses the new language's text and goes to the
        // current window.
        var failure = settingsSaveFailure;
        if (failure is not null)
        {
            settingsSaveFailure = null;
            Notify(Text[failure], false);
        }
    }

    private UiTheme GetTheme() => UiTheme.Options[UiTheme.IndexOf(themePreference.Value)];

    private void BuildWindow(UiLanguage language, UiTheme theme)
    {
        // Saves the layout and open state before the old window is disposed. The new window takes
        // the same layout and opens again if the old one was open.
        var layout = window?.Layout;
        var reopen = window?.IsOpen == true;
        window?.Close();
        window?.Dispose();
        // Cleared after the old window closes, so the close actions for the old pages can still
        // run. The factories below then register watchers for the new pages.
        watchedPages.Clear();
        // Set before any element is built, so every new element uses the chosen theme.
        UiStyle.Theme = theme;
        var text = Text = new UiText(language);
        // Must exist before the factories run, because several of them dereference it.
        shortcutCapture = new ShortcutCapture(text);
        loadingPanel = new LoadingPanel(text, loadingStatus, rosterShortcut);
        matchStatusHud = new MatchStatusHud(text, matchStatusSettings);
        worldLabels = new WorldLabels(text, labelSettings, enemyHealthSync);
        minimap = new Minimap(minimapSettings);
        // Each factory receives the new text and the page it built last time. ToArray runs them
        // all once, in registration order.
        var pages = pageFactories
            .Select(build => build(text))
            .ToArray();
        window = new RoomToolsWindow(parent, text, loadingPanel, matchStatusHud, worldLabels, minimap, layout, interfaceScale.Value, pages);
        window.Closed += OnWindowClosed;
        // Lets NativeMenu reach the current window. Dispose clears this only if it still points to
        // this window.
        NativeMenu.Window = window;
        // A version that changed while closed shows its badge at once.
        if (settingsIndex >= 0)
        {
            window.SetNavigationBadge(
                settingsIndex,
                ChangelogDocument.IsUnread(seenChangelogVersion.Value, changelog.CurrentVersion));
        }
        if (reopen)
        {
            // OpenWindow refreshes the new pages and applies cursor and input ownership again, as
            // a normal open does.
            OpenWindow();
        }
    }

    // Refreshes the match status and, while the window is open, the pages
    // against the supplied Photon room.
    internal void Refresh(Room? room)
    {
        // The match status refreshes even while the window is closed.
        RefreshMatchStatus();
        if (IsOpen)
        {
            RefreshWindow(room);
        }
    }

    private void RefreshWindow(Room? room)
    {
        // The room page is always refreshed with the room passed in, whether or not it is
        // attached. Watched pages refresh only when attached, so hidden tabs do no work.
        roomPage!.Refresh(room);
        foreach (var (content, refresh, _, _) in watchedPages)
        {
            if (content.panel is not null)
            {
                refresh?.Invoke();
            }
        }
        UpdateStatusBar(room);
    }

    // Writes the bottom bar's session portion: authority, room, network
    // phase and sync state.
    private void UpdateStatusBar(Room? room)
    {
        // Without a room the bar shows the no-room text, the lobby phase and dashes for occupancy
        // and sync.
        if (room is null)
        {
            window!.SetStatusBar(Text["statusNoRoom"], "—", Text["roomLobby"], "—");
            return;
        }

        // Host takes priority over admin, and admin over player. A host with admin rights shows as
        // host.
        var authority = RoomControls.HostRoom is not null
            ? Text["statusHost"]
            : RoomAdmins.CanAdminRequest ? Text["statusAdmin"] : Text["statusPlayer"];
        var who = $"{RoomControls.PublicRoomName(room) ?? Text["roomUnnamed"]} · {MatchStatusHud.DescribeOccupancy(Text, room)}";
        var phase = Text[RoomControls.PhaseKey()];
        // A host is the source of the settings and so always counts as in sync. Others show synced
        // only once host settings have arrived.
        var sync = RoomControls.HostRoom is not null
            ? Text["statusHostState"]
            : RoomStateSync.HasHostSettings ? Text["statusSynced"] : Text["statusWaitingSync"];
        window!.SetStatusBar(authority, who, phase, sync);
    }

    // Returns whether gameplay runs with the window closed, and whether
    // gameplay input is left to the game. The roster shortcut shows its
    // panel during gameplay without opening the window.
    internal (bool OpenedByShortcut, bool SuppressGameplay) UpdateInput(MenuPage? page, bool refreshRoom)
    {
        var window = this.window!;
        // Closes an open window when the game's menu page changes, or when the place it was opened
        // from no longer allows it. Opened from gameplay, that is the run check. Opened from a
        // menu, that is the page check.
        if (window.IsOpen
            && (menuPage != page
                || (NativeMenu.OwnsGameplayInput
                    ? !NativeMenu.CanOpenInRun()
                    : !NativeMenu.IsAvailablePage(page))))
        {
            window.Close();
        }
        menuPage = page;
        // Polls capture only while the window is open. When capture uses the keys, the toggle
        // shortcut below is skipped, so binding that shortcut does not also close the window.
        capturedInput = window.IsOpen && shortcutCapture!.Poll();
        if (!capturedInput && !window.IsEditingText
            && toggleShortcut.Value.IsDown())
        {
            if (window.IsOpen)
            {
                window.Close();
            }
            else if (CanOpenWindow(page))
            {
                OpenWindow();
            }
        }

        // Gameplay means the window is closed, no game menu page is shown, and the game director
        // is in the main or leaderboard state.
        var duringGameplay = !window.IsOpen && !page
            && GameDirector.instance
            && GameDirector.instance.currentState is GameDirector.gameState.Main or GameDirector.gameState.Leaderboard;
        // Also lets the roster panel take input for a host while a late joiner waits in the
        // midRunAwaitOutro phase.
        var midRunAwaitIncluded = !window.IsOpen && !page
            && RoomControls.HostRoom is not null
            && lateJoining.Progress.Exists(entry => entry.Stage == "midRunAwaitOutro");
        var rosterOpen = loadingPanel!.ShortcutHeld();
        // The shortcut opens the panel only while it is enabled.
        var loadingOwnsInput = (duringGameplay || midRunAwaitIncluded) && rosterShortcutEnabled.Value
            && rosterOpen
            && RunManager.instance
            && RunManager.instance.levelCurrent
            && !SemiFunc.MenuLevel()
            && SemiFunc.NoTextInputsActive();
        loadingPanel.Refresh(
            RoomControls.CurrentRoom,
            lateJoining,
            loadingOwnsInput,
            Application.isFocused && !window.IsOpen,
            refreshRoom);
        // The loading panel decides whether it is interactive, and the cursor follows that state.
        UpdateLoadingCursor(loadingPanel.Interactive);
        // Gameplay input is held back only when nothing else owns the frame: no loading cursor, no
        // native block, no shortcut capture and no active text input.
        var suppressGameplay = duringGameplay
            && !loadingCursor
            && !NativeMenu.BlocksGameInput
            && !capturedInput
            && SemiFunc.NoTextInputsActive();
        // The first value is duringGameplay itself, returned under the name OpenedByShortcut.
        return (duringGameplay, suppressGameplay);
    }

    internal void RefreshWorldLabels(bool gameplay, bool scanPressed)
    {
        worldLabels!.Refresh(gameplay, scanPressed);
        // The minimap shows during gameplay, or while the window is open inside a level. && binds
        // before ||.
        minimap!.Refresh(gameplay || (window?.IsOpen ?? false) && SemiFunc.RunIsLevel());
    }

    internal void FinishFrame()
    {
        var window = this.window!;
        if (!window.IsOpen)
        {
            // With the window closed, Escape only dismisses a confirmation, and only while the
            // loading panel owns input.
            if (window.LoadingOwnsInput && UnityInput.Current.GetKeyDown(KeyCode.Escape))
            {
                window.DismissConfirmation();
            }
            return;
        }
        window.BlocksMouseInput();
        NativeMenu.ShowRoomToolsCursor(false);
        // Escape first dismisses an open confirmation. Only when there is none does it close the
        // window, so one press never does both.
        if (!capturedInput && UnityInput.Current.GetKeyDown(KeyCode.Escape))
        {
            if (!window.DismissConfirmation())
            {
                window.Close();
            }
            return;
        }

        // Refreshes the roster at most every 0.5 seconds, and only while the players page is
        // attached.
        if (playersPage!.panel is null || Time.unscaledTime < nextRefresh)
        {
            return;
        }
        RefreshPlayers();
    }

    internal void OnRoomChanged(Room? room)
    {
        // Clears scene-bound lists and the roster, and moves the room page back to its first tab.
        ResetScenePages();
        roomPage!.Tabs.Select(0);
        if (room is not null)
        {
            // Shows the first registered page when a room is joined. Leaving a room keeps the
            // current page.
            window?.ShowPage(0);
        }
        nextRefresh = 0;
    }

    internal void OnSceneChanged()
    {
        // Clears the stored menu page, so the next UpdateInput compares against null and closes a
        // window opened from the old scene's menu.
        menuPage = null;
        ResetScenePages();
        loadingPanel!.Hide();
        // Restores the game cursor if the loading panel had taken it, before the window closes and
        // restores its own saved state.
        UpdateLoadingCursor(false);
        window?.Close();
    }

    private void ResetScenePages()
    {
        foreach (var (_, _, reset, _) in watchedPages)
        {
            reset?.Invoke();
        }
        roster.Clear();
        // Passes the now-empty list, so the players page shows no stale players from the last
        // scene.
        playersPage!.SetPlayers(roster);
        worldLabels!.Reset();
        minimap!.Reset();
    }

    // Keeps the top bar's match status and the join and leave notices
    // current against the live Photon room.
    private void RefreshMatchStatus()
    {
        var room = RoomControls.CurrentRoom;

        matchStatusHud!.Refresh(room);
        UpdatePlayerPresence(room);
    }

    // Remembers the nickname of each actor number in the current room and
    // shows a notice when an actor joins or leaves it. A changed room only
    // starts a fresh list.
    private void UpdatePlayerPresence(Room? current)
    {
        // Runs on every Refresh. On the first call after a room change it only records who is
        // present, so players already in a room you join cause no join notices.
        if (!ReferenceEquals(current, knownRoom))
        {
            // A new room starts its list without notices.
            knownRoom = current;
            knownPlayers.Clear();
            if (current is not null)
            {
                foreach (var player in current.Players.Values)
                {
                    // A null nickname is stored as an empty string, so a later empty name does not
                    // count as a change.
                    knownPlayers[player.ActorNumber] = player.NickName ?? "";
                }
            }
            return;
        }
        // Without a room there is nothing to compare.
        if (current is null)
        {
            return;
        }
        // Example: known {1:"A", 2:"B"} and current players 1 and 3. Player 3 gets a join notice,
        // and after the loop player 2 gets a leave notice showing "B".
        var present = new HashSet<int>();
        foreach (var player in current.Players.Values)
        {
            present.Add(player.ActorNumber);
            var nickname = player.NickName ?? "";
            if (!knownPlayers.TryGetValue(player.ActorNumber, out var known))
            {
                knownPlayers[player.ActorNumber] = nickname;
                matchStatusHud!.ShowPlayerJoined(nickname);
            }
            else if (known != nickname)
            {
                // Keeps the stored name current when a nickname changes.
                knownPlayers[player.ActorNumber] = nickname;
            }
        }
        // The keys are copied with ToArray before removing, because removing from a dictionary
        // while enumerating its keys would throw.
        foreach (var actor in knownPlayers.Keys.Where(actor => !present.Contains(actor)).ToArray())
        {
            matchStatusHud!.ShowPlayerLeft(knownPlayers[actor]);
            knownPlayers.Remove(actor);
        }
    }

    private void UpdateLoadingCursor(bool visible)
    {
        if (visible)
        {
            // Saves the game's cursor only on the change to visible, so later frames do not
            // overwrite it with the cursor this code shows.
            if (!loadingCursor)
            {
                wasCursorVisible = Cursor.visible;
                previousCursorLock = Cursor.lockState;
                loadingCursor = true;
            }
            NativeMenu.ShowRoomToolsCursor(true);
        }
        else if (loadingCursor)
        {
            loadingCursor = false;
            NativeMenu.RestoreGameCursor(wasCursorVisible, previousCursorLock);
            // Recording the frame stops CanOpenWindow from opening the window on the same frame.
            NativeMenu.LastCloseFrame = Time.frameCount;
        }
    }

    private void RefreshPlayers()
    {
        nextRefresh = Time.unscaledTime + 0.5f;
        // On the game's main menu page the roster is emptied instead of read.
        if (menuPage && menuPage.menuPageIndex == MenuPageIndex.Main)
        {
            roster.Clear();
        }
        else
        {
            PlayerRoster.ReadInto(roster);
        }
        playersPage!.SetPlayers(roster);
    }

    // Tells the game whether the toggle shortcut is about to open the
    // window from the current menu page.
    private bool IsOpeningShortcut()
    {
        // Returns false while open, so the game does not treat the closing keypress as an opening
        // one.
        if (IsOpen)
        {
            return false;
        }
        return toggleShortcut.Value.IsDown() && CanOpenWindow(NativeMenu.GetCurrentPage());
    }

    /// <summary>
    /// Refuses on the frame the window or loading cursor closed, so one keypress cannot close and
    /// reopen it. It also refuses while any text input is active.
    /// </summary>
    private static bool CanOpenWindow(MenuPage? page) =>
        NativeMenu.LastCloseFrame != Time.frameCount
        && (NativeMenu.IsAvailablePage(page) || NativeMenu.CanOpenInRun())
        && SemiFunc.NoTextInputsActive();

    private void OpenWindow()
    {
        // Returns the loading panel's cursor first, so the cursor state saved below is the game's
        // own.
        UpdateLoadingCursor(false);
        shortcutCapture!.Reset();
        // Refreshes the pages before showing them, so the first frame shows current room data.
        RefreshWindow(RoomControls.CurrentRoom);
        wasCursorVisible = Cursor.visible;
        previousCursorLock = Cursor.lockState;
        // Opened with no menu page means from gameplay. UpdateInput then uses the run check to
        // decide whether to close it.
        NativeMenu.OwnsGameplayInput = !menuPage;
        window!.Open();
        logger.LogDebug(menuPage
            ? $"RoomTools opened from {menuPage.menuPageIndex}."
            : "RoomTools opened from gameplay.");
        // Checks for a newer version.
        updateCheck.Request();
        // The unread notice shows at most once per plugin lifetime, even if the window opens many
        // times before the changelog is read.
        if (!announcedChangelog
            && ChangelogDocument.IsUnread(seenChangelogVersion.Value, changelog.CurrentVersion))
        {
            announcedChangelog = true;
            window.Notify(Text["changelogUnread"], true, false);
        }
    }

    private void OnWindowClosed()
    {
        // Runs every close action, such as closing color pickers, so none stays open after the
        // window is gone.
        foreach (var (_, _, _, close) in watchedPages)
        {
            close?.Invoke();
        }
        NativeMenu.OwnsGameplayInput = false;
        NativeMenu.RestoreGameCursor(wasCursorVisible, previousCursorLock);
        shortcutCapture!.Reset();
        NativeMenu.LastCloseFrame = Time.frameCount;
        // Makes the roster refresh at once the next time the players page attaches.
        nextRefresh = 0;
    }

    public void Dispose()
    {
        UpdateLoadingCursor(false);
        window?.Close();
        window?.Dispose();
        // Clears the NativeMenu hooks only if they still belong to this window, so hooks set by
        // any newer window are left alone.
        if (window is not null && ReferenceEquals(NativeMenu.Window, window))
        {
            NativeMenu.Window = null;
            NativeMenu.IsCapturingShortcut = null;
            NativeMenu.IsOpeningShortcut = null;
        }
        window = null;
        watchedPages.Clear();
        // Clearing the factories means a later build would create no pages.
        pageFactories.Clear();
    }
}
