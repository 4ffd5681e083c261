/*
 * Collects highlight requests during a frame and redraws each requested object's meshes with an
 * override material on the "Highlight" layer just before the camera culls. QueueHighlight adds the
 * singleton to the main camera on first use, so callers need no setup. OnPreCull empties the
 * queue, so each request draws for one frame only and must be queued again every frame to stay
 * visible.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class HighlightRenderer : MonoBehaviour {
	public struct Highlight {
		public GameObject go;
		public Material material;
		public MaterialPropertyBlock props;

		public Highlight(GameObject go, Material material, MaterialPropertyBlock props) {
			this.go = go;
			this.material = material;
			this.props = props;
		}
	}

	public static HighlightRenderer instance;

	private List<Highlight> highlights = new List<Highlight>();

	public static void QueueHighlight(GameObject go, Material material, MaterialPropertyBlock props) {
		if (!instance) {
			instance = Camera.main.gameObject.AddComponent<HighlightRenderer>();
		}
		instance.highlights.Add(new Highlight(go, material, props));
	}

	private void OnPreCull() {
		while (highlights.Count > 0) {
			Highlight h = highlights[0];
			GameObject go = h.go;
			Material mat = h.material;
			MaterialPropertyBlock props = h.props;
			if (go && mat) {
				MeshFilter[] filters = go.GetComponentsInChildren<MeshFilter>();
				foreach (MeshFilter filter in filters) {
					MeshRenderer r = filter.GetComponent<MeshRenderer>();
					if (r) {
						// Only submesh 0 is drawn, and MeshFilters without a MeshRenderer on the
						// same object are skipped.
						Graphics.DrawMesh(filter.mesh, filter.transform.localToWorldMatrix, mat, LayerMask.NameToLayer("Highlight"), null, 0, props);
					}
				}
				SkinnedMeshRenderer[] skinnedRenderers = go.GetComponentsInChildren<SkinnedMeshRenderer>();
				foreach (SkinnedMeshRenderer sr in skinnedRenderers) {
					// Skinned meshes are drawn from their shared mesh at the renderer's transform.
					Graphics.DrawMesh(sr.sharedMesh, sr.transform.localToWorldMatrix, mat, LayerMask.NameToLayer("Highlight"), null, 0, props);
				}
			}
			highlights.RemoveAt(0);
		}
	}
}
