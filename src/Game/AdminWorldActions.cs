/*
 * Applies an admin action to the networked object named by a Photon view id and reports whether it
 * was accepted. Enemy actions locate the enemy, its parent group and its health component and hand
 * them to EnemyControls; every other action needs a live PhysGrabObject and goes to the item
 * helpers, whose returned reason string means rejection and null means success.
 */
namespace RoomTools.Game;

using BepInEx.Logging;
using UnityEngine;

internal static class AdminWorldActions {
	internal static bool Execute(Photon.Realtime.Player sender, int viewId, RoomAdmins.WorldAction action) {
		var view = Photon.Pun.PhotonView.Find(viewId);
		if (!view) return false;
		// Relies on EnemyKill through EnemyGoTo being contiguous in the enum.
		if (action is >= RoomAdmins.WorldAction.EnemyKill and <= RoomAdmins.WorldAction.EnemyGoTo) {
			var group = view.GetComponentInParent<EnemyParent>();
			// The enemy is searched under its parent group when there is one, otherwise under the
			// view.
			var enemy = group ? group.GetComponentInChildren<Enemy>() : view.GetComponentInChildren<Enemy>();
			var health = enemy ? enemy.GetComponent<EnemyHealth>() : group ? group.GetComponentInChildren<EnemyHealth>() : null;
			var accepted = action switch {
				RoomAdmins.WorldAction.EnemyKill => EnemyControls.TryKill(health),
				RoomAdmins.WorldAction.EnemyFreeze => EnemyControls.SetFrozen(group, enemy, health, !EnemyControls.IsFrozen(enemy)),
				RoomAdmins.WorldAction.EnemyFreezeOn => EnemyControls.SetFrozen(group, enemy, health, true),
				RoomAdmins.WorldAction.EnemyFreezeOff => EnemyControls.SetFrozen(group, enemy, health, false),
				RoomAdmins.WorldAction.EnemyProtect => EnemyControls.SetProtected(health, !EnemyControls.IsProtected(health)),
				RoomAdmins.WorldAction.EnemyGoTo => PlayerRoster.TryMoveNear(enemy) is null,
				_ => false
			};
			// A kill from the admin menu also stops the group from respawning, only when the kill
			// was accepted.
			if (accepted && action == RoomAdmins.WorldAction.EnemyKill && group) EnemyControls.PreventRespawnAfterMenuKill(group);
			return accepted;
		}
		if (!view.TryGetComponent<PhysGrabObject>(out var item) || !item || item.dead) return false;
		string? rejection = action switch {
			RoomAdmins.WorldAction.MoveToHost => SceneItems.TryMoveToHost(item),
			RoomAdmins.WorldAction.GoToPlayer => PlayerRoster.TryMoveNear(item),
			RoomAdmins.WorldAction.Recharge => SceneItems.TryRecharge(item),
			RoomAdmins.WorldAction.RestoreValue => SceneItemActions.TryRestoreValue(item),
			RoomAdmins.WorldAction.DeleteEquipment => SceneItemActions.TryDeleteEquipment(item),
			_ => "playerActionUnavailable"
		};
		return rejection is null;
	}
}
