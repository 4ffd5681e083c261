// Stand-in for Unity's UNet (UnityEngine.Networking) (see README): hosts or joins over loopback TCP; pumps the network each frame.
using System;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
    public class NetworkManager : MonoBehaviour
    {
        public string networkAddress = "localhost";

        // 0 asks for a free port when hosting; StartHost then writes the bound port back here.
        public int networkPort = 7777;

        [NonSerialized]
        public NetworkClient client;

        [NonSerialized]
        public bool isNetworkActive;

        [NonSerialized]
        bool hostingServer;

        // Listens on 127.0.0.1:networkPort and connects the host's own client in-process. Connect callbacks
        // (OnServerConnect, then OnClientConnect, for the local connection) come in the next frame pump.
        public NetworkClient StartHost()
        {
            if (NetworkServer.active && (object)NetworkServer.owner != null && !NetworkServer.owner)
            {
                // The manager that hosted before was destroyed without stopping.
                NetworkServer.Shutdown();
            }
            if (NetworkServer.active || isNetworkActive)
            {
                Debug.LogError("StartHost: a server or client is already running");
                return null;
            }
            try
            {
                NetworkServer.Listen(networkPort);
            }
            catch (SocketException e)
            {
                Debug.LogError("StartServer listen failed on port " + networkPort + ": " + e.Message);
                NetworkServer.Shutdown();
                return null;
            }
            networkPort = NetworkServer.listenPort;
            NetworkServer.owner = this;
            hostingServer = true;
            isNetworkActive = true;
            OnStartHost();
            client = new NetworkClient();
            NetworkServer.ConnectLocalClient(client);
            return client;
        }

        // Connects to networkAddress:networkPort (loopback only); OnClientConnect comes in a frame pump once connected.
        public NetworkClient StartClient()
        {
            if (isNetworkActive)
            {
                Debug.LogError("StartClient: a server or client is already running");
                return null;
            }
            isNetworkActive = true;
            client = new NetworkClient();
            client.Connect(networkAddress, networkPort);
            return client;
        }

        public void StopHost()
        {
            if (hostingServer)
            {
                hostingServer = false;
                if (ReferenceEquals(NetworkServer.owner, this))
                {
                    NetworkServer.Shutdown();
                }
            }
            StopClient();
        }

        public void StopClient()
        {
            OnStopClient();
            if (client != null)
            {
                client.Shutdown();
                client = null;
            }
            isNetworkActive = hostingServer;
        }

        public virtual void OnStartHost()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnClientConnect(NetworkConnection conn)
        {
        }

        // As in Unity, a client that loses its server stops.
        public virtual void OnClientDisconnect(NetworkConnection conn)
        {
            StopClient();
        }

        public virtual void OnServerConnect(NetworkConnection conn)
        {
        }

        public virtual void OnServerDisconnect(NetworkConnection conn)
        {
        }

        // The frame pump: the player loop calls it each frame; handlers and callbacks run here, never inside a send.
        protected virtual void Update()
        {
            if (hostingServer && NetworkServer.active && ReferenceEquals(NetworkServer.owner, this))
            {
                NetworkServer.Pump(OnServerConnect, OnServerDisconnect);
            }
            NetworkClient current = client;
            if (current != null)
            {
                current.Pump(OnClientConnect, OnClientDisconnect);
            }
        }

        // Closes the sockets quietly (no callbacks) when the manager goes away without being stopped.
        protected virtual void OnDestroy()
        {
            if (hostingServer && ReferenceEquals(NetworkServer.owner, this))
            {
                NetworkServer.Shutdown();
            }
            hostingServer = false;
            if (client != null)
            {
                client.Shutdown();
                client = null;
            }
            isNetworkActive = false;
        }
    }
}
