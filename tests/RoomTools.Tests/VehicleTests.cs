/*
 * Drives a level's kart and hand cart through the Vehicles page of the plugin window and checks
 * the effects in the scene: bringing, charging, the vehicle settings, auto-righting and death
 * pits. A second test makes a remote player master client and reads the outgoing Photon messages
 * to see the guest's lift keys go to that player. A third fills the kart's cargo box with the most
 * valuable objects to test the value limit, absorbing held items and the extraction soft-lock
 * check. Each test starts its own Host and advances the game by frames.
 */
using System.Linq;
using Photon.Pun;
using RoomTools.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace RoomTools.Tests;

public class VehicleTests
{
    /// <summary>Forward for a while, then as long back, so the kart ends at rest.</summary>
    private static void Drive(Host host)
    {
        host.Hold("W");
        host.Frames(15);
        host.Release("W");
        host.Hold("S");
        host.Frames(15);
        host.Release("S");
    }

    [Fact]
    public void SceneVehiclesAndVehicleSettingsActOnTheKartAndCart()
    {
        using Host host = Host.Start();
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        ItemVehicle kart = Object.FindObjectsOfType<ItemVehicle>().Single();
        PhysGrabCart cart = Object.FindObjectsOfType<PhysGrabCart>().Single();
        ItemBattery battery = kart.GetComponent<ItemBattery>();
        Window.Go(host, "Vehicles", "Scene Vehicles");
        // Both vehicles of the level are listed with one Bring button each; the text filter then
        // narrows the list to the kart, so Bring and Charge act on it.
        Assert.Equal(2, Window.Page.Query<Button>().ToList().Count(button => button.text == "Bring"));
        Window.Page.Q<TextField>().value = "kart";
        // Before any driving Charge is disabled; it is clicked only after Drive has drained the
        // battery.
        Assert.False(Window.Button("Charge").enabledSelf);
        Window.Click("Bring");
        Assert.True(Vector3.Distance(kart.transform.position, local.transform.position) < 3f);

        host.Key("Escape");
        // Seats the local player in seat 0 so the W and S keys held by Drive act on this kart.
        kart.SeatSetRPC(0, local.photonView.ViewID);
        Drive(host);
        Assert.True(battery.batteryLife < 100f);
        Window.Go(host, "Vehicles", "Scene Vehicles");
        host.Frames(40);
        Window.Click("Charge");
        Assert.Equal(100f, battery.batteryLife);

        Window.Go(host, "Vehicles", "Vehicle Settings");
        Window.Click(Window.Switch("Unlimited vehicle battery"));
        Window.Click(Window.Switch("Auto-right"));
        Window.Click(Window.Switch("Hand carts"));
        Window.Drag(Window.Page.Query<SliderInt>().First(), 50);
        host.Key("Escape");
        Drive(host);
        Assert.Equal(100f, battery.batteryLife);
        // The camera offset is compared to three decimals: 2 before E is pressed and 1.5 after.
        Assert.Equal(2f, CameraPosition.instance.playerOffset.y, 3);
        host.Key("E");
        Assert.Equal(1.5f, CameraPosition.instance.playerOffset.y, 3);

        // Dropped onto its roof, the kart is rolled back onto its wheels, and so it is when tipped.
        kart.transform.SetPositionAndRotation(kart.transform.position + Vector3.up * 1.5f, Quaternion.Euler(0f, 0f, 180f));
        // Two hundred frames for rolling back from upside down and 120 for the 60-degree tilt;
        // each must end within 10 degrees of upright.
        host.Frames(200);
        Assert.True(Vector3.Angle(kart.transform.up, Vector3.up) < 10f);
        kart.transform.rotation = Quaternion.Euler(0f, 0f, 60f);
        host.Frames(120);
        Assert.True(Vector3.Angle(kart.transform.up, Vector3.up) < 10f);

        // A death pit opens under the cart and under the kart: hovering spares hand carts only.
        foreach (Component target in new Component[] { cart, kart })
        {
            // Each pit is a 3 by 2 by 3 trigger box centred on its target, with a HurtCollider
            // marked as a death pit and a DeathPitForce.
            var pit = new GameObject("Pit");
            pit.transform.position = target.transform.position;
            pit.AddComponent<BoxCollider>().isTrigger = true;
            pit.GetComponent<BoxCollider>().size = new Vector3(3f, 2f, 3f);
            pit.AddComponent<HurtCollider>().deathPit = true;
            pit.AddComponent<DeathPitForce>();
        }
        host.Frames(30);
        // A destroyed Unity object tests false, so the cart must survive its pit and the kart must
        // not.
        Assert.True(cart);
        Assert.False(kart);
    }

