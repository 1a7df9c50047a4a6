/*
 * Static helpers that combine two bytes into a 16-bit sample and parse an int without throwing.
 */
namespace Garvoto.Commons
{
    public static class Val
    {
        /// <summary>16-bit sample from two little-endian bytes.</summary>
        public static short GetShort(byte low, byte high) => (short)(low | high << 8);

        /// <summary>
        /// Gives null when parsing fails, as for "12a" or an out-of-range value.
        /// </summary>
        public static int? ConvertInt(string value) => int.TryParse(value, out var i) ? i : (int?)null;
    }
}
