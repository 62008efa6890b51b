// Stand-in for Unity's UnityEngine.Camera: keeps its settings and projects points onto a 1920x1080 screen; renders nothing.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        [SerializeField] float m_FieldOfView = 60f;
        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public int pixelWidth => 1920;
        public int pixelHeight => 1080;

        // The first enabled camera on an active object.
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c != null && c.enabled) return c;
                return null;
            }
        }

        // Perspective projection: x, y in pixels from the bottom left, z the depth along the camera's forward.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = Mathf.Abs(p.z) < 1e-6f ? (p.z < 0f ? -1e-6f : 1e-6f) : p.z;
            float t = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad), w = pixelWidth, h = pixelHeight;
            return new Vector3((1f + p.x / (z * t * (w / h))) * 0.5f * w, (1f + p.y / (z * t)) * 0.5f * h, p.z);
        }
    }
}
