/*
 * Makes a held object follow the hand rigidly, with optional grid and angle snapping and a lock at
 * the start of each grab. While a FixedJoint is present, LateUpdate captures the hand-relative
 * offset once and rebuilds the target pose each frame. ApplySnap snaps that pose in the snapping
 * parent's space, records it, and writes it as the local pose unless the object is locked. Losing
 * the joint resets the offset and snap mode, and it re-arms the lock when enableLocking is set.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class StaticGrabbable : MonoBehaviour 
{
	public bool forceSnapping = false;
	public Transform snappingParent;

	private bool jointSet;
	private Vector3 offset;
	private Quaternion rotation;

	private bool locked = false;

	private int snapMode = 0;

	public bool enableSnapping = true;
	public float snapDis = 25;
	public float snapRot = 45;

	public bool enableLocking = true;

	private bool snapToggleReady = true;

	public Vector3 snappedPos;
	public Quaternion snappedRot;

	protected bool snapped;

	private string[] highlightInputs = new string[] {"trackpad", "a_button"};

	// Use this for initialization
	void Start () 
	{
		
	}

	protected virtual void Snap(ref Vector3 pos, ref Quaternion rot)
	{
		// Position rounds to multiples of snapDis: with 25, x = 37 gives 1.48, which rounds to 1,
		// so 25.
		pos.x = Mathf.Round(pos.x / snapDis) * snapDis;
		pos.y = Mathf.Round(pos.y / snapDis) * snapDis;
		pos.z = Mathf.Round(pos.z / snapDis) * snapDis;

		// Rotation snaps only in mode 1 or when snapping is forced, so mode 2 snaps position
		// alone; 50° with snapRot 45 becomes 45°.
		if(snapMode == 1 || forceSnapping)
		{
			Vector3 euler = rot.eulerAngles;

			float x = Mathf.Round(euler.x / snapRot) * snapRot;
			float y = Mathf.Round(euler.y / snapRot) * snapRot;
			float z = Mathf.Round(euler.z / snapRot) * snapRot;

			rot.eulerAngles = new Vector3(x, y, z);
		}
	}

	protected virtual void ApplySnap(Vector3 pos, Quaternion rot)
	{
		if(snappingParent)
		{
			pos = snappingParent.InverseTransformPoint(pos);
			rot = Quaternion.Inverse(snappingParent.rotation) * rot;
		}
		else if(transform.parent)
		{
			pos = transform.parent.InverseTransformPoint(pos);
			rot = Quaternion.Inverse(transform.parent.rotation) * rot;
		}

		if(snapMode > 0 || forceSnapping)
			Snap(ref pos, ref rot);

		if(snappingParent)
		{
			snappedPos = pos;
			snappedRot = rot;

			snapped = true;

			// The pose goes back to world space and then into the object's own parent, because it
			// is written as a local pose.
			pos = snappingParent.TransformPoint(pos);
			rot = snappingParent.rotation * rot;

			if(transform.parent)
			{
				pos = transform.parent.InverseTransformPoint(pos);
				rot = Quaternion.Inverse(transform.parent.rotation) * rot;
			}
		}
		else
			snapped = false;

		if(!locked)
		{
			transform.localPosition = pos;
			transform.localRotation = rot;
		}
	}

	// Update is called once per frame
	public virtual void LateUpdate()
	{
		Joint joint = GetComponent<FixedJoint>();

		if(joint)
		{
			Rigidbody handBody = joint.connectedBody;
			Hand handScript = handBody.GetComponentInParent<Hand>();

			if(enableSnapping && handScript.touchpadDown)
			{
				if(snapToggleReady)
				{
					// Cleared until the touchpad is released, so one press acts once: it unlocks
					// first, and later presses cycle snapMode through 0, 1, 2.
					snapToggleReady = false;

					if(locked)
						locked = false;
					else
						snapMode = (snapMode + 1) % 3;
				}
			}
			else
				snapToggleReady = true;

			if(locked)
			{
				// activity swings between 1 and 0, so the red rim exponent pulses between 5 and 0
				// while the object is locked.
				float activity = 1 - Mathf.Abs(Mathf.Sin(Time.time * 5));

				float rimPower = 5 * activity;

				MaterialPropertyBlock block = new MaterialPropertyBlock();
				block.SetColor("_Color", Color.red);
				block.SetFloat("_RimExp", rimPower);

				foreach(string input in highlightInputs)
				{
					Transform controllerInput = handScript.FindControllerComponent(input);

					if(controllerInput)
						Utils.RenderHighlight(controllerInput.gameObject, handScript.highlightMaterial, block);
				}

				block = new MaterialPropertyBlock();
				block.SetColor("_Color", Color.red);
				block.SetFloat("_RimExp", 20);

				if(handScript.controllerModel && handScript.controllerModel.gameObject)
					Utils.RenderHighlight(handScript.controllerModel.gameObject, handScript.highlightMaterial, block);
			}

			if(!jointSet)
			{
				jointSet = true;

				offset = handBody.transform.InverseTransformPoint(transform.position);
				rotation = Quaternion.Inverse(handBody.rotation) * transform.rotation;
			}

			Vector3 pos = handBody.transform.TransformPoint(offset);
			Quaternion rot = handBody.rotation * rotation;

			ApplySnap(pos, rot);
		}
		else
		{
			jointSet = false;
			snapMode = 0;
			locked = enableLocking;
		}
	}
}
