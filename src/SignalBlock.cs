/*
 * Base block of a chain of signal blocks, in which each block links to the next through the Socket
 * found among its children. Action runs the chain as nested coroutines: each block runs the next
 * block's Action after its own work. Serialization writes the block's pose relative to its grid
 * plus an empty values dictionary that subclasses fill.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SignalBlock : Spawnable
{
    public Socket socket;

    public override void Start()
    {
        base.Start();
        socket = GetComponentInChildren<Socket>();
    }

    /// <summary>
    /// Get the sequence of blocks.
    /// Index 0 is first on the sequence, index len-1 is last on the sequence.
    /// </summary>
    /// <param name="sequence"></param>
    public void GetSequence(List<SignalBlock> sequence)
    {
        sequence.Add(this);
        if (socket && socket.socketable)
        {
            SignalBlock signalBlock = socket.socketable.GetComponent<SignalBlock>();
            if (signalBlock) signalBlock.GetSequence(sequence);
        }
    }

    /// <summary>
    /// The base action only passes control to the next block; subclasses do their own work first
    /// and then yield to this.
    /// </summary>
    public virtual IEnumerator Action(Locomotive loco)
    {
        if (socket && socket.socketable)
        {
            SignalBlock block = socket.socketable.GetComponent<SignalBlock>();
            if (block) yield return block.Action(loco);
        }
        yield return null;
    }

    public override SaveDictionary ToPropDict()
    {
        SaveDictionary dict = base.ToPropDict();
        if (grid)
        {
            // Position and rotation are stored in the grid's local space, so the block reloads in
            // the same place relative to its grid.
            dict.Set("p", grid.transform.InverseTransformPoint(transform.position));
            dict.Set("r", Quaternion.Inverse(grid.transform.rotation) * transform.rotation);
        }

        SaveDictionary values = new SaveDictionary(false);
        dict.Add("values", values);

        return dict;
    }

    public override SaveDictionary ToNetPropDict(int netId)
    {
        SaveDictionary dict = base.ToNetPropDict(netId);

        SaveDictionary values = new SaveDictionary(false);
        dict.Add("values", values);

        return dict;
    }
}
