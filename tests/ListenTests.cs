/*
 * Checks the receiver's listening path end to end. A Streamer sends generated tone bursts, the app
 * joined to a test event plays them, and the tests read the recorded output file back and check
 * that its loudness envelope follows the input. Sound holds the shared helpers: Bursts makes the
 * signal, Played reads what the track wrote, Match scores the envelope correlation, Join starts
 * the app on the event and Until polls a condition. Tests drive the plugin with app.Call and check
 * page calls through app.Js.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Host;
using Android.Media;
using Android.Views;
using Stream = Android.Media.Stream;
using EventServer;
using Garvoto.Receiver.Droid.Audio;
using Xunit;

namespace Garvoto.Tests
{
    /// <summary>Test sound: tone bursts, and how much another sound's level envelope follows theirs.</summary>
    internal static class Sound
    {
        // A 440 Hz tone switched on or off every 100 ms by a fixed pattern.
        public static short[] Bursts(int rate, double seconds)
        {
            // The fixed seed gives the same on/off pattern on every run, so results are
            // repeatable.
            var r = new Random(7);
            var pcm = new short[(int)(rate * seconds)];
            bool on = false;
            for (int i = 0; i < pcm.Length; i++)
            {
                // A new on/off state is drawn every rate/10 samples, which is 100 ms: every 4800
                // samples at 48000 Hz and every 800 at 8000 Hz.
                if (i % (rate / 10) == 0) on = r.Next(2) == 1;
                // Amplitude 8000 keeps the tone well inside the short range; off segments are
                // exact silence, so the envelope has sharp steps to correlate.
                pcm[i] = on ? (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate)) : (short)0;
            }
            return pcm;
        }

        static double[] Envelope(short[] pcm, int rate)
        {
            // The window is 10 ms of samples: 480 at 48000 Hz, 80 at 8000 Hz.
            int w = rate / 100;
            // Trailing samples that do not fill a whole window are dropped; 2 s at 48000 Hz gives
            // 96000 / 480 = 200 values.
            var e = new double[pcm.Length / w];
            for (int k = 0; k < e.Length; k++)
            {
                double sum = 0;
                for (int i = k * w; i < (k + 1) * w; i++) sum += (double)pcm[i] * pcm[i];
                // Each value is the RMS level of its window.
                e[k] = Math.Sqrt(sum / w);
            }
            return e;
        }

        // The best correlation of the input's envelope with the output's, over every delay of the output.
        public static double Match(short[] input, short[] output, int rate)
        {
            double[] a = Envelope(input, rate), b = Envelope(output, rate);
            double best = 0;
            // The input envelope slides along the output envelope one window at a time; if the
            // output is shorter than the input no lag is tried and the result stays 0.
            for (int lag = 0; lag + a.Length <= b.Length; lag++)
            {
                var s = b.Skip(lag).Take(a.Length).ToArray();
                // Pearson correlation of the input envelope with the output slice at this lag.
                double ma = a.Average(), mb = s.Average(), num = 0, da = 0, db = 0;
                for (int i = 0; i < a.Length; i++) { num += (a[i] - ma) * (s[i] - mb); da += (a[i] - ma) * (a[i] - ma); db += (s[i] - mb) * (s[i] - mb); }
                // A flat output slice (db 0, for example all silence) is skipped to avoid dividing
                // by zero; best starts at 0, so negative correlations score as 0.
                if (db > 0) best = Math.Max(best, num / Math.Sqrt(da * db));
            }
            return best;
        }

        // What the AudioTrack wrote so far, from the sample given on.
        public static short[] Played(int from = 0)
        {
            // FileShare.ReadWrite lets the file be read while the audio track still has it open
            // for writing.
            using var f = new FileStream(AndroidHost.SettingPath("AudioOutFile"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The first 44 bytes are a header and are skipped; the rest is 16-bit PCM.
            var bytes = new byte[f.Length - 44];
            f.Position = 44;
            f.ReadExactly(bytes);
            var pcm = new short[bytes.Length / 2];
            // Raw bytes are copied into shorts in the machine's byte order; an odd trailing byte
            // is dropped.
            Buffer.BlockCopy(bytes, 0, pcm, 0, pcm.Length * 2);
            // from counts samples, not bytes; tests take Played().Length before sending, so only
            // new output is compared.
            return pcm.Skip(from).ToArray();
        }

        // The app launched and joined to event AB12, whose language 1 streams on port1 and language 2 on port2.
        public static AppRun Join(string device = null, int codec = 111, int port1 = 0, int port2 = 0, int speakerPort = 0,
            string speakerPassword = "", bool playerCanBeSpeaker = true)
        {
            // Codec 111 runs at 48000 Hz and every other codec at 8000 Hz; a port of 0 is used for
            // any language whose port is not given.
            var app = new AppRun(device, EventData.Database(codec: codec, hz: codec == 111 ? 48000 : 8000, speakerPort: speakerPort,
                speakerPassword: speakerPassword, playerCanBeSpeaker: playerCanBeSpeaker,
                languages: new[] { new EventData.Lang(1, "English", "ENG", port1), new EventData.Lang(2, "Spanish", "SPA", port2) }));
            // The code is entered in lower case as "ab12" and must still open the SelectLanguage
            // page.
            Assert.EndsWith("success {\"page\":\"SelectLanguage\"}", app.Call("GarvotoPlugin", "WriteCode", "{\"EventCode\":\"ab12\"}"));
            return app;
        }

        public static bool Until(Func<bool> done, int ms = 10000)
        {
            // Polls every 50 ms until the deadline, then checks once more so a condition that
            // became true during the last sleep still counts.
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(50)) if (done()) return true;
            return done();
        }
    }

    public class ListenTests
    {
        [Theory]
        [InlineData(111)]
        [InlineData(97)]
        [InlineData(8)]
        public void TheChosenLanguagesStreamIsDecodedIntoTheTrack(int codec)
        {
            // Same rate rule as Join, so the streamer and the event agree.
            int rate = codec == 111 ? 48000 : 8000;
            using var streamer = new Streamer(1, codec, rate, 20);
            // Start(0) is followed by reading Port, which the app is then pointed at.
            Assert.True(streamer.Start(0));
            using var app = Sound.Join(codec: codec, port1: streamer.Port);
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "PlayAudio", "{\"Id\": 1}"));
            var input = Sound.Bursts(rate, 2);
            // Wait blocks until the whole 2 s input has been sent.
            streamer.Play(input).Wait();
            // 400 ms lets buffered packets reach the track before playback stops.
            Thread.Sleep(400);
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "StopAudio"));
            // The track's output must follow the input's loudness with a correlation of at least
            // 0.8.
            Assert.InRange(Sound.Match(input, Sound.Played(), rate), 0.8, 1);
            // A second StopAudio, with nothing playing, answers with an error.
            Assert.Contains("error ERROR_EXEPTION", app.Call("GarvotoPlugin", "StopAudio"));
        }

        [Fact]
        public void EnteringTheCodeAgainWhilePlayingLetsPlayAudioPlayTheStream()
        {
            using var streamer = new Streamer(1, 111, 48000, 20);
            Assert.True(streamer.Start(0));
            using var app = Sound.Join(port1: streamer.Port);
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "PlayAudio", "{\"Id\": 1}"));
            // Re-entering the code while audio plays must still open the language page, and the
            // PlayAudio after it must work.
            Assert.EndsWith("success {\"page\":\"SelectLanguage\"}", app.Call("GarvotoPlugin", "WriteCode", "{\"EventCode\":\"ab12\"}"));
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "PlayAudio", "{\"Id\": 1}"));
            Thread.Sleep(400);
            // Output written before this point is excluded from the match.
            int from = Sound.Played().Length;
            var input = Sound.Bursts(48000, 2);
            streamer.Play(input).Wait();
            Thread.Sleep(400);
            Assert.InRange(Sound.Match(input, Sound.Played(from), 48000), 0.8, 1);
        }

        [Fact]
        public void RefusalsAndTheBufferObjective()
        {
            using var streamer = new Streamer(1, 111, 48000, 20);
            streamer.Start(0);
            // Language 2 points at language 1's streamer, which refuses it: the connection fails.
            using var app = Sound.Join(port1: streamer.Port, port2: streamer.Port);
            // PlayAudio without an Id throws; Id 3 is no language of the event, and Id 2's
            // connection is refused, so both report no streamers.
            Assert.Contains("error ERROR_EXEPTION", app.Call("GarvotoPlugin", "PlayAudio", "{}"));
            Assert.EndsWith("error SELECT_LANGUAGE_NOSTREAMERSAVAILABLE", app.Call("GarvotoPlugin", "PlayAudio", "{\"Id\": 3}"));
            Assert.EndsWith("error SELECT_LANGUAGE_NOSTREAMERSAVAILABLE", app.Call("GarvotoPlugin", "PlayAudio", "{\"Id\": 2}"));
            // StopAudio with nothing playing fails.
            Assert.EndsWith("error ERROR_EXEPTION", app.Call("GarvotoPlugin", "StopAudio"));

            // The default objective is 5; it becomes 8 after the set, and a null Buffer is
            // rejected.
            Assert.EndsWith("success {\"objetive\":5}", app.Call("GarvotoPlugin", "GetObjetiveBufferSize"));
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "SetObjetiveBufferSize", "{\"Buffer\": 8}"));
            Assert.EndsWith("success {\"objetive\":8}", app.Call("GarvotoPlugin", "GetObjetiveBufferSize"));
            Assert.EndsWith("error ERROR_EXEPTION", app.Call("GarvotoPlugin", "SetObjetiveBufferSize", "{\"Buffer\": null}"));

            Assert.EndsWith("success", app.Call("GarvotoPlugin", "PlayAudio", "{\"Id\": 1}"));
            // Playing language 1 gives the streamer exactly one peer.
            Assert.Equal(1, streamer.Peers);

            // During play the objective 20 raises the target's limit past the event's MaxBuffer (25): the packet after each
            // 300 ms pause comes late, and the target that late packets raise goes above 25.
            Assert.EndsWith("success", app.Call("GarvotoPlugin", "SetObjetiveBufferSize", "{\"Buffer\": 20}"));
            using var stop = new CancellationTokenSource();
            // Sends 0.8 s bursts followed by 300 ms pauses until cancelled; the token lets a Play
            // in progress end early.
            var play = Task.Run(() => { while (!stop.IsCancellationRequested) { streamer.Play(Sound.Bursts(48000, 0.8), stop.Token).Wait(); Thread.Sleep(300); } });
            var render = app.Activity.AudioClientGarvoto.GetAudioRender;
            // If GetBufferStats is null the comparison is false and polling goes on, for up to 15
            // s.
            Assert.True(Sound.Until(() => render.GetBufferStats?.QBuffer > 25, 15000));
            stop.Cancel();
            // The play task is awaited so it does not outlive the streamer's disposal.
            play.Wait();
        }

        [Fact]
        public void StatisticsSpeakerStateUnstableNetworkAlertAndReconnect()
        {
            // Not declared with using because it is disposed and replaced during the test.
            var streamer = new Streamer(1, 111, 48000, 20);
            streamer.Start(0);
            int port = streamer.Port;
            var log = new StringWriter();
            var stdout = Console.Out;
            // Console output is captured for the log check at the end; Synchronized because other
            // threads write to it.
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                using var app = Sound.Join(port1: port);
                Assert.EndsWith("success", app.Call("GarvotoPlugin", "ChangeStateShowStatistics", "{\"State\": true}"));
                Assert.EndsWith("success", app.Call("GarvotoPlugin", "PlayAudio", "{\"Id\": 1}"));
                var play = streamer.Play(Sound.Bursts(48000, 1.5));
                // While the burst plays, the page must receive a speaker state change and
                // statistics containing the buffer packet count.
                Assert.NotNull(app.Js("changeSpeakerState','{\"state1\":\"\",\"state2\":\"\"}"));
                Assert.Contains("Count packets in buffer", app.Js("reloadStatistics"));
                Assert.NotNull(app.Js("reloadStatistics"));
                play.Wait();
                // With the streamer muted, the next stream must make the page report
                // SPEAKER_STATE_MUTED.
                streamer.Muted = true;
                play = streamer.Play(Sound.Bursts(48000, 1.5));
                Assert.NotNull(app.Js("SPEAKER_STATE_MUTED"));
                play.Wait();

                // The stream stops: the buffer runs dry, the page is told, the watchdog reconnects when the streamer is back.
                Assert.NotNull(app.Js("sendAlertToSystem','{\"message\":\"MESSAGE_UNSTABLE_NETWORK_NEED_CONNECT_TO_4G\"}"));
                // The unstable-network alert comes with an 800 ms vibration, then a disconnected
                // state.
                Assert.Contains(800L, AndroidHost.Vibrations);
                Assert.NotNull(app.Js("CONNECTION_STATE_DISCONECTED"));
                streamer.Dispose();
                streamer = new Streamer(1, 111, 48000, 20);
                // The new streamer reuses the old port so the watchdog's reconnect can reach it.
                streamer.Start(port);
                // The reconnect may take up to 12 s.
                Assert.True(Sound.Until(() => streamer.Peers == 1, 12000));
                int from = Sound.Played().Length;
                var input = Sound.Bursts(48000, 2);
                streamer.Play(input).Wait();
                Thread.Sleep(400);
                // After reconnecting, newly sent audio must again reach the track.
                Assert.InRange(Sound.Match(input, Sound.Played(from), 48000), 0.8, 1);
                streamer.Dispose();
                // After the final disposal, no alert reaches the page within 100 ms.
                Assert.Null(app.Js("sendAlertToSystem", 100));
                Assert.Matches(new Regex("\"message\":\"{ Idconsole = event-AB12, .*IpServer = 127.0.0.1, PortServer = [1-9]"), log.ToString());
            }
            finally { Console.SetOut(stdout); }
        }

        [Fact]
        public void PlayingAgainLeavesNoOldConnectionBehind()
        {
            var streamer = new Streamer(1, 111, 48000, 20);
            streamer.Start(0);
            int port = streamer.Port;
            try
            {
                using var app = Sound.Join(port1: port);
                // Each stop ends the connection's polling: no pool thread stays busy with it.
                ThreadPool.GetAvailableThreads(out int free, out _);
                for (int i = 0; i < 5; i++)
                {
                    Assert.EndsWith("success", app.Call("GarvotoPlugin", "PlayAudio", "{\"Id\": 1}"));
                    Assert.EndsWith("success", app.Call("GarvotoPlugin", "StopAudio"));
                }
                Thread.Sleep(300);
                ThreadPool.GetAvailableThreads(out int freeAfter, out _);
                Assert.True(freeAfter >= free - 1);

                // The streamer drops the peer: playback started again connects at once.
                Assert.EndsWith("success", app.Call("GarvotoPlugin", "PlayAudio", "{\"Id\": 1}"));
                // The concrete channel type is needed for GetStatus and StartPlayback.
                var channel = (RtpConnectionLiteNetLib)app.Activity.AudioClientGarvoto.GetAudioChannel;
                streamer.Dispose();
                // Disposing the streamer must leave the channel Disconnected within 3 s.
                Assert.True(Sound.Until(() => channel.GetStatus() == Lidgren.Network.NetConnectionStatus.Disconnected, 3000));
                streamer = new Streamer(1, 111, 48000, 20);
                streamer.Start(port);
                // Playback started again on the same port must find the new streamer's peer within
                // 1 s.
                Assert.True(channel.StartPlayback(port));
                Assert.True(Sound.Until(() => streamer.Peers == 1, 1000));
            }
            finally { streamer.Dispose(); }
        }

        [Fact]
        public void TheRtpTimestampIsReadUnsigned()
        {
            using var channel = new RtpConnectionLiteNetLib();
            // In this 12-byte RTP header (version byte 0x80, payload type 111), bytes 4 to 7 hold
            // the big-endian timestamp; 0xFE sets the top bit, so a signed read would be negative,
            // while the expected value is 4275878552.
            Assert.Equal(0xFEDCBA98L, channel.Time(new byte[] { 0x80, 111, 0, 1, 0xFE, 0xDC, 0xBA, 0x98, 0, 0, 0, 1 }));
        }

        [Fact]
        public void VolumeKeysAndBroadcastSetTheTrackVolumeThenTheGain()
        {
            // The device starts with the Music volume at 14.
            using var app = Sound.Join("{\"Audio\":{\"Volume\":{\"Music\":14}}}");
            var render = app.Activity.AudioClientGarvoto.GetAudioRender;
            // The earpiece plays at its maximum (5 here, the device's VoiceCall is at 4).
            Assert.True(Sound.Until(() => (int)AndroidHost.Device("Audio", "Volume", "VoiceCall") == 5, 3000));
            var plug = new Intent(Intent.ActionHeadsetPlug);
            // Plugging a headset moves playback to the Music stream.
            AndroidHost.SendBroadcast(plug.PutExtra("state", 1));
            Assert.True(Sound.Until(() => render.GetCurrentStream() == Stream.Music));
            int Music() => (int)AndroidHost.Device("Audio", "Volume", "Music");
            void Key(Keycode k, Func<bool> then)
            {
                // Keys are spaced by at least 400 ms, and each must be followed by a volume update
                // to the page.
                Thread.Sleep(400);
                AndroidHost.DeliverKey(k, true);
                Assert.True(Sound.Until(then, 3000));
                Assert.NotNull(app.Js("changeVolumeValueFromNative"));
            }
            Thread.Sleep(900);
            // The first VolumeUp raises Music from 14 to 15; the next raises the render gain to 2
            // while Music stays 15. VolumeDown undoes this in reverse: gain first, then Music.
            Key(Keycode.VolumeUp, () => Music() == 15);
            Key(Keycode.VolumeUp, () => render.GetCurrentGain() == 2);
            Assert.Equal(15, Music());
            Key(Keycode.VolumeDown, () => render.GetCurrentGain() == 1);
            Key(Keycode.VolumeDown, () => Music() == 14);

            Thread.Sleep(900);
            var ring = new Intent(AudioManager.VolumeChangedAction);
            ring.PutExtra("android.media.EXTRA_VOLUME_STREAM_TYPE", (int)Stream.Ring);
            ring.PutExtra("android.media.EXTRA_VOLUME_STREAM_VALUE", 7);
            ring.PutExtra("android.media.EXTRA_PREV_VOLUME_STREAM_VALUE", 5);
            // A ring-volume change from 5 to 7 must bring Music back to 15 and send the page
            // volumeValue 12.
            AndroidHost.SendBroadcast(ring);
            Assert.True(Sound.Until(() => Music() == 15, 3000));
            Assert.NotNull(app.Js("changeVolumeValueFromNative','{\"volumeValue\":12}"));
            // Unplugging the headset returns playback to the VoiceCall stream.
            AndroidHost.SendBroadcast(plug.PutExtra("state", 0));
            Assert.True(Sound.Until(() => render.GetCurrentStream() == Stream.VoiceCall));
        }
    }
}
