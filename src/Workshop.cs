/*
 * Runs a station that captures a held layout photo or custom model and publishes it to the Steam
 * Workshop. OnTriggerEnter takes the item when the lid is open or absent, records its file path
 * and pins it with a FixedJoint; Update spins the anchor, eases the item toward it and sweeps a
 * scan highlight. Upload queries the user's published items: a metadata match to the file name
 * leads to an update, and no match creates a new item. Destroying the joint is the release signal,
 * and Update then restores the item's scale and clears the capture. Installed subscriptions are
 * loaded by file name.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Steamworks;

public class Workshop : MonoBehaviour
{
	public Transform lid;
	public GameObject triggers;
	public Transform anchor;
	public Vector3 anchorAngVel = new Vector3(1.0f, 1.0f, 1.0f);
	public float lerpSpeed = 0.5f;

	public Material scanMaterial;
	public Transform scanSled;
	public Vector3 scanSledRail = new Vector3(0, 0, 1);
	public float scanSledSpeed = 0.1f;

	public ParticleSystem particles;
	public AudioClip uploadSound;
	
	Rigidbody body;
	Transform target;
	Vector3 oldScale;
	Vector3 anchorRot = Vector3.zero;
	FixedJoint joint;
	AudioSource audioSource;
	MaterialPropertyBlock matProps;

	/// <summary>
	/// Used as both creator and consumer app in the query, and compared against in OnItemInstalled.
	/// </summary>
	AppId_t appID = new AppId_t(0); // Steam app id placeholder
	CallResult<CreateItemResult_t> ItemCreatedCallResult;
	CallResult<SubmitItemUpdateResult_t> ItemUpdateCallResult;
	CallResult<SteamUGCQueryCompleted_t> MetaDataRequestCallResult;
	Callback<ItemInstalled_t> ItemInstalledCallback;

	/// <summary>
	/// Set on capture and cleared by any Upload press or on release, so each capture allows one
	/// upload.
	/// </summary>
	bool readyToUpload = false;

	string uploadPath;
	/// <summary>
	/// Empty means nothing captured; Upload checks its length.
	/// </summary>
	string activePath = string.Empty;
	DirectoryInfo uploadDir;

	List<string> tags = new List<string>();
	string itemType;

	PublishedFileId_t itemId;

	/// <summary>
	/// Sweep phase in [0, 1).
	/// </summary>
	float sledPos = 0;

	void Start()
	{
		body = GetComponent<Rigidbody>();
		audioSource = GetComponent<AudioSource>();
		matProps = new MaterialPropertyBlock();

		uploadPath = SaveManager.GetUserDirPath(ModelEditor.workshopDir + "upload/");
		if (particles) { particles.Stop(); }
	}
	
	void Update()
	{
		if (scanSled)
		{
			// Phase 0 puts the sled at the rail start, 0.25 halfway and 0.5 at the full
			// scanSledRail offset, then it eases back.
			scanSled.localPosition = scanSledRail * (1.0f - 0.5f * (1.0f + Mathf.Cos(sledPos * Mathf.PI * 2.0f)));
		}

		// Added per frame, so the anchor's spin is measured in degrees per frame.
		anchorRot += anchorAngVel;
		anchor.localEulerAngles = anchorRot;
		if (target)
		{
			if (joint)
			{
				target.rotation = Quaternion.Lerp(target.rotation, anchor.rotation, lerpSpeed);
				// Auto-configuration is turned off so that the connected anchor set by hand is
				// kept rather than recomputed.
				joint.autoConfigureConnectedAnchor = false;
				// Moves the joint's hold point a lerpSpeed fraction of the way toward the anchor
				// each frame, in this body's local space.
				joint.connectedAnchor = Vector3.Lerp(joint.connectedAnchor, transform.InverseTransformPoint(anchor.position), lerpSpeed);

				if (scanSled)
				{
					sledPos = (sledPos + scanSledSpeed) % 1;
					if (scanMaterial)
					{
						matProps.SetVector("_Origin", scanSled.position);
						matProps.SetVector("_Direction", transform.forward);
						Utils.RenderHighlight(target.gameObject, scanMaterial, matProps);
					}
				}
			}
			else
			{
				// A missing joint means a callback destroyed it: the item gets its old scale back
				// and the capture ends.
				target.localScale = oldScale;
				target = null;
				readyToUpload = false;

				if (audioSource && audioSource.isPlaying)
				{
					audioSource.Stop();
				}
			}
		}
		else
		{
			if (scanSled)
			{
				// With nothing held, the sled returns ten times faster and parks at phase 0.
				sledPos = Mathf.Max(0, sledPos - scanSledSpeed * 10);
			}
		}
	}

	void OnEnable()
	{
		if (SteamManager.Initialized)
		{
			// Handlers exist only while the component is enabled and Steam is initialized.
			ItemCreatedCallResult = CallResult<CreateItemResult_t>.Create(OnItemCreated);
			ItemUpdateCallResult = CallResult<SubmitItemUpdateResult_t>.Create(OnItemUpdated);
			MetaDataRequestCallResult = CallResult<SteamUGCQueryCompleted_t>.Create(OnMetaData);
			ItemInstalledCallback = Callback<ItemInstalled_t>.Create(OnItemInstalled);
		}
	}
	void OnDisable()
	{
		if (SteamManager.Initialized)
		{
			ItemCreatedCallResult.Dispose();
			ItemUpdateCallResult.Dispose();
			MetaDataRequestCallResult.Dispose();
			ItemInstalledCallback.Dispose();
		}
	}
	public void Upload() // called via button press
	{
		if (SteamManager.Initialized)
		{
			if (activePath.Length > 0 && readyToUpload && target) //we're holding an asset we want to upload
			{
				// Lists this user's published items in creation order, page 1.
				UGCQueryHandle_t queryHandle = SteamUGC.CreateQueryUserUGCRequest(SteamUser.GetSteamID().GetAccountID(), EUserUGCList.k_EUserUGCList_Published, EUGCMatchingUGCType.k_EUGCMatchingUGCType_Items, EUserUGCListSortOrder.k_EUserUGCListSortOrder_CreationOrderAsc, appID, appID, 1);
				// Metadata is requested so that OnMetaData can compare each item's stored file
				// name.
				SteamUGC.SetReturnMetadata(queryHandle, true);
				SteamAPICall_t queryCall = SteamUGC.SendQueryUGCRequest(queryHandle);
				MetaDataRequestCallResult.Set(queryCall);

				if (particles) { particles.Play(); }
				if (uploadSound) { OneShotAudio.PlayOnTarget(uploadSound, transform, 1, 1f); }
			}
			// Cleared even when no query is sent, so a second press does nothing until a new
			// capture.
			readyToUpload = false;
		}
	}
	void OnMetaData(SteamUGCQueryCompleted_t result, bool ioFailure) // called on response from metadata request
	{
		if (ioFailure)
		{
			// The query failed: no item is made, and the held item is let go so it can be tried again.
			SteamUGC.ReleaseQueryUGCRequest(result.m_handle);
			if (particles) { particles.Stop(); }
			Destroy(joint);
			return;
		}
		// The text after the last "/": "saves/track.dat" gives "track.dat", and a path with no "/"
		// stays whole.
		string fileName = activePath.Substring(activePath.LastIndexOf("/") + 1);

		for (uint i = 0; i < result.m_unNumResultsReturned; i++)
		{
			SteamUGCDetails_t details;
			if (SteamUGC.GetQueryUGCResult(result.m_handle, i, out details))
			{
				string metaData;
				// Metadata is read up to 1024 characters.
				SteamUGC.GetQueryUGCMetadata(result.m_handle, i, out metaData, 1024);
				if (metaData == fileName)
				{
					SteamUGC.ReleaseQueryUGCRequest(result.m_handle);
					UpdateItem(details.m_nPublishedFileId);
					return;
				}
			}
		}

		// With no match among the returned items, a new item is created.
		SteamUGC.ReleaseQueryUGCRequest(result.m_handle);
		CreateItem();
	}
	void CreateItem() // make new workshop entry
	{
		SteamAPICall_t handle = SteamUGC.CreateItem(appID, EWorkshopFileType.k_EWorkshopFileTypeFirst);
		ItemCreatedCallResult.Set(handle);
	}
	void OnItemCreated(CreateItemResult_t result, bool ioFailure) // called after new workshop entry is made
	{
		if (!ioFailure)
		{
			// A new item gets its title, tags and metadata set on this first update.
			UpdateItem(result.m_nPublishedFileId, true);
		}
		else
		{
			// Nothing was made: the held item is let go so it can be tried again.
			if (particles) { particles.Stop(); }
			Destroy(joint);
		}
	}
	/// <summary>
	/// Sets item fields, copies the file and preview into the upload folder, then submits;
	/// OnItemUpdated handles the reply.
	/// </summary>
	void UpdateItem(PublishedFileId_t id, bool initialize = false)
	{
		itemId = id;

		UGCUpdateHandle_t handle = SteamUGC.StartItemUpdate(appID, itemId);

		uploadDir = Directory.CreateDirectory(uploadPath);
		string fileName = activePath.Substring(activePath.LastIndexOf("/") + 1);
		if (initialize)
		{
			SteamUGC.SetItemTitle(handle, "Untitled " + itemType);
			SteamUGC.SetItemTags(handle, tags);
			// The stored metadata is the bare file name that OnMetaData later matches on.
			SteamUGC.SetItemMetadata(handle, fileName);

		}
		// Prefixing with the type, as in "Model_car", is what OnItemInstalled later uses to pick a
		// loader.
		string newPath = uploadPath + itemType + "_" + fileName;
		File.Copy(activePath, newPath);
		SteamUGC.SetItemContent(handle, newPath);

		string thumbPath = uploadPath + "thumb.jpg";
		Utils.CopyImageThreadSafe(activePath, thumbPath);
		SteamUGC.SetItemPreview(handle, thumbPath);

		// The change note reads "Created" for a new item and "Updated" otherwise.
		SteamAPICall_t result = SteamUGC.SubmitItemUpdate(handle, initialize ? "Created" : "Updated");
		ItemUpdateCallResult.Set(result);
	}
	void OnItemUpdated(SubmitItemUpdateResult_t result, bool ioFailure) // called after workshop entry is updated
	{
		if (particles) { particles.Stop(); }
		if (!ioFailure)
		{
			SteamVR.instance.overlay.ShowDashboard("valve.steam.bigpicture");
			SteamFriends.ActivateGameOverlayToWebPage("http://steamcommunity.com/sharedfiles/filedetails/?id=" + itemId);
		}
		// The upload folder is removed whatever the outcome, and destroying the joint makes Update
		// release the item.
		uploadDir.Delete(true);
		Destroy(joint);
	}

	void OnItemInstalled(ItemInstalled_t callback) // called after loading a workshop item
	{
		// Installs for other app ids are ignored.
		if (callback.m_unAppID == appID)
		{
			ulong size;
			string folder;
			uint timestamp;
			if (SteamUGC.GetItemInstallInfo(callback.m_nPublishedFileId, out size, out folder, 1024, out timestamp))
			{
				if (Directory.Exists(folder))
				{
					DirectoryInfo dir = new DirectoryInfo(folder);
					FileInfo[] infos = dir.GetFiles();
					foreach(FileInfo file in infos)
					{
						string fileName = file.Name;
						// A name holding "Layout" goes to the save loader, one holding "Model" to
						// the inventory; others are skipped.
						if (fileName.Contains("Layout"))
						{
							SaveManager.instance.LoadSaveFile(file.FullName);
						}
						else if (fileName.Contains("Model"))
						{
Inventory.instance.LoadWorkshopSubscription(file.FullName, Inventory.instance.GetPageGroup(ModelEditor.workshopDir));
						}
					}
				}
			}
		}
	}
	void OnTriggerEnter(Collider collider)
	{
		if (!target)
		{
			// Captures only when the lid's forward is more than 45 degrees off its parent's
			// forward, or when there is no lid.
			if (!lid || Vector3.Angle(lid.parent.InverseTransformDirection(lid.forward), Vector3.forward) > 45)
			{
				Polaroid polaroid = collider.GetComponentInParent<Polaroid>();
				if (polaroid)
				{
					Save levelData = SaveManager.instance.GetSaveFromPolaroid(polaroid);
					if (levelData != null)
					{
						activePath = SaveManager.GetUserDirPath(SaveManager.instance.saveDirectory + levelData.filename);
						itemType = "Layout";
						tags.Clear();
						tags.Add("Layout");
						target = polaroid.transform;
						oldScale = target.localScale;
						readyToUpload = true;
					}
				}
				else
				{
					Spawnable spawnable = collider.GetComponentInParent<Spawnable>();
					if (spawnable && spawnable.custom)
					{
activePath = SaveManager.GetUserDirPath(ModelEditor.workshopDir + spawnable.spawnableName + ModelEditor.workshopExtension);
						itemType = "Model";
						tags.Clear();
						tags.Add("Model");
						target = spawnable.transform;
						oldScale = target.localScale;
						Bounds modelBounds = Utils.GetTransformBounds(target, false);
						float modelSize = modelBounds.extents.magnitude;
						// Large models are shrunk to extents 10: magnitude 25 gives scale times
						// 0.4, undone on release via oldScale.
						if (modelSize > 10)
						{
							target.localScale *= (10.0f / modelSize);
						}
						readyToUpload = true;
					}
				}
				if (target)
				{
					Bounds bounds = Utils.GetTransformWorldBounds(target);
					joint = target.gameObject.AddComponent<FixedJoint>();
					// Anchoring at the bounds centre makes the item hang from its middle.
					joint.anchor = target.InverseTransformPoint(bounds.center);
					joint.connectedBody = body;

					if (audioSource)
					{
						audioSource.Play();
					}
				}
			}
		}
	}
}
