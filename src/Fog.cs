using UnityEngine;

/// <summary>
/// A fog volume whose renderer the fog preference switches on and off.
/// </summary>
public class Fog : MonoBehaviour
{
	public new Renderer renderer;
}
