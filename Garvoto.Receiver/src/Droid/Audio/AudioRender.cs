/*
 * Plays received audio: AddPacket passes packets to a CodecsNative instance, and a dedicated
 * thread pulls decoded blocks from it and writes them to an AudioTrack. Initialize must run before
 * StartPlaying; it creates the audio manager, the track, the codec and a one-second timer, then
 * applies the output device. Each timer tick reports connection and mute changes to the JS plugin,
 * counts ticks with an empty codec buffer, may raise an unstable-network alert and drives the
 * silence beep. Statistics go out every sixth tick. Volume combines the system stream volume with
 * a software gain of 1 to 5 on the Music stream.
 */
using Android.Media;
using Android.OS;
using System;
using System.Threading;
using System.Threading.Tasks;
using Garvoto.Commons;
using Garvoto.Commons.Components;
using Garvoto.Receiver.Droid;
using static Garvoto.Receiver.Droid.Others.Logs;
using Garvoto.Receiver.Droid.Utils;
using Garvoto.Receiver.Ionic.Android.Audio;
using Timer = System.Timers.Timer;

namespace Garvoto.Receiver.Droid.Audio {
    public class AudioRender : IDisposable {
        /// <summary>
        /// Guards _output so that PlayingTask never writes while ChangeOutputDevice has switched
        /// output off to rebuild the track.
        /// </summary>
        private readonly object _locker;
        private UdpSocketOut _socketStats;

        private CodecsNative _codec;

        private AudioManager _audioManager;
        private AudioTrack _track;
        private Mode _trackMode;
        private Stream _trackStream;

        private Thread _threadPlay;
        private Timer _timer;

        private bool _output = true;
        private bool _outputDevice;
        private bool _playbackState;
        private int _iGain;
        private bool _sendBeep;
        /// <summary>
        /// Beep logic: while the codec keeps returning silence, three timer ticks in a row arm
        /// _sendBeep, and the play loop then swaps one packet for CommonAudios.BufferBeep.
        /// </summary>
        private bool _counterBeepEnabled = false;
        /// <summary>
        /// Counts timer ticks while the play loop reports silence; reaching 3 arms the beep.
        /// </summary>
        private int _counterSendBeep = 0;
        private object _lockerDateTimePacketArrived;
        /// <summary>
        /// Written by AddPacket under _lockerDateTimePacketArrived. Its default value, before any
        /// packet arrives, makes ConnectionState false.
        /// </summary>
        private DateTime _lastDateTimePacketArrived;
        private bool _lastConnectionState = false;
        private bool _lastSpeakerIsMutedState = false;
        private int _counterSecondsPlayed = 0;
        private int _counterStatistics = 0;
        /// <summary>
        /// Both per-window counters change through Interlocked because AddPacket, the timer and
        /// SendStatistics run on different threads, and SendStatistics sets them back to zero.
        /// </summary>
        private int _bufferZeroCountPer6Seconds = 0;
        private int _counterPacketsPer6Seconds = 0;

        /// <summary>
        /// Replaced by the configured rate in InitializeInternal; InitializeCodec reads this field,
        /// so it has to run after InitializeInternal.
        /// </summary>
        private int _sampleRate = 48000;

        public AudioRender() {
            _locker = new object();
            _lockerDateTimePacketArrived = new object();

            _socketStats = new UdpSocketOut();
            _socketStats.Start(0);
        }

