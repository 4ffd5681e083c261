using UnityEngine;

/// <summary>
/// The summonable toolbox; minimized it shows only its handle, as while riding or in the overview.
/// </summary>
public class Toolbox : Summonable
{
	public static Toolbox instance;

	public GameObject[] hideWhenMinimized;
	public bool minimized;

	void Awake()
	{
		instance = this;
	}

	public void SetMinimized(bool value)
	{
		minimized = value;
		foreach(GameObject go in hideWhenMinimized)
		{
			if(go) go.SetActive(!value);
		}
	}
}
