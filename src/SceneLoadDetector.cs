/*
 * Clears SceneLoader's loading flag and logs the scene name whenever a scene finishes loading.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneLoadDetector : MonoBehaviour {
	// Use this for initialization
	void Start () {
		SceneManager.sceneLoaded += OnSceneLoaded;
	}

	void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
		SceneLoader._loading = false;
		Console.log ("scene loaded: " + scene.name);
	}
}
