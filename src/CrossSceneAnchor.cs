/*
 * Copies this object's world pose and size onto a GameObject found by name, once at start, or
 * every LateUpdate when continuous is set.
 */
using UnityEngine;

public class CrossSceneAnchor : MonoBehaviour {
	public string targetName;

	public bool continuous = false;

	GameObject target;

	void Start() {
		target = GameObject.Find(targetName);
		SetPos();
	}

	void LateUpdate() {
		if(continuous) {
			SetPos();
		}
	}

	void SetPos() {
		if(target) {
			target.transform.position = transform.position;
			target.transform.rotation = transform.rotation;
			target.transform.localScale = transform.lossyScale;
			if (target.transform.parent) {
				// Turns the world scale into a local one using only the parent's x scale: a world
				// scale of 2 under a parent of 4 gives 0.5.
				target.transform.localScale /= target.transform.parent.lossyScale.x;
			}
		}
	}
}
