/*
 * Converts values to and from tagged binary records: one type byte, an Int32 length, then the
 * payload. Serialize finds a helper by the value's exact runtime type, and that helper builds the
 * whole record, header included. Deserialize reads the two header fields and passes the reader,
 * now at the payload, to the helper at that list position. Key-value pairs, dictionaries and
 * vector types recurse through these same two entry points. Lookups by type are cached in static
 * dictionaries that fill on first use.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class BinaryFormat {
    //Find typeIndex of type, cache for speed, serializables.Find(x => x.type == type)
    public static Dictionary<Type, int> typeIndices = new Dictionary<Type, int>();
    /// <summary>
    /// The index is the helper's position in serializables, and that position is what gets written
    /// as the type byte. A type with no helper caches -1 from FindIndex.
    /// </summary>
    public static int GetTypeIndex<T>() {
        var type = typeof(T);

        if (!typeIndices.ContainsKey(type))
            typeIndices.Add(type, serializables.FindIndex(s => s.type == type));

        return typeIndices[type];
    }

    /// <summary>
    /// Keeps one reusable one-byte tag array per type, so serializers can pass it straight to
    /// MergeByteArrays without building a new array each call.
    /// </summary>
    public static Dictionary<Type, byte[]> typeBytes = new Dictionary<Type, byte[]>();
    public static byte[] GetTypeBytes<T>() {
        var type = typeof(T);

        if (!typeBytes.ContainsKey(type))
            typeBytes.Add(type, new byte[] { (byte)GetTypeIndex<T>() });

        return typeBytes[type];
    }

    //Find serializable object
    public static Dictionary<Type, SerializationHelper> typeHelpers = new Dictionary<Type, SerializationHelper>();
    /// <summary>
    /// Shares typeHelpers with the object overload below, so a helper found by either one is reused
    /// by both. The cast holds because each entry is constructed as SerializationHelper of its own
    /// type.
    /// </summary>
    public static SerializationHelper<T> GetTypeHelper<T>() {
        var type = typeof(T);

        if (!typeHelpers.ContainsKey(type))
            typeHelpers.Add(type, serializables.Find(s => s.type == type));

        return (SerializationHelper<T>)typeHelpers[type];
    }

    /// <summary>
    /// Matches on the exact runtime type. A boxed int finds the int helper, but a derived class
    /// does not fall back to a helper registered for its base type.
    /// </summary>
    public static SerializationHelper GetTypeHelper(object obj) {
        var type = obj.GetType();

        if (!typeHelpers.ContainsKey(type))
            typeHelpers.Add(type, serializables.Find(s => s.type == type));

        return typeHelpers[type];
    }


    //Perform Serialization
    public static byte[] Serialize(object obj) {
        // The helper's output already holds the type byte and length header, so the result is a
        // complete record that can be written out or nested inside another record.
        return GetTypeHelper(obj).serialize(obj);
    }

    /// <summary>
    /// Reads one record from the reader's current position. It leaves the reader just after that
    /// record only if the helper consumes exactly the payload, and the key-value helper relies on
    /// this to read its nested value with a second call.
    /// </summary>
    public static object Deserialize(BinaryReader br) {
        //Get Type
        var typeIndex = br.ReadByte();

        //Get byte length
        var byteLength = br.ReadInt32();

        // The type byte indexes the list directly, so the list order at load time must match the
        // order used when the data was written. Moving or inserting an entry changes which helper
        // reads old data.
        var helper = serializables[typeIndex];

        return helper.deserialize(br, byteLength);
    }

    /// <summary>
    /// Each entry's list position is its type tag. Most serialize delegates return the full record,
    /// and each deserialize delegate receives the reader at the payload, with size equal to the
    /// payload length.
    /// </summary>
    public static List<SerializationHelper> serializables = new List<SerializationHelper>() {
        //SaveDictionary Serialization
        new SerializationHelper<SaveDictionary>(
            serialize: (obj) => {
                var dict = ((SaveDictionary)obj);
                // ToBinary's output is returned as the whole record, so Deserialize can read it
                // back only if it begins with this type's tag and a length.
                return dict.ToBinary();
            },
            deserialize: (br, size) => {
                var data = new byte[size];
                // The payload is copied into its own buffer of exactly size bytes, so FromBinary
                // parses that buffer and not the shared reader.
                br.Read(data, 0, size);

                var dict = new SaveDictionary(false);
                dict.FromBinary(data, false);
                return dict;
            }
        ),

        //Key Value Pair
        new SerializationHelper<KeyValuePair<string, object>>(
            serialize: (obj) => {
                var pair = (KeyValuePair<string, object>)obj;          
                var stringBytes = Encoding.UTF8.GetBytes(pair.Key);
                var stringLengthBytes = BitConverter.GetBytes(stringBytes.Length);
                var valueBytes = Serialize(pair.Value);

                // The length field counts the key's four-byte length prefix, the key bytes and the
                // nested value's full record. Example: key "hp" with int 7 gives 2 key bytes and a
                // 9-byte value record, so the length is 4 + 2 + 9 = 15 and the whole record is 20
                // bytes.
                var bytes = Utils.MergeByteArrays(GetTypeBytes<KeyValuePair<string, object>>(), BitConverter.GetBytes(4 + stringBytes.Length + valueBytes.Length), stringLengthBytes, stringBytes, valueBytes);

                return bytes;
            },
            deserialize: (br, size) => {
                // size goes unused here: the key carries its own length prefix, and the nested
                // Deserialize call reads the value's own header.
                var stringLength = br.ReadInt32();
                var stringBytes = new byte[stringLength];
                br.Read(stringBytes, 0, stringLength);
                var str = Encoding.UTF8.GetString(stringBytes);

                var value = Deserialize(br);
                return new KeyValuePair<string, object>(str, value);
            }
        ),

        new SerializationHelper<int>(
            serialize: (obj) => {
                int n = (int)obj;
                var nBytes = BitConverter.GetBytes(n);
                // BitConverter gives four bytes for an int, so the record is 9 bytes: tag, length
                // 4, then the value.
                return Utils.MergeByteArrays(GetTypeBytes<int>(), BitConverter.GetBytes(nBytes.Length), nBytes);
            },
            deserialize: (br, size) => {
                // Reads exactly four bytes whatever size says, so the reader stays aligned only
                // when the written length was 4.
                return br.ReadInt32();
            }
        ),

        new SerializationHelper<float>(
            serialize: (obj) => {
                float n = (float)obj;
                var nBytes = BitConverter.GetBytes(n);
                return Utils.MergeByteArrays(GetTypeBytes<float>(), BitConverter.GetBytes(nBytes.Length), nBytes);
            },
            deserialize: (br, size) => {
                return br.ReadSingle();
            }
        ),

        new SerializationHelper<bool>(
            serialize: (obj) => {
                var n = (bool)obj;
                var nBytes = BitConverter.GetBytes(n);
                // BitConverter writes a bool as a single byte, so the length field is 1.
                return Utils.MergeByteArrays(GetTypeBytes<bool>(), BitConverter.GetBytes(nBytes.Length), nBytes);
            },
            deserialize: (br, size) => {
                return br.ReadBoolean();
            }
        ),

        new SerializationHelper<string>(
            serialize: (obj) => {
                var s = (string)obj;
                var stringBytes = Encoding.UTF8.GetBytes(s);
                var lengthBytes = BitConverter.GetBytes(stringBytes.Length);
                // The length is the UTF-8 byte count, not the character count: "hé" has 2
                // characters but 3 bytes.
                return Utils.MergeByteArrays(GetTypeBytes<string>(), lengthBytes, stringBytes);
            },
            deserialize: (br, size) => {
                var sBytes = new byte[size];
                br.Read(sBytes, 0, size);
                return Encoding.UTF8.GetString(sBytes);
            }
        ),


        //Array serializations
        new SerializationHelper<int[]>(
            serialize: (obj) => {
                int[] n = (int[])obj;
                // BlockCopy copies the raw four bytes of each int, so [1, 2] becomes 8 bytes and a
                // 13-byte record (tag, length 8, payload).
                byte[] nBytes = new byte[n.Length*4];
                Buffer.BlockCopy(n, 0, nBytes, 0, nBytes.Length);
                var lengthBytes = BitConverter.GetBytes(nBytes.Length);
                return Utils.MergeByteArrays(GetTypeBytes<int[]>(), lengthBytes, nBytes);
            },
            deserialize: (br, size) => {
                var nBytes = new byte[size];
                br.Read(nBytes, 0, size);
                // Dividing by four recovers the element count, so size 8 gives int[2]. An empty
                // array writes length 0 and reads back as int[0].
                var n = new int[size/4];
                Buffer.BlockCopy(nBytes, 0, n, 0, nBytes.Length);
                return n;
            }
        ),

        new SerializationHelper<float[]>(
            serialize: (obj) => {
                float[] n = (float[])obj;
                // Same layout as int[]: the raw four bytes of each float, copied in order.
                byte[] nBytes = new byte[n.Length*4];
                Buffer.BlockCopy(n, 0, nBytes, 0, nBytes.Length);
                var lengthBytes = BitConverter.GetBytes(nBytes.Length);
                return Utils.MergeByteArrays(GetTypeBytes<float[]>(), lengthBytes, nBytes);
            },
            deserialize: (br, size) => {
                var nBytes = new byte[size];
                br.Read(nBytes, 0, size);
                var n = new float[size/4];
                Buffer.BlockCopy(nBytes, 0, n, 0, nBytes.Length);
                return n;
            }
        ),

        new SerializationHelper<string[]>(
            serialize: (obj) => {
                Debug.LogError("Not Impelmented");
                return new byte[0];
            },
            deserialize: (br, size) => {
                Debug.LogError("Not Impelmented");
                return string.Empty;
            }
        ),

        new SerializationHelper<bool[]>(
            serialize: (obj) => {
                bool[] b = (bool[])obj;
                // One byte per element, so three bools give a length field of 3.
                byte[] bBytes = new byte[b.Length];
                Buffer.BlockCopy(b, 0, bBytes, 0, bBytes.Length);
                var lengthBytes = BitConverter.GetBytes(bBytes.Length);
                return Utils.MergeByteArrays(GetTypeBytes<bool[]>(), lengthBytes, bBytes);
            },
            deserialize: (br, size) => {
                var bBytes = new byte[size];
                br.Read(bBytes, 0, size);
                // Unlike the float-based arrays, the element count here equals size.
                var b = new bool[size];
                Buffer.BlockCopy(bBytes, 0, b, 0, bBytes.Length);
                return b;
            }
        ),


        //Vector/Quaternion/Color/Paint

        new SerializationHelper<Vector2>(
            serialize: (obj) => {
                var u = (Vector2)obj;
                // Reuses the float[] serializer for the layout, then overwrites the tag byte. {x,
                // y} becomes a record of length 8 that Deserialize sends to this helper and not to
                // float[].
                var uBytes = Serialize(new float[]{u.x,u.y});
                uBytes[0] = GetTypeBytes<Vector2>()[0];
                return uBytes;
            },
            deserialize: (br, size) => {
                var uBytes = new byte[size];
                br.Read(uBytes, 0, size);
                // size 8 gives two floats, read back in the order they were written.
                var floats = new float[size/4];
                Buffer.BlockCopy(uBytes, 0, floats, 0, uBytes.Length);
                return new Vector2(floats[0],floats[1]);
            }
        ),

        new SerializationHelper<Vector3>(
            serialize: (obj) => {
                var u = (Vector3)obj;
                var uBytes = Serialize(new float[]{u.x,u.y,u.z});
                uBytes[0] = GetTypeBytes<Vector3>()[0];
                return uBytes;
            },
            deserialize: (br, size) => {
                var uBytes = new byte[size];
                br.Read(uBytes, 0, size);
                var floats = new float[size/4];
                Buffer.BlockCopy(uBytes, 0, floats, 0, uBytes.Length);
                return new Vector3(floats[0],floats[1],floats[2]);
            }
        ),

        new SerializationHelper<Color>(
            serialize: (obj) => {
                var u = (Color)obj;
                // Only r, g and b are written, and the three-argument Color constructor used on
                // read sets alpha to 1.
                var uBytes = Serialize(new float[]{u.r,u.g,u.b});
                uBytes[0] = GetTypeBytes<Color>()[0];
                return uBytes;
            },
            deserialize: (br, size) => {
                var uBytes = new byte[size];
                br.Read(uBytes, 0, size);
                var floats = new float[size/4];
                Buffer.BlockCopy(uBytes, 0, floats, 0, uBytes.Length);
                return new Color(floats[0],floats[1],floats[2]);
            }
        ),

        new SerializationHelper<Quaternion>(
            serialize: (obj) => {
                var u = (Quaternion)obj;
                // Stored in x, y, z, w order, which matches the four-argument Quaternion
                // constructor used on read.
                var uBytes = Serialize(new float[]{u.x,u.y,u.z,u.w});
                uBytes[0] = GetTypeBytes<Quaternion>()[0];
                return uBytes;
            },
            deserialize: (br, size) => {
                var uBytes = new byte[size];
                br.Read(uBytes, 0, size);
                var floats = new float[size/4];
                Buffer.BlockCopy(uBytes, 0, floats, 0, uBytes.Length);
                return new Quaternion(floats[0],floats[1],floats[2],floats[3]);
            }
        ),

        new SerializationHelper<Paint>(
            serialize: (obj) => {
                var u = (Paint)obj;
                // The Paint is turned into a SaveDictionary and its binary form is retagged. On
                // load the same bytes are parsed as a dictionary and handed to the Paint
                // constructor.
                var uBytes = u.ToDict().ToBinary();
                uBytes[0] = GetTypeBytes<Paint>()[0];
                return uBytes;
            },
            deserialize: (br, size) => {
                var uBytes = new byte[size];
                br.Read(uBytes, 0, size);
                var dict = new SaveDictionary(false);
                dict.FromBinary(uBytes, false);
                return new Paint(dict);
            }
        ),
        
        new SerializationHelper<Vector2[]>(
            serialize: (obj) => {
                var u = (Vector2[])obj;
                // FlattenVectorArray supplies the float array, and the loop below rebuilds each
                // vector from consecutive floats in that order.
                var uBytes = Serialize(Utils.FlattenVectorArray(u));
                uBytes[0] = GetTypeBytes<Vector2[]>()[0];
                return uBytes;
            },
            deserialize: (br, size) => {
                var uBytes = new byte[size];
                br.Read(uBytes, 0, size);
                var floats = new float[size/4];
                Buffer.BlockCopy(uBytes, 0, floats, 0, uBytes.Length);
                // size 24 gives 6 floats and 3 vectors, and j then starts each vector at 0, 2 and
                // 4.
                var v = new Vector2[floats.Length/2];
                // The loop advances j by the component count on each pass. It assumes floats.Length is
                // a whole multiple of that count, or the last read goes past the end of the array.
                for(int i = 0, j = 0; j < floats.Length;) {
                    v[i] = new Vector2(floats[j++],floats[j++]);
                    i++;
                }
                return v;
            }
        ),

        new SerializationHelper<Vector3[]>(
            serialize: (obj) => {
                var u = (Vector3[])obj;
                var uBytes = Serialize(Utils.FlattenVectorArray(u));
                uBytes[0] = GetTypeBytes<Vector3[]>()[0];
                return uBytes;
            },
            deserialize: (br, size) => {
                var uBytes = new byte[size];
                br.Read(uBytes, 0, size);
                var floats = new float[size/4];
                Buffer.BlockCopy(uBytes, 0, floats, 0, uBytes.Length);
                // Three floats per vector: size 36 gives 9 floats and 3 vectors.
                var v = new Vector3[floats.Length/3];
                for(int i = 0, j = 0; j < floats.Length;) {
                    v[i] = new Vector3(floats[j++],floats[j++],floats[j++]);
                    i++;
                }
                return v;
            }
        ),

        new SerializationHelper<Color[]>(
            serialize: (obj) => {
                var u = (Color[])obj;
                var uBytes = Serialize(Utils.FlattenVectorArray(u));
                uBytes[0] = GetTypeBytes<Color[]>()[0];
                return uBytes;
            },
            deserialize: (br, size) => {
                var uBytes = new byte[size];
                br.Read(uBytes, 0, size);
                var floats = new float[size/4];
                Buffer.BlockCopy(uBytes, 0, floats, 0, uBytes.Length);
                // Three floats per color, rebuilt through the three-argument constructor, so alpha
                // comes back as 1.
                var v = new Color[floats.Length/3];
                for(int i = 0, j = 0; j < floats.Length;) {
                    v[i] = new Color(floats[j++],floats[j++],floats[j++]);
                    i++;
                }
                return v;
            }
        ),

        new SerializationHelper<Quaternion[]>(
            serialize: (obj) => {
                var u = (Quaternion[])obj;
                var uBytes = Serialize(Utils.FlattenVectorArray(u));
                uBytes[0] = GetTypeBytes<Quaternion[]>()[0];
                return uBytes;
            },
            deserialize: (br, size) => {
                var uBytes = new byte[size];
                br.Read(uBytes, 0, size);
                var floats = new float[size/4];
                Buffer.BlockCopy(uBytes, 0, floats, 0, uBytes.Length);
                // Four floats per quaternion, read in x, y, z, w order.
                var v = new Quaternion[floats.Length/4];
                for(int i = 0, j = 0; j < floats.Length;) {
                    v[i] = new Quaternion(floats[j++],floats[j++],floats[j++],floats[j++]);
                    i++;
                }
                return v;
            }
        ),

        new SerializationHelper<ulong>(
            serialize: (obj) => {
                ulong n = (ulong)obj;
                var nBytes = BitConverter.GetBytes(n);
                // A ulong takes eight bytes, so the length field is 8 and ReadUInt64 consumes
                // exactly the payload.
                return Utils.MergeByteArrays(GetTypeBytes<ulong>(), BitConverter.GetBytes(nBytes.Length), nBytes);
            },
            deserialize: (br, size) => {
                return br.ReadUInt64();
            }
        ),
    };
}
