// Stand-in for Sipdroid's codec registry (org.sipdroid.codecs.Codecs): the codec for an RTP payload type.
namespace Org.Sipdroid.Codecs
{
    public static class Codecs
    {
        /// <summary>0: G.711 µ-law, 8: G.711 A-law, 97: Speex narrowband; null for any other payload type.</summary>
        public static ICodec Get(int key) => key switch
        {
            0 => new G711(false),
            8 => new G711(true),
            97 => new Speex(),
            _ => null
        };
    }
}
