using System;
using System.Net;

namespace Garvoto.Commons.Components.Channels
{
    /// <summary>
    /// Base for audio output channels: SetParameters, then Start on a port (0 lets the system pick), Send buffers, Stop.
    /// </summary>
    public abstract class AudioChannelOut : IDisposable
    {
        public abstract bool SetParameters(string param);
        public abstract int GetPort();
        public abstract bool Start(int port = 0);
        public abstract bool Send(IPEndPoint ep, byte[] data);
        public abstract bool Stop();
        public abstract void Dispose();
    }
}
