// Stand-in for UnityEngine.SceneManagement: scenes registered by name as builder methods (see README).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        internal int handleValue;

        internal Scene(int handle)
        {
            handleValue = handle;
        }

        public int handle
        {
            get { return handleValue; }
        }

        public string name
        {
            get { return SceneManager.Data(handleValue).name; }
            set { SceneManager.Data(handleValue).name = value; }
        }

        public string path
        {
            // A fixed folder built from the name. Unity reports the scene asset's real path.
            get { return "Assets/Scenes/" + name + ".unity"; }
        }

        public int buildIndex
        {
            get { return SceneManager.Data(handleValue).buildIndex; }
        }

        public bool isLoaded
        {
            get { return SceneManager.Data(handleValue).loaded; }
        }

        public bool IsValid()
        {
            return handleValue != 0;
        }

        public int rootCount
        {
            get { return GetRootGameObjects().Length; }
        }

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (!isLoaded)
            {
                return;
            }
            foreach (GameObject go in Engine.Roots())
            {
                if (!go.isTemplate && SceneManager.SceneOf(go).handleValue == handleValue)
                {
                    rootGameObjects.Add(go);
                }
            }
        }

        public static bool operator ==(Scene a, Scene b)
        {
            return a.handleValue == b.handleValue;
        }

        public static bool operator !=(Scene a, Scene b)
        {
            return a.handleValue != b.handleValue;
        }

        public override bool Equals(object other)
        {
            return other is Scene && ((Scene)other).handleValue == handleValue;
        }

        public override int GetHashCode()
        {
            return handleValue;
        }
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public string name;
            public int buildIndex;
            public bool loaded;
        }

        sealed class PendingLoad
        {
            public string name;
            public LoadSceneMode mode;
            public AsyncOperation operation;
        }

        static readonly List<KeyValuePair<string, Action>> builders = new List<KeyValuePair<string, Action>>();
        static readonly Dictionary<int, SceneData> scenes = new Dictionary<int, SceneData>();
        static readonly List<PendingLoad> pending = new List<PendingLoad>();
        static readonly SceneData invalid = new SceneData { name = null, buildIndex = -1 };
        const int keptHandle = -1;
        static int nextHandle = 1;
        static int activeHandle;
        internal static double loadTime;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            scenes[keptHandle] = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };
            activeHandle = NewScene("", -1);
        }

        static int NewScene(string name, int buildIndex)
        {
            int h = nextHandle++;
            scenes[h] = new SceneData { name = name, buildIndex = buildIndex, loaded = true };
            return h;
        }

        internal static SceneData Data(int handle)
        {
            SceneData d;
            return scenes.TryGetValue(handle, out d) ? d : invalid;
        }

        internal static Scene SceneOf(GameObject go)
        {
            GameObject root = go.transform.root.gameObject;
            return new Scene(root.keepOnLoad || root.isTemplate ? keptHandle : activeHandle);
        }

        // Host API: a scene is a method that creates its objects; its build index is the registration order.
        public static void RegisterScene(string name, Action build)
        {
            for (int i = 0; i < builders.Count; i++)
            {
                if (builders[i].Key == name)
                {
                    builders[i] = new KeyValuePair<string, Action>(name, build);
                    return;
                }
            }
            builders.Add(new KeyValuePair<string, Action>(name, build));
        }

        public static int sceneCount
        {
            // Always 1, even after additive loads. Unity counts every loaded scene.
            get { return 1; }
        }

        public static int sceneCountInBuildSettings
        {
            get { return builders.Count; }
        }

        public static Scene GetActiveScene()
        {
            return new Scene(activeHandle);
        }

        public static bool SetActiveScene(Scene scene)
        {
            // Never changes the active scene and never raises activeSceneChanged. It only reports
            // whether the scene is already active. Unity switches to any loaded scene.
            return scene.handleValue == activeHandle;
        }

        public static Scene GetSceneAt(int index)
        {
            // The index is ignored and the active scene is returned. Unity throws for an index out
            // of range.
            return GetActiveScene();
        }

        public static Scene GetSceneByName(string name)
        {
            return Data(activeHandle).name == name ? GetActiveScene() : new Scene(0);
        }

        static string NameOf(int buildIndex)
        {
            return buildIndex >= 0 && buildIndex < builders.Count ? builders[buildIndex].Key : null;
        }

        static int IndexOf(string name)
        {
            for (int i = 0; i < builders.Count; i++)
            {
                if (builders[i].Key == name)
                {
                    return i;
                }
            }
            return -1;
        }

        public static void LoadScene(string sceneName)
        {
            LoadSceneAsync(sceneName, LoadSceneMode.Single);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            LoadSceneAsync(sceneName, mode);
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            LoadSceneAsync(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            LoadSceneAsync(NameOf(sceneBuildIndex), mode);
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            return LoadSceneAsync(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            return LoadSceneAsync(NameOf(sceneBuildIndex), mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            return LoadSceneAsync(sceneName, LoadSceneMode.Single);
        }

        // The load happens at the start of the next frame (PlayerLoop.RunFrame).
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (sceneName == null || IndexOf(sceneName) < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            PendingLoad load = new PendingLoad();
            load.name = sceneName;
            load.mode = mode;
            load.operation = new AsyncOperation();
            pending.Add(load);
            return load.operation;
        }

        internal static void RunPendingLoads()
        {
            if (pending.Count == 0)
            {
                return;
            }
            PendingLoad[] loads = pending.ToArray();
            pending.Clear();
            foreach (PendingLoad load in loads)
            {
                if (!load.operation.allowSceneActivation)
                {
                    load.operation.progressValue = 0.9f;
                    pending.Add(load);
                    continue;
                }
                Load(load.name, load.mode);
                load.operation.Finish();
            }
        }

        // Host API: loads a scene at once (LoadSceneMode.Single).
        public static void LoadSceneNow(string sceneName)
        {
            if (IndexOf(sceneName) < 0)
            {
                throw new ArgumentException("Scene '" + sceneName + "' is not registered");
            }
            Load(sceneName, LoadSceneMode.Single);
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            int index = IndexOf(sceneName);
            Scene old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject root in Engine.Roots())
                {
                    if (!root.keepOnLoad && !root.isTemplate && (root.hideFlags & HideFlags.DontSave) == 0)
                    {
                        Engine.DestroyNow(root);
                    }
                }
                Data(old.handleValue).loaded = false;
                activeHandle = NewScene(sceneName, index);
                loadTime = Time.timeD;
                if (sceneUnloaded != null)
                {
                    sceneUnloaded(old);
                }
            }
            // An additive load makes no new scene here: its objects join the current active scene,
            // and sceneLoaded gets that scene. Unity loads additive content into a separate scene.
            Scene loaded = mode == LoadSceneMode.Single ? GetActiveScene() : new Scene(activeHandle);
            try
            {
                Engine.BuildDeferred(builders[index].Value);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            if (mode == LoadSceneMode.Single && activeSceneChanged != null)
            {
                activeSceneChanged(old, loaded);
            }
            if (sceneLoaded != null)
            {
                foreach (UnityAction<Scene, LoadSceneMode> handler in sceneLoaded.GetInvocationList())
                {
                    try
                    {
                        handler(loaded, mode);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        internal static void Reset()
        {
            pending.Clear();
            scenes.Clear();
            scenes[keptHandle] = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };
            activeHandle = NewScene("", -1);
            loadTime = 0;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}
