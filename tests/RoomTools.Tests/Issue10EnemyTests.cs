using System.Linq;
using RoomTools.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Xunit.Abstractions;

namespace RoomTools.Tests;

public class Issue10EnemyTests(ITestOutputHelper output)
{
    /// <summary>The button of a list row that shows the given name.</summary>
    private static Button RowButton(string name, string caption) =>
        Window.Button(Window.Page.Query<Label>().ToList().First(label => label.text == name).parent.parent, caption);

    /// <summary>Drags a slider to a value and lets go, as a mouse does.</summary>
    private static void Drag(SliderInt slider, int value)
    {
        VisualElement track = slider.Q(null, BaseSlider<int>.dragContainerUssClassName);
        Rect bounds = track.worldBound;
        var at = new Vector2(bounds.x + bounds.width * (value - slider.lowValue) / (slider.highValue - slider.lowValue), bounds.center.y);
        using (var down = PointerDownEvent.GetPooled(at)) { down.target = track; track.SendEvent(down); }
        using (var up = PointerUpEvent.GetPooled(at)) { up.target = track; track.SendEvent(up); }
        StandInPlayer.Frame();
    }

    [Fact]
    public void GuestSeesEnemyHealthFromTheHostsReply()
    {
        using Host host = Host.Start();
        Photon.Realtime.Player bob = GameStandIn.AddRemotePlayer("Bob");
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        Photon.Pun.PhotonNetwork.CurrentRoom.SetMasterClient(bob);
        host.Frames(2);
        Window.Go(host, "Enemies", "Active enemies");
        host.Frames(10);
        object[] request = (object[])Photon.Pun.PhotonStandIn.Outbox.Last(m => m.Code == 173).Content;
        int view = EnemyDirector.instance.enemiesSpawned.Single().GetComponentInChildren<Enemy>(true).GetComponent<Photon.Pun.PhotonView>().ViewID;
        Photon.Pun.PhotonStandIn.ReceiveEvent(bob, 173, new object[] { request[0], request[1], request[2], new[] { view, 120, 200 } });
        host.Frames(40);
        output.WriteLine(host.Show());
    }

    [Fact]
    public void ActiveEnemiesSearchFreezeShieldGoToAndKillActOnTheLevelsEnemy()
    {
        using Host host = Host.Start();
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        Window.Go(host, "Enemies", "Active enemies");
        output.WriteLine(host.Show());
        EnemyParent parent = EnemyDirector.instance.enemiesSpawned.Single();
        Enemy enemy = parent.GetComponentInChildren<Enemy>(true);
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();

        Window.Click(RowButton("Hunter", "Freeze"));
        Window.Click(RowButton("Hunter", "Go"));
        host.Frames(120);
        output.WriteLine($"player {local.transform.position} enemy {enemy.transform.position}");
        output.WriteLine(GameStandIn.Describe());
        Window.Click(RowButton("Hunter", "Unfreeze"));
        host.Frames(120);
        output.WriteLine($"player {local.transform.position} enemy {enemy.transform.position}");
        output.WriteLine(GameStandIn.Describe());
    }

    [Fact]
    public void SpawnMultiplierScalesTheNextLevelAndOrbRulesMergeAndLiftTheDropLimit()
    {
        using Host host = Host.Start();
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        Window.Go(host, "Enemies", "Enemy settings");
        Drag(Window.Page.Q<SliderInt>(), 3);
        host.Frames(2);
        output.WriteLine(host.Show());
        Assert.True(GameStandIn.GoToLevel());
        host.Frames(60);
        output.WriteLine(GameStandIn.Describe());
        EnemyHealth[] enemies = EnemyDirector.instance.enemiesSpawned.Select(e => e.GetComponentInChildren<EnemyHealth>(true)).ToArray();
        foreach (EnemyHealth enemy in enemies) enemy.spawnValuableCurrent = enemy.spawnValuableMax;
        enemies[0].Hurt(1000, Vector3.forward);
        host.Frames(60);
        output.WriteLine("orbs " + Object.FindObjectsOfType<EnemyValuable>().Length);
        Window.Go(host, "Enemies", "Enemy settings");
        Window.Click(Window.Switch("Merge on contact"));
        Window.Click(Window.Switch("Remove orb drop limit"));
        output.WriteLine(host.Show());
        Window.Go(host, "Enemies", "Active enemies");
        Window.Click("Kill all");
        Window.Click(Window.Button(Window.Root, "Confirm kill all"));
        host.Frames(60);
        foreach (var l in host.Log) if (l.Level <= BepInEx.Logging.LogLevel.Warning) output.WriteLine("LOG " + l.Message);
        var dinfo = HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(EnemyParent), "Despawn"));
        output.WriteLine("despawn transpilers " + string.Join(",", dinfo.Transpilers.Select(t => t.owner + ":" + t.PatchMethod.DeclaringType)) + " prefixes " + dinfo.Prefixes.Count);
        var rules = HarmonyLib.Traverse.Create(typeof(RoomTools.Features.Items.EnemyOrbRules)).Field("instance").GetValue<RoomTools.Features.Items.EnemyOrbRules>();
        output.WriteLine($"rules {rules?.RemoveDropCap.Value} {rules?.Merge.Value} {HarmonyLib.Traverse.Create(rules).Field("dropCapInstalled").GetValue()}");
        output.WriteLine("current " + string.Join(",", enemies.Select(e => e.spawnValuableCurrent + "/" + e.spawnValuableMax)));
        ValuableObject[] orbs = Object.FindObjectsOfType<EnemyValuable>().Select(o => o.GetComponent<ValuableObject>()).ToArray();
        output.WriteLine("orbs " + orbs.Length + " " + string.Join(",", orbs.Select(o => o.dollarValueCurrent + "@" + o.transform.position)));
        orbs[1].transform.position = orbs[0].transform.position + Vector3.up * 0.6f;
        host.Frames(60);
        orbs = Object.FindObjectsOfType<EnemyValuable>().Select(o => o.GetComponent<ValuableObject>()).ToArray();
        output.WriteLine("orbs " + orbs.Length + " " + string.Join(",", orbs.Select(o => o.dollarValueCurrent + "@" + o.transform.position)));
        output.WriteLine(GameStandIn.Describe());
    }
}
