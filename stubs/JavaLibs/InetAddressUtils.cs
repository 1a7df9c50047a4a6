// Stand-in for Apache HttpClient's InetAddressUtils (Org.Apache.Http.Conn.Util): textual IP address checks.
using System.Text.RegularExpressions;

namespace Org.Apache.Http.Conn.Util
{
    public static class InetAddressUtils
    {
        private static readonly Regex IPv4 = new Regex(@"^(25[0-5]|2[0-4][0-9]|[01]?[0-9]?[0-9])(\.(25[0-5]|2[0-4][0-9]|[01]?[0-9]?[0-9])){3}\z");

        /// <summary>True for a dotted-quad address: four decimal parts of 0-255.</summary>
        public static bool IsIPv4Address(string input) => input != null && IPv4.IsMatch(input);
    }
}
