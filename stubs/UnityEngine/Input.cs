// Stand-in for the Unity engine's input, time and screen (Input, KeyCode, Time, Screen): answers from the harness's frames.
using System.Diagnostics;
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, H = 104, KeypadEnter = 271,
        F3 = 284, F4, F5, F6, F7, F8, F9, F10, F11,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Steuerung.taste == key;
        public static bool GetKey(KeyCode key) => Steuerung.taste == key
            || Steuerung.strg && (key == KeyCode.LeftControl || key == KeyCode.RightControl)
            || Steuerung.umschalt && (key == KeyCode.LeftShift || key == KeyCode.RightShift);
    }

    public static class Time
    {
        static readonly Stopwatch uhr = Stopwatch.StartNew();
        internal static float szeneAb;
        public static float realtimeSinceStartup => (float)uhr.Elapsed.TotalSeconds;
        /// <summary>
        /// Reads the live stopwatch on each call, so it moves within a frame, unlike Unity's
        /// Time.time, which stays fixed for the frame.
        /// </summary>
        public static float time => realtimeSinceStartup;
        public static float unscaledTime => realtimeSinceStartup;
        public static float timeSinceLevelLoad => realtimeSinceStartup - szeneAb;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width = 1280, height = 800;
    }
}
