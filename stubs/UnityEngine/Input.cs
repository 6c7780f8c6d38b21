// Stand-in for the Unity engine (UnityEngine): keys, mouse buttons and the scroll wheel, set by the host instead of a device, written for this project. Not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();

        static float scroll;

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);

        public static Vector2 mouseScrollDelta => new Vector2(0f, scroll);

        // Stand-in only: the host sets keys between frames.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down) held.Add(key);
            else held.Remove(key);
        }

        // Notches scrolled, seen by the next frame only.
        public static void SetScroll(float notches) => scroll = notches;

        // Called by HostLoop after each frame.
        public static void EndFrame()
        {
            before.Clear();
            before.UnionWith(held);
            scroll = 0f;
        }
    }
}
