/*
 * Starts the app through AppRun and checks what a run sets up and what quitting takes down again:
 * the wake lock, the two services, the stored user id, and the page callbacks driven by
 * broadcasts. A second test checks the Whitelist plugin, first as the launched app has it and then
 * as a WhitelistPluginCv built around one listed site.
 */
using System.IO;
using Android.Host;
using Android.OS;
using Android.Telephony;
using Garvoto.Commons.Components;
using Garvoto.Receiver.Droid;
using Garvoto.Receiver.Droid.Services;
using Garvoto.Receiver.Droid.Utils;
using Garvoto.Receiver.Ionic.Android.Plugins;
using Org.Apache.Cordova;
using Xunit;

namespace Garvoto.Tests
{
    public class AppStartTests
    {
        [Fact]
        public void StartRegistersEverythingAndQuitReleasesIt()
        {
            string userId;
            PowerManager.WakeLock wakeLock;
            using (var app = new AppRun())
            {
                Assert.Contains("success", app.Call("GarvotoPlugin", "GetInfoNetworkState"));
                wakeLock = app.Activity.WakeLock();
                Assert.True(wakeLock.IsHeld);
                Assert.Contains(AndroidHost.Services, s => s is GarvotoService);
                Assert.Contains(AndroidHost.Services, s => s is CallDetectService);
                userId = GarvotoDeviceResources.GetInstance.DeviceInfo.IdUser;
                Assert.False(string.IsNullOrEmpty(userId));

                // A connectivity broadcast has to reach the page as a js call that mentions
                // changeStateNetworks.
                AndroidHost.SendBroadcast(new Android.Content.Intent("android.net.conn.CONNECTIVITY_CHANGE"));
                Assert.NotNull(app.Js("changeStateNetworks"));
                // Ends the run early. When the using block disposes it again, GetInstance is
                // already null, so Finish is skipped and only the idle wait runs.
                app.Dispose();
                Assert.True(AndroidHost.ProcessKilled);
                Assert.False(wakeLock.IsHeld);
                Assert.Empty(AndroidHost.Services);
                Assert.Null(MainActivity.GetInstance());
                var log = new StringWriter();
                // Sends the logger to a buffer so the check can see whether a call-state change
                // still reaches CallDetectService after quit. The logger goes back to the console
                // before the assertion, so a failure does not leave it redirected.
                BaseLogger.Init(log);
                AndroidHost.SetCallState(CallState.Ringing);
                AndroidHost.WaitIdle();
                BaseLogger.Init(System.Console.Out);
                Assert.DoesNotContain("CallDetectService", log.ToString());

                // Reuses the first run's folder so its run files stay in place. The user id must
                // come back unchanged rather than being made anew.
                using var again = new AppRun(folder: app.Folder);
                Assert.Equal(userId, GarvotoDeviceResources.GetInstance.DeviceInfo.IdUser);
            }
        }

        [Fact]
        public void OnlyListedUrlsAreAllowedAndTheRestIsLeftToTheWebView()
        {
            using var app = new AppRun();
            var plugin = app.Activity.Browser.PluginManager.GetPlugin("Whitelist");
            // In the launched app every check returns null, which leaves the decision to the web
            // view.
            Assert.Null(plugin.ShouldAllowNavigation("https://www.example.org/"));
            Assert.Null(plugin.ShouldAllowRequest("https://www.example.org/app.js"));
            Assert.Null(plugin.ShouldOpenExternalUrl("market://details?id=org.example"));

            var site = new Whitelist();
            site.AddWhiteListEntry("https://www.renrorio.com/*", false);
            var listed = new WhitelistPluginCv(site, site, null);
            Assert.Same(Java.Lang.Boolean.True, listed.ShouldAllowNavigation("https://www.renrorio.com/enter-event/AB12"));
            // This local asset request is allowed although only the site pattern was added.
            Assert.Same(Java.Lang.Boolean.True, listed.ShouldAllowRequest("file:///android_asset/www/index.html"));
            Assert.Same(Java.Lang.Boolean.True, listed.ShouldOpenExternalUrl("https://www.renrorio.com/get-app/"));
            Assert.Null(listed.ShouldAllowRequest("https://www.example.org/app.js"));
        }
    }

    internal static class ActivityFields
    {
        /// <summary>
        /// Reads MainActivity's private WakeLock field through reflection, because the test has no
        /// other way to reach it.
        /// </summary>
        public static PowerManager.WakeLock WakeLock(this MainActivity a)
            => (PowerManager.WakeLock)typeof(MainActivity).GetField("WakeLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(a);
    }
}
