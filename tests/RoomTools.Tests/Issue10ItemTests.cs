using System.Linq;
using RoomTools.Example;
using RoomTools.Features.Items;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Xunit.Abstractions;

namespace RoomTools.Tests;

public class Issue10ItemTests(ITestOutputHelper output)
{
    private static SceneObjectRow Row(string name, System.Func<SceneObjectRow, bool> which = null) =>
        Window.Page.Query<SceneObjectRow>().ToList().First(row => row.Cells.NameLabel.text.StartsWith(name) && (which?.Invoke(row) ?? true));

    /// <summary>Lifts an object and lets it fall onto the floor.</summary>
    private static void Drop(Component thing)
    {
        thing.transform.position += Vector3.up * 3f;
        StandInPlayer.Frames(90);
    }

    private static PhysGrabObject Target(SceneObjectRow row) =>
        HarmonyLib.Traverse.Create(row).Field("entry").Property("Object").GetValue<PhysGrabObject>();

    [Fact]
    public void SceneItemRowsBringGoChargeProtectRestoreAndDelete()
    {
        using Host host = Host.Start();
        StatsManager.instance.ItemPurchase("Item Tracker");
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        Window.Go(host, "Items", "Scene Items");
        DropdownField category = Window.Page.Q<DropdownField>();
        category.value = "Tools";
        host.Frames(2);
        SceneObjectRow owned = Row("Tracker", row => Window.Button(row, "Delete").enabledSelf);
        ItemBattery battery = Object.FindObjectsOfType<ItemBattery>().First(b => b.GetComponent<ItemAttributes>().InstanceName != null && b.name.StartsWith("Item Tracker"));
        battery.batteryLife = 30f;
        host.Frames(40);
        Window.Click(Window.Button(owned, "Charge"));
        output.WriteLine($"battery {battery.batteryLife}");
        Window.Click(Window.Button(owned, "Bring"));
        host.Frames(5);
        output.WriteLine($"tracker {battery.transform.position} host {local.transform.position}");
        Window.Click(Window.Button(owned, "Delete"));
        Window.Click(Window.Button(Window.Root, "Confirm delete"));
        host.Frames(5);
        output.WriteLine(host.Show());
        output.WriteLine("purchased " + string.Join(",", StatsManager.instance.itemsPurchased.Select(p => p.Key + "=" + p.Value)));

        Window.Click("Valuables");
        SceneObjectRow vase = Row("Valuable Vase"), clock = Row("Valuable Clock");
        ValuableObject vaseValue = Target(vase).GetComponent<ValuableObject>(), clockValue = Target(clock).GetComponent<ValuableObject>();
        Window.Click(Window.Button(clock, "Go"));
        output.WriteLine($"clock {clockValue.transform.position} host {local.transform.position}");
        Window.Click(Window.Button(vase, "Protect"));
        output.WriteLine($"restore enabled {Window.Button(clock, "Restore").enabledSelf} tip {Window.Button(clock, "Restore").tooltip}");
        Drop(vaseValue);
        Drop(clockValue);
        output.WriteLine($"vase {vaseValue.dollarValueCurrent}/{vaseValue.dollarValueOriginal} clock {clockValue.dollarValueCurrent}/{clockValue.dollarValueOriginal}");
        host.Frames(40);
        Window.Click(Window.Button(clock, "Restore"));
        output.WriteLine($"clock {clockValue.dollarValueCurrent}/{clockValue.dollarValueOriginal}");
        output.WriteLine(host.Show());
    }
}
