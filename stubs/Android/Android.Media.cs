// Stand-in for the Android platform (Mono.Android): Android.Media (audio manager, AudioTrack to a WAV file, AudioRecord from a file).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Android.Content;
using Android.Host;
using Newtonsoft.Json.Linq;

namespace Android.Media
{
    public enum Stream { VoiceCall = 0, Ring = 2, Music = 3 }
    public enum Mode { Normal = 0, InCall = 2, InCommunication = 3 }
    public enum Adjust { Raise = 1 }

    [Flags]
    public enum VolumeNotificationFlags { ShowUi = 1, PlaySound = 4, Vibrate = 16 }

    public enum ChannelOut { Mono = 4, Stereo = 12 }
    public enum ChannelIn { Mono = 16, Stereo = 12 }
    public enum Encoding { Pcm16bit = 2 }
    public enum AudioTrackMode { Stream = 1 }
    public enum AudioTrackState { Uninitialized = 0, Initialized = 1 }
    public enum AudioSource { Mic = 1 }
    public enum State { Uninitialized = 0, Initialized = 1 }
    public enum RecordState { Stopped = 1, Recording = 3 }

    // Volumes and maxima per stream from "Device":{"Audio":{"Volume":{"Music":8,...},"MaxVolume":{"Music":15,...}}};
    // wired headset from "Device":{"Headset":{"Wired":bool}}.
    public sealed class AudioManager : Java.Lang.Object
    {
        public const string VolumeChangedAction = "android.media.VOLUME_CHANGED_ACTION";
        public Mode Mode { get; set; }
        public bool SpeakerphoneOn { get; set; }
        public bool BluetoothA2dpOn { get; set; }
        public bool BluetoothScoOn { get; set; }
        public bool WiredHeadsetOn => (bool?)AndroidHost.Device("Headset", "Wired") ?? false;

        // No Bluetooth headset here: starting and stopping its audio link change nothing.
        public void StartBluetoothSco() { }
        public void StopBluetoothSco() { }

        /// <summary>
        /// With no setting the maximum is 0 here, rather than a device range, so SetStreamVolume
        /// then clamps every index to 0.
        /// </summary>
        public int GetStreamMaxVolume(Stream stream) => (int?)AndroidHost.Device("Audio", "MaxVolume", stream.ToString()) ?? 0;
        public int GetStreamVolume(Stream stream) => (int?)AndroidHost.Device("Audio", "Volume", stream.ToString()) ?? 0;

        // Clamped to 0..max; a change is broadcast as VOLUME_CHANGED_ACTION, as the platform does.
        public void SetStreamVolume(Stream stream, int index, VolumeNotificationFlags flags)
        {
            // The flags are ignored: no volume panel, sound or vibration follows, as ShowUi,
            // PlaySound or Vibrate would give on the platform.
            int old, v;
            lock (AndroidHost.Sync)
            {
                old = GetStreamVolume(stream);
                v = Math.Clamp(index, 0, GetStreamMaxVolume(stream));
                AndroidHost.DeviceObject("Audio", "Volume")[stream.ToString()] = v;
            }
            if (v == old) return;
            var i = new Intent(VolumeChangedAction);
            i.PutExtra("android.media.EXTRA_VOLUME_STREAM_TYPE", (int)stream);
            i.PutExtra("android.media.EXTRA_VOLUME_STREAM_VALUE", v);
            i.PutExtra("android.media.EXTRA_PREV_VOLUME_STREAM_VALUE", old);
            AndroidHost.SendBroadcast(i);
        }

        public void AdjustStreamVolume(Stream stream, Adjust direction, VolumeNotificationFlags flags)
            => SetStreamVolume(stream, GetStreamVolume(stream) + (int)direction, flags);
    }

    // The 16-bit PCM every AudioTrack plays goes to one WAV file (setting "AudioOutFile"); its header is kept current.
    internal static class WavOut
    {
        private static FileStream _file;
        private static string _path;

        internal static void Append(byte[] data, int offset, int count, int rate, int channels)
        {
            string path = AndroidHost.SettingPath("AudioOutFile");
            if (path == null) return;
            lock (typeof(WavOut))
            {
                if (_path != path)
                {
                    _file?.Dispose();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    _file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                    _file.Write(new byte[44]);
                    _path = path;
                }
                _file.Seek(0, SeekOrigin.End);
                _file.Write(data, offset, count);
                int len = (int)_file.Length - 44;
                var w = new BinaryWriter(_file);
                _file.Seek(0, SeekOrigin.Begin);
                w.Write("RIFF"u8.ToArray()); w.Write(36 + len); w.Write("WAVEfmt "u8.ToArray()); w.Write(16); w.Write((short)1);
                w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
                w.Write("data"u8.ToArray()); w.Write(len);
                _file.Flush();
            }
        }

        internal static void Close() { lock (typeof(WavOut)) { _file?.Dispose(); _file = null; _path = null; } }
    }

    public class AudioTrack : Java.Lang.Object
    {
        private readonly int _channels, _bufferBytes;
        private readonly Stopwatch _clock = new Stopwatch();
        private double _queuedUntil;

