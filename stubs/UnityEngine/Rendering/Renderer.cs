// Stand-in for Unity's renderers and what they draw with (Renderer, MeshRenderer, MeshFilter, Mesh, Material, LineRenderer):
// they keep their state and draw nothing.
namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        // Unity hands out and takes copies of the array.
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class Mesh : Object
    {
        public int subMeshCount { get; set; } = 1;
    }

    public class Material : Object
    {
        // Unity makes materials from a shader; here the host names a blank one.
        public Material(string name) { this.name = name; }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        [SerializeField] bool m_UseWorldSpace = true;
        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public int positionCount
        {
            get => m_Positions.Length;
            set => System.Array.Resize(ref m_Positions, Mathf.Max(0, value));
        }
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) =>
            System.Array.Copy(positions, m_Positions, Mathf.Min(positions.Length, m_Positions.Length));
    }
}
