using System;
using System.Runtime.InteropServices;

namespace Garvoto.Commons.OpusCodec
{
    /// <summary>
    /// Opus decoder over the native libopus: one Opus packet in, 16-bit little-endian PCM bytes out.
    /// </summary>
    public class OpusDecoder : IDisposable
    {
        private const string Lib = "libopus.so.0";
        [DllImport(Lib)] private static extern IntPtr opus_decoder_create(int fs, int channels, out int error);
        [DllImport(Lib)] private static extern unsafe int opus_decode(IntPtr st, byte* data, int len, short* pcm, int frameSize, int decodeFec);
        [DllImport(Lib)] private static extern void opus_decoder_destroy(IntPtr st);

        private IntPtr _decoder;
        private readonly int _channels;

        private OpusDecoder(IntPtr decoder, int channels)
        {
            _decoder = decoder;
            _channels = channels;
        }

        public static OpusDecoder Create(int outputSampleRate, int outputChannels)
        {
            var decoder = opus_decoder_create(outputSampleRate, outputChannels, out var error);
            if (error != (int)Opus.Errors.OK) throw new Exception("Opus decoder: " + (Opus.Errors)error);
            return new OpusDecoder(decoder, outputChannels);
        }

        /// <summary>
        /// Decodes the first len bytes of data into pcmBytes, which must hold the packet's samples;
        /// decodedLength is the number of PCM bytes written.
        /// </summary>
        public unsafe void Decode(byte[] data, int len, ref byte[] pcmBytes, out int decodedLength)
        {
            int samples;
            fixed (byte* input = data)
            fixed (byte* output = pcmBytes)
                samples = opus_decode(_decoder, input, len, (short*)output, pcmBytes.Length / 2 / _channels, 0);
            if (samples < 0) throw new Exception("Opus decoder: " + (Opus.Errors)samples);
            decodedLength = samples * 2 * _channels;
        }

        public void Dispose()
        {
            if (_decoder != IntPtr.Zero) opus_decoder_destroy(_decoder);
            _decoder = IntPtr.Zero;
        }
    }
}
