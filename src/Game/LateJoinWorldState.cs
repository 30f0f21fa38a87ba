/*
 * Streams the host's current level state to one remote player who joined late, spread over frames
 * so that no single frame sends everything. Sync queues a job holding seven scan steps, and Tick
 * runs up to eight queued actions per call from the job at the head of the queue. Each scan step
 * appends one send action per matching object to the end of the same job, so all seven scans run
 * before any of their sends. Every action first checks Valid again, and a job is dropped when its
 * player leaves or its scene unloads. ReceivePoses is the client side that applies the batched
 * position messages.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoomTools.Game;

internal static class LateJoinWorldState
{
  /// <summary>
  /// Budget per Tick call, shared across jobs, and a dropped or finished job also uses up one slot.
  /// </summary>
  private const int ActionsPerFrame = 8;
  /// <summary>
  /// Counts objects, not array entries: each object takes three entries, so a batch holds at most
  /// 120 entries, which is the limit ReceivePoses accepts.
  /// </summary>
  private const int PosesPerBatch = 40;
  /// <summary>
  /// These reflected members may be null if not found, and every use goes through ?. or a null
  /// check, so a missing member only skips that piece of state.
  /// </summary>
  private static readonly FieldInfo BoxHealth =
    AccessTools.Field(typeof(CosmeticWorldObject), "healthAmountTarget");
  private static readonly FieldInfo BoxExploding =
    AccessTools.Field(typeof(CosmeticWorldObject), "exploding");
  private static readonly FieldInfo HingeBroken =
    AccessTools.Field(typeof(PhysGrabHinge), "broken");
  private static readonly FieldInfo HingeDestroyed =
    AccessTools.Field(typeof(PhysGrabHinge), "dead");
  private static readonly FieldInfo HingeClosed =
    AccessTools.Field(typeof(PhysGrabHinge), "closed");
  private static readonly FieldInfo ShopDoorState =
    AccessTools.Field(typeof(ShopKeycardDoor), "currentState");
  /// <summary>
  /// QueueModules sends nothing at all when this is null, because setup status cannot be confirmed.
  /// </summary>
  private static readonly FieldInfo ModuleSetup =
    AccessTools.Field(typeof(Module), "SetupDone");
  private static readonly FieldInfo ModuleFirst =
    AccessTools.Field(typeof(Module), "First");
  private static readonly FieldInfo ModuleTop =
    AccessTools.Field(typeof(Module), "ConnectingTop");
  private static readonly FieldInfo ModuleBottom =
    AccessTools.Field(typeof(Module), "ConnectingBottom");
  private static readonly FieldInfo ModuleRight =
    AccessTools.Field(typeof(Module), "ConnectingRight");
  private static readonly FieldInfo ModuleLeft =
    AccessTools.Field(typeof(Module), "ConnectingLeft");
  private static readonly FieldInfo ModuleTopRight =
    AccessTools.Field(typeof(Module), "ConnectingTopRight");
  private static readonly FieldInfo ModuleTopLeft =
    AccessTools.Field(typeof(Module), "ConnectingTopLeft");
  private static readonly FieldInfo ModuleRightTop =
    AccessTools.Field(typeof(Module), "ConnectingRightTop");
  private static readonly FieldInfo ModuleRightBot =
    AccessTools.Field(typeof(Module), "ConnectingRightBot");
  private static readonly FieldInfo ModuleBottomRight =
    AccessTools.Field(typeof(Module), "ConnectingBottomRight");
  private static readonly FieldInfo ModuleBottomLeft =
    AccessTools.Field(typeof(Module), "ConnectingBottomLeft");
  private static readonly FieldInfo ModuleLeftTop =
    AccessTools.Field(typeof(Module), "ConnectingLeftTop");
  private static readonly FieldInfo ModuleLeftBot =
    AccessTools.Field(typeof(Module), "ConnectingLeftBot");
  /// <summary>
  /// The result must be a boxed int, or the battery is skipped.
  /// </summary>
  private static readonly MethodInfo BatteryBars =
    AccessTools.Method(typeof(ItemBattery), "BatteryBarsGet");
  /// <summary>
  /// First in, first out: only the head job makes progress, so a second late joiner waits until the
  /// first job ends.
  /// </summary>
  private static readonly Queue<Job> Jobs = new();

  /// <summary>
  /// Per-player work item whose Actions queue keeps growing while its own scan steps run.
  /// </summary>
  private sealed class Job
  {
    internal readonly Player Player;
    /// <summary>
    /// Scene is captured at creation, so a level change makes the job invalid even if the player
    /// stays.
    /// </summary>
    internal readonly Scene Scene;
    internal readonly Queue<Action> Actions = new();
    /// <summary>
    /// Unscaled time keeps the elapsed seconds in the log independent of time scale.
    /// </summary>
    internal readonly float Started;
    /// <summary>
    /// Counts only actions that returned without throwing, scan steps included.
    /// </summary>
    internal int Calls;
    internal Job(Player player, Scene scene)
    {
      Player = player;
      Scene = scene;
      Started = Time.unscaledTime;
    }
  }

  /// <summary>
  /// Runs only on the host for the generator that is current, and only for a remote, active player
  /// whom the host room still lists under that actor number.
  /// </summary>
  internal static void Sync(LevelGenerator generator, Player player)
  {
    Room room = RoomControls.HostRoom;
    if (room == null || !generator || generator != LevelGenerator.Instance ||
        player.IsLocal || player.IsInactive || room.GetPlayer(player.ActorNumber) != player)
      return;
    // A player who already has a job queued gets no second one until the first ends.
    foreach (Job old in Jobs) if (old.Player == player) return;
    Job job = new(player, generator.gameObject.scene);
    job.Actions.Enqueue(() => QueueBoxes(job));
    job.Actions.Enqueue(() => QueueBatteries(job));
    job.Actions.Enqueue(() => QueueCartContents(job));
    job.Actions.Enqueue(() => QueuePoses(job));
    job.Actions.Enqueue(() => QueueDoors(job));
    job.Actions.Enqueue(() => QueueTraps(job));
    job.Actions.Enqueue(() => QueueModules(job));
    Jobs.Enqueue(job);
  }

  /// <summary>
  /// A loop pass that drops or finishes a job still counts against ActionsPerFrame, so the next job
  /// starts at the earliest on the next pass.
  /// </summary>
  internal static void Tick()
  {
    for (int frame = 0; frame < ActionsPerFrame && Jobs.Count > 0; frame++)
    {
      Job job = Jobs.Peek();
      // Valid is checked before the empty test, so a job whose player left is logged as dropped,
      // not as sent.
      if (!Valid(job))
      {
        Jobs.Dequeue();
        LateJoining.Instance?.Diag(
          $"Late join world sync dropped: actor={job.Player?.ActorNumber ?? 0}, " +
          $"calls={job.Calls}, elapsed={Seconds(job)}s.");
        continue;
      }
      if (job.Actions.Count == 0)
      {
        Jobs.Dequeue();
        LateJoining.Instance?.Diag(
          $"Late join world sync sent: actor={job.Player.ActorNumber}, " +
          $"calls={job.Calls}, elapsed={Seconds(job)}s.");
        continue;
      }
      Action action = job.Actions.Dequeue();
      // Calls is incremented only after the action returns, so a throwing action is not counted.
      try { action(); job.Calls++; }
      catch (Exception error)
      {
        Debug.LogWarning($"Late join world sync failed: {error}");
        // A throwing action ends the whole job: its remaining actions are discarded without a
        // diagnostic line.
        Jobs.Dequeue();
      }
    }
  }

  /// <summary>
  /// Whole seconds rounded down, for example 2.9 s of unscaled time logs as 2.
  /// </summary>
  private static int Seconds(Job job) =>
    Mathf.FloorToInt(Time.unscaledTime - job.Started);

  /// <summary>
  /// Also false when there is no host room, and when the host room holds a different Player
  /// instance under the same actor number.
  /// </summary>
  private static bool Valid(Job job)
  {
    if (job.Player == null || job.Player.IsInactive || !job.Scene.IsValid() ||
        !job.Scene.isLoaded)
      return false;
    Player player = RoomControls.HostRoom?.GetPlayer(job.Player.ActorNumber);
    return player != null && player == job.Player;
  }

  /// <summary>
  /// Positions and rotations are copied into the list at scan time, so the player receives where
  /// objects were then, not at send time. Static, dead, tumbling-player and enemy bodies are
  /// skipped.
  /// </summary>
  private static void QueuePoses(Job job)
  {
    if (!Valid(job)) return;
    List<object> groups = new();
    foreach (PhysGrabObject item in UnityEngine.Object.FindObjectsByType<PhysGrabObject>(
      FindObjectsInactive.Include, FindObjectsSortMode.None))
    {
      if (!item || item.dead || !item.rb || item.rb.isKinematic ||
          item.GetComponent<PlayerTumble>() || item.GetComponent<EnemyRigidbody>() ||
          !TrySceneView(item, job.Scene, out PhotonView view)) continue;
      groups.Add(view.ViewID);
      groups.Add(item.rb.position);
      groups.Add(item.rb.rotation);
    }
    // Example: 95 objects give 285 entries, so the offsets are 0, 120 and 240 with counts 120, 120
    // and 45, which makes three messages of 40, 40 and 15 objects.
    for (int offset = 0; offset < groups.Count; offset += PosesPerBatch * 3)
    {
      int count = Mathf.Min(PosesPerBatch * 3, groups.Count - offset);
      object[] batch = [.. groups.GetRange(offset, count)];
      job.Actions.Enqueue(() =>
      {
        if (Valid(job))
          RoomStateSync.SendLateJoinPoses(job.Player, batch);
      });
    }
  }

  /// <summary>
  /// Without FindObjectsInactive this scan finds only active boxes. Position, health and explosion
  /// state are read when each send runs, not at scan time.
  /// </summary>
  private static void QueueBoxes(Job job)
  {
    if (!Valid(job)) return;
    foreach (CosmeticWorldObject box in UnityEngine.Object.FindObjectsByType<CosmeticWorldObject>(
      FindObjectsSortMode.None))
    {
      if (!TrySceneView(box, job.Scene, out PhotonView view) ||
          !box.TryGetComponent<PhysGrabObject>(out PhysGrabObject item) || item.dead) continue;
      job.Actions.Enqueue(() =>
      {
        // These are Unity null checks, so a box or view destroyed since the scan makes the send do
        // nothing.
        if (!Valid(job) || !box || !view) return;
        if (item.rb)
          view.RPC(nameof(PhysGrabObject.SetPositionRPC), job.Player, item.rb.position,
            item.rb.rotation);
        // Health is sent only if the reflected value is a boxed float, and the explosion flag only
        // when it is true.
        if (BoxHealth?.GetValue(box) is float health) view.RPC(
          nameof(CosmeticWorldObject.HealthUpdateRPC), job.Player, health);
        if (BoxExploding?.GetValue(box) is true) view.RPC(
          nameof(CosmeticWorldObject.ExplodingSetRPC), job.Player, true);
      });
    }
  }

  /// <summary>
  /// The bar count is taken at scan time, but batteryLife and batteryActive are read again at send
  /// time. Batteries whose life is NaN or infinite are never sent.
  /// </summary>
  private static void QueueBatteries(Job job)
  {
    if (!Valid(job)) return;
    foreach (ItemBattery battery in UnityEngine.Object.FindObjectsByType<ItemBattery>(
      FindObjectsInactive.Include, FindObjectsSortMode.None))
    {
      if (!TrySceneView(battery, job.Scene, out PhotonView view) ||
          !float.IsFinite(battery.batteryLife) || BatteryBars?.Invoke(battery, null) is not int bars)
        continue;
      job.Actions.Enqueue(() =>
      {
        if (!Valid(job) || !battery || !view) return;
        view.RPC(nameof(ItemBattery.BatteryFullPercentChangeRPC), job.Player,
          bars, false, battery.batteryLife, false);
        if (battery.batteryActive)
          view.RPC(nameof(ItemBattery.BatteryToggleRPC), job.Player, true);
      });
    }
  }

  /// <summary>
  /// Only active objects flagged as in a cart at scan time get a send, and the flag is not checked
  /// again before sending.
  /// </summary>
  private static void QueueCartContents(Job job)
  {
    if (!Valid(job)) return;
    foreach (PhysGrabObjectImpactDetector tracker in
      UnityEngine.Object.FindObjectsByType<PhysGrabObjectImpactDetector>(FindObjectsSortMode.None))
    {
      if (!tracker.inCart || !TrySceneView(tracker, job.Scene, out PhotonView view)) continue;
      job.Actions.Enqueue(() =>
      {
        if (Valid(job) && tracker && view)
          view.RPC(nameof(PhysGrabObjectImpactDetector.InCartRPC), job.Player, true);
      });
    }
  }

  /// <summary>
  /// Covers inactive hinges too, then the single shop keycard door.
  /// </summary>
  private static void QueueDoors(Job job)
  {
    if (!Valid(job)) return;
    foreach (PhysGrabHinge hinge in UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(
      FindObjectsInactive.Include, FindObjectsSortMode.None))
    {
      if (!TrySceneView(hinge, job.Scene, out PhotonView view)) continue;
      job.Actions.Enqueue(() =>
      {
        if (!Valid(job) || !hinge || !view) return;
        // The order is break, then destroy, then close, and the close is sent only for hinges that
        // are not broken.
        if (HingeBroken?.GetValue(hinge) is true)
          view.RPC(nameof(PhysGrabHinge.HingeBreakRPC), job.Player);
        if (HingeDestroyed?.GetValue(hinge) is true)
          view.RPC(nameof(PhysGrabHinge.DestroyHingeRPC), job.Player);
        if (HingeClosed?.GetValue(hinge) is true &&
            !(HingeBroken?.GetValue(hinge) is true))
          view.RPC(nameof(PhysGrabHinge.CloseImpulseRPC), job.Player, false, false);
      });
    }
    ShopKeycardDoor door = ShopKeycardDoor.instance;
    if (!door || !TrySceneView(door, job.Scene, out PhotonView doorView)) return;
    // Any enum type is accepted, and Convert.ToInt32 sends its underlying value as captured at
    // scan time.
    if (ShopDoorState?.GetValue(door) is not Enum state) return;
    job.Actions.Enqueue(() =>
    {
      if (Valid(job) && door && doorView)
        doorView.RPC(nameof(ShopKeycardDoor.StateSetRPC), job.Player,
          Convert.ToInt32(state));
    });
  }

  private static void QueueTraps(Job job)
  {
    if (!Valid(job)) return;
    foreach (Trap trap in UnityEngine.Object.FindObjectsByType<Trap>(
      FindObjectsInactive.Include, FindObjectsSortMode.None))
    {
      // Only traps that have already started get the activation call.
      if (!trap || !trap.trapStart || !TrySceneView(trap, job.Scene, out PhotonView view)) continue;
      job.Actions.Enqueue(() =>
      {
        if (Valid(job) && trap && view)
          view.RPC(nameof(Trap.TrapActivateSyncRPC), job.Player);
      });
    }
  }

  /// <summary>
  /// Only modules whose setup flag is true are sent, with their connection flags captured at scan
  /// time.
  /// </summary>
  private static void QueueModules(Job job)
  {
    if (!Valid(job) || ModuleSetup == null) return;
    foreach (Module module in UnityEngine.Object.FindObjectsByType<Module>(
      FindObjectsInactive.Include, FindObjectsSortMode.None))
    {
      if (!module || module.gameObject.scene != job.Scene || ModuleSetup.GetValue(module) is not true ||
          !TrySceneView(module, job.Scene, out PhotonView view)) continue;
      bool first = ModuleFirst?.GetValue(module) is true;
      if (module.type == Module.Type.Mega)
      {
        // Mega modules take eight side flags followed by the first flag, nine arguments in all.
        object[] args =
        [
          Flag(ModuleTopRight, module), Flag(ModuleTopLeft, module),
          Flag(ModuleRightTop, module), Flag(ModuleRightBot, module),
          Flag(ModuleBottomRight, module), Flag(ModuleBottomLeft, module),
          Flag(ModuleLeftTop, module), Flag(ModuleLeftBot, module), first
        ];
        job.Actions.Enqueue(() =>
        {
          if (Valid(job) && module && view)
            view.RPC(nameof(Module.ModuleConnectionSetMegaRPC), job.Player, args);
        });
        continue;
      }

      // Ordinary modules take four side flags followed by the first flag.
      object[] small =
      [
        Flag(ModuleTop, module), Flag(ModuleBottom, module),
        Flag(ModuleRight, module), Flag(ModuleLeft, module), first
      ];
      job.Actions.Enqueue(() =>
      {
        if (Valid(job) && module && view)
          view.RPC(nameof(Module.ModuleConnectionSetRPC), job.Player, small);
      });
    }
  }

  /// <summary>
  /// A missing field or a value that is not true both give false.
  /// </summary>
  private static bool Flag(FieldInfo field, Module module) =>
    field?.GetValue(module) is true;

  /// <summary>
  /// Non-host side: the message is ignored when this client is master, out of a room, without a
  /// level, or when its length is zero, not a multiple of three, or above 120. A bad triple is
  /// skipped without rejecting the rest, and every lookup finishes before any object is moved.
  /// </summary>
  internal static void ReceivePoses(object[] poses)
  {
    LevelGenerator generator = LevelGenerator.Instance;
    if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || !generator ||
        poses.Length == 0 || poses.Length % 3 != 0 || poses.Length > PosesPerBatch * 3) return;
    List<(PhysGrabObject target, Vector3 position, Quaternion rotation)> pending = new(poses.Length / 3);
    for (int offset = 0; offset < poses.Length; offset += 3)
    {
      // Each entry must be exactly the expected boxed type in the order id, Vector3, Quaternion,
      // with a positive view id and finite values.
      if (poses[offset] is not int viewID || viewID <= 0 ||
          poses[offset + 1] is not Vector3 position || !Finite(position) ||
          poses[offset + 2] is not Quaternion rotation || !Finite(rotation)) continue;
      PhotonView view = PhotonView.Find(viewID);
      // Only views in the current level's scene that carry a PhysGrabObject are moved.
      if (!view || view.gameObject.scene != generator.gameObject.scene ||
          !view.TryGetComponent(out PhysGrabObject item)) continue;
      pending.Add((item, position, rotation));
    }
    foreach ((PhysGrabObject item, Vector3 position, Quaternion rotation) in pending)
      item.SetPositionLogic(position, rotation);
  }

  private static bool Finite(Vector3 value) =>
    float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

  /// <summary>
  /// Requires the squared length to be between 0.9 and 1.1. For example, (0,0,0,1) gives 1 and
  /// passes, (0,0,0,0) gives 0 and fails, and (1,1,0,0) gives 2 and fails.
  /// </summary>
  private static bool Finite(Quaternion value)
  {
    if (!float.IsFinite(value.x) || !float.IsFinite(value.y) ||
        !float.IsFinite(value.z) || !float.IsFinite(value.w)) return false;
    float magnitude = value.x * value.x + value.y * value.y +
                      value.z * value.z + value.w * value.w;
    return magnitude >= 0.9f && magnitude <= 1.1f;
  }

  /// <summary>
  /// Only objects in the job's scene with an assigned view that the local client controls qualify,
  /// and view is null whenever this returns false.
  /// </summary>
  private static bool TrySceneView(Component component, Scene scene, out PhotonView view)
  {
    view = null;
    return component.gameObject.scene == scene && component.TryGetComponent(out view) &&
           view.ViewID != 0 && view.AmController;
  }
}
