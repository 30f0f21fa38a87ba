/*
 * Offers an optional over-the-shoulder view and keeps grabbing aimed at the screen centre while
 * that view is active. Install resolves accessors for private fields. It adds a prefix to
 * CameraPosition.Update that moves the camera behind and to the right of the aim each frame, and
 * rewrites PhysGrabber.RayCheck so its ray direction comes from GrabDirection. The camera override
 * counts as ours only while it still points at lastTarget. Both patched paths do nothing until
 * Install sets the static instance, which Uninstall clears.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace RoomTools.Game;

internal sealed class ThirdPersonCamera
{
    /// <summary>
    /// Radius of the sphere used to probe for walls between the player and the camera.
    /// </summary>
    private const float CameraRadius = 0.18f;
    /// <summary>
    /// Serves both as the sideways shoulder offset and as the shortest pull-back worth keeping;
    /// anything closer drops back to first person.
    /// </summary>
    private const float MinimumClearDistance = 0.4f;
    /// <summary>
    /// Distance is stored in decimeters, so 10 to 45 means 1.0 m to 4.5 m.
    /// </summary>
    internal const int MinimumDistance = 10;
    internal const int MaximumDistance = 45;

    /// <summary>
    /// Static so the Harmony patch methods can reach the active camera; null means both patches
    /// fall through to vanilla behaviour.
    /// </summary>
    private static ThirdPersonCamera instance;
    private static AccessTools.FieldRef<CameraPosition, bool> overrideActive;
    private static AccessTools.FieldRef<CameraPosition, Vector3> overrideTarget;
    private static AccessTools.FieldRef<CameraPosition, float> overrideTimer;
    private static AccessTools.FieldRef<PhysGrabber, LayerMask> grabMask;
    private static AccessTools.FieldRef<PlayerAvatarVisuals, PlayerAvatarRightArm> rightArm;
    private CameraPosition ownedCamera;
    /// <summary>
    /// Position last passed to OverridePosition; Owns compares the live override target against it.
    /// </summary>
    private Vector3 lastTarget;
    /// <summary>
    /// Smoothed pull-back distance carried from frame to frame.
    /// </summary>
    private float clearDistance;
    private readonly int terrain = LayerMask.GetMask("Default", "Ground", "Wall", "StaticGrabObject", "PhysGrabObjectHinge");
    /// <summary>
    /// Reused hit buffer; a raycast reports at most 24 hits and any beyond that are dropped.
    /// </summary>
    private readonly RaycastHit[] selectionHits = new RaycastHit[24];

    internal ThirdPersonCamera(ConfigFile config)
    {
        Enabled = config.Bind("ThirdPerson", "Enabled", false, "Prefer third-person view during gameplay.");
        Distance = config.Bind(
            "ThirdPerson",
            "DistanceDecimeters",
            30,
            new ConfigDescription(
                "Third-person camera distance in tenths of a meter.",
                new AcceptableValueRange<int>(MinimumDistance, MaximumDistance)));
        Shortcut = config.Bind(
            "Input",
            "ToggleThirdPerson",
            new KeyboardShortcut(KeyCode.V));
    }

    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<int> Distance { get; }
    internal ConfigEntry<KeyboardShortcut> Shortcut { get; }
    /// <summary>
    /// True only between this object's Install and Uninstall, and false if another instance
    /// installed later.
    /// </summary>
    internal bool Available => instance == this;

    internal void Install(Harmony harmony)
    {
        overrideActive = AccessTools.FieldRefAccess<CameraPosition, bool>("overridePositionActive");
        overrideTarget = AccessTools.FieldRefAccess<CameraPosition, Vector3>("overridePositionTarget");
        overrideTimer = AccessTools.FieldRefAccess<CameraPosition, float>("overridePositionTimer");
        grabMask = AccessTools.FieldRefAccess<PhysGrabber, LayerMask>("mask");
        rightArm = AccessTools.FieldRefAccess<PlayerAvatarVisuals, PlayerAvatarRightArm>("playerAvatarRightArm");
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(CameraPosition), "Update"),
            prefix: new HarmonyMethod(typeof(ThirdPersonCamera), nameof(BeforeCameraUpdate)));
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(PhysGrabber), "RayCheck", new[] { typeof(bool) }),
            transpiler: new HarmonyMethod(typeof(ThirdPersonCamera), nameof(AlignGrabRay)));
        // If either Patch call throws, instance is never set and the view stays unavailable.
        instance = this;
    }

    /// <summary>
    /// Zeroes the override timer only when the override is still ours, so an override set by other
    /// code is never cut short.
    /// </summary>
    internal void Reset()
    {
        if (Owns(ownedCamera))
        {
            overrideTimer(ownedCamera) = 0f;
        }
        ownedCamera = null;
        clearDistance = 0f;
    }

    internal void Uninstall()
    {
        Reset();
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// Another writer changing the override target, or the override lapsing, makes this false on
    /// the next check.
    /// </summary>
    private bool Owns(CameraPosition camera)
    {
        return camera
            && (camera == ownedCamera
                && overrideActive(camera)
                && overrideTarget(camera).Equals(lastTarget));
    }

    private static void BeforeCameraUpdate(CameraPosition __instance)
    {
        instance?.UpdateCamera(__instance);
    }

    private void UpdateCamera(CameraPosition camera)
    {
        // Only the active main camera is driven; other CameraPosition components are ignored.
        if (!ReferenceEquals(camera, CameraPosition.instance))
        {
            return;
        }

        var localPlayerReady = PlayerController.instance
            ? PlayerController.instance.playerAvatarScript
            : null;
        var aim = CameraAim.Instance;
        var target = camera.playerTransform;
        // Any failed condition releases the camera, for example when disabled, outside the Main
        // state, not alive, with the map open or held, or in a vehicle.
        bool eligible = Enabled.Value
            && SceneItems.CanRead && camera.isActiveAndEnabled
            && aim != null && aim && target && target
            && GameDirector.instance
            && GameDirector.instance.currentState == GameDirector.gameState.Main
            && localPlayerReady != null && localPlayerReady
            && ReferenceEquals(localPlayerReady, PlayerAvatar.instance)
            && PlayerRoster.GetLife(localPlayerReady) == Features.Players.PlayerLife.Alive
            && localPlayerReady.localCamera && localPlayerReady.playerAvatarVisuals
            && rightArm(localPlayerReady.playerAvatarVisuals)
            && AudioManager.instance && LevelGenerator.Instance
            && !(Map.Instance && Map.Instance.Active)
            && !(SemiFunc.InputHold(InputKey.Map)
                || ItemVehicle.GetVehicleForPlayer(localPlayerReady));
        if (!eligible)
        {
            Reset();
            return;
        }
        // Something else is already overriding the camera, so this class yields to it rather than
        // fighting over it.
        if (overrideActive(camera) && !Owns(camera))
        {
            Reset();
            return;
        }

        var pivot = target.parent
            ? target.parent.TransformPoint(target.localPosition + camera.playerOffset)
            : target.position + camera.playerOffset;
        // With the default 30 the camera sits 3.0 m behind the aim and 0.4 m to its right, about
        // 3.03 m from the pivot.
        var desired = -aim.transform.forward * (Distance.Value * 0.1f)
            + aim.transform.right * MinimumClearDistance;
        var direction = desired.normalized;
        float distance = desired.magnitude;
        // If the pivot itself is inside geometry, the distance becomes 0, which fails the minimum
        // check below and releases the camera.
        if (Physics.CheckSphere(pivot, CameraRadius, terrain, QueryTriggerInteraction.Ignore))
        {
            distance = 0f;
        }
        else if (Physics.SphereCast(
            pivot,
            CameraRadius,
            direction,
            out var hit,
            distance,
            terrain,
            QueryTriggerInteraction.Ignore))
        {
            // Pulls the camera 0.08 m in front of the hit so it does not clip the surface.
            distance = Mathf.Max(0f, hit.distance - 0.08f);
        }
        if (distance < MinimumClearDistance)
        {
            Reset();
            return;
        }

        // While owned, the distance eases outward at 7 m/s but snaps inward at once to avoid
        // clipping; from 1.0 toward 3.0 with a 0.02 s frame it becomes 1.14. A fresh takeover
        // starts at no more than 0.7 m.
        clearDistance = Owns(camera)
            ? Mathf.Min(
                distance,
                Mathf.MoveTowards(clearDistance, distance, Time.unscaledDeltaTime * 7f))
            : Mathf.Min(distance, 0.7f);
        lastTarget = pivot + direction * clearDistance;
        // The 0.12 s override lapses unless it is renewed every frame, so the view ends on its own
        // if this prefix stops running.
        camera.OverridePosition(lastTarget, 0.12f);
        ownedCamera = camera;
        localPlayerReady.playerAvatarVisuals.ShowSelfOverride(0.12f);
    }

    /// <summary>
    /// Finds the Transform.forward getter three instructions after GetOverrideTransform and
    /// replaces it with ldarg.0 plus a call to GrabDirection. The transform already on the stack
    /// and the grabber become that method's arguments. If the pattern is not found, the exception
    /// makes the patch fail.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<CodeInstruction> AlignGrabRay(
        System.Collections.Generic.IEnumerable<CodeInstruction> source)
    {
        var instructions = source.ToList();
        var cameraOrigin = AccessTools.Method(
            typeof(PlayerLocalCamera),
            nameof(PlayerLocalCamera.GetOverrideTransform));
        var forward = AccessTools.PropertyGetter(
            typeof(Transform),
            nameof(Transform.forward));
        int originIndex = instructions.FindIndex(instruction => instruction.Calls(cameraOrigin));
        int directionIndex = originIndex + 3;
        if (originIndex < 0
            || directionIndex >= instructions.Count
            || !instructions[directionIndex].Calls(forward))
        {
            throw new System.InvalidOperationException(
                "Could not locate the native grab ray direction.");
        }

        var instruction = instructions[directionIndex];
        // The existing instruction is edited in place rather than replaced, so any labels or
        // blocks attached to it stay valid.
        instruction.opcode = OpCodes.Ldarg_0;
        instruction.operand = null;
        instructions.Insert(
            directionIndex + 1,
            CodeInstruction.Call(
                typeof(ThirdPersonCamera),
                nameof(GrabDirection)));
        return instructions;
    }

    /// <summary>
    /// Returns the unchanged forward vector unless third person currently owns the camera and the
    /// ray belongs to the local grabber.
    /// </summary>
    private static Vector3 GrabDirection(Transform origin, PhysGrabber grabber)
    {
        var self = instance;
        if (self == null
            || !self.Owns(CameraPosition.instance)
            || !self.Enabled.Value
            || grabber != PhysGrabber.instance)
        {
            return origin.forward;
        }

        var camera = Camera.main;
        if (!camera)
        {
            return origin.forward;
        }

        var viewport = new Vector3(0.5f, 0.5f, 0f);
        var screenRay = camera.ViewportPointToRay(viewport);
        // Projects the grab origin onto the screen-centre ray so the search starts level with the
        // player rather than at the pulled-back camera; negative gaps clamp to 0.
        float requestedGap = Mathf.Max(
            0f,
            Vector3.Dot(origin.position - screenRay.origin, screenRay.direction));
        var crosshairPoint = screenRay.GetPoint(requestedGap);
        // Searches at least 10 m even when the grabber's own range is shorter.
        float givenRange = Mathf.Max(10f, grabber.grabRange);
        int count = Physics.RaycastNonAlloc(
            new Ray(crosshairPoint, screenRay.direction),
            self.selectionHits,
            givenRange,
            (int)grabMask(grabber),
            QueryTriggerInteraction.Ignore);
        var target = crosshairPoint + screenRay.direction * givenRange;
        // Raycast hits come back unordered, so the loop keeps the nearest one and skips colliders
        // belonging to the grabber's own avatar.
        for (int index = 0; index < count; index++)
        {
            var hit = self.selectionHits[index];
            if (hit.distance < givenRange
                && hit.collider.GetComponentInParent<PlayerAvatar>()
                    != grabber.playerAvatar)
            {
                givenRange = hit.distance;
                target = hit.point;
            }
        }

        // Aims from the real grab origin at the point under the crosshair; a near-zero vector
        // falls back to the original forward.
        var nativeBeam = target - origin.position;
        return nativeBeam.sqrMagnitude > 0.0001f
            ? nativeBeam.normalized
            : origin.forward;
    }
}
