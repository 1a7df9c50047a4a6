/*
 * Captures microphone audio as 48 kHz mono 16-bit PCM, Opus-encodes each block and hands it out as
 * an RTP packet through NewAudioPacket. The constructor puts audio into communication mode over
 * Bluetooth SCO and builds the encoder and the recorder. StartAudioRecord then runs a background
 * loop for as long as _recordState stays true. StopAudioRecord and Dispose clear that flag and
 * join the loop before stopping the recorder, and StopRecording reports why the loop ended. Mute,
 * Gain and the source id are read on every block, so a change takes effect on the next packet.
 */
using Android.Media;
using Android.OS;
using Garvoto.Commons;
using Garvoto.Commons.OpusCodec;

namespace Garvoto.Receiver.Droid.Audio {
    public class AudioRecordGarvoto : System.IDisposable {
        private MainActivity ctx;
        private readonly Android.Media.AudioManager _am;
        private readonly AudioRecord _recorder;
        private OpusEncoder _encoder;
        private System.Threading.Thread _threadAudioRecord;
        /// <summary>
        /// Loop condition of the recording thread; it is cleared by StopAudioRecord, by Dispose or
        /// by a failure inside the loop.
        /// </summary>
        private bool _recordState;
        private bool _muted;
        private readonly byte[] _packetMute;

        private byte[] _bytes;
        private byte[] _bytesEncoded;
        public event NewAudioPacketDelegate NewAudioPacket;
        public event StopRecordingDelegate StopRecording;
        /// <summary>
        /// Integer multiplier applied by AddGain to every sample; 1 leaves the samples as they are.
        /// </summary>
        private int _iGain = 1;
        /// <summary>
        /// 5760 bytes of 16-bit mono PCM is 2880 samples, which at 48000 Hz is 60 ms per block; the
        /// RTP time step of 2880 in the loop matches this.
        /// </summary>
        private const int PacketSize = 5760;
        private byte _sourceId = 0;

        private void InitializeCodec()  {
            // Mono at 48 kHz to match the recorder; the bitrate is set right after creation,
            // before any Encode call.
            _encoder = OpusEncoder.Create(48000,1, Commons.OpusCodec.Opus.Application.Voip, "windows");
            _encoder.Bitrate = 28800;
        }

        public AudioRecordGarvoto() {
            ctx = MainActivity.GetInstance();

            _am = (Android.Media.AudioManager)ctx.GetSystemService(Android.Content.Context.AudioService);
            _am.SpeakerphoneOn = false;
            _am.Mode = Mode.InCommunication;

            #region BLUETOOTH
            _am.SpeakerphoneOn = false;
            _am.StartBluetoothSco();
            _am.BluetoothA2dpOn = true;
            _am.BluetoothScoOn = true;
            #endregion

            _packetMute = new byte[PacketSize];
            _bytes = new byte[PacketSize];
            _bytesEncoded = new byte[PacketSize];

            InitializeCodec();
            var minJitter = AudioRecord.GetMinBufferSize(48000, ChannelIn.Mono, Encoding.Pcm16bit);
            // The recorder's internal buffer is one PacketSize block, or the platform minimum
            // when that is larger.
            minJitter = System.Math.Max(minJitter, PacketSize);
            System.Console.WriteLine("APP1->AudioRecordGarvoto -> minJitter: " + minJitter);

            // Built once per instance with the byte size chosen above; StartAudioRecord refuses to
            // run unless the platform reports this recorder as Initialized.
            if(_recorder==null)_recorder = new AudioRecord(AudioSource.Mic, 48000, ChannelIn.Mono, Encoding.Pcm16bit, minJitter);
        }

        /// <summary>
        /// Returns false, and starts nothing, when the recorder failed to initialize or is not
        /// stopped. _recordState is set before the thread starts so the loop condition holds on its
        /// first check; any exception leaves the flag false.
        /// </summary>
        public bool StartAudioRecord() {
            try {
                if (_recorder.State != State.Initialized) {
                    return false;
                }

                if (_recorder.RecordingState != RecordState.Stopped) {
                    return false;
                }

                _recorder.StartRecording();

                _threadAudioRecord = new System.Threading.Thread(ThreadAudioRecord) {
                    Name = "ThreadAudioRecord",
                    Priority = System.Threading.ThreadPriority.Highest
                };

                _recordState = true;

                _threadAudioRecord.Start();

                return true;
            }
            catch (System.Exception ex) {
                _recordState = false;

                System.Console.WriteLine("APP1->AudioRecordGarvoto -> StartAudioRecord: " + ex.Message);
                Commons.Extensions.PrintStackTrace2(ex);

                return false;
            }
        }

