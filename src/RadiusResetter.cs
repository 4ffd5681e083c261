/*
 * Holds a set of transforms near their starting poses. Start records each pose relative to this
 * object. Update snaps back any transform that drifts beyond radius and stops its Rigidbody. Every
 * scene load resets all of them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RadiusResetter : MonoBehaviour
{
    public Transform[] transforms;
    public float radius = 100f;

    /// <summary>
    /// positions and rotations match transforms by index, so transforms must not change after
    /// Start.
    /// </summary>
    List<Vector3> positions = new List<Vector3>();
    List<Quaternion> rotations = new List<Quaternion>();

    void Start()
    {
        foreach (Transform t in transforms)
        {
            positions.Add(transform.InverseTransformPoint(t.position));
            rotations.Add(Quaternion.Inverse(transform.rotation) * t.rotation);
        }

        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // A zero delay still moves Reset out of the sceneLoaded callback.
        Invoke("Reset", 0.0f);
    }

    void Update()
    {
        for(int i = 0; i < transforms.Length; i ++)
        {
            Transform t = transforms[i];

            // Distance is measured in this object's local space, so its scale applies: at scale 2,
            // a radius of 100 spans 200 world units.
            if ((transform.InverseTransformPoint(t.position) - positions[i]).magnitude > radius)
            {
                t.position = transform.TransformPoint(positions[i]);
                t.rotation = transform.rotation * rotations[i];
                
                Rigidbody body = t.GetComponent<Rigidbody>();
                if (body)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
        }
    }

    public void Reset()
    {
        for (int i = 0; i < transforms.Length; i ++)
        {
            Transform t = transforms[i];

            t.position = transform.TransformPoint(positions[i]);
            t.rotation = transform.rotation * rotations[i];
                
            Rigidbody body = t.GetComponent<Rigidbody>();
            if (body)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }
    }
}
