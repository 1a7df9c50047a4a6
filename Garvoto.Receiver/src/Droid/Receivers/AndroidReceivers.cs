/*
 * Receives system broadcasts and copies device state into the main activity's measurement store
 * and a device-resources singleton. OnReceive branches on the action: wired headset plug,
 * Bluetooth ACL connect and disconnect (which also switch SCO and A2DP routing on the
 * AudioManager), power and battery changes read from the sticky battery intent, connectivity and
 * Wi-Fi scan results, and screen on and off. A separate check after that chain passes volume
 * changes to the audio renderer. MainActivity.GetInstance may return null, so writes to the store
 * use null-conditional access; the singleton and AudioManager calls do not. Any exception in the
 * body is caught and logged.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Net.Wifi;
using Android.Content.PM;

using System;
using Android.Media;
using Garvoto.Commons;
using Garvoto.Receiver.Droid.Utils;

namespace Garvoto.Receiver.Droid.Receivers
{
    /// <summary>
    /// The Name sets the generated Java class name that refers to this receiver.
    /// </summary>
    [BroadcastReceiver(Name = "com.garvoto.receiver.androidreceivers")]
    public class AndroidReceivers : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                MainActivity mainApp = MainActivity.GetInstance();

                if (intent.Action.Equals(Intent.ActionHeadsetPlug))
                {
                    // The "state" extra is 0 for unplugged and 1 for plugged. A missing extra
                    // gives −1, which goes to default.
                    int state = intent.GetIntExtra("state", -1);

                    switch (state)
                    {
                        case 0:
                            Console.WriteLine("APP1->OnReceive Notification Headset Disconnect");
                            // Plug, Bluetooth and charger fields are written through
                            // GetValues(true); battery, Wi-Fi and screen fields through
                            // GetValues(false).
                            StatisticsDevice valuesHeadsetPlug = mainApp?.MeasurementsGarvoto?.GetValues(true);
                            if (valuesHeadsetPlug != null)
                            {
                                valuesHeadsetPlug.HeadsetPlugState = false;
                            }

                            GarvotoDeviceResources.GetInstance.SetOutputState(false, TypeOutputState.Plug);
                            break;
                        case 1:
                            Console.WriteLine("APP1->OnReceive Notification Headset Connected");
                            StatisticsDevice valuesHeadsetPlugConnect = mainApp?.MeasurementsGarvoto?.GetValues(true);
                            if (valuesHeadsetPlugConnect != null)
                            {
                                valuesHeadsetPlugConnect.HeadsetPlugState = true;
                            }

                            GarvotoDeviceResources.GetInstance.SetOutputState(true, TypeOutputState.Plug);
                            break;
                        default:
                            Console.WriteLine("APP1->OnReceive Notification Headset Undefined");
                            // An unknown state is reported as disconnected, but the store is not
                            // changed.
                            GarvotoDeviceResources.GetInstance.SetOutputState(false, TypeOutputState.Plug);
                            break;
                    }
                }
                else if (intent.Action.Equals(BluetoothDevice.ActionAclConnected))
                {
                    Console.WriteLine("APP1->OnReceive Change State Headphones Bt: Connected");
                    StatisticsDevice valuesHeadsetPlugConnect = mainApp?.MeasurementsGarvoto?.GetValues(true);
                    if (valuesHeadsetPlugConnect != null)
                    {
                        valuesHeadsetPlugConnect.HeadsetBtState = true;
                    }

                    // Runs for any ACL connection, with no check of the device type. SCO is
                    // started and both A2DP and SCO routing are switched on.
                    AudioManager audioManager = (AudioManager)context.GetSystemService(Context.AudioService);
                    audioManager.StartBluetoothSco();
                    audioManager.BluetoothA2dpOn = true;
                    audioManager.BluetoothScoOn = true;

                    GarvotoDeviceResources.GetInstance.SetOutputState(true, TypeOutputState.Bt);
                }
                else if (intent.Action.Equals(BluetoothDevice.ActionAclDisconnected))
                {
                    Console.WriteLine("APP1->OnReceive Change State Headphones Bt: Disconnected");
                    StatisticsDevice valuesHeadsetPlugDisConnect = mainApp?.MeasurementsGarvoto?.GetValues(true);
                    if (valuesHeadsetPlugDisConnect != null)
                    {
                        valuesHeadsetPlugDisConnect.HeadsetBtState = false;
                    }

                    // Reverses the connect branch: stops SCO and switches both routes off.
                    AudioManager audioManager = (AudioManager)context.GetSystemService(Context.AudioService);
                    audioManager.StopBluetoothSco();
                    audioManager.BluetoothA2dpOn = false;
                    audioManager.BluetoothScoOn = false;

                    GarvotoDeviceResources.GetInstance.SetOutputState(false, TypeOutputState.Bt);
                }
                else if (intent.Action.Equals(Intent.ActionPowerConnected) || intent.Action.Equals(Intent.ActionPowerDisconnected))
                {
                    IntentFilter fil = new IntentFilter(Intent.ActionBatteryChanged);
                    // RegisterReceiver with a null receiver returns the current sticky
                    // ACTION_BATTERY_CHANGED intent without registering anything, and that intent
                    // is then measured.
                    InfoMeasureBattery powerMeasure = MeasurementCalculations.MeasureBattery(context.RegisterReceiver(null, fil));
                    if (mainApp?.MeasurementsGarvoto != null)
                    {
                        mainApp.MeasurementsGarvoto.GetValues(false).BatteryInfo = powerMeasure;
                        mainApp.MeasurementsGarvoto.GetValues(false).BatteryState = powerMeasure.State;
                        // Only plugging or unplugging power updates the charger state; the
                        // low/okay branch below does not.
                        mainApp.MeasurementsGarvoto.GetValues(true).ChargerPlugState = powerMeasure.AcCharge;
                    }

                    if (!powerMeasure.State)
                    {
                        Console.WriteLine("APP1->OnReceive Notification Battery Bad 1.");
                    }
                }
                else if (intent.Action.Equals(Intent.ActionBatteryLow) || intent.Action.Equals(Intent.ActionBatteryOkay))
                {
                    // Same battery read as the power branch, but without the charger state; "Low
                    // Battery" is logged only for ACTION_BATTERY_LOW.
                    IntentFilter fil = new IntentFilter(Intent.ActionBatteryChanged);
                    InfoMeasureBattery powerMeasure = MeasurementCalculations.MeasureBattery(context.RegisterReceiver(null, fil));
                    if (mainApp?.MeasurementsGarvoto != null)
                    {
                        mainApp.MeasurementsGarvoto.GetValues(false).BatteryInfo = powerMeasure;
                        mainApp.MeasurementsGarvoto.GetValues(false).BatteryState = powerMeasure.State;
                    }

                    if (intent.Action.Equals(Intent.ActionBatteryLow))
                    {
                        Console.WriteLine("APP1->OnReceive Notification Low Battery.");
                    }

                    if (!powerMeasure.State)
                    {
                        Console.WriteLine("APP1->OnReceive Notification Battery Bad 2.");
                    }
                }
                else if (intent.Action.Equals(Android.Net.ConnectivityManager.ConnectivityAction)
                    || intent.Action.Equals(WifiManager.ScanResultsAvailableAction))
                {
                    Android.Net.ConnectivityManager connectivityManager = (Android.Net.ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
                    Android.Net.Wifi.WifiManager wiFiManager = (Android.Net.Wifi.WifiManager)context.GetSystemService(Context.WifiService);
                    // Posts the network list update to the UI thread before the Wi-Fi measurement
                    // below.
                    searchNetworks(intent.Action);
                    
                    // The previous WifiInfo is passed in, or null when there is no main activity
                    // or store.
                    InfoMeasureWifi internetMeasure = MeasurementCalculations.MeasureWifi(connectivityManager, wiFiManager, mainApp?.MeasurementsGarvoto?.GetValues(false)?.WifiInfo);
                    if (mainApp?.MeasurementsGarvoto != null)
                    {
                        mainApp.MeasurementsGarvoto.GetValues(false).WifiInfo = internetMeasure;
                        mainApp.MeasurementsGarvoto.GetValues(false).WifiState = internetMeasure.State;
                    }

                    if (!internetMeasure.State)
                    {
                        Console.WriteLine("APP1->OnReceive Notification Wifi Bad.");
                    }
                    else
                    {
                        Console.WriteLine("APP1->OnReceive Notification Connection Ok.");
                    }
                }
                else if (intent.Action.Equals(Intent.ActionScreenOn))
                {
                    Console.WriteLine("APP1->OnReceive Change State Screen On");
                    StatisticsDevice valuesScreenOn = mainApp?.MeasurementsGarvoto?.GetValues(false);
                    if (valuesScreenOn != null)
                    {
                        valuesScreenOn.ScreenState = true;
                    }
                }
                else if (intent.Action.Equals(Intent.ActionScreenOff))
                {
                    Console.WriteLine("APP1->OnReceive Change State Screen Off");
                    StatisticsDevice valuesScreenOff = mainApp?.MeasurementsGarvoto?.GetValues(false);
                    if (valuesScreenOff != null)
                    {
                        valuesScreenOff.ScreenState = false;
                    }
                }


                // A separate if, not part of the else-if chain. The casts unbox the extras, so a
                // missing extra throws and reaches the catch below.
                if (intent.Action.Equals("android.media.VOLUME_CHANGED_ACTION"))
                {
                    Android.Media.Stream streamType = (Android.Media.Stream)(int)intent.Extras.Get("android.media.EXTRA_VOLUME_STREAM_TYPE");
                    int volumeValue = (int)intent.Extras.Get("android.media.EXTRA_VOLUME_STREAM_VALUE");
                    int volumeValuePrev = (int)intent.Extras.Get("android.media.EXTRA_PREV_VOLUME_STREAM_VALUE");

                    mainApp?.AudioClientGarvoto?.GetAudioRender?.SetVolumeKey(volumeValue, volumeValuePrev, streamType, false);
                }
            }
            catch (Exception e)
            {
                Commons.Components.BaseLogger.Log(e, "APP1 => OnReceive");
            }
        }

        /// <summary>
        /// Sends the store's Wi-Fi state for this action to the JavaScript plugin on the UI thread.
        /// It does nothing when no main activity exists.
        /// </summary>
        void searchNetworks(string action)
        {
            MainActivity mainApp = MainActivity.GetInstance();
            mainApp?.RunOnUiThread(() =>
            {
                mainApp.GarvotoPluginJs?.ChangeStateNetworks(mainApp.MeasurementsGarvoto?.GetWifiState(action));
            });
        }
    }
}
