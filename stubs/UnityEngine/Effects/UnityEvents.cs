// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent (see README).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    // Runtime listeners only (none are serialized), called in the order added.
    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private List<UnityAction> listeners;

        public void AddListener(UnityAction call)
        {
            if (listeners == null)
            {
                listeners = new List<UnityAction>();
            }
            listeners.Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            if (listeners != null)
            {
                listeners.Remove(call);
            }
        }

        public void RemoveAllListeners()
        {
            listeners = null;
        }

        public void Invoke()
        {
            if (listeners == null)
            {
                return;
            }
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }

    /// <summary>
    /// Like the parameterless event, this one calls only listeners added at runtime. Unity would
    /// also call persistent listeners set up in the Inspector.
    /// </summary>
    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] private List<UnityAction<T0>> listeners;

        public void AddListener(UnityAction<T0> call)
        {
            if (listeners == null)
            {
                listeners = new List<UnityAction<T0>>();
            }
            listeners.Add(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            if (listeners != null)
            {
                listeners.Remove(call);
            }
        }

        public void RemoveAllListeners()
        {
            listeners = null;
        }

        public void Invoke(T0 arg0)
        {
            if (listeners == null)
            {
                return;
            }
            foreach (UnityAction<T0> call in listeners.ToArray())
            {
                call(arg0);
            }
        }
    }
}
