using System;
using UnityEngine;
using System.Linq.Expressions;

/// <summary>
/// Registration pairing a type with its serialize and deserialize functions.
/// Only subclasses can be created. The three public fields start null, so type, serialize and
/// deserialize must be set before a delegate is invoked, or the call throws NullReferenceException.
/// </summary>
public abstract class SerializationHelper
{
    /// <summary>
    /// The type of the SerializationHelper this is the generic type which this container represents, it will
    /// be held within a dictionary with the string key of the SerializationHelper name and a type key of this
    /// </summary>
    public Type type;
    /// <summary>
    /// The serialize delegate which with take this generic type and serialize it to a file path.
    /// note that this will IMMEDIATELY write all of the data to file simultaneously saving the images
    /// </summary>
    public SerializeDelegate serialize;
    /// <summary>
    /// Reads a file at the file path and deserializes it and its connected images to its generic type
    /// </summary>
    public DeserializeDelegate deserialize;
}

/// <summary>
/// Records typeof(T) for the given pair of functions.
/// </summary>
public class SerializationHelper<T> : SerializationHelper {
    public SerializationHelper(SerializeDelegate serialize, DeserializeDelegate deserialize) {
        type = typeof(T);
        this.serialize = serialize;
        this.deserialize = deserialize;
    }
}
