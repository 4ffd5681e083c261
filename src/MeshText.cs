/*
 * Renders a text string as geometry using a font built from fontMesh. UpdateMesh splits the text
 * into lines, looks up each character's glyph, and copies the glyph triangles into one mesh. Each
 * line is placed lineHeight below the last, either flat or bent around a circle of the given
 * radius. The finished mesh goes to the MeshFilter and, if one exists, to the MeshCollider.
 * SetText, OnValidate and Start rebuild the mesh, and the vertical extent of the laid-out block is
 * exposed through top and bottom.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class MeshText : MonoBehaviour
{
    [TextArea]
	public string text = string.Empty;
	public float characterSpacing = 1.0f;
	public float lineHeight = 1.0f;
    public float lineOffset = 0;
    [Range(0, 1)]
	public float horizontalAlign = 0;
    [Range(0, 1)]
	public float verticalAlign = 0;
	public Vector3 characterRotation;
	public float radius = 1.0f;
	public bool radial = false;
    public Color color = Color.white;

    public Mesh fontMesh;
    public float fontLineHeight = 2.0f;
    public float spaceWidth = 1.0f;
    public bool useMaterial = false;
    [Range(0, 1)] public float metalness = 0;
    [Range(0, 1)] public float glossiness = 0;
    [Range(0, 1)] public float translucency = 0;
    [Range(0, 1)] public float emission = 0;

	public bool updateFont;

    Mesh mesh;

    float _top = 0;
    float _bottom = 0;

    /// <summary>
    /// These hold the Y of the first line and of the position below the last line. With three
    /// lines, lineHeight 1, verticalAlign 0.5 and lineOffset 0, top is 1.5 and bottom is -1.5.
    /// </summary>
    public float top { get { return _top; } }
    public float bottom { get { return _bottom; } }
    
	// Use this for initialization
	void Start ()
    {
	    // Rebuilds only when no mesh exists, or when text is set but the mesh has no vertices.
	    if (!mesh || (text.Length > 0 && mesh.vertices.Length == 0))
        {
            UpdateMesh();
        }
    }

    public void SetText(string newText)
    {
        text = newText;
        UpdateMesh();
    }
    
	public void UpdateMesh()
    {
        // With no fontMesh, font stays null and the method leaves any existing mesh unchanged.
        var font = fontMesh ? MeshFonts.GetFont(fontMesh, fontLineHeight, updateFont) : null;
		if (updateFont) {
			// Clearing the flag before rebuilding every MeshText keeps this object, which is among
			// them, from reloading the font and recursing again.
			updateFont = false;
			var texts = FindObjectsOfType<MeshText>();
			foreach (var t in texts) {
				t.UpdateMesh();
			}
		}
        if (font != null) {
            int baseVertex = 0;
            var tris = new List<int>();
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var colors = new List<Color>();
            var uv = new List<Vector2>();
            var uv2 = new List<Vector2>();
            var uv3 = new List<Vector2>();
            var uv4 = new List<Vector2>();

            // uv2 through uv4 carry the same constants on every vertex: the useMaterial flag,
            // metalness with glossiness, and translucency with emission.
            var blankUV = new Vector2(0, useMaterial ? 1 : 0);
            var matUV = new Vector2(metalness, glossiness);
            var lightUV = new Vector2(translucency, emission);

            var lines = text.Split('\n');
            var strings = new List<MeshFontString>();
            // Each line's width is summed first, so horizontal alignment can be applied before any
            // glyph is placed.
            for (int i = 0; i < lines.Length; ++i)
            {
                var line = lines[i];
                var str = new MeshFontString();
                strings.Add(str);
                for (int j = 0; j < line.Length; ++j)
                {
                    str.Add(font.Get(line[j]), characterSpacing, spaceWidth);
                }
            }
            var rot = Quaternion.Euler(characterRotation);
            var offset = new Vector3(0, lineOffset, 0);
            // verticalAlign lifts the block by a fraction of its total height: 0 hangs the lines
            // down from lineOffset, and 1 puts the block's bottom at lineOffset.
            offset.y += strings.Count * lineHeight * verticalAlign;
            _top = offset.y;
            for (int i = 0; i < strings.Count; ++i)
            {
                var str = strings[i];
                // horizontalAlign shifts the start left by a fraction of the line width, so a
                // width of 4 with 0.5 starts at -2 and centres the line.
                offset.x = -str.width * horizontalAlign;
                for (int j = 0; j < str.Length; ++j)
                {
                    var ch = str.charList[j];
                    if (ch != null)
                    {
                        // Glyphs are centred on their slot: half the scaled width is advanced
                        // before placing and half after, matching the width MeshFontString summed.
                        var halfWidth = ch.width * 0.5f * characterSpacing;
                        offset.x += halfWidth;
                        for (int k = 0; k < ch.tris.Count; ++k) {
                            // Glyph indices are local to each glyph, so baseVertex offsets them to
                            // where that glyph's vertices start in the combined list.
                            tris.Add(baseVertex + ch.tris[k]);
                        }
                        for (int k = 0; k < ch.verts.Count; ++k) {
                            if (radial) {
                                // Radial mode bends the line around the Z axis. The X distance
                                // becomes an angle of -x / radius radians, and each vertex is
                                // raised by offset.y + radius before turning, so the line sits on
                                // a circle of that radius. characterRotation applies only in this
                                // mode.
                                var xRot = Quaternion.AngleAxis(Mathf.Rad2Deg * (-offset.x / radius), Vector3.forward);
                                var rVert = xRot * ((rot * ch.verts[k]) + new Vector3(0, offset.y + radius, 0));
                                verts.Add(rVert);
                                norms.Add(xRot * rot * ch.norms[k]);
                                // uv stores the X and Y of the vertex position.
                                uv.Add(rVert);
                            }
                            else {
                                verts.Add(ch.verts[k] + offset);
                                norms.Add(ch.norms[k]);
                                uv.Add(ch.verts[k] + offset);
                            }
                            // Vertex colours from the font are tinted by color.
                            colors.Add(ch.colors[k] * color);
                            uv2.Add(blankUV);
                            uv3.Add(matUV);
                            uv4.Add(lightUV);
                        }
                        baseVertex = verts.Count;
                        offset.x += halfWidth;
                    }
                    else
                    {
                        // Missing glyphs advance by spaceWidth.
                        offset.x += spaceWidth;
                    }
                }
                offset.y -= lineHeight;
            }
            _bottom = offset.y;
            if (!mesh)
            {
                mesh = new Mesh();
            }
            // Clear runs before assignment so the new vertex count can't conflict with the old
            // triangles, and vertices are set before the triangles that index them.
            mesh.Clear();
            mesh.vertices = verts.ToArray();
            mesh.normals = norms.ToArray();
            mesh.colors = colors.ToArray();
            mesh.uv = uv.ToArray();
            mesh.uv2 = uv2.ToArray();
            mesh.uv3 = uv3.ToArray();
            mesh.uv4 = uv4.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            GetComponent<MeshFilter>().sharedMesh = mesh;
            // A MeshCollider, if present, shares the same mesh.
            var collider = GetComponent<MeshCollider>();
            if (collider) {
            	collider.sharedMesh = mesh;
            }
        }
    }

    /// <summary>
    /// Rebuilds the mesh whenever a value changes in the inspector.
    /// </summary>
    void OnValidate()
    {
        UpdateMesh();
    }
}
