/*
 * Battery and Wi-Fi readings of a device, each ending in its own State flag. The Wi-Fi reading
 * also carries counts of disconnections and of speed and signal changes.
 */
using System;

namespace Garvoto.Commons
{
    public class InfoMeasureBattery
    {
        public bool IsCharging { get; set; }
        public bool UsbCharge { get; set; }
        public bool AcCharge { get; set; }
        public int Blevel { get; set; }
        public bool State { get; set; }
    }

    [Serializable]
    public class InfoMeasureWifi
    {
        public bool IsConnected { get; set; }
        public bool IsWiFi { get; set; }
        public string SWifi { get; set; }
        public int NWifi { get; set; }
        public int VWifi { get; set; }
        /// <summary>
        /// These counts are plain settable ints; this class never increments them itself.
        /// </summary>
        public int CountWifiDisconnections { get; set; }
        public int CountWifiChangeSpeed { get; set; }
        public int CountWifiChangeSignal { get; set; }
        public string MacWifi { get; set; }
        public int Frecuency { get; set; }
        public string Ip { get; set; }
        public bool State { get; set; }
    }
}
