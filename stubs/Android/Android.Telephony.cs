// Stand-in for the Android platform (Mono.Android): Android.Telephony (call state listeners, phone values).
using System.Collections.Generic;
using Android.Host;
using Android.OS;

namespace Android.Telephony
{
    public enum CallState { Idle = 0, Ringing = 1, Offhook = 2 }

    [System.Flags]
    public enum PhoneStateListenerFlags { None = 0, CallState = 32 }

    public class PhoneStateListener : Java.Lang.Object
    {
        public virtual void OnCallStateChanged(CallState state, string incomingNumber) { }
    }

    // Values from "Device":{"Telephony":{"DeviceId","NetworkOperatorName","Line1Number"}}; the call state comes from AndroidHost.SetCallState.
    public sealed class TelephonyManager : Java.Lang.Object
    {
        private static readonly List<PhoneStateListener> Listeners = new List<PhoneStateListener>();
        private static string _number;

        public static CallState State { get; private set; }
        /// <summary>
        /// Unlike Android, this stub reads the device id and line number without any permission
        /// check, while Android throws a SecurityException when the app lacks the READ_PHONE_STATE
        /// permission.
        /// </summary>
        public string DeviceId => (string)AndroidHost.Device("Telephony", "DeviceId");
        public string NetworkOperatorName => (string)AndroidHost.Device("Telephony", "NetworkOperatorName");
        public string Line1Number => (string)AndroidHost.Device("Telephony", "Line1Number");

        // Listening for the call state tells the listener the current state at once, as the platform does; None stops it.
        public void Listen(PhoneStateListener listener, PhoneStateListenerFlags events)
        {
            if (listener == null) return;
            lock (Listeners)
            {
                Listeners.Remove(listener);
                if ((events & PhoneStateListenerFlags.CallState) == 0) return;
                Listeners.Add(listener);
            }
            var s = State;
            new Handler().Post(() => listener.OnCallStateChanged(s, _number ?? ""));
        }

        internal static void Set(CallState state, string number)
        {
            State = state;
            _number = number;
            List<PhoneStateListener> l;
            lock (Listeners) l = new List<PhoneStateListener>(Listeners);
            foreach (var x in l) new Handler().Post(() => x.OnCallStateChanged(state, number ?? ""));
        }

        internal static void Reset() { lock (Listeners) Listeners.Clear(); State = CallState.Idle; _number = null; }
    }
}
