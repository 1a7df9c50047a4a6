// Drives the app as the host example does: a settings folder per run, MainActivity launched through the Android
// stand-in, the page's calls through the Cordova stand-in.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.Host;
using Garvoto.Receiver.Droid;
using Newtonsoft.Json.Linq;
using Org.Apache.Cordova;

namespace Garvoto.Tests
{
    public sealed class AppRun : IDisposable
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        public readonly string Folder;
        public MainActivity Activity;

        // device: JSON merged into the example's "Device" settings; database: the Firebase database file's JSON.
        public AppRun(string device = null, string database = null, Intent intent = null, string folder = null)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory("garvoto").FullName;
            Directory.CreateDirectory(Path.Combine(Folder, "run"));
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(Root, "examples", "settings.json")));
            if (device != null) ((JObject)settings["Device"]).Merge(JObject.Parse(device));
            if (database != null) File.WriteAllText(Path.Combine(Folder, "run", "database.json"), database);
            File.WriteAllText(Path.Combine(Folder, "settings.json"), settings.ToString());
            AndroidHost.Configure(Path.Combine(Folder, "settings.json"));
            AndroidHost.Reset();
            CordovaHost.Reset();
            Activity = (MainActivity)AndroidHost.Launch(typeof(MainActivity), intent ?? new Intent());
            // OnCreate finishes its setup off the UI thread; the broadcast receivers come last but for the logs.
            var receivers = typeof(MainActivity).GetField("_androidReceiver", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < 200 && receivers.GetValue(Activity) == null; i++) Thread.Sleep(50);
            AndroidHost.WaitIdle();
        }

        // The page's exec: the callback line that comes back ("callback <id> success|error <payload>").
        public string Call(string service, string action, string json = "{}", int timeoutMs = 15000)
            => CordovaHost.WaitCallback(CordovaHost.Exec(service, action, json), timeoutMs);

        // The next call into the page whose text holds the given part.
        public string Js(string part, int timeoutMs = 10000) => CordovaHost.WaitLine(l => l.StartsWith("js ") && l.Contains(part), timeoutMs);

        public void Dispose()
        {
            if (MainActivity.GetInstance() == Activity) AndroidHost.Finish(Activity);
            AndroidHost.WaitIdle();
        }

        private static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "Garvoto.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir));
    }
}
