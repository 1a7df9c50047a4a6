/*
 * Samples device health on a 10-second timer and keeps the results in one shared StatisticsDevice
 * that GetValues hands out. The constructor starts the timer, then fills an initial snapshot of
 * battery, network, screen, headset and device details on a background task after a short delay.
 * Each tick advances a counter: battery is re-read every 30 ticks, and Wi-Fi, RAM and CPU every 6,
 * with the counter wrapping after 30. GetWifiState builds a separate on-demand network summary,
 * and Dispose stops the timer.
 */
using System;

namespace Garvoto.Receiver.Droid.Utils
{
    using Android.Content;
    using Android.Media;
    using Android.Net;
    using Android.Net.Wifi;
    using Android.OS;
    using Android.Telephony;
    using Commons;
    using Commons.Components;
    using System.Linq;
    using System.Timers;
    using Xamarin.Facebook.Internal;

    /// <summary>
    /// Clase utilizada para realizar mediciones periodicas sobre todo en el sistema.
    /// </summary>
    public class Measurements : IDisposable
    {
        /// <summary>
        /// Objeto utilizado para casos de acceso concurrente.
        /// </summary>
        private readonly object _lock;
        /// <summary>
        /// Instancia de la actividad principal.
        /// </summary>
        private readonly MainActivity _activity;
        /// <summary>
        /// Estructura donde se guardan los valores de las mediciones realizadas.
        /// </summary>
        private readonly StatisticsDevice _values;
        /// <summary>
        /// Temporizador que indica las mediciones a realizar.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Intervalo de cada cuanto se realizaran mediciones.
        /// </summary>
        private const int TimerInterval = 10000;
        /// <summary>
        /// Counts of 10-second ticks: battery is read every 30 ticks (300 s), Wi-Fi every 6 (60 s),
        /// and RAM with CPU every 6 (60 s).
        /// </summary>
        private const int ValueCounterBatteryMeasure = 30;
        private const int ValueCounterWifiMeasure = 6;
        private const int ValueCounterCpuAndMemMeasure = 6;
        /// <summary>
        /// Starts at 1, so the first Wi-Fi, RAM and CPU readings come at the sixth tick and the
        /// first battery reading at the thirtieth.
        /// </summary>
        private int _counter = 1;

        private readonly int _maxCounterValue;
        private bool _sendingData;

