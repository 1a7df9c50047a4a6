/*
 * Unit tests for the shared audio and data code. BufferAudio is driven with hand-built 14-byte RTP
 * packets: its prebuffering, reordering, muting, loss counting and playback-rate decisions. The
 * tests also cover the equalizer's band gain measured on a sine wave, the RTP packet classes'
 * header fields, Waiter's hand-over between threads, typed entries in MemoryResources, social
 * profile parsing, dashboard factories, resource-backed topics, and BigEndian reads and writes on
 * arrays, streams and a stream that returns one byte per read.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvoto.Commons;
using Garvoto.Commons.Audio;
using Garvoto.Commons.Res;
using NSpeex;
using Xunit;

public class CommonsTests
{
    static BufferAudioConfig Cfg(int objective, int delta = 1000) => new BufferAudioConfig
    { ObjetiveSizeQueue = objective, MinBuffer = 1, MaxBuffer = 10, TimeDecisionHz = 1, NumberOfMeasurements = 5, DeltaHz = delta };

    /// <summary>
    /// Builds a 12-byte RTP header plus 2 zero payload bytes. 0x80 sets RTP version 2, the
    /// timestamp goes at offset 4 and the source id at offset 8, both big-endian.
    /// </summary>
    static byte[] Rtp(long ts, long ssrc = 1)
    {
        var d = new byte[14];
        d[0] = 0x80;
        BigEndian.WriteInt(d, 4, (int)ts);
        BigEndian.WriteInt(d, 8, (int)ssrc);
        return d;
    }

    static long Ts(byte[] p) => RtpUtils.GetTime(p);

    [Fact]
    public void JitterBufferPrebuffersReordersMutesAndCountsUnderruns()
    {
        using var b = new BufferAudio { Config = Cfg(3), UseBuffer = true };
        string msg = null;
        b.NewMessage += (m, _) => msg = m;
        b.AddPacket(Rtp(160), 14, 100);
        b.AddPacket(Rtp(480), 14, 100);
        // Two packets are fewer than the objective of 3, so prebuffering returns nothing, and this
        // is not counted as a loss.
        Assert.Null(b.GetPacket(160));
        Assert.Equal(0, b.CountSoundLostTotal);
        b.AddPacket(Rtp(320), 14, 100);
        Assert.Equal(160, Ts(b.GetPacket(160)));
        Assert.Null(msg);
        Assert.Equal(320, Ts(b.GetPacket(160)));
        // 320 arrived after 480 but is handed out in timestamp order, and the reorder is reported
        // as it leaves the buffer.
        Assert.Equal("BUFFERAUDIO_REORDER", msg);
        Assert.Equal(480, Ts(b.GetPacket(160)));
        // A packet with source id 0 still comes out, as 14 bytes, and switches the buffer to
        // muted.
        b.AddPacket(Rtp(640, 0), 14, 100);
        Assert.Equal(14, b.GetPacket(160).Length);
        Assert.True(b.IsMuted());
        Assert.Null(b.GetPacket(160));
        // Running empty after the mute counts one lost sound.
        Assert.Equal(1, b.CountSoundLostTotal);
        b.AddPacket(Rtp(800), 14, 100);
        // After the underrun the buffer prebuffers again, so one packet is not enough. The refill
        // adds no further loss.
        Assert.Null(b.GetPacket(160));
        b.AddPacket(Rtp(960), 14, 100);
        b.AddPacket(Rtp(1120), 14, 100);
        Assert.Equal(800, Ts(b.GetPacket(160)));
        Assert.False(b.IsMuted());
        Assert.Equal(1, b.CountSoundLostTotal);
        var s = b.GetStats();
        // Two packets are left queued (960 and 1120), against an objective of 3.
        Assert.Equal((2, 3, 3, 47000, 48400), (s.QPackets, s.QObjetive, s.QBuffer, s.MinHz, s.MaxHz));
    }

    [Fact]
    public void JitterBufferWithoutBufferingKeepsOnlyNewest()
    {
        using var b = new BufferAudio { Config = Cfg(3) };
        b.AddPacket(Rtp(160), 14, 100);
        b.AddPacket(Rtp(320), 14, 100);
        // Without UseBuffer, a new packet replaces the queued one, so only 320 is kept.
        Assert.Equal(1, b.GetBufferCount());
        Assert.Equal(320, Ts(b.GetPacket(160)));
        Assert.Null(b.GetPacket(160));
        Assert.Equal(0, b.CountSoundLostTotal);
    }

    [Fact]
    public void RateDecisionMovesPlaybackRateWithinBounds()
    {
        using var b = new BufferAudio { Config = Cfg(2, 300), UseBuffer = true };
        // Six queued packets against an objective of 2 make the rate decision speed playback up.
        for (var i = 1; i <= 6; i++) b.AddPacket(Rtp(160 * i), 14, 100);
        int Await(Func<int, bool> done)
        {
            for (var t = 0; t < 60 && !done(b.GetPlaybackRate()); t++) Thread.Sleep(50);
            return b.GetPlaybackRate();
        }
        var pcm = Enumerable.Range(0, 160).SelectMany(i => BitConverter.GetBytes((short)(i * 100))).ToArray();
        Assert.Equal(pcm.Take(316), b.ChangeSampleRate(pcm).Take(316));
        // The first step reaches 48120, not the full 48300 delta.
        Assert.Equal(48120, Await(r => r != 48000));
        for (var i = 0; i < 5; i++) b.GetPacket(160);
        // Taking five packets leaves one, below the objective, so the rate drops to 47700.
        Assert.Equal(47700, Await(r => r < 48000));
        Assert.Equal(47700, b.GetStats().Hz);
        // At 47700, 160 samples (320 bytes) come out as 161 samples (322 bytes).
        Assert.Equal(161 * 2, b.ChangeSampleRate(pcm).Length);
    }

    [Fact]
    public void RateDecisionGoesOnAfterAShorterDecisionPeriod()
    {
        var cfg = Cfg(2, 300);
        // A 100-second decision period keeps the rate at 48000 during the 2.5-second sleep.
        cfg.TimeDecisionHz = 100;
        using var b = new BufferAudio { Config = cfg, UseBuffer = true };
        for (var i = 1; i <= 6; i++) b.AddPacket(Rtp(160 * i), 14, 100);
        Thread.Sleep(2500);
        cfg.TimeDecisionHz = 1;
        // The same config object, now with a 1-second period, is handed back through
        // ChangeBufferConfig. Decisions resume and take the full 300 step to 48300.
        b.ChangeBufferConfig = cfg;
        for (var t = 0; t < 60 && b.GetPlaybackRate() == 48000; t++) Thread.Sleep(50);
        Assert.Equal(48300, b.GetPlaybackRate());
    }

    static double Gain(float freq, int amplitude = 3000)
    {
        // One band with gain 12 at 1000 Hz. A 12 dB gain is an amplitude ratio of about 3.98,
        // which fits the 3.7 to 4.3 range below.
        var eq = new Equalizer(new[] { new EqualizerBand { Frequency = 1000, Bandwidth = 1, Gain = 12 } });
        var pcm = new byte[16000];
        // One second of a 16-bit sine wave sampled at 8000 Hz.
        for (var i = 0; i < 8000; i++) BitConverter.GetBytes((short)(amplitude * Math.Sin(2 * Math.PI * freq * i / 8000))).CopyTo(pcm, i * 2);
        var input = pcm;
        // ApplyEq takes the array by ref. The ratio only differs from 1 if it hands back a new
        // array while input keeps the original.
        eq.ApplyEq(ref pcm);
        if (amplitude > 8000)
            Assert.All(Enumerable.Range(4000, 4000), i => Assert.True(BitConverter.ToInt16(input, i * 2) * BitConverter.ToInt16(pcm, i * 2) >= 0));
        // Only the second half, samples 4000 to 7999, is measured, after the filter's start-up.
        double Rms(byte[] p) => Math.Sqrt(Enumerable.Range(4000, 4000).Average(i => Math.Pow(BitConverter.ToInt16(p, i * 2), 2)));
        return Rms(pcm) / Rms(input);
    }

    [Fact]
    public void EqualizerRaisesItsBandOnly()
    {
        Assert.InRange(Gain(1000), 3.7, 4.3);
        Assert.InRange(Gain(100), 0.95, 1.1);
        Assert.InRange(Gain(1000, 16000), 2, 2.9);
    }

    [Fact]
    public void RtpHeaderFieldsAreWrittenAndRead()
    {
        var p = new RtpPacket2 { Type = 111, Seq = 65535, Time = 0x90000000, Source = 0x80000001, Packet = new byte[] { 1, 2, 3 } };
        // 200 does not fit the 7-bit payload type, and the check below shows 111 is kept.
        p.Type = 200;
        var b = p.Packet;
        // 12 header bytes plus the 3 payload bytes.
        Assert.Equal(15, b.Length);
        Assert.Equal(111, b[1] & 0x7f);
        Assert.Equal(65535, RtpUtils.GetSeq(b));
        Assert.Equal(0x90000000, RtpUtils.GetTime(b));
        Assert.Equal(0x80000001, RtpUtils.GetSource(b));
        Assert.Equal((0x90000000, 0x80000001), (p.Time, p.Source));
        p.Seq = 65536;
        // Seq is 16 bits, so 65536 reads back as 0.
        Assert.Equal(0, p.Seq);
        // An 11-byte array is shorter than the 12-byte header, so GetTime returns -1.
        Assert.Equal(-1, RtpUtils.GetTime(new byte[11]));

        var s = new RtpPacket(new byte[] { 9, 9, 9, 0 }, 3, (byte)111) { Time = 1000, Seq = 65535 };
        s.Time += 2880;
        // Time becomes 1000 + 2880 = 3880, and Seq wraps from 65535 to 0.
        s.Seq++;
        s.Packet[8] = 7;
        // SetPayload replaces the bytes after the header and leaves the header fields set above
        // unchanged.
        s.SetPayload(new byte[] { 5, 5 }, 2);
        Assert.Equal(new byte[] { 5, 5 }, s.Packet.Skip(12));
        Assert.Equal((111, 3880L, 0, (byte)7), (s.Packet[1] & 0x7f, RtpUtils.GetTime(s.Packet), RtpUtils.GetSeq(s.Packet), s.Packet[8]));
        // Parses with an explicit payload length of 2, so the 4 trailing bytes are not part of the
        // packet.
        var r = new RtpPacket(s.Packet.Concat(new byte[4]).ToArray(), 2, 8);
        Assert.Equal(s.Packet, r.Packet);
        Assert.Equal((3880, 0x07FFFFFF), (r.Time, r.Source));
    }

    [Fact]
    public void WaiterHandsValueAcrossThreadsAndTimesOut()
    {
        using var w = new Waiter<string>();
        // Set fails while nobody is waiting, so the task keeps retrying until Wait is under way.
        Assert.False(w.Set("early"));
        Task.Run(() => { while (!w.Set("hi")) Thread.Sleep(5); });
        Assert.Equal("hi", w.Wait(5000));
        // The value was already taken, so this Wait times out with null.
        Assert.Null(w.Wait(50));
    }

    [Fact]
    public void MemoryResourcesKeepTypedEntries()
    {
        var m = new MemoryResources();
        Assert.True(m.SetResource("a", 5));
        m.SetResource("a", 6);
        Assert.Equal(6, m.GetResource<int>("a"));
        Assert.Null(m.GetResource<string>("a"));
        // A type mismatch returns the given default and leaves the entry in place, as the next
        // line shows.
        Assert.Null(m.GetAndDeleteResource<string>("a", null));
        Assert.Equal(6, m.GetAndDeleteResource("a", 0));
        Assert.Equal(0, m.GetResource<int>("a"));
        // A null key is refused.
        Assert.False(m.SetResource<int>(null, 1));
    }

    const string Li = "{'id':'L1','firstName':'Ana','lastName':'Paz','location':{'country':{'code':'es'}},'siteStandardProfileRequest':{'url':'u'},'pictureUrl':'p'}";
    const string Fb = "{'id':'F1','first_name':'Ana','last_name':'Paz','locale':'es_ES','link':'u','picture':{'data':{'url':'p'}}}";

    [Theory]
    [InlineData(Li, SocialNetwork.Linkedin, true, "es")]
    [InlineData(Fb, SocialNetwork.Facebook, true, "es_ES")]
    [InlineData("{'id':'L1','firstName':'Ana','lastName':'Paz'}", SocialNetwork.Linkedin, false, null)]
    [InlineData("{'id':'F1','first_name':'Ana','last_name':'Paz','locale':'es_ES','link':'u'}", SocialNetwork.Facebook, false, "es_ES")]
    [InlineData(Fb, SocialNetwork.Generic, false, null)]
    public void SocialProfileParses(string json, SocialNetwork type, bool state, string code)
    {
        // The profile Id comes from the third argument, not from the JSON id.
        var p = new SocialNetworkProfile(json, type, 4);
        Assert.Equal((state, code), (p.State, p.CodeLocation));
        // Without picture fields State is false, yet the Facebook locale is still read. The
        // Generic type gives no state and no location code.
        if (state) Assert.Equal(("Ana", "Paz", "p", "u", 4L), (p.FirstName, p.LastName, p.PictureUrl, p.ProfileUrl, p.Id));
    }

    [Fact]
    public void DashboardsAreCreated()
    {
        var l1 = new FbLanguageDashboard { Id = 1, Code = "en" };
        var i = FbInterpreterDashboard.CreateInterpreter(2, 1, "j", l1, new FbLanguageDashboard(), "a@b");
        // Given an email, the interpreter uses it as the token too and is marked as sent, with a
        // SentDate within the last minute.
        Assert.Equal((100, 2, 1, "j", "a@b", "a@b", true, false), (i.Gain, i.IdCabin, i.TabletNumber, i.UidJanusChannel, i.Email, i.Token, i.Sent, i.Accepted));
        Assert.InRange(i.SentDate.Value, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 60000, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Null(FbInterpreterDashboard.CreateInterpreter(2, 1, "j", l1, l1).Sent);
        var f = FbFloorDashboard.CreateFloor("k", l1);
        Assert.Equal((100, "k", l1, ""), (f.Gain, f.UidJanusChannel, f.Language, f.UidUser));
    }

    [Fact]
    public void TopicsComeFromResources()
    {
        Assert.Equal("Switcher/QuestionService", Topics.SwQuestions);
        Assert.Equal("Switcher/Statistics", Topics.SwStatistics);
        Assert.Equal("Speaker", Topics.AllSpeakers);
        var names = typeof(GarvotoResources).GetProperties().Where(p => p.PropertyType == typeof(string)).ToList();
        // All 98 string properties of GarvotoResources must hold text.
        Assert.Equal(98, names.Count);
        Assert.All(names, p => Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), p.Name));
    }

    [Fact]
    public void BigEndianWritesWhatItReads()
    {
        var buf = new byte[20];
        BigEndian.WriteInt(buf, 0, -2);
        BigEndian.WriteShort(buf, 4, 0x1234);
        BigEndian.WriteLong(buf, 6, 0x0102030405060708);
        // é takes two bytes in UTF-8, so "é!" is 3 bytes, and it is read back with length 3.
        BigEndian.WriteString(buf, 14, "é!");
        // -2 is written as FF FF FF FE. The long starts at offset 6, so its first byte is 1.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFE, 0x12, 0x34, 1 }, buf.Take(7));
        Assert.Equal((-2, (short)0x1234, 0x0102030405060708L, "é!"),
            (BigEndian.ReadInt(buf, 0), BigEndian.ReadShort(buf, 4), BigEndian.ReadLong(buf, 6), BigEndian.ReadString(buf, 14, 3)));
        var ms = new MemoryStream();
        BigEndian.WriteInt(ms, 7); BigEndian.WriteShort(ms, -3); BigEndian.WriteLong(ms, -9); BigEndian.WriteString(ms, "ok");
        ms.Position = 0;
        Assert.Equal((7, (short)-3, -9L, "ok"), (BigEndian.ReadInt(ms), BigEndian.ReadShort(ms), BigEndian.ReadLong(ms), BigEndian.ReadString(ms, 2)));
        var slow = new ByteByByteStream(ms.ToArray());
        // Reading one byte at a time must give the same values, so every read loops until it has
        // all its bytes.
        Assert.Equal((7, (short)-3, -9L, "ok"), (BigEndian.ReadInt(slow), BigEndian.ReadShort(slow), BigEndian.ReadLong(slow), BigEndian.ReadString(slow, 2)));
        // The stream holds 4 + 2 + 8 + 2 = 16 bytes, so from position 15 only one byte is left,
        // too few for a short.
        slow.Position = 15;
        Assert.Throws<EndOfStreamException>(() => BigEndian.ReadShort(slow));
        Assert.Throws<EndOfStreamException>(() => BigEndian.ReadInt(slow));
    }

    // Hands out at most one byte per Read, as a network stream may.
    sealed class ByteByByteStream(byte[] data) : MemoryStream(data)
    {
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 1)]);
    }
}
