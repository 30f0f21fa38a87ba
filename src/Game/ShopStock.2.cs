/*
 * Scales the shop's four item target amounts by a configured multiplier, for the length of one
 * ShopManager.ShopInitialize call, on the host or in singleplayer. The prefix saves the original
 * amounts in Harmony state, and the finalizer writes them back once the call ends.
 * UsesExtraFloorSpace tells ShopFloorStock whether to add floor slots.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;

namespace RoomTools.Game
{
    [HarmonyPatch]
    internal static class ShopStock
    {
        // Percentage per count step, rounded: 100 = vanilla count, 150 = count x 2, 250 = count x 3, etc.
        internal const int PercentPerMultiplier = 100;
        internal const int MaximumMultiplier = 5;

        internal static ConfigEntry<int>? Percentage { private get; set; }
        /// <summary>
        /// True only once a config entry has been assigned.
        /// </summary>
        internal static bool Available => Percentage != null;
        internal static bool UsesExtraFloorSpace => Multiplier > 1;
        /// <summary>
        /// With no config entry, the vanilla percentage gives a multiplier of 1.
        /// </summary>
        private static int Multiplier => ToMultiplier(Percentage?.Value ?? PercentPerMultiplier);
        /// <summary>
        /// Clamps to 100..500 and then rounds to the nearest hundred; 149 gives 1 and 600 gives 5.
        /// </summary>
        internal static int ToMultiplier(int percentage) =>
            (Math.Clamp(percentage, PercentPerMultiplier, PercentPerMultiplier * MaximumMultiplier) + PercentPerMultiplier / 2) /
            PercentPerMultiplier;

        // PunManager.ItemSpawn is nested and not publicly accessible.
        // Resolve it at patch time via Type.GetNestedType so the compiler
        // never needs to know about the inaccessible type.
        private static MethodBase TargetMethod()
        {
            // Both lookups throw instead of returning null, so patching fails rather than going
            // ahead without a target.
            var itemSpawnType = typeof(PunManager)
                .GetNestedType("ItemSpawn", BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingMemberException("PunManager", "ItemSpawn");

            var listType = typeof(System.Collections.Generic.List<>).MakeGenericType(itemSpawnType);
            return AccessTools.DeclaredMethod(typeof(ShopManager), "ShopInitialize", [listType])
                ?? throw new MissingMethodException("ShopManager", "ShopInitialize");
        }

        private static void Prefix(ShopManager __instance, out (int Spawn, int Consumables, int Upgrades, int HealthPacks)? __state)
        {
            __state = default;
            var multiplier = Multiplier;
            // A multiplier of 1 leaves the amounts alone, as do runs outside the shop or on a
            // non-host client; the state stays null then.
            if (multiplier == 1 || !RunManager.instance || !RunManager.instance.levelCurrent ||
                !SemiFunc.RunIsShop() || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // The originals are saved before any amount changes, so the finalizer can undo every
            // one of them.
            __state = (__instance.itemSpawnTargetAmount, __instance.itemConsumablesAmount,
                __instance.itemUpgradesAmount, __instance.itemHealthPacksAmount);
            __instance.itemSpawnTargetAmount = Scale(__instance.itemSpawnTargetAmount, multiplier);
            __instance.itemConsumablesAmount = Scale(__instance.itemConsumablesAmount, multiplier);
            __instance.itemUpgradesAmount = Scale(__instance.itemUpgradesAmount, multiplier);
            __instance.itemHealthPacksAmount = Scale(__instance.itemHealthPacksAmount, multiplier);
        }

        /// <summary>
        /// Runs after ShopInitialize even if it throws, so the scaled amounts never stay on the
        /// instance.
        /// </summary>
        private static void Finalizer(ShopManager __instance, (int Spawn, int Consumables, int Upgrades, int HealthPacks)? __state)
        {
            if (__state is not { } original) return;
            (__instance.itemSpawnTargetAmount, __instance.itemConsumablesAmount,
             __instance.itemUpgradesAmount, __instance.itemHealthPacksAmount) = original;
        }

        /// <summary>
        /// Zero and negative counts pass through unchanged; the product is taken as a long and
        /// capped at int.MaxValue, so 4 with multiplier 3 gives 12.
        /// </summary>
        private static int Scale(int count, int multiplier) =>
            count > 0 ? (int)Math.Min(int.MaxValue, (long)count * multiplier) : count;
    }
}
