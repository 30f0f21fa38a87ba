/*
 * Raises the shop's four category stock targets by a whole-number multiplier taken from a
 * configured percentage, only while ShopInitialize runs on the host, and then puts the original
 * values back. The prefix saves the targets in Harmony state, and the finalizer restores them even
 * if initialization throws. UsesExtraFloorSpace lets the floor slot patch run only when stock is
 * actually raised.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RoomTools.Game;

/// <summary>Adapts the game's native shop stock setup for host item seeds.</summary>
[HarmonyPatch]
internal static class ShopStock
{
    internal const int PercentPerMultiplier = 100;
    internal const int MaximumMultiplier = 5;

    internal static ConfigEntry<int>? Percentage { private get; set; }
    internal static bool Available => Percentage != null;
    internal static bool UsesExtraFloorSpace => Multiplier > 1;
    /// <summary>
    /// With no config entry bound, the default of 100 gives a multiplier of 1, which disables both
    /// the scaling and the floor slots.
    /// </summary>
    private static int Multiplier => ToMultiplier(Percentage?.Value ?? PercentPerMultiplier);

    /// <summary>
    /// Clamps the value to 100..500 and rounds to the nearest hundred, with halves rounding up: 149
    /// gives 1, 150 gives 2, 40 gives 1 and 900 gives 5.
    /// </summary>
    internal static int ToMultiplier(int percentage) =>
        (Math.Clamp(percentage, PercentPerMultiplier, PercentPerMultiplier *
            MaximumMultiplier) + PercentPerMultiplier / 2) / PercentPerMultiplier;

    /// <summary>
    /// Finds the ShopInitialize overload that takes a list of the nested ItemSpawn type; throwing
    /// here makes the patch fail to apply when that type or overload is missing.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        var itemSpawn = typeof(PunManager).GetNestedType("ItemSpawn",
            BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMemberException(nameof(PunManager), "ItemSpawn");
        Type[] parameters = [typeof(List<>).MakeGenericType(itemSpawn)];
        return AccessTools.DeclaredMethod(typeof(ShopManager),
            nameof(ShopManager.ShopInitialize), parameters)
            ?? throw new MissingMethodException(nameof(ShopManager),
                nameof(ShopManager.ShopInitialize));
    }

    private static void Prefix(ShopManager __instance, out (int spawn, int
        consumables, int upgrades, int healthPacks)? __state)
    {
        // A null state tells the finalizer that nothing was changed.
        __state = null;
        int multiplier = Multiplier;
        // ShopInitialize may run on clients; only the MasterClient fills shelves.
        if (multiplier == 1 || !RunManager.instance || !RunManager.instance.levelCurrent ||
            !SemiFunc.RunIsShop() || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // ShopInitialize samples this mutable target across category lists.
        __state = (__instance.itemSpawnTargetAmount, __instance.itemConsumablesAmount,
            __instance.itemUpgradesAmount, __instance.itemHealthPacksAmount);
        __instance.itemSpawnTargetAmount =
            Scale(__instance.itemSpawnTargetAmount, multiplier);
        __instance.itemConsumablesAmount =
            Scale(__instance.itemConsumablesAmount, multiplier);
        __instance.itemUpgradesAmount =
            Scale(__instance.itemUpgradesAmount, multiplier);
        __instance.itemHealthPacksAmount =
            Scale(__instance.itemHealthPacksAmount, multiplier);
    }

    private static void Finalizer(ShopManager __instance,
        (int spawn, int consumables, int upgrades, int healthPacks)? __state)
    {
        if (__state is not { } original)
        {
            return;
        }

        // The game may replace item data, so restore counts without keeping them.
        __instance.itemSpawnTargetAmount = original.spawn;
        __instance.itemConsumablesAmount = original.consumables;
        __instance.itemUpgradesAmount = original.upgrades;
        __instance.itemHealthPacksAmount = original.healthPacks;
    }

    /// <summary>
    /// Zero or negative targets pass through unchanged, and large products saturate: 1,000,000,000
    /// times 5 gives 2,147,483,647.
    /// </summary>
    private static int Scale(int count, int multiplier) => count <= 0 ? count :
        (int)Math.Min(int.MaxValue, (long)count * multiplier);
}
