/*
 * Turns a Wavefront OBJ text file into a GameObject hierarchy. Load gathers positions, normals and
 * UVs for the whole file, and per part fills flat corner, normal, UV and triangle lists. Each "o"
 * or "g" line, and the end of the file, hands those lists to AddPart, which builds a mesh child
 * and empties them for the next part. Face corners are copied rather than shared, so each corner
 * becomes its own vertex.
 */
using UnityEngine;
using System.IO;
using System.Globalization;
using System.Collections.Generic;

public class OBJLoader {
	// reads an obj file and returns a root named after the file, one child with a mesh per object or group
	public static Transform Load(string path, Material mat) {
		string[] lines = File.ReadAllLines(path);
		List<Vector3> positions = new List<Vector3>();
		List<Vector3> normals = new List<Vector3>();
		List<Vector2> uvs = new List<Vector2>();

		// Faces that come before any "o" or "g" line form a part named after the file.
		Transform root = new GameObject(Path.GetFileNameWithoutExtension(path)).transform;
		string partName = root.name;
		List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
		List<Vector2> uv = new List<Vector2>();
		List<int> tris = new List<int>();

		try {
			foreach (string line in lines) {
				string[] parts = line.Trim().Split(new char[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0) continue;
				switch (parts[0]) {
					case "v": positions.Add(new Vector3(Num(parts[1]), Num(parts[2]), Num(parts[3]))); break;
					case "vn": normals.Add(new Vector3(Num(parts[1]), Num(parts[2]), Num(parts[3]))); break;
					case "vt": uvs.Add(new Vector2(Num(parts[1]), parts.Length > 2 ? Num(parts[2]) : 0f)); break;
					case "o":
					case "g":
						AddPart(root, partName, verts, norms, uv, tris, mat);
						// An "o" or "g" line without a name keeps the previous part's name.
						partName = parts.Length > 1 ? parts[1] : partName;
						break;
					case "f":
						// Index of this face's first corner in the current part's lists.
						int first = verts.Count;
						for (int i = 1; i < parts.Length; i++) {
							string[] ids = parts[i].Split('/');
							verts.Add(positions[Index(ids[0], positions.Count)]);
							if (ids.Length > 1 && ids[1].Length > 0) uv.Add(uvs[Index(ids[1], uvs.Count)]);
							if (ids.Length > 2 && ids[2].Length > 0) norms.Add(normals[Index(ids[2], normals.Count)]);
						}
						// polygons are fanned into triangles around their first corner
						for (int i = first + 1; i + 1 < verts.Count; i++) {
							// For example, a quad with corners 0 to 3 gives triangles (0,1,2) and
							// (0,2,3).
							tris.Add(first);
							tris.Add(i);
							tris.Add(i + 1);
						}
						break;
				}
			}
			AddPart(root, partName, verts, norms, uv, tris, mat);
			if (root.childCount == 0) {
				// The catch below then destroys the empty root and rethrows.
				throw new InvalidDataException("No faces in " + path);
			}
		} catch {
			// a file it can't read leaves nothing behind
			Object.Destroy(root.gameObject);
			throw;
		}
		return root;
	}

	static float Num(string s) {
		return float.Parse(s, CultureInfo.InvariantCulture);
	}

	// obj indices start at 1; negative ones count back from the latest
	static int Index(string s, int count) {
		int i = int.Parse(s, CultureInfo.InvariantCulture);
		// For example, with 10 entries, "-1" gives 9 (the latest) and "1" gives 0.
		return i < 0 ? count + i : i - 1;
	}

	static void AddPart(Transform root, string name, List<Vector3> verts, List<Vector3> norms, List<Vector2> uv, List<int> tris, Material mat) {
		if (tris.Count > 0) {
			GameObject go = new GameObject(name);
			go.transform.SetParent(root, false);
			Mesh mesh = new Mesh();
			mesh.name = name;
			mesh.vertices = verts.ToArray();
			// UVs and normals are used only when every corner supplied one; otherwise the mesh
			// gets no UVs and its normals are recalculated.
			if (uv.Count == verts.Count) mesh.uv = uv.ToArray();
			mesh.triangles = tris.ToArray();
			if (norms.Count == verts.Count) {
				mesh.normals = norms.ToArray();
			} else {
				mesh.RecalculateNormals();
			}
			mesh.RecalculateBounds();
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			go.AddComponent<MeshRenderer>().sharedMaterial = mat;
		}
		// The lists are cleared even when no mesh was built, so corners of faces with fewer than
		// three corners don't carry over into the next part.
		verts.Clear();
		norms.Clear();
		uv.Clear();
		tris.Clear();
	}
}
