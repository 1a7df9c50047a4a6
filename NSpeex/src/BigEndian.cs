/*
 * Converts short, int and long values to and from big-endian byte order, reading and writing
 * either a byte array at a given offset or a stream. Every numeric method takes the host-order
 * bytes from BitConverter and runs them through Convert, which reverses them only on little-endian
 * machines. Strings are plain UTF-8 bytes with no length prefix, so callers must track the byte
 * count themselves and pass it back to ReadString.
 */
using System;
using System.IO;
using System.Text;

namespace NSpeex
{
    public class BigEndian
    {
        /// <summary>
        /// Reverses the byte order into a new array on little-endian hosts, which turns host order
        /// into big-endian and back; the same reversal serves both reading and writing.
        /// </summary>
        private static byte[] Convert(byte[] data)
        {
            if (System.BitConverter.IsLittleEndian)
            {
                int l = data.Length;
                byte[] new_data = new byte[l];
                // Index i takes the byte from position l-1-i, so for four bytes {A,B,C,D} the
                // result is {D,C,B,A}.
                for (int i = 0; i < data.Length; i++)
                {
                    new_data[i] = data[l - 1 - i];
                }
                return new_data;
            }
            else
            {
                // On big-endian hosts the caller's own array comes back unchanged, since the bytes
                // are already in the wanted order.
                return data;
            }
        }

        public static void WriteShort(byte[] buf, int offset, short value)
        {
            // For value 0x0102 on a little-endian host GetBytes yields {0x02,0x01}, which Convert
            // turns into {0x01,0x02}, so the high byte is written first.
            byte[] result = BitConverter.GetBytes(value);
            byte[] result1 = BigEndian.Convert(result);
            Array.Copy(result1, 0, buf, offset, 2);
        }

        public static void WriteShort(Stream stream, short value)
        {
            byte[] result = BitConverter.GetBytes(value);
            byte[] result1 = BigEndian.Convert(result);
            stream.Write(result1, 0, result1.Length);
        }

        public static void WriteInt(byte[] buf, int offset, int value)
        {
            byte[] result = BitConverter.GetBytes(value);
            byte[] result1 = BigEndian.Convert(result);
            // Array.Copy throws if buf has fewer than offset+4 bytes, so the buffer must be sized
            // beforehand.
            Array.Copy(result1, 0, buf, offset, 4);

        }

        public static void WriteInt(Stream stream, int value)
        {
            byte[] result = BitConverter.GetBytes(value);
            byte[] result1 = BigEndian.Convert(result);
            stream.Write(result1, 0, result1.Length);
        }

        public static void WriteLong(byte[] buf, int offset, Int64 value)
        {
            byte[] result = BitConverter.GetBytes(value);
            byte[] result1 = BigEndian.Convert(result);
            Array.Copy(result1, 0, buf, offset, 8);
        }

        public static void WriteLong(Stream stream, Int64 value)
        {
            byte[] result = BitConverter.GetBytes(value);
            byte[] result1 = BigEndian.Convert(result);
            stream.Write(result1, 0, result1.Length);
        }

        public static void WriteString(byte[] buf, int offset, string value)
        {
            // Only the encoded bytes are copied, with no terminator or length, and their count can
            // exceed value.Length when characters need several UTF-8 bytes.
            byte[] result = Encoding.UTF8.GetBytes(value);
            Array.Copy(result, 0, buf, offset, result.Length);
        }

        public static void WriteString(Stream stream, string value)
        {
            byte[] result = Encoding.UTF8.GetBytes(value);
            stream.Write(result, 0, result.Length);
        }

        public static short ReadShort(byte[] buf, int offset)
        {
            byte[] byte_value = new byte[2];
            Array.Copy(buf, offset, byte_value, 0, 2);
            // Swaps the two bytes in place instead of calling Convert, which gives the same result
            // for a two-byte value.
            if (System.BitConverter.IsLittleEndian)
            {
                byte tem = byte_value[0];
                byte_value[0] = byte_value[1];
                byte_value[1] = tem;
            }
            short result = BitConverter.ToInt16(byte_value, 0);
            return result;

        }

        public static short ReadShort(Stream stream)
        {
            byte[] byte_values = new byte[2];
            // ReadExactly throws EndOfStreamException if the stream ends before both bytes arrive,
            // rather than returning a partial value.
            stream.ReadExactly(byte_values, 0, 2);
            byte[] new_values = BigEndian.Convert(byte_values);
            short result = BitConverter.ToInt16(new_values, 0);
            return result;
        }

        public static int ReadInt(byte[] buf, int offset)
        {
            byte[] byte_value = new byte[4];
            Array.Copy(buf, offset, byte_value, 0, 4);
            byte[] byte_value1 = BigEndian.Convert(byte_value);
            return BitConverter.ToInt32(byte_value1, 0);
        }

        public static int ReadInt(Stream stream)
        {
            byte[] byte_value = new byte[4];
            stream.ReadExactly(byte_value, 0, 4);
            byte[] byte_value1 = BigEndian.Convert(byte_value);
            return BitConverter.ToInt32(byte_value1, 0);
        }

        public static long ReadLong(byte[] buf, int offset)
        {
            byte[] byte_value = new byte[8];
            Array.Copy(buf, offset, byte_value, 0, 8);
            byte[] byte_value1 = BigEndian.Convert(byte_value);
            return BitConverter.ToInt64(byte_value1, 0);
        }

        public static long ReadLong(Stream stream)
        {
            byte[] byte_value = new byte[8];
            stream.ReadExactly(byte_value, 0, 8);
            byte[] byte_value1 = BigEndian.Convert(byte_value);
            return BitConverter.ToInt64(byte_value1, 0);
        }

        /// <summary>
        /// size is a count of UTF-8 bytes, not characters, and must match what WriteString
        /// produced.
        /// </summary>
        public static string ReadString(byte[] buf, int offset, int size)
        {
            return Encoding.UTF8.GetString(buf, offset, size);
        }

        public static string ReadString(Stream stream, int size)
        {
            // A size of zero reads nothing and returns an empty string.
            byte[] byte_value = new byte[size];
            stream.ReadExactly(byte_value, 0, size);
            return Encoding.UTF8.GetString(byte_value, 0, size);
        }
    }
}
