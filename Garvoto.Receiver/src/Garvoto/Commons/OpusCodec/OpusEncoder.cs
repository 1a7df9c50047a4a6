using System;
using System.Runtime.InteropServices;

namespace Garvoto.Commons.OpusCodec
{
    /// <summary>
    /// Opus encoder over the native libopus: 16-bit little-endian PCM bytes in, one Opus packet out.
    /// </summary>
    public class OpusEncoder : IDisposable
    {
        private const string Lib = "libopus.so.0";
        [DllImport(Lib)] private static extern IntPtr opus_encoder_create(int fs, int channels, int application, out int error);
        [DllImport(Lib)] private static extern unsafe int opus_encode(IntPtr st, short* pcm, int frameSize, byte* data, int maxDataBytes);
        [DllImport(Lib)] private static extern int opus_encoder_ctl(IntPtr st, int request, int value);
        [DllImport(Lib)] private static extern void opus_encoder_destroy(IntPtr st);

        /// <summary>Largest packet libopus advises for one frame.</summary>
        private const int MaxPacket = 4000;
        private IntPtr _encoder;
        private readonly int _channels;

        private OpusEncoder(IntPtr encoder, int channels)
        {
            _encoder = encoder;
            _channels = channels;
        }

        /// <param name="platform">Platform the native library was built for; this build always loads libopus.so.0.</param>
        public static OpusEncoder Create(int inputSamplingRate, int inputChannels, Opus.Application application, string platform)
        {
            var encoder = opus_encoder_create(inputSamplingRate, inputChannels, (int)application, out var error);
            if (error != (int)Opus.Errors.OK) throw new Exception("Opus encoder: " + (Opus.Errors)error);
            return new OpusEncoder(encoder, inputChannels);
        }

        /// <summary>Bits per second.</summary>
        public int Bitrate
        {
            set => Check(opus_encoder_ctl(_encoder, (int)Opus.Ctl.SetBitrateRequest, value));
        }

        /// <summary>
        /// Encodes the first len bytes of pcm as one frame (len / 2 / channels samples, a valid Opus
        /// frame size such as 2880 at 48 kHz) and returns the packet, encodedLength bytes long.
        /// </summary>
        public unsafe byte[] Encode(byte[] pcm, int len, out int encodedLength)
        {
            var packet = new byte[MaxPacket];
            fixed (byte* input = pcm)
            fixed (byte* output = packet)
                encodedLength = Check(opus_encode(_encoder, (short*)input, len / 2 / _channels, output, MaxPacket));
            Array.Resize(ref packet, encodedLength);
            return packet;
        }

        private static int Check(int result)
        {
            if (result < 0) throw new Exception("Opus encoder: " + (Opus.Errors)result);
            return result;
        }

        public void Dispose()
        {
            if (_encoder != IntPtr.Zero) opus_encoder_destroy(_encoder);
            _encoder = IntPtr.Zero;
        }
    }
}
