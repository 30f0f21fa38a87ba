/*
 * Adds two optional host rules for valuables dropped by enemies (orbs): lifting the per-enemy drop
 * limit in EnemyParent.Despawn, and merging two touching orbs into one that carries their combined
 * value. Install applies each patch separately and records which ones succeeded. The merge patch
 * is attempted only when both reflected fields exist with the expected types. Both patches read
 * the static instance and stand aside while the matching external plugin is loaded. BlockReason
 * reports the same conditions to the settings page as localization keys.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using RoomTools.Game;

namespace RoomTools.Features.Items;

internal sealed class EnemyOrbRules
{
    private const string MergePlugin = "SampleModder.EnemyOrbMerge";
    private const string DropCapPlugin = "OtherModder.OrbCap";
    /// <summary>
    /// Read by reflection; a null or wrongly typed field leaves mergeInstalled false.
    /// </summary>
    private static readonly FieldInfo CurrentValue = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
    private static readonly FieldInfo Committed = AccessTools.Field(typeof(ValuableObject), "committedToExtraction");
    private static EnemyOrbRules instance;
    private bool mergeInstalled;
    private bool dropCapInstalled;

    internal ConfigEntry<bool> Merge { get; }
    internal ConfigEntry<bool> RemoveDropCap { get; }

    internal EnemyOrbRules(ConfigFile config)
    {
        Merge = config.Bind("Items", "MergeEnemyOrbs", false, "Merge touching enemy drop orbs.");
        RemoveDropCap = config.Bind("Items", "RemoveEnemyOrbDropCap", false, "Remove each enemy's orb drop limit.");
    }

    internal void Install(Harmony harmony, ManualLogSource logger)
    {
        // Patch failures are logged and swallowed, so one broken patch still leaves the other rule
        // usable.
        bool TryInstall(Type patch)
        {
            try { harmony.PatchAll(patch); return true; }
            catch (Exception error) { logger.LogWarning($"Could not install {patch.Name}: {error}"); return false; }
        }
        mergeInstalled = CurrentValue?.FieldType == typeof(float) && Committed?.FieldType == typeof(bool) && TryInstall(typeof(OrbCollision));
        dropCapInstalled = TryInstall(typeof(OrbDropCap));
        instance = this;
    }

    internal void Uninstall()
    {
        // Clears the instance only if it is still this object, so removing an older copy cannot
        // unset a newer one.
        if (ReferenceEquals(instance, this)) instance = null;
    }

    internal string BlockReason(ConfigEntry<bool> setting)
    {
        // Checks run in this order: mid-run non-host, external plugin, failed install. A null
        // result means the setting may be changed, and any setting other than Merge is judged as
        // the drop-cap rule.
        if (RoomControls.CurrentRoom != null && RoomControls.HostRoom == null) return "midRunHostOnly";
        return ReferenceEquals(setting, Merge)
            ? Chainloader.PluginInfos.ContainsKey(MergePlugin) ? "orbMergeExternal" : mergeInstalled ? null : "orbRuleUnavailable"
            : Chainloader.PluginInfos.ContainsKey(DropCapPlugin) ? "orbDropCapExternal" : dropCapInstalled ? null : "orbRuleUnavailable";
    }

    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    private static class OrbDropCap
    {
        // Keep the other enemy despawn rewards intact while allowing each enemy its full orb capacity.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            // After the single load of spawnValuableMax, a call to EffectiveCap is inserted so the
            // loaded value passes through it. Finding no load, or more than one, throws;
            // TryInstall catches that and leaves dropCapInstalled false.
            var instructions = new List<CodeInstruction>(source);
            var cap = AccessTools.Field(typeof(EnemyHealth), "spawnValuableMax");
            var index = instructions.FindIndex(instruction => instruction.LoadsField(cap));
            if (index < 0 || instructions.FindLastIndex(instruction => instruction.LoadsField(cap)) != index)
                throw new InvalidOperationException("Expected one enemy orb drop limit in Despawn.");

            instructions.Insert(index + 1, CodeInstruction.Call(typeof(OrbDropCap), nameof(EffectiveCap)));
            return instructions;
        }

        /// <summary>
        /// Returns int.MaxValue as an effectively unlimited cap when the rule applies, and the
        /// game's own limit otherwise.
        /// </summary>
        private static int EffectiveCap(int original)
        {
            var rules = instance;
            return rules?.dropCapInstalled == true && rules.RemoveDropCap.Value && !Chainloader.PluginInfos.ContainsKey(DropCapPlugin)
                ? int.MaxValue
                : original;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
    private static class OrbCollision
    {
        /// <summary>
        /// Evaluated once. The impact effect is sent over the network only if this method exists
        /// with the PunRPC attribute.
        /// </summary>
        private static readonly bool HasImpactEffectRpc = AccessTools.DeclaredMethod(
            typeof(PhysGrabObjectImpactDetector), "ImpactEffectRPC",
            new[] { typeof(Vector3), typeof(PhotonMessageInfo) })?.IsDefined(typeof(PunRPC), false) == true;
        private const string ImpactEffectRpc = "ImpactEffectRPC";

        /// <summary>
        /// Returning true runs the original OnCollisionStay and false skips it. Merging is
        /// considered only for the host with the rule on, no external merge plugin, and enemy
        /// valuables on both sides.
        /// </summary>
        private static bool Prefix(PhysGrabObjectImpactDetector __instance, Collision __0,
            PhysGrabObject ___physGrabObject, ValuableObject ___valuableObject)
        {
            var rules = instance;
            if (rules?.mergeInstalled != true || !rules.Merge.Value || !GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()
                || Chainloader.PluginInfos.ContainsKey(MergePlugin) || !___valuableObject || !___physGrabObject
                || !__instance.TryGetComponent(out EnemyValuable _)) return true;
            var collider = __0.collider;
            if (!collider) return true;
            var other = collider.GetComponentInParent<PhysGrabObject>();
            if (!other || ReferenceEquals(other, ___physGrabObject) || !other.TryGetComponent(out EnemyValuable _)
                || !other.TryGetComponent<ValuableObject>(out var otherValuable)) return true;
            // If either orb is already marked dead by an earlier merge, the original collision
            // handling is skipped.
            if (___physGrabObject.dead || other.dead) return false;
            return !TryMerge(___physGrabObject, ___valuableObject, other, otherValuable, __0);
        }

        private static bool TryMerge(PhysGrabObject first, ValuableObject firstValuable, PhysGrabObject second,
            ValuableObject secondValuable, Collision contact)
        {
            // Both orbs must be active, not committed to extraction, and have positive values; "is
            // not false" also rejects a null from reflection.
            if (!first.isActiveAndEnabled || !second.isActiveAndEnabled
                || Committed?.GetValue(firstValuable) is not false
                || Committed?.GetValue(secondValuable) is not false
                || CurrentValue?.GetValue(firstValuable) is not float firstValue
                || firstValue <= 0f || CurrentValue?.GetValue(secondValuable) is not float secondValue || secondValue <= 0f)
                return false;
            var firstHeld = SceneItems.IsHeld(first);
            var secondHeld = SceneItems.IsHeld(second);
            // If exactly one orb is held, the held one survives; otherwise the higher value
            // survives, and the first wins a tie. Example: unheld orbs of 200 and 500 swap, so the
            // 500 orb becomes 700 and the other is removed.
            if (firstHeld != secondHeld ? secondHeld : secondValue > firstValue)
            {
                (first, second) = (second, first);
                firstValuable = secondValuable;
            }
            var combined = firstValue + secondValue;
            // A sum that overflows to infinity cancels the merge.
            if (float.IsInfinity(combined)) return false;

            var networked = GameManager.Multiplayer();
            PhotonView firstView = null, secondView = null;
            if (networked)
            {
                // In multiplayer the survivor needs a valid view ID, and the removed orb must be a
                // locally owned room view with a nonzero InstantiationId before
                // PhotonNetwork.Destroy is used.
                if (!first.TryGetComponent(out firstView) || firstView == null || firstView.ViewID == 0
                    || !second.TryGetComponent(out secondView) || secondView == null || !secondView.IsRoomView
                    || !secondView.IsMine || secondView.InstantiationId == 0 || !PhotonNetwork.InRoom) return false;
                // AllBuffered also delivers the new value to players who join later.
                firstView.RPC("DollarValueSetRPC", RpcTarget.AllBuffered, combined);
            }
            else firstValuable.DollarValueSetRPC(combined, default);

            // Uses the first contact point, or the midpoint of the two orbs when the collision
            // reports none.
            var point = contact.contactCount > 0 ? contact.GetContact(0).point
                : (first.transform.position + second.transform.position) * 0.5f;
            // Marking it dead first makes further collision callbacks for this orb return early at
            // the dead check.
            second.dead = true;
            if (RoundDirector.instance) RoundDirector.instance.dollarHaulList.Remove(second.gameObject);
            if (networked) PhotonNetwork.Destroy(secondView);
            else UnityEngine.Object.Destroy(second.gameObject);
            if (AssetManager.instance)
            {
                if (!networked) AssetManager.instance.PhysImpactEffect(point);
                else if (HasImpactEffectRpc) firstView.RPC(ImpactEffectRpc, RpcTarget.All, point);
            }
            return true;
        }
    }
}
