/*
 * Serializable models for exchanging interpreter, cabin and streamer settings, plus ConfigModelJs,
 * which aggregates five sub-models. The ...ConfigModel classes keep their selected values as
 * strings beside lists of Item choices. StreamersConfig holds the typed form of
 * StreamersConfigModel, so a caller converting between the two must parse those strings. Only
 * InterpreterData creates its list in a constructor; every other list here starts null.
 */
using System;
using System.Collections.Generic;

namespace Garvoto.Commons
{
    [Serializable]
    public class InterpreterData
    {
        public int IdCabin { get; set; }
        public int TabletNumber { get; set; }
        public int Port { get; set; }
        public string Ip { get; set; }
        /// <summary>
        /// Created empty by the constructor, so a new InterpreterData reports no languages rather
        /// than null.
        /// </summary>
        public List<int> IdsLanguages { get; set; }
        public int IdLanguageRecord { get; set; }
        public bool RecordState { get; set; }
        public bool FloorActive { get; set; }
        public ActionInterpreter Action { get; set; }

        public InterpreterData()
        {
            IdsLanguages = new List<int>();
        }
    }

    [Serializable]
    public class CabinData
    {
        public int IdCabin { get; set; }
        /// <summary>
        /// Not created by this class, so it is null until assigned.
        /// </summary>
        public List<CabinLanguageData> IdsCabinsLanguageFeeds { get; set; }
    }

    [Serializable]
    public class CabinLanguageData
    {
        public int IdCabin { get; set; }
        public int IdLanguage { get; set; }
    }

    [Serializable]
    public class CabinTabletData
    {
        /// <summary>
        /// Wraps a full InterpreterData together with one extra language id.
        /// </summary>
        public InterpreterData Data { get; set; }
        public int IdLanguage { get; set; }
    }

    [Serializable]
    public class StreamersConfig
    {
        public int IdCodec { get; set; }
        public bool UseBuffer { get; set; }
        public OutputUnitType OutUnitType { get; set; }
        /// <summary>
        /// Uses the same BufferAudioConfig type as StreamersConfigModel, so buffer settings pass
        /// between the two without conversion.
        /// </summary>
        public BufferAudioConfig BufferConfig { get; set; }
    }

    [Serializable]
    public class ConfigModelJs
    {
        public ConsoleConfigModel ModelConsole { get; set; }
        public FloorConfigModel ModelFloor { get; set; }
        public ChannelsConfigModel ModelChannels { get; set; }
        public StreamersConfigModel ModelStreamers { get; set; }
        public ServicesGarvotoModel ModelServices { get; set; }
    }

    [Serializable]
    public class ConsoleConfigModel
    {
        public string ConsoleName { get; set; }
        public string NetworkCard { get; set; }
        public List<Item> ListLanguages { get; set; }
        /// <summary>
        /// The chosen common language is held as a string id, while PacketSize is already an int.
        /// </summary>
        public string IdCommonLanguage { get; set; }
        public int PacketSize { get; set; }
    }

    [Serializable]
    public class FloorConfigModel
    {
        public string IdType { get; set; }
        public List<Item> ListAudioUnitTypes { get; set; }
        public List<Item> ListAudioDevices { get; set; }
        public List<Item> ListLanguages { get; set; }
        public string IdFloorLanguage { get; set; }
        public int Port { get; set; }
        public string FileName { get; set; }
        public string IdAudioDevice { get; set; }
    }

    [Serializable]
    public class ChannelsConfigModel
    {
        public string IdType { get; set; }
        public string IdCodecIn { get; set; }
        public string IdCodeOut { get; set; }
        public List<Item> ListAudioUnitTypes { get; set; }
        public List<Item> ListCodecs { get; set; }
    }

    [Serializable]
    public class StreamersConfigModel
    {
        public string IdCodec { get; set; }
        /// <summary>
        /// A string here, unlike the bool UseBuffer of StreamersConfig, so building a
        /// StreamersConfig from this model needs a parse step.
        /// </summary>
        public string UseBuffer { get; set; }
        /// <summary>
        /// String counterpart of StreamersConfig.OutUnitType, which is an OutputUnitType enum.
        /// </summary>
        public string IdOutChannelUnitType { get; set; }
        public BufferAudioConfig BufferConfig { get; set; }
        public List<Item> ListCodecs { get; set; }
        public List<Item> ListOutChannelUnitTypes { get; set; }
    }

    /// <summary>
    /// String form of ServicesGarvoto as sent by the settings page.
    /// </summary>
    [Serializable]
    public class ServicesGarvotoModel
    {
        public string Interpretation { get; set; }
        public string Questions { get; set; }
        public string Vote { get; set; }
    }
}
