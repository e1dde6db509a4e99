// Part of a stand-in for Unity's engine, written for IxraTia from what its code calls. It is not Unity.
// Physics: colliders, rigid bodies and queries. There is no contact solver: bodies do not collide with each
// other or the world, and OnCollisionEnter is never called.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    /// <summary>A shape the queries hit.</summary>
    public class Collider : Component, IDestroyNotified
    {
        /// <summary>Every collider made and not yet destroyed: what the queries look through.</summary>
        internal static readonly List<Collider> All = new List<Collider>();

        // The shape in its own space, and the pose it was last seen in with what that makes of it. Each is
        // replaced whole, never changed in place, as Instantiate copies these fields to the copy's collider.
        private TriangleTree tree;
        private (Transform transform, Vector3 position, Quaternion rotation, Vector3 scale)[] pose;
        private Matrix4x4 toWorld, toLocal;
        private bool mirrored;                  // the pose turns the shape inside out; its faces keep their sides
        private Vector3 worldMin, worldMax;     // the box around the shape in the world
        private Vector3 ballSpread;             // half the local box around a world ball of radius 1

        /// <summary>Made by AddComponent; the queries look at it until it is destroyed.</summary>
        public Collider() => All.Add(this);

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>A ray against this collider alone.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return enabled && RaycastWorld(ray.origin, ray.direction, maxDistance, out hitInfo);
        }

        /// <summary>The body this collider moves with, if any.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The triangles of the shape in its own space.</summary>
        internal virtual TriangleTree Shape() => new TriangleTree(new Vector3[0], new int[0]);

        /// <summary>Whether the shape is solid and holds this point of its own space.</summary>
        internal virtual bool Holds(Vector3 local) => false;

        /// <summary>Drops the shape, to be made again at the next query.</summary>
        internal void Reshape() => tree = null;

        void IDestroyNotified.OnDestroyed() => All.Remove(this);

        /// <summary>
        /// Brings the shape and its pose up to date; false when there is nothing to hit. Comparing each
        /// transform up the chain with what was seen keeps this cheap while nothing moves.
        /// </summary>
        private bool Refresh()
        {
            if (tree == null)
            {
                tree = Shape();
                pose = null;
            }
            if (tree.Empty) return false;
            if (PoseHolds()) return true;
            var chain = new List<(Transform, Vector3, Quaternion, Vector3)>();
            for (Transform t = transform; t != null; t = t.parent) chain.Add((t, t.localPosition, t.localRotation, t.localScale));
            pose = chain.ToArray();
            toWorld = transform.localToWorldMatrix;
            toLocal = toWorld.inverse;
            Vector3 x = toWorld.MultiplyVector(Vector3.right), y = toWorld.MultiplyVector(Vector3.up), z = toWorld.MultiplyVector(Vector3.forward);
            mirrored = Vector3.Dot(Vector3.Cross(x, y), z) < 0f;
            Vector3 centre = toWorld.MultiplyPoint3x4((tree.Min + tree.Max) * 0.5f), half = Geometry.Spread(toWorld, (tree.Max - tree.Min) * 0.5f);
            worldMin = centre - half;
            worldMax = centre + half;
            ballSpread = Geometry.BallSpread(toLocal);
            return true;
        }

        private bool PoseHolds()
        {
            if (pose == null) return false;
            int i = 0;
            for (Transform t = transform; t != null; t = t.parent, i++)
                if (i == pose.Length || !ReferenceEquals(pose[i].transform, t) || !pose[i].position.Equals(t.localPosition)
                    || !pose[i].rotation.Equals(t.localRotation) || !pose[i].scale.Equals(t.localScale))
                    return false;
            return i == pose.Length;
        }

        // A triangle's corner in the world; a mirrored pose takes the last two in turn, so they wind as before.
        private Vector3 WorldCorner(int triangle, int corner)
            => toWorld.MultiplyPoint3x4(tree.Corner(triangle, mirrored && corner > 0 ? 3 - corner : corner));

        /// <summary>The nearest front face along a world ray of unit direction, within maxDistance.</summary>
        internal bool RaycastWorld(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!Refresh() || !Geometry.RayHitsBox(origin, direction, worldMin, worldMax, maxDistance) || !gameObject.activeInHierarchy) return false;
            // The local direction is not rescaled, so distances along it stay the world's.
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            float best = maxDistance, u = 0f, v = 0f;
            int found = -1;
            tree.Visit((min, max) => Geometry.RayHitsBox(o, d, min, max, best), triangle =>
            {
                if (Geometry.RayHitsTriangle(o, d, tree.Corner(triangle, 0), tree.Corner(triangle, 1), tree.Corner(triangle, 2),
                        ref best, out float tu, out float tv))
                    (found, u, v) = (triangle, tu, tv);
            });
            if (found < 0) return false;
            Vector3 a = WorldCorner(found, 0);
            bool mesh = this is MeshCollider;
            hit = new RaycastHit
            {
                point = origin + direction * best,
                normal = Vector3.Cross(WorldCorner(found, 1) - a, WorldCorner(found, 2) - a).normalized,
                distance = best,
                collider = this,
                triangleIndex = mesh ? found : -1,
                barycentricCoordinate = mesh ? new Vector3(1f - u - v, u, v) : Vector3.zero,
            };
            return true;
        }

        /// <summary>The first touch of a sphere moving along a world ray of unit direction, within maxDistance.</summary>
        internal bool SphereCastWorld(Vector3 origin, float radius, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var grow = new Vector3(radius, radius, radius);
            if (!Refresh() || !Geometry.RayHitsBox(origin, direction, worldMin - grow, worldMax + grow, maxDistance) || !gameObject.activeInHierarchy) return false;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction), reach = ballSpread * radius;
            float best = maxDistance;
            Vector3 point = default;
            bool found = false;
            tree.Visit((min, max) => Geometry.RayHitsBox(o, d, min - reach, max + reach, best), triangle =>
                found |= Geometry.SweepHitsTriangle(origin, direction, radius, WorldCorner(triangle, 0), WorldCorner(triangle, 1),
                    WorldCorner(triangle, 2), ref best, ref point));
            if (!found) return false;
            hit = new RaycastHit
            {
                point = point,
                normal = (origin + direction * best - point).normalized,
                distance = best,
                collider = this,
                triangleIndex = -1,
            };
            return true;
        }

        /// <summary>Whether the world sphere reaches the shape.</summary>
        internal bool Overlaps(Vector3 centre, float radius)
        {
            if (!Refresh() || !Geometry.SphereMeetsBox(centre, radius, worldMin, worldMax) || !gameObject.activeInHierarchy) return false;
            Vector3 o = toLocal.MultiplyPoint3x4(centre), reach = ballSpread * radius;
            if (Holds(o)) return true;
            bool touches = false;
            tree.Visit((min, max) => !touches && Geometry.BoxesMeet(min, max, o - reach, o + reach), triangle =>
                touches |= Geometry.SphereTouchesTriangle(centre, radius, WorldCorner(triangle, 0), WorldCorner(triangle, 1), WorldCorner(triangle, 2)));
            return touches;
        }
    }

    /// <summary>A box around the object's origin.</summary>
    public sealed class BoxCollider : Collider
    {
        // A unit cube wound as Unity's front faces are, scaled to the box.
        private static readonly Mesh cube = Mesh.Primitive(PrimitiveType.Cube);
        private Vector3 sizeField = Vector3.one, centerField;

        public Vector3 size { get => sizeField; set { sizeField = value; Reshape(); } }
        public Vector3 center { get => centerField; set { centerField = value; Reshape(); } }

        internal override TriangleTree Shape()
        {
            var corners = cube.vertices;
            for (int i = 0; i < corners.Length; i++) corners[i] = centerField + Vector3.Scale(corners[i], sizeField);
            return new TriangleTree(corners, cube.triangles);
        }

        internal override bool Holds(Vector3 local)
        {
            Vector3 d = local - centerField;
            return Mathf.Abs(d.x) <= Mathf.Abs(sizeField.x) * 0.5f && Mathf.Abs(d.y) <= Mathf.Abs(sizeField.y) * 0.5f
                && Mathf.Abs(d.z) <= Mathf.Abs(sizeField.z) * 0.5f;
        }
    }

    /// <summary>The triangles of a mesh, as they are when the mesh is given (or, if later, at the first query).</summary>
    public sealed class MeshCollider : Collider
    {
        private Mesh mesh;

        public Mesh sharedMesh { get => mesh; set { mesh = value; Reshape(); } }

        internal override TriangleTree Shape()
            => mesh ? new TriangleTree(mesh.VerticesShared, mesh.triangles) : base.Shape();
    }

    /// <summary>
    /// A body moved at each fixed step, after FixedUpdate, by gravity and the forces and torques added since the
    /// last step. Nothing pushes back: it passes through colliders and other bodies.
    /// </summary>
    public sealed class Rigidbody : Component, IDestroyNotified
    {
        private static readonly List<Rigidbody> all = new List<Rigidbody>();

        // What was added since the last step: accelerations the step scales by its length, and velocity changes.
        private Vector3 acceleration, angularAcceleration, velocityChange, angularVelocityChange;

        static Rigidbody() => EngineLoop.FixedStep += Simulate;

        /// <summary>Made by AddComponent; moved at each fixed step until it is destroyed.</summary>
        public Rigidbody() => all.Add(this);

        public float mass { get; set; } = 1;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public float maxAngularVelocity { get; set; } = 7;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>The centre of mass, taken in the body's position and rotation (not its scale).</summary>
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            Vector3 change = mode == ForceMode.Force || mode == ForceMode.Impulse ? force / mass : force;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) acceleration += change;
            else velocityChange += change;
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            Vector3 change = mode == ForceMode.Force || mode == ForceMode.Impulse ? InverseInertia(torque) : torque;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) angularAcceleration += change;
            else angularVelocityChange += change;
        }

        void IDestroyNotified.OnDestroyed() => all.Remove(this);

        // The world torque turned into angular acceleration about the principal axes; a zero axis does not turn.
        private Vector3 InverseInertia(Vector3 torque)
        {
            Quaternion axes = transform.rotation * inertiaTensorRotation;
            Vector3 t = Quaternion.Inverse(axes) * torque, i = inertiaTensor;
            return axes * new Vector3(i.x > 0f ? t.x / i.x : 0f, i.y > 0f ? t.y / i.y : 0f, i.z > 0f ? t.z / i.z : 0f);
        }

        private static void Simulate(float dt)
        {
            for (int i = 0; i < all.Count; i++)
                if (all[i].gameObject.activeInHierarchy) all[i].Step(dt);
        }

        private void Step(float dt)
        {
            if (!isKinematic)
            {
                Vector3 gravity = useGravity ? Physics.gravity : Vector3.zero;
                linearVelocity = (linearVelocity + (gravity + acceleration) * dt + velocityChange) / (1f + linearDamping * dt);
                Vector3 spin = (angularVelocity + angularAcceleration * dt + angularVelocityChange) / (1f + angularDamping * dt);
                angularVelocity = spin.magnitude > maxAngularVelocity ? spin.normalized * maxAngularVelocity : spin;
                if (linearVelocity.sqrMagnitude > 0f || angularVelocity.sqrMagnitude > 0f)
                {
                    // Turns about the centre of mass, which moves on in a straight line.
                    Vector3 centre = worldCenterOfMass + linearVelocity * dt;
                    float speed = angularVelocity.magnitude;
                    Quaternion turned = speed > 0f ? (Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation).normalized : transform.rotation;
                    transform.SetPositionAndRotation(centre - turned * centerOfMass, turned);
                }
            }
            acceleration = angularAcceleration = velocityChange = angularVelocityChange = Vector3.zero;
        }
    }

    /// <summary>What a query hit.</summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public int triangleIndex { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    /// <summary>A contact: never made here, as there is no contact solver.</summary>
    public struct ContactPoint
    {
        public Vector3 normal { get; set; }
    }

    /// <summary>A collision: never reported here.</summary>
    public sealed class Collision
    {
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public Collider collider { get; }
        public int contactCount => 0;
        public ContactPoint GetContact(int index) => throw new IndexOutOfRangeException();
    }

    /// <summary>
    /// Queries against the enabled colliders of active objects, where their transforms put them now. Rays and
    /// swept spheres meet front faces only, so they do not hit a box from inside it.
    /// </summary>
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public const int DefaultRaycastLayers = -5;

        /// <summary>Nothing to do: each query finds where the colliders are now.</summary>
        public static void SyncTransforms() { }

        /// <summary>Nothing to do: nothing collides here, so no layer pair needs ignoring.</summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            direction = direction.normalized;
            foreach (var c in Colliders(layerMask, q))
                if (c.RaycastWorld(origin, direction, found ? hitInfo.distance : maxDistance, out var hit))
                {
                    hitInfo = hit;
                    found = true;
                }
            return found;
        }

        /// <summary>The nearest hit on each collider along the ray, in no set order.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, q))
                if (c.RaycastWorld(ray.origin, ray.direction, maxDistance, out var hit)) hits.Add(hit);
            return hits.ToArray();
        }

        /// <summary>The nearest hit on each collider along the ray, in no set order, as many as the array holds.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            direction = direction.normalized;
            foreach (var c in Colliders(layerMask, q))
            {
                if (n == results.Length) break;
                if (c.RaycastWorld(origin, direction, maxDistance, out var hit)) results[n++] = hit;
            }
            return n;
        }

        /// <summary>The first collider a sphere moving along the ray touches; those it starts in are passed.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            direction = direction.normalized;
            foreach (var c in Colliders(layerMask, q))
                if (c.SphereCastWorld(origin, radius, direction, found ? hitInfo.distance : maxDistance, out var hit))
                {
                    hitInfo = hit;
                    found = true;
                }
            return found;
        }

        /// <summary>The colliders the sphere reaches, as many as the array holds.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Colliders(layerMask, q))
            {
                if (n == results.Length) break;
                if (c.Overlaps(position, radius)) results[n++] = c;
            }
            return n;
        }

        // The colliders a query with this mask and trigger rule looks at; each query leaves out those of
        // inactive objects once the shape is found in its way, as that is the dearer test.
        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            var all = Collider.All;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return c;
            }
        }
    }
}
