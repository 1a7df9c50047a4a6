// Stand-in for the Android platform (Mono.Android): Android.Net.Wifi over the device state in the settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Android.Content;
using Android.Host;
using Newtonsoft.Json.Linq;

namespace Android.Net.Wifi
{
    public enum WifiMode { FullHighPerf = 3 }
    public enum WifiStatus { Disabled = 1, Enabled = 2 }
    public enum KeyManagementType { None = 0 }

    // State under "Device":{"Wifi":{"Enabled","Connected","Ssid","Bssid","Rssi","LinkSpeed","Frequency","Ip","Mac",
    //   "Scan":[{"Ssid","Bssid","Level","Frequency","Capabilities","Password"}],"Configured":[{"NetworkId","Ssid","Bssid","PreSharedKey","Enabled"}]}}.
    public sealed class WifiManager : Java.Lang.Object
    {
        public const string ScanResultsAvailableAction = "android.net.wifi.SCAN_RESULTS";

        private static JObject W => AndroidHost.DeviceObject("Wifi");
        private static JArray List(string name) => W[name] as JArray ?? (JArray)(W[name] = new JArray());
        internal static bool WifiConnected => (bool?)AndroidHost.Device("Wifi", "Enabled") == true && (bool?)AndroidHost.Device("Wifi", "Connected") == true;

        public bool IsWifiEnabled => (bool?)W["Enabled"] == true;

        public bool SetWifiEnabled(bool enabled)
        {
            lock (AndroidHost.Sync)
            {
                bool was = WifiConnected;
                W["Enabled"] = enabled;
                if (!enabled) W["Connected"] = false;
                if (was != WifiConnected) AndroidHost.SendBroadcast(new Intent(ConnectivityManager.ConnectivityAction));
                return true;
            }
        }

        public WifiInfo ConnectionInfo { get { lock (AndroidHost.Sync) return new WifiInfo(WifiConnected ? (JObject)W.DeepClone() : null, (string)W["Mac"]); } }

        // A scan ends with SCAN_RESULTS broadcast; it is refused while Wi-Fi is off.
        public bool StartScan()
        {
            if (!IsWifiEnabled) return false;
            // The SCAN_RESULTS broadcast goes out within this call and the "Scan" list is left as
            // it is, whereas Android scans in the background and broadcasts only when the scan
            // completes.
            AndroidHost.SendBroadcast(new Intent(ScanResultsAvailableAction));
            return true;
        }

        public IList<ScanResult> ScanResults { get { lock (AndroidHost.Sync) return IsWifiEnabled ? List("Scan").Select(t => new ScanResult((JObject)t)).ToList() : new List<ScanResult>(); } }
        public IList<WifiConfiguration> ConfiguredNetworks { get { lock (AndroidHost.Sync) return List("Configured").Select(t => WifiConfiguration.From((JObject)t)).ToList(); } }

        // -1 for an invalid network: no SSID, or a WPA passphrase outside 8..63 characters.
        public int AddNetwork(WifiConfiguration config)
        {
            lock (AndroidHost.Sync)
            {
                string psk = Unquote(config.PreSharedKey);
                if (string.IsNullOrEmpty(Unquote(config.Ssid)) || psk != null && (psk.Length < 8 || psk.Length > 63)) return -1;
                var list = List("Configured");
                int id = list.Select(t => (int)t["NetworkId"]).DefaultIfEmpty(-1).Max() + 1;
                list.Add(new JObject { ["NetworkId"] = id, ["Ssid"] = Unquote(config.Ssid), ["Bssid"] = config.Bssid, ["PreSharedKey"] = Unquote(config.PreSharedKey),
                    ["Hidden"] = config.HiddenSSID, ["Enabled"] = config.StatusField != WifiStatus.Disabled });
                return id;
            }
        }

        public bool RemoveNetwork(int netId)
        {
            lock (AndroidHost.Sync)
            {
                var t = List("Configured").FirstOrDefault(x => (int)x["NetworkId"] == netId);
                t?.Remove();
                return t != null;
            }
        }

        // The supplicant saves only while Wi-Fi is on.
        public bool SaveConfiguration() => IsWifiEnabled;

        public bool EnableNetwork(int netId, bool attemptConnect)
        {
            lock (AndroidHost.Sync)
            {
                var list = List("Configured");
                if (!list.Any(x => (int)x["NetworkId"] == netId)) return false;
                // With attemptConnect set, this stub only disables the other configured networks
                // and makes no connection (Reconnect does that here), whereas Android also tries
                // to connect to the chosen network.
                foreach (var x in list) if ((int)x["NetworkId"] == netId) x["Enabled"] = true; else if (attemptConnect) x["Enabled"] = false;
                return true;
            }
        }

        public bool Disconnect()
        {
            lock (AndroidHost.Sync)
            {
                bool was = WifiConnected;
                W["Connected"] = false;
                if (was) AndroidHost.SendBroadcast(new Intent(ConnectivityManager.ConnectivityAction));
                return IsWifiEnabled;
            }
        }

