/*
 * Filters mono 16-bit PCM through a series of NAudio peaking-EQ biquads, one per band. ApplyEq
 * turns the bytes into floats in -1..1, passes each sample through every band filter in order, and
 * writes clamped 16-bit samples into a new array. Update recomputes the coefficients on the
 * existing filter objects, so their internal state carries over.
 */
using NAudio.Dsp;
using System;

namespace Garvoto.Commons.Audio
{
    /// <summary>
    /// Chain of peaking EQ biquads for mono 16-bit little-endian PCM.
    /// </summary>
    public class Equalizer
    {
        #region "EQ variables"

        private int sampleRate;

        private readonly EqualizerBand[] bands;

        /// <summary>
        /// Sized [channels, bands], but only row 0 is ever read or written.
        /// </summary>
        private  BiQuadFilter[,] filters;
        private readonly int channels;
        private readonly int bandCount;

        private bool updated = false;

        /// <summary>
        /// sampleRate defaults to 8000 and goes into every band's coefficients. The bands array is
        /// kept by reference, so Update picks up changes made to its elements.
        /// </summary>
        public Equalizer(EqualizerBand[] bands, int channels = 1, int sampleRate = 8000)
        {
            this.channels = channels;
            this.sampleRate = sampleRate;
            this.bands = bands;
            bandCount = bands.Length;
            filters = new BiQuadFilter[channels, bands.Length];
            CreateFilters();
        }

        private void CreateFilters()
        {
            for (int n = 0; n < bandCount; n++)
            {
                var band = bands[n];
                // Only channel 0 filters are built; other channels stay null.
                if (filters[0, n] == null)
                    filters[0, n] = BiQuadFilter.PeakingEQ(sampleRate, band.Frequency, band.Bandwidth, band.Gain);
                else
                    filters[0, n].SetPeakingEq(sampleRate, band.Frequency, band.Bandwidth, band.Gain);
            }
        }

        /// <summary>
        /// Call after changing a band's frequency, bandwidth or gain; SetPeakingEq reuses the
        /// filters rather than building new ones.
        /// </summary>
        public void Update()
        {
            updated = true;
            CreateFilters();
        }

        public void ApplyEq(ref byte[] buffer)
        {
            var tmp = Convert16BitToFloat(buffer);

            // With an odd-length buffer the last byte is dropped, because the output holds length
            // * 2 bytes.
            var length = buffer.Length / 2;
            for (var i = 0; i < tmp.Length; i++)
            {
                float val = tmp[i];
                for (int j = 0; j < bandCount; j++)
                {
                    // The sample passes through every band in turn; filters keep state across
                    // calls, so buffers must arrive in stream order.
                    val = filters[0, j].Transform(val);
                }
                tmp[i] = val;
            }

            // buffer now refers to a new array, and the caller's original array is left unchanged.
            buffer = GetSamplesWaveData(tmp, length);
        }

        /// <summary>
        /// samplesCount limits how many samples are written and must not exceed samples.Length.
        /// </summary>
        public static byte[] GetSamplesWaveData(float[] samples, int samplesCount)
        {
            var wavData = new byte[samplesCount * 2];
            int pos = 0;
            for (int i = 0; i < samplesCount; i++)
            {
                // scale by 32767
                short sampleAsInt16 = (short)Math.Clamp(samples[i] * 32767, short.MinValue, short.MaxValue);
                // Low byte first. Example: 0.5 gives 16383.5, which truncates to 16383 (0x3FFF)
                // and is written as 0xFF then 0x3F; 1.2 is clamped to 32767.
                wavData[pos] = (byte)(sampleAsInt16 & 0xff);
                wavData[pos + 1] = (byte)((sampleAsInt16 >> 8) & 0xff);

                pos += 2; //2 byte
            }
            return wavData;
        }

        public float[] Convert16BitToFloat(byte[] input)
        {
            var totalSamples = input.Length / 2;
            var output = new float[totalSamples];
            var outputIndex = 0;
            for (var n = 0; n < totalSamples; n++)
            {
                // BitConverter reads in the host's byte order.
                var sample = BitConverter.ToInt16(input, n * 2);
                // Dividing by 32768 maps -32768 to exactly -1.0.
                output[outputIndex++] = sample / 32768f;
            }
            return output;
        }

        #endregion END OF EQ
    }
}
