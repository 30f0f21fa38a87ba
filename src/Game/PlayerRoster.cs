/*
 * Reads the live game and network state into PlayerSummary records, and carries out host actions
 * on the player each summary names. Every action first turns a summary back into a live
 * PlayerAvatar through ResolveAvatar, which checks the actor number, account and avatar instance
 * ID again, so a stale row does nothing. Moves follow one chain: choose who moves and from where,
 * pick candidate spots, keep the first one with floor and free space, then place the avatar. Life,
 * health, ping and tumble state are read by reflection from non-public game fields. Every handle
 * is allowed to be null, and a null handle reads as "unknown" instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game;

internal static class PlayerRoster
{
    /// <summary>
    /// Reflection handles are resolved once, when the class is first touched. AccessTools returns
    /// null for a member it cannot find, and every use below goes through ?.GetValue plus a type
    /// pattern. A missing field therefore makes its pattern fail, so the player reads as Unknown or
    /// the action is refused.
    /// </summary>
    private static readonly FieldInfo DeadSet = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
    private static readonly FieldInfo Disabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
    private static readonly FieldInfo DeathHead = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
    private static readonly FieldInfo DeathHeadObject = AccessTools.Field(typeof(PlayerDeathHead), "physGrabObject");
    private static readonly FieldInfo HeadSeen = AccessTools.Field(typeof(PlayerDeathHead), "serverSeen");
    private static readonly FieldInfo HeadAppearance =
        AccessTools.Field(typeof(PlayerDeathHead), "triggeredTimer");
    private static readonly FieldInfo PlayerPing = AccessTools.Field(typeof(PlayerAvatar), "playerPing");
    private static readonly FieldInfo Health = AccessTools.Field(typeof(PlayerHealth), "health");
    private static readonly FieldInfo MaxHealth = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
    private static readonly FieldInfo HealthSet = AccessTools.Field(typeof(PlayerHealth), "healthSet");
    private static readonly FieldInfo SpawnPosition = AccessTools.Field(typeof(PlayerAvatar), "spawnPosition");
    private static readonly FieldInfo SpawnRotation = AccessTools.Field(typeof(PlayerAvatar), "spawnRotation");
    private static readonly FieldInfo Spawned = AccessTools.Field(typeof(PlayerAvatar), "spawned");
    private static readonly FieldInfo Tumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
    private static readonly FieldInfo IsTumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
    private static readonly FieldInfo TumbleObject = AccessTools.Field(typeof(PlayerTumble), "physGrabObject");
    /// <summary>
    /// Looked up with an exact single int parameter. MoveLivingPlayer refuses to move a seated
    /// player when this handle is null, because the seat could not be cleared.
    /// </summary>
    private static readonly MethodInfo ClearVehicleSeat = AccessTools.DeclaredMethod(
        typeof(ItemVehicle),
        "ClearSeat",
        [typeof(int)]);

    /// <summary>
    /// ToPlayer moves the local player to the selected one. BringPlayer moves the selected player
    /// to the local one. ToTruck moves the selected player into the truck.
    /// </summary>
    internal enum Move
    {
        ToPlayer,
        BringPlayer,
        ToTruck
    }

    /// <summary>
    /// Shared across several MovePlayer(ToTruck) calls so that players sent one after another land
    /// apart. Candidates is computed once from the origin. Reserved grows only when a landing
    /// succeeds, and TryTruckLanding rejects any spot within 0.75 m of a reserved one.
    /// </summary>
    internal sealed class TeamTruckLanding
    {
        internal readonly (Vector3 Position, Collider Volume)[] Candidates;
        internal readonly List<Vector3> Reserved = new();

        internal TeamTruckLanding(Vector3 origin)
        {
            Candidates = ScenePlacement.TruckCandidates(origin).ToArray();
        }
    }

    /// <summary>
    /// Places an avatar at an exact pose without any floor or space checks; callers must have
    /// chosen the spot already. The local player is moved through its PlayerController rigidbody
    /// and transform, and any other avatar goes through Spawn. The avatar transform is set in both
    /// cases.
    /// </summary>
    private static void MoveAvatar(
        PlayerAvatar avatar,
        Vector3 position,
        Quaternion rotation,
        bool moveTumble)
    {
        // The local avatar is the one referenced by PlayerController.instance. Every other avatar
        // counts as remote here, even when this client is the host.
        var isLocal = PlayerController.instance &&
                      PlayerController.instance.playerAvatarScript == avatar;

        if (!isLocal)
            avatar.Spawn(position, rotation, false);

        if (isLocal && PlayerController.instance)
        {
            var controller = PlayerController.instance;

            if (controller.rb)
            {
                var rb = controller.rb;
                rb.position = position;
                rb.rotation = rotation;

                // Velocities are cleared only on a non-kinematic body, so the player does not keep
                // the momentum they had before the move.
                if (!rb.isKinematic)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            }

            controller.transform.SetPositionAndRotation(position, rotation);
        }

        avatar.transform.SetPositionAndRotation(position, rotation);

        // The tumble body is moved only on request and only when it exists. Otherwise a downed
        // player would leave their physical body behind at the old spot.
        if (!moveTumble ||
            Tumble?.GetValue(avatar) is not PlayerTumble tumble ||
            !tumble)
        {
            return;
        }

        if (TumbleObject?.GetValue(tumble) is PhysGrabObject physicalHead &&
            physicalHead)
        {
            physicalHead.Teleport(position, rotation);
        }
    }

    internal static bool CanMove(PlayerSummary selected, Move action) =>
        TryGetMoveActors(selected, action, out _, out _, out _);

    internal static bool CanReturnToTruck(PlayerSummary selected) =>
        TryGetMoveActors(selected, Move.ToTruck, out _, out _, out _);

    /// <summary>
    /// Picks the point that best stands for where the player really is. A dead player with a death
    /// head uses the head, a tumbling player uses the tumble body, and anyone else uses the avatar
    /// transform. It is the origin for ToPlayer and BringPlayer, not only for truck moves.
    /// </summary>
    private static Vector3 TruckMovePosition(PlayerAvatar avatar)
    {
        var head = GetDeathHead(avatar);
        if (DeadSet?.GetValue(avatar) is true && head)
            return head.transform.position;

        if (IsTumbling?.GetValue(avatar) is true &&
            Tumble?.GetValue(avatar) is PlayerTumble tumble &&
            tumble)
        {
            return tumble.transform.position;
        }

        return avatar.transform.position;
    }

    /// <summary>
    /// Moving other players needs round editing rights (or an admin's right to request it) and
    /// readable scene items. Moving only yourself needs the scene items and a local avatar that can
    /// be repositioned.
    /// </summary>
    private static bool CanMovePlayers =>
        (RoundControls.CanEdit || RoomAdmins.CanAdminRequest) && SceneItems.CanRead;

    private static bool CanMoveSelf => SceneItems.CanRead && CanReposition(SemiFunc.PlayerAvatarLocal());

    internal static bool CanMoveLocalPlayer => CanMoveSelf;

    /// <summary>
    /// Lets the local player move to the selected one only when both are alive and spawned and they
    /// are different avatars.
    /// </summary>
    internal static bool CanMoveSelfTo(PlayerSummary selected)
    {
        if (!CanMoveSelf) return false;
        var target = ResolveAvatar(selected);
        return target is not null && target != SemiFunc.PlayerAvatarLocal() && CanReposition(target);
    }

    internal static bool CanMoveNear(PhysGrabObject target) =>
        CanMoveLocalPlayer && target && !target.dead && SceneItems.Classify(target, out _) is not null;

    internal static bool CanMoveNear(Enemy target) =>
        CanMoveLocalPlayer && target && target.isActiveAndEnabled;

    /// <summary>
    /// Returns null on success and a status key otherwise. The search radius is 5, wider than the 3
    /// used for player-to-player moves. The rotation keeps only the mover's current yaw, so the
    /// player keeps facing the same way and stays upright.
    /// </summary>
    internal static string? TryMoveNear(PhysGrabObject target)
    {
        if (!target || target.dead) return "sceneItemGone";
        if (!CanMoveNear(target)) return "playerActionUnavailable";
        var mover = SemiFunc.PlayerAvatarLocal();
        var rotation = Quaternion.Euler(0, mover.transform.eulerAngles.y, 0);
        var result = MoveNear(mover, target.transform.position, rotation, 5);
        return result == "playerMoveSent" ? null : result;
    }

    internal static string? TryMoveNear(Enemy target)
    {
        if (!target) return "playerActionUnavailable";
        if (!CanMoveNear(target)) return "playerActionUnavailable";
        var mover = SemiFunc.PlayerAvatarLocal();
        var rotation = Quaternion.Euler(0, mover.transform.eulerAngles.y, 0);
        // Uses the enemy's CenterTransform when it has one, because its root transform may sit
        // somewhere else.
        var origin = target.CenterTransform ? target.CenterTransform.position : target.transform.position;
        var result = MoveNear(mover, origin, rotation, 5);
        return result == "playerMoveSent" ? null : result;
    }

    /// <summary>
    /// Lands the local player just beyond the extraction point's room volume, turned to face
    /// -toLevel. The direction toLevel runs flat from the first RoomVolume-layer box centre to the
    /// entrance. When those two points nearly coincide (squared flat distance of 0.05 or less), it
    /// falls back to the reverse of the point's flat forward direction.
    /// </summary>
    internal static string MoveToExtraction(ExtractionPoint point)
    {
        if (!SemiFunc.RunIsLevel() || !RoundControls.IsListedLevelPoint(point) ||
            !point.ramp) return "roundActionUnavailable";

        var mover = SemiFunc.PlayerAvatarLocal();
        if (!CanMoveSelf || !CanReposition(mover)) return "roundActionUnavailable";

        var entrance = RoundControls.ExtractionEntrance(point);
        var volumes = point.roomVolume ? point.roomVolume.GetComponentsInChildren<BoxCollider>(true) : [];
        var roomLayer = LayerMask.NameToLayer("RoomVolume");
        var level = volumes.FirstOrDefault(volume => volume.gameObject.layer == roomLayer);
        var levelCenter = level ? level.transform.TransformPoint(level.center) : point.transform.position;
        var inward = Vector3.ProjectOnPlane(entrance - levelCenter, Vector3.up);
        var toLevel = inward.sqrMagnitude > 0.05f
            ? inward.normalized
            : -Vector3.ProjectOnPlane(point.transform.forward, Vector3.up).normalized;
        // Perpendicular to toLevel on the floor plane; candidates step sideways along this.
        var across = Vector3.Cross(Vector3.up, toLevel);
        // levelExtent is how far, measured from the entrance along toLevel, the farthest
        // room-layer box reaches: its centre offset plus its projected half-size. It starts at
        // zero, so candidates never start behind the entrance. For example, a box centred 2 m
        // along toLevel with a 3 m projected half-size gives 5.
        var levelExtent = 0f;
        foreach (var volume in volumes)
            if (volume.gameObject.layer == roomLayer)
            {
                var halfSize = RoundControls.ProjectBoxExtent(volume, toLevel);
                levelExtent = Mathf.Max(levelExtent,
                    Vector3.Dot(volume.transform.TransformPoint(volume.center) - entrance, toLevel) + halfSize);
            }

        var terrain = LayerMask.GetMask("Default");
        var awayFromLevel = Quaternion.LookRotation(-toLevel);
        // Flushes pending transform changes into the physics scene, so the floor and overlap
        // queries below see where objects are now.
        Physics.SyncTransforms();
        var players = SemiFunc.PlayerGetAll();
        // Tries 35 spots, nearest-first in outward distance with 1.25 m before 0.65 m, and
        // centre-first sideways with alternating sides. With an extent of 5, the first candidate
        // is entrance + toLevel * 6.25. The next is the same spot moved 0.8 m along -across.
        foreach (var outside in new[] { 1.25f, 0.65f, 2f, 3f, 4f })
            foreach (var side in new[] { 0f, -0.8f, 0.8f, -1.6f, 1.6f, -2.4f, 2.4f })
            {
                var candidate = entrance + toLevel * (levelExtent + outside) + across * side;
                if (!ScenePlacement.TryLandingFloor(candidate, terrain, 0.7f, out var floor))
                    continue;

                // The landing sits 5 cm above the floor hit so the feet do not start inside the
                // ground. All move paths apply the same lift.
                var mark = floor.point + (Vector3.up * 0.05f);
                if (CanStandAt(mover, mark, players))
                    return MoveLivingPlayer(mover, mark, awayFromLevel);
            }

        return "playerMoveNoLanding";
    }

    /// <summary>
    /// Returns a status key; "playerMoveSent" means the move was applied on this client. Non-truck
    /// moves search up to radius 3 around the origin. Truck moves try the truck's own candidate
    /// spots first, then the safety spawn and the ring around it. Player crowding is ignored there,
    /// and spacing comes only from the reserved list.
    /// </summary>
    internal static string MovePlayer(
        PlayerSummary selected,
        Move action,
        TeamTruckLanding? teamLanding = null)
    {
        if (!TryGetMoveActors(selected, action, out var mover, out var origin, out var rotation))
            return "playerActionUnavailable";

        if (action != Move.ToTruck)
            return MoveNear(mover, origin, rotation, 3);

        var terrain = LayerMask.GetMask("Default");
        Physics.SyncTransforms();
        var players = SemiFunc.PlayerGetAll();
        var truckCandidates = action == Move.ToTruck;
        PhysGrabObject? headObject = null;
        if (truckCandidates)
        {
            // A dead player cannot walk, so their death head's physics object is teleported
            // instead. Without that object the action is refused before any spot is used.
            if (DeadSet?.GetValue(mover) is true)
            {
                var head = GetDeathHead(mover);
                headObject = head ? DeathHeadObject?.GetValue(head) as PhysGrabObject : null;
                if (!headObject)
                    return "playerActionUnavailable";
            }

            // Without a shared landing, a fresh one is built for this call alone, so reservations
            // made in this call are not seen by later calls.
            var destinations = teamLanding ?? new TeamTruckLanding(origin);
            foreach (var candidate in destinations.Candidates)
            {
                // Truck candidates need a live volume, and the landing must lie inside that same
                // collider.
                if (!candidate.Volume ||
                    !TryTruckLanding(mover, candidate.Position, terrain, players, out var feet,
                        candidate.Volume, destinations.Reserved, true))
                    continue;

                return AssignTruckDestination(feet);
            }

            // Fallback order puts the safety spawn itself first, then the ring of points produced
            // around it. Each must still lie inside a room volume marked Truck.
            var fallback = ScenePlacement.NearbyCandidates(origin, rotation, 0.8f, 2.6f).Prepend(origin);
            foreach (var candidate in fallback)
            {
                if (TryTruckLanding(mover, candidate, terrain, players, out var feet,
                        null, destinations.Reserved, true))
                    return AssignTruckDestination(feet);
            }

            // Local helper that applies the chosen landing. It reserves the landing only after the
            // head teleport or living move went through, so a failed move leaves no reservation
            // behind. The head is raised 0.25 m above the landing.
            string AssignTruckDestination(Vector3 landing)
            {
                if (headObject)
                    headObject!.Teleport(landing + (Vector3.up * 0.25f), rotation);
                else if (MoveLivingPlayer(mover, landing, rotation) != "playerMoveSent")
                    return "playerActionUnavailable";

                destinations.Reserved.Add(landing);
                return "playerMoveSent";
            }
        }

        return "playerMoveNoLanding";
    }

    /// <summary>
    /// Finds a truck spot for an avatar that has not been placed yet, used by revival. Unlike
    /// MovePlayer it checks for other players and has no reserved list, so it avoids standing
    /// players rather than earlier picks.
    /// </summary>
    internal static (Vector3 Position, Quaternion Rotation)? FindArrivalTruckSpawn(PlayerAvatar avatar)
    {
        var safetySpawn = TruckSafetySpawnPoint.instance;
        if (!safetySpawn || !safetySpawn.isActiveAndEnabled) return null;

        var origin = safetySpawn.transform.position;
        var rotation = Quaternion.Euler(0, safetySpawn.transform.eulerAngles.y, 0);
        var terrain = LayerMask.GetMask("Default");
        Physics.SyncTransforms();
        var players = SemiFunc.PlayerGetAll();
        var candidates = ScenePlacement.NearbyCandidates(origin, rotation, 0.8f, 2.6f).Prepend(origin);
        foreach (var candidate in candidates)
        {
            if (TryTruckLanding(avatar, candidate, terrain, players, out var feet))
                return (feet, rotation);
        }

        return null;
    }

    /// <summary>
    /// Accepts a candidate only if floor is found within the landing search and the point 0.5 m
    /// above the landing is inside the truck. With a given collider, ClosestPoint returns the point
    /// itself when it is inside, so a gap over 1 cm (squared 0.0001) means outside. Without one,
    /// the room volume there must be the truck.
    /// </summary>
    private static bool TryTruckLanding(
        PlayerAvatar mover,
        Vector3 candidate,
        int terrain,
        List<PlayerAvatar> players,
        out Vector3 feet,
        Collider? truckVolume = null,
        List<Vector3>? reserved = null,
        bool ignorePlayers = false)
    {
        feet = default;
        if (!ScenePlacement.TryLandingFloor(candidate, terrain, 0.7f, out var hit))
            return false;

        var landing = hit.point + (Vector3.up * 0.05f);
        var inside = landing + (Vector3.up * 0.5f);
        if (truckVolume != null)
        {
            if ((truckVolume.ClosestPoint(inside) - inside).sqrMagnitude > 0.0001f)
                return false;
        }
        else
        {
            if (!SemiFunc.GetRoomVolumeAtPosition(inside, out var roomVolume, out var _) ||
                !roomVolume || !roomVolume.Truck)
            {
                return false;
            }
        }
        // Both spacing tests use 0.5625, which is 0.75 m squared. A reserved landing 0.6 m away
        // (0.36 squared) is rejected, and one 0.8 m away (0.64 squared) is accepted.
        if ((reserved != null && reserved.Any(other =>
                (other - landing).sqrMagnitude < 0.5625f)) ||
            (!ignorePlayers && !CanStandAt(mover, landing, players)))
        {
            return false;
        }

        feet = landing;
        return true;
    }

    /// <summary>
    /// Takes the first nearby candidate that has floor, can be seen from the origin at 1 m height,
    /// and has room to stand. The sight line stops a player from being placed through a wall on a
    /// floor they cannot reach. Candidate order comes from NearbyCandidates.
    /// </summary>
    private static string MoveNear(PlayerAvatar mover, Vector3 origin, Quaternion rotation, float radius)
    {
        var terrain = LayerMask.GetMask("Default");
        Physics.SyncTransforms();
        var players = SemiFunc.PlayerGetAll();
        foreach (var candidate in ScenePlacement.NearbyCandidates(origin, rotation, 0.85f, radius))
        {
            if (!ScenePlacement.TryLandingFloor(candidate, terrain, 0.7f, out var hit)) continue;
            var landing = hit.point + (Vector3.up * 0.05f);
            // Hitting terrain on the 1 m line between origin and landing means the spot is cut
            // off, so it is skipped.
            if (Physics.Linecast(origin + (Vector3.up * 1f),
                    landing + (Vector3.up * 1f), terrain, QueryTriggerInteraction.Ignore)) continue;
            if (!CanStandAt(mover, landing, players)) continue;
            return MoveLivingPlayer(mover, landing, rotation);
        }

        return "playerMoveNoLanding";
    }

    /// <summary>
    /// Clears the mover's vehicle seat first, so the move is not undone by the seat. If the seat
    /// cannot be found or cleared, the player is not moved at all. When the vehicle has a valid
    /// view ID, the mover's grab on it is released through OverrideGrabRelease.
    /// </summary>
    private static string MoveLivingPlayer(PlayerAvatar mover, Vector3 feet, Quaternion rotation)
    {
        if (ItemVehicle.GetVehicleForPlayer(mover) is { } vehicle && vehicle)
        {
            var seat = Array.FindIndex(vehicle.seats,
                entry => entry.seatedPlayer == mover);
            if (seat < 0 || ClearVehicleSeat == null)
                return "playerActionUnavailable";
            ClearVehicleSeat.Invoke(vehicle, [seat]);
            if (mover.physGrabber && vehicle.TryGetComponent(out PhotonView vehicleView) &&
                vehicleView.ViewID > 0)
            {
                mover.physGrabber.OverrideGrabRelease(vehicleView.ViewID, 0.5f);
            }
        }

        // The tumble body moves along only while the player is tumbling.
        MoveAvatar(mover, feet, rotation, IsTumbling?.GetValue(mover) is true);
        return "playerMoveSent";
    }

    /// <summary>
    /// Checks a 0.3 m capsule from 0.32 to 1.1 m above the feet against all layers, triggers
    /// included, so pit triggers are caught. A collider blocks when it is a pit trigger, or when it
    /// is solid, not on layer 2, not part of the mover and not the local controller's rigidbody. A
    /// living other player within 0.75 m also blocks.
    /// </summary>
    private static bool CanStandAt(
        PlayerAvatar mover,
        Vector3 feet,
        IEnumerable<PlayerAvatar> players)
    {
        var bottom = feet + (Vector3.up * 0.32f);
        var top = feet + (Vector3.up * 1.1f);
        var controller = PlayerController.instance;
        var moverBody = controller && controller.playerAvatarScript == mover
            ? controller.rb
            : null;
        const int blockingLayers = ~(1 << 2);
        foreach (var overlap in Physics.OverlapCapsule(
                     bottom, top, 0.3f, ~0, QueryTriggerInteraction.Collide))
        {
            if (SceneItems.IsPitTrigger(overlap) ||
                (!overlap.isTrigger &&
                 (blockingLayers & (1 << overlap.gameObject.layer)) != 0 &&
                 overlap.GetComponentInParent<PlayerAvatar>() != mover &&
                 (!moverBody || overlap.attachedRigidbody != moverBody)))
            {
                return false;
            }
        }

        return !players.Any(avatar =>
            avatar != mover &&
            GetLife(avatar) == PlayerLife.Alive &&
            (avatar.transform.position - feet).sqrMagnitude < 0.5625f);
    }

    /// <summary>
    /// Works out who moves, where they go and which way they face, without changing anything.
    /// ToPlayer moves the local avatar to the target. BringPlayer moves the target to the local
    /// avatar. ToTruck moves the target to the truck safety spawn. Only ToTruck leaves out the
    /// CanReposition check on the target, so a dead player can be sent to the truck.
    /// </summary>
    private static bool TryGetMoveActors(
        PlayerSummary selected,
        Move action,
        out PlayerAvatar mover,
        out Vector3 origin,
        out Quaternion rotation)
    {
        mover = null!;
        origin = default;
        rotation = default;

        var target = ResolveAvatar(selected);
        if (!target) return false;

        if (action == Move.ToPlayer)
        {
            var self = SemiFunc.PlayerAvatarLocal();
            if (!self || self == target || !CanMoveSelf || !CanReposition(target))
                return false;
            mover = self;
            origin = TruckMovePosition(target);
            rotation = Quaternion.Euler(0, target.transform.eulerAngles.y, 0);
            return true;
        }

        // Everything past this point moves somebody else, so round edit rights are required.
        if (!CanMovePlayers) return false;
        if (action == Move.ToTruck)
        {
            var safetySpawn = TruckSafetySpawnPoint.instance;
            if (!safetySpawn || !safetySpawn.isActiveAndEnabled) return false;
            mover = target;
            origin = safetySpawn.transform.position;
            rotation = Quaternion.Euler(0, safetySpawn.transform.eulerAngles.y, 0);
            return true;
        }

        var source = SemiFunc.PlayerAvatarLocal();
        if (source == target || !CanReposition(source) || !CanReposition(target)) return false;
        mover = target;
        origin = TruckMovePosition(source);
        rotation = Quaternion.Euler(0, source.transform.eulerAngles.y, 0);

        return true;
    }

    /// <summary>
    /// Alive in the GetLife sense and flagged spawned. Avatars that are dying, dead, disabled or
    /// not yet spawned cannot be moved.
    /// </summary>
    private static bool CanReposition(PlayerAvatar? avatar) =>
        avatar && GetLife(avatar) == PlayerLife.Alive &&
        Spawned?.GetValue(avatar) is true;

    /// <summary>
    /// Rebuilds the list in place, and it is always cleared first. In multiplayer there is one row
    /// per active Photon player, even when their avatar is not found, which then reads as Unknown.
    /// In single player each live avatar gets actor number 0 and counts as host.
    /// </summary>
    internal static void ReadInto(List<PlayerSummary> players)
    {
        players.Clear();
        if (!GameManager.instance) return;
        var avatars = GameDirector.instance
            ? SemiFunc.PlayerGetAll()
            : null;
        var revivalStageActive = RoundControls.RevivalStageActive;
        if (GameManager.Multiplayer())
        {
            if (!PhotonNetwork.InRoom) return;

            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player.IsInactive) continue;
                var actor = player.ActorNumber;
                players.Add(Summarize(
                    actor, FindAvatar(avatars, actor),
                    player.NickName, player.IsMasterClient,
                    revivalStageActive, PlayerBans.Account(player)));
            }

            return;
        }

        if (avatars == null) return;
        foreach (var avatar in avatars)
        {
            if (!avatar) continue;
            players.Add(Summarize(
                0, avatar, SemiFunc.PlayerGetName(avatar),
                true, revivalStageActive));
        }
    }

    /// <summary>
    /// Checks run in this order: host, round, player found, life state, then the destination. The
    /// destination is found before Revive, so a missing location never revives anyone.
    /// </summary>
    internal static ReviveResult TryRevive(
        PlayerSummary selected,
        int healthPercent,
        RevivalLocation location)
    {
        if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer())
            return ReviveResult.HostRequired;
        if (!RoundControls.CanReviveInLevel)
            return ReviveResult.OutsideRound;

        var avatar = ResolveAvatar(selected);
        if (!avatar)
            return ReviveResult.PlayerUnavailable;

        var life = GetLife(avatar);
        if (life == PlayerLife.Alive)
            return ReviveResult.PlayerAlive;
        if (life != PlayerLife.Dead || IsDeathHeadAppearing(avatar))
            return ReviveResult.PlayerNotReady;

        var maxHealth = avatar.playerHealth &&
            MaxHealth?.GetValue(avatar.playerHealth) is int setMaxHealth
                ? setMaxHealth
                : 0;
        // Rounds to the nearest whole point and is never below 1. For example, max 150 at 33%
        // gives (4950 + 50) / 100 = 50, and max 0 gives 1. The long math keeps a large product
        // from overflowing.
        var revivalLife = Math.Max(1,
            (int)(((long)maxHealth * healthPercent + 50) / 100));
        var destination = FindRevivalDestination(avatar, location);
        if (location != RevivalLocation.DeathHead && destination is null)
            return ReviveResult.RevivalLocationUnavailable;

        avatar.Revive(false);
        // Revive is checked by reading the life state again; if the avatar is not alive yet,
        // nothing is moved or healed.
        if (GetLife(avatar) != PlayerLife.Alive)
            return ReviveResult.Unconfirmed;

        if (destination is { } chosen)
            MoveAvatar(avatar, chosen.Position, chosen.Rotation, true);

        // The extra heal is revivalLife minus 1, so a target of 1 adds no heal.
        if (revivalLife > 1 && avatar.playerHealth)
            avatar.playerHealth.HealOther(revivalLife - 1, false);

        return ReviveResult.Revived;
    }

    /// <summary>
    /// Returns null for DeathHead, meaning "do not move". Truck uses the arrival truck spot
    /// only. A failed ExtractionPoint falls through to the spawn-point search, leaving out the
    /// teammate step. Teammate tries spots around living teammates, nearest first.
    /// </summary>
    private static (Vector3 Position, Quaternion Rotation)? FindRevivalDestination(
        PlayerAvatar avatar,
        RevivalLocation location)
    {
        if (location == RevivalLocation.DeathHead)
            return null;
        if (location == RevivalLocation.Truck)
            return FindArrivalTruckSpawn(avatar);

        if (location == RevivalLocation.ExtractionPoint &&
            RoundControls.FindExtractionRevivalSpawn(avatar.transform.position,
                    HasRevivalGround) is { } extractionSpawn &&
            extractionSpawn)
        {
            return (extractionSpawn.position, extractionSpawn.rotation);
        }

        var living = SemiFunc.PlayerGetAll()
            .Where(player => player != avatar && GetLife(player) == PlayerLife.Alive)
            .OrderBy(player => (player.transform.position - avatar.transform.position).sqrMagnitude)
            .ToArray();

        if (location == RevivalLocation.Teammate)
        {
            var terrain = LayerMask.GetMask("Default");
            foreach (var teammate in living)
            {
                var teamTransform = teammate.transform;
                var rotation = Quaternion.Euler(0, teamTransform.eulerAngles.y, 0);
                // Tries 1.25 m to the teammate's right, left, back and front, turned by the
                // teammate's yaw. Each spot casts down from 1 m above, so it finds floor within 1
                // m above or below the teammate's height.
                foreach (var offset in new[]
                {
                    Vector3.right,
                    Vector3.left,
                    Vector3.back,
                    Vector3.forward
                })
                {
                    var origin = teamTransform.position + (rotation * offset * 1.25f) +
                                 (Vector3.up * 1f);
                    if (!Physics.Raycast(origin, Vector3.down, out var floor, 2, terrain,
                            QueryTriggerInteraction.Ignore) ||
                        floor.normal.y < 0.7f)
                        continue;

                    var feet = floor.point + (Vector3.up * 0.05f);
                    // This capsule tests only the Default layer and ignores triggers, unlike
                    // CanStandAt. Any living player within 0.75 m also rules the spot out.
                    if (Physics.CheckCapsule(
                            feet + (Vector3.up * 0.35f),
                            feet + (Vector3.up * 1.1f),
                            0.3f,
                            terrain,
                            QueryTriggerInteraction.Ignore) ||
                        living.Any(player =>
                            (player.transform.position - feet).sqrMagnitude < 0.5625f))
                        continue;

                    return (feet, rotation);
                }
            }
        }

        // Spawn points with floor are ordered with points free of living players within 1 m first,
        // because false sorts before true. Ties go to the point nearest the dead avatar.
        var spawn = UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None)
            .Where(point => point && !point.debug && HasRevivalGround(point.transform.position))
            .OrderBy(point => living.Any(player =>
                (player.transform.position - point.transform.position).sqrMagnitude < 1f))
            .ThenBy(point =>
                (point.transform.position - avatar.transform.position).sqrMagnitude)
            .FirstOrDefault();
        if (spawn)
            return (spawn.transform.position, spawn.transform.rotation);

        var safetySpawn = TruckSafetySpawnPoint.instance;
        if (safetySpawn && safetySpawn.isActiveAndEnabled &&
            HasRevivalGround(safetySpawn.transform.position))
        {
            return (safetySpawn.transform.position, safetySpawn.transform.rotation);
        }

        // Last resort is the avatar's recorded spawn pose, used only when the avatar has been
        // spawned and that spot still has floor.
        if (Spawned?.GetValue(avatar) is true &&
            SpawnPosition?.GetValue(avatar) is Vector3 fallbackPosition &&
            SpawnRotation?.GetValue(avatar) is Quaternion fallbackRotation &&
            HasRevivalGround(fallbackPosition))
        {
            return (fallbackPosition, fallbackRotation);
        }

        return null;
    }

    /// <summary>
    /// Casts down 2 m from 1 m above the point and needs a surface whose normal has an up component
    /// of at least 0.7.
    /// </summary>
    private static bool HasRevivalGround(Vector3 position) =>
        Physics.Raycast(position + (Vector3.up * 1),
            Vector3.down, out var floor, 2, LayerMask.GetMask("Default"),
            QueryTriggerInteraction.Ignore) &&
        floor.normal.y >= 0.7f;

    /// <summary>
    /// Only during the Main game state, for a living player whose health is readable and below
    /// maximum. The heal amount passed is the full maximum.
    /// </summary>
    internal static bool TryHeal(PlayerSummary selected)
    {
        if (!GameManager.instance ||
            !SemiFunc.IsMasterClientOrSingleplayer() ||
            !GameDirector.instance ||
            GameDirector.instance.currentState != GameDirector.gameState.Main)
        {
            return false;
        }

        var avatar = ResolveAvatar(selected);
        if (!avatar || GetLife(avatar) != PlayerLife.Alive ||
            TryReadHealth(avatar) is not (var current, var maximum) ||
            current >= maximum)
        {
            return false;
        }

        avatar.playerHealth.HealOther(maximum, true);
        return true;
    }

    internal static bool IsDown(PlayerSummary selected) =>
        ResolveAvatar(selected) is { } avatar &&
        IsTumbling?.GetValue(avatar) is true;

    /// <summary>
    /// Needs host or single player, the Main game state and a living target.
    /// </summary>
    internal static bool CanKillPlayer(PlayerSummary selected)
    {
        if (!GameManager.instance ||
            !SemiFunc.IsMasterClientOrSingleplayer() ||
            !GameDirector.instance ||
            GameDirector.instance.currentState != GameDirector.gameState.Main)
        {
            return false;
        }

        return ResolveAvatar(selected) is { } avatar &&
               GetLife(avatar) == PlayerLife.Alive;
    }

    internal static bool TryKillPlayer(PlayerSummary selected)
    {
        if (!CanKillPlayer(selected) ||
            ResolveAvatar(selected) is not { } avatar)
        {
            return false;
        }

        // Sent to all clients, so every client runs the death on its own copy of the avatar.
        avatar.photonView.RPC("PlayerDeathRPC", RpcTarget.All, -1);
        return true;
    }

    internal static bool CanKnockdown(PlayerSummary selected)
    {
        if (!GameManager.instance ||
            !SemiFunc.IsMasterClientOrSingleplayer() ||
            !GameDirector.instance ||
            GameDirector.instance.currentState != GameDirector.gameState.Main)
        {
            return false;
        }

        // Stagger-immune players are never knocked down.
        return ResolveAvatar(selected) is { } avatar &&
               !PlayerAbilities.StaggerImmune(avatar) &&
               GetLife(avatar) == PlayerLife.Alive &&
               Tumble?.GetValue(avatar) is PlayerTumble { } tumble &&
               tumble;
    }

    internal static bool TryKnockdown(PlayerSummary selected)
    {
        if (!CanKnockdown(selected) ||
            ResolveAvatar(selected) is not { } avatar ||
            Tumble?.GetValue(avatar) is not PlayerTumble { } tumble ||
            !tumble)
        {
            return false;
        }

        // Requests the tumble and then forces it with a large override and stun time, so the
        // player does not get up again on their own. TryStandUp turns the override and stun off
        // and requests standing.
        tumble.TumbleRequest(true, false);
        tumble.TumbleOverride(true);
        tumble.TumbleOverrideTime(3600);
        tumble.TumbleStunTime(3600);
        return true;
    }

    /// <summary>
    /// Unlike the other host actions, this does not require the Main game state.
    /// </summary>
    internal static bool CanStandUp(PlayerSummary selected)
    {
        if (!GameManager.instance ||
            !SemiFunc.IsMasterClientOrSingleplayer() ||
            !IsDown(selected))
        {
            return false;
        }

        return ResolveAvatar(selected) is { } avatar &&
               Tumble?.GetValue(avatar) is PlayerTumble { } tumble &&
               tumble;
    }

    internal static bool TryStandUp(PlayerSummary selected)
    {
        if (!CanStandUp(selected) ||
            ResolveAvatar(selected) is not { } avatar ||
            Tumble?.GetValue(avatar) is not PlayerTumble { } tumble ||
            !tumble)
        {
            return false;
        }

        tumble.TumbleOverride(false);
        tumble.TumbleOverrideTime(0);
        tumble.TumbleStunTime(0);
        tumble.TumbleRequest(false, false);
        return true;
    }

    /// <summary>
    /// Only a connected player other than the local one and the current host can take over hosting.
    /// RoomToolsInstalled must be exactly true, so an unknown (null) result refuses the transfer.
    /// </summary>
    internal static bool CanTransferHost(PlayerSummary selected)
    {
        return GameManager.instance &&
               SemiFunc.IsMasterClientOrSingleplayer() &&
               selected.ActorNumber > 0 &&
               !selected.IsHost &&
               PlayerAbilities.RoomToolsInstalled(selected) == true &&
               PhotonNetwork.CurrentRoom?.GetPlayer(selected.ActorNumber) is
               { IsInactive: false, ActorNumber: var actor } &&
               actor != PhotonNetwork.LocalPlayer?.ActorNumber;
    }

    internal static bool TryTransferHost(PlayerSummary selected)
    {
        if (!CanTransferHost(selected) ||
            RoomControls.CurrentRoom?.GetPlayer(selected.ActorNumber) is not { } player)
        {
            return false;
        }

        // Returns Photon's own result; true means the request was accepted, not that hosting has
        // already moved.
        return PhotonNetwork.SetMasterClient(player);
    }

    /// <summary>
    /// When the summary recorded an account ID, the room player under that actor number must still
    /// report the same one. A row from an earlier player with a reused actor number therefore kicks
    /// no one.
    /// </summary>
    internal static bool CanKick(PlayerSummary selected)
    {
        return selected.ActorNumber > 0 &&
               !selected.IsHost &&
               RoomControls.HostRoom?.GetPlayer(selected.ActorNumber) is { } player &&
               CanKick(player) &&
               (selected.AccountId == null ||
                selected.AccountId == PlayerBans.Account(player));
    }

    /// <summary>
    /// The Player object must be the very instance the host room holds for that actor number,
    /// compared by reference. The host and the local player can never be kicked.
    /// </summary>
    internal static bool CanKick(Player player)
    {
        return NetworkManager.instance &&
               !player.IsInactive &&
               !player.IsMasterClient &&
               !player.IsLocal &&
               ReferenceEquals(
                   RoomControls.HostRoom?.GetPlayer(player.ActorNumber), player);
    }

    internal static bool TryKick(PlayerSummary selected)
    {
        return CanKick(selected) &&
               RoomControls.HostRoom?.GetPlayer(selected.ActorNumber) is { } player &&
               TryKick(player);
    }

    /// <summary>
    /// The checks are repeated here because this overload is also called directly with a Player.
    /// </summary>
    internal static bool TryKick(Player player)
    {
        if (!CanKick(player) ||
            !NetworkManager.instance)
        {
            return false;
        }

        NetworkManager.instance.KickPlayer(player);
        return true;
    }

    internal static bool IsActiveRound() =>
        GameDirector.instance &&
        GameDirector.instance.currentState == GameDirector.gameState.Main &&
        RunManager.instance &&
        RunManager.instance.levelCurrent &&
        SemiFunc.RunIsLevel();

    internal static bool HasLivingPlayer() =>
        GameDirector.instance &&
        SemiFunc.PlayerGetAll().Any(avatar => GetLife(avatar) == PlayerLife.Alive);

    /// <summary>
    /// Returns null when the summary does not fit the current mode, because single-player rows use
    /// actor 0 and multiplayer rows need a positive number. In multiplayer the Photon player must
    /// be active and keep any recorded account ID. The avatar must match the stored instance ID and
    /// have an active owner.
    /// </summary>
    internal static PlayerAvatar? ResolveAvatar(PlayerSummary selected)
    {
        var multiplayer = GameManager.Multiplayer();
        if (multiplayer != selected.ActorNumber > 0) return null;

        if (multiplayer)
        {
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(selected.ActorNumber);
            if (player == null || player.IsInactive ||
                (selected.AccountId != null && selected.AccountId != PlayerBans.Account(player)))
            {
                return null;
            }
        }

        var avatar = FindAvatar(SemiFunc.PlayerGetAll(),
            selected.ActorNumber, selected.AvatarId);
        return avatar && (!multiplayer || avatar.photonView.Owner?.IsInactive == false)
            ? avatar
            : null;
    }

    /// <summary>
    /// With requiredAvatarId, only the avatar with that exact Unity instance ID counts. Actor 0
    /// matches any live avatar that passes the ID filter; otherwise the photon view owner must be
    /// that actor.
    /// </summary>
    private static PlayerAvatar? FindAvatar(
        List<PlayerAvatar>? avatars,
        int actor,
        int? requiredAvatarId = null)
    {
        if (avatars == null) return null;
        foreach (var avatar in avatars)
        {
            if (!avatar)
                continue;
            if (requiredAvatarId != null)
            {
                var avatarObject = (UnityEngine.Object)avatar;
                if (avatarObject.GetInstanceID() != requiredAvatarId.Value)
                    continue;
            }

            if (actor == 0 || avatar.photonView &&
                avatar.photonView.OwnerActorNr == actor)
            {
                return avatar;
            }
        }

        return null;
    }

    /// <summary>
    /// A null player reads as distance 0 with no ping. The local player reads distance 0 with
    /// Photon's round-trip ping, and a ping of 0 or less becomes null. Distance needs both avatars
    /// alive and a finite result.
    /// </summary>
    internal static (float? Distance, int? Ping) ReadDistanceAndPing(Player? player)
    {
        if (player == null)
            return (0, null);
        if (player.IsLocal)
        {
            var ping = PhotonNetwork.GetPing();
            return (0f, ping > 0 ? ping : null);
        }

        if (player.IsInactive || !GameDirector.instance)
            return (null, null);
        var avatars = SemiFunc.PlayerGetAll();
        var remote = FindAvatar(avatars, player.ActorNumber);
        var local = SemiFunc.PlayerAvatarLocal();
        float? distance = null;
        if (HasDistancePosition(remote) && HasDistancePosition(local))
        {
            var measured = Vector3.Distance(local.transform.position, remote.transform.position);
            if (float.IsFinite(measured))
                distance = measured;
        }

        return (distance, ReadPing(remote));
    }

    private static bool HasDistancePosition(PlayerAvatar? avatar) =>
        avatar && GetLife(avatar) == PlayerLife.Alive;

    /// <summary>
    /// Unreadable, missing or non-positive ping values all come out as null, so callers never show
    /// a ping of 0.
    /// </summary>
    private static int? ReadPing(PlayerAvatar? avatar)
    {
        var ping = avatar && PlayerPing?.GetValue(avatar) is int value && value > 0
            ? value
            : 0;

        return ping > 0 ? ping : null;
    }

    /// <summary>
    /// Ping is read only for positive actor numbers, and health is hidden in the lobby menu. A dead
    /// player counts as revivable only in a revival stage and while the death head's timer field is
    /// not above zero. A positive timer marks the head destroyed instead. headSeen is read only for
    /// revivable players.
    /// </summary>
    private static PlayerSummary Summarize(
        int actor,
        PlayerAvatar? avatar,
        string name,
        bool isHost,
        bool inRound,
        string? accountId = null)
    {
        var life = GetLife(avatar);
        var ping = actor <= 0
            ? null
            : ReadPing(avatar);
        (int Health, int MaxHealth)? health = !RunManager.instance || SemiFunc.RunIsLobbyMenu()
            ? null
            : TryReadHealth(avatar);
        var destroyedHead = inRound && life == PlayerLife.Dead && IsDeathHeadAppearing(avatar);
        var revivable = inRound && life == PlayerLife.Dead && !destroyedHead;
        var headSeen = revivable &&
                       DeathHead?.GetValue(avatar) is PlayerDeathHead head &&
                       HeadSeen?.GetValue(head) is true;
        return new PlayerSummary(
            actor,
            avatar ? avatar.GetInstanceID() : 0,
            name, isHost, life, revivable, headSeen, destroyedHead,
            ping, health, accountId, ReadDistance(avatar));
    }

    /// <summary>
    /// Null unless both this avatar and the local one are alive. The local avatar's own row reads
    /// exactly 0 rather than a computed distance.
    /// </summary>
    private static float? ReadDistance(PlayerAvatar? avatar)
    {
        var local = SemiFunc.PlayerAvatarLocal();
        if (!HasDistancePosition(avatar) || !HasDistancePosition(local))
            return null;
        if (avatar == local)
            return 0;

        var distance = Vector3.Distance(
            local.transform.position,
            avatar.transform.position);
        return float.IsFinite(distance) ? distance : null;
    }

    private static bool IsDeathHeadAppearing(PlayerAvatar? avatar) =>
        DeathHead?.GetValue(avatar) is PlayerDeathHead { } head &&
        HeadAppearance?.GetValue(head) is float elapsed && elapsed > 0;

    internal static PlayerDeathHead? GetDeathHead(PlayerAvatar avatar) =>
        DeathHead?.GetValue(avatar) is PlayerDeathHead { } head && head
            ? head
            : null;

    internal static bool IsDisabled(PlayerAvatar avatar) =>
        Disabled?.GetValue(avatar) is true;

    /// <summary>
    /// Uses the live health fields once healthSet is true and the maximum is positive. Otherwise it
    /// falls back to stored stats, but only in the shop. There the maximum is 100 plus the stored
    /// bonus and current health is clamped to it. For example, 130 stored with a bonus of 20 gives
    /// (120, 120), and stored health of 0 or less gives null.
    /// </summary>
    internal static (int Health, int MaxHealth)? TryReadHealth(PlayerAvatar? avatar)
    {
        if (!avatar)
            return null;
        if (avatar.playerHealth &&
            HealthSet?.GetValue(avatar.playerHealth) is true &&
            Health?.GetValue(avatar.playerHealth) is int trackedHealth &&
            MaxHealth?.GetValue(avatar.playerHealth) is int trackedMaximum &&
            trackedMaximum > 0)
        {
            return (trackedHealth, trackedMaximum);
        }

        if (!SemiFunc.RunIsShop() || !StatsManager.instance)
            return null;
        var playerId = SemiFunc.PlayerGetSteamID(avatar);
        var rawHealth = StatsManager.instance.GetPlayerHealth(playerId);
        if (rawHealth <= 0)
            return null;
        var rawMaximum = 100 + StatsManager.instance.GetPlayerMaxHealth(playerId);
        return (Mathf.Clamp(rawHealth, 0, rawMaximum), rawMaximum);
    }

    /// <summary>
    /// Unknown when the avatar is gone or either flag cannot be read. A player who is not dead is
    /// Alive unless disabled, in which case they are Unknown. A dead player is Dead only once
    /// disabled with a live death head, and Dying before that.
    /// </summary>
    internal static PlayerLife GetLife(PlayerAvatar? avatar)
    {
        if (!avatar ||
            DeadSet?.GetValue(avatar) is not bool dead ||
            Disabled?.GetValue(avatar) is not bool disabled) return PlayerLife.Unknown;
        if (!dead) return disabled ? PlayerLife.Unknown : PlayerLife.Alive;
        return disabled &&
               DeathHead?.GetValue(avatar) is PlayerDeathHead { } head && head
            ? PlayerLife.Dead
            : PlayerLife.Dying;
    }
}
