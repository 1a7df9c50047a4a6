/*
 * Serializable request carrying a message type together with an IP string and a port.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class IpRequestMessage
    {
        public MessageType Type { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
    }
}
