// Stand-in for UnityEngine.Time: frame clock driven by PlayerLoop (see README).
namespace UnityEngine
{
    public static class Time
    {
        internal static double timeD;
        internal static double unscaledTimeD;
        internal static float frameDelta = 0.02f;
        internal static float unscaledFrameDelta = 0.02f;
        internal static int frames;
        static float fixedStep = 0.02f;
        static float scale = 1f;

        public static float time
        {
            get { return (float)timeD; }
        }

        public static float timeSinceLevelLoad
        {
            get { return (float)(timeD - SceneManagement.SceneManager.loadTime); }
        }

        public static float deltaTime
        {
            get { return frameDelta; }
        }

        public static float fixedTime
        {
            get { return (float)timeD; }
        }

        public static float fixedDeltaTime
        {
            get { return fixedStep; }
            set { fixedStep = value; }
        }

        public static float unscaledTime
        {
            get { return (float)unscaledTimeD; }
        }

        public static float unscaledDeltaTime
        {
            get { return unscaledFrameDelta; }
        }

        public static float smoothDeltaTime
        {
            get { return frameDelta; }
        }

        public static float realtimeSinceStartup
        {
            // Counts only the simulated steps added by Advance, not the wall clock as Unity does,
            // so it stays still between frames.
            get { return (float)unscaledTimeD; }
        }

        public static int frameCount
        {
            get { return frames; }
        }

        public static float timeScale
        {
            get { return scale; }
            set { scale = value; }
        }

        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        internal static void Advance()
        {
            frames++;
            // Every frame lasts exactly fixedDeltaTime, scaled by timeScale for deltaTime. In
            // Unity, deltaTime measures the real length of the last frame.
            unscaledFrameDelta = fixedStep;
            frameDelta = fixedStep * scale;
            unscaledTimeD += unscaledFrameDelta;
            timeD += frameDelta;
        }

        internal static void Reset()
        {
            timeD = 0;
            unscaledTimeD = 0;
            frames = 0;
            fixedStep = 0.02f;
            scale = 1f;
            frameDelta = 0.02f;
            unscaledFrameDelta = 0.02f;
        }
    }
}
