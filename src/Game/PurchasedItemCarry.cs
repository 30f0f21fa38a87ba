/*
 * After the game builds its purchased-item list, adds copies of any item recorded as purchased
 * until the list holds at least the recorded quantity. Copies are counted by the item's name and
 * compared with the purchase record's key. Disabled items are skipped. Power crystals are topped
 * up only in the lobby, and carts only outside it. With a quantity of 3 and one copy present, two
 * are added.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace RoomTools.Game;

// Correct only deficits, leaving the vanilla purchase list untouched when its carry count is exact.
[HarmonyPatch(typeof(ItemManager), "GetPurchasedItems")]
internal static class PurchasedItemCarry
{
    private static void Postfix(ItemManager __instance)
    {
        var manager = StatsManager.instance;
        if (!manager || manager.itemDictionary == null) return;
        var carried = new Dictionary<string, int>();
        foreach (var item in __instance.purchasedItems)
            carried[item.name] = carried.GetValueOrDefault(item.name) + 1;
        foreach (var (id, quantity) in manager.itemsPurchased)
            if (manager.itemDictionary.TryGetValue(id, out var item) && !item.disabled
                && (item.itemType != SemiFunc.itemType.power_crystal || SemiFunc.RunIsLobby())
                && (item.itemType != SemiFunc.itemType.cart
                    || !SemiFunc.RunIsLobby()))
                for (var missing = quantity - carried.GetValueOrDefault(id); missing > 0; missing--)
                    __instance.purchasedItems.Add(item);
    }
}
