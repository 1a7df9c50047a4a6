/*
 * Checks joining events by code and by link: WriteCode answers with the language page or an error
 * key, depending on the event's state, its connection options and the phone's network. Each test
 * starts an app on an EventData database, sometimes with device settings or a launch intent, and
 * reads the page calls and plugin replies that follow. The identity file, the list of visited
 * events and the scan of saved Wi-Fi networks are checked as well.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.Host;
using Garvoto.Commons.Components.Channels.Out;
using Garvoto.Receiver.Droid;
using Garvoto.Receiver.Droid.Plugins;
using Garvoto.Receiver.Droid.Server;
using Xunit;

namespace Garvoto.Tests
{
    public class JoinTests
    {
        /// <summary>
        /// Joined is the reply to a successful join, which opens the language selection page.
        /// </summary>
        const string P = "GarvotoPlugin", Joined = "success {\"page\":\"SelectLanguage\"}";
        /// <summary>
        /// A fixed start time lets the refusal keys that carry a date be compared exactly.
        /// </summary>
        static readonly DateTime Start = new DateTime(2030, 5, 6, 14, 30, 0, DateTimeKind.Utc);
        static string Code(string c) => "{\"EventCode\":\"" + c + "\"}";
        /// <summary>
        /// A view intent for the event-entry link of the given code, used as a launch intent and as
        /// a new intent.
        /// </summary>
        static Intent Link(string code) => new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://www.renrorio.com/enter-event/" + code));

        [Fact]
        public void WriteCodeJoinsRunningEventAndGivesItsLanguages()
        {
            using var app = new AppRun(database: EventData.Database());
            Assert.EndsWith(Joined, app.Call(P, "WriteCode", Code("ab12")));
            // After a join the page gets the user messages SELECTCODE_SCMSGUSER9 to 13.
            foreach (var m in new[] { 9, 10, 11, 12, 13 }) Assert.NotNull(app.Js("'SELECTCODE_SCMSGUSER" + m + "'"));
            var info = app.Call(P, "GetDissertationInformation");
            // Languages are listed in database order with their ids, names and flags, and with 1
            // as the active speaker id.
            Assert.Contains("\"availableLanguages\":[{\"Id\":1,\"Name\":\"English\",\"NameImageFlag\":\"ENG\"},{\"Id\":2,\"Name\":\"Spanish\",\"NameImageFlag\":\"SPA\"}],\"idActiveSpeaker\":1", info);
            Assert.Contains("\"code\":\"AB12\"", info);
            Assert.Contains("\"speakersInformation\":[{\"id\":1,", info);
        }

        [Theory]
        [InlineData("", "play", true, true, null, null, "error ERROR_LOGIN001")]
        [InlineData("ab12", "play", true, true, null, "{\"Wifi\":{\"Connected\":false}}", "error ERROR_LOGIN002")]
        [InlineData("zz99", "play", true, true, null, null, "error SELECTCODE_ERROR5**")]
        [InlineData("ab12", "stop", true, true, null, null, "error ERROR_LOGIN003**")]
        [InlineData("ab12", "pause", true, true, null, null, "error ERROR_LOGIN034**{date}")]
        [InlineData("ab12", "play", false, true, null, null, "error ERROR_LOGIN034**{date}")]
        [InlineData("ab12", "square", true, true, null, null, "error ERROR_LOGIN036**")]
        [InlineData("ab12", "play", true, false, null, null, "error ERROR_LOGIN037")]
        [InlineData("ab12", "play", true, false, null, "{\"Wifi\":{\"Connected\":false},\"Mobile\":{\"Connected\":true}}", Joined)]
        [InlineData("ab12", "play", true, true, "short", Hall, "error SELECTCODE_SCERROR13")]
        public void WriteCodeRefusesWithItsKey(string code, string state, bool players, bool wifi, string lanPass, string device, string expected)
        {
            using var app = new AppRun(device, EventData.Database(state: state, players: players, wifi: wifi, ssid: lanPass == null ? null : "Hall", pass: lanPass, start: Start));
            Assert.EndsWith(expected.Replace("{date}", Start.ToLocalTime().ToString("dd/MM/yyyy HH:mm")), app.Call(P, "WriteCode", Code(code)));
        }

        /// <summary>
        /// A scan result for the Hall network together with its password; it is declared after its
        /// first use, which a const member allows.
        /// </summary>
        const string Hall = "{\"Wifi\":{\"Scan\":[{\"Ssid\":\"Hall\",\"Bssid\":\"02:00:00:00:00:02\",\"Level\":-40,\"Frequency\":2412,\"Capabilities\":\"[WPA2-PSK-CCMP]\",\"Password\":\"hall-pass\"}]}}";

        [Fact]
        public void LanOnlyEventJoinsItsWifiFirst()
        {
            using var app = new AppRun(Hall, EventData.Database(ssid: "Hall", pass: "hall-pass"));
            Assert.EndsWith(Joined, app.Call(P, "WriteCode", Code("AB12")));
            // After the join the phone is connected to the event's SSID.
            Assert.Equal("Hall", (string)AndroidHost.Device("Wifi", "Ssid"));
        }

        [Fact]
        public void WifiScanMarksSavedNetworksAsKnownByName()
        {
            using var app = new AppRun(Hall);
            ((Newtonsoft.Json.Linq.JObject)AndroidHost.Settings["Device"]["Wifi"]["Configured"][0]).Remove("Bssid");
            var nets = Connectivity.TurnOnWifiAndSearchNetworks(app.Activity);
            // The scan still marks Lab as known and Hall, which is not configured, as unknown.
            Assert.Equal(new[] { ("Lab", true), ("Hall", false) }, nets.Select(n => (n.Name, n.Know)));
        }

        [Fact]
        public void EventWithoutLanguagesHasNoDissertationInformation()
        {
            using var app = new AppRun(database: EventData.Database(languages: new EventData.Lang[0]));
            Assert.EndsWith(Joined, app.Call(P, "WriteCode", Code("AB12")));
            // A join still succeeds without languages, but the dissertation information is then
            // refused.
            Assert.EndsWith("error SELECT_LANGUAGE_NOLANGUAGES", app.Call(P, "GetDissertationInformation"));
        }

        [Fact]
        public void IdentityFileReplacesTextsAndPushesSpeakersAndSponsors()
        {
            using var app = new AppRun(database: EventData.Database());
            // The identity file has to exist before the join, because the join reads it.
            EventData.WriteIdentity(eventName: "Science day", speakers: new[] { "Ada Lovelace", "Alan Turing" });
            Assert.EndsWith(Joined, app.Call(P, "WriteCode", Code("AB12")));
            Assert.Contains("\"Name\":\"Alan Turing\"", app.Js("'reloadSpeakerList'"));
            // Sponsors are pushed with their link as the Name.
            Assert.Contains("\"Name\":\"https://sponsor.example/\",\"Back\":\"white\"", app.Js("'loadSponsorsList'"));
            var info = app.Call(P, "GetDissertationInformation");
            Assert.Contains("\"disertationName\":\"Opening talk\",\"disertationDescription\":\"The first talk of the day\",\"eventName\":\"Science day\"", info);
            Assert.Contains("{\"id\":1,\"name\":\"Alan Turing\"", info);
        }

        [Fact]
        public void VisitedEventIsListedUntilItStopsPlaying()
        {
            using var app = new AppRun(database: EventData.Database());
            Assert.EndsWith(Joined, app.Call(P, "WriteCode", Code("AB12")));
            Assert.Contains("\"Code\":\"AB12\"", app.Call(P, "GetListEventsAsParticipant"));
            // The database file is rewritten with the event paused, and the next listing is empty.
            File.WriteAllText(AndroidHost.SettingPath("FirebaseDatabaseFile"), EventData.Database(state: "pause"));
            Assert.EndsWith("success {\"events\":[]}", app.Call(P, "GetListEventsAsParticipant"));
        }

        [Fact]
        public void LaunchLinkIsReplayedOnFindServers()
        {
            using var app = new AppRun(database: EventData.Database(), intent: Link("AB12"));
            var held = typeof(GarvotoPlugin).GetField("_eventCode", BindingFlags.NonPublic | BindingFlags.Instance);
            // Polls the plugin's private event code for up to 100 × 50 ms = 5 s, until the launch
            // link has been taken in.
            for (int i = 0; i < 100 && held.GetValue(app.Activity.GarvotoPluginJs) == null; i++) Thread.Sleep(50);
            app.Call(P, "FindServers");
            Assert.NotNull(app.Js("'enterEventByCode','AB12'"));
            // The link is handed to the page only once; a second FindServers sends no
            // enterEventByCode within 500 ms.
            app.Call(P, "FindServers");
            Assert.Null(app.Js("enterEventByCode", 500));
        }

        [Fact]
        public void LinkToRunningAppStopsAudioAndEntersEvent()
        {
            // Port 0 lets the streamer take a free port, which then becomes the English language
            // port in the event.
            var streamer = new RtpOutLiteNetLib();
            Assert.True(streamer.SetParameters("{\"ChannelName\":\"RtpOutChannel/Streamer/1\",\"Port\":0}") && streamer.Start(0));
            try
            {
                using var app = new AppRun(database: EventData.Database(languages: new[] { new EventData.Lang(1, "English", "ENG", streamer.GetPort()) }));
                Assert.EndsWith(Joined, app.Call(P, "WriteCode", Code("AB12")));
                Assert.EndsWith("success", app.Call(P, "PlayAudio", "{\"Id\":1}"));
                var render = app.Activity.AudioClientGarvoto.GetAudioRender;
                Assert.True(render.State);
                // A link arriving while audio plays stops the render and makes the page enter the
                // new code.
                AndroidHost.DeliverNewIntent(app.Activity, Link("CD34"));
                Assert.NotNull(app.Js("'enterEventByCode','CD34'"));
                Assert.False(render.State);
            }
            finally { streamer.Stop(); }
        }
    }
}
