using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using RoomTools.Features.Administration;
using RoomTools.Features.Game;
using RoomTools.Features.Interface;
using RoomTools.Features.Lifecycle;
using RoomTools.Features.Players;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace RoomTools.Game;

internal sealed class ManualExtraction
{
    /// <summary>
    /// Marker sent in the instantiation data. A networked button carries three scale components
    /// followed by this marker at index 3.
    /// </summary>
    const string ButtonMarker = "alnoren.roomtools.extractionButton";
    const float PanelDepthScale = 0.15f;
    static ManualExtraction instance;
    static readonly MethodInfo Blink = AccessTools.DeclaredMethod(
        typeof(CosmeticWorldObject), "BlinkStart", [typeof(CosmeticWorldObject.BlinkType), typeof(bool)]);
    static readonly AccessTools.FieldRef<CosmeticWorldObject, bool> BoxInExtraction =
        AccessTools.FieldRefAccess<CosmeticWorldObject, bool>("inExtraction");

    readonly ManualLogSource logger;
    readonly RoomActivity activity;
    readonly HashSet<PhysGrabber> processedGrabs = [];
    ExtractionPoint point;
    PhysGrabObject button;
    PhotonView buttonView;
    CosmeticWorldObject box;
    Vector3 buttonPosition;
    Quaternion buttonRotation;
    PlayerAvatar confirmRequestedBy;
    float nextPress;
    float nextPlacement;
    string placementFailure;

    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<bool> UnlimitedSpawnedBoxes { get; }

