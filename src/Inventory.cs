/*
 * Builds the in-game spawn inventory. A tree of InventorySection entries mirrors the subfolders of
 * Assets/Prefabs/Resources. At Awake every Spawnable in Resources is indexed by name, and each
 * active section's spawnables get a stripped-down Spawner copy placed on page groups in the
 * drawers. Outside demo mode it also loads workshop model files from the user's workshop folder
 * and from subscribed Steam Workshop items, rebuilding each as a hidden Spawnable from serialized
 * transform and mesh data. The spawnables, spawners and customSpawnData dictionaries are keyed by
 * spawnable name and are kept in step when a workshop item is added, updated or removed.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

/// <summary>
/// One node of the folder tree. name matches a Resources subfolder; active and inDemo decide
/// whether its spawnables get spawners, and children whose newPage is false are not visited
/// separately by AddSectionSpawns.
/// </summary>
[Serializable]
public class InventorySection {
	public string name;
    public bool active = true;
    public bool newPage = true;
    public bool inDemo = true;
    [ReorderableList]
	public List<InventorySection> children = new List<InventorySection> ();

	public InventorySection (string name) {
		this.name = name;
	}
}

public class Inventory : MonoBehaviour {
	[Button("UpdateFolders")]
	public string updateFolders;
	public InventoryPage pagePrefab;
	public InventoryPageGroup pageGroupPrefab;
	public Material workshopMaterial;
	public DynamicDrawers drawers;

	public InventorySection rootSection = new InventorySection (string.Empty);
	/// <summary>
	/// Keyed by bare folder name, so two folders with the same name anywhere in the tree make
	/// FillSection's Add throw.
	/// </summary>
	public Dictionary<string, InventorySection> sections = new Dictionary<string, InventorySection> ();
	private List<InventoryPage> pages = new List<InventoryPage> ();
	private Dictionary<string, InventoryPageGroup> pageGroups = new Dictionary<string, InventoryPageGroup>();
	private List<InventoryPageGroup> pageGroupList = new List<InventoryPageGroup>();
	private Dictionary<string, Spawnable> spawnables = new Dictionary<string, Spawnable>();
	private List<Spawnable> customSpawns = new List<Spawnable>();
	private GameObject customSpawnContainer;
	private Dictionary<string, SaveDictionary> customSpawnData = new Dictionary<string, SaveDictionary>();
	/// <summary>
	/// A null value marks a spawnable that was skipped (an inactive section or demo exclusion).
	/// Because CreateSpawner checks only ContainsKey, that entry keeps a spawner from being created
	/// for the name later.
	/// </summary>
	private Dictionary<string, Spawner> spawners = new Dictionary<string, Spawner>();
	public static Inventory instance;

    int oldActivePage = -1;

    [Button("ResetFolders")]
	public string resetFolders;

	/// <summary>
	/// Merges new subfolders into the existing tree. Existing sections keep their flags, and
	/// sections whose folders were deleted are not removed.
	/// </summary>
	public void UpdateFolders () {
		DirectoryInfo rootDir = new DirectoryInfo ("Assets/Prefabs/Resources");
		FillSection (rootSection, rootDir);
	}

	/// <summary>
	/// Throws away every section and its flags before rebuilding the tree from disk.
	/// </summary>
	public void ResetFolders () {
		rootSection.children.Clear();
		sections.Clear();
		UpdateFolders();
	}

	private void FillSection (InventorySection section, DirectoryInfo dir) {
		DirectoryInfo[] subdirs = dir.GetDirectories();
		for (int i = 0; i < subdirs.Length; i++) {
			DirectoryInfo subdir = subdirs[i];
			string sectionName = subdir.Name;
			// Subsections are matched by name only among this section's direct children.
			InventorySection subsection = section.children.Find (s => { return s.name == sectionName; });
			if (subsection == null) {
				subsection = new InventorySection (sectionName);
				section.children.Add (subsection);
				sections.Add (sectionName, subsection);
			}
			FillSection (subsection, subdir);
		}
	}

	/// <summary>
	/// Child sections are handled before this section's own spawnables, and paths grow by folder: a
	/// child "B" of section "A" loads from "A/B". When pageGroup is null, no children are visited
	/// and every spawnable found gets a null placeholder in spawners.
	/// </summary>
	private void AddSectionSpawns (InventorySection section, string path, InventoryPageGroup pageGroup) {
        if (pageGroup && section.children.Count > 0) {
            foreach (InventorySection s in section.children) {
                if (s.newPage) {
                    AddSectionSpawns(s, path + "/" + s.name, pageGroup);
                }
            }
        }
        Spawnable[] spawnables = Resources.LoadAll<Spawnable>(path);
        bool active = pageGroup && section.active && (!DemoMarker.isDemo || section.inDemo);
		foreach (Spawnable spawnable in spawnables) {
			if (active && (!DemoMarker.isDemo || !spawnable.excludeFromDemo)) {
				CreateSpawner(spawnable, pageGroup, section.name);
			}
			else if (!spawners.ContainsKey(spawnable.spawnableName)) {
				spawners.Add(spawnable.spawnableName, null);
			}
		}
	}

	/// <summary>
	/// Spawnables are indexed before the inventory is filled, so AddWorkshopItem can skip workshop
	/// items whose names already exist.
	/// </summary>
	void Awake () {
		instance = this;
		LoadSpawnables();
		if (drawers) {
			FillInventory();
		}
	}
	
	void LoadSpawnables () {
		// An empty path loads every Spawnable under any Resources folder. When several share a
		// name, the first one loaded wins.
		Spawnable[] spawnables = Resources.LoadAll<Spawnable>(string.Empty);
		foreach (Spawnable spawnable in spawnables) {
			spawnable.UpdateSpawnableName();
			if (!this.spawnables.ContainsKey(spawnable.spawnableName)) {
				this.spawnables.Add(spawnable.spawnableName, spawnable);
			}
		}
	}

	private void FillInventory () {
		foreach (InventorySection section in rootSection.children) {
			InventoryPageGroup pageGroup = null;
			if (section.active) {
				if (!DemoMarker.isDemo || section.inDemo) {
					pageGroup = GetPageGroup(section.name);
				}
			}
			AddSectionSpawns(section, section.name, pageGroup);
			if (pageGroup) {
				pageGroup.RemoveEmptyPages();
			}
		}
		if (!DemoMarker.isDemo) {
			string filePath = SaveManager.GetUserDirPath(ModelEditor.workshopDir);
			List<string> workshopDirs = new List<string>();
			workshopDirs.Add(filePath);
			Directory.CreateDirectory(filePath);
			// Only the workshop folder and its direct subfolders are scanned.
			workshopDirs.AddRange(Directory.GetDirectories(filePath));
			// Must exist before any AddWorkshopItem call, which parents items under it. Because it
			// is inactive, custom spawnables placed under it are inactive in the hierarchy.
			customSpawnContainer = new GameObject();
			customSpawnContainer.name = "CustomSpawns";
			customSpawnContainer.SetActive(false);
			customSpawnContainer.transform.parent = transform;
			customSpawnContainer.transform.localPosition = Vector3.zero;
			foreach (string dir in workshopDirs) {
				InventoryPageGroup subPages = GetPageGroup(ModelEditor.workshopDir);
				string[] files = Directory.GetFiles(dir);
				foreach (string file in files) {
					// The extension is matched anywhere in the full file path, not only at its
					// end.
					if (file.Contains(ModelEditor.workshopExtension)) {
						SaveDictionary data = SaveDictionary.ReadFromFile(file, ModelEditor.workshopMarker, true);
						AddWorkshopItem(data, subPages);
					}
				}
				subPages.RemoveEmptyPages();
			}
			if (SteamManager.Initialized) {
				uint subCount = Steamworks.SteamUGC.GetNumSubscribedItems();
				Steamworks.PublishedFileId_t[] subs = new Steamworks.PublishedFileId_t[subCount];
				Steamworks.SteamUGC.GetSubscribedItems(subs, subCount);
				InventoryPageGroup subPages = GetPageGroup(ModelEditor.workshopDir);
				foreach (Steamworks.PublishedFileId_t sub in subs) {
					ulong sizeOnDisk;
					string folderPath;
					uint timeStampUint;
					// 1024 is the size of the buffer for the returned folder path. Files whose
					// names contain "Model" still need the workshop extension to load in
					// LoadWorkshopSubscription.
					bool success = Steamworks.SteamUGC.GetItemInstallInfo(sub, out sizeOnDisk, out folderPath, 1024, out timeStampUint);
					if (success && Directory.Exists(folderPath)) {
						string[] files = Directory.GetFiles(folderPath);
						foreach (string file in files) {
							if (file.Contains("Model")) {
								LoadWorkshopSubscription(file, subPages);
							}
						}
					}
				}
			}
		}
		// An odd drawer count gets one filler: 7 drawers become 8, while 8 stay as they are.
		if (drawers && (drawers.drawerCount % 2f) != 0) {
			drawers.AddFiller();
		}
        foreach (InventoryPageGroup pageGroup in pageGroupList) {
            pageGroup.SetActivePage(0);
        }
    }

    /// <summary>
    /// Requires a Rigidbody on the spawnable's root, which CreateSpawner forces kinematic. Nothing
    /// is created when the name is already in spawners, including a null placeholder.
    /// </summary>
    void CreateSpawner (Spawnable spawnable, InventoryPageGroup subPages, string sectionName = "") {
		if (!spawners.ContainsKey(spawnable.spawnableName)) {
			Spawnable inventoryItem = GameObject.Instantiate(spawnable);
			inventoryItem.name = spawnable.name;
			inventoryItem.enabled = false;

			Rigidbody rb = inventoryItem.GetComponent<Rigidbody>();
			rb.isKinematic = true;
			Joint[] joints = inventoryItem.GetComponentsInChildren<Joint>();
			foreach (Joint joint in joints) {
				Destroy(joint);
			}
			
			// Extra Rigidbodies, joints, colliders, particle systems and audio sources are
			// removed. Renderers and colliders move to the "Spawners" layer, MeshText is kept, and
			// any other component whose type lies outside the UnityEngine namespace is destroyed,
			// including types in the global namespace.
			Component[] components = inventoryItem.GetComponentsInChildren(typeof(Component));
			
			foreach (Component c in components) {
				if (c is Rigidbody && c != rb) {
					Destroy(c);
				}
				else if (c is Collider || c is Renderer) {
					c.gameObject.layer = LayerMask.NameToLayer("Spawners");
					if (c is Collider) {
						Destroy(c);
					}
				}
				else {
					if (c is ParticleSystem) {
						Destroy(c);
					}
					if (c is AudioSource) {
						Destroy(c);
					}
					if (c is MeshText) {
						continue;
					}
					if (c.GetType().Namespace != "UnityEngine") {
						Destroy(c);
					}
				}
			}
			inventoryItem.gameObject.layer = LayerMask.NameToLayer("Spawners");
			
			Spawner spawner = inventoryItem.gameObject.AddComponent<Spawner>();
			spawner.gameObject.tag = "Pinch";
			spawner.spawnable = spawnable;
			Bounds itemBounds = Utils.GetTransformBounds(inventoryItem.transform, false);
			// The single box collider from the item's bounds replaces all the colliders removed
			// above.
			BoxCollider spawnerCollider = inventoryItem.gameObject.AddComponent<BoxCollider>();
			spawnerCollider.center = itemBounds.center;
			spawnerCollider.size = itemBounds.size;
			// The spawner is registered before being placed on a page; if AddSpawner fails, the
			// error is logged but the entry stays.
			spawners.Add(spawnable.spawnableName, spawner);
			if (!subPages.AddSpawner(spawner, sectionName)) {
                Debug.LogError("Failed to add " + inventoryItem.name + " to inventory!");
			}
		}
	}

	/// <summary>
	/// Rebuilds one transform from the keys "n", "p", "r" and "s", plus an optional "mesh" entry,
	/// then recurses into the indexed "children" entries.
	/// </summary>
	private void DeserializeTransform (SaveDictionary data, Transform parent) {
		GameObject go = new GameObject();
		Transform t = go.transform;
		t.parent = parent;
		t.name = data.Get<string>("n");
		t.localPosition = data.Get<Vector3>("p");
		t.localRotation = data.Get<Quaternion>("r");
		t.localScale = data.Get<Vector3>("s");
		SaveDictionary meshData = data.Get<SaveDictionary>("mesh");
		if (meshData) {
			MeshRenderer r = go.AddComponent<MeshRenderer>();
			MeshFilter f = go.AddComponent<MeshFilter>();
			Mesh mesh = new Mesh();
			f.sharedMesh = mesh;
			Vector3[] verts = Utils.SplitVector3List(meshData.Get<float[]>("verts"));
			Vector3[] normals = Utils.SplitVector3List(meshData.Get<float[]>("norms"));
			int[] tris = meshData.Get<int[]>("tris");
			Color[] colors = Utils.SplitColorList(meshData.Get<float[]>("colors"), false);
			Vector2[] uv1 = Utils.SplitVector2List(meshData.Get<float[]>("uv1"));
			Vector2[] uv2 = Utils.SplitVector2List(meshData.Get<float[]>("uv2"));
			Vector2[] uv3 = Utils.SplitVector2List(meshData.Get<float[]>("uv3"));
			Vector2[] uv4 = Utils.SplitVector2List(meshData.Get<float[]>("uv4"));
			mesh.vertices = verts;
			mesh.normals = normals;
			mesh.colors = colors;
			// Empty UV channels are left unset.
			if (uv1.Length > 0) {
				mesh.uv = uv1;
			}
			if (uv2.Length > 0) {
				mesh.uv2 = uv2;
			}
			if (uv3.Length > 0) {
				mesh.uv3 = uv3;
			}
			if (uv4.Length > 0) {
				mesh.uv4 = uv4;
			}
			// Triangles are assigned after the vertices so their indices refer to vertices that
			// already exist.
			mesh.triangles = tris;
			// tris holds indices, so the limit is about 8333 triangles. Smaller meshes get a
			// convex MeshCollider and larger ones a BoxCollider.
			if (tris.Length < 25000) {
				MeshCollider c = go.AddComponent<MeshCollider>();
				c.convex = true;
			}
			else {
				BoxCollider c = go.AddComponent<BoxCollider>();
			}
		}
		SaveDictionary children = data.Get<SaveDictionary>("children");
		if (children) {
			for (int i = 0; i < children.Count; i++) {
				DeserializeTransform(children.Get<SaveDictionary>(i), t);
			}
		}
	}

	/// <summary>
	/// Gets or creates the named page group, adds the item, then removes any pages left empty.
	/// </summary>
	public void AddWorkshopItem (SaveDictionary data, string categoryName, bool update = false) {
		InventoryPageGroup subPages = GetPageGroup(categoryName);
		AddWorkshopItem(data, subPages, update);
		subPages.RemoveEmptyPages();
	}

	public void LoadWorkshopSubscription(string filename, InventoryPageGroup subPages) {
		if (filename.Contains(ModelEditor.workshopExtension)) {
			SaveDictionary data = SaveDictionary.ReadFromFile(filename, ModelEditor.workshopMarker, true);
			AddWorkshopItem(data, subPages);
		}
	}

	/// <summary>
	/// A name already present in spawnables is skipped unless update is true. The Rigidbody is
	/// added because CreateSpawner requires one on the root.
	/// </summary>
	public void AddWorkshopItem (SaveDictionary data, InventoryPageGroup subPages, bool update = false) {
		string itemName = data.Get<string>("name");
		if (!spawnables.ContainsKey(itemName) || update) {
			GameObject go = new GameObject();
			// HideAndDontSave keeps the object out of the hierarchy and out of scene saves.
			go.hideFlags = HideFlags.HideAndDontSave;
			Spawnable item = go.AddComponent<Spawnable>();
			item.name = data.Get<string>("name");
			item.snap = data.Get<bool>("snap");
			item.snapOver = data.Get<bool>("snapOver");
			item.useGrid = data.Get<bool>("useGrid");
			item.scenery = data.Get<bool>("scenery");
			item.editable = data.Get<bool>("editable", true);
			item.custom = true;
			go.AddComponent<Rigidbody>();
			SaveDictionary rootData = data.Get<SaveDictionary>("models");
			for (int i = 0; i < rootData.Count; i++) {
				DeserializeTransform(rootData.Get<SaveDictionary>(i), item.transform);
			}
			item.UpdateSpawnableName();
			item.concaveColliders = new List<MeshCollider>(item.GetComponentsInChildren<MeshCollider>());
			item.SetRendererMaterial(workshopMaterial);
			customSpawns.Add(item);
			// On update, the old entries are removed from spawnables, spawners and the page group
			// before the new ones are added, so the Adds below do not hit existing keys.
			if (update) {
				customSpawnData[itemName] = data;
				spawnables.Remove(itemName);
				spawners.Remove(itemName);
				subPages.RemoveSpawner(itemName);
			}
			else {
				customSpawnData.Add(itemName, data);
			}
			spawnables.Add(item.spawnableName, item);
			CreateSpawner(item, subPages);
			// CreateSpawner has already cloned the item by the time it is parented under the
			// inactive container.
			go.transform.parent = customSpawnContainer.transform;
			go.transform.localPosition = Vector3.zero;
		}
	}

	/// <summary>
	/// Only the spawner is removed. The spawnable and its saved data remain, so GetSpawnable and
	/// GetSpawnData still find the item.
	/// </summary>
	public void RemoveWorkshopItem (string name) {
		if (spawners.ContainsKey(name)) {
			Debug.Log("removing spawner");
			Destroy(spawners[name].gameObject);
			spawners.Remove(name);
		}
	}

	/// <summary>
	/// Creates one page group per name on first request, records it in both collections and gives
	/// it a drawer. pageGroupList keeps the order in which groups were created.
	/// </summary>
	public InventoryPageGroup GetPageGroup (string name) {
		InventoryPageGroup selectedPages;
		if (pageGroups.ContainsKey(name)) {
			selectedPages = pageGroups[name];
		}
		else {
			selectedPages = GameObject.Instantiate(pageGroupPrefab, Vector3.zero, Quaternion.identity, transform);
			selectedPages.gameObject.SetActive(true);
			pageGroups.Add(name, selectedPages);
			pageGroupList.Add(selectedPages);
			selectedPages.name = name;
			selectedPages.label.SetText(name);
			if (drawers) {
				drawers.AddDrawer(selectedPages.transform, selectedPages.label.transform);
			}
		}
		return selectedPages;
	}

	public Spawnable GetSpawnable (string name) {
		if (spawnables.ContainsKey(name)) {
			return spawnables[name];
		}
		return null;
	}

	public SaveDictionary GetSpawnData (string name) {
		if (customSpawnData.ContainsKey(name)) {
			return customSpawnData[name];
		}
		return null;
	}

	/// <summary>
	/// HideAndDontSave objects are not destroyed along with the scene, so the custom spawnables are
	/// destroyed explicitly here.
	/// </summary>
	void OnApplicationQuit () {
		foreach (Spawnable spawnable in customSpawns) {
			DestroyImmediate(spawnable.gameObject);
		}
	}
}
