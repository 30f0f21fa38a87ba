/*
 * Spawns catalog entries (items, valuables or enemies) next to the local player, a living teammate
 * or the truck, and reports the result as a count plus a reason key, where null means full
 * success. Spawn first asks BlockReason for a rule-based refusal, then FindAnchor for a transform
 * to build around. Enemies go to the nearest clear level points from FindEnemyPoints, one group of
 * every prefab in the entry per point. Other kinds use only the first prefab, whose collider box
 * from FindBounds is fitted into floor spots from NearbyCandidates or TruckCandidates by
 * FindItemPositions. In multiplayer every instance is created as a Photon room object from the
 * prefab's resource path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using RoomTools.Features.Players;
using RoomTools.UI;
using UnityEngine;

namespace RoomTools.Game;

internal static class SceneSpawning
{
    /// <summary>
    /// Passed as the sole Photon instantiation-data entry for cosmetic world objects spawned in
    /// multiplayer.
    /// </summary>
    internal const string SpawnMarker = "alnoren.roomtools.spawnedBox";

    /// <summary>
    /// Enemy fields reached by reflection; AccessTools.Field yields null when a field is absent,
    /// and BlockReason then refuses enemy spawns before Spawn would need them.
    /// </summary>
    private static readonly FieldInfo EnemyReady = AccessTools.Field(
        typeof(EnemyParent), "SetupDone");
    private static readonly FieldInfo EnemyFirstPoint = AccessTools.Field(
        typeof(EnemyParent), "firstSpawnPoint");
    /// <summary>
    /// Delegate over SpawnData that supplies instantiation data for each enemy prefab in
    /// multiplayer; it is null when the method lookup fails, which BlockReason also treats as
    /// enemies unavailable.
    /// </summary>
    private static readonly System.Func<PrefabRef, object[]> EnemySpawnData =
        AccessTools.DeclaredMethod(
            typeof(EnemyFloaterHalloweenState), nameof(EnemyFloaterHalloweenState.SpawnData),
            [typeof(PrefabRef)])?.CreateDelegate(typeof(System.Func<PrefabRef, object[]>))
            as System.Func<PrefabRef, object[]>;

    internal enum Destination
    {
        Host,
        Teammate,
        Truck
    }

    /// <summary>
    /// Upper bound for quantity in Spawn: 5 enemy groups or 10 of any other kind. Any quantity
    /// outside 1 to this value fails with spawnFailed.
    /// </summary>
    internal static int Maximum(SpawnCatalog.Kind kind) => kind == SpawnCatalog.Kind.Enemies ? 5 : 10;

    /// <summary>
    /// Returns the key of the first rule that forbids spawning this kind now, or null when spawning
    /// is allowed. Checks run in order, so a non-host outside a level sees a host rule before a
    /// level rule. Admin rights lift the host and edit checks but not the others.
    /// </summary>
    internal static string BlockReason(SpawnCatalog.Kind kind)
    {
        var admin = RoomAdmins.CanAdminRequest;
        if (RoomControls.CurrentRoom != null && RoomControls.HostRoom == null && !admin)
            return "spawnHostOnly";
        // && binds tighter than ||, so a readable scene is required even for admins, while the
        // edit permission can be replaced by admin rights.
        if (!SceneItems.CanRead || !RoundControls.CanEdit && !admin)
            return "spawnOutside";
        if (GameManager.Multiplayer() && !admin
            && !(PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient))
            return "spawnHostOnly";
        // Checked before the level-only rule, so outside a level without an enemy director the
        // reason is spawnEnemiesUnavailable.
        if (kind == SpawnCatalog.Kind.Enemies && (!EnemyDirector.instance
            || !RunManager.instance.levelCurrent.HasEnemies || EnemyReady is null
            || EnemyFirstPoint is null || EnemySpawnData is null))
            return "spawnEnemiesUnavailable";
        // Valuables are allowed in levels and the shop, enemies (next check) only in levels; items
        // have no location rule here.
        if (kind == SpawnCatalog.Kind.Valuables && !SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())
            return "spawnLevelOnly";
        if (kind == SpawnCatalog.Kind.Enemies && !SemiFunc.RunIsLevel())
            return "spawnLevelOnly";
        return null;
    }

    /// <summary>
    /// Enemies never go to the truck; other kinds need the truck's safety spawn point to exist.
    /// </summary>
    internal static bool CanUseTruck(SpawnCatalog.Kind kind)
        => kind != SpawnCatalog.Kind.Enemies && TruckSafetySpawnPoint.instance;

    /// <summary>
    /// Returns the truck spawn point, the local avatar or the teammate's resolved avatar, and an
    /// avatar counts only while alive. Null in any other case makes Spawn answer
    /// spawnLocationUnavailable.
    /// </summary>
    internal static Transform FindAnchor(
        SpawnCatalog.Kind kind, Destination destination, PlayerSummary? teammate)
    {
        if (destination == Destination.Truck)
            return CanUseTruck(kind)
                ? TruckSafetySpawnPoint.instance.transform
                : null;
        PlayerAvatar selected = destination == Destination.Host
            ? SemiFunc.PlayerAvatarLocal()
            : teammate is { } avatar ? PlayerRoster.ResolveAvatar(avatar) : null;
        return selected && PlayerRoster.GetLife(selected) == PlayerLife.Alive
            ? selected.transform
            : null;
    }

    /// <summary>
    /// Reason is null only when every requested unit was placed. Partial results keep their count,
    /// with spawnNoSpace when positions ran out and spawnFailed when an exception stopped the run.
    /// </summary>
    internal static (int Spawned, string Reason) Spawn(
        SpawnCatalog.Entry entry, int quantity, Destination destination,
        PlayerSummary? teammate, ManualLogSource logger)
    {
        var reason = BlockReason(entry.Kind);
        if (reason != null) return (0, reason);
        if (quantity < 1 || quantity > Maximum(entry.Kind) || entry.Prefabs.Length == 0)
            return (0, "spawnFailed");
        var anchor = FindAnchor(entry.Kind, destination, teammate);
        if (anchor == null) return (0, "spawnLocationUnavailable");
        int spawned = 0;
        try
        {
            // Each PrefabRef's Prefab is read once and paired with it, so the checks and the spawn
            // loops use the same asset.
            var prefabs = entry.Prefabs.Select(
                reference => (Reference: reference, Asset: reference.Prefab)).ToArray();
            bool enemies = entry.Kind == SpawnCatalog.Kind.Enemies;
            bool multiplayer = GameManager.Multiplayer();
            // Refuses the whole entry if any asset is missing or, in multiplayer, lacks the
            // PhotonView that network instantiation needs; an enemy entry also needs at least one
            // prefab with an EnemyParent.
            if (prefabs.Any(prefab => !prefab.Asset || multiplayer
                    && !prefab.Asset.TryGetComponent<PhotonView>(out _))
                || enemies && !prefabs.Any(
                    prefab => prefab.Asset.TryGetComponent<EnemyParent>(out _)))
                return (0, "spawnPrefabUnavailable");
            // Pushes pending transform changes into the physics scene so the overlap and cast
            // queries below see current positions.
            Physics.SyncTransforms();
            if (enemies)
            {
                // Each point receives one group made of every prefab in the entry, and spawned
                // counts groups; fewer clear points than quantity ends with spawnNoSpace.
                foreach (var point in FindEnemyPoints(anchor).Take(quantity))
                {
                    var instances = new List<GameObject>();
                    try
                    {
                        foreach (var (reference, asset) in prefabs)
                        {
                            var instance = Instantiate(
                                reference, asset, point.transform.position, Quaternion.identity,
                                multiplayer, multiplayer ? EnemySpawnData(reference) : null);
                            if (!instance)
                                throw new System.InvalidOperationException(
                                    $"Could not instantiate {reference.ResourcePath}.");
                            instances.Add(instance);
                            if (instance.TryGetComponent<EnemyParent>(out var parent))
                            {
                                // Through the reflected fields the enemy gets this point as its
                                // first spawn point and is flagged as set up, then is teleported
                                // onto it.
                                EnemyFirstPoint.SetValue(parent, point);
                                EnemyReady.SetValue(parent, true);
                                if (instance.GetComponentInChildren<Enemy>() is { } enemy
                                    && enemy)
                                    enemy.EnemyTeleported(point.transform.position);
                            }
                        }
                    }
                    catch
                    {
                        // Removes the partly built group so no incomplete set is left, then
                        // rethrows to the outer handler; groups finished earlier stay in the
                        // scene.
                        foreach (var instance in instances)
                            if (multiplayer)
                                PhotonNetwork.Destroy(instance);
                            else
                                Object.Destroy(instance);
                        throw;
                    }
                    spawned++;
                }
            }
            else
            {
                // Non-enemy entries spawn only their first prefab, turned to the anchor's yaw on
                // top of the prefab's own rotation.
                var (prefab, asset) = prefabs[0];
                var rotation = Quaternion.Euler(new Vector3(0, anchor.eulerAngles.y, 0))
                    * asset.transform.rotation;
                // Bounds are taken unrotated in the asset's scaled space because FindItemPositions
                // applies the rotation itself. No usable solid collider gives null, and the spawn
                // is refused.
                Bounds? bounds = FindBounds(asset, Quaternion.identity);
                if (bounds is not { } localBounds) return (0, "spawnPrefabUnavailable");
                var positions = FindItemPositions(
                    anchor, destination, localBounds, rotation, quantity);
                // For items with an ItemVolume, each spawn point is shifted by that volume's
                // position relative to the asset root, scaled and turned like the instance;
                // otherwise there is no shift.
                var volume = entry.Item
                    ? asset.GetComponentInChildren<ItemVolume>() : null;
                var model = volume
                    ? rotation * Vector3.Scale(
                        asset.transform.InverseTransformPoint(volume.transform.position),
                        asset.transform.localScale)
                    : Vector3.zero;
                foreach (var position in positions)
                {
                    // In multiplayer, cosmetic world objects carry SpawnMarker as their
                    // instantiation data; everything else gets none.
                    object[] data = multiplayer
                            && asset.TryGetComponent<CosmeticWorldObject>(out _)
                        ? [SpawnMarker] : null;
                    var instance = Instantiate(
                        prefab, asset, position + model, rotation, multiplayer, data);
                    if (!instance)
                        throw new System.InvalidOperationException(
                            $"Could not instantiate {prefab.ResourcePath}.");
                    spawned++;
                    if (instance.TryGetComponent<ValuableObject>(out var valuable))
                        valuable.DollarValueSetLogic();
                }
            }
        }
        catch (System.Exception exception)
        {
            // Whatever was spawned before the exception stays, and its count is returned with
            // spawnFailed.
            logger.LogWarning($"Spawn failed for {entry.Name}: {exception}");
            return (spawned, "spawnFailed");
        }
        return (spawned, spawned == quantity ? null : "spawnNoSpace");
    }

    /// <summary>
    /// Multiplayer creates a room object by resource path in group 0 with the given data; offline
    /// play clones the asset and ignores data.
    /// </summary>
    private static GameObject Instantiate(
        PrefabRef reference, GameObject asset, Vector3 position, Quaternion rotation,
        bool multiplayer, object[] data)
        => multiplayer
            ? PhotonNetwork.InstantiateRoomObject(
                reference.ResourcePath, position, rotation, 0, data)
            : Object.Instantiate(asset, position, rotation);

    /// <summary>
    /// Lazily yields level points outside the truck, nearest first, that leave room for a standing
    /// capsule. The cost is squared distance plus three times the squared height difference, so
    /// height weighs double: a point 2 m away on the same floor (cost 4) ties with one 1 m straight
    /// up (1 + 3).
    /// </summary>
    private static IEnumerable<LevelPoint> FindEnemyPoints(Transform anchor)
    {
        Vector3 origin = anchor.position;
        // Every layer except layer 2, Unity's built-in Ignore Raycast layer.
        const int solidLayers = ~(1 << 2);
        // The capsule test runs only as the caller asks for points, so Take stops it once enough
        // are found.
        return SemiFunc.LevelPointsGetAll()
            .Where(point => point && !point.Truck && point.Room && !point.Room.Truck)
            .OrderBy(point =>
            {
                var delta = point.transform.position - origin;
                return delta.sqrMagnitude + delta.y * delta.y * 3f;
            })
            .Where(point => !Physics.CheckCapsule(
                point.transform.position + Vector3.up * 0.45f,
                point.transform.position + Vector3.up * 1.1f, 0.35f,
                solidLayers, QueryTriggerInteraction.Ignore));
    }

    /// <summary>
    /// Returns up to quantity pivot positions where the rotated box fits, nearest candidates first,
    /// and may return fewer. centers keeps the accepted box centers for mutual overlap checks, and
    /// positions keeps the matching pivots.
    /// </summary>
    private static List<Vector3> FindItemPositions(
        Transform anchor, Destination destination, Bounds bounds,
        Quaternion rotation, int quantity)
    {
        var positions = new List<Vector3>(quantity);
        var centers = new List<Vector3>(quantity);
        Vector3 origin = anchor.position;
        Quaternion facing =
            Quaternion.Euler(new Vector3(0, anchor.eulerAngles.y, 0));
        int terrain = LayerMask.GetMask("Default");
        // Boxes can lean against walls, so check the oriented volume a little inside
        // its natural bottom instead of trusting only the center's height.
        var extents = Vector3.Max(bounds.extents, Vector3.one * 0.02f);
        var inverseRotation = Quaternion.Inverse(rotation);
        var centerOffset = rotation * bounds.center;
        // Half-height of the rotated box along world up, the sum of each local axis's vertical
        // share times its extent. For example, extents (0.3, 0.2, 0.5) unrotated give 0.2; turned
        // 90 degrees about z, the x extent stands up and it becomes 0.3.
        float bottomOffset = Mathf.Abs((rotation * Vector3.right).y) * extents.x
            + Mathf.Abs((rotation * Vector3.up).y) * extents.y
            + Mathf.Abs((rotation * Vector3.forward).y) * extents.z;
        // Tests one box resting bottomOffset plus 8 cm and any lift above the floor. It is
        // rejected when a truck volume is given and the center lies more than 10 cm outside it,
        // when it overlaps an accepted box, when solid colliders intersect it, or when any
        // overlapping collider, trigger or not, is a pit trigger.
        void Try(Vector3 floor, Collider truckVolume, float lift)
        {
            var center = floor + Vector3.up * (bottomOffset + 0.08f + lift);
            if (truckVolume && (truckVolume.ClosestPoint(center) - center).sqrMagnitude > 0.01f
                || centers.Any(other => SpawnBoxesOverlap(
                    inverseRotation * (other - center), extents * 2f))
                // Walls and every collider inside a triggered pit are rejected.
                || Physics.CheckBox(center, extents, rotation, ~(1 << 2), QueryTriggerInteraction.Ignore)
                || Physics.OverlapBox(center, extents, rotation, ~0, QueryTriggerInteraction.Collide)
                    .Any(SceneItems.IsPitTrigger))
                return;
            centers.Add(center);
            // Stores the pivot, so the bounds center of the spawned object lands on the accepted
            // center.
            positions.Add(center - centerOffset);
        }

        IEnumerable<(Vector3 Candidate, Collider TruckVolume)> candidates;
        // First ring radius is the smaller horizontal half-size plus 0.65 m, held to 0.85–2 m;
        // extents of 0.3 give 0.95.
        float firstRadius = Mathf.Clamp(
            Mathf.Min(extents.x, extents.z) + 0.65f, 0.85f, 2f);
        if (destination == Destination.Truck)
            candidates = TruckCandidates(origin).Select(
                candidate => (candidate.Item1, candidate.Item2));
        else
            candidates = NearbyCandidates(origin, facing, firstRadius, 6)
                .Select(candidate => (candidate, (Collider)null));
        // Every floor that was hit is remembered, clear or not, for the lifted second pass.
        var fallback = new List<(Vector3 Floor, Collider TruckVolume)>();
        foreach (var candidate in candidates)
        {
            // The ray starts 1 m above the candidate and reaches 1.5 m below it, on the Default
            // layer only.
            var floor = candidate.Candidate;
            // Levels can stack reachable floors. Keep scanning until a candidate is both
            // reachable and clear instead of giving up after the first occupied level.
            if (Physics.Raycast(floor + Vector3.up, Vector3.down, out var hit,
                    2.5f, terrain, QueryTriggerInteraction.Ignore))
            {
                Try(hit.point, candidate.TruckVolume, 0);
                if (positions.Count == quantity) return positions;
                fallback.Add((hit.point, candidate.TruckVolume));
            }
        }
        // Try a few measured lifts over the floors already found.
        foreach (float lift in new[] { 0.35f, 0.7f, 1.15f })
            foreach (var candidate in fallback)
            {
                Try(candidate.Floor, candidate.TruckVolume, lift);
                if (positions.Count == quantity) return positions;
            }
        return positions;
    }

    /// <summary>
    /// Yields rings of points around origin, starting at firstRadius and growing by 0.45 m while
    /// the radius stays within maxRadius. Each ring has about one point per 0.45 m of
    /// circumference, held to 12–72: r = 0.95 gives ceil(13.26) = 14 points, about 25.7 degrees
    /// apart.
    /// </summary>
    internal static IEnumerable<Vector3> NearbyCandidates(
        Vector3 origin, Quaternion facing, float firstRadius, float maxRadius)
    {
        const float tile = 0.45f;
        float radius = firstRadius;
        while (radius <= maxRadius)
        {
            int samples = Mathf.Clamp(Mathf.CeilToInt(2 * Mathf.PI * radius / tile), 12, 72);
            for (int index = 0; index < samples; index++)
            {
                // Indexes 0, 1, 2, 3, 4 map to steps 0, -1, +1, -2, +2, fanning out to both sides
                // of the facing direction so points ahead come first.
                int alternating = (index + 1) / 2 * (index % 2 == 0 ? 1 : -1);
                var direction = facing
                    * Quaternion.Euler(0, alternating * (360f / samples), 0)
                    * Vector3.forward;
                yield return origin + direction * radius;
            }
            radius += tile;
        }
    }

    /// <summary>
    /// Looks for a floor under the candidate, first from 0.45 m above down to 1.25 m below, else
    /// from 1.25 m above down to 0.45 m above. The slope test applies to whichever ray hit first;
    /// minimumSlope is the least allowed upward normal component, so 0.7 allows about 45 degrees.
    /// </summary>
    internal static bool TryLandingFloor(
        Vector3 candidate, int terrain, float minimumSlope, out RaycastHit floor)
    {
        return (Physics.Raycast(candidate + Vector3.up * 0.45f, Vector3.down, out floor,
                1.7f, terrain, QueryTriggerInteraction.Ignore)
                || Physics.Raycast(candidate + Vector3.up * 1.25f, Vector3.down, out floor,
                    0.8f, terrain, QueryTriggerInteraction.Ignore))
            && floor.normal.y >= minimumSlope;
    }

    /// <summary>
    /// Collects sample points over the truck's room-volume colliders, each paired with its
    /// collider, ordered nearest to origin first.
    /// </summary>
    internal static IEnumerable<(Vector3, Collider)> TruckCandidates(Vector3 origin)
    {
        var result = new List<(Vector3 Candidate, Collider TruckVolume)>();
        int layer = LayerMask.NameToLayer("RoomVolume");
        foreach (var room in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            if (!room.isActiveAndEnabled || !room.Truck) continue;
            foreach (var surface in room.GetComponentsInChildren<Collider>())
            {
                // Keeps only colliders owned directly by this room rather than a nested
                // RoomVolume, and of the types Collider.ClosestPoint supports, which Try calls on
                // them.
                bool authoredFloor = surface.enabled
                    && surface.gameObject.layer == layer
                    && surface.GetComponentInParent<RoomVolume>() == room
                    && (surface is BoxCollider or SphereCollider or CapsuleCollider
                        || surface is MeshCollider { convex: true });
                if (!authoredFloor) continue;
                var bounds = surface.bounds;
                // Candidate height follows origin, clamped into the collider's vertical range.
                float y = Mathf.Clamp(origin.y, bounds.min.y, bounds.max.y);
                result.Add((new Vector3(bounds.center.x, y, bounds.center.z), surface));
                // Besides the center, a grid of cells at most 0.4 m wide, up to 32 per axis; a 2 m
                // span gives 5 cells with points at 0.2, 0.6 … 1.8 m from the edge.
                int xLines = Mathf.Clamp(Mathf.CeilToInt(bounds.size.x / 0.4f), 1, 32);
                int zLines = Mathf.Clamp(Mathf.CeilToInt(bounds.size.z / 0.4f), 1, 32);
                for (int zIndex = 0; zIndex < zLines; zIndex++)
                for (int xIndex = 0; xIndex < xLines; xIndex++)
                {
                    float x = bounds.min.x + (xIndex + 0.5f) * bounds.size.x / xLines;
                    float z = bounds.min.z + (zIndex + 0.5f) * bounds.size.z / zLines;
                    result.Add((new Vector3(x, y, z), surface));
                }
            }
        }
        return result.OrderBy(candidate => (candidate.Candidate - origin).sqrMagnitude);
    }

    /// <summary>
    /// Both boxes share one rotation, so the offset is in their common frame and size is the full
    /// size. They count as overlapping when closer than a full size plus 4 cm on every axis.
    /// </summary>
    private static bool SpawnBoxesOverlap(Vector3 offset, Vector3 size)
        => Mathf.Abs(offset.x) < size.x + 0.04f
            && Mathf.Abs(offset.y) < size.y + 0.04f
            && Mathf.Abs(offset.z) < size.z + 0.04f;

    /// <summary>
    /// Combines the local bounds of enabled non-trigger box, sphere, capsule and meshed mesh
    /// colliders into the asset root's space, scaled by its localScale or the override and turned
    /// by rotation. Returns null if none qualify.
    /// </summary>
    internal static Bounds? FindBounds(
        GameObject asset, Quaternion rotation, Vector3? localScale = null)
    {
        Bounds? result = null;
        var transform = asset.transform;
        var scale = localScale ?? transform.localScale;
        foreach (var collider in asset.GetComponentsInChildren<Collider>())
        {
            if (!collider.enabled || collider.isTrigger) continue;
            // A capsule spans 2r on every axis plus its straight part along its axis; r 0.5,
            // height 2, upright gives (1, 2, 1).
            Bounds? local = collider switch
            {
                BoxCollider box => new Bounds(box.center, box.size),
                SphereCollider sphere => new Bounds(
                    sphere.center, Vector3.one * (sphere.radius * 2f)),
                CapsuleCollider capsule => new Bounds(capsule.center, Vector3.one
                        * (capsule.radius * 2f)
                    + (capsule.direction == 0 ? Vector3.right
                        : capsule.direction == 1 ? Vector3.up : Vector3.forward)
                    * Mathf.Max(0, capsule.height - capsule.radius * 2f)),
                MeshCollider { sharedMesh: { } mesh } => mesh.bounds,
                _ => null
            };
            if (local is not { } value) continue;
            for (int x = 0; x < 2; x++)
            for (int y = 0; y < 2; y++)
            for (int z = 0; z < 2; z++)
            {
                // Each of the 8 corners goes through the collider's own transform into root space,
                // so child and offset colliders are placed where they sit in the prefab.
                var world = new Vector3(
                    x == 0 ? value.min.x : value.max.x,
                    y == 0 ? value.min.y : value.max.y,
                    z == 0 ? value.min.z : value.max.z);
                var item = transform.InverseTransformPoint(
                    collider.transform.TransformPoint(world));
                var position = rotation * Vector3.Scale(item, scale);
                // The first corner starts a zero-size box at itself, so the origin is not swept
                // into the result.
                var bounds = result ?? new Bounds(position, Vector3.zero);
                bounds.Encapsulate(position);
                result = bounds;
            }
        }
        return result;
    }
}
