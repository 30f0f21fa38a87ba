/*
 * Drives the Room pages of the RoomTools window and the game's own menus, then checks the Photon
 * room, the Steam lobby state, plugin config, save files on disk and the on-screen text that
 * result. Each test starts a Host and moves the game between levels through GameStandIn. Results
 * come from non-public fields via Traverse, from the text host.Show returns, or from the loading
 * roster's labels, which Row reads by position. Join adds a remote player and runs 90 frames
 * before returning; Press clicks a showing MenuButton by caption and advances one frame.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RoomTools.Example;
using RoomTools.Features.Rooms;
using Steamworks;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace RoomTools.Tests;

/// <summary>The room page's tabs, public room saves, the loading roster and late joining, from the plugin's start.</summary>
public class RoomTests
{
    /// <summary>
    /// Protocol string that opens the room-state events a late joiner sends on event code 176.
    /// </summary>
    private const string RoomState = "alnoren.roomtools.roomState.1";

    private static LoadingPanel Roster => Window.Root.Q<LoadingPanel>();

    /// <summary>
    /// Reads SteamLobbyManager's private currentLobby and looks up its state by id, so tests can
    /// compare the lobby's capacity and joinability with the Photon room.
    /// </summary>
    private static SteamStandIn.LobbyState Lobby =>
        SteamStandIn.StateOf(Traverse.Create(SteamLobbyManager.instance).Field("currentLobby").GetValue<Steamworks.Data.Lobby>().Id);

    /// <summary>
    /// Uses the config indexer, which reads an existing entry without supplying a default value.
    /// </summary>
    private static object Setting(Host host, string section, string key) => host.Plugin.Config[new ConfigDefinition(section, key)].BoxedValue;

    private static Player Join(Host host, string name, bool responsive = true)
    {
        Player player = GameStandIn.AddRemotePlayer(name, responsive);
        host.Frames(90);
        return player;
    }

    /// <summary>The roster row's status for a player: the labels run name, role, status, time, distance, ping.</summary>
    private static (string Stage, string Time) Row(string name)
    {
        // Status is the second label after the name and time the third. An absent name yields
        // nulls, which the late-join loop skips until Bob appears.
        List<string> labels = Roster.Query<Label>().ToList().Select(label => label.text).ToList();
        int at = labels.IndexOf(name);
        return at < 0 ? (null, null) : (labels[at + 2], labels[at + 3]);
    }

    /// <summary>Clicks a button of the game's own menus, as the player does.</summary>
    private static void Press(string caption)
    {
        // Only an active, enabled MenuButton matches, which keeps hidden pages with the same
        // caption out; First throws when none matches.
        Object.FindObjectsOfType<MenuButton>().First(button => button.buttonText == caption && button.isActiveAndEnabled).ButtonClicked();
        StandInPlayer.Frame();
    }

    private static void CreatePublicRoom(string name)
    {
        Press("Public Game");
        Press("Create New");
        ((MenuPageTextInput)MenuManager.instance.CurrentPage).inputText = name;
        Press("Confirm");
    }

    private static void KillEveryone(Host host)
    {
        Window.Go(host, "Players");
        Window.Click("Kill");
        Window.Click(Window.Button(Window.Root, "Confirm kill"));
    }

    [Fact]
    public void OverviewShowsTheRoomAndItsActivityAndApplySetsTheCapacity()
    {
        using Host host = Host.Start();
        Join(host, "Bob");
        Window.Go(host, "Room", "Overview");
        host.Frames(40);
        string[] overview = Window.Page.Query<Label>().ToList().Select(label => label.text).ToArray();
        // Two players, the host and Bob, in a room of six.
        Assert.Contains("2 / 6", overview);
        Assert.Contains("Friends only", overview);
        Assert.Contains("Joining allowed", overview);
        Assert.Contains("Lobby", overview);
        Assert.Contains(overview, text => text.EndsWith("Joined · Bob"));

        Window.Go(host, "Room", "Mid-run joining");
        SliderInt limit = Window.Page.Q<SliderInt>();
        // Asking for a limit of 1 leaves the slider at 2 while two players are in the room.
        UiScreen.Set(limit, "1");
        Assert.Equal(2, limit.value);
        // Apply writes 10 to the Photon room, the Steam lobby and the Room/Capacity setting. Once
        // the applied value matches, Apply is disabled.
        UiScreen.Set(limit, "10");
        Window.Click("Apply");
        Assert.Equal(10, PhotonNetwork.CurrentRoom.MaxPlayers);
        Assert.Equal(10, Lobby.MaxMembers);
        Assert.Equal(10, Setting(host, "Room", "Capacity"));
        Assert.False(Window.Button("Apply").enabledInHierarchy);
    }

    [Fact]
    public void MidRunJoiningOpensTheRoomByItsStagesDropsALeaversGearAndGatesTheRosterShortcut()
    {
        using Host host = Host.Start();
        GameStandIn.GoToLevel("Museum");
        host.Frames(70);
        // Inside a level, the Photon room and the Steam lobby start out open.
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen && Lobby.Joinable);
        Window.Go(host, "Room", "Mid-run joining");
        // Turning late joining off closes both the room and the lobby, and disables the Run levels
        // switch.
        Window.Click(Window.Switch("Allow late joining"));
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen || Lobby.Joinable);
        Assert.False(Window.Switch("Run levels").enabledInHierarchy);
        Window.Click(Window.Switch("Allow late joining"));
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen && Lobby.Joinable);
        // With late joining on, the Run levels switch alone closes and reopens the Photon room.
        Window.Click(Window.Switch("Run levels"));
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        Window.Click(Window.Switch("Run levels"));
        Assert.True(PhotonNetwork.CurrentRoom.IsOpen);

        ItemEquippable[] items = Object.FindObjectsOfType<ItemEquippable>();
        // Bob leaves while the drop option has its starting value, and his item is released. The
        // loop then flips the option, so Carol's item stays equipped after she leaves.
        foreach ((string name, ItemEquippable item) in new[] { ("Bob", items[0]), ("Carol", items[1]) })
        {
            Player player = Join(host, name);
            PlayerAvatar avatar = GameDirector.instance.PlayerList.Single(candidate => candidate.photonView.Owner == player);
            // The joined player's RPC marks the item as Equipped by their avatar's view id before
            // they leave.
            PhotonStandIn.ReceiveRpc(player, item.photonView.ViewID, "RPC_UpdateItemState", (int)ItemEquippable.ItemState.Equipped, 0, avatar.photonView.ViewID);
            GameStandIn.RemoveRemotePlayer(name);
            host.Frames(2);
            Assert.Equal(name == "Carol", item.IsEquipped());
            Window.Click(Window.Switch("Drop equipment when players leave"));
        }

        // Escape closes the window, and holding LeftAlt then shows the roster. The switch below
        // turns that shortcut off and disables its Alt binding button.
        host.Key("Escape");
        host.Hold("LeftAlt");
        Assert.True(Roster.Visible);
        host.Release("LeftAlt");
        Window.Go(host, "Room", "Mid-run joining");
        Window.Click(Window.Switch("Enable loading panel shortcut"));
        Assert.False(Window.Button("Alt").enabledInHierarchy);
        host.Key("Escape");
        host.Hold("LeftAlt");
        Assert.False(Roster.Visible);
    }

    [Fact]
    public void MatchStatusShowsItsLinesAtTheChosenCornerAndNoticesForTheirDuration()
    {
        using Host host = Host.Start();
        GameStandIn.GoToLevel("Museum");
        Join(host, "Bob");
        // host.Show returns the on-screen text. By default it holds the join notice, the room
        // summary and each player's HP and distance.
        string screen = host.Show();
        Assert.Contains("Bob joined the room", screen);
        Assert.Contains("2 / 6 players in room  ·  Friends only  ·  Joining allowed", screen);
        Assert.Contains("Bob  100HP  4m", screen);

        Window.Go(host, "Room", "Match status");
        // Dropdown index 1 places the HUD 16 units from the right edge, as checked below.
        Window.Page.Q<DropdownField>().index = 1;
        // With HP and distance off, Carol's line is just her indented name.
        Window.Click(Window.Switch("Player HP"));
        Window.Click(Window.Switch("Player distance"));
        SliderInt duration = Window.Page.Q<SliderInt>();
        // The duration is set to 2 as text, then a RightArrow key-up sent to the slider commits
        // it; the join notice is gone within 120 frames.
        UiScreen.Set(duration, "2");
        using (KeyUpEvent release = KeyUpEvent.GetPooled('\0', KeyCode.RightArrow, EventModifiers.None))
        {
            release.target = duration;
            duration.SendEvent(release);
        }
        host.Key("Escape");
        Join(host, "Carol");
        // The corner offset is read from the HUD's inline style.
        MatchStatusHud hud = Window.Root.Q<MatchStatusHud>();
        Assert.Equal(16f, hud.style.right.value.value);
        screen = host.Show();
        Assert.Contains("Carol joined the room", screen);
        Assert.Contains("\n    Carol\n", screen);
        host.Frames(120);
        Assert.DoesNotContain("joined the room", host.Show());

        Window.Go(host, "Room", "Match status");
        // Turning the player list off disables its HP switch, and then the whole status is hidden.
        Window.Click(Window.Switch("Player list"));
        Assert.False(Window.Switch("Player HP").enabledInHierarchy);
        Window.Click(Window.Switch("Show match status"));
        host.Key("Escape");
        host.Frames(40);
        Assert.Equal(DisplayStyle.None, hud.style.display.value);
    }

    [Fact]
    public void SavesRestartTheLevelFromItsCheckpointAfterAWipeAndKeepTheSaveTheGameWouldDelete()
    {
        using Host host = Host.Start();
        GameStandIn.GoToLevel("Museum");
        host.Frames(40);
        string slot = StatsManager.instance.SaveFileCurrent;
        // The slot's folder under the host root holds an .es3 file named after the slot.
        string folder = Path.Combine(host.Root, "GameData", "saves", slot);
        Assert.True(File.Exists(Path.Combine(folder, slot + ".es3")));

        // With the checkpoint present, a wipe logs a restore for the slot and the Museum level
        // loads again.
        KillEveryone(host);
        Assert.True(GameStandIn.Wait(() => host.Log.Any(entry => entry.Message.StartsWith("Restored save slot=" + slot))));
        Assert.True(GameStandIn.WaitForLevel());
        Assert.Equal("Level - Museum", RunManager.instance.levelCurrent.name);

        host.Frames(40);
        // Once the file is deleted there is no checkpoint. The log says so for level 1, and the
        // level still restarts.
        File.Delete(Path.Combine(folder, slot + ".es3"));
        KillEveryone(host);
        Assert.True(GameStandIn.Wait(() => host.Log.Any(entry => entry.Message.StartsWith("No checkpoint for level 1 in " + slot))));
        Assert.True(GameStandIn.WaitForLevel());
        Assert.Equal("Level - Museum", RunManager.instance.levelCurrent.name);

        Window.Go(host, "Room", "Saves");
        // With restarting turned off, a wipe sends the run to the arena, and the save folder stays
        // on disk.
        Window.Click(Window.Switch("Restart the level after a team wipe"));
        KillEveryone(host);
        Assert.True(GameStandIn.Wait(() => RunManager.instance.levelCurrent == RunManager.instance.levelArena));
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public void PublicRoomOffersTheSavePickerLoadsTheChosenSaveAndRemembersTheName()
    {
        string root;
        using (Host host = Host.Start(hostRoom: false))
        {
            root = host.Root;
            // Creates a save slot on disk that records two completed levels and 40 currency.
            SemiFunc.SaveFileCreate();
            string slot = StatsManager.instance.SaveFileCurrent;
            Directory.CreateDirectory(Path.Combine(root, "GameData", "saves", slot));
            File.WriteAllText(Path.Combine(root, "GameData", "saves", slot, slot + ".es3"), "runStats\tlevel\t2\nrunStats\tcurrency\t40\n");
            Window.Go(host, "Room", "Mid-run joining");
            // This switch makes public rooms get the "[Late Join] " prefix seen below.
            Window.Click(Window.Switch("Add a prefix when creating a public room"));
            host.Key("Escape");
            CreatePublicRoom("Night shift");
            // Creating a public room opens the multiplayer save picker, and its only save is
            // chosen.
            var picker = (MenuPageSaves)MenuManager.instance.CurrentPage;
            Assert.Equal(MenuPageIndex.SavesMulti, picker.menuPageIndex);
            picker.SaveFiles.Single().OnClick();
            Press("Load Game");
            Assert.True(GameStandIn.WaitForLevel());
            // The loaded run keeps the slot and its 2 completed levels, and the room name carries
            // the prefix.
            Assert.Equal("[Late Join] Night shift", PhotonNetwork.CurrentRoom.CustomProperties["server_name"]);
            Assert.Equal(slot, StatsManager.instance.SaveFileCurrent);
            Assert.Equal(2, RunManager.instance.levelsCompleted);
            host.Key("Insert");
            host.Frames(40);
            string screen = host.Show();
            Assert.Contains("[Late Join] Night shift  ·  1 / 6 players in room  ·  Public", screen);
            Assert.Contains("[Late Join] Night shift · 1 / 6 players in room", screen);
        }

        // A new host on the same root fills in the remembered room name.
        using (Host host = Host.Start(root, hostRoom: false))
        {
            Press("Public Game");
            Press("Create New");
            Assert.Equal("Night shift", ((MenuPageTextInput)MenuManager.instance.CurrentPage).inputText);
            Press("Confirm");
            var picker = (MenuPageSaves)MenuManager.instance.CurrentPage;
            picker.SaveFiles.Single().OnClick();
            // Deleting the saves after one has been picked makes Load Game fail: no room is joined
            // and a pop-up appears.
            Directory.Delete(Path.Combine(root, "GameData", "saves"), true);
            Press("Load Game");
            host.Frames(5);
            Assert.False(PhotonNetwork.InRoom);
            Assert.Equal(MenuPageIndex.PopUp, MenuManager.instance.CurrentPage.menuPageIndex);
            // After the pop-up is closed, New Game still creates the prefixed room with a
            // non-empty save slot.
            Press("Close");
            Press("New Game");
            Assert.True(GameStandIn.WaitForLevel());
            Assert.Equal("[Late Join] Night shift", PhotonNetwork.CurrentRoom.CustomProperties["server_name"]);
            Assert.NotEqual(string.Empty, StatsManager.instance.SaveFileCurrent);
        }
    }

    [Fact]
    public void LoadingRosterShowsAStalledLoadersStageAndTimeAndKickRemovesIt()
    {
        using Host host = Host.Start();
        GameStandIn.GoToLevel("Museum");
        host.Frames(70);
        // Slow never responds, so it stays at Connecting.
        Join(host, "Slow", responsive: false);
        Assert.False(Roster.Visible);
        host.Hold("LeftAlt");
        Assert.Equal("Connecting", Row("Slow").Stage);
        // 1200 frames later, the time column reads "Delayed · ", a two-digit number in the
        // twenties, then " s".
        host.Frames(60 * 20);
        Assert.Equal("Connecting", Row("Slow").Stage);
        Assert.Matches(@"^Delayed · 2\d s$", Row("Slow").Time);
        host.Release("LeftAlt");
        Assert.False(Roster.Visible);

        // A level change shows the roster without Alt and moves Slow to Waiting. The only enabled
        // button is Slow's kick.
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
        Assert.True(GameStandIn.Wait(() => Roster.Visible));
        Assert.Equal("Waiting", Row("Slow").Stage);
        Button kick = Roster.Query<Button>().ToList().Single(button => button.enabledInHierarchy);
        Window.Click(kick);
        Window.Click(Window.Button(Window.Root, "Confirm kick"));
        // After the kick, the level load completes.
        Assert.Null(GameStandIn.FindPlayer("Slow"));
        Assert.True(GameStandIn.WaitForLevel());
    }

    [Fact]
    public void LateJoinerIsSpawnedAtTheTruckSyncedAndLedThroughItsStagesToGameplayOnlyWhileAllowed()
    {
        using Host host = Host.Start();
        Window.Go(host, "Room", "Mid-run joining");
        Window.Click(Window.Switch("Allow late joining"));
        host.Key("Escape");
        GameStandIn.GoToLevel("Museum");
        host.Frames(70);
        // With late joining off, AddRemotePlayer returns null for Eve during the level.
        Assert.Null(GameStandIn.AddRemotePlayer("Eve"));
        Window.Go(host, "Room", "Mid-run joining");
        Window.Click(Window.Switch("Allow late joining"));
        host.Key("Escape");
        // After clicking the first extraction point, the outbox is cleared, so later messages come
        // from Bob's join.
        Object.FindObjectsOfType<ExtractionPoint>().First().OnClick();
        host.Frames(10);
        PhotonStandIn.ClearOutbox();

        // LeftAlt shows the roster. Over 120 frames each new stage of Bob's is recorded once, and
        // they must run Spawning, In intro, Entering.
        host.Hold("LeftAlt");
        Player bob = GameStandIn.AddRemotePlayer("Bob");
        var stages = new List<string>();
        for (int frame = 0; frame < 120; frame++)
        {
            host.Frames(1);
            if (Row("Bob").Stage is { } stage && stages.LastOrDefault() != stage) stages.Add(stage);
        }
        Assert.Equal(new[] { "Spawning", "In intro", "Entering" }, stages);
        PlayerAvatar avatar = GameDirector.instance.PlayerList.Single(candidate => candidate.photonView.Owner == bob);
        // Bob spawns within half a unit of the truck safety spawn point.
        Assert.True(Vector3.Distance(TruckSafetySpawnPoint.instance.transform.position, avatar.transform.position) < 0.5f);

        int scene = LevelGenerator.Instance.PhotonView.ViewID;
        // Bob sends two room-state events, the first with an extra leading 5; after them the
        // roster shows Connected.
        PhotonStandIn.ReceiveEvent(bob, 176, new object[] { RoomState, 5, scene, true });
        PhotonStandIn.ReceiveEvent(bob, 176, new object[] { RoomState, scene, true });
        host.Frames(40);
        Assert.Equal("Connected", Row("Bob").Stage);
        // Only messages addressed to Bob alone count as the sync sent to him.
        PhotonStandIn.Message[] sent = PhotonStandIn.Outbox.Where(message => message.TargetActors.SequenceEqual(new[] { bob.ActorNumber })).ToArray();
        int enemy = Object.FindObjectsOfType<EnemyParent>().Single().photonView.ViewID;
        Assert.Contains(sent, message => message.Rpc == "UpdateStatRPC");
        // The dollar value RPC must be sent uncached.
        Assert.Contains(sent, message => message.Rpc == "DollarValueSetRPC" && !message.Cached);
        Assert.Contains(sent, message => message.Rpc == "HaulGoalSetRPC");
        Assert.Contains(sent, message => message.Rpc == "SpawnRPC" && message.ViewID == enemy);
        // The sync also holds a two-element lateJoinPoses payload and a six-element reply whose
        // last element is a Hashtable with LateJoining/Enabled set to true.
        Assert.Contains(sent, message => message.Content is object[] { Length: 2 } poses && "alnoren.roomtools.lateJoinPoses.1".Equals(poses[0]));
        Assert.Contains(sent, message => message.Content is object[] { Length: 6 } reply && reply[5] is Hashtable settings && true.Equals(settings["LateJoining/Enabled"]));
    }
}
