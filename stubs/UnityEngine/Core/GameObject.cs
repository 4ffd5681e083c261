// Stand-in for UnityEngine.GameObject: activity, layer, tag, components, messages, Find (see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tr;
        internal bool selfActive = true;
        internal bool activeCached;
        internal bool keepOnLoad;
        // Set on a root that must not be live: a Resources template, or a clone being built.
        internal bool isTemplate;
        internal bool isBuilding;
        internal bool dying;
        int layerIndex;
        string tagName = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            SetName(name);
            tr = new Transform();
            tr.owner = this;
            this.components.Add(tr);
            activeCached = true;
            Engine.RegisterObject(this);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    AddComponent(t);
                }
            }
        }

        public Transform transform
        {
            get { return tr; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return selfActive; }
        }

        public bool activeInHierarchy
        {
            get { return activeCached; }
        }

        public bool active
        {
            get { return activeCached; }
            set { SetActive(value); }
        }

        // Queries on a Resources template see it as its clones would be.
        internal bool ActiveForQueries
        {
            get
            {
                if (activeCached)
                {
                    return true;
                }
                for (Transform t = tr; t != null; t = t.parentTransform)
                {
                    GameObject g = t.owner;
                    if (!g.selfActive || g.dying || g.destroyed)
                    {
                        return false;
                    }
                    if (t.parentTransform == null)
                    {
                        return g.isTemplate;
                    }
                }
                return false;
            }
        }

        public void SetActive(bool value)
        {
            if (selfActive == value || destroyed)
            {
                return;
            }
            selfActive = value;
            Engine.RefreshActive(this);
        }

        public bool isStatic { get; set; }

        public int layer
        {
            get { return layerIndex; }
            // Any int is stored as the layer here, while Unity accepts only layers 0 to 31 and
            // reports an error for any other value.
            set { layerIndex = value; }
        }

        public string tag
        {
            get { return tagName; }
            // Any non-empty string is taken as the tag here, whereas Unity gives an error for a
            // tag that is not defined in the project.
            set { tagName = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool CompareTag(string tag)
        {
            return tagName == tag;
        }

        public UnityEngine.SceneManagement.Scene scene
        {
            get { return UnityEngine.SceneManagement.SceneManager.SceneOf(this); }
        }

        // Components

        public T AddComponent<T>() where T : Component
        {
            return (T)Engine.AddComponent(this, typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            return Engine.AddComponent(this, componentType);
        }

        public T GetComponent<T>()
        {
            Component c = GetComponent(typeof(T));
            return c == null ? default(T) : (T)(object)c;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && c.GetType().Name == type)
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            AddOwn(typeof(T), results);
        }

        public Component[] GetComponents(Type type)
        {
            List<Component> list = new List<Component>();
            AddOwn(type, list);
            return list.ToArray();
        }

        void AddOwn<T>(Type type, List<T> results)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c))
                {
                    results.Add((T)(object)c);
                }
            }
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            Component c = GetComponentInChildren(typeof(T), includeInactive);
            return c == null ? default(T) : (T)(object)c;
        }

        public Component GetComponentInChildren(Type type)
        {
            return GetComponentInChildren(type, false);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !ActiveForQueries)
            {
                return null;
            }
            Component own = GetComponent(type);
            if (own != null)
            {
                return own;
            }
            foreach (Transform child in tr.children)
            {
                Component c = child.gameObject.GetComponentInChildren(type, includeInactive);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(typeof(T), includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            GetComponentsInChildren(false, results);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(typeof(T), includeInactive, results);
        }

        public Component[] GetComponentsInChildren(Type type)
        {
            return GetComponentsInChildren(type, false);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            CollectInChildren(type, includeInactive, list);
            return list.ToArray();
        }

        void CollectInChildren<T>(Type type, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !ActiveForQueries)
            {
                return;
            }
            AddOwn(type, results);
            foreach (Transform child in tr.children)
            {
                child.gameObject.CollectInChildren(type, includeInactive, results);
            }
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Component c = GetComponentInParent(type: typeof(T), includeInactive: includeInactive);
            return c == null ? default(T) : (T)(object)c;
        }

        public Component GetComponentInParent(Type type)
        {
            return GetComponentInParent(type, false);
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = tr; t != null; t = t.parentTransform)
            {
                GameObject go = t.gameObject;
                if (includeInactive || go.ActiveForQueries)
                {
                    Component c = go.GetComponent(type);
                    if (c != null)
                    {
                        return c;
                    }
                }
            }
            return null;
        }

        public T[] GetComponentsInParent<T>()
        {
            return GetComponentsInParent<T>(false);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            for (Transform t = tr; t != null; t = t.parentTransform)
            {
                if (includeInactive || t.gameObject.ActiveForQueries)
                {
                    t.gameObject.AddOwn(typeof(T), list);
                }
            }
            return list.ToArray();
        }

        public Component[] GetComponentsInParent(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            for (Transform t = tr; t != null; t = t.parentTransform)
            {
                if (includeInactive || t.gameObject.ActiveForQueries)
                {
                    t.gameObject.AddOwn(type, list);
                }
            }
            return list.ToArray();
        }

        // Messages

        public void SendMessage(string methodName)
        {
            SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        }

        public void SendMessage(string methodName, object value)
        {
            SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            SendMessage(methodName, null, options);
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = Messages.SendToObject(this, methodName, value);
            Messages.CheckReceiver(received, methodName, options, this);
        }

        public void BroadcastMessage(string methodName)
        {
            BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver);
        }

        public void BroadcastMessage(string methodName, object parameter)
        {
            BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver);
        }

        public void BroadcastMessage(string methodName, SendMessageOptions options)
        {
            BroadcastMessage(methodName, null, options);
        }

        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            bool received = Broadcast(methodName, parameter);
            Messages.CheckReceiver(received, methodName, options, this);
        }

        bool Broadcast(string methodName, object parameter)
        {
            if (!activeCached)
            {
                return false;
            }
            bool received = Messages.SendToObject(this, methodName, parameter);
            foreach (Transform child in tr.children.ToArray())
            {
                if (child.gameObject.Broadcast(methodName, parameter))
                {
                    received = true;
                }
            }
            return received;
        }

        public void SendMessageUpwards(string methodName)
        {
            SendMessageUpwards(methodName, null, SendMessageOptions.RequireReceiver);
        }

        public void SendMessageUpwards(string methodName, object value)
        {
            SendMessageUpwards(methodName, value, SendMessageOptions.RequireReceiver);
        }

        public void SendMessageUpwards(string methodName, SendMessageOptions options)
        {
            SendMessageUpwards(methodName, null, options);
        }

        public void SendMessageUpwards(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            for (Transform t = tr; t != null; t = t.parentTransform)
            {
                if (Messages.SendToObject(t.gameObject, methodName, value))
                {
                    received = true;
                }
            }
            Messages.CheckReceiver(received, methodName, options, this);
        }

        // Scene queries (active scene objects only)

        public static GameObject Find(string name)
        {
            return Engine.FindGameObject(name);
        }

        public static GameObject FindWithTag(string tag)
        {
            return FindGameObjectWithTag(tag);
        }

        /// <summary>
        /// A tag that is not defined gives null here, unlike Unity, which throws UnityException.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in Engine.LiveObjects())
            {
                if (go.activeCached && go.tagName == tag)
                {
                    return go;
                }
            }
            return null;
        }

        /// <summary>
        /// A tag that is not defined gives an empty array here, where Unity throws UnityException.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            List<GameObject> list = new List<GameObject>();
            foreach (GameObject go in Engine.LiveObjects())
            {
                if (go.activeCached && go.tagName == tag)
                {
                    list.Add(go);
                }
            }
            return list.ToArray();
        }
    }
}
