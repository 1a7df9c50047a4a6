/*
 * Plain serializable bag of eight audio-buffering settings with no logic of its own, so every
 * value is zero or false until a caller sets it.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class BufferAudioConfig
    {
        public int TimeDecisionHz { get; set; }
        public int ObjetiveSizeQueue { get; set; }
        public int MinBuffer { get; set; }
        public int MaxBuffer { get; set; }
        public int NumberOfMeasurements { get; set; }
        public bool FixedHz { get; set; }
        public int ValueFixedHz { get; set; }
        public int DeltaHz { get; set; }
    }
}
