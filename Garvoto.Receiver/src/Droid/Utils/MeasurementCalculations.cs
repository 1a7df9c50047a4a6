/*
 * Turns system state into measurement records: a battery status intent becomes an
 * InfoMeasureBattery, and the connectivity and Wi-Fi managers become an InfoMeasureWifi.
 * MeasureWifi is meant to be called again and again with its previous result, so its change and
 * disconnection counters build up from call to call. GetDeviceIpAddress supplies an address by
 * walking the network interfaces when MeasureWifi has no other source. The RAM and CPU methods
 * write straight into the activity's MeasurementsGarvoto values, so they need LoadComponents to
 * have run first.
 */
using System;
using Android.App;
using Android.Content;
using Android.Media;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Text.Format;
using Android.Util;
using Java.Lang;
using Java.Net;
using Java.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.Apache.Http.Conn.Util;
using Garvoto.Commons;
using Garvoto.Commons.Components;
using Garvoto.Receiver.Droid.Receivers;
using File = System.IO.File;
using Math = System.Math;

namespace Garvoto.Receiver.Droid.Utils
{
    /// <summary>
    /// Builds battery and network readings from system state for the measurement reports.
    /// </summary>
    public class MeasurementCalculations
    {
        
        /// <summary>
        /// A missing extra reads as -1, which matches no status or plug value, so IsCharging,
        /// UsbCharge and AcCharge all come out false.
        /// </summary>
        public static InfoMeasureBattery MeasureBattery(Intent batteryStatus) {
            InfoMeasureBattery myBattery = new InfoMeasureBattery();
            int chargePlug = batteryStatus.GetIntExtra(BatteryManager.ExtraStatus, -1);
            myBattery.IsCharging = chargePlug == (int) BatteryStatus.Charging || chargePlug == (int) BatteryStatus.Full;

            // Wireless charging matches neither Usb nor Ac, so both flags stay false.
            int plugged = batteryStatus.GetIntExtra(BatteryManager.ExtraPlugged, -1);
            myBattery.UsbCharge = plugged == (int) BatteryPlugged.Usb;
            myBattery.AcCharge = plugged == (int) BatteryPlugged.Ac;

            int levelBat = batteryStatus.GetIntExtra(BatteryManager.ExtraLevel, -1);
            int scale = batteryStatus.GetIntExtra(BatteryManager.ExtraScale, -1);

            // If the level or scale is missing, the level is reported as 50. Otherwise, for
            // example, level 45 with scale 50 gives 90.
            if (levelBat == -1 || scale == -1)
            {
                myBattery.Blevel = 50;
            }
            else
            {
                // The float cast avoids integer division. With level 2 and scale 3, integer math
                // would give 0, but here 0.666 × 100 = 66.6 is truncated to 66.
                myBattery.Blevel = (int)((float)levelBat / scale * 100.0f);
            }

            // State is true only while charging on AC power. USB charging gives false.
            myBattery.State = myBattery.IsCharging && myBattery.AcCharge;
            BaseLogger.Log($"APP1 MeasurementCalculations->MeasureBattery IsCharging:{myBattery.IsCharging}, " +
                           $"UsbCharge:{myBattery.UsbCharge}, AcCharge: {myBattery.AcCharge}, Blevel:{myBattery.Blevel}, State:{myBattery.State}");
            return myBattery;
        }
        