        /// <summary>
        /// _counterStatistics starts at 0 and is checked before it is incremented, so the first
        /// send happens on the seventh tick. After a send it is reset to 0 and raised to 1 on the
        /// same tick, so it reaches 6 again six ticks later.
        /// </summary>
        private void TimerAudioRender_Tick(object sender, System.Timers.ElapsedEventArgs e) {
            try {
                if (_counterStatistics >= 6) {
                    SendStatistics();
                    _counterStatistics = 0;
                }

                _counterStatistics++;

                // Compared against the previous tick's values so the plugin is told only when
                // connection or mute state actually changes.
                if (ConnectionState != _lastConnectionState || SpeakerIsMuted != _lastSpeakerIsMutedState) {
                    MainActivity.GetInstance()?.GarvotoPluginJs?.ChangeSpeakerState();
                }

                _lastConnectionState = ConnectionState;
                _lastSpeakerIsMutedState = SpeakerIsMuted;

                if (_playbackState) {
                    _counterSecondsPlayed++;
                }

                // When nothing is playing, output is off or there is no codec, the tick ends here,
                // so the empty-buffer count, the alert check and the beep counter do not advance.
                if (!_playbackState || !_output || _codec == null) return;

                if (_codec.BufferCount == 0) {
                    System.Threading.Interlocked.Increment(ref _bufferZeroCountPer6Seconds);
                }

                ControlAudio();

                AddSecondBeepCounter();

                BaseLogger.Log($"Buffer: {_codec.BufferLeftCount()} Lost Packets Total: {_codec.TotalLostPackets()}, Lost Packets Partial: {_codec.PartialLostPackets()}", "AudioTrack -> TimerAudioRender_Tick");
                var bufferStats = _codec.GetBufferStats;
                if (bufferStats == null) return;

                BaseLogger.Log($"BufferStats: QObjetive: {bufferStats.QObjetive}, QBuffers: {bufferStats.QBuffer}, QPackets: {bufferStats.QPackets}, Hz: {bufferStats.Hz}, MinHz: {bufferStats.MinHz}, MaxHz: {bufferStats.MaxHz}", "AudioTrack -> TimerAudioRender_Tick");

                var devStats = MainActivity.GetInstance()?.MeasurementsGarvoto?.GetValues();
                var packetStats = devStats?.StatisticsInfo.PacketsInfo;
                if (packetStats != null) {
                    // Each sample list is capped at 500 entries; SendStatistics clears the lists
                    // after a send.
                    if (packetStats.CountSoundLostPart?.Count < 500) packetStats.CountSoundLostPart.Add(_codec.PartialLostPackets());
                    if (packetStats.QBuffer?.Count < 500) packetStats.QBuffer.Add(bufferStats.QBuffer);
                    if (packetStats.QPackets?.Count < 500) packetStats.QPackets.Add(bufferStats.QPackets);
                    if (packetStats.Hz?.Count < 500) packetStats.Hz.Add(bufferStats.Hz);
                }

                MainActivity.GetInstance()?.GarvotoPluginJs?.LoadStatistics();
            }
            catch (Exception exception) {
                BaseLogger.Log(exception, "TimerAudioRender_Tick");
            }
        }

        /// <summary>
        /// The order matters: InitializeInternal returns early without an audio manager,
        /// InitializeCodec uses the sample rate that InitializeInternal read, and
        /// ChangeOutputDevice, which rebuilds the track once more, sets the codec gain. Returns
        /// false if any step throws, and steps already done are not undone.
        /// </summary>
        public bool Initialize() {
            try {
                InitializeAudioManager();

                InitializeInternal();
                InitializeCodec();

                InitializeTimer();

                ChangeOutputDevice(_outputDevice);
                BaseLogger.Log($"AudioTrack -> Initialize");

                return true;
            }
            catch (Exception exception) {
                BaseLogger.Log(exception, "Initialize");
                return false;
            }
        }

        public void ResetAlertControlAudio() {
            _alertControlAudioSent = false;
        }

