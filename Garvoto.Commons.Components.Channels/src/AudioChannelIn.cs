/*
 * Abstract contract for an incoming audio channel: subclasses raise NewPacket with PacketArgs and
 * implement parameter setup, port lookup, start, send, stop and disposal, with Locker as a lock
 * object they can share.
 */
using System;

namespace Garvoto.Commons.Components.Channels
{
    public abstract class AudioChannelIn : IDisposable
    {
        public delegate void MessageDelegate(object sender, PacketArgs e);

        public abstract event MessageDelegate NewPacket;

        public abstract bool SetParameters(string param);
        public abstract int GetPort();
        public abstract bool Start();
        public abstract bool Send(byte[] bytes, string ip = null, int port = 0);
        public abstract bool Stop();
        public abstract void Dispose();
        protected object Locker = new object();
    }
}
