/*
 * Exercises the audio channel classes over the loopback address: the LiteNetLib and Lidgren RTP
 * outputs, inputs, servers and clients, plus the plain and multicast UDP sockets. Each test starts
 * the listening side first, connects to the port it reports through GetPort, then polls with
 * WaitFor until the packets have crossed between threads. The two RTP input tests share one
 * routine that takes the client type and its send, receive, answer and choose steps as delegates.
 * The last tests check failure paths: a start that never gets an answer, a missing channel name, a
 * busy port, and a send before start.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Garvoto.Commons.Components.Channels;
using Garvoto.Commons.Components.Channels.In;
using Garvoto.Commons.Components.Channels.Out;
using Lidgren.Network;
using Xunit;

public class ChannelsTests
{
    const string Lo = "127.0.0.1";

    /// <summary>
    /// Polls every 10 ms until the condition holds or the time runs out. It then checks once more,
    /// so a condition that turns true right at the deadline still passes.
    /// </summary>
    static bool WaitFor(Func<bool> done, int ms = 3000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < end) Thread.Sleep(10);
        return done();
    }

    static byte[] B(params byte[] b) => b;

    /// <summary>
    /// Port 0 lets the channel take a free port. Tests read the real port back through GetPort.
    /// </summary>
    static string Cfg(string channel) => $"{{\"ChannelName\":\"{channel}\",\"Port\":0}}";

    [Fact]
    public async Task RtpOutLiteNetLibStreamsEveryBufferToItsChannelOnly()
    {
        var output = new RtpOutLiteNetLib();
        Assert.True(output.SetParameters(Cfg("lnl-out")) && output.Start(0));
        var client = new RtpClientLiteNetLib();
        var got = new ConcurrentQueue<byte[]>();
        client.NewPacket += (s, e) => got.Enqueue(e);
        Assert.True(client.Start("lnl-out", Lo, output.GetPort()));
        var stranger = new RtpClientLiteNetLib();
        var strangerGot = 0;
        stranger.NewPacket += (s, e) => strangerGot++;
        // This client asks for a channel name the output does not serve. Its start runs on another
        // task because it may block.
        var strangerStart = Task.Run(() => stranger.Start("other", Lo, output.GetPort()));

        for (byte i = 0; i < 20; i++) Assert.True(output.Send(null, B(i, 1, 2, 3)));
        Assert.True(WaitFor(() => got.Count == 20));
        // LiteNetLib must keep the send order, so the sequence is compared exactly. The Lidgren
        // test below sorts before comparing.
        Assert.Equal(Enumerable.Range(0, 20), got.Select(p => (int)p[0]));
        var first = await Task.WhenAny(strangerStart, Task.Delay(1000));
        // Passes if the stranger's start is still pending after one second, or if it finished and
        // returned false.
        Assert.False(first == strangerStart && await strangerStart);
        Assert.Equal(0, strangerGot);
        client.Stop();
        output.Stop();
    }

    [Fact]
    public void RtpServerLiteNetLibAndClientSendBothWaysAndListTheClient()
    {
        var server = new RtpServerLiteNetLib();
        var atServer = new ConcurrentQueue<byte[]>();
        server.NewPacket += (s, e) => atServer.Enqueue(e);
        Assert.True(server.Start("lnl-srv"));
        var client = new RtpClientLiteNetLib();
        var atClient = new ConcurrentQueue<byte[]>();
        client.NewPacket += (s, e) => atClient.Enqueue(e);
        Assert.True(client.Start("lnl-srv", Lo, server.GetPort()));

        Assert.True(WaitFor(() => server.CountClientsConnected() == 1));
        // The server lists each client as "ip:port", using the client's own local port.
        Assert.Equal(new[] { $"{Lo}:{client.GetPort()}" }, server.GetListClients());
        Assert.True(client.Send(B(1, 2)));
        Assert.True(server.SendToAll(B(3, 4, 5)));
        Assert.True(WaitFor(() => atServer.Count == 1 && atClient.Count == 1));
        Assert.Equal(B(1, 2), atServer.Single());
        Assert.Equal(B(3, 4, 5), atClient.Single());
        // Two threads sending at once: each payload arrives whole, once.
        static byte[] Payload(int i) => Enumerable.Repeat(B((byte)(i >> 8), (byte)i), 600).SelectMany(x => x).ToArray();
        var sent = 0;
        // Thread 0 sends the even indices and thread 1 the odd ones, so the 4000 indices are sent
        // once each, concurrently.
        var senders = Enumerable.Range(0, 2).Select(t => new Thread(() => { for (int i = t; i < 4000; i += 2) if (server.SendToAll(Payload(i))) Interlocked.Increment(ref sent); })).ToArray();
        foreach (var t in senders) t.Start();
        foreach (var t in senders) t.Join();
        Assert.Equal(4000, sent);
        // The 4001 packets are the earlier B(3, 4, 5) plus the 4000 payloads.
        Assert.True(WaitFor(() => atClient.Count == 4001, 10000));
        // Decodes each payload's index from its first two bytes and maps it to -1 unless every
        // byte matches. Sorted, the indices must equal 0..3999, so each payload arrives whole and
        // exactly once.
        Assert.Equal(Enumerable.Range(0, 4000), atClient.Skip(1).Select(p => p.SequenceEqual(Payload(p[0] << 8 | p[1])) ? p[0] << 8 | p[1] : -1).OrderBy(x => x));
        client.Stop();
        server.Stop();
        // After Stop, CountClientsConnected reports -1 rather than 0.
        Assert.Equal(-1, server.CountClientsConnected());
    }

    /// <summary>Drives RtpInLiteNetLib or RtpIn: the client a's packet arrives with its address, the answer reaches a,
    /// and once ChangeClientIp picked a, a later client b is not heard.</summary>
    static void InHearsAnswersAndKeepsToChosenClient<TClient>(AudioChannelIn input, Func<TClient> connect, Action<TClient, byte[]> send,
        Action<TClient, Action<byte[]>> onPacket, Action<PacketArgs> answer, Action<AudioChannelIn> choose)
    {
        var heard = new ConcurrentQueue<PacketArgs>();
        input.NewPacket += (s, e) => heard.Enqueue(e);
        var a = connect();
        var atA = new ConcurrentQueue<byte[]>();
        onPacket(a, atA.Enqueue);
        send(a, B(7, 7));
        Assert.True(WaitFor(() => heard.Count == 1));
        heard.TryDequeue(out var first);
        Assert.Equal(Lo, first.Ip);
        Assert.Equal(B(7, 7), first.RtpPacket);
        // The answer step sends B(8) back, addressed from what the first packet carried.
        answer(first);
        Assert.True(WaitFor(() => atA.Count == 1));
        Assert.Equal(B(8), atA.Single());

        choose(input);
        var b = connect();
        // b connects only after a was chosen. b sends first so that its packet, if let through,
        // would arrive before a's.
        send(b, B(2));
        Thread.Sleep(100);
        send(a, B(1));
        Assert.True(WaitFor(() => heard.Count == 1));
        // Waits a little longer so a late packet from b would still show up before the
        // single-packet check.
        Thread.Sleep(300);
        Assert.Equal(B(1), Assert.Single(heard).RtpPacket);
        input.Stop();
    }

    [Fact]
    public void RtpInLiteNetLibRaisesPacketsWithSenderAnswersAndKeepsToChosenClient()
    {
        var input = new RtpInLiteNetLib();
        Assert.True(input.SetParameters(Cfg("lnl-in")) && input.Start());
        InHearsAnswersAndKeepsToChosenClient(input,
            () => { var c = new RtpClientLiteNetLib(); Assert.True(c.Start("lnl-in", Lo, input.GetPort())); return c; },
            (c, d) => Assert.True(c.Send(d)), (c, on) => c.NewPacket += (s, e) => on(e),
            e => Assert.True(input.Send(B(8), e.Ip)), i => input.ChangeClientIp(Lo));
    }

    [Fact]
    public void LidgrenRtpOutStreamsToRtpClientAndRtpServerSendsBothWays()
    {
        var output = new RtpOut();
        Assert.True(output.SetParameters(Cfg("lg-out")) && output.Start(0));
        var client = new RtpClient();
        var got = new ConcurrentQueue<byte[]>();
        client.NewPacket += (s, e) => got.Enqueue(e);
        Assert.True(client.Start("lg-out", Lo, output.GetPort()));
        for (byte i = 0; i < 20; i++) Assert.True(output.Send(null, B(i, 9)));
        Assert.True(WaitFor(() => got.Count == 20));
        // Lidgren's arrival order is not checked; only the set of indices is.
        Assert.Equal(Enumerable.Range(0, 20), got.Select(p => (int)p[0]).OrderBy(x => x));
        client.Dispose();
        output.Dispose();

        var server = new RtpServer();
        var atServer = new ConcurrentQueue<byte[]>();
        server.NewPacket += (s, e) => atServer.Enqueue(e);
        Assert.True(server.Start("lg-srv"));
        client = new RtpClient();
        var atClient = new ConcurrentQueue<byte[]>();
        client.NewPacket += (s, e) => atClient.Enqueue(e);
        Assert.True(client.Start("lg-srv", Lo, server.GetPort()));
        // Here the client sends before the server is asked for its client count.
        Assert.True(client.Send(B(1, 2)));
        Assert.True(WaitFor(() => server.CountClientsConnected() == 1));
        Assert.True(server.SendToAll(B(3)));
        Assert.True(WaitFor(() => atServer.Count == 1 && atClient.Count == 1));
        Assert.Equal(B(1, 2), atServer.Single());
        Assert.Equal(B(3), atClient.Single());
        Assert.Equal($"{Lo}:{client.GetPort()}", Assert.Single(server.GetListClients()));
        client.Dispose();
        server.Dispose();
    }

    [Fact]
    public void LidgrenRtpInRaisesPacketsAnswersAndKeepsToChosenClient()
    {
        var input = new RtpIn();
        Assert.True(input.SetParameters(Cfg("lg-in")) && input.Start());
        // The Lidgren input addresses a client by its connection's RemoteUniqueIdentifier, not by
        // its IP. The test reads that from the private NetServer through reflection.
        var server = (NetServer)typeof(RtpIn).GetField("_serverRtp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(input);
        InHearsAnswersAndKeepsToChosenClient(input,
            () => { var c = new RtpClient(); Assert.True(c.Start("lg-in", Lo, input.GetPort())); return c; },
            (c, d) => Assert.True(c.Send(d)), (c, on) => c.NewPacket += (s, e) => on(e),
            e => Assert.True(input.Send(B(8), server.Connections.Single().RemoteUniqueIdentifier.ToString())),
            i => ((RtpIn)i).ChangeClientIp(Lo));
        input.Dispose();
    }

    [Fact]
    public void UdpSocketOutSendsToUdpSocketIn()
    {
        var input = new UdpSocketIn();
        var heard = new ConcurrentQueue<PacketArgs>();
        input.NewPacket += (s, e) => heard.Enqueue(e);
        Assert.True(input.SetParameters("{\"Port\":0}") && input.Start());
        var output = new UdpSocketOut();
        Assert.True(output.Start());
        // UdpSocketOut has no fixed peer. Each Send names the endpoint, here the input's reported
        // port on loopback.
        Assert.True(output.Send(new IPEndPoint(IPAddress.Loopback, input.GetPort()), B(5, 6, 7)));
        Assert.True(WaitFor(() => heard.Count == 1));
        // The input reports the sender's address as 127.0.0.1.
        Assert.Equal(Lo, heard.Single().Ip);
        Assert.Equal(B(5, 6, 7), heard.Single().RtpPacket);
        output.Stop();
        input.Stop();
    }

    /// <summary>Runs only where the multicast group is routed through the loopback interface, so nothing leaves the machine.</summary>
    public class MulticastOnLoopbackFact : FactAttribute
    {
        public MulticastOnLoopbackFact()
        {
            // Connecting a UDP socket sends nothing, but it makes the system choose a local
            // address by route. A loopback local address means the group's traffic stays on this
            // machine.
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // If Connect throws, LocalEndPoint stays unset, the null check below fails, and the
            // test is skipped.
            try { probe.Connect(IPAddress.Parse(new UdpSocketMulticastOut().GetIp()), 9); } catch (SocketException) { }
            if ((probe.LocalEndPoint as IPEndPoint)?.Address.Equals(IPAddress.Loopback) != true)
                Skip = "multicast is not routed through loopback here (ip route add 239.0.0.0/8 dev lo src 127.0.0.1)";
        }
    }

    [MulticastOnLoopbackFact]
    public void UdpSocketMulticastOutSendsToItsGroup()
    {
        var input = new UdpSocketIn();
        var heard = new ConcurrentQueue<PacketArgs>();
        input.NewPacket += (s, e) => heard.Enqueue(e);
        Assert.True(input.SetParameters("{\"Port\":0}") && input.Start());
        var output = new UdpSocketMulticastOut();
        // The multicast output sends to its group on the input's port, so Send takes no endpoint.
        Assert.True(output.Start(input.GetPort()));
        Assert.True(output.Send(null, B(4, 2)));
        Assert.True(WaitFor(() => heard.Count == 1));
        Assert.Equal(B(4, 2), heard.Single().RtpPacket);
        output.Stop();
        input.Stop();
    }

    /// <summary>
    /// Borrows a port number from the system and releases it at once, so a client can then bind it
    /// explicitly.
    /// </summary>
    static int FreePort() { using var u = new UdpClient(0); return ((IPEndPoint)u.Client.LocalEndPoint).Port; }

    /// <summary>A client whose server never answers gives up after ten seconds and frees its port; a later start connects.</summary>
    [Fact]
    public void ClientsThatGetNoAnswerFreeTheirPortAndStartAgain()
    {
        // A bound socket that never reads or replies, giving the clients a server that never
        // answers.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var silentPort = ((IPEndPoint)silent.Client.LocalEndPoint).Port;
        int lnlPort = FreePort(), lgPort = FreePort();
        var lnl = new RtpClientLiteNetLib();
        var lg = new RtpClient();
        var starts = new[] { Task.Run(() => lnl.Start("lnl-retry", Lo, silentPort, lnlPort)), Task.Run(() => lg.Start("lg-retry", Lo, silentPort, lgPort)) };
        // Result blocks until both starts give up, and each must report failure.
        Assert.All(starts, s => Assert.False(s.Result));
        // Binding each port again would throw if a failed client still held it, so this shows the
        // ports were released.
        foreach (var port in new[] { lnlPort, lgPort }) new UdpClient(new IPEndPoint(IPAddress.Any, port)).Dispose();

        var server = new RtpServerLiteNetLib();
        Assert.True(server.Start("lnl-retry"));
        // The same client object starts again and connects once a real server is listening.
        Assert.True(lnl.Start("lnl-retry", Lo, server.GetPort()));
        lnl.Stop();
        server.Stop();
    }

    [Fact]
    public void ChannelsRefuseToStartWithoutChannelNameAndToSendBeforeStart()
    {
        // None of these objects had SetParameters called, so each one lacks a channel name.
        Assert.False(new RtpOutLiteNetLib().Start(0));
        Assert.False(new RtpOut().Start(0));
        Assert.False(new RtpInLiteNetLib().Start());
        Assert.False(new RtpIn().Start());
        Assert.False(new RtpClientLiteNetLib().Start("", Lo, 1));
        Assert.False(new RtpServer().Start(null));
        Assert.False(new RtpOutLiteNetLib().Send(null, B(1)));
        using (var taken = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
        {
            var busy = new RtpOutLiteNetLib();
            Assert.True(busy.SetParameters(Cfg("lnl-busy")));
            // The chosen port is already bound by the UdpClient, so the start fails and the output
            // then refuses to send.
            Assert.False(busy.Start(((IPEndPoint)taken.Client.LocalEndPoint).Port));
            Assert.False(busy.Send(null, B(1)));
        }
        Assert.False(new UdpSocketOut().Send(new IPEndPoint(IPAddress.Loopback, 9), B(1)));
        var input = new RtpInLiteNetLib();
        Assert.True(input.SetParameters(Cfg("lnl-none")) && input.Start());
        // The input is running, but no client is connected from this IP, so Send returns false.
        Assert.False(input.Send(B(1), Lo));
        input.Stop();
    }
}
