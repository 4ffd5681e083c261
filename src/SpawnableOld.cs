/*
 * Stores at Start the GameObject name cut at its first space, or else its first '(', so "Crate
 * (2)" becomes "Crate".
 */
using UnityEngine;

public class SpawnableOld : MonoBehaviour
{
    public string spawnableName;

    void Start ()
    {
        spawnableName = name;
        int index = spawnableName.IndexOf (' ');
        if (index == -1)
        {
            index = spawnableName.IndexOf ('(');
        }
        if (index != -1)
        {
            spawnableName = spawnableName.Substring (0, index);
        }
    }
}
