// Stand-in for the Android platform (Mono.Android): Java.Net interfaces and addresses over this machine's network interfaces.
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Java.Util;

namespace Java.Net
{
    public sealed class NetworkInterface : Java.Lang.Object
    {
        private readonly System.Net.NetworkInformation.NetworkInterface _n;
        private NetworkInterface(System.Net.NetworkInformation.NetworkInterface n) { _n = n; }

        public static IEnumeration NetworkInterfaces
            => new Enumeration(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Select(n => new NetworkInterface(n)));

        public IEnumeration InetAddresses => new Enumeration(_n.GetIPProperties().UnicastAddresses.Select(a => new InetAddress(a.Address)));
    }

    public class InetAddress : Java.Lang.Object
    {
        private readonly IPAddress _a;
        internal InetAddress(IPAddress a) { _a = a; }
        public bool IsLoopbackAddress => IPAddress.IsLoopback(_a);
        public string HostAddress => _a.ToString();
        // Java's form "host/address", here without a host name.
        public override string ToString() => "/" + HostAddress;
    }
}