    [Fact]
    public void AGuestDriversLiftKeysGoToTheHostAsAPhotonEvent()
    {
        using Host host = Host.Start();
        // The remote player joins before the level loads and is then made master client, so the
        // local player drives as a guest.
        Photon.Realtime.Player bob = GameStandIn.AddRemotePlayer("Bob");
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        PhotonNetwork.CurrentRoom.SetMasterClient(bob);
        ItemVehicle kart = Object.FindObjectsOfType<ItemVehicle>().Single();
        kart.SeatSetRPC(0, SemiFunc.PlayerAvatarLocal().photonView.ViewID);
        Window.Go(host, "Vehicles", "Vehicle Settings");
        host.Frames(40);
        // For a player who is not master client the Driving lift switch is disabled.
        Assert.False(Window.Switch("Driving lift").enabledSelf);
        host.Key("Escape");
        int view = kart.GetComponent<PhotonView>().ViewID;

        // Holding Space for three frames must leave an event with code 174 addressed only to the
        // master client, carrying the key string, the kart's view ID and 1; releasing sends the
        // same with 0.
        host.Hold("Space");
        host.Frames(3);
        PhotonStandIn.Message lift = PhotonStandIn.Outbox.Last(message => message.Code == 174);
        Assert.Equal(new[] { bob.ActorNumber }, lift.TargetActors);
        Assert.Equal(new object[] { "alnoren.roomtools.vehicleLift.1", view, 1 }, (object[])lift.Content);
        host.Release("Space");
        Assert.Equal(new object[] { "alnoren.roomtools.vehicleLift.1", view, 0 }, (object[])PhotonStandIn.Outbox.Last(message => message.Code == 174).Content);
        // Sending the lift leaves the local player seated as driver.
        Assert.Same(SemiFunc.PlayerAvatarLocal(), kart.seats[0].seatedPlayer);
    }

    [Fact]
    public void CargoRulesLiftTheValueLimitTakeHeldItemsAndKeepCargoFromASoftLock()
    {
        using Host host = Host.Start();
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        ItemValuableBox cargo = Object.FindObjectsOfType<ItemVehicle>().Single().valuableBox;
        // Sorted by current value, highest first, so the box reaches its value limit within the
        // first four loads.
        ValuableObject[] loads = Object.FindObjectsOfType<ValuableObject>().OrderByDescending(valuable => valuable.dollarValueCurrent).ToArray();
        // Moves one load onto the box checker and gives it sixty frames to be taken in.
        void Load(int index)
        {
            loads[index].transform.position = cargo.boxChecker.transform.position;
            host.Frames(60);
        }
        for (int index = 0; index < 4; index++) Load(index);
        // Absorbed loads are destroyed, so exactly one of the first four must still exist, and its
        // value would push the box past its limit.
        ValuableObject refused = loads.Take(4).Single(load => load);
        Assert.True(cargo.CurrentValue + refused.dollarValueCurrent > cargo.valueLimit);

        Window.Go(host, "Vehicles", "Vehicle Settings");
        Window.Click(Window.Switch("Remove cargo value limit"));
        host.Key("Escape");
        host.Frames(60);
        // With the limit removed, the refused load is taken in on a later check.
        Assert.False(refused);
        // The fifth load is grabbed by the local PhysGrabber first, so it stays out of the box
        // until Absorb held items is switched on.
        loads[4].GetComponent<PhysGrabObject>().GrabStarted(PhysGrabber.instance);
        Load(4);
        Assert.True(loads[4]);
        Window.Go(host, "Vehicles", "Vehicle Settings");
        Window.Click(Window.Switch("Absorb held items"));
        host.Key("Escape");
        host.Frames(60);
        Assert.False(loads[4]);
        // The box's value is the sum of the five loads' original values, not their current ones.
        Assert.Equal(loads.Take(5).Sum(load => load.dollarValueOriginal), cargo.CurrentValue);

        ExtractionPoint point = Object.FindObjectsOfType<ExtractionPoint>().First();
        point.OnClick();
        Load(5);
        // With an extraction point active and the sixth load in the box, the values left in the
        // scene fall short of the haul goal, yet the soft-lock check must report false.
        Assert.True(Object.FindObjectsOfType<ValuableObject>().Sum(valuable => valuable.dollarValueCurrent) < point.haulGoal);
        Assert.False(ValuableDirector.instance.SoftLockExtractionCheck());
    }
}
