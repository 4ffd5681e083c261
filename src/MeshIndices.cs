using UnityEngine;

/// <summary>
/// Start and count ranges for one sub-mesh's triangles, vertices and bones.
/// </summary>
[System.Serializable]
public class MeshIndices
{
    public int triStart = 0;
    public int triCount = 0;
    public int vertStart = 0;
    public int vertCount = 0;
    public int boneStart = 0;

    public MeshIndices(int ts, int tc, int vs, int vc, int bs = 0)
    {
        this.triStart = ts;
        this.triCount = tc;
        this.vertStart = vs;
        this.vertCount = vc;
        this.boneStart = bs;
    }
}
