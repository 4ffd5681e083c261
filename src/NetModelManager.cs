/*
 * Delegate signatures that turn objects into bytes and read objects back from a BinaryReader.
 */
using System.IO;
using UnityEngine;

public delegate byte[] SerializeDelegate(object obj);
public delegate object DeserializeDelegate(BinaryReader br, int size);
