// Stand-in for the Android platform (Mono.Android): Android.Content (contexts, intents, receivers, preferences).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.Res;
using Android.Host;
using Android.OS;
using Newtonsoft.Json;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity", AudioService = "audio", ConnectivityService = "connectivity",
            InputMethodService = "input_method", NotificationService = "notification", PowerService = "power",
            TelephonyService = "phone", VibratorService = "vibrator", WifiService = "wifi";

        internal Resources Res;
        public virtual Resources Resources => Res ??= new Resources(new Configuration());
        public virtual Context ApplicationContext => AndroidHost.App;
        public virtual ContentResolver ContentResolver => ContentResolver.Instance;
        public virtual string PackageName => AndroidHost.PackageName;
        public virtual Java.IO.File CacheDir
        {
            get
            {
                var d = new Java.IO.File(Path.Combine(AndroidHost.DataFolder, "cache"));
                d.Mkdirs();
                return d;
            }
        }

        public string GetString(int resId) => Resources.GetString(resId);
        public virtual Java.Lang.Object GetSystemService(string name) => AndroidHost.SystemService(name);

        public virtual Context CreateConfigurationContext(Configuration overrideConfiguration)
        {
            return new ContextWrapper(this) { Res = new Resources(new Configuration(overrideConfiguration)) };
        }

        public virtual ComponentName StartService(Intent service) => AndroidHost.StartService(this, service);
        public virtual bool StopService(Intent service) => AndroidHost.StopService(service);
        public virtual void StartActivity(Intent intent) => AndroidHost.StartActivity(this, intent, -1);
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => AndroidHost.Register(this, receiver, filter);
        public virtual void UnregisterReceiver(BroadcastReceiver receiver) => AndroidHost.Unregister(receiver);
        /// <summary>
        /// The mode is ignored here, and each name is kept as a JSON file, while the platform
        /// stores shared preferences as XML.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper(Context @base) { BaseContext = @base; }
        public Context BaseContext { get; private set; }
        /// <summary>
        /// A second attach simply replaces the base here, while the platform throws
        /// IllegalStateException once a base context is already set.
        /// </summary>
        protected virtual void AttachBaseContext(Context @base) => BaseContext = @base;
        internal void Attach(Context @base) => AttachBaseContext(@base);
        public override Resources Resources => Res ?? BaseContext?.Resources ?? base.Resources;
    }

    public enum FileCreationMode { Private = 0 }

    public sealed class ComponentName : Java.Lang.Object
    {
        /// <summary>
        /// Both arguments are dropped, so this ComponentName holds no package or class name, unlike
        /// the platform's.
        /// </summary>
        public ComponentName(string pkg, string cls) { }
    }

    public sealed class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();
    }

    [Flags]
    public enum ActivityFlags
    {
        SingleTop = 0x20000000, ClearTask = 0x8000
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED",
            ActionBatteryLow = "android.intent.action.BATTERY_LOW", ActionBatteryOkay = "android.intent.action.BATTERY_OKAY",
            ActionHeadsetPlug = "android.intent.action.HEADSET_PLUG", ActionPowerConnected = "android.intent.action.ACTION_POWER_CONNECTED",
            ActionPowerDisconnected = "android.intent.action.ACTION_POWER_DISCONNECTED", ActionScreenOff = "android.intent.action.SCREEN_OFF",
            ActionScreenOn = "android.intent.action.SCREEN_ON", ActionSend = "android.intent.action.SEND",
            ActionView = "android.intent.action.VIEW", ActionChooser = "android.intent.action.CHOOSER",
            ExtraText = "android.intent.extra.TEXT", ExtraIntent = "android.intent.extra.INTENT", ExtraTitle = "android.intent.extra.TITLE";

        private Bundle _extras;

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        /// <summary>
        /// The context is ignored and Component holds the class itself, where the platform records
        /// the context's package together with the class name.
        /// </summary>
        public Intent(Context packageContext, Type type) { Component = type; }
        public Intent(Intent o)
        {
            Action = o.Action; Data = o.Data; Type = o.Type; Component = o.Component; Flags = o.Flags;
            if (o._extras != null) _extras = new Bundle(o._extras);
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string DataString => Data?.ToString();
        public string Type { get; set; }
        public ActivityFlags Flags { get; set; }
        // The class an explicit intent names (activity or service of this app); null for other apps' actions.
        public Type Component { get; set; }
        public Bundle Extras => _extras == null ? null : new Bundle(_extras);
        private Bundle X => _extras ??= new Bundle();

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }

        private Intent Put(string name, object v) { X.Map[name] = v; return this; }
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, Java.Lang.Object value) => Put(name, value);

        public int GetIntExtra(string name, int defaultValue) => _extras?.Read(name, defaultValue) ?? defaultValue;
        public string GetStringExtra(string name) => _extras?.GetString(name);
        public Java.Lang.Object GetParcelableExtra(string name) => _extras?.Get(name);

        public static Intent CreateChooser(Intent target, string title)
            => new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        public override string ToString() => $"Intent {{ act={Action} dat={DataString} typ={Type} cmp={Component?.FullName} }}";
    }

    public class IntentFilter : Java.Lang.Object
    {
        private readonly List<string> _actions = new List<string>();
        public IntentFilter() { }
        public IntentFilter(string action) { AddAction(action); }
        public void AddAction(string action) { lock (_actions) _actions.Add(action); }
        public bool HasAction(string action) { lock (_actions) return _actions.Contains(action); }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface ISharedPreferences : Android.Runtime.IJavaObject
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
        bool Commit();
    }

    // One JSON file per preferences name under <DataFolder>/shared_prefs.
    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        private static readonly Dictionary<string, SharedPreferences> Opened = new Dictionary<string, SharedPreferences>();
        private readonly string _file;
        private Dictionary<string, string> _map;

        private SharedPreferences(string file)
        {
            _file = file;
            _map = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }

        internal static ISharedPreferences Open(string name)
        {
            string file = Path.Combine(AndroidHost.DataFolder, "shared_prefs", name + ".json");
            lock (Opened)
            {
                if (!Opened.TryGetValue(file, out var p)) Opened[file] = p = new SharedPreferences(file);
                return p;
            }
        }

        internal static void Forget() { lock (Opened) Opened.Clear(); }

        public string GetString(string key, string defValue) { lock (this) return _map.TryGetValue(key, out var v) ? v : defValue; }
        public ISharedPreferencesEditor Edit() => new Editor(this);

        private sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            private readonly SharedPreferences _p;
            private readonly Dictionary<string, string> _set = new Dictionary<string, string>();
            private readonly HashSet<string> _removed = new HashSet<string>();
            public Editor(SharedPreferences p) { _p = p; }
            /// <summary>
            /// A null value is stored as null here, while the platform treats putString with null
            /// as a removal of the key.
            /// </summary>
            public ISharedPreferencesEditor PutString(string key, string value) { _set[key] = value; return this; }
            public ISharedPreferencesEditor Remove(string key) { _removed.Add(key); return this; }

            // Removals first, then the puts, written to the file; false when the file cannot be written.
            public bool Commit()
            {
                lock (_p)
                {
                    var m = new Dictionary<string, string>(_p._map);
                    foreach (var k in _removed) m.Remove(k);
                    // Puts are applied after every removal whatever the call order, so Remove
                    // after PutString of one key keeps the value here; on the platform the later
                    // call wins.
                    foreach (var e in _set) m[e.Key] = e.Value;
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(_p._file));
                        File.WriteAllText(_p._file, JsonConvert.SerializeObject(m));
                    }
                    catch (IOException) { return false; }
                    _p._map = m;
                    return true;
                }
            }
        }
    }
}

namespace Android.Content.Res
{
    public class Configuration : Java.Lang.Object
    {
        // The orientation the screen's shape gives.
        public Configuration()
        {
            var d = Android.Views.Display.Current;
            FontScale = 1;
            // A new Configuration on the platform has an undefined orientation; this stub takes it
            // from the display, and a square one counts as portrait.
            Orientation = d.Height >= d.Width ? Android.Content.PM.Orientation.Portrait : Android.Content.PM.Orientation.Landscape;
        }
        public Configuration(Configuration o) { FontScale = o.FontScale; Orientation = o.Orientation; }
        public float FontScale { get; set; }
        public Android.Content.PM.Orientation Orientation { get; set; }
    }
}
