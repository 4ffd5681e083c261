/*
 * Reads and writes nested key/value tables in a brace-and-comma text form such as {a:1,b:{1,2}}
 * and in a gzip-compressed binary form, for saving game data. The text constructors split the
 * input at top-level commas by tracking brace depth. A value with no "key:" prefix gets its
 * position as its key and marks the table as a list. SaveDictionary keeps raw objects and converts
 * them only when Get<T> asks for a type, while SaveDictionaryStringsOnly keeps every value as a
 * string. The static file and byte helpers can place an ASCII marker in front of the compressed
 * data, search for it again on load, and fall back to text parsing. Save bundles a loaded table
 * with its file data and registers any workshop items it lists under "cs".
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Mini JSON-like save manager to replicate the functionality of Lua tables
[System.Serializable]
public class SaveDictionaryStringsOnly {
    /// <summary>
    /// Values live as strings in the parallel lists keys and values, where keys[i] owns values[i];
    /// nested brace text stays a plain string until Get&lt;T&gt; parses it.
    /// </summary>
    public bool fromString = false;
	/// <summary>
	/// When true, ToString writes bare values and drops the keys, so reloading numbers them 0, 1, 2
	/// in list order.
	/// </summary>
	public bool numericKeys = false;
    public Dictionary<string, object> contents = new Dictionary<string, object>();
    public List<string> keys = new List<string>();
	public List<string> values = new List<string>();
	public SaveDictionaryStringsOnly() {}
	/// <summary>
	/// Flat parse with no child objects: "{a:1,b:{1,2}}" yields a = "1" and b = "{1,2}", both
	/// stored as strings.
	/// </summary>
	public SaveDictionaryStringsOnly(string data) {
		fromString = true;
		int depth = 0;
		// Starting at 1 skips the opening brace, so the first chunk begins just after it.
		int lastSplit = 1;
		for (int i=0; i<data.Length; i++) {
			if (data[i]=='{') depth++;
			else if (data[i]=='}') depth--;

			// A chunk ends at a comma one level deep or where depth returns to zero on the closing
			// brace; commas inside nested braces sit at depth 2 and are kept.
			if (depth == 0 || (depth==1 && data[i] == ',')) {
				if (i > lastSplit) {
					string chunk = data.Substring(lastSplit, i-lastSplit);
					int divider = chunk.IndexOf(":");
					int objStart = chunk.IndexOf("{");
					// A chunk with no key takes its position as its key, so "{x,y}" gives keys "0"
					// and "1".
					string key = "" + this.Count;
					// A colon counts as the key divider only if it comes before any '{', so a list
					// item like "{a:1}" is not split at its inner colon.
					if (divider > -1 && (objStart == -1 || divider < objStart)) {
						key = chunk.Substring(0, divider);
						chunk = chunk.Substring(divider+1);
					} else {
						numericKeys = true;
					}
					Add (key, chunk);
				}
				lastSplit = i+1;
			}
		}
	}
	public int Count {get { return keys.Count;}}
	/// <summary>
	/// Output wraps the pairs in braces and joins them with commas, in insertion order, so a text
	/// constructor can read it back.
	/// </summary>
	public override string ToString() {
		List<string> pairs = new List<string>();
		for (int i=0; i<keys.Count; i++) {
			string key = keys[i];
            object value = values[i];
            if (numericKeys) {
				pairs.Add(StringifyObject(value));
			} else {
				pairs.Add(key + ":" + StringifyObject(value));
			}
		}
		return "{" + string.Join(",", pairs.ToArray()) + "}";
	}

	/// <summary>
	/// The first value for a key wins; a repeat only logs a warning, so use Set to overwrite.
	/// </summary>
	public void Add(string key, object value) {
		if (!keys.Contains(key)) {
			keys.Add(key);
            values.Add(StringifyObject(value));
		} else {
            // don't replace any existing keys, we want json style key set and get, we can use set to replace the key if we need
            Debug.LogWarning("key exists: "+key + " for value: " + value);
		}
	}
	public void Add(int key, object value) {
		Add(""+key, value);
	}
	public void Add(object value) {
		numericKeys = true;
		Add(keys.Count, value);
	}

	public bool ContainsKey(string key) {
		return keys.Contains(key);
	}
	public bool ContainsKey(int key) {
		return ContainsKey(""+key);
	}
	/// <summary>
	/// Like Add, but replaces the stored string when the key already exists.
	/// </summary>
	public void Set(string key, object value) {
		if (!ContainsKey(key)) {
			keys.Add(key);
			values.Add(StringifyObject(value));
		} else {
			values[keys.IndexOf(key)] = StringifyObject(value);
		}
	}
	public void Set(int key, object value) {
		Set(""+key, value);
	}

    /// <summary>
    /// Returns defaultValue only when the key is absent; conversion errors are not caught here.
    /// </summary>
    public T Get<T>(string key, T defaultValue)
    {
        int idx = keys.IndexOf(key);
        if (idx > -1)
        {
            string val = values[idx];
            object o = val;
            if (typeof(T) == typeof(int))
            {
                o = Int32.Parse(val);
            }
            else if (typeof(T) == typeof(float))
            {
                o = float.Parse(val);
            }
            else if (typeof(T) == typeof(bool))
            {
                // Only the exact string "1" reads as true here.
                o = (val == "1");
            }
            else if (typeof(T) == typeof(Vector3))
            {
                SaveDictionary subDict = new SaveDictionary(val);
                o = (Vector3)subDict;
            }
            else if (typeof(T) == typeof(Quaternion))
            {
                SaveDictionary subDict = new SaveDictionary(val);
                o = (Quaternion)subDict;
            }
            else if (typeof(T) == typeof(SaveDictionary))
            {
                o = new SaveDictionary(val);
            }
            // For any T not handled above, the cast of a string throws InvalidCastException unless
            // T is string or object.
            return (T)o;
        }
        return defaultValue;
    }

    public T Get<T>(string key)
    {
        return this.Get<T>(key, default(T));
    }

    public T Get<T>(int key, T defaultValue)
    {
        return Get<T>("" + key, defaultValue);
    }

    public T Get<T>(int key)
    {
        return this.Get<T>(key, default(T));
    }


    /// <summary>
    /// Reads keys "0", "1" and "2" as floats; a missing key gives 0, so "{1,2}" becomes (1, 2, 0).
    /// </summary>
    public static implicit operator Vector3(SaveDictionaryStringsOnly dict) {
		return new Vector3(dict.Get<float>(0), dict.Get<float>(1), dict.Get<float>(2));
	}
	public static implicit operator Quaternion(SaveDictionaryStringsOnly dict) {
		return new Quaternion(dict.Get<float>(0), dict.Get<float>(1), dict.Get<float>(2), dict.Get<float>(3));
	}
	/// <summary>
	/// Lets callers write if (dict) as a null test.
	/// </summary>
	public static implicit operator bool(SaveDictionaryStringsOnly dict) {
		return (dict != null);
	}

	/// <summary>
	/// Vectors and quaternions are written as numeric lists in braces so they parse back as nested
	/// tables; other values use their own ToString.
	/// </summary>
	public static string StringifyObject(object obj) {
		if (obj is Vector3) {
			Vector3 v = (Vector3)obj;
			return "{" + v.x + "," + v.y + "," + v.z + "}";
		} else if (obj is Quaternion) {
			Quaternion q = (Quaternion)obj;
			return "{" + q.x + "," + q.y + "," + q.z + "," + q.w + "}";
		} else {
			return obj.ToString();
		}
	}

	/// <summary>
	/// Counts braces only: the text must hold at least one '{' and as many '}', so "}{" also
	/// passes.
	/// </summary>
	public static bool Valid(string data) {
		int open=0;
		int closed=0;
		foreach (char c in data) {
			if (c == '{') {
				open++;
			} else if (c == '}') {
				closed++;
			}
		}
		return (open>0 && open == closed);
	}

}

[System.Serializable]
public class SaveDictionary : IEnumerable<KeyValuePair<string, object>> {
    /// <summary>
    /// Values parsed from text are strings or nested SaveDictionary objects; values added in code
    /// keep their own types.
    /// </summary>
    public bool fromString = false;
    public bool numericKeys = false;
    /// <summary>
    /// Passed to Utils.StringifyObject when Flatten writes values.
    /// </summary>
    public bool flattenArrays = false;
    Dictionary<string, object> contents = new Dictionary<string, object>();


    public SaveDictionary(bool flattenArrays = false)
    {
        this.flattenArrays = flattenArrays;
    }

	/// <summary>
	/// Same splitting as SaveDictionaryStringsOnly, but a value containing '{' is parsed into a
	/// child SaveDictionary, so "{p:{1,2,3}}" gives p as a table with keys "0" to "2".
	/// </summary>
	public SaveDictionary(string data) {
		fromString = true;
		int depth = 0;
		int lastSplit = 1;
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] == '{') depth++;
            else if (data[i] == '}') depth--;

			if (depth == 0 || (depth==1 && data[i] == ',')) {
				if (i > lastSplit) {
					string chunk = data.Substring(lastSplit, i-lastSplit);
					int divider = chunk.IndexOf(":");
					int objStart = chunk.IndexOf("{");
					string key = "" + this.Count;
					if (divider > -1 && (objStart == -1 || divider < objStart)) {
						key = chunk.Substring(0, divider);
						chunk = chunk.Substring(divider+1);
					} else {
						numericKeys = true;
					}
					if (chunk.IndexOf("{") > -1) {
						Add (key, new SaveDictionary(chunk));
					} else {
						Add (key, chunk);
					}
				}
				lastSplit = i+1;
			}
		}
	}

    public int Count { get { return contents.Count; } }
    /// <summary>
    /// Returns a copy of the keys, so callers can Add or Remove while looping over the array.
    /// </summary>
    public string[] Keys { get {
            string[] keys = new string[contents.Keys.Count];
            contents.Keys.CopyTo(keys, 0);
            return keys;
        }
    }
    /// <summary>
    /// Gives the child table, or null when the key is missing or its value is not a SaveDictionary,
    /// such as an unparsed string.
    /// </summary>
    public SaveDictionary this[string key]
    {
        get { 
            if (contents.ContainsKey(key))
            {
                object obj = contents[key];
                if (obj is SaveDictionary)
                {
                    return (SaveDictionary)contents[key];
                }
            }
            return null;
        }
    }
    /// <summary>
    /// With numericKeys the keys are dropped and entries follow the dictionary's enumeration order,
    /// which then sets their new indexes on reload.
    /// </summary>
    public string Flatten() {
		List<string> pairs = new List<string>();
		foreach (KeyValuePair <string, object> pair in contents) {
			if (numericKeys) {
                pairs.Add(Utils.StringifyObject(pair.Value, flattenArrays));
			} else {
				pairs.Add(pair.Key + ":" + Utils.StringifyObject(pair.Value, flattenArrays));
			}
		}
		return "{" + string.Join(",", pairs.ToArray()) + "}";
	}
	

	/// <summary>
	/// Duplicate keys are not replaced; the new value is logged and dropped.
	/// </summary>
	public void Add(string key, object value) {
		if (!contents.ContainsKey(key)) {
			contents.Add (key, value);
		} else {
			Debug.LogWarning("key exists: "+key + " for value: " + value);
		}
	}
	public void Add(int key, object value) {
		Add(""+key, value);
	}
	/// <summary>
	/// Appends as a list item whose key is the current Count, so three calls give keys "0", "1" and
	/// "2".
	/// </summary>
	public void Add(object value) {
		numericKeys = true;
		Add(contents.Count, value);
	}
	public void Remove(string key) {
		contents.Remove(key);
	}
	public void Remove(int index) {
		Remove(""+index);
	}
	public void Clear() {
		contents.Clear();
	}

	public bool ContainsKey(string key) {
		return contents.ContainsKey(key);
	}
	public bool ContainsKey(int key) {
		return ContainsKey(""+key);
	}
	/// <summary>
	/// Overwrites an existing key or adds a new one.
	/// </summary>
	public void Set(string key, object value) {
		if (!ContainsKey(key)) {
			contents.Add (key, value);
		} else {
			contents[key] = value;
		}
	}
	public void Set(int key, object value) {
		Set(""+key, value);
	}

	/// <summary>
	/// Converts the stored value to T on demand; a failed conversion is logged and defaultValue is
	/// returned.
	/// </summary>
	public T Get<T>(string key, T defaultValue) {
		if (contents.ContainsKey(key)) {
			object val = contents[key];
			try {
				// A value already of type T is returned as is.
				if (val.GetType () != typeof(T)) {
                    if (typeof(T) == typeof (int)) {
						val = Convert.ToInt32(val);
					}else if (typeof(T) == typeof (float)) {
						// Float and ulong conversion need the stored value to be a string; another
						// type fails the cast and falls to the catch.
						val = float.Parse ((string)val);
					}else if (typeof(T) == typeof (ulong)) {
						val = ulong.Parse ((string)val);
					}else if (typeof(T) == typeof (bool)) {
                        if (val is bool)
                        {
                            val = (bool)val;
                        }
                        else
                        {
                            if (val is string)
                            {
                                // A string is true when it is "1" or "True"; ints and floats are
                                // true when nonzero.
                                val = ((string)val == "1" || (string)val == "True");
                            }else if (val is int) {
                                val = Convert.ToBoolean((int)val);
                            }else if (val is float) {
                                val = Convert.ToBoolean((float)val);
                            }
                        }
                    }else if (typeof(T) == typeof(Vector3)) {
						// Vector3, Quaternion and the array types need a nested SaveDictionary,
						// which text parsing produces for brace values.
						val = (Vector3)(SaveDictionary)val;
					} else if (typeof(T) == typeof(Quaternion)) {
						val = (Quaternion)(SaveDictionary)val;
					} else if (typeof(T) == typeof(float[])) {
						val = (float[])(SaveDictionary)val;
					} else if (typeof(T) == typeof(int[])) {
						val = (int[])(SaveDictionary)val;
					} else if (typeof(T) == typeof(SaveDictionary)) {
                        // A string holding brace text is parsed into a table here.
                        if (val is string)
                        {
                            val = new SaveDictionary((string)val);
                        }

                    }
				}
				return (T)val;
			} catch (Exception e) {
				string typeStr = typeof(T).ToString ();
				Debug.LogError (e.Message + ": " + val.GetType() + " to " + typeStr);
			}
		}
		return defaultValue;
	}

    public T Get<T>(string key)
    {
        return this.Get<T>(key, default(T));
    }

    public T Get<T>(int key, T defaultValue) {
		return this.Get <T>(""+key, defaultValue);
	}

    public T Get<T>(int key)
    {
        return this.Get<T>(key, default(T));
    }

    /// <summary>
    /// Parts are read one level at a time, and empty parts from doubled or trailing slashes are
    /// skipped. Once a level is missing, dict stays null and is returned.
    /// </summary>
    public SaveDictionary Get(string path) { // Get nested SaveDictionaries by path, ie. "pos/x"
		string[] parts = path.Split ('/');
		SaveDictionary dict = Get<SaveDictionary>(parts[0]);
		for (int i=1; i<parts.Length; i++) {
			string part = parts [i];
			if (dict && part != string.Empty) {
				dict = dict.Get<SaveDictionary>(part);
			}
		}
		return dict;
	}

    /// <summary>
    /// Scans list keys "0" to Count-1 in order and returns the first child whose propName matches
    /// value, or null.
    /// </summary>
    public SaveDictionary FindByProp(string propName, string value) {
		for (int i=0; i<contents.Count; i++) {
			SaveDictionary dict = Get<SaveDictionary>(i);
			if (dict.Get<string>(propName) == value) {
				return dict;
			}
		}
		return null;
	}
	public SaveDictionary FindByProp(string propName, int value) {
		for (int i=0; i<contents.Count; i++) {
			SaveDictionary dict = Get<SaveDictionary>(i);
			if (dict.Get<int>(propName) == value) {
				return dict;
			}
		}
		return null;
	}


    /// <summary>
    /// Joins names with "_" from just below the root down to current: for root R with child A
    /// holding B, the result is "A_B". The root's own name is left out unless current is the root
    /// itself.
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

    #region fancy casting

    /// <summary>
    /// Reads keys "0" to "2" through Get&lt;float&gt;, so string values from text are parsed.
    /// </summary>
    public static implicit operator Vector3(SaveDictionary dict) {
		return new Vector3(dict.Get<float>(0), dict.Get<float>(1), dict.Get<float>(2));
	}
	/// <summary>
	/// Component order follows keys "0" to "3" as x, y, z, w.
	/// </summary>
	public static implicit operator Quaternion(SaveDictionary dict) {
		return new Quaternion(dict.Get<float>(0), dict.Get<float>(1), dict.Get<float>(2), dict.Get<float>(3));
	}
	public static implicit operator bool(SaveDictionary dict) {
		return (dict != null);
	}
	/// <summary>
	/// Sized by Count and filled from keys "0" to Count-1; a missing index gives 0.
	/// </summary>
	public static implicit operator float[](SaveDictionary dict) {
		return ParseFloatArray(dict);
	}
	public static implicit operator int[](SaveDictionary dict) {
		return ParseIntArray(dict);
	}
	#endregion
	/// <summary>
	/// Each pair is serialized back to back, then prefixed with the type bytes for SaveDictionary
	/// and the pair block's length.
	/// </summary>
	public byte[] ToBinary() {
		MemoryStream stream = new MemoryStream();

        foreach (KeyValuePair<string,object> pair in contents) {
            byte[] data = BinaryFormat.Serialize(pair);
            stream.Write(data, 0, data.Length);

        }
		// MemoryStream.ToArray still works after Close.
		stream.Close();
		byte[] pairsBytes = stream.ToArray();

		MemoryStream wrapper = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(wrapper);
		writer.Write(BinaryFormat.GetTypeBytes<SaveDictionary>());
		writer.Write(BitConverter.GetBytes(pairsBytes.Length));
		writer.Write(pairsBytes);
		writer.Close();

		return wrapper.ToArray();
	}

	/// <summary>
	/// With raw set, a one-byte type and a 32-bit size are read and skipped before the pairs.
	/// </summary>
	public void FromBinary(byte[] bytes, bool raw=false) {
		BinaryReader br = new BinaryReader (new MemoryStream(bytes));
		if (raw) {
			byte type = br.ReadByte();
			int size = br.ReadInt32();
		}
		int count = 0;
		// Reading stops at the end of the stream or after 10000 pairs.
		while (br.BaseStream.Position != br.BaseStream.Length && count < 10000) {
			count += 1;
			KeyValuePair<string,object> pair = (KeyValuePair<string,object>)BinaryFormat.Deserialize(br);
			// Unlike Add, a key already present makes Dictionary.Add throw here.
			this.contents.Add(pair.Key, pair.Value);
        }
    }

    public static float[] ParseFloatArray(SaveDictionary data) {
		float[] parts = new float[data.Count];
		for (int i=0; i<data.Count; i++) {
			parts[i] = data.Get<float>(i);
		}
		return parts;
	}

    public static int[] ParseIntArray(SaveDictionary data) {
		int[] parts = new int[data.Count];
		for (int i=0; i<data.Count; i++) {
			parts[i] = data.Get<int>(i);
		}
		return parts;
	}

	/// <summary>
	/// Same brace count as the flat class: at least one '{' and equal counts, with order not
	/// checked.
	/// </summary>
	public static bool Valid(string data) {
		int open=0;
		int closed=0;
		foreach (char c in data) {
			if (c == '{') {
				open++;
			} else if (c == '}') {
				closed++;
			}
		}
		return (open>0 && open == closed);
	}

    #region SAVE LOAD TASKS

    public static void SaveToFile(SaveDictionary dict, string path, bool binary = false, bool append = false, string marker = null) {
		// Creates the target folder first so the FileStream can open.
		new FileInfo (path).Directory.Create ();
		// Append mode lets one file hold several marker-prefixed saves one after another.
		using (FileStream fs = new FileStream(path, (append)?FileMode.Append:FileMode.Create)) {
			if (binary) {
				try {
					// write marker
					if (marker != null) {
						// The marker is written uncompressed, ahead of the gzip data, so a reader
						// can find it by scanning bytes.
						byte[] markerBytes = Encoding.ASCII.GetBytes(marker);
						fs.Write(markerBytes, 0, markerBytes.Length);
					}
					// write save data at position
					System.IO.Compression.GZipStream compressionStream = new System.IO.Compression.GZipStream (fs, System.IO.Compression.CompressionMode.Compress);
					byte [] data = dict.ToBinary();
					compressionStream.Write (data, 0, data.Length);
					compressionStream.Close();
				} catch (Exception e) {
					Debug.LogError ("Failed to save binary: " + e.Message);
				}
			} else {
				StreamWriter sw = new StreamWriter (fs);
				// In text mode the marker is written in front of the flattened text on the same
				// line; a null marker adds nothing.
				sw.WriteLine (marker+dict.Flatten ());
				sw.Close();
			}
		}
	}

	/// <summary>
	/// Always returns a table: a missing file or a missing marker gives an empty one.
	/// </summary>
	public static SaveDictionary ReadFromFile(string path, string marker=null, bool binary=true) {
		SaveDictionary dictionary = null;
		if (File.Exists (path)) {
			using (FileStream fs = new FileStream(path, FileMode.Open)) {
				if (binary) {
					try {
						if (marker != null) {
							byte[] markerBytes = Encoding.ASCII.GetBytes (marker);
							int markerBytesLength = markerBytes.Length;
							bool hasMarker = false;
							int markerMatch = 0;
							// Scans byte by byte. On a mismatch it steps back by the matched
							// count: for marker "AB" over "AAB", the second 'A' fails, reading
							// restarts at it, and the match ends after 'B'.
							while (fs.Position <= fs.Length - markerBytesLength) {
								int newByte = fs.ReadByte();
								if (newByte == markerBytes[markerMatch]) {
									markerMatch += 1;
									if (markerMatch == markerBytesLength) {
										hasMarker = true;
										break;
									}
								} else {
									fs.Position -= markerMatch; // start over one byte after the partial match began
									markerMatch = 0;
								}
							}
							if (!hasMarker) {
								// broken
								throw new System.Runtime.Serialization.SerializationException ("Could not find marker");
							}
						}
						dictionary = new SaveDictionary();
						using (var msi = new MemoryStream()) {
							// Decompression starts at the current position, just past the marker
							// when one was given.
							using (System.IO.Compression.GZipStream gs = new System.IO.Compression.GZipStream (fs, System.IO.Compression.CompressionMode.Decompress)) {
								Utils.CopyStreamTo (gs, msi);
							}
							dictionary.FromBinary (msi.ToArray (), true);
						}
					} catch (Exception e) {
						Debug.Log ("Failed to read binary in " + path + ": " + e.Message);
					}
				} else {
					StreamReader sr = new StreamReader (fs);
					string data = sr.ReadToEnd();
					if (marker != null && data.Contains(marker)) {
						data = data.Substring(data.IndexOf(marker)+marker.Length);
					}
					dictionary = new SaveDictionary (data);
					sr.Close();
				}
			}
		}
        // Uses the bool operator, so a null result from the marker failure becomes an empty table.
        if (!dictionary) {
			dictionary = new SaveDictionary(false);
		}
		return dictionary;
	}
	
	/// <summary>
	/// Unlike ReadFromFile, this returns null when both the binary and the text reads fail.
	/// </summary>
	public static SaveDictionary ReadFromBytes(byte[] bytes, string marker=null) {
		using (MemoryStream mstream = new MemoryStream(bytes)) {
			try {
				if (marker != null) {
					byte[] markerBytes = Encoding.ASCII.GetBytes (marker);
					int markerBytesLength = markerBytes.Length;
					bool hasMarker = false;
					int markerMatch = 0;
					while (mstream.Position <= mstream.Length - markerBytesLength) {
						int newByte = mstream.ReadByte();
						if (newByte == markerBytes[markerMatch]) {
							markerMatch += 1;
							if (markerMatch == markerBytesLength) {
								hasMarker = true;
								break;
							}
						} else {
							mstream.Position -= markerMatch; // start over one byte after the partial match began
							markerMatch = 0;
						}
					}
					if (!hasMarker) {
						// broken
						throw new System.Runtime.Serialization.SerializationException ("Could not find marker");
					}
				}
				SaveDictionary dictionary = new SaveDictionary(false);
				using (System.IO.MemoryStream msi = new MemoryStream()) {
					using (System.IO.Compression.GZipStream gs = new System.IO.Compression.GZipStream (mstream, System.IO.Compression.CompressionMode.Decompress)) {
						Utils.CopyStreamTo (gs, msi);
					}
					dictionary.FromBinary (msi.ToArray (), true);
				}
				return dictionary;
			} catch (Exception e) {
				// fall back on strings
				Debug.LogError(e.Message);
				// Text fallback: the bytes are read as ASCII, and everything up to and including
				// the first marker is cut away.
				string data = Encoding.ASCII.GetString(bytes);
				if (marker != null) {
					int loc = data.IndexOf(marker);
					if (loc > -1) {
						data = data.Substring(loc+marker.Length);
					}
				}
				// Every "(Clone)" is removed before the brace check and the parse.
				data = data.Replace("(Clone)", "");
				if (Valid(data)) {
					return new SaveDictionary (data);
				}
			}
		}
		// Reached only when the text fallback fails Valid.
		return null;
	}
	#endregion

	/// <summary>
	/// Yields straight from the live dictionary, so adding or removing keys during a foreach
	/// throws.
	/// </summary>
	public IEnumerator<KeyValuePair<string,object>> GetEnumerator() {
		foreach (KeyValuePair<string, object> pair in contents) {
			yield return pair;
		}
	}
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
		return GetEnumerator();
	}
}

/// <summary>
/// Holds one loaded save: its file name, text, parsed table and thumbnail.
/// </summary>
public class Save {
	public string filename;
	public string data;
	public SaveDictionary dict;
    public Texture2D thumb;

	public Save (string filename, SaveDictionary dict, string data, Texture2D thumb) {
		this.filename = filename;
		this.dict = dict;
		this.data = data;
        this.thumb = thumb;

        // A null dict is skipped by the bool operator.
        if (dict)
        {
            // is a full environment to append missing workshop items from this env
            SaveDictionary workshopDict = dict.Get<SaveDictionary>("cs");
            if (workshopDict)
            {
                string[] keys = workshopDict.Keys;
                foreach (string key in keys)
                {
                    // Each child under "cs" is handed to the inventory as a workshop item, using
                    // ModelEditor.workshopDir.
                    Inventory.instance.AddWorkshopItem(workshopDict.Get<SaveDictionary>(key), ModelEditor.workshopDir, false);
                }
            }
        }
	}
}
