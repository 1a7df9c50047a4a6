// Stand-in for NSpeex's SpeexDecoder: decodes Speex frames through Debian's libspeex1 (libspeex.so.1).
using System;
using System.Runtime.InteropServices;

namespace NSpeex
{
    public unsafe class SpeexDecoder
    {
        const string Lib = "libspeex.so.1";
        [DllImport(Lib)] static extern IntPtr speex_lib_get_mode(int mode);
        [DllImport(Lib)] static extern IntPtr speex_decoder_init(IntPtr mode);
        [DllImport(Lib)] static extern int speex_decoder_ctl(IntPtr st, int request, int* value);
        [DllImport(Lib)] static extern void speex_bits_init(IntPtr bits);
        [DllImport(Lib)] static extern void speex_bits_read_from(IntPtr bits, byte* data, int len);
        [DllImport(Lib)] static extern int speex_decode_int(IntPtr st, IntPtr bits, short* output);
        [DllImport(Lib)] static extern void speex_bits_destroy(IntPtr bits);
        [DllImport(Lib)] static extern void speex_decoder_destroy(IntPtr st);

        private IntPtr _state, _bits;
        private readonly int _frameSize;

        public SpeexDecoder(BandMode mode, bool enhanced)
        {
            _state = speex_decoder_init(speex_lib_get_mode((int)mode));
            int enh = enhanced ? 1 : 0, size;
            speex_decoder_ctl(_state, 0, &enh); // SPEEX_SET_ENH
            speex_decoder_ctl(_state, 3, &size); // SPEEX_GET_FRAME_SIZE
            _frameSize = size;
            _bits = Marshal.AllocHGlobal(128); // holds a SpeexBits struct
            speex_bits_init(_bits);
        }

        /// <summary>Decodes every frame in inData[inOffset..+inCount] (or conceals one lost frame) into outData; returns the samples written.</summary>
        public int Decode(byte[] inData, int inOffset, int inCount, short[] outData, int outOffset, bool lostFrame)
        {
            int n = 0;
            fixed (short* o = outData)
            {
                if (lostFrame || inData == null)
                {
                    if (outOffset + _frameSize > outData.Length) return 0;
                    speex_decode_int(_state, IntPtr.Zero, o + outOffset);
                    return _frameSize;
                }
                fixed (byte* i = inData.AsSpan(inOffset, inCount)) speex_bits_read_from(_bits, i, inCount);
                while (outOffset + n + _frameSize <= outData.Length && speex_decode_int(_state, _bits, o + outOffset + n) == 0)
                    n += _frameSize;
            }
            return n;
        }

        ~SpeexDecoder()
        {
            speex_bits_destroy(_bits);
            Marshal.FreeHGlobal(_bits);
            speex_decoder_destroy(_state);
        }
    }
}
