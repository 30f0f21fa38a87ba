/*
 * Reads private game state by reflection (extraction fields on RoundDirector and ExtractionPoint,
 * enemy, valuable and player health fields) and replays it to one joining Photon player through
 * RPCs addressed only to that player. IsSupported requires every field lookup to have resolved and
 * the extraction-completion patches to be installed, and CanSyncExtraction and CanAdmit decide
 * whether the current extraction layout can be reproduced for a joiner. SyncBeforeSpawn,
 * SyncActiveExtraction and SyncAfterSpawn only touch objects in the scene of the LevelGenerator
 * passed in. SyncTeammate sends one teammate's health and death state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game;

internal static class LateJoinLevel
{
    /// <summary>
    /// Each lookup is null when the named private field does not exist, and every read below goes
    /// through ?. so a missing field makes its check fail instead of throwing.
    /// </summary>
    private static readonly FieldInfo Points
        = AccessTools.Field(typeof(RoundDirector), "extractionPointList");
    private static readonly FieldInfo PointsFetched
        = AccessTools.Field(typeof(RoundDirector), "extractionPointsFetched");
    private static readonly FieldInfo Active
        = AccessTools.Field(typeof(RoundDirector), "extractionPointActive");
    private static readonly FieldInfo CurrentPoint
        = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
    private static readonly FieldInfo AllCompleted
        = AccessTools.Field(typeof(RoundDirector), "allExtractionPointsCompleted");
    private static readonly FieldInfo State
        = AccessTools.Field(typeof(ExtractionPoint), "currentState");
    private static readonly FieldInfo PendingState
        = AccessTools.Field(typeof(ExtractionPoint), "stateSetTo");
    private static readonly FieldInfo Goal
        = AccessTools.Field(typeof(RoundDirector), "haulGoal");
    private static readonly FieldInfo PointGoal
        = AccessTools.Field(typeof(ExtractionPoint), "haulGoal");
    private static readonly FieldInfo PointGoalReady
        = AccessTools.Field(typeof(ExtractionPoint), "haulGoalFetched");
    private static readonly FieldInfo EnemySpawned
        = AccessTools.Field(typeof(EnemyParent), "Spawned");
    private static readonly FieldInfo EnemyBody
        = AccessTools.Field(typeof(EnemyParent), "Enemy");
    private static readonly FieldInfo EnemyHealth
        = AccessTools.Field(typeof(Enemy), "Health");
    private static readonly FieldInfo EnemyDead
        = AccessTools.Field(typeof(EnemyHealth), "dead");
    private static readonly FieldInfo ValueSet
        = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
    private static readonly FieldInfo Value
        = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
    private static readonly FieldInfo Discovered
        = AccessTools.Field(typeof(ValuableObject), "discovered");
    private static readonly FieldInfo Death
        = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
    private static readonly FieldInfo Health
        = AccessTools.Field(typeof(PlayerHealth), "health");
    private static readonly FieldInfo MaxHealth
        = AccessTools.Field(typeof(PlayerHealth), "maxHealth");

    /// <summary>
    /// True only when all twenty field lookups resolved and both extraction RPC call sites were
    /// rewritten to buffer their completion messages.
    /// </summary>
    internal static bool IsSupported
    {
        get
        {
            return LateJoinLevelPatches.SupportsExtractionCompletion
                   && Points is not null
                   && PointsFetched is not null
                   && Active is not null
                   && CurrentPoint is not null
                   && AllCompleted is not null
                   && State is not null
                   && PendingState is not null
                   && Goal is not null
                   && PointGoal is not null
                   && PointGoalReady is not null
                   && EnemySpawned is not null
                   && EnemyBody is not null
                   && EnemyHealth is not null
                   && EnemyDead is not null
                   && ValueSet is not null
                   && Value is not null
                   && Discovered is not null
                   && Death is not null
                   && Health is not null
                   && MaxHealth is not null;
        }
    }

    internal static bool CanAdmit
    {
        // `is false` needs a boxed false, so an unreadable flag also refuses admission; the &&
        // keeps GetValue from running when CanSyncExtraction already failed, including when the
        // director instance is missing.
        get { return CanSyncExtraction && AllCompleted?.GetValue(RoundDirector.instance) is false; }
    }

    /// <summary>
    /// True only when the director has fetched a non-empty point list and every point is settled
    /// with no pending state change. Each point other than the active one must be in Bank or
    /// Complete. Example: three points, one in HaulGoal and accepted by ActivePoint, two Complete
    /// gives true; if one non-active point is still Idle it gives false.
    /// </summary>
    internal static bool CanSyncExtraction
    {
        get
        {
            var director = RoundDirector.instance;
            if (!IsSupported || !director
                             || PointsFetched?.GetValue(director) is not true)
            {
                return false;
            }

            List<GameObject>? points = Points?.GetValue(director) as List<GameObject>;
            if (points is null || points.Count == 0)
            {
                return false;
            }

            ExtractionPoint? active = ActivePoint();
            // A director flag claiming an active point that ActivePoint rejects, or that is not in
            // the list, cannot be replayed to the joiner, so the whole sync is refused.
            if (Active?.GetValue(director) is true
                && (!active || !points.Contains(active!.gameObject)))
            {
                return false;
            }

            foreach (GameObject? go in points)
            {
                // && binds tighter than ||, so the Bank/Complete test applies only to points other
                // than the active one; when there is no active point, every point must pass it.
                if (!go || !go!.TryGetComponent(out ExtractionPoint point)
                    || PendingState?.GetValue(point) is not ExtractionPoint.State.Idle
                    || point != active
                      && State?.GetValue(point) is not (ExtractionPoint.State.Bank
                          or ExtractionPoint.State.Complete))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Returns the director's current point only when it is fully established: HaulGoal state, no
    /// pending change, its haul goal fetched, and both it and the director carrying nonzero view
    /// IDs, because SyncActiveExtraction addresses RPCs through those two views.
    /// </summary>
    private static ExtractionPoint? ActivePoint()
    {
        var director = RoundDirector.instance;
        if (director
            && Active?.GetValue(director) is true
            && CurrentPoint?.GetValue(director) is ExtractionPoint point
            && point.isActiveAndEnabled
            && point
            && State?.GetValue(point) is ExtractionPoint.State.HaulGoal
            && PendingState?.GetValue(point) is ExtractionPoint.State.Idle
            && PointGoalReady?.GetValue(point) is true
            && point.TryGetComponent(out PhotonView view) && view.ViewID != 0
            && director.TryGetComponent(out PhotonView directorView)
            && directorView.ViewID != 0)
        {
            return point;
        }

        return null;
    }

    /// <summary>
    /// Values are sent only for valuables whose dollar value is already set. The discover RPC
    /// follows only for valuables already discovered. Then the round goal goes through the
    /// director's StartRoundRPC, and each haul-list entry is announced. Objects without a nonzero
    /// view ID are skipped because they cannot receive RPCs.
    /// </summary>
    internal static void SyncBeforeSpawn(LevelGenerator scene, Player player)
    {
        foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (valuable.gameObject.scene == scene.gameObject.scene
                && valuable.TryGetComponent(out PhotonView view) && view.ViewID != 0
                && ValueSet?.GetValue(valuable) is true && Value?.GetValue(valuable) is float value)
            {
                view.RPC("DollarValueSetRPC", player, value);
                if (Discovered?.GetValue(valuable) is true)
                {
                    view.RPC("DiscoverRPC", player);
                }
            }
        }

        var director = RoundDirector.instance;
        if (director && director.TryGetComponent(out PhotonView directorView)
                     && directorView.ViewID != 0
                     && Goal?.GetValue(director) is int goal)
        {
            directorView.RPC("StartRoundRPC", player, goal);
        }

        // Checked again on its own because the goal block above can fail for reasons that do not
        // affect the haul list.
        if (director)
        {
            foreach (GameObject? valuable in director.dollarHaulList)
            {
                if (valuable && valuable!.TryGetComponent(out PhotonView view)
                             && view.ViewID != 0)
                {
                    view.RPC("AddToDollarHaulListRPC", player);
                }
            }
        }
    }

    /// <summary>
    /// Replays activation in three steps to the joiner: the director activates the point by its
    /// view ID, the point is set to HaulGoal, then its haul goal amount is sent. Nothing is sent if
    /// there is no established point or it lies in another scene.
    /// </summary>
    internal static void SyncActiveExtraction(LevelGenerator scene, Player player)
    {
        ExtractionPoint? point = ActivePoint();
        if (point is null || point.gameObject.scene != scene.gameObject.scene
                          || !point.TryGetComponent(out PhotonView view)
                          || PointGoal?.GetValue(point) is not int goal
                          || !RoundDirector.instance.TryGetComponent(out PhotonView director))
        {
            return;
        }

        director.RPC("ExtractionPointActivateRPC", player, view.ViewID);
        view.RPC("StateSetRPC", player, ExtractionPoint.State.HaulGoal);
        view.RPC("HaulGoalSetRPC", player, goal);
    }

    /// <summary>
    /// Sends SpawnRPC for each enemy in the scene that has spawned, has an active EnableObject, is
    /// not despawning, is not dead, and whose parent view this client controls.
    /// </summary>
    internal static void SyncAfterSpawn(LevelGenerator scene, Player player)
    {
        foreach (EnemyParent parent in UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None))
        {
            if (parent.gameObject.scene != scene.gameObject.scene
                || EnemySpawned?.GetValue(parent) is not true
                || !parent.EnableObject
                || !parent.EnableObject.activeInHierarchy
                || EnemyBody?.GetValue(parent) is not Enemy enemy
                || !enemy || enemy.CurrentState == EnemyState.Despawn
                || EnemyHealth?.GetValue(enemy) is EnemyHealth health
                   && health
                   && EnemyDead?.GetValue(health) is not false
                || !parent.photonView || parent.photonView.ViewID == 0
                || !parent.photonView.AmController)
            {
                continue;
            }

            parent.photonView.RPC("SpawnRPC", player);
        }
    }

    /// <summary>
    /// Health is sent only when max health is positive, then a death RPC follows if the avatar's
    /// dead flag is set; the two are independent, so a dead teammate gets both.
    /// </summary>
    internal static void SyncTeammate(PlayerAvatar teammate, Player player)
    {
        var health = teammate.playerHealth;
        if (health && health.TryGetComponent(out PhotonView view) && view.ViewID != 0
                   && Health?.GetValue(health) is int current
                   && MaxHealth?.GetValue(health) is int max && max > 0)
        {
            view.RPC("UpdateHealthRPC", player, current, max, false, false);
        }

        if (Death?.GetValue(teammate) is true)
        {
            teammate.photonView.RPC("PlayerDeathRPC", player, -1);
        }
    }
}
