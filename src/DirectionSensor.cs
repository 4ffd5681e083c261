/*
 * When a rigidbody leaves the trigger, tells target through SendMessage whether it was moving
 * towards the target or away. The direction is judged by the dot product of its velocity with the
 * direction from this sensor to the target.
 */
using UnityEngine;

public class DirectionSensor : MonoBehaviour {
	public bool oncePerFrame = false;
	public Transform target;
	public string funcTowards = string.Empty;
	public string funcAway = string.Empty;

	private int lastTriggerFrame = -1;

	private void OnTriggerExit(Collider collider) {
		if (target) {
			Rigidbody body = collider.attachedRigidbody;

			// With oncePerFrame only the first exit in a frame is told, however many colliders leave.
			if (body && !(oncePerFrame && lastTriggerFrame == Time.frameCount)) {
				lastTriggerFrame = Time.frameCount;
				Vector3 dir = target.position - transform.position;

				// Zero or sideways velocity counts as moving away.
				if (Vector3.Dot(dir, body.velocity) > 0) {
					target.SendMessage(funcTowards, collider, SendMessageOptions.DontRequireReceiver);
				}
				else {
					target.SendMessage(funcAway, collider, SendMessageOptions.DontRequireReceiver);
				}
			}
		}
	}
}
