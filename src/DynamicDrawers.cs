/*
 * Lays out drawers under drawerAnchor as a grid, filling each row across the columns before moving
 * down. It stretches the mid section and moves the base to fit the rows in use. Static drawers are
 * placed first in Start, then AddDrawer and AddFiller append instantiated prefabs in call order.
 */
using UnityEngine;
using System.Collections.Generic;

public class DynamicDrawers : MonoBehaviour {
	public Transform drawerAnchor;
	public Transform midSection;
	public Transform baseSection;

	public DynamicDrawer drawerPrefab;
	public DynamicDrawer fillerDrawerPrefab;

	public float drawerHeight = 2f;
	public float drawerWidth = 25f;
	public float columns = 1f;

	public List<DynamicDrawer> staticDrawers = new List<DynamicDrawer>();

	private List<DynamicDrawer> drawers = new List<DynamicDrawer>();

	public float drawerCount {
		get {
			return drawers.Count;
		}
	}

	void Start() {
		foreach (DynamicDrawer drawer in staticDrawers) {
			AttachDrawer(drawer);
			drawer.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Reparents contents and label into the new drawer with an identity local transform, so they
	/// take the drawer's slot.
	/// </summary>
	public void AddDrawer(Transform contents, Transform label) {
		DynamicDrawer newDrawer = Instantiate(drawerPrefab);

		if (contents) {
			newDrawer.name = contents.name;
		}

		if (contents) {
			contents.parent = newDrawer.container;
			contents.localPosition = Vector3.zero;
			contents.localRotation = Quaternion.identity;
			contents.localScale = Vector3.one;
		}

		if (label) {
			label.parent = newDrawer.labelAnchor;
			label.localPosition = Vector3.zero;
			label.localRotation = Quaternion.identity;
			label.localScale = Vector3.one;
		}

		AttachDrawer(newDrawer);
	}

	public void AddFiller() {
		if (fillerDrawerPrefab) {
			DynamicDrawer newFiller = Instantiate(fillerDrawerPrefab);
			AttachDrawer(newFiller);
		}
	}

	private void AttachDrawer(DynamicDrawer drawer) {
		// Slot comes from the count so far: with 3 columns and width 25, the fifth drawer (index
		// 4) is column 1, x = (1 - 1) * 25 = 0, row floor(4 / 3) = 1, y = -drawerHeight.
		float x = (drawers.Count % columns - (columns - 1f) * 0.5f) * drawerWidth;
		float y = -Mathf.Floor(drawers.Count / columns) * drawerHeight;

		drawer.transform.parent = drawerAnchor;
		drawer.transform.localPosition = new Vector3(x, y, 0);
		drawer.transform.localRotation = Quaternion.identity;
		drawer.transform.localScale = Vector3.one;

		drawers.Add(drawer);

		// Rows in use, rounded up: 4 drawers in 3 columns make 2 rows, so the mid section scales
		// to 2 * drawerHeight and the base sits just below it.
		float yScale = Mathf.Ceil(drawers.Count / columns) * drawerHeight;
		midSection.localScale = new Vector3(1f, yScale, 1f);
		baseSection.localPosition = new Vector3(0, -yScale, 0);
	}
}
