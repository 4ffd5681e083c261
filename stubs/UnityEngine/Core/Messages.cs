// Stand-in for the engine's message dispatch by method name, with cached reflection (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal sealed class TypeMessages
    {
        public MethodInfo awake;
        public MethodInfo onEnable;
        public MethodInfo start;
        public MethodInfo fixedUpdate;
        public MethodInfo update;
        public MethodInfo lateUpdate;
        public MethodInfo onDisable;
        public MethodInfo onDestroy;
    }

    internal static class Messages
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly Dictionary<Type, TypeMessages> byType = new Dictionary<Type, TypeMessages>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo[]>> byName = new Dictionary<Type, Dictionary<string, MethodInfo[]>>();
        static readonly object gate = new object();

        internal static TypeMessages For(Type t)
        {
            lock (gate)
            {
                TypeMessages m;
                if (!byType.TryGetValue(t, out m))
                {
                    m = new TypeMessages();
                    m.awake = FindNoArg(t, "Awake");
                    m.onEnable = FindNoArg(t, "OnEnable");
                    m.start = FindNoArg(t, "Start");
                    m.fixedUpdate = FindNoArg(t, "FixedUpdate");
                    m.update = FindNoArg(t, "Update");
                    m.lateUpdate = FindNoArg(t, "LateUpdate");
                    m.onDisable = FindNoArg(t, "OnDisable");
                    m.onDestroy = FindNoArg(t, "OnDestroy");
                    byType[t] = m;
                }
                return m;
            }
        }

        // Methods with this name on the most derived class declaring one (script and engine classes alike).
        static MethodInfo[] Named(Type t, string name)
        {
            lock (gate)
            {
                Dictionary<string, MethodInfo[]> table;
                if (!byName.TryGetValue(t, out table))
                {
                    table = new Dictionary<string, MethodInfo[]>();
                    byName[t] = table;
                }
                MethodInfo[] found;
                if (!table.TryGetValue(name, out found))
                {
                    found = new MethodInfo[0];
                    for (Type k = t; k != null && k != typeof(Component) && k != typeof(Object) && k != typeof(object); k = k.BaseType)
                    {
                        List<MethodInfo> level = new List<MethodInfo>();
                        foreach (MethodInfo mi in k.GetMethods(Declared))
                        {
                            if (mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length <= 1)
                            {
                                level.Add(mi);
                            }
                        }
                        if (level.Count > 0)
                        {
                            found = level.ToArray();
                            break;
                        }
                    }
                    table[name] = found;
                }
                return found;
            }
        }

        static MethodInfo FindNoArg(Type t, string name)
        {
            foreach (MethodInfo mi in Named(t, name))
            {
                if (mi.GetParameters().Length == 0)
                {
                    return mi;
                }
            }
            return null;
        }

        // Picks the receiver for a value: a one-parameter method taking it, else one with no parameter.
        static MethodInfo Pick(Type t, string name, object value, out bool withArg)
        {
            MethodInfo noArg = null;
            MethodInfo nullable = null;
            foreach (MethodInfo mi in Named(t, name))
            {
                ParameterInfo[] ps = mi.GetParameters();
                if (ps.Length == 0)
                {
                    noArg = mi;
                }
                else if (value != null && ps[0].ParameterType.IsInstanceOfType(value))
                {
                    withArg = true;
                    return mi;
                }
                else if (value == null && !ps[0].ParameterType.IsValueType)
                {
                    nullable = nullable ?? mi;
                }
            }
            if (noArg != null)
            {
                withArg = false;
                return noArg;
            }
            withArg = nullable != null;
            return nullable;
        }

        internal static Exception Unwrap(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }
            return e;
        }

        internal static Action Bind(Component c, MethodInfo mi)
        {
            if (mi.ReturnType == typeof(void))
            {
                return (Action)Delegate.CreateDelegate(typeof(Action), c, mi);
            }
            return () => Call(c, mi);
        }

        // Calls an engine message; one returning IEnumerator on a MonoBehaviour runs as a coroutine.
        internal static void Call(Component c, MethodInfo mi)
        {
            if (mi == null)
            {
                return;
            }
            Invoke(c, mi, null);
        }

        static object Invoke(Component c, MethodInfo mi, object[] args)
        {
            object result;
            try
            {
                result = mi.Invoke(c, args);
            }
            catch (Exception e)
            {
                Debug.LogException(Unwrap(e));
                return null;
            }
            IEnumerator routine = result as IEnumerator;
            MonoBehaviour mb = c as MonoBehaviour;
            if (routine != null && mb != null)
            {
                Coroutines.Start(mb, routine, mi.Name);
            }
            return result;
        }

        // SendMessage to every component of an active object (disabled Behaviours too).
        internal static bool SendToObject(GameObject go, string methodName, object value)
        {
            if (go == null || go.destroyed || !go.activeCached)
            {
                return false;
            }
            bool received = false;
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed)
                {
                    continue;
                }
                bool withArg;
                MethodInfo mi = Pick(c.GetType(), methodName, value, out withArg);
                if (mi == null)
                {
                    continue;
                }
                received = true;
                Invoke(c, mi, withArg ? new[] { value } : null);
            }
            return received;
        }

        internal static void CheckReceiver(bool received, string methodName, SendMessageOptions options, GameObject go)
        {
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver! (" + go.name + ")");
            }
        }

        // Calls a method by name with no parameter (Invoke).
        internal static bool CallByName(Component c, string methodName)
        {
            MethodInfo mi = FindNoArg(c.GetType(), methodName);
            if (mi == null)
            {
                return false;
            }
            Invoke(c, mi, null);
            return true;
        }

        // For StartCoroutine(string): calls the method without starting the result.
        internal static IEnumerator CallForEnumerator(Component c, string methodName, object value)
        {
            bool withArg;
            MethodInfo mi = Pick(c.GetType(), methodName, value, out withArg);
            if (mi == null || !typeof(IEnumerator).IsAssignableFrom(mi.ReturnType))
            {
                return null;
            }
            try
            {
                return (IEnumerator)mi.Invoke(c, withArg ? new[] { value } : null);
            }
            catch (Exception e)
            {
                Debug.LogException(Unwrap(e));
                return null;
            }
        }
    }
}
