/*
 * Replays a loaded level's world state to one remote player who joined late, spread over several
 * frames. Sync creates a job for the player whose first five actions are stage scans: boxes,
 * batteries, cart contents, poses and doors. Tick runs queued actions from the front job only.
 * Each scan appends per-object send actions to that same job, so all five scans run before any
 * object is sent. Every action rechecks Valid, and a job is dropped when it becomes invalid, runs
 * out of actions or throws. ReceivePoses is the receiving side of the pose batches.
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
    /// A late joiner's target player, the scene of the generator that started it, and its FIFO of
    /// pending actions.
    /// </summary>
    private sealed class Job
    {
        internal readonly Player Player;
        internal readonly Scene Scene;
        internal readonly Queue<Action> Actions = new();

        internal Job(Player player, Scene scene)
        {
            Player = player;
            Scene = scene;
        }
    }

    /// <summary>
    /// Reflection handles are null if the member is missing, so every use goes through ?. and skips
    /// that piece of state.
    /// </summary>
    private static readonly FieldInfo BoxHealth = AccessTools.Field(typeof(CosmeticWorldObject), "healthAmountTarget");
    private static readonly FieldInfo BoxExploding = AccessTools.Field(typeof(CosmeticWorldObject), "exploding");
    private static readonly FieldInfo HingeBroken = AccessTools.Field(typeof(PhysGrabHinge), "broken");
    private static readonly FieldInfo HingeDestroyed = AccessTools.Field(typeof(PhysGrabHinge), "dead");
    private static readonly FieldInfo ShopDoorState = AccessTools.Field(typeof(ShopKeycardDoor), "currentState");
    private static readonly MethodInfo BatteryBars = AccessTools.Method(typeof(ItemBattery), "BatteryBarsGet");
    private static readonly Queue<Job> Jobs = new();
    /// <summary>
    /// Shared budget across all jobs, not per job.
    /// </summary>
    private const int ActionsPerFrame = 8;
    /// <summary>
    /// Each pose is three values, so one batch carries up to 120 objects.
    /// </summary>
    private const int PosesPerBatch = 40;

    internal static void Sync(LevelGenerator generator, Player player)
    {
        Room room = RoomControls.HostRoom;
        // Only the host syncs, only for the current generator, and only for a remote, active
        // player whom the room still maps to this exact Player instance.
        if (room == null || !generator || generator != LevelGenerator.Instance ||
            player.IsLocal || player.IsInactive || room.GetPlayer(player.ActorNumber) != player) return;
        // At most one job per player, so calling Sync twice does not send the state twice.
        foreach (Job existing in Jobs) if (existing.Player == player) return;
        Job job = new(player, generator.gameObject.scene);
        job.Actions.Enqueue(() => QueueBoxes(job));
        job.Actions.Enqueue(() => QueueBatteries(job));
        job.Actions.Enqueue(() => QueueCartContents(job));
        job.Actions.Enqueue(() => QueuePoses(job));
        job.Actions.Enqueue(() => QueueDoors(job));
        Jobs.Enqueue(job);
    }

    internal static void Tick()
    {
        // A dropped job still uses one slot of the frame budget, because continue also advances
        // index.
        for (int index = 0; index < ActionsPerFrame && Jobs.Count > 0; index++)
        {
            Job job = Jobs.Peek();
            // Peek rather than Dequeue keeps the job at the front while it has actions, so jobs
            // finish one after another in order.
            if (!Valid(job) || job.Actions.Count == 0) { Jobs.Dequeue(); continue; }
            Action action = job.Actions.Dequeue();
            // An exception abandons the whole job, including its remaining sends.
            try { action(); }
            catch (Exception exception) { Debug.LogWarning($"Late join world sync failed: {exception}"); Jobs.Dequeue(); }
        }
    }

    private static bool Valid(Job job)
    {
        // The scene check stops sends once the level that was scanned has been unloaded.
        if (job.Player == null || job.Player.IsInactive || !job.Scene.IsValid() || !job.Scene.isLoaded) return false;
        // Matching by instance as well as actor number rejects a different Player object now
        // holding the same actor number.
        Player current = RoomControls.HostRoom?.GetPlayer(job.Player.ActorNumber);
        return current != null && current == job.Player;
    }

    private static void QueuePoses(Job job)
    {
        if (!Valid(job)) return;
        List<object> values = new();
        // Inactive objects are included in this scan, which the box and cart scans do not do.
        foreach (PhysGrabObject item in UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Dead, kinematic, tumbling-player and enemy bodies are left out, so only free physics
            // props have their poses sent.
            if (!item || item.dead || !item.rb || item.rb.isKinematic || item.GetComponent<PlayerTumble>() ||
                item.GetComponent<EnemyRigidbody>() || !TrySceneView(item, job.Scene, out PhotonView view)) continue;
            values.Add(view.ViewID);
            values.Add(item.rb.position);
            values.Add(item.rb.rotation);
        }
        // Stepping by a multiple of three keeps each triple inside one batch: 100 objects give 300
        // values, sent as batches of 120, 120 and 60.
        for (int start = 0; start < values.Count; start += PosesPerBatch * 3)
        {
            int count = Mathf.Min(PosesPerBatch * 3, values.Count - start);
            object[] batch = values.GetRange(start, count).ToArray();
            // Positions and rotations are captured at scan time, unlike the box sends, which read
            // the position when they run.
            job.Actions.Enqueue(() => { if (Valid(job)) RoomStateSync.SendLateJoinPoses(job.Player, batch); });
        }
    }

    internal static void ReceivePoses(object[] poses)
    {
        // Rejects the whole array unless its length is a multiple of three. Inside a triple,
        // wrongly typed entries or unknown view ids skip only that triple.
        if (poses.Length % 3 != 0) return;
        for (int index = 0; index < poses.Length; index += 3)
        {
            if (poses[index] is not int id || poses[index + 1] is not Vector3 position ||
                poses[index + 2] is not Quaternion rotation) continue;
            PhotonView view = PhotonView.Find(id);
            if (view && view.TryGetComponent(out PhysGrabObject item)) item.SetPositionLogic(position, rotation);
        }
    }

    private static void QueueBoxes(Job job)
    {
        if (!Valid(job)) return;
        foreach (CosmeticWorldObject box in UnityEngine.Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None))
        {
            if (!TrySceneView(box, job.Scene, out PhotonView view) ||
                !box.TryGetComponent(out PhysGrabObject item) || item.dead) continue;
            // Position, health and exploding state are read when the action runs, not when the box
            // was scanned.
            job.Actions.Enqueue(() =>
            {
                if (!Valid(job) || !box || !view) return;
                if (item.rb) view.RPC("SetPositionRPC", job.Player, item.rb.position, item.rb.rotation);
                if (BoxHealth?.GetValue(box) is float health) view.RPC("HealthUpdateRPC", job.Player, health);
                if (BoxExploding?.GetValue(box) is bool exploding && exploding) view.RPC("ExplodingSetRPC", job.Player, true);
            });
        }
    }

    private static void QueueBatteries(Job job)
    {
        if (!Valid(job)) return;
        foreach (ItemBattery battery in UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Batteries with a non-finite life, or whose bar count cannot be read as an int, are
            // skipped.
            if (!TrySceneView(battery, job.Scene, out PhotonView view) || !float.IsFinite(battery.batteryLife) ||
                BatteryBars?.Invoke(battery, null) is not int bars) continue;
            // bars is fixed at scan time, while batteryLife and batteryActive are read when the
            // send runs.
            job.Actions.Enqueue(() =>
            {
                if (!Valid(job) || !battery || !view) return;
                view.RPC("BatteryFullPercentChangeRPC", job.Player, bars, false, battery.batteryLife, false);
                if (battery.batteryActive) view.RPC("BatteryToggleRPC", job.Player, true);
            });
        }
    }

    private static void QueueCartContents(Job job)
    {
        if (!Valid(job)) return;
        foreach (PhysGrabObjectImpactDetector item in UnityEngine.Object.FindObjectsByType<PhysGrabObjectImpactDetector>(FindObjectsSortMode.None))
        {
            // Only items that are currently in a cart are sent, and InCartRPC is only ever sent
            // with true.
            if (!item.inCart || !TrySceneView(item, job.Scene, out PhotonView view)) continue;
            job.Actions.Enqueue(() => { if (Valid(job) && item && view) view.RPC("InCartRPC", job.Player, true); });
        }
    }

    private static void QueueDoors(Job job)
    {
        if (!Valid(job)) return;
        foreach (PhysGrabHinge hinge in UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (!TrySceneView(hinge, job.Scene, out PhotonView view)) continue;
            job.Actions.Enqueue(() =>
            {
                if (!Valid(job) || !hinge || !view) return;
                // Only true states are sent. A hinge that is both broken and destroyed gets both
                // RPCs, in that order.
                if (HingeBroken?.GetValue(hinge) is bool broken && broken) view.RPC("HingeBreakRPC", job.Player);
                if (HingeDestroyed?.GetValue(hinge) is bool destroyed && destroyed) view.RPC("DestroyHingeRPC", job.Player);
            });
        }
        ShopKeycardDoor door = ShopKeycardDoor.instance;
        if (door && TrySceneView(door, job.Scene, out PhotonView doorView) &&
            ShopDoorState?.GetValue(door) is Enum state)
            job.Actions.Enqueue(() => { if (Valid(job) && door && doorView) doorView.RPC("StateSetRPC", job.Player, Convert.ToInt32(state)); });
    }

    private static bool TrySceneView(Component component, Scene scene, out PhotonView view)
    {
        view = null;
        // The view must belong to the job's scene, have a non-zero ViewID and be controlled
        // locally. Pre-setting view gives the out parameter a value when the scene check
        // short-circuits.
        return component.gameObject.scene == scene && component.TryGetComponent(out view) &&
            view.ViewID != 0 && view.AmController;
    }
}
