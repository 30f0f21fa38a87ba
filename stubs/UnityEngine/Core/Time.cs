// Stand-in for the engine's clock (UnityEngine.Time): advanced only by StandInPlayer.Frame. Inside
// FixedUpdate and the physics step, deltaTime reads the fixed step, as in the engine.
namespace UnityEngine
{
    public static partial class Time
    {
        /// <summary>
        /// Clock values advanced by StandInPlayer.Frame; unlike Unity, realtimeSinceStartup reads
        /// this frame clock rather than wall time, and smoothDeltaTime returns deltaTime
        /// unsmoothed.
        /// </summary>
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float unscaledTime { get; internal set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        private static float frameDeltaTime;

        public static float deltaTime
        {
            get => inFixedTimeStep ? fixedDeltaTime : frameDeltaTime;
            internal set => frameDeltaTime = value;
        }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime => deltaTime;
        public static float fixedTime { get; internal set; }
        public static float fixedUnscaledTime => fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static float timeSinceLevelLoad => time - StandInPlayer.LevelLoadTime;
        public static bool inFixedTimeStep { get; internal set; }
    }
}
