// Stand-in for the event's streamer of one language: RTP packets of the audio it is given, to every LiteNetLib peer.
// Peers connect under the key RtpOutChannel/Streamer/<id>; GETIPEP is answered with the peer's endpoint as the streamer sees it.
extern alias LNL;
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garvoto.Commons;
using L = LNL::LiteNetLib;
using U = LNL::LiteNetLib.Utils;

namespace EventServer
{
    public class Streamer : IDisposable
    {
        readonly L.NetManager _server;
        readonly int _payloadType, _rate, _ms, _bitrate;

        /// <summary>Sends packets with SSRC 0, as a streamer does while its speaker is muted.</summary>
        public bool Muted;

        public Streamer(int idLanguage, int payloadType, int rate, int ms, int bitrate = 32000)
        {
            (_payloadType, _rate, _ms, _bitrate) = (payloadType, rate, ms, bitrate);
            var listener = new L.EventBasedNetListener();
            listener.ConnectionRequestEvent += r => r.AcceptIfKey("RtpOutChannel/Streamer/" + idLanguage);
            listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                var data = reader.GetBytesWithLength();
                reader.Recycle();
                if (Encoding.UTF8.GetString(data) != "GETIPEP") return;
                var w = new U.NetDataWriter();
                w.Put(new IPEndPoint(peer.Address.IsIPv4MappedToIPv6 ? peer.Address.MapToIPv4() : peer.Address, peer.Port));
                peer.Send(w, L.DeliveryMethod.ReliableOrdered);
            };
            _server = new L.NetManager(listener) { UnsyncedEvents = true, DisconnectTimeout = 60000 };
        }

        public bool Start(int port) => _server.Start(port);
        public int Port => _server.LocalPort;
        public int Peers => _server.ConnectedPeersCount;

        /// <summary>Streams the samples (at the codec's rate) in packets of the set milliseconds, at real-time pace.</summary>
        public Task Play(short[] pcm, CancellationToken cancel = default) => Task.Run(() =>
        {
            var encode = Codecs.Encoder(_payloadType, _rate, _bitrate);
            var rtp = new RtpPacket2((byte)_payloadType) { Source = Random.Shared.Next(1, int.MaxValue) };
            long ssrc = rtp.Source;
            int n = _rate * _ms / 1000;
            var frame = new short[n];
            var w = new U.NetDataWriter();
            var clock = Stopwatch.StartNew();
            for (int i = 0; (i + 1) * n <= pcm.Length && !cancel.IsCancellationRequested; i++)
            {
                Array.Copy(pcm, i * n, frame, 0, n);
                rtp.Packet = encode(frame);
                rtp.Source = Muted ? 0 : ssrc;
                w.Reset();
                w.PutBytesWithLength(rtp.Packet);
                _server.SendToAll(w, L.DeliveryMethod.ReliableOrdered);
                rtp.Seq++;
                rtp.Time += n;
                var wait = TimeSpan.FromMilliseconds((i + 1) * _ms) - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
        });

        public void Stop() => _server.Stop();
        public void Dispose() => Stop();
    }
}
