/*
 * Presents the LucidDreamController found on a parent object through the SteamVRInput properties.
 * Its app, click and home buttons serve as menu, touchpad and trigger, and the touch position
 * becomes axis0. Home also fills axis1 as a 0-or-1 trigger axis. The remaining buttons, axes,
 * velocities, origin and haptic pulses report nothing.
 */
using UnityEngine;

class LucidDreamInput : SteamVRInput {
	LucidDreamController controller;

	public override Transform origin { get { return null; } }
	public override bool system { get { return false; } }
	public override bool menu { get { return controller.app; } }
	public override bool grip { get { return false; } }
	public override bool touchpad { get { return controller.click; } }
	public override bool trigger { get { return controller.home; } }

	public override Vector2 axis0 { get { return new Vector2(controller.touchX, controller.touchY); } }
	public override Vector2 axis1 { get { return new Vector2(controller.home ? 1 : 0, 0); } }
	public override Vector2 axis2 { get { return Vector2.zero; } }
	public override Vector2 axis3 { get { return Vector2.zero; } }
	public override Vector2 axis4 { get { return Vector2.zero; } }

	public override Vector3 velocity { get { return Vector3.zero; } }
	public override Vector3 angularVelocity { get { return Vector3.zero; } }

	void Start () {
		controller = GetComponentInParent<LucidDreamController>();
	}

	public override void TriggerHapticPulse (ushort durationMicroSec=500) {}
}
