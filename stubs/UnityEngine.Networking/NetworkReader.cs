// Stand-in for Unity's UNet (UnityEngine.Networking) (see README): reads what NetworkWriter wrote, in order.
using System.IO;

namespace UnityEngine.Networking
{
    public class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] buffer)
        {
            reader = new BinaryReader(new MemoryStream(buffer ?? new byte[0], false));
        }

        public bool ReadBoolean()
        {
            return reader.ReadBoolean();
        }

        /// <summary>
        /// Reads the 4-byte int length that this stub's WriteBytesFull writes, and a negative
        /// length gives null, whereas UNet's reader uses a 16-bit length.
        /// </summary>
        public byte[] ReadBytesAndSize()
        {
            int count = reader.ReadInt32();
            if (count < 0)
            {
                return null;
            }
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
            {
                throw new EndOfStreamException("NetworkReader: message ends inside a byte array");
            }
            return bytes;
        }
    }
}
