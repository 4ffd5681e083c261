/*
 * Saves a spawnable built from arbitrary child objects by recording its transform hierarchy and
 * meshes in a SaveDictionary, and rebuilds that hierarchy on load. ToPropDict builds customData
 * from the current children and placement flags only on the first save, then reuses it.
 * FromPropDict restores the flags and children only when custom data is present and no Rigidbody
 * exists yet. Meshes are stored as flat float arrays that the Split helpers regroup, and each
 * rebuilt mesh gets a convex MeshCollider.
 */
using UnityEngine;

public class CustomSpawnable : Spawnable {

	public SaveDictionary customData;

	/// <summary>
	/// Records the name and local pose and, for objects with a MeshRenderer, the MeshFilter's mesh
	/// arrays, then recurses into every child in order.
	/// </summary>
	SaveDictionary SerializeTransform(Transform current) {
		SaveDictionary dict = new SaveDictionary(false);

		dict.Add("n", current.name);
		dict.Add("p", current.localPosition);
		dict.Add("r", current.localRotation);
		dict.Add("s", current.localScale);
		
		MeshRenderer mr = current.GetComponent<MeshRenderer>();
		if(mr) {
			MeshFilter mf = current.GetComponent<MeshFilter>();
			Mesh mesh = mf.mesh;
			SaveDictionary meshData = new SaveDictionary(true);
			meshData.Add("verts", Utils.FlattenVectorArray(mesh.vertices));
			meshData.Add("norms", Utils.FlattenVectorArray(mesh.normals));
			meshData.Add("tris", mesh.triangles);
			meshData.Add("colors", Utils.FlattenVectorArray(mesh.colors));
			meshData.Add("uv1", Utils.FlattenVectorArray(mesh.uv));
			meshData.Add("uv2", Utils.FlattenVectorArray(mesh.uv2));
			meshData.Add("uv3", Utils.FlattenVectorArray(mesh.uv3));
			meshData.Add("uv4", Utils.FlattenVectorArray(mesh.uv4));
			dict.Add("mesh", meshData);
		}

		SaveDictionary children = new SaveDictionary(false);
		foreach(Transform child in current) {
			children.Add(SerializeTransform(child));
		}
		
		dict.Add("children", children);

		return dict;
	}

	/// <summary>
	/// Pairs consecutive floats: {1, 2, 3, 4} gives (1, 2) and (3, 4).
	/// </summary>
	Vector2[] SplitVector2List(float[] data) {
		Vector2[] list = new Vector2[data.Length/2];
		
		for(int i = 0, j = 0; i < data.Length; i += 2, j++) {
			list[j] = new Vector2(data[i], data[i + 1]);
		}

		return list;
	}

	Vector3[] SplitVector3List(float[] data) {
		Vector3[] list = new Vector3[data.Length/3];
		
		for(int i = 0, j = 0; i < data.Length; i += 3, j++) {
			list[j] = new Vector3(data[i], data[i + 1], data[i + 2]);
		}

		return list;
	}

	/// <summary>
	/// Colours are regrouped in threes, each becoming an RGB colour with full alpha: {1, 0, 0}
	/// gives opaque red.
	/// </summary>
	Color[] SplitColorList(float[] data) {
		Color[] list = new Color[data.Length/3];
		
		for(int i = 0, j = 0; i < data.Length; i += 3, j++) {
			list[j] = new Color(data[i], data[i + 1], data[i + 2]);
		}

		return list;
	}

