/*
 * When swap is set, Start replaces target with replacement on every active Renderer in the scene
 * whose shared material is target.
 */
using UnityEngine;

public class MaterialSwapper : MonoBehaviour {

	public Material target;
	public Material replacement;
	public bool swap;

	// Use this for initialization
	void Start () {
		if (swap) {
			var renderers = FindObjectsOfType<Renderer>();
			foreach (var r in renderers) {
				// Only the first material slot, sharedMaterial, is compared and replaced, and the
				// change applies to the shared asset reference, not to a per-renderer copy.
				if (r.sharedMaterial == target)
					r.sharedMaterial = replacement;
			}
		}
	}
}
