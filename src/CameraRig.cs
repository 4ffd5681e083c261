/*
 * Moves a singleton VR camera rig between a free build mode and riding an anchor transform,
 * keeping a separate offset, scale and yaw for each mode. Drag, Teleport, SetAnchor and the Set*
 * callbacks only change those target values; LateUpdate then eases the rig's local position, scale
 * and rotation toward whichever set is active. Drag treats one held hand as a pan and two as a
 * pinch that commits to either scaling or rotating until StopDrag clears the gesture state. Scale
 * and rotation values go through the PhysicalInput controls when they are assigned, and otherwise
 * straight into SetBuildScale, SetRideScale, SetRotation or SetRideRotation.
 */
using UnityEngine;
using UnityEngine.SpatialTracking;
using UnityEngine.XR;
using System.Collections.Generic;

public class CameraRig : MonoBehaviour {
	public Quaternion viewRot = new Quaternion();
	/// <summary>
	/// Copy of the rig's current x scale, refreshed every LateUpdate.
	/// </summary>
	public static float rigScale = 1f;
	
	[System.NonSerialized]
	public Vector3 buildOffset = new Vector3();
	[System.NonSerialized]
	public Vector3 rideOffset = new Vector3();

	public Transform overviewAnchor;

	public Transform anchor;
	public float viewHeight;

	public PhysicalInput buildScaleInput;
	public PhysicalInput rideScaleInput;
	public PhysicalInput roomRotationInput;
	public PhysicalInput rideRotationInput;

	public float maxBuildScale = 75f;
	public float maxRideScale = 25f;

	/// <summary>
	/// Fraction of the remaining gap closed in each LateUpdate; at 0.25 a gap of 4 shrinks to 3,
	/// then 2.25.
	/// </summary>
	public float transitionLerp = 0.25f;

	/// <summary>
	/// A two-hand drag must change the hand distance by this much, or turn the horizontal hand line
	/// by rotateThreshold degrees, before it commits to scaling or rotating.
	/// </summary>
	public float scaleThreshold = 0.1f;
	public float rotateThreshold = 10f;

 	private Quaternion buildRot = Quaternion.identity;
 	private bool buildScaleInit = false;
 	private bool buildRotInit = false;
	public Vector3 buildScale = Vector3.one;
	private Vector3 triggerDiff = Vector3.zero;
	private bool rideScaleInit = false;
	public Vector3 rideScale = Vector3.one;

	bool triggerDiffSet = false;
	bool jointsSet = false;
	Vector3 jointAPos;
	Vector3 jointBPos;
	Vector3 jointPos;
	Vector3 startPos;

	float initDiff;
	float initscale;

	/// <summary>
	/// Current yaw in degrees; SetRotation and SetRideRotation turn by the difference between the
	/// requested angle and this value.
	/// </summary>
	float rotAng = 0f;

	bool scaleDiffSet = false;
	bool scaling = false;
	bool rotating = false;

	float initRotValue;

	public static CameraRig instance;

	/// <summary>
	/// Hands dragging, in the order they grabbed; only StopDrag clears this list.
	/// </summary>
	List<Transform> draggers = new List<Transform>();

	ValveCamera valveCamera;

	TrainControlPanel controlPanel;

	void Awake() {
		// A second rig removes only this component and leaves its GameObject in place.
		if(!instance) {
			instance = this;
		} else {
			DestroyImmediate(this);
			return;
		}
		valveCamera = GetComponentInChildren<ValveCamera>();
		controlPanel = GameObject.FindObjectOfType<TrainControlPanel>();
	}

	void Start() {
		SetAnchor(null);
	}

	/// <summary>
	/// Anchor position at the last distance tally, used to count the metres ridden.
	/// </summary>
	Vector3 anchorPos = Vector3.zero;

