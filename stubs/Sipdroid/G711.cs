// Stand-in for Sipdroid's G.711 codecs (ulaw, alaw): ITU-T G.711 µ-law and A-law decoding.
namespace Org.Sipdroid.Codecs
{
    public class G711 : ICodec
    {
        private static readonly short[] Ulaw = Table(false), Alaw = Table(true);
        private readonly short[] _table;

        public G711(bool aLaw) { _table = aLaw ? Alaw : Ulaw; }

        private static short[] Table(bool aLaw)
        {
            var t = new short[256];
            for (int i = 0; i < 256; i++)
            {
                if (aLaw)
                {
                    int a = i ^ 0x55, seg = (a & 0x70) >> 4, v = (a & 0x0F) << 4;
                    v = seg == 0 ? v + 8 : (v + 0x108) << (seg - 1);
                    t[i] = (short)((a & 0x80) != 0 ? v : -v);
                }
                else
                {
                    int u = ~i & 0xFF, v = (((u & 0x0F) << 3) + 0x84) << ((u & 0x70) >> 4);
                    t[i] = (short)((u & 0x80) != 0 ? 0x84 - v : v - 0x84);
                }
            }
            return t;
        }

        public void Init() { }

        public int Decode(byte[] encoded, short[] lin, int size)
        {
            for (int i = 0; i < size; i++) lin[i] = _table[encoded[i + 12]];
            return size;
        }

        public void Close() { }
        public void Dispose() { }
    }
}
