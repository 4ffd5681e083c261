/*
 * Fits a content transform inside a capsule. The content is reparented under contentAnchor and
 * scaled so that its bounds diagonal matches the volume's diagonal minus padding on both sides. It
 * is then centred horizontally and lifted so its lowest point sits at the anchor.
 */
using UnityEngine;

public class Capsule : MonoBehaviour {
	public float padding = 0.5f;

	public Transform contentVolume;

	public Transform contentAnchor;
	public Transform content;

	public string path;

	public void SetContent(Transform newContent) {
		if (content) {
			content.parent = null;
		}
		
		Bounds volumeBounds = Utils.GetTransformWorldBounds(contentVolume, transform);

		float volumeSize = volumeBounds.size.magnitude - padding * 2f;

		contentAnchor.localScale = Vector3.one;

		content = newContent;
		content.parent = contentAnchor;

		content.localPosition = Vector3.zero;
		content.localRotation = Quaternion.identity;
		content.localScale = Vector3.one;

		Bounds contentBounds = Utils.GetTransformWorldBounds(content, contentAnchor);

		float contentSize = contentBounds.size.magnitude;

		// A volume diagonal of 3 with the default padding of 0.5 leaves 2, so content that is 4
		// across gets a ratio of 0.5.
		float ratio = volumeSize / contentSize;

		Vector3 xz = -contentBounds.center;
		xz.y = 0.0f;

		// x and z are set anew, so earlier content's offset does not add up.
		contentAnchor.localPosition = new Vector3(0.0f, contentAnchor.localPosition.y, 0.0f) + xz * ratio;
		contentAnchor.localScale = Vector3.one * ratio;

		content.localPosition += new Vector3(0.0f, -contentBounds.min.y, 0.0f);
	}
}
