/*
 * Turns buffered RTP packets into fixed-size blocks of 16-bit little-endian PCM for playback,
 * wrapping a BufferAudio jitter buffer and a decoder chosen by payload type. InitializeCodec picks
 * the decoder and sizes the reusable arrays, and InitializeBuffer creates the buffer that
 * AddPacket fills and GetPacket drains; GetPacket only decodes once both have run. GetPacket
 * strips the 12-byte RTP header, decodes, applies the gain and returns a shared array, or the
 * blank array with isSilence set on missing input or an exception. Most of the other members
 * report or adjust buffer statistics, loss counts and playback rate, and most return -1 or a
 * default while _state is false.
 */
using System;

using Org.Sipdroid.Codecs;
using NSpeex;
using Garvoto.Commons;
using Garvoto.Commons.Audio;
using Garvoto.Commons.Components;
using Garvoto.Commons.OpusCodec;

namespace Garvoto.Receiver.Droid.Audio
{
    public class CodecsNative : IDisposable
    {
        /// <summary>
        /// Created by InitializeBuffer; its NewMessage event is only logged.
        /// </summary>
        private BufferAudio _bufferAudio;
        private OpusDecoder _decoderOpus;
        private ICodec _decoder;
        /// <summary>
        /// NSpeex decoder that GetPacket uses for Speex payloads; it is also created for PCMU and
        /// PCMA.
        /// </summary>
        private SpeexDecoder _decoderCs;
        /// <summary>
        /// Last rate handed out by GetPlaybackRate, kept to detect a change on the next call.
        /// </summary>
        private int _lastPlaybackRate = 48000; //default Rate = 48000Hz
        private short[] _shorts;
        private short[] _shortsFrame;
        private byte[] _bytes;
        private byte[] _bytesPayload;
        /// <summary>
        /// Never written after allocation, so it stays all zero and is returned as silence.
        /// </summary>
        private byte[] _bytesBlank;
        /// <summary>
        /// Number of 320-byte (160-sample) blocks in one packet, used to split a Speex payload into
        /// frames.
        /// </summary>
        private int _countBlocks20Ms;
        /// <summary>
        /// Set only at the end of an initializer; AddPacket, GetPacket and the counters check it.
        /// </summary>
        private bool _state;

        private int _miliseconds;
        /// <summary>
        /// Timestamp step passed to BufferAudio.GetPacket: 160 for the narrowband codecs, 48 per
        /// millisecond for Opus.
        /// </summary>
        private int _timeStamp;
        private int _idCodec;
        /// <param name="packetSize">RTP packet size</param>
        /// <param name="idCodec"> 
        /// 0:PCMU
        /// 8:PCMA
        /// 97:Speex
        /// 111:Opus
        /// </param>
        /// <param name="sampleRate"> sample rate of the opus codec</param>
        public void InitializeCodec(int packetSize = 1600, int idCodec = 8, int sampleRate = 8000, int miliseconds = 100)
        {
            // Re-initialising closes the previous Sipdroid or Opus decoder first. _state stays false
            // until the new buffers are allocated at the end.
            if (_decoder != null)
            {
                _state = false;
                _decoder.Close();
                _decoder.Dispose();
                _decoder = null;
            }
            if (_decoderOpus != null)
            {
                _state = false;
                _decoderOpus.Dispose();
                _decoderOpus = null;
            }
            _miliseconds = miliseconds;
            _idCodec = idCodec;
            switch (idCodec)
            {
                case (int)RtpPayloadType.Pcmu:
                case (int)RtpPayloadType.Pcma:
                    _timeStamp = 160;
                    _decoder = Org.Sipdroid.Codecs.Codecs.Get(idCodec);
                    _decoderCs = new SpeexDecoder(BandMode.Narrow, true);
                    _decoder.Init();
                    break;
                case (int)RtpPayloadType.Speex:
                    _timeStamp = 160;
                    _decoder = Org.Sipdroid.Codecs.Codecs.Get(idCodec);
                    _decoderCs = new SpeexDecoder(BandMode.Narrow, true);
                    _decoder.Init();
                    break;
                case (int)RtpPayloadType.Opus:
                    // For example, 100 ms gives 4800.
                    _timeStamp = 48 * miliseconds;
                    _decoderOpus = OpusDecoder.Create(sampleRate, 1);
                    break;

            }

            // These two sizes are fixed and do not follow packetSize.
            _shortsFrame = new short[1600];
            _bytesPayload = new byte[3200];


            _shorts = new short[packetSize/2];
            _bytes = new byte[packetSize];
            _bytesBlank = new byte[packetSize];
            // For example, packetSize 1600 gives 800 samples, 1600 output bytes and 5 blocks.
            _countBlocks20Ms = packetSize/320;
            _state = true;
        }

