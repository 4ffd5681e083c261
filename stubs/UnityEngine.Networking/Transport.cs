// Stand-in for Unity's UNet (UnityEngine.Networking) (see README): TCP framing and the queues the frame pump drains.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
    internal enum NetEventKind
    {
        Connect,
        Data,
        Disconnect
    }

    internal sealed class NetEvent
    {
        public NetEventKind kind;
        public NetworkConnection conn;
        public short msgType;
        public int channelId;
        public byte[] payload;

        public static NetEvent Connect(NetworkConnection conn)
        {
            return new NetEvent { kind = NetEventKind.Connect, conn = conn };
        }

        public static NetEvent Disconnect(NetworkConnection conn)
        {
            return new NetEvent { kind = NetEventKind.Disconnect, conn = conn };
        }

        public static NetEvent Data(NetworkConnection conn, short msgType, int channelId, byte[] payload)
        {
            return new NetEvent { kind = NetEventKind.Data, conn = conn, msgType = msgType, channelId = channelId, payload = payload };
        }
    }

    // One TCP socket. Frames on the wire: [short msgType][int channelId][int length][length bytes], little-endian.
    // A background thread reads frames into the owner's inbox; writes are synchronous on the caller's thread.
    internal sealed class TcpLink
    {
        const int HeaderSize = 10;
        const int MaxFrame = 1 << 30;

        readonly TcpClient tcp;
        readonly NetworkStream stream;
        readonly ConcurrentQueue<NetEvent> inbox;
        readonly NetworkConnection conn;
        readonly object writeLock = new object();
        int closed;

        public TcpLink(TcpClient tcp, ConcurrentQueue<NetEvent> inbox, NetworkConnection conn)
        {
            this.tcp = tcp;
            this.inbox = inbox;
            this.conn = conn;
            tcp.NoDelay = true;
            stream = tcp.GetStream();
        }

        public void StartReading()
        {
            Thread thread = new Thread(ReadLoop);
            thread.IsBackground = true;
            thread.Name = "UNet stand-in reader";
            thread.Start();
        }

        /// <summary>
        /// Every channelId goes over the same TCP stream, so each message arrives reliably and in
        /// order whatever QoS the channel would have in UNet, where a channel can also be
        /// unreliable.
        /// </summary>
        public bool Write(short msgType, int channelId, byte[] payload)
        {
            if (Volatile.Read(ref closed) != 0)
            {
                return false;
            }
            byte[] frame = new byte[HeaderSize + payload.Length];
            BitConverter.GetBytes(msgType).CopyTo(frame, 0);
            BitConverter.GetBytes(channelId).CopyTo(frame, 2);
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 6);
            Buffer.BlockCopy(payload, 0, frame, HeaderSize, payload.Length);
            try
            {
                lock (writeLock)
                {
                    stream.Write(frame, 0, frame.Length);
                }
                return true;
            }
            catch (Exception)
            {
                Close(true);
                return false;
            }
        }

        // notify: the peer went away (queue a disconnect); false when this side closes on purpose.
        public void Close(bool notify)
        {
            if (Interlocked.Exchange(ref closed, 1) != 0)
            {
                return;
            }
            try
            {
                tcp.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            try
            {
                tcp.Close();
            }
            catch (Exception)
            {
            }
            if (notify)
            {
                inbox.Enqueue(NetEvent.Disconnect(conn));
            }
        }

        void ReadLoop()
        {
            byte[] header = new byte[HeaderSize];
            try
            {
                while (true)
                {
                    if (!ReadFully(header, HeaderSize))
                    {
                        break;
                    }
                    short msgType = BitConverter.ToInt16(header, 0);
                    int channelId = BitConverter.ToInt32(header, 2);
                    int length = BitConverter.ToInt32(header, 6);
                    if (length < 0 || length > MaxFrame)
                    {
                        break;
                    }
                    byte[] payload = new byte[length];
                    if (!ReadFully(payload, length))
                    {
                        break;
                    }
                    inbox.Enqueue(NetEvent.Data(conn, msgType, channelId, payload));
                }
            }
            catch (Exception)
            {
            }
            Close(true);
        }

        bool ReadFully(byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int n = stream.Read(buffer, offset, count - offset);
                if (n <= 0)
                {
                    return false;
                }
                offset += n;
            }
            return true;
        }

        // Loopback only: "localhost" or a loopback IP; anything else is refused.
        public static IPAddress ResolveLoopback(string address)
        {
            // UNet's client can also reach remote hosts, but here any other address, including the
            // IPv6 loopback ::1 since only InterNetwork addresses pass, gives null.
            if (string.IsNullOrEmpty(address) || string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return IPAddress.Loopback;
            }
            IPAddress ip;
            if (IPAddress.TryParse(address, out ip) && ip.AddressFamily == AddressFamily.InterNetwork && IPAddress.IsLoopback(ip))
            {
                return ip;
            }
            return null;
        }
    }

    // The server's listening socket and the TCP links it accepted; a new one per NetworkServer session.
    internal sealed class ServerHost
    {
        public readonly ConcurrentQueue<NetEvent> inbox = new ConcurrentQueue<NetEvent>();
        readonly TcpListener listener;
        readonly List<TcpLink> links = new List<TcpLink>();
        readonly object gate = new object();
        bool stopped;

        public int port { get; private set; }

        ServerHost(TcpListener listener)
        {
            this.listener = listener;
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public static ServerHost Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            ServerHost host = new ServerHost(listener);
            Thread thread = new Thread(host.AcceptLoop);
            thread.IsBackground = true;
            thread.Name = "UNet stand-in accept";
            thread.Start();
            return host;
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (gate)
                {
                    if (stopped)
                    {
                        tcp.Close();
                        return;
                    }
                    NetworkConnection conn = new NetworkConnection();
                    conn.hostId = 0;
                    TcpLink link = new TcpLink(tcp, inbox, conn);
                    conn.link = link;
                    links.Add(link);
                    // The connect event goes ahead of anything the reader queues.
                    inbox.Enqueue(NetEvent.Connect(conn));
                    link.StartReading();
                }
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                stopped = true;
                try
                {
                    listener.Stop();
                }
                catch (Exception)
                {
                }
                foreach (TcpLink link in links)
                {
                    link.Close(false);
                }
                links.Clear();
            }
        }
    }
}
