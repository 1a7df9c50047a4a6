/*
 * Sorts a Wi-Fi scan result into a band: frequencies above 3000 MHz report 5000, and anything
 * else, or an error reading the value, reports 2400.
 */
using System;

namespace Garvoto.Receiver.Droid.Others
{
    public static class Extensions
    {
        public static int GetFrequency(this Android.Net.Wifi.ScanResult result)
        {
            try
            {
                if (result.Frequency > 3000)
                    return 5000;
                else
                    return 2400;
            }
            catch (Exception)
            {
                return 2400;
            }
        }
    }
}