        public void InitializeBuffer(BufferAudioConfig config, bool use = true)
        {
            if (_bufferAudio != null)
            {
                _state = false;
                _bufferAudio.NewMessage -= _bufferAudio_NewMessage;
                _bufferAudio.Dispose();
                _bufferAudio = null;
            }
            _bufferAudio = new BufferAudio { Config = config, UseBuffer = use };
            _bufferAudio.NewMessage += _bufferAudio_NewMessage;
            _state = true;
        }

        private void _bufferAudio_NewMessage(string idMessage, int priority)
        {
            BaseLogger.Log("[BUFFERAUDIO]: "+idMessage, "No Info");
        }
        public void AddPacket(byte[] data)
        {
            if (!_state) return;

            _bufferAudio?.AddPacket(data, data.Length, _miliseconds);

        }

        public byte[] GetPacket(out bool isSilence)
        {
            isSilence = true;
            try
            {
                if (!_state)
                {
                    return _bytesBlank;
                }
                // Pulls the next packet at the codec's timestamp step; null means nothing is
                // ready.
                var dataInput = _bufferAudio?.GetPacket(_timeStamp);
                if (dataInput == null || (_decoder == null && _decoderOpus == null))
                {
                    return _bytesBlank;
                }
                // Anything shorter cannot hold the 12-byte RTP header skipped below.
                if (dataInput.Length < 12)
                {
                    return _bytesBlank;
                }

                if (_idCodec == (int)RtpPayloadType.Opus)
                {
                    // Payloads larger than the 3200-byte scratch array are dropped as silence.
                    if (dataInput.Length - 12 > _bytesPayload.Length)
                    {
                        return _bytesBlank;
                    }
                    Array.Copy(dataInput, 12, _bytesPayload, 0, dataInput.Length - 12);

                    // _bytes is passed by ref, so the decoder may replace it; the result is then
                    // copied into _shorts so the gain loop can rewrite _bytes.
                    _decoderOpus.Decode(_bytesPayload, dataInput.Length - 12, ref _bytes, out _);

                    Buffer.BlockCopy(_bytes, 0, _shorts, 0, _bytes.Length);
                }
                else
              if (_idCodec == (int)RtpPayloadType.Speex)
                {
                    var count = 0;
                    var countByte = 0;
                    // The payload is split evenly, e.g. 100 payload bytes over 5 blocks gives
                    // 20-byte frames.
                    var speexSize = (dataInput.Length - 12) / _countBlocks20Ms;

                    // Each pass writes one 160-sample frame, so 800 samples take 5 passes.
                    while (count < _shorts.Length)
                    {
                        Array.Copy(dataInput, countByte + 12, _bytesPayload, 0, speexSize);
                        int readFrames = _decoderCs.Decode(_bytesPayload, 0, speexSize, _shortsFrame, 0, false);
                        Array.Copy(_shortsFrame, 0, _shorts, count, readFrames);
                        count += 160;
                        countByte += speexSize;

                    }
                }
                else
                {
                    if (_idCodec == (int)RtpPayloadType.Pcmu ||
                        _idCodec == (int)RtpPayloadType.Pcma)
                    {
                        // The sample count is capped at _shorts.Length.
                        _decoder.Decode(dataInput, _shorts, Math.Min(dataInput.Length - 12, _shorts.Length));

                    }
                }

                // Applies the gain with clamping and writes each sample low byte first; 20000 with
                // gain 2 gives 40000, clamped to 32767.
                for (int i = 0, j = 0; i < _shorts.Length; i++, j += 2)
                {
                    var sample = (int)(_shorts[i] * _gain);
                    if (sample > short.MaxValue) sample = short.MaxValue;
                    else if (sample < short.MinValue) sample = short.MinValue;
                    _bytes[j] = (byte)(sample & 0xFF);
                    _bytes[j + 1] = (byte)(sample >> 8);
                }

                isSilence = false;
                return _bytes;

            }
            catch (Exception ex)
            {
                // Any decode failure yields silence instead of propagating to the playback loop.
                BaseLogger.Log(ex, "CodecsNative - GetPacket");
                isSilence = true;
                return _bytesBlank;
            }
        }


