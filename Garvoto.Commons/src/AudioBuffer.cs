/*
 * Pairs a count of recorded bytes, starting at 0, with an initially unsignaled auto-reset event so
 * one thread can signal another.
 */
using System;
using System.Threading;

namespace Garvoto.Commons
{
    [Serializable]
    public class AudioBuffer
    {
        public AutoResetEvent AutoResetEventBuffer;
        public int BytesRecorded;
        public AudioBuffer()
        {
            AutoResetEventBuffer = new AutoResetEvent(false);
            BytesRecorded = 0;
        }
    }
}
