/*
 * Gives host-side damage protection to scene items in two ways: three config switches protect
 * whole categories (valuables, orbs and cosmetic boxes), and a weak table marks single objects.
 * Two Harmony prefixes skip the game's break and impact handlers whenever Protects says a target
 * is covered. Only the instance most recently passed to Install is consulted. After Uninstall
 * clears it, configuration and per-item requests report the feature as unavailable.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using RoomTools.Game;
using UnityEngine;

namespace RoomTools.Features.Items;

internal sealed class SceneItemProtection {
    private static SceneItemProtection instance;
    internal ConfigEntry<bool> Valuables { get; }
    internal ConfigEntry<bool> Orbs { get; }
    internal ConfigEntry<bool> CosmeticBoxes { get; }
    /// <summary>
    /// An object counts as protected when its GameObject is a key in this table; the stored value
    /// is never used. Because the table holds weak keys, marks do not keep destroyed objects alive
    /// and disappear with them.
    /// </summary>
    private readonly ConditionalWeakTable<GameObject, object> individuallyProtected = new();

    internal SceneItemProtection(ConfigFile config) {
        Valuables = config.Bind("Items", "ProtectValuables", false, "Prevent damage to regular valuables.");
        Orbs = config.Bind("Items", "ProtectEnemyOrbs", false, "Prevent damage to enemy orbs.");
        CosmeticBoxes = config.Bind("Items", "ProtectCosmeticBoxes", false, "Prevent damage to cosmetic boxes.");
    }

    private bool Available => instance == this;
    /// <summary>
    /// Null means configuration is allowed, which is the case when no room exists or when a host
    /// room exists. Being inside a room without a host room returns "midRunHostOnly".
    /// </summary>
    internal string ConfigurationBlockReason => Available
        ? RoomControls.CurrentRoom == null || RoomControls.HostRoom != null
            ? null : "midRunHostOnly"
        : "sceneItemProtectionUnavailable";

    internal bool IsIndividuallyProtected(PhysGrabObject obj) => obj != null
        && individuallyProtected.TryGetValue(obj.gameObject, out _);
    /// <summary>
    /// The checks run in a fixed order and the first failure wins: unavailable instance, item
    /// moving disabled, object destroyed, dead or inactive, and finally a category other than
    /// valuable, orb or cosmetic box.
    /// </summary>
    internal string IndividualProtectionBlockReason(PhysGrabObject obj) => !Available
        ? "sceneItemProtectionUnavailable"
        : !SceneItems.CanMoveItems
            ? "sceneItemMoveUnavailable"
            : !obj || obj.dead || !obj.isActiveAndEnabled
                ? "sceneItemGone"
                : SceneItems.Classify(obj, out _) is SceneItems.Kind.Valuable or SceneItems.Kind.Orb
                    or SceneItems.Kind.CosmeticBox
                    ? null : "sceneItemProtectionUnavailable";
    internal string SetIndividualProtection(PhysGrabObject obj, bool enabled) {
        string rejected = IndividualProtectionBlockReason(obj);
        if (rejected != null) return rejected;
        // GetOrCreateValue adds the key only if it is missing, so enabling twice leaves a single
        // mark. Removing a key that is not present has no effect.
        if (enabled) individuallyProtected.GetOrCreateValue(obj.gameObject);
        else individuallyProtected.Remove(obj.gameObject);
        return null;
    }

    internal void Install(Harmony harmony) {
        harmony.PatchAll(typeof(ValuableDamage));
        harmony.PatchAll(typeof(BoxDamage));
        instance = this;
    }

    internal void Uninstall() {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Returns false except on the master client or in single player while a GameManager exists.
    /// Protection granted after a move applies even when no instance is installed. Per-item marks
    /// are checked before the category switches. When all three switches are off, the method
    /// returns before calling Classify.
    /// </summary>
    private static bool Protects(Component target) {
        // Reads the static field once so that every later check in this call uses the same
        // instance.
        var current = instance;
        if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        if (SceneItems.IsProtectedAfterMove(target.gameObject)) return true;
        if (current == null) return false;
        if (current.individuallyProtected.TryGetValue(target.gameObject, out _)) return true;
        if (!current.Valuables.Value && !current.Orbs.Value && !current.CosmeticBoxes.Value) return false;
        return SceneItems.Classify(target, out _) switch {
            SceneItems.Kind.Valuable => current.Valuables.Value,
            SceneItems.Kind.Orb => current.Orbs.Value,
            SceneItems.Kind.CosmeticBox => current.CosmeticBoxes.Value,
            _ => false
        };
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break",
        typeof(float), typeof(Vector3), typeof(int), typeof(bool))]
    private static class ValuableDamage {
        /// <summary>
        /// A Harmony prefix that returns false skips the original Break, so a protected object
        /// takes no break damage.
        /// </summary>
        private static bool Prefix(PhysGrabObjectImpactDetector __instance) => !Protects(__instance);
    }

    [HarmonyPatch(typeof(NotValuableObject), "Impact")]
    private static class BoxDamage {
        /// <summary>
        /// Skips the original NotValuableObject.Impact for protected targets in the same way.
        /// </summary>
        private static bool Prefix(NotValuableObject __instance) => !Protects(__instance);
    }
}
