using UnityEngine;

public class MatchHead : Flammable
{
    public float forceScale = 0.1f;
    /// <summary>
    /// Only the sliding part of the impact heats the match, so a straight-on tap does little.
    /// </summary>
    void OnCollisionEnter(Collision collision)
    {
        var c = collision.contacts[0];
        var projV = Vector3.ProjectOnPlane(collision.relativeVelocity, c.normal);
        Heat(projV.magnitude, c.point);
    }
}
