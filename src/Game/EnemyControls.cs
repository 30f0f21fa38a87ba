/*
 * Gives the host, or a peer allowed to make admin requests, control over enemies in a level:
 * freezing them, shielding them from damage, killing them through the game's own death routine,
 * blocking respawn of enemies killed from the menu, and multiplying per-wave spawn counts. Private
 * game members are reached by reflection, and each feature reports itself unavailable when a
 * member it needs was not found. Harmony prefixes check the shared Frozen, Protected and MenuKills
 * collections to veto hits, damage and spawns. A freeze lasts only while RefreshFreezes keeps
 * being called with the current time, because it re-applies the hold.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RoomTools.Game;

internal static class EnemyControls
{
    internal const int MaximumMultiplier = 5;

    /// <summary>
    /// Seconds applied to each freeze, stun, navigation stop and spawn-timer pause; refreshes every
    /// 0.75 s renew it before it lapses.
    /// </summary>
    private const float FreezeDuration = 1.25f;

    /// <summary>
    /// RefreshFreezes skips its pass until this time; setting it to 0 makes the next call run at
    /// once.
    /// </summary>
    private static float nextFreezeRefresh;
    private static bool freezeAvailable;

    private static readonly FieldInfo CurrentHealth = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
    private static readonly FieldInfo Dying = AccessTools.Field(typeof(EnemyHealth), "deadImpulse");
    private static readonly FieldInfo Dead = AccessTools.Field(typeof(EnemyHealth), "dead");
    private static readonly MethodInfo Death = AccessTools.DeclaredMethod(
        typeof(EnemyHealth), "Death", [typeof(Vector3)]);
    /// <summary>
    /// The weak tables hold no strong reference to their keys, so destroyed enemies drop out on
    /// their own; only whether a key is present matters.
    /// </summary>
    private static readonly ConditionalWeakTable<EnemyHealth, object> Protected = new();
    private static readonly ConditionalWeakTable<EnemyParent, object> MenuKills = new();

    private static readonly FieldInfo Body = AccessTools.Field(typeof(EnemyParent), "Enemy");
    private static readonly AccessTools.FieldRef<EnemyParent, bool> SpawnedState =
        AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");

    private static readonly FieldInfo StunState = AccessTools.Field(typeof(Enemy), "StateStunned");
    private static readonly FieldInfo Navigation = AccessTools.Field(typeof(Enemy), "NavMeshAgent");

    private static readonly FieldInfo NavigationStopTimer = AccessTools.Field(
        typeof(EnemyNavMeshAgent), "StopTimer");

    /// <summary>
    /// A strong dictionary, so entries leave only on despawn, a failed refresh, unfreezing or
    /// ResetFreezes.
    /// </summary>
    private static readonly Dictionary<Enemy, (EnemyParent Parent, EnemyHealth Health)> Frozen = [];

    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.CanHit))]
    private static class FrozenDamage
    {
        /// <summary>
        /// Returning false skips the original CanHit, so a frozen enemy's hurt colliders hit
        /// nothing.
        /// </summary>
        private static bool Prefix(HurtCollider __instance) =>
            !IsFrozen(__instance.enemyHost);
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    private static class ForgetOnDespawn
    {
        private static void Prefix(EnemyParent __instance)
        {
            // The count check avoids the reflection read when nothing is frozen.
            if (Frozen.Count > 0 && Body?.GetValue(__instance) is Enemy enemy && enemy)
            {
                Frozen.Remove(enemy);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Spawn))]
    internal static class MenuKillRespawn
    {
        /// <summary>
        /// Returning false skips Spawn for any parent marked by PreventRespawnAfterMenuKill until
        /// ResetMenuKills runs; SpawnRPC is blocked the same way below.
        /// </summary>
        private static bool Prefix(EnemyParent __instance) => !MenuKills.TryGetValue(__instance, out _);
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.SpawnRPC))]
    internal static class MenuKillRespawnRpc
    {
        private static bool Prefix(EnemyParent __instance) => !MenuKills.TryGetValue(__instance, out _);
    }

    [HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.Hurt))]
    private static class Damage
    {
        /// <summary>
        /// Protected enemies skip Hurt entirely, so no damage reaches them.
        /// </summary>
        private static bool Prefix(EnemyHealth __instance) => !IsProtected(__instance);
    }

    [HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.AmountSetup))]
    internal static class SpawnCounts
    {
        /// <summary>
        /// Scales only when configuration is allowed and the multiplier is above 1: a count of 3
        /// with multiplier 4 becomes 12, otherwise the count passes through unchanged.
        /// </summary>
        private static int Scale(int count) =>
            CanConfigure && SpawnMultiplier is { Value: > 1 } ? count * SpawnMultiplier.Value : count;

        // Normal amount setup recalculates from these level-local numbers before every wave.
        // Patch every code path that writes them instead of only the copy being enqueued.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            FieldInfo[] fields = new[] { "currentRoamerAmount", "currentHunterAmount" }
                .Select(name => AccessTools.DeclaredField(typeof(EnemyDirector), name)).ToArray();
            List<CodeInstruction> instructions = source.ToList();
            // Exactly two stores to each field are expected; if the method body differs, every
            // instruction passes through unchanged and spawn counts stay unscaled.
            if (!fields.All(field => field is not null
                                     && instructions.Count(instruction => instruction.StoresField(field)) == 2))
            {
                foreach (CodeInstruction instruction in instructions)
                {
                    yield return instruction;
                }

                yield break;
            }

            MethodInfo scale = AccessTools.DeclaredMethod(typeof(SpawnCounts), nameof(Scale));
            foreach (CodeInstruction instruction in instructions)
            {
                if (fields.Any(instruction.StoresField))
                {
                    // The call sits just before the store, so it takes the value on the stack and
                    // the store writes the scaled result.
                    yield return new CodeInstruction(OpCodes.Call, scale);
                }
                yield return instruction;
            }
        }
    }

    internal static ConfigEntry<int>? SpawnMultiplier { get; set; }

    internal static bool KillAvailable =>
        CurrentHealth is not null && Dying is not null && Dead is not null && Death is not null;

    /// <summary>
    /// True for the host or single player with a game manager and, in multiplayer, a joined Photon
    /// room, or whenever RoomAdmins allows admin requests.
    /// </summary>
    internal static bool CanConfigure =>
        (GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
         && (!GameManager.Multiplayer() || PhotonNetwork.InRoom))
        || RoomAdmins.CanAdminRequest;

    internal static bool CanKillInLevel => CanConfigure && RoundControls.CanGoToShop;
    internal static bool ProtectionAvailable { get; private set; }

    internal static void InstallFreeze(Harmony harmony)
    {
        harmony.PatchAll(typeof(FrozenDamage));
        harmony.PatchAll(typeof(ForgetOnDespawn));
        // Freezing is offered only when all four reflected fields resolved, because HoldFrozen
        // uses them without null checks.
        freezeAvailable = Body is not null && StunState is not null && Navigation is not null
                          && NavigationStopTimer is not null;
    }

    /// <summary>
    /// In multiplayer the enemy also needs a network view with a positive ID.
    /// </summary>
    internal static bool CanFreeze(EnemyParent? parent, Enemy? enemy, EnemyHealth? health) =>
        freezeAvailable && parent && parent!.isActiveAndEnabled && EnemyHealthSync.IsSpawned(parent)
        && enemy && enemy!.isActiveAndEnabled && !IsDyingOrDead(health)
        && (!GameManager.Multiplayer() || enemy.photonView && enemy.photonView.ViewID > 0);

    internal static bool IsFrozen(Enemy? enemy) => enemy && Frozen.ContainsKey(enemy!);

    internal static bool SetFrozen(EnemyParent parent, Enemy enemy, EnemyHealth health, bool enabled)
    {
        if (!CanKillInLevel || !CanFreeze(parent, enemy, health)) return false;
        // Unfreezing returns whether the enemy had been frozen.
        if (!enabled) return Frozen.Remove(enemy);
        // The hold is applied at once so the enemy stops before the first refresh pass.
        HoldFrozen(parent, enemy);
        Frozen[enemy] = (parent, health);
        return true;
    }

    internal static void RefreshFreezes(float now)
    {
        if (Frozen.Count == 0) return;
        if (!CanKillInLevel)
        {
            ResetFreezes();
            return;
        }

        if (now < nextFreezeRefresh) return;
        // Passes run at most every 0.75 s, shorter than FreezeDuration, so consecutive holds
        // overlap.
        nextFreezeRefresh = now + 0.75f;

        // Iterates a copy because entries are removed inside the loop.
        foreach (KeyValuePair<Enemy, (EnemyParent Parent, EnemyHealth Health)> frozen in Frozen.ToArray())
        {
            (EnemyParent parent, EnemyHealth health) = frozen.Value;
            if (CanFreeze(parent, frozen.Key, health)) HoldFrozen(parent, frozen.Key);
            else Frozen.Remove(frozen.Key);
        }
    }

    internal static void ResetFreezes()
    {
        Frozen.Clear();
        nextFreezeRefresh = 0;
    }

    internal static void UninstallFreeze()
    {
        freezeAvailable = false;
        ResetFreezes();
    }

    private static void HoldFrozen(EnemyParent parent, Enemy enemy)
    {
        // Freeze and navigation stop are re-issued only when their remaining time is under
        // FreezeDuration, so a longer one is never shortened; the stun is set on every call.
        if (enemy.FreezeTimer < FreezeDuration) enemy.Freeze(FreezeDuration);
        if (StunState.GetValue(enemy) is EnemyStateStunned stun && stun) stun.Set(FreezeDuration);
        if (Navigation.GetValue(enemy) is EnemyNavMeshAgent nav && nav &&
            NavigationStopTimer.GetValue(nav) is float stopTimer && stopTimer < FreezeDuration)
        {
            nav.Stop(FreezeDuration);
        }

        parent.SpawnedTimerPause(FreezeDuration);
    }

    /// <summary>
    /// True when either the dying impulse or the dead flag is set; a missing component gives false.
    /// </summary>
    internal static bool IsDyingOrDead(EnemyHealth? health) =>
        health && ((Dying?.GetValue(health) is true) || Dead?.GetValue(health) is true);

    /// <summary>
    /// Requires positive current health read by reflection, so a missing field makes every enemy
    /// count as not live.
    /// </summary>
    private static bool IsLive(EnemyHealth? health) =>
        health && health!.isActiveAndEnabled && !IsDyingOrDead(health)
               && CurrentHealth?.GetValue(health) is int current && current > 0
               && (!GameManager.Multiplayer()
                   || (health.TryGetComponent<PhotonView>(out PhotonView view) && view.ViewID > 0));

    internal static bool CanKill(EnemyHealth? health) =>
        KillAvailable && IsLive(health) && !IsProtected(health);

    internal static bool CanProtect(EnemyHealth? health) => ProtectionAvailable && IsLive(health);
    internal static bool IsProtected(EnemyHealth? health) =>
        health && Protected.TryGetValue(health!, out _);

    internal static bool SetProtected(EnemyHealth? health, bool enabled)
    {
        if (!CanKillInLevel || !CanProtect(health)) return false;
        // GetOrCreateValue adds the marker; enabling twice leaves a single entry.
        if (enabled) Protected.GetOrCreateValue(health!);
        else Protected.Remove(health!);
        return true;
    }

    internal static void InstallProtection(Harmony harmony)
    {
        harmony.PatchAll(typeof(Damage));
        ProtectionAvailable = true;
    }

    internal static void ResetProtection() => Protected.Clear();

    internal static void PreventRespawnAfterMenuKill(EnemyParent target)
    {
        // The marker makes both spawn prefixes refuse this parent; clearing Spawned and pushing
        // DespawnedTimer to float.MaxValue also take it out of the spawned state.
        MenuKills.GetOrCreateValue(target);
        SpawnedState(target) = false;
        target.DespawnedTimer = float.MaxValue;
    }

    internal static void ResetMenuKills() => MenuKills.Clear();

    internal static void UninstallProtection()
    {
        ProtectionAvailable = false;
        ResetProtection();
    }

    // Reducing the current HP and invoking the game's own death path keeps all host-synchronized
    // teardown, drops, audio, and multiplayer identity behavior.
    internal static bool TryKill(EnemyHealth? health)
    {
        // CanKill has already checked that the reflected members exist, that the enemy is live and
        // that it is not protected.
        if (!CanConfigure || !CanKill(health)) return false;
        EnemyHealth target = health!;
        // Saved so a failed death call can put the old value back.
        int previousHealth = (int)CurrentHealth!.GetValue(target);
        CurrentHealth.SetValue(target, 0);
        try
        {
            // The game's Death takes a direction vector; reflection wraps any exception it throws
            // in a TargetInvocationException.
            Death!.Invoke(target, [Vector3.up]);
            return true;
        }
        catch
        {
            // Health is restored only if the death path did not reach the dying or dead state, and
            // the exception still propagates.
            if (target && !IsDyingOrDead(target))
            {
                CurrentHealth.SetValue(target, previousHealth);
            }
            throw;
        }
    }
}
