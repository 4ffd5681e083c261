// Stand-in for Steamworks.NET (see README): Callback<T> and CallResult<T>, called back only from SteamAPI.RunCallbacks.
using System;

namespace Steamworks
{
    public sealed class Callback<T> : IDispatchTarget, IDisposable
    {
        public delegate void DispatchDelegate(T param);

        DispatchDelegate handler;
        bool disposed;

        Callback(DispatchDelegate handler)
        {
            this.handler = handler;
            Dispatcher.Register(this);
        }

        public static Callback<T> Create(DispatchDelegate handler)
        {
            return new Callback<T>(handler);
        }

        public void Dispose()
        {
            disposed = true;
            Dispatcher.Unregister(this);
        }

        Type IDispatchTarget.DataType
        {
            get { return typeof(T); }
        }

        bool IDispatchTarget.IsDead
        {
            // Unlike Steamworks.NET, which calls a registered handler until it is disposed, this
            // stub drops one whose target is a destroyed Unity object.
            get { return disposed || Dispatcher.IsDestroyedTarget(handler); }
        }

        void IDispatchTarget.Deliver(object data, ulong call)
        {
            // Call results go to their CallResult only.
            if (call == 0 && handler != null)
            {
                handler((T)data);
            }
        }
    }

    public sealed class CallResult<T> : IDispatchTarget, IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        APIDispatchDelegate handler;
        SteamAPICall_t call = SteamAPICall_t.Invalid;
        bool disposed;

        CallResult(APIDispatchDelegate handler)
        {
            this.handler = handler;
            Dispatcher.Register(this);
        }

        public static CallResult<T> Create(APIDispatchDelegate handler = null)
        {
            return new CallResult<T>(handler);
        }

        // Binds to the call; its result comes on a later SteamAPI.RunCallbacks, never here.
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
            {
                handler = func;
            }
            call = hAPICall;
        }

        public void Dispose()
        {
            disposed = true;
            call = SteamAPICall_t.Invalid;
            Dispatcher.Unregister(this);
        }

        Type IDispatchTarget.DataType
        {
            get { return typeof(T); }
        }

        bool IDispatchTarget.IsDead
        {
            get { return disposed || Dispatcher.IsDestroyedTarget(handler); }
        }

        void IDispatchTarget.Deliver(object data, ulong callId)
        {
            if (callId != 0 && callId == call.m_SteamAPICall)
            {
                call = SteamAPICall_t.Invalid;
                if (handler != null)
                {
                    // bIOFailure is always false in this stub; Steamworks.NET passes true when the
                    // call failed on I/O.
                    handler((T)data, false);
                }
            }
        }
    }
}
