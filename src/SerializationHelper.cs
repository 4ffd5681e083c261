public delegate void SerializeDelegate(System.Object o, SerializationWriter sw);
public delegate System.Object DeserializeDelegate(SerializationReader sr);

/// <summary>
/// Registration pairing a type with its serialize and deserialize functions.
/// </summary>
public class SerializationHelper {
    public System.Type type;
    public SerializeDelegate serialize;
    public DeserializeDelegate deserialize;
}

/// <summary>
/// Records typeof(T) for the given pair of functions.
/// </summary>
public class SerializationHelper<T> : SerializationHelper {
    public SerializationHelper(SerializeDelegate serializeFunction, DeserializeDelegate deserializeFunction) {
        type = typeof(T);
        serialize = serializeFunction;
        deserialize = deserializeFunction;
    }
}
