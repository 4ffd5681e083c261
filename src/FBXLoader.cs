/*
 * Builds a Unity hierarchy from an FBX file: a root Transform named after the file, with one child
 * GameObject per mesh that has a MeshFilter and a MeshRenderer using the given material. Load
 * reads the header and sends the stream either to LoadASCII, which runs regular expressions over
 * the whole text, or to LoadBin, which turns the file into a tree of SaveDictionary nodes through
 * ReadNode, ReadArray and TrimInvisibleChars. Both loaders give every polygon corner its own
 * vertex, fan-triangulate each polygon and then reparent objects from the file's connection
 * records, restoring local transforms after each reparent. The binary path also splits large
 * meshes into _SubMesh children. The only shared state is the compiled Regex fields.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using Ionic.Zlib;// used for decompressing zlib, because FBX uses it

public class FBXLoader {
	// reads fbx file and returns gameobject with mesh, normal, and vertex colors
	public static Transform Load(string path, Material mat = null) {
		if (File.Exists(path)) {
			// i is the index just past the last "/" or, when there is none, past the last "\"; for
			// "dir/tree.v2.fbx" i is 4 and fileName becomes "tree", cut at the first dot after i.
			int i = path.LastIndexOf("/") + 1; i = (i == 0) ? path.LastIndexOf("\\") + 1 : i;
			string fileName = path.Substring(i, path.IndexOf(".", i) - i);
			using (FileStream fs = new FileStream(path, FileMode.Open)) {
				using (BinaryReader br = new BinaryReader(fs)) {
					// if binary type you can read the first 21 bytes
					string header = new string(br.ReadChars(21));
					// Rewinding is needed so that both loaders start at byte 0, because LoadBin
					// reads the 27-byte header again itself.
					fs.Position = 0;
					if (header.Contains("Kaydara FBX Binary")) {// read bin
						return LoadBin(br, fileName, mat);
					} else {// read ascii
						// The StreamReader wraps the same FileStream, and the whole file is read
						// inside LoadASCII before the usings close it.
						using (StreamReader sr = new StreamReader(fs)) {
							return LoadASCII(sr, fileName, mat);
						}
					}
				}
			}
		} else {
			return null;
		}
	}

	// regex
	static Regex reObjects = new Regex(@"Objects.*\{(?>\{(?<c>)|[^{}]+|\}(?<-c>))*(?(c)(?!))\}");
	/// <summary>
	/// Each match starts at "Model" after braces or whitespace and runs up to the next "Model: "
	/// token, so one match holds one model block.
	/// </summary>
	static Regex reModel = new Regex(@"(?:[{\s]+)(Model(?:(.|\s)(?!\bModel: ))*)");
	/// <summary>
	/// For Connect: "OO", "Model::Cube", "Model::Scene", group 1 is Cube and group 2 is Scene;
	/// LoadASCII treats group 1 as the child and group 2 as the parent.
	/// </summary>
	static Regex reConnections = new Regex(@"(?:Connect:[^,]*,\s*""Model::)([^""]*)(?:"",\s*""Model::)([^""]*)");
	/// <summary>
	/// For Model: "Model::Cube", "Mesh", group 1 is Cube, the quoted ", " part is skipped, and
	/// group 2 is Mesh.
	/// </summary>
	static Regex reDescription = new Regex(@"(?:Model::)([^""]*)(?:""[^""]*"")([^""]*)");
	/// <summary>
	/// Matches come back in text order, and LoadASCII reads them by position as translation,
	/// rotation and scaling.
	/// </summary>
	static Regex reTransforms = new Regex(@"(Property: ""Lcl Translation""(?:.(?!Property: ))*)|" +
										  @"(Property: ""Lcl Rotation""(?:.(?!Property: ))*)|" +
										  @"(Property: ""Lcl Scaling""(?:.(?!Property: ))*)");
	// mesh
	static Regex reVerts = new Regex(@"(?:Vertices:)((?:[^:](?!\b.*:))*)");
	/// <summary>
	/// Like reVerts, this captures the value list up to where the next labelled field begins.
	/// </summary>
	static Regex rePolys = new Regex(@"(?:PolygonVertexIndex:)((?:[^:](?!\b.*:))*)");
	/// <summary>
	/// Normals are read up to the next closing brace.
	/// </summary>
	static Regex reNorms = new Regex(@"(?:Normals:)((?:[^}])*)");
	/// <summary>
	/// The two alternatives make a Colors list and its ColorIndex list come back as consecutive
	/// matches, with values in group 1 and indices in group 2.
	/// </summary>
	static Regex reColors = new Regex(@"(?:Colors:)((?:[^:](?!\b.*:))*)|(?:ColorIndex:)((?:[^}])*)");
	/// <summary>
	/// The \b stops UV: from matching at the end of a longer word, and each UV list is paired with
	/// the UVIndex match that follows it.
	/// </summary>
	static Regex reUVs = new Regex(@"(?:\bUV:)((?:[^:](?!\b.*:))*)|(?:UVIndex:)((?:[^}])*)");

	// reads fbx ascii file and returns gameobject with mesh, normal, and vertex colors
	public static Transform LoadASCII(StreamReader sr, string fileName, Material mat = null) {
		// The whole file is held as one string, and every regex below runs on it.
		string fbx = sr.ReadToEnd();

		Dictionary<string, GameObject> objects = new Dictionary<string, GameObject>();
		GameObject newObj = new GameObject();
		Transform parent = newObj.transform;
		parent.name = fileName;
		// The root is registered as "Scene" so that connections naming Scene attach to it.
		objects.Add("Scene", newObj);

		// The balancing group pushes on each "{" and pops on each "}", and (?(c)(?!)) fails if any
		// stay open, so the match spans the whole Objects block with its nested braces.
		Match objs = reObjects.Match(fbx);
		MatchCollection models = reModel.Matches(objs.Value);

		for (int i = 0; i < models.Count; i++) {
			string m = models[i].Value;

			Match desc = reDescription.Match(m);
			string name = desc.Groups[1].Value;
			string type = desc.Groups[2].Value;

			// Only Mesh models get GameObjects, so other model types can't take part in the
			// parenting pass.
			if (type == "Mesh") {
				GameObject go = new GameObject();
				go.name = name;
				go.transform.parent = parent;
				// A repeated model name makes Dictionary.Add throw.
				objects.Add(name, go);

				// transform
				MatchCollection transforms = reTransforms.Matches(m);
				// Splitting on commas leaves the name and type fields at indices 0 to 2, so the
				// three numbers sit at indices 3, 4 and 5.
				string[] transT = transforms[0].Value.Split(',');
				string[] transR = transforms[1].Value.Split(',');
				string[] transS = transforms[2].Value.Split(',');
				// Y and Z are swapped, so file values (1,2,3) give a localPosition of (1,3,2);
				// scale is swapped the same way.
				go.transform.localPosition = new Vector3(float.Parse(transT[3], CultureInfo.InvariantCulture), float.Parse(transT[5], CultureInfo.InvariantCulture), float.Parse(transT[4], CultureInfo.InvariantCulture));
				// The extra 90 degrees on x is taken off again in the parenting pass when the
				// parent isn't the root.
				go.transform.localEulerAngles = new Vector3(float.Parse(transR[3], CultureInfo.InvariantCulture) + 90, float.Parse(transR[4], CultureInfo.InvariantCulture), float.Parse(transR[5], CultureInfo.InvariantCulture));
				go.transform.localScale = new Vector3(float.Parse(transS[3], CultureInfo.InvariantCulture), float.Parse(transS[5], CultureInfo.InvariantCulture), float.Parse(transS[4], CultureInfo.InvariantCulture));

				// mesh component
				MeshRenderer meshRenderer = go.AddComponent<MeshRenderer>();
				meshRenderer.sharedMaterial = mat;
				MeshFilter meshFilter = go.AddComponent<MeshFilter>();
				Mesh mesh = new Mesh();
				meshFilter.sharedMesh = mesh;

				// vertices
				string[] verts = reVerts.Match(m).Groups[1].Value.Split(',');
				List<Vector3> vertices = new List<Vector3>();
				List<Vector3> polyVerts = new List<Vector3>();
				// Each vertex is read as a triplet stored in (x, z, y) order, matching the swap
				// used for positions.
				for (int j = 0; j < verts.Length; j += 3) {
					vertices.Add(new Vector3(float.Parse(verts[j], CultureInfo.InvariantCulture), float.Parse(verts[j + 2], CultureInfo.InvariantCulture), float.Parse(verts[j + 1], CultureInfo.InvariantCulture)));
				}

				// triangles
				string[] poly = rePolys.Match(m).Groups[1].Value.Split(',');
				List<int> polys = new List<int>();
				bool even = ((poly.Length % 2f) == 0) ? true : false;
				int l = (even) ? 4 : 3;
				List<List<int>> polylinesList = new List<List<int>>();
				List<int> polysByIndex = new List<int>();
				// A negative index ends a polygon, and its real index is -p-1, so -4 means 3; each
				// corner is appended to polyVerts, so per-corner normals, colors and UVs line up
				// with the vertices by position.
				for (int j = 0; j < poly.Length; j++) {
					int p = int.Parse(poly[j]);
					bool endingPoly = (p < 0) ? true : false;
					p = (endingPoly) ? -p - 1 : p;
					polyVerts.Add(vertices[p]);
					polysByIndex.Add(polyVerts.Count - 1);
					if (endingPoly) {
						polylinesList.Add(polysByIndex);
						polysByIndex = new List<int>();
					}
				}
				// This is a fan from corner 0: corners [a,b,c,d] give the triangles (c,b,a) and
				// (d,c,a), which reverses the file's winding order.
				for (int j = 0; j < polylinesList.Count; j++) {
					polysByIndex = polylinesList[j];
					for (int k = 1; k < polysByIndex.Count - 1; k++) {
						polys.Add(polysByIndex[k + 1]);
						polys.Add(polysByIndex[k]);
						polys.Add(polysByIndex[0]);
					}
				}

				// normals
				string[] norms = reNorms.Match(m).Groups[1].Value.Split(',');
				List<Vector3> normalsList = new List<Vector3>();
				for (int j = 0; j < norms.Length; j += 3) {
					// Normals get the same Y/Z swap as the vertices.
					normalsList.Add(new Vector3(float.Parse(norms[j], CultureInfo.InvariantCulture), float.Parse(norms[j + 2], CultureInfo.InvariantCulture), float.Parse(norms[j + 1], CultureInfo.InvariantCulture)));
				}

				// vertex colors
				MatchCollection col = reColors.Matches(m);
				List<Color> colors = new List<Color>();
				if (col.Count > 0) {
					// col[0] holds the color values and col[1] the indices; colors come in groups
					// of four, and alpha keeps Color's default of 1 because only three components
					// are passed.
					string[] clrs = col[0].Groups[1].Value.Split(',');
					string[] indx = col[1].Groups[2].Value.Split(',');
					List<Color> clrsList = new List<Color>();
					for (int j = 0; j < clrs.Length; j += 4) {
						clrsList.Add(new Color(float.Parse(clrs[j], CultureInfo.InvariantCulture), float.Parse(clrs[j + 1], CultureInfo.InvariantCulture), float.Parse(clrs[j + 2], CultureInfo.InvariantCulture)));
					}
					// Indices expand the shared color table to one color per polygon corner.
					for (int j = 0; j < indx.Length; j++) {
						int idx = int.Parse(indx[j]);
						colors.Add(clrsList[idx]);
					}
				}

				// uv maps
				MatchCollection uv = reUVs.Matches(m);
				List<List<Vector2>> sets = new List<List<Vector2>>();
				// Matches are taken in pairs, a coordinate list followed by its index list, and
				// each pair becomes one UV set.
				for (int j = 0; j < uv.Count; j += 2) {
					string[] uvCords = uv[j].Groups[1].Value.Split(',');
					string[] uvIndex = uv[j + 1].Groups[2].Value.Split(',');
					List<Vector2> uv2d = new List<Vector2>();
					sets.Add(uv2d);
					List<Vector2> uvCordList = new List<Vector2>();
					for (int p = 0; p < uvCords.Length; p += 2) {
						uvCordList.Add(new Vector2(float.Parse(uvCords[p], CultureInfo.InvariantCulture), float.Parse(uvCords[p + 1], CultureInfo.InvariantCulture)));
					}
					for (int p = 0; p < uvIndex.Length; p++) {
						int idx = int.Parse(uvIndex[p]);
						uv2d.Add(uvCordList[idx]);
					}
				}

				//assign
				mesh.vertices = polyVerts.ToArray();
				mesh.normals = normalsList.ToArray();
				mesh.colors = colors.ToArray();
				if (sets.Count > 0) {
					mesh.uv = sets[0].ToArray();
				}
				if (sets.Count > 1) {
					mesh.uv2 = sets[1].ToArray();
				}
				if (sets.Count > 2) {
					mesh.uv3 = sets[2].ToArray();
				}
				if (sets.Count > 3) {
					mesh.uv4 = sets[3].ToArray();
				}
				mesh.triangles = polys.ToArray();
			}
		}

		// parenting objects
		MatchCollection connections = reConnections.Matches(fbx);
		for (int i = 0; i < connections.Count; i++) {
			string childStr = connections[i].Groups[1].Value;
			string parentStr = connections[i].Groups[2].Value;

			if (objects.ContainsKey(childStr) && objects.ContainsKey(parentStr)) {
				Transform child = objects[childStr].transform;
				Transform par = objects[parentStr].transform;

				// Locals are captured first because setting Transform.parent keeps the world pose
				// and rewrites the locals; assigning them again afterwards restores the file's
				// local values.
				Vector3 pos = child.localPosition;
				Vector3 euler = child.localEulerAngles;
				Vector3 scl = child.localScale;
				// if the parent is not the root obj
				if (par != parent) {
					// This removes the 90 degrees added to x when the transform was read.
					euler.x -= 90;
				} else {// the root obj old school scene parenting(on pos only atm)
					// Under the root, (x,y,z) becomes (x,z,-y), so (1,2,3) becomes (1,3,-2).
					float ypos = pos.y;
					pos.y = pos.z;
					pos.z = -ypos;
				}

				child.parent = par;
				child.localPosition = pos;
				child.localEulerAngles = euler;
				child.localScale = scl;
			}
		}
		// The root is returned even when no meshes were found.
		return parent;
	}

	// load binary fbx gameobject with mesh normal, and vertex colors
	public static Transform LoadBin(BinaryReader br, string fileName, Material mat = null) {
		Dictionary<string, GameObject> objects = new Dictionary<string, GameObject>();
		// modelsByID is keyed by Model id, but its values are the GameObjects created from
		// Geometry nodes.
		Dictionary<long, GameObject> modelsByID = new Dictionary<long, GameObject>();
		Dictionary<long, GameObject> geometriesByID = new Dictionary<long, GameObject>();
		GameObject rootOBJ = new GameObject();
		Transform parent = rootOBJ.transform;
		parent.name = fileName;
		objects.Add("Scene", rootOBJ);

		SaveDictionary main = new SaveDictionary(false);
		// The 27 header bytes end with a 32-bit version number at offset 23.
		byte[] magicBytes = br.ReadBytes(27);
		// from version 7500 on, node headers hold 64 bit offsets and counts
		bool wide = System.BitConverter.ToUInt32(magicBytes, 23) >= 7500;
		// Top-level nodes are read until the end of the stream or until ReadNode returns null for
		// an empty record.
		while (br.BaseStream.Position != br.BaseStream.Length) {
			SaveDictionary node = ReadNode(br, wide);
			if (!node) {
				break;
			}
			string name = node.Get<string>("name");
			if (name != null) {
				main.Add(name, node);
			}
		}
		// Blender output is detected from the first property of Creator, and this flag drives the
		// axis swaps below.
		bool blender = main.Get<SaveDictionary>("Creator").Get<SaveDictionary>("props").Get<string>(0).Contains("Blender");
		bool yizup = false;
		// The lookup walks fixed child positions under GlobalSettings, so the up-axis value is
		// used only if the property found there is named OriginalUpAxis.
		SaveDictionary upaxis = main.Get("GlobalSettings/children/1/children/6/props");
		if (upaxis && upaxis.Get<string>(0) == "OriginalUpAxis") {
			// yizup is true for every Blender file, or when the value at index 4 equals 2, and it
			// selects the axis arguments given to Utils.SplitVector3List.
			yizup = ((blender) || (upaxis.Get<int>(4) == 2));
		}
		SaveDictionary connections = main.Get<SaveDictionary>("Connections").Get<SaveDictionary>("children");
		var connectedObjects = new List<KeyValuePair<long, long>>();
		for (int i = 0; i < connections.Count; i++) {
			SaveDictionary connection = connections.Get<SaveDictionary>(i).Get<SaveDictionary>("props");
			// Each pair stores the connection's props at index 1 and 2; the geometry lookup
			// matches on the first id, and parenting treats the first as the child.
			connectedObjects.Add(new KeyValuePair<long, long>(connection.Get<long>(1), connection.Get<long>(2)));
		}
		SaveDictionary objList = main.Get<SaveDictionary>("Objects").Get<SaveDictionary>("children");
		// Objects are handled in one pass in file order, so a Model is transformed only if its
		// Geometry came earlier.
		for (int i = 0; i < objList.Count; i++) {
			SaveDictionary obj = objList.Get<SaveDictionary>(i);
			SaveDictionary props = obj.Get<SaveDictionary>("props");
			string nodeName = obj.Get<string>("name");
			long modelID = props.Get<long>(0);
			string name = props.Get<string>(1);
			string desc = props.Get<string>(2);
			// trim useless "::model" stuff
			int sep = name.IndexOf("::");
			name = name.Remove(sep);
			if (nodeName == "Model") {
				if (desc == "Mesh") {
					// if we parsed this model in geo section
					if (modelsByID.ContainsKey(modelID)) {
						GameObject go = modelsByID[modelID];
						Transform t = go.transform;
						// contains lcl translation, rotation, and scaling
						SaveDictionary translation = null;
						SaveDictionary rot = null;
						SaveDictionary scl = null;
						// get transforms
						SaveDictionary trans = obj.Get<SaveDictionary>("children").Get<SaveDictionary>(1).Get<SaveDictionary>("children");
						if (trans) {
							try {
								// found by name, as other properties may come first and defaults are left out
								for (int j = 0; j < trans.Count; j++) {
									SaveDictionary prop = trans.Get<SaveDictionary>(j).Get<SaveDictionary>("props");
									string pName = prop.Get<string>(0);
									// Each assignment keeps the earlier value unless the name
									// matches, so the last matching record wins.
									translation = (pName == "Lcl Translation") ? prop : translation;
									rot = (pName == "Lcl Rotation") ? prop : rot;
									scl = (pName == "Lcl Scaling") ? prop : scl;
								}
							} catch (System.Exception e) {
								Debug.Log("Error in FBXLoader on line 307 " + e);
							}
						}
						// assigning position/rotation/scale data
						float ypos;
						if (translation && translation.Get<string>(0) == "Lcl Translation") {
							// Property values sit at indices 4, 5 and 6, after the name and type
							// strings.
							Vector3 p = new Vector3((float)translation.Get<double>(4), (float)translation.Get<double>(5), (float)translation.Get<double>(6));
							// For Blender files Y and Z are swapped without negation, unlike the
							// swap done under the root when parenting.
							if (blender) {
								ypos = p.y;
								p.y = p.z;
								p.z = ypos;
							}
							t.localPosition = p;
						}
						if (rot && rot.Get<string>(0) == "Lcl Rotation") {
							t.localEulerAngles = new Vector3((float)rot.Get<double>(4), (float)rot.Get<double>(5), (float)rot.Get<double>(6));
						}
						// The 90 degrees is added to every Blender mesh model, even when there is
						// no rotation property.
						if (blender) {
							t.localEulerAngles += new Vector3(90, 0, 0);
						}
						if (scl && scl.Get<string>(0) == "Lcl Scaling") {
							Vector3 s = new Vector3((float)scl.Get<double>(4), (float)scl.Get<double>(5), (float)scl.Get<double>(6));
							if (blender) {
								ypos = s.y;
								s.y = s.z;
								s.z = ypos;
							}
							t.localScale = s;
						}
					}
				}
			} else if (nodeName == "Geometry") {
				if (desc == "Mesh") {
					// A GameObject is created for every Mesh geometry, even when no connection
					// links it to a model.
					GameObject go = new GameObject();
					go.name = name;
					go.transform.parent = parent;

					// The first connection whose first id is this geometry gives the model id, and
					// the GameObject is registered under that id so the Model node and the
					// parenting pass can find it; two geometries linked to one model make Add
					// throw.
					if (connectedObjects.Exists(c => c.Key == modelID)) {
						modelID = connectedObjects.Find(c => c.Key == modelID).Value;
						modelsByID.Add(modelID, go);

						// Only sub-nodes with one of these five names are collected; any other
						// name gets null from the lookup and is skipped.
						SaveDictionary names = new SaveDictionary(false);
						List<SaveDictionary> baseVertices = new List<SaveDictionary>();
						names.Add("Vertices", baseVertices);
						List<SaveDictionary> basePolygon = new List<SaveDictionary>();
						names.Add("PolygonVertexIndex", basePolygon);
						List<SaveDictionary> baseNormals = new List<SaveDictionary>();
						names.Add("LayerElementNormal", baseNormals);
						List<SaveDictionary> baseColors = new List<SaveDictionary>();
						names.Add("LayerElementColor", baseColors);
						List<SaveDictionary> baseUVs = new List<SaveDictionary>();
						names.Add("LayerElementUV", baseUVs);

						SaveDictionary subNodes = obj.Get<SaveDictionary>("children");
						if (subNodes.Count > 0) {
							/* get arrays for mesh attributes ------------------------------------------------*/
							for (int j = 0; j < subNodes.Count; j++) {
								SaveDictionary subObj = subNodes.Get<SaveDictionary>(j);
								string subName = subObj.Get<string>("name");
								List<SaveDictionary> subNameList = names.Get<List<SaveDictionary>>(subName);
								if (subNameList != null) {
									subNameList.Add(subObj);
								}
							}
							// The first Vertices node is required, since indexing an empty list
							// throws.
							Vector3[] baseVerts = Utils.SplitVector3List(baseVertices[0].Get<SaveDictionary>("props").Get<float[]>(0), 1, 1, (yizup) ? 1 : -1, yizup);
							if (baseVerts.Length > 0) {
								// mesh and material components
								MeshRenderer meshRenderer = go.AddComponent<MeshRenderer>();
								meshRenderer.sharedMaterial = mat;
								MeshFilter meshFilter = go.AddComponent<MeshFilter>();
								Mesh mesh = new Mesh();
								meshFilter.sharedMesh = mesh;
								// triangles
								int[] basePolys = basePolygon[0].Get<SaveDictionary>("props").Get<int[]>(0);
								// Normals come from child "4" of the first normal layer; with no
								// layer the value is null, and RecalculateNormals is used later.
								Vector3[] baseNorms = (baseNormals.Count == 0) ? null : Utils.SplitVector3List(baseNormals[0].Get<SaveDictionary>("children").Get<SaveDictionary>("4").Get<SaveDictionary>("props").Get<float[]>(0), 1, 1, (yizup) ? 1 : -1, yizup);
								List<Vector3> vertices = new List<Vector3>();
								List<Vector3> normals = new List<Vector3>();
								// vertex colors
								List<Color> colors = new List<Color>();
								SaveDictionary colorNode = null;
								Color[] baseColor = null;
								int[] colorIndices = null;
								if (baseColors.Count > 0) {
									colorNode = baseColors[0].Get<SaveDictionary>("children");
									// Color values come from child "4" and the index array from
									// child "5", which is read only when there are more than five
									// children; otherwise colors are taken one per corner in
									// order.
									baseColor = Utils.SplitColorList(colorNode.Get<SaveDictionary>("4").Get<SaveDictionary>("props").Get<float[]>(0), true);
									if (colorNode.Count > 5) {
										colorIndices = colorNode.Get<SaveDictionary>("5").Get<SaveDictionary>("props").Get<int[]>(0);
									}
								}
								// UVs
								List<Vector2[]> basedUVs = new List<Vector2[]>();
								List<int[]> uvIndices = new List<int[]>();
								List<List<Vector2>> sets = new List<List<Vector2>>();
								List<Vector2> uv2d;
								List<Vector2> uv2dLineColor = null;
								// Each UV layer adds one output set, and an index array is
								// collected only for a layer that has a sixth child.
								for (int j = 0; j < baseUVs.Count; j++) {
									SaveDictionary uvNode = baseUVs[j].Get<SaveDictionary>("children");
									basedUVs.Add(Utils.SplitVector2List(uvNode.Get<SaveDictionary>("4").Get<SaveDictionary>("props").Get<float[]>(0)));
									if (uvNode.Count > 5) {
										uvIndices.Add(uvNode.Get<SaveDictionary>("5").Get<SaveDictionary>("props").Get<int[]>(0));
									}
									uv2d = new List<Vector2>();
									sets.Add(uv2d);
								}
								// With exactly one UV layer, a second set is added so that vertex
								// colors can be packed into uv2.
								if (baseUVs.Count == 1) { // if only one uv channel exists, then create uv2 for col line
									uv2dLineColor = new List<Vector2>();
									sets.Add(new List<Vector2>());
								}
								
								// generate triangles list
								List<int> polys = new List<int>();
								bool even = ((basePolys.Length % 2f) == 0) ? true : false;
								int l = (even) ? 4 : 3;
								List<List<int>> polylinesList = new List<List<int>>();
								List<int> polysByIndex = new List<int>();
								int count = 0;
								// count is the corner's position in the file, used to index
								// normals, UVs and colors directly or through their index arrays;
								// it is never reset when a mesh is split, so it keeps following
								// the source arrays.
								for (int j = 0; j < basePolys.Length; j++) {
									int p = basePolys[j];
									bool endingPoly = (p < 0) ? true : false;
									p = (endingPoly) ? -p - 1 : p;
									vertices.Add(baseVerts[p]);
									polysByIndex.Add(vertices.Count - 1);
									if (baseNorms != null) { normals.Add(baseNorms[count]); }
									// uvs
									for (int k = 0; k < baseUVs.Count; k++) {
										uv2d = sets[k];
										if (uvIndices.Count > 0) {
											uv2d.Add(basedUVs[k][uvIndices[k][count]]);
										} else {
											uv2d.Add(basedUVs[k][count]);
										}
									}
									// color
									if (baseColor != null) {
										Color clr = (colorIndices != null) ? baseColor[colorIndices[count]] : baseColor[count];
										colors.Add(clr);
										if (baseUVs.Count == 1) {
											// store colors in the uv2 map
											// multipling color componets by different values then adding there values to make a unique float for the xycoordinate [0].x only uses 6 digits to store float info
											float value = (clr.r + (clr.g * 10) + (clr.b * 100)) / 111;
											sets[1].Add(new Vector2(value, 0));
										}
									} else {
										if (baseUVs.Count == 1) {
											// A zero entry keeps uv2 the same length as the vertex
											// list when there are no colors.
											sets[1].Add(new Vector2(0, 0));
										}
									}
									count++;
									if (endingPoly) {
										polylinesList.Add(polysByIndex);
										// The check runs only when a polygon ends, so a polygon is
										// never split; once more than 64990 corners have built up,
										// the mesh is flushed, which keeps it under the
										// 65535-vertex reach of Unity's default 16-bit index
										// format.
										if (vertices.Count + 10 > 65000) {
											for (int j2 = 0; j2 < polylinesList.Count; j2++) {
												polysByIndex = polylinesList[j2];
												for (int k = 1; k < polysByIndex.Count - 1; k++) {
													polys.Add(polysByIndex[k + 1]);
													polys.Add(polysByIndex[k]);
													polys.Add(polysByIndex[0]);
												}
											}
											// assign
											mesh.vertices = vertices.ToArray();
											mesh.normals = normals.ToArray();
											mesh.colors = colors.ToArray();
											if (sets.Count > 0) {
												mesh.uv = sets[0].ToArray();
											}
											if (sets.Count > 1) {
												mesh.uv2 = sets[1].ToArray();
											}
											if (sets.Count > 2) {
												mesh.uv3 = sets[2].ToArray();
											}
											if (sets.Count > 3) {
												mesh.uv4 = sets[3].ToArray();
											}
											mesh.triangles = polys.ToArray();
											if (baseNorms == null) { mesh.RecalculateNormals(); }

											// spawn a child gameobject to store submesh if there are too many vertices to store in single mesh
											GameObject submesh = new GameObject();
											submesh.name = "_SubMesh";
											submesh.transform.parent = go.transform;
											meshRenderer = submesh.AddComponent<MeshRenderer>();
											meshRenderer.sharedMaterial = mat;
											meshFilter = submesh.AddComponent<MeshFilter>();
											mesh = new Mesh();
											mesh.name = "SubMesh";
											meshFilter.sharedMesh = mesh;
											// clear lists and such
											polylinesList.Clear();
											polys.Clear();
											vertices.Clear();
											normals.Clear();
											colors.Clear();
											for (int k = 0; k < sets.Count; k++) { sets[k].Clear(); }
											uv2dLineColor = null;
										} // end if too many verts
										// A new list is needed because the finished one is still
										// referenced by polylinesList.
										polysByIndex = new List<int>();
									}// end if end of poly(face)
								} // end for loop that adds all polys and there data
								// if there is a final part of a mesh that hasnt hit 65k vertices yet
								// or if there wasnt more than 65k to begin with
								if (vertices.Count > 0) {
									// generate triangles list
									polys = new List<int>();
									// This triangulates the polygons left since the last flush, or
									// all of them if there was no flush.
									for (int j = 0; j < polylinesList.Count; j++) {
										polysByIndex = polylinesList[j];
										for (int k = 1; k < polysByIndex.Count - 1; k++) {
											polys.Add(polysByIndex[k + 1]);
											polys.Add(polysByIndex[k]);
											polys.Add(polysByIndex[0]);
										}
									}
									// assign
									mesh.vertices = vertices.ToArray();
									mesh.normals = normals.ToArray();
									mesh.colors = colors.ToArray();
									if (sets.Count > 0) {
										mesh.uv = sets[0].ToArray();
									}
									if (sets.Count > 1) {
										mesh.uv2 = sets[1].ToArray();
									}
									if (sets.Count > 2) {
										mesh.uv3 = sets[2].ToArray();
									}
									if (sets.Count > 3) {
										mesh.uv4 = sets[3].ToArray();
									}
									mesh.triangles = polys.ToArray();
									if (baseNorms == null) { mesh.RecalculateNormals(); }
								} // end if finalizing mesh data
							}
						}
					}
				}
			} else if (nodeName == "Material") {

			}
		}
		// parenting objects
		foreach (KeyValuePair<long, long> c in connectedObjects) {
			long childID = c.Key; long parentID = c.Value;
			// Only links between two registered models are applied, so a model whose geometry was
			// never seen stays under the root.
			if (modelsByID.ContainsKey(parentID) && modelsByID.ContainsKey(childID)) {
				Transform par = modelsByID[parentID].transform;
				Transform child = modelsByID[childID].transform;

				Vector3 localPos = child.localPosition;
				Vector3 localEuler = child.localEulerAngles;
				Vector3 localScale = child.localScale;
				if (blender) { // blender y z flip (on pos only atm)
					if (par != parent) {
						// This removes the 90 degrees added to x for Blender models when the
						// transform was read.
						localEuler.x -= 90;
					} else {// root
						float ypos = localPos.y;// swap gameobject.y and .z
						localPos.y = localPos.z;
						localPos.z = -ypos;
					}
				}
				// The locals are assigned again after reparenting, because setting the parent
				// keeps the world pose.
				child.parent = par;
				child.localPosition = localPos;
				child.localEulerAngles = localEuler;
				child.localScale = localScale;
			}
		}
		// The root is returned with every mesh beneath it.
		return parent;
	}
	// main method to get nodes from hierarchical structure
	private static SaveDictionary ReadNode(BinaryReader br, bool wide, string padding = "") {
		SaveDictionary node = new SaveDictionary(false);

		// The end offset, property count and property byte length are 64-bit when wide and 32-bit
		// otherwise, followed by a one-byte name length.
		long endPointer = wide ? br.ReadInt64() : br.ReadUInt32();
		long propertiesNum = wide ? br.ReadInt64() : br.ReadUInt32();
		long propertiesLen = wide ? br.ReadInt64() : br.ReadUInt32();
		byte nameLen = br.ReadByte();
		string name = TrimInvisibleChars(new string(br.ReadChars(nameLen)));
		node.Add("name", name);

		// The check comes after the name is read; an empty record has a name length of 0, so
		// exactly 13 or 25 bytes are used up.
		if (endPointer == 0 && propertiesNum == 0 && propertiesLen == 0) {
			return null;
		}

		// PROPERTIES-------------------------------
		if (propertiesNum > 0) {
			SaveDictionary props = new SaveDictionary(false);
			node.Add("props", props);
			for (int i = 0; i < propertiesNum; i++) {
				char type = br.ReadChar();
				switch (type) {
					// Y values are kept as their two raw bytes.
					case 'Y': // 16 bit integer
						byte[] Yarr = br.ReadBytes(2);
						props.Add(Yarr);
						break;
					// C reads one byte as a bool.
					case 'C': // 1 bit (bool)
						props.Add(br.ReadBoolean());
						break;
					case 'I': // 32 bit integer
						props.Add(br.ReadInt32());
						break;
					case 'F': // 32 bit float
						props.Add(br.ReadSingle());
						break;
					case 'D': // 64 bit float
						props.Add(br.ReadDouble());
						break;
					case 'L': // 64 bit integer
						props.Add(br.ReadInt64());
						break;
					// S is a 32-bit length followed by UTF-8 bytes, with control characters
					// replaced by TrimInvisibleChars.
					case 'S':
						int lstr = br.ReadInt32();
						string str = System.Text.Encoding.UTF8.GetString(br.ReadBytes(lstr));
						str = TrimInvisibleChars(str);
						props.Add(str);
						break;
					case 'R':
						int lraw = br.ReadInt32();
						byte[] bytes = br.ReadBytes(lraw);
						props.Add(bytes);
						break;
					case 'f':
						int sizeOf = 4; // 32bit float
						byte[] arrf = ReadArray(br, sizeOf);
						float[] vals = new float[arrf.Length / sizeOf];
						for (int v = 0; v < vals.Length; v++) {
							vals[v] = System.BitConverter.ToSingle(arrf, v * sizeOf);
						}
						props.Add(vals);
						break;
					// Doubles are narrowed to float so the Geometry code can read float[]
					// whichever precision the file uses.
					case 'd':
						sizeOf = 8; // 64 bit double
						byte[] arrd = ReadArray(br, sizeOf);
						float[] vald = new float[arrd.Length / sizeOf];
						for (int v = 0; v < vald.Length; v++) {
							vald[v] = (float)System.BitConverter.ToDouble(arrd, v * sizeOf);
						}
						props.Add(vald);
						break;
					case 'l':
						sizeOf = 8; // 64 bit signed integer
						byte[] arrl = ReadArray(br, sizeOf);
						long[] vall = new long[arrl.Length / sizeOf];
						for (int v = 0; v < vall.Length; v++) {
							vall[v] = System.BitConverter.ToInt64(arrl, v * sizeOf);
						}
						props.Add(vall);
						break;
					case 'i':
						sizeOf = 4; // 32 bit signed integer
						byte[] arri = ReadArray(br, sizeOf);
						int[] vali = new int[arri.Length / sizeOf];
						for (int v = 0; v < vali.Length; v++) {
							vali[v] = System.BitConverter.ToInt32(arri, v * sizeOf);
						}
						props.Add(vali);
						break;
					// b uses one byte per bool.
					case 'b': // one bit each
						sizeOf = 1;
						byte[] arrb = ReadArray(br, sizeOf);
						bool[] valb = new bool[arrb.Length / sizeOf];
						for (int v = 0; v < valb.Length; v++) {
							valb[v] = System.BitConverter.ToBoolean(arrb, v * sizeOf);
						}
						props.Add(valb);
						break;
				}
			}
		}

		// RECURSIVE CHILD NODES---------------------
		SaveDictionary children = new SaveDictionary(false);
		node.Add("children", children);
		int remaining;
		// The sizes come from three fields plus the name length: 3*4+1 = 13, or 3*8+1 = 25 when
		// wide.
		int nullLen = wide ? 25 : 13; // size of the empty node record that ends a child list
		// Children are read until the stream reaches this node's end offset.
		while ((remaining = (int)(endPointer - br.BaseStream.Position)) > 0) {
			// When exactly nullLen bytes are left and they are all zero, they are consumed and the
			// list ends; otherwise the stream is rewound and the bytes are parsed as a child.
			if (remaining == nullLen) {
				string eofBlock = System.BitConverter.ToString(br.ReadBytes(nullLen));
				string emptyNodeBlock = System.BitConverter.ToString(new byte[nullLen]);// 00 00 00...
				if (eofBlock == emptyNodeBlock) {
					break;
				} else {
					br.BaseStream.Position -= nullLen;
				}
			}

			SaveDictionary child = ReadNode(br, wide, padding + "----");
			// A nested empty record returns null and is skipped, but its bytes have already been
			// consumed.
			if (child) {
				children.Add(child);
			}
		}

		return node;
	}
	// read the array
	private static byte[] ReadArray(BinaryReader br, int typeSize) {
		// The array header is always three 32-bit fields, whatever the file version.
		uint len = br.ReadUInt32();
		// Ten doubles give 10 * 8 = 80 bytes.
		uint decompLen = (uint)((long)len * typeSize);
		uint encoding = br.ReadUInt32();
		uint compLen = br.ReadUInt32();
		// Encoding 0 means raw data of decompLen bytes; any other value uses the compressed
		// length.
		uint size = ((encoding == 0) ? decompLen : compLen); // total buffer size in bytes
		byte[] dataArr = br.ReadBytes((int)size);
		if (encoding == 1) { // if array data is compressed its in zlib deflate format
			using (MemoryStream ms = new MemoryStream(dataArr)) {
				using (MemoryStream output = new MemoryStream()) {
					// leaveOpen is true, and the input MemoryStream is disposed by its own using.
					using (ZlibStream z = new ZlibStream(ms, CompressionMode.Decompress, true)) {
						// never inflate beyond the array size declared in the header
						byte[] buffer = new byte[4096];
						int read;
						// Each read is capped at min(4096, remaining), so 10000 bytes come in
						// reads of 4096, 4096 and 1808; if the stream ends early the output is
						// shorter, and callers size their arrays from its real length.
						while (output.Length < decompLen && (read = z.Read(buffer, 0, (int)System.Math.Min(buffer.Length, decompLen - output.Length))) > 0) {
							output.Write(buffer, 0, read);
						}
						dataArr = output.ToArray();
					}
				}
			}
		}
		return dataArr;
	}
	// the name props may have extra chars 0x00 & 0x01 used again in second part of filter
	private static string TrimInvisibleChars(string input) {
		// Both characters become ":", so the "\0\x01" separator in names turns into "::", which
		// LoadBin cuts on.
		input = input.Replace('\0'.ToString(), ":");// null char
		return input.Replace('\x0001'.ToString(), ":"); // soh char
	}
}
