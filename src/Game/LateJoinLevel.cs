/*
 * Reads private game state by reflection and replays it to one newly admitted player through
 * Photon RPCs aimed only at that player. CanSyncExtraction and CanAdmit decide whether the
 * extraction points are settled enough to be replayed. SyncBeforeSpawn, SyncActiveExtraction,
 * SyncAfterSpawn and SyncTeammate each send one part of the level: loot values and the haul list,
 * extraction progress, live enemies, and a teammate's health and death. The field handles are
 * resolved once, and the gates refuse when any handle is missing, while the sync methods skip
 * whatever they cannot read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game {
    internal static class LateJoinLevel {
        /// <summary>
        /// AccessTools.Field gives null when a field of that name is absent. Every read goes
        /// through ?. so that a missing handle skips that piece of state instead of throwing.
        /// </summary>
        private static readonly FieldInfo Points = AccessTools.Field(
            typeof(RoundDirector), "extractionPointList");
        private static readonly FieldInfo PointsFetched = AccessTools.Field(
            typeof(RoundDirector), "extractionPointsFetched");
        private static readonly FieldInfo Active = AccessTools.Field(
            typeof(RoundDirector), "extractionPointActive");
        private static readonly FieldInfo CurrentPoint = AccessTools.Field(
            typeof(RoundDirector), "extractionPointCurrent");
        private static readonly FieldInfo AllCompleted = AccessTools.Field(
            typeof(RoundDirector), "allExtractionPointsCompleted");
        private static readonly FieldInfo State = AccessTools.Field(
            typeof(ExtractionPoint), "currentState");
        private static readonly FieldInfo PendingState = AccessTools.Field(
            typeof(ExtractionPoint), "stateSetTo");
        private static readonly FieldInfo Goal = AccessTools.Field(
            typeof(RoundDirector), "haulGoal");
        private static readonly FieldInfo PointGoal = AccessTools.Field(
            typeof(ExtractionPoint), "haulGoal");
        private static readonly FieldInfo PointGoalReady = AccessTools.Field(
            typeof(ExtractionPoint), "haulGoalFetched");
        private static readonly FieldInfo EnemySpawned = AccessTools.Field(
            typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo EnemyBody = AccessTools.Field(
            typeof(EnemyParent), "Enemy");
        private static readonly FieldInfo EnemyHealth = AccessTools.Field(
            typeof(Enemy), "Health");
        private static readonly FieldInfo EnemyDead = AccessTools.Field(
            typeof(EnemyHealth), "dead");
        private static readonly FieldInfo ValueSet = AccessTools.Field(
            typeof(ValuableObject), "dollarValueSet");
        private static readonly FieldInfo Value = AccessTools.Field(
            typeof(ValuableObject), "dollarValueCurrent");
        private static readonly FieldInfo Discovered = AccessTools.Field(
            typeof(ValuableObject), "discovered");
        private static readonly FieldInfo Death = AccessTools.Field(
            typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo Health = AccessTools.Field(
            typeof(PlayerHealth), "health");
        private static readonly FieldInfo MaxHealth = AccessTools.Field(
            typeof(PlayerHealth), "maxHealth");

        /// <summary>
        /// Also requires the patches that buffer extraction-completion RPCs to have applied,
        /// because point completion is only replayed to later joiners through that buffer.
        /// </summary>
        internal static bool IsSupported => LateJoinLevelPatches.SupportsExtractionCompletion &&
            Points != null && PointsFetched != null && Active != null &&
            CurrentPoint != null && AllCompleted != null && State != null &&
            PendingState != null && Goal != null && PointGoal != null &&
            PointGoalReady != null && EnemySpawned != null && EnemyBody != null &&
            EnemyHealth != null && EnemyDead != null && ValueSet != null &&
            Value != null && Discovered != null && Death != null && Health != null &&
            MaxHealth != null;

        internal static bool CanAdmit {
            get {
                // Adds to CanSyncExtraction that the round is not already fully extracted; a
                // missing or non-bool flag reads as not admittable.
                return CanSyncExtraction &&
                    AllCompleted?.GetValue(RoundDirector.instance) is bool completed &&
                    !completed;
            }
        }

        internal static bool CanSyncExtraction {
            get {
                RoundDirector director = RoundDirector.instance;
                // Refuses unless the director has fetched its point list and the list is not
                // empty.
                if (!IsSupported || director == null ||
                    PointsFetched?.GetValue(director) is not bool listed ||
                    !listed ||
                    Points?.GetValue(director) is not List<GameObject> points ||
                    points.Count == 0)
                    return false;

                // If the director reports an active point that ActivePoint rejects, or that is not
                // in the list, it could not be replayed by SyncActiveExtraction, so admission is
                // refused.
                ExtractionPoint active = ActivePoint();
                if (Active?.GetValue(director) is true &&
                    (active == null || !points.Contains(active.gameObject)))
                    return false;
                // Every point must have no pending state change. Every point other than the active
                // one must be Idle or Completed. These are the only cases replayed: Completed
                // points, plus the active point in HaulGoal.
                foreach (GameObject source in points) {
                    if (source == null ||
                        !source.TryGetComponent(out ExtractionPoint point) ||
                        PendingState?.GetValue(point) is not
                            ExtractionPoint.State.None)
                        return false;
                    if (point != active && State?.GetValue(point) is
                            not (ExtractionPoint.State.Idle or
                                ExtractionPoint.State.Complete))
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns the director's current point only when it is fully settled in HaulGoal: the
        /// active flag is set, the point is enabled, no state change is pending and its goal has
        /// been fetched. The point and the director must also both have a registered view (id 0 is
        /// unassigned), because SyncActiveExtraction sends RPCs through both. Any failed check
        /// gives null.
        /// </summary>
        private static ExtractionPoint ActivePoint() {
            RoundDirector director = RoundDirector.instance;
            if (director == null ||
                Active?.GetValue(director) is not true ||
                CurrentPoint?.GetValue(director) is not ExtractionPoint point ||
                point == null ||
                !point.isActiveAndEnabled ||
                State?.GetValue(point) is not ExtractionPoint.State.Active ||
                PendingState?.GetValue(point) is not ExtractionPoint.State.None ||
                PointGoalReady?.GetValue(point) is not true ||
                !point.TryGetComponent(out PhotonView view) ||
                view.ViewID == 0 ||
                !director.TryGetComponent(out PhotonView global) ||
                global.ViewID == 0)
                return null;
            return point;
        }

        internal static void SyncBeforeSpawn(LevelGenerator scene, Player player) {
            foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsByType<ValuableObject>(
                FindObjectsSortMode.None)) {
                // Only valuables in the level generator's scene with a registered view are
                // considered.
                if (valuable.gameObject.scene != scene.gameObject.scene ||
                    !valuable.TryGetComponent(out PhotonView view) ||
                    view.ViewID == 0)
                    continue;
                // A value that was never set is not sent. The discovered flag is only sent after a
                // value, so an undiscovered or unvalued object sends nothing more.
                if (ValueSet?.GetValue(valuable) is not true)
                    continue;
                if (Value?.GetValue(valuable) is not float value)
                    continue;
                view.RPC("DollarValueSetRPC", player, value);
                if (Discovered?.GetValue(valuable) is true)
                    view.RPC("DiscoverRPC", player);
            }

            // Resends the round's haul goal; this is skipped when the director has no registered
            // view or the goal is unreadable.
            RoundDirector director = RoundDirector.instance;
            if (director != null && director.TryGetComponent(out PhotonView directorView) &&
                directorView.ViewID != 0 &&
                Goal?.GetValue(director) is int goal)
                directorView.RPC("StartRoundRPC", player, goal);
            if (director != null) {
                // Replays the haul list one entry at a time; null entries and objects without a
                // view id are left out.
                foreach (GameObject haul in director.dollarHaulList) {
                    if (haul != null &&
                        haul.TryGetComponent(out PhotonView haulView) && haulView.ViewID != 0)
                        haulView.RPC("AddToDollarHaulListRPC", player);
                }
            }
        }

        internal static void SyncActiveExtraction(LevelGenerator scene, Player player) {
            SyncCompletedExtractions(scene, player);
            ExtractionPoint point = ActivePoint();
            // A point returned by ActivePoint implies the director existed with a view at that
            // moment, which the director lookup below relies on.
            if (point == null || point.gameObject.scene != scene.gameObject.scene ||
                !point.TryGetComponent(out PhotonView view) ||
                PointGoal?.GetValue(point) is not int goal ||
                !RoundDirector.instance.TryGetComponent(out PhotonView global))
                return;

            // Sent in the order the point moves through: the director activates it by view id,
            // then it is set to HaulGoal, then it is given its goal value.
            global.RPC("ExtractionPointActivateRPC", player, view.ViewID);
            view.RPC("StateSetRPC", player, ExtractionPoint.State.Active);
            view.RPC("HaulGoalSetRPC", player, goal);
        }

        /// <summary>
        /// Sends StateSetRPC(Completed) for each point in this scene already in Completed. Other
        /// states are not sent here, and a missing State handle or an unreadable list sends
        /// nothing.
        /// </summary>
        private static void SyncCompletedExtractions(LevelGenerator scene, Player player) {
            RoundDirector director = RoundDirector.instance;
            if (director == null || State == null ||
                Points?.GetValue(director) is not List<GameObject> points)
                return;

            foreach (GameObject source in points) {
                if (source == null || !source.TryGetComponent(out ExtractionPoint point) ||
                    point == null || point.gameObject.scene != scene.gameObject.scene)
                    continue;
                if (State.GetValue(point) is ExtractionPoint.State.Complete &&
                    point.TryGetComponent(out PhotonView view) && view.ViewID != 0)
                    view.RPC("StateSetRPC", player, ExtractionPoint.State.Complete);
            }
        }

        internal static void SyncAfterSpawn(LevelGenerator scene, Player player) {
            foreach (EnemyParent parent in UnityEngine.Object.FindObjectsByType<EnemyParent>(
                FindObjectsSortMode.None)) {
                // An enemy is resent only if it is in this scene and spawned, has an enable object
                // active in the hierarchy, has a body, and is not despawning.
                if (parent.gameObject.scene != scene.gameObject.scene ||
                    EnemySpawned?.GetValue(parent) is not true || parent.EnableObject == null ||
                    !parent.EnableObject.activeInHierarchy ||
                    EnemyBody?.GetValue(parent) is not Enemy enemy || enemy == null ||
                    enemy.CurrentState == EnemyState.Despawn)
                    continue;
                // Skips an enemy whose health component reads dead or has an unreadable dead flag.
                // An enemy with no health component still counts as alive.
                if (EnemyHealth?.GetValue(enemy) is EnemyHealth health && health != null &&
                    EnemyDead?.GetValue(health) is not false)
                    continue;
                // Only enemies whose view this client controls are resent.
                if (parent.photonView != null && parent.photonView.ViewID != 0 &&
                    parent.photonView.AmController)
                    parent.photonView.RPC("SpawnRPC", player);
            }
        }

        /// <summary>
        /// Example: a teammate at 60 of 100 sends UpdateHealthRPC(60, 100, false, false). A max of
        /// zero or less, or an unreadable value, skips the health update.
        /// </summary>
        internal static void SyncTeammate(PlayerAvatar teammate, Player player) {
            PlayerHealth health = teammate.playerHealth;
            if (health != null && health.TryGetComponent(out PhotonView view) && view.ViewID != 0 &&
                Health?.GetValue(health) is int current &&
                MaxHealth?.GetValue(health) is int max && max > 0)
                view.RPC("UpdateHealthRPC", player, current, max, false, false);
            // A teammate flagged dead has the death replayed to the joiner.
            if (Death?.GetValue(teammate) is true)
                teammate.photonView.RPC("PlayerDeathRPC", player, -1);
        }
    }
}
