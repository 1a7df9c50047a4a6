// Stand-in for the Android platform (Mono.Android): the host's side of the stand-in device (settings, launch, events, records, the crop screen).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace Android.Host
{
    public static class AndroidHost
    {
        private static string _folder = Directory.GetCurrentDirectory();
        private static readonly List<(Context ctx, BroadcastReceiver r, IntentFilter f)> Receivers = new List<(Context, BroadcastReceiver, IntentFilter)>();
        private static readonly List<Activity> Activities = new List<Activity>();
        private static readonly Dictionary<Type, Service> Running = new Dictionary<Type, Service>();
        private static readonly Dictionary<int, (Activity a, Intent asked)> Requests = new Dictionary<int, (Activity, Intent)>();
        private static readonly Dictionary<string, Java.Lang.Object> SystemServices = new Dictionary<string, Java.Lang.Object>();
        private static int _startId;

        public static JObject Settings { get; private set; } = new JObject();

        public static void Configure(string settingsFile)
        {
            _folder = Path.GetDirectoryName(Path.GetFullPath(settingsFile));
            Settings = JObject.Parse(File.ReadAllText(settingsFile));
        }

        // Absolute path of a path setting (relative to the settings file's folder), or null.
        public static string SettingPath(string key)
        {
            string v = (string)Settings[key];
            return string.IsNullOrEmpty(v) ? null : Path.GetFullPath(Path.Combine(_folder, v));
        }

        // A value of the device state: Settings["Device"][path...], or null.
        public static JToken Device(params string[] path)
        {
            lock (Sync)
            {
                JToken t = Settings["Device"];
                foreach (var p in path) t = t is JObject o ? o[p] : null;
                return t is JValue { Type: JTokenType.Null } ? null : t;
            }
        }

        // Guards the device state, which the stand-in's managers change from app threads.
        internal static readonly object Sync = new object();

        // The device state object at path, created when missing (for state the device itself changes).
        internal static JObject DeviceObject(params string[] path)
        {
            lock (Sync)
            {
                JObject o = Settings["Device"] as JObject ?? (JObject)(Settings["Device"] = new JObject());
                foreach (var p in path) o = o[p] as JObject ?? (JObject)(o[p] = new JObject());
                return o;
            }
        }

        internal static string DataFolder => SettingPath("DataFolder") ?? Path.Combine(_folder, "data");
        internal static Assembly AppAssembly { get; private set; }
        internal static Application App { get; } = new Application();

        // The manifest's package (Properties/AndroidManifest.xml beside the resources), else the app assembly's name.
        internal static string PackageName
        {
            get
            {
                string manifest = AppAssembly == null ? null : Path.Combine(Android.Content.Res.Resources.Folder, "..", "Properties", "AndroidManifest.xml");
                return manifest != null && File.Exists(manifest) ? (string)XDocument.Load(manifest).Root.Attribute("package")
                    : AppAssembly?.GetName().Name.ToLowerInvariant();
            }
        }

        public static bool ProcessKilled { get; private set; }
        public static event Action Killed;
        public static List<Intent> StartedActivities { get; } = new List<Intent>();
        public static List<long> Vibrations { get; } = new List<long>();
        public static Dictionary<int, Notification> Notifications { get; } = new Dictionary<int, Notification>();
        public static List<Dialog> Dialogs { get; } = new List<Dialog>();
        public static IReadOnlyList<Service> Services { get { lock (Running) return Running.Values.ToList(); } }

        internal static void RaiseKilled() { ProcessKilled = true; Killed?.Invoke(); }
        internal static void RaiseUncaught(Exception e) => Console.Error.WriteLine("Uncaught on the UI thread: " + e);

        // Runs the action on the UI thread and waits for it; exceptions come back to the caller.
        public static void RunOnUi(Action action)
        {
            if (Looper.MyLooper() != null) { action(); return; }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Looper.MainLooper.Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } }, 0);
            done.Wait();
            if (error != null) throw new TargetInvocationException(error);
        }

        // Waits until the UI thread has nothing due; false on timeout.
        public static bool WaitIdle(int timeoutMs = 10000)
        {
            var end = System.Environment.TickCount64 + timeoutMs;
            while (!Looper.MainLooper.Idle) { if (System.Environment.TickCount64 > end) return false; Thread.Sleep(5); }
            return true;
        }

        public static Activity Launch(Type activityType, Intent intent)
        {
            AppAssembly ??= activityType.Assembly;
            Activity a = null;
            RunOnUi(() =>
            {
                a = (Activity)Activator.CreateInstance(activityType);
                a.Intent = intent ?? new Intent();
                a.Intent.Component ??= activityType;
                a.Attach(App);
                lock (Activities) Activities.Add(a);
                a.Create(null);
                a.Start();
                a.Resume();
            });
            return a;
        }

        private static Activity Top { get { lock (Activities) return Activities.LastOrDefault(); } }

        // An activity of this app comes to the front with a new intent or is launched; other apps' activities are recorded.
        internal static void StartActivity(Context from, Intent intent, int requestCode)
        {
            if (intent.Component != null && typeof(Activity).IsAssignableFrom(intent.Component))
            {
                Activity running;
                lock (Activities) running = Activities.FirstOrDefault(x => x.GetType() == intent.Component);
                if (running != null) DeliverNewIntent(running, intent);
                else Looper.MainLooper.Post(() => Launch(intent.Component, intent), 0);
                return;
            }
            lock (StartedActivities)
            {
                StartedActivities.Add(intent);
                if (requestCode >= 0 && from is Activity a) Requests[requestCode] = (a, intent);
            }
        }

        public static void Finish(Activity activity)
        {
            RunOnUi(() =>
            {
                lock (Activities) if (!Activities.Remove(activity)) return;
                activity.Pause();
                activity.Stop();
                activity.OnDestroy();
            });
        }

        internal static void Relayout()
        {
            lock (Activities) foreach (var a in Activities) new Handler().Post(a.Frame.ViewTreeObserver.DispatchGlobalLayout);
        }

        public static void DeliverNewIntent(Activity activity, Intent intent) => Looper.MainLooper.Post(() => activity.NewIntent(intent), 0);

        // The result of an activity started for result goes to the activity that asked (else the top one).
        public static void DeliverActivityResult(int requestCode, Result resultCode, Intent data)
        {
            (Activity a, Intent asked) r;
            lock (StartedActivities) if (!Requests.Remove(requestCode, out r)) r = (Top, null);
            if (resultCode == Result.Ok && r.asked?.Action == CropAction && !Crop(r.asked)) resultCode = Result.Canceled;
            Looper.MainLooper.Post(() => r.a.ActivityResult(requestCode, resultCode, data), 0);
        }

        // The crop screen (another app): on OK it writes the centred square of the image behind the data URI, as JPEG,
        // to the file of the MediaStore.ExtraOutput URI; false when the image can't be read or the file written.
        private const string CropAction = "com.android.camera.action.CROP";
        private static bool Crop(Intent asked)
        {
            if (asked.Data?.Path is not string path || asked.GetParcelableExtra(Android.Provider.MediaStore.ExtraOutput) is not Android.Net.Uri output) return false;
            using var image = SKBitmap.Decode(path);
            if (image == null) return false;
            int side = Math.Min(image.Width, image.Height);
            using var square = new SKBitmap();
            if (!image.ExtractSubset(square, SKRectI.Create((image.Width - side) / 2, (image.Height - side) / 2, side, side))) return false;
            using var file = File.Create(output.Path);
            return new Android.Graphics.Bitmap(square).Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 90, file);
        }

        public static void DeliverKey(Keycode code, bool down)
            => Looper.MainLooper.Post(() => Top?.DispatchKeyEvent(new KeyEvent(down ? KeyEventActions.Down : KeyEventActions.Up, code)), 0);

        // Delivers to every registered receiver whose filter holds the action, on the UI thread.
        public static void SendBroadcast(Intent intent)
        {
            List<(Context ctx, BroadcastReceiver r, IntentFilter f)> targets;
            lock (Receivers) targets = Receivers.Where(x => x.f.HasAction(intent.Action)).ToList();
            foreach (var t in targets) Looper.MainLooper.Post(() => t.r.OnReceive(t.ctx, intent), 0);
        }

        internal static Intent Register(Context ctx, BroadcastReceiver receiver, IntentFilter filter)
        {
            Intent sticky = filter.HasAction(Intent.ActionBatteryChanged) ? Android.OS.BatteryManager.StickyIntent() : null;
            if (receiver == null) return sticky;
            lock (Receivers) Receivers.Add((ctx, receiver, filter));
            if (sticky != null) Looper.MainLooper.Post(() => receiver.OnReceive(ctx, sticky), 0);
            return sticky;
        }

        internal static void Unregister(BroadcastReceiver receiver)
        {
            lock (Receivers) Receivers.RemoveAll(x => x.r == receiver);
        }

        // Services start and stop after the current UI work, as on the platform.
        internal static ComponentName StartService(Context from, Intent intent)
        {
            Looper.MainLooper.Post(() => Service(intent).OnStartCommand(intent, 0, Interlocked.Increment(ref _startId)), 0);
            return new ComponentName(PackageName, intent.Component.FullName);
        }

        private static Service Service(Intent intent)
        {
            Service s;
            lock (Running)
            {
                if (Running.TryGetValue(intent.Component, out s)) return s;
                Running[intent.Component] = s = (Service)Activator.CreateInstance(intent.Component);
            }
            s.OnCreate();
            return s;
        }

        internal static bool StopService(Intent intent)
        {
            Service s;
            lock (Running) if (!Running.Remove(intent.Component, out s)) return false;
            Looper.MainLooper.Post(s.OnDestroy, 0);
            return true;
        }

        internal static void StopSelf(Service s)
        {
            lock (Running) if (!Running.Remove(s.GetType())) return;
            Looper.MainLooper.Post(s.OnDestroy, 0);
        }

        // Binds to a service of this app (created when not running) and returns its binder.
        public static IBinder Bind(Intent intent)
        {
            IBinder b = null;
            RunOnUi(() => b = Service(intent).OnBind(intent));
            return b;
        }

        // Posts (or with null removes) the notification shown under id.
        internal static void Notify(int id, Notification n)
        {
            lock (Notifications) { if (n != null) Notifications[id] = n; else Notifications.Remove(id); }
        }

        internal static Java.Lang.Object SystemService(string name)
        {
            lock (SystemServices)
            {
                if (!SystemServices.TryGetValue(name, out var s)) SystemServices[name] = s = NewSystemService(name);
                return s;
            }
        }

        private static Java.Lang.Object NewSystemService(string name) => name switch
        {
            Context.ActivityService => new ActivityManager(),
            Context.AudioService => new Android.Media.AudioManager(),
            Context.ConnectivityService => new Android.Net.ConnectivityManager(),
            Context.InputMethodService => new Android.Views.InputMethods.InputMethodManager(),
            Context.NotificationService => new NotificationManager(),
            Context.PowerService => new PowerManager(),
            Context.TelephonyService => new Android.Telephony.TelephonyManager(),
            Context.VibratorService => new Vibrator(),
            Context.WifiService => new Android.Net.Wifi.WifiManager(),
            _ => null
        };

        // The phone's call state changes (with the caller's number); listeners hear it on the UI thread.
        public static void SetCallState(Android.Telephony.CallState state, string incomingNumber = "") => Android.Telephony.TelephonyManager.Set(state, incomingNumber);

        // A fresh device: no activities, services, receivers, records or UI work; settings stay.
        public static void Reset()
        {
            Looper.MainLooper.Clear();
            WaitIdle();
            lock (Activities) Activities.Clear();
            lock (Running) Running.Clear();
            lock (Receivers) Receivers.Clear();
            lock (StartedActivities) { StartedActivities.Clear(); Requests.Clear(); }
            lock (SystemServices) SystemServices.Clear();
            lock (Notifications) Notifications.Clear();
            lock (Dialogs) Dialogs.Clear();
            PendingIntent.Reset();
            Vibrations.Clear();
            Android.Telephony.TelephonyManager.Reset();
            Android.Media.WavOut.Close();
            Android.Views.InputMethods.InputMethodManager.Shown = false;
            ProcessKilled = false;
            SharedPreferences.Forget();
        }
    }
}
