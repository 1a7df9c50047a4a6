using System;

namespace Garvoto.Commons
{
    /// <summary>
    /// Builds an RTP header plus payload in one fixed 4000-byte buffer; the first 12 bytes are the
    /// header and the payload follows.
    /// </summary>
    public class RtpPacket2
    {
        private int bufferSize;
        private byte[] _bufpktRet;
        private byte[] _bufHeader = new byte[12];
        private byte[] _bufpkt = new byte[4000];

        private readonly Random _rand = new Random();

        /// <summary>
        /// The payload type defaults to 8, which is PCMA (G.711 A-law) in the RTP static payload
        /// table.
        /// </summary>
        public RtpPacket2(byte payload = 8) //payload 8 =PCMA.
        {
            // initialize RTP header.
            _bufpkt[0] = 0x80;           // RFC 1889 Version (2),  Padding(0), Extension(0), CSRC Count(0)
            _bufpkt[1] = payload;  // RFC 1980 Marker(1) Payload Type(????)
            // The starting sequence number is random in 0..999, so packet streams from different
            // instances do not begin at the same number.
            var initseq = (ushort)((_rand.NextDouble() * 1000D));
            _bufpkt[2] = (byte)(initseq >> 8);  // Seq
            _bufpkt[3] = (byte)(initseq & 0xff);  // Seq
            // The timestamp starts at zero until a caller sets Time.
            _bufpkt[4] = 0x00;           // Time
            _bufpkt[5] = 0x00;           // Time
            _bufpkt[6] = 0x00;           // Time
            _bufpkt[7] = 0x00;           // Time
            var initTime = DateTime.Now.Ticks;
            _bufpkt[8] = (byte)((initTime >> 24) | 0xFF);      // SSRC
            _bufpkt[9] = (byte)((initTime >> 16) | 0xFF);    // SSRC
            _bufpkt[10] = (byte)((initTime >> 8) | 0xFF);  // SSRC -- 'Our' SSRC
            _bufpkt[11] = (byte)(initTime | 0xFF); // SSRC -- byte 0xFF because this number is treated as 'random' by some SIP servers.
        }

        /// <summary>
        /// RTP payload type
        /// </summary>
        /// <value>RTP Payload Type</value>
        public int Type
        {
            get { return _bufpkt[1] & 0x7f; }
            // Only the low 7 bits are replaced, so the marker bit (bit 7) of byte 1 keeps its
            // value.
            set
            {
                int ival = value.ToUnsigned();
                // A type above 127 does not fit in 7 bits, so it is ignored and the current type
                // stays.
                if (ival > 127) return;
                // Subtracting the low 7 bits clears them and leaves the marker bit set or clear as
                // before.
                _bufpkt[1] -= (byte)(_bufpkt[1] & 0x7f);
                _bufpkt[1] |= (byte)ival;
            }
        }

        /// <summary>
        /// RTP packet Sequence Number. This number is incremented by 1 for each packet sent in order that the receiver can detect
        /// lost or out of sequence packets.
        /// </summary>
        /// <value>RTP Sequence Number</value>
        public int Seq
        {
            // Reads the two sequence bytes in network (big-endian) order. For example, bytes 0x01
            // 0x02 give 258.
            get { return ((_bufpkt[2] << 8) + _bufpkt[3]); }
            set
            {
                var ival = value.ToUnsigned();
                // A value that does not fit in 16 bits becomes 0. For example, 65536 is stored as
                // 0, so the sequence restarts at 0 after 0xFFFF.
                if (ival > 0xFFFF) ival = 0;
                _bufpkt[2] = (byte)(ival >> 8);
                _bufpkt[3] = (byte)(ival & 0xFF);
            }
        }
        /// <summary>
        /// RTP packet Time. Format of timestamp is dependent on the application.
        /// </summary>
        /// <value>RTP Timestamp</value>
        public long Time
        {
            get { return (((long)_bufpkt[4] << 24) + (_bufpkt[5] << 16) + (_bufpkt[6] << 8) + _bufpkt[7]); }
            set
            {
                long lval = value.ToUnsigned();
                // A value wider than 32 bits is ignored rather than truncated, and the old
                // timestamp stays.
                if (lval > 0xFFFFFFFF) return;
                _bufpkt[4] = (byte)(lval >> 24);
                _bufpkt[5] = (byte)((lval >> 16) & 0xFF);
                _bufpkt[6] = (byte)((lval >> 8) & 0xFF);
                _bufpkt[7] = (byte)(lval & 0xFF);
            }
        }
        /// <summary>
        /// Synchronisation Source (SSRC) ID of the party sending the RTP packets
        /// </summary>
        /// <value>RTP SSRC ID</value>
        public long Source
        {
            get { return (((long)_bufpkt[8] << 24) + (_bufpkt[9] << 16) + (_bufpkt[10] << 8) + _bufpkt[11]); }
            set
            {
                value = value.ToUnsigned();
                // Same 32-bit limit as Time: a value out of range leaves the SSRC unchanged.
                if (value > 0xFFFFFFFF) return;
                _bufpkt[8] = (byte)(value >> 24);
                _bufpkt[9] = (byte)((value >> 16) & 0xFF);
                _bufpkt[10] = (byte)((value >> 8) & 0xFF);
                _bufpkt[11] = (byte)(value & 0xFF);
            }
        }

        /// <summary>
        /// This RTP packet's 12-byte header
        /// </summary>
        /// <value>RTP Header</value>
        public byte[] Header
        {
            // Returns the same internal 12-byte array on every read, and the next read overwrites
            // it. Callers that keep the header must copy it.
            get
            {
                Buffer.BlockCopy(_bufpkt, 0, _bufHeader, 0, 12);
                return _bufHeader;
            }
            set { Buffer.BlockCopy(value, 0, _bufpkt, 0, 12); }
        }

        /// <summary>
        /// The entire RTP packet containing a 12-byte header and payload
        /// </summary>
        /// <value>Entire RTP Packet</value>
        public byte[] Packet
        {
            get
            {
                // The returned array is reused while the packet length stays the same, so a
                // caller's earlier result changes on the next read. Before any payload is set,
                // bufferSize is 0 and the result is an empty array.
                if (_bufpktRet == null || _bufpktRet.Length != bufferSize)
                    _bufpktRet = new byte[bufferSize];

                Buffer.BlockCopy(_bufpkt, 0, _bufpktRet, 0, bufferSize);
                return _bufpktRet;

            }
            set
            {
                // A null payload is ignored and the previous packet length stays.
                if (value == null) return;
                // The packet length is the payload plus the 12-byte header. For example, a
                // 160-byte payload gives 172.
                if (value.Length + 12 != bufferSize)
                    bufferSize = (value.Length) + 12;
                // The payload is written after the header. A payload over 3988 bytes does not fit
                // in the 4000-byte buffer, and BlockCopy throws ArgumentException.
                Buffer.BlockCopy(value, 0, _bufpkt, 12, value.Length);
            }
        }
    }
}
