// Stand-in for the engine's colliders (UnityEngine.Collider, BoxCollider, SphereCollider,
// CapsuleCollider, MeshCollider): each keeps its shape in local space and is read through its
// transform at every query, so moved objects are seen at once. A mesh collider stands as the box of
// its mesh's bounds, convex or not.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        /// <summary>Every collider made and not yet pruned; the physics queries read it.</summary>
        internal static readonly List<Collider> Registry = new List<Collider>();

        public Collider() => Registry.Add(this);

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The rigidbody on this object or its nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                if (owner is null) return null;
                foreach (GameObject gameObject in owner.Ancestry())
                    if (gameObject.GetComponent(typeof(Rigidbody)) is Rigidbody body) return body;
                return null;
            }
        }

        /// <summary>The world-aligned box around the collider's shape.</summary>
        public Bounds bounds => TryGetShape(out Shape shape) ? shape.Aabb : new Bounds(transform ? transform.position : Vector3.zero, Vector3.zero);

        /// <summary>The point of the collider nearest to position; position itself when it is inside.</summary>
        public Vector3 ClosestPoint(Vector3 position) => TryGetShape(out Shape shape) ? shape.ClosestPoint(position) : position;

        /// <summary>True when the collider takes part in queries and the simulation.</summary>
        internal bool Simulated => !destroyed && enabled && owner is not null && owner.activeInHierarchy;

        internal virtual bool TryGetShape(out Shape shape)
        {
            shape = default;
            return false;
        }

        /// <summary>The live, enabled colliders; destroyed ones leave the registry here.</summary>
        internal static List<Collider> Active()
        {
            Registry.RemoveAll(collider => collider.destroyed);
            return Registry.FindAll(collider => collider.Simulated);
        }

        private protected static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetShape(out Shape shape)
        {
            Transform t = transform;
            shape = Shape.Box(t.TransformPoint(center), t.rotation, Vector3.Scale(size * 0.5f, t.lossyScale));
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal override bool TryGetShape(out Shape shape)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            Vector3 point = t.TransformPoint(center);
            shape = Shape.Segment(point, point, radius * Math.Max(Math.Abs(scale.x), MaxAbs(scale.y, scale.z)));
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        /// <summary>The local axis of the capsule: 0 is x, 1 is y, 2 is z.</summary>
        public int direction { get; set; } = 1;

        internal override bool TryGetShape(out Shape shape)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            int axis = Mathf.Clamp(direction, 0, 2);
            float worldRadius = radius * MaxAbs(scale[(axis + 1) % 3], scale[(axis + 2) % 3]);
            float half = Math.Max(0f, height * 0.5f * Math.Abs(scale[axis]) - worldRadius);
            Vector3 local = Vector3.zero;
            local[axis] = 1f;
            Vector3 along = t.rotation * local * half;
            Vector3 middle = t.TransformPoint(center);
            shape = Shape.Segment(middle - along, middle + along, worldRadius);
            return true;
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }

        internal override bool TryGetShape(out Shape shape)
        {
            shape = default;
            if (!sharedMesh) return false;
            Transform t = transform;
            Bounds box = sharedMesh.bounds;
            shape = Shape.Box(t.TransformPoint(box.center), t.rotation, Vector3.Scale(box.extents, t.lossyScale));
            return true;
        }
    }
}