        /// <summary>
        /// Runs on the thread pool. It alerts at most once until ResetAlertControlAudio is called,
        /// and only when at least two ticks in the current window found the buffer empty and no
        /// one-byte packet has set _flagControlAudio since the last run. That flag is cleared on
        /// every run either way. On connected Wi-Fi with a known network name the 4G message is
        /// chosen; otherwise the generic message is sent.
        /// </summary>
        public void ControlAudio() {
            Task.Run(() => {
                try {
                    if (!_alertControlAudioSent && !_flagControlAudio && _bufferZeroCountPer6Seconds > 1) {
                        BaseLogger.Log("ControlAudio: LOSTAUDIO SEND ALERT");

                        var ctx = MainActivity.GetInstance();
                        if (ctx?.MeasurementsGarvoto?.GetValues().WifiInfo?.IsWiFi == true && ctx?.MeasurementsGarvoto?.GetValues().WifiInfo?.IsConnected == true) {
                            if (!string.IsNullOrEmpty(ctx.MeasurementsGarvoto?.GetValues().WifiInfo?.SWifi)) {
                                ctx?.GarvotoPluginJs?.SendAlertToSystem("MESSAGE_UNSTABLE_NETWORK_NEED_CONNECT_TO_4G");
                            }
                            else {
                                ctx?.GarvotoPluginJs?.SendAlertToSystem("MESSAGE_UNSTABLE_NETWORK");
                            }
                        }
                        else {
                            ctx?.GarvotoPluginJs?.SendAlertToSystem("MESSAGE_UNSTABLE_NETWORK");
                        }

                        // Arms the beep at once instead of waiting for three silent ticks.
                        sendSoundAlert();
                        _alertControlAudioSent = true;
                    }

                    _flagControlAudio = false;
                }
                catch (Exception exception) {
                    BaseLogger.Log(exception, "ControlAudio");
                }
            });
        }

        /// <summary>
        /// Set by AddPacket when a one-byte packet arrives.
        /// </summary>
        private bool _flagControlAudio = false;
        private bool _alertControlAudioSent = false;

        private void sendSoundAlert() {
            ResetBeepCounter(true);
        }

        /// <summary>
        /// When no stats are passed in, it reads them from the measurements, fills the packet
        /// fields and afterwards clears the sample lists; stats supplied by the caller leave the
        /// lists alone. Either way the per-window counters are zeroed once a console id exists, so
        /// each send covers the ticks since the previous one. Returns false when there are no stats
        /// or no console id.
        /// </summary>
        public bool SendStatistics(StatisticsDevice stats = null) {
            try {
                InfoPackets packetInfo = null;
                if (stats == null) {
                    stats = MainActivity.GetInstance().MeasurementsGarvoto.GetValues();
                    if (stats == null) return false;

                    packetInfo = stats.StatisticsInfo.PacketsInfo;
                    if (packetInfo != null) {
                        packetInfo.CountSoundLostTotal = GetTotalLostPackets;
                        packetInfo.QObjetive = GetBufferStats?.QObjetive??-1;
                        packetInfo.BufferState = GarvotoDeviceResources.GetInstance?.ServerInfo?.ConsoleInternet?.Members?.Player?.Config?.UseBuffer == true;
                        packetInfo.TimeStamp = DateTime.Now.Ticks / 10000;
                    }
                }

                if (stats == null) return false;

                var idConsole = GarvotoDeviceResources.GetInstance.ServerInfo?.ConsoleInternet?.Uid;
                if (idConsole == null) return false;

                var user = Firebase.Auth.FirebaseAuth.Instance?.CurrentUser;

                // PacketsPs is the number of packets in the window divided by 6, with two
                // decimals; for example, 100 packets gives 16.67. A decimal comma from the current
                // culture is turned into a dot.
                var appStats = new
                {
                    Idconsole = idConsole ?? "NoCode",
                    LostPackets = _bufferZeroCountPer6Seconds,
                    PlayState = _playbackState,
                    PacketsPs = ((float)_counterPacketsPer6Seconds / 6).ToString("0.00").Replace(",", "."),
                    NWifi = stats?.WifiInfo?.NWifi ?? 0,
                    VWifi = stats?.WifiInfo?.VWifi ?? 0,
                    Wifi = stats?.WifiInfo?.SWifi?.Replace(" ", "_") ?? "NoWifi",
                    Frec = stats?.WifiInfo?.Frecuency ?? 0,
                    User = user?.Uid ?? "NoUser",
                    Imei = stats?.DeviceInfo?.Imei ?? "NoImei",
                    IpServer = GarvotoDeviceResources.GetInstance?.DeviceInfo?.IpServerLNL ?? "NoIp",
                    PortServer = GarvotoDeviceResources.GetInstance?.DeviceInfo?.PortServerLNL ?? 0,
                    IdLanguage = stats?.IdListeningLanguage ?? 0,
                    TotalLost = stats?.StatisticsInfo?.PacketsInfo?.CountSoundLostTotal ?? 0,
                    Source = "Player"
                };

                System.Console.WriteLine("APP STATS: " + appStats);
                bool SendState = false;
                try {
                    // The record is logged only when a server address and a port above 0 are
                    // known. SendState is true whenever this block does not throw, including when
                    // nothing was logged.
                    if(!String.IsNullOrEmpty(GarvotoDeviceResources.GetInstance?.DeviceInfo?.IpServerLNL)
                   && GarvotoDeviceResources.GetInstance?.DeviceInfo?.PortServerLNL > 0 ) {
                        if (GarvotoDeviceResources.GetInstance?.DeviceInfo?.PortServerLNL > 0) 
                            Logger.Info(appStats);
                    }
                    SendState = true;
                } catch (Exception) {
                    System.Console.WriteLine("APP1->AudioRender: ERROR SendStatistics SendState: false");
                    SendState = false;
                }
                
                
                if (packetInfo != null) {
                    packetInfo.CountSoundLostPart?.Clear();
                    packetInfo.QBuffer?.Clear();
                    packetInfo.QPackets?.Clear();
                    packetInfo.Hz?.Clear();
                }

                System.Threading.Interlocked.Exchange(ref _counterPacketsPer6Seconds, 0);
                System.Threading.Interlocked.Exchange(ref _bufferZeroCountPer6Seconds, 0);

                return SendState;
            }
            catch (Exception exception) {
                BaseLogger.Log(exception, "SendStatistics");
                return false;
            }
        }

