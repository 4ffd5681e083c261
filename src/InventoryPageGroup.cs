/*
 * Sorts spawners onto a growing list of inventory pages and flips between the pages from one
 * shared value. AddSpawner shrinks a spawner to the page's limits, turns its thinnest side to face
 * the page, and rounds its sides up to whole cells. It then offers the spawner to each page of the
 * named group, creating pages as needed. The optional page input and a function trigger set to
 * call SetActivePage both watch pageValue. AddPage, RemovePage and RemoveEmptyPages keep that
 * value's step count equal to the page count.
 */
using System.Collections.Generic;
using UnityEngine;

public class InventoryPageGroup : MonoBehaviour {
	public InventoryPage pagePrefab;
	public MeshText label;
	public PhysicalInput pageInput;
	private int activePage = 0;

	PhysicalInputValue pageValue = new PhysicalInputValue(0f, 0);

	private List<InventoryPage> pages = new List<InventoryPage>();
	private Dictionary<string, List<InventoryPage>> groups = new Dictionary<string, List<InventoryPage>>();

	private void Start() {
		if (pageInput) {
			pageInput.Watch(pageValue);
		}
		PhysicalFuncTrigger fTrigger = gameObject.AddComponent<PhysicalFuncTrigger>();
		fTrigger.Watch(pageValue);
		fTrigger.changeFunc = "SetActivePage";
	}

	private void OnEnable() {
		if (pageInput) {
			pageInput.gameObject.SetActive(pages.Count > 1);
		}
		if (activePage < pages.Count && pages[activePage].name.Length > 0) {
			label.SetText(pages[activePage].name);
		}
	}
	private void OnDisable() {
		label.SetText(name);
	}

	private int oldActivePage = -1;
	private Vector3 leftPos = new Vector3(-25f, 0f, 0f);
	private Vector3 rightPos = new Vector3(25f, 0f, 0f);
	private Vector3 minScale = new Vector3(0.05f, 1f, 0.05f);

	public bool AddSpawner(Spawner spawner, string groupName = "") {
		Bounds bounds = Utils.GetTransformBounds(spawner.transform, true);
		Vector3 min = bounds.min;
		Vector3 max = bounds.max;
		int width = Mathf.RoundToInt(max.x - min.x);
		int height = Mathf.RoundToInt(max.y - min.y);
		int depth = Mathf.RoundToInt(max.z - min.z);

		float minSide = Mathf.Min(width, height, depth);
		float maxSide = Mathf.Max(width, height, depth);
        // e.g. maxSide 50 on a 5-column page with cellSize 5 gives sizeRatio 2 and scale 0.5; an
        // object within both limits keeps scale 1.
        float depthRatio = minSide / pagePrefab.pageMaxDepth;
        float sizeRatio = maxSide / (pagePrefab.cellSize * pagePrefab.columns);
        float scale = 1f / Mathf.Max(1, depthRatio, sizeRatio);

        width = Mathf.RoundToInt(width * scale);
        height = Mathf.RoundToInt(height * scale);
        depth = Mathf.RoundToInt(depth * scale);

        // The thinnest side must end up as depth: a 90 degree turn about y swaps width and depth,
        // and on a vertical page a -90 degree turn about x swaps height and depth.
        Quaternion rotation = Quaternion.identity;
        if (depth > width) {
            int temp = width;
            width = depth;
            depth = temp;
            rotation = Quaternion.AngleAxis(90f, Vector3.up);
            if (pagePrefab.vertical && depth > height) {
                temp = height;
                height = depth;
                depth = temp;
                rotation = Quaternion.AngleAxis(-90f, Vector3.right) * rotation;
            }
        }
        else if (pagePrefab.vertical && depth > height) {
            int temp = height;
            height = depth;
            depth = temp;
            rotation = Quaternion.AngleAxis(-90f, Vector3.right);
            if (depth > width) {
                temp = width;
                width = depth;
                depth = temp;
                rotation = Quaternion.AngleAxis(90f, Vector3.up) * rotation;
            }
        }

        // The rotated, scaled corners can flip order per axis, so min and max are sorted again
        // componentwise.
        min = rotation * min * scale;
		max = rotation * max * scale;

		Vector3 newMin = Vector3.Min(min, max);
		Vector3 newMax = Vector3.Max(min, max);

		// Sides round up to whole cells, with at least one cell; e.g. width 7 with cellSize 5
		// gives 10, and width 0 gives 5.
		int maxWidth = Mathf.Max(1, Mathf.CeilToInt((float)width / pagePrefab.cellSize)) * pagePrefab.cellSize;
		int maxHeight = Mathf.Max(1, Mathf.CeilToInt((float)height / pagePrefab.cellSize)) * pagePrefab.cellSize;
		int maxDepth = Mathf.Max(1, Mathf.CeilToInt((float)depth / pagePrefab.cellSize)) * pagePrefab.cellSize;

		if (!groups.ContainsKey(groupName)) {
			groups.Add(groupName, new List<InventoryPage>());
		}

		List<InventoryPage> group = groups[groupName];
		// Reaching group.Count creates a new page, so a spawner that no page accepts keeps adding
		// pages until 50 have been tried, and then the method returns false.
		for (int i = 0; i < 50; i++) {
			InventoryPage page;
			if (i == group.Count) {
				page = Instantiate(pagePrefab);
				page.name = groupName;
				AddPage(page);
				group.Add(page);
				// Initialize builds the cell grid that page.AddSpawner reads, so it must run
				// before that call.
				page.Initialize();
			}
			else {
				page = group[i];
			}
			if (page.AddSpawner(spawner, width, height, depth, rotation, scale, maxWidth, maxHeight, maxDepth, newMin, newMax)) {
				return true;
			}
		}
		return false;
	}

