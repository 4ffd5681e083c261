// Stand-in for Steamworks.NET (see README): SteamAPI.RunCallbacks and the queue of results it delivers.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        // Delivers every result and callback queued before this call; ones queued by the handlers
        // themselves wait for the next call.
        public static void RunCallbacks()
        {
            Dispatcher.Run();
        }

        // Host: queue a callback (e.g. ItemInstalled_t) for the Callback<T> handlers of its type.
        public static void PostCallback<T>(T data)
        {
            Dispatcher.PostCallback(data);
        }
    }

    internal interface IDispatchTarget
    {
        Type DataType { get; }

        bool IsDead { get; }

        void Deliver(object data, ulong call);
    }

    internal static class Dispatcher
    {
        static readonly object gate = new object();
        static ulong lastCall;
        static List<KeyValuePair<ulong, object>> queue = new List<KeyValuePair<ulong, object>>();
        static readonly List<IDispatchTarget> targets = new List<IDispatchTarget>();

        // Queues the result of an asynchronous call and returns the handle that a CallResult binds to.
        public static SteamAPICall_t PostResult(object data)
        {
            lock (gate)
            {
                lastCall++;
                queue.Add(new KeyValuePair<ulong, object>(lastCall, data));
                return new SteamAPICall_t(lastCall);
            }
        }

        public static void PostCallback(object data)
        {
            lock (gate)
            {
                queue.Add(new KeyValuePair<ulong, object>(0, data));
            }
        }

        public static void Register(IDispatchTarget target)
        {
            lock (gate)
            {
                if (!targets.Contains(target))
                {
                    targets.Add(target);
                }
            }
        }

        public static void Unregister(IDispatchTarget target)
        {
            lock (gate)
            {
                targets.Remove(target);
            }
        }

        public static void Run()
        {
            List<KeyValuePair<ulong, object>> due;
            lock (gate)
            {
                due = queue;
                queue = new List<KeyValuePair<ulong, object>>();
            }
            foreach (KeyValuePair<ulong, object> item in due)
            {
                IDispatchTarget[] current;
                lock (gate)
                {
                    targets.RemoveAll(t => t.IsDead);
                    current = targets.ToArray();
                }
                foreach (IDispatchTarget target in current)
                {
                    if (target.DataType == item.Value.GetType() && !target.IsDead)
                    {
                        target.Deliver(item.Value, item.Key);
                    }
                }
            }
        }

        // A handler on a destroyed engine object is not called.
        public static bool IsDestroyedTarget(Delegate handler)
        {
            UnityEngine.Object owner = handler == null ? null : handler.Target as UnityEngine.Object;
            return !ReferenceEquals(owner, null) && owner == null;
        }
    }
}
