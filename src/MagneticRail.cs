/*
 * Pulls rideable cars toward the rail: on each physics step, every collider inside this trigger
 * that has a Rideable among its parents adds a mass-independent acceleration along that car's
 * local down.
 */
using UnityEngine;

public class MagneticRail : MonoBehaviour
{
    public float strength = 10.0f;
    /// <summary>
    /// Runs once per collider, so a car with several colliders inside the trigger receives the pull
    /// several times per step.
    /// </summary>
    private void OnTriggerStay(Collider collider)
    {
        var railcar = collider.GetComponentInParent<Rideable>();
        if (railcar)
        {
            railcar.body.AddRelativeForce(
                Vector3.down * strength,
                ForceMode.Acceleration
            );
        }
    }
}