        /// <summary>
        /// The change and disconnection counters are carried over from lastInfo; speed and signal
        /// count as changed when they differ from lastInfo's.
        /// </summary>
        public static InfoMeasureWifi MeasureWifi(ConnectivityManager cm, WifiManager wm, InfoMeasureWifi lastInfo = null)
        {
            // With no lastInfo, every counter starts at 0.
            InfoMeasureWifi myWifi = new InfoMeasureWifi();
            if (lastInfo != null)
            {
                myWifi.CountWifiChangeSignal = lastInfo.CountWifiChangeSignal;
                myWifi.CountWifiChangeSpeed = lastInfo.CountWifiChangeSpeed;
                myWifi.CountWifiDisconnections = lastInfo.CountWifiDisconnections;
            }
            
            NetworkInfo netInfo = cm.ActiveNetworkInfo;
            // With no active network, only the carried-over counters are returned. IsConnected
            // stays false, and no disconnection is counted.
            if (netInfo == null) return myWifi;

            myWifi.IsConnected = netInfo.IsConnected;

            myWifi.IsWiFi = netInfo.Type == ConnectivityType.Wifi;
            if (myWifi.IsWiFi)
            {
                WifiInfo info = wm?.ConnectionInfo;
                // An early return here leaves the counters unchanged and the Wi-Fi fields unset.
                if (info == null)
                    return myWifi;

                // With no lastInfo, the link speed is compared with null, which is always unequal.
                // So on the first call both the speed and the signal counters go up by one.
                if (info.LinkSpeed != lastInfo?.VWifi)
                {
                    myWifi.CountWifiChangeSpeed++;
                }

                // The RSSI is mapped onto a 0–99 level. State requires a level above 60.
                if (WifiManager.CalculateSignalLevel(info.Rssi, 100) != lastInfo?.NWifi)
                {
                    myWifi.CountWifiChangeSignal++;
                }

                // The SSID comes wrapped in double quotes, for example "\"Office\"", and the
                // quotes are stripped to give Office.
                myWifi.SWifi = info.SSID?.Replace( "\"", "");
                myWifi.NWifi = WifiManager.CalculateSignalLevel(info.Rssi, 100);
                myWifi.VWifi = info.LinkSpeed;
                
                // The BSSID is preferred, with the device MAC as a fallback.
                myWifi.MacWifi = info.BSSID ?? info.MacAddress;
                try
                {
                    // If reading the frequency throws, Frecuency keeps its default and the rest of
                    // the reading goes on.
                    myWifi.Frecuency = info.Frequency;
                }
                catch (System.Exception)
                {
                }
                // The packed integer address is turned into dotted form, such as 192.168.1.20.
                myWifi.Ip = Android.Text.Format.Formatter.FormatIpAddress(info.IpAddress);
                // The threshold is strict: level 61 gives true, and level 60 gives false.
                myWifi.State = myWifi.IsConnected && myWifi.IsWiFi && myWifi.NWifi > 60;
            }
            else
            {
                // Any active network that is not Wi-Fi counts as a disconnection, for example
                // mobile data.
                myWifi.CountWifiDisconnections = myWifi.CountWifiDisconnections + 1;
                // The interface walk runs only when Utils.GotIp returns null. Otherwise Ip stays
                // unset for non-Wi-Fi networks.
                if (Utils.GotIp() == null)
                {
                    myWifi.Ip = GetDeviceIpAddress(true);
                }
            }
            return myWifi;
        }

        public static string GetDeviceIpAddress(bool useIPv4)
        {
            string ip = "0.0.0.0";
            try
            {
                IEnumeration interfaces = NetworkInterface.NetworkInterfaces;

                while (interfaces.HasMoreElements)
                {
                    IEnumeration addrs = ((Java.Net.NetworkInterface) interfaces.NextElement()).InetAddresses;

                    while (addrs.HasMoreElements)
                    {
                        InetAddress addr = (InetAddress) addrs.NextElement();

                        if (addr != null && !addr.IsLoopbackAddress)
                        {
                            // The fallback is recorded before the family check, so it can hold an
                            // address that the useIPv4 flag would reject.
                            var ipAddrStr = addr.ToString().Replace("/", "");
                            if (ipAddrStr != "127.0.0.1")
                                ip = ipAddrStr;
                            // Upper-casing makes IPv6 hex digits upper case in the returned value.
                            string sAddr = addr.HostAddress?.ToUpper();
                            if ((sAddr == null) || (sAddr == "127.0.0.1"))
                                continue;

                            bool isIPv4 = InetAddressUtils.IsIPv4Address(sAddr);
                            if (useIPv4)
                            {
                                if (isIPv4)
                                {
                                    return sAddr;
                                }
                            }
                            else
                            {
                                if (isIPv4) 
                                    continue;
                                // For IPv6, the zone suffix after '%' is cut off, so
                                // "FE80::1%WLAN0" becomes "FE80::1".
                                int delim = sAddr.IndexOf('%');
                                return delim < 0 ? sAddr : sAddr.Substring(0, delim);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ex.PrintStackTrace2(false);
            }
            return ip;
        }

        public static void CalcRamUsage(MainActivity activity)
        {
            try
            {
                ActivityManager.MemoryInfo mi = new ActivityManager.MemoryInfo();
                ActivityManager ac = (ActivityManager) activity.GetSystemService(Context.ActivityService);

                ac.GetMemoryInfo(mi);
                // 1048576 bytes is 1 MB, so RamUse reads like "1200/3800", meaning available/total
                // in MB.
                long totalMem = mi.TotalMem / 1048576L;

                // Both calls fill the same MemoryInfo object. The second call refreshes it before
                // AvailMem is read.
                ac.GetMemoryInfo(mi);
                long availableMem = mi.AvailMem / 1048576L;

                // If MeasurementsGarvoto has not been created yet, this throws. The exception is
                // caught and logged, and RamUse is not set.
                activity.MeasurementsGarvoto.GetValues(false).DeviceInfo.RamUse = $"{availableMem}/{totalMem}";
            }
            catch (System.Exception e)
            {
                BaseLogger.Log("APP1->MeasurementCalculations->CalcRamUsage: " + e.Message);
                e.PrintStackTrace2(true);
            }
        }

        public static void CalcCpuUsage(MainActivity activity)
        {
            try
            {
                activity.MeasurementsGarvoto.GetValues(false).DeviceInfo.ProcessorUse = "0";
            }
            catch (System.Exception e)
            {
                BaseLogger.Log(e, "CalcCpuUsage");
                e.PrintStackTrace2(true);
            }
        }
    }
}