	void LateUpdate() {
		Utils.DontDestroyOnLoad(gameObject);
	
		Vector3 targetPos = buildOffset;
		Vector3 targetScale = buildScale;
		Quaternion targetRot = buildRot;
		
		// While anchored, the target rotation is the current rotation, so ride yaw is applied
		// directly by SetRideRotation instead of being eased.
		if (anchor) {
			targetPos = rideOffset;
			targetScale = rideScale;
			targetRot = transform.localRotation;

			float distance = (anchor.position - anchorPos).magnitude;
			// Movement is banked only in steps of at least one unit; a 1.6 move adds 2 and
			// counting restarts from the new position.
			if(distance >= 1f) {
				int meters = Mathf.RoundToInt(distance);
				Stats.IncrementStat("metersRiddenCount", meters);
				anchorPos = anchor.position;
			}
		}

		transform.localPosition = Vector3.Lerp(transform.localPosition, targetPos, transitionLerp);
		transform.localScale = Vector3.Lerp(transform.localScale, targetScale, transitionLerp);
		transform.localRotation = Quaternion.Lerp(transform.localRotation, targetRot, transitionLerp);
		
		
		rigScale = transform.localScale.x;

		// viewRot is the camera's heading flattened onto the rig's horizontal plane; viewHeight is
		// the head's height in rig space.
		Vector3 newViewForward = Camera.main.transform.forward;
		newViewForward = Vector3.ProjectOnPlane(newViewForward, transform.up);
		viewRot.SetLookRotation(newViewForward, transform.up);
		viewHeight = transform.InverseTransformPoint(Camera.main.transform.position).y;
	}

	public void EmptyHands() {
		var hands = GameObject.FindObjectsOfType<Hand>();
		foreach (Hand h in hands) {
			h.Release();
		}
	}
	
	/// <summary>
	/// Hand positions are taken from the local position of each hand transform's grandparent.
	/// </summary>
	public void Drag(Transform hand) {
		if (!draggers.Contains(hand)) {
			draggers.Add(hand);
		}
		if (draggers.Count == 2) {
			// With two hands, the reference difference is captured once and then compared with the
			// current one.
			Vector3 diff = draggers [0].parent.parent.localPosition - draggers [1].parent.parent.localPosition;

			if (!triggerDiffSet) {
				triggerDiffSet = true;
				triggerDiff = diff;
			}

			float startDist = triggerDiff.magnitude;
			float currentDist = diff.magnitude;

			Vector3 startXZDiff = Vector3.ProjectOnPlane(triggerDiff, Vector3.up).normalized;
			Vector3 currentXZDiff = Vector3.ProjectOnPlane(diff, Vector3.up).normalized;

			float angleDiff = Vector3.Angle(currentXZDiff, startXZDiff);

			// Whichever threshold is crossed first picks the mode, and the reference is reset so
			// the gesture is measured from that point.
			if (!scaling && !rotating) {
				if (Mathf.Abs(currentDist - startDist) >= scaleThreshold) {
					scaling = true;
					triggerDiff = diff;
				} else if (angleDiff >= rotateThreshold) {
					rotating = true;
					triggerDiff = diff;
					
					// Starting yaw as a 0..1 fraction of a turn, taken from the rig when riding or
					// from the stored build rotation otherwise.
					initRotValue = (anchor ? transform.localEulerAngles.y : buildRot.eulerAngles.y) / 360f;
				}
			} else {
				if (scaling) {
					if (!scaleDiffSet) {
						scaleDiffSet = true;
						initDiff = currentDist;
						// Without an input, the value is read back from the scale as SetRideScale and
						// SetBuildScale map it.
						if (anchor) {
							initscale = rideScaleInput ? rideScaleInput.value : Mathf.Sqrt((rideScale.x - 1f) / (maxRideScale - 1f));
						} else {
							initscale = buildScaleInput ? buildScaleInput.value : Mathf.Sqrt((buildScale.x - 1f) / (maxBuildScale - 1f));
						}
					}

					float change = currentDist - initDiff;

					// Spreading the hands lowers the value: from 0.5, a grip 0.2 wider gives 0.3,
					// which SetBuildScale turns into 1 + 74 × 0.09 ≈ 7.66 with the default maximum
					// of 75.
					float scaleAmt = initscale - change;
					
					if(anchor) {
						if(rideScaleInput) {
							rideScaleInput.GetWatched().Set(scaleAmt);
						} else {
							SetRideScale(scaleAmt);
						}
					} else {
						if(buildScaleInput) {
							buildScaleInput.GetWatched().Set(scaleAmt);
						} else {
							SetBuildScale(scaleAmt);
						}
					}
				} else if (rotating) {
					// Signed change in horizontal heading, in radians, between the reference hand
					// line and the current one.
					float angleDiff360 = (Mathf.Atan2(currentXZDiff.z, currentXZDiff.x) - Mathf.Atan2(startXZDiff.z, startXZDiff.x));
					// Adding 1 before the modulo keeps the result in 0..1 for negative turns: 0.9
					// plus a quarter turn gives 2.15 % 1 = 0.15, and 0.1 minus a quarter turn
					// gives 0.85.
					float rotValue = (initRotValue + (angleDiff360 / (Mathf.PI * 2f)) + 1f) % 1f;

					if(anchor) {
						if(rideRotationInput) {
							rideRotationInput.GetWatched().Set(rotValue);
						} else {
							SetRideRotation(rotValue);
						}
					} else {
						if(roomRotationInput) {
							roomRotationInput.GetWatched().Set(rotValue);	
						} else {
							SetRotation(rotValue);
						}
					}
				}
			}
		} else {
			// Any hand count other than two is treated as a one-hand pan and leaves scale or
			// rotate mode.
			scaling = false;
			rotating = false;

			// The starting offset and hand position stay frozen until StopDrag, so the pan is
			// measured from the grab point.
			if (!jointsSet) {
				startPos = anchor ? rideOffset : buildOffset;
				jointPos = hand.parent.parent.localPosition;
				jointsSet = true;
			}

			// Hand movement is turned into the rig's parent frame, multiplied by the mode's scale
			// and subtracted, so the world follows the hand.
			Vector3 offset = (transform.localRotation * (hand.parent.parent.localPosition - jointPos));

			if (anchor) {
				rideOffset = startPos - offset * rideScale.x;
				// Ride pans stay on the ground plane except on the overview anchor.
				if(anchor != overviewAnchor) {
					rideOffset.y = 0f;
				}
			} else {
				buildOffset = startPos - offset * buildScale.x;
			}
		}
	}

