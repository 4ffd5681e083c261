// Stand-in for the engine's coroutine scheduler (see README).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each started coroutine keeps a stack of enumerators with its root at the bottom, and Step
    /// advances the top one until it yields something to wait on. A yielded IEnumerator is pushed
    /// and run at once, a finished Coroutine or a completed AsyncOperation is passed over in the
    /// same step, and any unrecognised value means waiting for the next frame. Run(phase) resumes
    /// only the coroutines whose wait kind is ready in that phase and ends those whose
    /// MonoBehaviour is destroyed or inactive, then drops finished ones from the shared running
    /// list. Finish resumes anything waiting on the finished coroutine right away, and an
    /// enumerator that throws has its exception logged and its coroutine ended.
    /// </summary>
    internal static class Coroutines
    {
        internal const int NextFrame = 0;
        internal const int Seconds = 1;
        internal const int Fixed = 2;
        internal const int EndOfFrame = 3;
        internal const int OtherCoroutine = 4;
        internal const int Async = 5;

        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (owner.destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine();
            co.owner = owner;
            co.root = routine;
            co.methodName = methodName;
            co.stack.Add(routine);
            running.Add(co);
            Step(co);
            return co;
        }

        static void Finish(Coroutine co)
        {
            if (co.done)
            {
                return;
            }
            co.done = true;
            co.stack.Clear();
            // Coroutines waiting for this one go on at once.
            foreach (Coroutine other in running.ToArray())
            {
                if (!other.done && other.waitKind == OtherCoroutine && other.waitingFor == co)
                {
                    other.waitingFor = null;
                    Step(other);
                }
            }
        }

        // Runs the coroutine until it waits for something or ends.
        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                IEnumerator top = co.stack[co.stack.Count - 1];
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.done)
                {
                    return;
                }
                if (!moved)
                {
                    co.stack.RemoveAt(co.stack.Count - 1);
                    if (co.stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                co.resumeFrame = Time.frames + 1;
                co.waitingFor = null;
                if (y == null)
                {
                    co.waitKind = NextFrame;
                    return;
                }
                WaitForSeconds wait = y as WaitForSeconds;
                if (wait != null)
                {
                    co.waitKind = Seconds;
                    co.resumeAt = Time.timeD + wait.seconds;
                    return;
                }
                if (y is WaitForFixedUpdate)
                {
                    co.waitKind = Fixed;
                    return;
                }
                if (y is WaitForEndOfFrame)
                {
                    co.waitKind = EndOfFrame;
                    return;
                }
                Coroutine other = y as Coroutine;
                if (other != null)
                {
                    if (other.done)
                    {
                        continue;
                    }
                    co.waitKind = OtherCoroutine;
                    co.waitingFor = other;
                    return;
                }
                AsyncOperation op = y as AsyncOperation;
                if (op != null)
                {
                    if (op.isDone)
                    {
                        continue;
                    }
                    co.waitKind = Async;
                    co.waitingFor = op;
                    return;
                }
                IEnumerator nested = y as IEnumerator;
                if (nested != null)
                {
                    co.stack.Add(nested);
                    continue;
                }
                co.waitKind = NextFrame;
                return;
            }
        }

        static bool Ready(Coroutine co, int phase)
        {
            switch (co.waitKind)
            {
                case NextFrame:
                    return phase == NextFrame && Time.frames >= co.resumeFrame;
                case Seconds:
                    return phase == NextFrame && Time.frames >= co.resumeFrame && Time.timeD + 1e-6 >= co.resumeAt;
                case Fixed:
                    return phase == Fixed;
                case EndOfFrame:
                    return phase == EndOfFrame;
                case OtherCoroutine:
                    return phase == NextFrame && (co.waitingFor == null || ((Coroutine)co.waitingFor).done);
                case Async:
                    return phase == NextFrame && ((AsyncOperation)co.waitingFor).isDone;
            }
            return false;
        }

        // Resumes the coroutines waiting for this phase (NextFrame, Fixed or EndOfFrame).
        internal static void Run(int phase)
        {
            if (running.Count == 0)
            {
                return;
            }
            foreach (Coroutine co in running.ToArray())
            {
                if (co.done)
                {
                    continue;
                }
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy)
                {
                    Finish(co);
                    continue;
                }
                if (Ready(co, phase))
                {
                    Step(co);
                }
            }
            running.RemoveAll(c => c.done);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                return;
            }
            foreach (Coroutine co in running.ToArray())
            {
                if (!co.done && co.owner == (object)owner && co.root == routine)
                {
                    Finish(co);
                }
            }
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && routine.owner == (object)owner)
            {
                Finish(routine);
            }
        }

        internal static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in running.ToArray())
            {
                if (!co.done && co.owner == (object)owner && co.methodName == methodName)
                {
                    Finish(co);
                }
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            if (running.Count == 0)
            {
                return;
            }
            foreach (Coroutine co in running.ToArray())
            {
                if (!co.done && co.owner == (object)owner)
                {
                    Finish(co);
                }
            }
        }

        internal static void Clear()
        {
            foreach (Coroutine co in running)
            {
                co.done = true;
            }
            running.Clear();
        }
    }
}
