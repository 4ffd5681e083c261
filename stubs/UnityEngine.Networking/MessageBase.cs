// Stand-in for Unity's UNet (UnityEngine.Networking) (see README): a message that writes and reads its own fields.
namespace UnityEngine.Networking
{
    public abstract class MessageBase
    {
        public virtual void Deserialize(NetworkReader reader)
        {
        }

        public virtual void Serialize(NetworkWriter writer)
        {
        }

        internal byte[] ToBytes()
        {
            NetworkWriter writer = new NetworkWriter();
            Serialize(writer);
            return writer.ToArray();
        }
    }
}
