// Stand-in for Unity's Time: frame time from the host's loop, fixed steps, the real clock since start.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static float frameDelta;
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Only the last frame's scaled delta; Unity smooths this value over recent frames.
        /// </summary>
        public static float smoothDeltaTime => frameDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float fixedTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float timeSinceLevelLoad => time - SceneManagement.SceneManager.LevelLoadTime;
        public static bool inFixedTimeStep { get; private set; }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            frameDelta = deltaTime = dt * timeScale;
            time += deltaTime;
        }
        /// <summary>
        /// Unlike Unity, where time reads as fixedTime inside a fixed step, time keeps the frame's
        /// value here.
        /// </summary>
        internal static void BeginFixed() { inFixedTimeStep = true; fixedTime += fixedDeltaTime; deltaTime = fixedDeltaTime; }
        internal static void EndFixed() { inFixedTimeStep = false; deltaTime = frameDelta; }
    }
}
