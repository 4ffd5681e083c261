/*
 * A Rideable subclass whose Start only calls the base, adding no behaviour.
 */
using UnityEngine;

public class RideableSnapped : Rideable {
	public override void Start() {
		base.Start();
	}
}
