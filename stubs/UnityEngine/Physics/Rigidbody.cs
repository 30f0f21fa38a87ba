// Stand-in for the engine's rigid bodies (UnityEngine.Rigidbody, ForceMode, RigidbodyConstraints,
// Collision, ContactPoint) and a plain simulation, run at each fixed step (StandInPlayer.PhysicsStep):
// - a kinematic body only moves to its MovePosition target;
// - any other body gets the forces and torques queued since the last step (inertia taken as the
//   mass on every axis) and gravity, has its frozen axes zeroed, then moves by its velocity and
//   turns by its angular velocity, unless the turn would put it into a solid collider it was clear of
//   (then it stops turning);
// - the move is swept against the solid colliders of everything else: the body stops at the first
//   one, loses the velocity into that surface and slides on with the rest of its move (three times
//   at most), and both sides get OnCollisionEnter/Stay/Exit;
// - colliders that overlap a trigger, one of them on a body, get OnTriggerEnter/Stay/Exit.
// Not simulated: bounces, friction, damping, sleeping, pushing other bodies, joints, sweeping a
// turn (a turning body may end up inside another) and the layer collision matrix.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126,
    }

    public partial class Rigidbody : Component
    {
        private const float Skin = 0.002f;
        internal static readonly List<Rigidbody> Registry = new List<Rigidbody>();

        private float massValue = 1f;
        // Queued since the last step: forces in newtons, impulses (Impulse and VelocityChange) in newton-seconds.
        private Vector3 force, impulse, torque, angularImpulse;
        private Vector3? targetPosition;

        static Rigidbody()
        {
            StandInPlayer.PhysicsStep += Simulation.Step;
            StandInPlayer.ResetHooks += Simulation.Clear;
        }

        public Rigidbody() => Registry.Add(this);

        public float mass
        {
            get => massValue;
            set => massValue = Math.Max(1e-7f, value);
        }

        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        /// <summary>When false the body's colliders neither block nor touch anything in the simulation; queries still see them.</summary>
        public bool detectCollisions { get; set; } = true;

        public Vector3 linearVelocity { get; set; }

        /// <summary>Radians per second around each world axis.</summary>
        public Vector3 angularVelocity { get; set; }

        public RigidbodyConstraints constraints { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>The middle of the body's solid colliders, or its position when it has none.</summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                List<(Collider Collider, Shape Shape)> shapes = Shapes();
                if (shapes.Count == 0) return position;
                Vector3 sum = Vector3.zero;
                foreach (var entry in shapes) sum += entry.Shape.Aabb.center;
                return sum / shapes.Count;
            }
        }

        /// <summary>Moves the body to position at the next physics step.</summary>
        public void MovePosition(Vector3 position) => targetPosition = position;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: this.force += force; break;
                case ForceMode.Acceleration: this.force += force * mass; break;
                case ForceMode.Impulse: impulse += force; break;
                case ForceMode.VelocityChange: impulse += force * mass; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: this.torque += torque; break;
                case ForceMode.Acceleration: this.torque += torque * mass; break;
                case ForceMode.Impulse: angularImpulse += torque; break;
                case ForceMode.VelocityChange: angularImpulse += torque * mass; break;
            }
        }

        /// <summary>The force queued since the last step, impulses spread over a step of the given length.</summary>
        public Vector3 GetAccumulatedForce(float step) => force + (step > 0f ? impulse / step : Vector3.zero);

        public Vector3 GetAccumulatedTorque(float step) => torque + (step > 0f ? angularImpulse / step : Vector3.zero);

        /// <summary>Sweeps the body's solid colliders along direction: the nearest hit on each other collider they would meet.</summary>
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = float.PositiveInfinity,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var nearest = new Dictionary<Collider, RaycastHit>();
            foreach (var (_, shape) in Shapes())
                foreach (RaycastHit hit in Physics.Cast(shape, direction, maxDistance, Physics.AllLayers, queryTriggerInteraction, false,
                             other => other.attachedRigidbody == this))
                    if (!nearest.TryGetValue(hit.collider, out RaycastHit known) || hit.distance < known.distance)
                        nearest[hit.collider] = hit;
            return nearest.Values.OrderBy(hit => hit.distance).ToArray();
        }

        /// <summary>The enabled solid colliders that move with this body, with their world shapes.</summary>
        internal List<(Collider Collider, Shape Shape)> Shapes()
        {
            var shapes = new List<(Collider, Shape)>();
            foreach (Collider collider in gameObject.GetComponentsInChildren<Collider>())
                if (collider.Simulated && !collider.isTrigger && collider.attachedRigidbody == this && collider.TryGetShape(out Shape shape))
                    shapes.Add((collider, shape));
            return shapes;
        }

        /// <summary>One fixed step of this body; blocked moves are recorded in contacts.</summary>
        internal void Advance(float step, Dictionary<(Collider, Collider), ContactPoint> contacts)
        {
            if (isKinematic)
            {
                if (targetPosition is { } target) position = target;
                targetPosition = null;
                force = impulse = torque = angularImpulse = Vector3.zero;
                return;
            }
            linearVelocity += (force * step + impulse) / mass;
            if (useGravity) linearVelocity += Physics.gravity * step;
            angularVelocity += (torque * step + angularImpulse) / mass;
            force = impulse = torque = angularImpulse = Vector3.zero;
            linearVelocity = Freeze(linearVelocity, (int)RigidbodyConstraints.FreezePositionX);
            angularVelocity = Freeze(angularVelocity, (int)RigidbodyConstraints.FreezeRotationX);
            if (targetPosition is { } moveTo) position = moveTo;
            targetPosition = null;
            Move(linearVelocity * step, contacts);
            float turn = angularVelocity.magnitude * step * Mathf.Rad2Deg;
            if (turn <= 0f) return;
            Quaternion before = rotation;
            HashSet<Collider> clear = Inside();
            rotation = Quaternion.AngleAxis(turn, angularVelocity) * rotation;
            if (Inside().IsSubsetOf(clear)) return;
            rotation = before;
            angularVelocity = Vector3.zero;
        }

        /// <summary>The solid colliders of everything else that this body's colliders are inside now.</summary>
        private HashSet<Collider> Inside()
        {
            List<(Collider Collider, Shape Shape)> own = detectCollisions ? Shapes() : new List<(Collider, Shape)>();
            return new HashSet<Collider>(Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Ignore)
                .Where(other => other.Collider.attachedRigidbody != this && own.Any(self => ShapeMath.Overlaps(self.Shape, other.Shape)))
                .Select(other => other.Collider));
        }

        private Vector3 Freeze(Vector3 value, int firstFlag)
        {
            for (int axis = 0; axis < 3; axis++)
                if (((int)constraints & (firstFlag << axis)) != 0) value[axis] = 0f;
            return value;
        }

        private void Move(Vector3 move, Dictionary<(Collider, Collider), ContactPoint> contacts)
        {
            List<(Collider Collider, Shape Shape)> own = detectCollisions ? Shapes() : new List<(Collider, Shape)>();
            if (own.Count == 0)
            {
                position += move;
                return;
            }
            var others = Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Ignore)
                .Where(other => other.Collider.attachedRigidbody is var body && body != this && (!body || body.detectCollisions))
                .ToList();
            Vector3 offset = Vector3.zero;
            for (int slide = 0; slide < 3 && move.sqrMagnitude > 1e-12f; slide++)
            {
                float length = move.magnitude;
                Vector3 direction = move / length;
                float nearest = length;
                (Collider Self, Shape SelfShape, Collider Other, Shape OtherShape)? blocker = null;
                foreach (var self in own)
                {
                    Shape moved = self.Shape.Moved(offset);
                    foreach (var other in others)
                        if (ShapeMath.Cast(moved, direction, nearest, other.Shape, out float distance, out bool initial) && !initial && distance < nearest)
                        {
                            nearest = distance;
                            blocker = (self.Collider, moved, other.Collider, other.Shape);
                        }
                }
                if (blocker is not { } hit)
                {
                    offset += move;
                    break;
                }
                ShapeMath.Contact(hit.SelfShape.Moved(direction * nearest), hit.OtherShape, -direction, out Vector3 point, out Vector3 normal);
                // Stops a skin's width off the surface, so the next step starts clear of it.
                offset += direction * nearest + normal * Skin;
                Simulation.Record(contacts, hit.Self, hit.Other, new ContactPoint(point, normal));
                move = direction * (length - nearest);
                move -= normal * Math.Min(0f, Vector3.Dot(move, normal));
                linearVelocity -= normal * Math.Min(0f, Vector3.Dot(linearVelocity, normal));
            }
            position += offset;
        }

        /// <summary>The step over all bodies, then the contact and trigger messages.</summary>
        private static class Simulation
        {
            private static Dictionary<(Collider, Collider), ContactPoint> touching = new Dictionary<(Collider, Collider), ContactPoint>();
            private static HashSet<(Collider, Collider)> overlapping = new HashSet<(Collider, Collider)>();

            internal static void Clear()
            {
                touching.Clear();
                overlapping.Clear();
            }

            internal static void Step()
            {
                var contacts = new Dictionary<(Collider, Collider), ContactPoint>();
                Registry.RemoveAll(body => body.destroyed);
                foreach (Rigidbody body in Registry.ToList())
                    if (!body.destroyed && body.gameObject.activeInHierarchy) body.Advance(Time.fixedDeltaTime, contacts);

                foreach (var pair in contacts)
                {
                    string message = touching.ContainsKey(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                    ContactPoint contact = pair.Value;
                    Send(pair.Key.Item1, message, new Collision(pair.Key.Item2, contact));
                    Send(pair.Key.Item2, message, new Collision(pair.Key.Item1, new ContactPoint(contact.point, -contact.normal)));
                }
                foreach (var pair in touching.Keys.Where(pair => !contacts.ContainsKey(pair)).ToList())
                {
                    Send(pair.Item1, "OnCollisionExit", new Collision(pair.Item2, null));
                    Send(pair.Item2, "OnCollisionExit", new Collision(pair.Item1, null));
                }
                touching = contacts;
                Triggers();
            }

            /// <summary>Keeps one entry per pair, its normal facing the first collider.</summary>
            internal static void Record(Dictionary<(Collider, Collider), ContactPoint> contacts, Collider self, Collider other, ContactPoint contact)
            {
                if (self.GetInstanceID() < other.GetInstanceID()) contacts[(self, other)] = contact;
                else contacts[(other, self)] = new ContactPoint(contact.point, -contact.normal);
            }

            private static void Triggers()
            {
                List<(Collider Collider, Shape Shape)> active = Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Collide).ToList();
                var current = new HashSet<(Collider, Collider)>();
                foreach (var trigger in active.Where(entry => entry.Collider.isTrigger))
                {
                    Rigidbody triggerBody = trigger.Collider.attachedRigidbody;
                    foreach (var other in active)
                    {
                        if (other.Collider == trigger.Collider) continue;
                        if (other.Collider.isTrigger && other.Collider.GetInstanceID() < trigger.Collider.GetInstanceID()) continue;
                        Rigidbody otherBody = other.Collider.attachedRigidbody;
                        if (!triggerBody && !otherBody || triggerBody && triggerBody == otherBody) continue;
                        if (triggerBody && !triggerBody.detectCollisions || otherBody && !otherBody.detectCollisions) continue;
                        if (ShapeMath.Overlaps(trigger.Shape, other.Shape)) current.Add((trigger.Collider, other.Collider));
                    }
                }
                foreach (var (first, second) in current)
                {
                    string message = overlapping.Contains((first, second)) ? "OnTriggerStay" : "OnTriggerEnter";
                    Send(first, message, second);
                    Send(second, message, first);
                }
                foreach (var (first, second) in overlapping.Where(pair => !current.Contains(pair)).ToList())
                {
                    Send(first, "OnTriggerExit", second);
                    Send(second, "OnTriggerExit", first);
                }
                overlapping = current;
            }

            /// <summary>Sends a message to the collider's object and to its body's object, as the engine does.</summary>
            private static void Send(Collider collider, string message, object argument)
            {
                if (!collider) return;
                collider.gameObject.SendMessage(message, argument);
                Rigidbody body = collider.attachedRigidbody;
                if (body && body.gameObject != collider.gameObject) body.gameObject.SendMessage(message, argument);
            }
        }
    }

    public struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal)
        {
            this.point = point;
            this.normal = normal;
        }

        public Vector3 point { get; }

        /// <summary>Points away from the other collider's surface.</summary>
        internal Vector3 normal { get; }
    }

    /// <summary>What an OnCollision message tells one side: the other collider and where they touch.</summary>
    public class Collision
    {
        private readonly ContactPoint[] contacts;

        internal Collision(Collider other, ContactPoint? contact)
        {
            collider = other;
            contacts = contact is { } point ? new[] { point } : Array.Empty<ContactPoint>();
        }

        public Collider collider { get; }

        public int contactCount => contacts.Length;

        public ContactPoint GetContact(int index) => contacts[index];
    }
}
