/*
 * Keeps a static, newest-first log shared by all instances; each Console with a Text component
 * shows the latest maxLines entries every frame.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class Console : MonoBehaviour {
	static List<string> logs = new List<string>();

	public int maxLines = 10;

	UnityEngine.UI.Text textView;

	public static void log(string text) {
		logs.Insert(0, text);
	}

	void Start() {
		textView = GetComponent<UnityEngine.UI.Text>();
	}

	void Update() {
		if(textView) {
			string contents = string.Empty;
			for(int i = 0; i < logs.Count && i < maxLines; i++) {
				contents += logs[i] + "\n";
			}
			textView.text = contents;
		}
	}
}
