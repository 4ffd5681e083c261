/*
 * Round-trips one sample SaveDictionary through the save formats and checks that each value comes
 * back. Sample holds scalars, arrays, Unity vector, rotation and colour types, a Paint and a
 * nested dictionary. Two tests append the dictionary in binary form to an existing file after a
 * text marker, then read it back by finding that marker. The third passes it through Flatten and
 * back through a constructor. The file tests delete their GUID-named temporary file before
 * asserting, so a failing assertion leaves no file behind.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class SaveFormatTests
{
    /// <summary>
    /// A new dictionary is built on each call, so the text test can compare the keys of two
    /// separate instances.
    /// </summary>
    static SaveDictionary Sample()
    {
        var nested = new SaveDictionary(false);
        nested.Add("n", "inner");
        var d = new SaveDictionary(false);
        d.Add("i", 42);
        d.Add("f", 1.5f);
        d.Add("b", true);
        d.Add("s", "Loco (3)");
        d.Add("u", 76561198000000000UL);
        d.Add("ia", new[] { 1, -2, 3 });
        d.Add("fa", new[] { 0.25f, -4f });
        d.Add("ba", new[] { true, false, true });
        d.Add("v2", new Vector2(1, 2));
        d.Add("v3", new Vector3(1, -2, 3.5f));
        d.Add("q", Quaternion.Euler(10, 20, 30));
        d.Add("c", new Color(0.1f, 0.2f, 0.3f));
        d.Add("p", new Paint("Body", 0.5f, 0.25f, 1, 0, 0, 0.1f, 0.2f, 0.3f, 0.4f));
        d.Add("v3a", new[] { Vector3.up, Vector3.left });
        // The nested value checks that a whole SaveDictionary is stored and read back as a
        // dictionary.
        d.Add("d", nested);
        return d;
    }

    [Fact]
    public void BinaryLayoutAppendedToImageReadsBack()
    {
        string path = Path.Combine(Path.GetTempPath(), "saveformat-" + System.Guid.NewGuid() + ".png");
        // The file already holds bytes before the save. With append, the layout goes after them,
        // so the reader must find the marker past this prefix.
        File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 1, 2, 3 });
        SaveDictionary.SaveToFile(Sample(), path, binary: true, append: true, marker: "layout=");
        var r = SaveDictionary.ReadFromBytes(File.ReadAllBytes(path), "layout=");
        File.Delete(path);

        Assert.Equal(42, r.Get<int>("i"));
        Assert.Equal(1.5f, r.Get<float>("f"));
        Assert.True(r.Get<bool>("b"));
        Assert.Equal("Loco (3)", r.Get<string>("s"));
        Assert.Equal(76561198000000000UL, r.Get<ulong>("u"));
        Assert.Equal(new[] { 1, -2, 3 }, r.Get<int[]>("ia"));
        Assert.Equal(new[] { 0.25f, -4f }, r.Get<float[]>("fa"));
        Assert.Equal(new[] { true, false, true }, r.Get<bool[]>("ba"));
        Assert.Equal(new Vector2(1, 2), r.Get<Vector2>("v2"));
        Assert.Equal(new Vector3(1, -2, 3.5f), r.Get<Vector3>("v3"));
        // Rotations are compared by the angle between them, within a hundredth of a degree, so
        // small float differences from the round trip do not fail.
        Assert.True(Quaternion.Angle(Quaternion.Euler(10, 20, 30), r.Get<Quaternion>("q")) < 0.01f);
        Assert.Equal(new Color(0.1f, 0.2f, 0.3f), r.Get<Color>("c"));
        var p = r.Get<Paint>("p");
        Assert.Equal("Body", p.name);
        Assert.Equal(0.25f, p.v);
        Assert.Equal(0.4f, p.emission);
        Assert.Equal(new[] { Vector3.up, Vector3.left }, r.Get<Vector3[]>("v3a"));
        Assert.Equal("inner", r.Get<SaveDictionary>("d").Get<string>("n"));
    }

    // An image whose last byte is the marker's first: the marker right after it is still found.
    [Fact]
    public void MarkerAfterItsOwnFirstByteIsFound()
    {
        string path = Path.Combine(Path.GetTempPath(), "saveformat-" + System.Guid.NewGuid() + ".png");
        File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47, (byte)'l' });
        SaveDictionary.SaveToFile(Sample(), path, binary: true, append: true, marker: "layout=");
        var fromBytes = SaveDictionary.ReadFromBytes(File.ReadAllBytes(path), "layout=");
        // Both readers are checked, one from the byte array and one from the file path.
        var fromFile = SaveDictionary.ReadFromFile(path, "layout=");
        File.Delete(path);

        Assert.Equal(42, fromBytes.Get<int>("i"));
        Assert.Equal(42, fromFile.Get<int>("i"));
    }

    [Fact]
    public void TextFormKeepsKeysAndValues()
    {
        // Flatten gives the text form and the constructor parses it back. Assert.Equal on Keys
        // compares them as sequences, so key order must also survive.
        var r = new SaveDictionary(Sample().Flatten());

        Assert.Equal(Sample().Keys, r.Keys);
        Assert.Equal(42, r.Get<int>("i"));
        Assert.Equal("Loco (3)", r.Get<string>("s"));
        Assert.Equal(new Vector3(1, -2, 3.5f), r.Get<Vector3>("v3"));
        Assert.Equal(new[] { 0.25f, -4f }, r.Get<float[]>("fa"));
        Assert.Equal("inner", r.Get<SaveDictionary>("d").Get<string>("n"));
    }
}
