// Stand-in for Unity's Transform and RectTransform: hierarchy, local/world position, rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Vector3 m_LP = Vector3.zero, m_LS = Vector3.one;
        internal Quaternion m_LR = Quaternion.identity;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition { get => m_LP; set => m_LP = value; }
        public Quaternion localRotation { get => m_LR; set => m_LR = value; }
        public Vector3 localScale { get => m_LS; set => m_LS = value; }
        public Vector3 localEulerAngles { get => m_LR.eulerAngles; set => m_LR = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_Parent == null ? m_LP : m_Parent.TransformPoint(m_LP);
            set => m_LP = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LR : m_Parent.rotation * m_LR;
            set => m_LR = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_Parent == null ? m_LS : Vector3.Scale(m_Parent.lossyScale, m_LS);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_LP, m_LR, m_LS);
                return m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_LP + m_LR * Vector3.Scale(m_LS, position);
            return m_Parent == null ? p : m_Parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            return Div(Quaternion.Inverse(m_LR) * (p - m_LP), m_LS);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        static Vector3 Div(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        public Transform parent { get => m_Parent; set => SetParent(value); }
        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list here. Unity
        /// throws a UnityException reporting the transform child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        // Each path segment names a direct child (inactive ones too).
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_Children) if (c.m_GameObject.m_Name == part) { next = c; break; }
                if ((t = next) == null) return null;
            }
            return t;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent != null && parent.IsChildOf(this)) { Debug.LogError("Cannot make a transform a child of itself or of its own children."); return; }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            GameObject oldRoot = root.m_GameObject;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            if (parent != null) parent.m_Children.Add(this);
            else m_GameObject.m_Scene = oldRoot.m_Prefab ? UnityHost.s_Active : oldRoot.m_Scene;
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                m_LS = parent == null ? ws : Div(ws, parent.lossyScale);
            }
            UnityHost.RefreshTree(m_GameObject);
        }
    }

    public sealed class RectTransform : Transform
    {
        internal Vector2 m_Size;
        public Vector2 anchoredPosition { get => new Vector2(m_LP.x, m_LP.y); set => m_LP = new Vector3(value.x, value.y, m_LP.z); }
        public Vector2 sizeDelta { get => m_Size; set => m_Size = value; }
        // Pivot and anchors at the centre: the rect is centred on the transform's position.
        public Rect rect => new Rect(-m_Size.x * 0.5f, -m_Size.y * 0.5f, m_Size.x, m_Size.y);
    }
}
