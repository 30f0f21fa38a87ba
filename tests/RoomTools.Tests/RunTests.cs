/*
 * Drives the plugin's Run page through its window and then checks the game's own state: the
 * current level's narrative name, per-player upgrade dictionaries keyed by user id, extraction
 * point states read by reflection, battery levels, run currency and the meta save file. Each test
 * starts a Host in a using block so it is disposed when the test ends. Most tests move the run to
 * a level or the shop before opening a page. The private helpers at the end wrap the repeated
 * moves: opening a point, delivering valuables, confirming and waiting for the load, and finding
 * the shown sliders and dropdowns in page order.
 */
using System.Linq;
using Photon.Pun;
using RoomTools.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace RoomTools.Tests;

/// <summary>The Run page's jobs (levels and shop, upgrades, revival rules, item power), run from the plugin's start.</summary>
public class RunTests
{
    [Fact]
    public void LevelTabMovesTheRunOnlyAfterEachConfirmationAndRefusesWhereTheRunCannotGo()
    {
        using Host host = Host.Start();
        GameStandIn.GoToLevel("Warehouse");
        Window.Go(host, "Run", "Levels & Shop");
        // The page's first dropdown is the map choice.
        Window.Set(Window.Page.Q<DropdownField>(), "Museum");
        Window.Click("Switch map");
        // The level is still Warehouse here, so Switch map alone only opens a confirmation and
        // does not move the run.
        Assert.Equal("Warehouse", Level());
        Confirm("Confirm map switch");
        Assert.Equal("Museum", Level());

        // Window.Go is called again before each action, so each button is clicked on a freshly
        // opened Levels & Shop page.
        Window.Go(host, "Run", "Levels & Shop");
        Window.Click("Restart level");
        Confirm("Confirm restart");
        // A restart keeps the same level, so the name stays Museum.
        Assert.Equal("Museum", Level());
        Window.Go(host, "Run", "Levels & Shop");
        Window.Click("Go to shop");
        Confirm("Confirm return to shop");
        // Going to the shop from a level leaves levelsCompleted at 0. The skip at the end of this
        // test gives 1.
        Assert.Equal(("Shop", 0), (Level(), RunManager.instance.levelsCompleted));

        // In the shop the level's own moves are refused: their buttons are off and a click opens no confirmation.
        Window.Go(host, "Run", "Levels & Shop");
        Assert.False(Window.Button("Skip level").enabledInHierarchy);
        // No Confirm follows this click, because the disabled button must leave the level as Shop.
        Window.Click("Skip level");
        Assert.Equal("Shop", Level());
        // Return to lobby stays usable while in the shop.
        Window.Click("Return to lobby");
        Confirm("Confirm return to lobby");
        Assert.Equal("Lobby", Level());

        // GameStandIn moves the run straight to Harbor, so the skip starts from a level with
        // levelsCompleted still 0.
        GameStandIn.GoToLevel("Harbor");
        Window.Go(host, "Run", "Levels & Shop");
        Window.Click("Skip level");
        Confirm("Confirm skip");
        // The skip moves the run to the shop and counts the level, taking levelsCompleted from 0
        // to 1.
        Assert.Equal(("Shop", 1), (Level(), RunManager.instance.levelsCompleted));
    }

    [Fact]
    public void HostOnlyDepartureRefusesAGuestsTruckCommandUntilItIsSwitchedOff()
    {
        using Host host = StartWithGuest("Truck", out Photon.Realtime.Player guest);
        Window.Go(host, "Run", "Levels & Shop");
        // With the switch on, a guest's chat on the truck screen must not start the truck.
        Window.Set(Window.Switch("Host-only departure"), "on");
        TruckScreenText screen = TruckScreenText.instance;
        // The RPC arrives at the truck screen's view as if sent from the guest's client. The
        // second half of the test shows that this text starts departure.
        PhotonStandIn.ReceiveRpc(guest, screen.photonView.ViewID, "ChatMessageSendRPC", "Let's go");
        // 240 frames give any departure time to begin before the level is checked.
        host.Frames(240);
        Assert.Equal("Truck", Level());
        // The refusal is written as the screen's last line.
        Assert.Contains("Only the host or an administrator can start the truck.", screen.lines.Last());

        Window.Set(Window.Switch("Host-only departure"), "off");
        PhotonStandIn.ReceiveRpc(guest, screen.photonView.ViewID, "ChatMessageSendRPC", "Let's go");
        // With the switch off, the same message moves the run from Truck to Warehouse once the
        // load finishes.
        GameStandIn.WaitForLevel();
        Assert.Equal("Warehouse", Level());
    }

