/*
 * Applies one admin world action to the object behind a Photon view ID. Enemy actions find the
 * EnemyParent above the view and the Enemy and EnemyHealth beneath it, then call EnemyControls.
 * Every other action needs a live PhysGrabObject and calls item helpers that return an error key,
 * where null means success.
 */
using Photon.Pun;
using RoomTools.Features.Items;

namespace RoomTools.Game;

internal static class AdminWorldActions {
    internal static bool Execute(Photon.Realtime.Player sender, int viewId, RoomAdmins.WorldAction action) {
        var view = PhotonView.Find(viewId);
        // Unity's bool conversion rejects both a null result from PhotonView.Find and a destroyed
        // view.
        if (!view) {
            return false;
        }

        if (action is RoomAdmins.WorldAction.EnemyKill
            or RoomAdmins.WorldAction.EnemyFreeze
            or RoomAdmins.WorldAction.EnemyFreezeOn
            or RoomAdmins.WorldAction.EnemyFreezeOff
            or RoomAdmins.WorldAction.EnemyProtect
            or RoomAdmins.WorldAction.EnemyGoTo) {
            var parent = view.GetComponentInParent<EnemyParent>();
            // The enemy is searched under the parent when one exists, otherwise under the view.
            // Health prefers the enemy's own component, then any health component under the
            // parent.
            var enemy = parent ? parent.GetComponentInChildren<Enemy>() : view.GetComponentInChildren<Enemy>();
            var health = enemy ? enemy.GetComponent<EnemyHealth>() : parent ? parent.GetComponentInChildren<EnemyHealth>() : null;
            bool done = action switch {
                RoomAdmins.WorldAction.EnemyKill => EnemyControls.TryKill(health),
                RoomAdmins.WorldAction.EnemyFreeze => EnemyControls.SetFrozen(parent, enemy, health, !EnemyControls.IsFrozen(enemy)),
                RoomAdmins.WorldAction.EnemyFreezeOn => EnemyControls.SetFrozen(parent, enemy, health, true),
                RoomAdmins.WorldAction.EnemyFreezeOff => EnemyControls.SetFrozen(parent, enemy, health, false),
                RoomAdmins.WorldAction.EnemyProtect => EnemyControls.SetProtected(health, !EnemyControls.IsProtected(health)),
                RoomAdmins.WorldAction.EnemyGoTo => PlayerRoster.TryMoveNear(enemy) == null,
                _ => false,
            };
            // A successful kill also blocks the parent's respawn; without a parent the kill still
            // counts.
            if (done && action == RoomAdmins.WorldAction.EnemyKill && parent) {
                EnemyControls.PreventRespawnAfterMenuKill(parent);
            }
            return done;
        }

        if (!view.TryGetComponent<PhysGrabObject>(out var item) || !item || item.dead) {
            return false;
        }
        string error = action switch {
            RoomAdmins.WorldAction.MoveToHost => SceneItems.TryMoveToHost(item),
            RoomAdmins.WorldAction.GoToPlayer => PlayerRoster.TryMoveNear(item),
            RoomAdmins.WorldAction.Recharge => SceneItems.TryRecharge(item),
            RoomAdmins.WorldAction.RestoreValue => SceneItemActions.TryRestoreValue(item),
            RoomAdmins.WorldAction.DeleteEquipment => SceneItemActions.TryDeleteEquipment(item),
            _ => "playerActionUnavailable",
        };
        return error == null;
    }
}
