/*
 * Holds a shell whose collider stays a trigger until it is fired. Fire reparents the shell onto
 * the enclosing WorldGrid, or to the scene root when there is none, enables its physics, pushes it
 * along this object's forward axis, arms it and counts the shot. The shell reference is then
 * cleared, so a second Fire does nothing. CleanUp destroys this object once it has no parent, and
 * otherwise checks again every destroyAfter seconds.
 */
using UnityEngine;

public class Munition : MonoBehaviour {

    public Shell shell;
    private Collider shellCollider;

    public float firingSpeed = 10f;
    public float destroyAfter = 10f;

    // Use this for initialization
    void Start () {
		if(shell)
        {
            shellCollider = shell.GetComponentInChildren<Collider>();
            shellCollider.isTrigger = true;
        }
	}

    public void Fire()
    {
        if(shell)
        {
            WorldGrid grid = GetComponentInParent<WorldGrid>();
            shell.transform.parent = grid ? grid.transform : null;

            shellCollider.isTrigger = false;
            Rigidbody shellBody = shell.GetComponent<Rigidbody>();
            shellBody.isKinematic = false;
            shellBody.AddForce(transform.forward * firingSpeed, ForceMode.Impulse);
            
            shell.Arm();

            shell = null;

            Stats.IncrementStat("bulletsFiredCount", 1);

            Invoke("CleanUp", destroyAfter);
        }
    }

    private void CleanUp ()
    {
        if (!transform.parent)
        {
            Destroy(gameObject);
        }
        else
        {
            Invoke("CleanUp", destroyAfter);
        }
    }
}
