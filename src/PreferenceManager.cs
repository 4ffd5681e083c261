/*
 * Keeps user preferences in a static SaveDictionary read from a file in the user directory. The
 * first instance takes the singleton slot and loads the file. For each enabled child
 * PhysicalInputSync, it adds a PhysicalFuncTrigger watching that sync's value, restores any stored
 * float and adds itself as an input of that value. When SyncView is called as finalized, every
 * sync's current value is copied back and the file is written. Each function below applies one
 * preference from its float value.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class PreferenceManager : PhysicalInput
{
    /// <summary>
    /// Static, so Get and SavePrefs work across scenes, but they find null before the first Awake
    /// has loaded it.
    /// </summary>
    public static SaveDictionary preferences;
    public static string prefsFileName = "prefs.cfg";

    private PhysicalInputSync[] syncs;

    public static PreferenceManager instance;
    
    /// <summary>
    /// A second instance destroys only this component and goes no further; the first one has
    /// loaded the prefs.
    /// </summary>
    void Awake()
    {
        // Unity's bool test treats a destroyed instance as missing, so a later manager can take
        // the slot.
        if (!instance)
        {
            instance = this;
        }
        else
        {
            DestroyImmediate(this);
            return;
        }

        syncs = GetComponentsInChildren<PhysicalInputSync>();
        LoadPrefs();

        Debug.Log(Stats.ToString());
    }

    void LoadPrefs()
    {
        preferences = SaveDictionary.ReadFromFile(SaveManager.GetUserDirPath(prefsFileName), null, false);

        // Guarantees a Hints sub-dictionary exists even when the file has none.
        if (!preferences.ContainsKey("Hints"))
        {
            preferences.Add("Hints", new SaveDictionary(false));
        }

        foreach (PhysicalInputSync sync in syncs)
        {
            if (sync.enabled)
            {
                // Each sync is named after the function below that acts on its value.
                PhysicalFuncTrigger trigger = gameObject.AddComponent<PhysicalFuncTrigger>();
                trigger.changeFunc = sync.name;
                trigger.Watch(sync.value);

                string syncName = sync.name;
                // A stored value replaces the sync's default; absent keys keep the default.
                if (preferences.ContainsKey(syncName))
                {
                    float storedValue = preferences.Get<float>(syncName);

                    sync.value.Set(storedValue);
                }

                sync.value.AddInput(this);
            }
        }
    }

    public static void SavePrefs()
    {
        SaveDictionary.SaveToFile(preferences, SaveManager.GetUserDirPath(prefsFileName));
    }

    public override void SyncView(bool finalized)
    {
        if (finalized)
        {
            // Writes all syncs, including the disabled ones that LoadPrefs skipped.
            foreach (PhysicalInputSync sync in syncs)
            {
                string syncName = sync.name;
                preferences.Set(syncName, sync.value.value);
            }

            SavePrefs();
        }
    }

    public static float Get(string key)
    {
        return preferences.Get<float>(key);
    }


    // Functions

    public void ToggleBatching(float value)
    {
        // Only exactly 1 enables; 0.99 counts as off.
        SnappedBatch.snappedBatchingEnabled = value == 1;
        if (SnappedBatch.snappedBatchingEnabled)
        {
            SnappedBatch[] batches = FindObjectsOfType<SnappedBatch>();

            foreach (SnappedBatch batch in batches)
            {
                batch.enabled = true;
            }
        }
        else
        {
            SnappedBatch[] batches = FindObjectsOfType<SnappedBatch>();

            foreach (SnappedBatch batch in batches)
            {
                batch.enabled = false;
            }
        }
    }

    public void ToggleHints(float value)
    {
        if (value == 1)
        {
            Hint.hintsEnabled = false;
        }
        else
        {
            Hint.ResetHints();
        }
    }

    public void SetHandPos(float value)
    {
        Hand.handPosValue = value;
    }

    public void SetVolume(float value)
    {
        AudioListener.volume = value;
    }

    public void ToggleFog(float value)
    {
        Fog[] fogs = FindObjectsOfType<Fog>();

        foreach (Fog fog in fogs)
        {
            fog.renderer.enabled = (value == 1f);
        }
    }
}
