/*
 * Keeps hand carts and driveable vehicles from dropping into pits, and runs only on the host.
 * Harmony patches on the cart and vehicle physics updates measure each body's collider footprint.
 * They probe below and ahead for static floor versus pit triggers, and record the result in a
 * per-body HoverState. Over a gap, a body whose requested vertical speed is zero gets its Y
 * position frozen and remembered in lockedBodies; otherwise ApplyHover drives it toward that speed
 * and levels it toward a target up vector. Further patches cancel death-pit damage and pit force
 * on protected bodies, and report hovering vehicles as grounded. Install must run before the
 * patches act, and Reset or Uninstall removes the Y freezes this class added.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RoomTools.Features.Vehicles;

internal sealed class VehicleRules
{
    /// <summary>
    /// Ground is a floor at an acceptable height; Gap is no floor, or one below the caller's
    /// minimum; Pit means a pit trigger was reached before any floor.
    /// </summary>
    private enum Landing { Gap, Ground, Pit }
    /// <summary>
    /// Probes begin this far above the footprint's bottom, so the ray starts above the surface the
    /// body rests on.
    /// </summary>
    private const float LandingProbeLift             = 0.35f;
    /// <summary>
    /// Used two ways: as the largest drop below the last floor that still counts as ground, and as
    /// the least hit normal.y for a floor, which admits slopes up to about 53 degrees.
    /// </summary>
    private const float FloorDropTolerance           = 0.6f;
    private const float RideClearance                = 0.24f;
    private const float ParkClearance                = 0.08f;
    private const float StairSampleDistance          = 0.22f;
    private const int StairSampleCount               = 9;
    /// <summary>
    /// Tallest single step a probe accepts; TryProbeGround also retries from this far above its
    /// origin.
    /// </summary>
    private const float MaximumRiser                 = 0.38f;
    private const float MaximumClimbPreview          = 1f;
    private const float MinimumRiser                 = 0.045f;
    private const float MaximumClimbPitch            = 27f;
    private const float ClimbPitchSpeed              = 100f;
    private const float LevelingSpeed                = 9f;
    private const float TerrainSpeed                 = 2.4f;
    private const float TerrainAcceleration          = 14f;
    private const float LiftSpeed                    = 2f;
    private const float LandingSpeed                 = 0.8f;
    private const float GroundContactDistance        = 0.08f;
    private const float LiftAcceleration             = 8f;
    private const float GrabLiftDeadZone             = 0.05f;
    /// <summary>
    /// Gain from a cart's grab offset to vertical speed: an offset 1 m above the dead zone asks for
    /// 9 m/s before clamping.
    /// </summary>
    private const float HeightGain                   = LevelingSpeed;
    private const float DeepGroundCheckDrop          = 1.5f;
    /// <summary>
    /// Hits on this layer with no rigidbody are the only colliders treated as floor or ceiling.
    /// </summary>
    private static readonly int TerrainLayer = LayerMask.NameToLayer("Default");

    /// <summary>
    /// Per-body hover data. Controlled gates ApplyHover, VerticalSpeed is the requested vertical
    /// velocity (zero over a gap means freeze Y), TargetUp is the up vector to level toward, and
    /// HoldHeight is the height kept while over a gap.
    /// </summary>
    private sealed class HoverState
    {
        public float? FloorHeight;
        public float? BottomOffset;
        public float HoldHeight;
        public float Pitch;
        public Vector3? TargetUp;
        public bool OverGap;
        public bool Controlled;
        public bool ManualLift;
        public float VerticalSpeed;
    }

    /// <summary>
    /// Reused ray and overlap buffers shared by every probe, so each result is read before the next
    /// probe call; the two 24-entry buffers fall back to allocating queries when full.
    /// </summary>
    private readonly RaycastHit[] landingHits = new RaycastHit[24];
    private readonly Collider[] landingOverlaps = new Collider[24];
    private readonly RaycastHit[] pitHits = new RaycastHit[32];
    /// <summary>
    /// Keyed weakly, so a destroyed body's state can be collected without an explicit ReleaseBody.
    /// </summary>
    private readonly ConditionalWeakTable<Rigidbody, HoverState> hoverStates = new();
    /// <summary>
    /// Only bodies whose FreezePositionY this class set, so a freeze applied elsewhere is never
    /// removed here.
    /// </summary>
    private readonly HashSet<Rigidbody> lockedBodies = new();
    internal VehicleLiftInput LiftInput { get; }
    /// <summary>
    /// Set by Install and cleared by Uninstall; static patches reach the feature through it.
    /// </summary>
    private static VehicleRules Instance { get; set; }
    internal ConfigEntry<bool> HoverCarts { get; }
    internal ConfigEntry<bool> HoverVehicles { get; }
    internal ConfigEntry<bool> DrivingLift { get; }

    /// <summary>
    /// All three settings default to off, so nothing hovers until enabled in config.
    /// </summary>
    internal VehicleRules(ConfigFile config)
    {
        LiftInput = new VehicleLiftInput(this);
        HoverCarts = config.Bind("Vehicles", "HoverCarts", false,
            "Keep hand carts hovering over gaps.");
        HoverVehicles = config.Bind("Vehicles", "HoverVehicles", false,
            "Keep driveable vehicles hovering over gaps.");
        DrivingLift = config.Bind("Vehicles", "DrivingLift", false,
            "Hold Space to rise and Ctrl to descend while driving.");
    }

    /// <summary>
    /// True only for the installed instance.
    /// </summary>
    internal bool Available => Instance == this;
    /// <summary>
    /// Requires installation plus one of: no current room, a host room, or CanAdminRequest.
    /// </summary>
    internal bool CanConfigure => Available &&
        (RoomTools.Game.RoomControls.CurrentRoom == null ||
         RoomTools.Game.RoomControls.HostRoom != null ||
         RoomTools.Game.RoomAdmins.CanAdminRequest);
    internal bool CanLift => DrivingLift.Value && RoomTools.Game.SceneItems.CanMoveItems;

    /// <summary>
    /// Yields the instance only while a GameManager exists on the master client or in singleplayer;
    /// when null, the pit patches run the original code and the hover patches release the body.
    /// </summary>
    private static VehicleRules HostRules =>
        Instance != null && GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer()
            ? Instance : null;

    /// <summary>
    /// Instance is assigned after every patch is in place, so HostRules stays null until patching
    /// and lift input setup finish.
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
    }

    /// <summary>
    /// Reset runs while Instance is still set, clearing frozen constraints before the patches stop
    /// reaching this instance.
    /// </summary>
    internal void Uninstall()
    {
        Reset();
        LiftInput.Dispose();
        Instance = null;
    }

    /// <summary>
    /// Combines the world bounds of enabled, non-trigger colliders attached to this body; returns
    /// null for a missing, dead or kinematic object, or when no collider qualifies.
    /// </summary>
    private static Bounds? GetFootprint(PhysGrabObject obj, Rigidbody body)
    {
        if (!obj || obj.dead || body.isKinematic || obj.colliders == null)
            return null;
        Bounds? bounds = null;
        foreach (Transform item in obj.colliders)
        {
            if (!item ||
                !item.TryGetComponent(out Collider collider) ||
                !collider.enabled ||
                collider.isTrigger ||
                collider.attachedRigidbody != body)
                continue;
            // The first qualifying collider seeds the box, so encapsulating it again changes
            // nothing; later colliders enlarge it.
            var total = bounds ?? collider.bounds;
            total.Encapsulate(collider.bounds);
            bounds = total;
        }
        return bounds;
    }

    /// <summary>
    /// Decides each step whether a vehicle is over a gap, then freezes or releases its height.
    /// Turning HoverVehicles off, or losing the footprint, drops the body's state entirely.
    /// </summary>
    private void UpdateVehicleHover(ItemVehicle vehicle, PhysGrabObject obj,
        Rigidbody body, float throttle)
    {
        var footprint = HoverVehicles.Value ? GetFootprint(obj, body) : null;
        if (footprint is not { } area)
        {
            ReleaseBody(body);
            return;
        }
        var state = hoverStates.GetValue(body, static _ => new HoverState());
        bool gap = TouchesPit(area, area.center) || PitBelow(area.center);
        var carried = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        // Above 0.2 m/s horizontal speed the check also looks ahead; with extents (1, _, 0.5) and
        // velocity (2, 0, 0), the probe sits 1 m ahead of centre.
        if (!gap && carried.sqrMagnitude > 0.04f)
        {
            Vector3 leading = area.center +
                carried.normalized * Mathf.Max(area.extents.x, area.extents.z);
            gap = PitBelow(leading);
        }
        // Vehicles never tilt or lift here, and the zeroed speed makes UpdateGapLock freeze Y
        // whenever a gap is found.
        state.OverGap = gap;
        state.Controlled = state.OverGap;
        state.TargetUp = null;
        state.ManualLift = false;
        state.VerticalSpeed = 0;
        // Off a gap the body is unfrozen and left to its own physics; over one, its current height
        // becomes the held height.
        if (!state.OverGap)
        {
            UnlockHeight(body);
            return;
        }
        state.HoldHeight = body.position.y;
        UpdateGapLock(body, state);
    }

    /// <summary>
    /// Computes terrain-following targets: a target up vector, a requested vertical speed, and
    /// whether the body counts as over a gap. Ground within 0.6 m below the last floor is followed;
    /// otherwise the body holds or raises its height.
    /// </summary>
    private void FollowTerrain(Rigidbody body, Bounds footprint,
        ItemVehicle vehicle, HoverState state, Vector3 request,
        float grabHeight, bool driving, bool grabbed)
    {
        var carried = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        var step = carried * Time.fixedDeltaTime;
        var forward = Vector3.ProjectOnPlane(
            vehicle.transform.forward, Vector3.up).normalized;
        // Travel direction comes from velocity above 0.4 m/s, otherwise from the request; a
        // grabbed, undriven body at rest falls back to the vehicle's forward axis.
        var movement = carried.sqrMagnitude > 0.16f
            ? carried.normalized
            : Vector3.ProjectOnPlane(request, Vector3.up).normalized;
        if (movement.sqrMagnitude <= 0.01f && grabbed && !driving)
            movement = forward;
        bool moving = movement.sqrMagnitude > 0.5f;

        float previousHeight = state.FloorHeight ?? footprint.min.y;
        // With a previous floor at 2.0 the threshold is 1.4, so ground found at 1.3 does not count
        // as under the body.
        float fallThreshold = previousHeight - FloorDropTolerance;
        bool hasTerrainUnder = TryGetGround(footprint, Vector3.zero,
            float.NegativeInfinity, out float terrainHeight);
        bool terrainUnder = hasTerrainUnder && terrainHeight >= fallThreshold;
        // A deeper floor still counts when the body is not being driven and that floor lies inside
        // a room volume.
        bool entersLowerRoom = hasTerrainUnder && !driving && !terrainUnder &&
                               IsRoomFloor(footprint, terrainHeight);

        float elapsed = Time.fixedDeltaTime;
        // True when the body is treated as over a gap; it starts true when no usable ground lies
        // under the body.
        bool sampleTravelDirection = !terrainUnder && !entersLowerRoom;
        float nextHeight = previousHeight;
        // On ground, the leading axle (the back wheel when moving against forward) is probed one
        // step ahead; a missing floor, or a drop past the threshold without a stepwise descent,
        // turns this into a gap.
        if (!sampleTravelDirection && moving && (driving || grabbed))
        {
            Vector3 leading = footprint.center + step;
            var axle = Vector3.Dot(movement, forward) < 0
                ? vehicle.wheelBack : vehicle.wheelFront;
            if (axle)
                leading = axle.position + step;
            leading.y = Mathf.Max(leading.y, footprint.min.y) + LandingProbeLift;
            sampleTravelDirection = !TryProbeGround(leading,
                    float.NegativeInfinity, out float aheadHeight, false) ||
                (!entersLowerRoom && aheadHeight < fallThreshold &&
                 !HasContinuousDescent(footprint.center, leading, terrainHeight));
        }
        else if (sampleTravelDirection && moving)
        {
            // Over a gap, a floor just ahead of the axle that is no lower than the last floor and
            // at most one riser higher becomes the next height, letting the body climb onto a
            // step.
            Transform axle = Vector3.Dot(movement, forward) < 0
                ? vehicle.wheelBack : vehicle.wheelFront;
            if (axle)
            {
                var samplePoint = axle.position +
                    movement * StairSampleDistance;
                samplePoint.y = previousHeight +
                    MaximumRiser + LandingProbeLift;
                if (TryProbeGround(samplePoint, previousHeight,
                        out float preview, false) &&
                    preview <= previousHeight + MaximumRiser)
                    nextHeight = preview;
            }
        }

        // The held height is captured only on the first step over a gap.
        if (sampleTravelDirection && !state.OverGap)
            state.HoldHeight = body.position.y;
        state.FloorHeight = sampleTravelDirection ? previousHeight : terrainHeight;
        state.OverGap = sampleTravelDirection;
        float centreHeight = body.position.y - footprint.min.y;
        // Centre-to-bottom distance, refreshed whenever the body is within about 2.6 degrees of
        // upright, so a tilted footprint does not distort it.
        state.BottomOffset ??= centreHeight;
        if (Vector3.Dot(body.rotation * Vector3.up, Vector3.up) > 0.999f)
            state.BottomOffset = centreHeight;
        float stairFloor = 0, pitch = 0;
        if (moving && (driving || grabbed))
            (stairFloor, pitch) = PreviewClimb(footprint, movement,
                sampleTravelDirection ? previousHeight : terrainHeight);
        // Pitch follows the climb when moving forward and reverses sign when reversing.
        float climbPitch = pitch * Vector3.Dot(movement, forward);
        state.Pitch = Mathf.MoveTowards(state.Pitch, climbPitch,
            ClimbPitchSpeed * elapsed);
        // Tilts the target up vector back about the vehicle's right axis by the smoothed pitch.
        var target = Quaternion.AngleAxis(-state.Pitch,
            Vector3.Cross(Vector3.up, forward)) * Vector3.up;
        float clearance = driving ? RideClearance : ParkClearance;
        // Dividing by target.y raises the centre on a slope: offset 0.5 plus ride clearance 0.24
        // gives 0.74 m level, about 0.83 m at 27 degrees.
        float surfaceTarget = (sampleTravelDirection ? nextHeight : terrainHeight) +
            stairFloor + (state.BottomOffset.Value + clearance) / target.y;
        // Over a gap the target never drops below the held height, and it rises only when a step
        // or a higher floor ahead is found.
        if (sampleTravelDirection)
            surfaceTarget = stairFloor > 0 || nextHeight > previousHeight
                ? Mathf.Max(state.HoldHeight, surfaceTarget) : state.HoldHeight;
        float errorY = surfaceTarget - body.position.y;
        // On ground an undriven body with no step is released when grabbed or no more than 0.08 m
        // above its target.
        if (!sampleTravelDirection && !driving && stairFloor <= 0 &&
            (grabbed || errorY >= -ParkClearance))
        {
            state.Controlled = false;
            state.TargetUp = null;
            state.VerticalSpeed = 0;
            return;
        }
        state.Controlled = true;
        state.TargetUp = target;
        // Error 0.1 m gives 0.9 m/s; error 0.5 m gives 4.5, clamped to 2.4.
        float targetSpeed = Mathf.Clamp(errorY * LevelingSpeed, -TerrainSpeed, TerrainSpeed);
        if (sampleTravelDirection)
        {
            // Over a gap a grab point above the 0.05 dead zone lifts the body: 0.2 m gives 1.35
            // m/s, capped at 2; rising moves the held height up with it.
            float liftSpeed = Mathf.Clamp(
                (grabHeight - GrabLiftDeadZone) * LevelingSpeed, 0, LiftSpeed);
            targetSpeed = Mathf.Max(liftSpeed, targetSpeed);
            if (state.VerticalSpeed > 0 || liftSpeed > 0)
                state.HoldHeight = Mathf.Max(state.HoldHeight, body.position.y);
        }
        state.VerticalSpeed = Mathf.MoveTowards(state.VerticalSpeed,
            targetSpeed, TerrainAcceleration * elapsed);
        // Over a gap the requested speed is never negative, so the body cannot descend there.
        if (sampleTravelDirection && targetSpeed == 0)
            state.VerticalSpeed = 0;
        else if (sampleTravelDirection)
            state.VerticalSpeed = Mathf.Max(0, state.VerticalSpeed);
    }

    /// <summary>
    /// Walks from the centre to the leading point in steps of at most 0.22 m; each step must land
    /// on ground no more than one riser below the previous one, which then becomes the reference. A
    /// 0.5 m path takes three steps.
    /// </summary>
    private bool HasContinuousDescent(Vector3 center, Vector3 leading, float floor)
    {
        var path = Vector3.ProjectOnPlane(leading - center, Vector3.up);
        int steps = Mathf.Max(1, Mathf.CeilToInt(path.magnitude /
            StairSampleDistance));
        float height = floor;
        for (int step = 1; step <= steps; step++)
        {
            Vector3 point = center + path * (step / (float)steps);
            point.y = height + LandingProbeLift;
            var (landing, reached) = ProbeLanding(point, 0.73f,
                height - MaximumRiser);
            if (landing != Landing.Ground)
                return false;
            height = reached;
        }
        return true;
    }

    /// <summary>
    /// Looks ahead for a staircase. Returns a floor lift and a climb pitch in degrees, or zeros
    /// when fewer than two risers are found or the climb near the front is under 0.045 m.
    /// </summary>
    private (float floor, float pitch) PreviewClimb(Bounds footprint,
        Vector3 direction, float floor)
    {
        // Half-length of the footprint box along the travel direction: direction (0.6, 0, 0.8)
        // with extents (1, _, 0.5) gives 1.0.
        float front = Mathf.Abs(direction.x) * footprint.extents.x +
            Mathf.Abs(direction.z) * footprint.extents.z;

        float height = floor, greatest = 0, distance = 0;
        int run = 0;
        for (int step = 1; step <= StairSampleCount; step++)
        {
            float forward = step * StairSampleDistance;
            Vector3 point = footprint.center + direction * forward;
            // Each probe begins just above one maximum riser over the current height and accepts
            // floor down to 0.09 m below it.
            point.y = height + MaximumRiser + 0.035f;
            var (landing, reached) = ProbeLanding(point,
                0.52f, height - 0.09f);
            float riser = reached - height;
            // Sampling stops at the first gap, pit, over-tall riser, or total climb beyond 1 m.
            if (landing != Landing.Ground || riser > MaximumRiser ||
                reached - floor > MaximumClimbPreview)
                break;
            if (riser >= MinimumRiser)
            {
                run++;
                distance = forward;
            }
            // Height only ratchets up, and the lift counts only for samples within the front
            // half-length plus 0.44 m.
            height = Mathf.Max(height, reached);
            if (forward <= front + 0.44f)
                greatest = height - floor;
        }
        if (run < 2 || greatest < MinimumRiser)
            return default;
        // Risers of 0.18 at 0.44 and 0.88 m give atan2(0.36, 0.88), about 22 degrees, and a lift
        // of 0.65 × 0.36 = 0.234.
        float grade = Mathf.Atan2(height - floor, distance) * Mathf.Rad2Deg;
        return (greatest * 0.65f, Mathf.Min(grade, MaximumClimbPitch));
    }

    /// <summary>
    /// Checks for a room volume 0.5 m above the given floor height, under the footprint's centre.
    /// </summary>
    private static bool IsRoomFloor(Bounds footprint, float height)
    {
        return SemiFunc.GetRoomVolumeAtPosition(
            new Vector3(footprint.center.x, height + 0.5f, footprint.center.z),
            out RoomVolume _, out Vector3 _);
    }

    /// <summary>
    /// Looks for a pit trigger in a slab 0.35 m tall at the footprint's bottom, covering the middle
    /// half of its width and length around the given centre; only the centre's x and z are used.
    /// </summary>
    private bool TouchesPit(Bounds footprint, Vector3 center)
    {
        var origin = new Vector3(center.x,
            footprint.min.y + LandingProbeLift * 0.5f, center.z);
        var halfExtents = new Vector3(footprint.extents.x * 0.5f,
            LandingProbeLift * 0.5f, footprint.extents.z * 0.5f);
        int found = Physics.OverlapBoxNonAlloc(origin, halfExtents,
            landingOverlaps, Quaternion.identity, -1,
            QueryTriggerInteraction.Collide);
        // A full buffer may have dropped overlaps, so the allocating query is repeated.
        if (found == landingOverlaps.Length)
            return Physics.OverlapBox(origin, halfExtents, Quaternion.identity,
                -1, QueryTriggerInteraction.Collide)
                .Any(RoomTools.Game.SceneItems.IsPitTrigger);
        for (int i = 0; i < found; i++)
            if (RoomTools.Game.SceneItems.IsPitTrigger(landingOverlaps[i]))
                return true;
        return false;
    }

    /// <summary>
    /// Casts 12 m down and reports a pit only when a pit trigger is nearer than the nearest static
    /// floor.
    /// </summary>
    private bool PitBelow(Vector3 center)
    {
        int found = Physics.RaycastNonAlloc(center, Vector3.down, pitHits,
            12, -1, QueryTriggerInteraction.Collide);
        float pit = float.PositiveInfinity;
        float ground = float.PositiveInfinity;
        for (int i = 0; i < found; i++)
        {
            var hit = pitHits[i];
            if (RoomTools.Game.SceneItems.IsPitTrigger(hit.collider))
                pit = Mathf.Min(pit, hit.distance);
            else if (!hit.rigidbody &&
                     hit.collider.gameObject.layer == TerrainLayer &&
                     hit.normal.y >= FloorDropTolerance)
                ground = Mathf.Min(ground, hit.distance);
        }
        return pit < ground;
    }

    /// <summary>
    /// Sweeps the body's colliders and finds static terrain whose face opposes the travel direction
    /// within 60 degrees; used upward as a ceiling check.
    /// </summary>
    private static bool HasTerrainInTravel(Rigidbody body, Vector3 direction, float distance)
    {
        foreach (var hit in body.SweepTestAll(direction, distance, QueryTriggerInteraction.Ignore))
            if (hit.collider && !hit.rigidbody &&
                hit.collider.gameObject.layer == TerrainLayer &&
                Vector3.Dot(hit.normal, -direction) >= 0.5f)
                return true;
        return false;
    }

    /// <summary>
    /// Probes from 0.35 m above the footprint's bottom, plus the offset, and fails straight away if
    /// a pit trigger touches the footprint.
    /// </summary>
    private bool TryGetGround(Bounds footprint, Vector3 offset,
        float minimum, out float height, bool allowLowerRoom = false)
    {
        var origin = new Vector3(footprint.center.x,
            footprint.min.y + LandingProbeLift, footprint.center.z) + offset;
        height = 0;
        if (TouchesPit(footprint, origin))
            return false;
        return TryProbeGround(origin, minimum, out height, allowLowerRoom);
    }

    /// <summary>
    /// Returns true only for Landing.Ground; otherwise height may be NaN or the rejected floor
    /// height.
    /// </summary>
    private bool TryProbeGround(Vector3 origin, float minimum,
        out float height, bool allowLowerRoom)
    {
        var (landing, reached) = ProbeLanding(origin, float.PositiveInfinity,
            minimum, allowLowerRoom);
        // After a gap, a second short ray from one riser higher finds a surface between the origin
        // and that point, such as a step whose collider the first ray began inside; it is skipped
        // if terrain blocks the way up.
        if (landing == Landing.Gap)
        {
            Vector3 close = origin + Vector3.up * MaximumRiser;
            if (!Physics.Linecast(origin, close, 1 << TerrainLayer,
                    QueryTriggerInteraction.Ignore))
                (landing, reached) = ProbeLanding(close, MaximumRiser,
                    minimum, allowLowerRoom);
        }
        height = reached;
        return landing == Landing.Ground;
    }

    /// <summary>
    /// Casts down through triggers and compares the nearest pit trigger with the nearest static,
    /// walkable floor. A floor below nearbyGround is a gap unless allowLowerRoom is set and it lies
    /// inside a room volume.
    /// </summary>
    private (Landing landing, float height) ProbeLanding(Vector3 origin,
        float distance, float nearbyGround = float.NegativeInfinity,
        bool allowLowerRoom = false)
    {
        var hits = landingHits;
        int found = Physics.RaycastNonAlloc(origin, Vector3.down, hits,
            distance, -1, QueryTriggerInteraction.Collide);
        // A full buffer may have dropped hits, so the allocating cast is used instead.
        if (found == hits.Length)
        {
            hits = Physics.RaycastAll(origin, Vector3.down, distance, -1,
                QueryTriggerInteraction.Collide);
            found = hits.Length;
        }
        float ground = float.PositiveInfinity;
        float pit = float.PositiveInfinity;
        for (int i = 0; i < found; i++)
        {
            var hit = hits[i];
            var collider = hit.collider;
            // Triggers never count as floor; only pit triggers matter among them.
            if (collider.isTrigger)
            {
                if (RoomTools.Game.SceneItems.IsPitTrigger(collider))
                    pit = Mathf.Min(pit, hit.distance);
                continue;
            }
            if (collider.gameObject.layer == TerrainLayer &&
                !hit.rigidbody && hit.normal.y >= FloorDropTolerance)
                ground = Mathf.Min(ground, hit.distance);
        }
        if (ground < pit)
        {
            var height = origin + Vector3.down * ground;
            if (height.y >= nearbyGround ||
                (allowLowerRoom && SemiFunc.GetRoomVolumeAtPosition(
                    height + Vector3.up * 0.5f, out RoomVolume _, out Vector3 _)))
                return (Landing.Ground, height.y);
            return (Landing.Gap, height.y);
        }
        // With no floor before a pit, the height is NaN: Pit if a pit trigger was hit, Gap if
        // nothing was.
        return (float.IsPositiveInfinity(pit) ? Landing.Gap : Landing.Pit,
                float.NaN);
    }

    /// <summary>
    /// Freezes Y only over a gap with zero requested speed, and also clears any vertical velocity
    /// the body already has; any other case unfreezes.
    /// </summary>
    private void UpdateGapLock(Rigidbody body, HoverState state)
    {
        if (state.OverGap && state.VerticalSpeed == 0)
        {
            // A body already frozen elsewhere is not recorded, so UnlockHeight leaves its
            // constraint alone.
            if ((body.constraints & RigidbodyConstraints.FreezePositionY) == 0)
            {
                lockedBodies.Add(body);
                body.constraints |= RigidbodyConstraints.FreezePositionY;
            }
            var velocity = body.linearVelocity;
            if (!body.isKinematic && velocity.y != 0)
                body.linearVelocity = new Vector3(velocity.x, 0, velocity.z);
        }
        else
            UnlockHeight(body);
    }

    /// <summary>
    /// Removing from the set first means each body is unfrozen at most once, and only if this class
    /// froze it.
    /// </summary>
    private void UnlockHeight(Rigidbody body)
    {
        if (lockedBodies.Remove(body) && body)
            body.constraints &= ~RigidbodyConstraints.FreezePositionY;
    }

    private void ReleaseBody(Rigidbody body)
    {
        UnlockHeight(body);
        hoverStates.Remove(body);
    }

    /// <summary>
    /// Static entry for outside callers; does nothing while no instance is installed.
    /// </summary>
    internal static void ForgetHover(Rigidbody body)
    {
        if (body)
            Instance?.ReleaseBody(body);
    }

    /// <summary>
    /// Unfreezes every recorded body still alive, then drops all hover state and resets lift input.
    /// </summary>
    internal void Reset()
    {
        foreach (var body in lockedBodies)
            if (body)
                body.constraints &= ~RigidbodyConstraints.FreezePositionY;
        lockedBodies.Clear();
        hoverStates.Clear();
        LiftInput.Reset();
    }

    /// <summary>
    /// Returning false skips HurtCollider.CanHit, so a death pit's pit-type hit cannot damage a
    /// protected vehicle or cart on the host.
    /// </summary>
    [HarmonyPatch(typeof(HurtCollider), "CanHit")]
    private static class PitDamage
    {
        private static bool Prefix(HurtCollider __instance,
            GameObject hitObject, HurtCollider.HitType hitType)
        {
            if (!__instance.deathPit ||
                hitType != HurtCollider.HitType.Pit ||
                HostRules is not { } rules ||
                !hitObject)
                return true;
            return !rules.IsProtectedVehicle(
                hitObject.GetComponentInParent<PhysGrabObject>());
        }
    }

    /// <summary>
    /// Skips DeathPitForce.OnTriggerEnter for colliders belonging to a protected vehicle or cart.
    /// </summary>
    [HarmonyPatch(typeof(DeathPitForce), "OnTriggerEnter")]
    private static class PitForce
    {
        private static bool Prefix(Collider __0)
        {
            VehicleRules rules = HostRules;
            if (rules == null || !__0)
                return true;
            return !rules.IsProtectedVehicle(
                __0.GetComponentInParent<PhysGrabObject>());
        }
    }

    /// <summary>
    /// Picks the longest offset from any active grabber's grab point to its puller position; zero
    /// when nobody holds the object.
    /// </summary>
    private static Vector3 GetGrabOffset(PhysGrabObject obj)
    {
        Vector3 answer = Vector3.zero;
        foreach (PhysGrabber grabber in obj.playerGrabbing ?? new List<PhysGrabber>())
        {
            if (!grabber || !grabber.grabbed || !grabber.physGrabPoint)
                continue;
            Vector3 offset = grabber.physGrabPointPullerPosition -
                grabber.physGrabPoint.position;
            if (offset.sqrMagnitude > answer.sqrMagnitude)
                answer = offset;
        }
        return answer;
    }

    /// <summary>
    /// Per-step cart logic: detects a gap below or ahead, turns the grab offset into a vertical
    /// speed, then freezes or moves the cart.
    /// </summary>
    private void ApplyCartHover(Rigidbody body, PhysGrabObject cart,
        Transform handle, PhysGrabber handleGrabber)
    {
        var footprint = HoverCarts.Value ? GetFootprint(cart, body) : null;
        if (footprint is not { } area)
        {
            ReleaseBody(body);
            return;
        }
        // When pulled by the handle, that grabber's offset is used; otherwise the largest offset
        // among all grabbers.
        Vector3 grab = handleGrabber && handleGrabber.grabbed && handle
            ? handleGrabber.physGrabPointPullerPosition - handle.position
            : GetGrabOffset(cart);
        var state = hoverStates.GetValue(body, static _ => new HoverState());
        bool ground = TryGetGround(area, Vector3.zero,
            float.NegativeInfinity, out float floor);
        bool coming = true;
        var carried = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        // Above 0.2 m/s the ground is also probed at 90% of the larger half-extent ahead, so the
        // cart reacts before its centre leaves the floor.
        if (carried.sqrMagnitude > 0.04f)
        {
            Vector3 ahead = carried.normalized;
            Vector3 leading = area.center + ahead *
                (Mathf.Max(area.extents.x, area.extents.z) * 0.9f);
            leading.y = area.min.y + LandingProbeLift;
            coming = TryProbeGround(leading, float.NegativeInfinity, out _, false);
        }
        state.OverGap = !ground || !coming;
        if (!state.OverGap)
            state.FloorHeight = floor;
        state.Controlled = state.OverGap;
        // Grab height 0.25 gives 1.8 m/s up; -0.3 gives -3.15, clamped to -0.8. With no grabber
        // the offset is zero, giving -0.45 m/s, so Y is frozen only when this comes out exactly
        // zero.
        state.VerticalSpeed = Mathf.Clamp(
            (grab.y - GrabLiftDeadZone) * HeightGain, -LandingSpeed, LiftSpeed);
        UpdateGapLock(body, state);
        ApplyHover(body, state);
    }

    /// <summary>
    /// Predicts this step's vertical velocity from pending forces and gravity, then adds the
    /// velocity change that reaches the target: at rest, with gravity -9.81 and a 0.02 s step, a
    /// target of 0 adds 0.196 m/s.
    /// </summary>
    private static void ApplyVerticalSpeed(Rigidbody body,
        float targetSpeed, float step)
    {
        float gravity = body.GetAccumulatedForce(step).y / body.mass;
        if (body.useGravity)
            gravity += Physics.gravity.y;
        float baseSpeed = body.linearVelocity.y + gravity * step;
        body.AddForce(Vector3.up * (targetSpeed - baseSpeed),
            ForceMode.VelocityChange);
    }

    /// <summary>
    /// Acts only on non-kinematic bodies that are controlled. It levels toward TargetUp when set,
    /// then applies the requested vertical speed unless Y is frozen.
    /// </summary>
    private void ApplyHover(Rigidbody body, HoverState state)
    {
        if (body.isKinematic || !state.Controlled)
            return;
        float step = Time.fixedDeltaTime;
        if (state.TargetUp is { } target)
        {
            // Cancels pending pitch and roll torque, then sets a turn rate proportional to the
            // tilt's sine while keeping yaw: 10 degrees off gives about 1.56 rad/s.
            var disturbance = body.GetAccumulatedTorque(step);
            body.AddTorque(new Vector3(-disturbance.x, 0, -disturbance.z),
                ForceMode.Force);
            var correction = Vector3.Cross(body.rotation * Vector3.up, target) *
                LevelingSpeed;
            body.angularVelocity = correction + Vector3.up * body.angularVelocity.y;
        }
        if ((body.constraints & RigidbodyConstraints.FreezePositionY) != 0)
            return;
        float speed = state.VerticalSpeed;
        // A ceiling within this step's rise plus 0.03 m stops the lift; over a gap the body is
        // then frozen in place.
        if (speed > 0 && HasTerrainInTravel(body, Vector3.up, speed * step + 0.03f))
        {
            state.VerticalSpeed = speed = 0;
            if (state.OverGap)
            {
                UpdateGapLock(body, state);
                return;
            }
        }
        ApplyVerticalSpeed(body, speed, step);
    }

    /// <summary>
    /// True only for a live, non-kinematic body whose state is under hover control.
    /// </summary>
    private bool IsHovering(Rigidbody body) =>
        body && !body.isKinematic && hoverStates.TryGetValue(body, out var state) &&
        state.Controlled;

    /// <summary>
    /// Protection depends only on the object type and its setting, not on whether the body is over
    /// a gap.
    /// </summary>
    private bool IsProtectedVehicle(PhysGrabObject obj) =>
        obj && !obj.dead && obj.rb && !obj.rb.isKinematic &&
        ((HoverVehicles.Value && obj.GetComponent<ItemVehicle>()) ||
         (HoverCarts.Value && obj.GetComponent<PhysGrabCart>()));

    /// <summary>
    /// Runs after each cart physics step; without host rules, any installed instance drops the
    /// cart's state.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabCart), "FixedUpdate")]
    private static class CartHover
    {
        private static void Postfix(PhysGrabCart __instance,
            PhysGrabObject ___physGrabObject, Rigidbody ___rb,
            bool ___cartBeingPulled, PhysGrabObjectGrabArea ___physGrabObjectGrabArea)
        {
            if (!___rb)
                return;
            VehicleRules rules = HostRules;
            if (rules == null)
            {
                Instance?.ReleaseBody(___rb);
                return;
            }
            var grabbers = ___physGrabObjectGrabArea
                ? ___physGrabObjectGrabArea.listOfAllGrabbers : null;
            // Only the first grab-area grabber counts as the handle, and only while the cart is
            // being pulled.
            PhysGrabber handleGrabber = ___cartBeingPulled && grabbers != null &&
                grabbers.Count > 0 ? grabbers[0] : null;
            rules.ApplyCartHover(___rb, ___physGrabObject,
                __instance.cartGrabPoint, handleGrabber);
        }
    }

    /// <summary>
    /// The prefix decides gap state before the vehicle's own update; the postfix applies hover
    /// forces after it.
    /// </summary>
    [HarmonyPatch(typeof(ItemVehicle), "FixedUpdate")]
    private static class VehicleHover
    {
        private static void Prefix(ItemVehicle __instance,
            PhysGrabObject ___physGrabObject, bool ___isFullyDestroyed,
            float ___inputY)
        {
            Rigidbody body = __instance.rb;
            if (!body)
                return;
            VehicleRules rules;
            // A fully destroyed vehicle, or no host rules, releases the body.
            if (___isFullyDestroyed ||
                (rules = HostRules) == null)
            {
                Instance?.ReleaseBody(body);
                return;
            }
            rules.UpdateVehicleHover(__instance, ___physGrabObject, body, ___inputY);
        }

        private static void Postfix(ItemVehicle __instance)
        {
            VehicleRules rules = HostRules;
            if (rules != null && __instance.rb &&
                rules.hoverStates.TryGetValue(__instance.rb, out var state))
                rules.ApplyHover(__instance.rb, state);
        }
    }

    /// <summary>
    /// While a vehicle is hovering, both wheel sets report as grounded.
    /// </summary>
    [HarmonyPatch(typeof(ItemVehicle), "PerformGroundCheck")]
    private static class HoverGroundCheck
    {
        private static void Postfix(ItemVehicle __instance,
            ref bool ___isFrontGrounded, ref bool ___isBackGrounded)
        {
            if (HostRules?.IsHovering(__instance.rb) == true)
                ___isFrontGrounded = ___isBackGrounded = true;
        }
    }
}
