/*
 * Serializable system-wide statistics: a switcher, a watchdog and a list of per-language
 * streamers. The StatisticsSystem constructor creates all three, so none is null on a new
 * instance. The child types are plain counters and flags with no logic.
 */
using System;
using System.Collections.Generic;

namespace Garvoto.Commons
{
    [Serializable]
    public class StatisticsSystem
    {
        public StatisticsSwitcher Switcher { get; set; }
        public List<StatisticsStreamer> Streamers { get; set; }
        public StatisticsWatchDog WatchDog { get; set; }


        public StatisticsSystem()
        {
            Switcher = new StatisticsSwitcher();
            WatchDog = new StatisticsWatchDog();
            Streamers = new List<StatisticsStreamer>();
        }
    }

    [Serializable]
    public class StatisticsStreamer
    {
        /// <summary>
        /// State and AudioReceiveState are independent flags for one streamer; nothing here derives
        /// either from the other.
        /// </summary>
        public bool State { get; set; }
        public int IdLanguage { get; set; }
        public int CountReceiversListening { get; set; }
        public bool AudioReceiveState { get; set; }
    }

    [Serializable]
    public class StatisticsWatchDog
    {
        public bool State { get; set; }
        public int CountClientConnected { get; set; }
    }

    [Serializable]
    public class StatisticsSwitcher
    {
        public bool State { get; set; }
        public int CountReceiversConnected { get; set; }
        public int CountTabletsConnected { get; set; }
        public InputUnitType InputUnitType { get; set; }

        public bool DissertationState { get; set; }
        /// <summary>
        /// An int, unlike every other State member here, which is a bool.
        /// </summary>
        public int TabletsState { get; set; }
        /// <summary>
        /// Receivers are counted as under or above 50 for Wi-Fi and for battery; which side a
        /// reading of exactly 50 falls on is left to the code that fills these counts.
        /// </summary>
        public int CountReceiversWifiUnder50 { get; set; }
        public int CountReceiversWifiAbove50 { get; set; }
        public int CountReceiversBatteryUnder50 { get; set; }
        public int CountReceiversBatteryAbove50 { get; set; }
        public int CountReceiversWithLostPackets { get; set; }
    }
}
