/*
 * Drives the Android host through the running app and checks how broadcasts, call states, key
 * presses, service messages and plugin calls change audio routing, the measurements and the app's
 * lifetime. Each test starts its own AppRun, either bare or already joined to the event from
 * EventData, and disposes it at the end. The helpers share one pattern: cause an event on the
 * host, call AndroidHost.WaitIdle so queued work runs, then assert. Private fields are read
 * through reflection where the app exposes no getter.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Host;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Telephony;
using Android.Views;
using Android.Widget;
using Garvoto.Commons.Components;
using Garvoto.Receiver.Droid;
using Garvoto.Receiver.Droid.Audio;
using Garvoto.Receiver.Droid.Plugins;
using Garvoto.Receiver.Droid.Services;
using Garvoto.Receiver.Droid.Utils;
using Org.Apache.Cordova;
using SkiaSharp;
using Xunit;

namespace Garvoto.Tests
{
    /// <summary>
    /// Each fact builds a fresh app, so no state is meant to carry over except what a test saves to
    /// its folder on purpose.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// Broadcasts an intent and returns only once the host is idle, so receivers have already
        /// run when the caller asserts.
        /// </summary>
        private static void Send(string action, int? state = null)
        {
            var i = new Intent(action);
            // The "state" extra is added only when a value is given; headset plug broadcasts use 1
            // for plugged and 0 for unplugged.
            if (state != null) i.PutExtra("state", state.Value);
            AndroidHost.SendBroadcast(i);
            AndroidHost.WaitIdle();
        }

        /// <summary>
        /// Polls every 20 ms for at most ms / 20 rounds, so the default 5000 gives 250 polls, then
        /// drains the host once more and asserts the condition.
        /// </summary>
        private static void Until(Func<bool> done, int ms = 5000)
        {
            for (int i = 0; i < ms / 20 && !done(); i++) Thread.Sleep(20);
            AndroidHost.WaitIdle();
            // The condition is checked again after WaitIdle, so work that finishes during that
            // last drain still passes, and a timeout fails here.
            Assert.True(done());
        }

        /// <summary>
        /// Starts the app with the default event database and joins it, so tests that need a joined
        /// event begin past the code screen.
        /// </summary>
        private static AppRun Joined(string device = null)
        {
            var app = new AppRun(device, EventData.Database());
            // The lower-case code is accepted; other tests show the event then being referred to
            // as AB12.
            Assert.Contains("success", app.Call("GarvotoPlugin", "WriteCode", "{\"EventCode\":\"ab12\"}"));
            return app;
        }

        /// <summary>
        /// Audio output follows the headset, the Bluetooth link and the phone's call state, and the
        /// measurements mirror each change.
        /// </summary>
        [Fact]
        public void HeadsetBluetoothAndCallsRouteTheOutput()
        {
            using var app = Joined();
            var render = app.Activity.AudioClientGarvoto.GetAudioRender;
            var v = app.Activity.MeasurementsGarvoto.GetValues();
            var am = (AudioManager)app.Activity.GetSystemService(Context.AudioService);
            // The render has no public getter for whether it outputs, so the private field is read
            // on each call.
            bool output() => (bool)typeof(AudioRender).GetField("_output", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(render);

            // A wired headset moves playback to the music stream; unplugging it moves playback
            // back to the voice-call stream.
            Send(Intent.ActionHeadsetPlug, 1);
            Assert.Equal(Android.Media.Stream.Music, render.GetCurrentStream());
            Assert.True(v.HeadsetPlugState);
            Send(Intent.ActionHeadsetPlug, 0);
            Assert.Equal(Android.Media.Stream.VoiceCall, render.GetCurrentStream());
            Assert.False(v.HeadsetPlugState);

            // A Bluetooth ACL connection also selects the music stream and turns on both A2DP and
            // SCO on the audio manager; disconnecting turns all three back off.
            Send(BluetoothDevice.ActionAclConnected);
            Assert.Equal(Android.Media.Stream.Music, render.GetCurrentStream());
            Assert.True(v.HeadsetBtState && am.BluetoothA2dpOn && am.BluetoothScoOn);
            Assert.True(GarvotoDeviceResources.GetInstance.GetOutputState());
            Send(BluetoothDevice.ActionAclDisconnected);
            Assert.Equal(Android.Media.Stream.VoiceCall, render.GetCurrentStream());
            Assert.False(v.HeadsetBtState || am.BluetoothA2dpOn || am.BluetoothScoOn);

            // Ringing and off-hook silence the output and idle restores it; the pairs run twice in
            // order, so the output is checked to come back after each call.
            foreach (var (state, on) in new[] { (CallState.Ringing, false), (CallState.Idle, true), (CallState.Offhook, false), (CallState.Idle, true) })
            {
                // WaitIdle is needed because the call state reaches the app through a listener,
                // not through Send.
                AndroidHost.SetCallState(state, "+10000000001");
                AndroidHost.WaitIdle();
                Assert.Equal(on, output());
                Assert.Equal(on, v.OutputState);
            }
        }

        [Fact]
        public void BroadcastsUpdateTheMeasurementsAndTheLastNetworkIsReplayed()
        {
            // Battery level 45 on a scale of 50 must show up as a percentage: 45 / 50 = 0.9, so
            // Blevel is 90.
            using var app = new AppRun("{\"Battery\":{\"Level\":45,\"Scale\":50}}");
            var v = app.Activity.MeasurementsGarvoto.GetValues();
            // The device info is filled in asynchronously, so the test waits for the IMEI before
            // reading any values.
            Until(() => v.DeviceInfo.Imei != null);
            // Apart from the battery, the expected SSID, link speed and screen size come from the
            // host's device settings.
            Assert.Equal((90, true, "Lab", 72, "1080x1920"), (v.BatteryInfo.Blevel, v.BatteryState, v.WifiInfo.SWifi, v.WifiInfo.VWifi, v.DeviceInfo.ScreenSize));
            var dev = AndroidHost.Settings["Device"];

            // Settings are changed in place on the live host object, and the next broadcast makes
            // the app read them again.
            dev["Battery"]["Plugged"] = "Usb";
            Send(Intent.ActionPowerDisconnected);
            Assert.True(v.BatteryInfo.UsbCharge);
            // After the power-disconnected broadcast the USB flag still follows the Plugged
            // setting, while the charging and charger-plug states both read false.
            Assert.False(v.BatteryState || v.ChargerPlugState);
            Send(Intent.ActionScreenOff);
            Assert.False(v.ScreenState);

            // The WifiInfo taken here is kept as the baseline for the counters that the next
            // broadcasts should change.
            var w = v.WifiInfo;
            // A connectivity broadcast with nothing changed must leave both change counters as
            // they were.
            Send(ConnectivityManager.ConnectivityAction);
            Assert.Equal((w.CountWifiChangeSpeed, w.CountWifiChangeSignal), (v.WifiInfo.CountWifiChangeSpeed, v.WifiInfo.CountWifiChangeSignal));
            // Raising the link speed to 144 and dropping the signal to -80 must bump each counter
            // exactly once, and NWifi must fall below its baseline.
            dev["Wifi"]["LinkSpeed"] = 144;
            dev["Wifi"]["Rssi"] = -80;
            Send(ConnectivityManager.ConnectivityAction);
            Assert.Equal((144, w.CountWifiChangeSpeed + 1, w.CountWifiChangeSignal + 1), (v.WifiInfo.VWifi, v.WifiInfo.CountWifiChangeSpeed, v.WifiInfo.CountWifiChangeSignal));
            Assert.True(v.WifiInfo.NWifi < w.NWifi);
            // Losing Wi-Fi while mobile data stays up counts as one Wi-Fi disconnection.
            dev["Wifi"]["Connected"] = false;
            dev["Mobile"]["Connected"] = true;
            Send(ConnectivityManager.ConnectivityAction);
            Assert.Equal(w.CountWifiDisconnections + 1, v.WifiInfo.CountWifiDisconnections);
            // Each of the three connectivity broadcasts pushed one changeStateNetworks call to the
            // page, and these checks read them in order: twice "Lab", then "No Wifi".
            Assert.Contains("Lab", app.Js("changeStateNetworks"));
            Assert.Contains("Lab", app.Js("changeStateNetworks"));
            Assert.Contains("No Wifi", app.Js("changeStateNetworks"));

            // Asking for the network state answers with an empty success and pushes the last known
            // network to the page again.
            Assert.EndsWith("success {}", app.Call("GarvotoPlugin", "GetInfoNetworkState"));
            Assert.Contains("No Wifi", app.Js("changeStateNetworks"));
        }

        /// <summary>
        /// The service keeps one notification with a single Close action, logs messages that bound
        /// clients send it, and its Close action ends the app.
        /// </summary>
        [Fact]
        public void ServiceNotifiesOnceReadsClientMessagesAndItsExitActionFinishesTheApp()
        {
            using var app = new AppRun();
            // Notification 64 exists as soon as the app starts; starting the service explicitly
            // must not replace it.
            var n = AndroidHost.Notifications[64];
            Assert.Equal(("Garvoto Receiver", "Close"), (n.ContentTitle, n.Actions.Single().Title));
            app.Activity.StartService(new Intent(app.Activity, typeof(GarvotoService)));
            AndroidHost.WaitIdle();
            Assert.Same(n, AndroidHost.Notifications[64]);

            // A messenger passed in the bind intent's MESSENGER extra becomes the service's
            // outgoing messenger.
            var client = new Messenger(new Handler());
            var binder = AndroidHost.Bind(new Intent(app.Activity, typeof(GarvotoService)).PutExtra("MESSENGER", client));
            Assert.Same(client, AndroidHost.Services.OfType<GarvotoService>().Single().OutGarvotoMessenger);
            var log = new StringWriter();
            // The logger is pointed at a StringWriter to capture the message trace; the finally
            // block points it back at the console so later tests keep logging normally.
            BaseLogger.Init(log);
            try
            {
                var m = Message.Obtain();
                // The payload goes under the service's Data key as JSON, and its Type appears in
                // the log as "Type: Ping".
                m.Data.PutString(GarvotoService.Data, "{\"Type\":\"Ping\",\"Value\":1}");
                new Messenger(binder).Send(m);
                AndroidHost.WaitIdle();
                Assert.Contains("Type: Ping", log.ToString());
            }
            finally { BaseLogger.Init(Console.Out); }

            // A tap on the notification's body (request 0) brings the app back without closing it.
            PendingIntent.GetActivity(app.Activity, 0, new Intent(app.Activity, typeof(MainActivity)), 0).Send();
            AndroidHost.WaitIdle();
            Assert.False(AndroidHost.ProcessKilled);
            // Only the Close action kills the process, after which no MainActivity instance
            // remains.
            AndroidHost.Notifications[64].Actions.Single().Intent.Send();
            Until(() => AndroidHost.ProcessKilled);
            Assert.Null(MainActivity.GetInstance());
        }

        /// <summary>
        /// Each back press is sent to the page, and the app exits only on a third press that
        /// follows two others quickly.
        /// </summary>
        [Fact]
        public void BackTellsThePageAndOnlyAThirdQuickPressGoesBack()
        {
            using var app = new AppRun();
            // A press is a key-down and a key-up; each must make the page receive a 'back' call.
            void back() { AndroidHost.DeliverKey(Keycode.Back, true); AndroidHost.DeliverKey(Keycode.Back, false); AndroidHost.WaitIdle(); Assert.NotNull(app.Js("'back'")); }
            back(); back();
            // The 1600 ms pause is long enough that the first two presses no longer count towards
            // the third.
            Thread.Sleep(1600);
            back(); back();
            // After two new quick presses the same activity is still current; the fifth press, the
            // third in the new run, ends the process.
            Assert.Same(app.Activity, MainActivity.GetInstance());
            back();
            Until(() => AndroidHost.ProcessKilled);
        }

        /// <summary>
        /// Disposing the app stores the current volume and gain, and a new app started on the same
        /// folder reads them back.
        /// </summary>
        [Fact]
        public void DestroySavesVolumeAndGainForTheNextStart()
        {
            // No using here, because the variable is replaced by a second app midway; the finally
            // block disposes whichever app is current and unplugs the headset.
            var app = Joined();
            var info = GarvotoDeviceResources.GetInstance.DeviceInfo;
            try
            {
                info.GainValue = 3;
                // Plugging the headset selects the music stream, whose saved volume the next start
                // checks.
                Send(Intent.ActionHeadsetPlug, 1);
                Assert.Equal(3, app.Activity.AudioClientGarvoto.GetAudioRender.GetCurrentGain());
                app.Dispose();
                // The values are zeroed so that the asserts can only pass if the restart reads
                // them back from storage.
                info.GainValue = info.VolumeValue = 0;
                // By the formula in the next comment the result is 9.75 of 15, which is stored as
                // 9.
                app = new AppRun(folder: app.Folder);
                // Music 10 of 15 at gain 3: 0.75 * 10 / 15 + 0.05 * 3 = 0.65 of 15.
                Assert.Equal((9, 3), (info.VolumeValue, info.GainValue));
            }
            finally { Send(Intent.ActionHeadsetPlug, 0); app.Dispose(); }
        }

        /// <summary>
        /// Hiding the splash does not close its dialog at once; the dialog closes after a fade.
        /// </summary>
        [Fact]
        public void SplashShowsAndHidesAfterItsFade()
        {
            using var app = new AppRun();
            Assert.EndsWith("success", app.Call("SplashScreen", "show"));
            AndroidHost.WaitIdle();
            // The splash is the most recent dialog whose content is an image view.
            var splash = AndroidHost.Dialogs.Last(d => d.ContentView is ImageView);
            Assert.True(splash.IsShowing);
            Assert.EndsWith("success", app.Call("SplashScreen", "hide"));
            AndroidHost.WaitIdle();
            // Right after hide the dialog is still showing, which is the fade in progress; it must
            // be gone, with no dialogs left, within 2000 ms.
            Assert.True(splash.IsShowing);
            Until(() => !splash.IsShowing && AndroidHost.Dialogs.Count == 0, 2000);
        }

        /// <summary>
        /// Counts the crop screens started so far, holding the host's list lock while enumerating.
        /// </summary>
        private static int CropScreens()
        {
            lock (AndroidHost.StartedActivities) return AndroidHost.StartedActivities.Count(i => i.Action == "com.android.camera.action.CROP");
        }

        /// <summary>
        /// Cropping keeps the plugin callback open until the crop screen answers, then replies with
        /// the file or an error; the plugin's saved state holds both URIs.
        /// </summary>
        [Fact]
        public void CropAnswersWithTheSquareCropOrAnErrorAndSavesAndRestoresItsUris()
        {
            using var app = new AppRun();
            string photo = Path.Combine(app.Folder, "photo.png");
            // A 60 x 40 PNG is written to the app folder as the input image.
            using (var image = new SKBitmap(60, 40))
            using (var file = File.Create(photo)) image.Encode(file, SKEncodedImageFormat.Png, 100);
            string id = CordovaHost.Exec("CropPlugin", "cropImage", "[\"file://" + photo + "\"]");
            // The first reply is "noresult-keep", so the same callback id gets the final answer
            // later.
            Assert.EndsWith("noresult-keep", CordovaHost.WaitCallback(id));
            Until(() => CropScreens() == 1);
            // Request code 15002 is the code the crop activity result is delivered under.
            AndroidHost.DeliverActivityResult(15002, Result.Ok, new Intent());
            string answer = CordovaHost.WaitCallback(id);
            // On success the reply carries a file URI ending in -cropped.jpg; the fourth
            // space-separated field is that URI.
            Assert.Matches("success file://.*-cropped.jpg$", answer);
            // The 60 x 40 input gives a 40 x 40 result, a square the size of the shorter side.
            using (var cropped = SKBitmap.Decode(new System.Uri(answer.Split(' ')[3]).LocalPath)) Assert.Equal((40, 40), (cropped.Width, cropped.Height));

            id = CordovaHost.Exec("CropPlugin", "cropImage", "[\"file://" + photo + "\"]");
            Assert.EndsWith("noresult-keep", CordovaHost.WaitCallback(id));
            Until(() => CropScreens() == 2);
            // State is saved while the second crop is still pending, so it holds that crop's URIs.
            var saved = ((CropPlugin)app.Activity.Browser.PluginManager.GetPlugin("CropPlugin")).onSaveInstanceState();
            // A cancelled crop answers with an error and leaves no output file at the saved output
            // URI.
            AndroidHost.DeliverActivityResult(15002, Result.Canceled, new Intent());
            Assert.Contains(" error ", CordovaHost.WaitCallback(id));
            Assert.False(File.Exists(new System.Uri(saved.GetString("outputUri")).LocalPath));
            Assert.Equal("file://" + photo, saved.GetString("inputUri"));
            var restored = new CropPlugin();
            // A new plugin restored from that bundle saves the same output URI again.
            restored.onRestoreStateForActivityResult(saved, null);
            Assert.Equal(saved.GetString("outputUri"), restored.onSaveInstanceState().GetString("outputUri"));
        }

        /// <summary>
        /// Several plugin actions that need no further setup: sharing, settings, the keyboard,
        /// stopping audio and closing.
        /// </summary>
        [Fact]
        public void RemainingActionsShareSettingsKeyboardStopAndClose()
        {
            using var app = Joined();
            // SelectCode without arguments fails with the same key as an empty code does.
            Assert.EndsWith("error ERROR_LOGIN001", app.Call("GarvotoPlugin", "SelectCode"));
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "ShareApp"));
            Assert.EndsWith("success {}", app.Call("GarvotoPlugin", "OpenSettings"));
            AndroidHost.WaitIdle();
            var share = AndroidHost.StartedActivities.Single(i => i.Action == Intent.ActionChooser);
            // The share chooser wraps an intent whose text ends in the event path with the code in
            // upper case.
            Assert.EndsWith("/enter-event/AB12", ((Intent)share.GetParcelableExtra(Intent.ExtraIntent)).GetStringExtra(Intent.ExtraText));
            Assert.Contains(AndroidHost.StartedActivities, i => i.Action == Android.Provider.Settings.ActionWifiSettings);

            // The browser view's layout parameters are read live, so the later height checks see
            // each resize.
            var content = app.Activity.Browser.View.LayoutParameters;
            Assert.EndsWith("success", app.Call("IonicKeyboard", "show"));
            // Showing the keyboard shrinks the 1920-pixel content by 800; hiding it restores the
            // full height.
            Until(() => content.Height == 1920 - 800);
            CordovaHostExec("HideKeyboard");
            Until(() => content.Height == 1920);

            var render = app.Activity.AudioClientGarvoto.GetAudioRender;
            Assert.True(render.StartPlaying());
            // Changing the event code stops audio that is playing.
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "ChangeEventCode"));
            Assert.False(render.State);

            CordovaHostExec("CloseApp");
            Until(() => AndroidHost.ProcessKilled);
        }

        /// <summary>
        /// Runs an action on the main plugin with empty JSON arguments without waiting for a reply;
        /// the closing and keyboard-hiding actions are checked through their effects.
        /// </summary>
        private static void CordovaHostExec(string action) => Org.Apache.Cordova.CordovaHost.Exec("GarvotoPlugin", action, "{}");
    }
}
