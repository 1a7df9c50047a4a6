// Stand-in for Cordova (Org.Apache.Cordova): the web view, its engine and plugin manager; what it sends to the page goes to CordovaHost.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Org.Apache.Cordova
{
    public interface ICordovaWebView
    {
        View View { get; }
        Context Context { get; }
        ICordovaWebViewEngine Engine { get; }
        PluginManager PluginManager { get; }
        CordovaPreferences Preferences { get; }
        void LoadUrlIntoView(string url, bool recreatePlugins);
        void SendJavascript(string statement);
        void SendPluginResult(PluginResult result, string callbackId);
        Java.Lang.Object PostMessage(string id, Java.Lang.Object data);
    }

    public interface ICordovaWebViewEngine
    {
        ICordovaWebView CordovaWebView { get; }
    }

    public class SystemWebViewEngine : Java.Lang.Object, ICordovaWebViewEngine
    {
        public SystemWebViewEngine(ICordovaWebView webView) { CordovaWebView = webView; }
        public ICordovaWebView CordovaWebView { get; }
    }

    public class CordovaWebViewImpl : Java.Lang.Object, ICordovaWebView
    {
        public CordovaWebViewImpl(Activity activity, ICordovaInterface cordova, CordovaPreferences preferences)
        {
            Context = activity;
            Preferences = preferences;
            // The page's view is a blank Android View filling its parent, whereas in Cordova the
            // system engine's view is a WebView that loads and renders the page.
            View = new View(activity) { LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent) };
            Engine = new SystemWebViewEngine(this);
            PluginManager = new PluginManager(cordova, this);
            CordovaHost.WebView = this;
        }

        public View View { get; }
        public Context Context { get; }
        public ICordovaWebViewEngine Engine { get; }
        public PluginManager PluginManager { get; }
        public CordovaPreferences Preferences { get; }

        /// <summary>
        /// Nothing is loaded and recreatePlugins is ignored: the URL only goes to CordovaHost as a
        /// load line, while Cordova loads it into the WebView and first resets the plugins when
        /// asked.
        /// </summary>
        public void LoadUrlIntoView(string url, bool recreatePlugins) => CordovaHost.Emit("load " + url);

        public void SendJavascript(string statement) => CordovaHost.Emit("js " + statement);

        public void SendPluginResult(PluginResult result, string callbackId)
        {
            var s = result.ResultStatus switch
            {
                PluginResult.Status.Ok => "success",
                PluginResult.Status.NoResult => "noresult",
                _ => "error"
            };
            CordovaHost.Emit($"callback {callbackId} {s}{(result.KeepCallback ? "-keep" : "")}{(result.Message == null ? "" : " " + result.Message)}");
        }

        public Java.Lang.Object PostMessage(string id, Java.Lang.Object data) => PluginManager.PostMessage(id, data);
    }

    public class PluginManager : Java.Lang.Object
    {
        private readonly List<PluginEntry> _entries = new List<PluginEntry>();
        private readonly ICordovaInterface _cordova;
        private readonly ICordovaWebView _webView;

        public PluginManager(ICordovaInterface cordova, ICordovaWebView webView) { _cordova = cordova; _webView = webView; }

        private CordovaPlugin[] Plugins { get { lock (_entries) return _entries.Select(e => e.Plugin).ToArray(); } }

        // Keeps the plugin under its service name (replacing an earlier one) and initializes it.
        public void AddService(PluginEntry entry)
        {
            lock (_entries)
            {
                _entries.RemoveAll(e => e.Service == entry.Service);
                _entries.Add(entry);
            }
            entry.Plugin.PrivateInitialize(entry.Service, _cordova, _webView, _webView.Preferences);
        }

        public CordovaPlugin GetPlugin(string service)
        {
            lock (_entries) return _entries.FirstOrDefault(e => e.Service == service)?.Plugin;
        }

        public void Exec(string service, string action, string callbackId, string rawArgs)
        {
            var callback = new CallbackContext(callbackId, _webView);
            var plugin = GetPlugin(service);
            if (plugin == null)
            {
                callback.SendPluginResult(new PluginResult(PluginResult.Status.ClassNotFoundException, "Class not found: " + service));
                return;
            }
            try
            {
                if (!plugin.Execute(action, rawArgs, callback))
                    callback.SendPluginResult(new PluginResult(PluginResult.Status.InvalidAction, "Invalid action: " + action));
            }
            catch (Exception e)
            {
                callback.SendPluginResult(new PluginResult(PluginResult.Status.Error, e.Message));
            }
        }

        // Every plugin gets the message; the first answer that is not null is returned.
        public Java.Lang.Object PostMessage(string id, Java.Lang.Object data)
        {
            Java.Lang.Object answer = null;
            // Cordova stops at the first plugin that answers and asks the activity's OnMessage
            // when none does; here later plugins still run and the activity is never asked.
            foreach (var p in Plugins)
            {
                var r = p.OnMessage(id, data);
                answer ??= r;
            }
            return answer;
        }

        public void OnPause(bool multitasking) { foreach (var p in Plugins) p.OnPause(multitasking); }
        public void OnDestroy() { foreach (var p in Plugins) p.OnDestroy(); }
    }
}
