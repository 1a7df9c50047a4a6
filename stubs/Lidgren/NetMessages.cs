// Stand-in for Lidgren.Network's messages, connections and statistics, over the served LiteNetLib 2.1.5.
extern alias LNL;
using System.IO;
using System.Net;
using L = LNL::LiteNetLib;

namespace Lidgren.Network
{
    public class NetConnection
    {
        internal readonly L.NetPeer Peer;
        /// <summary>
        /// Unlike Lidgren, where this is the remote peer's own unique identifier, the id here is
        /// whatever the local side assigns.
        /// </summary>
        internal NetConnection(L.NetPeer peer, long id) { Peer = peer; RemoteUniqueIdentifier = id; }
        public long RemoteUniqueIdentifier { get; }
        public IPEndPoint RemoteEndPoint => new IPEndPoint(Peer.Address, Peer.Port);
    }

    /// <summary>A StatusChanged message holds the status byte, then the reason text.</summary>
    public class NetIncomingMessage
    {
        readonly BinaryReader _r;
        internal NetIncomingMessage(NetIncomingMessageType type, NetConnection sender, byte[] data)
        {
            MessageType = type; SenderConnection = sender; LengthBytes = data.Length;
            _r = new BinaryReader(new MemoryStream(data));
        }
        public NetIncomingMessageType MessageType { get; }
        public NetConnection SenderConnection { get; }
        public IPEndPoint SenderEndPoint => SenderConnection?.RemoteEndPoint;
        public int LengthBytes { get; }
        public byte[] ReadBytes(int numberOfBytes) => _r.ReadBytes(numberOfBytes);
        public byte ReadByte() => _r.ReadByte();
        public bool ReadBoolean() => _r.ReadBoolean();
        public float ReadFloat() => _r.ReadSingle();
        public string ReadString() => _r.ReadString();
    }

    public class NetOutgoingMessage
    {
        readonly MemoryStream _s = new MemoryStream();
        public void Write(byte[] source) => _s.Write(source, 0, source.Length);
        internal byte[] Data => _s.ToArray();
    }

    public class NetPeerStatistics
    {
        readonly L.NetStatistics _s;
        internal NetPeerStatistics(L.NetStatistics s) { _s = s; }
        public override string ToString() => _s.ToString();
    }
}
