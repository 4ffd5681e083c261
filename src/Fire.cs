using UnityEngine;
public class Fire : MonoBehaviour
{
    /// <summary>
    /// Seconds until the fire removes itself; zero or less keeps it until extinguished or removed.
    /// </summary>
    public float life;
    private AudioSource crackleSource;
    private float minDis;
    public float temp = 1f;

    private void Awake()
    {
        crackleSource = GetComponent<AudioSource>();
        if (crackleSource)
        {
            // Keeps the base distance so SetScale scales from it rather than compounding on
            // earlier calls.
            minDis = crackleSource.minDistance;
        }
        
        if(life > 0)
        {
            Invoke("Remove", life);
        }

        Stats.IncrementStat("fireCount", 1);
    }

    public void SetScale(float scale)
    {
        transform.localScale = Vector3.one * scale;
        if (crackleSource)
        {
            crackleSource.minDistance = minDis * transform.lossyScale.x;
        }
    }

    public void Extinguish()
    {
        // From scale 1 this goes 0.75, 0.5625, 0.42, 0.32, 0.24, so the fifth call removes it.
        transform.localScale *= 0.75f;
        if(transform.localScale.x <= 0.25)
        {
            Stats.IncrementStat("fireExtinguishCount", 1);
            Remove();
        }
    }

    public void Remove()
    {
        Destroy(gameObject);
    }

    private void OnTriggerStay(Collider collider)
    {
        Flammable flammable = collider.GetComponentInParent<Flammable>();
        if (flammable)
        {
            // Runs every physics step while overlapping, heating at the collider's bounds point
            // nearest the fire's centre.
            flammable.Heat(temp, collider.ClosestPointOnBounds(transform.position));
        }
    }
}
