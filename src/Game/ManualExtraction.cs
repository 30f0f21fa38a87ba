/*
 * Places a flattened common cosmetic box beside the current manual-extraction point and turns a
 * grab on it into either a delivery confirmation or a cancellation. Each Refresh call follows the
 * chosen point, respawns a missing button at most once per second, pins it in place and turns the
 * first eligible grab into a press. A confirmation is parked in confirmRequestedBy and used up by
 * the HaulChecker prefix, which zeroes the success delay; a cancellation is requested at once.
 * Harmony patches keep the button from being extracted or crushed, show delivery progress on its
 * health display, batch host extraction of spawned boxes and can let them bypass the reward limit.
 * The patches reach the live object only through the static instance, which Install sets and
 * Uninstall clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using ExitGames.Client.Photon;

namespace RoomTools.Game;

internal sealed class ManualExtraction
{
    /// <summary>
    /// Written into Photon instantiation data, so every client can recognise the button from its
    /// network data alone, without a local reference.
    /// </summary>
    private const string ButtonMarker = "alnoren.roomtools.extractionButton";
    /// <summary>
    /// Factor applied to the box's front-facing axis to flatten it into a panel, e.g. a depth scale
    /// of 1.0 becomes 0.15.
    /// </summary>
    private const float PanelDepthScale = 0.15f;
    /// <summary>
    /// May be null if the method is not found, which is why FlashBox calls it through a
    /// null-conditional.
    /// </summary>
    private static readonly MethodInfo Blink = AccessTools.DeclaredMethod(typeof(CosmeticWorldObject), "BlinkStart", [typeof(CosmeticWorldObject.BlinkType), typeof(bool)]);
    /// <summary>
    /// Read by the delayed spawned-box extraction to check that the box is still inside the
    /// extraction zone.
    /// </summary>
    private static readonly AccessTools.FieldRef<CosmeticWorldObject, bool> BoxInExtraction = AccessTools.FieldRefAccess<CosmeticWorldObject, bool>("inExtraction");

    private static ManualExtraction instance;
    private readonly ManualLogSource logger;
    private readonly RoomActivity activity;
    /// <summary>
    /// Grabbers already counted during their current hold. A player must let go and grab again to
    /// press a second time.
    /// </summary>
    private readonly HashSet<PhysGrabber> processedGrabs = [];
    private ExtractionPoint point;
    private PhysGrabObject button;
    private PhotonView buttonView;
    private CosmeticWorldObject box;
    private Vector3 buttonPosition;
    private Quaternion buttonRotation;
    /// <summary>
    /// Set when a press arrives while the point awaits delivery. HaulCheck reads it and clears it,
    /// so each press confirms at most once.
    /// </summary>
    private PlayerAvatar confirmRequestedBy;
    /// <summary>
    /// Press cooldown uses scaled Time.time, while nextPlacement uses unscaled time.
    /// </summary>
    private float nextPress;
    private float nextPlacement;
    /// <summary>
    /// Last placement failure, so the same warning is logged only once until the reason changes.
    /// </summary>
    private string placementFailure;

    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<bool> UnlimitedSpawnedBoxes { get; }

    internal ManualExtraction(ConfigFile config, ManualLogSource logger, RoomActivity activity)
    {
        this.logger = logger;
        this.activity = activity;
        Enabled = config.Bind("Round", "ManualExtraction", true, "Confirm extraction by grabbing the button beside the active point.");
        UnlimitedSpawnedBoxes = config.Bind("Round", "UnlimitedSpawnedBoxes", false, "Let RoomTools-spawned cosmetic boxes bypass the vanilla extraction limit. Only clients with RoomTools receive the reward.");
    }

    internal void Install(Harmony harmony)
    {
        harmony.PatchAll(typeof(HaulCheck));
        harmony.PatchAll(typeof(ButtonExtraction));
        harmony.PatchAll(typeof(ButtonCrushProtection));
        harmony.PatchAll(typeof(ButtonProgress));
        harmony.PatchAll(typeof(FinishPendingCancellation));
        harmony.PatchAll(typeof(SpawnedBoxExtraction));
        harmony.PatchAll(typeof(UnlimitedSpawnedBoxExtraction));
        instance = this;
    }

    /// <summary>
    /// Null means the button may run. It is allowed with no room, while hosting, or when admin
    /// requests are allowed. Even then, a known external button plugin or a second, uninstalled
    /// instance blocks it with its own reason key.
    /// </summary>
    internal string BlockReason
    {
        get
        {
            if (RoomControls.CurrentRoom == null || RoomControls.HostRoom != null || RoomAdmins.CanAdminRequest)
                return Chainloader.PluginInfos.ContainsKey("Vippy.BigFriendlyButton") ? "manualExtractionExternal" : instance == this ? null : "manualExtractionUnavailable";
            return "midRunHostOnly";
        }
    }

    /// <summary>
    /// Same condition as the first check in BlockReason, without the plugin and instance checks.
    /// </summary>
    internal bool CanConfigureBoxLimit => RoomControls.CurrentRoom == null || RoomControls.HostRoom != null || RoomAdmins.CanAdminRequest;
    internal static PhysGrabObject LocalButton => instance?.button;

    /// <summary>
    /// Matches the local button, or any object whose instantiation data holds the marker, either
    /// alone or at index 3 after three scale values. This lets copies spawned by another client's
    /// host match too.
    /// </summary>
    internal static bool IsButton(Component item)
    {
        var currentButton = instance?.button;
        if (currentButton && item.gameObject == currentButton.gameObject)
            return true;
        return item.TryGetComponent(out PhotonView view)
               && (view.InstantiationData is { Length: 1 } data && ButtonMarker.Equals(data[0])
                   || view.InstantiationData is { Length: 4 } dataWithPower && ButtonMarker.Equals(dataWithPower[3]));
    }

    internal void Refresh()
    {
        var current = Enabled.Value && BlockReason == null ? RoundControls.ManualExtractionPoint : null;
        // A changed or cleared point destroys the old button and resets the throttle, so the new
        // point gets an immediate placement attempt.
        if (point != current)
        {
            RemoveButton();
            point = current;
            nextPlacement = 0f;
            placementFailure = null;
        }

        if (!point)
            return;

        if (!button || button.dead)
        {
            // Throttled retry: a failure at t=10 s allows the next attempt at t=11 s.
            if (Time.unscaledTime < nextPlacement)
                return;
            nextPlacement = Time.unscaledTime + 1f;

            RemoveButton();
            string failure;
            try { failure = CreateButton(point); }
            catch (Exception exception) { RemoveButton(); failure = "spawn failed (" + exception.Message + ")"; }
            if (failure != null)
            {
                if (failure != placementFailure)
                    logger.LogWarning("Manual extraction button unavailable: " + failure + ". Automatic extraction remains active.");
                placementFailure = failure;
                return;
            }

            placementFailure = null;
        }

        if (!button || !button.rb)
            return;
        // Both overrides last 0.25 s and are renewed on every call, so they hold only while
        // Refresh keeps being called.
        button.OverrideKinematic(0.25f);
        button.OverrideIndestructible(0.25f);
        // Snaps the button back if physics or players moved it.
        if (button.rb.position != buttonPosition || button.rb.rotation != buttonRotation)
        {
            button.rb.position = buttonPosition;
            button.rb.rotation = buttonRotation;
            button.transform.SetPositionAndRotation(buttonPosition, buttonRotation);
        }
        // Removed again on every call, which keeps the button box out of the director's cosmetic
        // list even if it is added later.
        if (box && RoundDirector.instance)
            RoundDirector.instance.cosmeticWorldObjects.Remove(box);

        var grabbers = button.playerGrabbing;
        // Dropping grabbers who let go lets their next grab count as a new press.
        processedGrabs.RemoveWhere(grabber => !grabbers.Contains(grabber));
        if (grabbers.Count == 0 || Time.time < nextPress)
            return;

        PlayerAvatar actor = null;
        foreach (var grabber in grabbers.ToArray())
        {
            if (grabber)
            {
                // Only a newly seen grabber who is alive and within 5 m (25 is 5 squared) can act,
                // and only the first such one. Every grabber is still released.
                if (processedGrabs.Add(grabber) && grabber.playerAvatar && PlayerRoster.GetLife(grabber.playerAvatar) == PlayerLife.Alive
                    && (grabber.playerAvatar.transform.position - buttonPosition).sqrMagnitude <= 25f && actor == null)
                    actor = grabber.playerAvatar;
                // A forced release for 0.16 s keeps the button from being carried off. Online it
                // targets the button's view ID.
                if (buttonView)
                    grabber.OverrideGrabRelease(buttonView.ViewID, 0.16f);
                else
                    grabber.ReleaseObject(-1, 0.16f);
            }
        }
        // The cooldown starts even when no grabber qualified.
        nextPress = Time.time + 0.35f;
        if (!actor || !RoundControls.CanPressExtraction(point))
            return;
        // While awaiting delivery, the confirmation is left for HaulChecker. Otherwise the press
        // is treated as a cancellation.
        if (RoundControls.IsAwaitingDelivery(point))
        {
            confirmRequestedBy = actor;
            return;
        }

        RecordPress("cancelExtraction", point, actor, RoundControls.TryCancelExtraction(point));
    }

    /// <summary>
    /// Logs the action with the current level and the point's extraction number.
    /// </summary>
    private void RecordPress(string action, ExtractionPoint target, PlayerAvatar actor, bool accepted)
    {
        activity.AddRoundAction(action, accepted,
            RunManager.instance ? RunManager.instance.levelCurrent : null, "roomLevel", RoundControls.ExtractionNumber(target), actor);
    }

    /// <summary>
    /// Returns null on success or a failure text. Uses the first common cosmetic box prefab that
    /// has a PhysGrabObject and, online, a PhotonView.
    /// </summary>
    private string CreateButton(ExtractionPoint active)
    {
        if (!ValuableDirector.instance)
            return "the item catalog is not ready";
        var online = GameManager.Multiplayer();
        var prefab = SpawnCatalog.ReadCosmeticBoxes()
            .Where(setup => setup.rarity == SemiFunc.Rarity.Common)
            .Select(setup => setup.prefab)
            .FirstOrDefault(reference => reference.Prefab.TryGetComponent<PhysGrabObject>(out _)
                                         && (!online || reference.Prefab.TryGetComponent<PhotonView>(out _)));
        if (prefab == null)
            return "the common cosmetic box prefab is unavailable";
        (buttonPosition, buttonRotation, var scale) = ButtonPose(active, prefab.Prefab);
        // Online, only the host spawns the button as a room object, so losing host status aborts
        // the spawn.
        if (online && RoomControls.HostRoom == null)
            return "the room host changed";
        var spawned = online
            ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, buttonPosition, buttonRotation, 0, [scale.x, scale.y, scale.z, ButtonMarker])
            : UnityEngine.Object.Instantiate(prefab.Prefab, buttonPosition, buttonRotation);
        if (!spawned)
            return "could not instantiate " + prefab.PrefabName;
        if (!online)
            spawned.transform.localScale = scale;
        var placedView = online ? spawned.GetComponent<PhotonView>() : null;
        // The spawn is kept only with both components and, online, a valid view ID. Otherwise it
        // is destroyed and reported.
        if (spawned.GetComponent<PhysGrabObject>() is { } placedButton
            && spawned.GetComponent<CosmeticWorldObject>() is { } placedBox
            && (!online || placedView && placedView.ViewID != 0))
        {
            button = placedButton;
            box = placedBox;
            buttonView = placedView;
            logger.LogInfo(
                $"Manual extraction button placed using {prefab.PrefabName} at {buttonPosition:F2}, yaw={buttonRotation.eulerAngles.y:F0}, scale={spawned.transform.localScale:F2}.");
            FlashBox(box);
            return null;
        }

        if (online) PhotonNetwork.Destroy(spawned); else UnityEngine.Object.Destroy(spawned);
        return prefab.PrefabName + " spawned without the required components";
    }

    /// <summary>
    /// Starts a Health blink only when the box defines a Health blink setup.
    /// </summary>
    private static void FlashBox(CosmeticWorldObject target)
    {
        if (target.blinkSetups?.Any(setup => setup is { type: CosmeticWorldObject.BlinkType.Health }) == true)
            Blink?.Invoke(target, [CosmeticWorldObject.BlinkType.Health, true]);
    }

    /// <summary>
    /// Faces away from the point's horizontal forward. With a room volume, it starts from the
    /// collider's centre dropped to its floor, turns toward the entrance for ramps once that offset
    /// exceeds about 0.22 m, and takes depth and width from the projected extents.
    /// </summary>
    private static (Vector3 Position, Quaternion Rotation, Vector3 Scale) ButtonPose(
        ExtractionPoint point, GameObject prefab)
    {
        var forward = Vector3.ProjectOnPlane(point.transform.forward, Vector3.up);
        var toward = -forward.normalized;
        var entrance = RoundControls.ExtractionEntrance(point);
        var roomLayer = LayerMask.NameToLayer("RoomVolume");
        var room = point.roomVolume
            ? point.roomVolume.GetComponentsInChildren<BoxCollider>(true)
                .FirstOrDefault(collider => collider.gameObject.layer == roomLayer)
            : null;
        var center = entrance;
        float depth = 0f, width = 1.4f;
        if (room)
        {
            center = room.transform.TransformPoint(room.center);
            var awayFromEntrance = Vector3.ProjectOnPlane(entrance - center, Vector3.up);
            if (point.ramp && awayFromEntrance.sqrMagnitude > 0.05f)
                toward = awayFromEntrance.normalized;
            depth = RoundControls.ProjectBoxExtent(room, toward);
            width = RoundControls.ProjectBoxExtent(room, Vector3.Cross(Vector3.up, toward));
            center.y -= RoundControls.ProjectBoxExtent(room, Vector3.up);
        }

        var side = Vector3.Cross(Vector3.up, toward);
        // E.g. depth 2 and width 1.5 give 1.78 m along toward and 1.66 m sideways. Without a room
        // it is −0.22 m and 1.56 m from the entrance.
        var position = center + toward * (depth - 0.22f) + side * (width + 0.16f);
        var scale = prefab.transform.localScale;
        // The box's health component supplies the face direction. Without one, the prefab's local
        // forward is used.
        var forwardTransform = prefab.GetComponent<CosmeticWorldObject>().health;
        var localFront = forwardTransform && forwardTransform.forwardTransform
            ? prefab.transform.InverseTransformDirection(forwardTransform.forwardTransform.forward)
            : Vector3.forward;
        // The dominant horizontal axis is snapped and flattened. E.g. a local front of (0.2, 0,
        // −0.9) picks z, scales z by 0.15 and becomes back.
        if (Mathf.Abs(localFront.x) > Mathf.Abs(localFront.z))
        {
            scale.x *= PanelDepthScale;
            localFront = Vector3.right * Mathf.Sign(localFront.x);
        }
        else
        {
            scale.z *= PanelDepthScale;
            localFront = localFront.z < 0f ? Vector3.back : Vector3.forward;
        }
        // Turns the prefab so its chosen front points along toward.
        var rotation = Quaternion.LookRotation(toward) * Quaternion.Inverse(Quaternion.LookRotation(localFront));
        var bounds = ScenePlacement.FindBounds(prefab, rotation, scale);
        if (bounds.HasValue)
        {
            var measured = bounds.Value;
            // Shifts the position by the negative of the measured centre and raises it by half the
            // measured height plus 0.05 m.
            position += Vector3.up * (measured.extents.y + 0.05f) - measured.center;
        }

        return (position, rotation, scale);
    }

    /// <summary>
    /// A networked button is destroyed only while hosting; a non-host just drops its references. An
    /// offline button is destroyed directly. State is cleared in every case.
    /// </summary>
    private void RemoveButton()
    {
        if (button)
        {
            if (buttonView && RoomControls.HostRoom != null)
                PhotonNetwork.Destroy(buttonView);
            else if (!buttonView)
                UnityEngine.Object.Destroy(button.gameObject);
        }
        button = null;
        buttonView = null;
        box = null;
        processedGrabs.Clear();
        confirmRequestedBy = null;
        nextPress = 0f;
    }

    internal void Uninstall()
    {
        RemoveButton();
        if (instance == this) instance = null;
    }

    [HarmonyPatch(typeof(ExtractionPoint), "HaulChecker")]
    private static class HaulCheck
    {
        /// <summary>
        /// Acts only for the live button's own point while it can be pressed. There a pending
        /// confirmation makes the delay 0; otherwise delivery waits 1.5 s. The actor is passed to
        /// Postfix through __state.
        /// </summary>
        private static void Prefix(ExtractionPoint __instance, ref float ___successDelay, out PlayerAvatar __state)
        {
            __state = null;
            if (instance is not { Enabled.Value: true, button: var currentButton } || !currentButton || currentButton.dead ||
                instance.point != __instance || !RoundControls.CanPressExtraction(__instance))
                return;
            __state = instance.confirmRequestedBy;
            ___successDelay = __state ? 0f : 1.5f;
            instance.confirmRequestedBy = null;
        }

        private static void Postfix(ExtractionPoint __instance, ExtractionPoint.State ___stateSetTo, ExtractionPoint.State ___currentState, PlayerAvatar __state)
        {
            // The confirmation counts as accepted if the point moved to, or is already in,
            // SuccessDisplay.
            if (__state)
                instance?.RecordPress("manualExtraction", __instance, __state,
                    ___stateSetTo == ExtractionPoint.State.Success || ___currentState == ExtractionPoint.State.Success);
        }
    }

    [HarmonyPatch(typeof(ExtractionPoint), "StateExtracting")]
    private static class FinishPendingCancellation
    {
        /// <summary>
        /// Skips StateExtracting once a cancellation has already set Idle as the next state and the
        /// tube was not hit. It only switches off the hurt colliders.
        /// </summary>
        private static bool Prefix(ExtractionPoint __instance, ExtractionPoint.State ___currentState,
            ExtractionPoint.State ___stateSetTo, bool ___tubeHit)
        {
            if (___currentState != ExtractionPoint.State.Cancel || ___stateSetTo != ExtractionPoint.State.Idle || ___tubeHit)
                return true;
            if (__instance.hurtColliders)
                __instance.hurtColliders.SetActive(false);
            return false;
        }
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), "HealthLogic")]
    private static class ButtonProgress
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            // Finds the healthMax load followed by conv.r4, div and stloc.0, then inserts ldarg.0
            // and a DisplayRatio call before the store. If the pattern is missing it throws, so
            // the patch fails instead of altering other code.
            var instructions = source.ToList();
            var healthMax = AccessTools.Field(typeof(NotValuableObject), nameof(NotValuableObject.healthMax));
            var ratioIndex = instructions.FindIndex(instruction => instruction.LoadsField(healthMax));
            if (ratioIndex < 0 || ratioIndex + 3 >= instructions.Count
                || instructions[ratioIndex + 1].opcode != OpCodes.Conv_R4
                || instructions[ratioIndex + 2].opcode != OpCodes.Div
                || instructions[ratioIndex + 3].opcode != OpCodes.Stloc_0)
                throw new InvalidOperationException("Could not locate the cosmetic box display ratio.");

            instructions.Insert(ratioIndex + 3, new CodeInstruction(OpCodes.Ldarg_0));
            instructions.Insert(ratioIndex + 4, CodeInstruction.Call(typeof(ButtonProgress), nameof(DisplayRatio)));
            return instructions;
        }

        /// <summary>
        /// For the button box the displayed ratio becomes delivery progress. Every other box keeps
        /// its health ratio.
        /// </summary>
        private static float DisplayRatio(float health, CosmeticWorldObject target)
        {
            if (instance?.box == target && instance.point is { } point && point)
                return RoundControls.DeliveryProgress(point);
            return health;
        }
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), "Extract")]
    private static class ButtonExtraction
    {
        private static bool Prefix(CosmeticWorldObject __instance)
        {
            // Skipping Extract keeps the button from being delivered as a cosmetic reward.
            return !IsButton(__instance);
        }
    }

    [HarmonyPatch(typeof(HurtCollider), "CanHit")]
    private static class ButtonCrushProtection
    {
        // RoomTools-spawned RoomVolume sets place the enlarged box in their trigger. Its
        // HurtColliders use the DeathPit mask and would otherwise let the set destroy the button.
        private static bool Prefix(GameObject hitObject, HurtCollider.HitType hitType)
        {
            // Blocks only DeathPit hits on the current button. All other hits proceed normally.
            return hitType != HurtCollider.HitType.DeathPit || instance?.button is not { } currentButton
                   || !currentButton || hitObject != currentButton.gameObject;
        }
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), "Extract")]
    private static class SpawnedBoxExtraction
    {
        /// <summary>
        /// Pending holds view IDs waiting out the delay. Releasing marks the one Extract call that
        /// should pass through.
        /// </summary>
        private static readonly HashSet<int> Pending = [];
        private static readonly HashSet<int> Releasing = [];

        // One host delay batches all boxes in one crush and prevents cascades from queued sets.
        private static bool Prefix(CosmeticWorldObject __instance)
        {
            // Applies only on the multiplayer host to spawned boxes, other than the button, that
            // have a valid view.
            if (!GameManager.Multiplayer() || !PhotonNetwork.IsMasterClient
                || IsButton(__instance) || !IsSpawnedBox(__instance)
                || !__instance.TryGetComponent(out PhotonView view) || view.ViewID == 0)
                return true;
            // The delayed call passes through, and removing the ID keeps later calls batched
            // again.
            if (Releasing.Remove(view.ViewID))
                return true;
            // Repeated Extract calls during the delay are ignored, so each box is extracted at
            // most once per batch.
            if (Pending.Contains(view.ViewID))
                return false;
            Pending.Add(view.ViewID);
            __instance.StartCoroutine(Delay(__instance, view.ViewID));
            return false;
        }

        private static IEnumerator Delay(CosmeticWorldObject box, int viewId)
        {
            yield return new WaitForSecondsRealtime(0.75f);
            try
            {
                // A box destroyed or moved out of the zone during the 0.75 s wait is not
                // extracted.
                if (box && BoxInExtraction(box))
                {
                    Releasing.Add(viewId);
                    box.Extract();
                }
            }
            finally
            {
                Pending.Remove(viewId);
                Releasing.Remove(viewId);
            }
        }
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), "ExtractRPC")]
    private static class UnlimitedSpawnedBoxExtraction
    {
        private static bool Prefix(CosmeticWorldObject __instance, PhotonMessageInfo _info)
        {
            // Applies only when the synced setting reads true, the box was spawned by this mod and
            // the RPC came from the master client.
            if (instance is not { } currentInstance
                || RoomStateSync.Read(currentInstance.UnlimitedSpawnedBoxes) is not true
                || !IsSpawnedBox(__instance) || !SemiFunc.MasterOnlyRPC(_info))
                return true;

            // Count only eligible local deliveries. The host and other clients still keep vanilla limits.
            CosmeticWorldObjectUI.instance?.Add(__instance.rarity);
            // Counts the reward locally in the UI and round director, then skips the original RPC
            // body.
            RoundDirector.instance?.CosmeticWorldObjectExtracted(__instance.rarity);
            return false;
        }
    }

    private static bool IsSpawnedBox(CosmeticWorldObject box)
    {
        // A spawned box carries a one-element instantiation data array with its own marker, which
        // is different from the button marker.
        return box && box.TryGetComponent(out PhotonView view) && view.ViewID != 0
                   && view.InstantiationData is { Length: 1 } data
                   && data[0] is string marker && marker == "alnoren.roomtools.spawnedBox";
    }
}