        public AudioTrack(Stream streamType, int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat, int bufferSizeInBytes, AudioTrackMode mode)
        {
            SampleRate = PlaybackRate = sampleRateInHz;
            _channels = channelConfig == ChannelOut.Stereo ? 2 : 1;
            _bufferBytes = bufferSizeInBytes;
            // Where the platform constructor throws IllegalArgumentException for a bad rate or
            // buffer size, this stub only leaves the state Uninitialized.
            State = sampleRateInHz >= 4000 && sampleRateInHz <= 192000 && bufferSizeInBytes > 0 && audioFormat == Encoding.Pcm16bit
                ? AudioTrackState.Initialized : AudioTrackState.Uninitialized;
            _clock.Start();
        }

        public int SampleRate { get; }
        public int PlaybackRate { get; private set; }
        public AudioTrackState State { get; private set; }

        // Bytes for 40 ms of 16-bit PCM at this rate; -2 (ERROR_BAD_VALUE) for a rate or format not served.
        public static int GetMinBufferSize(int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat)
            => sampleRateInHz < 4000 || sampleRateInHz > 192000 || audioFormat != Encoding.Pcm16bit ? -2
                : sampleRateInHz / 25 * (channelConfig == ChannelOut.Stereo ? 2 : 1) * 2;

        public void Play()
        {
            // Play and Stop only check the state here; Write sends and paces its samples whether
            // or not the track was started or stopped.
            if (State != AudioTrackState.Initialized) throw new Java.Lang.IllegalStateException("AudioTrack not set up.");
        }

        public void Stop()
        {
            if (State != AudioTrackState.Initialized) throw new Java.Lang.IllegalStateException("AudioTrack not set up.");
        }

        public int SetPlaybackRate(int sampleRateInHz)
        {
            if (State != AudioTrackState.Initialized) return -3;
            if (sampleRateInHz <= 0) return -2;
            PlaybackRate = sampleRateInHz;
            return 0;
        }

        // Writes the samples to the output file and returns once no more than the buffer is ahead of real time.
        public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (State != AudioTrackState.Initialized) return -3;
            WavOut.Append(audioData, offsetInBytes, sizeInBytes, SampleRate, _channels);
            double now = _clock.Elapsed.TotalSeconds;
            _queuedUntil = Math.Max(_queuedUntil, now) + sizeInBytes / (2.0 * _channels * PlaybackRate);
            double wait = _queuedUntil - _bufferBytes / (2.0 * _channels * PlaybackRate) - now;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            return sizeInBytes;
        }

        public void Release() => State = AudioTrackState.Uninitialized;
        protected override void Dispose(bool disposing) => Release();
    }

    // Reads 16-bit PCM from the setting "AudioInFile" (WAV data chunk or raw) at real-time pace; silence after its end or without it.
    public class AudioRecord : Java.Lang.Object
    {
        private readonly int _rate, _channels;
        private readonly Stopwatch _clock = new Stopwatch();
        private System.IO.Stream _in;
        private long _read;

        /// <summary>
        /// The audio source is ignored and the buffer size is only checked, not used: input always
        /// comes from the AudioInFile setting.
        /// </summary>
        public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
        {
            _rate = sampleRateInHz;
            _channels = channelConfig == ChannelIn.Stereo ? 2 : 1;
            State = sampleRateInHz >= 4000 && sampleRateInHz <= 192000 && bufferSizeInBytes > 0 && audioFormat == Encoding.Pcm16bit
                ? State.Initialized : State.Uninitialized;
        }

        public State State { get; private set; }
        public RecordState RecordingState { get; private set; } = RecordState.Stopped;

        public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat)
            => sampleRateInHz < 4000 || sampleRateInHz > 192000 || audioFormat != Encoding.Pcm16bit ? -2
                : sampleRateInHz / 25 * (channelConfig == ChannelIn.Stereo ? 2 : 1) * 2;

        public void StartRecording()
        {
            if (State != State.Initialized) throw new Java.Lang.IllegalStateException("AudioRecord not set up.");
            string path = AndroidHost.SettingPath("AudioInFile");
            _in = path != null && File.Exists(path) ? OpenPcm(path) : null;
            _read = 0;
            _clock.Restart();
            RecordingState = RecordState.Recording;
        }

        private static System.IO.Stream OpenPcm(string path)
        {
            var f = File.OpenRead(path);
            var r = new BinaryReader(f);
            if (f.Length < 12 || new string(r.ReadChars(4)) != "RIFF") { f.Position = 0; return f; }
            f.Position = 12;
            while (f.Position + 8 <= f.Length)
            {
                string id = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                if (id == "data") return f;
                f.Position += size + (size & 1);
            }
            return f;
        }

        public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (State != State.Initialized || RecordingState != RecordState.Recording) return -3;
            sizeInBytes &= ~1;
            double due = (_read + sizeInBytes) / (2.0 * _channels * _rate) - _clock.Elapsed.TotalSeconds;
            if (due > 0) Thread.Sleep(TimeSpan.FromSeconds(due));
            int n = 0;
            while (_in != null && n < sizeInBytes)
            {
                int k = _in.Read(audioData, offsetInBytes + n, sizeInBytes - n);
                if (k <= 0) break;
                n += k;
            }
            Array.Clear(audioData, offsetInBytes + n, sizeInBytes - n);
            _read += sizeInBytes;
            return sizeInBytes;
        }

        public void Stop()
        {
            if (State != State.Initialized) throw new Java.Lang.IllegalStateException("AudioRecord not set up.");
            RecordingState = RecordState.Stopped;
            _in?.Dispose();
            _in = null;
        }

        public void Release() { if (RecordingState == RecordState.Recording) Stop(); State = State.Uninitialized; }
        protected override void Dispose(bool disposing) => Release();
    }
}
