// Stand-in for the engine: simulated time. The player sets the frame time; nothing reads the
// wall clock, so runs repeat.
namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Length of a frame; the player sets it (1/60 s unless its script says otherwise).</summary>
        public static float frameTime = 1f / 60f;

        /// <summary>True while FixedUpdate runs: deltaTime then reads the fixed step.</summary>
        internal static bool inFixedStep;

        public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : frameTime; } }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>Simulated seconds since the player started.</summary>
        public static float time { get; internal set; }

        public static float realtimeSinceStartup { get { return time; } }

        public static int frameCount { get; internal set; }

        internal static void Reset()
        {
            frameTime = 1f / 60f;
            fixedDeltaTime = 0.02f;
            time = 0f;
            frameCount = 0;
            inFixedStep = false;
        }
    }
}
