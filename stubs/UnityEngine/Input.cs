// Stand-in for the engine's Input: keys and the mouse wheel set through StandIn.SetKey / SetMouseScroll, sampled per frame.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only a few of Unity's KeyCode members are declared in this stub, so other keys cannot be
    /// named through this enum.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Space = 32,
        A = 97,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        Q = 113,
        R = 114,
        S = 115,
        V = 118,
        W = 119,
        X = 120,
        LeftShift = 304,
        LeftControl = 306,
        Mouse0 = 323,
        Mouse1 = 324
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Prev = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        internal static Vector2 s_PendingScroll;
        private static Vector2 s_Scroll;

        public static Vector2 mouseScrollDelta => s_Scroll;

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);

        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);

        // Called by the driver at the start of every frame.
        internal static void Sample()
        {
            s_Down.Clear();
            s_Up.Clear();
            foreach (KeyCode k in s_Held)
            {
                if (!s_Prev.Contains(k))
                {
                    s_Down.Add(k);
                }
            }
            foreach (KeyCode k in s_Prev)
            {
                if (!s_Held.Contains(k))
                {
                    s_Up.Add(k);
                }
            }
            s_Prev.Clear();
            s_Prev.UnionWith(s_Held);
            s_Scroll = s_PendingScroll;
            s_PendingScroll = Vector2.zero;
        }
    }
}
