// Stand-in for Apache HttpClient's InetAddressUtils (Org.Apache.Http.Conn.Util): textual IP address checks.
using System.Linq;

namespace Org.Apache.Http.Conn.Util
{
    public static class InetAddressUtils
    {
        /// <summary>True for a dotted-quad address: four decimal parts of 0-255.</summary>
        public static bool IsIPv4Address(string input) => input?.Split('.') is { Length: 4 } parts
            && parts.All(p => p.Length < 4 && p.All(char.IsAsciiDigit) && byte.TryParse(p, out _));
    }
}
