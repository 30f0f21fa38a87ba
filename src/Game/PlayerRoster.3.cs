/*
 * Builds player summaries from the Photon room, or from the local avatars in single player, and
 * runs host actions on a selected summary: revive, heal, kill, knock down, stand up, move,
 * transfer host and kick. Private game state is read through cached reflection handles, and each
 * read uses a null-conditional call and a type pattern, so a missing field makes a check fail
 * instead of throwing. Every action first turns its summary back into a live avatar with
 * ResolveAvatar, which checks the mode, the actor number, the account and the avatar instance.
 * Moves probe candidate floor points with raycasts and CanStandAt, then teleport through
 * MoveAvatar. Truck returns can share one TeamTruckLanding, so players moved in one batch keep
 * 0.75 apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RoomTools.Features.Players;
using UnityEngine;

namespace RoomTools.Game
{
    internal static class PlayerRoster
    {
        /// <summary>
        /// Event code raised by TryKick to all receivers, with the target's actor number as its
        /// only payload.
        /// </summary>
        private const byte NativeKickEvent = 123;
        /// <summary>
        /// Each handle is resolved once when the type initialises and is null if the field is not
        /// found, so every read below goes through ?. and a pattern match.
        /// </summary>
        private static readonly FieldInfo DeadSet = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo Disabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo DeathHead = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
        private static readonly FieldInfo DeathHeadObject = AccessTools.Field(typeof(PlayerDeathHead), "physGrabObject");
        private static readonly FieldInfo HeadSeen = AccessTools.Field(typeof(PlayerDeathHead), "serverSeen");
        private static readonly FieldInfo HeadAppearance = AccessTools.Field(typeof(PlayerDeathHead), "triggeredTimer");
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
        /// Lookup of ClearSeat(int); MoveLivingPlayer refuses to move a seated player when this is
        /// null.
        /// </summary>
        private static readonly MethodInfo ClearVehicleSeat = AccessTools.DeclaredMethod(
            typeof(ItemVehicle), "ClearSeat", new[] { typeof(int) });

        /// <summary>
        /// Shared state for moving several players to the truck: the candidates are computed once
        /// from the truck spawn origin, and Reserved collects the feet positions already used, so
        /// TryTruckLanding rejects any later landing within 0.75 of them.
        /// </summary>
        internal sealed class TeamTruckLanding
        {
            /// <summary>
            /// Each candidate pairs a probe point with the truck collider that the landing's head
            /// point must lie inside.
            /// </summary>
            internal readonly (Vector3 position, Collider volume)[] Candidates;
            internal readonly List<Vector3> Reserved = new List<Vector3>();
            internal TeamTruckLanding(Vector3 origin) { Candidates = SceneSpawning.TruckCandidates(origin).ToArray(); }
        }
        /// <summary>
        /// ToPlayer moves the local player to the selected one, BringPlayer moves the selected
        /// player to the local one, and ToTruck moves the selected player to the truck safety
        /// spawn.
        /// </summary>
        internal enum Move
        {
            ToPlayer,
            BringPlayer,
            ToTruck
        }
        /// <summary>
        /// Clears the caller's list first, so it stays empty when there is no GameManager or no
        /// room. In multiplayer it adds one entry for each active Photon player even if no avatar
        /// is found; Summarize then gets a null avatar and reports Unknown life.
        /// </summary>
        internal static void ReadInto(List<PlayerSummary> players)
        {
            players.Clear();
            if (!GameManager.instance) return;
            // Null when there is no GameDirector; FindAvatar returns null for a null list, and the
            // single-player branch stops.
            var avatars = GameDirector.instance ? SemiFunc.PlayerGetAll() : null;
            bool inRevivalStage = RoundControls.RevivalStageActive;
            if (GameManager.Multiplayer())
            {
                if (!PhotonNetwork.InRoom) return;
                foreach (var photonPlayer in PhotonNetwork.PlayerList)
                {
                    if (photonPlayer.IsInactive) continue;
                    int actor = photonPlayer.ActorNumber;
                    players.Add(Summarize(
                        actor, FindAvatar(avatars, actor), photonPlayer.NickName, photonPlayer.IsMasterClient,
                        inRevivalStage, PlayerBans.Account(photonPlayer)));
                }
                return;
            }
            // Single player: each live avatar becomes an entry with actor 0, marked as host and
            // with no account id.
            if (avatars == null) return;
            foreach (var avatar in avatars)
            {
                if (!avatar) continue;
                string name = SemiFunc.PlayerGetName(avatar);
                players.Add(Summarize(0, avatar, name, true, inRevivalStage));
            }
        }
        /// <summary>
        /// Checks run in order and the first failure picks the result, so an alive player reports
        /// PlayerAlive before readiness is checked. Health is a rounded percentage of the maximum,
        /// never below 1: max 100 at 35% gives (3500 + 50) / 100 = 35, and max 150 at 33% gives
        /// (4950 + 50) / 100 = 50. The long cast keeps the product from overflowing int.
        /// </summary>
        internal static ReviveResult TryRevive(
            PlayerSummary selected, int healthPercent, RevivalLocation location)
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return ReviveResult.HostRequired;
            if (!RoundControls.CanReviveInLevel) return ReviveResult.OutsideRound;
            var avatar = ResolveAvatar(selected);
            if (!avatar) return ReviveResult.PlayerUnavailable;
            var life = GetLife(avatar);
            if (life == PlayerLife.Alive) return ReviveResult.PlayerAlive;
            // Dying or Unknown life, or a death head still in its appearing timer, is not yet
            // revivable.
            if (life != PlayerLife.Dead || IsDeathHeadAppearing(avatar)) return ReviveResult.PlayerNotReady;
            // An unreadable maximum counts as 0, which makes revivedHealth 1, so no heal follows.
            int maxHealth = avatar.playerHealth && MaxHealth?.GetValue(avatar.playerHealth) is int value
                ? value
                : 0;
            int revivedHealth = Math.Max(1, (int)(((long)maxHealth * healthPercent + 50) / 100));
            // The destination is found before Revive, so a missing required location aborts
            // without reviving anyone.
            var destination = FindRevivalDestination(avatar, location);
            if (location != RevivalLocation.Wherever && !destination.HasValue)
                return ReviveResult.RevivalLocationUnavailable;
            avatar.Revive(false);
            // Life is read again after Revive; if it is not Alive, the move and the heal are
            // skipped.
            if (GetLife(avatar) != PlayerLife.Alive) return ReviveResult.Unconfirmed;
            if (destination.HasValue)
                MoveAvatar(avatar, destination.Value.Position, destination.Value.Rotation, true);
            // HealOther is given one less than the target and is skipped when the target is 1.
            if (revivedHealth > 1 && avatar.playerHealth) avatar.playerHealth.HealOther(revivedHealth - 1, false);
            return ReviveResult.Revived;
        }
        /// <summary>
        /// Spawn places the avatar. When it is the locally controlled avatar, the controller's
        /// rigidbody is also set directly, and its velocities are zeroed unless it is kinematic.
        /// With moveTumble set, the tumble's physics object is teleported too, so a tumbling body
        /// does not stay behind.
        /// </summary>
        private static void MoveAvatar(
            PlayerAvatar avatar, Vector3 position, Quaternion rotation, bool moveTumble)
        {
            avatar.Spawn(position, rotation, false);
            if (PlayerController.instance && PlayerController.instance.playerAvatarScript == avatar &&
                PlayerController.instance.rb)
            {
                var body = PlayerController.instance.rb;
                body.position = position;
                body.rotation = rotation;
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }

            if (moveTumble && Tumble?.GetValue(avatar) is PlayerTumble { } tumble && tumble &&
                TumbleObject?.GetValue(tumble) is PhysGrabObject { } body2 && body2)
                body2.Teleport(position, rotation);
        }
        /// <summary>
        /// Runs the same checks MovePlayer makes before it searches for a landing.
        /// </summary>
        internal static bool CanMove(PlayerSummary selected, Move action)
            => TryGetMoveActors(selected, action, out _, out _, out _);
        /// <summary>
        /// False when the player's effective position, raised half a metre, already lies in a Truck
        /// room volume. The position out value serves only as the ref scratch argument of the
        /// lookup.
        /// </summary>
        internal static bool CanReturnToTruck(PlayerSummary selected)
        {
            RoomVolume volume = null;
            if (!TryGetMoveActors(selected, Move.ToTruck, out var mover, out var position, out _)) return false;
            return !(SemiFunc.GetRoomVolumeAtPosition(
                         TruckMovePosition(mover) + Vector3.up * 0.5f, ref volume, ref position) && volume && volume.Truck);
        }

        /// <summary>
        /// Returns where the player's body actually is: the death head when deadSet is true and a
        /// head exists, the tumble object while tumbling, otherwise the avatar transform.
        /// </summary>
        private static Vector3 TruckMovePosition(PlayerAvatar avatar)
        {
            var head = GetDeathHead(avatar);
            if (DeadSet?.GetValue(avatar) is bool dead && dead && head) return head.transform.position;
            if (IsTumbling?.GetValue(avatar) is bool tumbling && tumbling &&
                Tumble?.GetValue(avatar) is PlayerTumble tumble && tumble) return tumble.transform.position;
            return avatar.transform.position;
        }
        /// <summary>
        /// Gate shared by all moves: round editing must be allowed and scene items readable.
        /// </summary>
        private static bool CanMovePlayers => RoundControls.CanEdit && SceneItems.CanRead;
        internal static bool CanMoveLocalPlayer => CanMovePlayers && CanReposition(SemiFunc.PlayerAvatarLocal());
        /// <summary>
        /// An item counts only if it is not dead and SceneItems can classify it.
        /// </summary>
        internal static bool CanMoveNear(PhysGrabObject target)
            => CanMoveLocalPlayer && target && !target.dead && SceneItems.Classify(target, out _).HasValue;
        internal static bool CanMoveNear(Enemy target) => CanMoveLocalPlayer && target && target.isActiveAndEnabled;

        /// <summary>
        /// Returns null on success, otherwise a result key. Only the local player's yaw is kept, so
        /// the player lands upright, and candidates are searched within radius 5.
        /// </summary>
        internal static string TryMoveNear(PhysGrabObject target)
        {
            if (!target || target.dead) return "sceneItemGone";
            if (!CanMoveNear(target)) return "playerActionUnavailable";
            var player = SemiFunc.PlayerAvatarLocal();
            var rotation = Quaternion.Euler(0, player.transform.eulerAngles.y, 0);
            string result = MoveNear(player, target.transform.position, rotation, 5);
            return result == "playerMoveSent" ? null : result;
        }
        internal static string TryMoveNear(Enemy target)
        {
            if (!target) return "playerActionUnavailable";
            if (!CanMoveNear(target)) return "playerActionUnavailable";
            var player = SemiFunc.PlayerAvatarLocal();
            var rotation = Quaternion.Euler(0, player.transform.eulerAngles.y, 0);
            // Uses the enemy's centre transform when it has one, otherwise its root position.
            var origin = target.CenterTransform ? target.CenterTransform.position : target.transform.position;
            string result = MoveNear(player, origin, rotation, 5);
            return result == "playerMoveSent" ? null : result;
        }
        /// <summary>
        /// Moves the local player just outside the extraction point's room volumes. The direction
        /// runs horizontally from the first room-layer volume's centre toward the entrance. When
        /// that offset's squared length is 0.05 or less, the reversed flattened forward of the
        /// point is used instead.
        /// </summary>
        internal static string MoveToExtraction(ExtractionPoint point)
        {
            if (!RoundControls.IsCurrentLevelPoint(point) || !point.ramp) return "roundActionUnavailable";
            var player = SemiFunc.PlayerAvatarLocal();
            if (!CanMovePlayers || !CanReposition(player)) return "roundActionUnavailable";
            var entrance = RoundControls.ExtractionEntrance(point);
            var volumes = point.roomVolume ? point.roomVolume.GetComponentsInChildren<BoxCollider>(true) : Array.Empty<BoxCollider>();
            int roomLayer = LayerMask.NameToLayer("RoomVolume");
            var seed = volumes.FirstOrDefault(volume => volume.gameObject.layer == roomLayer);
            var centre = seed ? seed.transform.TransformPoint(seed.center) : point.transform.position;
            var direction = Vector3.ProjectOnPlane(entrance - centre, Vector3.up);
            if (direction.sqrMagnitude <= 0.05f)
            {
                direction = -Vector3.ProjectOnPlane(point.transform.forward, Vector3.up).normalized;
            }
            else direction = direction.normalized;
            // Points to the side of the exit direction, used to spread the probes left and right.
            var side = Vector3.Cross(Vector3.up, direction);
            // travel is the farthest any room volume reaches past the entrance along direction,
            // and never less than 0. Example: a volume whose centre lies 4 behind the entrance
            // with a projected extent of 5 gives -4 + 5 = 1.
            float travel = 0;
            foreach (var volume in volumes)
            {
                if (volume.gameObject.layer != roomLayer) continue;
                float extent = RoundControls.ProjectBoxExtent(volume, direction);
                travel = Mathf.Max(travel, Vector3.Dot(volume.transform.TransformPoint(volume.center) - entrance, direction) + extent);
            }
            int terrain = LayerMask.GetMask("Default");
            // The player faces back toward the extraction point.
            var rotation = Quaternion.LookRotation(-direction);
            // Syncs transforms so the physics queries below see positions changed this frame.
            Physics.SyncTransforms();
            var players = SemiFunc.PlayerGetAll();
            // Up to 35 probes: distances past travel in the order 1.25, 0.65, 2, 3 and 4, each
            // tried at the centre first and then at alternating sides in steps of 0.8. The first
            // spot where the player can stand wins.
            foreach (float ahead in new[] { 1.25f, .65f, 2, 3, 4 })
            {
                foreach (float across in new[] { 0, -.8f, .8f, -1.6f, 1.6f, -2.4f, 2.4f })
                {
                    if (!SceneSpawning.TryLandingFloor(entrance + direction * (travel + ahead) + side * across,
                            terrain, .7f, out var landing)) continue;
                    var feet = landing.point + Vector3.up * .05f;
                    if (CanStandAt(player, feet, players)) return MoveLivingPlayer(player, feet, rotation);
                }
            }
            return "playerMoveNoLanding";
        }

        /// <summary>
        /// Any move except ToTruck goes to MoveNear with radius 3. For a dead player the death
        /// head's physics object is moved instead of the avatar, and the call fails if that object
        /// is missing. Truck candidates inside their collider are tried first. After them come the
        /// truck spawn itself and the ring around it, which only need to lie in a Truck room
        /// volume. Without a teamLanding, reservations last only for this call.
        /// </summary>
        internal static string MovePlayer(PlayerSummary selected, Move action, TeamTruckLanding teamLanding = null)
        {
            if (!TryGetMoveActors(selected, action, out var mover, out var origin, out var rotation))
                return "playerActionUnavailable";
            if (action != Move.ToTruck) return MoveNear(mover, origin, rotation, 3);
            int terrain = LayerMask.GetMask("Default");
            Physics.SyncTransforms();
            var players = SemiFunc.PlayerGetAll();
            PhysGrabObject headObject = null;
            if (action == Move.ToTruck && DeadSet?.GetValue(mover) is bool dead && dead)
            {
                var head = GetDeathHead(mover);
                headObject = head ? DeathHeadObject?.GetValue(head) as PhysGrabObject : null;
                if (!headObject) return "playerActionUnavailable";
            }
            var destinations = teamLanding ?? new TeamTruckLanding(origin);
            foreach (var (position, volume) in destinations.Candidates)
            {
                if (!volume || !TryTruckLanding(mover, position, terrain, players, out var feet,
                        volume, destinations.Reserved)) continue;
                return MoveResolvedBatchCandidate(feet, mover, rotation, headObject, destinations);
            }
            var trailingCandidates = SceneSpawning.NearbyCandidates(origin, rotation, .8f, 2.6f).Prepend(origin);
            foreach (var candidate in trailingCandidates)
            {
                if (TryTruckLanding(mover, candidate, terrain, players, out var feet, null, destinations.Reserved))
                    return MoveResolvedBatchCandidate(feet, mover, rotation, headObject, destinations);
            }
            return "playerMoveNoLanding";
        }
        /// <summary>
        /// A head is teleported 0.25 above the feet; a living player goes through MoveLivingPlayer.
        /// The feet are reserved only after a successful move.
        /// </summary>
        private static string MoveResolvedBatchCandidate(
            Vector3 feet, PlayerAvatar mover, Quaternion rotation, PhysGrabObject headObject,
            TeamTruckLanding destinations)
        {
            if (headObject) headObject.Teleport(feet + Vector3.up * .25f, rotation);
            else if (MoveLivingPlayer(mover, feet, rotation) != "playerMoveSent") return "playerActionUnavailable";
            destinations.Reserved.Add(feet);
            return "playerMoveSent";
        }
        /// <summary>
        /// Single-avatar truck placement with no reservations and no required collider: the spawn
        /// point first, then the ring around it. Returns null when the spawn is inactive or nothing
        /// fits.
        /// </summary>
        internal static (Vector3 Position, Quaternion Rotation)? FindArrivalTruckSpawn(PlayerAvatar avatar)
        {
            var spawn = TruckSafetySpawnPoint.instance;
            if (!spawn || !spawn.isActiveAndEnabled) return null;
            var origin = spawn.transform.position;
            var rotation = Quaternion.Euler(0, spawn.transform.eulerAngles.y, 0);
            int terrain = LayerMask.GetMask("Default");
            Physics.SyncTransforms();
            var players = SemiFunc.PlayerGetAll();
            foreach (var candidate in SceneSpawning.NearbyCandidates(origin, rotation, .8f, 2.6f).Prepend(origin))
                if (TryTruckLanding(avatar, candidate, terrain, players, out var feet))
                    return (feet, rotation);
            return null;
        }
        /// <summary>
        /// The landing is the floor hit raised 0.05, and its head point lies 0.5 higher. With a
        /// truckVolume, ClosestPoint returns the point itself when it is inside, so an offset whose
        /// squared length is above 0.0001 (1 cm) means outside. Without one, the head must be in a
        /// Truck room volume.
        /// </summary>
        private static bool TryTruckLanding(
            PlayerAvatar mover, Vector3 candidate, int terrain, List<PlayerAvatar> players,
            out Vector3 feet, Collider truckVolume = null, List<Vector3> reserved = null)
        {
            feet = default;
            if (!SceneSpawning.TryLandingFloor(candidate, terrain, .7f, out var hit)) return false;
            var landing = hit.point + Vector3.up * .05f;
            var head = landing + Vector3.up * .5f;
            var offset = default(Vector3);
            RoomVolume volume = null;
            if (truckVolume)
            {
                offset = truckVolume.ClosestPoint(head) - head;
                if (offset.sqrMagnitude > .0001f) return false;
            }
            else if (!SemiFunc.GetRoomVolumeAtPosition(head, ref volume, ref offset) || !volume || !volume.Truck)
                return false;
            // Keeps 0.75 between landings in the same batch; squared distances are compared.
            if (reserved != null && reserved.Any(other => (other - landing).sqrMagnitude < .75f * .75f))
                return false;
            if (!CanStandAt(mover, landing, players)) return false;
            feet = landing;
            return true;
        }
        /// <summary>
        /// Takes the first candidate, in NearbyCandidates order, that has a floor under it, a clear
        /// line from 1 m above the origin to 1 m above the feet on the Default layer, and room to
        /// stand. The line check keeps the player from landing behind walls.
        /// </summary>
        private static string MoveNear(
            PlayerAvatar mover, Vector3 origin, Quaternion rotation, float radius)
        {
            int terrain = LayerMask.GetMask("Default");
            Physics.SyncTransforms();
            var players = SemiFunc.PlayerGetAll();
            foreach (var candidate in SceneSpawning.NearbyCandidates(origin, rotation, .85f, radius))
            {
                if (!SceneSpawning.TryLandingFloor(candidate, terrain, .7f, out var hit)) continue;
                var feet = hit.point + Vector3.up * .05f;
                if (Physics.Linecast(origin + Vector3.up, feet + Vector3.up, terrain,
                        QueryTriggerInteraction.Ignore)) continue;
                if (!CanStandAt(mover, feet, players)) continue;
                return MoveLivingPlayer(mover, feet, rotation);
            }
            return "playerMoveNoLanding";
        }
        /// <summary>
        /// A player seated in a vehicle is unseated first through the reflected ClearSeat. The move
        /// fails if the player is not in any seat or the method is missing, and the grab release
        /// runs only for a vehicle with a positive view id. The tumble object moves along only
        /// while the player is tumbling.
        /// </summary>
        private static string MoveLivingPlayer(PlayerAvatar mover, Vector3 feet, Quaternion rotation)
        {
            var vehicle = ItemVehicle.GetVehicleForPlayer(mover);
            if (vehicle)
            {
                int seat = Array.FindIndex(
                    vehicle.seats, entry => entry.seatedPlayer == mover);
                if (seat < 0 || ClearVehicleSeat == null) return "playerActionUnavailable";
                ClearVehicleSeat.Invoke(vehicle, new object[] { seat });
                if (mover.physGrabber && vehicle.TryGetComponent(out PhotonView view) && view.ViewID > 0)
                    mover.physGrabber.OverrideGrabRelease(view.ViewID, 0.5f);
            }
            MoveAvatar(mover, feet, rotation,
                IsTumbling?.GetValue(mover) is bool tumbling && tumbling);
            return "playerMoveSent";
        }
        /// <summary>
        /// Sweeps a capsule of radius 0.3 from 0.32 to 1.1 above the feet, including triggers, so
        /// pit triggers are found and refuse the spot. A solid collider blocks unless it is on
        /// layer 2 (Unity's Ignore Raycast layer), belongs to the mover, or is on the controller's
        /// rigidbody. Finally no other living avatar may stand within 0.75.
        /// </summary>
        private static bool CanStandAt(PlayerAvatar mover, Vector3 feet, IEnumerable<PlayerAvatar> players)
        {
            var bottom = feet + Vector3.up * .32f;
            var top = feet + Vector3.up * 1.1f;
            var controller = PlayerController.instance;
            var moverBody = controller && controller.playerAvatarScript == mover ? controller.rb : null;
            const int barrierMask = ~(1 << 2);
            foreach (var collider in Physics.OverlapCapsule(bottom, top, .3f, Physics.AllLayers, QueryTriggerInteraction.Collide))
            {
                if (SceneItems.IsPitTrigger(collider)) return false;
                if (!collider.isTrigger &&
                    (barrierMask & 1 << collider.gameObject.layer) != 0 &&
                    collider.GetComponentInParent<PlayerAvatar>() != mover &&
                    (!moverBody || (collider.attachedRigidbody != moverBody)))
                    return false;
            }
            return !players.Any(avatar =>
                avatar != mover && GetLife(avatar) == PlayerLife.Alive &&
                (avatar.transform.position - feet).sqrMagnitude < .75f * .75f);
        }
        /// <summary>
        /// For ToTruck only the target must resolve; it may be dead, and the origin and yaw come
        /// from an active truck safety spawn. The other moves need distinct local and target
        /// avatars that are both alive and spawned. The anchor is the one who stays put, and its
        /// effective position and yaw set the search.
        /// </summary>
        private static bool TryGetMoveActors(
            PlayerSummary selected, Move action, out PlayerAvatar mover, out Vector3 origin, out Quaternion rotation)
        {
            mover = null;
            origin = default;
            rotation = default;
            if (!CanMovePlayers) return false;
            var target = ResolveAvatar(selected);
            if (!target) return false;
            if (action == Move.ToTruck)
            {
                var spawn = TruckSafetySpawnPoint.instance;
                if (!spawn || !spawn.isActiveAndEnabled) return false;
                mover = target;
                origin = spawn.transform.position;
                rotation = Quaternion.Euler(0, spawn.transform.eulerAngles.y, 0);
                return true;
            }
            var local = SemiFunc.PlayerAvatarLocal();
            if (local == target || !CanReposition(local) || !CanReposition(target)) return false;
            mover = action == Move.ToPlayer ? local : target;
            var anchor = action == Move.ToPlayer ? target : local;
            origin = TruckMovePosition(anchor);
            rotation = Quaternion.Euler(0, anchor.transform.eulerAngles.y, 0);
            return true;
        }
        /// <summary>
        /// Alive and spawned; an unreadable spawned flag counts as not spawned.
        /// </summary>
        private static bool CanReposition(PlayerAvatar avatar)
            => avatar && GetLife(avatar) == PlayerLife.Alive &&
               Spawned?.GetValue(avatar) is bool spawned && spawned;
        /// <summary>
        /// Fallback order: the extraction spawn, when ExtractionPoint is asked for; then a side of
        /// a teammate, when Teammate is asked for; then a non-debug spawn point with ground; then
        /// the active truck safety spawn; then the avatar's own recorded spawn. Any failed step
        /// falls through to the next one, and null comes back only when all fail.
        /// </summary>
        private static (Vector3 Position, Quaternion Rotation)? FindRevivalDestination(
            PlayerAvatar avatar, RevivalLocation location)
        {
            if (location == RevivalLocation.Wherever) return null;
            if (location == RevivalLocation.ExtractionPoint &&
                RoundControls.FindExtractionRevivalSpawn(
                    avatar.transform.position, HasRevivalGround) is { } exitSpawn && exitSpawn)
                return (exitSpawn.position, exitSpawn.rotation);
            // Living teammates sorted nearest first to the dead avatar's transform.
            var living = SemiFunc.PlayerGetAll().Where(player => player != avatar &&
                    GetLife(player) == PlayerLife.Alive)
                .OrderBy(player => (player.transform.position - avatar.transform.position).sqrMagnitude)
                .ToArray();
            if (location == RevivalLocation.Teammate)
            {
                int terrain = LayerMask.GetMask("Default");
                foreach (var other in living)
                {
                    var origin = other.transform;
                    var rotation = Quaternion.Euler(0, origin.eulerAngles.y, 0);
                    // Probes 1.25 to the right, left, back and front in the teammate's yaw frame.
                    // Each ray starts 1 m up, reaches 2 m down, and needs a floor normal.y of at
                    // least 0.7, a clear capsule and no living player within 0.75.
                    foreach (var local in new[] { Vector3.right, Vector3.left, Vector3.back, Vector3.forward })
                    {
                        var test = origin.position + rotation * local * 1.25f + Vector3.up;
                        if (!Physics.Raycast(test, Vector3.down, out var hit, 2, terrain,
                                QueryTriggerInteraction.Ignore) || hit.normal.y < .7f) continue;
                        var feet = hit.point + Vector3.up * .05f;
                        if (Physics.CheckCapsule(feet + Vector3.up * .35f, feet + Vector3.up * 1.1f,
                                .3f, terrain, QueryTriggerInteraction.Ignore)) continue;
                        if (living.Any(player => (player.transform.position - feet).sqrMagnitude < .75f * .75f)) continue;
                        return (feet, rotation);
                    }
                }
            }
            // Ordering by a bool puts false first, so spawn points with no living player within 1
            // m win. Ties go to the one nearest the dead avatar.
            var spawn = UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None)
                .Where(point => point && !point.debug &&
                               HasRevivalGround(point.transform.position))
                .OrderBy(point => living.Any(player =>
                    (player.transform.position - point.transform.position).sqrMagnitude < 1))
                .ThenBy(point => (point.transform.position - avatar.transform.position).sqrMagnitude)
                .FirstOrDefault();
            if (spawn) return (spawn.transform.position, spawn.transform.rotation);
            var safety = TruckSafetySpawnPoint.instance;
            if (safety && safety.isActiveAndEnabled && HasRevivalGround(safety.transform.position))
                return (safety.transform.position, safety.transform.rotation);
            return Spawned?.GetValue(avatar) is bool arrived && arrived &&
                   SpawnPosition?.GetValue(avatar) is Vector3 position &&
                   SpawnRotation?.GetValue(avatar) is Quaternion spawnRotation &&
                   HasRevivalGround(position)
                ? (position, spawnRotation) : null;
        }
        /// <summary>
        /// Accepts ground up to 1 m below the position. A normal.y of 0.7 or more allows slopes up
        /// to about 45.6 degrees.
        /// </summary>
        private static bool HasRevivalGround(Vector3 position)
            => Physics.Raycast(position + Vector3.up, Vector3.down, out var hit, 2,
                   LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore) &&
               hit.normal.y >= .7f;
        /// <summary>
        /// Host only, during the Main state. Fails when health can't be read or is already at
        /// maximum; otherwise HealOther is called with the full maximum.
        /// </summary>
        internal static bool TryHeal(PlayerSummary selected)
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() ||
                !GameDirector.instance ||
                GameDirector.instance.currentState != GameDirector.gameState.Main) return false;
            var avatar = ResolveAvatar(selected);
            if (!avatar || GetLife(avatar) != PlayerLife.Alive ||
                TryReadHealth(avatar) is not { } health || health.Current >= health.Maximum) return false;
            avatar.playerHealth.HealOther(health.Maximum, true);
            return true;
        }
        /// <summary>
        /// True only when the tumbling flag reads true.
        /// </summary>
        internal static bool IsDown(PlayerSummary selected) =>
            ResolveAvatar(selected) is { } avatar && IsTumbling?.GetValue(avatar) is bool down && down;
        internal static bool CanKillPlayer(PlayerSummary selected)
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() ||
                !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main ||
                ResolveAvatar(selected) is not { } avatar) return false;
            return GetLife(avatar) == PlayerLife.Alive;
        }
        /// <summary>
        /// Sends PlayerDeathRPC to all clients with -1 as its argument, after the same gate as
        /// CanKillPlayer.
        /// </summary>
        internal static bool TryKillPlayer(PlayerSummary selected)
        {
            if (!CanKillPlayer(selected) || ResolveAvatar(selected) is not { } avatar) return false;
            avatar.photonView.RPC("PlayerDeathRPC", RpcTarget.All, -1);
            return true;
        }
        /// <summary>
        /// Besides the host and state gate, the target must be alive, not stagger immune and have a
        /// tumble component; the final Unity bool check rejects a destroyed one.
        /// </summary>
        internal static bool CanKnockdown(PlayerSummary selected)
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() ||
                !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main ||
                ResolveAvatar(selected) is not { } avatar || PlayerAbilities.StaggerImmune(avatar) ||
                GetLife(avatar) != PlayerLife.Alive ||
                Tumble?.GetValue(avatar) is not PlayerTumble tumble) return false;
            return tumble;
        }
        /// <summary>
        /// Requests the tumble first, then holds the override and the stun timers at 3600, which
        /// TryStandUp later sets back to 0.
        /// </summary>
        internal static bool TryKnockdown(PlayerSummary selected)
        {
            if (!CanKnockdown(selected) || ResolveAvatar(selected) is not { } avatar ||
                Tumble?.GetValue(avatar) is not PlayerTumble tumble || !tumble) return false;
            tumble.TumbleRequest(true, false);
            tumble.TumbleOverride(true);
            tumble.TumbleOverrideTime(3600);
            tumble.TumbleStunTime(3600);
            return true;
        }
        internal static bool CanStandUp(PlayerSummary selected)
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() || !IsDown(selected) ||
                ResolveAvatar(selected) is not { } avatar ||
                Tumble?.GetValue(avatar) is not PlayerTumble tumble) return false;
            return tumble;
        }
        /// <summary>
        /// Runs the reverse of TryKnockdown: it clears the override and both timers before it
        /// requests the stand.
        /// </summary>
        internal static bool TryStandUp(PlayerSummary selected)
        {
            if (!CanStandUp(selected) || ResolveAvatar(selected) is not { } avatar ||
                Tumble?.GetValue(avatar) is not PlayerTumble tumble || !tumble) return false;
            tumble.TumbleOverride(false);
            tumble.TumbleOverrideTime(0);
            tumble.TumbleStunTime(0);
            tumble.TumbleRequest(false, false);
            return true;
        }
        /// <summary>
        /// Only a remote, active, non-host player can take over, and only when RoomToolsInstalled
        /// is exactly true; an unknown (null) answer refuses.
        /// </summary>
        internal static bool CanTransferHost(PlayerSummary selected)
        {
            if (!GameManager.instance || !SemiFunc.IsMasterClientOrSingleplayer() ||
                selected.ActorNumber <= 0 || selected.IsHost ||
                PlayerAbilities.RoomToolsInstalled(selected) != true ||
                PhotonNetwork.CurrentRoom?.GetPlayer(selected.ActorNumber) is not { IsInactive: false } player ||
                player.ActorNumber == PhotonNetwork.LocalPlayer?.ActorNumber) return false;
            return true;
        }
        /// <summary>
        /// Returns the result of SetMasterClient.
        /// </summary>
        internal static bool TryTransferHost(PlayerSummary selected)
        {
            if (!CanTransferHost(selected) ||
                RoomControls.CurrentRoom?.GetPlayer(selected.ActorNumber) is not { } player) return false;
            return PhotonNetwork.SetMasterClient(player);
        }
        /// <summary>
        /// When the summary holds an account id, it must still match the player with that actor
        /// number, so an actor number now held by another account is refused.
        /// </summary>
        internal static bool CanKick(PlayerSummary selected)
        {
            if (selected.ActorNumber <= 0 || selected.IsHost ||
                RoomControls.HostRoom?.GetPlayer(selected.ActorNumber) is not { } player || !CanKick(player))
            {
                return false;
            }
            return selected.AccountId == null || selected.AccountId == PlayerBans.Account(player);
        }
        /// <summary>
        /// The player must be active, not master, not local, and the very instance the host room
        /// holds for that actor number.
        /// </summary>
        internal static bool CanKick(Photon.Realtime.Player player) =>
            NetworkManager.instance && !player.IsInactive && !player.IsMasterClient && !player.IsLocal &&
            ReferenceEquals(RoomControls.HostRoom?.GetPlayer(player.ActorNumber), player);
        internal static bool TryKick(PlayerSummary selected) =>
            CanKick(selected) && RoomControls.HostRoom?.GetPlayer(selected.ActorNumber) is { } player &&
            TryKick(player);
        /// <summary>
        /// Raised reliably to every receiver; the result is RaiseEvent's return value.
        /// </summary>
        internal static bool TryKick(Photon.Realtime.Player player)
        {
            if (!CanKick(player)) return false;
            return PhotonNetwork.RaiseEvent(NativeKickEvent, new object[] { player.ActorNumber },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }
        /// <summary>
        /// True only in the Main state, with a current level, while the run is in a level.
        /// </summary>
        internal static bool IsActiveRound() => GameDirector.instance &&
            GameDirector.instance.currentState == GameDirector.gameState.Main &&
            RunManager.instance && RunManager.instance.levelCurrent && SemiFunc.RunIsLevel();
        internal static bool HasLivingPlayer() => GameDirector.instance &&
            SemiFunc.PlayerGetAll().Any(avatar => GetLife(avatar) == PlayerLife.Alive);
        /// <summary>
        /// A positive actor number must go with multiplayer and actor 0 with single player, or null
        /// is returned. In multiplayer the Photon player must be active and match any stored
        /// account id. The avatar must match the summary's instance id, and its owner must exist
        /// and be active.
        /// </summary>
        internal static PlayerAvatar ResolveAvatar(PlayerSummary selected)
        {
            bool multiplayer = GameManager.Multiplayer();
            if (multiplayer != selected.ActorNumber > 0) return null;
            if (multiplayer)
            {
                var player = PhotonNetwork.CurrentRoom?.GetPlayer(selected.ActorNumber);
                if (player == null || player.IsInactive ||
                    selected.AccountId != null && selected.AccountId != PlayerBans.Account(player))
                    return null;
            }

            var avatar = FindAvatar(SemiFunc.PlayerGetAll(), selected.ActorNumber, selected.AvatarId);
            return !avatar || (multiplayer && avatar.photonView.Owner?.IsInactive != false) ? null : avatar;
        }

        /// <summary>
        /// Skips destroyed avatars and, when an id is given, avatars with another instance id.
        /// Actor 0 matches the first avatar left; any other actor number must own the avatar's
        /// photon view.
        /// </summary>
        private static PlayerAvatar FindAvatar(
            List<PlayerAvatar> avatars, int actor, int? requiredAvatarId = null)
        {
            if (avatars == null) return null;
            foreach (var avatar in avatars)
            {
                if (!avatar) continue;
                if (requiredAvatarId.HasValue && avatar.GetInstanceID() != requiredAvatarId.Value)
                    continue;
                if (actor == 0 || avatar.photonView && avatar.photonView.OwnerActorNr == actor)
                    return avatar;
            }
            return null;
        }
        /// <summary>
        /// A null player gives distance 0 and no ping; the local player gives distance 0 and
        /// Photon's ping when positive. A remote player needs both avatars spawned and alive before
        /// a distance is given, and a non-finite distance is dropped.
        /// </summary>
        internal static (float? Distance, int? Ping) ReadDistanceAndPing(Photon.Realtime.Player player)
        {
            if (player == null) return (0, null);
            if (player.IsLocal)
            {
                int localPing = PhotonNetwork.GetPing();
                return (0, localPing > 0 ? localPing : null);
            }
            if (player.IsInactive || !GameDirector.instance) return (null, null);

            var target = FindAvatar(SemiFunc.PlayerGetAll(), player.ActorNumber);
            var localPlayer = SemiFunc.PlayerAvatarLocal();
            float? distance = null;
            if (HasDistancePosition(target) && HasDistancePosition(localPlayer))
            {
                float meters = Vector3.Distance(localPlayer.transform.position, target.transform.position);
                if (float.IsFinite(meters)) distance = meters;
            }
            return (distance, ReadPing(target));
        }
        private static bool HasDistancePosition(PlayerAvatar avatar) =>
            avatar && Spawned?.GetValue(avatar) is bool spawned && spawned &&
            GetLife(avatar) == PlayerLife.Alive;
        private static int? ReadPing(PlayerAvatar avatar)
            => avatar && PlayerPing?.GetValue(avatar) is int ping && ping > 0 ? ping : null;
        /// <summary>
        /// Ping is read only for networked actors, and health only outside the lobby menu. The
        /// revival flags are set only in a round for a Dead player, and headSeen only when the
        /// player can be revived.
        /// </summary>
        private static PlayerSummary Summarize(
            int actor, PlayerAvatar avatar, string name, bool isHost, bool inRound, string accountId = null)
        {
            var life = GetLife(avatar);
            int? ping = actor > 0 ? ReadPing(avatar) : null;
            var health = RunManager.instance && !SemiFunc.RunIsLobbyMenu()
                ? TryReadHealth(avatar) : null;
            bool revivalAppearing = inRound && life == PlayerLife.Dead && IsDeathHeadAppearing(avatar);
            bool canRevive = inRound && life == PlayerLife.Dead && !revivalAppearing;
            bool headSeen = canRevive && DeathHead?.GetValue(avatar) is PlayerDeathHead head
                && HeadSeen?.GetValue(head) is bool seen && seen;
            return new PlayerSummary(actor, avatar ? avatar.GetInstanceID() : 0, name, isHost, life,
                canRevive, headSeen, revivalAppearing, ping, health, accountId);
        }
        /// <summary>
        /// The head counts as still appearing while its triggeredTimer is above 0.
        /// </summary>
        private static bool IsDeathHeadAppearing(PlayerAvatar avatar)
            => DeathHead?.GetValue(avatar) is PlayerDeathHead head &&
               HeadAppearance?.GetValue(head) is float timer && timer > 0;

        internal static PlayerDeathHead GetDeathHead(PlayerAvatar avatar)
            => DeathHead?.GetValue(avatar) is PlayerDeathHead head && head ? head : null;

        internal static bool IsDisabled(PlayerAvatar avatar)
            => Disabled?.GetValue(avatar) is bool value && value;

        /// <summary>
        /// Returns a value only when healthSet is true and the maximum is positive, so callers
        /// never divide by or compare against 0.
        /// </summary>
        internal static (int Current, int Maximum)? TryReadHealth(PlayerAvatar avatar)
        {
            if (avatar && avatar.playerHealth &&
                HealthSet?.GetValue(avatar.playerHealth) is bool set && set &&
                Health?.GetValue(avatar.playerHealth) is int current &&
                MaxHealth?.GetValue(avatar.playerHealth) is int maximum &&
                maximum > 0)
                return (current, maximum);
            return null;
        }

        /// <summary>
        /// Unreadable flags give Unknown. Not dead and not disabled gives Alive, and not dead but
        /// disabled gives Unknown. Dead, disabled and with a death head gives Dead; any other dead
        /// state gives Dying.
        /// </summary>
        internal static PlayerLife GetLife(PlayerAvatar avatar)
        {
            if (!avatar || DeadSet?.GetValue(avatar) is not bool dead ||
                Disabled?.GetValue(avatar) is not bool disabled)
                return PlayerLife.Unknown;
            if (!dead) return disabled ? PlayerLife.Unknown : PlayerLife.Alive;
            return disabled && DeathHead?.GetValue(avatar) is PlayerDeathHead head && head
                ? PlayerLife.Dead : PlayerLife.Dying;
        }
    }
}