        /// <summary>
        /// The arrival time is stamped on every call, null and one-byte packets included, so those
        /// packets also keep ConnectionState true. A one-byte packet only sets _flagControlAudio.
        /// Other packets are always counted for PacketsPs, but they reach the codec only while
        /// playback runs with output on and an initialized track; otherwise they are dropped.
        /// </summary>
        public void AddPacket(byte[] packet) {
            lock (_lockerDateTimePacketArrived) {
                _lastDateTimePacketArrived = DateTime.Now;
            }

            if (packet == null || packet.Length == 1) {
                if (packet?.Length == 1) {
                    _flagControlAudio = true;
                }

                return;
            }

            System.Threading.Interlocked.Increment(ref _counterPacketsPer6Seconds);

            if (!_playbackState || !_output || _track == null || _track.State != AudioTrackState.Initialized || _codec == null) return;

            _codec.AddPacket(packet);
        }

        /// <summary>
        /// Returns false if playback is already running or Initialize has not created an audio
        /// manager. The beep state, the codec buffer and the partial loss count are reset at the
        /// start of each run. _playbackState is set before the thread starts so that PlayingTask's
        /// loop runs.
        /// </summary>
        public bool StartPlaying() {
            try {
                if (_playbackState || _audioManager == null) {
                    return false;
                }

                ResetBeepCounter(false);
                _codec.ReInitBuffer();
                _codec.ResetParcialLostPackets();

                _playbackState = true;

                _threadPlay = new Thread(PlayingTask) {
                    Priority = System.Threading.ThreadPriority.Highest,
                    Name = "AudioRender"
                };

                _audioManager.SpeakerphoneOn = false;
                _audioManager.Mode = _trackMode;

                _threadPlay.Start();
                _track.Play();

                return true;
            }
            catch (System.Exception ex) {
                BaseLogger.Log(ex, "StartPlaying");
                return false;
            }
        }

