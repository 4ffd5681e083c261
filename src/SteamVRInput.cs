using UnityEngine;
using Valve.VR;

/// <summary>
/// Base for Valve VR interactions that avoids modifying the
/// SteamVR_TrackedController class. All directly referenced Valve VR
/// interactions should be implemented through this class.
/// </summary>
class SteamVRInput : MonoBehaviour
{
	/// <summary>
	/// Hooks into SteamVR_RenderModel origin. Useful to avoid finding that
	/// whole mess again.
	/// </summary>
	public virtual Transform origin
    {
		// null means no origin is available; callers must check before use.
		get { return null; }
	}

	// BUTTONS
	/// <summary>
	/// Returns if the system button on the controller is pressed.
	/// Always false unless overridden.
	/// </summary>

	public virtual bool system
    {
		get { return false; }
	}

	public virtual bool menu
    {
		get { return false; }
		// The empty setters let subclasses or callers write button state without a compile error;
		// here the writes have no effect.
		set { }
	}

	public virtual bool grip
    {
		get { return false; }
		set { }
	}

	public virtual bool touchpad
    {
		get { return false; }
		set { }
	}

	/// <summary>
	/// Getter for the trigger button.
	/// </summary>

	public virtual bool trigger
    {
		get { return false; }
		set { }
	}

	// AXES
	/// <summary>
	/// Returns Vector2 position of axis 0 on the controller. 
	/// </summary>

	public virtual Vector2 axis0
    {
		// The five axes all read as zero, so a base instance reports no trackpad or trigger
		// movement.
		get { return Vector2.zero; }
	}

	/// <summary>
	/// Returns Vector2 position of axis 1 on the controller. 
	/// </summary>

	public virtual Vector2 axis1
    {
		get { return Vector2.zero; }
	}

	/// <summary>
	/// Returns Vector2 position of axis 2 on the controller. 
	/// </summary>

	public virtual Vector2 axis2
    {
		get { return Vector2.zero; }
	}

	/// <summary>
	/// Returns Vector2 position of axis 3 on the controller. 
	/// </summary>

	public virtual Vector2 axis3
    {
		get { return Vector2.zero; }
	}

	/// <summary>
	/// Returns Vector2 position of axis 4 on the controller. 
	/// </summary>

	public virtual Vector2 axis4
    {
		get { return Vector2.zero; }
	}

	// THEIR MISC
	
	/// <summary>
	/// Velocity property of the origin transform. 
	/// </summary>

	public virtual Vector3 velocity
    {
		get { return Vector3.zero; }
	}

	/// <summary>
	/// AngularVelocity property of the origin transform.
	/// </summary>

	public virtual Vector3 angularVelocity
    {
		get { return Vector3.zero; }
	}


	/// <summary>
	/// Triggers haptic pulse, duration defaults to 500, ranges from 0-3999 microseconds
	/// </summary>

	public virtual void TriggerHapticPulse(ushort durationMicroSec = 500) { }
}
