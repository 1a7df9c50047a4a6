/*
 * Serializable response models. IpResponseMessage bundles server identity, the MQTT port, network
 * and master-server settings, and three lists of channels. Channel describes one channel, with
 * Parameters typed as object so readers must cast it themselves. ServicesGarvoto holds three
 * on/off switches.
 */
using System;
using System.Collections.Generic;

namespace Garvoto.Commons
{
    [Serializable]
    public class IpResponseMessage
    {
        public MessageType Type { get; set; }
        public string Ip { get; set; }
        public string KeySala { get; set; }
        public string ServerName { get; set; }
        public int MqttPort { get; set; }
        public bool OnlyOnLan { get; set; }
        public JsWifiInfo Wireless { get; set; }
        public MasterServerConfiguration MasterServer { get; set; }


        /// <summary>
        /// None of the three channel lists is created here; each is null until assigned.
        /// </summary>
        public List<Channel> InterpretersChannels { get; set; }
        public List<Channel> ReceiversChannels { get; set; }
        public List<Channel> SpeakersChannels { get; set; }
    }

    [Serializable]
    public class Channel
    {
        public string Name { get; set; }
        public InputUnitType Type { get; set; }
        public bool Enabled { get; set; }
        public object Parameters { get; set; }
        public string Password { get; set; }
    }

    [Serializable]
    public class ServicesGarvoto
    {
        public bool Interpretation { get; set; }
        public bool Questions { get; set; }
        public bool Vote { get; set; }
    }
}
