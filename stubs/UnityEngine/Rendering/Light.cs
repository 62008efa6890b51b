// Stand-in for Unity's UnityEngine.Light: keeps its type (a point light when added) and intensity; lights nothing.
namespace UnityEngine
{
    public enum LightType { Directional = 1, Point = 2 }

    public class Light : Behaviour
    {
        [SerializeField] LightType m_Type = LightType.Point;
        [SerializeField] float m_Intensity = 1f;
        public LightType type { get => m_Type; set => m_Type = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
    }
}
