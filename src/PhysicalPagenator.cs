/*
 * Shows one page out of a list of child pages, or two while between pages, driven by a value from
 * 0 to 1. AddPage and RemovePage keep the watched value's step count equal to the page count.
 * SetActivePage slides the outgoing page toward leftEdge while the incoming one grows in from
 * rightEdge.
 */
using UnityEngine;
using System.Collections.Generic;

public class PhysicalPagenator : PhysicalInput {
	public Vector3 leftEdge = new Vector3(-25, 0, 0);
	Vector3 rightEdge = new Vector3(25, 0, 0);
	Vector3 minScale = new Vector3(0.05f, 1, 0.05f);

	List<Transform> pages = new List<Transform>();

    public override void Init(Hand hand)
    { }

    public override void Simulate(Hand hand = null)
    { }

    public override void End(Hand hand)
    { }

    public void AddPage(Transform page)
	{
		pages.Add(page);

		page.transform.parent = transform;
		page.transform.localPosition = Vector3.zero;
		page.transform.localRotation = Quaternion.identity;
		page.transform.localScale = Vector3.one;
		page.gameObject.SetActive(false);
		// Each page adds one step; removing the last page calls UpdateStepCount(0), which leaves
		// the old count in place.
		watchedValue.UpdateStepCount(pages.Count);
	}

	public void RemovePage(Transform page)
	{
		pages.Remove(page);
		page.transform.parent = null;
		Destroy(page.gameObject);

		watchedValue.UpdateStepCount(pages.Count);
	}

	public void SetActivePage(float value)
	{
		if (pages.Count > 0)
		{
			// With 5 pages and value 0.6, indexVal is 2.4, so page 2 is 40% of the way to leftEdge
			// and shrinking while page 3 is 40% of the way in from rightEdge.
			float indexVal = value * (pages.Count - 1);
			int pageLeft = Mathf.Clamp(Mathf.FloorToInt(indexVal), 0, pages.Count - 1);
			int pageRight = Mathf.Clamp(Mathf.FloorToInt(indexVal) + 1, 1, pages.Count - 1);
			float lerpVal = indexVal % 1;

			// Every page outside the visible pair is hidden, so a jump of several pages leaves
			// none of the old ones active.
			for (int i = 0; i < pageLeft; i++)
			{
				pages[i].gameObject.SetActive(false);
			}

			for (int i = pageRight + 1; i < pages.Count; i++)
			{
				pages[i].gameObject.SetActive(false);
			}

			float offThresh = 0.001f;

			pages[pageLeft].gameObject.SetActive(true);
			pages[pageLeft].transform.localPosition = Vector3.Lerp(Vector3.zero, leftEdge, lerpVal);
			pages[pageLeft].transform.localScale = Vector3.Lerp(Vector3.one, minScale, lerpVal);

			// At value 1, or with a single page, pageRight clamps down to pageLeft and this block
			// is skipped.
			if (pageRight < pages.Count && pageRight > pageLeft)
			{
				pages[pageRight].gameObject.SetActive(lerpVal > offThresh);
				pages[pageRight].transform.localPosition = Vector3.Lerp(rightEdge, Vector3.zero, lerpVal);
				pages[pageRight].transform.localScale = Vector3.Lerp(minScale, Vector3.one, lerpVal);
			}
		}
	}
}
