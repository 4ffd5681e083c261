/*
 * Saves and restores a scene's state as a SaveDictionary holding the layout from SaveManager plus,
 * under syncData, the float value of every PhysicalInputSync found under this object. Each value
 * is keyed by its sync's GameObject name. Start records the active scene and registers the
 * singleton. Init collects the syncs lazily, so GetSyncData and LoadSyncData also work when they
 * are called before Start.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Handles saving completed scenes such as levels.
/// </summary>
public class SceneSaveManager : MonoBehaviour
{
    public static SceneSaveManager instance;
    private string sceneName;
    private PhysicalInputSync[] syncs;
    public bool loadIncremental = true;
    private bool initd = false;

    private void Start()
    {
        sceneName = SceneManager.GetActiveScene().name;
        syncs = GetComponentsInChildren<PhysicalInputSync>();
        instance = this;
    }

    private void Init()
    {
        if (!initd)
        {
            initd = true;
            syncs = GetComponentsInChildren<PhysicalInputSync>();
        }
    }

    public SaveDictionary GetSyncData()
    {
        Init();
        SaveDictionary dict = new SaveDictionary(flattenArrays: false);
        foreach (PhysicalInputSync sync in syncs)
        {
            // Matching on load is by object name, so a renamed sync object does not get its saved
            // value back.
            string key = sync.name;
            dict.Add(key, sync.value.value);
        }
        return dict;
    }

    public void LoadSyncData(SaveDictionary syncData)
    {
        Init();
        foreach (PhysicalInputSync sync in syncs)
        {
            // Disabled syncs are skipped, and a missing key leaves a sync at its current value.
            if (sync.enabled)
            {
                string key = sync.name;
                if (syncData.ContainsKey(key))
                {
                    float value = syncData.Get<float>(key);
                    sync.value.Set(value);
                    // The value is finalized right after it is set, so the loaded value takes
                    // effect at once.
                    sync.value.FinalizeValue();
                }
            }
        }
    }

    public SaveDictionary SaveScene()
    {
        SaveDictionary layout = SaveManager.instance.SerializeLayout();
        layout.Add("syncData", GetSyncData());
        return layout;
    }

    public void LoadScene(SaveDictionary sceneData)
    {
        SaveDictionary syncData = sceneData.Get<SaveDictionary>("syncData");
        // Sync values are applied on every peer, but the layout is rebuilt only offline or on the
        // host.
        if (syncData) LoadSyncData(syncData);

        if (!MultiplayerManager.connected || MultiplayerManager.isHost)
            SaveManager.InitLoadLayout(sceneData, loadIncremental);
    }
}
