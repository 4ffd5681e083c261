// Stand-in for the engine's object registry and lifecycle: activation, Start, Update, Destroy (see README).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Engine holds every GameObject in one registry, along with lists of the components that have
    /// FixedUpdate, Update or LateUpdate, a Start queue and a timed destroy queue.
    /// ActivateComponent wakes a component in steps: it binds the update calls and sends Awake
    /// once, sends OnEnable if the component is enabled, then queues it for Start. RunStarts
    /// delivers Start, and RunCalls runs update calls only for components that have started. Each
    /// object caches whether it is active in activeCached, and RefreshActive recomputes that down
    /// the hierarchy: it marks a whole newly active subtree active before waking any of it, and
    /// sends OnDisable when an object goes inactive. Destroyed objects are marked at once but stay
    /// in the lists until Compact, and while BuildDeferred runs, new objects stay asleep until the
    /// builder returns.
    /// </summary>
    internal static class Engine
    {
        struct DestroyRequest
        {
            public Object target;
            public double due;
        }

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Component> fixedUpdaters = new List<Component>();
        static readonly List<Component> updaters = new List<Component>();
        static readonly List<Component> lateUpdaters = new List<Component>();
        static List<Component> pendingStart = new List<Component>();
        static readonly List<DestroyRequest> pendingDestroy = new List<DestroyRequest>();
        static bool needsCompact;
        // While a scene builder runs, new objects wait here and wake (Awake, OnEnable) when it returns.
        static List<GameObject> deferred;

        internal static void RegisterObject(GameObject go)
        {
            objects.Add(go);
            if (deferred != null)
            {
                go.isBuilding = true;
                go.activeCached = false;
                deferred.Add(go);
            }
        }

        internal static bool IsDeferring
        {
            get { return deferred != null; }
        }

        internal static void BuildDeferred(Action build)
        {
            List<GameObject> outer = deferred;
            List<GameObject> mine = new List<GameObject>();
            deferred = mine;
            try
            {
                build();
            }
            finally
            {
                deferred = outer;
                WakeBuilt(mine);
            }
        }

        // Like a scene load: every built object is active first, then Awake/OnEnable go out object by object.
        static void WakeBuilt(List<GameObject> built)
        {
            foreach (GameObject go in built)
            {
                go.isBuilding = false;
            }
            List<GameObject> ordered = new List<GameObject>(built);
            ordered.RemoveAll(g => g.destroyed);
            ordered.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
            foreach (GameObject go in ordered)
            {
                go.activeCached = ComputeActive(go);
            }
            foreach (GameObject go in ordered)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.destroyed && go.activeCached && !c.awoken)
                    {
                        ActivateComponent(c);
                    }
                }
            }
        }

        static int Depth(GameObject go)
        {
            int d = 0;
            for (Transform t = go.tr.parentTransform; t != null; t = t.parentTransform)
            {
                d++;
            }
            return d;
        }

        internal static IEnumerable<GameObject> LiveObjects()
        {
            for (int i = 0; i < objects.Count; i++)
            {
                GameObject go = objects[i];
                if (!go.destroyed)
                {
                    yield return go;
                }
            }
        }

        internal static List<GameObject> Roots()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in objects)
            {
                if (!go.destroyed && go.tr.parentTransform == null)
                {
                    roots.Add(go);
                }
            }
            return roots;
        }

        // Components

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (!Object.IsAlive(go))
            {
                throw new NullReferenceException("AddComponent on a destroyed GameObject");
            }
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (type == typeof(Transform))
            {
                return go.tr;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (needed != null && go.GetComponent(needed) == null)
                    {
                        AddComponent(go, needed.IsAbstract ? null : needed);
                    }
                }
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null)
            {
                Debug.LogWarning("Can't add component '" + type.Name + "' to " + go.name + " because it disallows multiple instances");
                return null;
            }
            Component c = CreateComponent(go, type);
            if (Serialization.IsScriptType(type))
            {
                Serialization.FillDefaults(c);
            }
            if (go.activeCached)
            {
                ActivateComponent(c);
            }
            return c;
        }

        // Makes and attaches a component without any message.
        internal static Component CreateComponent(GameObject go, Type type)
        {
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            c.owner = go;
            go.components.Add(c);
            return c;
        }

        static void BindCalls(Component c)
        {
            if (c.callsBound)
            {
                return;
            }
            c.callsBound = true;
            TypeMessages m = Messages.For(c.GetType());
            if (m.fixedUpdate != null)
            {
                c.fixedUpdateCall = Messages.Bind(c, m.fixedUpdate);
                fixedUpdaters.Add(c);
            }
            if (m.update != null)
            {
                c.updateCall = Messages.Bind(c, m.update);
                updaters.Add(c);
            }
            if (m.lateUpdate != null)
            {
                c.lateUpdateCall = Messages.Bind(c, m.lateUpdate);
                lateUpdaters.Add(c);
            }
        }

        internal static void ActivateComponent(Component c)
        {
            TypeMessages m = Messages.For(c.GetType());
            if (!c.awoken)
            {
                c.awoken = true;
                BindCalls(c);
                Messages.Call(c, m.awake);
            }
            if (c.destroyed || !c.owner.activeCached)
            {
                return;
            }
            if (c.IsEnabledForMessages && !c.isOn)
            {
                c.isOn = true;
                Messages.Call(c, m.onEnable);
            }
            QueueStart(c);
        }

        static void QueueStart(Component c)
        {
            if (!c.started && !c.startQueued)
            {
                c.startQueued = true;
                pendingStart.Add(c);
            }
        }

        static void DeactivateComponent(Component c)
        {
            if (c.isOn)
            {
                c.isOn = false;
                Messages.Call(c, Messages.For(c.GetType()).onDisable);
            }
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                Coroutines.StopAll(mb);
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.owner == null || b.destroyed || !b.owner.activeCached || !b.awoken)
            {
                return;
            }
            if (b.enabled)
            {
                if (!b.isOn)
                {
                    b.isOn = true;
                    Messages.Call(b, Messages.For(b.GetType()).onEnable);
                }
                QueueStart(b);
            }
            else if (b.isOn)
            {
                b.isOn = false;
                Messages.Call(b, Messages.For(b.GetType()).onDisable);
            }
        }

        // Activity

        static bool ComputeActive(GameObject go)
        {
            if (!go.selfActive || go.isTemplate || go.isBuilding || go.dying || go.destroyed)
            {
                return false;
            }
            Transform p = go.tr.parentTransform;
            return p == null || p.owner.activeCached;
        }

        internal static void RefreshActive(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            bool now = ComputeActive(go);
            if (now == go.activeCached)
            {
                return;
            }
            if (now)
            {
                // As in the engine, the whole subtree is active before any of it wakes, object by object from the top.
                List<GameObject> tree = new List<GameObject>();
                MarkActive(go, tree);
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.components.ToArray())
                    {
                        if (!c.destroyed && g.activeCached)
                        {
                            ActivateComponent(c);
                        }
                    }
                }
                return;
            }
            go.activeCached = now;
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed || go.activeCached != now)
                {
                    continue;
                }
                DeactivateComponent(c);
            }
            foreach (Transform child in go.tr.children.ToArray())
            {
                if ((object)child.parentTransform == (object)go.tr)
                {
                    RefreshActive(child.owner);
                }
            }
        }

        static void MarkActive(GameObject go, List<GameObject> tree)
        {
            go.activeCached = true;
            tree.Add(go);
            foreach (Transform child in go.tr.children)
            {
                if (!child.owner.activeCached && ComputeActive(child.owner))
                {
                    MarkActive(child.owner, tree);
                }
            }
        }

        // Per-frame phases

        internal static void RunStarts()
        {
            List<Component> waiting = new List<Component>();
            for (int round = 0; round < 100 && pendingStart.Count > 0; round++)
            {
                List<Component> list = pendingStart;
                pendingStart = new List<Component>();
                foreach (Component c in list)
                {
                    if (c.destroyed || c.started)
                    {
                        continue;
                    }
                    if (!c.owner.activeCached || !c.IsEnabledForMessages)
                    {
                        waiting.Add(c);
                        continue;
                    }
                    c.started = true;
                    Messages.Call(c, Messages.For(c.GetType()).start);
                }
            }
            pendingStart.AddRange(waiting);
        }

        static void RunCalls(List<Component> list, int kind)
        {
            Component[] snapshot = list.ToArray();
            foreach (Component c in snapshot)
            {
                if (c.destroyed || !c.started || !c.owner.activeCached || !c.IsEnabledForMessages)
                {
                    continue;
                }
                Action call = kind == 0 ? c.fixedUpdateCall : kind == 1 ? c.updateCall : c.lateUpdateCall;
                try
                {
                    call();
                }
                catch (Exception e)
                {
                    Debug.LogException(Messages.Unwrap(e));
                }
            }
        }

        internal static void RunFixedUpdate()
        {
            RunCalls(fixedUpdaters, 0);
        }

        internal static void RunUpdate()
        {
            RunCalls(updaters, 1);
        }

        internal static void RunLateUpdate()
        {
            RunCalls(lateUpdaters, 2);
        }

        // Destroy

        internal static void ScheduleDestroy(Object obj, float t)
        {
            DestroyRequest r;
            r.target = obj;
            r.due = Time.timeD + Math.Max(0f, t);
            pendingDestroy.Add(r);
        }

        internal static void ProcessDestroys()
        {
            for (int round = 0; round < 10 && pendingDestroy.Count > 0; round++)
            {
                DestroyRequest[] snapshot = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                bool any = false;
                foreach (DestroyRequest r in snapshot)
                {
                    if (r.due > Time.timeD + 1e-6)
                    {
                        pendingDestroy.Add(r);
                    }
                    else
                    {
                        any = true;
                        DestroyNow(r.target);
                    }
                }
                if (!any)
                {
                    break;
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj))
            {
                return;
            }
            GameObject go = obj as GameObject;
            if (go != null)
            {
                DestroyGameObject(go);
                return;
            }
            Component c = obj as Component;
            if (c == null)
            {
                obj.destroyed = true;
                return;
            }
            if (c is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            DeactivateComponent(c);
            if (c.awoken)
            {
                Messages.Call(c, Messages.For(c.GetType()).onDestroy);
            }
            Kill(c);
            c.owner.components.Remove(c);
        }

        static void Kill(Component c)
        {
            c.destroyed = true;
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                Coroutines.StopAll(mb);
                Invokes.Cancel(mb, null);
            }
            needsCompact = true;
        }

        static void Collect(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.tr.children)
            {
                Collect(child.owner, list);
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.dying)
            {
                return;
            }
            List<GameObject> tree = new List<GameObject>();
            Collect(go, tree);
            foreach (GameObject g in tree)
            {
                g.dying = true;
            }
            // Deactivating sends OnDisable down the tree.
            RefreshActive(go);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c.awoken && !c.destroyed)
                    {
                        Messages.Call(c, Messages.For(c.GetType()).onDestroy);
                    }
                }
            }
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.components)
                {
                    Kill(c);
                }
                g.destroyed = true;
            }
            Transform p = go.tr.parentTransform;
            if (p != null)
            {
                p.children.Remove(go.tr);
                go.tr.parentTransform = null;
            }
        }

        internal static void Compact()
        {
            if (!needsCompact)
            {
                return;
            }
            needsCompact = false;
            objects.RemoveAll(o => o.destroyed);
            fixedUpdaters.RemoveAll(c => c.destroyed);
            updaters.RemoveAll(c => c.destroyed);
            lateUpdaters.RemoveAll(c => c.destroyed);
            pendingStart.RemoveAll(c => c.destroyed);
        }

        // Destroys every object except Resources templates (for PlayerLoop.Reset).
        internal static void DestroyAll()
        {
            foreach (GameObject root in Roots())
            {
                if (!root.isTemplate)
                {
                    try
                    {
                        DestroyNow(root);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            pendingDestroy.Clear();
            needsCompact = true;
            Compact();
        }

        // Queries

        static bool Findable(GameObject go)
        {
            return !go.destroyed && go.activeCached && (go.hideFlags & HideFlags.DontSave) == 0;
        }

        internal static List<Object> FindObjects(Type type, bool all)
        {
            List<Object> found = new List<Object>();
            bool wantObjects = type.IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in objects.ToArray())
            {
                if (!Findable(go))
                {
                    continue;
                }
                if (wantObjects && type != typeof(object) && type != typeof(Object))
                {
                    found.Add(go);
                }
                else
                {
                    foreach (Component c in go.components)
                    {
                        if (!c.destroyed && type.IsInstanceOfType(c))
                        {
                            found.Add(c);
                            if (!all)
                            {
                                return found;
                            }
                        }
                    }
                }
                if (!all && found.Count > 0)
                {
                    return found;
                }
            }
            return found;
        }

        internal static GameObject FindGameObject(string name)
        {
            if (name == null)
            {
                return null;
            }
            if (name.IndexOf('/') < 0)
            {
                foreach (GameObject go in objects)
                {
                    if (!go.destroyed && go.activeCached && go.name == name)
                    {
                        return go;
                    }
                }
                return null;
            }
            bool fromRoot = name.StartsWith("/");
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            string rest = slash < 0 ? "" : path.Substring(slash + 1);
            foreach (GameObject go in objects)
            {
                if (go.destroyed || !go.activeCached || go.name != first)
                {
                    continue;
                }
                if (fromRoot && go.tr.parentTransform != null)
                {
                    continue;
                }
                Transform t = rest.Length == 0 ? go.tr : go.tr.Find(rest);
                if (t != null && t.owner.activeCached)
                {
                    return t.owner;
                }
            }
            return null;
        }

        internal static void ResetQueues()
        {
            pendingStart.Clear();
            pendingDestroy.Clear();
        }

        // Sends a message with no argument to every live active component (e.g. OnApplicationQuit).
        internal static void SendToAll(string message)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (!go.destroyed && go.activeCached)
                {
                    Messages.SendToObject(go, message, null);
                }
            }
        }
    }
}