        // Connects to the first enabled configured network found in the scan list whose key matches (when the scan names one).
        public bool Reconnect()
        {
            lock (AndroidHost.Sync)
            {
                if (!IsWifiEnabled) return false;
                foreach (var c in List("Configured").Where(x => (bool?)x["Enabled"] != false))
                {
                    var ap = List("Scan").FirstOrDefault(s => (string)s["Ssid"] == (string)c["Ssid"] && (s["Password"] == null || (string)s["Password"] == (string)c["PreSharedKey"]));
                    if (ap == null) continue;
                    W["Ssid"] = ap["Ssid"]; W["Bssid"] = ap["Bssid"]; W["Rssi"] = ap["Level"]; W["Frequency"] = ap["Frequency"];
                    W["Connected"] = true;
                    AndroidHost.SendBroadcast(new Intent(ConnectivityManager.ConnectivityAction));
                    return true;
                }
                return true;
            }
        }

        /// <summary>
        /// The mode is ignored in this stub: the lock is only a counter and has no effect on the
        /// radio, unlike Android, where the mode sets how the held lock keeps Wi-Fi active.
        /// </summary>
        public WifiLock CreateWifiLock(WifiMode lockType, string tag) => new WifiLock(tag);

        // Android's level formula: RSSI from -100 to -55 dBm spread evenly over numLevels.
        public static int CalculateSignalLevel(int rssi, int numLevels)
            => rssi <= -100 ? 0 : rssi >= -55 ? numLevels - 1 : (int)((rssi + 100f) * (numLevels - 1) / 45f);

        internal static string Unquote(string s) => s != null && s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;

        public abstract class Lock : Java.Lang.Object
        {
            protected Lock(string tag) { Tag = tag; }
            public string Tag { get; }
            public int Count { get; private set; }
            public bool IsHeld => Count > 0;
            public void Acquire() => Count++;
            public void Release()
            {
                if (Count == 0) throw new Java.Lang.RuntimeException("Released more than held: " + Tag);
                Count--;
            }
        }

        public sealed class WifiLock : Lock { internal WifiLock(string tag) : base(tag) { } }
        public sealed class MulticastLock : Lock { internal MulticastLock(string tag) : base(tag) { } }
    }

    public sealed class WifiInfo : Java.Lang.Object
    {
        private readonly JObject _w;
        internal WifiInfo(JObject w, string mac) { _w = w; MacAddress = mac; }
        // The quoted SSID of the connected network, or "<unknown ssid>" when none.
        public string SSID => _w?["Ssid"] == null ? "<unknown ssid>" : "\"" + (string)_w["Ssid"] + "\"";
        public string BSSID => (string)_w?["Bssid"];
        public string MacAddress { get; }
        public int Rssi => (int?)_w?["Rssi"] ?? -127;
        public int LinkSpeed => (int?)_w?["LinkSpeed"] ?? -1;
        public int Frequency => (int?)_w?["Frequency"] ?? -1;

        // The IPv4 address packed little-endian, as Android does (0 when none).
        public int IpAddress => IPAddress.TryParse((string)_w?["Ip"] ?? "", out var a) && a.GetAddressBytes().Length == 4 ? BitConverter.ToInt32(a.GetAddressBytes(), 0) : 0;
    }

    public sealed class ScanResult : Java.Lang.Object
    {
        internal ScanResult(JObject o) { Ssid = (string)o["Ssid"]; Bssid = (string)o["Bssid"]; Level = (int?)o["Level"] ?? -100; Frequency = (int?)o["Frequency"] ?? 0; Capabilities = (string)o["Capabilities"] ?? ""; }
        public string Ssid { get; }
        public string Bssid { get; }
        public int Level { get; }
        public int Frequency { get; }
        public string Capabilities { get; }
    }

    public class WifiConfiguration : Java.Lang.Object
    {
        public int NetworkId { get; set; } = -1;
        public string Ssid { get; set; }
        public string Bssid { get; set; }
        public string PreSharedKey { get; set; }
        public bool HiddenSSID { get; set; }
        public int Priority { get; set; }
        public WifiStatus StatusField { get; set; }
        public Java.Util.BitSet AllowedKeyManagement { get; } = new Java.Util.BitSet();

        internal static WifiConfiguration From(JObject o) => new WifiConfiguration
        {
            NetworkId = (int)o["NetworkId"], Ssid = "\"" + (string)o["Ssid"] + "\"", Bssid = (string)o["Bssid"],
            PreSharedKey = o["PreSharedKey"] == null ? null : "\"" + (string)o["PreSharedKey"] + "\"",
            HiddenSSID = (bool?)o["Hidden"] ?? false, StatusField = (bool?)o["Enabled"] == false ? WifiStatus.Disabled : WifiStatus.Enabled
        };
    }
}
