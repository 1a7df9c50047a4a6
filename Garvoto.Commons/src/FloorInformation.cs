/*
 * Serializable snapshot of a floor channel: its name, config, language, start time, packet rates,
 * processing time and connection flags. The constructor creates ChannelInfo, so it is not null on
 * a new instance.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class FloorInformation
    {
        public string ChannelName { get; set; }
        public string Config { get; set; }
        public int IdLanguage { get; set; }
        public DateTime InitDate { get; set; }
        public int QPacketsPerSecond { get; set; }
        public int QPacketsPer6Second { get; set; }
        public double PTimeInterProccess { get; set; }
        public bool State { get; set; }
        public bool RtpConnected { get; set; }

        public InfoInChannel ChannelInfo { get; set; }

        public FloorInformation()
        {
            ChannelInfo = new InfoInChannel();
        }

    }
}
