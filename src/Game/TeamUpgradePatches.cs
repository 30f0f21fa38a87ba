/*
 * Connects game events to the shared TeamUpgrades instance: upgrade item use, players entering the
 * room, avatar stat registration, stat sync, and run or save stat loads. Install must be called
 * with a Harmony instance; it checks the needed API first and then applies each nested patch
 * class. Every hook does nothing when no TeamUpgrades instance exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game;

/// <summary>Keeps native upgrade application paired with shared team tiers.</summary>
internal static class TeamUpgradePatches
{
    internal static void Install(Harmony harmony)
    {
        // Throws before any patch is applied if the required fields or an RPC-marked
        // TesterUpgradeCommandRPC are missing, so a partial set of hooks is never installed.
        if (!TeamUpgrades.HasRequiredFields ||
            AccessTools.Method(typeof(PunManager), "TesterUpgradeCommandRPC") is not
                { } rpc || !rpc.IsDefined(typeof(PunRPC), false))
        {
            throw new InvalidOperationException(
                "The native team upgrade API is unavailable.");
        }

        // Only private nested types are returned, and these are the patch classes declared below.
        foreach (var type in typeof(TeamUpgradePatches).GetNestedTypes(
                     BindingFlags.NonPublic))
        {
            harmony.PatchAll(type);
        }
    }

    [HarmonyPatch(typeof(ItemUpgrade), "PlayerUpgrade")]
    private static class ShareItemUse
    {
        /// <summary>
        /// Captures the purchase only when the upgrade has not been applied yet and the item toggle
        /// exists and is on; in every other case the state stays null and the postfix does nothing.
        /// </summary>
        private static void Prefix(ItemUpgrade __instance, ItemToggle ___itemToggle,
            bool ___upgradeDone, ref (int viewID, string stat, int amount, int? before)? __state)
        {
            if (!___upgradeDone && (bool)___itemToggle && ___itemToggle.toggleState &&
                TeamUpgrades.Instance is { } sharedUpgrades)
            {
                __state = sharedUpgrades.ReadPurchase(__instance, ___itemToggle);
            }
        }

        /// <summary>
        /// Finishes only when the native call actually set upgradeDone, so each shared purchase is
        /// paired with one native application, and the before value read in the prefix is passed
        /// along.
        /// </summary>
        private static void Postfix(bool ___upgradeDone,
            ref (int viewID, string stat, int amount, int? before)? __state)
        {
            if (___upgradeDone && __state is { } purchase)
            {
                TeamUpgrades.Instance?.FinishPurchase(purchase.viewID, purchase.stat,
                    purchase.amount, purchase.before);
            }
        }
    }

    [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnPlayerEnteredRoom))]
    private static class PlayerEntered
    {
        private static void Postfix(Player __0) =>
            TeamUpgrades.Instance?.OnPlayerEntered(__0);
    }

    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.AddToStatsManagerForced))]
    private static class AvatarRegistered
    {
        private static void Postfix(PlayerAvatar __instance) =>
            TeamUpgrades.Instance?.PreparePlayer(__instance);
    }

    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SyncAllDictionaries),
        new[] { typeof(bool) })]
    private static class BeforeStatsSync
    {
        // Runs before the native dictionary sync, so the snapshot is prepared ahead of it.
        private static void Prefix() =>
            TeamUpgrades.Instance?.PrepareNativeSnapshot();
    }

    /// <summary>Applies the team snapshot after native run and save stats load.</summary>
    [HarmonyPatch]
    private static class RunStatsReplaced
    {
        /// <summary>
        /// Loading a save and resetting all stats share this single postfix.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(StatsManager), nameof(StatsManager.LoadGame));
            yield return AccessTools.Method(typeof(StatsManager),
                nameof(StatsManager.ResetAllStats));
        }

        private static void Postfix() =>
            TeamUpgrades.Instance?.ResetTeamLevels();
    }
}
