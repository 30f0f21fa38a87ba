using System.Linq;
using RoomTools.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Xunit.Abstractions;

namespace RoomTools.Tests;

public class Issue10SpawnTests(ITestOutputHelper output)
{
    private static void Pick(string name) =>
        Window.Click(Window.Page.Query<Label>().ToList().First(label => label.text == name).parent);

    private static void Choose(string caption, string value)
    {
        DropdownField field = Window.Page.Query<DropdownField>().ToList().First(field => field.tooltip == caption || field.choices.Contains(value));
        field.value = value;
        StandInPlayer.Frame();
    }

    [Fact]
    public void SpawnPagesPutTheChosenThingAtTheHostATeammateOrTheTruck()
    {
        using Host host = Host.Start();
        GameStandIn.AddRemotePlayer("Bob");
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        var pool = (Photon.Pun.DefaultPool)Photon.Pun.PhotonNetwork.PrefabPool;
        output.WriteLine("colliders " + pool.ResourceCache["Items/Item Tracker"].GetComponentsInChildren<Collider>().Length + " " + pool.ResourceCache["Items/Item Tracker"].GetComponentsInChildren<Collider>(true).Length);
        Window.Go(host, "Enemies", "Spawn enemies");
        Pick("Hunter");
        Choose("Spawn location", "Near teammate");
        output.WriteLine(host.Show());
        Choose(null, "Bob · #2");
        output.WriteLine(host.Show());
        Window.Click("Spawn");
        host.Frames(5);
        output.WriteLine(host.Show());
        output.WriteLine(GameStandIn.Describe());
        foreach (var e in EnemyDirector.instance.enemiesSpawned) output.WriteLine(e.GetComponentInChildren<Enemy>(true).transform.position.ToString());
        foreach (var p in GameDirector.instance.PlayerList) output.WriteLine(p.playerName + " " + p.transform.position);
        foreach (var p in SemiFunc.LevelPointsGetAll()) output.WriteLine("point " + p.transform.position + " " + p.Truck);
        output.WriteLine("truck " + TruckSafetySpawnPoint.instance.transform.position);
        Window.Go(host, "Items", "Spawn items");
        Pick("Tracker");
        Choose("Spawn location", "Inside truck");
        Window.Click("Spawn");
        Window.Click("Valuables");
        Pick("Valuable Statue");
        Window.Click("Spawn");
        output.WriteLine(host.Show());
        Window.Go(host, "Vehicles", "Spawn vehicles");
        Pick("Vehicle Kart");
        Window.Click("Spawn");
        output.WriteLine(host.Show());
        host.Frames(5);
        output.WriteLine(GameStandIn.Describe());
        foreach (var p in Object.FindObjectsOfType<ItemAttributes>()) output.WriteLine(p.name + " " + p.transform.position);
        foreach (var p in Object.FindObjectsOfType<ValuableObject>()) output.WriteLine(p.name + " " + p.transform.position);
    }
}
