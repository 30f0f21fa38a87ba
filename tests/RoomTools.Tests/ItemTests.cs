/*
 * Works the Scene Items rows and the Item protection switches in the Warehouse level. Row picks
 * the first row whose name starts with the given text and that passes an optional filter. Target
 * reads the object behind a row through Harmony's Traverse, starting from the row's private entry
 * field. Drop lifts an object 3 m and runs 90 frames so that it lands with an impact.
 */
using System.Linq;
using HarmonyLib;
using RoomTools.Example;
using RoomTools.Features.Items;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace RoomTools.Tests;

public class ItemTests
{
    private static SceneObjectRow Row(string name, System.Func<SceneObjectRow, bool> which = null) =>
        Window.Page.Query<SceneObjectRow>().ToList().First(row => row.Cells.NameLabel.text.StartsWith(name) && (which?.Invoke(row) ?? true));

    /// <summary>
    /// The reflection ties this helper to the field name entry and the property name Object.
    /// </summary>
    private static PhysGrabObject Target(SceneObjectRow row) => Traverse.Create(row).Field("entry").Property("Object").GetValue<PhysGrabObject>();

    /// <summary>Lifts an object three metres and lets it fall onto the floor.</summary>
    private static void Drop(Component thing)
    {
        thing.transform.position += Vector3.up * 3f;
        StandInPlayer.Frames(90);
    }

    [Fact]
    public void SceneItemRowsChargeBringDeleteGoToProtectAndRestoreTheirObject()
    {
        using Host host = Host.Start();
        // Buying a Tracker before the level gives two Tracker rows under Tools; Delete is enabled
        // on only one of them, and deleting that one empties the purchase list.
        StatsManager.instance.ItemPurchase("Item Tracker");
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        Window.Go(host, "Items", "Scene Items");
        Window.Page.Q<DropdownField>().value = "Tools";
        host.Frames(2);
        Assert.Equal(2, Window.Page.Query<SceneObjectRow>().ToList().Count);
        Assert.False(Window.Button(Row("Tracker"), "Delete").enabledSelf);
        SceneObjectRow owned = Row("Tracker", row => Window.Button(row, "Delete").enabledSelf);
        ItemBattery battery = Target(owned).GetComponent<ItemBattery>();
        // Drained to 30 and left for 40 frames, the battery is filled to 100 by Charge.
        battery.batteryLife = 30f;
        host.Frames(40);
        Window.Click(Window.Button(owned, "Charge"));
        Assert.Equal(100f, battery.batteryLife);
        Window.Click(Window.Button(owned, "Bring"));
        Assert.True(Vector3.Distance(battery.transform.position, local.transform.position) < 2f);
        Window.Click(Window.Button(owned, "Delete"));
        Window.Click(Window.Button(Window.Root, "Confirm delete"));
        Assert.False(battery);
        Assert.Empty(StatsManager.instance.itemsPurchased);

        Window.Click("Valuables");
        SceneObjectRow vase = Row("Valuable Vase"), clock = Row("Valuable Clock");
        ValuableObject vaseValue = Target(vase).GetComponent<ValuableObject>(), clockValue = Target(clock).GetComponent<ValuableObject>();
        // Go leaves the player within 2 m of the clock, and Restore stays disabled while the clock
        // has lost no value.
        Window.Click(Window.Button(clock, "Go"));
        Assert.True(Vector3.Distance(clockValue.transform.position, local.transform.position) < 2f);
        Assert.False(Window.Button(clock, "Restore").enabledSelf);
        Window.Click(Window.Button(vase, "Protect"));
        // Only the protected vase keeps its value through the fall; the clock loses some, and
        // after 40 frames Restore puts its original value back.
        Drop(vaseValue);
        Drop(clockValue);
        Assert.Equal(vaseValue.dollarValueOriginal, vaseValue.dollarValueCurrent);
        Assert.True(clockValue.dollarValueCurrent < clockValue.dollarValueOriginal);
        host.Frames(40);
        Window.Click(Window.Button(clock, "Restore"));
        Assert.Equal(clockValue.dollarValueOriginal, clockValue.dollarValueCurrent);
    }

    [Fact]
    public void ItemProtectionKeepsValuablesOrbsAndCosmeticBoxesWholeOnImpact()
    {
        using Host host = Host.Start();
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        // Killing the level's enemy leaves one orb that can be dropped.
        EnemyDirector.instance.enemiesSpawned.Single().GetComponentInChildren<EnemyHealth>(true).Hurt(1000, Vector3.forward);
        host.Frames(60);
        ValuableObject[] valuables = Object.FindObjectsOfType<ValuableObject>().Where(valuable => valuable.name.StartsWith("Valuable Vase")).Take(2).ToArray();
        ValuableObject orb = Object.FindObjectsOfType<EnemyValuable>().Single().GetComponent<ValuableObject>();
        NotValuableObject box = Object.FindObjectsOfType<NotValuableObject>().Single();
        // The first vase falls before protection is on and loses value, which shows that the fall
        // alone does damage.
        Drop(valuables[0]);
        Assert.True(valuables[0].dollarValueCurrent < valuables[0].dollarValueOriginal);

        Window.Go(host, "Items", "Item protection");
        Window.Click(Window.Switch("Valuables"));
        Window.Click(Window.Switch("Enemy orbs"));
        Window.Click(Window.Switch("Cosmetic boxes"));
        host.Key("Escape");
        Drop(valuables[1]);
        Drop(orb);
        Drop(box);
        // With the three switches on, the second vase, the orb and the box all come through whole.
        Assert.Equal(valuables[1].dollarValueOriginal, valuables[1].dollarValueCurrent);
        Assert.Equal(orb.dollarValueOriginal, orb.dollarValueCurrent);
        Assert.Equal(box.healthMax, box.health);
    }
}
