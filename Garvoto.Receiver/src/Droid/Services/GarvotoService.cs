/*
 * Runs a foreground service that other components bind to through a Messenger. The constructor
 * wraps a ServiceController handler in GarvotoMessenger, and OnBind returns that messenger's
 * binder and stores any reply Messenger sent in the bind extras. Incoming messages are parsed as
 * JSON and logged by type. A start command or a bind with extras posts the persistent
 * notification, and unbind or destroy clears the _started flag, removes the notification and stops
 * the service. The notification is built with the legacy constructor up to API 20, with the
 * builder and no channel up to API 25, and with a created channel from API 26.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.Annotation;
using Android.Graphics;
using Android.Net;
using Java.IO;
using System;
using Java.Util;
using Garvoto.Receiver.Droid.Receivers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Android.Views.InputMethods;
using Android.Views;
using System.Text;
using static Android.App.ActivityManager;
using AlertDialog = Android.App.AlertDialog;
using Android.Media;
using Android.Provider;
using Android.Telephony;
using Android;
using Garvoto.Commons.Components;

namespace Garvoto.Receiver.Droid.Services
{
    [Service, IntentFilter(new String[] { "com.garvoto.receiver.service" })]
    public class GarvotoService : Android.App.Service
    {
        object _started;
        // Receives messages from bound clients, and its binder is the one OnBind hands back.
        public Messenger GarvotoMessenger;
        public Messenger OutGarvotoMessenger;
        // Bundle key under which each incoming message carries its JSON payload.
        public static string Data = "GarvotoData";

        public GarvotoService()
        {
            GarvotoMessenger =  new Messenger(new ServiceController());
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            System.Console.WriteLine("APP1->GarvotoService OnStartCommand");
            // The field _started acts as a flag, so repeated start commands raise the foreground
            // notification only once until unbind or destroy clears it.
            if (_started != null)
                return base.OnStartCommand(intent, flags, startId);

            _started = new object();
            StartServiceInForeground();
            return base.OnStartCommand(intent, flags, startId);
        }

        public override IBinder OnBind(Intent intent)
        {
            var data = intent.Extras;
            // Only a bind that carries extras moves the service to the foreground and replaces
            // OutGarvotoMessenger. A missing MESSENGER entry sets the field to null, and a bind
            // without extras leaves it unchanged.
            if (data != null)
            {
                StartServiceInForeground();
                OutGarvotoMessenger = (Messenger)data.Get("MESSENGER");
            }
            return GarvotoMessenger.Binder;
        }

        public override bool OnUnbind(Intent intent)
        {
            // Clearing the flag lets the next OnStartCommand post the notification again.
            // StopForeground(true) also removes the notification. Returning the base result, which
            // is false, means OnRebind is not called on a later bind.
            _started = null;
            StopForeground(true);
            StopSelf();
            System.Console.WriteLine("APP1->GarvotoService: OnUnbind");
            return base.OnUnbind(intent);
        }

        public override void OnDestroy()
        {
            _started = null;
            StopForeground(true);
            StopSelf();
            base.OnDestroy();
            System.Console.WriteLine("APP1->GarvotoService: Destroyed");
        }

        #region  StartForeground

        /// <summary>
        /// Use modern Notification API (requires higher than API 20)
        /// Use Notification API up to API 20
        /// </summary>
        private void StartServiceInForeground()
        {
            // KitkatWatch is API 20, so API 21 and above take the builder path.
            if (Android.OS.Build.VERSION.SdkInt <= Android.OS.BuildVersionCodes.KitkatWatch)
            {
                System.Console.WriteLine("APP1->GarvotoService: VERSION 4");
                StartServiceInForegroundv4();
                return;
            }
            // Notification channels exist only from API 26. Below that the empty id is never used,
            // because the builder without a channel is chosen.
            string channelId = Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O ? createNotificationChannel("garvoto_service", "Garvoto Service") : "";
            Intent notificationIntent = new Intent(this, typeof(MainActivity));
            notificationIntent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTask);
            // Request code 0 and no extras. Tapping the notification opens MainActivity, and
            // SingleTop reuses an instance that is already at the top.
            PendingIntent pendingIntent = PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.Immutable);
            
            Intent endintent = new Intent(this, typeof(MainActivity));
            endintent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTask);
            endintent.PutExtra("ACTION", "Exit");
            endintent.PutExtra("ACTIONID", 1);
            // Request code 1 keeps it apart from the content intent (0), whose extras stay empty.
            // UpdateCurrent makes the Exit and ACTIONID extras replace any from an earlier
            // matching PendingIntent.
            PendingIntent endPendingIntent = PendingIntent.GetActivity(this, 1, endintent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

            Bitmap bitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ic_foreground);         


            try
            {
                Android.App.Notification notification = (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O ? new Notification.Builder(this, channelId) : new Notification.Builder(this))
                .SetContentTitle(Resources.GetString(Resource.String.ncontitle))
                .SetContentText(Resources.GetString(Resource.String.ncontext))
                .SetContentIntent(pendingIntent)
                .AddAction(new Android.App.Notification.Action(Resource.Drawable.close, Resources.GetString(Resource.String.close), endPendingIntent))
                .SetLargeIcon(bitmap)
                .SetSmallIcon(Resource.Drawable.ic_small)
                .Build();

                // Both foreground paths use id 64, so a repeated call replaces the same
                // notification instead of adding another. Exceptions from building or starting are
                // logged, and the service then runs without foreground status.
                this.StartForeground(64, notification);
            }
            catch (System.Exception ex)
            {
                BaseLogger.Log(ex, "StartServiceInForeground");
            }

            
        }

        /// <summary>
        /// For API versions up to 20
        /// </summary>
        private void StartServiceInForegroundv4()
        {
            Intent notificationIntent = new Intent(this, typeof(MainActivity));
            notificationIntent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTask);
            Bitmap bitmap = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ic_foreground);
            PendingIntent pendingIntent = PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.Immutable);
            var notification = new Android.App.Notification(Resource.Drawable.ic_small, "garvoto") { LargeIcon = bitmap };
            notification.SetLatestEventInfo(this, Resources.GetString(Resource.String.ncontitle), Resources.GetString(Resource.String.ncontext), pendingIntent);
            base.StartForeground(64, notification);
        }

        /// <summary>
        /// For "Android 8.0.0 (API 26)" or Higher
        /// </summary>
        [RequiresApi(Api = 26)]
        private string createNotificationChannel(string channelId, string channelName)
        {
            // Importance None keeps this channel's notifications out of the shade. Creating a
            // channel whose id already exists does not add a second channel.
            var chan = new NotificationChannel(channelId, channelName, NotificationImportance.None);
            chan.LightColor = Color.Blue;
            chan.LockscreenVisibility = NotificationVisibility.Private;
            NotificationManager service = GetSystemService(Context.NotificationService) as NotificationManager;
            service.CreateNotificationChannel(chan);
            return channelId;
        }
        #endregion

        private class ServiceController : Handler
        {
            public override void HandleMessage(Message msg)
            {
                try
                {
                    // Each message carries a JSON string under the "GarvotoData" key with a "Type"
                    // property. A missing key, invalid JSON or a missing Type throws and the
                    // message is dropped.
                    var action = msg.Data.GetString(Data);
                    JObject message = JObject.Parse(action);
                    // The parsed type is only logged and nothing is dispatched on it. Any failure
                    // is swallowed with no log entry.
                    string type = message["Type"].ToObject<string>();
                    BaseLogger.Log("APP1->GarvotoService: Action Received-> " + action + " Type: " + type);

                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Wraps a GarvotoService so that a bound caller in the same process can reach the instance.
    /// </summary>
    public class ServicioGarvotoBinder : Binder
    {
        readonly GarvotoService _service;

        /// <summary>
        /// Holds the given instance unchanged, and GetServicioGarvoto returns it as is.
        /// </summary>
        public ServicioGarvotoBinder(GarvotoService service)
        {
            _service = service;
        }

        public GarvotoService GetServicioGarvoto()
        {
            return _service;
        }
    }

}
