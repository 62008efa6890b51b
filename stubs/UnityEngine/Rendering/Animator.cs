// Stand-in for Unity's UnityEngine.Animator: keeps its parameters (bools, triggers) so they can be read back; animates nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Animator : Behaviour
    {
        [SerializeField] bool m_ApplyRootMotion;
        [SerializeField] AnimatorCullingMode m_CullingMode;
        // Bools and triggers (a trigger is a bool that stays set until reset or consumed by a transition; none here).
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();

        public bool applyRootMotion { get => m_ApplyRootMotion; set => m_ApplyRootMotion = value; }
        public AnimatorCullingMode cullingMode { get => m_CullingMode; set => m_CullingMode = value; }

        // CRC-32 of the UTF-8 name: the same name always gives the same id.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public void SetBool(int id, bool value) => bools[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public bool GetBool(int id) => bools.TryGetValue(id, out bool v) && v;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetTrigger(int id) => bools[id] = true;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => bools[id] = false;
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
    }
}
