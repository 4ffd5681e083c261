/*
 * A projectile that, once armed, detonates on a collision whose relative speed exceeds detVel, or
 * when the fuse timer fires if fuseLength is positive; detonating spawns detSpawn, counts an
 * explosion and destroys the shell.
 */
using UnityEngine;

public class Shell : MonoBehaviour
{
    public float fuseLength;
    public float detVel = 1;
    public GameObject detSpawn;
    private bool armed = false;

    public void Arm()
    {
        armed = true;
        if (fuseLength > 0)
            Invoke("Detonate", fuseLength);
    }

    public void Detonate()
    {
        if (detSpawn)
        {
            Instantiate(detSpawn, transform.position, transform.rotation);
            Stats.IncrementStat("explosionCount");
        }
        Destroy(gameObject);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (armed)
            if (collision.relativeVelocity.magnitude > detVel)
                Detonate();
    }
}
