/*
 * Checks whether host-side run actions are allowed and carries them out: changing, restarting or
 * skipping levels, going to the shop or lobby, setting shop currency, and reading or driving
 * extraction points. Game internals are reached through private fields and methods that are looked
 * up once by reflection. If a lookup fails, most checks that depend on it read false. Each Try
 * method re-checks its matching Can property and confirms the current level is still the one the
 * caller saw. It then acts and reports success by reading back run or point state. Extraction
 * helpers walk the round director's point list only while a level is running. Status strings,
 * revival spawns and cancel or finish requests are all built on that walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using RoomTools.Features.Saves;
using UnityEngine;

namespace RoomTools.Game;

internal static class RoundControls {
  /// <summary>
  /// Read back after each level change; a true value is taken as the sign that the change actually
  /// started.
  /// </summary>
  private static readonly FieldInfo Restarting = AccessTools.Field(typeof(RunManager), "restarting");
  private static readonly FieldInfo Waiting = AccessTools.Field(typeof(RunManager), "waitToChangeScene");
  /// <summary>
  /// Written briefly by ChangeMapWithOverride to pick a specific level; shop reload, restart and
  /// map choice are offered only when this lookup resolved.
  /// </summary>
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
  /// <summary>
  /// Invoked only through RequestState; when missing, HasSettledActivePoint is false, so cancel,
  /// finish and press are all disabled.
  /// </summary>
  private static readonly MethodInfo SetState = AccessTools.Method(
    typeof(ExtractionPoint),
    "StateSet",
    [typeof(ExtractionPoint.State)],
    null
  );
  /// <summary>
  /// Looked up only on ExtractionPoint itself; when missing, shop currency editing and shop reload
  /// are disabled.
  /// </summary>
  private static readonly MethodInfo ShopExtractionInProgress = AccessTools.DeclaredMethod(
    typeof(ExtractionPoint),
    "ShopExtractionInProgress",
    [],
    null
  );

  /// <summary>
  /// True only when a level is loaded, the run is neither restarting nor waiting for a scene
  /// change, and a game director exists; an unresolved field fails its pattern match and makes this
  /// false.
  /// </summary>
  private static bool RunActive =>
    RunManager.instance &&
    RunManager.instance.levelCurrent &&
    Restarting?.GetValue(RunManager.instance) is bool restarting &&
    !restarting &&
    Waiting?.GetValue(RunManager.instance) is bool waiting &&
    !waiting &&
    GameDirector.instance;

  private static bool CanControlRun =>
    GameManager.instance &&
    SemiFunc.IsMasterClientOrSingleplayer() &&
    RunActive;

  internal static bool CanEdit =>
    CanControlRun &&
    GameDirector.instance.currentState == GameDirector.gameState.Main;

  /// <summary>
  /// Unlike CanEdit, this has no host requirement and also accepts the shop stage, covering both
  /// Main and Shop director states.
  /// </summary>
  internal static bool RevivalStageActive =>
    RunActive &&
    (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop()) &&
    GameDirector.instance.currentState
      is GameDirector.gameState.Main
      or GameDirector.gameState.Shop;

  internal static bool CanReviveInLevel =>
    GameManager.instance &&
    SemiFunc.IsMasterClientOrSingleplayer() &&
    RevivalStageActive;

  /// <summary>
  /// Includes the lobby but skips the restarting and waiting checks that RunActive makes.
  /// </summary>
  private static bool InRun =>
    RunManager.instance &&
    RunManager.instance.levelCurrent &&
    (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());

  private static bool CanMove =>
    CanEdit &&
    InRun &&
    LevelGenerator.Instance &&
    LevelGenerator.Instance.Generated;

  /// <summary>
  /// Null means the value cannot be read, which callers can tell apart from a real zero balance.
  /// </summary>
  internal static int? Currency =>
    !InRun || !StatsManager.instance
      ? null
      : StatsManager.instance.GetRunStatCurrency();

  internal static bool CanSetShopCurrency {
    get {
      // Requires the shop stage, a finished level generation and every manager the currency change
      // touches.
      if (!CanMove ||
          !SemiFunc.RunIsShop() ||
          !ShopManager.instance ||
          !StatsManager.instance ||
          !PunManager.instance ||
          !RoundDirector.instance ||
          ShopExtractionInProgress is null) {
        return false;
      }

      // A missing, unreadable or empty point list counts as not editable.
      if (Points?.GetValue(RoundDirector.instance) is not List<GameObject> points ||
          points.Count == 0) {
        return false;
      }

      // Editing is blocked while any shop extraction reports an extraction in progress; null
      // entries, entries without the component and non-bool results do not block it.
      return !points.Any(entry =>
        entry &&
        entry.TryGetComponent(out ExtractionPoint extraction) &&
        ShopExtractionInProgress.Invoke(extraction, null) is bool inProgress &&
        inProgress
      );
    }
  }

  /// <summary>
  /// Negative amounts fail before any other check; success also requires the stat setter to return
  /// the requested value, so a clamped or rejected write reads as failure.
  /// </summary>
  internal static bool TrySetShopCurrency(int amount) =>
    amount >= 0 &&
    CanSetShopCurrency &&
    SemiFunc.StatSetRunCurrency(amount) == amount;

  internal static bool CanReloadShop =>
    ShopStock.Available && LevelOverride is not null && CanSetShopCurrency;

  /// <summary>
  /// expectedShop guards against the level changing after the caller read it; targetShop must be
  /// one of the run's shop levels, and a null list fails through the != true test.
  /// </summary>
  internal static bool TryReloadShop(Level expectedShop, Level targetShop) {
    RunManager run = RunManager.instance;
    if (!CanReloadShop ||
        run.levelCurrent != expectedShop ||
        !targetShop ||
        run.levelShop?.Contains(targetShop) != true) {
      return false;
    }

    return ChangeMapWithOverride(
      run,
      targetShop,
      RunManager.ChangeLevelType.Normal
    );
  }

  internal static bool CanGoToShop => CanMove && SemiFunc.RunIsLevel();

  internal static bool CanRestart => CanGoToShop && LevelOverride is not null;

  internal static bool CanSkip => CanGoToShop && ValuableDirector.instance;

  internal static bool CanReturnToLobby =>
    CanMove &&
    RoomControls.HostRoom is not null &&
    RunManager.instance.levelLobbyMenu;

  internal static bool CanChooseMap =>
    LevelOverride is not null && CanMove;

  /// <summary>
  /// The map change relies on ChangeMap's own CanChooseMap check, while a restart adds CanRestart
  /// and uses the origin level as the target with a Normal transition.
  /// </summary>
  internal static bool TryChangeMap(Level origin, Level target) =>
    ChangeMap(origin, target, RunManager.ChangeLevelType.RunLevel);

  internal static bool TryRestart(Level origin) =>
    CanRestart &&
    ChangeMap(origin, origin, RunManager.ChangeLevelType.Normal);

  private static bool ChangeMap(Level origin, Level target, RunManager.ChangeLevelType transition) {
    RunManager run = RunManager.instance;
    if (!CanChooseMap ||
        !target ||
        run.levelCurrent != origin ||
        run.levels?.Contains(target) != true) {
      return false;
    }

    return ChangeMapWithOverride(run, target, transition);
  }

  /// <summary>
  /// Saves the current override, writes the target and calls ChangeLevel. The finally block
  /// restores the saved value even if ChangeLevel throws, so the field holds the target only during
  /// the call. The restore is skipped if the run object has been destroyed. Success needs the
  /// current level to be the target and the restarting flag to be set.
  /// </summary>
  private static bool ChangeMapWithOverride(
    RunManager run,
    Level target,
    RunManager.ChangeLevelType transition
  ) {
    object previousOverride = LevelOverride.GetValue(run);
    try {
      LevelOverride.SetValue(run, target);
      run.ChangeLevel(restart: false, levelSkipped: false, transition);
      return run.levelCurrent == target &&
        Restarting?.GetValue(run) is bool restarting &&
        restarting;
    } finally {
      if (run) {
        LevelOverride.SetValue(run, previousOverride);
      }
    }
  }

  /// <summary>
  /// Success needs both the restarting flag and the shop stage to be reported after the call.
  /// </summary>
  internal static bool TryGoToShop(Level expectedLevel) {
    if (!CanGoToShop || RunManager.instance.levelCurrent != expectedLevel) {
      return false;
    }

    RunManager run = RunManager.instance;
    run.ChangeLevel(restart: false, levelSkipped: false, RunManager.ChangeLevelType.Shop);
    return Restarting?.GetValue(run) is bool restarting &&
      restarting &&
      SemiFunc.RunIsShop();
  }

  /// <summary>
  /// Skipping passes restart true. Success is measured by the completed count rising by exactly
  /// one, for example from 3 to 4, and the run now reporting the shop.
  /// </summary>
  internal static bool TrySkip(Level origin) {
    if (!CanSkip || RunManager.instance.levelCurrent != origin) {
      return false;
    }

    RunManager run = RunManager.instance;
    int completedBefore = run.levelsCompleted;
    run.ChangeLevel(restart: true, levelSkipped: false, RunManager.ChangeLevelType.Normal);
    return run.levelsCompleted == completedBefore + 1 && SemiFunc.RunIsShop();
  }

  /// <summary>
  /// Success needs the restarting flag set and the current level equal to the lobby menu level.
  /// </summary>
  internal static bool TryReturnToLobby(Level origin) {
    if (!CanReturnToLobby || RunManager.instance.levelCurrent != origin) {
      return false;
    }

    RunManager run = RunManager.instance;
    run.ChangeLevel(restart: false, levelSkipped: false, RunManager.ChangeLevelType.LobbyMenu);
    return Restarting?.GetValue(run) is bool restarting &&
      restarting &&
      run.levelCurrent == run.levelLobbyMenu;
  }

  /// <summary>
  /// Reuses the caller's list by clearing and refilling it. Activation is judged once for all
  /// points: only when a director exists and no extraction is active; an unreadable flag makes idle
  /// points read as locked.
  /// </summary>
  internal static void ReadExtractionPoints(
    List<(ExtractionPoint Point, string Status, bool CanActivate, bool CanCancel)> result
  ) {
    result.Clear();
    RoundDirector director = RoundDirector.instance;
    bool canActivate = director &&
      Active?.GetValue(director) is bool active &&
      !active;
    foreach (ExtractionPoint point in CurrentLevelExtractionPoints(director)) {
      string status = ReadExtractionStatus(point, canActivate);
      result.Add((point, status, CanFinishExtraction(point), CanCancelExtraction(point)));
    }
  }

  /// <summary>
  /// An active current point's safety spawn wins at once when the loop reaches it. Otherwise the
  /// nearest spawn among Idle or ExtractionComplete points is returned, or null if none qualify.
  /// Points are skipped if disabled, spawnless, mid-transition, or rejected by canLand.
  /// </summary>
  internal static Transform FindExtractionRevivalSpawn(
    Vector3 deathPosition,
    Func<Vector3, bool> canLand
  ) {
    RoundDirector director = RoundDirector.instance;
    ExtractionPoint current = director
      ? CurrentPoint?.GetValue(director) as ExtractionPoint
      : null;
    Transform selected = null;
    float selectedDistance = float.PositiveInfinity;
    foreach (ExtractionPoint point in CurrentLevelExtractionPoints(director)) {
      Transform spawn = point.safetySpawn;
      if (!point.isActiveAndEnabled ||
          spawn == null ||
          Pending?.GetValue(point) is not ExtractionPoint.State pending ||
          pending != ExtractionPoint.State.Inactive ||
          !canLand(spawn.position)) {
        continue;
      }

      object state = State?.GetValue(point);
      if (point == current &&
          state is ExtractionPoint.State currentState &&
          currentState == ExtractionPoint.State.Active) {
        return spawn;
      }

      bool extractionComplete =
        state is ExtractionPoint.State finishedState &&
        (finishedState == ExtractionPoint.State.Idle ||
          finishedState == ExtractionPoint.State.ExtractionComplete);
      if (!extractionComplete) {
        continue;
      }

      // Squared distance keeps the same ordering without a square root; spawns 3 and 4 units away
      // compare as 9 and 16.
      float distance = (spawn.position - deathPosition).sqrMagnitude;
      if (distance < selectedDistance) {
        selected = spawn;
        selectedDistance = distance;
      }
    }

    return selected;
  }

  /// <summary>
  /// Yields nothing in the shop or lobby and skips null or component-less entries. Being an
  /// iterator, its guards run only when enumeration starts.
  /// </summary>
  private static IEnumerable<ExtractionPoint> CurrentLevelExtractionPoints(RoundDirector director) {
    if (!RunManager.instance ||
        !RunManager.instance.levelCurrent ||
        !SemiFunc.RunIsLevel() ||
        !director ||
        Points?.GetValue(director) is not List<GameObject> points) {
      yield break;
    }

    foreach (GameObject entry in points) {
      if (entry && entry.TryGetComponent(out ExtractionPoint point)) {
        yield return point;
      }
    }
  }

  /// <summary>
  /// Returns a 1-based position counted over valid points only, so the second valid point returns 2
  /// even after a null entry; returns 0 when the point is not found.
  /// </summary>
  internal static int ExtractionNumber(ExtractionPoint target) {
    int number = 0;
    foreach (ExtractionPoint point in CurrentLevelExtractionPoints(RoundDirector.instance)) {
      number++;
      if (point == target) {
        return number;
      }
    }

    return 0;
  }

  /// <summary>
  /// Idle splits into available or locked. Available needs the point enabled, activation allowed,
  /// the point unlocked and no pending state change. An unreadable state gives "extractionUnknown".
  /// </summary>
  private static string ReadExtractionStatus(ExtractionPoint point, bool canActivate) =>
    State?.GetValue(point) is ExtractionPoint.State state
      ? state switch {
          ExtractionPoint.State.ExtractionComplete => "extractionComplete",
          ExtractionPoint.State.Idle =>
            point.isActiveAndEnabled &&
            canActivate &&
            Locked?.GetValue(point) is bool locked &&
            !locked &&
            Pending?.GetValue(point) is ExtractionPoint.State pending &&
            pending == ExtractionPoint.State.Inactive
              ? "extractionAvailable"
              : "extractionLocked",
          ExtractionPoint.State.Active => "extractionActive",
          ExtractionPoint.State.Complete => "extractionSuccess",
          ExtractionPoint.State.Warning => "extractionWarning",
          ExtractionPoint.State.Cancel => "extractionCancelling",
          ExtractionPoint.State.TerminateCountdown or
          ExtractionPoint.State.AnimTerminate or
          ExtractionPoint.State.FullCooldown => "extractionProcessing",
          _ => "extractionUnknown",
        }
      : "extractionUnknown";

  internal static bool IsCurrentLevelPoint(ExtractionPoint point) =>
    CanGoToShop &&
    point &&
    point.isActiveAndEnabled &&
    RoundDirector.instance &&
    Points?.GetValue(RoundDirector.instance) is List<GameObject> points &&
    points.Contains(point.gameObject);

  /// <summary>
  /// Acts only on an available point. After OnClick, success is confirmed by the director reporting
  /// an active extraction whose current point is this one.
  /// </summary>
  internal static bool TryOpenExtraction(ExtractionPoint point) {
    if (CurrentPoint is null ||
        !IsCurrentLevelPoint(point) ||
        ReadExtractionStatus(point, Active?.GetValue(RoundDirector.instance) is bool active && !active) is not
          "extractionAvailable") {
      return false;
    }

    point.OnClick();
    return Active?.GetValue(RoundDirector.instance) is bool isActive &&
      isActive &&
      CurrentPoint.GetValue(RoundDirector.instance) as ExtractionPoint == point;
  }

  /// <summary>
  /// True when the point is the director's current, active and unlocked point with no pending
  /// transition; pressing, cancelling and finishing all require this.
  /// </summary>
  private static bool HasSettledActivePoint(ExtractionPoint point) =>
    SetState is not null &&
    IsCurrentLevelPoint(point) &&
    Active?.GetValue(RoundDirector.instance) is bool active &&
    active &&
    Locked?.GetValue(point) is bool locked &&
    !locked &&
    CurrentPoint?.GetValue(RoundDirector.instance) as ExtractionPoint == point &&
    Pending?.GetValue(point) is ExtractionPoint.State pending &&
    pending == ExtractionPoint.State.Inactive;

  /// <summary>
  /// Returns the director's current point only while extraction is active, the point is unlocked
  /// and its state is one of those listed; otherwise null.
  /// </summary>
  internal static ExtractionPoint ManualExtractionPoint {
    get {
      ExtractionPoint point = CanGoToShop && RoundDirector.instance
        ? CurrentPoint?.GetValue(RoundDirector.instance) as ExtractionPoint
        : null;
      bool available = point &&
        point.isActiveAndEnabled &&
        Active?.GetValue(RoundDirector.instance) is bool active &&
        active &&
        Locked?.GetValue(point) is bool locked &&
        !locked &&
        State?.GetValue(point) is ExtractionPoint.State state &&
        state is ExtractionPoint.State.Active
          or ExtractionPoint.State.Complete
          or ExtractionPoint.State.Warning
          or ExtractionPoint.State.Cancel
          or ExtractionPoint.State.AnimTerminate;
      return available ? point : null;
    }
  }

  internal static bool CanPressExtraction(ExtractionPoint point) =>
    HasSettledActivePoint(point);

  /// <summary>
  /// Without a ramp this uses the point's own position. With one, the stored ramp start is moved
  /// from the ramp parent's local space into world space, or used as-is without a parent. If that
  /// field cannot be read, the ramp's position is used.
  /// </summary>
  internal static Vector3 ExtractionEntrance(ExtractionPoint point) {
    Transform ramp = point.ramp;
    if (!ramp) {
      return point.transform.position;
    }

    return RampStartPosition?.GetValue(point) is Vector3 localEntrance
      ? ramp.parent ? ramp.parent.TransformPoint(localEntrance) : localEntrance
      : ramp.position;
  }

  /// <summary>
  /// Half-length of the box's shadow on the axis: the sum of the absolute projections of its three
  /// scaled half-axes. An unrotated, unscaled box of size (2, 4, 6) on axis (1, 0, 0) gives 1; a
  /// non-unit axis scales the result by its length.
  /// </summary>
  internal static float ProjectBoxExtent(BoxCollider box, Vector3 axis) {
    Vector3 half = box.size * 0.5f;
    Transform boxTransform = box.transform;
    return Mathf.Abs(
      Vector3.Dot(axis, boxTransform.TransformVector(Vector3.right * half.x))
    ) + Mathf.Abs(
      Vector3.Dot(axis, boxTransform.TransformVector(Vector3.up * half.y))
    ) + Mathf.Abs(
      Vector3.Dot(axis, boxTransform.TransformVector(Vector3.forward * half.z))
    );
  }

  internal static bool IsAwaitingDelivery(ExtractionPoint point) =>
    State?.GetValue(point) is ExtractionPoint.State state &&
    state == ExtractionPoint.State.Active;

  /// <summary>
  /// Reads 0 until the haul goal has been fetched. A haul of 150 toward a goal of 300 gives 0.5.
  /// The &gt;= test returns 1 for a reached goal and avoids dividing when the goal is 0 and the
  /// haul is not negative.
  /// </summary>
  internal static float DeliveryProgress(ExtractionPoint point) {
    if (DeliveryGoalReady?.GetValue(point) is not bool ready ||
        !ready ||
        DeliveryHaul?.GetValue(point) is not int haul) {
      return 0f;
    }

    return haul >= point.haulGoal
      ? 1f
      : Mathf.Clamp01(haul / (float)point.haulGoal);
  }

  /// <summary>
  /// Finishing is allowed only while the point is still Active and the all-complete field resolved,
  /// since TryFinishExtraction reads it afterwards.
  /// </summary>
  private static bool CanFinishExtraction(ExtractionPoint point) =>
    AllComplete is not null &&
    HasSettledActivePoint(point) &&
    State?.GetValue(point) is ExtractionPoint.State state &&
    state == ExtractionPoint.State.Active;

  /// <summary>
  /// Cancelling is allowed in Complete, Warning and AnimTerminate, and in TerminateCountdown only
  /// until the tube has been hit.
  /// </summary>
  private static bool CanCancelExtraction(ExtractionPoint point) =>
    HasSettledActivePoint(point) &&
    State?.GetValue(point) is ExtractionPoint.State state &&
    state switch {
      ExtractionPoint.State.Complete or
      ExtractionPoint.State.Warning or
      ExtractionPoint.State.AnimTerminate => true,
      ExtractionPoint.State.TerminateCountdown =>
        TubeHit?.GetValue(point) is bool hit && !hit,
      _ => false,
    };

  internal static bool TryCancelExtraction(ExtractionPoint point) =>
    CanCancelExtraction(point) &&
    RequestState(point, ExtractionPoint.State.Cancel);

  internal static bool TryFinishExtraction(ExtractionPoint point) {
    if (!CanFinishExtraction(point) ||
        !RequestState(point, ExtractionPoint.State.ExtractionComplete)) {
      return false;
    }

    RoundDirector director = RoundDirector.instance;
    // After a successful request, the director's all-complete check runs only if it has not
    // already marked every point complete.
    if (AllComplete?.GetValue(director) is bool complete && !complete) {
      director.ExtractionCompletedAllCheck();
    }

    return true;
  }

  /// <summary>
  /// Success means the requested state now shows as either the pending or the current state. Equals
  /// compares the boxed enum values, so an unreadable field reads as false.
  /// </summary>
  private static bool RequestState(
    ExtractionPoint point,
    ExtractionPoint.State state
  ) {
    SetState.Invoke(point, [state]);
    return Equals(Pending?.GetValue(point), state) ||
      Equals(State?.GetValue(point), state);
  }
}
