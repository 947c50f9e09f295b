// Stand-in for UnityEngine's Time: frame time kept by EngineLoop.
namespace UnityEngine
{
    public static class Time
    {
        private static float s_DeltaTime;
        private static double s_Time;
        internal static bool s_InFixedStep;

        /// <summary>Scaled seconds at the start of this frame.</summary>
        public static float time => (float)s_Time;

        /// <summary>Scaled seconds of the last frame (the fixed step inside FixedUpdate).</summary>
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static int frameCount { get; private set; }

        public static float timeScale { get; set; } = 1f;

        internal static void BeginFrame(float dt)
        {
            if (dt < 0f) dt = 0f;
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            s_DeltaTime = dt * timeScale;
            s_Time += s_DeltaTime;
        }

        // The clock and the frame count run on across a new world, as Unity's does for the life of the process.
        internal static void Reset()
        {
            s_DeltaTime = 0f;
            unscaledDeltaTime = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            s_InFixedStep = false;
        }
    }
}
