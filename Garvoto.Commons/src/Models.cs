using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class Languages
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string NameImageFlag { get; set; }
    }

    [Serializable]
    public class InterpreterLanguages { }

    [Serializable]
    public class Meeting { }

    public class BufferStats
    {
        public int MinHz { get; set; }
        public int MaxHz { get; set; }
        public int Hz { get; set; }
        public int QBuffer { get; set; }
        public int QObjetive { get; set; }
        public int QPackets { get; set; }
    }

    /// <summary>One peaking band: centre frequency (Hz), bandwidth (Q) and gain (dB).</summary>
    public class EqualizerBand
    {
        public float Frequency { get; set; }
        public float Bandwidth { get; set; }
        public float Gain { get; set; }
    }

    /// <summary>Request to select a source (e.g. the floor channel) by its id.</summary>
    [Serializable]
    public class SourceSelection<T>
    {
        public T Source { get; set; }

        public SourceSelection(T source)
        {
            Source = source;
        }
    }
}
