/*
 * Reports the device's connection state and drives Wi-Fi from the native side. The static checks
 * read the active NetworkInfo. TurnOnWifiAndSearchNetworks turns Wi-Fi on, starts a scan and
 * blocks on the shared WaitReceiver event until results arrive. ConnectToWifi replaces any saved
 * profile for an SSID and polls until the device joins it. The scan and connect methods block for
 * many seconds with waits and sleeps, so they must not run on the UI thread. They report progress
 * by passing message keys to MainActivity's plugin when an instance exists.
 */
using Android.Content;
using Android.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Garvoto.Commons;
using Garvoto.Receiver.Droid.Others;
using Garvoto.Receiver.Droid.Plugins;
using Garvoto.Receiver.Droid.Receivers;
using WifiConfiguration = Android.Net.Wifi.WifiConfiguration;

namespace Garvoto.Receiver.Droid.Server
{
    public class Connectivity
    {
        /// <summary>
        /// Shared by all callers and replaced on each scan. The scan method returns results only if
        /// something calls Set on it within the two waits, and nothing in this class calls Set.
        /// </summary>
        public static AutoResetEvent WaitReceiver;
        /// <summary>
        /// Returns null when there is no active network, and each check below treats that as not
        /// connected.
        /// </summary>
        public static NetworkInfo GetNetworkInfo(Context context) => ((ConnectivityManager)context.GetSystemService(Context.ConnectivityService)).ActiveNetworkInfo;
        public static bool IsConnected(Context context)
        {
            var ntwkInfo = GetNetworkInfo(context);
            return ntwkInfo != null && ntwkInfo.IsConnected;
        }
        public static bool IsConnectedWifi(Context context)
        {
            var ntwkInfo = GetNetworkInfo(context);
            return ntwkInfo != null && ntwkInfo.IsConnected && ntwkInfo.Type == ConnectivityType.Wifi;
        }

        /// <summary>
        /// Android reports the current SSID wrapped in double quotes, so ssid "Home" matches only a
        /// reported "\"Home\"". A null reported SSID makes the comparison false instead of
        /// throwing.
        /// </summary>
        public static bool IsConnectedWifi(Context context, string ssid)
        {
            var ntwkInfo = GetNetworkInfo(context);
            var wifiInfo = ((Android.Net.Wifi.WifiManager)context.GetSystemService(Context.WifiService)).ConnectionInfo;
            if (ntwkInfo != null && ntwkInfo.IsConnected && wifiInfo != null && wifiInfo.SSID?.Equals("\"" + ssid + "\"") == true)
                return ntwkInfo.Type == ConnectivityType.Wifi;
            return false;
        }

        public static bool IsConnectedMobile(Context context)
        {
            var ntwkInfo = GetNetworkInfo(context);
            return ntwkInfo != null && ntwkInfo.IsConnected && ntwkInfo.Type == ConnectivityType.Mobile;
        }

        /// <summary>
        /// Runs the shell ping binary for one packet to a fixed public host and blocks until it
        /// exits. Only exit code 0 counts as reachable, and a process that fails to start returns
        /// false. Unlike the other checks, this is an instance method.
        /// </summary>
        public bool IsInternetAvailable()
        {
            var runtime = Java.Lang.Runtime.GetRuntime();
            try
            {
                var ipProcess = runtime.Exec("/system/bin/ping -c 1 8.8.8.8");
                var exitValue = ipProcess.WaitFor();
                return (exitValue == 0);
            }
            catch (System.Exception) { }
            return false;
        }

