// Stand-in for Unity's Physics queries (ray, sphere and capsule casts, overlaps), RaycastHit, LayerMask and
// QueryTriggerInteraction. Colliders of active objects with the collider enabled take part; the geometry is
// done by the Jitter2 library. There is no simulation: only queries.
using System.Collections.Generic;
using Jitter2.Collision;
using Jitter2.LinearMath;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [System.Serializable]
    public struct LayerMask
    {
        [SerializeField] int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int value) => new LayerMask { m_Mask = value };
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// Unity gives the transform of the hit collider's attached Rigidbody when there is one,
        /// but this stub always gives the collider's own transform.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2); // every layer but "Ignore Raycast"
        static readonly List<Collider> found = new List<Collider>();

        internal static JVector J(Vector3 v) => new JVector(v.x, v.y, v.z);
        internal static JQuaternion J(Quaternion q) => new JQuaternion(q.x, q.y, q.z, q.w);
        internal static Vector3 U(JVector v) => new Vector3(v.X, v.Y, v.Z);

        // Colliders of active objects, enabled, on a layer in the mask; triggers unless told to ignore them
        // (UseGlobal means Unity's default, queries hit triggers).
        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            // Each query scans every collider found this way with no broad phase, unlike Unity's
            // physics scene, so a query's cost grows with the number of colliders.
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.enabled && ((1 << c.gameObject.layer) & mask) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        static bool Unit(Vector3 v, out JVector d)
        {
            d = J(v); float l = d.Length();
            if (!(l > 1e-9f)) return false;
            d *= 1f / l; return true;
        }

        static RaycastHit Hit(Collider c, JVector point, JVector normal, float distance) =>
            new RaycastHit { point = U(point), normal = U(normal), distance = distance, collider = c };

        // The query capsule between a and b (a sphere when they coincide).
        static void Query(Vector3 a, Vector3 b, float radius, out SupportPrimitives.Capsule s, out JVector p, out JQuaternion q)
        {
            JVector ja = J(a), axis = J(b) - ja; float h = axis.Length() * 0.5f;
            p = ja + axis * 0.5f;
            q = h > 1e-6f ? JQuaternion.CreateFromToRotation(JVector.UnitY, axis * (0.5f / h)) : JQuaternion.Identity;
            s = new SupportPrimitives.Capsule(System.MathF.Max(radius, 1e-5f), h);
        }

        // Nearest hit; a ray starting inside a collider does not hit it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            if (!Unit(direction, out var d)) return false;
            JVector o = J(origin); float best = maxDistance; bool any = false;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                c.Pose(out var s, out var p, out var q);
                if (NarrowPhase.RayCast(s, q, p, o, d, out float t, out var n) && t > 0f && t <= best)
                { best = t; any = true; hitInfo = Hit(c, o + d * t, n, t); }
            }
            return any;
        }

        // Sweeps the capsule a-b along direction. With results == null keeps the nearest hit in best, skipping
        // colliders overlapping at the start; otherwise fills results (initial overlaps: distance 0, point zero,
        // normal against the direction). Returns the number of hits.
        static int Cast(Vector3 a, Vector3 b, float radius, Vector3 direction, RaycastHit[] results, ref RaycastHit best, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            if (!Unit(direction, out var d)) return 0;
            Query(a, b, radius, out var qs, out var qp, out var qq);
            int n = 0; float nearest = maxDistance; JVector still = JVector.Zero;
            foreach (var c in Candidates(layerMask, qti))
            {
                if (results != null && n >= results.Length) break;
                c.Pose(out var s, out var p, out var q);
                if (!NarrowPhase.Sweep(s, qs, q, qq, p, qp, still, d, out var pa, out _, out var normal, out float t) || t > maxDistance) continue;
                if (results != null) results[n++] = t > 0f ? Hit(c, pa, normal, t) : Hit(c, JVector.Zero, -d, 0f);
                else if (t > 0f && t <= nearest) { nearest = t; best = Hit(c, pa, normal, t); n = 1; }
            }
            return n;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return Cast(origin, origin, radius, direction, null, ref hitInfo, maxDistance, layerMask, queryTriggerInteraction) > 0;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit unused = default;
            return Cast(origin, origin, radius, direction, results, ref unused, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit unused = default;
            return Cast(point1, point2, radius, direction, results, ref unused, maxDistance, layerMask, queryTriggerInteraction);
        }

        // Every collider touching the capsule a-b, gathered into `found`.
        static int Overlap(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction qti)
        {
            Query(a, b, radius, out var qs, out var qp, out var qq);
            found.Clear();
            foreach (var c in Candidates(layerMask, qti))
            {
                c.Pose(out var s, out var p, out var q);
                if (NarrowPhase.Overlap(s, qs, q, qq, p, qp)) found.Add(c);
            }
            return found.Count;
        }

        static Collider[] Take() { var r = found.ToArray(); found.Clear(); return r; }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Overlap(position, position, radius, layerMask, queryTriggerInteraction);
            return Take();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Overlap(point0, point1, radius, layerMask, queryTriggerInteraction);
            return Take();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = System.Math.Min(Overlap(point0, point1, radius, layerMask, queryTriggerInteraction), results.Length);
            found.CopyTo(0, results, 0, n); found.Clear();
            return n;
        }
    }
}