	/// <summary>
	/// Clears all drag state so the next Drag captures fresh references, and commits any pending
	/// scale input values.
	/// </summary>
	public void StopDrag() {
		scaling = false;
		rotating = false;
		triggerDiffSet = false;
		jointsSet = false;
		scaleDiffSet = false;
		draggers.Clear();
		if(rideScaleInput) {
			rideScaleInput.GetWatched().FinalizeValue();
		}
		if(buildScaleInput) {
			buildScaleInput.GetWatched().FinalizeValue();
		}
	}

	public void Teleport(Vector3 pos) {
		// Negated head position in rig space, flattened, so that after the mode's scale is applied
		// the head, not the rig origin, lands on pos.
		Vector3 offset = -(transform.localRotation * transform.InverseTransformPoint(Camera.main.transform.position));
		offset.y = 0;

		if (anchor) {
			rideOffset = (anchor.InverseTransformPoint(pos) + offset * rideScale.x);
			if(anchor != overviewAnchor) {
				rideOffset.y = 0f;
			}
		} else {
			buildOffset = pos + offset * buildScale.x;
		}
	}

	/// <summary>
	/// Returns true only when switching to a new non-null anchor. A null or repeated anchor falls
	/// back to the overview anchor, or to build mode when there is none, unless the rig is already
	/// there; hands are emptied first in every case.
	/// </summary>
	public bool SetAnchor(Transform newAnchor) {
		bool incrementDistance = false;

		Toolbox toolbox = Toolbox.instance;

		EmptyHands();

		if(newAnchor && newAnchor != anchor) {
			if(anchor) {
				Rideable rideable = anchor.GetComponentInParent<Rideable>();
				if(rideable) {
					rideable.riding = false;
				}
			}

			anchor = newAnchor;

			anchorPos = anchor.position;

			incrementDistance = true;
			 
			if(toolbox) {
				toolbox.SetMinimized(true);
				toolbox.Hide();
			}
			if(controlPanel) {
				controlPanel.Hide();
			}
		} else if(anchor != overviewAnchor) {
			anchor = overviewAnchor;
			if(!overviewAnchor) {
				if(toolbox) {
					toolbox.SetMinimized(false);
					toolbox.Show();
				}
				if(controlPanel) {
					controlPanel.Show();
				}
			} else {
				anchorPos = overviewAnchor.position;
				if(toolbox) {
					toolbox.SetMinimized(true);
					toolbox.Hide();
				}
				if(controlPanel) {
					controlPanel.Hide();
				}
				// Entering the overview sets the ride scale input value to 0, which the quadratic
				// map turns into a ride scale of 1.
				if(rideScaleInput && rideScaleInput.GetWatched() != null) {
					rideScaleInput.GetWatched().Set(0f);
				}
			}
		}
		transform.parent = anchor;

		// Keeps only the yaw of the rig's rotation and places the head horizontally over the
		// anchor's origin.
		if (anchor) {
			Vector3 xzViewDir = transform.localRotation * Vector3.forward;
			xzViewDir = Vector3.ProjectOnPlane(xzViewDir, Vector3.up);
			transform.localRotation = Quaternion.LookRotation(xzViewDir, Vector3.up);
			rotAng = transform.localEulerAngles.y;
			if (rideRotationInput && rideRotationInput.GetWatched() != null) {
				rideRotationInput.GetWatched().Set(rotAng / 360f);
			}
			rideOffset = transform.localRotation * -transform.InverseTransformPoint(Camera.main.transform.position) * rideScale.x;
			rideOffset.y = 0f;
		} else {
			rotAng = buildRot.eulerAngles.y;
		}
		return incrementDistance;
	}
	
