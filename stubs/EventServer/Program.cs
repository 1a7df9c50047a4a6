// Stand-in for the event's server (the language streamers and the floor server), started beside the host example:
//   EventServer <database.json> <audio.wav> [opus|speex|pcma|pcmu] [floor.wav]
// It serves the first event of the database file: a streamer per language on its ExternalPort, streaming the audio
// file (again and again while someone listens) in the event's codec, or in the codec named, which it then writes into
// the event's player config; and the floor server on the speaker port, writing what the floor source says to floor.wav.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EventServer;
using Newtonsoft.Json.Linq;

var database = JObject.Parse(File.ReadAllText(args[0]));
var ev = (JObject)((JProperty)database["Events"].First).Value;
var config = ev["Members"]["Player"]["Config"];
if (args.Length > 2)
{
    int pt = args[2].ToLowerInvariant() switch { "pcmu" => 0, "pcma" => 8, "speex" => 97, "opus" => 111, var x => int.Parse(x) };
    int hz = pt == 111 ? 48000 : 8000;
    config["AudioCodec"] = pt;
    config["ConfigBuffer"]["ValueFixedHz"] = hz;
    config["PacketSize"] = hz / 1000 * (int)config["MilisecondsPacket"] * 2;
    File.WriteAllText(args[0], database.ToString());
}
int codec = (int)config["AudioCodec"], rate = (int)config["ConfigBuffer"]["ValueFixedHz"], ms = (int)config["MilisecondsPacket"];
var pcm = Codecs.ReadWav(args[1], rate);

foreach (var s in ev["Connections"]["Streamers"])
{
    int id = (int)s["IdLanguage"], port = (int)s["ExternalPort"];
    var streamer = new Streamer(id, codec, rate, ms, (int?)config["CodecBitrate"] ?? 32000);
    Console.WriteLine($"streamer language {id} port {port} codec {codec} {rate} Hz {ms} ms: {streamer.Start(port)}");
    _ = Task.Run(async () =>
    {
        while (true)
            if (streamer.Peers == 0) await Task.Delay(100);
            else { Console.WriteLine($"streamer language {id}: playing to {streamer.Peers}"); await streamer.Play(pcm); }
    });
}

var floor = new FloorServer();
floor.Selection += (source, ok) => Console.WriteLine($"floor source {source}: {ok}");
int speakerPort = (int)ev["Members"]["Speaker"]["Host"]["Port"];
Console.WriteLine($"floor port {speakerPort}: {floor.Start(speakerPort)}");
string floorFile = args.Length > 3 ? args[3] : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), "floor.wav");
var heard = new System.Collections.Generic.List<short>();
while (true)
{
    Thread.Sleep(1000);
    int n = floor.Packets.Count;
    if (n == 0) continue;
    heard.AddRange(floor.Decode());
    Codecs.WriteWav(floorFile, heard.ToArray(), 48000);
    Console.WriteLine($"floor: {n} packets from source {floor.Holder}, {heard.Count / 48} ms in {floorFile}");
}
