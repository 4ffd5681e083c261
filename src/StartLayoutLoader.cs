/*
 * When offline or hosting, loads a random start layout. SetParent then parents this object to the
 * anchor of a random snapping Rideable and turns it to face the average position of the non-world
 * Spawnables. SetParent runs after the local load and again on each onLayoutLoaded event, and it
 * is unregistered in OnDestroy.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

public class StartLayoutLoader : MonoBehaviour 
{
	public string path = "saves/start/";
	public List<TextAsset> androidLayouts = new List<TextAsset>();

	// Use this for initialization
	void Start () 
	{
		if(!MultiplayerManager.connected || MultiplayerManager.isHost)
		{
			List<string> saveFilePaths = new List<string>(Directory.GetFiles(path));
			// A path is kept if it contains either extension anywhere, not only at its end.
			saveFilePaths.RemoveAll(s => !s.Contains(".png") && !s.Contains(".jpg"));

			Save save = SaveManager.LoadData(saveFilePaths[UnityEngine.Random.Range(0, saveFilePaths.Count)]);

			if(save != null)
			{
				if(save.dict)
				{
					SaveManager.InitLoadLayout(save.dict, false);
					// A zero delay Invoke runs SetParent later rather than inside Start.
					Invoke("SetParent", 0);
				}
				else
					Debug.LogError("No save dict loaded from data.");
			}
		}

		MultiplayerManager.instance.onLayoutLoaded.Add(SetParent);
	}

	void OnDestroy()
	{
		MultiplayerManager.instance.onLayoutLoaded.Remove(SetParent);
	}

	void SetParent()
	{
		Vector3 targetPos = new Vector3();
		Spawnable[] spawnables = FindObjectsOfType<Spawnable>();
		int i = 0;

		foreach(Spawnable s in spawnables)
		{
			if(!(s is WorldSpawnable))
			{
				targetPos += s.transform.position;
				i++;
			}
		}

		targetPos /= (float)i;

		GameObject gO = new GameObject();

		gO.transform.position = targetPos;
		Destroy(gO);

		List<Rideable> rideables = new List<Rideable>(FindObjectsOfType<Rideable>());

		rideables.RemoveAll(r => !r.snap);

		if(rideables.Count > 0)
		{
			Transform snapPoint = rideables[UnityEngine.Random.Range(0, rideables.Count)].rideAnchor;

			transform.parent = snapPoint;
			transform.localPosition = Vector3.zero;
			transform.localRotation = Quaternion.identity;
			transform.localScale = Vector3.one;

			Vector3 worldToLocalTarget = snapPoint.InverseTransformPoint(targetPos);
			// Zeroing the anchor-local height limits the look rotation to a turn about the
			// anchor's up axis.
			worldToLocalTarget.y = 0;

			transform.localRotation = Quaternion.LookRotation(worldToLocalTarget);
		}
	}
}
