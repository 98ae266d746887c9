// Stand-in for the Unity engine (UnityEngine.dll): colliders, rigid bodies, layers and physics queries answered by bounds tests.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shape on an object; physics queries test its world <see cref="bounds"/> (an axis-aligned box).</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>World axis-aligned box around the shape.</summary>
        public Bounds bounds => ComputeBounds();

        internal virtual Bounds ComputeBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        /// <summary>World box around a local box (center, size) carried through the transform.</summary>
        internal Bounds LocalBoxToWorld(Vector3 center, Vector3 size)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 e = size * 0.5f;
            var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(m.MultiplyPoint3x4(center + corner));
            }
            return b;
        }

        internal float MaxScale()
        {
            Vector3 s = transform.lossyScale;
            return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds ComputeBounds() => LocalBoxToWorld(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds ComputeBounds()
        {
            float r = radius * MaxScale();
            return new Bounds(transform.TransformPoint(center), new Vector3(r, r, r) * 2f);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>The axis the capsule runs along: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        internal override Bounds ComputeBounds()
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float half = Math.Max(height * 0.5f - radius, 0f);
            Vector3 a = transform.TransformPoint(center + axis * half);
            Vector3 b = transform.TransformPoint(center - axis * half);
            float r = radius * MaxScale();
            var bounds = new Bounds(a, new Vector3(r, r, r) * 2f);
            bounds.Encapsulate(new Bounds(b, new Vector3(r, r, r) * 2f));
            return bounds;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds ComputeBounds()
        {
            return sharedMesh != null ? LocalBoxToWorld(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.ComputeBounds();
        }
    }

    /// <summary>A body's motion values; the stand-in does not simulate, forces change the velocities once.</summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }

        public Vector3 velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }

        public Vector3 position
        {
            get => transform.position;
            // Sets the transform at once; in Unity the transform follows only after the next
            // physics simulation step.
            set => transform.position = value;
        }

        /// <summary>
        /// Always the transform's position; in Unity the centre of mass comes from the colliders or
        /// centerOfMass and can lie elsewhere, which also changes the torque AddForceAtPosition
        /// derives below.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        /// <summary>
        /// Moves the transform at once; Unity moves the body during the next physics step instead.
        /// </summary>
        public void MovePosition(Vector3 position)
        {
            transform.position = position;
        }

        /// <summary>The velocity change a force gives over one fixed step (or at once for impulses and velocity changes).</summary>
        private Vector3 Change(Vector3 force, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force:
                    return force / m * Time.fixedDeltaTime;
                case ForceMode.Acceleration:
                    return force * Time.fixedDeltaTime;
                case ForceMode.Impulse:
                    return force / m;
                default:
                    return force;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic)
            {
                linearVelocity += Change(force, mode);
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic)
            {
                linearVelocity += Change(force, mode);
                // For Force and Impulse the torque is divided by the mass, not by the inertia
                // tensor as Unity does, so spin from an off-centre force differs from Unity's.
                angularVelocity += Change(Vector3.Cross(position - worldCenterOfMass, force), mode);
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic)
            {
                // As in AddForceAtPosition, Force and Impulse torques divide by mass rather than
                // by Unity's inertia tensor.
                angularVelocity += Change(torque, mode);
            }
        }
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    /// <summary>Valheim's layers by number, and masks built from their names.</summary>
    public struct LayerMask
    {
        /// <summary>
        /// A fixed table of layer names; Unity reads layer names from the project's settings.
        /// </summary>
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "smoke",
        };

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    /// <summary>Queries answered from the colliders on active objects by tests on their world bounds.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Collider c in PlayerLoop.Live<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0)
                {
                    continue;
                }
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore)
                {
                    continue;
                }
                yield return c;
            }
        }

        /// <summary>Where a ray enters a box: distance and face normal; false from inside or on a miss.</summary>
        private static bool RayBox(Vector3 origin, Vector3 dir, Bounds box, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 min = box.min;
            Vector3 max = box.max;
            if (box.Contains(origin))
            {
                return false;
            }
            float tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            int axisEnter = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1E-12f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[i] - origin[i]) / dir[i];
                float t2 = (max[i] - origin[i]) / dir[i];
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    axisEnter = i;
                }
                tExit = Math.Min(tExit, t2);
            }
            if (axisEnter < 0 || tEnter > tExit || tEnter < 0f || tEnter > maxDistance)
            {
                return false;
            }
            distance = tEnter;
            normal[axisEnter] = dir[axisEnter] > 0f ? -1f : 1f;
            return true;
        }

        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1E-12f)
            {
                return hits;
            }
            foreach (Collider c in Candidates(layerMask, triggers))
            {
                // Spheres, capsules and meshes are hit where their bounding box is, so a ray
                // passing a sphere's edge can still hit it; Unity tests the real shape.
                Bounds b = c.bounds;
                b.extents += new Vector3(radius, radius, radius);
                if (RayBox(origin, dir, b, maxDistance, out float distance, out Vector3 normal))
                {
                    hits.Add(new RaycastHit
                    {
                        m_Collider = c,
                        distance = distance,
                        normal = normal,
                        point = origin + dir * distance - normal * radius,
                    });
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Results come nearest first because Cast sorts them; Unity gives RaycastNonAlloc hits
            // in no set order.
            List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Sorted nearest first, where Unity's SphereCastAll leaves the order undefined.
            return Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if ((c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Collider[] all = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }

        /// <summary>Colliders whose bounds meet the world box around the (turned) query box.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var query = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                query.Encapsulate(center + orientation * corner);
            }
            var result = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.bounds.Intersects(query))
                {
                    result.Add(c);
                }
            }
            return result.ToArray();
        }
    }
}
