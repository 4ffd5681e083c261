/*
 * Heats the match by how fast it slides across whatever it hits, applied at the contact point.
 */
using UnityEngine;

public class MatchHead : Flammable
{
    public float forceScale = 0.1f;
    void OnCollisionEnter(Collision collision)
    {
        var contact = collision.contacts[0];
        // Projecting onto the contact plane drops the head-on part of the impact, so only scraping
        // motion counts.
        var slideVelocity = Vector3.ProjectOnPlane(collision.relativeVelocity, contact.normal);
        Heat(slideVelocity.magnitude, contact.point);
    }
}
