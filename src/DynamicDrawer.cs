/*
 * Holds the anchors where a drawer's contents and label are parented.
 */
using UnityEngine;

public class DynamicDrawer : MonoBehaviour {
	public Transform container;
	public Transform labelAnchor;
}