	public void RemoveSpawner(string spawnName) {
		foreach (InventoryPage page in pages) {
			if (page.RemoveSpawner(spawnName)) {
				return;
			}
		}
	}

	public void AddPage(InventoryPage page) {
		pages.Add(page);
		page.transform.parent = transform;
        page.transform.localPosition = Vector3.zero;
        page.transform.localRotation = Quaternion.identity;
        page.transform.localScale = Vector3.one;
        // Only the first page starts visible, and the page input appears only once there are pages
        // to flip between.
        page.gameObject.SetActive(pages.Count == 1);
        if (pageInput) {
            pageInput.gameObject.SetActive(pages.Count > 1);
        }

		pageValue.UpdateStepCount(pages.Count);
	}

	public void RemovePage(InventoryPage page) {
		pages.Remove(page);
		foreach (List<InventoryPage> group in groups.Values) {
			group.Remove(page);
		}
		page.transform.parent = null;
		pageValue.UpdateStepCount(pages.Count);
	}

	public void RemoveEmptyPages() {
		// Walking backwards keeps the unvisited indices valid while removing; DestroyImmediate
		// takes the object away within this call.
		for (int i = pages.Count-1; i >= 0; i--) {
			InventoryPage page = pages[i];
			if (page.spawners.Count == 0) {
				pages.RemoveAt(i);
				foreach (List<InventoryPage> group in groups.Values) {
					group.Remove(page);
				}
				DestroyImmediate(page.gameObject);
			}
		}

		pageValue.UpdateStepCount(pages.Count);
		pageValue.FinalizeValue();
	}

	public void SetActivePage(float value) {
		if (pages.Count > 0) {
			// The value from 0 to 1 maps onto page indices; e.g. with 3 pages, value 0.75 gives
			// prog 1.5, so page 1 is slid halfway left and shrunk, page 2 is halfway in from the
			// right, and activePage is 2.
			float prog = value * (pages.Count-1);
			// starting as midpoint between two active pages
			int first = Mathf.Clamp(Mathf.FloorToInt(prog), 0, pages.Count-1);
			// With one page, second clamps to 0, the same as first, so the second-page block below
			// is skipped.
			int second = Mathf.Clamp(Mathf.FloorToInt(prog)+1, 1, pages.Count-1);
			float amount = prog%1f;
			for (int i = 0; i < pages.Count; i++) {
				if (i != first && i != second) {
					pages[i].gameObject.SetActive(false);
				}
			}
			float blink = 0.001f;
			pages[first].gameObject.SetActive(true);
			pages[first].transform.localPosition = Vector3.Lerp(Vector3.zero, leftPos, amount);
			pages[first].transform.localScale = Vector3.Lerp(Vector3.one, minScale, amount);
			if (second < pages.Count && second > first) {
				// The incoming page stays hidden until amount passes a tiny threshold, so it is
				// not drawn over the current page at rest.
				pages[second].gameObject.SetActive(amount > blink);
				pages[second].transform.localPosition = Vector3.Lerp(rightPos, Vector3.zero, amount);
				pages[second].transform.localScale = Vector3.Lerp(minScale, Vector3.one, amount);
			}
			activePage = Mathf.RoundToInt(prog);
			// Pages with an empty name leave the previous label in place.
			if (activePage != oldActivePage && pages[activePage].name.Length > 0) {
				label.SetText(pages[activePage].name);
			}
			oldActivePage = activePage;
		}
	}
}
