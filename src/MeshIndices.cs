/*
 * Holds a serializable record of start and count for triangles and vertices, plus a bone start
 * offset, all set by the constructor, where boneStart defaults to 0.
 */
using UnityEngine;

[System.Serializable]
public class MeshIndices
{
    public int triStart = 0;
    public int triCount = 0;
    public int vertStart = 0;
    public int vertCount = 0;
    public int boneStart = 0;

    public MeshIndices(int triStart, int triCount, int vertStart, int vertCount, int boneStart = 0)
    {
        this.triStart = triStart;
        this.triCount = triCount;
        this.vertStart = vertStart;
        this.vertCount = vertCount;
        this.boneStart = boneStart;
    }
}
