/*
 * Serializable status snapshot of a device: boolean state flags, recording and listening language
 * ids, and nested battery, Wi-Fi, device, user and statistics objects. The constructor creates all
 * five nested objects, so a new instance can be filled without null checks. LastUpdateTime and
 * TimeStamp are nullable and stay null until set.
 */
using System;

namespace Garvoto.Commons
{
    [Serializable]
    public class StatisticsDevice
    {
        public bool ConnectionState
        {
            get;
            set;
        }
        public bool ScreenState
        {
            get;
            set;
        }
        public bool ForegroundState
        {
            get;
            set;
        }
        public bool HeadsetPlugState
        {
            get;
            set;
        }
        public bool HeadsetBtState
        {
            get;
            set;
        }
        public bool ChargerPlugState
        {
            get;
            set;
        }
        public bool BatteryState
        {
            get;
            set;
        }
        /// <summary>
        /// The detailed battery reading sits beside the BatteryState flag; this class does not
        /// derive one from the other.
        /// </summary>
        public InfoMeasureBattery BatteryInfo
        {
            get;
            set;
        }
        public bool WifiState
        {
            get;
            set;
        }
        /// <summary>
        /// The detailed Wi-Fi reading sits beside WifiState and, like the battery pair, is not
        /// linked to it here.
        /// </summary>
        public InfoMeasureWifi WifiInfo
        {
            get;
            set;
        }
        public bool LostPacketsState
        {
            get;
            set;
        }
        public bool MqttConnectionState
        {
            get;
            set;
        }
        public bool FloorState
        {
            get;
            set;
        }
        public bool ListeningState
        {
            get;
            set;
        }
        public bool RecordingState
        {
            get;
            set;
        }
        public bool MutedState
        {
            get;
            set;
        }
        public bool LockState
        {
            get;
            set;
        }
        public bool OutputState
        {
            get;
            set;
        }
        public bool AudioTestState
        {
            get;
            set;
        }
        /// <summary>
        /// Plain ints, so both language ids read 0 until a caller sets them.
        /// </summary>
        public int IdRecordingLanguage
        {
            get;
            set;
        }
        public int IdListeningLanguage
        {
            get;
            set;
        }

        public InfoDevice DeviceInfo
        {
            get;
            set;
        }
        public InfoUser UserInfo
        {
            get;
            set;
        }
        /// <summary>
        /// The InfoStatistics constructor creates its InfoPackets in turn, so the packet lists are
        /// also ready on a new StatisticsDevice.
        /// </summary>
        public InfoStatistics StatisticsInfo
        {
            get;
            set;
        }
        public DateTime? LastUpdateTime
        {
            get;
            set;
        }
        /// <summary>
        /// Nullable, so a value that was never set reads as null rather than zero.
        /// </summary>
        public long? TimeStamp
        {
            get;
            set;
        }

        public StatisticsDevice()
        {
            BatteryInfo = new InfoMeasureBattery();
            WifiInfo = new InfoMeasureWifi();
            DeviceInfo = new InfoDevice();
            UserInfo = new InfoUser();
            StatisticsInfo = new InfoStatistics();
        }

        public void CalcStateType()
        {
        }
    }
}
