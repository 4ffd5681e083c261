// Stand-in for Unity's UNet (UnityEngine.Networking) (see README): one end of a connection, over TCP or in-process.
using System.Collections.Concurrent;

namespace UnityEngine.Networking
{
    public class NetworkConnection
    {
        // hostId -1 marks the host's own in-process connection (both its server and its client end).
        public int connectionId = -1;
        public int hostId = -1;

        internal bool connected;

        // Set for a TCP connection.
        internal TcpLink link;

        // Set for an in-process connection: the queue the other side reads and the connection it sees.
        internal ConcurrentQueue<NetEvent> peerInbox;
        internal NetworkConnection peer;

        internal bool SendBytes(short msgType, int channelId, byte[] payload)
        {
            if (!connected || channelId < 0)
            {
                return false;
            }
            if (link != null)
            {
                return link.Write(msgType, channelId, payload);
            }
            if (peerInbox != null && peer != null)
            {
                peerInbox.Enqueue(NetEvent.Data(peer, msgType, channelId, payload));
                return true;
            }
            return false;
        }

        internal void Close()
        {
            connected = false;
            if (link != null)
            {
                link.Close(false);
            }
        }
    }
}
