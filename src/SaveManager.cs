/*
 * Keeps a wall of polaroid snapshots of saved layouts and moves layouts between scene objects,
 * files and an undo history. Saves are gathered from a local folder, the user's Documents folder
 * and subscribed Steam Workshop items, and each image becomes a Save paired by index with a
 * polaroid transform. Update pages and places those polaroids, and dropping a held polaroid into
 * the trigger clears the scene and loads its layout. Files are written on BackgroundWorker
 * threads, while loading and clearing run as static coroutines on a shared CoroutineRunner. The
 * static flags spawnRemovalComplete and _loadingLayout order these: a load waits for removal to
 * finish, and autosave skips while either is in progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SaveManager : MonoBehaviour
{
	public bool save = false;
	public bool load = false;


	/// <summary>
	/// Builds a path under the user's Documents folder. For example, path "saves/x.loco" gives
	/// ".../Documents/My Games/Locomancer/saves/x.loco", with the backslashes in the Documents part
	/// turned into forward slashes.
	/// </summary>
	public static string GetUserDirPath(string path = "")
	{
		string userPath = string.Empty;
		
		userPath = System.Environment.GetFolderPath (System.Environment.SpecialFolder.MyDocuments).Replace("\\", "/");
		userPath += "/My Games/Locomancer/";

		if(userPath.Length == 0)
			userPath = ".";

		return userPath + path;
	}

	public string saveDirectory = "saves/";
	public string saveExtension = ".loco";
	public string saveVersion = "0.0";
	public PhysicalPagenator savePagenator;
	public Transform saveAnchor;
	public Transform polaroidTemplate;
	public PhysicalInput savePageInput;
    public bool enableAutoSave = true;
    /// <summary>
    /// Seconds between autosaves; the first autosave also waits one full interval after Start.
    /// </summary>
    public float autoSaveInterval = 120.0f;
	public SceneSaveManager sceneSaveManager;
	public Material workshopMaterial;

    /// <summary>
    /// Polaroids per row on a page.
    /// </summary>
    public int xSlots = 5;
	public float polaroidPadding = 1.0f;
	/// <summary>
	/// Polaroids per page. UpdateSavePageCount and Update both divide by this, so it must not be
	/// zero.
	/// </summary>
	public int savesPerPage = 20;
	/// <summary>
	/// Cap on polaroids kept on the wall. CreateSave archives and removes the oldest one when this
	/// is exceeded.
	/// </summary>
	public int savesDisplayed = 20;
	private PhysicalInputValue savePageValue = new PhysicalInputValue(0.0f);
	private Vector3 polaroidSize;
	private CameraRig cameraRig;
	public static SaveManager instance;
	public int maxUndoStates = 10;
    /// <summary>
    /// Text that separates the image bytes from the layout data in a save file. Both the binary and
    /// the text readers search for it.
    /// </summary>
    public static string saveMarker = "layout=";

    /// <summary>
    /// Parallel to polaroids: saves[i] belongs to polaroids[i], both newest first. Every insert and
    /// removal must touch both lists at the same index, or GetSaveFromPolaroid and OnTriggerEnter
    /// pick the wrong save.
    /// </summary>
    private List<Save> saves = new List<Save>();
	private List<Transform> pages = new List<Transform>();
	private List<Transform> polaroids = new List<Transform>();
	private List<SaveDictionary> undoStates = new List<SaveDictionary>();
    public delegate void layoutLoadedHandler();
    /// <summary>
    /// Each handler runs once, at the end of the next LoadLayout, and then the list is cleared.
    /// </summary>
    public List<layoutLoadedHandler> onLayoutLoaded = new List<layoutLoadedHandler>();
	private static IEnumerator loadCoroutine;
	private static CoroutineRunner coroutineRunner;
	/// <summary>
	/// Objects spawned by an incremental load that may still be animating in. They keep
	/// loadingLayout true until they finish.
	/// </summary>
	private static List<Spawnable> poppins = new List<Spawnable>();
	private static bool spawnRemovalComplete = true;
	private static bool _loadingLayout = false;
	public static bool loadingLayout
    {
        get {
			// Drops destroyed entries and entries no longer popping, so the count only covers live
			// animations.
			poppins.RemoveAll(s => !s || (!s.poppingIn && !s.poppingOut));
			return _loadingLayout || poppins.Count > 0;
        }
    }
	/// <summary>
	/// Grid spawns created per frame by an incremental LoadLayout.
	/// </summary>
	public static int spawnRate = 1;
	/// <summary>
	/// Non-world spawnables popped out per frame by RemoveSpawnablesCoroutine.
	/// </summary>
	public static int despawnRate = 10;

    private void Start()
	{
		instance = this;
		cameraRig = FindObjectOfType<CameraRig>();

        InvokeRepeating("AutoSaveLayout", autoSaveInterval, autoSaveInterval);

		SceneManager.sceneLoaded += OnSceneLoaded;

		// The template's world size is measured once and sets the grid spacing used in Update.
		polaroidSize = Utils.GetTransformWorldBounds(polaroidTemplate).size;
		if (savePageInput)
		{
			savePageInput.Watch(savePageValue);
		}
		LoadSaveList();
	}

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
		// Only offline or as host is the autosave restored. A connected client skips this.
		if(!MultiplayerManager.connected || MultiplayerManager.isHost)
		{
			sceneSaveManager = FindObjectOfType<SceneSaveManager>();
			if (sceneSaveManager)
			{
				// For scene "Yard" this reads "auto_Yard.loco" from the user save folder, the same
				// name AutoSaveLayout writes.
				string fullPath = GetUserDirPath(saveDirectory + "auto_" + scene.name + saveExtension);
				Save save = LoadData(fullPath);
				if (save != null)
				{
					sceneSaveManager.LoadScene(save.dict);
				}
			}
		}
    }

    void LoadSaveList()
	{
		try {
			List<FileInfo> files = new List<FileInfo>();

			// dev files
			if (Directory.Exists(saveDirectory)) {
				files.AddRange(new DirectoryInfo(saveDirectory).GetFiles());
			}

			// user files
			string userSaveDir = GetUserDirPath(saveDirectory);

			if (Directory.Exists(userSaveDir)) {
				files.AddRange(new DirectoryInfo(userSaveDir).GetFiles());
			} else {
				UnityEngine.Debug.Log ("Could not find save dir: " + userSaveDir);
			}

			// steam files
			if (SteamManager.Initialized) {
				// Get Steam Workshop items
				uint nSubs = Steamworks.SteamUGC.GetNumSubscribedItems();
				Steamworks.PublishedFileId_t[] subIds = new Steamworks.PublishedFileId_t[nSubs];

				Steamworks.SteamUGC.GetSubscribedItems(subIds, nSubs);

				foreach (Steamworks.PublishedFileId_t id in subIds) {
					ulong punSizeOnDisk;
					string pchFolder;
					uint punTimeStamp;

					// Only subscribed items that report an install folder are scanned, and only
					// files whose name contains "Layout" are taken from them.
					if (Steamworks.SteamUGC.GetItemInstallInfo(id, out punSizeOnDisk, out pchFolder, 1024, out punTimeStamp)) {
						if (Directory.Exists(pchFolder)) {
							FileInfo[] subFiles = new DirectoryInfo (pchFolder).GetFiles ();

							for (int i = 0; i < subFiles.Length; i++) {
								string file = subFiles [i].Name;
								if (file.Contains ("Layout")) {
									files.Add (subFiles [i]);
								}
							}
						}
					}
				}
			}

			// Sorts newest first by creation time.
			files.Sort (delegate(FileInfo a, FileInfo b) {
				return b.CreationTime.CompareTo (a.CreationTime);
			});
			UnityEngine.Debug.Log ("Found " + files.Count + " save files.");
			// Walks the newest savesDisplayed images from the oldest of them, because the sort above
			// puts the newest file first. Only image files count against savesDisplayed, so with 20
			// slots the 20 newest snapshots are loaded however many other files sit in the folder.
			files.RemoveAll (f => !f.FullName.Contains (".png") && !f.FullName.Contains (".jpg"));
			for (int i = Mathf.Min (files.Count, savesDisplayed) - 1, loaded = savesDisplayed - 1; i >= 0 && loaded >= 0; i--) {
				string file = files [i].FullName;

				// expensive!
				if (file.Contains (".png") || file.Contains (".jpg")) {
					loaded--;
					// CreateSave inserts at the front, so loading from oldest to newest leaves the
					// newest save at index 0.
					LoadSaveFile (file);
				}
			}
		} catch (Exception e) {
			UnityEngine.Debug.Log ("Exception loading saves: " + e.Message);
		}
	}

	public void LoadSaveFile(string filename)
	{
		byte[] bytes = File.ReadAllBytes(filename);
		// The binary layout is read first. The text fallback below only runs when no dictionary is
		// found after the marker.
		SaveDictionary dict = SaveDictionary.ReadFromBytes(bytes, saveMarker);
		string stringData = string.Empty;

		if (!dict)
		{
			stringData = ExtractLayoutData(System.Text.Encoding.Default.GetString(bytes));
			stringData = stringData.Replace("(Clone)", string.Empty);
		}

		if (dict || stringData.Length > 0)
		{
			// Keeps only the name after the last slash or backslash. DeleteSave and ArchiveSave
			// later rebuild the full path from it inside the user save folder.
			filename = filename.Substring(filename.LastIndexOfAny("/\\".ToCharArray()) + 1);
			CreateSave(filename, dict, stringData, bytes, true);
		}
	}

    void UpdateSavePageCount()
	{
		// For example, 45 polaroids at 20 per page gives 3 steps. The page input is shown only
		// while there is at least one step.
		savePageValue.UpdateStepCount(Mathf.CeilToInt((float)polaroids.Count / savesPerPage));
		if (savePageInput)
		{
			if (savePageValue.steps > 0 && !savePageInput.gameObject.activeInHierarchy)
			{
				savePageInput.gameObject.SetActive(true);
			}
			else if (savePageValue.steps == 0 && savePageInput.gameObject.activeInHierarchy)
			{
				savePageInput.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Makes the texture, puts the Save and a new polaroid at the front of both parallel lists, and
	/// archives the oldest pair once the wall exceeds savesDisplayed. With raw true, bytes are
	/// taken as square RGB24 pixel data instead of an encoded image.
	/// </summary>
	private void CreateSave(string filename, SaveDictionary dict, string stringData, byte[] bytes, bool reverse = false, bool raw = false)
	{
		Texture2D texture;
		if (!raw) {
			texture = new Texture2D (2, 2);
			texture.LoadImage (bytes);
		} else {
			// Side length from three bytes per pixel. For example, 786432 bytes / 3 = 262144, and
			// its square root gives 512.
			int dim = (int)Mathf.Sqrt (bytes.Length / 3);
			Texture2D whole = new Texture2D (dim, dim, TextureFormat.RGB24, false);
			whole.LoadRawTextureData (bytes);
			whole.Apply ();

			texture = new Texture2D (dim, dim);
			// Copies the pixels into a texture of the default format.
			texture.SetPixels (whole.GetPixels (0, 0, dim, dim));
			texture.Apply ();
		}

		Save save = new Save(filename, dict, stringData, texture);
		saves.Insert(0, save);

		Transform polaroid = Instantiate(polaroidTemplate, transform.position, transform.rotation);
		polaroid.parent = saveAnchor;
		polaroid.localScale = Vector3.one;
		polaroid.GetComponentInChildren<Renderer>().material.mainTexture = texture;

        polaroids.Insert(0, polaroid);
        // Renames every polaroid so the names match their new indices after the insert.
        for (int i = 0; i < polaroids.Count; i++)
        {
            polaroids[i].name = "Polaroid" + i;
        }
        // Only one pair is added per call, so removing the last one restores the cap.
        if (polaroids.Count > savesDisplayed)
        {
            int last = polaroids.Count - 1;
            Save removedSave = saves[last];
            saves.RemoveAt(last);
            ArchiveSave(removedSave);

            Transform removedPolaroid = polaroids[last];
            polaroids.RemoveAt(last);
            Destroy(removedPolaroid.gameObject);
        }

		UpdateSavePageCount();
	}

	void ArchiveSave(Save save)
	{
		// Drops the last four characters. For example, "20240101.png" becomes "20240101", which is
		// then saved as "20240101.loco".
		string nameWithoutExtension = save.filename.Substring(0, save.filename.Length - 4);
		string path = GetUserDirPath(saveDirectory + nameWithoutExtension + saveExtension);

        // The layout is kept as a plain save file. Outside the editor, the image file is then
        // deleted.
        if (save.dict)
        {
			SaveData(save.dict, path, false);

			if (!Application.isEditor)
			{
				DeleteSave(save);
			}
		}
	}

	public Save GetSaveFromPolaroid(Polaroid polaroid)
	{
		// Uses the polaroid's index to find its save; this depends on saves and polaroids staying
		// parallel.
		int saveIndex = polaroids.IndexOf(polaroid.transform);
		if (saveIndex != -1)
		{
			return saves[saveIndex];
		}
		return null;
	}

	public void DestroyPolaroid(Transform polaroid)
	{
		int polaroidIndex = polaroids.IndexOf(polaroid);
		if (polaroidIndex != -1)
		{
			DeleteSave(saves[polaroidIndex]);
			saves.RemoveAt(polaroidIndex);
			polaroids.RemoveAt(polaroidIndex);
			Destroy(polaroid.gameObject);
			UpdateSavePageCount();
		}
	}

	void DeleteSave(Save save)
	{
		if (save.filename != string.Empty)
		{
			try
			{
				// Deletes only from the user save folder.
				File.Delete(GetUserDirPath(saveDirectory + save.filename));
			}
			catch (Exception e)
			{
				UnityEngine.Debug.Log(e.Message);
			}
		}
	}

	void Update()
	{
		// For example, 3 steps gives 4 page positions, spaced 1/3 apart along the input's value.
		int polaroidPageCount = savePageValue.steps + 1;
		float polaroidPageSpacing = 1.0f / Mathf.Max(1, polaroidPageCount - 1);

		float currentValue = savePageValue.value;

		float xOffset = polaroidSize.x + polaroidPadding;
		float yOffset = polaroidSize.y + polaroidPadding;
		float width = xOffset * xSlots;
		float halfway = (xOffset * xSlots - polaroidSize.x) * 0.5f;

		for (int i = 0; i < polaroids.Count; i++)
		{
			Transform polaroid = polaroids[i];
			Rigidbody body = polaroid.GetComponent<Rigidbody>();

			FixedJoint joint = polaroid.GetComponent<FixedJoint>();
			// A polaroid with a FixedJoint is being held. It is left to physics, and every other
			// polaroid is driven kinematically into its slot.
			if (!joint)
			{
				body.isKinematic = true;

				// i / savesPerPage is integer division. With 20 per page, index 25 is on page 1,
				// at position 1/3 when the spacing is 1/3.
				float page = polaroidPageSpacing * Mathf.Floor(i / savesPerPage);
				int indexInPage = i % savesPerPage;

				// Distance from the current value to this page, in pages, clamped to -1..1. Scale
				// is 1 on the current page and falls to 0 one page away, where the polaroid is
				// hidden.
				float adjustedValue = Mathf.Clamp((currentValue - page) * (1.0f / polaroidPageSpacing), -1.0f, 1.0f);
				float scaleValue = 1.0f - Mathf.Abs(adjustedValue);

				if (scaleValue == 0.0f)
				{
					if (polaroid.gameObject.activeInHierarchy)
					{
						polaroid.gameObject.SetActive(false);
					}
				}
				else if (scaleValue > 0.0f)
				{
					if (!polaroid.gameObject.activeInHierarchy)
					{
						polaroid.gameObject.SetActive(true);
					}

					// Column as a fraction of the row. For example, column 2 of 5 gives 0.4, and
					// subtracting halfway centres the row on the anchor.
					float xSlotPosition = (float)(indexInPage % xSlots) / xSlots;
					float xPosition = xSlotPosition * width - halfway;
					// A positive offset slides the polaroid toward one edge and a negative offset
					// toward the other, so the page sweeps sideways as it shrinks.
					xPosition -= (xSlotPosition * width + (xOffset * 0.5f)) * Mathf.Max(0.0f, adjustedValue);
					xPosition -= ((1.0f - xSlotPosition) * width - (xOffset * 0.5f)) * Mathf.Min(0.0f, adjustedValue);

					float yPosition = -Mathf.Floor(indexInPage / xSlots) * yOffset;

					// Converts the anchor-relative offset into the anchor's local space.
					Vector3 destination = saveAnchor.InverseTransformDirection(saveAnchor.right * -xPosition + saveAnchor.up * yPosition);

					// Moves half the remaining distance each frame, so polaroids ease into place
					// and are never set there directly.
					polaroid.localPosition = Vector3.Lerp(polaroid.localPosition, destination, 0.5f);
					polaroid.localRotation = Quaternion.Lerp(polaroid.localRotation, Quaternion.identity, 0.5f);
					// Only X is scaled, so a page squashes sideways during a page turn.
					polaroid.localScale = new Vector3(scaleValue, 1.0f, 1.0f);
				}
			}
			else
			{
				body.isKinematic = false;
			}
		}
	}

	/// <summary>
	/// Loads a save when a held polaroid enters this trigger. The joint is destroyed, which
	/// releases the polaroid and makes Update lay it out again.
	/// </summary>
	void OnTriggerEnter(Collider collider)
	{
		Rigidbody body = collider.GetComponentInParent<Rigidbody>();
		if (body)
		{
			int polaroidIndex = polaroids.IndexOf(body.transform);
			if (polaroidIndex != -1)
			{
				FixedJoint joint = body.transform.GetComponent<FixedJoint>();
				if (joint)
				{
					Destroy(joint);
					cameraRig.SetAnchor(null);

					// Removal starts before the load and clears spawnRemovalComplete, and
					// LoadLayoutCoroutine waits on that flag.
					RemoveSpawnables();

					if(sceneSaveManager) {
						sceneSaveManager.LoadScene(saves[polaroidIndex].dict);
					}
				}
			}
		}
	}

	/// <summary>
	/// Writes on a worker thread and returns at once, so the file may not exist yet when the caller
	/// continues.
	/// </summary>
	public void SaveData(SaveDictionary data, string path, bool append = false)
	{
		BackgroundWorker worker = new BackgroundWorker();
		worker.DoWork += (object o, DoWorkEventArgs args) => {
			SaveDictionary.SaveToFile(data, path, true, append, saveMarker);
		};
		worker.RunWorkerAsync();
	}

	public static string ExtractLayoutData(string file)
    {
		// A file without the marker holds no layout.
		int index = file.IndexOf(saveMarker);
		// For example, "...layout=DATA" gives "DATA".
		return index < 0 ? string.Empty : file.Substring(index + saveMarker.Length);
    }

	/// <summary>
	/// Returns null when the file is missing.
	/// </summary>
	public static Save LoadData(string path)
	{
		if (File.Exists(path))
		{
			return BytesToSave(File.ReadAllBytes(path), path);
		}
		return null;
	}

	/// <summary>
	/// Returns null for empty input. The Save carries no texture, and its dict is falsy when only
	/// text data was found.
	/// </summary>
	public static Save BytesToSave(byte[] bytes, string path = "")
	{
		if (bytes.Length > 0)
		{
			SaveDictionary dict = SaveDictionary.ReadFromBytes(bytes, saveMarker);
			string stringData = string.Empty;

			if (!dict)
			{
				Debug.LogWarning("No binary dict found, falling back to ascii");
				stringData = ExtractLayoutData(System.Text.Encoding.Default.GetString(bytes));
			}

			return new Save(path, dict, stringData, null);
		}
		return null;
	}

	public void SavePNG(byte[] bytes, int width, int height)
	{
		SaveLayoutToPNG(bytes, width, height);
	}

	/// <summary>
	/// Builds a save from every WorldSpawnable. Each object's "cs" entry is lifted out and merged
	/// into one shared dictionary, and the first object to supply a key wins.
	/// </summary>
	public SaveDictionary SerializeLayout()
	{
		SaveDictionary layout = new SaveDictionary();
        SaveDictionary customSaves = new SaveDictionary();
        WorldSpawnable[] worldSpawnables = FindObjectsOfType<WorldSpawnable>();

		foreach (WorldSpawnable worldSpawnable in worldSpawnables)
        {
            SaveDictionary spawnableLayout = worldSpawnable.ToPropDict();
            SaveDictionary customSaveDict = spawnableLayout.Get<SaveDictionary>("cs");
            if (customSaveDict)
            {
                spawnableLayout.Remove("cs");
                foreach (string key in customSaveDict.Keys)
                {
                    if (!customSaves.ContainsKey(key))
                    {
                        customSaves.Add(key, customSaveDict.Get<SaveDictionary>(key));
                    }
                }
            }
            layout.Add(spawnableLayout);
        }
		// Keys: "v" version, "l" list of object dictionaries, "cs" merged custom saves.
		return new SaveDictionary() { {"v", saveVersion}, {"l", layout}, {"cs", customSaves} };
    }

	public void SaveLayout(string saveName)
	{
		string path = GetUserDirPath(saveDirectory + saveName + saveExtension);

		if (sceneSaveManager)
		{
			SaveDictionary saveData = sceneSaveManager.SaveScene();
			// An empty scene save writes no file.
			if (saveData.Count > 0)
			{
				SaveData(saveData, path);
			}
		}
	}

	/// <summary>
	/// Adds the polaroid at once from the raw pixel bytes, writes the image on a worker thread, and
	/// then appends the layout to the same file after the marker. This is how LoadSaveFile later
	/// finds a layout inside a .png.
	/// </summary>
	public void SaveLayoutToPNG(byte[] bytes, int width, int height)
    {
		// Timestamp down to ten-thousandths of a second as the file name.
		string saveName = DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".png";
		string path = GetUserDirPath(saveDirectory + saveName);

		SaveDictionary saveData = null;

		if(sceneSaveManager) {
			saveData = sceneSaveManager.SaveScene();
			// Needs a sceneSaveManager. Without one, the image is still written but no polaroid or
			// layout is added.
			CreateSave(saveName, saveData, string.Empty, bytes, false, true);
		}

        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += (object o, DoWorkEventArgs args) => {
            Utils.SaveImageThreadSafe(path, bytes, width, height);
        };
        // The completion handler runs after DoWork ends, so the append only starts once the image
        // write has finished.
        worker.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs args) => {
			// save layout seperately
			if(saveData && saveData.Count > 0) {
            	SaveData(saveData, path, true);
			}
        };
        worker.RunWorkerAsync();
    }

    public void AutoSaveLayout()
    {
        // Skips while a scene is loading, a layout is loading or popping in, or spawnables are
        // being removed.
        if (!SceneLoader.loading && !loadingLayout && spawnRemovalComplete)
        {
            // Outside the editor autosave always runs; in the editor only when enableAutoSave is
            // set.
            if (!Application.isEditor || enableAutoSave)
            {
                SaveLayout("auto_" + SceneManager.GetActiveScene().name);
            }
        }
    }

	/// <summary>
	/// Pushes the full current layout and the diff to the front of the history.
	/// </summary>
	public void CreateUndoState(SaveDictionary diff) 
	{
		SaveDictionary state = new SaveDictionary();
		state.Add("layout", SerializeLayout());
		state.Add("diff", diff);
		undoStates.Insert(0, state);
		if (undoStates.Count > maxUndoStates)
		{
			// For example, with a cap of 10 and 11 entries, this removes one entry from index 10.
			undoStates.RemoveRange(maxUndoStates, undoStates.Count - maxUndoStates);
		}
	}

	/// <summary>
	/// Index 0 holds the diff of the latest change, and index 1 holds the layout from before it.
	/// The spawn named in the diff is restored from that older layout, and index 0 is then popped.
	/// </summary>
	public void ApplyUndoState()
	{
		// can't undo the initial state
		if (undoStates.Count > 1)
		{
			SaveDictionary targetState = undoStates[0];
			SaveDictionary currentState = undoStates[1];

			SaveDictionary originalLayout = currentState.Get<SaveDictionary>("layout").Get<SaveDictionary>("l");
			SaveDictionary diff = targetState.Get<SaveDictionary>("diff");
			int tableID = diff.Get<int>("tableID");
			string tableName = diff.Get<string>("tableName");
			string gridName = diff.Get<string>("gridName");
			SaveDictionary diffSpawn = diff.Get<SaveDictionary>("spawn");
			int spawnIndex = diffSpawn.Get<int>("i");

			// Finds the table by its "i" property, then the grid by name, then the spawn by its
			// "i" property. A miss at any level skips the restore but still pops the state.
			SaveDictionary originalTable = originalLayout.FindByProp("i", tableID);
			if (originalTable)
			{
				SaveDictionary originalGrid = originalTable.Get<SaveDictionary>("g").Get<SaveDictionary>(gridName);
				if (originalGrid)
				{
					SaveDictionary originalSpawn = originalGrid.FindByProp("i", spawnIndex);
					if (originalSpawn)
					{
						Debug.Log(originalSpawn);
						Debug.Log(diffSpawn);
						// The live table is found by GameObject name and the live spawn by its
						// index in the grid's spawns.
						Table table = GameObject.Find(tableName).GetComponent<Table>();
						WorldGrid[] grids = table.GetComponentsInChildren<WorldGrid>();
						foreach (WorldGrid g in grids)
						{
							if (g.name == gridName)
							{
								Spawnable spawn = g.spawns[spawnIndex];
								spawn.FromPropDict(originalSpawn);
								break;
							}
						}
					}
				}
			}

			undoStates.RemoveAt(0);
		}
	}

	/// <summary>
	/// Creates a shared runner object on first use, so these static coroutines can run on it.
	/// </summary>
	private static CoroutineRunner GetCoroutineRunner()
    {
		if (!coroutineRunner)
        {
			coroutineRunner = new GameObject().AddComponent<CoroutineRunner>();
		}

		return coroutineRunner;
    }

    public void RemoveSpawnables()
    {
		RemoveSpawnablesStatic();
    }

    /// <summary>
    /// Stops any load in progress and clears its flag before starting removal, so a load and a
    /// removal never run together.
    /// </summary>
    public static void RemoveSpawnablesStatic () {
		spawnRemovalComplete = false;
		if (loadCoroutine != null)
        {
			GetCoroutineRunner().StopCoroutine(loadCoroutine);
			_loadingLayout = false;
        }
		GetCoroutineRunner().StartCoroutine(RemoveSpawnablesCoroutine());
    }

	/// <summary>
	/// Pops out all non-world spawnables first, despawnRate per frame in random order, and then
	/// world spawnables one per frame. For example, 25 spawnables at rate 10 take 3 frames. Only
	/// after that is spawnRemovalComplete set.
	/// </summary>
	private static IEnumerator RemoveSpawnablesCoroutine () {
		List<Spawnable> spawns = new List<Spawnable>(FindObjectsOfType<Spawnable>());
        List<Spawnable> worldSpawns = spawns.FindAll(s => s is WorldSpawnable);
        spawns.RemoveAll(s => s is WorldSpawnable);

        int index;
        Spawnable spawn;
		while (spawns.Count > 0)
		{
			for (int i = 0; i < despawnRate && spawns.Count > 0; i++)
			{
				index = UnityEngine.Random.Range(0, spawns.Count);
				spawn = spawns[index];
				spawns.RemoveAt(index);
				if (spawn)
				{
					ParticleSystem[] particles = spawn.GetComponentsInChildren<ParticleSystem>();
					for (int j = 0; j < particles.Length; j++)
					{
						// Particle systems are destroyed before the pop-out starts.
						Destroy(particles[j]);
					}

					spawn.StartPopOut(0.25f);
				}
			}
			yield return null;
		}
        
        while (worldSpawns.Count > 0)
        {
            index = UnityEngine.Random.Range(0, worldSpawns.Count);
            spawn = worldSpawns[index];
            worldSpawns.RemoveAt(index);
            if (spawn)
            {
                spawn.StartPopOut(0.25f);
            }

            yield return null;
        }

		spawnRemovalComplete = true;
	}

	// Gets called when other players leave and steam reparents a bunch of unorphaned spawnables to the startLayoutLoader
	public static void RemoveSpawnablesImediateStatic () {
		StartLayoutLoader startLayoutLoader = FindObjectOfType<StartLayoutLoader>();
		if (startLayoutLoader)
        {
			startLayoutLoader.transform.parent = null;
        }
		// Unlike the coroutine, this destroys every Spawnable within this call with no animation.
		CameraRig.instance.SetAnchor(null);
		List<Spawnable> spawns = new List<Spawnable>(FindObjectsOfType<Spawnable>());
        while (spawns.Count > 0)
        {
			DestroyImmediate(spawns[0].gameObject);
			spawns.RemoveAt(0);
		}
	}

	/// <summary>
	/// The enumerator is kept so RemoveSpawnablesStatic can stop it.
	/// </summary>
	public static void InitLoadLayout(SaveDictionary dict, bool incremental = true)
    {
		loadCoroutine = LoadLayoutCoroutine(dict, incremental);
		GetCoroutineRunner().StartCoroutine(loadCoroutine);
    }

	public static IEnumerator LoadLayoutCoroutine(SaveDictionary dict, bool incremental = true)
    {
		// Waits one frame at a time until any removal has finished.
		while (!spawnRemovalComplete)
        {
			yield return null;
        }

		yield return LoadLayout(dict, incremental);
	}

	/// <summary>
	/// Spawns top-level objects from "l", placing FlexiSpawn entries after the others, and then
	/// places their grid contents. With incremental set, it yields a frame per object and pops each
	/// in. One frame is always yielded before the handlers run.
	/// </summary>
	public static IEnumerator LoadLayout(SaveDictionary saveData, bool incremental = true)
	{
		_loadingLayout = true;
		Dictionary<Spawnable, SaveDictionary> tableDict = new Dictionary<Spawnable, SaveDictionary>();
		string versionString = saveData.Get<string>("v");
		SaveDictionary layoutData = saveData.Get<SaveDictionary>("l");

		List<SaveDictionary> flexibles = new List<SaveDictionary>();
        for (int i = 0; i < layoutData.Count; i++)
		{
			SaveDictionary tableData = layoutData.Get<SaveDictionary>(i);
			Spawnable spawn = Inventory.instance.GetSpawnable(tableData.Get<string>("n"));
			if (spawn)
			{
				// FlexiSpawn entries are held back and spawned after all other top-level objects.
				if (spawn is FlexiSpawn) {
					flexibles.Add (tableData);
				} else {
					Spawnable worldSpawn = Instantiate(spawn);
					worldSpawn.name = spawn.name;
					worldSpawn.Start();
					worldSpawn.FromPropDict(tableData);
                    if (incremental)
                    {
                        worldSpawn.StartPopIn(0.25f);
                    }
                    tableDict.Add(worldSpawn, tableData);
					if (incremental)
					{
						yield return null;
					}
				}
			}
		}

        foreach (SaveDictionary flexiData in flexibles)
        {
            Spawnable spawn = Inventory.instance.GetSpawnable(flexiData.Get<string>("n"));
            if (spawn)
            {
                Spawnable worldSpawn = Instantiate(spawn);
                worldSpawn.name = spawn.name;
                worldSpawn.Start();
                worldSpawn.FromPropDict(flexiData);
                if (incremental)
                {
                    worldSpawn.StartPopIn(0.25f);
                }
                tableDict.Add(worldSpawn, flexiData);
                if (incremental)
                {
                    yield return null;
                }
            }
        }

        List<KeyValuePair<WorldGrid, SaveDictionary>> globalSpawnDicts = new List<KeyValuePair<WorldGrid, SaveDictionary>>();
        foreach (KeyValuePair<Spawnable, SaveDictionary> tableDictPair in tableDict)
		{
			Spawnable spawnable = tableDictPair.Key;
			SaveDictionary tableData = tableDictPair.Value;

			// A grid's entries are looked up by its transform path first, and then by its plain
			// name.
			SaveDictionary gridsData = tableData.Get<SaveDictionary>("g");
			if (gridsData)
			{
				WorldGrid[] grids = spawnable.GetComponentsInChildren<WorldGrid>();
				foreach (WorldGrid grid in grids)
				{
					SaveDictionary spawnsData = gridsData.Get<SaveDictionary>(Utils.GetTransformPath(grid.transform));
                    if (!spawnsData)
                    {
						spawnsData = gridsData.Get<SaveDictionary>(grid.name);
                    }

					if (spawnsData)
					{
						// world spawns get put randomly into the preexisting list
						for (int i = 0; i < spawnsData.Count; i++)
						{
							// Inserting at random positions shuffles spawns from all grids
							// together.
							int randIndex = UnityEngine.Random.Range(0, globalSpawnDicts.Count);
							globalSpawnDicts.Insert(randIndex, new KeyValuePair<WorldGrid, SaveDictionary>(grid, spawnsData.Get<SaveDictionary>(i)));
						}
					}
				}
			}
        }

		// Sorts by rounded height, lowest first. Within the same rounded height, snapped entries
		// come first. For example, heights 0.2 and 0.4 both round to 0, so the "s" flag decides.
		globalSpawnDicts.Sort((a, b) =>
			Mathf.RoundToInt(a.Value.Get<Vector3>("p").y - b.Value.Get<Vector3>("p").y) +
			(b.Value.Get<bool>("s") ? 1 : 0) - (a.Value.Get<bool>("s") ? 1 : 0)
		);

		// Each pass creates up to spawnRate objects and then waits a frame when incremental.
		for (int i = 0; i < globalSpawnDicts.Count;)
		{
			for (int j = 0; j < spawnRate && i + j < globalSpawnDicts.Count; j++)
			{
				KeyValuePair<WorldGrid, SaveDictionary> globalSpawnDictPair = globalSpawnDicts[i + j];
				WorldGrid grid = globalSpawnDictPair.Key;
				SaveDictionary spawnData = globalSpawnDictPair.Value;

				Spawnable spawn = Inventory.instance.GetSpawnable(spawnData.Get<string>("n"));
				if (spawn)
				{
					Spawnable worldSpawn = Instantiate(spawn);
					worldSpawn.name = spawn.name;
					bool snap = spawnData.Get<bool>("s");

					worldSpawn.Start();
					// The grid is set before the saved properties are applied, and snapped entries
					// are snapped to it afterwards.
					worldSpawn.SetGrid(grid, worldSpawn.originCollider);
					worldSpawn.FromPropDict(spawnData);
					if (snap)
					{
						grid.Snap(worldSpawn, null);
					}

                    // Wait for the other stuff to be parsed before setting in motion the snap animations
                    if (incremental)
                    {
                        worldSpawn.StartPopIn(0.25f);
                        // Tracked so loadingLayout stays true until the pop-in finishes.
                        poppins.Add(worldSpawn);
                    }
				}
			}
            if (incremental)
            {
                yield return null;
            }
            i += spawnRate;
        }

        yield return null;

        // Uses the static instance, so a SaveManager must have started before a load finishes.
        foreach (layoutLoadedHandler handler in instance.onLayoutLoaded)
        {
            handler();
        }
        instance.onLayoutLoaded.Clear();

        _loadingLayout = false;
	}

	/// <summary>
	/// Parses "x,y,z". Fewer than three parts throws.
	/// </summary>
	public static Vector3 ParseVector3(string v)
	{
		string[] data = v.Split(',');
		return new Vector3(
			float.Parse(data[0]),
			float.Parse(data[1]),
			float.Parse(data[2])
		);
	}

	public static Quaternion ParseQuat(string q)
	{
		string[] data = q.Split(',');
		return new Quaternion(
			float.Parse(data[0]),
			float.Parse(data[1]),
			float.Parse(data[2]),
			float.Parse(data[3])
		);
	}

	/// <summary>
	/// Parses text such as "a:1;b:2" into {a:"1", b:"2"}. Parts without the link are skipped, only
	/// the first two pieces of a part are used, and a repeated key throws.
	/// </summary>
	public static Dictionary<string, string> ParsePropDict(string flatDict, string propLink = ":", string delim = ";")
	{
		Dictionary<string, string> dict = new Dictionary<string, string>();
		string[] props = flatDict.Split(new string[] { delim }, StringSplitOptions.None);
		foreach (string prop in props)
		{
			string[] kvPair = prop.Split(new string[] { propLink }, StringSplitOptions.None);
			if (kvPair.Length > 1)
			{
				dict.Add(kvPair[0], kvPair[1]);
			}
		}

		return dict;
	}

	/// <summary>
	/// Empty entries are dropped. For example, "a;;b" gives ["a", "b"].
	/// </summary>
	public static string[] ParseStringList(string list, string delim = ";")
	{
		return list.Split(new string[] { delim }, StringSplitOptions.RemoveEmptyEntries);
	}
}