        /// <summary>
        /// Clearing _playbackState ends PlayingTask's loop, and the audio mode goes back to normal
        /// with the speakerphone on. Returns whether the thread ended within one second, or false
        /// if no thread was ever started.
        /// </summary>
        public bool StopPlaying() {
            if (!_playbackState) {
                return false;
            }

            _playbackState = false;
            _track.Stop();

            if (_audioManager != null) {
                _audioManager.Mode = Mode.Normal;
                _audioManager.SpeakerphoneOn = true;
            }

            return _threadPlay?.Join(1000) ?? false;
        }

        public void SetOutputState(bool state) {
            BaseLogger.Log($"State: {state}", "AudioRender->SetOutputState");
            lock (_locker) {
                _output = state;
            }
        }

        /// <summary>
        /// true selects the earpiece (VoiceCall stream) and false selects the Music stream. The
        /// track is rebuilt, though InitializeInternal reads the device again from
        /// GarvotoDeviceResources.
        /// </summary>
        public void ChangeOutputDevice(bool outputDevice) {
            BaseLogger.Log(@"Device: " + (outputDevice ? "Earpeace" : "Headphones"), "AudioRender->ChangeOutputDevice");
            _outputDevice = outputDevice;

            // Output is switched off under the lock while the track is disposed and rebuilt, and
            // the earlier value is restored at the end, so PlayingTask skips its writes in
            // between.
            var tempOutput = _output;
            lock (_locker) {
                _output = false;
            }

            _track?.Stop();
            _track?.Dispose();
            InitializeInternal();

            // A rebuilt track starts stopped, so it is restarted if playback was running.
            if (_playbackState) {
                _track.Play();
            }

            var volumeValue = GarvotoDeviceResources.GetInstance.DeviceInfo.VolumeValue;
            var gainValue = GarvotoDeviceResources.GetInstance.DeviceInfo.GainValue;

            // Music output uses the stored gain and volume; the earpiece uses gain 1 and the
            // stream maximum, or 7 when there is no audio manager.
            if (!outputDevice) {
                _iGain = gainValue;
                if (_codec != null) _codec.Gain = _iGain;
                SetVolumeKey(volumeValue, volumeValue, _trackStream);
            }
            else {
                _iGain = 1;
                if (_codec != null) _codec.Gain = _iGain;
                var maxVol = _audioManager?.GetStreamMaxVolume(_trackStream)??7;
                // The earpiece is set to its maximum once there is an audio manager to set it on.
                SetVolumeKey(maxVol, maxVol, _trackStream, _audioManager != null);
            }

            lock (_locker) {
                _output = tempOutput;
            }
        }

        public bool State => _playbackState;

        /// <summary>
        /// True only if a packet arrived less than 2 seconds ago.
        /// </summary>
        public bool ConnectionState => (DateTime.Now - _lastDateTimePacketArrived).TotalSeconds < 2;

        public bool SpeakerIsMuted => _codec?.IsMuted ?? false;

        public BufferStats GetBufferStats => _codec?.GetBufferStats;
        /// <summary>
        /// Unlike GetBufferStats, these two members need a codec and throw when there is none.
        /// </summary>
        public int GetPartialLostPackets => _codec.PartialLostPackets();
        public int GetTotalLostPackets => _codec.TotalLostPackets();
        public int GetSecondsPlayed => _counterSecondsPlayed;

        public bool SetObjetiveBufferSize(int buffer) {
            return _codec?.SetObjetiveBufferSize(buffer) ?? false;
        }

        /// <summary>
        /// Dispose stops playback, so StartPlaying has to be called again after a reload.
        /// </summary>
        public bool ReloadCodecAndBuffer() {
            Dispose();
            return Initialize();
        }

        /// <summary>
        /// Guard for SetVolumeKey: while one adjustment is running, further calls return at once.
        /// </summary>
        private bool _running = false;

