/*
 * Serializable record of a client's uid and the time of its last message.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class MqttClientInformation
    {
        public DateTime LastMessage { get; set; }
        public string Uid { get; set; }
    }
}
