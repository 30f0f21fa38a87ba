/*
 * Keeps carts and drivable vehicles afloat over pits on the host by hooking the game's cart and
 * vehicle physics updates, and stops death pits from hurting or pushing them. Each physics step,
 * the cart postfix or the vehicle prefix uses downward raycasts and overlap boxes to decide
 * whether a body is over a gap. It records a hold height and a wanted vertical speed in a per-body
 * HoverState, and may freeze the body's Y position. ApplyHover then turns that state into forces.
 * Every patch first checks HostRules, which needs Install to have set Instance and this client to
 * be the master or alone. Frozen constraints are tracked so that Reset and Uninstall undo only the
 * ones added here.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using RoomTools.Game;
using UnityEngine;

namespace RoomTools.Features.Vehicles;

internal sealed class VehicleRules
{
    /// <summary>
    /// Only colliders on this layer that have no rigidbody count as terrain in the probes below;
    /// floor probes also require an upward normal component of at least FloorDropTolerance.
    /// </summary>
    static readonly int TerrainLayer = LayerMask.NameToLayer("Default");
    /// <summary>
    /// Probes start LandingProbeLift above the footprint bottom or the previous floor height they
    /// measure from.
    /// </summary>
    const float LandingProbeLift = 0.35f;
    const float FloorDropTolerance = 0.6f;
    const float RideClearance = 0.24f;
    const float ParkClearance = 0.08f;
    const float StairSampleDistance = 0.22f;
    const int StairSampleCount = 9;
    /// <summary>
    /// The largest height change between neighbouring samples that still counts as a climbable or
    /// descendable step.
    /// </summary>
    const float MaximumRiser = 0.38f;
    const float MaximumClimbPreview = 1f;
    const float MinimumRiser = 0.045f;
    const float MaximumClimbPitch = 27f;
    const float ClimbPitchSpeed = 100f;
    const float LevelingSpeed = 9f;
    const float TerrainSpeed = 2.4f;
    const float TerrainAcceleration = 14f;
    const float LiftSpeed = 2f;
    const float LandingSpeed = 0.8f;
    const float GroundContactDistance = 0.08f;
    const float LiftAcceleration = 8f;
    const float GrabLiftDeadZone = 0.05f;
    const float HeightGain = 9f;
    const float DeepGroundCheckDrop = 1.5f;
    const float AutoRightStrength = 18f;
    /// <summary>
    /// Reusable hit buffers for the non-allocating queries; ProbeLanding and TouchesPit repeat a
    /// query with the allocating variant when it fills a buffer completely.
    /// </summary>
    readonly RaycastHit[] landingHits = new RaycastHit[24];
    readonly Collider[] landingOverlaps = new Collider[24];
    readonly RaycastHit[] pitHits = new RaycastHit[32];
    /// <summary>
    /// Camera offset captured when driving starts, restored and cleared once the player is no
    /// longer in a vehicle.
    /// </summary>
    Vector3? cameraOffsetOriginal;

    /// <summary>
    /// Per-body hover state; the weak table lets an entry vanish with its rigidbody when a body is
    /// destroyed without ReleaseBody.
    /// </summary>
    readonly ConditionalWeakTable<Rigidbody, HoverState> hoverStates = new();
    /// <summary>
    /// Bodies whose FreezePositionY was set by UpdateGapLock; only these have the flag cleared
    /// again, so a freeze set elsewhere is left alone.
    /// </summary>
    readonly HashSet<Rigidbody> lockedBodies = new();

    /// <summary>
    /// The entries are read live on every physics step, so option changes take effect without
    /// reinstalling; CameraHeight is limited to -100..200 centimetres.
    /// </summary>
    internal VehicleRules(ConfigFile config)
    {
        LiftInput = new VehicleLiftInput(this);
        HoverCarts = config.Bind("Vehicles", "HoverCarts", false, "Keep hand carts hovering over gaps.");
        HoverVehicles = config.Bind("Vehicles", "HoverVehicles", false, "Keep driveable vehicles hovering over gaps.");
        DrivingLift = config.Bind("Vehicles", "DrivingLift", false, "Hold Space to rise and Ctrl to descend while driving.");
        AutoRight = config.Bind("Vehicles", "AutoRight", false, "Automatically right a tipped cargo vehicle.");
        CameraHeight = config.Bind("Vehicles", "CameraHeight", 0, new ConfigDescription("Driving camera height offset in centimeters.", new AcceptableValueRange<int>(-100, 200)));
    }

    /// <summary>
    /// True only for the instance that Install registered.
    /// </summary>
    internal bool Available => ReferenceEquals(Instance, this);
    internal bool CanConfigure => Available && (RoomControls.CurrentRoom == null || RoomControls.HostRoom != null || RoomAdmins.CanAdminRequest);
    internal bool CanLift => DrivingLift.Value && SceneItems.CanMoveItems;
    internal VehicleLiftInput LiftInput { get; }

    static VehicleRules Instance { get; set; }

    internal ConfigEntry<bool> HoverCarts { get; }
    internal ConfigEntry<bool> HoverVehicles { get; }
    internal ConfigEntry<bool> DrivingLift { get; }
    internal ConfigEntry<bool> AutoRight { get; }
    internal ConfigEntry<int> CameraHeight { get; }

    /// <summary>
    /// Non-null only when rules are installed, a GameManager exists and this client is the master
    /// or singleplayer; on any other client the patches leave the game's physics and pit handling
    /// unchanged.
    /// </summary>
    static VehicleRules HostRules => Instance != null &&
        GameManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer() ? Instance : null;

    /// <summary>
    /// Meant to be called repeatedly; it adjusts the offset while the local player is in a vehicle
    /// and puts it back once they are not.
    /// </summary>
    internal void ApplyCameraHeight()
    {
        var camera = CameraPosition.instance;
        if (!camera)
        {
            return;
        }
        var player = PlayerAvatar.instance;
        if (player && ItemVehicle.GetVehicleForPlayer(player))
        {
            // The baseline is captured once per drive, so repeated calls replace the offset
            // instead of stacking it; e.g. a baseline y of 1.6 with CameraHeight 50 gives 1.6 +
            // 0.5 = 2.1.
            var baseline = cameraOffsetOriginal ?? (cameraOffsetOriginal = camera.playerOffset).Value;
            var offset = camera.playerOffset;
            offset.y = baseline.y + CameraHeight.Value * 0.01f;
            camera.playerOffset = offset;
        }
        else if (cameraOffsetOriginal is { } restore)
        {
            // Clearing the stored offset lets the next drive capture a fresh baseline.
            camera.playerOffset = restore;
            cameraOffsetOriginal = null;
        }
    }

    /// <summary>
    /// Only the host acts, and dead objects are skipped.
    /// </summary>
    internal void ApplyAutoRight(ItemVehicle vehicle)
    {
        if (!AutoRight.Value || HostRules == null || !vehicle || !vehicle.rb)
        {
            return;
        }
        var physics = vehicle.GetComponent<PhysGrabObject>();
        if (physics && physics.dead)
        {
            return;
        }
        var body = vehicle.rb;
        var up = body.rotation * Vector3.up;
        var axis = Vector3.Cross(up, Vector3.up);
        // The cross product is near zero when the vehicle is within about 3 degrees of level or
        // almost fully upside down; level gets no torque, upside down rolls about its forward axis.
        if (axis.sqrMagnitude < 0.0025f)
        {
            if (up.y > 0f)
            {
                return;
            }
            axis = body.rotation * Vector3.forward;
        }
        // Strength ramps linearly to full at 45 degrees: a 30 degree tilt gives 18 * 30/45 = 12
        // units of angular acceleration.
        var tilt = Vector3.Angle(up, Vector3.up);
        body.AddTorque(axis.normalized * (AutoRightStrength * Mathf.Clamp01(tilt / 45f)), ForceMode.Acceleration);
        var spin = body.angularVelocity;
        // Pitch and roll spin are damped by 15% each call; yaw spin is left untouched.
        body.angularVelocity = new Vector3(spin.x * 0.85f, spin.y, spin.z * 0.85f);
    }

    /// <summary>
    /// Patches are applied before Instance is set and stay idle until then, because HostRules is
    /// null; the VehicleMoved handler drops hover state for bodies that SceneItems moves.
    /// </summary>
    internal void Install(Harmony harmony)
    {
        harmony.PatchAll(typeof(CartHover));
        harmony.PatchAll(typeof(VehicleHover));
        harmony.PatchAll(typeof(HoverGroundCheck));
        harmony.PatchAll(typeof(PitDamage));
        harmony.PatchAll(typeof(PitForce));
        LiftInput.Install();
        Instance = this;
        SceneItems.VehicleMoved += OnVehicleMoved;
    }

    /// <summary>
    /// Reset runs before Instance is cleared so frozen Y constraints are undone; afterwards
    /// HostRules is null and every patch falls through to the game's code.
    /// </summary>
    internal void Uninstall()
    {
        SceneItems.VehicleMoved -= OnVehicleMoved;
        Reset();
        LiftInput.Dispose();
        Instance = null;
    }

    /// <summary>
    /// Returns the world bounds enclosing every enabled, non-trigger collider attached to this
    /// exact body, or null when the object is dead or kinematic, has no collider list, or has no
    /// collider that qualifies; callers release the body on null.
    /// </summary>
    static Bounds? GetFootprint(PhysGrabObject obj, Rigidbody body)
    {
        if (!obj || obj.dead || body.isKinematic || obj.colliders == null)
        {
            return null;
        }
        Bounds? bounds = null;
        foreach (var transform in obj.colliders)
        {
            if (transform && transform.TryGetComponent(out Collider collider) &&
                collider.enabled && !collider.isTrigger && collider.attachedRigidbody == body)
            {
                // The first qualifying collider seeds the bounds, so encapsulating it again
                // changes nothing.
                var current = bounds ?? collider.bounds;
                current.Encapsulate(collider.bounds);
                bounds = current;
            }
        }
        return bounds;
    }

    /// <summary>
    /// Decides each step whether a vehicle is over a pit. If so, it holds the vehicle at the height
    /// it had when the pit was first seen, and lets grabbing or the driver's lift input raise it
    /// and lower it back, but never below that level.
    /// </summary>
    void UpdateVehicleHover(ItemVehicle vehicle, PhysGrabObject obj, Rigidbody body, float throttle)
    {
        if (!HoverVehicles.Value || GetFootprint(obj, body) is not { } footprint)
        {
            ReleaseBody(body);
            return;
        }
        var state = hoverStates.GetValue(body, _ => new HoverState());
        // A pit counts if a pit trigger overlaps the lower part of the footprint, or lies below
        // the centre before any walkable terrain.
        var sensorTouchesPit = TouchesPit(footprint, footprint.center) || PitBelow(footprint.center);
        var horizontal = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        // Above 0.2 units per second of horizontal speed, the point one largest half-extent ahead
        // in the direction of travel is also checked, so the hold engages before the centre
        // reaches the edge.
        if (!sensorTouchesPit && horizontal.sqrMagnitude > 0.04f)
        {
            var leading = footprint.center +
                horizontal.normalized * Mathf.Max(footprint.extents.x, footprint.extents.z);
            sensorTouchesPit = PitBelow(leading);
        }
        // No leveling target is set for vehicles here, so ApplyHover only adjusts their height.
        state.TargetUp = null;
        state.ManualLift = false;
        var wasOverGap = state.OverGap;
        state.OverGap = sensorTouchesPit;
        state.Controlled = state.OverGap;
        // Leaving the gap clears the hold height so the next gap captures a fresh one, and removes
        // any freeze added here.
        if (!state.OverGap)
        {
            state.HoldHeight = 0f;
            state.VerticalSpeed = 0f;
            UnlockHeight(body);
            return;
        }
        // HoldHeight is captured on entering a gap; the <= 0 check also re-captures it after it
        // was cleared.
        if (!wasOverGap || state.HoldHeight <= 0f)
        {
            state.HoldHeight = body.position.y;
        }
        // The vertical part of the strongest grab pull is the default request; a nonzero lift
        // direction from the driver replaces it.
        var requestedLift = GetGrabOffset(obj).y;
        if (VehicleLiftInput.Driver(vehicle) is { } vehicleDriver)
        {
            var direction = LiftInput.DirectionFor(vehicle, vehicleDriver);
            if (direction != 0)
            {
                requestedLift = direction;
            }
        }
        // Example: an upward pull of 0.1 gives 0.9 units per second, while a direction of 1 gives
        // 9, clamped to LiftSpeed 2.
        state.VerticalSpeed = Mathf.Clamp(requestedLift * LevelingSpeed, -LiftSpeed, LiftSpeed);
        // Descending stops within 0.02 of the hold height, and a body that sank below it is
        // snapped back with its vertical velocity zeroed.
        if (body.position.y <= state.HoldHeight + 0.02f && state.VerticalSpeed < 0f)
        {
            state.VerticalSpeed = 0f;
        }
        if (body.position.y < state.HoldHeight)
        {
            var position = body.position;
            body.position = new Vector3(position.x, state.HoldHeight, position.z);
            var velocity = body.linearVelocity;
            body.linearVelocity = new Vector3(velocity.x, 0f, velocity.z);
        }
        // At zero vertical speed the Y position is frozen; any lift unfreezes it so ApplyHover can
        // move the body.
        UpdateGapLock(body, state);
    }

    /// <summary>
    /// Computes a terrain-following target from floor probes along the travel direction. It decides
    /// whether the body is over readable floor or not (owner), previews stair climbs, and writes
    /// the wanted tilt, floor and vertical speed into the HoverState.
    /// </summary>
    void FollowTerrain(Rigidbody body, Bounds footprint, ItemVehicle vehicle, HoverState state, Vector3 request, float grabHeight, bool driving, bool grabbed)
    {
        var travel = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        var travelStep = travel * Time.fixedDeltaTime;
        var forward = Vector3.ProjectOnPlane(vehicle.transform.forward, Vector3.up).normalized;
        // Above 0.4 units per second the actual travel sets the direction; otherwise the
        // horizontal part of the request does, and a grabbed, undriven body with neither falls
        // back to its facing.
        var driveDirection = travel.sqrMagnitude > 0.16f
            ? travel.normalized
            : Vector3.ProjectOnPlane(request, Vector3.up).normalized;
        if (driveDirection.sqrMagnitude <= 0.01f && grabbed && !driving)
        {
            driveDirection = forward;
        }
        var hasDirection = driveDirection.sqrMagnitude > 0.5f;
        // The floor stored from an earlier step is used, with the footprint bottom as a first
        // guess; ground up to FloorDropTolerance below it still counts as the current floor.
        var floorBeforeRead = state.FloorHeight ?? footprint.min.y;
        var currentFloor = floorBeforeRead - FloorDropTolerance;
        var groundRead = TryGetGround(footprint, Vector3.zero, float.NegativeInfinity, out var read);
        var overCurrent = groundRead && read >= currentFloor;
        var nearbyRoomEdge = groundRead && !driving && !overCurrent && IsRoomFloor(footprint, read);
        var step = Time.fixedDeltaTime;
        // owner is true when no such ground lies under the centre and the spot is not the edge of
        // a room floor; then the stored floor and hold height set the height.
        var owner = !overCurrent && !nearbyRoomEdge;
        var stepFloor = floorBeforeRead;
        // While over ground and moving, the leading wheel's point one step ahead is probed; losing
        // ground there also switches to the gap case, as does finding it lower without a chain of
        // small steps down from the centre.
        var detectsAhead = hasDirection && (driving || grabbed) && !owner;
        if (detectsAhead)
        {
            var detection = footprint.center + travelStep;
            var leadingTip = Vector3.Dot(driveDirection, forward) < 0f
                ? vehicle.wheelBack
                : vehicle.wheelFront;
            if (leadingTip)
            {
                detection = leadingTip.position + travelStep;
            }
            detection.y = Mathf.Max(detection.y, footprint.min.y) + LandingProbeLift;
            owner = !TryProbeGround(detection, float.NegativeInfinity, out var aheadRead, false) ||
                (!nearbyRoomEdge && aheadRead < currentFloor &&
                 !HasContinuousDescent(footprint.center, detection, read));
        }
        else if (owner && hasDirection)
        {
            var axle = Vector3.Dot(driveDirection, forward) < 0f
                ? vehicle.wheelBack
                : vehicle.wheelFront;
            if (axle)
            {
                var onStair = axle.position +
                    driveDirection * StairSampleDistance;
                // Over a gap, a point just past the leading axle is probed from one riser above
                // the floor, and a surface up to MaximumRiser higher becomes the next stair floor.
                onStair.y = floorBeforeRead + MaximumRiser + LandingProbeLift;
                if (TryProbeGround(onStair, floorBeforeRead, out var stairFloor, false) &&
                    stairFloor <= floorBeforeRead + MaximumRiser)
                {
                    stepFloor = stairFloor;
                }
            }
        }
        if (owner && !state.OverGap)
        {
            state.HoldHeight = body.position.y;
        }
        state.FloorHeight = owner ? floorBeforeRead : read;
        state.OverGap = owner;
        // BottomOffset, the distance from the body position to the footprint bottom, is only
        // refreshed while the body is within about 2.6 degrees of upright, because tilting
        // enlarges the axis-aligned bounds.
        var bottomOffset = body.position.y - footprint.min.y;
        var downTilt = state.BottomOffset ?? (state.BottomOffset = bottomOffset).Value;
        if (Vector3.Dot(body.rotation * Vector3.up, Vector3.up) > 0.999f)
        {
            state.BottomOffset = bottomOffset;
        }
        var measuredPitch = 0f;
        var anchorIncrease = 0f;
        if (hasDirection && (driving || grabbed))
        {
            (anchorIncrease, measuredPitch) = PreviewClimb(footprint, driveDirection,
                owner ? floorBeforeRead : read);
        }
        // The pitch sign follows whether travel is forward or backward, and the pitch moves toward
        // the target by at most 100 degrees per second.
        var targetPitch = measuredPitch * Vector3.Dot(driveDirection, forward);
        state.Pitch = Mathf.MoveTowards(state.Pitch, targetPitch, ClimbPitchSpeed * step);
        var targetUp = Quaternion.AngleAxis(-state.Pitch, Vector3.Cross(Vector3.up, forward)) * Vector3.up;
        var clearance = driving ? RideClearance : ParkClearance;
        // Dividing by targetUp.y, the cosine of the pitch, lengthens the clearance when tilted; at
        // 27 degrees an offset of 0.3 becomes about 0.337.
        var safeHeight = (owner ? stepFloor : read) + anchorIncrease + (state.BottomOffset.Value + clearance) / targetUp.y;
        if (owner)
        {
            // Over a gap the height never drops below HoldHeight and only rises above it for a
            // climb or a higher stair.
            safeHeight = anchorIncrease > 0f || stepFloor > floorBeforeRead
                ? Mathf.Max(state.HoldHeight, safeHeight)
                : state.HoldHeight;
        }
        var heightError = safeHeight - body.position.y;
        // On real ground, with no driving and no climb, the body is released from control when
        // grabbed or when it is no more than ParkClearance above its target.
        if (!owner && !driving && anchorIncrease <= 0f && (grabbed || heightError >= -ParkClearance))
        {
            state.Controlled = false;
            state.TargetUp = null;
            state.VerticalSpeed = 0f;
            return;
        }
        state.Controlled = true;
        state.TargetUp = targetUp;
        // Example: being 0.1 below the target gives 0.9 units per second, capped at TerrainSpeed
        // 2.4 and reached at up to 14 units per second squared.
        var targetSpeed = Mathf.Clamp(heightError * LevelingSpeed,
            -TerrainSpeed, TerrainSpeed);
        if (owner)
        {
            // Grab height above the dead zone asks for lift; over a gap only upward speed is kept,
            // and any rise raises HoldHeight so the body stays at the new level.
            var requestedLift = Mathf.Clamp((grabHeight - GrabLiftDeadZone) * LevelingSpeed,
                0f, LiftSpeed);
            targetSpeed = Mathf.Max(requestedLift, targetSpeed);
            if (state.VerticalSpeed > 0f || requestedLift > 0f)
            {
                state.HoldHeight = Mathf.Max(state.HoldHeight, body.position.y);
            }
        }
        state.VerticalSpeed = Mathf.MoveTowards(state.VerticalSpeed, targetSpeed, TerrainAcceleration * step);
        if (owner && targetSpeed == 0f)
        {
            state.VerticalSpeed = 0f;
            return;
        }
        if (owner)
        {
            state.VerticalSpeed = Mathf.Max(0f, state.VerticalSpeed);
        }
    }

    /// <summary>
    /// Walks from the centre to the leading point in pieces of at most StairSampleDistance, so a
    /// 0.5 unit span takes 3 samples; it returns true only if every piece lands on ground no more
    /// than MaximumRiser below the previous one.
    /// </summary>
    bool HasContinuousDescent(Vector3 center, Vector3 leading, float floor)
    {
        var ahead = Vector3.ProjectOnPlane(leading - center, Vector3.up);
        var sampleCount = Mathf.Max(1, Mathf.CeilToInt(ahead.magnitude / StairSampleDistance));
        var previousHeight = floor;
        for (var sample = 1; sample <= sampleCount; sample++)
        {
            var point = center + ahead * ((float)sample / sampleCount);
            point.y = previousHeight + LandingProbeLift;
            // The 0.73 reach is LandingProbeLift plus MaximumRiser, so each ray ends exactly at
            // the lowest accepted step.
            var result = ProbeLanding(point, 0.73f,
                previousHeight - MaximumRiser);
            if (result.Item1 != Landing.Ground)
            {
                return false;
            }
            previousHeight = result.Item2;
        }
        return true;
    }

    (float AnchorIncrease, float Pitch) PreviewClimb(Bounds footprint, Vector3 direction, float floor)
    {
        // halfHeight is the footprint's half length along the direction. Up to nine points 0.22
        // apart are probed, each from just above one riser over the highest floor so far, stopping
        // at a gap, a pit, a riser taller than MaximumRiser or a total rise above one unit.
        var halfHeight = Mathf.Abs(direction.x) * footprint.extents.x +
            Mathf.Abs(direction.z) * footprint.extents.z;
        var previousHeight = floor;
        var applied = 0f;
        var loadedDistance = 0f;
        var loadedSteps = 0;
        const int sampleCount = 9;
        for (var sample = 1; sample <= sampleCount; sample++)
        {
            var distance = sample * StairSampleDistance;
            var point = footprint.center + direction * distance;
            point.y = previousHeight + MaximumRiser + 0.035f;
            // The 0.52 reach ends 0.105 below the previous height, and a landing up to 0.09 lower
            // still counts as ground, so small dips do not end the preview.
            var result = ProbeLanding(point, 0.52f, previousHeight - 0.09f);
            var height = result.Item2 - previousHeight;
            if (result.Item1 != Landing.Ground || height > MaximumRiser ||
                result.Item2 - floor > MaximumClimbPreview)
            {
                break;
            }
            // Only rises of at least MinimumRiser count as steps; loadedDistance keeps the
            // distance of the farthest one.
            loadedSteps += height >= MinimumRiser ? 1 : 0;
            loadedDistance = height >= MinimumRiser ? distance : loadedDistance;
            previousHeight = Mathf.Max(previousHeight, result.Item2);
            // applied keeps the rise reached within the footprint's half length plus 0.44.
            if (distance <= halfHeight + 0.44f)
            {
                applied = previousHeight - floor;
            }
        }
        // At least two real steps are needed. Example: floor 0, steps to 0.2 at 0.44 and to 0.4 at
        // 0.88, flat beyond, half length 0.5: applied is 0.4, the pitch atan2(0.4, 0.88) is about
        // 24.4 degrees, and the anchor rises by 0.4 * 0.65 = 0.26.
        if (loadedSteps < 2 || applied < MinimumRiser)
        {
            return (0f, 0f);
        }
        var angle = Mathf.Atan2(previousHeight - floor, loadedDistance) * Mathf.Rad2Deg;
        return (applied * 0.65f, Mathf.Min(angle, MaximumClimbPitch));
    }

    /// <summary>
    /// A height counts as room floor when a room volume exists half a unit above it at the
    /// footprint centre.
    /// </summary>
    static bool IsRoomFloor(Bounds footprint, float height) =>
        SemiFunc.GetRoomVolumeAtPosition(
            new Vector3(footprint.center.x, height + 0.5f, footprint.center.z), out _, out _);

    /// <summary>
    /// Tests a box over the middle half of the footprint horizontally, reaching 0.35 units up from
    /// its bottom, for any pit trigger.
    /// </summary>
    bool TouchesPit(Bounds footprint, Vector3 center)
    {
        var box_start = new Vector3(center.x, footprint.min.y + 0.175f, center.z);
        var box_half = new Vector3(footprint.extents.x * 0.5f, 0.175f, footprint.extents.z * 0.5f);
        var count = Physics.OverlapBoxNonAlloc(box_start, box_half, landingOverlaps,
            Quaternion.identity, ~0, QueryTriggerInteraction.Collide);
        // A full buffer may have dropped overlaps, so the test is repeated with the allocating
        // OverlapBox.
        if (count == landingOverlaps.Length)
        {
            return Physics.OverlapBox(box_start, box_half, Quaternion.identity, ~0, QueryTriggerInteraction.Collide)
                .Any(SceneItems.IsPitTrigger);
        }
        for (var index = 0; index < count; index++)
        {
            if (SceneItems.IsPitTrigger(landingOverlaps[index]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Casts 12 units down and reports a pit only when a pit trigger is hit nearer than the first
    /// walkable static terrain; with no hits of either kind both distances stay infinite and the
    /// result is false.
    /// </summary>
    bool PitBelow(Vector3 center)
    {
        var count = Physics.RaycastNonAlloc(center, Vector3.down, pitHits, 12f,
            ~0, QueryTriggerInteraction.Collide);
        var pitDistance = float.PositiveInfinity;
        var floorDistance = float.PositiveInfinity;
        for (var index = 0; index < count; index++)
        {
            var hit = pitHits[index];
            if (SceneItems.IsPitTrigger(hit.collider))
            {
                pitDistance = Mathf.Min(pitDistance, hit.distance);
            }
            else if (!hit.rigidbody && hit.collider.gameObject.layer == TerrainLayer && hit.normal.y >= FloorDropTolerance)
            {
                floorDistance = Mathf.Min(floorDistance, hit.distance);
            }
        }
        return pitDistance < floorDistance;
    }

    /// <summary>
    /// Sweeps the body's colliders along the direction and reports static terrain that faces the
    /// movement within 60 degrees of head-on; ApplyHover uses it to stop rising into overhead
    /// terrain.
    /// </summary>
    static bool HasTerrainInTravel(Rigidbody body, Vector3 direction, float distance)
    {
        var hits = body.SweepTestAll(direction, distance, QueryTriggerInteraction.Ignore);
        foreach (var hit in hits)
        {
            if (hit.collider && !hit.rigidbody && hit.collider.gameObject.layer == TerrainLayer &&
                Vector3.Dot(hit.normal, -direction) >= 0.5f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The probe starts LandingProbeLift above the footprint bottom at its centre plus offset; a
    /// pit trigger touching the footprint fails the read at once and leaves height at 0.
    /// </summary>
    bool TryGetGround(Bounds footprint, Vector3 offset, float minimum, out float height,
        bool allowLowerRoom = false)
    {
        var start = new Vector3(footprint.center.x, footprint.min.y + LandingProbeLift, footprint.center.z) + offset;
        height = 0f;
        if (TouchesPit(footprint, start))
        {
            return false;
        }
        return TryProbeGround(start, minimum, out height, allowLowerRoom);
    }

    bool TryProbeGround(Vector3 origin, float minimum, out float height, bool allowLowerRoom)
    {
        var result = ProbeLanding(origin, float.PositiveInfinity, minimum,
            allowLowerRoom);
        // When no ground was found, the probe is repeated once from MaximumRiser higher, casting
        // only down to the original point, but only if no terrain lies on that segment.
        if (result.Item1 == Landing.Gap)
        {
            var retry = origin + Vector3.up * MaximumRiser;
            if (!Physics.Linecast(origin, retry, 1 << TerrainLayer, QueryTriggerInteraction.Ignore))
            {
                result = ProbeLanding(retry, MaximumRiser, minimum, allowLowerRoom);
            }
        }
        height = result.Item2;
        return result.Item1 == Landing.Ground;
    }

    (Landing, float) ProbeLanding(Vector3 origin, float distance,
        float nearbyGround = float.NegativeInfinity, bool allowLowerRoom = false)
    {
        // Classifies what is straight below origin within distance: Ground when the nearest
        // walkable static terrain is nearer than any pit trigger and not below nearbyGround, Gap
        // when that terrain is lower or nothing was hit, and Pit when a pit trigger comes first.
        var raycastSurfaces = landingHits;
        var raycastCount = Physics.RaycastNonAlloc(origin, Vector3.down, raycastSurfaces, distance,
            ~0, QueryTriggerInteraction.Collide);
        // A full buffer may have dropped hits, so the cast is repeated with RaycastAll.
        if (raycastCount == raycastSurfaces.Length)
        {
            raycastSurfaces = Physics.RaycastAll(origin, Vector3.down, distance, ~0, QueryTriggerInteraction.Collide);
            raycastCount = raycastSurfaces.Length;
        }
        var terrain = float.PositiveInfinity;
        var pit = float.PositiveInfinity;
        for (var index = 0; index < raycastCount; index++)
        {
            var hit = raycastSurfaces[index];
            var collider = hit.collider;
            // Triggers other than pits are skipped, so only solid colliders can be terrain.
            if (collider.isTrigger)
            {
                if (SceneItems.IsPitTrigger(collider))
                {
                    pit = Mathf.Min(pit, hit.distance);
                }
                continue;
            }
            if (collider.gameObject.layer == TerrainLayer && !hit.rigidbody && hit.normal.y >= FloorDropTolerance)
            {
                terrain = Mathf.Min(terrain, hit.distance);
            }
        }
        if (terrain < pit)
        {
            var height = (origin + Vector3.down * terrain).y;
            // && binds tighter than ||, so lower terrain still counts as ground when
            // allowLowerRoom is set and a room volume sits half a unit above it.
            if (height >= nearbyGround || allowLowerRoom &&
                SemiFunc.GetRoomVolumeAtPosition(
                    origin + Vector3.down * terrain + Vector3.up * 0.5f, out _, out _))
            {
                return (Landing.Ground, height);
            }
            return (Landing.Gap, height);
        }
        // With no winning terrain the height is NaN, so callers must check the Landing value
        // before using it.
        return (float.IsPositiveInfinity(pit) ? Landing.Gap : Landing.Pit, float.NaN);
    }

    /// <summary>
    /// Freezes Y only over a gap at zero wanted speed, recording the body only when this call sets
    /// the flag, and clears leftover vertical velocity on dynamic bodies; otherwise it drops its
    /// own freeze.
    /// </summary>
    void UpdateGapLock(Rigidbody body, HoverState state)
    {
        if (state.OverGap && state.VerticalSpeed == 0f)
        {
            if ((body.constraints & RigidbodyConstraints.FreezePositionY) == 0)
            {
                lockedBodies.Add(body);
                body.constraints |= RigidbodyConstraints.FreezePositionY;
            }
            var velocity = body.linearVelocity;
            if (!body.isKinematic && velocity.y != 0f)
            {
                body.linearVelocity = new Vector3(velocity.x, 0f, velocity.z);
            }
        }
        else
        {
            UnlockHeight(body);
        }
    }

    void UnlockHeight(Rigidbody body)
    {
        // Remove returns true only for bodies frozen here; the body check skips destroyed objects.
        if (lockedBodies.Remove(body) && body)
        {
            body.constraints &= ~RigidbodyConstraints.FreezePositionY;
        }
    }

    /// <summary>
    /// Also forgets the hover state, so the next step starts with a fresh hold height.
    /// </summary>
    void ReleaseBody(Rigidbody body)
    {
        UnlockHeight(body);
        hoverStates.Remove(body);
    }
    /// <summary>
    /// Does nothing before Install or after Uninstall, since Instance is null then.
    /// </summary>
    internal static void ForgetHover(Rigidbody body)
    {
        if (body)
        {
            Instance?.ReleaseBody(body);
        }
    }

    static void OnVehicleMoved(PhysGrabObject obj) => ForgetHover(obj.rb);

    /// <summary>
    /// Clears every freeze set here, including on bodies that no longer have state, then drops all
    /// hover states and the lift input.
    /// </summary>
    internal void Reset()
    {
        foreach (var body in lockedBodies)
        {
            if (body)
            {
                body.constraints &= ~RigidbodyConstraints.FreezePositionY;
            }
        }
        lockedBodies.Clear();
        hoverStates.Clear();
        LiftInput.Reset();
    }

    /// <summary>
    /// Returns the largest offset from any active grabber's grab point to where that grabber is
    /// pulling it, or zero when nobody holds the object.
    /// </summary>
    static Vector3 GetGrabOffset(PhysGrabObject obj)
    {
        var result = Vector3.zero;
        if (obj.playerGrabbing != null)
        {
            foreach (var grabber in obj.playerGrabbing)
            {
                if (grabber && grabber.grabbed && grabber.physGrabPoint)
                {
                    var offset = grabber.physGrabPointPullerPosition - grabber.physGrabPoint.position;
                    if (offset.sqrMagnitude > result.sqrMagnitude)
                    {
                        result = offset;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Hovers a cart when there is no ground under its centre or, when it moves faster than 0.2
    /// units per second, none at 0.9 of its largest half-extent ahead.
    /// </summary>
    void ApplyCartHover(Rigidbody body, PhysGrabObject cart, Transform handle, PhysGrabber handleGrabber)
    {
        if (!HoverCarts.Value || GetFootprint(cart, body) is not { } footprint)
        {
            ReleaseBody(body);
            return;
        }
        // The handle pull is used while the handle is held; otherwise the strongest grab.
        var request = handleGrabber && handleGrabber.grabbed && handle ?
            handleGrabber.physGrabPointPullerPosition - handle.position : GetGrabOffset(cart);
        var state = hoverStates.GetValue(body, _ => new HoverState());
        var onFloor = TryGetGround(footprint, Vector3.zero, float.NegativeInfinity, out var roomFloor);
        var ahead = true;
        var movement = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        if (movement.sqrMagnitude > 0.04f)
        {
            var direction = movement.normalized;
            var sample = footprint.center + direction *
                Mathf.Max(footprint.extents.x, footprint.extents.z) * 0.9f;
            sample.y = footprint.min.y + LandingProbeLift;
            ahead = TryProbeGround(sample, float.NegativeInfinity, out _, false);
        }
        var wasOverGap = state.OverGap;
        state.OverGap = !onFloor || !ahead;
        if (!state.OverGap)
        {
            state.FloorHeight = roomFloor;
            state.HoldHeight = 0f;
        }
        else if (!wasOverGap || state.HoldHeight <= 0f)
        {
            state.HoldHeight = body.position.y;
        }
        state.Controlled = state.OverGap;
        // The dead zone keeps a level pull from moving the cart: request.y of 0.05 gives 0, 0.15
        // gives 0.9, and 0.5 is capped at 2.
        state.VerticalSpeed = Mathf.Clamp((request.y - GrabLiftDeadZone) * LevelingSpeed, -LiftSpeed, LiftSpeed);
        if (state.OverGap && body.position.y <= state.HoldHeight + 0.02f && state.VerticalSpeed < 0f)
        {
            state.VerticalSpeed = 0f;
        }
        if (state.OverGap && body.position.y < state.HoldHeight)
        {
            var position = body.position;
            body.position = new Vector3(position.x, state.HoldHeight, position.z);
            var velocity = body.linearVelocity;
            body.linearVelocity = new Vector3(velocity.x, 0f, velocity.z);
        }
        // On ground Controlled is false, so ApplyHover leaves the cart to the game.
        UpdateGapLock(body, state);
        ApplyHover(body, state);
    }

    /// <summary>
    /// Predicts the vertical velocity after this step from forces already queued plus gravity, then
    /// adds the difference as a velocity change. Example: at rest with gravity -9.81 and a 0.02
    /// step it predicts -0.196, so a 0.5 target adds 0.696.
    /// </summary>
    static void ApplyVerticalSpeed(Rigidbody body, float targetSpeed, float step)
    {
        var gravityChange = body.GetAccumulatedForce(step).y / body.mass;
        if (body.useGravity)
        {
            gravityChange += Physics.gravity.y;
        }
        var velocity = body.linearVelocity.y + gravityChange * step;
        body.AddForce(Vector3.up * (targetSpeed - velocity), ForceMode.VelocityChange);
    }

    /// <summary>
    /// Called after the game's own FixedUpdate, so forces the game queued this step are counted.
    /// </summary>
    void ApplyHover(Rigidbody body, HoverState state)
    {
        if (body.isKinematic || !state.Controlled)
        {
            return;
        }
        var step = Time.fixedDeltaTime;
        if (state.TargetUp is { } surface)
        {
            // Queued pitch and roll torque is cancelled, and the angular velocity is set toward
            // TargetUp scaled by LevelingSpeed while yaw spin is kept.
            var accumulatedTorque = body.GetAccumulatedTorque(step);
            body.AddTorque(new Vector3(-accumulatedTorque.x, 0f, -accumulatedTorque.z),
                ForceMode.Force);
            var axis = Vector3.Cross(body.rotation * Vector3.up, surface) * LevelingSpeed;
            body.angularVelocity = axis + Vector3.up * body.angularVelocity.y;
        }
        // A body frozen in Y needs no vertical force.
        if ((body.constraints & RigidbodyConstraints.FreezePositionY) != 0)
        {
            return;
        }
        var targetSpeed = state.VerticalSpeed;
        // Terrain overhead within this step's rise plus 0.03 cancels the rise; over a gap the body
        // is then frozen at its current height.
        if (targetSpeed > 0f && HasTerrainInTravel(body, Vector3.up,
            targetSpeed * step + 0.03f))
        {
            state.VerticalSpeed = targetSpeed = 0f;
            if (state.OverGap)
            {
                UpdateGapLock(body, state);
                return;
            }
        }
        ApplyVerticalSpeed(body, targetSpeed, step);
    }

    bool IsHovering(Rigidbody body) => body && !body.isKinematic &&
        hoverStates.TryGetValue(body, out var state) && state.Controlled;

    /// <summary>
    /// Only live, non-kinematic objects of an enabled kind are shielded, whether or not they are
    /// currently over a gap.
    /// </summary>
    bool IsProtectedVehicle(PhysGrabObject obj) => obj && !obj.dead && obj.rb && !obj.rb.isKinematic &&
        ((HoverVehicles.Value && obj.GetComponent<ItemVehicle>()) ||
         (HoverCarts.Value && obj.GetComponent<PhysGrabCart>()));

    /// <summary>
    /// Per-body values carried between physics steps; a HoldHeight of 0 means no height is
    /// captured.
    /// </summary>
    sealed class HoverState
    {
        /// <summary>
        /// Last accepted floor height; null until one is read.
        /// </summary>
        internal float? FloorHeight;
        internal float? BottomOffset;
        internal float HoldHeight;
        internal float Pitch;
        internal Vector3? TargetUp;
        internal bool OverGap;
        /// <summary>
        /// When false, ApplyHover does nothing for this body.
        /// </summary>
        internal bool Controlled;
        internal bool ManualLift;
        internal float VerticalSpeed;
    }

    /// <summary>
    /// Result of a downward probe: no usable terrain, usable terrain, or a pit trigger hit first.
    /// </summary>
    enum Landing
    {
        Gap = 0,
        Ground = 1,
        Pit = 2,
    }

    [HarmonyPatch(typeof(HurtCollider), "CanHit")]
    static class PitDamage
    {
        /// <summary>
        /// Returning false skips the game's CanHit, and Harmony leaves its bool result at false, so
        /// death pits never score physical hits on protected objects; every other case returns true
        /// and runs the original.
        /// </summary>
        static bool Prefix(HurtCollider __instance, GameObject hitObject, HurtCollider.HitType hitType) =>
            !__instance.deathPit || hitType != HurtCollider.HitType.Phys || HostRules is not { } rules || !hitObject ||
            !rules.IsProtectedVehicle(hitObject.GetComponentInParent<PhysGrabObject>());
    }

    [HarmonyPatch(typeof(DeathPitForce), "OnTriggerEnter")]
    static class PitForce
    {
        /// <summary>
        /// __0 is the entering collider; skipping the original stops the pit from acting on
        /// protected objects.
        /// </summary>
        static bool Prefix(Collider __0) => HostRules is not { } rules || !__0 ||
            !rules.IsProtectedVehicle(__0.GetComponentInParent<PhysGrabObject>());
    }

    [HarmonyPatch(typeof(PhysGrabCart), "FixedUpdate")]
    static class CartHover
    {
        /// <summary>
        /// Runs after the cart's own FixedUpdate; off the host, state is released so no freeze
        /// stays behind.
        /// </summary>
        static void Postfix(PhysGrabCart __instance, PhysGrabObject ___physGrabObject, Rigidbody ___rb,
            bool ___cartBeingPulled, PhysGrabObjectGrabArea ___physGrabObjectGrabArea)
        {
            if (!___rb)
            {
                return;
            }
            if (HostRules is not { } rules)
            {
                Instance?.ReleaseBody(___rb);
                return;
            }
            var grabbers = ___physGrabObjectGrabArea ? ___physGrabObjectGrabArea.listOfAllGrabbers : null;
            // The first listed grabber is taken as the handle holder only while the cart reports
            // being pulled.
            var handleGrabber = ___cartBeingPulled && grabbers != null && grabbers.Count > 0 ? grabbers[0] : null;
            rules.ApplyCartHover(___rb, ___physGrabObject, __instance.cartGrabPoint, handleGrabber);
        }
    }

    [HarmonyPatch(typeof(ItemVehicle), "FixedUpdate")]
    static class VehicleHover
    {
        /// <summary>
        /// Measures and sets hover state before the game's vehicle update; destroyed vehicles and
        /// non-host clients lose their state and freeze.
        /// </summary>
        static void Prefix(ItemVehicle __instance, PhysGrabObject ___physGrabObject,
            bool ___isFullyDestroyed, float ___inputY)
        {
            var body = __instance.rb;
            if (!body)
            {
                return;
            }
            if (___isFullyDestroyed || !(HostRules is { } rules))
            {
                Instance?.ReleaseBody(body);
                return;
            }
            rules.UpdateVehicleHover(__instance, ___physGrabObject, body, ___inputY);
        }

        /// <summary>
        /// Applies auto-right and hover forces after the game's vehicle update.
        /// </summary>
        static void Postfix(ItemVehicle __instance)
        {
            if (HostRules is not { } rules)
            {
                return;
            }
            rules.ApplyAutoRight(__instance);
            // Only bodies with recorded state get hover forces.
            if (__instance.rb && rules.hoverStates.TryGetValue(__instance.rb, out var state))
            {
                rules.ApplyHover(__instance.rb, state);
            }
        }
    }

    [HarmonyPatch(typeof(ItemVehicle), "PerformGroundCheck")]
    static class HoverGroundCheck
    {
        /// <summary>
        /// While a body is hovering, both wheels report grounded, so the vehicle's own update
        /// treats it as on the ground.
        /// </summary>
        static void Postfix(ItemVehicle __instance, ref bool ___isFrontGrounded, ref bool ___isBackGrounded)
        {
            if (HostRules?.IsHovering(__instance.rb) ?? false)
            {
                ___isFrontGrounded = ___isBackGrounded = true;
            }
        }
    }
}