        /// <summary>
        /// At the stream maximum the new value equals the current one, which SetVolumeKey on Music
        /// treats as a request for more software gain; for example, at 15 of 15 with gain 2 the
        /// call raises the gain to 3.
        /// </summary>
        public void VolumeUp() {
            var current = _audioManager?.GetStreamVolume(_trackStream) ?? 0;
            var maxVol = _audioManager?.GetStreamMaxVolume(_trackStream) ?? 0;
            var valueChange = current == maxVol ? current : current + 1;

            SetVolumeKey(valueChange, current, _trackStream, true);
        }

        /// <summary>
        /// On Music with a gain above 1, SetVolumeKey lowers the gain first and keeps the stream
        /// volume; for example, 15 with gain 3 becomes 15 with gain 2, and the stream volume only
        /// drops once the gain is 1.
        /// </summary>
        public void VolumeDown() {
            var current = _audioManager?.GetStreamVolume(_trackStream) ?? 0;
            var valueChange = current <= 0 ? current : current - 1;

            SetVolumeKey(valueChange, current, _trackStream, true);
        }

        /// <summary>
        /// Only the track's own stream or Ring is handled; for any other stream the method just
        /// notifies the plugin. On the Music path the _running guard stays set for 100 ms after an
        /// in-activity call and for 500 ms otherwise, which spaces out repeated key presses. On the
        /// earpiece the VoiceCall volume is set only for Ring or in-activity calls, and the method
        /// returns at once.
        /// </summary>
        public void SetVolumeKey(int newValue, int oldValue, Stream stream, bool inActivity = false) {
            if (_running) return;
            _running = true;

            Task.Run(()=> {
                try {
                    if (_trackStream == stream || stream == Stream.Ring) {
                        int currentVolumeTrack = _audioManager?.GetStreamVolume(_trackStream) ?? 0;
                        int maxVolumeTrack = _audioManager?.GetStreamMaxVolume(_trackStream) ?? 0;

                        var maxVolumeStream = _audioManager?.GetStreamMaxVolume(stream)??0;

                        if (_trackStream != stream || inActivity) {
                            // Rescales between streams with integer division; for example, 5 of 7
                            // ring steps on a 15-step track gives 10. A stream whose maximum is 0
                            // throws, and the exception is logged below.
                            currentVolumeTrack = newValue * maxVolumeTrack / maxVolumeStream;
                        }

                        var modeEarSpeaker = _trackStream == Stream.VoiceCall;
                        if (modeEarSpeaker) {
                            if (stream == Stream.Ring || inActivity) {
                                _audioManager?.SetStreamVolume(Stream.VoiceCall, currentVolumeTrack, 0);
                            }

                            _running = false;
                            MainActivity.GetInstance()?.GarvotoPluginJs?.ChangeVolumeValue();
                            return;
                        }

                        // An equal value means the key was pressed at a limit: at the stream
                        // maximum the gain rises, up to 5; otherwise the current track volume is
                        // written back.
                        if (newValue == oldValue) {
                            if (currentVolumeTrack == maxVolumeTrack && _iGain < 5) {
                                _iGain++;
                                _codec.Gain = _iGain;
                            }
                            else {
                                _audioManager?.SetStreamVolume(_trackStream, currentVolumeTrack, 0);
                            }
                        }
                        else if (newValue < oldValue && _iGain > 1) {
                            // Lowering the volume while gain is above 1 removes one gain step
                            // first and holds the stream at oldValue.
                            _audioManager?.SetStreamVolume(_trackStream, oldValue, 0);
                            _iGain--;
                            _codec.Gain = _iGain;
                        }
                        else {
                            _audioManager?.SetStreamVolume(_trackStream, currentVolumeTrack, 0);
                            // If the write left the volume unchanged, the system is asked to raise
                            // it one step with its own UI, sound and vibration.
                            if (_audioManager?.GetStreamVolume(_trackStream) == oldValue && inActivity) {
                                _audioManager?.AdjustStreamVolume(_trackStream, Adjust.Raise, VolumeNotificationFlags.ShowUi | VolumeNotificationFlags.PlaySound | VolumeNotificationFlags.Vibrate);
                            }
                        }
                    }

                    MainActivity.GetInstance()?.GarvotoPluginJs.ChangeVolumeValue();
                }
                catch (Exception ex) {
                    BaseLogger.Log(ex, "SetVolumeKey");
                }

                Thread.Sleep(inActivity ? 100 : 500);
                _running = false;
            });
        }

