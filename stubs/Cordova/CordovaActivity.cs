// Stand-in for Cordova (Org.Apache.Cordova): the activity that hosts the web view, reads config.xml and passes lifecycle and results to the plugins.
using System.IO;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Host;
using Android.OS;

namespace Org.Apache.Cordova
{
    public class CordovaActivity : Activity
    {
        protected ICordovaWebView AppView { get; set; }
        protected CordovaPreferences Preferences { get; set; }
        protected CordovaInterfaceImpl CordovaInterface { get; set; }
        protected string LaunchUrl { get; set; }
        protected bool KeepRunning { get; set; } = true;

        public override void OnCreate(Bundle savedInstanceState)
        {
            LoadConfig();
            CordovaInterface = new CordovaInterfaceImpl(this);
            base.OnCreate(savedInstanceState);
        }

        // config.xml (Resources/xml of the app, or the ResourcesFolder setting): <preference name value/> and <content src/>.
        protected void LoadConfig()
        {
            Preferences = new CordovaPreferences();
            LaunchUrl = "file:///android_asset/www/index.html";
            string folder = AndroidHost.SettingPath("ResourcesFolder") ?? Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Resources");
            string file = Path.Combine(folder, "xml", "config.xml");
            if (!File.Exists(file)) return;
            foreach (var e in XDocument.Load(file).Root.Descendants())
            {
                if (e.Name.LocalName == "preference") Preferences.Set((string)e.Attribute("name"), (string)e.Attribute("value"));
                else if (e.Name.LocalName == "content" && e.Attribute("src") != null)
                {
                    string src = (string)e.Attribute("src");
                    LaunchUrl = src.Contains(":") ? src : "file:///android_asset/www/" + src;
                }
            }
        }

        // The first load builds the web view (the intent's extras become launch preferences) and shows it.
        public void LoadUrl(string url)
        {
            if (AppView == null)
            {
                Preferences.SetPreferencesBundle(Intent?.Extras);
                AppView = new CordovaWebViewImpl(this, CordovaInterface, Preferences);
                SetContentView(AppView.View);
            }
            KeepRunning = Preferences.GetBoolean("KeepRunning", true);
            AppView.LoadUrlIntoView(url, true);
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Only KeepRunning is passed here, where Cordova also keeps the web view running while
            // a plugin waits for an activity result.
            AppView?.PluginManager.OnPause(KeepRunning);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            AppView?.PluginManager.OnDestroy();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            CordovaInterface.OnActivityResult(requestCode, (int)resultCode, data);
        }
    }
}
