/*
 * Mirrors InfoPackets property by property, but each list becomes a single value and Hz becomes a
 * double rather than an int.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class InfoPacketsKibana
    {
        public long TimeStamp { get; set; }
        public bool BufferState { get; set; }
        public int QObjetive { get; set; }
        public int CountSoundLostTotal { get; set; }
        public int QBuffer { get; set; }
        public int QPackets { get; set; }
        public double Hz { get; set; }
        public int CountSoundLostPart { get; set; }
    }
}
