// Stand-in for the engine: the input devices, driven by the player's script. A key pressed or
// released is reported by GetKeyDown / GetKeyUp for the one frame that follows.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        Escape = 27,
        Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5,
        A = 97, C = 99, D, G = 103, I = 105, P = 112, R = 114, S, T, W = 119, Z = 122,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, PageUp = 280, PageDown,
        F1 = 282,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> released = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        /// <summary>Pointer position in pixels, origin at the bottom-left of the screen.</summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return released.Contains(key); }

        /// <summary>The value the player last set for the axis, 0 if never set.</summary>
        public static float GetAxis(string axisName)
        {
            return axes.TryGetValue(axisName, out float v) ? v : 0f;
        }

        /// <summary>Player: presses a key (a no-op if it is already held).</summary>
        public static void PressKey(KeyCode key)
        {
            if (held.Add(key))
                pressed.Add(key);
        }

        /// <summary>Player: releases a key (a no-op if it is not held).</summary>
        public static void ReleaseKey(KeyCode key)
        {
            if (held.Remove(key))
                released.Add(key);
        }

        /// <summary>Player: sets an axis; it keeps the value until set again.</summary>
        public static void SetAxis(string axisName, float value)
        {
            axes[axisName] = value;
        }

        /// <summary>End of a frame: presses and releases have been seen.</summary>
        internal static void EndFrame()
        {
            pressed.Clear();
            released.Clear();
        }

        internal static void Reset()
        {
            held.Clear();
            pressed.Clear();
            released.Clear();
            axes.Clear();
            mousePosition = Vector3.zero;
        }
    }
}
