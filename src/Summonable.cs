/*
 * Adds summon, slide and scale-pop animations to a StaticGrabbable. Hide and Show cancel running
 * coroutines and start Pop, which scales through popCurve and finally sets the object active or
 * inactive. poppingOut blocks a second pop-out, and the manual flag from ManualHide blocks Show
 * until ManualShow.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections;

public class Summonable : StaticGrabbable 
{
	public AnimationCurve popCurve;
	public float handOfffset = 5;
	public float popTime = 1;
	public float slideTime = 0.25f;
	public AudioClip popNoise;

	private float popProgress = 1;
	private bool manual = false;

	private bool poppingOut = false;

	public virtual void Summon(Vector3 targetPos, Quaternion targetRot)
	{
		transform.position = targetPos;
		// The object faces the target's forward but keeps its parent's up, or world up when it has
		// no parent.
		transform.rotation = Quaternion.LookRotation(targetRot * Vector3.forward, transform.parent ? transform.parent.up : Vector3.up);
    }

	public IEnumerator Slide(Vector3 targetPos, Quaternion targetRot)
	{
		float slideProgress = 0;
		Vector3 startPos = transform.position;
		Quaternion startRot = transform.rotation;

		while(slideProgress < 1)
		{
			slideProgress = Mathf.Clamp01(slideProgress + (Time.deltaTime / slideTime));

			// Position eases through popCurve while rotation interpolates linearly over slideTime
			// seconds.
			transform.position = Vector3.Lerp(startPos, targetPos, popCurve.Evaluate(slideProgress));
			transform.rotation = Quaternion.Lerp(startRot, targetRot, slideProgress);

			yield return null;
		}
	}

	public IEnumerator Pop(float dir)
	{
		// The noise plays when a pop starts or ends fully hidden, so once per complete pop-in or
		// pop-out.
		if(popNoise && popProgress == 0)
			OneShotAudio.PlayAtPosition(popNoise, transform.position, CameraRig.rigScale, 1);

		while(dir > 0 ? popProgress < 1 : popProgress > 0)
		{
			// With popTime 1 at 60 frames a second, progress moves about 0.017 a frame, so a full
			// pop takes about 60 frames.
			popProgress = Mathf.Clamp01(popProgress + (dir * Time.deltaTime / popTime));

			transform.localScale = Vector3.one * popCurve.Evaluate(popProgress);

			yield return null;
		}

		transform.localScale = Vector3.one * popCurve.Evaluate(popProgress);

		if(popNoise && popProgress == 0)
			OneShotAudio.PlayAtPosition(popNoise, transform.position, CameraRig.rigScale, 1);

		gameObject.SetActive(dir > 0);

		poppingOut = false;
	}

	public void Hide()
	{
		if(gameObject.activeInHierarchy && !poppingOut)
		{
			poppingOut = true;
			StopAllCoroutines();
			StartCoroutine(Pop(-1));
		}
	}

	public void Show()
	{
		// A pop-out still running is turned back into a pop-in.
		if((!gameObject.activeInHierarchy || poppingOut) && !manual)
		{
			// The object is activated first because Unity cannot start a coroutine on an inactive
			// GameObject.
			gameObject.SetActive(true);
			poppingOut = false;
			StopAllCoroutines();
			StartCoroutine(Pop(1));
		}
	}

	public void ManualHide()
	{
		manual = true;
		Hide();
	}

	public void ManualShow()
	{
		manual = false;
		Show();
	}
}
