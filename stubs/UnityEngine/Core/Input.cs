// Stand-in for UnityEngine's Input (old input manager): keys (mouse buttons as KeyCode.Mouse0..) the host presses and releases.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        // Presses and releases since the last frame began; they show as Down/Up during the next frame.
        private static readonly HashSet<KeyCode> s_PressedSince = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_ReleasedSince = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();

        /// <summary>Stand-in host API: holds a key (or mouse button) down from the next frame on.</summary>
        public static void Press(KeyCode key)
        {
            if (s_Held.Add(key)) s_PressedSince.Add(key);
        }

        /// <summary>Stand-in host API: lets a held key go; GetKeyUp is true during the next frame.</summary>
        public static void Release(KeyCode key)
        {
            if (s_Held.Remove(key)) s_ReleasedSince.Add(key);
        }

        internal static void BeginFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            s_Down.UnionWith(s_PressedSince);
            s_Up.UnionWith(s_ReleasedSince);
            s_PressedSince.Clear();
            s_ReleasedSince.Clear();
        }

        internal static void Reset()
        {
            s_Held.Clear();
            s_PressedSince.Clear();
            s_ReleasedSince.Clear();
            s_Down.Clear();
            s_Up.Clear();
        }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key) || s_Down.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);

        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);

    }
}
