/*
 * Builds fonts from a single mesh whose glyphs are stacked downward, one per lineHeight.
 * MeshFonts.GetFont splits the mesh's triangles into MeshFontCharacter objects by height, each
 * holding its own vertices, normals, colours and bounds. MeshFont maps characters to those
 * objects, and MeshFontString lays out a row of characters and sums its width. Built fonts are
 * cached statically by the first part of the mesh name.
 */
using System.Collections.Generic;
using UnityEngine;

public class MeshFontCharacter
{
	public List<int> tris = new List<int>();
	public List<Vector3> verts = new List<Vector3>();
	public List<Vector3> norms = new List<Vector3>();
	public List<Color> colors = new List<Color>();
	/// <summary>
	/// Sentinel bounds that the first AddTri replaces; a character with no triangles keeps them,
	/// and its width then reads 2000.
	/// </summary>
	Vector3 min = Vector3.one * 1000.0f;
    Vector3 max = -Vector3.one * 1000.0f;

    public float width {
    	// Width is measured from x = 0 outward on both sides, so a glyph spanning -0.3 to 0.4
    	// gives 0.7.
    	get { return Mathf.Abs(min.x) + Mathf.Abs(max.x); }
    }
    public float height {
    	get { return max.y - min.y; }
    }

    public void AddTri(Vector3 va, Vector3 vb, Vector3 vc, Vector3 na, Vector3 nb, Vector3 nc, Color ca, Color cb, Color cc) {
    	// Every triangle gets three new vertices, so its indices are simply the next three vertex
    	// positions and no vertices are shared.
    	tris.Add(verts.Count);
		tris.Add(verts.Count + 1);
		tris.Add(verts.Count + 2);

		verts.Add(va);
		verts.Add(vb);
		verts.Add(vc);

		norms.Add(na);
		norms.Add(nb);
		norms.Add(nc);

		colors.Add(ca);
		colors.Add(cb);
		colors.Add(cc);

        min = Vector3.Min(min, va);
        min = Vector3.Min(min, vb);
        min = Vector3.Min(min, vc);

        max = Vector3.Max(max, va);
        max = Vector3.Max(max, vb);
        max = Vector3.Max(max, vc);
    }
}

public class MeshFontString
{
    public float width;
    public List<MeshFontCharacter> charList = new List<MeshFontCharacter>();

    /// <summary>
    /// Counts every entry, including the null ones for characters missing from the font.
    /// </summary>
    public float Length {
        get { return charList.Count; }
    }

    public void Add(MeshFontCharacter c, float characterSpacing, float spaceWidth = 1.0f) {
    	charList.Add(c);
    	// A null character stands for a space or missing glyph and adds spaceWidth, which
    	// characterSpacing does not scale.
    	if (c != null) {
    		width += c.width * characterSpacing;
    	}
    	else {
    		width += spaceWidth;
    	}
    }
}

public class MeshFont
{
	public bool allCaps;

	Dictionary<string, MeshFontCharacter> characters = new Dictionary<string, MeshFontCharacter>();

	public void Add(string name, MeshFontCharacter character) {
		// Dictionary.Add throws on a repeated name, so a character string containing a duplicate
		// character fails to load.
		characters.Add(name, character);
	}

	public MeshFontCharacter Get(char c) {
		string s = string.Empty + c;
		// With allCaps, lookups are upper-cased, so lower-case text uses the upper-case glyphs.
		if (allCaps) s = s.ToUpper();
		if (characters.ContainsKey(s)) {
			return characters[s];
		}
		else {
			return null;
		}
	}
}

public class MeshFonts
{
	static Dictionary<string, MeshFont> fonts = new Dictionary<string, MeshFont>();
	static MeshFonts instance;

	public static MeshFont GetFont(Mesh mesh, float lineHeight, bool update=false) {
		// The mesh name is split on underscores. Part 0 is the cache key, part 1 sets allCaps
		// (true when it is exactly "false"), and part 2 lists the characters in top-to-bottom
		// order.
		var parts = mesh.name.Split('_');
		var name = parts[0];
		// When update is set, the cached font is discarded so it is rebuilt from the mesh.
		if (update) fonts.Remove(name);

		if (!fonts.ContainsKey(name)) {
			var charStr = parts[2];
			var font = new MeshFont();
			font.allCaps = parts[1] == "false";
			var chars = new List<MeshFontCharacter>();
			for (int i = 0; i < charStr.Length; ++i) {
				var c = new MeshFontCharacter();
				font.Add(string.Empty + charStr[i], c);
				chars.Add(c);
			}
			var yOffset = new Vector3();
			// Glyphs are turned 180 degrees about Y, which negates their X and Z.
			var rot = Quaternion.AngleAxis(180, Vector3.up);
			var tris = mesh.triangles;
			var verts = mesh.vertices;
			var norms = mesh.normals;
            var colors = mesh.colors;

			for (int i = 0; i < tris.Length; i += 3) {
				var yLine = Mathf.FloorToInt(-verts[tris[i]].y / lineHeight);
				if (yLine >= 0 && yLine < chars.Count) {
					// Adding yLine * lineHeight lifts the glyph back near the origin, so y = -5
					// becomes -1.
					yOffset.y = yLine * lineHeight;
                    // Meshes without vertex colours give white.
                    var ca = colors.Length > 0 ? colors[tris[i]] : Color.white;
                    var cb = colors.Length > 0 ? colors[tris[i + 1]] : Color.white;
                    var cc = colors.Length > 0 ? colors[tris[i + 2]] : Color.white;
					var c = chars[yLine];
					c.AddTri(
						rot * verts[tris[i]] + yOffset,
						rot * verts[tris[i + 1]] + yOffset,
						rot * verts[tris[i + 2]] + yOffset,
						rot * norms[tris[i]],
						rot * norms[tris[i + 1]],
						rot * norms[tris[i + 2]],
                        ca, cb, cc
					);
				}
			}

			fonts.Add(name, font);
		}
		return fonts[name];
	}
}