    [Fact]
    public void TeamUpgradeLevelsAndCapsReachEveryPlayerAndTheJoinerAndTemporaryAdjustmentsComeAndGo()
    {
        using Host host = StartWithGuest("Warehouse", out Photon.Realtime.Player guest);
        Window.Go(host, "Run", "Team Upgrades");
        // Apply to team starts disabled, before any slider has moved.
        Assert.False(Window.Button("Apply to team").enabledInHierarchy);
        SliderInt[] sliders = Sliders();
        // Indexes follow the page order of shown sliders. Slider 0 sets health to 3 and slider 3
        // sets stamina to 2. Slider 2 is set to 5 but not asserted.
        Window.Set(sliders[0], "3");
        Window.Set(sliders[3], "2");
        Window.Set(sliders[2], "5");
        Window.Click("Apply to team");
        // The host's key in the upgrade dictionaries is its Steam id as a string, while the
        // guest's key is their Photon UserId.
        string hostId = GameStandIn.LocalSteamId.ToString();
        Assert.Equal((3, 3), (StatsManager.instance.playerUpgradeHealth[hostId], StatsManager.instance.playerUpgradeHealth[guest.UserId]));
        Assert.Equal((2, 2), (StatsManager.instance.playerUpgradeStamina[hostId], StatsManager.instance.playerUpgradeStamina[guest.UserId]));
        // Health level 3 shows as a maximum of 160, which is 100 plus 60. That is consistent with
        // the /120 shown for one level in the shared-upgrade test.
        Assert.Contains("health 100/160", PlayerLine("Guest"));

        // A player who joins mid-level (once late joining opens the room) gets the team's levels.
        GameStandIn.Wait(() => PhotonNetwork.CurrentRoom.IsOpen);
        Photon.Realtime.Player late = GameStandIn.AddRemotePlayer("Late");
        // The wait ends once the late joiner has a line in the state text. The 60 frames after it
        // let the team levels reach them.
        GameStandIn.Wait(() => PlayerLine("Late") != null);
        host.Frames(60);
        Assert.Equal(3, StatsManager.instance.playerUpgradeHealth[late.UserId]);

        Window.Go(host, "Run", "Team Upgrades");
        // The Temporary view uses its first shown dropdown for the player and its last shown
        // slider for the level.
        Window.Click("Temporary");
        Window.Set(Dropdowns()[0], "Guest");
        Window.Set(Sliders().Last(), "7");
        Window.Click("Apply");
        // Only Guest moves to 7, and the host keeps the team's 3.
        Assert.Equal((7, 3), (StatsManager.instance.playerUpgradeHealth[guest.UserId], StatsManager.instance.playerUpgradeHealth[hostId]));
        // Clear returns the chosen player to the team level of 3, not to 0.
        Window.Click("Clear");
        Assert.Equal(3, StatsManager.instance.playerUpgradeHealth[guest.UserId]);
        // After reapplying 7, Clear all also brings Guest back to 3.
        Window.Click("Apply");
        Window.Click("Clear all");
        Assert.Equal(3, StatsManager.instance.playerUpgradeHealth[guest.UserId]);

        // The host's own temporary level is not the team's: a later joiner still gets 3.
        Window.Set(Dropdowns()[0], "Host");
        Window.Set(Sliders().Last(), "7");
        Window.Click("Apply");
        Photon.Realtime.Player later = GameStandIn.AddRemotePlayer("Later");
        GameStandIn.Wait(() => PlayerLine("Later") != null);
        host.Frames(60);
        // The later joiner gets the team's 3 while the host keeps its temporary 7.
        Assert.Equal((3, 7), (StatsManager.instance.playerUpgradeHealth[later.UserId], StatsManager.instance.playerUpgradeHealth[hostId]));
    }

