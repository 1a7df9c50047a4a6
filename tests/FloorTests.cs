/*
 * Checks speaking to the floor: the app records from a WAV file placed at the host's microphone
 * input path, encodes it and sends RTP packets to a local FloorServer whose port is written into
 * the event's speaker host. The packets are checked for payload type, holder id, sequence and
 * timestamp steps, and for sound that matches the input. Other tests cover muting, a released
 * recorder, the rules for a password or a held floor, and a floor source id in the database that
 * stops recording.
 */
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Host;
using Android.Media;
using EventServer;
using Firebase.Database;
using Garvoto.Commons;
using Garvoto.Receiver.Droid.Audio;
using Xunit;

namespace Garvoto.Tests
{
    /// <summary>
    /// Each test starts its own floor server on a free port and joins an event that points at it.
    /// </summary>
    public class FloorTests
    {
        [Fact]
        public void TheMicrophoneIsEncodedAndSentToTheFloorServer()
        {
            using var floor = new FloorServer();
            floor.Start(0);
            using var app = Sound.Join(speakerPort: floor.Port);
            var input = Sound.Bursts(48000, 2);
            Codecs.WriteWav(AndroidHost.SettingPath("AudioInFile"), input, 48000);

            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StartRecordAudioPlayer", "{\"Password\": \"\"}"));
            // Starting to speak as a player vibrates the phone for 200 ms.
            Assert.Contains(200L, AndroidHost.Vibrations);
            Thread.Sleep(2500);
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StopRecordAudioPlayer"));
            // After stop no new packet arrives within 300 ms.
            int count = floor.Packets.Count;
            Thread.Sleep(300);
            Assert.Equal(count, floor.Packets.Count);

            var packets = floor.Packets.ToArray();
            // At 2880 timestamp ticks per packet and 48 kHz each packet is 60 ms, so about 2.5 s
            // of recording gives roughly 41 packets.
            Assert.InRange(packets.Length, 35, 45);
            Assert.InRange(floor.Holder, 2, 254);
            // The low 7 bits of byte 1 are the RTP payload type, 111 as configured; byte 8, the
            // first SSRC byte, must equal the holder id the server assigned.
            Assert.All(packets, p => Assert.Equal((111, floor.Holder), (p[1] & 0x7F, (int)p[8])));
            for (int i = 1; i < packets.Length; i++)
            {
                // The differences are masked so that wrap-around still counts as one step; for
                // example sequence 65535 followed by 0 gives (0 - 65535) & 0xFFFF = 1.
                Assert.Equal(1, RtpUtils.GetSeq(packets[i]) - RtpUtils.GetSeq(packets[i - 1]) & 0xFFFF);
                Assert.Equal(2880, RtpUtils.GetTime(packets[i]) - RtpUtils.GetTime(packets[i - 1]) & 0xFFFFFFFF);
            }
            // At least 80 % of the input bursts must be found in the decoded audio.
            Assert.InRange(Sound.Match(input, floor.Decode(), 48000), 0.8, 1);
        }

