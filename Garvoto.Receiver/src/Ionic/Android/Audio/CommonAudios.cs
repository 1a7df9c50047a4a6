using System;

namespace Garvoto.Receiver.Ionic.Android.Audio
{
    /// <summary>
    /// Audio clips played by the renderer, as 16-bit little-endian mono PCM at 48 kHz.
    /// </summary>
    public static class CommonAudios
    {
        /// <summary>
        /// A 100 ms, 1 kHz beep at a third of full scale, faded in and out over 5 ms.
        /// </summary>
        public static readonly byte[] BufferBeep = Tone(48000, 1000, 100);

        private static byte[] Tone(int rate, int hz, int ms)
        {
            int n = rate * ms / 1000, fade = rate / 200;
            var pcm = new byte[n * 2];
            for (var i = 0; i < n; i++)
            {
                var env = Math.Min(1.0, Math.Min(i, n - 1 - i) / (double)fade);
                var s = (short)(10000 * env * Math.Sin(2 * Math.PI * hz * i / rate));
                pcm[2 * i] = (byte)(s & 0xFF);
                pcm[2 * i + 1] = (byte)(s >> 8);
            }
            return pcm;
        }
    }
}