        /// <summary>
        /// Maps the state to a 0 to 1 scale: 0.75 times the stream fraction, plus 0.05 per gain
        /// step on Music. For example, 15 of 15 gives 1.0 with gain 5 and 0.80 with gain 1. Returns
        /// -1 without an audio manager, and the earpiece never goes above 0.75.
        /// </summary>
        public double GetCurrentVolume() {
            if (_audioManager == null) return -1;

            var currentVolume = _audioManager.GetStreamVolume(_trackStream);
            var maxVolume = _audioManager.GetStreamMaxVolume(_trackStream);
            var volume = 0.75 * currentVolume / maxVolume;

            if (_trackStream == Stream.Music) {
                volume += 0.05 * _iGain;
            }

            return volume;
        }

        public int GetCurrentGain() => _iGain;
        public Stream GetCurrentStream() => _trackStream;

        /// <summary>
        /// A packet is pulled from the codec on every pass, even while output is off, in which case
        /// the loop then just sleeps 100 ms. A non-silent packet cancels the beep; a silent one
        /// becomes the beep if it is armed and otherwise enables the tick counter. Exceptions are
        /// logged and the loop goes on until _playbackState is cleared or the codec is gone.
        /// </summary>
        private void PlayingTask() {
            Process.SetThreadPriority(Android.OS.ThreadPriority.UrgentAudio);
            while (_playbackState) {
                try {
                    if (_codec == null) {
                        break;
                    }

                    var packet = _codec.GetPacket(out bool isSilence);

                    if (!isSilence) {
                        _counterBeepEnabled = false;
                        ResetBeepCounter(false);
                    }
                    else if (_sendBeep) {
                        packet = CommonAudios.BufferBeep;
                        ResetBeepCounter(false);
                    }
                    else {
                        _counterBeepEnabled = true;
                    }

                    if (_playbackState && _output) {
                        lock (_locker) {
                            // ChangeOutputDevice may have switched output off between the check
                            // above and taking the lock.
                            if (!_output) continue;

                            // The rate from the codec is applied to the track only when the codec
                            // reports a change.
                            var playbackRate = _codec.GetPlaybackRate(out var changed);

                            if (changed) {
                                BaseLogger.Log($"Change PlaybackRate:{playbackRate}");

                                if (changed) {
                                    _track.SetPlaybackRate(playbackRate);
                                }
                            }

                            // In Stream mode the write blocks until the track accepts the data,
                            // which paces this loop.
                            _track.Write(packet, 0, packet.Length);
                        }
                    }
                    else {
                        Thread.Sleep(100);
                    }
                }
                catch (Exception ex) {
                    BaseLogger.Log(ex, "PlayingTask");
                }
            }
        }

        /// <summary>
        /// Elapsed fires every 1000 ms on a thread pool thread, apart from PlayingTask and from the
        /// callers of AddPacket.
        /// </summary>
        private void InitializeTimer() {
            _timer = new Timer(1000);
            _timer.Elapsed += TimerAudioRender_Tick;
            _timer.Start();
        }

        /// <summary>
        /// The mode set here is overwritten by InitializeInternal once the output device is known.
        /// </summary>
        private void InitializeAudioManager() {
            _audioManager = (AudioManager)MainActivity.GetInstance().GetSystemService(Android.Content.Context.AudioService);
            _audioManager.SpeakerphoneOn = false;
            _audioManager.Mode = _trackMode;
            _audioManager.SpeakerphoneOn = false;
        }