    internal ManualExtraction(ConfigFile config, ManualLogSource logger, RoomActivity activity)
    {
        this.logger = logger;
        this.activity = activity;
        Enabled = config.Bind("Round", "ManualExtraction", true, "Confirm extraction by grabbing the button beside the active point.");
        UnlimitedSpawnedBoxes = config.Bind("Round", nameof(UnlimitedSpawnedBoxes), false, "Let RoomTools-spawned cosmetic boxes bypass the vanilla extraction limit. Only clients with RoomTools receive the reward.");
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
    /// Null means the button may be shown. Outside a room, or for a host or admin, the button is
    /// refused only when the other button plugin is loaded or when another instance is installed.
    /// Everyone else gets "midRunHostOnly".
    /// </summary>
    internal string BlockReason => RoomControls.CurrentRoom == null || RoomControls.HostRoom != null || RoomAdmins.CanAdminRequest ? Chainloader.PluginInfos.ContainsKey("Vendor.BigFriendlyButton") ? "manualExtractionExternal" : instance == this ? null : "manualExtractionUnavailable" : "midRunHostOnly";
    internal bool CanConfigureBoxLimit => RoomControls.CurrentRoom == null || RoomControls.HostRoom != null || RoomAdmins.CanAdminRequest;
    internal static PhysGrabObject LocalButton => instance?.button;

    internal static bool IsButton(Component item)
    {
        PhysGrabObject current = instance?.button;
        if (current && item.gameObject == current.gameObject)
        {
            return true;
        }
        // Fallback for copies that are not this client's own button, recognised by the marker as
        // the only item or the fourth item.
        return item.TryGetComponent(out PhotonView view) && view.InstantiationData is { } data
            && ((data.Length == 1 && ButtonMarker.Equals(data[0])) || (data.Length == 4 && ButtonMarker.Equals(data[3])));
    }

    internal void Refresh()
    {
        ExtractionPoint desired = Enabled.Value && BlockReason == null ? RoundControls.ManualExtractionPoint : null;
        // A changed target drops the old button and clears the retry timer and last failure, so
        // the new point is tried at once.
        if (point != desired)
        {
            RemoveButton();
            point = desired;
            nextPlacement = 0f;
            placementFailure = null;
        }
        if (!point)
        {
            return;
        }

        if (!button || button.dead)
        {
            if (Time.unscaledTime < nextPlacement)
            {
                return;
            }
            // Spawn attempts are limited to one per second of unscaled time. A failure is logged
            // only when its reason differs from the previous one.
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
        {
            return;
        }
        // Both overrides last 0.25 s, so they hold only while Refresh keeps renewing them.
        button.OverrideKinematic(.25f);
        button.OverrideIndestructible(.25f);
        if (button.rb.position != buttonPosition || button.rb.rotation != buttonRotation)
        {
            button.rb.position = buttonPosition;
            button.rb.rotation = buttonRotation;
            // The rigidbody and the transform are both reset, so the button snaps back to its pose
            // after any push.
            button.transform.SetPositionAndRotation(buttonPosition, buttonRotation);
        }
        if (box && RoundDirector.instance)
        {
            // The button's box is removed on every pass rather than once, so it stays out of the
            // director's list even if added again.
            RoundDirector.instance.cosmeticWorldObjects.Remove(box);
        }

        List<PhysGrabber> grabbers = button.playerGrabbing;
        // A grab counts once until that grabber lets go. Stale entries are pruned so a later grab
        // by the same grabber counts again.
        processedGrabs.RemoveWhere(grabber => !grabbers.Contains(grabber));
        if (grabbers.Count == 0 || Time.time < nextPress)
        {
            return;
        }
        PlayerAvatar presser = null;
        // Loops over a copy so that changes to playerGrabbing during release do not disturb the
        // loop.
        foreach (PhysGrabber grab in grabbers.ToArray())
        {
            if (!grab)
            {
                continue;
            }
            // Only the first new grab by a living player within 5 m (squared distance 25) becomes
            // the presser. Every grabber is released whether or not it counts.
            if (processedGrabs.Add(grab) && grab.playerAvatar && PlayerRoster.GetLife(grab.playerAvatar) == PlayerLife.Alive
                && (grab.playerAvatar.transform.position - buttonPosition).sqrMagnitude <= 5f * 5f && presser == null)
            {
                presser = grab.playerAvatar;
            }
            if (buttonView)
            {
                grab.OverrideGrabRelease(buttonView.ViewID, .16f);
            }
            else
            {
                grab.ReleaseObject(-1, .16f);
            }
        }
        // Presses have a 0.35 s cooldown in scaled time, separate from the unscaled placement
        // timer.
        nextPress = Time.time + .35f;
        if (!presser || !RoundControls.CanPressExtraction(point))
        {
            return;
        }
        // While waiting for a delivery, a press only queues a confirmation for HaulCheck to use.
        // Otherwise it cancels at once.
        if (RoundControls.IsAwaitingDelivery(point))
        {
            confirmRequestedBy = presser;
        }
        else
        {
            RecordPress("cancelExtraction", point, presser, RoundControls.TryCancelExtraction(point));
        }
    }

    void RecordPress(string action, ExtractionPoint target, PlayerAvatar actor, bool accepted)
    {
        activity.AddRoundAction(action, accepted, RunManager.instance ? RunManager.instance.levelCurrent : null, "roomLevel", RoundControls.ExtractionNumber(target), actor);
    }

    string CreateButton(ExtractionPoint active)
    {
        if (!ValuableDirector.instance)
        {
            return "the item catalog is not ready";
        }
        bool online = GameManager.Multiplayer();
        // Takes the first common cosmetic box that has a PhysGrabObject and, when online, also a
        // PhotonView.
        PrefabRef prefab = SpawnCatalog.ReadCosmeticBoxes().Where(setup => setup.rarity == SemiFunc.Rarity.Common).Select(setup => setup.prefab)
            .FirstOrDefault(reference => reference.Prefab.TryGetComponent<PhysGrabObject>(out _) && (!online || reference.Prefab.TryGetComponent<PhotonView>(out _)));
        if (prefab == null)
        {
            return "the common cosmetic box prefab is unavailable";
        }
        (buttonPosition, buttonRotation, Vector3 scale) = ButtonPose(active, prefab.Prefab);
        // A room object is spawned only while this client is host. Otherwise placement fails with
        // a reason and will be retried.
        if (online && RoomControls.HostRoom == null)
        {
            return "the room host changed";
        }
        GameObject item = online
            ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, buttonPosition, buttonRotation, 0,
                [scale.x, scale.y, scale.z, ButtonMarker])
            : UnityEngine.Object.Instantiate(prefab.Prefab, buttonPosition, buttonRotation);
        if (!item)
        {
            return "could not instantiate " + prefab.PrefabName;
        }
        // Offline the scale is applied directly. Online it travels in the instantiation data.
        if (!online)
        {
            item.transform.localScale = scale;
        }
        PhysGrabObject physGrab = item.GetComponent<PhysGrabObject>();
        CosmeticWorldObject cosmetic = item.GetComponent<CosmeticWorldObject>();
        PhotonView view = online ? item.GetComponent<PhotonView>() : null;
        // A ViewID of 0 counts as unusable. An incomplete object is destroyed by the same route
        // that created it.
        if (physGrab && cosmetic && (!online || (view && view.ViewID != 0)))
        {
            button = physGrab;
            box = cosmetic;
            buttonView = view;
            logger.LogInfo($"Manual extraction button placed using {prefab.PrefabName} at {buttonPosition:F2}, yaw={buttonRotation.eulerAngles.y:F0}, scale={item.transform.localScale:F2}.");
            FlashBox(box);
            return null;
        }
        if (online)
        {
            PhotonNetwork.Destroy(item);
        }
        else
        {
            UnityEngine.Object.Destroy(item);
        }
        return prefab.PrefabName + " spawned without the required components";
    }

    static void FlashBox(CosmeticWorldObject target)
    {
        if (target.blinkSetups?.Any(setup => setup != null && setup.type == CosmeticWorldObject.BlinkType.Extracted) == true)
        {
            Blink?.Invoke(target, [CosmeticWorldObject.BlinkType.Extracted, true]);
        }
    }

    static (Vector3 Position, Quaternion Rotation, Vector3 Scale) ButtonPose(ExtractionPoint point, GameObject prefab)
    {
        // The button faces against the point's flattened forward direction unless a ramp supplies
        // a better normal.
        Vector3 outward = Vector3.ProjectOnPlane(point.transform.forward, Vector3.up);
        Vector3 normal = -outward.normalized;
        Vector3 wallTop = RoundControls.ExtractionEntrance(point);
        int roomLayer = LayerMask.NameToLayer("RoomVolume");
        BoxCollider volume = point.roomVolume
            ? point.roomVolume.GetComponentsInChildren<BoxCollider>(true).FirstOrDefault(collider => collider.gameObject.layer == roomLayer)
            : null;
        Vector3 center = wallTop;
        float depth = 0f;
        float halfWidth = 1.4f;
        if (volume)
        {
            center = volume.transform.TransformPoint(volume.center);
            Vector3 deliveredNormal = Vector3.ProjectOnPlane(wallTop - center, Vector3.up);
            // On ramps the normal points from the volume centre toward the entrance, but only if
            // that horizontal offset is longer than about 0.22 (squared length 0.05).
            if (point.ramp && deliveredNormal.sqrMagnitude > .05f)
            {
                normal = deliveredNormal.normalized;
            }
            depth = RoundControls.ProjectBoxExtent(volume, normal);
            halfWidth = RoundControls.ProjectBoxExtent(volume, Vector3.Cross(Vector3.up, normal));
            // Lowers the centre by the vertical half extent, down to the volume's floor.
            center.y -= RoundControls.ProjectBoxExtent(volume, Vector3.up);
        }
        Vector3 sideways = Vector3.Cross(Vector3.up, normal);
        // Example: depth 2 and halfWidth 1.5 put the button 1.78 along the normal and 1.66
        // sideways. With no volume it is 0.22 behind wallTop and 1.56 sideways.
        Vector3 target = center + normal * (depth - .22f) + sideways * (halfWidth + .16f);
        Vector3 scale = prefab.transform.localScale;
        CosmeticWorldObjectHealth health = prefab.GetComponent<CosmeticWorldObject>().health;
        Vector3 local = health && health.forwardTransform
            ? prefab.transform.InverseTransformDirection(health.forwardTransform.forward) : Vector3.forward;
        // Whichever local axis the health display faces along is flattened to 15 %, so a box of
        // scale 1 becomes a 0.15-thick panel.
        if (Mathf.Abs(local.x) > Mathf.Abs(local.z))
        {
            scale.x *= PanelDepthScale;
            local = Vector3.right * Mathf.Sign(local.x);
        }
        else
        {
            scale.z *= PanelDepthScale;
            local = local.z < 0f ? Vector3.back : Vector3.forward;
        }
        // Turns the prefab so its display axis lines up with the normal.
        Quaternion rotation = Quaternion.LookRotation(normal) * Quaternion.Inverse(Quaternion.LookRotation(local));
        if (SceneSpawning.FindBounds(prefab, rotation, scale) is { } bounds)
        {
            // Shifts by the bounds centre and lifts by the half height plus 0.05, so the bounds
            // rest just above the target point.
            target += Vector3.up * (bounds.extents.y + .05f) - bounds.center;
        }
        return (target, rotation, scale);
    }

    void RemoveButton()
    {
        if (button)
        {
            // Only the host destroys a networked button. Other clients just drop their references.
            if (buttonView && RoomControls.HostRoom != null)
            {
                PhotonNetwork.Destroy(buttonView);
            }
            else if (!buttonView)
            {
                UnityEngine.Object.Destroy(button.gameObject);
            }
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
        if (instance == this)
        {
            instance = null;
        }
    }

    [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.HaulChecker))]
    static class HaulCheck
    {
        /// <summary>
        /// While this button serves the point, automatic confirmation waits 1.5 s. A queued press
        /// sets the delay to 0 and is consumed on this call.
        /// </summary>
        static void Prefix(ExtractionPoint __instance, ref float ___successDelay, out PlayerAvatar __state)
        {
            __state = null;
            ManualExtraction mod = instance;
            if (mod == null || !mod.Enabled.Value || !mod.button || mod.button.dead || mod.point != __instance || !RoundControls.CanPressExtraction(__instance))
            {
                return;
            }
            __state = mod.confirmRequestedBy;
            ___successDelay = __state ? 0f : 1.5f;
            mod.confirmRequestedBy = null;
        }

