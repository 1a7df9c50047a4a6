// Stand-in for LiteNetLib 0.7's NetDataWriter/NetDataReader, handed on to the served LiteNetLib 2.1.5 ones.
extern alias LNL;
using U = LNL::LiteNetLib.Utils;

namespace LiteNetLib.Utils
{
    public class NetDataWriter
    {
        internal readonly U.NetDataWriter W = new U.NetDataWriter();
        public void Reset() => W.Reset();
        public void Put(string value) => W.Put(value);
        public void PutBytesWithLength(byte[] data) => W.PutBytesWithLength(data);
    }

    /// <summary>Reads one received message; Data is its user payload.</summary>
    public class NetDataReader
    {
        readonly U.NetDataReader _r;
        NetDataReader(byte[] data) { Data = data; _r = new U.NetDataReader(data); }

        internal static NetDataReader From(LNL::LiteNetLib.NetPacketReader r)
        {
            var data = r.GetRemainingBytes();
            r.Recycle();
            return new NetDataReader(data);
        }

        public byte[] Data { get; }
        public byte[] GetBytesWithLength() => _r.GetBytesWithLength();
        public NetEndPoint GetNetEndPoint() => NetEndPoint.Of(_r.GetIPEndPoint());
    }
}
