// Stand-in for the game's ShopManager: the shop's shelf slots, the items it may stock by category and how
// many of each category, stocking the shelves, and the shopping list (the items in the checkout zone)
// with its total cost, bought with the team's money.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public Transform extractionPoint;
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemConsumables = new List<Item>();
    public List<Item> potentialItemUpgrades = new List<Item>();
    public List<Item> potentialItemHealthPacks = new List<Item>();
    public int itemSpawnTargetAmount = 6;
    public int itemConsumablesAmount = 2;
    public int itemUpgradesAmount = 2;
    public int itemHealthPacksAmount = 2;
    public int totalCost;
    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    private List<string> shoppingListItemNames = new List<string>();
    private List<int> shoppingListItemValues = new List<int>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Collects the shelf slots of the shop scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemVolumesInScene()
    {
        itemVolumes = FindObjectsOfType<ItemVolume>().ToList();
    }

    /// <summary>Stocks the shelves (the master's call): collects the shelf slots, then for each category up to its
    /// target, an item on a free slot of its size; the planned spawns are listed in itemSpawns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopInitialize(List<PunManager.ItemSpawn> itemSpawns)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        GetAllItemVolumesInScene();
        var free = new List<ItemVolume>(itemVolumes.Where(volume => volume));
        var stocked = new Dictionary<Item, int>();
        foreach (var (items, target) in new[] { (potentialItems, itemSpawnTargetAmount), (potentialItemConsumables, itemConsumablesAmount),
                     (potentialItemUpgrades, itemUpgradesAmount), (potentialItemHealthPacks, itemHealthPacksAmount) })
        {
            List<Item> candidates = items.Where(item => item && !item.disabled && item.prefab != null && item.prefab.Prefab).ToList();
            for (int placed = 0, tries = 0; placed < target && candidates.Count > 0 && tries < target * 4; tries++)
            {
                Item item = candidates[SemiFunc.StandInRandom.Next(candidates.Count)];
                ItemVolume slot = free.FirstOrDefault(volume => volume.itemVolume == item.itemVolume);
                if (!slot || stocked.TryGetValue(item, out int count) && count >= item.maxAmountInShop) continue;
                free.Remove(slot);
                stocked[item] = stocked.TryGetValue(item, out count) ? count + 1 : 1;
                itemSpawns.Add(new PunManager.ItemSpawn { itemName = item.name, position = slot.transform.position, rotation = slot.transform.rotation });
                GameObject spawned = StandInItems.Spawn(item.prefab.ResourcePath, slot.transform.position, slot.transform.rotation);
                if (spawned && spawned.TryGetComponent(out ItemAttributes attributes)) attributes.ShopItemSet();
                placed++;
            }
        }
    }

    /// <summary>The items in the checkout zone become the shopping list.</summary>
    internal void ShoppingListSet(List<ItemAttributes> items)
    {
        shoppingList = items.Where(item => item && item.ShopItem && !item.BlockExtraction).ToList();
        shoppingListItemNames = shoppingList.Select(item => item.item ? item.item.name : item.name).ToList();
        shoppingListItemValues = shoppingList.Select(item => item.Value).ToList();
        totalCost = shoppingListItemValues.Sum();
    }

    /// <summary>Takes an item off the shopping list.</summary>
    public void ShoppingListItemRemove(ItemAttributes item)
    {
        int index = shoppingList.IndexOf(item);
        if (index < 0) return;
        shoppingList.RemoveAt(index);
        shoppingListItemNames.RemoveAt(index);
        shoppingListItemValues.RemoveAt(index);
        totalCost = shoppingListItemValues.Sum();
    }

    /// <summary>Buys the shopping list with the team's money: each item is recorded as purchased and leaves the shop.</summary>
    internal void ShoppingListBuy(List<ItemAttributes> items)
    {
        ShoppingListSet(items);
        int money = SemiFunc.StatGetRunCurrency();
        if (shoppingList.Count == 0 || money < totalCost) return;
        SemiFunc.StatSetRunCurrency(money - totalCost);
        foreach (ItemAttributes item in shoppingList)
        {
            if (item.item && StatsManager.instance) StatsManager.instance.ItemPurchase(item.item.name);
            if (item.TryGetComponent(out PhysGrabObject obj)) obj.DestroyPhysGrabObject();
        }
        ShoppingListSet(new List<ItemAttributes>());
    }
}
