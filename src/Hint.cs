/*
 * Drives a guidance hint that, while active, pulses a rim highlight on a target object. It also
 * highlights the controller inputs and controller model of any hand in range, can play a guide
 * hand animation, and places a tooltip near the closest hand. Each hint's active state is stored
 * in the "Hints" preference dictionary under its transform path and restored in Start. When a
 * chosen input, a touch or an external call satisfies the hint, Trigger activates the chained
 * nextHints and then deactivates this hint and saves it. A hint stops updating after dismissAfter
 * seconds of unscaled time unless alwaysOn is set, or at once when the static hintsEnabled is
 * false.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public class Hint : MonoBehaviour {
	public static float dismissAfter = 120f;
	public static bool hintsEnabled = true;
	public bool enableOnReset;
	public bool active;
	public bool alwaysOn;
	public float pulseRate = 1f;
	public string childPath = string.Empty;
	public Material highlightMaterial;
	public string[] highlightInputs;
	public bool animateGrab;
	public bool animatePinch;
	public bool animatePoint;
	public Transform target;
	public string targetType = string.Empty;
	public float interactRange = 10f;
	public bool grabActivates;
	public bool grabRequired;
	public bool grabTriggers = true;
	public bool touchTriggers;
	public bool activateTriggers;
	public bool primaryUseTriggers;
	public bool secondaryUseTriggers;
	public bool triggerTriggers;
	public bool menuTriggers;
	public bool touchpadTriggers;
	public bool gripTriggers;
	public Hint[] nextHints;
	public Vector2 tooltipOffset = new Vector2(0.25f, 0.1f);
	public Transform anchorToHand;
	public ControllerTooltip tooltip;
	public Navi attractor;

	private Navi curAttractor;
	private float activateTime;
	private bool foundTargetType;
	private Hand[] hands;
	List<Animator> handAnimators = new List<Animator>();
	/// <summary>
	/// Cleared on activation and set on the first in-range frame with none of the selected inputs
	/// down, so a button already held when the hint appears does not fire it at once.
	/// </summary>
	private bool triggersReady;

	/// <summary>
	/// Acts only when hints were turned off: it re-enables them, clears every saved hint state,
	/// then activates enableOnReset hints and deactivates the rest unless alwaysOn. SavePrefs runs
	/// once per hint inside the loop.
	/// </summary>
	public static void ResetHints() {
		if (!hintsEnabled) {
			hintsEnabled = true;
			SaveDictionary prefs = GetHintPrefs();
			prefs.Clear();
			Hint[] hints = FindObjectsOfType<Hint>();
			foreach (Hint hint in hints) {
				if (hint.enableOnReset) {
					hint.SetActive();
				}
				else if (!hint.alwaysOn) {
					hint.SetInactive();
				}
				PreferenceManager.SavePrefs();
			}
		}
	}
	
	public static SaveDictionary GetHintPrefs () {
		return PreferenceManager.preferences.Get<SaveDictionary>("Hints");
	}

	/// <summary>
	/// Falls back to this transform as the target, then narrows it to childPath when that child
	/// exists. Resetting activateTime restarts the dismiss timer. The state is always written into
	/// the prefs dictionary, but it is saved through PreferenceManager only when savePrefs is true.
	/// </summary>
	public void SetActive (bool savePrefs = false) {
		active = true;
		enabled = true;
		target = target ? target : transform;
		triggersReady = false;
		activateTime = Time.unscaledTime;
		if (childPath.Length > 0) {
			Transform child = target.Find (childPath);
			target = child ? child : target;
		}
		SetToolTipActive(true);
		SaveDictionary prefs = GetHintPrefs();
		prefs.Set(Utils.GetTransformPath(transform), true);
		if (savePrefs) {
			PreferenceManager.SavePrefs();
		}
	}
	
	public void SetInactive (bool savePrefs = false) {
		active = false;
		enabled = false;
		SetToolTipActive(false);
		SaveDictionary prefs = GetHintPrefs();
		prefs.Set(Utils.GetTransformPath(transform), false);
		if (savePrefs) {
			PreferenceManager.SavePrefs();
		}
	}

	private void SetToolTipActive (bool activeState) {
		if (tooltip) {
			tooltip.gameObject.SetActive(activeState);
		}
	}

	/// <summary>
	/// Unless alwaysOn is set, a stored state overrides the serialized active flag. An inactive
	/// hint disables itself, so Update does not run until SetActive is called.
	/// </summary>
	void Start () {
		string hintPath = Utils.GetTransformPath(transform);
		SaveDictionary prefs = GetHintPrefs();
		if (!alwaysOn && prefs && prefs.ContainsKey(hintPath)) {
			active = prefs.Get<bool>(hintPath);
		}
		if (active) {
			SetActive ();
		}
		else {
			enabled = false;
		}
	}

	void Update() {
		// With dismissAfter at 120, a hint activated at unscaled time 30 shuts down on the first
		// frame at or after 150.
		float elapsed = Time.unscaledTime - activateTime;
		// Shutting down here also hides any hand animators and the tooltip this hint switched on.
		if (!hintsEnabled || !active || (!alwaysOn && elapsed >= dismissAfter)) {
			DisableHandAnimators();
			SetToolTipActive(false);
			enabled = false;
			return;
		}
		// A type name in targetType is resolved once, and the target moves to the first live
		// instance of that component found. Until one exists, the current target is kept and the
		// search repeats every frame.
		if (!foundTargetType && targetType.Length > 0) {
			Type t = Type.GetType(targetType);
			MonoBehaviour targetComp = (MonoBehaviour)FindObjectOfType(t);
			if (targetComp) {
				target = targetComp.transform;
				foundTargetType = true;
				if (childPath.Length > 0) {
					Transform child = target.Find (childPath);
					target = child ? child : target;
				}
			}
		}
		// The FixedJoint found here also gates input detection for grabRequired and fires the
		// trigger for grabTriggers at the end of the frame.
		Rigidbody rb = target.GetComponentInParent<Rigidbody>();
		FixedJoint fixedJoint = null;
		if (rb) {
			fixedJoint = rb.GetComponent<FixedJoint>();
		}
		// With grabActivates set, nothing below runs and the tooltip stays hidden until the
		// Rigidbody above the target carries a FixedJoint.
		if (grabActivates && !fixedJoint) {
			SetToolTipActive(false);
			return;
		}
		Transform head = Camera.main.transform;
		float viewScale = head.lossyScale.x;
		// A new attractor is spawned only while none from this hint still exists, and only when
		// the hint lies more than about 41 degrees from the view direction (dot below 0.75). It
		// starts one unit in front of the camera and moves along the view direction.
		if (attractor && !curAttractor) {
			Vector3 diff = (transform.position - head.position);
			float dot = Vector3.Dot(diff.normalized, head.forward);
			if (dot < 0.75f) {
				curAttractor = GameObject.Instantiate(attractor);
				curAttractor.target = target;
				curAttractor.transform.position = head.TransformPoint(Vector3.forward * 1f);
				curAttractor.velocity = head.forward * curAttractor.initSpeed;
			}
		}
		// Time.time is scaled, unlike the dismiss timer. pulse swings between 1 and 0, so rimExp
		// runs from 5 down to 0 and back; at pulseRate 1 a full cycle takes about 3.14 seconds.
		float pulse = 1f - Mathf.Abs(Mathf.Sin(Time.time * pulseRate));
		float rimExp = 5f * pulse;
		MaterialPropertyBlock props = new MaterialPropertyBlock();
		props.SetFloat("_RimExp", rimExp);
		Utils.RenderHighlight(target.gameObject, highlightMaterial, props);
		hands = FindObjectsOfType<Hand>();
		Hand closestHand = null;
		float closestHandDist = Mathf.Infinity;
		foreach (Hand h in hands) {
			float handDist = Vector3.Distance(target.transform.position, h.palm.position);
			if (handDist < closestHandDist) {
				closestHandDist = handDist;
				closestHand = h;
			}
			// The range follows the camera's scale: with interactRange 10 and a view scale of 0.5,
			// hands within 5 units count as in range.
			float adjRange = interactRange * viewScale;
			Animator handAnimator = h.handHintAnimator;
			if (handDist <= adjRange) {
				// Highlight buttons
				float rangeBlend = Mathf.Clamp01(handDist / adjRange);
				rimExp = rimExp * Mathf.Pow(rangeBlend, 2f);
				props = new MaterialPropertyBlock();
				props.SetFloat("_RimExp", rimExp);
				foreach (string input in highlightInputs) {
					Transform t = h.FindControllerComponent(input);
					if (t) {
						Utils.RenderHighlight(t.gameObject, highlightMaterial, props);
					}
				}
				
				rimExp = 20f * rangeBlend;
				props = new MaterialPropertyBlock();
				props.SetFloat ("_RimExp", rimExp);
				if (h.controllerModel) {
					Utils.RenderHighlight(h.controllerModel.gameObject, highlightMaterial, props);
				}
				
				if (handAnimator) {
					
					// Animators switched on here are remembered so DisableHandAnimators can turn
					// them off again when the hint ends.
					if (animateGrab || animatePoint || animatePinch) {
						if (!handAnimator.gameObject.activeInHierarchy) {
							handAnimator.gameObject.SetActive(true);
							if (!handAnimators.Contains(handAnimator)) {
								handAnimators.Add(handAnimator);
							}
						}
						float actionBlend = Mathf.Abs(Mathf.Sin(Time.time));
						handAnimator.SetFloat("ActionBlend", actionBlend);
						Renderer handRenderer = handAnimator.GetComponentInChildren<Renderer>();
						// The guide hand takes the same property block as the controller model,
						// with rimExp set to 20 times rangeBlend.
						handRenderer.SetPropertyBlock(props);
						handAnimator.SetFloat("GrabBlend", animateGrab ? 1 : 0);
						handAnimator.SetFloat("PinchBlend", animatePinch ? 1 : 0);
						handAnimator.SetFloat("PointBlend", animatePoint ? actionBlend : 0f);
					}
					else if (handAnimator.gameObject.activeInHierarchy) {
						handAnimator.gameObject.SetActive(false);
					}
				}

				// When several input flags are set, the last one checked decides: grip overrides
				// menu, which overrides touchpad, which overrides trigger. With grabRequired set,
				// the inputs count only while the FixedJoint exists.
				bool detectTriggers = false;
				if (!grabRequired || fixedJoint) {
					detectTriggers = triggerTriggers ? h.triggerDown : detectTriggers;
					detectTriggers = touchpadTriggers ? h.touchpadDown : detectTriggers;
					detectTriggers = menuTriggers ? h.menuButtonDown : detectTriggers;
					detectTriggers = gripTriggers ? h.gripDown : detectTriggers;
				}
				if (triggersReady) {
					if (detectTriggers) {
						Trigger();
					}
				}
				else if (!detectTriggers) {
					triggersReady = true;
				}
			}
			else if (handAnimator && handAnimator.gameObject.activeInHierarchy) {
				handAnimator.gameObject.SetActive(false);
			}
		}
		if (closestHand) {
			if (anchorToHand) {
				anchorToHand.position = closestHand.transform.position;
			}
			if (tooltip) {  
				SetToolTipActive(active);
				Vector3 toolTipDir = Camera.main.transform.position - target.position;
				// The tooltip sits backDist from the camera toward the target, capped so it stays
				// 0.2 scaled units short of the target. It is then pushed sideways, across the
				// view, toward the side of the target away from the hand. With a target 3 units
				// away, scale 1 and tooltipOffset.y at 0.1, backDist is min(2.8, 0.1) = 0.1.
				float backDist = Mathf.Min(toolTipDir.magnitude - 0.2f * viewScale, tooltipOffset.y * viewScale);
				Vector3 backDir = Vector3.Normalize(toolTipDir);
				tooltip.targetPos = Camera.main.transform.position - (backDir * backDist) + Vector3.Normalize(Vector3.ProjectOnPlane(target.position - closestHand.transform.position, backDir)) * (tooltipOffset.x * viewScale);
			}
		}
		else {
			SetToolTipActive(false);
		}
		// Trigger disables the hint, so this fires only once, on the first frame the joint is
		// found.
		if (grabTriggers && fixedJoint) {
			Trigger();
		}
	}

	/// <summary>
	/// Only enabled colliders tagged "PressButtons" that sit under a Hand count, and only while
	/// this hint is enabled and touchTriggers is set.
	/// </summary>
	private void OnTriggerEnter(Collider collider) {
		if (enabled && touchTriggers) {
			if (collider.enabled && collider.tag == "PressButtons") {
				Hand hand = collider.GetComponentInParent<Hand>();
				if (hand) {
					Trigger();
				}
			}
		}
	}

	/// <summary>
	/// This method, UsePrimary and UseSecondary each trigger only when their matching flag is set
	/// and the hint is enabled.
	/// </summary>
	public void Activate (Hand hand) {
		if (enabled && activateTriggers) {
			Trigger();
		}
	}

	public void UsePrimary(Hand hand) {
		if (enabled && primaryUseTriggers) {
			Trigger();
		}
	}

	public void UseSecondary(Hand hand) {
		if (enabled && secondaryUseTriggers) {
			Trigger();
		}
	}

	/// <summary>
	/// Touches only the animators this hint switched on.
	/// </summary>
	private void DisableHandAnimators() {
		foreach (Animator anim in handAnimators) {
			if (anim && anim.gameObject.activeInHierarchy) {
				anim.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// The enabled check makes several trigger sources in the same frame fire once. Next hints are
	/// activated first, so their states are already in the prefs dictionary when SetInactive(true)
	/// saves it.
	/// </summary>
	private void Trigger() {
		if (enabled) {
			DisableHandAnimators();
			foreach (Hint hint in nextHints) {
				if (hint) {
					hint.SetActive();
				}
			}
			SetInactive(true);
		}
	}
}
