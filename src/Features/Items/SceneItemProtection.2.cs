using BepInEx.Configuration;
using HarmonyLib;
using RoomTools.Game;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoomTools.Features.Items;

/// <summary>
/// Only the most recently installed instance is active; the damage patches read it through the
/// static field.
/// </summary>
internal sealed class SceneItemProtection
{
	private static SceneItemProtection instance;

	[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break", [
		typeof(float), typeof(Vector3), typeof(int), typeof(bool) ])]
	private static class ValuableDamage
	{
		/// <summary>
		/// Returning false skips the original Break, so protected objects take no break damage.
		/// </summary>
		private static bool Prefix(PhysGrabObjectImpactDetector __instance) =>
			!Protects(__instance);
	}

	[HarmonyPatch(typeof(NotValuableObject), nameof(NotValuableObject.Impact))]
	private static class BoxDamage
	{
		private static bool Prefix(NotValuableObject __instance) => !Protects(__instance);
	}

	internal ConfigEntry<bool> Valuables { get; }
	internal ConfigEntry<bool> Orbs { get; }
	internal ConfigEntry<bool> CosmeticBoxes { get; }

	/// <summary>
	/// Entries do not keep destroyed objects alive. The stored value is unused; a key being present
	/// marks protection.
	/// </summary>
	private readonly ConditionalWeakTable<GameObject, object> individuallyProtected = new();

	internal SceneItemProtection(ConfigFile config)
	{
		Valuables = config.Bind("Items", "ProtectValuables", false, "Prevent damage to regular valuables.");
		Orbs = config.Bind("Items", "ProtectEnemyOrbs", false, "Prevent damage to enemy orbs.");
		CosmeticBoxes = config.Bind("Items", "ProtectCosmeticBoxes", false, "Prevent damage to cosmetic boxes.");
	}

	/// <summary>
	/// True between Install and Uninstall for this instance only.
	/// </summary>
	private bool Available => instance == this;

	/// <summary>
	/// Settings are blocked when not installed. Outside a room, or when a host room is set, they
	/// are allowed; otherwise they are host-only mid-run.
	/// </summary>
	internal string ConfigurationBlockReason =>
		!Available ? "sceneItemProtectionUnavailable" :
		Game.RoomControls.CurrentRoom == null || Game.RoomControls.HostRoom != null ? null :
		"midRunHostOnly";

	internal bool IsIndividuallyProtected(PhysGrabObject obj) => obj != null && individuallyProtected.TryGetValue(obj.gameObject, out _);

	internal string IndividualProtectionBlockReason(PhysGrabObject obj)
	{
		if (!Available) return "sceneItemProtectionUnavailable";
		if (!SceneItems.CanMoveItems) return "sceneItemMoveUnavailable";
		if (!obj || obj.dead || !obj.isActiveAndEnabled) return "sceneItemGone";
		var kind = SceneItems.Classify(obj, out _);
		return kind is SceneItems.Kind.Valuable or SceneItems.Kind.Orb or SceneItems.Kind.CosmeticBox
			? null : "sceneItemProtectionUnavailable";
	}

	internal string SetIndividualProtection(PhysGrabObject obj, bool enabled)
	{
		if (IndividualProtectionBlockReason(obj) is { } block) return block;
		// Enabling twice or removing an absent key leaves the same state.
		if (enabled) individuallyProtected.GetOrCreateValue(obj.gameObject);
		else individuallyProtected.Remove(obj.gameObject);
		return null;
	}

	internal void Install(Harmony harmony)
	{
		harmony.PatchAll(typeof(ValuableDamage));
		harmony.PatchAll(typeof(BoxDamage));
		// Set after patching so Protects only finds an instance once its patches are in place.
		instance = this;
	}

	internal void Uninstall()
	{
		// Leaves a newer instance in place. The patches stay installed, so only move protection
		// still applies.
		if (instance == this) instance = null;
	}

	private static bool Protects(Component target)
	{
		var protection = instance;
		// Only the host or singleplayer decides; elsewhere damage always goes through.
		if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
		// Protection after a move applies even without an installed instance.
		if (SceneItems.IsProtectedAfterMove(target.gameObject)) return true;
		if (protection == null) return false;
		if (protection.individuallyProtected.TryGetValue(target.gameObject, out _)) return true;
		// Skips classification when every category toggle is off.
		if (!protection.Valuables.Value && !protection.Orbs.Value && !protection.CosmeticBoxes.Value) return false;
		return SceneItems.Classify(target, out _) switch
		{
			SceneItems.Kind.Valuable => protection.Valuables.Value,
			SceneItems.Kind.Orb => protection.Orbs.Value,
			SceneItems.Kind.CosmeticBox => protection.CosmeticBoxes.Value,
			_ => false,
		};
	}
}
