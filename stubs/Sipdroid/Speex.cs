// Stand-in for Sipdroid's Speex codec: narrowband Speex decoding through the NSpeex stand-in (libspeex).
using NSpeex;

namespace Org.Sipdroid.Codecs
{
    public class Speex : ICodec
    {
        private SpeexDecoder _decoder;

        public void Init() { _decoder = new SpeexDecoder(BandMode.Narrow, true); }
        public int Decode(byte[] encoded, short[] lin, int size) => _decoder.Decode(encoded, 12, size, lin, 0, false);
        public void Close() { _decoder = null; }
        public void Dispose() => Close();
    }
}
