/*
 * Sends a byte payload with a flag for whether the host sent it; Serialize and Deserialize must
 * handle fromHost, then the length-prefixed data, in the same order.
 */
using UnityEngine.Networking;

public class UpdateMessage : MessageBase {
    public bool fromHost;
    public byte[] data;

    public UpdateMessage() { }

    public UpdateMessage(bool isHost, byte[] data) {
        fromHost = isHost;
        this.data = data;
    }

    public override void Deserialize(NetworkReader reader) {
        fromHost = reader.ReadBoolean();
        data = reader.ReadBytesAndSize();
        base.Deserialize(reader);
    }

    public override void Serialize(NetworkWriter writer) {
        writer.Write(fromHost);
        writer.WriteBytesFull(data);
        base.Serialize(writer);
    }
}
