using System.IO;
using Android.Host;
using Android.OS;
using Garvoto.Receiver.Droid;
using Garvoto.Receiver.Droid.Services;
using Garvoto.Receiver.Droid.Utils;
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

                AndroidHost.SendBroadcast(new Android.Content.Intent("android.net.conn.CONNECTIVITY_CHANGE"));
                Assert.NotNull(app.Js("changeStateNetworks"));
                app.Dispose();
                Assert.True(AndroidHost.ProcessKilled);
                Assert.False(wakeLock.IsHeld);
                Assert.Empty(AndroidHost.Services);
                Assert.Null(MainActivity.GetInstance());

                using var again = new AppRun(folder: app.Folder);
                Assert.Equal(userId, GarvotoDeviceResources.GetInstance.DeviceInfo.IdUser);
            }
        }
    }

    internal static class ActivityFields
    {
        public static PowerManager.WakeLock WakeLock(this MainActivity a)
            => (PowerManager.WakeLock)typeof(MainActivity).GetField("WakeLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(a);
    }
}
