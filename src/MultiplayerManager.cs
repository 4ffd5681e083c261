/*
 * Keeps networked spawnable objects and player avatars in step between peers, using the
 * INetworkManager components on the same GameObject for transport and for connection and host
 * status. Each registered Spawnable gets a network id mapped both ways to its Unity instance id.
 * LateUpdate sends, each frame, the local player state, a reliable batch of added and removed
 * spawns, and unreliable state updates in chunks. Incoming data arrives through OnSpawn, OnSync
 * and OnPlayerSync: state updates are buffered and applied in the next LateUpdate, and spawn
 * messages for a scene that is not active are held until it is.
 */
using UnityEngine;
using Steamworks;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using System.Linq;

public class MultiplayerManager : MonoBehaviour
{
    /// <summary>
    /// Message kinds handed to the network managers; the values run 4200, 4201, 4202.
    /// </summary>
    public enum MsgTypes : int
    {
        Reliable=4200,
        Unreliable,
        Player
    };

    public RemotePlayer localPlayer;
    public RemotePlayer remotePlayerPrefab;

    /// <summary>
    /// Size of one chunk of spawn entries, used both by SendCurrentLayout and by the unreliable
    /// update pass in LateUpdate; a value of zero makes the modulo in SendCurrentLayout throw
    /// DivideByZeroException.
    /// </summary>
    public int maxPiecesPerUpdate = 20;
    
    public GameInvite invitePrefab;
    public Transform inviteAnchor;

    /// <summary>
    /// Invoked by ApplySpawnSync, through the static instance, when a message carrying "final"
    /// arrives, which marks the end of a layout transfer.
    /// </summary>
    public List<SaveManager.layoutLoadedHandler> onLayoutLoaded = new List<SaveManager.layoutLoadedHandler>();

    private CSteamID requestedHostSteamId = CSteamID.NotInitYetGS;
    private CSteamID hostSteamId = CSteamID.NotInitYetGS;
    
    /// <summary>
    /// When this list is non-empty, LateUpdate streams every active spawn the same way a host does.
    /// </summary>
    private List<CSteamID> clientSteamIds = new List<CSteamID>();

    private bool _isHost;

    private List<GameInvite> invites = new List<GameInvite>();

    private Callback<GameRichPresenceJoinRequested_t> JoinGameRequestCallBack;
    private Callback<P2PSessionRequest_t> P2PRequestCallback;
    private Callback<P2PSessionConnectFail_t> P2PRequestFailedCallback;
    private Callback<GameLobbyJoinRequested_t> JoinLobbyRequestCallback;

    private CallResult<LobbyCreated_t> LobbyCreatedCallResult;
    private CallResult<LobbyEnter_t> LobbyEnteredCallResult;

    private ulong lobbyId = 0;

    public static MultiplayerManager instance;

    /// <summary>
    /// Last network id handed out; starting at -1 makes the first locally assigned id 0, and
    /// ApplySpawnSync raises it to the highest received id so that later local ids stay above the
    /// ones already received.
    /// </summary>
    private int maxId = -1;
    /// <summary>
    /// Instance-to-network and network-to-instance maps, kept in step by AddSpawnPrivate and
    /// RemoveSpawnPrivate.
    /// </summary>
    private Dictionary<int, int> instanceToNetwork = new Dictionary<int, int>();
    private Dictionary<int, int> networkToInstance = new Dictionary<int, int>();
    private Dictionary<int, Spawnable> spawns = new Dictionary<int, Spawnable>();
    /// <summary>
    /// newSpawns holds instance ids added since the last LateUpdate, while oldSpawns holds network
    /// ids, because a removed spawn's instance id can no longer be translated once its mapping is
    /// gone.
    /// </summary>
    private List<int> newSpawns = new List<int>();
    private List<int> oldSpawns = new List<int>();

    /// <summary>
    /// Instance ids whose state is streamed every frame by a host.
    /// </summary>
    private List<int> activeSpawns = new List<int>();

    /// <summary>
    /// Instance ids to send in this frame's unreliable update; the list is emptied after sending.
    /// </summary>
    private List<int> updateSpawns = new List<int>();
    
