// Stand-in for UnityEngine.Resources: a registry the host fills in code, with prefab templates (see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        struct Entry
        {
            public string path;
            public Object asset;
        }

        static readonly List<Entry> entries = new List<Entry>();

        static string Normalize(string path)
        {
            return (path ?? "").Replace('\\', '/').Trim('/');
        }

        // Host API: makes an asset loadable at a path (no extension, '/' separated).
        public static void Register(string path, Object asset)
        {
            Entry e;
            e.path = Normalize(path);
            e.asset = asset;
            // A later asset of the same kind at the same path replaces the earlier one.
            entries.RemoveAll(x => x.path == e.path && x.asset != null && asset != null && x.asset.GetType() == asset.GetType());
            entries.Add(e);
        }

        // Host API: a new prefab template root registered at path. It and everything parented under it
        // get no messages, are never active in the hierarchy and are not found by Find/FindObjectsOfType.
        // Parent new objects under it before adding components to them.
        public static GameObject CreatePrefab(string path)
        {
            string p = Normalize(path);
            GameObject go = new GameObject(p.Substring(p.LastIndexOf('/') + 1));
            go.isTemplate = true;
            Engine.RefreshActive(go);
            Register(p, go);
            return go;
        }

        // Host API: empties the registry and destroys the templates.
        public static void Clear()
        {
            foreach (Entry e in entries)
            {
                GameObject go = e.asset as GameObject;
                if (go != null && go.isTemplate)
                {
                    Engine.DestroyNow(go);
                }
            }
            entries.Clear();
        }

        static Object As(Object asset, Type type)
        {
            if (!Object.IsAlive(asset))
            {
                return null;
            }
            if (type.IsInstanceOfType(asset))
            {
                return asset;
            }
            GameObject go = asset as GameObject;
            if (go != null && typeof(Component).IsAssignableFrom(type))
            {
                return go.GetComponent(type);
            }
            return null;
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            string p = Normalize(path);
            foreach (Entry e in entries)
            {
                if (string.Equals(e.path, p, StringComparison.OrdinalIgnoreCase))
                {
                    Object found = As(e.asset, systemTypeInstance);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        public static Object[] LoadAll(string path)
        {
            return LoadAll(path, typeof(Object));
        }

        // Every registered asset at path or in the folder path (subfolders too), in registration order.
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string p = Normalize(path);
            List<Object> found = new List<Object>();
            foreach (Entry e in entries)
            {
                bool inside = p.Length == 0 || string.Equals(e.path, p, StringComparison.OrdinalIgnoreCase)
                    || e.path.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase);
                if (inside)
                {
                    Object o = As(e.asset, systemTypeInstance);
                    if (o != null)
                    {
                        found.Add(o);
                    }
                }
            }
            return found.ToArray();
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            Object[] all = LoadAll(path, typeof(T));
            T[] result = new T[all.Length];
            for (int i = 0; i < all.Length; i++)
            {
                result[i] = (T)all[i];
            }
            return result;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> list = new List<T>();
            foreach (Entry e in entries)
            {
                T t = As(e.asset, typeof(T)) as T;
                if (t != null)
                {
                    list.Add(t);
                }
            }
            list.AddRange(Object.FindObjectsOfType<T>());
            return list.ToArray();
        }

        public static void UnloadAsset(Object assetToUnload)
        {
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation op = new AsyncOperation();
            op.Finish();
            return op;
        }
    }
}
