using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ScreenFade : MonoBehaviour
{
    public delegate void MidFadeDelegate();

    private static int fadeMaterialColorID = -1;
    private bool fading;
    private float alpha;
    private bool waitingForLoad = false;

    private static Material fadeMaterial;
    private static ScreenFade instance;

    /// <summary>
    /// Keeps one instance. Later copies are destroyed before they subscribe to sceneLoaded.
    /// </summary>
    private void Start()
    {
        if (!instance)
            instance = this;
        else
        {
            Object.DestroyImmediate(this);
            return;
        }

        SceneManager.sceneLoaded += OnSceneLoaded;

        if (fadeMaterial == null)
        {
            fadeMaterial = new Material(Shader.Find("Custom/SteamVR_Fade"));
            fadeMaterialColorID = Shader.PropertyToID("fadeColor");
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        waitingForLoad = false;
    }

    /// <summary>
    /// Shorthand to fade the screen.
    /// </summary>
    /// <param name="timeOut">How long for screen to go black</param>
    /// <param name="timeIn">How long for screen to clear</param>
    /// <param name="onFade">Called when screen is completely faded - this is a good place to load a new scene</param>
    public static void StartFade(float timeOut, float timeIn, MidFadeDelegate onFade)
    {
        instance.StartCoroutine(instance.Fade(timeOut, timeIn, onFade));
    }

    /// <summary>
    /// Ramps alpha to 1 over timeOut seconds, calls onFade, waits for a sceneLoaded event, then
    /// ramps back over timeIn. Each step adds deltaTime/timeOut, for example 0.5 per frame at 0.5 s
    /// frames and a 1 s timeOut.
    /// </summary>
    private IEnumerator Fade(float timeOut, float timeIn, MidFadeDelegate onFade)
    {
        fading = true;
        // Set before onFade runs, so a scene that loads synchronously inside onFade still clears
        // the flag.
        waitingForLoad = true;
        while (alpha < 1)
        {
            alpha = Mathf.Min(1, alpha + (Time.deltaTime / timeOut));
            yield return null;
        }

        onFade();

        while (waitingForLoad)
            yield return null;

        while (alpha > 0)
        {
            alpha = Mathf.Max(0, alpha - (Time.deltaTime / timeIn));
            yield return null;
        }
        fading = false;
    }

    /// <summary>
    /// Draws a black quad with its alpha over the camera image while fading.
    /// </summary>
    private void OnPostRender()
    {
        if (fading)
        {
            fadeMaterial.SetColor(fadeMaterialColorID, Color.black * alpha);
            fadeMaterial.SetPass(0);

            GL.Begin(GL.QUADS);
            GL.Vertex3(-1, -1, 0);
            GL.Vertex3(1, -1, 0);
            GL.Vertex3(1, 1, 0);
            GL.Vertex3(-1, 1, 0);
            GL.End();
        }
    }
}
