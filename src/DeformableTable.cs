/*
 * Lets the raised vertices of a table mesh be pushed up or down. Heights snap to a grid, and the
 * mesh collider is kept in step with the shape. Awake picks the editable vertices, those above
 * minVertHeight in local z, and tags them in the second UV set. Each Deform call rebuilds
 * changedVerts from the baseline verts, writes them to the mesh and asks MultiplayerManager to
 * sync once. StopDeforming makes the current mesh the new baseline, so until it runs, every Deform
 * starts again from the old shape.
 */
using UnityEngine;
using System.Collections.Generic;

public class DeformableTable : Table {
	public enum Mode {
		GRAB,
		EDIT,
		SELECT
	}

	[Header("Deform Properties")]
	public Mode editMode = Mode.GRAB;

	public MeshFilter deformFilter;
	public MeshCollider deformCollider;
	public float vertSnapDis = 5f;
	public float minVertHeight = 10f;

	/// <summary>
	/// Indices into verts, fixed at Awake; vertices at or below minVertHeight are never moved.
	/// </summary>
	private List<int> editableVerts = new List<int>();
	private List<int> grabbedVerts = new List<int>();
	private List<Vector3> grabbedOffsets = new List<Vector3>();

	private Mesh mesh;
	private Vector3[] verts;
	/// <summary>
	/// Working copy shown on the mesh, while verts stays the baseline that Deform measures from.
	/// </summary>
	private Vector3[] changedVerts;
	private Vector2[] uvs;

	protected override void Awake() {
		base.Awake();

		if (!mesh) {
			if (!deformFilter) {
				deformFilter = GetComponentInChildren<MeshFilter>();
				deformCollider = GetComponentInChildren<MeshCollider>();
			}

			mesh = deformFilter.mesh;

			if (verts == null) {
				UpdateArrays();
				uvs = mesh.uv2;

				for (int i = 0;i < verts.Length;i++) {
					Vector3 v = verts[i];

					if (v.z > minVertHeight) {
						editableVerts.Add(i);

						// Builds a grid-cell id from local x and y in steps of 5: a vertex at (12,
						// 7) rounds to 2 and 1, giving 1 + 2 + 200 = 203.
						float xVal = Mathf.Round(v.x / 5f);
						float yVal = Mathf.Round(v.y / 5f) * 200f;
						uvs[i].x = 1f + xVal + yVal;
					}
				}

				mesh.uv2 = uvs;
			}

			Debug.Log(editableVerts.Count);
		}
	}

	private void UpdateArrays() {
		verts = mesh.vertices;
		changedVerts = mesh.vertices;
	}
	
	public List<Vector4> GetEditableVerts(Vector3 position, float radius) {
		Dictionary<int, Dictionary<int, bool>> usedVerts = new Dictionary<int, Dictionary<int, bool>>();
		List<Vector4> returnVerts = new List<Vector4>();

		foreach (int i in editableVerts) {
			Vector3 offset = position - deformFilter.transform.TransformPoint(verts[i]);
			float mag = offset.magnitude;

			if (mag <= radius) {
				// Buckets by snapped local x and y so vertices sharing a grid point are returned
				// once; w carries the distance from position to the baseline vertex.
				int xCoord = (int) (Mathf.RoundToInt(changedVerts[i].x / vertSnapDis) * vertSnapDis);
				int yCoord = (int) (Mathf.RoundToInt(changedVerts[i].y / vertSnapDis) * vertSnapDis);

				if (!usedVerts.ContainsKey(xCoord)) {
					usedVerts.Add(xCoord, new Dictionary<int, bool>());
				}

				if (!usedVerts[xCoord].ContainsKey(yCoord)) {
					Vector4 returnVert = deformFilter.transform.TransformPoint(changedVerts[i]);
					returnVert.w = mag;
					returnVerts.Add(returnVert);

					usedVerts[xCoord].Add(yCoord, true);
				}
			}
		}

		return returnVerts;
	}

	public void Deform(Vector3 deformOrigin, Vector3 deformOffset, float radius, float falloff) {
		bool changed = false;

		foreach (int i in editableVerts) {
			Vector3 v = verts[i];
			
			Vector3 dist = deformFilter.transform.TransformPoint(v) - deformOrigin;
			
			if (dist.magnitude <= radius) {
				// Effect falls from 1 at the centre to 0 at the radius; with falloff 2, half the
				// radius gives 1 - 0.25 = 0.75.
				float effect = 1 - Mathf.Pow(dist.magnitude / radius, falloff);
				
				// Only the local z of the offset counts, snapped to vertSnapDis: with snap 5,
				// offset z 8 and effect 0.75 give 6, which rounds to 5.
				float height = Mathf.Round(deformFilter.transform.InverseTransformDirection(deformOffset).z * effect / vertSnapDis) * vertSnapDis;
				
				height = Mathf.Max(minVertHeight, v.z + height);
				
				Vector3 changedVert = new Vector3(v.x, v.y, height);
				if (changedVerts[i] != changedVert) {
					changedVerts[i] = changedVert;
					changed = true;
				}
			}
			else if (changedVerts[i] != v) {
				// Vertices outside the radius go back to baseline, so moving the brush away undoes
				// its effect on them.
				changedVerts[i] = v;
				changed = true;
			}
		}
		
		if (changed) {
			UpdateVerts();
			MultiplayerManager.UpdateOnce(this);
		}
	}

	public void StopDeforming() {
		verts = mesh.vertices;
	}

	private void UpdateVerts() {
		// Follows the filter's current mesh so the write and the collider refresh use what is
		// rendered.
		if (mesh != deformFilter.mesh) {
			mesh = deformFilter.mesh;
		}
		
		mesh.vertices = changedVerts;
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		// Reassigning sharedMesh makes the collider take the new shape.
		deformCollider.sharedMesh = mesh;
	}

	public override SaveDictionary ToPropDict() {
		SaveDictionary props = base.ToPropDict();
		props.Add("verts", Utils.FlattenVectorArray(mesh.vertices));
		return props;
	}

	public override void FromPropDict(SaveDictionary props) {
		base.FromPropDict(props);
		changedVerts = Utils.SplitVector3List(props.Get<float[]>("verts"), false);
		UpdateVerts();
		// The loaded shape becomes the baseline for the next Deform.
		StopDeforming();
	}

	public override SaveDictionary ToNetPropDict(int netId) {
		SaveDictionary props = base.ToNetPropDict(netId);
		props.Remove("paints");
		return props;
	}
}
