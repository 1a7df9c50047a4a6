using System;

namespace Garvoto.Commons
{
    /// <summary>
    /// One RTP packet held as a single array, 12-byte header (RtpPacket2's layout) then payload.
    /// Packet is that array itself, so writes into it stay in the packet.
    /// </summary>
    public class RtpPacket
    {
        public byte[] Packet { get; private set; }

        /// <summary>A received datagram: its header and len payload bytes are kept as they came.</summary>
        public RtpPacket(byte[] datagram, int len, int payloadType)
        {
            Packet = new byte[len + 12];
            Buffer.BlockCopy(datagram, 0, Packet, 0, Packet.Length);
        }

        /// <summary>An encoded payload of count bytes behind a new header of the given payload type.</summary>
        public RtpPacket(byte[] payload, int count, byte payloadType)
        {
            Packet = new RtpPacket2(payloadType).Header;
            SetPayload(payload, count);
        }

        public void SetPayload(byte[] payload, int count)
        {
            if (Packet.Length != count + 12)
            {
                var p = new byte[count + 12];
                Buffer.BlockCopy(Packet, 0, p, 0, 12);
                Packet = p;
            }
            Buffer.BlockCopy(payload, 0, Packet, 12, count);
        }

        public int Seq
        {
            get => RtpUtils.GetSeq(Packet);
            set
            {
                var v = value.ToUnsigned();
                if (v > 0xFFFF) v = 0;
                Packet[2] = (byte)(v >> 8);
                Packet[3] = (byte)v;
            }
        }

        /// <summary>RTP timestamp; it wraps at 32 bits.</summary>
        public long Time
        {
            get => RtpUtils.GetTime(Packet);
            set
            {
                var v = value.ToUnsigned();
                for (var i = 0; i < 4; i++) Packet[4 + i] = (byte)(v >> (24 - 8 * i));
            }
        }

        public long Source => RtpUtils.GetSource(Packet);
    }
}
