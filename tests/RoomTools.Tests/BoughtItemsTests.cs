using RoomTools.Example;
using UnityEngine;
using Xunit;

namespace RoomTools.Tests;

public class BoughtItemsTests
{
    [Fact]
    public void EveryCartTheTeamBoughtComesIntoTheLevel()
    {
        using Host host = Host.Start();
        StatsManager.instance.ItemPurchase("Item Cart Medium");
        StatsManager.instance.ItemPurchase("Item Cart Medium");
        Assert.True(GameStandIn.GoToLevel("Warehouse"));
        // The level's own cart and both bought ones, though the game lists one bought cart.
        Assert.Equal(3, Object.FindObjectsOfType<PhysGrabCart>().Length);
    }
}
