/*
 * Moves toward a target with damped, randomly jittered velocity, scaling the step and the trail
 * width by the main camera's world scale. Each frame the velocity is multiplied by drag, for
 * example 0.9, and then gains acceleration toward the target plus random noise. Movement stops
 * within 0.025 × scale of the target.
 */
using UnityEngine;

public class Navi : MonoBehaviour {

    public float initSpeed = 5f;
    public Transform target = null;
    public float acceleration = 0.1f;
    public Vector3 velocity = Vector3.zero;
    public float drag = 0.9f;

    public float scale = 1f;
    TrailRenderer trail;

    void Start ()
    {
        trail = GetComponent<TrailRenderer>();
    }
	
	// Update is called once per frame
	void Update () {
        scale = Camera.main.transform.lossyScale.x;

        if (trail)
        {
            trail.widthMultiplier = scale;
        }

		if(target)
        {
            Vector3 toTarget = target.position - transform.position;

            if(toTarget.magnitude > 0.025f * scale)
            {
                velocity *= drag;
                velocity += toTarget.normalized * acceleration + Random.insideUnitSphere * acceleration;

                transform.position += velocity * scale;
            }
        }
    }
}