        /// <summary>
        /// Preseleciono un tipo de conexion, la mejor opcion es la de mayor intensidad para poder transmitir mejor
        /// </summary>
        public static List<WirelessNetworkInfo> TurnOnWifiAndSearchNetworks(Context context)
        {
            // Stays null unless the scan starts and the wait is signalled. Null therefore means no
            // results or an exception, while an empty list means the scan found nothing.
            List<WirelessNetworkInfo> wNets = null;
            try
            {
                var connManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
                var wifiManager = (Android.Net.Wifi.WifiManager)context.GetSystemService(Context.WifiService);
                // Short-circuits: SetWifiEnabled is called only when Wi-Fi is off, and its return
                // value decides whether the method goes on.
                bool wifiIsEnabled = wifiManager.IsWifiEnabled || wifiManager.SetWifiEnabled(true);
                MainActivity.GetInstance()?.GarvotoPluginJs?.ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER1");
                if (!wifiIsEnabled) return null;

                WifiNetworkScan wifiNetwork = new WifiNetworkScan();
                IntentFilter wifiNetworkConfigFilter = new IntentFilter("android.net.wifi.SCAN_RESULTS");
                // The receiver is registered before StartScan so the results broadcast for this
                // scan are not missed.
                context.RegisterReceiver(wifiNetwork, wifiNetworkConfigFilter);
                WaitReceiver = new AutoResetEvent(false);
                bool started = wifiManager.StartScan();

                MainActivity.GetInstance()?.GarvotoPluginJs?.ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER2");

                if (started)
                {
                    // Waits up to 10 s, shows a further message key, then waits another 10 s. A
                    // slow scan therefore gets about 20 s at most before the method returns null.
                    bool wait = WaitReceiver.WaitOne(10000);
                    if (!wait)
                    {
                        MainActivity.GetInstance()?.GarvotoPluginJs?.ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER3");
                        wait = WaitReceiver.WaitOne(10000);
                    }

                    if (wait)
                    {
                        // Saved networks are matched by SSID, which Android keeps in double quotes.
                        var knowNets = wifiManager.ConfiguredNetworks.Select(p => p.Ssid);
                        wNets = wifiManager.ScanResults.Select(p => new WirelessNetworkInfo()
                        {
                            Name = p.Ssid,
                            Signal = p.Level,
                            Frequency = p.GetFrequency(),
                            HaveSecurity = p.Capabilities.Contains("WPA"),
                            Know = knowNets.Contains("\"" + p.Ssid + "\"")
                        }).ToList();
                        // Names without "garvoto" get IndexOf -1 and sort last. Among matches, a
                        // later position sorts first. Ties are broken by higher frequency, so 5
                        // GHz comes before 2.4 GHz, then by stronger signal. For example,
                        // "Garvoto-A" (index 0) sorts after "My-garvoto" (index 3). A null Ssid
                        // would throw and the method would return null.
                        wNets = wNets.OrderByDescending(p => p.Name.IndexOf("garvoto", StringComparison.OrdinalIgnoreCase))
                            .ThenByDescending(p => p.Frequency)
                            .ThenByDescending(p => p.Signal).ToList();
                    }
                }
                // Reached whether or not the scan started or was signalled, so the receiver is
                // released on both the success and the timeout path.
                context.UnregisterReceiver(wifiNetwork);
                wifiNetwork.Dispose();
                return wNets;
            }
            catch (System.Exception err)
            {
                System.Console.WriteLine("APP1->Connectivity: Excepcion ConnectToWifi: " + err.Message);
                err.PrintStackTrace2();
            }
            return null;
        }

