/*
 * Drives the Enemies pages against the Warehouse level's single Hunter and checks the results
 * through GameStandIn.Describe and the page's labels and buttons. RowButton finds a button in the
 * row whose name label matches, and Health reads the matching status line. One test covers row and
 * bulk actions, one covers the health request exchange over event 173 in both host and guest
 * roles, and one covers the spawn multiplier and the orb rules on the next level.
 */
using System.Linq;
using Photon.Pun;
using RoomTools.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace RoomTools.Tests;

public class EnemyTests
{
    /// <summary>
    /// The label's grandparent is taken as the row; First throws when no label has exactly that
    /// text.
    /// </summary>
    private static Button RowButton(string name, string caption) =>
        Window.Button(Window.Page.Query<Label>().ToList().First(label => label.text == name).parent.parent, caption);

    private static string Health(string who) =>
        GameStandIn.Describe().Split('\n').First(line => line.TrimStart().StartsWith(who + ":")).Trim();

    [Fact]
    public void ActiveEnemiesSearchFreezeGoToShieldAndKillActOnTheEnemy()
    {
        using Host host = Host.Start();
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        EnemyParent parent = EnemyDirector.instance.enemiesSpawned.Single();
        EnemyHealth enemy = parent.GetComponentInChildren<EnemyHealth>(true);
        Window.Go(host, "Enemies", "Active enemies");
        var search = Window.Page.Q<TextField>();
        search.value = "dragon";
        Assert.Contains(Window.Page.Query<Label>().ToList(), label => label.text == "No enemies match your search.");
        // Lowercase hunt still lists Hunter, while dragon lists nothing.
        search.value = "hunt";

        Window.Click("Freeze all");
        Assert.Equal("Unfreeze all", Window.Button("Unfreeze all").text);
        Window.Click(RowButton("Hunter", "Go"));
        // While frozen, the Hunter leaves the host at full health through 120 frames next to it;
        // once unfrozen, the same wait lets it hurt the host.
        host.Frames(120);
        Assert.Equal("Host: health 100/100, alive", Health("Host"));
        Window.Click(RowButton("Hunter", "Unfreeze"));
        host.Frames(120);
        Assert.NotEqual("Host: health 100/100, alive", Health("Host"));

        Window.Click(RowButton("Hunter", "Shield"));
        // Shielded, the Hunter takes a hit of 50 and stays at 200/200 with its Kill button
        // disabled; the second Shield click below lifts the shield.
        enemy.Hurt(50, Vector3.forward);
        Assert.Equal("Hunter: health 200/200, spawned", Health("Hunter"));
        Assert.False(RowButton("Hunter", "Kill").enabledSelf);
        Window.Click(RowButton("Hunter", "Shield"));
        parent.DespawnedTimeMax = 1f; // a dead enemy would come back two seconds after it despawns
        Window.Click(RowButton("Hunter", "Kill"));
        host.Frames(300);
        Assert.Equal("Hunter: health 0/200, dead, despawned", Health("Hunter"));
        // With no living enemy left, Kill all is disabled.
        Assert.False(Window.Button("Kill all").enabledSelf);
    }

    [Fact]
    public void TheHostAnswersAGuestsHealthRequestAndAGuestShowsTheHostsAnswer()
    {
        using Host host = Host.Start();
        Photon.Realtime.Player bob = GameStandIn.AddRemotePlayer("Bob");
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        EnemyHealth enemy = EnemyDirector.instance.enemiesSpawned.Single().GetComponentInChildren<EnemyHealth>(true);
        int view = enemy.GetComponent<PhotonView>().ViewID;
        int level = LevelGenerator.Instance.PhotonView.ViewID;
        const string protocol = "alnoren.roomtools.enemyHealth.1";
        enemy.Hurt(50, Vector3.forward);
        // Bob asks with request 7 and the level's view ID; the fourth element of the host's reply
        // holds the enemy's view ID, its health of 150 (200 minus the hit of 50) and its maximum
        // of 200.
        PhotonStandIn.ReceiveEvent(bob, 173, new object[] { protocol, 7, level });
        Assert.Equal(new[] { view, 150, 200 }, (int[])((object[])PhotonStandIn.Outbox.Last(message => message.Code == 173).Content)[3]);

        // With Bob as master the local client is a guest: it cannot kill, and it sends its own
        // request with a number in the second slot, which Bob's answer echoes.
        PhotonNetwork.CurrentRoom.SetMasterClient(bob);
        Window.Go(host, "Enemies", "Active enemies");
        host.Frames(10);
        Assert.False(RowButton("Hunter", "Kill").enabledSelf);
        object[] request = (object[])PhotonStandIn.Outbox.Last(message => message.Code == 173).Content;
        Assert.Equal(new object[] { protocol, request[1], level }, request);
        PhotonStandIn.ReceiveEvent(bob, 173, new object[] { protocol, request[1], level, new[] { view, 120, 200 } });
        host.Frames(40);
        Assert.Contains(Window.Page.Query<Label>().ToList(), label => label.text == "120/200");
    }

    [Fact]
    public void SpawnMultiplierScalesTheNextLevelAndOrbRulesMergeOrbsAndLiftTheDropLimit()
    {
        using Host host = Host.Start();
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        Assert.Single(EnemyDirector.instance.enemiesSpawned);
        Window.Go(host, "Enemies", "Enemy settings");
        // Set to 3, the multiplier shows on the next level, which then holds three enemies instead
        // of one.
        Window.Drag(Window.Page.Q<SliderInt>(), 3);
        Assert.True(GameStandIn.GoToLevel());
        EnemyHealth[] enemies = EnemyDirector.instance.enemiesSpawned.Select(parent => parent.GetComponentInChildren<EnemyHealth>(true)).ToArray();
        Assert.Equal(3, enemies.Length);

        // Each enemy has dropped all the orbs it may drop in this level.
        foreach (EnemyHealth enemy in enemies) enemy.spawnValuableCurrent = enemy.spawnValuableMax;
        // Every enemy is at its drop limit, so killing one leaves no orb.
        enemies[0].Hurt(1000, Vector3.forward);
        host.Frames(60);
        Assert.Empty(Object.FindObjectsOfType<EnemyValuable>());
        Window.Go(host, "Enemies", "Enemy settings");
        Window.Click(Window.Switch("Merge on contact"));
        Window.Click(Window.Switch("Remove orb drop limit"));
        Window.Go(host, "Enemies", "Active enemies");
        // Kill all asks for confirmation, and only the two enemies still alive drop orbs.
        Window.Click("Kill all");
        Window.Click(Window.Button(Window.Root, "Confirm kill all"));
        host.Frames(60);
        ValuableObject[] orbs = Object.FindObjectsOfType<EnemyValuable>().Select(orb => orb.GetComponent<ValuableObject>()).ToArray();
        Assert.Equal(2, orbs.Length);
        float sum = orbs.Sum(orb => orb.dollarValueCurrent);

        // The second orb is set 0.6 above the first; after 60 frames a single orb is left, worth
        // the sum of both.
        orbs[1].transform.position = orbs[0].transform.position + Vector3.up * 0.6f;
        host.Frames(60);
        ValuableObject merged = Object.FindObjectsOfType<EnemyValuable>().Single().GetComponent<ValuableObject>();
        Assert.Equal(sum, merged.dollarValueCurrent);
    }
}
