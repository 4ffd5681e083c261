// Stand-in for UnityEngine.MeshRenderer (see README).
namespace UnityEngine
{
    // Draws the MeshFilter's mesh in Unity; here all state lives in Renderer.
    public class MeshRenderer : Renderer
    {
    }
}
