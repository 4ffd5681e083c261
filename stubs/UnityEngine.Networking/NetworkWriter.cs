// Stand-in for Unity's UNet (UnityEngine.Networking) (see README): little-endian writer over a memory stream.
using System.IO;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream);
        }

        public void Write(bool value)
        {
            writer.Write(value);
        }

        // An int length (-1 for null) then the bytes, so any size a layout needs fits.
        public void WriteBytesFull(byte[] buffer)
        {
            if (buffer == null)
            {
                writer.Write(-1);
                return;
            }
            writer.Write(buffer.Length);
            writer.Write(buffer);
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }
}
