/*
 * Static readers for the sequence number, timestamp and source id of a standard 12-byte RTP
 * header. Each returns -1 when the header is null or shorter than 12 bytes, so callers can tell a
 * bad header from a real value, which is never negative.
 */
namespace Garvoto.Commons
{
    public class RtpUtils
    {
        public static int GetSeq(byte[] header)
        {
            if (header == null || header.Length < 12)
                return -1;
            // Big-endian: bytes 0x01 and 0x02 at offsets 2 and 3 give 0x0102, that is 258.
            return ((header[2] << 8) + header[3]);
        }

        public static long GetTime(byte[] header)
        {
            if (header == null || header.Length < 12)
                return -1;
            // The first byte is widened to long before the 24-bit shift, so values above
            // 0x7FFFFFFF stay positive instead of overflowing int.
            return (((long)header[4] << 24) + (header[5] << 16) + (header[6] << 8) + header[7]);
        }

        public static long GetSource(byte[] header)
        {
            if (header == null || header.Length < 12)
                return -1;
            return (((long)header[8] << 24) + (header[9] << 16) + (header[10] << 8) + header[11]);
        }
    }
}
