/*
 * Lets the host inspect and drive the current run by reading and writing private fields of
 * RunManager, RoundDirector and ExtractionPoint through reflection. Gate properties build on one
 * another (RunActive, then CanControlRun, CanEdit and CanMove), and each Try method first checks
 * its gate and that the current level still matches the one the caller passed. It then calls
 * ChangeLevel or the point's state setter and decides success by reading the fields again
 * afterwards. Extraction helpers walk the director's point list only while a level is loaded, map
 * each point to a status key, and choose revival spawns.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RoomTools.Game;

internal static class RoundControls
{
    /// <summary>
    /// Any of these lookups can be null if the member is missing; every read goes through ?. so a
    /// null handle yields null, which fails the `is true`/`is false` patterns and makes the
    /// dependent check false.
    /// </summary>
    private static readonly FieldInfo Restarting = AccessTools.Field(typeof(RunManager), "restarting");
    private static readonly FieldInfo Waiting = AccessTools.Field(typeof(RunManager), "waitToChangeScene");
    private static readonly FieldInfo LevelOverride = AccessTools.Field(typeof(RunManager), "debugLevel");
    private static readonly FieldInfo Points = AccessTools.Field(typeof(RoundDirector), "extractionPointList");
    private static readonly FieldInfo Active = AccessTools.Field(typeof(RoundDirector), "extractionPointActive");
    private static readonly FieldInfo CurrentPoint = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
    private static readonly FieldInfo RampStartPosition = AccessTools.Field(typeof(ExtractionPoint), "rampStartPosition");
    private static readonly FieldInfo AllComplete = AccessTools.Field(typeof(RoundDirector), "allExtractionPointsCompleted");
    private static readonly FieldInfo State = AccessTools.Field(typeof(ExtractionPoint), "currentState");
    private static readonly FieldInfo Locked = AccessTools.Field(typeof(ExtractionPoint), "isLocked");
    private static readonly FieldInfo Pending = AccessTools.Field(typeof(ExtractionPoint), "stateSetTo");
    private static readonly FieldInfo TubeHit = AccessTools.Field(typeof(ExtractionPoint), "tubeHit");
    private static readonly FieldInfo DeliveryGoalReady = AccessTools.Field(typeof(ExtractionPoint), "haulGoalFetched");
    private static readonly FieldInfo DeliveryHaul = AccessTools.Field(typeof(ExtractionPoint), "haulCurrent");
    private static readonly MethodInfo SetState = AccessTools.Method(typeof(ExtractionPoint), "StateSet", [typeof(ExtractionPoint.State)]);
    private static readonly MethodInfo ShopExtractionInProgress = AccessTools.DeclaredMethod(
        typeof(ExtractionPoint), "ShopExtractionInProgress", Type.EmptyTypes);

    private static bool RunActive
    {
        get
        {
            // The run only counts as active between scene changes: both the restarting flag and
            // the wait-to-change-scene flag must read exactly false.
            return RunManager.instance
                && RunManager.instance.levelCurrent
                && Restarting?.GetValue(RunManager.instance) is false
                && Waiting?.GetValue(RunManager.instance) is false
                && GameDirector.instance;
        }
    }

    internal static bool AllPointsCompleted
        => RoundDirector.instance && AllComplete?.GetValue(RoundDirector.instance) is true;

    private static bool CanControlRun
    {
        get
        {
            return GameManager.instance
                && SemiFunc.IsMasterClientOrSingleplayer()
                && RunActive;
        }
    }

    /// <summary>
    /// Requiring the Main state keeps every edit away from intro and outro phases, which CanEdit's
    /// callers (CanMove and so on) inherit.
    /// </summary>
    internal static bool CanEdit
        => CanControlRun
            && GameDirector.instance.currentState == GameDirector.gameState.Main;

    /// <summary>
    /// Unlike CanEdit this also accepts the Outro state and does not check for the host;
    /// CanReviveInLevel adds the host check on top.
    /// </summary>
    internal static bool RevivalStageActive
        => RunActive
            && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop())
            && GameDirector.instance.currentState is GameDirector.gameState.Main
                or GameDirector.gameState.Outro;

    internal static bool CanReviveInLevel
    {
        get
        {
            return GameManager.instance
                && SemiFunc.IsMasterClientOrSingleplayer()
                && RevivalStageActive;
        }
    }

    private static bool InRun
    {
        get
        {
            // Unlike the level-only checks below, this also accepts the lobby, so Currency can be
            // read there.
            return RunManager.instance
                && RunManager.instance.levelCurrent
                && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());
        }
    }

    private static bool CanMove
    {
        get
        {
            return CanEdit
                && InRun
                && LevelGenerator.Instance
                && LevelGenerator.Instance.Generated;
        }
    }

    internal static int? Currency
    {
        get
        {
            // Returns null instead of zero so callers can tell "no run" apart from an empty
            // wallet.
            if (!InRun || !StatsManager.instance) return null;
            return StatsManager.instance.GetRunStatCurrency();
        }
    }

    internal static bool CanSetShopCurrency
    {
        get
        {
            // An empty or unreadable point list also returns false, so a shop without listed
            // extraction points is never editable.
            if (!CanMove
                || !SemiFunc.RunIsShop()
                || !ShopManager.instance
                || !StatsManager.instance
                || !PunManager.instance
                || !RoundDirector.instance
                || ShopExtractionInProgress == null
                || Points?.GetValue(RoundDirector.instance)
                    is not List<GameObject> levelPoints
                || levelPoints.Count == 0) return false;

            // Editing is blocked while any shop extraction reports itself in progress; null
            // entries and objects without an ExtractionPoint are skipped.
            return !levelPoints.Any(entry =>
            {
                return entry
                    && entry.TryGetComponent(out ExtractionPoint point)
                    && ShopExtractionInProgress.Invoke(point, null) is true;
            });
        }
    }

    internal static bool TrySetShopCurrency(int amount)
    {
        // Negative amounts are rejected, and the call only counts as done when the stat setter
        // hands back exactly the requested amount.
        return amount >= 0
            && CanSetShopCurrency
            && SemiFunc.StatSetRunCurrency(amount) == amount;
    }

    internal static bool CanReloadShop
        => ShopStock.Available && LevelOverride != null && CanSetShopCurrency;

    /// <summary>
    /// expectedShop guards against a stale request: if the current level has changed since the
    /// caller looked, nothing happens. The target must be one of the run's shop levels.
    /// </summary>
    internal static bool TryReloadShop(Level expectedShop, Level targetShop)
    {
        var run = RunManager.instance;
        if (!CanReloadShop
            || run.levelCurrent != expectedShop
            || !targetShop
            || run.levelShop?.Contains(targetShop) != true)
            return false;

        return ChangeMapWithOverride(run, targetShop, RunManager.ChangeLevelType.Normal);
    }

    internal static bool CanGoToShop
        => CanMove && SemiFunc.RunIsLevel();

    internal static bool CanRestart
        => CanGoToShop && LevelOverride != null;

    internal static bool CanSkip
        => CanGoToShop && ValuableDirector.instance;

    internal static bool CanReturnToLobby
        => CanMove && RoomControls.HostRoom != null && RunManager.instance.levelLobbyMenu;

    internal static bool CanChooseMap
        => LevelOverride != null && CanMove;

    internal static bool TryChangeMap(Level origin, Level target)
        => ChangeMap(origin, target, RunManager.ChangeLevelType.RunLevel);

    internal static bool TryRestart(Level origin)
        => CanRestart && ChangeMap(origin, origin, RunManager.ChangeLevelType.Normal);

    /// <summary>
    /// The target must be in run.levels and the current level must still equal origin; TryRestart
    /// passes the same level as both to reload it.
    /// </summary>
    private static bool ChangeMap(
        Level origin,
        Level target,
        RunManager.ChangeLevelType transition)
    {
        var run = RunManager.instance;
        if (!CanChooseMap || !target
            || run.levelCurrent != origin
            || run.levels?.Contains(target) != true) return false;
        return ChangeMapWithOverride(run, target, transition);
    }

    /// <summary>
    /// The override field is pointed at the target only for the duration of the ChangeLevel call,
    /// so the run picks that level instead of its own choice.
    /// </summary>
    private static bool ChangeMapWithOverride(
        RunManager run,
        Level target,
        RunManager.ChangeLevelType transition)
    {
        var original = LevelOverride.GetValue(run);
        try
        {
            LevelOverride.SetValue(run, target);
            run.ChangeLevel(false, false, transition);
            // A change counts as started only if the run now reports the target as current and has
            // entered its restarting state.
            return run.levelCurrent == target && Restarting?.GetValue(run) is true;
        }
        finally
        {
            // The finally block restores the previous override even if ChangeLevel throws; the
            // liveness check avoids writing to a destroyed run.
            if (run)
                LevelOverride.SetValue(run, original);
        }
    }

    internal static bool TryGoToShop(Level expectedLevel)
    {
        if (!CanGoToShop || RunManager.instance.levelCurrent != expectedLevel)
            return false;

        var run = RunManager.instance;
        run.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
        // Success needs both the restarting flag and the run reporting the shop afterwards.
        return Restarting?.GetValue(run) is true && SemiFunc.RunIsShop();
    }

    internal static bool TrySkip(Level origin)
    {
        if (!CanSkip || RunManager.instance.levelCurrent != origin) return false;

        var run = RunManager.instance;
        var completed = run.levelsCompleted;
        // The first argument marks the level as completed; e.g. with 3 levels completed, success
        // needs the count to become exactly 4 and the run to be in the shop.
        run.ChangeLevel(true, false);
        return run.levelsCompleted == completed + 1 && SemiFunc.RunIsShop();
    }

    internal static bool TryReturnToLobby(Level origin)
    {
        if (!CanReturnToLobby || RunManager.instance.levelCurrent != origin)
            return false;

        var run = RunManager.instance;
        run.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
        // Success means the run is restarting and the current level has become the lobby menu
        // level.
        return Restarting?.GetValue(run) is true
            && run.levelCurrent == run.levelLobbyMenu;
    }

    /// <summary>
    /// The caller's list is reused and cleared first, so an empty list means no points are listed
    /// for the current level.
    /// </summary>
    internal static void ReadExtractionPoints(
        List<(ExtractionPoint Point, string Status, bool CanFinish, bool CanCancel)> result)
    {
        result.Clear();
        var director = RoundDirector.instance;
        // True only when the director exists and its active flag reads false; it is passed on to
        // decide whether idle points may show as available.
        var shopRun = director
            && Active?.GetValue(director) is false;
        foreach (var point in CurrentLevelExtractionPoints(director))
        {
            var status = ReadExtractionStatus(point, shopRun);
            result.Add((
                point,
                status,
                CanFinishExtraction(point),
                CanCancelExtraction(point)));
        }
    }

    /// <summary>
    /// Returns the current point's spawn at once if that point is Active; otherwise the spawn of
    /// the nearest Idle or Complete point, or null if none qualifies.
    /// </summary>
    internal static Transform FindExtractionRevivalSpawn(
        Vector3 deathPosition,
        Func<Vector3, bool> canLand)
    {
        var director = RoundDirector.instance;
        var current = director
            ? CurrentPoint?.GetValue(director) as ExtractionPoint
            : null;
        Transform best = null;
        var bestDistance = float.PositiveInfinity;
        foreach (var point in CurrentLevelExtractionPoints(director))
        {
            var spawn = point.safetySpawn;
            // Disabled points, points with a queued state change and spawns the caller says cannot
            // be landed on are skipped before any state is considered.
            if (!point.isActiveAndEnabled
                || spawn == null
                || Pending?.GetValue(point) is not ExtractionPoint.State.None
                || !canLand(spawn.position))
                continue;
            var state = State?.GetValue(point);
            if (point == current && state is ExtractionPoint.State.Active)
                return spawn;
            if (state is not ExtractionPoint.State.Idle
                and not ExtractionPoint.State.Complete)
                continue;
            // Squared distance is enough for comparing; e.g. spawns 2 and 3 units away give 4 and
            // 9, so the first wins. The strict comparison keeps the earlier point on ties.
            var distance = (spawn.position - deathPosition).sqrMagnitude;
            if (distance >= bestDistance) continue;
            best = spawn;
            bestDistance = distance;
        }
        return best;
    }

    private static IEnumerable<ExtractionPoint> CurrentLevelExtractionPoints(
        RoundDirector director)
    {
        // Yields nothing unless a level is loaded, so shop and lobby points are never enumerated
        // here.
        if (RunManager.instance
            && RunManager.instance.levelCurrent
            && SemiFunc.RunIsLevel()
            && director
            && Points?.GetValue(director) is List<GameObject> objects)
        {
            foreach (var entry in objects)
                if (entry && entry.TryGetComponent(out ExtractionPoint point))
                    yield return point;
        }
    }

    /// <summary>
    /// Returns the 1-based position of the point among the listed points, or 0 when it is not
    /// listed.
    /// </summary>
    internal static int ExtractionNumber(ExtractionPoint target)
    {
        var index = 0;
        foreach (var point in CurrentLevelExtractionPoints(RoundDirector.instance))
        {
            index++;
            if (point == target) return index;
        }
        return 0;
    }

    private static string ReadExtractionStatus(ExtractionPoint point, bool canActivate)
    {
        // The guarded Idle case must come before the plain Idle case: an idle point is available
        // only if enabled, activatable, unlocked and without a queued change; every other idle
        // point is reported as locked.
        return State?.GetValue(point) is not ExtractionPoint.State state
            ? "extractionUnknown"
            : state switch
            {
                ExtractionPoint.State.Complete => "extractionComplete",
                ExtractionPoint.State.Idle
                    when point.isActiveAndEnabled
                        && canActivate
                        && Locked?.GetValue(point) is false
                        && Pending?.GetValue(point) is ExtractionPoint.State.None =>
                    "extractionAvailable",
                ExtractionPoint.State.Idle => "extractionLocked",
                ExtractionPoint.State.Active => "extractionActive",
                ExtractionPoint.State.Success => "extractionSuccess",
                ExtractionPoint.State.Warning => "extractionWarning",
                ExtractionPoint.State.Cancel => "extractionCancelling",
                ExtractionPoint.State.Extracting
                    or ExtractionPoint.State.Surplus
                    or ExtractionPoint.State.TaxReturn =>
                    "extractionProcessing",
                _ => "extractionUnknown"
            };
    }

    /// <summary>
    /// Adds host control on a loaded level on top of the plain list membership check.
    /// </summary>
    internal static bool IsCurrentLevelPoint(ExtractionPoint point)
        => CanGoToShop && IsListedLevelPoint(point);

    internal static bool IsListedLevelPoint(ExtractionPoint point)
    {
        return point && point.isActiveAndEnabled && RoundDirector.instance
            && Points?.GetValue(RoundDirector.instance)
                is List<GameObject> roundObjects
            && roundObjects.Contains(point.gameObject);
    }

    internal static bool TryOpenExtraction(ExtractionPoint point)
    {
        // Only a point whose status is currently available may be opened, using the same
        // activation flag as ReadExtractionStatus.
        if (CurrentPoint == null
            || !IsCurrentLevelPoint(point)
            || ReadExtractionStatus(point,
                Active?.GetValue(RoundDirector.instance) is false)
                != "extractionAvailable")
            return false;

        point.OnClick();
        // Opening is confirmed only when the director now reports an active extraction and this
        // point as its current one.
        return Active?.GetValue(RoundDirector.instance) is true
            && CurrentPoint.GetValue(RoundDirector.instance) as ExtractionPoint
                == point;
    }

    /// <summary>
    /// True when the point is the director's current, unlocked, active point with no state change
    /// queued; SetState is required because the finish and cancel paths invoke it.
    /// </summary>
    private static bool HasSettledActivePoint(ExtractionPoint point)
    {
        return SetState != null
            && IsCurrentLevelPoint(point)
            && Active?.GetValue(RoundDirector.instance) is true
            && Locked?.GetValue(point) is false
            && CurrentPoint?.GetValue(RoundDirector.instance)
                as ExtractionPoint == point
            && Pending?.GetValue(point) is ExtractionPoint.State.None;
    }

    internal static ExtractionPoint ManualExtractionPoint
    {
        get
        {
            // Returns null unless the host controls a level and the director's current point is
            // enabled, active and unlocked.
            if (!CanGoToShop
                || !RoundDirector.instance
                || CurrentPoint?.GetValue(RoundDirector.instance)
                    is not ExtractionPoint point
                || !point
                || !point.isActiveAndEnabled
                || Active?.GetValue(RoundDirector.instance) is not true
                || Locked?.GetValue(point) is not false)
                return null;
            // Idle, Complete, Extracting and TaxReturn points are not returned even when current.
            return State?.GetValue(point)
                is ExtractionPoint.State.Active
                    or ExtractionPoint.State.Success
                    or ExtractionPoint.State.Warning
                    or ExtractionPoint.State.Cancel
                    or ExtractionPoint.State.Surplus
                ? point
                : null;
        }
    }

    internal static bool CanPressExtraction(ExtractionPoint point)
        => HasSettledActivePoint(point);

    /// <summary>
    /// The ramp start is read as a position local to the ramp's parent and turned into world space;
    /// without a parent it is used as is, and without the field the ramp's own position is used.
    /// </summary>
    internal static Vector3 ExtractionEntrance(ExtractionPoint point)
    {
        var ramp = point.ramp;
        if (!ramp) return point.transform.position;
        return RampStartPosition?.GetValue(point) is Vector3 local
            ? ramp.parent ? ramp.parent.TransformPoint(local) : local
            : ramp.position;
    }

    /// <summary>
    /// Half-extent of the oriented box along the axis: the sum of the absolute projections of its
    /// three scaled half-axes. E.g. an unrotated, unscaled box of size (2, 4, 6) gives 1 on (1, 0,
    /// 0).
    /// </summary>
    internal static float ProjectBoxExtent(BoxCollider box, Vector3 axis)
    {
        var halfSize = box.size * 0.5f;
        var transform = box.transform;
        return Mathf.Abs(Vector3.Dot(axis,
                   transform.TransformVector(Vector3.right * halfSize.x)))
               + Mathf.Abs(Vector3.Dot(axis,
                   transform.TransformVector(Vector3.up * halfSize.y)))
               + Mathf.Abs(Vector3.Dot(axis,
                   transform.TransformVector(Vector3.forward * halfSize.z)));
    }

    internal static bool IsAwaitingDelivery(ExtractionPoint point)
        => State?.GetValue(point) is ExtractionPoint.State.Active;

    /// <summary>
    /// Progress stays 0 until the haul goal has been fetched; e.g. haul 150 of goal 600 gives 0.25,
    /// and any haul at or above the goal gives 1, which also covers a goal of 0.
    /// </summary>
    internal static float DeliveryProgress(ExtractionPoint point)
    {
        var goalReady = DeliveryGoalReady?.GetValue(point) is true;
        if (!goalReady || DeliveryHaul?.GetValue(point) is not int haul)
            return 0f;
        return haul < point.haulGoal ? Mathf.Clamp01(haul / (float)point.haulGoal) : 1f;
    }

    /// <summary>
    /// Finishing is only offered while the point awaits delivery; AllComplete must resolve because
    /// TryFinishExtraction reads it after the change.
    /// </summary>
    private static bool CanFinishExtraction(ExtractionPoint point)
    {
        return AllComplete != null
            && HasSettledActivePoint(point)
            && State?.GetValue(point) is ExtractionPoint.State.Active;
    }

    private static bool CanCancelExtraction(ExtractionPoint point)
    {
        // Cancelling is allowed in Success, Warning and Surplus, or while Extracting if the tube
        // has not yet been hit.
        return HasSettledActivePoint(point)
            && State?.GetValue(point) is ExtractionPoint.State state
            && (state is ExtractionPoint.State.Success
                    or ExtractionPoint.State.Warning
                    or ExtractionPoint.State.Surplus
                || (state == ExtractionPoint.State.Extracting
                    && TubeHit?.GetValue(point) is false));
    }

    internal static bool TryCancelExtraction(ExtractionPoint point)
        => CanCancelExtraction(point)
            && RequestState(point, ExtractionPoint.State.Cancel);

    internal static bool TryFinishExtraction(ExtractionPoint point)
    {
        if (!CanFinishExtraction(point)
            || !RequestState(point, ExtractionPoint.State.Complete))
            return false;
        var director = RoundDirector.instance;
        // After forcing completion the director is asked to recheck all points, but only if it has
        // not already marked them all complete.
        if (AllComplete?.GetValue(director) is false)
            director.ExtractionCompletedAllCheck();
        return true;
    }

    /// <summary>
    /// Callers reach this only through HasSettledActivePoint, which ensures SetState is non-null.
    /// </summary>
    private static bool RequestState(
        ExtractionPoint point,
        ExtractionPoint.State state)
    {
        SetState.Invoke(point, [state]);
        // The setter may queue the state rather than apply it, so either the pending or the
        // current state matching counts as success; Equals compares the boxed enum values by
        // value.
        return Equals(Pending?.GetValue(point), state)
               || Equals(State?.GetValue(point), state);
    }
}
