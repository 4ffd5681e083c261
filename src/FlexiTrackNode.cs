using UnityEngine;

/// <summary>
/// One node of a flexible track segment.
/// </summary>
public class FlexiTrackNode : MonoBehaviour
{
    /// <summary>
    /// The node the segment starts at; the Spawnable above it holds the segment's paint.
    /// </summary>
    public Transform start;
}
