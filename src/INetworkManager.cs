// A wrapper for multiplayer libraries
public interface INetworkManager
{
    // Is there any connection?
    bool IsConnected();

    // Are you the host?
    bool IsHost();

    void Disconnect();

    bool SendMessageToClient(byte[] msg, MultiplayerManager.MsgTypes msgType, NetworkPlayer player);

    /// <summary>
    /// Sends to the host or to all clients; sourceId is zero when omitted.
    /// </summary>
    bool SendMessage(byte[] msg, MultiplayerManager.MsgTypes msgType, int channelId, ulong sourceId = 0);

}
