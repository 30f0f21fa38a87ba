// Stand-in for the game's ItemManager: the equipment the team owns (bought in the shop, one entry per
// copy) that a level brings along, and the equipment objects spawned in the scene.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<Item> purchasedItems = new List<Item>();
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Lists the purchased items from the run's stats: each item as many times as it was bought,
    /// power crystals only in the lobby and carts only outside it, and of those one copy each (however many
    /// were bought).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        StatsManager stats = StatsManager.instance;
        if (!stats) return;
        foreach (KeyValuePair<string, int> entry in stats.itemsPurchased)
        {
            if (!stats.itemDictionary.TryGetValue(entry.Key, out Item item) || !item || item.disabled) continue;
            if (item.itemType == SemiFunc.itemType.power_crystal && !SemiFunc.RunIsLobby()) continue;
            if (item.itemType == SemiFunc.itemType.cart && SemiFunc.RunIsLobby()) continue;
            int copies = item.itemType == SemiFunc.itemType.power_crystal || item.itemType == SemiFunc.itemType.cart ? Mathf.Min(entry.Value, 1) : entry.Value;
            for (int i = 0; i < copies; i++) purchasedItems.Add(item);
        }
    }
}
