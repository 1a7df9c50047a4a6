/*
 * Serializable message envelope in which IdentifierConsole and Identifier are public nullable
 * fields, not properties like the rest.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class MqttMessage
    {
        public string Type { get; set; }
        public string Id { get; set; }
        public long? IdentifierConsole;
        public long? Identifier;
        public object Packet { get; set; }
    }
}
