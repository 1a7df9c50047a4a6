// Stand-in for NSpeex's BandMode: the Speex band (libspeex mode id).
namespace NSpeex
{
    public enum BandMode { Narrow = 0 }
}
