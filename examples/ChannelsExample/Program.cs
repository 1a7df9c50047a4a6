/*
 * The sender starts first so the client can connect to the port it was given; a countdown of five
 * counts the printed arrivals, and exit code 0 means all five came within three seconds.
 */
using System;
using System.Threading;
using Garvoto.Commons;
using Garvoto.Commons.Components;
using Garvoto.Commons.Components.Channels;
using Garvoto.Commons.Components.Channels.Out;

// Streams a few RTP packets from RtpOutLiteNetLib to RtpClientLiteNetLib on loopback and prints each one that arrives.
BaseLogger.Init(System.IO.TextWriter.Null);
var output = new RtpOutLiteNetLib();
output.SetParameters("{\"ChannelName\":\"Example\"}");
output.Start(0);
var client = new RtpClientLiteNetLib();
var arrived = new CountdownEvent(5);
client.NewPacket += (s, p) => { Console.WriteLine($"seq {RtpUtils.GetSeq(p)} size {p.Length}"); arrived.Signal(); };
if (!client.Start("Example", "127.0.0.1", output.GetPort())) { Console.WriteLine("not connected"); return 1; }
var rtp = new RtpPacket2();
for (var i = 0; i < 5; i++)
{
    rtp.Seq = 100 + i;
    // Payload sizes run 160, 180, 200, 220 and 240 bytes.
    rtp.Packet = new byte[160 + 20 * i];
    output.Send(null, rtp.Packet);
}
var ok = arrived.Wait(3000);
client.Stop();
output.Stop();
return ok ? 0 : 1;
