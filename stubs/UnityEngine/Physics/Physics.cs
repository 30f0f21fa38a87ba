// Stand-in for the engine's physics queries (UnityEngine.Physics, RaycastHit, Ray,
// QueryTriggerInteraction): every ray, cast, overlap and check is answered from the world shapes of
// the live, enabled colliders on active objects, filtered by layer mask and trigger rule. Rays and
// casts do not see colliders they start inside; the *All casts report those at distance 0.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every query turns its arguments into a Shape (a point, a segment with a radius, or a box),
    /// takes the colliders Candidates lets through, and lets ShapeMath test or sweep against each
    /// one; the single-hit calls then keep the first of the sorted hits.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider hitCollider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        public Transform transform => hitCollider ? hitCollider.transform : null;
        public Rigidbody rigidbody => hitCollider ? hitCollider.attachedRigidbody : null;
    }

    public struct Ray
    {
        private Vector3 directionValue;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            directionValue = direction.normalized;
        }

        public Vector3 origin { get; set; }

        public Vector3 direction
        {
            get => directionValue;
            set => directionValue = value.normalized;
        }

        public Vector3 GetPoint(float distance) => origin + directionValue * distance;

        public override string ToString() => $"Origin: {origin}, Dir: {directionValue}";
    }

    public static class Physics
    {
        internal const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        internal const int AllLayers = ~0;

        private static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);

        static Physics() => StandInPlayer.ResetHooks += () => gravity = DefaultGravity;

        public static Vector3 gravity { get; set; } = DefaultGravity;

        /// <summary>Shapes are read from the transforms at every query, so there is nothing to flush.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Shape point = Shape.Segment(origin, origin, 0f);
            return Nearest(Cast(point, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(Shape.Segment(origin, origin, 0f), direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>True when a collider lies on the segment from start to end.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 line = end - start;
            return Raycast(start, line, out _, line.magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(Shape.Segment(origin, origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(Shape.Box(center, orientation, halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) =>
            OverlapBox(center, halfExtents, orientation, layerMask, QueryTriggerInteraction.UseGlobal);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(Shape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Segment(position, position, radius), layerMask, queryTriggerInteraction).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Segment(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Box(center, orientation, halfExtents), layermask, queryTriggerInteraction).Any();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Segment(position, position, radius), layerMask, queryTriggerInteraction).Any();

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Segment(start, end, radius), layermask, queryTriggerInteraction).Any();

        /// <summary>The colliders a query may see: on a layer in the mask, and triggers only when the rule allows.</summary>
        internal static IEnumerable<(Collider Collider, Shape Shape)> Candidates(int layerMask, QueryTriggerInteraction rule)
        {
            foreach (Collider collider in Collider.Active())
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                // UseGlobal follows the engine's default setting, which lets queries hit triggers.
                if (collider.isTrigger && rule == QueryTriggerInteraction.Ignore) continue;
                if (collider.TryGetShape(out Shape shape)) yield return (collider, shape);
            }
        }

        private static IEnumerable<Collider> Overlap(Shape query, int layerMask, QueryTriggerInteraction rule) =>
            Candidates(layerMask, rule).Where(candidate => ShapeMath.Overlaps(query, candidate.Shape)).Select(candidate => candidate.Collider);

        /// <summary>Hits of a shape moved along direction, nearest first, one per collider.</summary>
        internal static List<RaycastHit> Cast(Shape shape, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction rule, bool reportInitial, Func<Collider, bool> skip = null)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f) return hits;
            direction = direction.normalized;
            foreach (var (collider, target) in Candidates(layerMask, rule))
            {
                if (skip != null && skip(collider)) continue;
                if (!ShapeMath.Cast(shape, direction, maxDistance, target, out float distance, out bool initial)) continue;
                if (initial)
                {
                    if (reportInitial) hits.Add(new RaycastHit { hitCollider = collider, normal = -direction });
                    continue;
                }
                ShapeMath.Contact(shape.Moved(direction * distance), target, -direction, out Vector3 point, out Vector3 normal);
                if (!shape.IsBox && shape.Radius == 0f) point = shape.A + direction * distance;
                hits.Add(new RaycastHit { hitCollider = collider, point = point, normal = normal, distance = distance });
            }
            // Hits are sorted nearest first, so the initial overlaps that BoxCastAll reports at
            // distance 0 come ahead of the rest. The engine's RaycastAll and BoxCastAll return
            // hits in no set order, so code that relies on this order may act differently there.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }
    }

    public struct LayerMask
    {
        private int mask;

        public static implicit operator int(LayerMask mask) => mask.mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };

        /// <summary>The layer's number, or -1 when no layer has that name.</summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(StandInLayers.Names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? StandInLayers.Names[layer] ?? string.Empty : string.Empty;

        /// <summary>The mask of the named layers; unknown names add nothing.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int result = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) result |= 1 << layer;
            }
            return result;
        }
    }

    /// <summary>
    /// Not part of the engine: the project's layer names, which the game's project settings hold.
    /// The engine's built-in layers, and the game's layers that the plugin asks for by name; the
    /// game stand-in may name more.
    /// </summary>
    public static class StandInLayers
    {
        public static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "Ground", "Wall", "StaticGrabObject", "PhysGrabObjectHinge", "RoomVolume", null, null, null,
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
        };
    }
}
