/*
 * Changes dollar orbs dropped by enemies on the host: orbs that touch merge into one carrying the
 * summed value, and each enemy's drop limit can be lifted. Install applies each patch on its own,
 * logging and recording a failure instead of throwing. The merge patch is applied only when the
 * reflected value fields have the expected types. Both patches step aside whenever a plugin with
 * the matching id is loaded, and BlockReason turns the same checks into a UI key. Merges run only
 * on the master client or in singleplayer, and the new value reaches all clients by buffered RPC
 * before the absorbed orb is destroyed.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using BepInEx.Bootstrap;
using RoomTools.Game;

namespace RoomTools.Features.Items;

/// <summary>Owns host-only changes to enemy-created dollar orbs.</summary>
internal sealed class EnemyOrbRules {
    private const string MergePlugin = "ExampleModder.EnemyOrbMerge";
    private const string DropCapPlugin = "SampleModder.OrbCap";
    /// <summary>
    /// True only when the impact-effect method exists with this exact signature and is marked as a
    /// PUN RPC; the multiplayer merge sends that RPC only when this is true.
    /// </summary>
    private static readonly bool HasImpactEffectRpc = AccessTools.DeclaredMethod(
            typeof(PhysGrabObjectImpactDetector), "ImpactEffectRPC",
            new[] { typeof(Vector3), typeof(PhotonMessageInfo) })
        ?.IsDefined(typeof(PunRPC), false) == true;
    /// <summary>
    /// Read by reflection; null when the field is missing, and then Install does not enable the
    /// merge patch.
    /// </summary>
    private static readonly System.Reflection.FieldInfo CurrentValue =
        AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
    private static readonly System.Reflection.FieldInfo Committed =
        AccessTools.Field(typeof(ValuableObject), "committedToExtraction");

    private static EnemyOrbRules instance;
    private bool mergeInstalled;
    private bool dropCapInstalled;

    internal EnemyOrbRules(ConfigFile config) {
        Merge = config.Bind("Items", "MergeEnemyOrbs", false,
            "Merge touching enemy drop orbs.");
        RemoveDropCap = config.Bind("Items", "RemoveEnemyOrbDropCap", false,
            "Remove each enemy's orb drop limit.");
    }

    internal ConfigEntry<bool> Merge { get; }
    internal ConfigEntry<bool> RemoveDropCap { get; }

    internal void Install(Harmony harmony, ManualLogSource logger) {
        // A patch that fails is logged and reported as false, so the other rule can still install
        // and BlockReason can mark the failed one unavailable.
        bool TryInstall(Type patch) {
            try {
                harmony.PatchAll(patch);
                return true;
            } catch (Exception exception) {
                logger.LogWarning($"Could not install {patch.Name}: {exception}");
                return false;
            }
        }

        mergeInstalled = CurrentValue?.FieldType == typeof(float)
            && Committed?.FieldType == typeof(bool)
            && TryInstall(typeof(OrbCollision));
        dropCapInstalled = TryInstall(typeof(OrbDropCap));
        instance = this;
    }

    /// <summary>
    /// Clears the shared instance only if it is still this one, so a newer installed instance is
    /// left alone.
    /// </summary>
    internal void Uninstall() {
        if (instance == this) {
            instance = null;
        }
    }

    /// <summary>
    /// Null means the setting may be changed; anything else is a localization key. In a mid-run
    /// room that is not a host room, both rules are blocked first. Any setting other than Merge is
    /// treated as the drop-cap rule.
    /// </summary>
    internal string BlockReason(ConfigEntry<bool> setting)
        => RoomControls.CurrentRoom != null && RoomControls.HostRoom == null
            ? "midRunHostOnly"
            : setting == Merge
                ? !Chainloader.PluginInfos.ContainsKey(MergePlugin)
                    ? mergeInstalled ? null : "orbRuleUnavailable"
                    : "orbMergeExternal"
                : !Chainloader.PluginInfos.ContainsKey(DropCapPlugin)
                    ? dropCapInstalled ? null : "orbRuleUnavailable"
                    : "orbDropCapExternal";

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    private static class OrbDropCap {
        private static System.Collections.Generic.IEnumerable<CodeInstruction>
                Transpiler(
                    System.Collections.Generic.IEnumerable<CodeInstruction> source) {
            // Requires exactly one load of spawnValuableMax in Despawn. Finding none or several
            // throws, which TryInstall catches, so the cap rule stays uninstalled rather than
            // patching the wrong place.
            var instructions = new System.Collections.Generic.List<CodeInstruction>(
                source);
            var cap = AccessTools.Field(typeof(EnemyHealth), "spawnValuableMax");
            int index = instructions.FindIndex(instruction =>
                instruction.LoadsField(cap));
            if (index < 0 || instructions.FindLastIndex(instruction =>
                    instruction.LoadsField(cap)) != index) {
                throw new InvalidOperationException(
                    "Expected one enemy orb drop limit in Despawn.");
            }
            // The inserted call takes the loaded limit off the stack and pushes EffectiveCap's
            // result in its place.
            instructions.Insert(index + 1, CodeInstruction.Call(typeof(OrbDropCap),
                nameof(EffectiveCap)));
            return instructions;
        }

        /// <summary>
        /// Returns int.MaxValue only while the rule is installed and switched on and no other cap
        /// plugin is loaded; otherwise the game's limit passes through unchanged.
        /// </summary>
        private static int EffectiveCap(int original) {
            EnemyOrbRules rules = instance;
            return rules != null && rules.dropCapInstalled
                    && rules.RemoveDropCap.Value
                    && !Chainloader.PluginInfos.ContainsKey(DropCapPlugin)
                ? int.MaxValue
                : original;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector),
        nameof(PhysGrabObjectImpactDetector.OnCollisionStay))]
    private static class OrbCollision {
        private const string ImpactEffectRpc = "ImpactEffectRPC";

        /// <summary>
        /// Returning true lets the original collision handling run, so any pair of objects that
        /// fails a precondition is left to the game.
        /// </summary>
        private static bool Prefix(PhysGrabObjectImpactDetector __instance,
                Collision __0, PhysGrabObject ___physGrabObject,
                ValuableObject ___valuableObject) {
            EnemyOrbRules rules = instance;
            if (rules == null || !rules.mergeInstalled
                    || !rules.Merge.Value
                    || !GameManager.instance
                    || !SemiFunc.IsMasterClientOrSingleplayer()
                    || Chainloader.PluginInfos.ContainsKey(MergePlugin)
                    || !___valuableObject || !___physGrabObject
                    || !__instance.TryGetComponent(out EnemyValuable _)) {
                return true;
            }
            Collider collider = __0.collider;
            if (!collider) {
                return true;
            }
            PhysGrabObject other = collider.GetComponentInParent<PhysGrabObject>();
            if (!other || other == ___physGrabObject
                    || !other.TryGetComponent(out EnemyValuable _)
                    || !other.TryGetComponent(out ValuableObject otherValuable)) {
                return true;
            }
            // Returning false skips the original handler for dead orbs, so an orb already absorbed
            // gets no further impact handling.
            if (___physGrabObject.dead || other.dead) {
                return false;
            }
            return !TryMerge(___physGrabObject, ___valuableObject, other,
                otherValuable, __0);
        }

        private static bool TryMerge(PhysGrabObject first,
                ValuableObject firstValuable, PhysGrabObject second,
                ValuableObject secondValuable, Collision contact) {
            // Both orbs must be active, not committed to extraction, and hold a positive value; a
            // reflected read that has another type also fails the pattern.
            if (!first.isActiveAndEnabled || !second.isActiveAndEnabled
                    || Committed?.GetValue(firstValuable) is not false
                    || Committed?.GetValue(secondValuable) is not false
                    || CurrentValue?.GetValue(firstValuable) is not float firstValue
                    || firstValue <= 0
                    || CurrentValue?.GetValue(secondValuable) is not float secondValue
                    || secondValue <= 0) {
                return false;
            }

            bool firstHeld = SceneItems.IsHeld(first);
            bool secondHeld = SceneItems.IsHeld(second);
            // Picks which orb survives and moves it into first. When exactly one orb is held, the
            // held one survives; otherwise the one with the larger value does. Example: a held 50
            // touching a loose 200 keeps the held orb, which ends at 250.
            if (firstHeld != secondHeld ? secondHeld : secondValue > firstValue) {
                (second, first) = (first, second);
                firstValuable = secondValuable;
            }

            float merged = firstValue + secondValue;
            // Two very large values can overflow to infinity; such a pair is left unmerged.
            if (float.IsInfinity(merged)) {
                return false;
            }
            bool multiplayer = GameManager.Multiplayer();
            PhotonView survivorView = null;
            PhotonView absorbedView = null;
            if (multiplayer) {
                // In multiplayer both orbs need valid views, and the absorbed one must be a room
                // object owned here before PhotonNetwork.Destroy is called on it. A pair that
                // misses any of these is not merged.
                if (!first.TryGetComponent(out survivorView)
                        || survivorView == null || survivorView.ViewID == 0
                        || !second.TryGetComponent(out absorbedView)
                        || absorbedView == null || !absorbedView.IsRoomView
                        || !absorbedView.IsMine || absorbedView.InstantiationId == 0
                        || !PhotonNetwork.InRoom) {
                    return false;
                }
                // AllBuffered, so players who join later also receive the merged value.
                survivorView.RPC("DollarValueSetRPC", RpcTarget.AllBuffered, merged);
            } else {
                firstValuable.DollarValueSetRPC(merged,
                    default(PhotonMessageInfo));
            }

            Vector3 point = contact.contactCount > 0
                ? contact.GetContact(0).point
                : (first.transform.position + second.transform.position) * 0.5f;
            // Marking the absorbed orb dead before it is destroyed makes any further collision
            // callbacks for it return through the dead check above.
            second.dead = true;
            if (RoundDirector.instance) {
                // Removes the absorbed orb from the haul list so the list holds no destroyed
                // object.
                RoundDirector.instance.dollarHaulList.Remove(
                    second.gameObject);
            }

            if (multiplayer) {
                PhotonNetwork.Destroy(absorbedView);
            } else {
                UnityEngine.Object.Destroy(second.gameObject);
            }
            // The effect plays locally in singleplayer, and in multiplayer is sent to everyone
            // only when that RPC exists.
            if (AssetManager.instance) {
                if (!multiplayer) {
                    AssetManager.instance.PhysImpactEffect(point);
                } else if (HasImpactEffectRpc) {
                    survivorView.RPC(ImpactEffectRpc, RpcTarget.All, point);
                }
            }
            return true;
        }
    }
}
