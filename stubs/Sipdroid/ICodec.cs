// Stand-in for Sipdroid's codec interface (org.sipdroid.codecs.Codec): decodes an RTP packet's payload to 16-bit PCM.
using System;

namespace Org.Sipdroid.Codecs
{
    public interface ICodec : IDisposable
    {
        void Init();
        /// <summary>Decodes <paramref name="size"/> payload bytes that follow the 12-byte RTP header of <paramref name="encoded"/>; returns the samples written.</summary>
        int Decode(byte[] encoded, short[] lin, int size);
        void Close();
    }
}