        public Measurements()
        {
            _lock = new object();
            _values = new StatisticsDevice();
            // The largest per-measure period sets the counter's wrap point: the counter cycles
            // 1..30, so each measure's period is reached.
            _maxCounterValue = new[] { ValueCounterBatteryMeasure, ValueCounterWifiMeasure, ValueCounterCpuAndMemMeasure}.Max();
            // MainActivity must exist when this runs; the stored reference is used by every later
            // measurement.
            _activity = MainActivity.GetInstance();
            _timer = new Timer(TimerInterval);
            _timer.Elapsed += _timer_Elapsed;
            // The timer starts before the initial snapshot is taken, but its first periodic
            // measurement comes much later than the 1000 ms delay below.
            _timer.Start();

            // Initial states are read on a background task after a 1000 ms pause. An exception
            // there is only printed, and every field not yet set keeps its default.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    System.Threading.Thread.Sleep(1000);
                    SetInitialStates();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("APP1->Exception Measurements: " + ex.Message);
                    ex.PrintStackTrace2();
                }
            });
        }

        /// <summary>
        /// Obtiene el valor de las mediciones recopiladas durante la ejecución del sistema.
        /// </summary>
        /// <returns>Valor de las mediciones.</returns>
        public StatisticsDevice GetValues(bool sendData = false)
        {
            // Returns the shared live object rather than a copy, so callers see later measurements
            // and may write to it, as SetOutputState does; reads here take no lock.
            return _values;
        }

        /// <summary>
        /// Método que setea el estado inicial de Batería y Red Wifi.
        /// </summary>
        private void SetInitialStates()
        {
            //==================================================================================================
            //BATTERY.
            //==================================================================================================
            var iFilter = new IntentFilter(Intent.ActionBatteryChanged);

            // ReSharper disable once InvalidXmlDocComment
            var aBatt = _activity.RegisterReceiver(/*receiver*/ null, /*filter*/ iFilter);

            // RegisterReceiver with a null receiver only returns the last sticky battery broadcast
            // and registers nothing, so the current battery intent is available at once.
            var result = MeasurementCalculations.MeasureBattery(aBatt);
            _values.BatteryInfo = result;
            _values.BatteryState = result.State;

            if (!result.State)
            {
                Console.WriteLine("APP1->SetInitialStates Notification Battery Bad 1.");
            }

            //==================================================================================================
            //WIFI Y SEÑAL DE RED.
            //==================================================================================================

            var cm = (ConnectivityManager)_activity.GetSystemService(Context.ConnectivityService);
            var wifi = (WifiManager)_activity.GetSystemService(Context.WifiService);

            // The previous WifiInfo is handed to MeasureWifi; on this first call it is whatever
            // StatisticsDevice starts with.
            var resultNetwork =  MeasurementCalculations.MeasureWifi(cm, wifi, _values?.WifiInfo);
            _values.WifiInfo = resultNetwork;
            _values.WifiState = resultNetwork.State;

            if (!resultNetwork.State)
            {
                Console.WriteLine("APP1->SetInitialStates Wifi Bad.");
            }
            else
            {
                Console.WriteLine("APP1->SetInitialStates Connection Ok.");
            }

            //==================================================================================================
            //INFORMACIÓN DE LA PANTALLA.
            //==================================================================================================
            var powerManager = (PowerManager) _activity.GetSystemService(Context.PowerService);
            _values.ScreenState = powerManager.IsScreenOn;

            // Set to true unconditionally; nothing in this class changes it afterwards.
            _values.ForegroundState = true;

            //==================================================================================================
            //INFORMACIÓN AUDIFONOS (JACKS).
            //==================================================================================================
            var audioManager = (AudioManager) _activity.GetSystemService(Context.AudioService);
            _values.HeadsetPlugState = audioManager.WiredHeadsetOn;
            // Bluetooth counts as connected when either A2DP or SCO audio is on.
            _values.HeadsetBtState = audioManager.BluetoothA2dpOn || audioManager.BluetoothScoOn;

            MeasurementCalculations.CalcRamUsage(_activity);
            MeasurementCalculations.CalcCpuUsage(_activity);

            //==================================================================================================
            //INFORMACIÓN DE CONFIGURACIÓN DEL DISPOSITIVO.
            //==================================================================================================

            var manager = (TelephonyManager) _activity.GetSystemService(Context.TelephonyService);

            var so = Build.VERSION.Release;
            var versionR = Build.VERSION.SdkInt;

            var display = _activity.WindowManager.DefaultDisplay;
            var size = new Android.Graphics.Point();
            display.GetSize(size);
            var width = size.X;
            var height = size.Y;

            _values.DeviceInfo.So = $" Android SDK: {versionR} ({so})";
            // Each text field falls back to "No Available" when the platform returns null.
            _values.DeviceInfo.Brand = Build.Brand ?? "No Available";
            _values.DeviceInfo.Model = Build.Model ?? "No Available";
            _values.DeviceInfo.ScreenSize =$"{width}x{height}";
            _values.DeviceInfo.Type = Build.Device ?? "No Available";
            // If any read here throws, the constructor's catch ends the task and the fields that
            // follow stay unset.
            _values.DeviceInfo.Imei = manager.DeviceId ?? "No Available";

            //==================================================================================================
            //INFORMACIÓN DEL USUARIO.
            //==================================================================================================
            _values.UserInfo.CellularCompany = manager.NetworkOperatorName ?? "No Available";
            _values.UserInfo.PhoneNumber = manager.Line1Number ?? "No Available";
        }

        /// <summary>
        /// Runs on a timer thread every 10 s, and the counter decides which measures fire. At 6,
        /// 12, 18 and 24, Wi-Fi, RAM and CPU are read; at 30 all three groups are read and the
        /// counter restarts.
        /// </summary>
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_counter%ValueCounterBatteryMeasure == 0)
            {
                var iFilter = new IntentFilter(Intent.ActionBatteryChanged);

                // ReSharper disable once InvalidXmlDocComment
                var aBatt = _activity.RegisterReceiver(/*receiver*/ null, /*filter*/ iFilter);

                var result = MeasurementCalculations.MeasureBattery(aBatt);
                // Only the writes to the shared values are locked; the measurement itself runs
                // outside the lock.
                lock (_lock)
                {
                    _values.BatteryInfo = result;
                    _values.BatteryState = result.State;
                }
            }

            if(_counter%ValueCounterWifiMeasure == 0)
            {
                var cm = (ConnectivityManager)_activity.GetSystemService(Context.ConnectivityService);
                var wifi = (WifiManager)_activity.GetSystemService(Context.WifiService);


                var resultNetwork = MeasurementCalculations.MeasureWifi(cm, wifi, _values?.WifiInfo);
                lock (_lock)
                {
                    _values.WifiInfo = resultNetwork;
                    _values.WifiState = resultNetwork.State;
                }
            }

            if (_counter%ValueCounterCpuAndMemMeasure == 0)
            {
                MeasurementCalculations.CalcRamUsage(_activity);
                MeasurementCalculations.CalcCpuUsage(_activity);
            }

            // Resetting to 0 and then incrementing to 1 below starts a new 1..30 cycle, so tick 30
            // fires once per cycle.
            if(_counter >= _maxCounterValue)
            {
                _counter = 0;
            }

            _counter++;
        }

        /// <summary>
        /// Obtiene el estado de la red wifi con sus datos especificos.
        /// </summary>
        /// <returns>Sesion de la red Wifi.</returns>
        public object GetWifiState(string action)
        {
            // Builds an on-demand summary that does not depend on the timer. The SSID, with its
            // quotes stripped, is used only when the active network is Wi-Fi; otherwise the state
            // is "No Wifi". wifiSignal is always true, and type echoes the caller's action. The
            // result is logged as JSON and returned as an anonymous object.
            var cm = (ConnectivityManager)_activity.GetSystemService(Context.ConnectivityService);
            var wifi = (WifiManager)_activity.GetSystemService(Context.WifiService);

            string ssid = "No Wifi";
            if (cm.ActiveNetworkInfo != null && cm.ActiveNetworkInfo.Type == ConnectivityType.Wifi)
            {
                ssid = wifi?.ConnectionInfo?.SSID?.Replace("\"", "") ?? "No Wifi";
            }

            // Android reports this placeholder text when the real SSID is unavailable; it is
            // mapped to "No Wifi" as well.
            if (ssid == "<unknown ssid>")
            {
                ssid = "No Wifi";
            }

            var result = new { state = ssid, wifiState = wifi?.IsWifiEnabled, wifiSignal = true, type = action };

            BaseLogger.Log("Change State of Network: " + result.JsonSerialize(), "No Info");

            return result;
        }

        /// <summary>
        /// Stops and releases the timer only; the one-off initial-state task is not cancelled.
        /// </summary>
        public void Dispose()
        {
            _timer?.Stop();
            _timer?.Dispose();
        }
    }
}