	/// <summary>
	/// Creates a new object under parent for each saved node and restores its pose and mesh before
	/// recursing into its saved children in order.
	/// </summary>
	void DeserializeTransform(SaveDictionary data, Transform parent) {
		GameObject child = new GameObject();
		Transform trans = child.transform;
		trans.parent = parent;

		trans.name = data.Get<string>("n");
		trans.localPosition = data.Get<Vector3>("p");
		trans.localRotation = data.Get<Quaternion>("r");
		trans.localScale = data.Get<Vector3>("s");

		SaveDictionary meshData = data.Get<SaveDictionary>("mesh");
		if(meshData) {
			MeshRenderer mr = child.AddComponent<MeshRenderer>();
			MeshFilter mf = child.AddComponent<MeshFilter>();
			Mesh mesh = new Mesh();
			mf.sharedMesh = mesh;

			Vector3[] verts = SplitVector3List(meshData.Get<float[]>("verts"));
			Vector3[] norms = SplitVector3List(meshData.Get<float[]>("norms"));
			int[] tris = meshData.Get<int[]>("tris");
			Color[] cols = SplitColorList(meshData.Get<float[]>("colors"));
			Vector2[] uv1 = SplitVector2List(meshData.Get<float[]>("uv1"));
			Vector2[] uv2 = SplitVector2List(meshData.Get<float[]>("uv2"));
			Vector2[] uv3 = SplitVector2List(meshData.Get<float[]>("uv3"));
			Vector2[] uv4 = SplitVector2List(meshData.Get<float[]>("uv4"));
			
			mesh.vertices = verts;
			mesh.normals = norms;
			mesh.colors = cols;
			// Empty UV channels are skipped, so those mesh channels stay unset.
			if(uv1.Length > 0) {
				mesh.uv = uv1;
			}
			if(uv2.Length > 0) {
				mesh.uv2 = uv2;
			}
			if(uv3.Length > 0) {
				mesh.uv3 = uv3;
			}
			if(uv4.Length > 0) {
				mesh.uv4 = uv4;
			}
			// Triangles are assigned last, after the vertices they index already exist in the
			// mesh.
			mesh.triangles = tris;

			MeshCollider mc = child.AddComponent<MeshCollider>();
			// Convex, so the collider can work with the non-kinematic Rigidbody that FromPropDict
			// adds.
			mc.convex = true;
		}

		SaveDictionary children = data.Get<SaveDictionary>("children");
		for(int i = 0; i < children.Count; i++) {
			DeserializeTransform(children.Get<SaveDictionary>(i), trans);
		}
	}

	public override SaveDictionary ToPropDict() {
		SaveDictionary res = base.ToPropDict();

		// Custom data is built only on the first save; later saves reuse the stored dictionary, so
		// later changes to the children are not recorded.
		if(!customData) {
			customData = new SaveDictionary(false);

			SaveDictionary props = new SaveDictionary(false);
			props.Add("snap", snap);
			props.Add("snapOver", snapOver);
			props.Add("useGrid", useGrid);
			props.Add("scenery", scenery);
			props.Add("editable", editable);
			customData.Add("props", props);

			SaveDictionary models = new SaveDictionary(false);
			foreach(Transform child in transform) {
				models.Add(SerializeTransform(child));
			}
			customData.Add("models", models);
		}
		res.Add("custom", customData);

		return res;
	}

	public override void FromPropDict(SaveDictionary data) {
		name = data.Get<string>("n");
		customData = data.Get<SaveDictionary>("custom");
		// Children are rebuilt only when no Rigidbody is present yet; because one is added here, a
		// second call on the same object skips the rebuild.
		if(customData && !GetComponent<Rigidbody>()) {
			gameObject.AddComponent<Rigidbody>();

			SaveDictionary props = customData.Get<SaveDictionary>("props");
			snap = props.Get<bool>("snap");
			snapOver = props.Get<bool>("snapOver");
			useGrid = props.Get<bool>("useGrid");
			scenery = props.Get<bool>("scenery");
			editable = props.Get<bool>("editable", true);
			
			SaveDictionary models = customData.Get<SaveDictionary>("models");
			for(int i = 0; i < models.Count; i++) {
				DeserializeTransform(models.Get<SaveDictionary>(i), transform);
			}
		}

		// The base restore runs after the custom children already exist.
		base.FromPropDict(data);
	}
}
