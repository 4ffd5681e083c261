using UnityEngine;

/// <summary>
/// Plays a clip once on a temporary AudioSource that is destroyed when the clip ends. distanceScale
/// scales the source's audible distance (callers pass CameraRig.rigScale).
/// </summary>
public static class OneShotAudio {
	public static AudioSource PlayOnTarget(AudioClip clip, Transform target, float distanceScale = 1f, float volume = 1f) {
		AudioSource source = PlayAtPosition(clip, target.position, distanceScale, volume);
		if (source) source.transform.SetParent(target, true);
		return source;
	}

	public static AudioSource PlayOnTarget(AudioClip[] clips, Transform target, float distanceScale, float volume) {
		if (clips == null || clips.Length == 0) return null;
		return PlayOnTarget(clips[Random.Range(0, clips.Length)], target, distanceScale, volume);
	}

	public static AudioSource PlayAtPosition(AudioClip clip, Vector3 position, float distanceScale, float volume) {
		if (!clip) return null;
		GameObject go = new GameObject("OneShotAudio " + clip.name);
		go.transform.position = position;
		AudioSource source = go.AddComponent<AudioSource>();
		source.clip = clip;
		source.volume = volume;
		source.spatialBlend = 1f;
		source.minDistance *= distanceScale;
		source.maxDistance *= distanceScale;
		source.Play();
		Object.Destroy(go, clip.length);
		return source;
	}
}