        /// <summary>
        /// Returns true once the device reports ssid as its active Wi-Fi connection. error is set
        /// to a message key only when saving, enabling or reconnecting fails. A timeout, an
        /// exception or a null ssid (StartsWith throws and is caught) return false with error null.
        /// </summary>
        public static bool ConnectToWifi(Context context, string ssid, string pass, out string error)
        {
            try
            {
                // An SSID wrapped in parentheses marks a hidden network. For example, "(Lobby)"
                // becomes "Lobby" and the profile is built with HiddenSSID set.
                bool hiddenSSID = ssid.StartsWith("(") && ssid.EndsWith(")");
                if (hiddenSSID)
                    ssid = ssid?.Replace("(", "")?.Replace(")", "");
                var connManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
                var wifiManager = (Android.Net.Wifi.WifiManager)context.GetSystemService(Context.WifiService);

                // The device is already on that network over Wi-Fi, so nothing is torn down and no
                // profile is rewritten.
                if (wifiManager.ConnectionInfo != null && wifiManager.ConnectionInfo.SSID?.Equals("\"" + ssid + "\"") == true
                    && connManager.ActiveNetworkInfo != null && connManager.ActiveNetworkInfo.Type == ConnectivityType.Wifi)
                {
                    MainActivity.GetInstance()?.GarvotoPluginJs?.ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER6");
                    error = null;
                    return true; // Ya estoy conectado
                }


                if (!wifiManager.IsWifiEnabled)
                {
                    wifiManager.SetWifiEnabled(true);
                    MainActivity.GetInstance()?.GarvotoPluginJs?.ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER1");
                }


                // Gives a radio that was just switched on a moment before it is asked to
                // disconnect and be reconfigured.
                Thread.Sleep(1000);
                wifiManager.Disconnect();
                // Removes any saved profile with the same quoted SSID first, so the new password
                // or open setting below replaces it instead of sitting beside an older entry.
                var conf = wifiManager.ConfiguredNetworks.FirstOrDefault(p => p.Ssid.Equals("\"" + ssid + "\""));
                if (conf != null)
                {
                    var removed = wifiManager.RemoveNetwork(conf.NetworkId);
                    System.Console.WriteLine("APP1 WIFI: " + removed.ToString());
                }


                WifiConfiguration wifiConfig = new Android.Net.Wifi.WifiConfiguration()
                {
                    Ssid = "\"" + ssid + "\"",
                    HiddenSSID = hiddenSSID,
                    Priority = 1,
                };
                // A null or empty pass builds an open profile with key management None. Otherwise
                // the passphrase is stored in quotes, the same way the SSID is.
                if (!string.IsNullOrEmpty(pass))
                {
                    wifiConfig.PreSharedKey = "\"" + pass + "\"";
                }
                else
                {
                    wifiConfig.StatusField = Android.Net.Wifi.WifiStatus.Enabled;
                    wifiConfig.AllowedKeyManagement.Set((int)Android.Net.Wifi.KeyManagementType.None, true);
                }
                wifiConfig.NetworkId = wifiManager.AddNetwork(wifiConfig);

                MainActivity.GetInstance()?.GarvotoPluginJs?.ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER4");
                var isSaved = wifiManager.SaveConfiguration();
                // The true argument asks the device to attempt this network now, and Reconnect
                // then starts the association.
                var isEnabled = wifiManager.EnableNetwork(wifiConfig.NetworkId, true);
                var isReconnected = wifiManager.Reconnect();
                int tries = 0;

                if (!isSaved || !isEnabled || !isReconnected)
                {
                    Thread.Sleep(1000);
                    error = "SELECTCODE_SCERROR13";
                    return false;
                }

                MainActivity.GetInstance()?.GarvotoPluginJs?.ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER6");

                // Polls every 500 ms until both the reported SSID and the active network type
                // match. A null ConnectionInfo or no active network counts as not yet connected.
                // At 25 tries (about 12.5 s) a waiting message key is shown, and at 50 tries
                // (about 25 s) the method gives up.
                while (wifiManager.ConnectionInfo?.SSID != ("\"" + ssid + "\"") || connManager.ActiveNetworkInfo?.Type != ConnectivityType.Wifi)
                {
                    Thread.Sleep(500);
                    tries++;
                    if (tries == 25)
                        MainActivity.GetInstance()?.GarvotoPluginJs?.ExecuteFromNative("SelectCode", "showMessageFromSystem", "SELECTCODE_SCMSGUSER7");
                    if (tries == 50)
                    {
                        error = null;
                        return false;
                    }
                }
                Thread.Sleep(500);
                error = null;
                return true;
            }
            catch (System.Exception err)
            {
                System.Console.WriteLine("APP1->Connectivity: Excepcion ConnectToWifi: " + err.Message);
                err.PrintStackTrace2();
                error = null;
                return false;
            }

        }

    }
}
