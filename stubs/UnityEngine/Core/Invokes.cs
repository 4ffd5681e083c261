// Stand-in for the engine's Invoke/InvokeRepeating scheduler (see README).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Invokes
    {
        sealed class Entry
        {
            public MonoBehaviour target;
            public string methodName;
            public double due;
            public float repeat;
            public bool cancelled;
        }

        static readonly List<Entry> entries = new List<Entry>();

        internal static void Add(MonoBehaviour target, string methodName, float time, float repeat)
        {
            Entry e = new Entry();
            e.target = target;
            e.methodName = methodName;
            e.due = Time.timeD + time;
            e.repeat = repeat;
            entries.Add(e);
        }

        internal static void Cancel(MonoBehaviour target, string methodName)
        {
            foreach (Entry e in entries)
            {
                if (e.target == (object)target && (methodName == null || e.methodName == methodName))
                {
                    e.cancelled = true;
                }
            }
        }

        internal static bool IsInvoking(MonoBehaviour target, string methodName)
        {
            foreach (Entry e in entries)
            {
                if (!e.cancelled && e.target == (object)target && (methodName == null || e.methodName == methodName))
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Run()
        {
            if (entries.Count == 0)
            {
                return;
            }
            foreach (Entry e in entries.ToArray())
            {
                if (e.cancelled)
                {
                    continue;
                }
                if (e.target.destroyed)
                {
                    e.cancelled = true;
                    continue;
                }
                if (Time.timeD + 1e-6 < e.due)
                {
                    continue;
                }
                // A repeat of zero or less runs the method once here, while Unity's
                // InvokeRepeating rejects so small a repeat rate with an error.
                if (e.repeat > 0f)
                {
                    e.due += e.repeat;
                }
                else
                {
                    e.cancelled = true;
                }
                if (!Messages.CallByName(e.target, e.methodName))
                {
                    Debug.LogError("Trying to Invoke method: " + e.target.GetType().Name + "." + e.methodName + " couldn't be called.");
                }
            }
            entries.RemoveAll(x => x.cancelled);
        }

        internal static void Clear()
        {
            entries.Clear();
        }
    }
}
