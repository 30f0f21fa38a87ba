/*
 * Produces and tests positions for placing objects in the scene. NearbyCandidates lazily yields
 * points on growing rings around a point, and TruckCandidates lists points inside truck room
 * volumes, ordered by distance. TryLandingFloor checks any such point for walkable floor just
 * below it. FindBounds measures an object's solid colliders in its own layout space, so a caller
 * can size or lift it before placing. No state is kept between calls.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoomTools.Game
{
    internal static class ScenePlacement
    {
        /// <summary>Expanding horizontal rings around the origin, directly ahead first.</summary>
        internal static IEnumerable<Vector3> NearbyCandidates(Vector3 origin, Quaternion facing, float firstRadius, float maxRadius)
        {
            // Rings grow by 0.45 up to maxRadius inclusive; nothing is yielded when firstRadius
            // exceeds maxRadius, and a caller may stop enumerating early.
            for (float radius = firstRadius; radius <= maxRadius; radius += .45f)
            {
                // Points on a ring are about 0.45 apart, within 12 to 72 points; radius 1 gives
                // ceil(13.96) = 14 points, 25.7° apart.
                int samples = Mathf.Clamp(Mathf.CeilToInt(Mathf.PI * 2f * radius / .45f), 12, 72);
                for (int i = 0; i < samples; i++)
                {
                    // Angle steps alternate between sides of the facing direction: i = 0, 1, 2, 3,
                    // 4 give 0, -1, 1, -2, 2.
                    int ring = (i + 1) / 2 * (i % 2 == 0 ? 1 : -1);
                    Vector3 direction = facing * Quaternion.Euler(0f, ring * (360f / samples), 0f) * Vector3.forward;
                    yield return origin + direction * radius;
                }
            }
        }

        internal static bool TryLandingFloor(Vector3 candidate, int terrain, float minimumSlope, out RaycastHit floor)
        {
            // The first ray probes from 0.45 above to 1.25 below the point, and the second from
            // 1.25 to 0.45 above it; the hit is accepted only when its normal's y reaches
            // minimumSlope, where 1 is flat floor.
            return (Physics.Raycast(candidate + Vector3.up * .45f, Vector3.down, out floor, 1.7f, terrain, QueryTriggerInteraction.Ignore)
                    || Physics.Raycast(candidate + Vector3.up * 1.25f, Vector3.down, out floor, .8f, terrain, QueryTriggerInteraction.Ignore))
                   && floor.normal.y >= minimumSlope;
        }

        /// <summary>
        /// Candidate points inside the active truck room volumes, nearest to the origin first.
        /// </summary>
        internal static IEnumerable<(Vector3 Origin, Collider Collider)> TruckCandidates(Vector3 origin)
        {
            var result = new List<(Vector3, Collider)>();
            int roomVolume = LayerMask.NameToLayer("RoomVolume");
            foreach (RoomVolume volume in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            {
                // Only active volumes flagged Truck contribute points.
                if (!volume.isActiveAndEnabled || !volume.Truck) continue;
                Collider[] colliders = volume.GetComponentsInChildren<Collider>();
                foreach (Collider instruction in colliders)
                {
                    // The collider must be enabled, on the RoomVolume layer, and owned by this
                    // volume rather than a nested one.
                    if (!instruction.enabled || instruction.gameObject.layer != roomVolume
                        || instruction.GetComponentInParent<RoomVolume>() != volume) continue;
                    // Only primitive and convex mesh colliders describe a usable volume.
                    if (instruction is not (BoxCollider or SphereCollider or CapsuleCollider)
                        && !(instruction is MeshCollider { convex: true })) continue;
                    Bounds bounds = instruction.bounds;
                    // Points keep the origin's height, clamped into the collider's vertical
                    // extent.
                    float y = Mathf.Clamp(origin.y, bounds.min.y, bounds.max.y);
                    result.Add((new Vector3(bounds.center.x, y, bounds.center.z), instruction));

                    // Probe the whole footprint.
                    int xSamples = Mathf.Clamp(Mathf.CeilToInt(bounds.size.x / .4f), 1, 32);
                    // Grid cells about 0.4 wide, at most 32 per axis; a 2.0 by 1.0 footprint gives
                    // 5 × 3 cell centres plus the centre point added above.
                    int zSamples = Mathf.Clamp(Mathf.CeilToInt(bounds.size.z / .4f), 1, 32);
                    for (int z = 0; z < zSamples; z++)
                        for (int x = 0; x < xSamples; x++)
                        {
                            // Samples sit at cell centres across the world-aligned box around the
                            // collider.
                            float sampleX = bounds.min.x + (x + .5f) * bounds.size.x / xSamples;
                            float sampleZ = bounds.min.z + (z + .5f) * bounds.size.z / zSamples;
                            result.Add((new Vector3(sampleX, y, sampleZ), instruction));
                        }
                }
            }
            // The list is built eagerly, and the ordering by squared distance runs when the result
            // is enumerated.
            return result.OrderBy(candidate => (candidate.Item1 - origin).sqrMagnitude);
        }

        /// <summary>
        /// Returns the box around every enabled, non-trigger collider, measured in the asset's root
        /// space, scaled by localScale or the root's own scale and rotated by rotation; null when
        /// no collider has a usable shape.
        /// </summary>
        internal static Bounds? FindBounds(GameObject asset, Quaternion rotation, Vector3? localScale = null)
        {
            Bounds? result = null;
            Transform root = asset.transform;
            Vector3 scale = localScale ?? root.localScale;
            foreach (Collider collider in asset.GetComponentsInChildren<Collider>())
            {
                // Triggers must not inflate the body bounds, or they lift the
                // whole asset off the floor.
                if (!collider.enabled || collider.isTrigger) continue;
                // Capsule example: radius 0.5, height 3 along y gives size (1, 1 + 2, 1) = (1, 3,
                // 1); a mesh collider without a mesh is skipped.
                Bounds? local = collider switch
                {
                    BoxCollider box => new Bounds(box.center, box.size),
                    SphereCollider sphere => new Bounds(sphere.center, Vector3.one * (sphere.radius * 2f)),
                    CapsuleCollider capsule => new Bounds(
                        capsule.center,
                        Vector3.one * (capsule.radius * 2f) + (capsule.direction switch
                            { 0 => Vector3.right, 1 => Vector3.up, _ => Vector3.forward })
                            * Mathf.Max(0f, capsule.height - capsule.radius * 2f)),
                    MeshCollider { sharedMesh: { } mesh } => mesh.bounds,
                    _ => null
                };
                if (local == null) continue;
                Bounds component = local.Value;
                for (int ix = 0; ix < 2; ix++)
                for (int iy = 0; iy < 2; iy++)
                for (int iz = 0; iz < 2; iz++)
                {
                    Vector3 corner = new(ix == 0 ? component.min.x : component.max.x,
                        iy == 0 ? component.min.y : component.max.y,
                        iz == 0 ? component.min.z : component.max.z);
                    // Maps each corner of the collider's local box into root space, which removes
                    // the root's own position, rotation and scale.
                    Vector3 layout = root.InverseTransformPoint(collider.transform.TransformPoint(corner));
                    // Rotate only the layout basis, after applying the root scale.
                    Vector3 rotated = rotation * Vector3.Scale(layout, scale);
                    // The first corner seeds a zero-size box so that Encapsulate never includes
                    // the origin.
                    result = result == null ? new Bounds(rotated, Vector3.zero) : result.Value;
                    Bounds value = result.Value;
                    value.Encapsulate(rotated);
                    result = value;
                }
            }
            return result;
        }
    }
}
