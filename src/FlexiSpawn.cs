using UnityEngine;

/// <summary>
/// A flexible track laid between FlexiTrackNodes, which may sit on different tables. It is saved
/// beside the tables, and SaveManager loads it after them.
/// </summary>
public class FlexiSpawn : WorldSpawnable
{
}
