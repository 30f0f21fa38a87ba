/*
 * Hooks game methods so the team upgrade component hears about upgrade purchases, joining or
 * registered players, stats syncs and stats reloads. Each hook forwards through
 * TeamUpgrades.Instance and does nothing when there is none.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace RoomTools.Game;

internal static class TeamUpgradePatches
{
    public static void Install(Harmony harmony)
    {
        // If either the component's required fields or a PunRPC-marked TesterUpgradeCommandRPC is
        // missing, it throws before any patch is applied.
        if (!TeamUpgrades.HasRequiredFields || AccessTools.Method(typeof(PunManager), "TesterUpgradeCommandRPC") is not { } command || !command.IsDefined(typeof(PunRPC), false))
            throw new System.InvalidOperationException("The native team upgrade API is unavailable.");
        // Every private nested class below is patched, so a new one is registered automatically.
        foreach (var patch in typeof(TeamUpgradePatches).GetNestedTypes(System.Reflection.BindingFlags.NonPublic))
            harmony.PatchAll(patch);
    }

    [HarmonyPatch(typeof(ItemUpgrade), nameof(ItemUpgrade.PlayerUpgrade))]
    private static class ShareItemUse
    {
        /// <summary>
        /// Reads the purchase only while the upgrade is not yet done and its toggle is on, and
        /// passes it to the postfix through __state.
        /// </summary>
        private static void Prefix(ItemUpgrade __instance, ItemToggle ___itemToggle, bool ___upgradeDone, ref (int Index, string LevelKey, int Cost, int? Refund)? __state)
        {
            if (!___upgradeDone && ___itemToggle && ___itemToggle.toggleState && TeamUpgrades.Instance is { } upgrades) __state = upgrades.ReadPurchase(__instance, ___itemToggle);
        }
        /// <summary>
        /// Finishes only if the original call marked the upgrade done, so an incomplete use records
        /// nothing.
        /// </summary>
        private static void Postfix(bool ___upgradeDone, (int Index, string LevelKey, int Cost, int? Refund)? __state)
        {
            if (___upgradeDone && __state.HasValue) TeamUpgrades.Instance?.FinishPurchase(__state.Value.Index, __state.Value.LevelKey, __state.Value.Cost, __state.Value.Refund);
        }
    }

    [HarmonyPatch(typeof(NetworkManager), "OnPlayerEnteredRoom")] private static class PlayerEntered { private static void Postfix(Player __0) => TeamUpgrades.Instance?.OnPlayerEntered(__0); }
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.AddToStatsManagerForced))] private static class AvatarRegistered { private static void Postfix(PlayerAvatar __instance) => TeamUpgrades.Instance?.PreparePlayer(__instance); }
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SyncAllDictionaries), typeof(bool))] private static class BeforeStatsSync { private static void Prefix() => TeamUpgrades.Instance?.PrepareNativeSnapshot(); }

    [HarmonyPatch]
    private static class RunStatsReplaced
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(StatsManager), nameof(StatsManager.LoadGame));
            yield return AccessTools.Method(typeof(StatsManager), nameof(StatsManager.ResetAllStats));
        }
        /// <summary>
        /// Loading or resetting stats replaces them, so team levels are reset after either.
        /// </summary>
        private static void Postfix() => TeamUpgrades.Instance?.ResetTeamLevels();
    }
}
