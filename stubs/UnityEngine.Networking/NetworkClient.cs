// Stand-in for Unity's UNet (UnityEngine.Networking) (see README): a client, over TCP to a server or in-process for the host.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
    public class NetworkClient
    {
        readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        readonly object gate = new object();
        bool shutDown;

        internal ConcurrentQueue<NetEvent> inbox = new ConcurrentQueue<NetEvent>();

        public NetworkConnection connection { get; private set; }

        public bool isConnected
        {
            get { return connection != null && connection.connected; }
        }

        public NetworkClient()
        {
            connection = new NetworkConnection();
        }

        // Connects on a background thread; the connect (or, on failure, the disconnect) is delivered by the frame pump.
        public void Connect(string serverIp, int serverPort)
        {
            NetworkConnection conn = connection;
            conn.connectionId = 1;
            conn.hostId = 0;
            // Unlike UNet, which can connect to any reachable address, only loopback addresses are
            // accepted here. Any other address logs an error and queues a disconnect.
            IPAddress ip = TcpLink.ResolveLoopback(serverIp);
            if (ip == null)
            {
                Debug.LogError("NetworkClient: only loopback addresses are supported, not '" + serverIp + "'");
                inbox.Enqueue(NetEvent.Disconnect(conn));
                return;
            }
            Thread thread = new Thread(() => ConnectLoop(ip, serverPort, conn));
            thread.IsBackground = true;
            thread.Name = "UNet stand-in connect";
            thread.Start();
        }

        void ConnectLoop(IPAddress ip, int port, NetworkConnection conn)
        {
            TcpClient tcp = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                tcp.Connect(ip, port);
            }
            catch (Exception)
            {
                tcp.Close();
                inbox.Enqueue(NetEvent.Disconnect(conn));
                return;
            }
            lock (gate)
            {
                if (shutDown)
                {
                    tcp.Close();
                    return;
                }
                TcpLink link = new TcpLink(tcp, inbox, conn);
                conn.link = link;
                inbox.Enqueue(NetEvent.Connect(conn));
                link.StartReading();
            }
        }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            handlers[msgType] = handler;
        }

        public void UnregisterHandler(short msgType)
        {
            handlers.Remove(msgType);
        }

        public bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            if (!isConnected)
            {
                return false;
            }
            return connection.SendBytes(msgType, channelId, msg.ToBytes());
        }

        internal void Shutdown()
        {
            lock (gate)
            {
                shutDown = true;
                connection.Close();
            }
            NetEvent ignored;
            while (inbox.TryDequeue(out ignored))
            {
            }
        }

        // Called from the owning NetworkManager's Update: delivers what arrived since the last frame.
        internal void Pump(Action<NetworkConnection> onConnect, Action<NetworkConnection> onDisconnect)
        {
            int pending = inbox.Count;
            NetEvent ev;
            while (pending-- > 0 && !shutDown && inbox.TryDequeue(out ev))
            {
                try
                {
                    Dispatch(ev, onConnect, onDisconnect);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        void Dispatch(NetEvent ev, Action<NetworkConnection> onConnect, Action<NetworkConnection> onDisconnect)
        {
            switch (ev.kind)
            {
                case NetEventKind.Connect:
                    ev.conn.connected = true;
                    onConnect(ev.conn);
                    break;
                case NetEventKind.Disconnect:
                    ev.conn.connected = false;
                    onDisconnect(ev.conn);
                    break;
                case NetEventKind.Data:
                    NetworkMessageDelegate handler;
                    if (!handlers.TryGetValue(ev.msgType, out handler) || handler == null)
                    {
                        Debug.LogError("Unknown message ID " + ev.msgType + " connId:" + ev.conn.connectionId);
                        return;
                    }
                    handler(new NetworkMessage
                    {
                        msgType = ev.msgType,
                        conn = ev.conn,
                        channelId = ev.channelId,
                        reader = new NetworkReader(ev.payload)
                    });
                    break;
            }
        }
    }
}
