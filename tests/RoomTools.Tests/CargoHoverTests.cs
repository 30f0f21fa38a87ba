/*
 * Drives a kart, a hand cart and valuables in the Warehouse level, flips switches on the Vehicle
 * Settings page through Toggle and checks positions after a number of frames. Each Toggle call
 * clicks its switches once, so a second call with the same captions turns them back; the hover
 * test relies on that to end with both vehicles falling. Pit builds a killing trigger past the
 * floor's edge, the lift test feeds network events from two guests, and the cargo test moves
 * valuables into the kart's box intake. A destroyed Unity object tests false, which is how the
 * tests check that something is gone.
 */
using System.Linq;
using Photon.Pun;
using RoomTools.Example;
using UnityEngine;
using Xunit;

namespace RoomTools.Tests;

public class CargoHoverTests
{
    /// <summary>
    /// Goes to the page, clicks every named switch once, then presses Escape, so naming a switch
    /// twice in one call would leave it where it started.
    /// </summary>
    private static void Toggle(Host host, params string[] switches)
    {
        Window.Go(host, "Vehicles", "Vehicle Settings");
        foreach (string caption in switches) Window.Click(Window.Switch(caption));
        host.Key("Escape");
    }

    /// <summary>A death pit at the bottom of a gap past the floor's edge (x 20), its top 4 below the floor.</summary>
    private static GameObject Pit()
    {
        var pit = new GameObject("Pit");
        // The centre at y -7 with a height of 6 puts the top at -4, four below the floor at 0.
        pit.transform.position = new Vector3(20f, -7f, 12f);
        pit.AddComponent<BoxCollider>().isTrigger = true;
        pit.GetComponent<BoxCollider>().size = new Vector3(4f, 6f, 4f);
        pit.AddComponent<HurtCollider>().deathPit = true;
        pit.AddComponent<DeathPitForce>();
        return pit;
    }

    [Fact]
    public void HoverKeepsACartOverAGapAndTheKartOverAPitThatSparesIt()
    {
        using Host host = Host.Start();
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        ItemVehicle kart = Object.FindObjectsOfType<ItemVehicle>().Single();
        PhysGrabCart cart = Object.FindObjectsOfType<PhysGrabCart>().Single();
        Toggle(host, "Hand carts", "Driveable vehicles");
        GameObject pit = Pit();
        kart.transform.position = new Vector3(20f, 0f, 12f);
        cart.transform.position = new Vector3(-20f, 0f, 12f);
        host.Frames(40);
        Assert.Equal(0f, kart.transform.position.y, 2);
        Assert.Equal(0f, cart.transform.position.y, 2);

        // The pit reaches up into the hovering kart and spares it.
        pit.transform.position += Vector3.up * 4.5f;
        // The pit's top is now at -4 + 4.5 = 0.5, above the kart's height of 0.
        host.Frames(40);
        // Unity's bool conversion turns false once the object is destroyed, so this checks that
        // the pit did not kill the kart.
        Assert.True(kart);
        Assert.Equal(0f, kart.transform.position.y, 2);

        pit.transform.position += Vector3.down * 4.5f;
        Toggle(host, "Hand carts", "Driveable vehicles");
        host.Frames(40);
        Assert.True(kart.transform.position.y < -1f);
        Assert.True(cart.transform.position.y < -1f);
        host.Frames(60);
        Assert.False(kart);
    }

    [Fact]
    public void TheHostLiftsTheKartItsGuestDrivesOverAPit()
    {
        using Host host = Host.Start();
        Photon.Realtime.Player bob = GameStandIn.AddRemotePlayer("Bob");
        Photon.Realtime.Player carol = GameStandIn.AddRemotePlayer("Carol");
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        ItemVehicle kart = Object.FindObjectsOfType<ItemVehicle>().Single();
        PlayerAvatar driver = SemiFunc.PlayerGetAll().Single(player => player.photonView.OwnerActorNr == bob.ActorNumber);
        kart.SeatSetRPC(0, driver.photonView.ViewID);
        Toggle(host, "Driveable vehicles");
        Pit();
        kart.transform.position = new Vector3(20f, 0f, 12f);
        int view = kart.GetComponent<PhotonView>().ViewID;
        // Sends event 174 as if it came from the given guest, carrying the protocol string, the
        // kart's view ID and 1, then runs 20 frames for the host to act.
        void Lift(Photon.Realtime.Player sender)
        {
            PhotonStandIn.ReceiveEvent(sender, 174, new object[] { "alnoren.roomtools.vehicleLift.1", view, 1 });
            host.Frames(20);
        }

        Lift(bob);
        Assert.Equal(0f, kart.transform.position.y, 2);
        Toggle(host, "Driving lift");
        // Carol has no seat in the kart, so her request changes nothing even with Driving lift on;
        // only Bob, seated as driver, gets the kart above 0.3.
        Lift(carol);
        Assert.Equal(0f, kart.transform.position.y, 2);
        Lift(bob);
        Assert.True(kart.transform.position.y > 0.3f);
    }

    [Fact]
    public void CargoTakesOversizeValuablesAndCartItemsOnlyWithTheirSwitches()
    {
        using Host host = Host.Start();
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        ItemVehicle kart = Object.FindObjectsOfType<ItemVehicle>().Single();
        ItemValuableBox cargo = kart.valuableBox;
        PhysGrabCart cart = Object.FindObjectsOfType<PhysGrabCart>().Single();
        ValuableObject[] loads = Object.FindObjectsOfType<ValuableObject>().OrderBy(valuable => valuable.dollarValueCurrent).ToArray();

        // Wide is bigger than the box's Big limit.
        loads[0].volumeType = ValuableVolume.Type.Wide;
        loads[0].transform.position = cargo.boxChecker.transform.position;
        // Set down at the box checker, the Wide valuable stays through 60 frames and is taken only
        // once oversized cargo is allowed.
        host.Frames(60);
        Assert.True(loads[0]);
        Toggle(host, "Allow oversized cargo");
        host.Frames(60);
        Assert.False(loads[0]);

        // The cart backs onto the kart: the valuable lies in the cart and in the cargo intake.
        cart.transform.position = kart.transform.position + new Vector3(0f, 0f, -1.4f);
        // At z -0.9 and 0.21 up, the valuable lies between the cart at -1.4 and the kart, inside
        // both the cart and the intake.
        loads[1].transform.position = kart.transform.position + new Vector3(0f, 0.21f, -0.9f);
        host.Frames(60);
        Assert.True(loads[1]);
        Toggle(host, "Absorb cart items");
        host.Frames(60);
        Assert.False(loads[1]);
        Assert.Equal(loads[0].dollarValueCurrent + loads[1].dollarValueCurrent, cargo.CurrentValue);
    }
}
