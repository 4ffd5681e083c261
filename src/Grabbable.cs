using UnityEngine;

/// <summary>
/// Marks a part that a hand may grab and highlight although it is no Spawnable or Spawner.
/// </summary>
public class Grabbable : MonoBehaviour
{

}
