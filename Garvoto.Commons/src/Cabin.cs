/*
 * Serializable data shapes for cabins and their tablets, streamer and console statistics, and the
 * input and output channel wiring of an audio switcher. The types hold no behavior beyond
 * constructors that create nested objects or lists ahead of time. As a result, a new Cabin or
 * FloorAudioServer-free InfoAudioSwitcher or OutChannelsLanguage starts with a non-null
 * ChannelInfo or channel list. Cabin reaches its tablets through Tablets and its input channel
 * through ChannelInfo. InfoAudioSwitcher groups InfoInChannel entries with per-language lists of
 * InfoOutChannel.
 */
using System;
using System.Collections.Generic;

namespace Garvoto.Commons
{
    [Serializable]
    public class Cabin
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool RtpConnected { get; set; }
        /// <summary>
        /// The constructor does not create this list, so it is null until a caller assigns one, and
        /// adding a tablet before that fails.
        /// </summary>
        public List<Tablet> Tablets { get; set; }
        public int ActiveTabletNumber { get; set; }
        public int Port { get; set; }
        public string Config { get; set; }
        public DateTime InitDate { get; set; }
        public DateTime LastPacketReceivedDate { get; set; }
        public DateTime LastPacketSendDate { get; set; }
        /// <summary>
        /// Both a Counter and a Count property exist for bytes and for packets per second; nothing
        /// in this class links or updates them, so whoever fills a Cabin keeps each one.
        /// </summary>
        public long ReceivedBytesCounterPerSecond { get; set; }
        public long ReceivedBytesCountPerSecond { get; set; }
        public long ReceivedPacketsCounterPerSecond { get; set; }
        public long ReceivedPacketsCountPerSecond { get; set; }
        public long ReceivedPacketsCounterPer6Second { get; set; }

        /// <summary>
        /// Created by the constructor, but the public setter still lets a caller or deserializer
        /// replace it with null.
        /// </summary>
        public InfoInChannel ChannelInfo { get; set; }

        public Cabin()
        {
            ChannelInfo = new InfoInChannel();
        }
    }

    /// <summary>
    /// Carries the same four per-second byte and packet properties as Cabin, without the six-second
    /// counter or any cabin identity.
    /// </summary>
    [Serializable]
    public class StreamerStats
    {
        public long ReceivedBytesCounterPerSecond { get; set; }
        public long ReceivedBytesCountPerSecond { get; set; }
        public long ReceivedPacketsCounterPerSecond { get; set; }
        public long ReceivedPacketsCountPerSecond { get; set; }
    }

    [Serializable]
    public class Tablet
    {
        public int Id { get; set; }
        public int TabletNumber { get; set; }
        /// <summary>
        /// The owning cabin is referenced by its number, not by an object, so this link is only
        /// kept by value.
        /// </summary>
        public int IdCabin { get; set; }
        public string MqttClientId { get; set; }
        public string Name { get; set; }
        public InterpreterLanguages Languages { get; set; }
        public string Ip { get; set; }
        public string Identifier { get; set; }
        public bool Listening { get; set; }
        public bool Playback { get; set; }
        public bool Recording { get; set; }
        public bool Enabled { get; set; }
        public bool Registered { get; set; }
        public bool Muted { get; set; }
        public bool AssistanceRequest { get; set; }
    }


    /// <summary>
    /// Pairs a language id with a speaker language id and a free-form Config string.
    /// </summary>
    [Serializable]
    public class FloorAudioServer
    {
        public int IdLanguage { get; set; }
        public int IdLanguageSpeaker { get; set; }
        public string Config { get; set; }
    }

    /// <summary>
    /// The streamer address is held twice, as text in SStreamerAddress and as raw bytes in
    /// StreamerAddress, and nothing here keeps the two in step.
    /// </summary>
    [Serializable]
    public class PortByLanguage
    {
        public int IdLanguage { get; set; }
        public int InPortInternalClients { get; set; }
        public string SStreamerAddress { get; set; }
        public byte[] StreamerAddress { get; set; }
    }

    /// <summary>
    /// Apart from the two flags, every reading is a preformatted string, so usage, speed and the
    /// other values arrive as text rather than numbers.
    /// </summary>
    [Serializable]
    public class WindowsConsoleInformation
    {
        public bool FirewallState { get; set; }
        public bool InternetConnection { get; set; }
        public string NetworkName { get; set; }
        public string NetworkType { get; set; }
        public string IpAddress { get; set; }
        public string MaxNetworkSpeed { get; set; }
        public string OperativeSystem { get; set; }
        public string Processor { get; set; }
        public string ProcessorUsage { get; set; }
        public string MemoryUsage { get; set; }
    }

    [Serializable]
    public class InfoAudioSwitcher
    {
        public List<InfoInChannel> InChannels { get; set; }
        public List<OutChannelsLanguage> OutChannelsByLanguage { get; set; }


        public InfoAudioSwitcher()
        {
            InChannels = new List<InfoInChannel>();
            OutChannelsByLanguage = new List<OutChannelsLanguage>();
        }
    }

    /// <summary>
    /// Describes one input channel by unit type and port; a new instance has the enum's zero value
    /// and port 0.
    /// </summary>
    [Serializable]
    public class InfoInChannel
    {
        public InputUnitType Type { get; set; }
        public int Port { get; set; }
    }

    [Serializable]
    public class InfoOutChannel
    {
        public OutputUnitType Type { get; set; }
        public int Port { get; set; }
    }

    /// <summary>
    /// Groups output channels under one language id, which defaults to 0 until set.
    /// </summary>
    [Serializable]
    public class OutChannelsLanguage
    {
        public int IdLanguage { get; set; }
        public List<InfoOutChannel> OutChannels { get; set; }

        public OutChannelsLanguage()
        {
            OutChannels = new List<InfoOutChannel>();
        }
    }
}
