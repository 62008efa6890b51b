// Stand-in for Unity's Input System devices (Keyboard, Mouse) and their controls, fed by the host between frames.
// A press made before frame N reads wasPressedThisFrame only in frame N; a mouse delta is read only in the next frame.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool m_Pressed;
        int m_PressFrame = -1;
        public bool isPressed => m_Pressed;
        public bool wasPressedThisFrame => Time.frameCount == m_PressFrame;
        internal void Press() { if (!m_Pressed) { m_Pressed = true; m_PressFrame = Time.frameCount + 1; } }
        internal void Release() => m_Pressed = false;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        Vector2 m_Value;
        int m_Frame = -1;
        public Vector2 ReadValue() => Time.frameCount == m_Frame ? m_Value : Vector2.zero;
        // Deltas given before the same frame add up.
        internal void Accumulate(Vector2 delta)
        {
            if (m_Frame != Time.frameCount + 1) { m_Value = Vector2.zero; m_Frame = Time.frameCount + 1; }
            m_Value += delta;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; private set; } = new Keyboard();
        internal static void ResetCurrent() => current = new Keyboard();

        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl eKey { get; } = new KeyControl();
        public KeyControl fKey { get; } = new KeyControl();
        public KeyControl gKey { get; } = new KeyControl();
        public KeyControl qKey { get; } = new KeyControl();
        public KeyControl rKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl tabKey { get; } = new KeyControl();
    }

    public class Mouse
    {
        public static Mouse current { get; private set; } = new Mouse();
        internal static void ResetCurrent() => current = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control delta { get; } = new Vector2Control();
    }
}
