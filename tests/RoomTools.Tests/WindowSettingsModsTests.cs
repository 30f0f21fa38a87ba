/*
 * Exercises the plugin window's frame and its Settings and Mod manager pages through Window and
 * Host: moving and resizing the panel, the status bar, theme, language and size, rebinding the
 * panel key, microphone music mode, restoring defaults, the logs page, the changelog and update
 * notice, editing another plugin's config entries and the recommended mods list. Checks read shown
 * label texts, UI state and the cfg files written under the host's root folder. Tests that need
 * settings before startup write the config file into a fresh temporary root and start the host
 * there.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using BepInEx;
using Photon.Voice.Unity;
using RoomTools.Example;
using RoomTools.Mods;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Xunit;

namespace RoomTools.Tests;

public class WindowSettingsModsTests
{
    /// <summary>
    /// The close button sits in the title bar, whose parent is the whole movable panel.
    /// </summary>
    private static VisualElement Panel => Window.Root.Q<Button>("close-window").parent.parent;

    /// <summary>
    /// Returns only labels with no hidden ancestor, in query order.
    /// </summary>
    private static string[] Texts(VisualElement scope) =>
        scope.Query<Label>().ToList().Where(Window.Shown).Select(label => label.text).ToArray();

    private static T[] All<T>() where T : VisualElement => Window.Page.Query<T>().ToList().ToArray();

    /// <summary>
    /// Reads the cfg file of a plugin id under the host's BepInEx config folder, by default the
    /// plugin's own.
    /// </summary>
    private static string Cfg(Host host, string guid = "alnoren.roomtools") =>
        File.ReadAllText(Path.Combine(host.Root, "BepInEx", "config", guid + ".cfg"));

    /// <summary>Starts the plugin over a config file already holding these lines.</summary>
    private static Host StartWith(string cfg)
    {
        // A random eight-character folder name keeps each run's config apart.
        string root = Path.Combine(Path.GetTempPath(), "roomtools-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "alnoren.roomtools.cfg"), cfg);
        return Host.Start(root);
    }

    /// <summary>Presses the pointer on a handle, moves it by an offset and lets go.</summary>
    private static void Drag(VisualElement handle, Vector2 by)
    {
        Vector2 from = handle.worldBound.center;
        // Press at the handle's centre, a move by the offset and a release there, each aimed at
        // the handle, then one frame.
        foreach (EventBase evt in new EventBase[] { PointerDownEvent.GetPooled(from), PointerMoveEvent.GetPooled(from + by), PointerUpEvent.GetPooled(from + by) })
            using (evt) { evt.target = handle; handle.SendEvent(evt); }
        StandInPlayer.Frame();
    }

    /// <summary>Types into a text field and presses Return there, as a user does.</summary>
    private static void Type(Host host, TextField field, string value)
    {
        // Focus comes first so that the Return press is delivered to this field.
        field.Focus();
        field.value = value;
        host.Key("Return");
    }

    [Fact]
    public void TitleBarDragsTheWindowTheGripResizesItNoSmallerThanItsMinimumAndCloseOrInsertCloseIt()
    {
        using Host host = Host.Start();
        host.Key("Insert");
        Rect start = Panel.layout;
        VisualElement titleBar = Window.Root.Q<Button>("close-window").parent;
        // Dragging by (-100, -50) moves the panel by exactly that; an overshoot of 5000 left and
        // up stops at the origin.
        Drag(titleBar, new Vector2(-100, -50));
        Assert.Equal(start.position + new Vector2(-100, -50), Panel.layout.position);
        Drag(titleBar, new Vector2(-5000, -5000));
        Assert.Equal(Vector2.zero, Panel.layout.position);

        VisualElement grip = Window.Root.Q("resize-window");
        // Shrinking far below stops at a minimum of 400 by 330, and growing from there by (150,
        // 70) gives 550 by 400.
        Drag(grip, new Vector2(-5000, -5000));
        Assert.Equal(new Vector2(400, 330), Panel.layout.size);
        Drag(grip, new Vector2(150, 70));
        Assert.Equal(new Vector2(550, 400), Panel.layout.size);

        Window.Click(Window.Root.Q<Button>("close-window"));
        Assert.False(Window.IsOpen(host));
        host.Key("Insert");
        // Closing and reopening keeps both the dragged position and the resized size.
        Assert.Equal(new Rect(0, 0, 550, 400), Panel.layout);
        Window.Go(host, "Settings", "Logs");
        // While the logs text field has focus Insert does not close the window; once focus is
        // cleared it does.
        All<TextField>().Single().Focus();
        host.Key("Insert");
        Assert.True(Window.IsOpen(host));
        Window.Root.focusController.focusedElement.Blur();
        host.Key("Insert");
        Assert.False(Window.IsOpen(host));
    }

    [Fact]
    public void StatusBarShowsAuthorityRoomOccupancyPhaseAndSync()
    {
        using Host host = Host.Start();
        host.Key("Insert");
        GameStandIn.AddRemotePlayer("Alice");
        StandInPlayer.Seconds(1);
        // With one remote player added the room shows 2 of 6 players, the capacity the restore
        // test expects as default, and the phase reads Lobby before any level.
        Assert.Equal(new[] { "Host", "Unnamed room · 2 / 6 players in room", "Lobby", "Host state" }, Texts(Window.Root.Q<StatusBar>()));

        GameStandIn.GoToLevel("Warehouse");
        StandInPlayer.Seconds(1);
        host.Key("Insert");
        // The third status label is the phase, which reads Level once a level has loaded.
        Assert.Equal("Level", Texts(Window.Root.Q<StatusBar>())[2]);
    }

    [Fact]
    public void ColourSchemeLanguageAndSizeRebuildTheWindowWhileTheLanguageCanFollowTheGame()
    {
        using Host host = Host.Start();
        Window.Go(host, "Settings", "General");
        // The General page's pickers are used by position: theme first, language second, size
        // third.
        DropdownField[] pickers = All<DropdownField>();
        UiScreen.Set(pickers[0], "Jade green");
        UiScreen.Set(pickers[2], "80%");
        UiScreen.Set(pickers[1], "简体中文");
        StandInPlayer.Seconds(1);
        Assert.Equal("jadeGreen", UiStyle.Theme.Key);
        var document = UnityEngine.Object.FindObjectsOfType<UIDocument>().Single(d => d.gameObject.name == "RoomTools UI");
        // 80% sets the document's panel scale to 0.8 times the base interface scale, compared to
        // four decimals.
        Assert.Equal(RoomTools.UI.Menu.RoomToolsWindow.BaseInterfaceScale * .8f, document.panelSettings.scale, 4);
        // The window stays open through the rebuild, and its tabs come back in the chosen
        // language.
        Assert.True(Window.IsOpen(host));
        Assert.NotNull(Window.Button(Window.Page.Q<TabStrip>(), "常规"));

        // Choosing 1 brings English captions back; a later game language change to zh-CN is then
        // followed by the window, and the config stores auto.
        UiScreen.Set(All<DropdownField>()[1], "1");
        StandInPlayer.Seconds(1);
        Assert.NotNull(Window.Button(Window.Root.Q<SidebarNavigation>(), "Settings"));
        LocalizationManager.instance.LanguageSet("zh-CN");
        StandInPlayer.Seconds(1);
        Assert.NotNull(Window.Button(Window.Root.Q<SidebarNavigation>(), "设置"));
        Assert.Contains("Language = auto", Cfg(host));
    }

    [Fact]
    public void PanelShortcutIsReboundByPressingAKeyEscapeCancelsAndAConflictingKeyIsReported()
    {
        using Host host = Host.Start();
        Window.Go(host, "Settings", "General");
        Button shortcut = Window.Button("Insert");
        // The first click waits for a key; Escape cancels the wait without closing the window and
        // leaves the caption as it was.
        Window.Click(shortcut);
        host.Key("Escape");
        Assert.True(Window.IsOpen(host));
        Assert.Equal("Insert", shortcut.text);

        Window.Click(shortcut);
        // H is refused as taken by another shortcut and the wait goes on, so F6 is then accepted,
        // shown and saved.
        host.Key("H");
        Assert.Contains("This key is already assigned to another RoomTools shortcut.", Texts(Window.Page));
        host.Key("F6");
        Assert.Equal("F6", shortcut.text);
        Assert.Contains("ToggleMenu = F6", Cfg(host));
        // Insert no longer toggles the window, which stays open; F6 then closes and reopens it.
        foreach ((string key, bool open) in new[] { ("Insert", true), ("F6", false), ("F6", true) })
        {
            host.Key(key);
            Assert.Equal(open, Window.IsOpen(host));
        }
    }

    [Fact]
    public void MicrophoneMusicModeTurnsTheLocalMicrophonesProcessingBypassOnAndOff()
    {
        using Host host = Host.Start();
        GameStandIn.GoToLevel("Warehouse");
        WebRtcAudioDsp microphone = UnityEngine.Object.FindObjectsOfType<WebRtcAudioDsp>().Single();
        Window.Go(host, "Settings", "General");
        // Setting the switch value directly turns Bypass on and off on the scene's single
        // WebRtcAudioDsp.
        Window.Switch("Microphone music mode").value = true;
        Assert.True(microphone.Bypass);
        Window.Switch("Microphone music mode").value = false;
        Assert.False(microphone.Bypass);
    }

    [Fact]
    public void RestoreDefaultsOnceConfirmedResetsEverySettingButBansAdminsAndTheLastRoomName()
    {
        using Host host = StartWith("[Interface]\nTheme = irisPurple\n[Room]\nCapacity = 10\nLastPublicRoomName = Night shift\n[Voice]\nMicrophoneMusicMode = true\n"
            + "[Moderation]\nPermanentBans = MTIz:Qm9i\nAdministrators = NDU2:QW5u\n");
        // The config starts with a non-default theme, capacity and music mode, plus bans,
        // administrators and a room name that restoring must keep.
        Window.Go(host, "Settings", "General");
        Window.Click("Restore default configuration");
        // Escape dismisses the confirmation: the window stays open and Capacity is still 10.
        host.Key("Escape");
        Assert.True(Window.IsOpen(host));
        Assert.Contains("Capacity = 10", Cfg(host));

        Window.Click("Restore default configuration");
        // Confirming writes skyBlue, 6 and false, keeps the bans, administrators and room name,
        // and leaves SeenVersion at 0.0.1.
        Window.Click(Window.Button(Window.Root.Q<ConfirmationOverlay>(), "Restore defaults"));
        string cfg = Cfg(host);
        foreach (string line in new[] { "Theme = skyBlue", "Capacity = 6", "MicrophoneMusicMode = false", "LastPublicRoomName = Night shift", "SeenVersion = 0.0.1", "PermanentBans = MTIz:Qm9i", "Administrators = NDU2:QW5u" })
            Assert.Contains(line, cfg);
        Assert.Equal("skyBlue", UiStyle.Theme.Key);
        // A toast starting with Restored appears and is hidden again within three seconds.
        Label toast = Window.Root.Query<Label>().ToList().Single(label => label.text.StartsWith("Restored "));
        Assert.True(Window.Shown(toast));
        StandInPlayer.Seconds(3);
        Assert.False(Window.Shown(toast));
    }

    [Fact]
    public void LogsListTheRoomsActivityAndEachDiagnosticSwitchTurnsItsLogLinesOnAndOff()
    {
        using Host host = Host.Start();
        GameStandIn.AddRemotePlayer("Alice");
        Window.Go(host, "Settings", "Logs");
        StandInPlayer.Seconds(1);
        // Log rows end with the event and the player's name; filtering for a name that never
        // joined leaves only the empty-list message.
        Assert.Contains(Texts(Window.Page), line => line.EndsWith("Joined  ·  Alice"));
        Type(host, All<TextField>().Single(), "Bob");
        Assert.Contains("No matching records.", Texts(Window.Page));

        // Switches and the log prefixes they control are paired by index.
        string[] switches = { "Loading performance log", "Loading panel log", "Late join log" };
        string[] lines = { "[Loading Perf]", "[Loading Debug]", "Late join" };
        int Logged(string start) => host.Log.Count(entry => entry.Message.StartsWith(start));
        // First all switches on and a level load must add lines of each kind; then all off and a
        // trip to the shop must add none.
        foreach (bool on in new[] { true, false })
        {
            Window.Go(host, "Settings", "Logs");
            foreach (string caption in switches) Window.Switch(caption).value = on;
            int[] before = lines.Select(Logged).ToArray();
            Assert.True(on ? GameStandIn.GoToLevel("Warehouse") : GameStandIn.GoToShop());
            StandInPlayer.Seconds(1);
            // Zip pairs each count after the load with its count before, so each kind must grow
            // exactly when its switch is on.
            Assert.All(lines.Select(Logged).Zip(before), counts => Assert.Equal(on, counts.First > counts.Second));
        }
    }

    [Fact]
    public void ChangelogListsItsVersionsOpeningItMarksItReadAndANewerPublishedVersionShowsItsWarning()
    {
        // The package server answers with a latest version of 0.0.2, newer than the 0.0.1 the page
        // shows as current.
        using var server = new ChangelogTests.PackageServer(HttpStatusCode.OK, "{\"latest\":{\"version_number\":\"0.0.2\"}}");
        using Host host = StartWith("[Changelog]\nSeenVersion = 0.0.0\n");
        host.Key("Insert");
        // The Settings button's last child is the unread marker, shown while SeenVersion is older
        // than the current version.
        VisualElement dot = Window.Button(Window.Root.Q<SidebarNavigation>(), "Settings").Children().Last();
        Assert.True(Window.Shown(dot));
        Assert.Contains("The changelog has new entries.", Texts(Window.Root));
        // Waits up to ten seconds for the version request to be answered before the page is
        // opened.
        Assert.True(StandInWeb.WaitForResponses(TimeSpan.FromSeconds(10)));

        Window.Go(host, "Settings", "Changelog");
        StandInPlayer.Seconds(1);
        Assert.False(Window.Shown(dot));
        // Opening the changelog hides the marker and stores the current version as seen.
        Assert.Contains("SeenVersion = 0.0.1", Cfg(host));
        // The first five shown texts are the page title, the update warning, then the current
        // entry's version, date and Current badge.
        Assert.Equal(new[] { "Settings", "Version 0.0.2 is available on Thunderstore.", "0.0.1", "2026-08-01", "Current" }, Texts(Window.Page).Take(5));
    }

    [Fact]
    public void LoadedModsEntriesOfEveryKindAreEditedSavedToTheirCfgAndResetToTheirDefault()
    {
        using Host host = Host.Start();
        Window.Go(host, "Mod manager", "Loaded mods");
        // Opens another plugin's entries by its name and version caption.
        Window.Click("Other Plugin · 1.2.0");
        All<Toggle>().Single().value = false;
        UiScreen.Set(All<DropdownField>().Single(), "Loud");
        TextField[] fields = All<TextField>();
        Type(host, fields[0], "Hi there");
        // Count is set without Return; its value reaches the file anyway, as the Count line
        // checked below shows.
        fields[1].Focus();
        fields[1].value = "7";
        Type(host, fields[2], "2.5");
        Type(host, fields[3], "0.5");
        Assert.Contains("Configuration saved.", Texts(Window.Page));
        string cfg = Cfg(host, "example.otherplugin");
        foreach (string line in new[] { "Enabled = false", "Mode = Loud", "Greeting = Hi there", "Count = 7", "Speed = 2.5", "Ratio = 0.5" })
            Assert.Contains(line, cfg);

        // 50 lies outside the range 1 to 10, so the save fails; a non-number is refused and the
        // field keeps 7.
        Type(host, fields[1], "50");
        Assert.Contains("Could not save the configuration.", Texts(Window.Page));
        Type(host, fields[1], "seven");
        Assert.Equal("7", fields[1].value);
        // The fourth Reset button belongs to Count and restores its default of 3 in both the file
        // and the field.
        Window.Click(Window.Page.Query<Button>().ToList().Where(button => button.text == "Reset").ElementAt(3));
        Assert.Contains("Count = 3", Cfg(host, "example.otherplugin"));
        Assert.Equal("3", All<TextField>()[1].value);
        Assert.Contains("Configuration saved.", Texts(Window.Page));
        // The entry's description line joins its text, default and allowed range.
        Assert.Contains("How many. Default: 3 Allowed: Acceptable value range: From 1 to 10", Texts(Window.Page));
    }

    /// <summary>
    /// Registering a plugin under the CarryFriend plugin id makes that recommended mod show as
    /// installed.
    /// </summary>
    [BepInPlugin(RoomTools.Features.Players.CarryFriendSettings.PluginId, "CarryFriend", "1.0.0")]
    private sealed class CarryFriendStandIn : BaseUnityPlugin { }

    [Fact]
    public void RecommendedModsShowTheirInstalledOrRecommendedBadgeAndOpenLinkOpensTheirAddress()
    {
        using Host host = Host.Start();
        host.Manager.AddComponent<CarryFriendStandIn>();
        Window.Go(host, "Settings", "General");
        UiScreen.Set(All<DropdownField>()[0], "Jade green");
        StandInPlayer.Seconds(1);
        Window.Go(host, "Mod manager", "Recommended mods");
        // Texts ending in 。 are left out of the comparison; what remains is the title and each mod
        // followed by its badge.
        Assert.Equal(new[] { "Mod manager", "CarryFriend", "Installed", "ShrinkCart", "Recommended" },
            Texts(Window.Page).Where(text => !text.EndsWith("。")));
        foreach (Button open in All<Button>().Where(button => button.text == "Open link")) Window.Click(open);
        // Each Open link click records its address, and the addresses must match the catalog in
        // order.
        Assert.Equal(ModCatalog.Recommended.Select(mod => mod.Link), StandInApplication.OpenedUrls);
    }
}
