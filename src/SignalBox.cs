/*
 * Trigger zone that starts a signal-block chain when a locomotive's own origin collider enters,
 * and tracks which locomotives are inside. On entry it lists the entering locomotive and every
 * locomotive coupled to it. It then runs the Action of the block in its socket as a coroutine on
 * this box. ToPropDict walks the chain into a list of block dictionaries. FromPropDict respawns
 * each block from the inventory and plugs it into the previous block's socket, in order.
 */
using System.Collections.Generic;
using UnityEngine;

public class SignalBox : Spawnable
{
    [Header("SignalBox Properties")]
    public Socket socket;

    /// <summary>
    /// These are the locomotives counted as inside; an entering locomotive already on this list
    /// does not start the chain again.
    /// </summary>
    private List<Locomotive> locos = new List<Locomotive>();

    public override void Start()
    {
        base.Start();
    }

    private void OnTriggerEnter(Collider other)
    {
        Rigidbody rb = other.GetComponent<Rigidbody>();
        if (rb)
        {
            Locomotive loco = rb.GetComponent<Locomotive>();
            // Only the collider registered as the locomotive's origin counts, so other colliders
            // on the same body do not retrigger.
            if (loco && loco.originCollider == other && !locos.Contains(loco))
            {
                List<Locomotive> linkedLocos = GetTrainLocos(loco);
                foreach (Locomotive linkedLoco in linkedLocos)
                {
                    Debug.Log(linkedLoco);
                    locos.Add(linkedLoco);
                }

                // Sequence the blocks.
                if (socket && socket.socketable)
                {
                    SignalBlock block = socket.socketable.GetComponent<SignalBlock>();
                    // Only the entering locomotive is passed to the chain, not the others in its
                    // train.
                    if (block) StartCoroutine(block.Action(loco));
                }
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        Rigidbody rb = other.GetComponent<Rigidbody>();
        if (rb)
        {
            // Only the exiting locomotive is removed, so coupled locomotives added on entry stay
            // listed until their own origin colliders exit.
            Locomotive loco = rb.GetComponentInChildren<Locomotive>();
            if (loco && loco.originCollider == other)
            {
                locos.Remove(loco);
            }
        }
    }

    public List<Locomotive> GetTrainLocos(Locomotive loco)
    {
        List<Locomotive> list = new List<Locomotive>();
        list.Add(loco);

        if (loco.frontCoupling)
        {
            // Walks outward along connected couplings until GetOtherConnectedCoupling returns
            // null, adding each rideable that is a Locomotive; cars that are not locomotives are
            // passed over without ending the walk.
            for (Coupling front = loco.frontCoupling.connectedCoupling; front != null; front = front.GetOtherConnectedCoupling())
            {
                if (front.rideable is Locomotive)
                    list.Add((Locomotive)front.rideable);
            }
        }

        if (loco.backCoupling)
        {
            for (Coupling back = loco.backCoupling.connectedCoupling; back != null; back = back.GetOtherConnectedCoupling())
            {
                if (back.rideable is Locomotive)
                    list.Add((Locomotive)back.rideable);
            }
        }

        return list;
    }

    public override SaveDictionary ToPropDict()
    {
        SaveDictionary dict = base.ToPropDict();
        SaveDictionary blocks = new SaveDictionary(false);

        // Blocks are written only while the socket object is inactive in the hierarchy; otherwise
        // blocks is saved empty.
        if (!socket.gameObject.activeInHierarchy && socket.socketable)
        {
            SignalBlock block = socket.socketable.GetComponent<SignalBlock>();
            // Each block's own socket leads to the next block, so the list is ordered from the box
            // outward.
            while (block)
            {
                SaveDictionary blockDict = block.ToPropDict();
                blocks.Add(blockDict);

                if (block.socket.socketable)
                    block = block.socket.socketable.GetComponent<SignalBlock>();
                else
                    block = null;
            }
        }

        dict.Add("blocks", blocks);
        return dict;
    }

    public override void FromPropDict(SaveDictionary props)
    {
        base.FromPropDict(props);
        SaveDictionary blocks = props.Get<SaveDictionary>("blocks");
        if (blocks)
        {
            // parentSocket moves on to each new block's socket, so blocks are rebuilt in saved
            // order. A name the inventory does not know is skipped, and the next block plugs into
            // the last one spawned.
            Socket parentSocket = socket;
            for (int i = 0; i < blocks.Count; i++)
            {
                SaveDictionary blockDict = blocks.Get<SaveDictionary>(i);
                Spawnable prefab = Inventory.instance.GetSpawnable(blockDict.Get<string>("n"));
                if (prefab)
                {
                    SignalBlock spawnee = (SignalBlock)Instantiate(prefab);
                    spawnee.name = prefab.name;
                    // Start is called directly so the block finds its socket before its properties
                    // are applied and before the next block is plugged into it.
                    spawnee.Start();
                    spawnee.FromPropDict(blockDict);
                    Socketable socketable = spawnee.GetComponent<Socketable>();
                    socketable.SetSocket(parentSocket);
                    parentSocket = spawnee.socket;
                }
            }
        }
    }
}