        [Fact]
        public void TheMutedMicrophoneSendsSilence()
        {
            using var floor = new FloorServer();
            floor.Start(0);
            using var app = Sound.Join(speakerPort: floor.Port);
            Codecs.WriteWav(AndroidHost.SettingPath("AudioInFile"), Sound.Bursts(48000, 3), 48000);
            // The recorder is a private field of the audio client, read through reflection so that
            // its Mute flag can be set.
            var recorder = (AudioRecordGarvoto)typeof(AudioClient).GetField("_recorder", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(app.Activity.AudioClientGarvoto);

            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StartRecordAudioPlayer"));
            Thread.Sleep(600);
            // Packets counted at this point were sent before muting; those and two more are
            // dropped so that only muted audio is decoded.
            recorder.Mute = true;
            int count = floor.Packets.Count;
            Thread.Sleep(1200);
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StopRecordAudioPlayer"));
            for (int i = 0; i < count + 2; i++) floor.Packets.TryDequeue(out _);
            Assert.True(floor.Packets.Count > 10);
            // Muted packets still flow, more than 10 of them, and decode to samples no louder than
            // 100.
            Assert.InRange(floor.Decode().Max(s => System.Math.Abs((int)s)), 0, 100);
        }

        [Fact]
        public void AMicrophoneThatIsNotSetUpIsAnError()
        {
            using var floor = new FloorServer();
            floor.Start(0);
            using var app = Sound.Join(speakerPort: floor.Port);
            var recorder = typeof(AudioClient).GetField("_recorder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.Activity.AudioClientGarvoto);
            ((AudioRecord)typeof(AudioRecordGarvoto).GetField("_recorder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(recorder)).Release();

            Assert.EndsWith("error RECORD_AUDIO_PLAYER_START_RECORD_ERROR", app.Call("GarvotoPlugin", "StartRecordAudioPlayer"));
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StopRecordAudioPlayer"));
        }

        /// <summary>
        /// A new join reads the speaker port again, so the next start goes to the server now named
        /// in the database.
        /// </summary>
        [Fact]
        public void ASecondStartSpeaksToTheFloorOfTheEventJoinedSince()
        {
            using var floor = new FloorServer();
            floor.Start(0);
            using var other = new FloorServer();
            other.Start(0);
            using var app = Sound.Join(speakerPort: floor.Port);
            Codecs.WriteWav(AndroidHost.SettingPath("AudioInFile"), Sound.Bursts(48000, 2), 48000);
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StartRecordAudioPlayer"));
            Assert.True(Sound.Until(() => floor.Packets.Count > 2, 1000));
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StopRecordAudioPlayer"));

            // The port is written as a Java Long, so the value is stored as a long number in the
            // database.
            FirebaseDatabase.Instance.Reference.Child("Events/event-AB12/Members/Speaker/Host/Port").SetValue(new Java.Lang.Long(other.Port));
            Assert.EndsWith("success {\"page\":\"SelectLanguage\"}", app.Call("GarvotoPlugin", "WriteCode", "{\"EventCode\":\"ab12\"}"));
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StartRecordAudioPlayer"));
            Assert.True(Sound.Until(() => other.Packets.Count > 2, 1000));
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StopRecordAudioPlayer"));
        }

        // speakerPort 0: the event has no speaker host; holder: a source holding the floor before the request.
        [Theory]
        [InlineData(false, "", true, false, "StartRecordAudioPlayer", "{}", "RECORD_AUDIO_PLAYER_FLOORINFO_INVALID")]
        [InlineData(true, "secret", true, false, "StartRecordAudioPlayer", "{\"Password\": \"wrong\"}", "RECORD_AUDIO_PLAYER_FLOORINFO_INVALID_PASSWORD")]
        [InlineData(true, "", false, false, "StartRecordFloor", "{\"Id\": 1}", "SPEAKER_START_RECORD_NOAVAILABLE")]
        [InlineData(true, "", true, true, "StartRecordAudioPlayer", "{}", "RECORD_AUDIO_PLAYER_START_RECORD_ERROR")]
        [InlineData(true, "", true, true, "StartRecordFloor", "{\"Id\": 1}", "SPEAKER_START_RECORD_ERROR")]
        [InlineData(true, "secret", true, false, "StartRecordAudioPlayer", "{\"Password\": \"secret\"}", null)]
        [InlineData(true, "", true, false, "StartRecordFloor", "{\"Id\": 1}", null)]
        public void FloorRules(bool speakerHost, string password, bool playersSpeak, bool held, string start, string json, string error)
        {
            using var floor = new FloorServer();
            floor.Start(0);
            int port = floor.Port;
            using var app = Sound.Join(speakerPort: speakerHost ? port : 0, speakerPassword: password, playerCanBeSpeaker: playersSpeak);
            // Source 255 takes the floor first, so the app's own request meets a held floor.
            if (held) Assert.True(app.Activity.ServerFinder.SelectPlayerAsFloorChannel(255, port));

            Assert.EndsWith(error == null ? "success" : "error " + error, app.Call("GarvotoPlugin", start, json));
            // Only StartRecordAudioPlayer vibrates, and it does so on success or when the floor
            // was held, even though that start fails.
            Assert.Equal(start == "StartRecordAudioPlayer" && (error == null || held), AndroidHost.Vibrations.Contains(200));
            // Packets reach the server exactly when the start succeeded; after a failed start,
            // stopping fails with the key of the matching action.
            Assert.Equal(error == null, Sound.Until(() => floor.Packets.Count > 2, 1000));
            string stopError = start == "StartRecordFloor" ? "error SPEAKER_STOP_RECORD_ERROR" : "error RECORD_AUDIO_PLAYER_STOP_RECORD_ERROR";
            Assert.EndsWith(error == null ? "success" : stopError, app.Call("GarvotoPlugin", start.Replace("Start", "Stop")));
        }

        /// <summary>
        /// The app watches the event's FloorSourceId and stops recording only when it names a
        /// source other than its own holder.
        /// </summary>
        [Fact]
        public void AnotherFloorSourceInTheDatabaseStopsTheRecording()
        {
            using var floor = new FloorServer();
            floor.Start(0);
            using var app = Sound.Join(speakerPort: floor.Port);
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StartRecordAudioPlayer", "{}"));
            var source = FirebaseDatabase.Instance.Reference.Child("Consoles/AB12/FloorSourceId");

            source.SetValue(new Java.Lang.Long(floor.Holder));
            // Writing the app's own holder id must not call stopRecordingNative within 500 ms, and
            // packets keep arriving.
            Assert.Null(app.Js("stopRecordingNative", 500));
            int count = floor.Packets.Count;
            Assert.True(Sound.Until(() => floor.Packets.Count > count + 2, 1000));

            // A different id makes the page get stopRecordingNative and the packets stop, while
            // the plugin's stop still succeeds.
            source.SetValue(new Java.Lang.Long(255));
            Assert.NotNull(app.Js("stopRecordingNative"));
            count = floor.Packets.Count;
            Thread.Sleep(300);
            Assert.Equal(count, floor.Packets.Count);
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StopRecordAudioPlayer"));
        }
    }
}
