/*
 * Carries out a host-side spawn request. It checks permission and scene state, picks an anchor
 * (the local player, a living teammate, or the truck safety point), then creates instances at that
 * anchor. Enemy entries are spawned as whole groups at clear level points near the anchor. If any
 * member of a group fails, the members already made for that point are destroyed and the error
 * goes to the outer handler, which logs it and reports how many groups or items were finished.
 * Item positions are all measured before anything is created, using box tests against the scene
 * and against positions already chosen. In multiplayer, instances are Photon room objects created
 * by resource path; otherwise they are local clones of the prefab asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using RoomTools;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.Localization;
using UnityEngine.UI;
using LobbyPlayer = Photon.Realtime.Player;

namespace RoomTools.Game
{
    internal static class SceneSpawning
    {
        // Setup data that marks the boxes this mod spawned itself.
        internal const string SpawnMarker = "alnoren.roomtools.spawnedBox";

        /// <summary>
        /// Selects where FindAnchor takes the spawn origin from; Teammate also needs a
        /// PlayerSummary.
        /// </summary>
        internal enum Destination
        {
            Host,
            Teammate,
            Truck
        }

        /// <summary>
        /// Spawn rejects any quantity outside 1 to this value with "spawnFailed", so enemies allow
        /// 1–5 and other kinds 1–10.
        /// </summary>
        internal static int Maximum(SpawnCatalog.Kind kind)
        {
            // Keep one spawn inside Photon's safe network-message allowance.
            return kind == SpawnCatalog.Kind.Enemies ? 5 : 10;
        }

        /// <summary>
        /// Returns a localisation key for the first rule that refuses the spawn, or null when it is
        /// allowed, so the order of the checks decides which key is shown. Admin status skips the
        /// host and round-edit checks but not the scene checks for enemies or valuables.
        /// </summary>
        internal static string BlockReason(SpawnCatalog.Kind kind)
        {
            bool admin = RoomAdmins.CanAdminRequest;
            if (RoomControls.CurrentRoom != null && RoomControls.HostRoom == null && !admin)
                return "spawnHostOnly";
            // && binds tighter than ||, so an unreadable item scene blocks admins too; only the
            // round-edit check is waived for them.
            if (!SceneItems.CanRead || !RoundControls.CanEdit && !admin)
                return "spawnOutside";

            if (GameManager.Multiplayer() && !admin &&
                (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient))
                return "spawnHostOnly";
            // The reflected members are checked here, so Spawn can use them without null checks; a
            // missing EnemySpawnData blocks enemies even in single player.
            if (kind == SpawnCatalog.Kind.Enemies && (!EnemyDirector.instance ||
                    !RunManager.instance.levelCurrent.HasEnemies ||
                    EnemyReady == null || EnemyFirstPoint == null || EnemySpawnData == null))
                return "spawnEnemiesUnavailable";
            // Valuables are allowed in a level or the shop, while enemies are allowed only in a
            // level.
            if (kind == SpawnCatalog.Kind.Valuables && !SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())
                return "spawnLevelOnly";
            if (kind == SpawnCatalog.Kind.Enemies && !SemiFunc.RunIsLevel())
                return "spawnLevelOnly";
            return null;
        }

        internal static bool CanUseTruck(SpawnCatalog.Kind kind)
        {
            // Enemies can never use the truck. Unity's object-to-bool conversion treats a
            // destroyed safety point as absent.
            return kind != SpawnCatalog.Kind.Enemies && TruckSafetySpawnPoint.instance;
        }

        /// <summary>
        /// Returns null when there is no usable anchor: the truck is not allowed, the teammate is
        /// missing or cannot be resolved, or the avatar is not alive. The teammate argument is
        /// ignored for Host.
        /// </summary>
        internal static Transform FindAnchor(SpawnCatalog.Kind kind, Destination destination, PlayerSummary? teammate)
        {
            if (destination == Destination.Truck)
                return CanUseTruck(kind) ? TruckSafetySpawnPoint.instance.transform : null;
            PlayerAvatar avatar = destination == Destination.Host
                ? SemiFunc.PlayerAvatarLocal()
                : teammate == null ? null : PlayerRoster.ResolveAvatar(teammate.Value);
            return avatar && PlayerRoster.GetLife(avatar) == PlayerLife.Alive ? avatar.transform : null;
        }

        /// <summary>
        /// Returns the count created and a failure key, or null on full success. The count can be
        /// nonzero alongside a failure, e.g. quantity 4 with only 3 free spots gives (3,
        /// "spawnNoSpace"). For enemies the count is the number of level points fully populated,
        /// not the number of enemies.
        /// </summary>
        internal static (int Count, string Failure) Spawn(SpawnCatalog.Entry entry, int quantity, Destination destination, PlayerSummary? teammate, ManualLogSource logger)
        {
            string blocked = BlockReason(entry.Kind);
            if (blocked != null) return (0, blocked);
            if (quantity < 1 || quantity > Maximum(entry.Kind) || entry.Prefabs.Length == 0)
                return (0, "spawnFailed");

            Transform anchor = FindAnchor(entry.Kind, destination, teammate);
            if (!anchor) return (0, "spawnLocationUnavailable");
            // Declared outside the try block so the catch can still report partial progress.
            int actual = 0;
            try
            {
                (PrefabRef Reference, GameObject Prefab)[] prefabs = entry.Prefabs
                    .Select(reference => (Reference: reference, Prefab: ((PrefabRef<GameObject>)reference).Prefab)).ToArray();
                bool enemy = entry.Kind == SpawnCatalog.Kind.Enemies;
                bool multiplayer = GameManager.Multiplayer();
                // Resolve and validate every prefab once, before any instance
                // is created. Inside the spawn loops below, a missing asset or
                // missing network view used to surface one iteration later and
                // leave an enemy band or item batch partially spawned.
                if (prefabs.Any(prefab => !prefab.Prefab || (multiplayer &&
                        !prefab.Prefab.TryGetComponent<PhotonView>(out _))) ||
                    (enemy && !prefabs.Any(prefab => prefab.Prefab.TryGetComponent<EnemyParent>(out _))))
                    return (0, "spawnPrefabUnavailable");

                // Pushes pending transform changes into the physics scene so the capsule and box
                // checks below see current object positions.
                Physics.SyncTransforms();
                if (enemy)
                {
                    // Each clear point receives one full group of the entry's prefabs. When fewer
                    // clear points exist than requested, fewer groups are made and the result
                    // reports "spawnNoSpace".
                    foreach (LevelPoint point in FindEnemyPoints(anchor).Take(quantity))
                    {
                        // Holds only this point's instances, so groups finished at earlier points
                        // stay in place if a later point fails.
                        var created = new List<GameObject>();
                        try
                        {
                            foreach ((PrefabRef prefabReference, GameObject prefab) in prefabs)
                            {
                                // In multiplayer, the per-prefab instantiation data comes from the
                                // reflected EnemySpawnData delegate.
                                GameObject instance = Instantiate(
                                    prefabReference, prefab, point.transform.position, Quaternion.identity, multiplayer,
                                    multiplayer ? EnemySpawnData(prefabReference) : null);
                                if (!instance) throw new InvalidOperationException("Could not instantiate " + ((PrefabRef<GameObject>)prefabReference).ResourcePath + ".");
                                created.Add(instance);
                                // The first spawn point is written before SetupDone is set to
                                // true, then the enemy core is teleported onto the point.
                                if (instance.TryGetComponent(out EnemyParent parent))
                                {
                                    EnemyFirstPoint.SetValue(parent, point);
                                    EnemyReady.SetValue(parent, true);
                                    Enemy enemyCore = instance.GetComponentInChildren<Enemy>();
                                    if (enemyCore) enemyCore.EnemyTeleported(point.transform.position);
                                }
                            }
                        }
                        catch
                        {
                            // Removes the group's instances through the same path that created
                            // them, then rethrows so the outer catch logs the error and returns
                            // the groups finished so far.
                            foreach (GameObject instance in created)
                                if (multiplayer) PhotonNetwork.Destroy(instance);
                                else UnityEngine.Object.Destroy(instance);
                            throw;
                        }
                        // Counted only after every prefab for this point exists.
                        actual++;
                    }
                }
                else
                {
                    (PrefabRef instanceReference, GameObject prefab) = prefabs[0];
                    // Turns the prefab to the anchor's heading while keeping its own tilt, so
                    // items face the same way as the anchor.
                    Quaternion rotation = Quaternion.Euler(0f, anchor.eulerAngles.y, 0f) * prefab.transform.rotation;
                    // A plain box must not sit half-below the floor. Force
                    // spawners and pressure areas have no grabbable item volume,
                    // so they are placed by their physical center instead.
                    Bounds? measured = ScenePlacement.FindBounds(prefab, Quaternion.identity);
                    // Bounds are measured unrotated; FindItemPositions applies the spawn rotation
                    // itself.
                    if (!measured.HasValue) return (0, "spawnPrefabUnavailable");
                    List<Vector3> positions = FindItemPositions(anchor, destination, measured.Value, rotation, quantity);
                    // Only entries marked as Item look for an ItemVolume. Its local position,
                    // scaled and rotated, gives the offset added to each pivot. E.g. a volume at
                    // local (0, 0.5, 0) with scale 1 and a yaw-only rotation adds (0, 0.5, 0).
                    ItemVolume volume = entry.Item ? prefab.GetComponentInChildren<ItemVolume>() : null;
                    Vector3 volumeOffset = volume
                        ? rotation * Vector3.Scale(prefab.transform.InverseTransformPoint(volume.transform.position), prefab.transform.localScale)
                        : Vector3.zero;
                    foreach (Vector3 center in positions)
                    {
                        // The cosmetic world box is still a networked object.
                        // Naming its setup data lets the host storm filter see
                        // the same marker as level-created boxes and leave this
                        // live, networked object where it was spawned. Some room
                        // prefabs reject instance setup data, so gameplay/item
                        // spawns stay on the normal instantiate path.
                        object[] instanceData = multiplayer &&
                            prefab.TryGetComponent<CosmeticWorldObject>(out _)
                                ? new object[] { SpawnMarker }
                                : null;
                        GameObject instance = Instantiate(
                            instanceReference, prefab, center + volumeOffset, rotation, multiplayer, instanceData);
                        if (!instance)
                            throw new InvalidOperationException("Could not instantiate " + ((PrefabRef<GameObject>)instanceReference).ResourcePath + ".");
                        // Each created item counts at once, so an exception on a later item still
                        // reports the items already made.
                        actual++;
                        if (instance.TryGetComponent(out ValuableObject spawnedValue))
                            spawnedValue.DollarValueSetLogic();
                    }
                }
                // Fewer positions than requested surface here as "spawnNoSpace" together with the
                // partial count.
                return (actual, actual == quantity ? null : "spawnNoSpace");
            }
            catch (Exception error)
            {
                logger.LogWarning("Spawn failed for " + entry.Name + ": " + error);
                return (actual, "spawnFailed");
            }
        }

        /// <summary>
        /// Multiplayer creates a room object by resource path in group 0 with the given data and
        /// ignores the asset; single player clones the asset and ignores the data.
        /// </summary>
        private static GameObject Instantiate(
            PrefabRef reference, GameObject asset, Vector3 position, Quaternion rotation,
            bool multiplayer, object[] data)
        {
            return multiplayer
                ? PhotonNetwork.InstantiateRoomObject(((PrefabRef<GameObject>)reference).ResourcePath, position, rotation, 0, data)
                : UnityEngine.Object.Instantiate(asset, position, rotation);
        }

        /// <summary>
        /// Resolved once when the class initialises; a null result makes BlockReason report enemies
        /// as unavailable.
        /// </summary>
        private static readonly System.Reflection.FieldInfo EnemyReady =
            HarmonyLib.AccessTools.Field(typeof(EnemyParent), "SetupDone");
        private static readonly System.Reflection.FieldInfo EnemyFirstPoint =
            HarmonyLib.AccessTools.Field(typeof(EnemyParent), "firstSpawnPoint");
        /// <summary>
        /// The ?. and 'as' turn a missing method or a signature mismatch into a null delegate
        /// instead of an exception here.
        /// </summary>
        private static readonly Func<PrefabRef, object[]> EnemySpawnData =
            HarmonyLib.AccessTools.DeclaredMethod(typeof(EnemyFloaterHalloweenState),
                "SpawnData", new[] { typeof(PrefabRef) })?.CreateDelegate(typeof(Func<PrefabRef, object[]>)) as Func<PrefabRef, object[]>;

        /// <summary>
        /// Ranks points by squared distance plus three times the squared height difference, so
        /// height counts four times: a point 3 m away level scores 9, and one 3 m straight up
        /// scores 36. Truck points and truck rooms are excluded. The last filter drops any point
        /// whose capsule (radius 0.35, 0.45–1.1 m above it) hits a solid non-trigger collider, and
        /// it runs lazily as the caller iterates.
        /// </summary>
        private static IEnumerable<LevelPoint> FindEnemyPoints(Transform anchor)
        {
            Vector3 origin = anchor.position;
            int solidLayers = Physics.DefaultRaycastLayers;
            return SemiFunc.LevelPointsGetAll()
                .Where(point => point && !point.Truck && point.Room && !point.Room.Truck)
                .OrderBy(point => { Vector3 offset = point.transform.position - origin; return offset.sqrMagnitude + offset.y * offset.y * 3f; })
                .Where(point => { Vector3 p = point.transform.position; return !Physics.CheckCapsule(p + Vector3.up * 0.45f, p + Vector3.up * 1.1f, 0.35f, solidLayers, QueryTriggerInteraction.Ignore); });
        }

        /// <summary>
        /// Returns up to quantity pivot positions. Every floor sample is first tried at floor
        /// height, and only then at stacked lifts.
        /// </summary>
        private static List<Vector3> FindItemPositions(
            Transform anchor, Destination destination, Bounds bounds, Quaternion rotation, int quantity)
        {
            var positions = new List<Vector3>(quantity);
            var centers = new List<Vector3>(quantity);
            Vector3 origin = anchor.position;
            Quaternion yaw = Quaternion.Euler(0f, anchor.eulerAngles.y, 0f);
            // Use a physical overlap instead of Raycast on one point: solid
            // cups, crates and touching boxes are catchable but still make a
            // bad resting place. Measure every sample before creating anything.
            int solidLayers = Physics.DefaultRaycastLayers;
            // Keeps at least 0.02 m per axis so a flat prefab still gets a real box to test.
            var extents = Vector3.Max(bounds.extents, Vector3.one * 0.02f);
            var rotationInverse = Quaternion.Inverse(rotation);
            var localCenter = rotation * bounds.center;
            // Vertical half-height of the rotated box: each axis' vertical share times its extent.
            // For a yaw-only rotation this is just extents.y.
            float lowestOffset = Mathf.Abs((rotation * Vector3.right).y) * extents.x +
                Mathf.Abs((rotation * Vector3.up).y) * extents.y +
                Mathf.Abs((rotation * Vector3.forward).y) * extents.z;
            // E.g. extents x 0.3 and z 0.4 give 0.3 + 0.65 = 0.95, which lies within the 0.85–2
            // range.
            float radius = Mathf.Clamp(Mathf.Min(extents.x, extents.z) + 0.65f, 0.85f, 2f);
            void AddCandidate(Vector3 floor, Collider truckVolume, float lift)
            {
                // The first sample is a reusable footprint. Subsequent boxes
                // deliberately keep their exact, measured pose and only vary
                // within that footprint so a batch stays packed tightly.
                Vector3 candidate = floor + Vector3.up * (lowestOffset + 0.08f + lift);
                // Squared distance 0.01 means the candidate may sit at most 0.1 m outside the
                // truck volume.
                if (truckVolume && (truckVolume.ClosestPoint(candidate) - candidate).sqrMagnitude > 0.01f) return;
                // The offset is turned into the box's own frame so the per-axis test in
                // SpawnBoxesOverlap matches the rotated boxes.
                if (centers.Any(other => SpawnBoxesOverlap(rotationInverse * (other - candidate), extents * 2f))) return;
                if (Physics.CheckBox(candidate, extents, rotation, solidLayers, QueryTriggerInteraction.Ignore)) return;
                // Triggers on every layer are checked here, so a spot inside a pit trigger is
                // refused even when it is free of solid colliders.
                if (Physics.OverlapBox(candidate, extents, rotation, ~0, QueryTriggerInteraction.Collide).Any(SceneItems.IsPitTrigger)) return;
                // ItemVolume.transform is on the rendered mesh's center. The
                // created object's parent must be positioned where that center
                // belongs, otherwise a box spawns visibly half outside its floor.
                centers.Add(candidate);
                // Converts the accepted box center into the object's pivot position.
                positions.Add(candidate - localCenter);
            }

            var fallback = new List<(Vector3 Point, Collider TruckVolume)>();
            IEnumerable<(Vector3 Point, Collider TruckVolume)> candidates =
                destination == Destination.Truck
                    ? ScenePlacement.TruckCandidates(origin)
                    : ScenePlacement.NearbyCandidates(origin, yaw, radius, 6f)
                        .Select(candidate => (Point: candidate, TruckVolume: (Collider)null));
            // Nearby candidates have no truck volume, so the containment check in AddCandidate is
            // skipped for them.
            foreach ((Vector3 point, Collider truckVolume) in candidates)
            {
                // Casting 2.5 m down from 1 m above finds a Default-layer floor from 1 m above the
                // sample to 1.5 m below it.
                Vector3 test = point + Vector3.up;
                if (Physics.Raycast(test, Vector3.down, out RaycastHit hit, 2.5f,
                    LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    AddCandidate(hit.point, truckVolume, 0f);
                    if (positions.Count == quantity) return positions;
                    // Every floor hit is kept for the stacking pass, whether or not it was
                    // accepted above.
                    fallback.Add((hit.point, truckVolume));
                }
            }
            // If adjacent cells do not fit a large box, a small vertical stack
            // preserves the requested quantity without overlapping a collider.
            // Reuse the same floor measurements, because the previously created
            // box has not necessarily moved yet for a second attempt this frame.
            foreach (float lift in new[] { 0.35f, 0.7f, 1.15f })
                foreach ((Vector3 floor, Collider truckVolume) in fallback)
                {
                    // Each lift is tried on every floor before the next, higher lift, so lower
                    // stacks fill first.
                    AddCandidate(floor, truckVolume, lift);
                    if (positions.Count == quantity) return positions;
                }
            return positions;
        }

        /// <summary>
        /// Both boxes share one size, so their centers clash when they are closer than a full size
        /// plus 0.04 on every axis. E.g. with size.y 0.5, a box stacked 0.55 higher passes, since
        /// 0.55 is not below 0.54.
        /// </summary>
        private static bool SpawnBoxesOverlap(Vector3 offset, Vector3 size)
        {
            // An intentionally tiny gap keeps stacked boxes legal while
            // catching boxes placed within the same frame.
            return Mathf.Abs(offset.x) < size.x + 0.04f &&
                Mathf.Abs(offset.y) < size.y + 0.04f &&
                Mathf.Abs(offset.z) < size.z + 0.04f;
        }
    }
}
