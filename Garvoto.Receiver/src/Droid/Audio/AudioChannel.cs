/*
 * Abstract audio transport: a subclass starts and stops playback on a port, raises NewPacket for
 * each received buffer, sends bytes back and reports its port.
 */
using System;

namespace Garvoto.Receiver.Droid.Audio
{
    public abstract class AudioChannel : IDisposable
    {
        public delegate void MessageDelegate(object sender, byte[] e);
        public abstract event MessageDelegate NewPacket;
        public abstract bool StartPlayback(int port, string channelName = null);
        public abstract bool StopPlayback();
        public abstract bool Send(byte[] bytes);
        public abstract int GetPort();
        public abstract void Dispose();
    }
}
