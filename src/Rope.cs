/*
 * Draws a sagging line through a chain of anchor transforms with a LineRenderer, in edit mode as
 * well. Each LateUpdate keeps a damped running sum of how far every anchor moved and uses it as a
 * velocity. Each segment becomes a quadratic Bezier whose middle point follows those velocities
 * and hangs below by slack. Longer segments sag less, since slack is divided by the log of their
 * length.
 */
using UnityEngine;

[ExecuteInEditMode]
public class Rope : MonoBehaviour {
	public Transform[] anchors;

	[Range(0, 100)]
	public float width = 1;
	[Range(0, 32)]
	public int resolution = 3;
	[Range(0, 1)]
	public float velocityDampen = 0.9f;
	public float slack = 5;

	private LineRenderer renderer;
	public Vector3[] anchorPositions;
	public Vector3[] anchorVelocities;

	// don't reset the tiling for rectiliniar textures
	public bool adjustMaterialTiling;

	private Material matInstance;

	void Start() {
		renderer = GetComponent<LineRenderer>();
	}

	void LateUpdate() {
		if (anchors.Length > 1) {
			renderer.widthMultiplier = width * transform.lossyScale.x;

			if (adjustMaterialTiling && Application.isPlaying) {
				if (!matInstance) {
					matInstance = renderer.material;
				}
				matInstance.SetTextureScale("_MainTex", new Vector2(1f / transform.lossyScale.x, 1));
			}

			// The count is the anchors plus resolution points per gap; 3 anchors with resolution 3
			// give 3 + 2*3 = 9 points.
			int positionCount = anchors.Length + (anchors.Length - 1) * resolution;
			if (renderer.positionCount != positionCount) {
				renderer.positionCount =  positionCount;
			}

			// The arrays are rebuilt when the anchor count changes, seeded with current positions
			// so no false motion appears.
			if (anchorPositions == null || anchorPositions.Length != anchors.Length) {
				anchorPositions = new Vector3[anchors.Length];
				anchorVelocities = new Vector3[anchors.Length];
				for (int i = 0; i < anchors.Length; i++) {
					anchorPositions[i] = anchors[i].position;
				}
			}

			for (int i = 0; i < anchors.Length; i++) {
				// Velocity is the previous position minus the current one, opposite to the
				// movement, so the midpoint trails moving ends; at 0.9 each frame keeps 90% of the
				// old value.
				anchorVelocities[i] = anchorVelocities[i] * velocityDampen + (anchorPositions[i] - anchors[i].position);
				anchorPositions[i] = anchors[i].position;
			}
			
			Vector3 v0, v1, v2, v0v, v2v, v1n;
			var localUp = transform.InverseTransformDirection(Vector3.up);

			const int tesselation = 2;
			int resTesselation = resolution + tesselation;

			for (int i = 0; i < anchors.Length - 1; i++) {
				v0 = transform.InverseTransformPoint(anchors[i].position);
				v0v = transform.InverseTransformDirection(anchorVelocities[i]);

				v2 = transform.InverseTransformPoint(anchors[i + 1].position);
				v2v = transform.InverseTransformDirection(anchorVelocities[i + 1]);

				// Segments up to about 2.72 units use a factor of 1; a 100-unit segment gets ln
				// 100, about 4.6, cutting sag to roughly a fifth.
				float weightMultiplier = Mathf.Max(1, Mathf.Log(Vector3.Distance(v0, v2)));

				v1 = Vector3.Lerp(v0 + v0v, v2 + v2v, 0.5f);

				v1n = v1 - localUp * slack / weightMultiplier;

				// Each segment writes resolution+2 points from i*(resolution+1), so its last point
				// overwrites the next segment's first; with resolution 3, segment 0 fills 0–4 and
				// segment 1 fills 4–8.
				for (int j = 0; j < resTesselation; j++) {
					int pos = i * (resolution + 1) + j;
					renderer.SetPosition(pos, Utils.EvaluateBezierCurve(v0, v1n, v2, (float)j / (resTesselation - 1)));
				}
			}
		}
	}
}
