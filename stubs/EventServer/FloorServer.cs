// Stand-in for the event's floor server: answers a floor-source request and takes the floor source's RTP packets.
// The request is a LiteNetLib unconnected message {"Source":id}, the reply zipped {"Result":bool}; the packets come to the same port.
extern alias LNL;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Garvoto.Commons.OpusCodec;
using Newtonsoft.Json.Linq;
using L = LNL::LiteNetLib;
using U = LNL::LiteNetLib.Utils;

namespace EventServer
{
    public class FloorServer : IDisposable
    {
        /// <summary>Takes RTP datagrams (version 2) out of what reaches the LiteNetLib socket.</summary>
        class RtpLayer : LNL::LiteNetLib.Layers.PacketLayerBase
        {
            public Action<byte[]> Rtp;
            public RtpLayer() : base(0) { }

            public override void ProcessInboundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int length)
            {
                if (length < 12 || (data[0] & 0xC0) != 0x80) return;
                Rtp(data.AsSpan(0, length).ToArray());
                length = 0;
            }

            public override void ProcessOutBoundPacket(ref IPEndPoint endPoint, ref byte[] data, ref int offset, ref int length) { }
        }

        readonly L.NetManager _server;
        readonly object _lock = new object();
        DateTime _heard;

        /// <summary>The source id holding the floor (0: none); it holds it while its packets keep coming (2 s at most between).</summary>
        public int Holder { get; private set; }

        /// <summary>The RTP packets received from the source holding the floor.</summary>
        public readonly ConcurrentQueue<byte[]> Packets = new ConcurrentQueue<byte[]>();

        public event Action<int, bool> Selection;

        public FloorServer()
        {
            var listener = new L.EventBasedNetListener();
            listener.NetworkReceiveUnconnectedEvent += (ep, reader, type) =>
            {
                int source = JObject.Parse(reader.GetString())["Source"].Value<int>();
                reader.Recycle();
                bool ok;
                lock (_lock)
                {
                    ok = Holder == 0 || Holder == source || DateTime.UtcNow - _heard > TimeSpan.FromSeconds(2);
                    if (ok) { Holder = source; _heard = DateTime.UtcNow; }
                }
                Selection?.Invoke(source, ok);
                var w = new U.NetDataWriter();
                w.PutBytesWithLength(Zip(new JObject { ["Result"] = ok }.ToString()));
                _server.SendUnconnectedMessage(w, ep);
            };
            _server = new L.NetManager(listener, new RtpLayer { Rtp = Received }) { UnsyncedEvents = true, UnconnectedMessagesEnabled = true };
        }

        void Received(byte[] packet)
        {
            lock (_lock)
            {
                if (packet[8] != Holder) return;
                _heard = DateTime.UtcNow;
            }
            Packets.Enqueue(packet);
        }

        public bool Start(int port) => _server.Start(port);
        public int Port => _server.LocalPort;

        /// <summary>Decodes the received Opus packets (taking them out) to 48 kHz mono samples.</summary>
        public short[] Decode()
        {
            using var decoder = OpusDecoder.Create(48000, 1);
            var pcm = new MemoryStream();
            var buffer = new byte[5760 * 2];
            while (Packets.TryDequeue(out var p))
            {
                decoder.Decode(p.Skip(12).ToArray(), p.Length - 12, ref buffer, out int n);
                pcm.Write(buffer, 0, n);
            }
            var samples = new short[pcm.Length / 2];
            Buffer.BlockCopy(pcm.ToArray(), 0, samples, 0, samples.Length * 2);
            return samples;
        }

        static byte[] Zip(string text)
        {
            var m = new MemoryStream();
            using (var gz = new GZipStream(m, CompressionLevel.Optimal)) gz.Write(Encoding.UTF8.GetBytes(text));
            return m.ToArray();
        }

        public void Stop() => _server.Stop();
        public void Dispose() => Stop();
    }
}
