// Stand-in for UnityEngine.UI.Text, from Unity's UI assembly, kept in this one (see README).
namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        public int fontSize = 14;
    }
}
