// Stand-in for the engine's player loop, driven one frame at a time by the host (see README).
using System;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        // One frame: scene load, Start, FixedUpdate, physics, Update, coroutines, Invoke, LateUpdate,
        // camera callbacks, end-of-frame coroutines, deferred Destroy.
        public static void RunFrame()
        {
            Time.Advance();
            SceneManagement.SceneManager.RunPendingLoads();
            Engine.RunStarts();
            if (Time.timeScale > 0f)
            {
                Engine.RunFixedUpdate();
                Physics.Simulate(Time.fixedDeltaTime);
                Coroutines.Run(Coroutines.Fixed);
            }
            Engine.RunStarts();
            Engine.RunUpdate();
            Coroutines.Run(Coroutines.NextFrame);
            Invokes.Run();
            Engine.RunLateUpdate();
            Camera.RunRenderCallbacks();
            Coroutines.Run(Coroutines.EndOfFrame);
            Engine.ProcessDestroys();
            Engine.Compact();
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                RunFrame();
            }
        }

        // Runs frames until the game time has advanced by at least the given seconds.
        public static void RunSeconds(float seconds)
        {
            double end = Time.timeD + seconds - 1e-6;
            while (Time.timeD < end)
            {
                RunFrame();
            }
        }

        // Sends OnApplicationQuit to every active object, as the engine does when the game quits.
        public static void SendApplicationQuit()
        {
            Engine.SendToAll("OnApplicationQuit");
        }

        // Destroys every object (DontDestroyOnLoad ones too, not Resources templates), stops coroutines and
        // invokes, drops pending scene loads and sceneLoaded handlers, and resets Time.
        public static void Reset()
        {
            Engine.DestroyAll();
            Engine.ResetQueues();
            Coroutines.Clear();
            Invokes.Clear();
            SceneManagement.SceneManager.Reset();
            Application.Reset();
            Time.Reset();
            Physics.Reset();
        }
    }
}
