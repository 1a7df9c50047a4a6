using System;

namespace Garvoto.Commons.Components.Channels
{
    /// <summary>
    /// One received packet and the address of its sender.
    /// </summary>
    public class PacketArgs : EventArgs
    {
        public string Ip { get; set; }
        public byte[] RtpPacket { get; set; }
    }
}