	public void SetRotation(float value) {
		float degrees = value * 360f;

		transform.RotateAround(Camera.main.transform.position, transform.up, degrees - rotAng);

		rotAng = transform.localEulerAngles.y;

		if (!anchor) {
			buildRot = transform.localRotation;
		}

		// The first call only marks the rig as initialised; later calls store the position
		// RotateAround produced, so LateUpdate does not pull the rig back.
		if (buildRotInit) {
			if (!anchor) {
				buildOffset = transform.localPosition;
			} else {
				rideOffset = transform.localPosition;
			}
		} else {
			buildRotInit = true;
		}
	}

	public void SetRideRotation(float value) {
		if (anchor) {
			float degrees = value * 360f;

			transform.RotateAround(Camera.main.transform.position, transform.up, degrees - rotAng);

			rotAng = transform.localEulerAngles.y;
			rideOffset = transform.localPosition;
		}
	}
	
	public void SetBuildScale(float value) {
		// Quadratic map from 0..1: 0 gives 1, 0.5 gives 19.5, and 1 gives maxBuildScale, which
		// defaults to 75.
		float scaleAmt = 1f + (maxBuildScale - 1f) * (value * value);

		float change = scaleAmt - buildScale.x;

		buildScale = Vector3.one * scaleAmt;

		// After the first call, the offset shifts by the head's rig-space position times the scale
		// change, so the scaling pivots about the head.
		if (buildScaleInit) {
			Vector3 offset = transform.InverseTransformPoint(Camera.main.transform.position) * change;
			offset = transform.localRotation * offset;
			buildOffset -= offset;
		} else {
			buildScaleInit = true;
		}
	}

	public void SetRideScale(float value) {
		float scaleAmt = 1f + (maxRideScale - 1f) * (value * value);

		// The difference is reversed here and the result added, which matches the build case but
		// is flattened to the ground plane.
		float change = rideScale.x - scaleAmt;

		rideScale = Vector3.one * scaleAmt;

		if (rideScaleInit) {
			Vector3 offset = transform.InverseTransformPoint(Camera.main.transform.position) * change;
			offset = transform.localRotation * offset;
			offset.y = 0f;
			rideOffset += offset;
		} else {
			rideScaleInit = true;
		}
	}

	public void SetMinRenderScale(float value) {
		if(valveCamera) {
			// The scale has a floor of 0.4: a value of 0.2 gives 0.5, while 0.1 or less gives 0.4.
			valveCamera.m_minRenderTargetScale = Mathf.Max(0.4f, 2.5f * value);
			valveCamera.InitializeAdaptiveQualityScale(false);
		}
	}
}
