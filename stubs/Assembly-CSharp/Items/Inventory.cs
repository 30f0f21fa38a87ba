// Stand-in for the game's Inventory: the local player's inventory slots.
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory : MonoBehaviour
{
    public static Inventory instance;
    private List<InventorySpot> inventorySpots = new List<InventorySpot>();
    private bool spotsFeched;

    private void Awake()
    {
        instance = this;
        for (int i = 0; i < 3; i++)
        {
            var holder = new GameObject("Inventory Spot " + (i + 1));
            holder.transform.SetParent(transform, false);
            InventorySpot spot = holder.AddComponent<InventorySpot>();
            spot.inventorySpotIndex = i;
            inventorySpots.Add(spot);
        }
        spotsFeched = true;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal InventorySpot Spot(int index) => index >= 0 && index < inventorySpots.Count ? inventorySpots[index] : null;
}
