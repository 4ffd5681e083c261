// Stand-in for Unity's UNet (UnityEngine.Networking) (see README): the one server of a process, run by a hosting NetworkManager.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // Indexed by connectionId: 0 is the host's own local client, remote clients take the lowest free slot from 1.
        static readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();
        static readonly ReadOnlyCollection<NetworkConnection> readOnlyConnections = new ReadOnlyCollection<NetworkConnection>(connectionList);
        static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        static ServerHost host;

        public static bool active { get; private set; }

        public static ReadOnlyCollection<NetworkConnection> connections
        {
            get { return readOnlyConnections; }
        }

        internal static NetworkManager owner;

        internal static int listenPort
        {
            get { return host != null ? host.port : 0; }
        }

        /// <summary>
        /// Any earlier handler for the type is replaced without checks, whereas UNet refuses to
        /// replace its own system message handlers and logs an error instead.
        /// </summary>
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            handlers[msgType] = handler;
        }

        public static bool SendByChannelToAll(short msgType, MessageBase msg, int channelId)
        {
            if (!active)
            {
                return false;
            }
            byte[] payload = msg.ToBytes();
            bool result = true;
            foreach (NetworkConnection conn in connectionList.ToArray())
            {
                if (conn != null)
                {
                    result &= conn.SendBytes(msgType, channelId, payload);
                }
            }
            return result;
        }

        public static void SendToClient(int connectionId, short msgType, MessageBase msg)
        {
            if (active && connectionId >= 0 && connectionId < connectionList.Count && connectionList[connectionId] != null)
            {
                connectionList[connectionId].SendBytes(msgType, 0, msg.ToBytes());
                return;
            }
            Debug.LogError("Failed to send message to connection ID '" + connectionId + "', not found in connection list");
        }

        // Throws a SocketException when the port cannot be bound.
        internal static void Listen(int port)
        {
            // ServerHost binds only the loopback address, and a failure here throws, whereas
            // UNet's Listen listens on all addresses and returns false when it cannot.
            host = ServerHost.Listen(port);
            active = true;
        }

        // The host's in-process client: a server end at connections[0] and a client end, both hostId -1, id 0.
        internal static void ConnectLocalClient(NetworkClient client)
        {
            NetworkConnection serverEnd = new NetworkConnection { connectionId = 0, hostId = -1, connected = true };
            NetworkConnection clientEnd = client.connection;
            clientEnd.connectionId = 0;
            clientEnd.hostId = -1;
            serverEnd.peer = clientEnd;
            serverEnd.peerInbox = client.inbox;
            clientEnd.peer = serverEnd;
            clientEnd.peerInbox = host.inbox;
            if (connectionList.Count == 0)
            {
                connectionList.Add(null);
            }
            connectionList[0] = serverEnd;
            host.inbox.Enqueue(NetEvent.Connect(serverEnd));
            client.inbox.Enqueue(NetEvent.Connect(clientEnd));
        }

        internal static void Shutdown()
        {
            if (host != null)
            {
                host.Stop();
                host = null;
            }
            foreach (NetworkConnection conn in connectionList)
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }
            connectionList.Clear();
            handlers.Clear();
            active = false;
            owner = null;
        }

        // Called from the owning NetworkManager's Update: delivers what arrived since the last frame.
        internal static void Pump(Action<NetworkConnection> onConnect, Action<NetworkConnection> onDisconnect)
        {
            if (host == null)
            {
                return;
            }
            ServerHost current = host;
            int pending = current.inbox.Count;
            NetEvent ev;
            while (pending-- > 0 && active && host == current && current.inbox.TryDequeue(out ev))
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

        static void Dispatch(NetEvent ev, Action<NetworkConnection> onConnect, Action<NetworkConnection> onDisconnect)
        {
            NetworkConnection conn = ev.conn;
            switch (ev.kind)
            {
                case NetEventKind.Connect:
                    if (conn.hostId != -1)
                    {
                        conn.connectionId = FreeSlot();
                        connectionList[conn.connectionId] = conn;
                        conn.connected = true;
                    }
                    onConnect(conn);
                    break;
                case NetEventKind.Disconnect:
                    if (conn.connectionId >= 0 && conn.connectionId < connectionList.Count && connectionList[conn.connectionId] == conn)
                    {
                        connectionList[conn.connectionId] = null;
                    }
                    conn.connected = false;
                    onDisconnect(conn);
                    break;
                case NetEventKind.Data:
                    NetworkMessageDelegate handler;
                    if (!handlers.TryGetValue(ev.msgType, out handler) || handler == null)
                    {
                        Debug.LogError("Unknown message ID " + ev.msgType + " connId:" + conn.connectionId);
                        return;
                    }
                    handler(new NetworkMessage
                    {
                        msgType = ev.msgType,
                        conn = conn,
                        channelId = ev.channelId,
                        reader = new NetworkReader(ev.payload)
                    });
                    break;
            }
        }

        static int FreeSlot()
        {
            if (connectionList.Count == 0)
            {
                connectionList.Add(null);
            }
            for (int i = 1; i < connectionList.Count; i++)
            {
                if (connectionList[i] == null)
                {
                    return i;
                }
            }
            connectionList.Add(null);
            return connectionList.Count - 1;
        }
    }
}
