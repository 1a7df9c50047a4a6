namespace Garvoto.Commons
{
    /// <summary>Kind of audio input; tells which ConfigUnit subclass applies.</summary>
    public enum InputUnitType { Audio, FileReader, UdpSocket, Rtp }

    public enum OutputUnitType { RTPStreaming }

    /// <summary>Codec by its RTP payload type id (the app casts the codec id to it).</summary>
    public enum EncodingAudio { Pcmu = 0, Pcma = 8, Speex = 97, Opus = 111 }

    public enum RtpPayloadType { Pcmu = 0, Pcma = 8, Speex = 97, Opus = 111 }

    public enum MessageType { IpRequest, IpResponse }

    public enum SocialNetwork { Generic, Linkedin, Facebook, WEB }

    public enum JanusAudioChannelType { }

    public enum TypeActionQuestion { }

    public enum ActionInterpreter { }
}
