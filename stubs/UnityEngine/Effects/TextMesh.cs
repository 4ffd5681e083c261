// Stand-in for UnityEngine.TextMesh (see README).
namespace UnityEngine
{
    /// <summary>
    /// Keeps text settings only; unlike Unity's TextMesh, no text is ever drawn.
    /// </summary>
    public sealed class TextMesh : Component
    {
        public string text = "";
        public Color color = Color.white;
        public int fontSize;
        public float characterSize = 1f;
    }
}
