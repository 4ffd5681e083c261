/*
 * Carries a named float along a railcar chain. visited records each car that has handled it,
 * starting with the sender, so Visit lets each car act once.
 */
using System.Collections.Generic;
using UnityEngine;

public class SyncPacket
{
    public string name;
    public float value;
    public List<Railcar> visited;
    
    public SyncPacket(string name, float value, Railcar start)
    {
        this.name = name;
        this.value = value;
        visited = new List<Railcar>();
        visited.Add(start);
    }

    public bool Visit(Railcar rideable)
    {
        if (!visited.Contains(rideable))
        {
            visited.Add(rideable);
            return true;
        }
        else
        {
            return false;
        }
    }

    public bool Visited(Railcar rideable)
    {
        return visited.Contains(rideable);
    }
}
