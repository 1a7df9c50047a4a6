/*
 * Signals Connectivity.WaitReceiver when a Wi-Fi scan-results broadcast arrives, releasing a
 * waiter; other actions and a null handle are ignored.
 */
using System;

using Android.App;
using Android.Content;
using Garvoto.Receiver.Droid.Server;

namespace Garvoto.Receiver.Droid.Receivers
{
    public class WifiNetworkScan : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == Android.Net.Wifi.WifiManager.ScanResultsAvailableAction)
            {
                Connectivity.WaitReceiver?.Set();
            }
        }
    }
}
