/*
 * Plain data classes that describe a live event: its general, language, type, interpreter and
 * payment sections, its connection endpoints, its members and the per-channel dashboards. FbEvent
 * is the root, and constructing it builds Connections and Members with their nested objects, while
 * Info and MeetingData stay null until set. Most constructors create nested objects up front so
 * callers can assign fields without null checks. The two dashboard factories fill a fresh channel
 * with idle defaults, and MappedPort turns a port pair into mapping strings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Garvoto.Commons
{
    public class FbUser
    {
        public string Uid { get; set; }
        public string Name { get; set; }
        public string Photo { get; set; }
    }

    /// <summary>
    /// Base for the player, interpreters and speaker member entries; its constructor gives every
    /// derived instance a non-null Statistics host.
    /// </summary>
    public class FbMember
    {
        public JsHost Statistics { get; set; }

        public FbMember()
        {
            Statistics = new JsHost();
        }
    }

    /// <summary>
    /// One interpreter cabin entry; the constructor creates IdLanguages and Invitations but leaves
    /// Host null.
    /// </summary>
    public class FbInterpreter
    {
        public JsHost Host { get; set; }
        public int IdJanusChannel { get; set; }
        public int IdCabin { get; set; }
        public List<int> IdLanguages { get; set; }
        public Dictionary<string, FbInvitation> Invitations { get; set; }

        public FbInterpreter()
        {
            IdLanguages = new List<int>();
            Invitations = new Dictionary<string, FbInvitation>();
        }
    }

    /// <summary>
    /// Invitation state for one interpreter tablet; SentDate and AcceptedDate are nullable, so an
    /// unsent or unaccepted invitation can leave them empty.
    /// </summary>
    public class FbInvitation
    {
        public bool Sent { get; set; }
        public long? SentDate { get; set; }
        public bool Accepted { get; set; }
        public long? AcceptedDate { get; set; }
        public bool Edit { get; set; }
        public string Email { get; set; }
        public string Languages { get; set; }
        public string Password { get; set; }
        public string UidUser { get; set; }
        public int IdCabin { get; set; }
        public int TabletNumber { get; set; }
        public string Html { get; set; }
        public string Link { get; set; }
        public string Subject { get; set; }
        public string Token { get; set; }
        public bool Connected { get; set; }
    }

    /// <summary>
    /// Player entry; on top of the inherited Statistics host it creates Config and WifiInfo, so
    /// both are non-null after construction.
    /// </summary>
    public class FbPlayer : FbMember
    {
        public JsReceiverConfig Config { get; set; }
        public JsWifiInfo WifiInfo { get; set; }
        public bool OnlyOnLan { get; set; }

        public FbPlayer()
        {
            Config = new JsReceiverConfig();
            WifiInfo = new JsWifiInfo();
        }
    }

    /// <summary>
    /// Interpreters entry; CabinInfo maps a string key to each cabin's FbInterpreter and starts
    /// empty.
    /// </summary>
    public class FbInterpreters : FbMember
    {
        public Dictionary<string, FbInterpreter> CabinInfo { get; set; }

        public FbInterpreters()
        {
            CabinInfo = new Dictionary<string, FbInterpreter>();
        }
    }

    /// <summary>
    /// Speaker entry; the constructor adds a non-null Host next to the inherited Statistics host,
    /// unlike FbInterpreter, whose Host starts null.
    /// </summary>
    public class FbSpeaker : FbMember
    {
        public JsHost Host { get; set; }
        public int IdJanusChannel { get; set; }
        public string Password { get; set; }
        public bool PlayerCanBeSpeaker { get; set; }
        public string UidUser { get; set; }

        public FbSpeaker()
        {
            Host = new JsHost();
        }
    }

    /// <summary>
    /// State of one interpreter channel on a dashboard, plus the same invitation fields
    /// FbInvitation has, but with Sent, SentDate, Accepted and AcceptedDate nullable so a channel
    /// created without a token carries none of them.
    /// </summary>
    public class FbInterpreterDashboard
    {
        public string Device { get; set; }
        public string DeviceId { get; set; }
        public int Gain { get; set; }
        public FbLanguageDashboard Language1 { get; set; }
        public FbLanguageDashboard Language2 { get; set; }
        public bool Muted { get; set; }
        public bool Recording { get; set; }
        public long RecordingTime { get; set; }
        public bool State { get; set; }
        public string UidJanusChannel { get; set; }
        public string UidUser { get; set; }
        public string NameUser { get; set; }
        public bool Simulated { get; set; }
        public int IdCabin { get; set; }
        public int TabletNumber { get; set; }
        public string Email { get; set; }
        public string Token { get; set; }
        public bool? Sent { get; set; }
        public long? SentDate { get; set; }
        public bool? Accepted { get; set; }
        public long? AcceptedDate { get; set; }

        /// <summary>
        /// Both languages get empty objects here; CreateInterpreter replaces them with its
        /// arguments, which may be null.
        /// </summary>
        public FbInterpreterDashboard()
        {
            Language1 = new FbLanguageDashboard();
            Language2 = new FbLanguageDashboard();
        }

        /// <summary>
        /// Builds an idle interpreter channel: unmuted, not recording, gain 100, empty strings for
        /// device and user fields, bound to the given channel uid, cabin and tablet. Example:
        /// CreateInterpreter(2, 1, "ch", es, en) gives IdCabin 2, TabletNumber 1 and leaves Token,
        /// Email, Sent and both dates null.
        /// </summary>
        public static FbInterpreterDashboard CreateInterpreter(int idCabin, int tabletNumber, string uidJanusChannel, FbLanguageDashboard lang1, FbLanguageDashboard lang2, string token = null)
        {
            var o = new FbInterpreterDashboard
            {
                Device = "",
                DeviceId = "",
                Gain = 100,
                Muted = false,
                Recording = false,
                RecordingTime = 0,
                Simulated = false,
                State = false,
                UidUser = "",
                NameUser = "",
                UidJanusChannel = uidJanusChannel,
                Language1 = lang1,
                Language2 = lang2,
                IdCabin = idCabin,
                TabletNumber = tabletNumber
            };

            // Any non-null token, even an empty string, marks the invitation as sent now; the
            // token doubles as Email, Accepted is false and AcceptedDate null.
            if (token != null)
            {
                o.Token = token;
                o.Email = token;
                o.Sent = true;
                // SentDate is taken from the local clock through the ToEpochDateTime extension.
                o.SentDate = DateTime.Now.ToEpochDateTime();
                o.Accepted = false;
                o.AcceptedDate = null;
            }

            return o;
        }
    }

    /// <summary>
    /// Floor channel counterpart of FbInterpreterDashboard: a single Language and no cabin, tablet
    /// or invitation fields.
    /// </summary>
    public class FbFloorDashboard
    {
        public string Device { get; set; }
        public string DeviceId { get; set; }
        public int Gain { get; set; }
        public FbLanguageDashboard Language { get; set; }
        public bool Muted { get; set; }
        public bool Recording { get; set; }
        public long RecordingTime { get; set; }
        public bool State { get; set; }
        public string UidJanusChannel { get; set; }
        public string UidUser { get; set; }
        public string NameUser { get; set; }
        public bool Simulated { get; set; }

        public FbFloorDashboard()
        {
            Language = new FbLanguageDashboard();
        }

        /// <summary>
        /// Returns a floor channel in the same idle state CreateInterpreter produces (gain 100,
        /// unmuted, not recording, empty device and user strings), with lang replacing the
        /// constructor's empty language object.
        /// </summary>
        public static FbFloorDashboard CreateFloor(string uidJanusChannel, FbLanguageDashboard lang)
        {
            return new FbFloorDashboard
            {
                Device = "",
                DeviceId = "",
                Gain = 100,
                Muted = false,
                Recording = false,
                RecordingTime = 0,
                Simulated = false,
                State = false,
                UidUser = "",
                NameUser = "",
                UidJanusChannel = uidJanusChannel,
                Language = lang
            };
        }
    }

    public class FbLanguageDashboard
    {
        public int Id { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// Reduced view of an interpreter channel holding just its language, recording flag, cabin and
    /// tablet.
    /// </summary>
    public class FbSwitcherInterpreterDashboard
    {
        public FbLanguageDashboard Language { get; set; }
        public bool Recording { get; set; }
        public int IdCabin { get; set; }
        public int TabletNumber { get; set; }
    }

    /// <summary>
    /// Full description of one streamer; the constructor creates the Server, Local and Remote
    /// hosts. CountClients, LastUpdate and RoundTripTime are nullable, so a missing value stays
    /// distinct from zero.
    /// </summary>
    public class JsStreamerInfo
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string ConsoleName { get; set; }
        public int IdLanguage { get; set; }
        public JsHost Server { get; set; }
        public JsHost Local { get; set; }
        public JsHost Remote { get; set; }
        public int MaxClients { get; set; }
        public int ExternalPort { get; set; }
        public int? CountClients { get; set; }
        public DateTime? LastUpdate { get; set; }
        public float? RoundTripTime { get; set; }

        public JsStreamerInfo()
        {
            Server = new JsHost();
            Local = new JsHost();
            Remote = new JsHost();
        }
    }

    /// <summary>
    /// Subset of JsStreamerInfo's fields; FbConnectionInfo.Streamers holds a list of these.
    /// </summary>
    public class JsStreamerInfoReduced
    {
        public int IdLanguage { get; set; }
        public JsHost Server { get; set; }
        public int MaxClients { get; set; }
        public int ExternalPort { get; set; }
        public string Code { get; set; }
    }

    public class FbEventEmail
    {
        public string Email { get; set; }
    }

    /// <summary>
    /// General section of the event; From, Duration and TimeZone are plain longs with no unit
    /// checked in this class.
    /// </summary>
    public class FbEventGeneralData
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Location { get; set; }
        public long From { get; set; }
        public long Duration { get; set; }
        public long? TimeZone { get; set; }
        public string State { get; set; }
        public bool IsMobile { get; set; }

    }

    /// <summary>
    /// Language section; the constructor creates the Languages and Interpreters lists, and
    /// FbEvent.Dump prints MaxClients and IdLanguage from each Languages entry.
    /// </summary>
    public class FbEventLanguageData
    {
        public int Participants { get; set; }
        public List<JsClientsPerLanguage> Languages { get; set; }
        public int IdFloorLanguage { get; set; }
        public string FloorLanguage { get; set; }
        public string StrLanguages { get; set; }
        public List<string> Interpreters { get; set; }
        public string State { get; set; }

        public FbEventLanguageData()
        {
            Languages = new List<JsClientsPerLanguage>();
            Interpreters = new List<string>();
        }
    }

    /// <summary>
    /// Type section; Players starts as an empty list and is emptied again by FbEvent.Dispose.
    /// </summary>
    public class FbEventTypeData
    {
        public string Type { get; set; }
        public string SpeakerType { get; set; }
        public string Speaker { get; set; }
        public string PlayersInvitationType { get; set; }
        public List<FbEventEmail> Players { get; set; }
        public string State { get; set; }

        public FbEventTypeData()
        {
            Players = new List<FbEventEmail>();
        }
    }

    public class FbEventInterpretersData
    {
        public string Type { get; set; }
        public string State { get; set; }
    }

    public class FbEventActivationData
    {
        public string Type { get; set; }
        /// <summary>
        /// Defaults to true, while every other bool in this section starts false; IsPagosRed is
        /// nullable so it can also be left unset.
        /// </summary>
        public bool HaveIva { get; set; } = true;
        public string PreferenceUrl { get; set; }
        public string PaymentStatus { get; set; }
        public int PaymentState { get; set; }
        public float Price { get; set; }
        public float TaxFactor { get; set; }
        public string State { get; set; }
        public bool IsPayPal { get; set; }
        public bool? IsPagosRed { get; set; }
    }

    /// <summary>
    /// Connection section; the constructor creates all its reference members, so JanusHttp,
    /// JanusHttps, MqttServer, Proxy, IpsServer and Streamers are non-null right after
    /// construction.
    /// </summary>
    public class FbConnectionInfo
    {
        public bool WifiAvailable { get; set; }
        public bool PlayersAvailable { get; set; }
        public bool JanusStreamers { get; set; }
        public JsProxy Proxy { get; set; }
        public JsIps IpsServer { get; set; }
        public JsHost JanusHttp { get; set; }
        public JsHost JanusHttps { get; set; }
        public JsHost MqttServer { get; set; }
        public List<JsStreamerInfoReduced> Streamers { get; set; }

        public FbConnectionInfo()
        {
            JanusHttp = new JsHost();
            JanusHttps = new JsHost();
            IpsServer = new JsIps();
            MqttServer = new JsHost();
            Proxy = new JsProxy();
            Streamers = new List<JsStreamerInfoReduced>();
        }
    }

    /// <summary>
    /// Builds one player, one interpreters and one speaker entry, each with its own Statistics host
    /// from FbMember.
    /// </summary>
    public class FbMembersInfo
    {
        public FbPlayer Player { get; set; }
        public FbInterpreters Interpreters { get; set; }
        public FbSpeaker Speaker { get; set; }

        public FbMembersInfo()
        {
            Player = new FbPlayer();
            Interpreters = new FbInterpreters();
            Speaker = new FbSpeaker();
        }
    }

    /// <summary>
    /// Creates all five sections, but FbEvent's constructor does not create an FbEventInfo, so Info
    /// must be assigned before Dump or Dispose reach it.
    /// </summary>
    public class FbEventInfo
    {
        public FbEventGeneralData GeneralData { get; set; }
        public FbEventLanguageData LanguagesData { get; set; }
        public FbEventTypeData TypeEventData { get; set; }
        public FbEventInterpretersData InterpretersData { get; set; }
        public FbEventActivationData ActivationData { get; set; }

        public FbEventInfo()
        {
            GeneralData = new FbEventGeneralData();
            LanguagesData = new FbEventLanguageData();
            TypeEventData = new FbEventTypeData();
            InterpretersData = new FbEventInterpretersData();
            ActivationData = new FbEventActivationData();
        }
    }

    /// <summary>
    /// Root event record; Connections, Members and Users are built here, while Info and MeetingData
    /// start null.
    /// </summary>
    public class FbEvent
    {
        /// <summary>
        /// Starts as a fixed string literal rather than null, so an unassigned Uid passes null
        /// checks.
        /// </summary>
        public string Uid { get; set; } = "##REPLACE_PERUIDEVENT##";
        public string MetaCode { get; set; }
        public string UidPlayer { get; set; }
        public bool Private { get; set; }
        public bool DebugMode { get; set; }
        public string EventPassword { get; set; }
        public string State { get; set; }
        public long CreateDate { get; set; }
        public long StartDate { get; set; }
        public long EndDate { get; set; }
        public bool DockerUp { get; set; }
        public FbEventInfo Info { get; set; }
        public FbConnectionInfo Connections { get; set; }
        public FbMembersInfo Members { get; set; }
        public Dictionary<string, bool> Users { get; set; }
        public string YamlFilePath { get; set; }
        public string Version { get; set; }
        public int MinPortRtpJanus { get; set; }
        public int MaxPortRtpJanus { get; set; }
        public Meeting MeetingData { get; set; }

        public FbEvent()
        {
            Connections = new FbConnectionInfo();
            Members = new FbMembersInfo();
            Users = new Dictionary<string, bool>();
        }

        /// <summary>
        /// Writes the uid, name, code, player uid, floor language, per-language client limits,
        /// version and RTP port range to the console. Any exception is swallowed, so if Info is
        /// null only the Uid line is printed.
        /// </summary>
        public void Dump()
        {
            try
            {
                Console.WriteLine("Event Uid:             " + Uid);
                Console.WriteLine("Event Name:             " + Info.GeneralData.Name);
                Console.WriteLine("Event Code:             " + Info.GeneralData.Code);
                Console.WriteLine("Event PlayerUid:             " + UidPlayer);
                Console.WriteLine(string.Format("IdLanguageFloor:        {0}", Info.LanguagesData.IdFloorLanguage));

                foreach (var l in Info.LanguagesData.Languages)
                {
                    Console.WriteLine(string.Format("Max Clients:            {0} for {1}", l.MaxClients, l.IdLanguage));
                }

                Console.WriteLine("Version:                     " + Version);
                Console.WriteLine(string.Format("MinPortRtpJanus:             {0}", MinPortRtpJanus));
                Console.WriteLine(string.Format("MaxPortRtpJanus:             {0}", MaxPortRtpJanus));
                Console.WriteLine("");
            }
            catch (Exception)
            {
                //Ignore
            }
        }

        /// <summary>
        /// FbEvent does not implement IDisposable, so this runs only when called directly. It logs,
        /// dumps, then empties Players, Languages and Users in that order; a failure at an earlier
        /// step, such as Info being null, skips the later clears because every error is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Console.WriteLine("Dispose Event");
                Dump();
                Info.TypeEventData.Players.Clear();
                Info.LanguagesData.Languages.Clear();
                Users.Clear();
            }
            catch (Exception)
            {
                //ignore
            }
        }
    }

    /// <summary>
    /// Floor channel settings; the constructor creates Config, Switcher and RtpConfig.
    /// </summary>
    public class JsFloorChannelInfo
    {
        public JsHost Switcher { get; set; }
        public FileReaderConfig Config { get; set; }
        public RtpConfig RtpConfig { get; set; }
        public JsFloorChannelInfo()
        {
            Config = new FileReaderConfig();
            Switcher = new JsHost();
            RtpConfig = new RtpConfig();
        }
    }

    /// <summary>
    /// Settings for one interpretation input channel, identified by language, cabin and tablet; the
    /// constructor creates every reference member except EventCode.
    /// </summary>
    public class JsAudioInChannelInfo
    {
        public int IdLanguage { get; set; }
        public int IdCabin { get; set; }
        public int TabletNumber { get; set; }
        public string EventCode { get; set; }
        public JsHost Switcher { get; set; }
        public JsHost Mqtt { get; set; }
        public FileReaderConfig Config { get; set; }
        public RtpConfig RtpConfig { get; set; }

        public JsAudioInChannelInfo()
        {
            Config = new FileReaderConfig();
            Switcher = new JsHost();
            Mqtt = new JsHost();
            RtpConfig = new RtpConfig();
        }
    }

    /// <summary>
    /// Switcher settings; the constructor creates ExternalPorts, Statistics and Api, leaving
    /// EventInfo and FirebaseConfig null until assigned.
    /// </summary>
    public class JsSwitcherInfo
    {
        public string ConsoleName { get; set; }
        public FbEvent EventInfo { get; set; }
        public JsFirebaseConfig FirebaseConfig { get; set; }
        public Dictionary<string, int> ExternalPorts { get; set; }
        public JsHost Statistics { get; set; }
        public JsHost Api { get; set; }
        public string MulticastIp { get; set; }
        public string ServerHost { get; set; }
        public string ServerIpV4 { get; set; }
        public string ServerIpV6 { get; set; }
        public string SystemFolderPath { get; set; }

        public JsSwitcherInfo()
        {
            ExternalPorts = new Dictionary<string, int>();
            Statistics = new JsHost();
            Api = new JsHost();
        }
    }

    /// <summary>
    /// Per-language entry; MaxClients and IdLanguage are what FbEvent.Dump prints for each
    /// language.
    /// </summary>
    public class JsClientsPerLanguage
    {
        public int IdLanguage { get; set; }
        public string Name { get; set; }
        public string NameImageFlag { get; set; }
        public int MaxClients { get; set; }
    }

    public class JsHostStreamer
    {
        public int IdLanguage { get; set; }
        public JsHost Local { get; set; }
        public JsHost Remote { get; set; }

        public JsHostStreamer()
        {
            Local = new JsHost();
            Remote = new JsHost();
        }
    }

    public class JsProxy
    {
        public string Ip { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public int Pass { get; set; }
    }

    /// <summary>
    /// Address and port pair reused for every endpoint in these classes; Ip is null and Port 0
    /// until set.
    /// </summary>
    public class JsHost
    {
        public string Ip { get; set; }
        public int Port { get; set; }
    }

    public class JsIps
    {
        public string Ipv4 { get; set; }
        public string Ipv6 { get; set; }
    }

    public class JsWifiInfo
    {
        public string Ssid { get; set; }
        public string Pass { get; set; }
        public bool Hidden { get; set; }
        public string Ssid5G { get; set; }
        public string Pass5G { get; set; }
        public bool Hidden5G { get; set; }
    }

    public class JsLanguageInfo
    {
        public Languages Language { get; set; }
        public JsHost Multicast { get; set; }

        public JsLanguageInfo()
        {
            Language = new Languages();
            Multicast = new JsHost();
        }
    }

    /// <summary>
    /// Receiver settings; ActiveServices and ConfigBuffer are created here, numeric fields start at
    /// 0 and flags at false.
    /// </summary>
    public class JsReceiverConfig
    {
        public ServicesGarvoto ActiveServices { get; set; }
        public BufferAudioConfig ConfigBuffer { get; set; }
        public OutputUnitType OutChannelUnitType { get; set; }
        public bool UseBuffer { get; set; }
        public int AudioCodec { get; set; }
        public int PacketSize { get; set; }
        public int MilisecondsPacket { get; set; }
        public int CodecBitrate { get; set; }
        public bool ShowDebugInfo { get; set; }

        public JsReceiverConfig()
        {
            ActiveServices = new ServicesGarvoto();
            ConfigBuffer = new BufferAudioConfig();
        }
    }

    public class JsFirebaseConfig
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string ApiKey { get; set; }
        public string ProjectName { get; set; }
    }

    public class JsGmailConfig
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public bool UseSsl { get; set; }
    }

    public class JsApiConfig
    {
        public string ClientId { get; set; }
        public string SecretId { get; set; }
    }

    /// <summary>
    /// Has no constructor, so Mqtt and every nested config start null and must be assigned before
    /// use.
    /// </summary>
    public class JsEventManagerConfiguration
    {
        public string ServerHost { get; set; }
        public JsHost Mqtt { get; set; }
        public string SystemFolderPath { get; set; }
        public int MaxClientPerStreamer { get; set; }
        public int MinPort { get; set; }
        public int MaxPort { get; set; }
        public int TimeoutMinutesDemo { get; set; }
        public JsFirebaseConfig FirebaseConfig { get; set; }
        public JsApiConfig MercadoPagoConfig { get; set; }
        public JsApiConfig PayPalConfig { get; set; }
        public JsApiConfig PagosRedConfig { get; set; }
        public JsGmailConfig GmailConfig { get; set; }
        public bool SandBox { get; set; }
    }

    public class JsStreamerStats
    {
        public long Identifier { get; set; }
        public int IdLanguage { get; set; }
        public int CountClients { get; set; }
    }

    /// <summary>
    /// Port mapping for one language; Map and MapTcp format the external and internal ports as a
    /// host:container pair.
    /// </summary>
    public class MappedPort
    {
        public int IdLanguage { get; set; }
        public int MaxClients { get; set; }
        public int InternalDockerPort { get; set; }
        public int ExternalDockerPort { get; set; }
        public int ExternalDockerJanusInPort { get; set; }

        /// <summary>
        /// Example: ExternalDockerPort 40010 and InternalDockerPort 10000 give "40010:10000/udp";
        /// ExternalDockerJanusInPort does not appear in either string.
        /// </summary>
        public string Map
        {
            get { return string.Format("{0}:{1}/udp", ExternalDockerPort, InternalDockerPort); }
        }

        /// <summary>
        /// Same pair without the protocol suffix, "40010:10000" in the example above, which Docker
        /// reads as TCP.
        /// </summary>
        public string MapTcp
        {
            get { return string.Format("{0}:{1}", ExternalDockerPort, InternalDockerPort); }
        }
    }

    public class JanusAudioChannel
    {
        public int Id { get; set; }
        public int IdCabin { get; set; }
        public int TabletNumber { get; set; }
        public string Description { get; set; }
        public int InPort { get; set; }
        public int OutPort { get; set; }
        public JanusAudioChannelType Type { get; set; }
    }

    /// <summary>
    /// Payment result record; DateSuccess, DatePending and DateFailure are nullable so each can
    /// stay empty. The two classes below share those dates, and their PaymentPp and TransactionId
    /// are typed object, holding whatever value is assigned.
    /// </summary>
    public class TransactionPaymentResponseInfo
    {
        public DateTime? DateSuccess { get; set; }
        public DateTime? DatePending { get; set; }
        public DateTime? DateFailure { get; set; }
        public string CollectionId { get; set; }
        public string CollectionStatus { get; set; }
        public string PreferenceId { get; set; }
        public string ExternalReference { get; set; }
        public string PaymentType { get; set; }
        public string MerchantOrderId { get; set; }
    }
    public class TransactionPaymentPPResponseInfo
    {
        public DateTime? DateSuccess { get; set; }
        public DateTime? DatePending { get; set; }
        public DateTime? DateFailure { get; set; }
        public string PaymentId { get; set; }
        public string Token { get; set; }
        public string PayerID { get; set; }
        public object PaymentPp { get; set; }
    }

    public class TransactionPaymentPRResponseInfo
    {
        public DateTime? DateSuccess { get; set; }
        public DateTime? DatePending { get; set; }
        public DateTime? DateFailure { get; set; }
        public string Reference { get; set; }
        public string Amount { get; set; }
        public string OrderId { get; set; }
        public object TransactionId { get; set; }
    }
}
