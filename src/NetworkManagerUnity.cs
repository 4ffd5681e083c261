/*
 * Connects Unity's UNET NetworkManager to MultiplayerManager.instance. Outgoing byte payloads are
 * wrapped in an UpdateMessage carrying this instance's host flag. The same three handlers are
 * registered on the server when hosting starts and on the client once it connects; each unwraps
 * the payload and forwards it along with whether it came from the host. Connection callbacks
 * create NetworkPlayer entries in players, keyed by connection id, and report connects and
 * disconnects.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

public class NetworkManagerUnity : NetworkManager, INetworkManager {

    bool isHost;
    Dictionary<int, NetworkPlayer> players = new Dictionary<int, NetworkPlayer>();

    public bool IsConnected() {
        // Being connected is judged only by whether a client object exists, not by the state of
        // its link.
        return client != null;
    }

    public bool IsHost() {
        return isHost;
    }

    NetworkPlayer GetPlayer(int id) {
        // Unknown ids give null, so the disconnect callbacks below may pass null on to
        // MultiplayerManager.
        if (!players.ContainsKey(id)) return null;
        return players[id];
    }

    public void Disconnect() {
        StopHost();
        // Once this is cleared, SendMessage no longer broadcasts through NetworkServer, and
        // IsFromHost sees later payloads stamped as non-host.
        isHost = false;
    }

    public bool SendMessage(byte[] msg, MultiplayerManager.MsgTypes msgType, int channelId, ulong sourceId = 0) {
        if (IsConnected()) {
            // The sender's host flag travels with the payload so that receivers can pass it to
            // IsFromHost.
            UpdateMessage update = new UpdateMessage(isHost, msg);

            if (isHost) {
                // The host sends to every server connection; a client sends only to its server.
                // Either way, the send's own success result is returned.
                return NetworkServer.SendByChannelToAll((short)msgType, update, channelId);
            } else if (client != null) {
                return client.SendByChannel((short)msgType, update, channelId);
            }
        }
        return false;
    }

    public bool SendMessageToClient(byte[] msg, MultiplayerManager.MsgTypes msgType, NetworkPlayer player) {
        if (IsConnected()) {
            UpdateMessage update = new UpdateMessage(isHost, msg);
            // The send reports no result, so only a send while connected counts as delivered.
            NetworkServer.SendToClient((int)player.clientId, (short)msgType, update);
            return true;
        }
        return false;
    }

    // Called on server when starting host
    public override void OnStartHost() {
        base.OnStartHost();

        isHost = true;

        // The message type picks the handler, and the channel plays no part in that choice.
        NetworkServer.RegisterHandler((short)MultiplayerManager.MsgTypes.Reliable, OnSpawn);
        NetworkServer.RegisterHandler((short)MultiplayerManager.MsgTypes.Unreliable, OnSync);
        NetworkServer.RegisterHandler((short)MultiplayerManager.MsgTypes.Player, OnPlayerSync);
    }

    // When client connects to server
    public override void OnClientConnect(NetworkConnection conn) {
        base.OnClientConnect(conn);
        client.RegisterHandler((short)MultiplayerManager.MsgTypes.Reliable, OnSpawn);
        client.RegisterHandler((short)MultiplayerManager.MsgTypes.Unreliable, OnSync);
        client.RegisterHandler((short)MultiplayerManager.MsgTypes.Player, OnPlayerSync);

        // On the client, the player is keyed by the connection to the server, so GetPlayer can
        // find it again in OnClientDisconnect.
        NetworkPlayer player = new NetworkPlayer((ulong)conn.connectionId, this);
        players[conn.connectionId] = player;
        MultiplayerManager.instance.OnLocalConnectedToServer(player);
    }

    public override void OnStopClient() {
        base.OnStopClient();
        MultiplayerManager.instance.OnLocalDisconnectedFromServer(null);
    }

    public override void OnClientDisconnect(NetworkConnection conn) {
        if(client != null) {
            // Handlers are removed before the disconnect is reported, so no message is dispatched
            // to them after that point.
            client.UnregisterHandler((short)MultiplayerManager.MsgTypes.Reliable);
            client.UnregisterHandler((short)MultiplayerManager.MsgTypes.Unreliable);
            client.UnregisterHandler((short)MultiplayerManager.MsgTypes.Player);
        }
        MultiplayerManager.instance.OnLocalDisconnectedFromServer(GetPlayer(conn.connectionId));
        base.OnClientDisconnect(conn);
    }

    public override void OnServerConnect(NetworkConnection conn) {
        base.OnServerConnect(conn);

        if(isHost) {
            
            // Connections with hostId -1 are skipped, so they get no player entry and no
            // OnClientConnected call.
            if (conn.hostId != -1) {           
                players[conn.connectionId] = new NetworkPlayer((ulong)conn.connectionId, this);
                MultiplayerManager.instance.OnClientConnected(GetPlayer(conn.connectionId));
            }
        }
    }

    public override void OnServerDisconnect(NetworkConnection conn) {
        base.OnServerDisconnect(conn);

        if (isHost) {
            if (conn.hostId != -1) {
                MultiplayerManager.instance.OnClientDisconnected(GetPlayer(conn.connectionId));
            }
        }
    }

    // Messages arriving on one of the server's client connections were sent by a client, never by the host
    bool IsFromHost(NetworkMessage msg, UpdateMessage update) {
        // For example, a client message with fromHost true arrives on a connection in
        // NetworkServer.connections, so this returns false.
        return update.fromHost && !NetworkServer.connections.Contains(msg.conn);
    }

    void OnSpawn(NetworkMessage msg) {
        // This deserializes the UpdateMessage that SendMessage or SendMessageToClient wrapped
        // around the payload.
        UpdateMessage update = msg.ReadMessage<UpdateMessage>();
        MultiplayerManager.instance.OnSpawn(IsFromHost(msg, update), update.data);
    }

    void OnSync(NetworkMessage msg) {
        UpdateMessage update = msg.ReadMessage<UpdateMessage>();
        MultiplayerManager.instance.OnSync(IsFromHost(msg, update), update.data);
    }

    void OnPlayerSync(NetworkMessage msg) {
        UpdateMessage update = msg.ReadMessage<UpdateMessage>();
        MultiplayerManager.instance.OnPlayerSync(IsFromHost(msg, update), update.data);
    }
}
