/*
 * Serializable endpoint of the master server, given as an IP string and a port number.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class MasterServerConfiguration
    {
        public string Ip { get; set; }
        public int Port { get; set; }
    }
}
