// Stand-in for the Android platform (Mono.Android): Android.Net (Uri, connectivity).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string _s;
        private Uri(string s) { _s = s; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

        private System.Uri U => System.Uri.TryCreate(_s, UriKind.Absolute, out var u) ? u : null;
        public string Path => U == null ? null : System.Uri.UnescapeDataString(U.AbsolutePath);
        // Split on the encoded path, then decoded, so an encoded slash stays inside its segment.
        public IList<string> PathSegments => (U?.AbsolutePath ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).Select(System.Uri.UnescapeDataString).ToList();
        public string LastPathSegment => PathSegments.LastOrDefault();
        public override string ToString() => _s;
    }
}

namespace Android.Net
{
    public enum ConnectivityType { Mobile = 0, Wifi = 1 }

    // The active network: Wi-Fi when "Device":{"Wifi":{"Enabled":true,"Connected":true}}, else mobile when "Device":{"Mobile":{"Connected":true}}, else none.
    public sealed class ConnectivityManager : Java.Lang.Object
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";

        public NetworkInfo ActiveNetworkInfo
            => Wifi.WifiManager.WifiConnected ? new NetworkInfo(ConnectivityType.Wifi)
                : (bool?)AndroidHost.Device("Mobile", "Connected") == true ? new NetworkInfo(ConnectivityType.Mobile) : null;
    }

    public sealed class NetworkInfo : Java.Lang.Object
    {
        internal NetworkInfo(ConnectivityType type) { Type = type; }
        public ConnectivityType Type { get; }
        // Read from the device state at each call, so it turns false once the described network drops.
        public bool IsConnected => Type == ConnectivityType.Wifi ? Wifi.WifiManager.WifiConnected : (bool?)AndroidHost.Device("Mobile", "Connected") == true;
    }
}
