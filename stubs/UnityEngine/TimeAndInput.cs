// Stand-in for the Unity engine's Time and Input. The engine can't run here: the host sets these for each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time;
        public static float unscaledTime;
        public static float fixedDeltaTime = 0.02f;
        public static float timeScale = 1f;
        public static int frameCount;
    }

    public enum KeyCode
    {
        Space, W, A, S, D, UpArrow, DownArrow, LeftArrow, RightArrow, LeftControl, JoystickButton0
    }

    public static class Input
    {
        // Keys pressed this frame, and keys held down.
        public static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
    }
}