        public int BufferLeftCount()
        {
            // -1 means not initialised or no buffer.
            if (!_state) return -1;
            return _bufferAudio?.GetBufferCount() ?? -1;
        }

        /// <summary>
        /// False == No Changes | True => Need Change
        /// </summary>
        public int GetPlaybackRate(out bool needChange)
        {
            if (_bufferAudio == null || !_state)
            {
                needChange = false;
                return _lastPlaybackRate;
            }
            var rate = _bufferAudio.GetPlaybackRate();
            // True only when the rate differs from the previous call; e.g. 48000 then 47000
            // signals a change, a second 47000 does not.
            needChange = (rate != _lastPlaybackRate);
            _lastPlaybackRate = rate;
            return rate;
        }

        public int TotalLostPackets()
        {
            if (!_state) return -1;
            return _bufferAudio?.CountSoundLostTotal ?? -1;
        }

        public int PartialLostPackets()
        {
            if (!_state) return -1;
            // The count comes from ResetCountSoundLostPart, so reading it goes through that reset
            // call.
            return _bufferAudio?.ResetCountSoundLostPart() ?? -1;
        }

        public void ResetParcialLostPackets()
        {
            if (!_state) return;
            _bufferAudio?.ResetCountSoundLostPart();
        }

        public void ReInitBuffer()
        {
            _bufferAudio?.CleanBuffer();
        }
        public BufferStats GetBufferStats => _bufferAudio?.GetStats();
        public bool IsMuted => _bufferAudio?.IsMuted() ?? false;
        public int BufferCount => _bufferAudio?.GetBufferCount() ?? 0;
        public float Gain { set => _gain = value; }

        public bool SetObjetiveBufferSize(int buffer)
        {
            try
            {
                // The config is read, changed and assigned back so that the property setter
                // applies it.
                var config = _bufferAudio?.ChangeBufferConfig;
                if (config == null) return false;
                config.ObjetiveSizeQueue = buffer;
                // Min is half the target and max is 2.5 times it, e.g. 10 gives 5 and 25.
                config.MinBuffer = (int)Math.Floor(buffer - (buffer * 0.5));
                config.MaxBuffer = (int)Math.Floor(buffer + (buffer * 1.5));
                _bufferAudio.ChangeBufferConfig = config;
                return true;
            }
            catch (Exception  ex)
            {
                return false;
            }
        }
        public void Dispose()
        {
            try
            {
                // Decoder errors are logged so the buffer below is still released.
                _decoder?.Close();
                _decoder?.Dispose();
                _decoderOpus?.Dispose();
            }
            catch (Exception ex)
            {
                BaseLogger.Log(ex, "CodecNative Dispose");
            }
            _decoder = null;
            if (_bufferAudio != null)
            {
                _bufferAudio.NewMessage -= _bufferAudio_NewMessage;
                _bufferAudio.Dispose();
                _bufferAudio = null;
            }
            _shorts = null;
            _shortsFrame = null;
            _bytes = null;
            _bytesPayload = null;
            _bytesBlank = null;


        }


        /// <summary>
        /// Multiplier applied to each decoded sample in GetPacket; 1 leaves audio unchanged.
        /// </summary>
        private float _gain = 1f;
    }


    public class ArrayUtils
    {

        private short[] _dataOut;
        private byte[] _bDataOut;
        /// <summary>
        /// Copies bytes into shorts in the platform's byte order; odd-length or null input returns
        /// null.
        /// </summary>
        public short[] GetShorts(byte[] data, int from = 0, int count = 0)
        {
            if ((data == null) || ((data.Length % 2) != 0))
            {
                return null;
            }
            // The output array is reused across calls of equal length, so a caller's earlier
            // result is overwritten.
            if (_dataOut == null || _dataOut.Length != data.Length / 2)
            {
                _dataOut = new short[data.Length / 2];
            }
            Buffer.BlockCopy(data, from, _dataOut, 0, count == 0 ? data.Length - from : count);
            return _dataOut;
        }

        public byte[] GetBytes(short[] data, int from = 0, int count = 0)
        {
            if (data == null)
            {
                return null;
            }
            // Reused the same way as _dataOut, sized at two bytes per short.
            if (_bDataOut == null || _bDataOut.Length != data.Length * 2)
            {
                _bDataOut = new byte[data.Length * 2];
            }
            // Here from is a byte offset into the short array. A count of 0 copies everything from
            // it to the end.
            Buffer.BlockCopy(data, from, _bDataOut, 0, count == 0 ? _bDataOut.Length - from : count);
            return _bDataOut;
        }
    }

}
