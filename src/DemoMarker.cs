using UnityEngine;

public class DemoMarker : MonoBehaviour {
	public static bool isDemo = false;

	public bool setIsDemo = false;

	/// <summary>
	/// Runs in Awake so the flag is set before DemoDisabler objects check it in Start.
	/// </summary>
	private void Awake() {
		Utils.DontDestroyOnLoad(gameObject);
		isDemo = setIsDemo;
	}
}
