// Stand-in host side of Unity's input: the host presses and releases keys and mouse buttons and moves the mouse
// between frames (the example's press/release/tap/look commands and the tests call these).
using System;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static partial class UnityHost
    {
        // Key names: a d e f g q r s w space escape tab, and leftButton / rightButton for the mouse.
        public static void Press(string key) => Control(key).Press();
        public static void Release(string key) => Control(key).Release();
        public static void MoveMouse(Vector2 delta) => Mouse.current.delta.Accumulate(delta);

        static ButtonControl Control(string key)
        {
            Keyboard k = Keyboard.current;
            Mouse m = Mouse.current;
            switch (key)
            {
                case "a": return k.aKey;
                case "d": return k.dKey;
                case "e": return k.eKey;
                case "f": return k.fKey;
                case "g": return k.gKey;
                case "q": return k.qKey;
                case "r": return k.rKey;
                case "s": return k.sKey;
                case "w": return k.wKey;
                case "space": return k.spaceKey;
                case "escape": return k.escapeKey;
                case "tab": return k.tabKey;
                case "leftButton": return m.leftButton;
                case "rightButton": return m.rightButton;
                default: throw new ArgumentException("Unknown key: " + key, nameof(key));
            }
        }

        // Everything released, no mouse motion, cursor free and shown.
        static partial void ResetInput()
        {
            Keyboard.ResetCurrent();
            Mouse.ResetCurrent();
            EventSystem.ResetAll();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
