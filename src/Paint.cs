/*
 * Holds one named paint: a u/v coordinate pair, an RGB colour and four surface values (metallic,
 * gloss, translucency, emission). It round-trips through SaveDictionary using single-letter keys.
 * The SaveDictionary constructor must read exactly the keys ToDict writes, so changing a key on
 * one side only breaks loading. The Update overloads change colour and surface values but leave
 * name, u and v as they were.
 */
using UnityEngine;

using System;

[Serializable]
public class Paint
{
    public string name;
    public float u;
    public float v;

    public float r;
    public float g;
    public float b;
    public float metallic;
    public float gloss;
    public float translucency;
    public float emission;

    public Paint() { }
    public Paint(string name, float u, float v, float r, float g, float b, float metallic, float gloss, float translucency, float emission)
    {
        this.name = name;
        this.u = u;
        this.v = v;
        this.r = r;
        this.g = g;
        this.b = b;
        this.metallic = metallic;
        this.gloss = gloss;
        this.translucency = translucency;
        this.emission = emission;
    }
    /// <summary>
    /// The alpha channel of color is dropped; only r, g and b are stored.
    /// </summary>
    public Paint(string name, Vector2 uv, Color color, float metallic, float gloss, float translucency, float emission)
    {
        this.name = name;
        u = uv.x;
        v = uv.y;
        r = color.r;
        g = color.g;
        b = color.b;
        this.metallic = metallic;
        this.gloss = gloss;
        this.translucency = translucency;
        this.emission = emission;
    }
    public Paint(SaveDictionary data)
    {
        name = data.Get<string>("n");
        u = data.Get<float>("u");
        v = data.Get<float>("v");
        r = data.Get<float>("r");
        g = data.Get<float>("g");
        b = data.Get<float>("b");
        metallic = data.Get<float>("m");
        // Gloss uses key "s" because "g" already holds green.
        gloss = data.Get<float>("s");
        translucency = data.Get<float>("t");
        emission = data.Get<float>("e");
    }

    /// <summary>
    /// Copies everything except name, u and v, so this paint keeps its identity and position while
    /// taking on another's look.
    /// </summary>
    public void Update(Paint paint)
    {
        r = paint.r;
        g = paint.g;
        b = paint.b;
        metallic = paint.metallic;
        gloss = paint.gloss;
        translucency = paint.translucency;
        emission = paint.emission;
    }
    public void Update(float r, float g, float b, float metallic, float gloss, float translucency, float emission)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.metallic = metallic;
        this.gloss = gloss;
        this.translucency = translucency;
        this.emission = emission;
    }
    public void Update(Color color, float metallic, float gloss, float translucency, float emission)
    {
        Update(color.r, color.g, color.b, metallic, gloss, translucency, emission);
    }

    public override string ToString()
    {
        // Uses the same single-letter keys as ToDict.
        return "{" + "n:" + name + ",u:" + u + ",v:" + v + ",r:" + r + ",g:" + g + ",b:" + b + ",m:" + metallic + ",s:" + gloss + ",t:" + translucency + ",e:" + emission + "}";
    }
    public SaveDictionary ToDict()
    {
        SaveDictionary d = new SaveDictionary(false);
        d.Add("n", name);
        d.Add("u", u);
        d.Add("v", v);
        d.Add("r", r);
        d.Add("g", g);
        d.Add("b", b);
        d.Add("m", metallic);
        d.Add("s", gloss);
        d.Add("t", translucency);
        d.Add("e", emission);
        return d;
    }

    /// <summary>
    /// Lets callers write if (paint) as a null test. Paint defines no == or != operator, so != here
    /// is a plain reference comparison and does not call back into this operator.
    /// </summary>
    public static implicit operator bool(Paint paint) { return paint != null; }
}