        /// <summary>
        /// Returns false when no recording is running. Join waits until the loop has finished its
        /// current Read and left, so the recorder is stopped only once nothing reads from it; the
        /// caller blocks until then.
        /// </summary>
        public bool StopAudioRecord() {
            try {
                if (!_recordState) {
                    return false;
                }

                _recordState = false;

                _threadAudioRecord?.Join();
                _recorder?.Stop();

                return true;
            }
            catch (System.Exception ex) {
                System.Console.WriteLine("APP1->AudioRecordGarvoto -> StopAudioRecord: " + ex.Message);
                Commons.Extensions.PrintStackTrace2(ex);

                return false;
            }
        }

        public void setSourceId(byte sourceId) {
            _sourceId = sourceId;
        }

        public bool Mute {
            get => _muted;
            set => _muted = value;
        }

        public int Gain {
            get => _iGain;
            set => _iGain = value;
        }

        public bool StateRecorder => _recordState;

        /// <summary>
        /// StopRecording reasons: 0 when the recorder is no longer recording, 1 when Read returns
        /// -1, 2 when _recordState was cleared, and -255 together with the exception on failure.
        /// </summary>
        private void ThreadAudioRecord() {
            try {
                Process.SetThreadPriority(ThreadPriority.UrgentAudio);

                // One RtpPacket is reused for the whole run: the first block sets its time from
                // the time of day in milliseconds, then each block adds 2880 and increments Seq.
                RtpPacket packet = null;

                while (_recordState) {
                    if (_recorder.RecordingState != RecordState.Recording) {
                        StopRecording?.Invoke(0, null);

                        return;
                    }

                    var read = _recorder.Read(_bytes, 0, PacketSize);

                    if (read == -1) {
                        StopRecording?.Invoke(1, null);

                        break;
                    }

                    // While muted, the silence buffer is copied over the block just read, so
                    // AddGain and the encoder get silence and the silence buffer stays untouched.
                    if (_muted) {
                        System.Array.Copy(_packetMute, _bytes, PacketSize);
                    }

                    AddGain(ref _bytes, read);

                    // Encode is given the whole 5760-byte buffer whatever Read returned, and the
                    // array it returns replaces _bytesEncoded.
                    _bytesEncoded = _encoder.Encode(_bytes, _bytes.Length, out var count);

                    if (packet == null) {
                        packet = new RtpPacket(_bytesEncoded, count, (byte)RtpPayloadType.Opus) {
                            Time = (long)System.DateTime.Now.TimeOfDay.TotalMilliseconds
                        };
                    }
                    else {
                        packet.SetPayload(_bytesEncoded, count);
                    }

                    packet.Time = packet.Time + 2880;
                    packet.Seq++;
                    // Byte 8 of the outgoing packet is overwritten with the current source id on
                    // every block.
                    packet.Packet[8] = _sourceId;
                    NewAudioPacket?.Invoke(packet.Packet, packet.Packet.Length);
                }

                StopRecording?.Invoke(2, null);
            }
            catch (System.Exception ex) {
                StopRecording?.Invoke(-255, ex);

                _recordState = false;

                System.Console.WriteLine("APP1->AudioRecordGarvoto -> ThreadAudioRecord: " + ex.Message);
                Commons.Extensions.PrintStackTrace2(ex);

                return;
            }
        }

        public delegate void NewAudioPacketDelegate(byte[] data, int length);

        public delegate void StopRecordingDelegate(int iReason, System.Exception exReason);

        /// <summary>
        /// Scales the first read bytes in place as 16-bit samples, written back low byte first, and
        /// clamps them to the short range. For example, gain 3 turns 20000 into 60000, which clamps
        /// to 32767, and turns -12000 into -36000, which clamps to -32768.
        /// </summary>
        private void AddGain(ref byte[] buff, int read) {
            for (var i = 0; i < read; i += 2) {
                var sdata = Commons.Val.GetShort(buff[i], buff[i + 1]);
                var iSData = sdata * _iGain;

                if (iSData >= 32767) {
                    sdata = 32767;
                }
                else if (iSData <= -32768) {
                    sdata = -32768;
                }
                else {
                    sdata = (short)iSData;
                }

                buff[i] = (byte)(sdata & 0xFF);
                buff[i + 1] = (byte)(sdata >> 8);
            }
        }

        /// <summary>
        /// Follows the same stop order as StopAudioRecord, then releases the recorder, ends
        /// Bluetooth SCO and returns the audio mode to normal. Unlike the other methods, an
        /// exception here is logged and then rethrown.
        /// </summary>
        public void Dispose() {
            try {
                _recordState = false;

                _threadAudioRecord?.Join();
                _recorder?.Stop();

                _recorder?.Dispose();
                if (_am != null) {
                    _am.StopBluetoothSco();
                    _am.BluetoothScoOn = false;
                    _am.Mode = Mode.Normal;
                }
                _am?.Dispose();
            }
            catch (System.Exception exception) {
                System.Console.WriteLine(exception);
                throw;
            }
        }
    }
}
