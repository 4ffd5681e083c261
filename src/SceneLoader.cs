/*
 * Loads a named scene when Start runs with loadOnStart set, when a camera rig enters the trigger,
 * or through the static call. The static LoadScene ignores a request while the static loading flag
 * is set or when the scene is already active. Otherwise it autosaves the layout, records the scene
 * being loaded, and either loads at once or hands the load to the midpoint of a screen fade.
 * ActuallyLoad clears the camera rig's anchors and build offset and keeps remote players across
 * the change.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Loads a scene on trigger.
/// </summary>
public class SceneLoader : MonoBehaviour
{
    public string sceneName;
    public bool loadOnStart;

    public static bool loading { get { return _loading; } }
    private static string loadingSceneName;
    public static bool _loading = false;

    public bool fade = true;

    private void Start()
    {
        if (loadOnStart) LoadScene();
    }

    public void LoadScene()
    {
        // In a multiplayer session only the host starts a load, while offline play always loads.
        if (!MultiplayerManager.connected || MultiplayerManager.isHost)
            LoadScene(sceneName, fade);
    }

    private void OnTriggerEnter(Collider other)
    {
        CameraRig rig = other.GetComponentInParent<CameraRig>();
        if (rig)
            LoadScene();
    }

    /// <summary>
    /// Returns true if a scene is currently loaded.
    /// </summary>
    public static bool SceneActive(string sceneName)
    {
        return SceneManager.GetActiveScene().name == sceneName;
    }

    public static bool SceneLoading(string sceneName)
    {
        return loadingSceneName == sceneName;
    }

    public static void LoadScene(string sceneName, bool fade = false)
    {
        if (!_loading && !SceneActive(sceneName))
        {
            if (SaveManager.instance)
                SaveManager.instance.AutoSaveLayout();

            // The flag and name are set before the fade starts, so SceneLoading already reports
            // the scene during the fade-out.
            _loading = true;
            loadingSceneName = sceneName;
            if (fade)
                ScreenFade.StartFade(1, 1, delegate ()
                {
                    ActuallyLoad(sceneName);
                });
            else
                ActuallyLoad(sceneName);
        }
    }

    private static void ActuallyLoad(string sceneName)
    {
        CameraRig camRig = CameraRig.instance;
        if (camRig)
        {
            camRig.overviewAnchor = null;
            camRig.SetAnchor(null);
            camRig.buildOffset = Vector3.zero;
        }

        // Remote players that are not under the camera rig are unparented and handed to
        // Utils.DontDestroyOnLoad before the async load begins.
        RemotePlayer[] remotes = FindObjectsOfType<RemotePlayer>();
        foreach (RemotePlayer remote in remotes)
        {
            if (!remote.GetComponentInParent<CameraRig>())
            {
                remote.ClearParent();
                Utils.DontDestroyOnLoad(remote.gameObject);
            }
        }

        SceneManager.LoadSceneAsync(sceneName);
    }
}