    [Fact]
    public void SharedUpgradesGiveAGuestsUpgradeItemToEveryPlayerAndAStatsResetStartsTheTeamOver()
    {
        using Host host = StartWithGuest("Warehouse", out Photon.Realtime.Player guest);
        string hostId = GameStandIn.LocalSteamId.ToString();
        Window.Go(host, "Run", "Team Upgrades");
        // Sharing is on before the test sets anything.
        Assert.True(Window.Switch("Share upgrades with the team").value);
        UseHealthUpgrade(host, guest);
        // One item used by the guest raises both players from 0 to 1.
        Assert.Equal((1, 1), (StatsManager.instance.playerUpgradeHealth[guest.UserId], StatsManager.instance.playerUpgradeHealth[hostId]));
        // One health level makes the host's maximum 120.
        Assert.Contains("/120", PlayerLine("Host"));

        // A run that ends resets the stats and the team's level with them: the next upgrade starts from 0 again, not from 1.
        RunManager.instance.ResetProgress();
        // A new level after the reset gives the second item a fresh map.
        GameStandIn.GoToLevel("Museum");
        UseHealthUpgrade(host, guest);
        // The result is 1 rather than 2, which shows that the team level was reset along with the
        // stats.
        Assert.Equal((1, 1), (StatsManager.instance.playerUpgradeHealth[guest.UserId], StatsManager.instance.playerUpgradeHealth[hostId]));
    }

    /// <summary>A guest switches on a health upgrade item (their client's RPC reaches the host).</summary>
    private static void UseHealthUpgrade(Host host, Photon.Realtime.Player guest)
    {
        // The item is a room object placed at a fixed spot six units along z.
        GameObject item = PhotonNetwork.InstantiateRoomObject("Items/Item Upgrade Player Health", new Vector3(0f, 0.5f, 6f), Quaternion.identity);
        // Single finds the guest's avatar by owner actor number and throws unless exactly one
        // matches.
        PlayerAvatar buyer = SemiFunc.PlayerGetList().Single(avatar => avatar.photonView.OwnerActorNr == guest.ActorNumber);
        // The toggle RPC carries true and the buyer's view id, so the host treats the guest as the
        // user.
        PhotonStandIn.ReceiveRpc(guest, item.GetComponent<PhotonView>().ViewID, "ToggleItemRPC", true, buyer.photonView.ViewID);
        host.Frames(5);
        // Assert.False on a Unity object passes once it is destroyed, because Unity's bool
        // conversion is false for destroyed objects. Used upgrade items are therefore gone.
        Assert.False(item);
    }

    [Fact]
    public void RevivalRulesHealACrouchingPlayerAndReviveTheDeadInTheTruckAfterTheCountdown()
    {
        using Host host = Host.Start();
        GameStandIn.GoToLevel("Warehouse");
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        Window.Go(host, "Run", "Revival rules");
        SliderInt[] sliders = Sliders();
        // The first slider is disabled until crouch healing is switched on.
        Assert.False(sliders[0].enabledInHierarchy);
        Window.Set(Window.Switch("Enable crouch healing"), "on");
        Window.Set(Window.Switch("Enable automatic revival"), "on");
        host.Frames(31);
        Window.Set(sliders[2], "10");
        Window.Set(sliders[0], "2");
        // Inside the truck sets where revival places the player, which the distance check at the
        // end confirms.
        Window.Click("Inside the truck");
        // Slider 1 at 40 matches the 40/100 health the revived player has.
        Window.Set(sliders[1], "40");
        // Escape is pressed before the game input that follows.
        host.Key("Escape");

        local.playerHealth.Hurt(50, false);
        host.Hold("LeftControl");
        StandInPlayer.Seconds(2.1f);
        host.Release("LeftControl");
        // Hurt(50) leaves 50/100. After 2.1 seconds holding LeftControl, with slider 0 at 2, the
        // line reads 70/100.
        Assert.Contains("health 70/100", PlayerLine("Host"));

        local.PlayerDeath(-1);
        StandInPlayer.Seconds(1f);
        // One second after death the player is still dead. After 3.5 seconds in total they are
        // alive with 40 health and within 5 units of the truck.
        Assert.Contains("dead", PlayerLine("Host"));
        StandInPlayer.Seconds(2.5f);
        Assert.Contains("health 40/100, alive", PlayerLine("Host"));
        Assert.True(Vector3.Distance(local.transform.position, LevelGenerator.Instance.Truck.transform.position) < 5f);
    }

