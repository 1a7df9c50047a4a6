/*
 * Opus application modes, numbered as the libopus OPUS_APPLICATION constants.
 */
using Android.Runtime;

namespace Garvoto.Commons.OpusCodec.Opus
{
    public enum Application
    {
        Voip = 2048,
        Audio = 2049,
        Restricted_LowLatency=2051
    }
}
