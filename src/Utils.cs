/*
 * Static helpers with no shared state; each method works only on its arguments. They cover several
 * jobs: naming a transform by its parent chain, and writing or re-encoding image files through
 * System.Drawing. They also pack Unity vectors, quaternions and colors into flat float arrays and
 * back, join byte arrays, and copy streams. Others turn values into brace-delimited text, measure
 * mesh and collider hierarchies, queue highlights, evaluate Bézier curves and keep root objects
 * alive across scene loads. The flatten and split helpers are paired by layout, so data flattened
 * as x,y,z triples splits back with the same stride.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Valve.VR;

public static class Utils {
    /// <summary>
    /// Walks up the parents and prefixes each name with an underscore, stopping before the
    /// hierarchy root, so the root's name is left out. For root/Arm/Hand, passing Hand gives
    /// "Hand", then "Arm_Hand", then stops at root. Passing the root itself returns just its name.
    /// </summary>
    public static string GetTransformPath(Transform current) {
        string path = current.name;
        current = current.parent;
        while (current && current != current.root) {
            path = current.name + "_" + path;
            current = current.parent;
        }
        return path;
    }
    
    /// <summary>
    /// Creates the target folder, then writes a raw 24-bit buffer as PNG or JPEG, picked by whether
    /// the path contains ".png" anywhere. The buffer must hold width*height*3 bytes, and it is
    /// reversed in place, so the caller's array comes back changed.
    /// </summary>
    public static void SaveImageThreadSafe(string path, byte[] bytes, int width, int height) {
        FileInfo file = new FileInfo(path);
        file.Directory.Create();
        // Reversing the whole buffer reverses the row order, mirrors each row and turns each
        // pixel's R,G,B into B,G,R, the in-memory order of Format24bppRgb. The horizontal flip
        // before saving then undoes the mirroring. A buffer whose rows run bottom to top in R,G,B
        // order therefore comes out upright with correct colors.
        System.Array.Reverse(bytes);
        System.Drawing.Imaging.ImageFormat format = path.Contains(".png") ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg;
        System.Drawing.Bitmap image = new System.Drawing.Bitmap(width, height);
        System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, width, height);
        System.Drawing.Imaging.BitmapData imageData = image.LockBits(rect,
            System.Drawing.Imaging.ImageLockMode.ReadWrite,
            System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        System.IntPtr p = imageData.Scan0;
        // Copies row by row, as the locked rows are padded to the stride; the buffer must hold
        // width*height*3 bytes with no row padding, e.g. 4x2 gives 24 bytes.
        for (int y = 0; y < height; y++) {
            System.Runtime.InteropServices.Marshal.Copy(bytes, y * width * 3, System.IntPtr.Add(p, y * imageData.Stride), width * 3);
        }
        image.UnlockBits(imageData);
        image.RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipX);
        image.Save(path, format);
        image.Dispose();
    }
    
    /// <summary>
    /// Re-encodes the image instead of copying bytes. The target's format follows the ".png" test
    /// on the target name, so a PNG source saved under a ".jpg" name becomes a JPEG.
    /// </summary>
    public static void CopyImageThreadSafe(string src, string target) {
        FileInfo file = new FileInfo(target);
        file.Directory.Create();
        System.Drawing.Imaging.ImageFormat format = target.Contains(".png") ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg;
        // The source image stays open until Dispose, after the save.
        System.Drawing.Image image = System.Drawing.Image.FromFile(src);
        image.Save(target, format);
        image.Dispose();
    }

    /// <summary>
    /// Interleaves components as x,y per vector, so n vectors give 2n floats. An empty array gives
    /// an empty result.
    /// </summary>
    public static float[] FlattenVectorArray(Vector2[] vecs) {
        float[] result = new float[vecs.Length * 2];
        for (int i = 0, j = 0; i < vecs.Length; i++) {
            result[j++] = vecs[i].x;
            result[j++] = vecs[i].y;
        }
        return result;
    }

    public static float[] FlattenVectorArray(Vector3[] vecs) {
        float[] result = new float[vecs.Length * 3];
        for (int i = 0, j = 0; i < vecs.Length; i++) {
            result[j++] = vecs[i].x;
            result[j++] = vecs[i].y;
            result[j++] = vecs[i].z;
        }
        return result;
    }

    /// <summary>
    /// Components go in x,y,z,w order, four floats per quaternion.
    /// </summary>
    public static float[] FlattenVectorArray(Quaternion[] vecs) {
        float[] result = new float[vecs.Length * 4];
        for (int i = 0, j = 0; i < vecs.Length; i++) {
            result[j++] = vecs[i].x;
            result[j++] = vecs[i].y;
            result[j++] = vecs[i].z;
            result[j++] = vecs[i].w;
        }
        return result;
    }

    /// <summary>
    /// Only r, g and b are written, three floats per color, and alpha is dropped. SplitColorList
    /// with alpha off reads this layout back.
    /// </summary>
    public static float[] FlattenVectorArray(Color[] vecs) {
        float[] result = new float[vecs.Length * 3];
        for (int i = 0, j = 0; i < vecs.Length; i++) {
            result[j++] = vecs[i].r;
            result[j++] = vecs[i].g;
            result[j++] = vecs[i].b;
        }
        return result;
    }

    /// <summary>
    /// Reads consecutive pairs, so data.Length should be a multiple of two. [1,2,3,4] gives (1,2)
    /// and (3,4).
    /// </summary>
    public static Vector2[] SplitVector2List(float[] data) {
        Vector2[] result = new Vector2[data.Length / 2];
        for (int i = 0, j = 0; i < data.Length; i += 2) {
            result[j++] = new Vector2(data[i], data[i + 1]);
        }
        return result;
    }

    /// <summary>
    /// Same as the full overload with every scale at 1.
    /// </summary>
    public static Vector3[] SplitVector3List(float[] data, bool swapYZ) {
        return SplitVector3List(data, 1f, 1f, 1f, swapYZ);
    }

    /// <summary>
    /// Each triple is scaled per axis. With swapYZ, the second and third input values trade places
    /// before scaling, so scaleY applies to the third value. [1,2,3] with swapYZ and scaleY 2 gives
    /// (1,6,2).
    /// </summary>
    public static Vector3[] SplitVector3List(float[] data, float scaleX = 1f, float scaleY = 1f, float scaleZ = 1f, bool swapYZ = false) {
        Vector3[] result = new Vector3[data.Length / 3];
        for (int i = 0, j = 0; i < data.Length; i += 3) {
            if (!swapYZ) {
                result[j++] = new Vector3(scaleX * data[i], scaleY * data[i + 1], scaleZ * data[i + 2]);
            } else {
                result[j++] = new Vector3(scaleX * data[i], scaleY * data[i + 2], scaleZ * data[i + 1]);
            }
        }
        return result;
    }

    /// <summary>
    /// With alpha on, the stride is four and every fourth value is stepped over. Each Color is
    /// built from r,g,b only, so its alpha is the constructor's default of 1.
    /// </summary>
    public static Color[] SplitColorList(float[] data, bool alpha = false) {
        int stride = alpha ? 4 : 3;
        Color[] result = new Color[data.Length / stride];
        for (int i = 0, j = 0; i < data.Length; i += stride) {
            result[j++] = new Color(data[i], data[i + 1], data[i + 2]);
        }
        return result;
    }

    /// <summary>
    /// Sums all lengths first, then copies each array at a running offset. [1,2] and [3] give
    /// [1,2,3], and no arguments give an empty array.
    /// </summary>
    public static byte[] MergeByteArrays(params byte[][] arrays) {
        int offset = 0;
        int size = 0;
        for (int i = 0; i < arrays.Length; i++) {
            size += arrays[i].Length;
        }
        byte[] output = new byte[size];
        for (int i = 0; i < arrays.Length; i++) {
            byte[] array = arrays[i];
            array.CopyTo(output, offset);
            offset += array.Length;
        }
        return output;
    }

    /// <summary>
    /// Copies in 4096-byte chunks until Read returns 0, writing only the count actually read, since
    /// a read may return fewer bytes. Neither stream is flushed, rewound or closed.
    /// </summary>
    public static void CopyStreamTo(Stream src, Stream dst) {
        byte[] buffer = new byte[4096];
        int count;
        while ((count = src.Read(buffer, 0, buffer.Length)) != 0) {
            dst.Write(buffer, 0, count);
        }
    }

    /// <summary>
    /// Vectors, colors and quaternions print their components comma-separated, with braces unless
    /// flatten is set. Arrays are always braced, and their elements recurse with the same flag. A
    /// Vector2[] of (1,2),(3,4) gives "{1,2,3,4}" flattened and "{{1,2},{3,4}}" otherwise.
    /// </summary>
    public static string StringifyObject(object obj, bool flatten = false) {
        if (obj is Vector2) {
            Vector2 vec = (Vector2)obj;
            if (flatten) {
                return vec.x + "," + vec.y;
            } else {
                return "{" + vec.x + "," + vec.y + "}";
            }
        }
        if (obj is Vector3) {
            Vector3 vec = (Vector3)obj;
            if (flatten) {
                return vec.x + "," + vec.y + "," + vec.z;
            } else {
                return "{" + vec.x + "," + vec.y + "," + vec.z + "}";
            }
        }
        // As when flattening colors, alpha is left out.
        if (obj is Color) {
            Color col = (Color)obj;
            if (flatten) {
                return col.r + "," + col.g + "," + col.b;
            } else {
                return "{" + col.r + "," + col.g + "," + col.b + "}";
            }
        }
        if (obj is Quaternion) {
            Quaternion quat = (Quaternion)obj;
            if (flatten) {
                return quat.x + "," + quat.y + "," + quat.z + "," + quat.w;
            } else {
                return "{" + quat.x + "," + quat.y + "," + quat.z + "," + quat.w + "}";
            }
        }
        if (obj is System.Array) {
            System.Array arr = (System.Array)obj;
            string[] items = new string[arr.Length];
            for (int i = 0; i < arr.Length; i++) {
                items[i] = Utils.StringifyObject(arr.GetValue(i), flatten);
            }
            return "{" + string.Join(",", items) + "}";
        }
        // A SaveDictionary uses its own Flatten, and the flatten flag is not passed on.
        if (obj is SaveDictionary) {
            return ((SaveDictionary)obj).Flatten();
        }
        // Anything else falls back to ToString. A null argument matches none of the checks and
        // reaches this call, which throws.
        return obj.ToString();
    }

    public static Bounds GetTransformWorldBounds(Transform root) {
        return GetTransformWorldBounds(root, null);
    }

    /// <summary>
    /// The box starts with zero size at the root's position, moved into space, so that point is
    /// always included. Only objects with both a shared mesh and a MeshRenderer count. Their
    /// renderer bounds are world-aligned boxes, and a null space leaves them in world coordinates.
    /// </summary>
    public static Bounds GetTransformWorldBounds(Transform root, Transform space) {
        Matrix4x4 matrix = space ? space.worldToLocalMatrix : Matrix4x4.identity;
        Bounds result = new Bounds();
        result.center = matrix.MultiplyPoint(root.position);
        result.size = Vector3.zero;
        MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>();
        for (int i = 0; i < filters.Length; i++) {
            MeshFilter filter = filters[i];
            if (filter.sharedMesh) {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (renderer) {
                    Bounds bounds = renderer.bounds;
                    // All eight world corners are moved into the space, so a rotated space still
                    // gets a box around the whole mesh.
                    Vector3 min = bounds.min, max = bounds.max;
                    for (int j = 0; j < 8; j++) {
                        // The three low bits of j pick min or max on each axis. j = 5 (binary 101)
                        // gives (max.x, min.y, max.z).
                        result.Encapsulate(matrix.MultiplyPoint(new Vector3((j & 1) == 0 ? min.x : max.x, (j & 2) == 0 ? min.y : max.y, (j & 4) == 0 ? min.z : max.z)));
                    }
                }
            }
        }
        return result;
    }

    public static Bounds GetTransformBounds(Transform root, bool overestimate = false) {
        return GetTransformBounds(root, null, overestimate);
    }

    /// <summary>
    /// Returns bounds in the root's local frame, scaled at the end by the root's localScale. It
    /// starts from a zero-size box at the local origin, so the origin is always inside. Every
    /// MeshFilter and SkinnedMeshRenderer under root with a shared mesh is measured, unless it also
    /// lies under exclude. Each mesh's own bounds are carried through its transform into root
    /// space.
    /// </summary>
    public static Bounds GetTransformBounds(Transform root, Transform exclude, bool overestimate = false) {
        Bounds finalBounds = new Bounds();
        finalBounds.center = Vector3.zero;
        finalBounds.size = Vector3.zero;

        MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>();
        var excludeFilters = exclude ? new List<MeshFilter>(exclude.GetComponentsInChildren<MeshFilter>()) : null;
        Vector3 center;
        Vector3 min;
        Vector3 max;
        // Reused for every mesh. Set changes the elements in place because array elements are
        // variables; calling Set on a copied Vector3 would change only the copy.
        Vector3[] corners = {
            Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero,
            Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero
        };
        for (int i = 0; i < filters.Length; i++) {
            MeshFilter filter = filters[i];
            if (filter.sharedMesh) {
                if (excludeFilters == null || !excludeFilters.Contains(filter)) {
                    Transform worldCur = filter.transform;
                    Bounds bounds = filter.sharedMesh.bounds;
                    center = bounds.center;
                    min = bounds.min;
                    max = bounds.max;
                    // Have to consider the possibility of any corner being "min".
                    if (overestimate) {
                        // The eight box corners enclose the whole mesh box after any rotation.
                        corners[0].Set(min.x, min.y, min.z);
                        corners[1].Set(max.x, min.y, min.z);
                        corners[2].Set(max.x, min.y, max.z);
                        corners[3].Set(min.x, min.y, max.z);
                        corners[4].Set(max.x, max.y, max.z);
                        corners[5].Set(min.x, max.y, max.z);
                        corners[6].Set(min.x, max.y, min.z);
                        corners[7].Set(max.x, max.y, min.z);
                    } else {
                        // The six face centers all lie on the box, so under rotation their hull
                        // can be smaller than the rotated box. For a unit box at the origin they
                        // are the points ±0.5 on each axis.
                        corners[0].Set(min.x, center.y, center.z);
                        corners[1].Set(center.x, min.y, center.z);
                        corners[2].Set(center.x, center.y, min.z);
                        corners[3].Set(max.x, center.y, center.z);
                        corners[4].Set(center.x, max.y, center.z);
                        corners[5].Set(center.x, center.y, max.z);
                    }
                    // The 6-point case sets only the first six corners.
                    for (int j = 0; j < (overestimate ? 8 : 6); j++) {
                        // Mesh-local point to world through the mesh's transform, then world to
                        // root-local through the root's inverse.
                        finalBounds.Encapsulate(root.InverseTransformPoint(worldCur.TransformPoint(corners[j])));
                    }
                }
            }
        }
        // Skinned renderers are measured the same way, from the shared mesh's stored bounds.
        SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>();
        var excludeRenders = exclude ? new List<SkinnedMeshRenderer>(exclude.GetComponentsInChildren<SkinnedMeshRenderer>()) : null;
        for (int i = 0; i < renderers.Length; i++) {
            SkinnedMeshRenderer renderer = renderers[i];
            if (renderer.sharedMesh) {
                if (excludeFilters == null || !excludeRenders.Contains(renderer)) {
                    Transform meshTransform = renderer.transform;
                    Bounds bounds = renderer.sharedMesh.bounds;
                    center = bounds.center;
                    min = bounds.min;
                    max = bounds.max;
                    // Have to consider the possibility of any corner being "min".
                    if (overestimate) {
                        corners[0].Set(min.x, min.y, min.z);
                        corners[1].Set(max.x, min.y, min.z);
                        corners[2].Set(max.x, min.y, max.z);
                        corners[3].Set(min.x, min.y, max.z);
                        corners[4].Set(max.x, max.y, max.z);
                        corners[5].Set(min.x, max.y, max.z);
                        corners[6].Set(min.x, max.y, min.z);
                        corners[7].Set(max.x, max.y, min.z);
                    } else {
                        corners[0].Set(min.x, center.y, center.z);
                        corners[1].Set(center.x, min.y, center.z);
                        corners[2].Set(center.x, center.y, min.z);
                        corners[3].Set(max.x, center.y, center.z);
                        corners[4].Set(center.x, max.y, center.z);
                        corners[5].Set(center.x, center.y, max.z);
                    }
                    for (int j = 0; j < (overestimate ? 8 : 6); j++) {
                        finalBounds.Encapsulate(root.InverseTransformPoint(meshTransform.TransformPoint(corners[j])));
                    }
                }
            }
        }

        // Scaling min and max per axis turns the root-local extents into the root's scaled size. A
        // local box from (-1,0,-1) to (1,2,1) with localScale 2 becomes (-2,0,-2) to (2,4,2).
        finalBounds.min = Vector3.Scale(finalBounds.min, root.localScale);
        finalBounds.max = Vector3.Scale(finalBounds.max, root.localScale);

        return finalBounds;
    }

    /// <summary>
    /// A world-aligned box grown from a zero-size box at the root's position to enclose every
    /// collider below the root. Triggers are left out unless includeTriggers is set.
    /// </summary>
    public static Bounds GetColliderBounds(Transform root, bool includeTriggers = false) {
        Bounds result = new Bounds();
        result.center = root.position;

        Collider[] colliders = root.GetComponentsInChildren<Collider>();
        foreach (Collider collider in colliders) {
            if (includeTriggers || !collider.isTrigger) {
                result.Encapsulate(collider.bounds);
            }
        }
        return result;
    }

    public static void RenderHighlight(GameObject go, Material material) {
        RenderHighlight(go, material, null);
    }

    /// <summary>
    /// Extension form that passes the request to HighlightRenderer.QueueHighlight.
    /// </summary>
    public static void RenderHighlight(this GameObject go, Material material, MaterialPropertyBlock props) {
        HighlightRenderer.QueueHighlight(go, material, props);
    }

    /// <summary>
    /// Quadratic Bézier, (1-t)²·start + 2t(1-t)·control + t²·end. At t = 0.5 the weights are 0.25,
    /// 0.5 and 0.25.
    /// </summary>
    public static Vector3 EvaluateBezierCurve(Vector3 start, Vector3 control, Vector3 end, float time) {
        float a = 1f - time;
        float invSqrA = a * a;
        float sqrT = time * time;
        return start * invSqrA + control * 2f * time * a + end * sqrT;
    }

    public static Vector3 EvaluateBezierCurve(Vector3 start, Vector3 control0, Vector3 control1, Vector3 end, float time) {
        //z(t) = (1-t)^3*P0 + 3(1-t)^2*t*P1 + 3(1-t)t^2*P2 + t^3*P3
        float a = 1f - time;
        // At t = 0.5 the four weights are 0.125, 0.375, 0.375 and 0.125, summing to 1.
        float aCubed = Mathf.Pow(a, 3);
        float b = 3f * a * a * time;
        float c = 3f * a * time * time;
        float d = Mathf.Pow(time, 3);
        return aCubed * start + b * control0 + c * control1 + d * end;
    }

    // http://answers.unity.com/answers/1245098/view.html
    public static Vector3 ComputeBezierTangent(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t) {
        // The cubic's derivative divided by three, then normalized, so the scale doesn't matter.
        // The middle factors equal (1-t)(1-3t) and 2t-3t². At t = 0 the direction is b - a; if a
        // equals b that is a zero vector.
        float inv = 1f - t;
        float i2 = inv * inv;
        float t2 = t * t;
        return (a * -i2 +
            b * (3f * i2 - 2f * inv) +
            c * (-3f * t2 + 2f * t) +
            d * t2).normalized;
    }

    /// <summary>
    /// up × tangent gives a unit side vector, and tangent × side gives a unit vector perpendicular
    /// to the tangent, leaning toward up. A tangent parallel to up makes the cross product zero and
    /// the normal zero.
    /// </summary>
    public static Vector3 ComputerBezierNormal(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t, Vector3 up) {
        Vector3 tan = ComputeBezierTangent(a, b, c, d, t);
        Vector3 binormal = Vector3.Cross(up, tan).normalized;
        return Vector3.Cross(tan, binormal);
    }

    public static Quaternion ComputerBezierOrientation(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t, Vector3 up) {
        Vector3 tan = ComputeBezierTangent(a, b, c, d, t);
        Vector3 binormal = Vector3.Cross(up, tan).normalized;
        // Forward follows the curve, and up is the same normal as ComputerBezierNormal.
        return Quaternion.LookRotation(tan, Vector3.Cross(tan, binormal));
    }

    /// <summary>
    /// Only a transform with no parent is marked to survive scene loads; calls on child transforms
    /// do nothing.
    /// </summary>
    public static void DontDestroyOnLoad(Transform target) {
        if (!target.parent) {
            Object.DontDestroyOnLoad(target);
        }
    }

    /// <summary>
    /// Extension form that forwards through the transform overload.
    /// </summary>
    public static void DontDestroyOnLoad (this GameObject target) {
        DontDestroyOnLoad(target.transform);
    }

    public static void DontDestroyOnLoad(MonoBehaviour target) {
        DontDestroyOnLoad(target.gameObject);
    }
}
