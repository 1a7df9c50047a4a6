// Stand-in for Cordova (Org.Apache.Cordova): plugins, their callbacks and results, arguments, preferences and the plugins' view of the activity.
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.OS;
using Java.Util.Concurrent;
using Org.Json;

namespace Org.Apache.Cordova
{
    public class CordovaPlugin : Java.Lang.Object
    {
        public ICordovaInterface Cordova { get; private set; }
        public ICordovaWebView WebView { get; private set; }
        protected CordovaPreferences Preferences { get; private set; }

        /// <summary>
        /// The service name is dropped in this stub, where Cordova stores it on the plugin.
        /// </summary>
        public void PrivateInitialize(string serviceName, ICordovaInterface cordova, ICordovaWebView webView, CordovaPreferences preferences)
        {
            Cordova = cordova; WebView = webView; Preferences = preferences;
            PluginInitialize();
        }

        protected virtual void PluginInitialize() { }

        // The page's raw JSON arguments go on as a JSONArray, then as CordovaArgs; the last one answers "no such action".
        public virtual bool Execute(string action, string rawArgs, CallbackContext callbackContext)
            => Execute(action, new JSONArray(rawArgs), callbackContext);
        public virtual bool Execute(string action, JSONArray args, CallbackContext callbackContext)
            => Execute(action, new CordovaArgs(args), callbackContext);
        public virtual bool Execute(string action, CordovaArgs args, CallbackContext callbackContext) => false;

        public virtual void OnPause(bool multitasking) { }
        public virtual void OnDestroy() { }
        public virtual Java.Lang.Object OnMessage(string id, Java.Lang.Object data) => null;
        public virtual void OnActivityResult(int requestCode, int resultCode, Intent intent) { }
        public virtual Java.Lang.Boolean ShouldAllowNavigation(string url) => null;
        public virtual Java.Lang.Boolean ShouldAllowRequest(string url) => null;
        public virtual Java.Lang.Boolean ShouldOpenExternalUrl(string url) => null;
    }

    public sealed class PluginEntry : Java.Lang.Object
    {
        public PluginEntry(string service, CordovaPlugin plugin) { Service = service; Plugin = plugin; }
        public string Service { get; }
        public CordovaPlugin Plugin { get; }
    }

    public sealed class CordovaArgs : Java.Lang.Object
    {
        private readonly JSONArray _args;
        public CordovaArgs(JSONArray args) { _args = args; }
        public Java.Lang.Object Get(int index) => _args.Get(index);
    }

    public class PluginResult : Java.Lang.Object
    {
        public enum Status { NoResult, Ok, ClassNotFoundException, InvalidAction, Error }
        public PluginResult(Status status, string message = null) { ResultStatus = status; Message = message; }
        public Status ResultStatus { get; }
        public string Message { get; }
        public bool KeepCallback { get; set; }
    }

    public class CallbackContext : Java.Lang.Object
    {
        private readonly ICordovaWebView _webView;
        public CallbackContext(string callbackId, ICordovaWebView webView) { CallbackId = callbackId; _webView = webView; }
        public string CallbackId { get; }
        private bool _finished;

        // After a result without KeepCallback the callback is finished and later results are dropped.
        public void SendPluginResult(PluginResult result)
        {
            lock (this)
            {
                if (_finished) return;
                _finished = !result.KeepCallback;
            }
            _webView.SendPluginResult(result, CallbackId);
        }

        public void Success() => SendPluginResult(new PluginResult(PluginResult.Status.Ok));
        public void Success(string message) => SendPluginResult(new PluginResult(PluginResult.Status.Ok, message));
        public void Error(string message) => SendPluginResult(new PluginResult(PluginResult.Status.Error, message));
    }

    public interface ICordovaInterface
    {
        Activity Activity { get; }
        IExecutorService ThreadPool { get; }
        void SetActivityResultCallback(CordovaPlugin plugin);
    }

    public class CordovaInterfaceImpl : ICordovaInterface
    {
        /// <summary>
        /// One pool is shared by all instances here, where Cordova's CordovaInterfaceImpl makes a
        /// cached pool for each instance.
        /// </summary>
        private static readonly IExecutorService Pool = Executors.NewCachedThreadPool();
        private CordovaPlugin _resultCallback;
        public CordovaInterfaceImpl(Activity activity) { Activity = activity; }
        public Activity Activity { get; }
        public IExecutorService ThreadPool => Pool;
        /// <summary>
        /// The previous plugin is replaced silently here. Cordova first calls that plugin's
        /// onActivityResult with RESULT_CANCELED.
        /// </summary>
        public void SetActivityResultCallback(CordovaPlugin plugin) => _resultCallback = plugin;

        // The plugin that asked for the next activity result gets it, once.
        public bool OnActivityResult(int requestCode, int resultCode, Intent intent)
        {
            var plugin = _resultCallback;
            _resultCallback = null;
            plugin?.OnActivityResult(requestCode, resultCode, intent);
            return plugin != null;
        }
    }

    // Preferences by case-insensitive name: those of config.xml and those set later, then the launch intent's extras.
    public class CordovaPreferences : Java.Lang.Object
    {
        private readonly Dictionary<string, string> _prefs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Bundle _extras;

        public void SetPreferencesBundle(Bundle extras) => _extras = extras;
        public void Set(string name, string value) { lock (_prefs) _prefs[name] = value; }
        public void Set(string name, int value) => Set(name, value.ToString(CultureInfo.InvariantCulture));

        private string Raw(string name)
        {
            lock (_prefs) if (_prefs.TryGetValue(name, out var v)) return v;
            if (_extras != null)
                foreach (var k in _extras.KeySet())
                    if (string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) return _extras.Get(k)?.ToString();
            return null;
        }

        public string GetString(string name, string defaultValue) => Raw(name) ?? defaultValue;
        public bool GetBoolean(string name, bool defaultValue)
        {
            var v = Raw(name);
            return v == null ? defaultValue : v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        // Decimal, or hexadecimal after 0x or #, as config.xml colours are written.
        public int GetInteger(string name, int defaultValue)
        {
            var v = Raw(name)?.Trim();
            if (string.IsNullOrEmpty(v)) return defaultValue;
            bool neg = v.StartsWith("-");
            if (neg) v = v.Substring(1);
            // A leading 0 reads as decimal here, so 010 gives 10. Cordova decodes with
            // Long.decode, which reads it as octal and gives 8.
            long n = v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(v.Substring(2), 16)
                : v.StartsWith("#") ? Convert.ToInt64(v.Substring(1), 16) : long.Parse(v, CultureInfo.InvariantCulture);
            return unchecked((int)(neg ? -n : n));
        }
    }
}
