// Stand-in for the Unity engine's physics (UnityEngine): axis-aligned box and sphere colliders,
// rigidbodies that keep velocities but are not simulated, and queries (raycasts, sphere casts,
// overlaps, batched raycast commands) that really test the colliders in the scene. Not Unity's
// code; written from what the plugin and the other stand-ins call.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public enum ForceMode { Acceleration, Impulse }

    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float mass = 1f;
        public bool isKinematic;
        public RigidbodyConstraints constraints;
        public int solverIterations = 6;
        public int solverVelocityIterations = 1;
        public float sleepThreshold = 0.005f;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            velocity += mode == ForceMode.Impulse ? force / mass : force * Time.fixedDeltaTime;
        }

        public void AddTorque(Vector3 torque)
        {
            // The change is torque times the fixed step divided by mass; Unity divides by the
            // body's inertia tensor, not its mass.
            if (!isKinematic) angularVelocity += torque * (Time.fixedDeltaTime / mass);
        }

        // asleep while its mass-normalised kinetic energy stays under the threshold
        public bool IsSleeping() => isKinematic || 0.5f * (velocity.sqrMagnitude + angularVelocity.sqrMagnitude) < sleepThreshold;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();

        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal override void attached() { all.Add(this); }

        internal bool live => !destroyed && enabled && gameObject.activeInHierarchy;

        // distance along a unit direction at which the ray enters the shape grown by extra; the ray
        // must start outside it
        internal abstract bool enter(Vector3 origin, Vector3 dir, float extra, out float t, out Vector3 normal);
        internal abstract bool overlaps(Vector3 centre, float radius);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool enter(Vector3 origin, Vector3 dir, float extra, out float t, out Vector3 normal)
        {
            Vector3 c = transform.position + center;
            float[] o = { origin.x - c.x, origin.y - c.y, origin.z - c.z };
            float[] d = { dir.x, dir.y, dir.z };
            float[] h = { size.x / 2f + extra, size.y / 2f + extra, size.z / 2f + extra };
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            t = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tmin) { tmin = near; axis = i; sign = d[i] > 0 ? -1f : 1f; }
                tmax = Math.Min(tmax, far);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            t = tmin;
            normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            return true;
        }

        internal override bool overlaps(Vector3 p, float radius)
        {
            Vector3 c = transform.position + center;
            float dx = Math.Max(Math.Abs(p.x - c.x) - size.x / 2f, 0f);
            float dy = Math.Max(Math.Abs(p.y - c.y) - size.y / 2f, 0f);
            float dz = Math.Max(Math.Abs(p.z - c.z) - size.z / 2f, 0f);
            return dx * dx + dy * dy + dz * dz <= radius * radius;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override bool enter(Vector3 origin, Vector3 dir, float extra, out float t, out Vector3 normal)
        {
            Vector3 c = transform.position + center;
            float r = radius + extra;
            Vector3 oc = origin - c;
            float b = Vector3.Dot(oc, dir);
            float disc = b * b - (oc.sqrMagnitude - r * r);
            t = -b - (float)Math.Sqrt(Math.Max(disc, 0f));
            normal = Vector3.zero;
            if (disc < 0f || t < 0f) return false;
            normal = (origin + dir * t - c).normalized;
            return true;
        }

        internal override bool overlaps(Vector3 p, float r) => (p - (transform.position + center)).sqrMagnitude <= (radius + r) * (radius + r);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        static (int, int) pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add(pair(collider1, collider2));
            else ignored.Remove(pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains(pair(collider1, collider2));

        static bool inmask(Collider c, int mask) => (mask & (1 << c.gameObject.layer)) != 0;

        // every collider the swept sphere enters, nearest first
        static List<RaycastHit> cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || maxDistance <= 0f) return hits;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Collider.all)
            {
                if (!inmask(c, mask) || !c.live) continue;
                if (!c.enter(origin, dir, radius, out float t, out Vector3 n) || t > maxDistance) continue;
                hits.Add(new RaycastHit { point = origin + dir * t - n * radius, normal = n, distance = t, collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>
        /// The default mask of -1 includes layer 2, which Unity's default
        /// Physics.DefaultRaycastLayers leaves out.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            List<RaycastHit> hits = cast(origin, 0f, direction, maxDistance, layerMask);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// Hits come back sorted by distance, which Unity does not promise, and a collider the
        /// sphere already overlaps at the origin is not reported, where Unity reports it with
        /// distance zero.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1)
            => cast(origin, radius, direction, maxDistance, layerMask).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
        {
            var found = new List<Collider>();
            foreach (Collider c in Collider.all)
                if (inmask(c, layerMask) && c.live && c.overlaps(position, radius)) found.Add(c);
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1)
        {
            int n = 0;
            foreach (Collider c in Collider.all)
                if (n < results.Length && inmask(c, layerMask) && c.live && c.overlaps(position, radius)) results[n++] = c;
            return n;
        }
    }

    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public int layerMask;
        public int maxHits;

        public RaycastCommand(Vector3 from, Vector3 direction, float distance, int layerMask, int maxHits)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
            this.maxHits = maxHits;
        }

        // runs the rays at once; the returned handle is already complete
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                RaycastCommand c = commands[i];
                // Each command fills only results[i] with its nearest hit and maxHits is not used;
                // Unity gives every command maxHits consecutive slots in the results.
                Physics.Raycast(c.from, c.direction, out RaycastHit hit, c.distance, c.layerMask);
                results[i] = hit;
            }
            return default;
        }
    }
}
