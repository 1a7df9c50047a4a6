/*
 * Serializable envelope of a type string, an int id and an untyped packet.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class WebRtcMessage
    {
        public string Type { get; set; }
        public int Id { get; set; }
        public object Packet { get; set; }
    }
}
