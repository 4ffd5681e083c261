using UnityEngine;

/// <summary>
/// A piece that stands in the world instead of on a grid, such as a table. A saved layout is the
/// list of these; each one's entry carries the pieces on its grids.
/// </summary>
public class WorldSpawnable : Spawnable
{
    /// <summary>
    /// Adds "g", the pieces of each grid below this one keyed by the grid's transform path, and,
    /// when there are custom pieces among them, "cs", their model data by spawnableName, which
    /// SaveManager lifts to the top of the layout.
    /// </summary>
    public override SaveDictionary ToPropDict ()
    {
        SaveDictionary props = base.ToPropDict ();
        SaveDictionary gridDict = new SaveDictionary (false);
        SaveDictionary customDict = new SaveDictionary (false);
        foreach (WorldGrid grid in GetComponentsInChildren<WorldGrid> ())
        {
            SaveDictionary spawnList = new SaveDictionary (false);
            foreach (Spawnable spawn in grid.spawns.Values)
            {
                // A piece that was grabbed away may still be listed until the grid's next step.
                if (spawn && spawn.grid == grid)
                {
                    spawnList.Add (spawn.ToPropDict ());
                    if (spawn.custom && Inventory.instance && !customDict.ContainsKey (spawn.spawnableName))
                    {
                        SaveDictionary spawnData = Inventory.instance.GetSpawnData (spawn.spawnableName);
                        if (spawnData)
                        {
                            customDict.Add (spawn.spawnableName, spawnData);
                        }
                    }
                }
            }
            gridDict.Add (Utils.GetTransformPath (grid.transform), spawnList);
        }
        props.Add ("g", gridDict);
        if (customDict.Count > 0)
        {
            props.Add ("cs", customDict);
        }
        return props;
    }
}