        /// <summary>
        /// Reads the configured sample rate and output device: the earpiece plays on VoiceCall in
        /// InCall mode, and anything else plays on Music in InCommunication mode. The track buffer
        /// is the platform minimum for that rate. If an error occurs before the track is built, it
        /// is logged and _track keeps its previous value.
        /// </summary>
        private void InitializeInternal() {
            if (_audioManager == null) return;

            try {
                var config = GarvotoDeviceResources.GetInstance.ServerInfo.ConsoleInternet.Members.Player.Config;

                _sampleRate = config.ConfigBuffer.ValueFixedHz;
                _outputDevice = GarvotoDeviceResources.GetInstance.GetOutputDevice();

                if (_outputDevice) {
                    _trackStream = Stream.VoiceCall;
                    _trackMode = Mode.InCall;
                }
                else {
                    _trackStream = Stream.Music;
                    _trackMode = Mode.InCommunication;
                }

                _audioManager.Mode = _trackMode;
                _audioManager.SpeakerphoneOn = false;

                var minJitter = AudioTrack.GetMinBufferSize(_sampleRate, ChannelOut.Mono, Encoding.Pcm16bit);
                _track = new AudioTrack(_trackStream, _sampleRate, ChannelOut.Mono, Encoding.Pcm16bit, minJitter, AudioTrackMode.Stream);
            }
            catch (Exception ex) {
                BaseLogger.Log(ex, "InternalInitialize");
            }
        }

        /// <summary>
        /// Packet size, codec, packet duration and buffer settings come from the player config,
        /// together with the sample rate that InitializeInternal chose.
        /// </summary>
        private void InitializeCodec() {
            var config = GarvotoDeviceResources.GetInstance.ServerInfo.ConsoleInternet.Members.Player.Config;
            _codec = new CodecsNative();
            _codec.InitializeCodec(config.PacketSize, config.AudioCodec, _sampleRate, config.MilisecondsPacket);
            _codec.InitializeBuffer(config.ConfigBuffer, config.UseBuffer);
        }

        /// <summary>
        /// Runs once per tick while playing: three enabled ticks in a row arm the beep, and any
        /// tick on which the loop has not flagged silence resets the count.
        /// </summary>
        private void AddSecondBeepCounter() {
            if (_counterBeepEnabled) {
                _counterSendBeep++;

                if (_counterSendBeep >= 3) {
                    ResetBeepCounter(true);
                }
            }
            else {
                ResetBeepCounter(false);
            }
        }

        private void ResetBeepCounter(bool stateBeep) {
            _counterSendBeep = 0;
            _sendBeep = stateBeep;
        }

        /// <summary>
        /// The steps run in order: stop playback, detach and stop the timer so no tick touches
        /// released objects, then release the track, the audio manager, the codec and the socket. A
        /// new audio manager is then fetched from the activity to end Bluetooth SCO, because the
        /// field is already null. Errors are logged, not rethrown.
        /// </summary>
        public void Dispose() {
            try {
                StopPlaying();

                if (_timer != null) {
                    _timer.Elapsed -= TimerAudioRender_Tick;
                    _timer.Stop();
                    _timer.Dispose();
                    _timer = null;
                }

                _track?.Stop();
                _track?.Dispose();
                _track = null;

                if (_audioManager != null) {
                    _audioManager.Mode = Mode.Normal;
                    _audioManager.Dispose();
                    _audioManager = null;
                }

                _codec?.Dispose();
                _codec = null;

                _socketStats?.Dispose();

                var audioManager = (AudioManager)MainActivity.GetInstance()?.GetSystemService(Android.Content.Context.AudioService);
                if (audioManager != null) {
                    audioManager.StopBluetoothSco();
                    audioManager.BluetoothA2dpOn = false;
                    audioManager.BluetoothScoOn = false;
                }
            }
            catch (Exception ex) {
                BaseLogger.Log(ex, "AudioRender Dispose");
            }
        }
    }
}