        static void Postfix(ExtractionPoint __instance, ExtractionPoint.State ___stateSetTo, ExtractionPoint.State ___currentState, PlayerAvatar __state)
        {
            if (__state)
            {
                // The press is recorded as accepted when either state reads Awaiting after
                // HaulChecker has run.
                instance?.RecordPress("manualExtraction", __instance, __state,
                    ___stateSetTo == ExtractionPoint.State.Awaiting || ___currentState == ExtractionPoint.State.Awaiting);
            }
        }
    }

    [HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.StateExtracting))]
    static class FinishPendingCancellation
    {
        static bool Prefix(ExtractionPoint __instance,
            ExtractionPoint.State ___currentState, ExtractionPoint.State ___stateSetTo, bool ___tubeHit)
        {
            // Only an extraction with a pending switch to Idle and no tube hit is intercepted.
            // That case runs nothing except disabling the hurt colliders.
            if (___currentState != ExtractionPoint.State.Extracting ||
                ___stateSetTo != ExtractionPoint.State.Idle || ___tubeHit)
            {
                return true;
            }
            if (__instance.hurtColliders)
            {
                __instance.hurtColliders.SetActive(false);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.HealthLogic))]
    static class ButtonProgress
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code = source.ToList();
            FieldInfo healthMax = AccessTools.Field(typeof(NotValuableObject), nameof(NotValuableObject.healthMax));
            int convert = code.FindIndex(instruction => instruction.LoadsField(healthMax));
            // Expects the healthMax load followed by conv.r4, div, stloc.0. Throwing makes the
            // patch fail outright instead of inserting at the wrong place.
            if (convert < 0 || convert + 3 >= code.Count || code[convert + 1].opcode != OpCodes.Conv_R4 || code[convert + 2].opcode != OpCodes.Div || code[convert + 3].opcode != OpCodes.Stloc_0)
            {
                throw new InvalidOperationException("Could not locate the cosmetic box display ratio.");
            }
            // Inserted before stloc.0 so the computed ratio, with this box as the second argument,
            // passes through DisplayRatio.
            code.Insert(convert + 3, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(convert + 4, CodeInstruction.Call(typeof(ButtonProgress), nameof(DisplayRatio)));
            return code;
        }

        static float DisplayRatio(float health, CosmeticWorldObject target)
        {
            ManualExtraction mod = instance;
            // Only the button's box shows delivery progress. Every other box keeps its health
            // ratio.
            return mod != null && mod.box == target && mod.point is { } point && point
                ? RoundControls.DeliveryProgress(point) : health;
        }
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.Extract))]
    static class ButtonExtraction
    {
        static bool Prefix(CosmeticWorldObject __instance)
        {
            return !IsButton(__instance);
        }
    }

    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.CanHit))]
    static class ButtonCrushProtection
    {
        static bool Prefix(GameObject hitObject, HurtCollider.HitType hitType)
        {
            // Blocks only cart-crusher hits, and only on the current button object.
            return hitType != HurtCollider.HitType.CartCrusher || instance is not { button: { } button } || !button || hitObject != button.gameObject;
        }
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.Extract))]
    static class SpawnedBoxExtraction
    {
        static readonly HashSet<int> Pending = [];
        static readonly HashSet<int> Releasing = [];

        static bool Prefix(CosmeticWorldObject __instance)
        {
            // Only the master client delays extraction, and only for spawned boxes with a valid
            // view.
            if (!GameManager.Multiplayer() || !PhotonNetwork.IsMasterClient || IsButton(__instance) || !IsSpawnedBox(__instance) || !__instance.TryGetComponent(out PhotonView view) || view.ViewID == 0)
            {
                return true;
            }
            // This lets through the Extract call made from Delay itself.
            if (Releasing.Remove(view.ViewID))
            {
                return true;
            }
            // Repeat calls while a delay is pending are swallowed.
            if (!Pending.Add(view.ViewID))
            {
                return false;
            }
            __instance.StartCoroutine(Delay(__instance, view.ViewID));
            return false;
        }

        static IEnumerator Delay(CosmeticWorldObject box, int viewId)
        {
            yield return new WaitForSecondsRealtime(.75f);
            try
            {
                // After 0.75 s of real time, the box is extracted only if it still exists and is
                // still in extraction.
                if (box && BoxInExtraction(box))
                {
                    Releasing.Add(viewId);
                    box.Extract();
                }
            }
            finally
            {
                // Both sets are cleared even if Extract throws, so the view ID can go through
                // again.
                Pending.Remove(viewId);
                Releasing.Remove(viewId);
            }
        }
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.ExtractRPC))]
    static class UnlimitedSpawnedBoxExtraction
    {
        static bool Prefix(CosmeticWorldObject __instance, PhotonMessageInfo _info)
        {
            // Applies only when the synced setting is on, the box is a spawned box, and the RPC
            // came from the master. The reward is counted locally and the original limit check is
            // skipped.
            if (instance is { } mod && RoomStateSync.Read(mod.UnlimitedSpawnedBoxes) == true
                && IsSpawnedBox(__instance) && SemiFunc.MasterOnlyRPC(_info))
            {
                CosmeticWorldObjectUI.instance?.Add(__instance.rarity);
                RoundDirector.instance?.CosmeticWorldObjectExtracted(__instance.rarity);
                return false;
            }
            return true;
        }
    }

    static bool IsSpawnedBox(CosmeticWorldObject box)
    {
        // The spawned-box marker must be the only item in the data, which keeps it apart from the
        // button's four-item data.
        return box && box.TryGetComponent(out PhotonView view) && view.ViewID != 0 && view.InstantiationData is { Length: 1 } data
            && data[0] is string marker && marker == "alnoren.roomtools.spawnedBox";
    }
}