    [Fact]
    public void UnlimitedBatteryKeepsToolsWeaponsAndDronesFullAndTheChargingStationChargesFreeAndHeals()
    {
        using Host host = Host.Start();
        GameStandIn.GoToLevel("Warehouse");
        Window.Go(host, "Run", "Power & Recovery");
        // All five power switches are turned on.
        foreach (string power in new[] { "Tools", "Weapons", "Drones", "Unlimited charge", "Heal players" })
            Window.Set(Window.Switch(power), "on");
        // With slider 0 at 20 and Heal players on, 50 damage taken in the charge area becomes
        // 90/100 after 2.1 seconds.
        Window.Set(Sliders()[0], "20");
        // Battery looks up the first spawned item with that asset name and returns its
        // ItemBattery.
        ItemBattery tracker = Battery("Item Tracker"), drone = Battery("Item Drone Battery");
        tracker.BatteryToggle(true);
        drone.BatteryToggle(true);
        ItemToggle revolver = Battery("Item Gun Revolver").GetComponent<ItemToggle>(), duck = Battery("Item Rubber Duck").GetComponent<ItemToggle>();
        // Each weapon is used eight times. Each use toggles on and then off with a frame between,
        // so every use registers.
        for (int use = 0; use < 8; use++)
            foreach (ItemToggle weapon in new[] { revolver, duck })
            {
                weapon.ToggleItem(true);
                host.Frames(1);
                weapon.ToggleItem(false);
                host.Frames(1);
            }
        StandInPlayer.Seconds(2f);
        // All eight shots and quacks happen, and every battery, including those of the used
        // weapons, is still 100.
        Assert.Equal(8, revolver.GetComponent<ItemGunRevolver>().shotsFired);
        Assert.Equal(8, duck.GetComponent<ItemRubberDuck>().quacks);
        Assert.All(new[] { tracker, drone, revolver.GetComponent<ItemBattery>(), duck.GetComponent<ItemBattery>() }, battery => Assert.Equal(100f, battery.batteryLife));

        ChargingStation station = ChargingStation.instance;
        Transform area = station.transform.Find("Charge Area");
        // Tools is turned off so the tracker's battery can sit at 10 until the station refills it,
        // instead of being kept full.
        Window.Set(Window.Switch("Tools"), "off");
        tracker.batteryLife = 10f;
        tracker.GetComponent<PhysGrabObject>().Teleport(area.position, Quaternion.identity);
        // The player stands half a unit below the charge area's centre so the station also heals
        // them.
        PlayerController.instance.Teleport(area.position + Vector3.down * 0.5f, Quaternion.identity);
        SemiFunc.PlayerAvatarLocal().playerHealth.Hurt(50, false);
        StandInPlayer.Seconds(2.1f);
        Assert.Contains("health 90/100", PlayerLine("Host"));
        StandInPlayer.Seconds(3f);
        // After 5.1 seconds in total the tracker is back at 100 and the station's Charge is still
        // 1. With Unlimited charge on, charging cost the station nothing.
        Assert.Equal(100f, tracker.batteryLife);
        Assert.Equal(1f, station.Charge);
    }

    [Fact]
    public void ExtractionListOpensForceCompletesCancelsAndTeleportsToItsPoints()
    {
        using Host host = Host.Start();
        ExtractionPoint opened = OpenFirstPoint(host, false);
        // Sorting by the plugin's extraction number gives the window's list order, so the point
        // opened first must be points[0].
        ExtractionPoint[] points = Object.FindObjectsOfType<ExtractionPoint>().OrderBy(point => RoomTools.Game.RoundControls.ExtractionNumber(point)).ToArray();
        Assert.Equal(points[0], opened);
        // The other point is locked while one is open: its Open button is off.
        Assert.False(Window.Page.Query<Button>().ToList().Last(button => button.text == "Open point").enabledInHierarchy);
        Window.Click("Force complete");
        // The confirmation button is searched from the window root, not the page.
        Window.Click(Window.Button(Window.Root, "Confirm completion"));
        host.Frames(2);
        // State returns the name of the point's private state value.
        Assert.Equal("Complete", State(points[0]));

        host.Frames(31);
        Window.Click("Open point");
        // The last Teleport button in the page belongs to the second point in list order.
        Window.Click(Window.Page.Query<Button>().ToList().Last(button => button.text == "Teleport"));
        host.Frames(5);
        Assert.True(Vector3.Distance(SemiFunc.PlayerAvatarLocal().transform.position, points[1].transform.position) < 10f);
        // Deliver fills the second point's goal, and the wait holds until it reports Success.
        Deliver(points[1]);
        GameStandIn.Wait(() => State(points[1]) == "Success");
        host.Frames(31);
        // Cancel extraction puts the point in Cancel, and it later returns to Active.
        Window.Click("Cancel extraction");
        host.Frames(2);
        Assert.Equal("Cancel", State(points[1]));
        GameStandIn.Wait(() => State(points[1]) == "Active");
    }

