/*
 * Serializable input-unit configurations: a base ConfigUnit carrying the unit type, with
 * subclasses for an audio device, a file reader, a UDP socket and an RTP channel. Nothing ties
 * Type to the subclass, so whoever builds one must set Type to match it.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class ConfigUnit
    {
        public InputUnitType Type { get; set; }
    }

    [Serializable]
    public class AudioConfig : ConfigUnit
    {
        public int IdxDevice { get; set; }
        public string NameDevice { get; set; }
        public string DeviceId { get; set; }
    }

    [Serializable]
    public class FileReaderConfig : ConfigUnit
    {
        public string FileName { get; set; }
        /// <summary>
        /// A new FileReaderConfig starts with PacketSize 1600 and Codec Speex unless a caller
        /// overwrites them.
        /// </summary>
        public int PacketSize { get; set; } = 1600;
        public EncodingAudio Codec { get; set; } = EncodingAudio.Speex;
    }

    [Serializable]
    public class UdpSocketConfig : ConfigUnit
    {
        public int Port { get; set; }
    }

    [Serializable]
    public class RtpConfig : ConfigUnit
    {
        public string ChannelName { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
    }
}
