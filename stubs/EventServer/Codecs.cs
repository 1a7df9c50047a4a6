// Stand-in for the event's audio encoders: 16-bit PCM frames to RTP payloads (PCMU, PCMA, Speex over libspeex, Opus with the project's OpusEncoder), and WAV files.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Garvoto.Commons.OpusCodec;

namespace EventServer
{
    public static class Codecs
    {
        /// <summary>The encoder of an RTP payload type (0 PCMU, 8 PCMA, 97 Speex narrowband, 111 Opus) for frames at the given rate.</summary>
        public static Func<short[], byte[]> Encoder(int payloadType, int rate, int bitrate) => payloadType switch
        {
            0 => f => f.Select(Ulaw).ToArray(),
            8 => f => f.Select(Alaw).ToArray(),
            97 => new SpeexEncoder().Encode,
            111 => Opus(rate, bitrate),
            _ => throw new ArgumentException("No encoder for payload type " + payloadType)
        };

        [DllImport("libopus.so.0")] static extern unsafe int opus_packet_pad(byte* data, int len, int newLen);

        // Packets are padded (as Opus allows) to 36 bytes at least: the app takes messages under 50 bytes for the GETIPEP reply.
        static unsafe Func<short[], byte[]> Opus(int rate, int bitrate)
        {
            var e = OpusEncoder.Create(rate, 1, Garvoto.Commons.OpusCodec.Opus.Application.Voip, "linux");
            e.Bitrate = bitrate;
            return f =>
            {
                var b = new byte[f.Length * 2];
                Buffer.BlockCopy(f, 0, b, 0, b.Length);
                var p = e.Encode(b, b.Length, out int n);
                if (n >= 36) return p;
                Array.Resize(ref p, 36);
                fixed (byte* d = p) opus_packet_pad(d, n, 36);
                return p;
            };
        }

        // ITU-T G.711 µ-law.
        static byte Ulaw(short s)
        {
            int v = s, sign = v < 0 ? 0x80 : 0;
            v = Math.Min(Math.Abs(v), 32635) + 0x84;
            int exp = 7;
            while (exp > 0 && (v & (0x80 << exp)) == 0) exp--;
            return (byte)~(sign | exp << 4 | (v >> (exp + 3)) & 0x0F);
        }

        // ITU-T G.711 A-law.
        static byte Alaw(short s)
        {
            int v = s >> 3, mask = 0xD5;
            if (v < 0) { mask = 0x55; v = -v - 1; }
            int seg = 0;
            while (seg < 8 && v > (0x20 << seg) - 1) seg++;
            if (seg == 8) return (byte)(0x7F ^ mask);
            return (byte)((seg << 4 | (v >> (seg < 2 ? 1 : seg)) & 0x0F) ^ mask);
        }

        /// <summary>Mono 16-bit samples of a 16-bit PCM WAV file (channels mixed), resampled linearly to rate.</summary>
        public static short[] ReadWav(string path, int rate)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            r.BaseStream.Position = 12;
            int channels = 1, from = rate;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = new string(r.ReadChars(4));
                int size = r.ReadInt32();
                long next = r.BaseStream.Position + size + (size & 1);
                if (id == "fmt ") { r.ReadInt16(); channels = r.ReadInt16(); from = r.ReadInt32(); }
                if (id == "data")
                {
                    var raw = new short[Math.Min(size, (int)(r.BaseStream.Length - r.BaseStream.Position)) / 2 / channels];
                    for (int i = 0; i < raw.Length; i++) { int sum = 0; for (int c = 0; c < channels; c++) sum += r.ReadInt16(); raw[i] = (short)(sum / channels); }
                    var pcm = new short[(int)((long)raw.Length * rate / from)];
                    for (int i = 0; i < pcm.Length; i++)
                    {
                        double x = (double)i * from / rate; int k = (int)x; double t = x - k;
                        pcm[i] = (short)(raw[k] * (1 - t) + raw[Math.Min(k + 1, raw.Length - 1)] * t);
                    }
                    return pcm;
                }
                r.BaseStream.Position = next;
            }
            throw new InvalidDataException("No data chunk in " + path);
        }

        public static void WriteWav(string path, short[] pcm, int rate)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8); w.Write(36 + pcm.Length * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(pcm.Length * 2);
            foreach (var s in pcm) w.Write(s);
        }
    }

    /// <summary>Speex narrowband through Debian's libspeex1: each 160-sample frame is coded on its own, so all frames have one size.</summary>
    internal unsafe class SpeexEncoder
    {
        const string Lib = "libspeex.so.1";
        [DllImport(Lib)] static extern IntPtr speex_lib_get_mode(int mode);
        [DllImport(Lib)] static extern IntPtr speex_encoder_init(IntPtr mode);
        [DllImport(Lib)] static extern int speex_encoder_ctl(IntPtr st, int request, int* value);
        [DllImport(Lib)] static extern void speex_bits_init(IntPtr bits);
        [DllImport(Lib)] static extern void speex_bits_reset(IntPtr bits);
        [DllImport(Lib)] static extern int speex_encode_int(IntPtr st, short* input, IntPtr bits);
        [DllImport(Lib)] static extern int speex_bits_write(IntPtr bits, byte* bytes, int max);

        readonly IntPtr _state = speex_encoder_init(speex_lib_get_mode(0)), _bits = Marshal.AllocHGlobal(128);

        public SpeexEncoder()
        {
            int quality = 8;
            speex_encoder_ctl(_state, 4, &quality); // SPEEX_SET_QUALITY
            speex_bits_init(_bits);
        }

        public byte[] Encode(short[] pcm)
        {
            var output = new MemoryStream();
            var frame = new short[160];
            var bytes = new byte[200];
            for (int i = 0; i + 160 <= pcm.Length; i += 160)
            {
                Array.Copy(pcm, i, frame, 0, 160);
                speex_bits_reset(_bits);
                int n;
                fixed (short* f = frame) speex_encode_int(_state, f, _bits);
                fixed (byte* b = bytes) n = speex_bits_write(_bits, b, bytes.Length);
                output.Write(bytes, 0, n);
            }
            return output.ToArray();
        }
    }
}