    [Fact]
    public void ManualConfirmationHoldsTheDeliveryUntilTheButtonIsGrabbedAndASecondGrabCancelsIt()
    {
        using Host host = Host.Start();
        ExtractionPoint point = OpenFirstPoint(host, true);
        host.Key("Escape");
        Deliver(point);
        // Three seconds after delivery the point is still Active, because the delivery waits for
        // the button.
        StandInPlayer.Seconds(3f);
        Assert.Equal("Active", State(point));

        PhysGrabObject button = RoomTools.Game.ManualExtraction.LocalButton;
        Vector3 target = button.transform.position + Vector3.up * 0.2f;
        // This is the horizontal direction from the point's centre to the button. The player is
        // placed two units past the button along it, near floor height.
        Vector3 away = Vector3.ProjectOnPlane(target - point.transform.position, Vector3.up).normalized;
        PlayerController.instance.Teleport(new Vector3(target.x, 0.05f, target.z) + away * 2f, Quaternion.identity);
        host.Frames(3);
        // The aim runs from the camera to a spot 0.2 above the button.
        Vector3 aim = target - SemiFunc.PlayerAvatarLocal().localCamera.transform.position;
        // The mouse position is set from the aim's yaw and pitch in degrees, each times 10. For
        // example, an aim straight along +z with no height gives 0 and 0.
        StandInInput.MousePosition = new Vector3(Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg * 10f,
            Mathf.Atan2(aim.y, new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg * 10f, 0f);
        host.Frames(2);
        // The first grab confirms the delivery and the point reaches Success.
        Grab(host);
        GameStandIn.Wait(() => State(point) == "Success");
        Assert.Equal("Success", State(point));
        // After 30 frames a second grab cancels.
        host.Frames(30);
        Grab(host);
        GameStandIn.Wait(() => State(point) == "Cancel");
        Assert.Equal("Cancel", State(point));
    }

    [Fact]
    public void ShopDrawsSpendATokenOfTheChosenTypeOrTeamFundsAtTheMachineAndTheHostApprovesAGuestsFreeDraw()
    {
        // A fresh temporary folder holds GameData with its own meta save, so draws are read from a
        // file this test wrote.
        string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "roomtools-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "GameData"));
        System.IO.File.WriteAllText(System.IO.Path.Combine(root, "GameData", MetaManager.FileName), "unlocks=0,1\ntokens=2,0\n");
        using Host host = Host.Start(root);
        Photon.Realtime.Player guest = GameStandIn.AddRemotePlayer("Guest");
        GameStandIn.GoToShop();
        Window.Go(host, "Run", "Levels & Shop");
        Window.Click("Shop");
        TextField balance = Window.Page.Q<TextField>();
        // "5x" is not a number, so Apply stays disabled. "5" is then applied as run currency.
        Window.Set(balance, "5x");
        Assert.False(Window.Button("Apply").enabledInHierarchy);
        Window.Set(balance, "5");
        Window.Click("Apply");
        Assert.Equal(5, SemiFunc.StatGetRunCurrency());

        // With slider 0 at 2 and the second dropdown on Rare, the draw leaves the save reading
        // unlocks 0,1,5 and tokens=0.
        Window.Set(Sliders()[0], "2");
        Window.Set(Dropdowns()[1], "Rare");
        DrawAtTheMachine(host);
        Assert.Equal(new[] { "unlocks=0,1,5", "tokens=0" }, System.IO.File.ReadAllLines(MetaManager.SavePath).Take(2));

        Window.Go(host, "Run", "Levels & Shop");
        Window.Click("Shop");
        // Team balance pays from run currency, taking it from 5 to 4. The first save line then
        // splits into five comma parts.
        Window.Set(Dropdowns()[0], "Team balance");
        DrawAtTheMachine(host);
        Assert.Equal(4, SemiFunc.StatGetRunCurrency());
        Assert.Equal(5, System.IO.File.ReadAllLines(MetaManager.SavePath)[0].Split(',').Length);

        // A guest by the machine asks for a free draw (event 175): refused while free draws are off, approved once on.
        CosmeticShopMachine machine = CosmeticShopMachine.instance;
        int view = machine.GetComponent<PhotonView>().ViewID;
        // The guest's avatar is placed just below the machine's trigger so the request comes from
        // beside the machine.
        SemiFunc.PlayerGetList().Single(avatar => avatar.photonView.OwnerActorNr == guest.ActorNumber)
            .Teleport(machine.transform.Find("Info Text Trigger").position + Vector3.down, Quaternion.identity);
        // The outbox is cleared so only replies to these requests are checked.
        PhotonStandIn.ClearOutbox();
        PhotonStandIn.ReceiveEvent(guest, 175, new object[] { "alnoren.roomtools.shopDraw.2", (byte)2, view, 41 });
        // There must be no reply to the guest whose second element is 3.
        Assert.DoesNotContain(PhotonStandIn.Outbox, message => message.Code == 175 && message.TargetActors.Contains(guest.ActorNumber) && ((object[])message.Content)[1] is (byte)3);
        Window.Go(host, "Run", "Levels & Shop");
        Window.Click("Shop");
        Window.Set(Window.Switch("Unlimited free draws"), "on");
        host.Frames(40);
        PhotonStandIn.ReceiveEvent(guest, 175, new object[] { "alnoren.roomtools.shopDraw.2", (byte)2, view, 42 });
        // The approval goes to the guest alone and echoes the view id and request number 42,
        // followed by 2.
        Assert.Contains(PhotonStandIn.Outbox, message => message.Code == 175 && message.TargetActors.SequenceEqual(new[] { guest.ActorNumber })
            && ((object[])message.Content).Skip(1).SequenceEqual(new object[] { (byte)3, view, 42, 2 }));
    }

    [Fact]
    public void StockMultiplierAndReloadFillTheNextShopWithMoreStockOnExtraFloorSlots()
    {
        using Host host = Host.Start();
        GameStandIn.GoToShop();
        // The item count in the current shop is compared with the count after the reload.
        int stock = Object.FindObjectsOfType<ItemAttributes>().Length;
        Window.Go(host, "Run", "Levels & Shop");
        Window.Click("Shop");
        // The second slider is set to 3 before the reload.
        Window.Set(Sliders()[1], "3");
        Window.Click("Reload shop");
        Window.Click(Window.Button(Window.Root, "Confirm reload"));
        GameStandIn.WaitForLevel();
        Assert.Equal("Shop", Level());
        // The reloaded shop has floor slots with the plugin's slot name and holds more items than
        // before.
        Assert.True(Object.FindObjectsOfType<ItemVolume>().Count(slot => slot.name == "RoomTools Shop Floor Slot") > 0);
        Assert.True(Object.FindObjectsOfType<ItemAttributes>().Length > stock);
    }

    [Fact]
    public void UnlimitedBoxExtractionCountsEverySpawnedBoxPastTheRoundsLimit()
    {
        using Host host = Host.Start();
        ExtractionPoint point = OpenFirstPoint(host, false);
        Window.Set(Window.Switch("Unlimited box extraction"), "on");
        // Five boxes as RoomTools spawns them (its spawn marker in the instantiation data).
        CosmeticWorldObject[] boxes = Enumerable.Range(0, 5).Select(_ => PhotonNetwork.InstantiateRoomObject("Valuables/Cosmetic World Object - Common",
            new Vector3(0f, 0.1f, 6f), Quaternion.identity, 0, new object[] { "alnoren.roomtools.spawnedBox" }).GetComponent<CosmeticWorldObject>()).ToArray();
        // 31 frames pass before delivery begins.
        host.Frames(31);
        Deliver(point);
        // The boxes are set in a row 0.75 apart, x from -1.5 to 1.5, 1.6 behind the point's
        // centre.
        for (int i = 0; i < boxes.Length; i++)
            boxes[i].GetComponent<PhysGrabObject>().Teleport(point.transform.position + new Vector3(i * 0.75f - 1.5f, 0.1f, -1.6f), Quaternion.identity);
        GameStandIn.Wait(() => State(point) == "Complete");
        host.Frames(60);
        // All five boxes are counted as extracted.
        Assert.Equal(5, RoundDirector.instance.cosmeticWorldObjectsExtracted.Count);
    }

    /// <summary>The local player walks up to the cosmetic machine and presses grab there.</summary>
    private static void DrawAtTheMachine(Host host)
    {
        host.Key("Escape");
        Transform prompt = CosmeticShopMachine.instance.transform.Find("Info Text Trigger");
        PlayerController.instance.Teleport(new Vector3(prompt.position.x, 0.05f, prompt.position.z), Quaternion.identity);
        // 70 frames pass at the prompt before Mouse0 is pressed.
        host.Frames(70);
        host.Key("Mouse0");
        host.Frames(2);
    }

    /// <summary>The page's choices that show, in the page's order.</summary>
    private static DropdownField[] Dropdowns() => Window.Page.Query<DropdownField>().ToList().Where(Window.Shown).ToArray();

    /// <summary>The local player grabs what they aim at for a moment and lets go.</summary>
    private static void Grab(Host host)
    {
        host.Hold("Mouse0");
        host.Frames(4);
        host.Release("Mouse0");
    }

    /// <summary>In a level, opens the first extraction point from the window's list, with or without the manual delivery button.</summary>
    private static ExtractionPoint OpenFirstPoint(Host host, bool manualConfirmation)
    {
        GameStandIn.GoToLevel("Warehouse");
        Window.Go(host, "Run", "Levels & Shop");
        Window.Click("Extraction points");
        Window.Set(Window.Switch("Confirm delivery manually"), manualConfirmation ? "on" : "off");
        Window.Click("Open point");
        host.Frames(31);
        // Single throws unless exactly one point is Active.
        return Object.FindObjectsOfType<ExtractionPoint>().Single(point => State(point) == "Active");
    }

    /// <summary>Carries valuables into the point's zone until they meet its goal, as the team does.</summary>
    private static void Deliver(ExtractionPoint point)
    {
        // Valuables are taken from most to least valuable and stop once the summed value meets
        // haulGoal. For example, a goal of 5000 with values 3000, 2500 and 1000 moves the first
        // two.
        float haul = 0f;
        int slot = 0;
        foreach (ValuableObject valuable in Object.FindObjectsOfType<ValuableObject>().OrderByDescending(valuable => valuable.dollarValueCurrent))
        {
            if (haul >= point.haulGoal) break;
            haul += valuable.dollarValueCurrent;
            // The spots form a grid two wide and 1.6 apart. Slot 0 sits at (-0.8, -0.8), slot 1 at
            // (0.8, -0.8) and slot 2 at (-0.8, 0.8), and later rows go further along z.
            Vector3 spot = point.transform.position + new Vector3((slot % 2 - 0.5f) * 1.6f, 0.1f, (slot / 2 - 0.5f) * 1.6f);
            valuable.GetComponent<PhysGrabObject>().Teleport(spot, Quaternion.identity);
            slot++;
        }
    }

    /// <summary>The point's state as the game's state shows it.</summary>
    private static string State(ExtractionPoint point) =>
        typeof(ExtractionPoint).GetField("currentState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(point).ToString();

    /// <summary>
    /// The lookup is by item asset name, and First throws if no spawned item matches.
    /// </summary>
    private static ItemBattery Battery(string item) =>
        Object.FindObjectsOfType<ItemAttributes>().First(attributes => attributes.item && attributes.item.name == item).GetComponent<ItemBattery>();

    /// <summary>The page's sliders that show, in the page's order.</summary>
    private static SliderInt[] Sliders() => Window.Page.Query<SliderInt>().ToList().Where(Window.Shown).ToArray();

    /// <summary>The player's line of the game's state: health and life.</summary>
    private static string PlayerLine(string name) =>
        GameStandIn.Describe().Split('\n').FirstOrDefault(line => line.TrimStart().StartsWith(name + ":"));

    /// <summary>Starts the plugin with a guest in the room, then moves the run to a level.</summary>
    private static Host StartWithGuest(string level, out Photon.Realtime.Player guest)
    {
        Host host = Host.Start();
        guest = GameStandIn.AddRemotePlayer("Guest");
        GameStandIn.GoToLevel(level);
        return host;
    }

    /// <summary>
    /// Levels are compared by narrative name, such as Shop or Lobby.
    /// </summary>
    private static string Level() => RunManager.instance.levelCurrent.NarrativeName;

    /// <summary>Confirms the open confirmation, then lets the run finish what it started.</summary>
    private static void Confirm(string caption)
    {
        Window.Click(Window.Button(Window.Root, caption));
        // Each confirmed move waits for the level load before returning.
        GameStandIn.WaitForLevel();
    }
}