    /// <summary>
    /// On a client, the spawns its own hands are holding; ApplySync skips these so incoming state
    /// does not override them.
    /// </summary>
    private List<int> ownedSpawns = new List<int>();

    /// <summary>
    /// Both buffers are drained in LateUpdate: syncBuffer holds received state updates, and
    /// spawnBuffer holds spawn messages for a scene that is not yet active.
    /// </summary>
    private List<SaveDictionary> syncBuffer = new List<SaveDictionary>();
    private List<SaveDictionary> spawnBuffer = new List<SaveDictionary>();

    private List<INetworkManager> managers = new List<INetworkManager>();

    /// <summary>
    /// Remote avatars, keyed by client id.
    /// </summary>
    private Dictionary<ulong, RemotePlayer> players = new Dictionary<ulong, RemotePlayer>();

    /// <summary>
    /// Read by LateUpdate on clients to find which spawnables the local hands are grabbing.
    /// </summary>
    public static List<Hand> hands = new List<Hand>();

    /// <summary>
    /// True as soon as any network manager reports a connection, and false when there is no
    /// instance.
    /// </summary>
    public static bool connected
    {
        get
        {
            if (!instance)
                return false;

            foreach(INetworkManager nm in instance.managers)
            {
                if (nm.IsConnected())
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Host status is read from the network managers; it is false when there is no instance or none
    /// of the managers is host.
    /// </summary>
    public static bool isHost
    {
        get
        {
            if (!instance)
                return false;

            foreach(INetworkManager nm in instance.managers)
            {
                if (nm.IsHost())
                {
                    return true;
                }
            }

            return false;
        }
        set
        {

        }
    }
    
    /// <summary>
    /// The first manager to wake becomes the static instance, and a later one does not replace it;
    /// each also collects its own INetworkManager components and subscribes to scene loads.
    /// </summary>
    private void Awake()
    {
        Utils.DontDestroyOnLoad(gameObject);

        if (!instance)
        {
            instance = this;
        }

        managers = new List<INetworkManager>(GetComponents<INetworkManager>());

        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    public static RemotePlayer GetLocalPlayer()
    {
        if (instance)
            return instance.localPlayer;

        return null;
    }

    /// <summary>
    /// A joining non-host client wipes its local spawnables so that the host's layout, which
    /// OnClientConnected sends, can replace them.
    /// </summary>
    public void OnLocalConnectedToServer(NetworkPlayer player)
    {
        if (!isHost)
            RemoveSpawnsOnNoSync();
    }

    /// <summary>
    /// Runs on the host; it sends the full layout to the new client only, and the layout includes
    /// that client's id.
    /// </summary>
    public void OnClientConnected(NetworkPlayer player)
    {
        SendCurrentLayout(player);
    }

    /// <summary>
    /// Destroys every remote avatar and empties the table.
    /// </summary>
    public void OnLocalDisconnectedFromServer(NetworkPlayer player)
    {
        foreach(ulong key in players.Keys)
        {
            Destroy(players[key].gameObject);
        }

        players.Clear();
    }

    /// <summary>
    /// Broadcasts a "remove" message for the departed client, then feeds the same bytes to
    /// OnPlayerSync so that this peer's own copy of the avatar is removed as well.
    /// </summary>
    public void OnClientDisconnected(NetworkPlayer player)
    {
        SaveDictionary dict = new SaveDictionary(false);
        dict.Add("remove", player.clientId);

        byte[] data = dict.ToBinary();
        
        SendNetworkMessage(data, MsgTypes.Player, 0, EP2PSend.k_EP2PSendReliable);
        OnPlayerSync(isHost, data);
    }

    public void Disconnect()
    {
        isHost = false;

        foreach (INetworkManager nm in managers)
        {
            nm.Disconnect();
        }

        OnLocalDisconnectedFromServer(null);
    }

    public void OnApplicationQuit()
    {
        Disconnect();
    }

    /// <summary>
    /// After each scene load, a host queues a full layout broadcast for the moment SaveManager
    /// reports the layout as loaded, and a client forgets the network ids it knew.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (isHost)
        {
            // Send a layout when the scene finishes loading
            SaveManager.instance.onLayoutLoaded.Add(SendCurrentLayout);
        }
        else
        {
            // Clear & wait for host
            networkToInstance.Clear();
        }
    }

    /// <summary>
    /// Returns -1 when there is no instance or the object is not registered; GetSpawnableNetId
    /// below gives the same result.
    /// </summary>
    public static int GetNetworkId(int instanceId)
    {
        if (instance && instance.instanceToNetwork.ContainsKey(instanceId))
        {
            return instance.instanceToNetwork[instanceId];
        }

        return -1;
    }

    public static int GetInstanceId(int networkId)
    {
        if(instance && instance.networkToInstance.ContainsKey(networkId))
        {
            return instance.networkToInstance[networkId];
        }

        return -1;
    }

    /// <summary>
    /// Returns null when the network id is unknown or there is no instance.
    /// </summary>
    public static Spawnable GetNetworkSpawn(int networkId)
    {
        if(instance && instance.networkToInstance.ContainsKey(networkId))
        {
            return instance.spawns[instance.networkToInstance[networkId]];
        }

        return null;
    }

    /// <summary>
    /// An object that is already registered is ignored. A receiver passes the sender's id so that
    /// both sides agree; otherwise the next id is taken, for example maxId 4 gives id 5. The spawn
    /// is queued in newSpawns so that LateUpdate announces it, and it is marked active.
    /// </summary>
    private void AddSpawnPrivate(Spawnable spawn, int netId = -1)
    {
        int instanceId = spawn.GetInstanceID();
        
        if (!instanceToNetwork.ContainsKey(instanceId))
        {
            int networkId = netId > -1 ? netId : ++maxId;

            instanceToNetwork.Add(instanceId, networkId); 
            networkToInstance.Add(networkId, instanceId);

            spawns.Add(instanceId, spawn);

            newSpawns.Add(instanceId);
            SetActivePrivate(spawn);
        }
    }

    public static void AddSpawn(Spawnable spawn)
    {
        if (instance)
            instance.AddSpawnPrivate(spawn);
    }

    /// <summary>
    /// Drops both mappings and the spawn, then queues the network id in oldSpawns so the next
    /// LateUpdate announces the deletion.
    /// </summary>
    private void RemoveSpawnPrivate(Spawnable spawn)
    {
        int instanceId = spawn.GetInstanceID();

        if (instanceToNetwork.ContainsKey(instanceId))
        {
            int networkId = instanceToNetwork[instanceId];

            instanceToNetwork.Remove(instanceId);
            networkToInstance.Remove(networkId);
            spawns.Remove(instanceId);
            SetInactivePrivate(spawn);
            oldSpawns.Add(networkId);
        }
    }

    public static void RemoveSpawn(Spawnable spawn)
    {
        if (instance)
            instance.RemoveSpawnPrivate(spawn);
    }

    /// <summary>
    /// After the spawnables are removed, the three queues are emptied so that no additions,
    /// removals or updates queued so far go out in the next LateUpdate.
    /// </summary>
    private void RemoveSpawnsOnNoSyncPrivate()
    {
        Debug.Log("Removing spawns");

        SaveManager.RemoveSpawnablesImediateStatic();
        
        newSpawns.Clear();
        oldSpawns.Clear();
        updateSpawns.Clear();
    }

    public static void RemoveSpawnsOnNoSync()
    {
        if (instance)
            instance.RemoveSpawnsOnNoSyncPrivate();
    }

    public static int GetSpawnableNetId(int instanceId)
    {
        return instance && instance.instanceToNetwork.ContainsKey(instanceId) ? instance.instanceToNetwork[instanceId] : -1;
    }

    public static Spawnable GetSpawnableByNetId(int netId)
    {
        return instance && instance.networkToInstance.ContainsKey(netId) ? instance.spawns[instance.networkToInstance[netId]] : null;
    }

    /// <summary>
    /// Keeps activeSpawns free of duplicates.
    /// </summary>
    private void SetActivePrivate(Spawnable spawn)
    {
        if(!activeSpawns.Contains(spawn.GetInstanceID()))
        {
            activeSpawns.Add(spawn.GetInstanceID());
        }
    }

    public static void SetActive(Spawnable spawn)
    {
        if (instance)
            instance.SetActivePrivate(spawn);
    }

    /// <summary>
    /// Deactivation only happens when syncCount is zero; a host then queues one last update so
    /// clients receive the object's resting state.
    /// </summary>
    private void SetInactivePrivate(Spawnable spawn)
    {
        if(spawn.syncCount == 0)
        {
            activeSpawns.Remove(spawn.GetInstanceID());

            // Make sure this spawnable is properly synced upon being set inactive
            if (isHost)
                updateSpawns.Add(spawn.GetInstanceID());
        }
    }

    public static void SetInactive(Spawnable spawn)
    {
        if (instance)
            instance.SetInactivePrivate(spawn);
    }

    /// <summary>
    /// Spawns flagged useUpdateReliable are sent at once as a reliable "update" message; all others
    /// are queued, once only, for this frame's unreliable batch.
    /// </summary>
    public static void UpdateOnce(Spawnable spawn)
    {
        if (instance)
        {
            if (!spawn.useUpdateReliable)
            {
                int instanceId = spawn.GetInstanceID();

                if (!instance.updateSpawns.Contains(instanceId))
                {
                    instance.updateSpawns.Add(instanceId);
                }
            }
            else
            {
                UpdateReliable(spawn);
            }
        }
    }

    /// <summary>
    /// Serializes the dictionary and broadcasts it as a Reliable message on channel 0.
    /// </summary>
    public static void SendReliableDict(SaveDictionary dict)
    {
        instance.SendNetworkMessage(dict.ToBinary(), MsgTypes.Reliable, 0, EP2PSend.k_EP2PSendReliable);
    }

    /// <summary>
    /// Builds the same shape that ApplySpawnSync reads, a sceneName plus an "update" list holding
    /// one entry; nothing is sent for an unregistered spawn.
    /// </summary>
    private void PrivateUpdateReliable(Spawnable spawn)
    {
        SaveDictionary saveData = new SaveDictionary(false);
        saveData.Add("sceneName", SceneManager.GetActiveScene().name);

        SaveDictionary updateWrapper = new SaveDictionary(false);
        saveData.Add("update", updateWrapper);

        int instanceId = spawn.GetInstanceID();

        if (instanceToNetwork.ContainsKey(instanceId))
        {
            int netId = instanceToNetwork[instanceId];

            updateWrapper.Add(PrepareSpawnData(spawn, netId));
        
            SendReliableDict(saveData);
        }
    }

    public static void UpdateReliable(Spawnable spawn)
    {
        if (instance)
            instance.PrivateUpdateReliable(spawn);
    }

    /// <summary>
    /// The no-argument overload matches the handler type invoked with no arguments, which lets
    /// OnSceneLoaded register it.
    /// </summary>
    private void SendCurrentLayout()
    {
        SendCurrentLayout(null);
    }

    /// <summary>
    /// Sends every registered spawn in chunks, each carrying sceneName, loadScene and any scene
    /// sync data, followed by a closing message flagged "final". With a player given, it sends only
    /// to that client and adds its clientId. For example, 45 spawns with maxPiecesPerUpdate 20 go
    /// out after entries 20, 40 and 45, and then one "final" message with an empty "new" list
    /// follows.
    /// </summary>
    private void SendCurrentLayout(NetworkPlayer player = null)
    {
        // Wrap the whole shebang in a SaveDictionary to contain the scene name
        SaveDictionary saveData = new SaveDictionary(false);

        // Add the scene name
        saveData.Add("sceneName", SceneManager.GetActiveScene().name);

        saveData.Add("loadScene", true);
        
        if (SceneSaveManager.instance)
        {
            saveData.Add("sceneSyncData", SceneSaveManager.instance.GetSyncData());
        }

        // Prepare a placeholder for our new spawns
        SaveDictionary newSpawnWrapper = new SaveDictionary(false);

        saveData.Add("new", newSpawnWrapper);

        if (player != null)
        {
            saveData.Add("clientId", player.clientId);
        }

        int outerCount = 0;
        int count = 0;

        foreach(KeyValuePair<int, Spawnable> kvp in spawns)
        {
            outerCount++;
            count++;

            int instanceId = kvp.Key;

            if (instanceToNetwork.ContainsKey(instanceId))
            {
                int netId = instanceToNetwork[instanceId];

                Spawnable spawn = kvp.Value;

                if (spawn)
                {
                    newSpawnWrapper.Add(PrepareSpawnData(spawn, netId));
                }
            }

            // Both counters rise on every entry, including skipped ones, so a chunk can hold fewer
            // than maxPiecesPerUpdate spawns; the outerCount check flushes the last partial chunk.
            if (count % maxPiecesPerUpdate == 0 || outerCount == spawns.Count)
            {
                // Send our dictionary
                byte[] data = saveData.ToBinary();

                if (player != null)
                {
                    SendNetworkMessageToClient(data, MsgTypes.Reliable, player);
                }
                else
                {
                    SendNetworkMessage(data, MsgTypes.Reliable, 0, EP2PSend.k_EP2PSendReliable);
                }

                // saveData keeps referring to the same wrapper, so clearing it starts the next
                // chunk empty instead of resending earlier entries.
                newSpawnWrapper.Clear();
            }
        }
        
        newSpawnWrapper.Clear();

        // The closing message is sent even when there are no spawns, so the receiver always
        // reaches its onLayoutLoaded callbacks.
        saveData.Add("final", true);

        {
            // Send our dictionary
            byte[] data = saveData.ToBinary();

            if (player != null)
            {
                SendNetworkMessageToClient(data, MsgTypes.Reliable, player);
            }
            else
            {
                SendNetworkMessage(data, MsgTypes.Reliable, 0, EP2PSend.k_EP2PSendReliable);
            }
        }
    }

    /// <summary>
    /// Passes the message to every network manager, addressed to one client.
    /// </summary>
    private void SendNetworkMessageToClient(byte[] msg, MsgTypes msgType, NetworkPlayer player, ulong sourceId = 0)
    {
        foreach (INetworkManager nm in managers)
        {
            nm.SendMessageToClient(msg, msgType, player);
        }
    }

    /// <summary>
    /// Broadcasts through every network manager, passing the message type, channel and source id
    /// along.
    /// </summary>
    private void SendNetworkMessage(byte[] msg, MsgTypes msgType, int channelId, EP2PSend sendType, ulong sourceId = 0)
    {
        foreach(INetworkManager nm in managers)
        {
            nm.SendMessage(msg, msgType, channelId, sourceId);
        }
    }

    /// <summary>
    /// Starts from the spawn's own property dictionary, adds the network id ("ni"), world pose
    /// ("wp", "wr") and the pop-in flag, and strips the "g" and "cs" keys before sending.
    /// </summary>
    private SaveDictionary PrepareSpawnData(Spawnable spawn, int netId)
    {
        SaveDictionary spawnDict = spawn.ToPropDict();

        spawnDict.Add("ni", netId);
        spawnDict.Add("wp", spawn.transform.position);
        spawnDict.Add("wr", spawn.transform.rotation);

        // Add pop-in splash
        spawnDict.Add("popin", spawn.poppingIn);

        spawnDict.Remove("g");
        spawnDict.Remove("cs");

        return spawnDict;
    }

    /// <summary>
    /// Order each frame: own player state, reliable add/remove batch, unreliable state chunks, then
    /// applying received state and buffered spawn messages.
    /// </summary>
    private void LateUpdate()
    {
        // The local avatar's state goes out unreliably on channel 1 every frame while connected.
        if (localPlayer && connected)
        {
            // Send our local player info
            SaveDictionary localDict = localPlayer.ToNetPropDict();

            SendNetworkMessage(localDict.ToBinary(), MsgTypes.Player, 1, EP2PSend.k_EP2PSendUnreliable);
        }
        
        // Keys "new" and "old" match the ones ApplySpawnSync reads; both queues are emptied before
        // the send.
        if(newSpawns.Count > 0 || oldSpawns.Count > 0)
        {
            // Wrap the whole shebang in a SaveDictionary to contain the scene name
            SaveDictionary saveData = new SaveDictionary(false);

            // Add the scene name
            saveData.Add("sceneName", SceneManager.GetActiveScene().name);
            
            // Prepare a placeholder for our new spawns
            SaveDictionary newSpawnWrapper = new SaveDictionary(false);
            SaveDictionary oldSpawnWrapper = new SaveDictionary(false);

            // Loop our new spawns and add them to the SaveDictionary
            foreach(int instanceId in newSpawns)
            {
                int netId = instanceToNetwork[instanceId];
                Spawnable spawn = spawns[instanceId];

                newSpawnWrapper.Add(PrepareSpawnData(spawn, netId));
            }

            // Add the new spawns to our super wrapper
            saveData.Add("new", newSpawnWrapper);

            // Add the old spawns to our super wrapper
            foreach(int netId in oldSpawns)
            {
                oldSpawnWrapper.Add(netId);
            }

            saveData.Add("old", oldSpawnWrapper);

            newSpawns.Clear();
            oldSpawns.Clear();

            // ACHTUNG: For some reason the object returned by savedata.ToBinary does not work returning through the call stack..? So I have to do this hack instead of just "return saveData.Tobinary() somewhere"
            SendNetworkMessage(saveData.ToBinary(), MsgTypes.Reliable, 0, EP2PSend.k_EP2PSendReliable);
        } 

        // A host, or a peer with entries in clientSteamIds, streams every active spawn. Any other
        // client streams only what its hands grab, plus the train of a grabbed control panel when
        // the grab target is a child rather than the panel object itself.
        if (isHost || clientSteamIds.Count > 0)
        {
            updateSpawns.AddRange(activeSpawns);
        }
        else
        {
            ownedSpawns.Clear();

            foreach (Hand hand in hands)
            {
                if (hand && hand.grabTarget)
                {
                    Spawnable spawn = hand.grabTarget.GetComponentInParent<Spawnable>();

                    // Spawns already queued for this frame are left out of ownedSpawns, so they
                    // are not added to updateSpawns twice.
                    if (spawn && !updateSpawns.Contains(spawn.GetInstanceID()))
                    {
                        ownedSpawns.Add(spawn.GetInstanceID());
                    }

                    TrainControlPanel trainControlPanel = hand.grabTarget.GetComponentInParent<TrainControlPanel>();

                    if (trainControlPanel && hand.grabTarget != trainControlPanel.gameObject && trainControlPanel.train)
                    {
                        ownedSpawns.Add(trainControlPanel.train.GetInstanceID());
                    }
                }
            }

            updateSpawns.AddRange(ownedSpawns);
        }

        SaveDictionary updateWrapper;

        // Only spawns that are registered, still alive, and either not snapping or not kinematic
        // are counted. For example, 25 sendable entries with maxPiecesPerUpdate 20 go out as two
        // unreliable messages, after the 20th and after the last; the count > 0 guard stops a
        // leading run of skipped entries from sending at count 0.
        if (updateSpawns.Count > 0)
        {
            updateWrapper = new SaveDictionary(false);

            int outerCount = 0;
            int count = 0;

            foreach (int instanceId in updateSpawns)
            {
                outerCount++;

                if (instanceToNetwork.ContainsKey(instanceId))
                {
                    int netId = instanceToNetwork[instanceId];

                    Spawnable spawn = spawns[instanceId];

                    if (spawn)
                    {
                        if (!spawn.snap || !spawn.body.isKinematic)
                        {
                            SaveDictionary spawnDict = spawn.ToNetPropDict(netId);

                            updateWrapper.Add(spawnDict);

                            count++;
                        }
                    }
                }

                if ( (count > 0 && count % maxPiecesPerUpdate == 0) || outerCount == updateSpawns.Count)
                {
                    // ACHTUNG: For some reason the object returned by savedata.ToBinary does not work returning through the call stack..? So I have to do this hack instead of just "return saveData.Tobinary() somewhere"
                    SendNetworkMessage(updateWrapper.ToBinary(), MsgTypes.Unreliable, 1, EP2PSend.k_EP2PSendUnreliable);

                    updateWrapper.Clear();
                }
            }

            updateSpawns.Clear();
        }

        // Received state updates are applied here, on the main loop, in the order they arrived.
        if(syncBuffer.Count > 0)
        {
            foreach(SaveDictionary save in syncBuffer)
            {
                ApplySync(save);
            }

            syncBuffer.Clear();
        }

        if (spawnBuffer.Count > 0)
        {
            // At most 100 buffered messages are handled per frame, in arrival order. A message for
            // the active scene is applied. Otherwise, a non-host starts loading the scene if the
            // message asks for it; while that scene loads, the loop stops and the message waits
            // for a later frame. A message whose scene is neither active nor loading is dropped.
            for (int i = 0; i < 100 && spawnBuffer.Count > 0; i++)
            {
                SaveDictionary save = spawnBuffer[0];

                string sceneName = save.Get<string>("sceneName");

                if (SceneLoader.SceneActive(sceneName))
                {
                    ApplySpawnSync(save);
                }
                else
                {
                    if (save.Get<bool>("loadScene") && !isHost)
                        SceneLoader.LoadScene(sceneName, true);

                    if (SceneLoader.SceneLoading(sceneName))
                        break;
                }

                spawnBuffer.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// A host ignores messages flagged as coming from the host. A "clientId" key assigns the local
    /// player's id, and a message for another scene is buffered rather than applied.
    /// </summary>
    public void OnSpawn(bool fromHost, byte[] data)
    {
        if (isHost && fromHost)
        {
            return;
        }

        SaveDictionary loadData = new SaveDictionary(false);
        loadData.FromBinary(data, true);

        if (loadData.ContainsKey("clientId") && localPlayer)
        {
            localPlayer.id = loadData.Get<ulong>("clientId");
        }

        string sceneName = loadData.Get<string>("sceneName");

        if (sceneName != SceneManager.GetActiveScene().name)
        {
            spawnBuffer.Add(loadData);
            return;
        }

        ApplySpawnSync(loadData);        
    }

    /// <summary>
    /// Applies the parts of a message in a fixed order: new spawns, updates, deletions, scene sync
    /// data, physical values, and finally the layout-loaded callbacks.
    /// </summary>
    public void ApplySpawnSync(SaveDictionary syncData)
    {
        if (syncData.ContainsKey("new"))
        {
            SaveDictionary newSpawnWrapper = syncData.Get<SaveDictionary>("new");

            // First do new spawns
            for (int i = 0; i < newSpawnWrapper.Count; i++)
            {
                SaveDictionary spawnDict = newSpawnWrapper.Get<SaveDictionary>(i);

                int netId = spawnDict.Get<int>("ni");

                // Known network ids are skipped, so repeated layout chunks do not create
                // duplicates; a prefab name that Inventory does not know is ignored.
                if (!networkToInstance.ContainsKey(netId))
                {
                    Spawnable spawnRef = Inventory.instance.GetSpawnable(spawnDict.Get<string>("n"));

                    if (spawnRef)
                    {
                        if (netId > maxId)
                        {
                            maxId = netId;
                        }

                        // The copy is registered under the sender's id, Start runs explicitly
                        // before the properties are applied, and the world pose is set last, after
                        // FromPropDict.
                        Spawnable spawn = Instantiate(spawnRef);
                        AddSpawnPrivate(spawn, netId);

                        spawn.name = spawnRef.name;

                        spawn.Start();
                        spawn.FromPropDict(spawnDict);
                        spawn.transform.SetPositionAndRotation(spawnDict.Get<Vector3>("wp"), spawnDict.Get<Quaternion>("wr"));

                        if (spawnDict.Get<bool>("popin"))
                        {
                            spawn.StartPopIn();
                        }
                    }
                }
            }
        }

        // Then updated ones
        if (syncData.ContainsKey("update"))
        {
            SaveDictionary updateWrapper = syncData.Get<SaveDictionary>("update");

            for (int i = 0; i < updateWrapper.Count; i++)
            {
                SaveDictionary spawnDict = updateWrapper.Get<SaveDictionary>(i);

                int netId = spawnDict.Get<int>("ni");

                {
                    if (networkToInstance.ContainsKey(netId))
                    {
                        Spawnable spawn = spawns[networkToInstance[netId]];
                        {
                            spawn.FromPropDict(spawnDict);
                        }
                    }
                }
            }
        }

        // Then deletions
        if (syncData.ContainsKey("old"))
        {
            SaveDictionary oldSpawnWrapper = syncData.Get<SaveDictionary>("old");

            for (int i = 0; i < oldSpawnWrapper.Count; i++)
            {
                int netId = oldSpawnWrapper.Get<int>(i);

                if (networkToInstance.ContainsKey(netId))
                {
                    Spawnable spawn = spawns[networkToInstance[netId]];

                    // Any camera rig inside the spawn has its anchor cleared before the spawn is
                    // destroyed.
                    CameraRig camRig = spawn.GetComponentInChildren<CameraRig>();
                    if (camRig)
                    {
                        camRig.SetAnchor(null);
                    }

                    Destroy(spawn.gameObject);
                }
            }
        }

        // Do sceneSyncData
        if (syncData.ContainsKey("sceneSyncData") && SceneSaveManager.instance)
        {
            SceneSaveManager.instance.LoadSyncData(syncData.Get<SaveDictionary>("sceneSyncData"));
        }

        if (syncData.ContainsKey("physicalValue"))
        {
            PhysicalNetworkSync.ApplySync(syncData.Get<SaveDictionary>("physicalValue"));
        }

        // Invoke the layout loaded event once the final part has arrived
        if(syncData.ContainsKey("final"))
        {
            foreach(SaveManager.layoutLoadedHandler callback in instance.onLayoutLoaded)
            {
                callback();
            }
        }
    }

    /// <summary>
    /// Incoming state updates are only decoded here; ApplySync runs them in the next LateUpdate.
    /// </summary>
    public void OnSync(bool fromHost, byte[] data)
    {
        if (isHost && fromHost)
        {
            return;
        }

        SaveDictionary loadData = new SaveDictionary(false);
        loadData.FromBinary(data, true);

        syncBuffer.Add(loadData);
    }

    /// <summary>
    /// Each entry is the state of one spawn keyed by "ni". Unknown ids and spawns held by local
    /// hands are skipped, and a snapped, enabled spawn is thawed before its state is applied.
    /// </summary>
    private void ApplySync(SaveDictionary syncData)
    {
        for (int i = 0; i < syncData.Count; i++)
        {
            SaveDictionary spawnDict = syncData.Get<SaveDictionary>(i);

            int netId = spawnDict.Get<int>("ni");

            if (networkToInstance.ContainsKey(netId))
            {
                int instanceId = networkToInstance[netId];

                if (!ownedSpawns.Contains(instanceId))
                {
                    Spawnable spawn = spawns[instanceId];

                    if (spawn.enabled && spawn.snapped)
                    {
                        spawn.Thaw();
                    }

                    spawn.FromNetPropDict(spawnDict);
                }
            }
        }
    }

    /// <summary>
    /// A "remove" message destroys that avatar. Otherwise, state for this peer's own id is ignored,
    /// and an avatar is created the first time a client id is seen, then updated.
    /// </summary>
    public void OnPlayerSync(bool fromHost, byte[] data)
    {
        SaveDictionary saveDict = new SaveDictionary(false);
        saveDict.FromBinary(data, true);

        if (saveDict.ContainsKey("remove"))
        {
            ulong id = saveDict.Get<ulong>("remove");

            if (players.ContainsKey(id))
            {
                Destroy(players[id].gameObject);
                players.Remove(id);
            }

            return;
        }

        ulong clientId = saveDict.Get<ulong>("i");

        if (clientId == localPlayer.id)
        {
            return;
        }

        RemotePlayer player;

        if (!players.ContainsKey(clientId))
        {
            player = GameObject.Instantiate<RemotePlayer>(remotePlayerPrefab);
            player.id = clientId;
            players.Add(clientId, player);
        }

        player = players[clientId];
        player.FromNetPropDict(saveDict);

        // A host relays a client's state to the other peers, passing the client id as the source
        // id.
        if (isHost && !fromHost)
        {
            SendNetworkMessage(saveDict.ToBinary(), MsgTypes.Player, 1, EP2PSend.k_EP2PSendUnreliable, clientId);
        }
    }
}
