/*
 * Represents another player's avatar over the network. ToNetPropDict packs the name, scale and
 * pose under short keys, plus the pose of each active hand relative to the player and six animator
 * blend weights; FromNetPropDict applies such a dictionary back. When the player sits under a
 * Rideable, the pose is stored relative to its ride anchor together with the rideable's network
 * id, and the receiver reparents to that anchor so the local values land in the same frame. A hand
 * whose key is missing gets hidden.
 */
using UnityEngine;

public class RemotePlayer : MonoBehaviour {
	public string playerName = string.Empty;
	[System.NonSerialized]
	public ulong id;
	public Transform root;
	public Transform handLeft;
	public Transform handRight;

	private MeshText nameTag;

	public void ClearParent() {
		transform.parent = null;
	}

	void Update() {
		Utils.DontDestroyOnLoad(gameObject);
	}

	public void SetName(string name) {
		nameTag = GetComponentInChildren<MeshText>();
		// This also updates when only the tag shows other text, so a tag found after the name was
		// stored still receives it; with no tag, only the field changes.
		if (playerName != name || (nameTag && nameTag.text != name)) {
			playerName = name;
			if (nameTag) {
				nameTag.SetText(name);
			}
		}
	}

	/// <summary>
	/// Hand positions are sent in this player's space, which matches FromNetPropDict assigning them
	/// as each hand's localPosition.
	/// </summary>
	Vector3 GetLocalPos(Vector3 pos) {
		return transform.InverseTransformPoint(pos);

	}

	Quaternion GetLocalRot(Quaternion rot) {
		return Quaternion.Inverse(transform.rotation) * rot;
	}

	/// <summary>
	/// Animator parameters map to short keys, and SetHandBlends reads the same keys back, so both
	/// lists must change together.
	/// </summary>
	SaveDictionary GetHandBlends(Animator handAnimator) {
		return new SaveDictionary(false) {
			{ "grab", handAnimator.GetFloat("GrabBlend") },
			{ "pinch", handAnimator.GetFloat("PinchBlend") },
			{ "point", handAnimator.GetFloat("PointBlend") },
			{ "fire", handAnimator.GetFloat("FireBlend") },
			{ "action", handAnimator.GetFloat("ActionBlend") },
			{ "wiggle", handAnimator.GetFloat("WiggleBlend") },
		};
	}

	void SetHandBlends(Animator handAnimator, SaveDictionary handBlends) {
		handAnimator.SetFloat("GrabBlend", handBlends.Get<float>("grab"));
		handAnimator.SetFloat("PinchBlend", handBlends.Get<float>("pinch"));
		handAnimator.SetFloat("PointBlend", handBlends.Get<float>("point"));
		handAnimator.SetFloat("FireBlend", handBlends.Get<float>("fire"));
		handAnimator.SetFloat("ActionBlend", handBlends.Get<float>("action"));
		handAnimator.SetFloat("WiggleBlend", handBlends.Get<float>("wiggle"));
	}

	public SaveDictionary ToNetPropDict() {
		var props = new SaveDictionary(false);
		// Keys: i id, n name, s scale, p and r pose, pni rideable net id, phr, rhr and hbr for the
		// right hand, phl, rhl and hbl for the left.
		props.Add("i", id);
		props.Add("n", playerName);
		props.Add("s", root.localScale);

		Vector3 pos = transform.position;
		Quaternion rot = transform.rotation;

		// check if we're on a rideable
		var rideable = GetComponentInParent<Rideable>();
		if (rideable) {
			props.Add("pni", MultiplayerManager.GetSpawnableNetId(rideable.instanceID));
			// The pose is converted into the ride anchor's space so a receiver parented to the
			// same anchor can apply it as local values.
			pos = rideable.rideAnchor.InverseTransformPoint(pos);
			rot = Quaternion.Inverse(rideable.rideAnchor.rotation) * rot;
		}

		props.Add("p", pos);
		props.Add("r", rot);

		// With activeInHierarchy, a hand that is hidden directly or through a parent is left out,
		// which makes the receiver hide it as well.
		if (handRight.gameObject.activeInHierarchy) {
			props.Add("phr", GetLocalPos(handRight.position));
			props.Add("rhr", GetLocalRot(handRight.rotation));

			var handAnimator = handRight.GetComponentInChildren<Animator>();
			if (handAnimator) {
				props.Add("hbr", GetHandBlends(handAnimator));
			}
		}
		if (handLeft.gameObject.activeInHierarchy) {
			props.Add("phl", GetLocalPos(handLeft.position));
			props.Add("rhl", GetLocalRot(handLeft.rotation));

			var handAnimator = handLeft.GetComponentInChildren<Animator>();
			if (handAnimator) {
				props.Add("hbl", GetHandBlends(handAnimator));
			}
		}

		return props;
	}

	public void FromNetPropDict(SaveDictionary props) {
		// "Engineer" is the name used when the dictionary has no "n" entry.
		SetName(props.Get<string>("n", "Engineer"));
		transform.localScale = props.Get<Vector3>("s");

		Vector3 pos = props.Get<Vector3>("p");
		Quaternion rot = props.Get<Quaternion>("r");

		// check if we're on a rideable
		if (!SceneLoader.loading && props.ContainsKey("pni")) {
			var netId = props.Get<int>("pni");
			var rideable = (Rideable)MultiplayerManager.GetSpawnableByNetId(netId);
			// If no Rideable comes back for the id, the current parent is kept as it is.
			if (rideable && transform.parent != rideable.rideAnchor) {
				transform.parent = rideable.rideAnchor;
			}
		}
		else {
			if (transform.parent) {
				transform.parent = null;
			}
		}

		// This is applied after reparenting so the values are read in the space of the new parent.
		transform.localPosition = pos;
		transform.localRotation = rot;

		if (props.ContainsKey("phr")) {
			// The activeSelf checks skip SetActive whenever the hand is already in the wanted
			// state.
			if (!handRight.gameObject.activeSelf) {
				handRight.gameObject.SetActive(true);
			}
			handRight.localPosition = props.Get<Vector3>("phr");
			handRight.localRotation = props.Get<Quaternion>("rhr");
			if (props.ContainsKey("hbr")) {
				var handAnimator = handRight.GetComponentInChildren<Animator>();
				if (handAnimator) {
					SetHandBlends(handAnimator, props.Get<SaveDictionary>("hbr"));
				}
			}
		} else {
			if (handRight.gameObject.activeSelf) {
				handRight.gameObject.SetActive(false);
			}
		}

		if (props.ContainsKey("phl")) {
			if (!handLeft.gameObject.activeSelf) {
				handLeft.gameObject.SetActive(true);
			}
			handLeft.localPosition = props.Get<Vector3>("phl");
			handLeft.localRotation = props.Get<Quaternion>("rhl");
			if (props.ContainsKey("hbl")) {
				var handAnimator = handLeft.GetComponentInChildren<Animator>();
				if (handAnimator) {
					SetHandBlends(handAnimator, props.Get<SaveDictionary>("hbl"));
				}
			}
		} else {
			if (handLeft.gameObject.activeSelf) {
				handLeft.gameObject.SetActive(false);
			}
		}
	}
}
