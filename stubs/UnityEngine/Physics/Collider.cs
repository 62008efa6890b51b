// Stand-in for Unity's Collider, BoxCollider and CapsuleCollider: shapes posed by their transform that the
// Physics queries test against. The geometry is done by the Jitter2 library.
using Jitter2.Collision;
using Jitter2.LinearMath;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }

        // Either of Jitter2's box or capsule, in the collider's local frame.
        internal struct Shape : ISupportMappable
        {
            public bool IsBox; public SupportPrimitives.Box B; public SupportPrimitives.Capsule C;
            public void SupportMap(in JVector d, out JVector r) { if (IsBox) B.SupportMap(d, out r); else C.SupportMap(d, out r); }
            public void GetCenter(out JVector p) => p = JVector.Zero;
        }

        // World pose from the current transform (computed on every query, so never stale).
        internal abstract void Pose(out Shape s, out JVector position, out JQuaternion rotation);

        // World-space AABB; empty when the collider is disabled or its object inactive.
        public Bounds bounds
        {
            get
            {
                if (!m_Enabled || !gameObject.activeInHierarchy) return default;
                Pose(out var s, out var p, out var q);
                float Ext(JVector d) { s.SupportMap(JVector.ConjugatedTransform(d, q), out var r); return JVector.Dot(JVector.Transform(r, q), d); }
                return new Bounds(Physics.U(p), new Vector3(2 * Ext(JVector.UnitX), 2 * Ext(JVector.UnitY), 2 * Ext(JVector.UnitZ)));
            }
        }

        // The point itself when inside, else the nearest point on the surface.
        public Vector3 ClosestPoint(Vector3 position)
        {
            Pose(out var s, out var p, out var q);
            var local = JVector.ConjugatedTransform(Physics.J(position) - p, q);
            if (NarrowPhase.PointTest(s, local)) return position;
            var point = new SupportPrimitives.Point();
            if (!NarrowPhase.Distance(s, point, JQuaternion.Identity, local, out var a, out _, out _, out _)) return position;
            return Physics.U(JVector.Transform(a, q) + p);
        }

        internal static float Abs(float v) => System.MathF.Abs(v);
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = new Vector3(1f, 1f, 1f);
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override void Pose(out Shape s, out JVector position, out JQuaternion rotation)
        {
            Transform t = transform; Vector3 k = t.lossyScale;
            var h = new JVector(Abs(m_Size.x * k.x), Abs(m_Size.y * k.y), Abs(m_Size.z * k.z)) * 0.5f;
            s = new Shape { IsBox = true, B = new SupportPrimitives.Box(new JVector(System.MathF.Max(h.X, 1e-5f), System.MathF.Max(h.Y, 1e-5f), System.MathF.Max(h.Z, 1e-5f))) };
            position = Physics.J(t.TransformPoint(m_Center));
            rotation = Physics.J(t.rotation);
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] int m_Direction = 1;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; } // 0 = X, 1 = Y, 2 = Z

        // Radius scales with the larger of the two other axes' scale, height with the axis' own scale.
        internal override void Pose(out Shape s, out JVector position, out JQuaternion rotation)
        {
            Transform t = transform; Vector3 k = t.lossyScale;
            float x = Abs(k.x), y = Abs(k.y), z = Abs(k.z), r = 0.70710678f;
            float axis = m_Direction == 0 ? x : m_Direction == 2 ? z : y;
            float other = m_Direction == 0 ? System.MathF.Max(y, z) : m_Direction == 2 ? System.MathF.Max(x, y) : System.MathF.Max(x, z);
            float rad = System.MathF.Max(Abs(m_Radius) * other, 1e-5f);
            s = new Shape { C = new SupportPrimitives.Capsule(rad, System.MathF.Max(0f, Abs(m_Height) * axis * 0.5f - rad)) };
            position = Physics.J(t.TransformPoint(m_Center));
            // Jitter2's capsule runs along Y; turn it onto X or Z when asked.
            var local = m_Direction == 0 ? new JQuaternion(0, 0, -r, r) : m_Direction == 2 ? new JQuaternion(r, 0, 0, r) : JQuaternion.Identity;
            rotation = Physics.J(t.rotation) * local;
        }
    }
}
