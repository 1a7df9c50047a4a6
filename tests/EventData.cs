// Test data: the Firebase database of a joinable event (MetaCodes/<code> → key, Events/<key> as FbEvent) and its identity file.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Android.Host;
using Newtonsoft.Json.Linq;

namespace Garvoto.Tests
{
    /// <summary>
    /// Builds the event database JSON and writes identity files for the tests; each parameter of
    /// Database switches on one condition that the app checks when joining.
    /// </summary>
    public static class EventData
    {
        /// <summary>
        /// Id, display name, flag image name and the external port of that language's streamer.
        /// </summary>
        public record Lang(int Id, string Name, string Flag, int Port);
        public static readonly Lang[] TwoLanguages = { new Lang(1, "English", "ENG", 40001), new Lang(2, "Spanish", "SPA", 40002) };
        /// <summary>
        /// A small data URI that is used as every speaker's and every sponsor's photo.
        /// </summary>
        public const string Jpeg = "data:image/jpeg;base64,/9j/2Q==";

        /// <summary>
        /// The key is the code as given, so Key("AB12") is "event-AB12", the path that FloorTests
        /// writes the speaker port under.
        /// </summary>
        public static string Key(string code) => "event-" + code;

        // state: play, pause, square...; ssid set = LAN-only event on that Wi-Fi; codec: RTP payload type (111 Opus, 0 PCMU, 8 PCMA, 97 Speex).
        public static string Database(string code = "AB12", string state = "play", bool players = true, bool wifi = true,
            string ssid = null, string pass = null, Lang[] languages = null, int speakerPort = 40100, string speakerPassword = "",
            bool playerCanBeSpeaker = true, DateTime? start = null, int codec = 111, int hz = 48000, int ms = 20)
        {
            // Only null falls back to two languages; an empty array is kept and gives an event
            // with no languages.
            languages ??= TwoLanguages;
            var key = Key(code);
            // PacketSize is hz / 1000 * ms * 2, so with the defaults 48000 / 1000 * 20 * 2 = 1920.
            // From is the start, or one hour from now, in Unix milliseconds, and OnlyOnLan is true
            // exactly when an SSID is given.
            var ev = JObject.FromObject(new
            {
                Uid = key,
                State = state,
                DockerUp = true,
                Info = new
                {
                    GeneralData = new { Name = "Event " + code, Code = code, From = new DateTimeOffset(start ?? DateTime.UtcNow.AddHours(1)).ToUnixTimeMilliseconds(), Duration = 7200000, State = state },
                    LanguagesData = new { Languages = languages.Select(l => new { IdLanguage = l.Id, l.Name, NameImageFlag = l.Flag, MaxClients = 100 }) }
                },
                Connections = new
                {
                    WifiAvailable = wifi,
                    PlayersAvailable = players,
                    IpsServer = new { Ipv4 = "127.0.0.1" },
                    Streamers = languages.Select(l => new { IdLanguage = l.Id, ExternalPort = l.Port })
                },
                Members = new
                {
                    Player = new
                    {
                        OnlyOnLan = ssid != null,
                        WifiInfo = new { Ssid = ssid, Pass = pass },
                        Config = new
                        {
                            OutChannelUnitType = 0, AudioCodec = codec, PacketSize = hz / 1000 * ms * 2, MilisecondsPacket = ms, CodecBitrate = 32000,
                            UseBuffer = true, ShowDebugInfo = false,
                            ActiveServices = new { Interpretation = true, Questions = false, Vote = false },
                            ConfigBuffer = new { TimeDecisionHz = 10, ObjetiveSizeQueue = 5, MinBuffer = 2, MaxBuffer = 25, NumberOfMeasurements = 10, FixedHz = true, ValueFixedHz = hz, DeltaHz = 0 }
                        }
                    },
                    Speaker = new { Host = new { Port = speakerPort }, Password = speakerPassword, PlayerCanBeSpeaker = playerCanBeSpeaker }
                }
            });
            // MetaCodes maps the code to the event key and Events maps that key to the event; the
            // app looks the code up first.
            return new JObject { ["MetaCodes"] = new JObject { [code] = key }, ["Events"] = new JObject { [key] = ev } }.ToString();
        }

        // Writes events/<code>/identity.zip (GZip JSON) into the storage folder (default: the running app's FirebaseStorageFolder).
        public static void WriteIdentity(string code = "AB12", string storageFolder = null, string eventName = "Example event",
            string[] speakers = null, string[] sponsors = null)
        {
            // Without arguments the file holds one speaker and one sponsor; each name or link
            // given adds one entry with the same photo and times.
            var data = new
            {
                Code = code, EventName = eventName, DisertationName = "Opening talk", DisertationDescription = "The first talk of the day",
                DisertationState = true, IdActiveSpeaker = 0,
                Speakers = (speakers ?? new[] { "Ada Lovelace" }).Select(n => new { Name = n, Photo = Jpeg, DateFrom = "10:00", DateTo = "11:00", Bio = "Speaker\nbio", Link = "https://example.org/" }),
                Sponsors = (sponsors ?? new[] { "https://sponsor.example/" }).Select(l => new { Link = l, Photo = Jpeg, Back = "white" })
            };
            // Without a folder argument the path comes from the host's FirebaseStorageFolder
            // setting, so the running app finds it there.
            var file = Path.Combine(storageFolder ?? AndroidHost.SettingPath("FirebaseStorageFolder"), "events", code, "identity.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The using declaration disposes the GZip stream, and with it the file, when the
            // method returns, which writes the compressed trailer after the JSON.
            using var gz = new GZipStream(File.Create(file), CompressionLevel.Optimal);
            var bytes = Encoding.UTF8.GetBytes(JObject.FromObject(data).ToString());
            gz.Write(bytes, 0, bytes.Length);
        }
    }
}
