// Stand-in for UnityEngine.Light (see README).
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public float intensity = 1f;
        public float range = 10f;
        public Color color = Color.white;
    }
}
