/*
 * Mutes and restores the app's audio output around phone calls. The started service registers one
 * static CallStateListener with the TelephonyManager. The listener turns the AudiCall output state
 * off while a call rings or is active, and turns it back on when the line goes idle. OnDestroy
 * detaches and releases the listener so a later start registers a fresh one.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Telephony;
using System;
using Garvoto.Commons;
using Garvoto.Commons.Components;
using Garvoto.Receiver.Droid.Receivers;
using Garvoto.Receiver.Droid.Utils;

namespace Garvoto.Receiver.Droid.Services
{
    [Service(Name = "com.garvoto.receiver.calldetectservice")]
    public class CallDetectService : Service
    {
        public CallDetectService() { }

        private static CallStateListener _calls = null;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            try
            {
                // The static null check stops repeated start commands from registering a second
                // listener.
                if (_calls == null)
                {
                    _calls = new CallStateListener();
                    TelephonyManager manager = (TelephonyManager)GetSystemService("phone");
                    manager?.Listen(_calls, PhoneStateListenerFlags.CallState);
                    BaseLogger.Log("APP1->CallDetectService: OnStartCommand Service Started");
                }
                return base.OnStartCommand(intent, flags, startId);
            }
            catch (Exception)
            {
                // A failure during registration returns NotSticky, so the system does not recreate
                // the service by itself after it is killed.
                return StartCommandResult.NotSticky;
            }
        }

        public override void OnDestroy()
        {
            TelephonyManager manager = (TelephonyManager)GetSystemService("phone");
            // The listener is detached first, then disposed and cleared, so the next
            // OnStartCommand sees null and registers anew.
            manager?.Listen(_calls, PhoneStateListenerFlags.None);
            _calls?.Dispose();
            _calls = null;
            manager?.UnregisterFromRuntime();
            StopSelf();
            base.OnDestroy();
        }

        public override IBinder OnBind(Intent intent) { return null; }
    }

    public class CallStateListener : PhoneStateListener
    {
        public override void OnCallStateChanged(CallState state, string incomingNumber)
        {
            switch (state)
            {
                case CallState.Idle:
                    BaseLogger.Log("APP1->CallDetectService: Finished call");
                    // Does nothing when GarvotoDeviceResources has no instance.
                    GarvotoDeviceResources.GetInstance?.SetOutputState(true, TypeOutputState.AudiCall);
                    break;
                case CallState.Ringing:
                case CallState.Offhook:
                    BaseLogger.Log("APP1->CallDetectService: Incoming call from: " + incomingNumber);
                    GarvotoDeviceResources.GetInstance?.SetOutputState(false, TypeOutputState.AudiCall);
                    break;
            }
        }
    }
}
