using System.Linq;
using RoomTools.Example;
using RoomTools.Features.Items;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Xunit.Abstractions;

namespace RoomTools.Tests;

public class Issue10VehicleTests(ITestOutputHelper output)
{
    [Fact]
    public void SceneVehiclesAndVehicleSettingsActOnTheKartAndCart()
    {
        using Host host = Host.Start();
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        ItemVehicle kart = Object.FindObjectsOfType<ItemVehicle>().Single();
        ItemBattery battery = kart.GetComponent<ItemBattery>();
        Window.Go(host, "Vehicles", "Scene Vehicles");
        host.Frames(2);
        output.WriteLine(host.Show());
        Window.Page.Q<TextField>().value = "kart";
        host.Frames(2);
        output.WriteLine(host.Show());
        Window.Click(Window.Button("Bring"));
        host.Frames(5);
        output.WriteLine($"kart {kart.transform.position} host {local.transform.position}");

        host.Key("Escape");
        kart.SeatSetRPC(0, local.photonView.ViewID);
        host.Hold("W");
        host.Frames(60);
        host.Release("W");
        output.WriteLine($"driving: kart {kart.transform.position} battery {battery.batteryLife} cam {CameraPosition.instance.playerOffset}");
        Window.Go(host, "Vehicles", "Scene Vehicles");
        host.Frames(40);
        Window.Click(Window.Button("Charge"));
        output.WriteLine($"charged: battery {battery.batteryLife}");
        Window.Go(host, "Vehicles", "Vehicle Settings");
        Window.Click(Window.Switch("Unlimited vehicle battery"));
        Window.Click(Window.Switch("Auto-right"));
        Window.Click(Window.Switch("Hand carts"));
        Issue10Ui.Drag(Window.Page.Query<SliderInt>().First(), 50);
        output.WriteLine("camera setting " + HarmonyLib.Traverse.Create(host.Plugin).Field("runtime").Field("vehicleRules").Property("CameraHeight").Property("Value").GetValue());
        host.Key("Escape");
        output.WriteLine("camera setting " + HarmonyLib.Traverse.Create(host.Plugin).Field("runtime").Field("vehicleRules").Property("CameraHeight").Property("Value").GetValue() + " " + CameraPosition.instance.playerOffset + " " + kart.seats[0].seatedPlayer);
        host.Hold("W");
        for (int f = 0; f < 60; f++) { host.Frames(1); output.WriteLine($"f{f} {kart.health} {local.transform.position} {CameraPosition.instance.playerOffset.y} {(bool)ItemVehicle.GetVehicleForPlayer(PlayerAvatar.instance)} {kart.transform.position}"); }
        host.Release("W");
        output.WriteLine($"driving: kart {kart.transform.position} battery {battery.batteryLife} cam {CameraPosition.instance.playerOffset}");
        host.Key("E");
        host.Frames(2);
        output.WriteLine($"left: cam {CameraPosition.instance.playerOffset} seat {kart.seats[0].seatedPlayer}");
        kart.transform.rotation = Quaternion.Euler(0f, 0f, 60f);
        host.Frames(120);
        output.WriteLine($"tipped: {kart.transform.rotation.eulerAngles}");
        PhysGrabCart cart = Object.FindObjectsOfType<PhysGrabCart>().Single();
        foreach (Component target in new Component[] { cart, kart })
        {
            var pit = new GameObject("Pit");
            pit.transform.position = target.transform.position;
            pit.AddComponent<BoxCollider>().isTrigger = true;
            pit.GetComponent<BoxCollider>().size = new Vector3(3f, 2f, 3f);
            pit.AddComponent<HurtCollider>().deathPit = true;
            pit.AddComponent<DeathPitForce>();
        }
        host.Frames(30);
        output.WriteLine($"cart {(bool)cart} kart {(bool)kart}");
        output.WriteLine(GameStandIn.Describe());
        output.WriteLine(host.Show());
    }
}
