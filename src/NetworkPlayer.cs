/// <summary>
/// Holds a client id together with the INetworkManager it was created with.
/// </summary>
public class NetworkPlayer {

	public ulong clientId;
	public INetworkManager networkManager;

	public NetworkPlayer(ulong clientId, INetworkManager networkManager) {
		this.clientId = clientId;
		this.networkManager = networkManager;
	}
}
