/*
 * Serializable telemetry parts describing a device, its user, and playback and packet statistics.
 * InfoStatistics creates its InfoPackets in its constructor. InfoPackets in turn starts its four
 * integer lists empty, so a new InfoStatistics can be filled by appending without null checks.
 * Every InfoDevice property, including TabletNumber and ScreenSize, is a string.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class InfoDevice
    {
        public string Type { get; set; }
        public string Brand { get; set; }
        public string Model { get; set; }
        public string So { get; set; }
        public string Imei { get; set; }
        public string ScreenSize { get; set; }
        public string RamUse { get; set; }
        public string ProcessorUse { get; set; }
        public string TabletNumber { get; set; }
    }

    [Serializable]
    public class InfoUser
    {
        public string PhoneNumber { get; set; }
        public string CellularCompany { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public class InfoStatistics
    {
        public int PacketsReceivedPerSecond { get; set; }
        public int PacketsSendedPerSecond { get; set; }
        public long TimePlayback { get; set; }
        public long TimeRecord { get; set; }
        public long TimeConnection { get; set; }
        /// <summary>
        /// These three are nullable, so an absent gain, cabin or tablet number stays distinct from
        /// zero.
        /// </summary>
        public float? GainValue { get; set; }
        public int? IdCabin { get; set; }
        public int? TabletNumber { get; set; }

        public InfoPackets PacketsInfo { get; set; }

        public InfoStatistics()
        {
            PacketsInfo = new InfoPackets();
        }
    }

    [Serializable]
    public class InfoPackets
    {
        public InfoPackets()
        {
            QBuffer = new System.Collections.Generic.List<int>();
            QPackets = new System.Collections.Generic.List<int>();
            Hz = new System.Collections.Generic.List<int>();
            CountSoundLostPart = new System.Collections.Generic.List<int>();
        }

        public long TimeStamp { get; set; }
        public bool BufferState { get; set; }
        public int QObjetive { get; set; }
        /// <summary>
        /// A single total kept beside the per-part list CountSoundLostPart; the class does not
        /// compute either one from the other.
        /// </summary>
        public int CountSoundLostTotal { get; set; }
        /// <summary>
        /// The four lists are filled independently, and nothing in this class keeps their lengths
        /// equal.
        /// </summary>
        public System.Collections.Generic.List<int> QBuffer { get; set; }
        public System.Collections.Generic.List<int> QPackets { get; set; }
        public System.Collections.Generic.List<int> Hz { get; set; }
        public System.Collections.Generic.List<int> CountSoundLostPart { get; set; }
    }
}
