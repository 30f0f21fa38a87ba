/*
 * Drives the plugin's spawn pages through the window. The test picks an entry by its label and
 * chooses a place from a dropdown, then finds the single new object of that type to check where it
 * landed. Newest compares the objects found after a spawn with those found before it.
 */
using System.Linq;
using RoomTools.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace RoomTools.Tests;

public class SpawnTests
{
    /// <summary>
    /// Clicks the parent of the first label with that text, so the whole entry is clicked.
    /// </summary>
    private static void Pick(string name) =>
        Window.Click(Window.Page.Query<Label>().ToList().First(label => label.text == name).parent);

    private static void Choose(string value)
    {
        // Sets the first dropdown whose choices include the value, then one frame lets the page
        // react.
        Window.Page.Query<DropdownField>().ToList().First(field => field.choices.Contains(value)).value = value;
        StandInPlayer.Frame();
    }

    /// <summary>
    /// Single throws unless the spawn added exactly one object of the type.
    /// </summary>
    private static T Newest<T>(T[] before) where T : Component => Object.FindObjectsOfType<T>().Except(before).Single();

    [Fact]
    public void SpawnPagesPutTheChosenEnemyItemValuableOrVehicleAtTheTeammateTruckOrHost()
    {
        using Host host = Host.Start();
        GameStandIn.AddRemotePlayer("Bob");
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        PlayerAvatar bob = GameDirector.instance.PlayerList.Single(player => player.playerName == "Bob");
        // Bob is moved 40 units along z so that a near-teammate spawn can be told apart from a
        // near-host one.
        bob.transform.position = new Vector3(0f, 0f, 40f);

        Window.Go(host, "Enemies", "Spawn enemies");
        Pick("Hunter");
        Choose("Near teammate");
        // Spawn stays disabled, with a tooltip, until a teammate is chosen.
        Assert.False(Window.Button("Spawn").enabledSelf);
        Assert.Equal("Select a teammate", Window.Button("Spawn").tooltip);
        Choose("Bob · #2");
        Enemy[] enemies = Object.FindObjectsOfType<Enemy>();
        Window.Click("Spawn");
        Vector3 enemy = Newest(enemies).transform.position;
        // The enemy must be closer to Bob than to the host.
        Assert.True(Vector3.Distance(enemy, bob.transform.position) < Vector3.Distance(enemy, local.transform.position));

        Window.Go(host, "Items", "Spawn items");
        // The search text filters the list so Tracker can be picked.
        Window.Page.Q<TextField>().value = "track";
        Pick("Tracker");
        Choose("Inside truck");
        ItemAttributes[] items = Object.FindObjectsOfType<ItemAttributes>();
        Window.Click("Spawn");
        Assert.True(Vector3.Distance(Newest(items).transform.position, TruckSafetySpawnPoint.instance.transform.position) < 2f);

        Window.Click("Valuables");
        // The search is cleared so the valuable list is unfiltered, and Large sets the size.
        Window.Page.Q<TextField>().value = "";
        Choose("Large");
        Pick("Valuable Statue");
        Choose("Near host");
        ValuableObject[] valuables = Object.FindObjectsOfType<ValuableObject>();
        Window.Click("Spawn");
        Assert.True(Vector3.Distance(Newest(valuables).transform.position, local.transform.position) < 6f);

        Window.Go(host, "Vehicles", "Spawn vehicles");
        Pick("Vehicle Kart");
        ItemVehicle[] karts = Object.FindObjectsOfType<ItemVehicle>();
        Window.Click("Spawn");
        Assert.True(Vector3.Distance(Newest(karts).transform.position, local.transform.position) < 6f);
    }
}
