/*
 * Serializable holder of an event code, a password and an application identifier, all strings.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class ConnectionInformation
    {
        public string EventCode { get; set; }
        public string Password { get; set; }
        public string AppIdentifier { get; set; }
    }
}
