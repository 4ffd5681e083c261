using UnityEngine;

/// <summary>
/// A table: the WorldSpawnable whose child WorldGrids hold the pieces of a layout.
/// </summary>
public class Table : WorldSpawnable
{
    /// <summary>
    /// Tells each grid below the table that the table owns it.
    /// </summary>
    protected virtual void Awake ()
    {
        foreach (WorldGrid grid in GetComponentsInChildren<WorldGrid> (true))
        {
            grid.spawnable = this;
        }
    }
}
