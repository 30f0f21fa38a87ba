/*
 * Drives the RoomTools window through its Players pages and checks the game state, the Photon room
 * and the outgoing events that result. Each test starts a Host inside a using block, adds remote
 * players through GameStandIn and feeds their events in with PhotonStandIn.ReceiveEvent.
 * Assertions read non-public game fields through Harmony's Traverse, or take the latest matching
 * message from PhotonStandIn.Outbox. Admin traffic uses event code 171 and ability traffic uses
 * 177; each payload starts with the matching protocol string, and admin payloads then carry a byte
 * message kind. The helpers find rows, sliders and confirmation buttons by tooltip or caption, so
 * renaming those texts in the window breaks these tests.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RoomTools.Example;
using RoomTools.Game;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace RoomTools.Tests;

/// <summary>Players › Online and Bans & Access, admins and player abilities, through the window.</summary>
public class PlayersTests
{
    /// <summary>
    /// Protocol strings that open every payload the tests inject or expect. Admin payloads follow
    /// it with a byte kind, and the tests use kinds 1, 2, 3, 5, 11, 12, 13 and 14.
    /// </summary>
    private const string Admin = "alnoren.roomtools.admin.1", Abilities = "alnoren.roomtools.playerAbilities.2";

    /// <summary>
    /// Reads a non-public field by name through Harmony's Traverse, so assertions can inspect game
    /// state that the avatar types do not expose.
    /// </summary>
    private static T Field<T>(object target, string name) => Traverse.Create(target).Field<T>(name).Value;

    /// <summary>
    /// Single throws when no avatar, or more than one, has the name, so player names must be unique
    /// within a test.
    /// </summary>
    private static PlayerAvatar Avatar(string name) => GameDirector.instance.PlayerList.Single(avatar => avatar.playerName == name);

    private static bool Dead(string name) => Field<bool>(Avatar(name), "deadSet");

    /// <summary>
    /// Health is the private health field of the avatar's playerHealth, on the same scale as
    /// Hurt(60) and the full value of 100 asserted below.
    /// </summary>
    private static int Health(string name) => Field<int>(Avatar(name).playerHealth, "health");

    private static float Distance(PlayerAvatar avatar, Vector3 place) => Vector3.Distance(avatar.transform.position, place);

    /// <summary>
    /// Searches the whole window root rather than only the current page, so status lines and
    /// dialogs count too; a label matches only on exact text.
    /// </summary>
    private static bool Shows(string text) => Window.Root.Query<Label>().ToList().Any(label => label.text == text);

    private static void Select(Host host, string name)
    {
        // Player rows are buttons whose tooltip starts with the name followed by " ·". The
        // separator stops a name from matching a longer one that begins with it, so "Bob" cannot
        // select a "Bobby ·" row.
        Window.Click(Window.Page.Query<Button>().ToList().First(row => row.tooltip?.StartsWith(name + " ·") == true));
        // Two frames pass after the click and before the caller clicks or checks the actions that
        // belong to the new selection.
        host.Frames(2);
    }

    /// <summary>Moves a slider and lets go of it, which commits the value.</summary>
    private static void Slide(string caption, int value)
    {
        // Single fails when the page has no slider with this tooltip, or more than one.
        SliderInt slider = Window.Page.Query<SliderInt>().ToList().Single(candidate => candidate.tooltip == caption);
        Window.Set(slider, value.ToString());
    }

    /// <summary>Clicks an action, then the confirmation's button.</summary>
    private static void Confirm(string action, string confirm)
    {
        Window.Click(action);
        // The confirmation button is looked up under Window.Root rather than the current page, as
        // the other confirmations in these tests are.
        Window.Click(Window.Button(Window.Root, confirm));
    }

    /// <summary>
    /// Sends the host an abilities event from this player. Until that event arrives the host keeps
    /// the player's ability switches disabled, as
    /// TheHostGivesAGuestAbilitiesAndTheGuestReportsItsOwn shows.
    /// </summary>
    private static void ReportsRoomTools(Player player) =>
        PhotonStandIn.ReceiveEvent(player, 177, new object[] { Abilities, false, false, false });

    /// <summary>
    /// Last throws when no message with this code reached the actor, so a missing reply fails the
    /// test with an exception instead of a false assertion.
    /// </summary>
    private static object[] LastSent(byte code, int actor) =>
        (object[])PhotonStandIn.Outbox.Last(message => message.Code == code && message.TargetActors.Contains(actor)).Content;

    /// <summary>The host plays a level with Alice, who runs RoomTools, and Bob.</summary>
    private static Host StartLevel(out Player alice, out Player bob)
    {
        Host host = Host.Start();
        alice = GameStandIn.AddRemotePlayer("Alice");
        bob = GameStandIn.AddRemotePlayer("Bob");
        // Loading a level gives every player an avatar, which Avatar, Health and Dead depend on.
        GameStandIn.GoToLevel("Museum");
        ReportsRoomTools(alice);
        return host;
    }

    [Fact]
    public void TeamButtonsHealTheHurtReviveTheDeadAndSendEveryoneToTheTruck()
    {
        using Host host = StartLevel(out _, out _);
        Window.Go(host, "Players", "Online");
        // With everyone alive and at full health, both team buttons start out disabled.
        Assert.False(Window.Button("Heal team").enabledSelf);
        Assert.False(Window.Button("Revive team").enabledSelf);

        Avatar("Alice").playerHealth.Hurt(60, false);
        Avatar("Bob").PlayerDeath(-1);
        // Forty frames pass after the injury and the death, before the now-enabled team buttons
        // are clicked.
        host.Frames(40);
        Window.Click("Heal team");
        Assert.Equal(100, Health("Alice"));
        Window.Click("Revive team");
        Assert.False(Dead("Bob"));

        // Sending the team to the truck needs confirmation. Afterwards every avatar in PlayerList,
        // the host's included, must be within 4 units of the truck safety spawn point.
        Confirm("Send team to truck", "Confirm team return");
        Vector3 truck = TruckSafetySpawnPoint.instance.transform.position;
        Assert.All(GameDirector.instance.PlayerList, avatar => Assert.True(Distance(avatar, truck) < 4f, avatar.playerName));
    }

    [Fact]
    public void EachPlayerActionActsOnTheSelectedPlayer()
    {
        using Host host = StartLevel(out Player alice, out Player bob);
        // Revival rules: back at the death head with 30% health.
        Window.Go(host, "Run", "Revival rules");
        // Automatic revival is switched on only while its rules are set, then switched off again.
        // The manual Revive below still follows those rules: 30 health, and a position within 2
        // units of where Alice fell.
        UiScreen.Set(Window.Switch("Enable automatic revival"), "on");
        Window.Click("At death head");
        Slide("Revival health", 30);
        UiScreen.Set(Window.Switch("Enable automatic revival"), "off");

        Window.Go(host, "Players", "Online");
        Select(host, "Alice");
        // Heal is disabled while the selected player is at full health.
        Assert.False(Window.Button("Heal").enabledSelf);
        Confirm("Kill", "Confirm kill");
        Assert.True(Dead("Alice"));
        // Records where Alice died, so the revive position can be compared with it.
        Vector3 fell = Avatar("Alice").transform.position;
        host.Frames(40);
        Window.Click("Revive");
        Assert.False(Dead("Alice"));
        Assert.Equal(30, Health("Alice"));
        Assert.True(Distance(Avatar("Alice"), fell) < 2f);
        host.Frames(40);
        Window.Click("Heal");
        Assert.Equal(100, Health("Alice"));

        Window.Click("Knock down");
        Assert.True(Field<bool>(Avatar("Alice"), "isTumbling"));
        Window.Click("Stand up");
        Assert.False(Field<bool>(Avatar("Alice"), "isTumbling"));

        // The host's own avatar, used to check Go to player and Bring here from both ends.
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        Window.Click("Send to truck");
        Assert.True(Distance(Avatar("Alice"), TruckSafetySpawnPoint.instance.transform.position) < 4f);
        Window.Click("Go to player");
        Assert.True(Distance(local, Avatar("Alice").transform.position) < 3f);
        // Moving the host 20 units along x makes Bring here observable, because Alice must then
        // end up within 3 units of the new spot.
        local.transform.position += new Vector3(20, 0, 0);
        Window.Click("Bring here");
        Assert.True(Distance(Avatar("Alice"), local.transform.position) < 3f);

        // After Copy outfit, the host's equipped colour array equals Alice's.
        Window.Click("Copy outfit");
        Assert.Equal(Field<int[]>(Avatar("Alice").playerCosmetics, "colorsEquipped"), Field<int[]>(local.playerCosmetics, "colorsEquipped"));

        Select(host, "Bob");
        // Transfer host is disabled while Bob, who never reported RoomTools, is selected; the same
        // action then succeeds for Alice.
        Assert.False(Window.Button("Transfer host").enabledSelf);
        Confirm("Kick player", "Confirm kick");
        // A kick removes the player from the Photon room, so GetPlayer returns null for that
        // actor.
        Assert.Null(PhotonNetwork.CurrentRoom.GetPlayer(bob.ActorNumber));

        Select(host, "Alice");
        Confirm("Transfer host", "Confirm host transfer");
        Assert.Equal(alice.ActorNumber, PhotonNetwork.CurrentRoom.MasterClientId);
    }

    [Fact]
    public void BannedPlayersAreKickedWhenTheyComeBackUntilUnbanned()
    {
        // Keeps the first host's data folder, so the second host starts from the same stored ban
        // list.
        string root = null;
        using (Host host = Host.Start())
        {
            root = host.Root;
            GameStandIn.AddRemotePlayer("Alice");
            GameStandIn.AddRemotePlayer("Bob");
            host.Frames(40);
            Window.Go(host, "Players", "Online");
            Select(host, "Alice");
            Confirm("Room ban", "Confirm ban");
            Select(host, "Bob");
            Confirm("Permanent ban", "Confirm ban");
            // Both bans remove the player at once, which leaves only the host in the room.
            Assert.Equal(1, PhotonNetwork.CurrentRoom.PlayerCount);
            // The banned players rejoin, and within five frames neither is found in the room.
            GameStandIn.AddRemotePlayer("Alice");
            GameStandIn.AddRemotePlayer("Bob");
            host.Frames(5);
            Assert.Null(GameStandIn.FindPlayer("Alice"));
            Assert.Null(GameStandIn.FindPlayer("Bob"));
        }

        // Another day, another room: the room ban is gone, the permanent one stays until unbanned.
        using (Host host = Host.Start(root))
        {
            // The same players join in the same order, so with the same accounts.
            GameStandIn.AddRemotePlayer("Alice");
            GameStandIn.AddRemotePlayer("Bob");
            Player carol = GameStandIn.AddRemotePlayer("Carol");
            ReportsRoomTools(carol);
            host.Frames(40);
            Assert.NotNull(GameStandIn.FindPlayer("Alice"));
            // Alice's room ban did not survive into the new host, but Bob's permanent ban did.
            Assert.Null(GameStandIn.FindPlayer("Bob"));

            Window.Go(host, "Players", "Online");
            Select(host, "Carol");
            Window.Click("Make admin");
            Window.Go(host, "Players", "Bans & Access");
            // Typing "car" into the Bans & Access search hides Bob's entry.
            UiScreen.Set(Window.Page.Q<TextField>(), "car");
            Assert.False(Shows("Bob"));
            // Revoking Carol's admin rights sends her a message whose element 2 is the admin list,
            // now empty.
            Window.Click(Window.Button("Revoke admin"));
            Window.Click(Window.Button(Window.Root, "Confirm revocation"));
            Assert.Equal(new int[0], (int[])LastSent(171, carol.ActorNumber)[2]);

            // Searching for "BOB" in upper case still finds Bob, so the search ignores case.
            UiScreen.Set(Window.Page.Q<TextField>(), "BOB");
            Assert.True(Shows("Bob"));
            Window.Click("Unban");
            Window.Click(Window.Button(Window.Root, "Confirm unban"));
            // After the unban, a rejoining Bob stays in the room.
            GameStandIn.AddRemotePlayer("Bob");
            host.Frames(5);
            Assert.NotNull(GameStandIn.FindPlayer("Bob"));
        }
    }

    [Fact]
    public void TheHostExecutesAnAdminsRequestsAndRefusesAGuestWithoutRights()
    {
        using Host host = StartLevel(out Player alice, out Player bob);
        host.Frames(40);
        Window.Go(host, "Players", "Online");
        Select(host, "Alice");
        Window.Click("Make admin");
        // Making Alice admin sends her a message whose element 2 is the admin actor list, here
        // only her own actor number.
        Assert.Equal(new[] { alice.ActorNumber }, (int[])LastSent(171, alice.ActorNumber)[2]);

        // A kind-2 request carries a request id (7), the target actor and a RoomAdmins.Action. Bob
        // is not an admin, so the host answers with kind 3, the same id and false, and Alice stays
        // alive.
        PhotonStandIn.ReceiveEvent(bob, 171, new object[] { Admin, (byte)2, 7, alice.ActorNumber, (int)RoomAdmins.Action.Kill });
        Assert.Equal(new object[] { Admin, (byte)3, 7, false }, LastSent(171, bob.ActorNumber));
        Assert.False(Dead("Alice"));

        // Alice's request with id 8 comes from an admin, so it is answered true and Bob dies.
        PhotonStandIn.ReceiveEvent(alice, 171, new object[] { Admin, (byte)2, 8, bob.ActorNumber, (int)RoomAdmins.Action.Kill });
        Assert.Equal(new object[] { Admin, (byte)3, 8, true }, LastSent(171, alice.ActorNumber));
        Assert.True(Dead("Bob"));
        // Kind 5 changes a shared setting, given as section, key and value. The host writes it to
        // its config and lists the change as activity in the Room overview.
        PhotonStandIn.ReceiveEvent(alice, 171, new object[] { Admin, (byte)5, "Revival", "HealthPercent", 80 });
        host.Frames(40);
        // Binding a key that already exists returns the stored entry, so 50 is only a fallback and
        // the test reads the 80 that the request wrote.
        Assert.Equal(80, host.Plugin.Config.Bind("Revival", "HealthPercent", 50).Value);
        Window.Go(host, "Room", "Overview");
        Assert.Contains(Window.Page.Query<Label>().ToList(), label => label.text.EndsWith("Admin changed a shared setting"));

        GameStandIn.GoToShop();
        // Kind 11 with request id 9 is sent while the game is in the shop. The reply arrives
        // before the named level has loaded, which is why the test waits for the level.
        PhotonStandIn.ReceiveEvent(alice, 171, new object[] { Admin, (byte)11, 9, "shopSwitch", "Level - Shop Outlet" });
        Assert.Equal(new object[] { Admin, (byte)3, 9, true }, LastSent(171, alice.ActorNumber));
        GameStandIn.WaitForLevel();
        Assert.Equal("Level - Shop Outlet", RunManager.instance.levelCurrent.name);
    }

    [Fact]
    public void TheHostSendsAnAdminTheBanListAndLiftsABanOnTheirRequest()
    {
        using Host host = Host.Start();
        Player alice = GameStandIn.AddRemotePlayer("Alice");
        GameStandIn.AddRemotePlayer("Bob");
        ReportsRoomTools(alice);
        host.Frames(40);
        Window.Go(host, "Players", "Online");
        Select(host, "Bob");
        Confirm("Room ban", "Confirm ban");
        Select(host, "Alice");
        Window.Click("Make admin");

        // Kind 12 asks for the ban list. The kind-13 reply carries one id per ban in element 2,
        // the names in element 3 and a flag per ban in element 4, which is false for Bob's room
        // ban.
        PhotonStandIn.ReceiveEvent(alice, 171, new object[] { Admin, (byte)12 });
        object[] bans = LastSent(171, alice.ActorNumber);
        // Only the kind, the names and the flags are compared; the ban id is passed straight back
        // in the unban request.
        Assert.Equal(new object[] { (byte)13, new[] { "Bob" }, new[] { false } }, new[] { bans[1], bans[3], bans[4] });
        // Kind 14 lifts a ban and carries a request id, the ban's id and its flag, here false to
        // match Bob's room ban.
        PhotonStandIn.ReceiveEvent(alice, 171, new object[] { Admin, (byte)14, 5, ((string[])bans[2])[0], false });
        Assert.Equal(new object[] { Admin, (byte)3, 5, true }, LastSent(171, alice.ActorNumber));
        GameStandIn.AddRemotePlayer("Bob");
        host.Frames(5);
        Assert.NotNull(GameStandIn.FindPlayer("Bob"));
    }

    [Fact]
    public void AGuestMadeAdminSendsRequestsToTheHostAndIsToldTheAnswer()
    {
        using Host host = Host.Start(hostRoom: false);
        Room room = GameStandIn.JoinRoom("Their room");
        Player master = room.GetPlayer(room.MasterClientId);
        Player bob = GameStandIn.AddRemotePlayer("Bob");
        host.Frames(40);
        Window.Go(host, "Players", "Online");
        Select(host, "Bob");
        // As an ordinary guest, this client has Kick player disabled.
        Assert.False(Window.Button("Kick player").enabledSelf);

        // The room's master sends an admin list that contains the local actor, and the page then
        // shows this client as Administrator.
        PhotonStandIn.ReceiveEvent(master, 171, new object[] { Admin, (byte)1, new[] { PhotonNetwork.LocalPlayer.ActorNumber } });
        host.Frames(40);
        Assert.True(Shows("Administrator"));
        Confirm("Kick player", "Confirm kick");
        // The kick is not carried out locally but sent to the master as a kind-2 request. The
        // request id is generated, so the expected payload copies it from the message itself.
        object[] request = LastSent(171, master.ActorNumber);
        Assert.Equal(new object[] { Admin, (byte)2, request[2], bob.ActorNumber, (int)RoomAdmins.Action.Kick }, request);
        PhotonStandIn.ReceiveEvent(master, 171, new object[] { Admin, (byte)3, request[2], true });
        Assert.True(Shows("The host accepted the request."));

        // No reply is injected for the Kill request, and after 360 frames the page says the host
        // could not confirm it.
        Confirm("Kill", "Confirm kill");
        host.Frames(360);
        Assert.True(Shows("The host could not confirm the request."));
    }

    [Fact]
    public void TheLastHostsAdminsKeepTheirRightsWhenThisClientBecomesHost()
    {
        using Host host = Host.Start(hostRoom: false);
        Room room = GameStandIn.JoinRoom("Their room");
        Player master = room.GetPlayer(room.MasterClientId);
        Player bob = GameStandIn.AddRemotePlayer("Bob");
        // The remote master names Bob as an admin.
        PhotonStandIn.ReceiveEvent(master, 171, new object[] { Admin, (byte)1, new[] { bob.ActorNumber } });
        host.Frames(40);
        // After this client becomes master, Bob's kind-5 request is honoured, so the admin list
        // received while a guest is kept.
        room.SetMasterClient(PhotonNetwork.LocalPlayer);
        host.Frames(40);
        PhotonStandIn.ReceiveEvent(bob, 171, new object[] { Admin, (byte)5, "Revival", "HealthPercent", 80 });
        Assert.Equal(80, host.Plugin.Config.Bind("Revival", "HealthPercent", 50).Value);
    }

    [Fact]
    public void AnAdminGuestListsTheHostsBansAndAsksToLiftOne()
    {
        using Host host = Host.Start(hostRoom: false);
        Room room = GameStandIn.JoinRoom("Their room", Host.RemoteHost);
        Player master = room.GetPlayer(room.MasterClientId);
        // host.Event takes the same message as text: sender, event code, protocol string, then the
        // payload, with 1b where other tests pass (byte)1.
        host.Event($"{Host.RemoteHost} 171 {Admin} 1b [{PhotonNetwork.LocalPlayer.ActorNumber}]");
        host.Frames(40);
        // Opening Bans & Access as an admin guest sends the master a bare kind-12 request.
        Window.Go(host, "Players", "Bans & Access");
        host.Frames(60);
        Assert.Equal(new object[] { Admin, (byte)12 }, LastSent(171, master.ActorNumber));

        // The reply lists two bans, the first flagged false and the second true; the page shows
        // them as a room ban and a permanent ban, each followed by its id.
        host.Event($"{Host.RemoteHost} 171 {Admin} 13b [\"76561190000000098\",\"76561190000000099\"] [\"Eve\",\"Zed\"] [false,true]");
        host.Frames(60);
        Assert.True(Shows("Room ban · 76561190000000098"));
        Assert.True(Shows("Permanent ban · 76561190000000099"));
        // Filtering on "zed" leaves a single ban. The unban request carries that ban's id and its
        // true flag.
        UiScreen.Set(Window.Page.Q<TextField>(), "zed");
        Confirm("Unban", "Confirm unban");
        object[] request = LastSent(171, master.ActorNumber);
        Assert.Equal(new object[] { Admin, (byte)14, request[2], "76561190000000099", true }, request);
    }

    [Fact]
    public void AnAdminGuestsTeamAndHealButtonsSendTheirRequestsToTheHost()
    {
        using Host host = StartLevel(out _, out Player bob);
        // Bob becomes master and makes the local client an admin, so every button below sends Bob
        // a request instead of acting locally.
        PhotonNetwork.CurrentRoom.SetMasterClient(bob);
        PhotonStandIn.ReceiveEvent(bob, 171, new object[] { Admin, (byte)1, new[] { PhotonNetwork.LocalPlayer.ActorNumber } });
        // The injury and the death give Heal and the team buttons something to act on.
        Avatar("Alice").playerHealth.Hurt(60, false);
        Avatar("Bob").PlayerDeath(-1);
        host.Frames(40);
        Window.Go(host, "Players", "Online");
        Select(host, "Alice");
        // Each click must produce a request with the matching action at element 4. Each request is
        // answered as accepted before the next button is clicked.
        foreach (var (button, action) in new[] { ("Heal", RoomAdmins.Action.Heal), ("Heal team", RoomAdmins.Action.TeamHeal), ("Revive team", RoomAdmins.Action.TeamRevive) })
        {
            Window.Click(button);
            object[] request = LastSent(171, bob.ActorNumber);
            Assert.Equal((int)action, request[4]);
            PhotonStandIn.ReceiveEvent(bob, 171, new object[] { Admin, (byte)3, request[2], true });
        }
        Confirm("Send team to truck", "Confirm team return");
        Assert.Equal((int)RoomAdmins.Action.TeamToTruck, LastSent(171, bob.ActorNumber)[4]);
    }

    [Fact]
    public void TheHostGivesAGuestAbilitiesAndTheGuestReportsItsOwn()
    {
        using (Host host = Host.Start())
        {
            Player alice = GameStandIn.AddRemotePlayer("Alice");
            host.Frames(40);
            Window.Go(host, "Players", "Online");
            Select(host, "Alice");
            // Before Alice reports RoomTools, her ability switches are disabled.
            Assert.False(Window.Switch("Unlimited stamina").enabledSelf);
            ReportsRoomTools(alice);
            host.Frames(40);
            UiScreen.Set(Window.Switch("Unlimited stamina"), "on");
            // Turning on unlimited stamina sends Alice an abilities message: byte 2 followed by
            // two zero bytes.
            Assert.Equal(new object[] { Abilities, (byte)2, (byte)0, (byte)0 }, LastSent(177, alice.ActorNumber));
        }

        using (Host host = Host.Start(hostRoom: false))
        {
            Room room = GameStandIn.JoinRoom("Their room");
            Player master = room.GetPlayer(room.MasterClientId);
            // As a guest, turning on the local Invincible setting makes the client report its
            // abilities to the master as three bools, with the second one now true.
            host.Plugin.Config.Bind("PlayerAbilities", "Invincible", false).Value = true;
            host.Frames(120);
            Assert.Equal(new object[] { Abilities, false, true, false }, LastSent(177, master.ActorNumber));

            // When the master grants abilities with the same byte layout, the personal page shows
            // unlimited stamina as on and locks its switch.
            PhotonStandIn.ReceiveEvent(master, 177, new object[] { Abilities, (byte)2, (byte)0, (byte)0 });
            Window.Go(host, "Personal", "Personal abilities");
            host.Frames(40);
            Assert.True(Window.Switch("Unlimited stamina").value);
            Assert.False(Window.Switch("Unlimited stamina").enabledSelf);
        }
    }

    [Fact]
    public void AMutedPlayerStaysSilentAndTheSliderSetsTheirVolume()
    {
        using Host host = Host.Start();
        GameStandIn.AddRemotePlayer("Alice");
        GameStandIn.GoToLevel("Museum");
        Window.Go(host, "Players", "Online");
        Select(host, "Alice");
        PlayerVoiceChat voice = Field<PlayerVoiceChat>(Avatar("Alice"), "voiceChat");
        // A slider value of 150 gives a voice volume of 0.75, compared to three decimal places.
        Slide("Local voice volume", 150);
        Assert.Equal(0.75f, voice.volume, 3);

        // Muting holds the volume at 0. Unmuting restores the slider's 0.75 rather than a default.
        Window.Click("Mute locally");
        host.Frames(30);
        Assert.Equal(0f, voice.volume);
        Window.Click("Unmute locally");
        host.Frames(30);
        Assert.Equal(0.75f, voice.volume, 3);
    }
}
