// Stand-in for the Android platform (Mono.Android): Android.OS device services (power, vibrator, battery, storage).
using System.IO;
using Android.Content;
using Android.Host;

namespace Android.OS
{
    public enum ThreadPriority { UrgentAudio = -19 }

    public enum WakeLockFlags { Partial = 1 }

    public sealed class PowerManager : Java.Lang.Object
    {
        public bool IsScreenOn => (bool?)AndroidHost.Device("Screen", "On") ?? false;
        /// <summary>
        /// The level flags are ignored in this stub, and the lock only counts acquires and
        /// releases, keeping nothing awake; on Android a partial wake lock keeps the CPU running
        /// while held.
        /// </summary>
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(tag);

        // Reference counted, as by default: held while acquires outnumber releases.
        public sealed class WakeLock : Android.Net.Wifi.WifiManager.Lock { internal WakeLock(string tag) : base(tag) { } }
    }

    // Each vibration is recorded in AndroidHost.Vibrations (milliseconds).
    public sealed class Vibrator : Java.Lang.Object
    {
        public void Vibrate(long milliseconds) { lock (AndroidHost.Vibrations) AndroidHost.Vibrations.Add(milliseconds); }
    }

    public enum BatteryStatus { Unknown = 1, Charging = 2, Discharging = 3, NotCharging = 4, Full = 5 }

    public enum BatteryPlugged { Ac = 1, Usb = 2, Wireless = 4 }

    public static class BatteryManager
    {
        public const string ExtraStatus = "status", ExtraPlugged = "plugged", ExtraLevel = "level", ExtraScale = "scale";

        // The sticky ACTION_BATTERY_CHANGED from "Device":{"Battery":{"Level","Scale","Status","Plugged"}} (names of BatteryStatus/BatteryPlugged).
        internal static Intent StickyIntent()
        {
            var i = new Intent(Intent.ActionBatteryChanged);
            var b = AndroidHost.Device("Battery");
            if (b == null) return i;
            if (b["Level"] != null) i.PutExtra(ExtraLevel, (int)b["Level"]);
            if (b["Scale"] != null) i.PutExtra(ExtraScale, (int)b["Scale"]);
            if (b["Status"] != null) i.PutExtra(ExtraStatus, (int)System.Enum.Parse<BatteryStatus>((string)b["Status"], true));
            string plugged = (string)b["Plugged"];
            i.PutExtra(ExtraPlugged, string.IsNullOrEmpty(plugged) || plugged == "None" ? 0 : (int)System.Enum.Parse<BatteryPlugged>(plugged, true));
            return i;
        }
    }

    // External storage is <DataFolder>/external, mounted while that folder exists.
    public static class Environment
    {
        public const string MediaMounted = "mounted", MediaRemoved = "removed";
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Path.Combine(AndroidHost.DataFolder, "external"));
        public static string ExternalStorageState => Directory.Exists(ExternalStorageDirectory.Path) ? MediaMounted : MediaRemoved;
    }
}
