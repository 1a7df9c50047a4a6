/*
 * A jitter buffer for incoming RTP audio. AddPacket parses each datagram, queues its payload and
 * times the gaps between arrivals, while GetPacket hands payloads to a consumer that can wait on
 * WaitNewPacket. A one-second timer reads the queue depth and recent arrival gaps to pick a target
 * depth (QBuffers) and a playback rate (_hz). The rate rises when the queue is above target and
 * falls when it is below, and ChangeSampleRate stretches PCM by that rate. Config must be assigned
 * before buffered use, because the timer does nothing without it and AddPacket reads it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using Garvoto.Commons.Enums;
using Timer = System.Timers.Timer;

namespace Garvoto.Commons.Audio
{
    public class BufferAudio : IDisposable
    {
        public static int QBuffersSocket { get; private set; } = 4;
        public int CountSoundLostPart { get; private set; }

        public int CountSoundLostTotal { get; private set; }

        public bool UseBuffer { get; set; }

        public int QBuffers { get; private set; }
        private readonly ConcurrentQueue<long> _listPacketReceivedMilisecondsOut;
        private readonly ConcurrentQueue<long> _listPacketReceivedMiliseconds;
        private readonly ConcurrentQueue<Int32> _listPacketReceivedPerSecond;

        private readonly ConcurrentList<byte[]> _packets;
        public int ServerSeconds;
        private readonly Timer _timer;
        private int _counterCalcSampleRatePlayback;
        private long _lastTicksPacketReception;
        public static int CbPMax = 1600;
        /// <summary>
        /// Configuração do buffer do Garvoto
        /// </summary>
        private BufferAudioConfig _config;
        /// <summary>
        /// Assigning a configuration empties the queue and all timing history, resets the rate to
        /// base and sets the clamp range. Only 40% of DeltaHz is allowed upward, so with base 48000
        /// and DeltaHz 2000 the range is 46000 to 48800. A null value throws ArgumentException.
        /// </summary>
        public BufferAudioConfig Config
        {
            get
            {
                return _config;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentException();
                }
                _config = value;
                CleanBuffer();
                if (_config.FixedHz)
                {
                    _baseHz = _config.ValueFixedHz;
                }
                _hz = _baseHz;
                _maxBufferAbsolute = (int)(_config.MaxBuffer * 1.5);
                _minHz = _baseHz - _config.DeltaHz;
                _maxHz = _baseHz + (int)Math.Floor(_config.DeltaHz * 0.4);
                QBuffers = _config.ObjetiveSizeQueue;
            }
        }

        /// <summary>
        /// Applies new limits without clearing the queue or resetting the current rate, and allows
        /// the full DeltaHz both ways, so DeltaHz 2000 gives 46000 to 50000.
        /// </summary>
        public BufferAudioConfig ChangeBufferConfig
        {
            get
            {
                return _config;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentException();
                }
                _config = value;
                if (_config.FixedHz)
                {
                    _baseHz = _config.ValueFixedHz;
                }
                _maxBufferAbsolute = (int)(_config.MaxBuffer * 1.5);
                _minHz = _baseHz - _config.DeltaHz;
                _maxHz = _baseHz + _config.DeltaHz;
                QBuffers = _config.ObjetiveSizeQueue;
            }
        }

        private int _baseHz = 48000;
        private int _hz = 48000;
        private int _maxBufferAbsolute;
        private int _maxHz;
        private int _minHz;
        /// <summary>
        /// notifica que mudou o status do microfone remoto MUT->[]<-MUT
        /// </summary>
        private bool _isMuted;
        /// <summary>
        /// True while the queue refills: GetPacket returns null and AddPacket withholds the
        /// WaitNewPacket signal until the depth reaches ObjetiveSizeQueue.
        /// </summary>
        private bool _loadingCache = true;

        public BufferAudio()
        {
            _locker = new object();
            _packets = new ConcurrentList<byte[]>();
            _listPacketReceivedMilisecondsOut = new ConcurrentQueue<long>();
            _listPacketReceivedMiliseconds = new ConcurrentQueue<long>();
            _listPacketReceivedPerSecond = new ConcurrentQueue<int>();
            _timer = new Timer
            {
                Interval = 1000
            };
            _timer.Elapsed += _timer_Elapsed;
            _timer.Start();
        }

        public delegate void NewMessageDelegate(string idMessage, int priority);

        public event NewMessageDelegate NewMessage;

        public readonly AutoResetEvent WaitNewPacket = new AutoResetEvent(false);

        /// <summary>
        /// Runs each second on a timer thread. Depths strictly between MinBuffer and MaxBuffer are
        /// recorded as samples. A rate decision is taken every TimeDecisionHz ticks, or sooner once
        /// the queue has drained to the target.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_config == null || _packets.Count == 0)
            {
                return;
            }
            if (_packets.Count > _config.MinBuffer && _packets.Count < _config.MaxBuffer)
            {
                _listPacketReceivedPerSecond.Enqueue(_packets.Count);
            }
            _counterCalcSampleRatePlayback++;

            //Retorna para nominal rápidamente sem passar pelo processo inteiro
            if (_packets.Count <= QBuffers && _hz > _baseHz)
            {
                _hz = _baseHz;
            }
            else if (_packets.Count <= QBuffers && _counterCalcSampleRatePlayback < _config.TimeDecisionHz)
            {
                _counterCalcSampleRatePlayback = _config.TimeDecisionHz;
            }

            // A counter already past TimeDecisionHz (the period was shortened) decides at once;
            // with TimeDecisionHz at zero or below every tick decides.
            if (_counterCalcSampleRatePlayback >= _config.TimeDecisionHz)
            {
                _counterCalcSampleRatePlayback = 0;
                if (!_listPacketReceivedPerSecond.Any())
                {
                    return;
                }

                if (_listPacketReceivedMilisecondsOut.Any())
                {
                    // The average excess gap sets extra depth: 150 ms gives floor(1.5 + 1) = 2,
                    // times 2 is 4, plus ObjetiveSizeQueue 10 is 14, capped at MaxBuffer.
                    var objetive = (int)Math.Floor(_listPacketReceivedMilisecondsOut.Average() / 100 + 1) * 2 + _config.ObjetiveSizeQueue;
                    QBuffers = objetive <= _config.MaxBuffer ? objetive : _config.MaxBuffer;
                }
                else
                {
                    QBuffers = _config.ObjetiveSizeQueue;
                }
                // The gap history is emptied after each decision, so the next target reflects only
                // gaps seen since this one.
                while (_listPacketReceivedMilisecondsOut.Any())
                {
                    _listPacketReceivedMilisecondsOut.TryDequeue(out var tp);
                }

                var count = _packets.Count;
               
                _hz = CalcHzFromPacketsPerSecond(count);
              
                // Only one old depth sample is dropped per decision, and only once
                // NumberOfMeasurements samples are held.
                if (_listPacketReceivedPerSecond.Count >= _config.NumberOfMeasurements)
                {
                    _listPacketReceivedPerSecond.TryDequeue(out var result);
                }
            }
        }

        public int GetBufferCount()
        {
            return _packets.Count;
        }

        public void AddPacket(byte[] packet, int len, int miliseconds)
        {
            var packetRtp = new RtpPacket(packet, len - 12, 8);
            // Keeps roughly the last 21 values for GetTimeRecep to average.
            if (_listPacketReceivedMiliseconds.Count > 20)
            {
                _listPacketReceivedMiliseconds.TryDequeue(out var jitterUrec);
            }
            _listPacketReceivedMiliseconds.Enqueue((long)DateTime.Now.TimeOfDay.TotalMilliseconds - packetRtp.Source);
            if (!UseBuffer)
            {
                // Without buffering, one queued packet is dropped before the new one is queued, so
                // playback stays on the newest data.
                if (_packets.Count > 0)
                {
                    _packets.TryDequeue(out var res, 0);
                }
                _packets.Enqueue(packetRtp.Packet);
                WaitNewPacket.Set();
                ServerSeconds = (int)DateTime.Now.TimeOfDay.TotalSeconds;
                return;
            }
            if (_lastTicksPacketReception != 0)
            {
                if (_listPacketReceivedMilisecondsOut.Count > 100)
                {
                    _listPacketReceivedMilisecondsOut.TryDequeue(out var res);
                }
                // Ticks are 100 ns, so dividing by 10000 gives milliseconds. With miliseconds 20,
                // a 55 ms gap exceeds 40 and records an excess of 35, while a 35 ms gap records
                // nothing.
                var gap = (DateTime.Now.Ticks - _lastTicksPacketReception) / 10000;
                if (gap > miliseconds + 20)
                {
                    _listPacketReceivedMilisecondsOut.Enqueue(gap - miliseconds);
                }
            }
            _lastTicksPacketReception = DateTime.Now.Ticks;

            ServerSeconds = (int)(packetRtp.Time / 1000);
            // The limit is ten times MaxBuffer * 1.5, so MaxBuffer 20 gives 300. Beyond it the
            // oldest packet is dropped before the new one is queued.
            if (_packets.Count >= _maxBufferAbsolute*10)
            {
                _packets.TryDequeue(out var result, 0);
            }
          
            _packets.Enqueue(packetRtp.Packet);

            // Reads _config without a null check, so Config must be set before packets arrive in
            // buffered mode.
            if (_packets.Count >= _config.ObjetiveSizeQueue)
            {
                _loadingCache = false;
            }
            if (_loadingCache)
            {
                return;
            }
           
            WaitNewPacket.Set();
        }

        /// <summary>
        /// A TryDequeue result of 2 raises a reorder message, and 3 marks the stream muted until
        /// the next result differs.
        /// </summary>
        public byte[] GetPacket(int ts)
        {
            int result;
            if (!UseBuffer)
            {
                result = _packets.TryDequeue(out var res, ts);
                if (result == 2)
                {
                    NewMessage?.Invoke("BUFFERAUDIO_REORDER", (int)MessagePriority.MsgImportant);
                }
                _isMuted = result == 3;
                return res;
            }
            if (_loadingCache)
            {
                return null;
            }
            // An underrun counts one lost sound and re-enters loading, so nothing is returned
            // until the queue refills to ObjetiveSizeQueue.
            if (_packets.IsEmpty)
            {
                _loadingCache = true;
                CountSoundLostTotal++;
                CountSoundLostPart++;
                return null;
            }
            result = _packets.TryDequeue(out var res1, ts);
            if (result == 2)
            {
                NewMessage?.Invoke("BUFFERAUDIO_REORDER", (int)MessagePriority.MsgImportant);
            }
            _isMuted = result == 3;
            return res1;
        }

        public bool IsMuted()
        {
            return _isMuted;
        }

        /// <summary>
        /// The target falls back to ObjetiveSizeQueue when a config exists and is kept otherwise.
        /// The Config setter calls this after storing the new config.
        /// </summary>
        public void CleanBuffer()
        {
             while (!_packets.IsEmpty)
            {
                _packets.TryDequeue(out var res, 0);
            }
            while(_listPacketReceivedPerSecond.Any())
            {
                _listPacketReceivedPerSecond.TryDequeue(out var tp);
             
            }
            while (_listPacketReceivedMiliseconds.Any())
            {
                _listPacketReceivedMiliseconds.TryDequeue(out var tp);
            }
            while (_listPacketReceivedMilisecondsOut.Any())
            {
                _listPacketReceivedMilisecondsOut.TryDequeue(out var tp);
            }
            _lastTicksPacketReception = 0;
            QBuffers = _config?.ObjetiveSizeQueue ?? QBuffers;
            NewMessage?.Invoke("BUFFER_CLEAN", (int)MessagePriority.MsgImportant);
        }

        /// <summary>
        /// Returns the count since the last reset and zeroes it, while CountSoundLostTotal keeps
        /// counting.
        /// </summary>
        public int ResetCountSoundLostPart()
        {
            var result = CountSoundLostPart;
            CountSoundLostPart = 0;
            return result;
        }

        public int GetPlaybackRate()
        {
            return _hz;
        }

        /// <summary>
        /// Averages the stored values and then empties them, so each call covers only arrivals
        /// since the previous call, and -1 means none arrived.
        /// </summary>
        public long GetTimeRecep()
        {
            if (_listPacketReceivedMiliseconds.Count == 0)
            {
                return -1;
            }
            var avg = (long)_listPacketReceivedMiliseconds.Average();
            while (!_listPacketReceivedMiliseconds.IsEmpty)
            {
                _listPacketReceivedMiliseconds.TryDequeue(out var jitterUrec);
            }
            return avg;
        }

        /// <summary>
        /// Without a config the objective is reported as 10.
        /// </summary>
        public BufferStats GetStats()
        {
            return new BufferStats
            {
                MinHz = _minHz,
                MaxHz = _maxHz,
                Hz = _hz,  
                QBuffer = QBuffers,
                QObjetive = _config?.ObjetiveSizeQueue ?? 10,
                QPackets = _packets?.Count ?? 0
            };
        }

        /// <summary>
        /// The timer is stopped before the event is disposed.
        /// </summary>
        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
            WaitNewPacket.Dispose();
        }

        private readonly object _locker;

        /// <summary>
        /// Each packet of difference from the target moves the rate by 480 Hz. With QBuffers 10 and
        /// 13 packets, 48000 + 1440 = 49440, clamped to _maxHz. With 5 packets, 45600 is raised to
        /// _minHz.
        /// </summary>
        private int CalcHzFromPacketsPerSecond(int pack)
        {
            if (_config == null)
            {
                return _baseHz;
            }
            if (_config.FixedHz)
            {
                return _baseHz;
            }
            var diferenca = pack - QBuffers;
            var step = diferenca * 480; //10ms
            var proc = _baseHz + step;
            if (proc < _minHz)
            {
                proc = _minHz;
            }
            if (proc > _maxHz)
            {
                proc = _maxHz;
            }
            return proc;
        }

        #region RESAMPLE

        private const int FP_DIGITS = 15;
        private const int FP_FACTOR = 32768;
        private const int FP_MASK = 32767;
        private const int MAX_HWORD = 32767;
        private const int MIN_HWORD = -32768;

        /// <summary>
        /// Adds half of 2^scl and shifts right by scl, rounding to the nearest integer: with scl
        /// 15, 49152 becomes (49152 + 16384) &gt;&gt; 15 = 2.
        /// </summary>
        private static short WordToHword(int v, int scl)
        {
            var round = 1 << (scl - 1);
            v += round;
            v >>= scl;
            if (v > MAX_HWORD)
            {
                v = MIN_HWORD;
            }
            return (short)v;
        }

        /// <summary>
        /// Time is a Q15 position into X. Each output blends X[Time &gt;&gt; 15] and the next
        /// sample by the fraction Time &amp; 32767, then Time advances by round(32768 / factor).
        /// The loop stops after Nx input samples, and the output count is returned.
        /// </summary>
        private static unsafe int SrcLinear(short* X, short* Y, double factor, int* Time, ushort Nx)
        {
            factor = 1.0 / factor;
            short frac;
            short* start;
            start = Y;
            var v = (uint)*Time + (FP_FACTOR * Nx);
            while (*Time < v)
            {
                frac = (short)(*Time & FP_MASK);
                var increment = (uint)(factor * FP_FACTOR + 0.5);
                var tmp = (uint)((*Time >> FP_DIGITS) * sizeof(short));
                unsafe
                {
                    var val1 = (uint)(*((short*)((byte*)X + tmp)) * (FP_FACTOR - frac));
                    var val2 = (uint)(*((short*)((byte*)X + tmp) + 1) * frac);
                    *Y++ = WordToHword((int)(val1 + val2), FP_DIGITS);
                }
                *Time += (int)increment;
            }
            return (int)(Y - start);
        }

        /// <summary>
        /// Starts the fixed-point position ten input samples in.
        /// </summary>
        private unsafe int resample_simple(double factor, short* in_buf, short* out_buf, ushort buffer_size)
        {
            var time = 10 * FP_FACTOR;
            return SrcLinear(in_buf, out_buf, factor, &time, buffer_size);
        }
        /// <summary>
        /// At base rate the length is unchanged. At _hz 48480, variacao is 47520, so 480 input
        /// samples give 475 output samples.
        /// </summary>
        public byte[] ChangeSampleRate(byte[] pcm)
        {
            var variacao = 2 * _baseHz - _hz;
            // Output length scales the sample count by (2 * _baseHz - _hz) / _baseHz: the same
            // length at the base rate, fewer samples when the playback rate is raised.
            var tamanhoConvertido = (int)(((double)pcm.Length / 2) * variacao / _baseHz);
            var b = new byte[tamanhoConvertido * 2];
            double timeBase = (double)1 / variacao;
            double timeObjetivo = (double)1 / _baseHz;
            for (int i = 0; i < tamanhoConvertido - 1; i++)
            {
                var tpAtual = (i * timeBase);
                // Maps output sample i to the nearest input index, i * _baseHz / variacao rounded.
                var valoresConvertidos = (int)Math.Round((tpAtual / timeObjetivo));
                var lastnoConvertido = (valoresConvertidos * timeObjetivo);
                short f1, f2;
                // Positions whose next sample lies past the input are written as silence.
                if ((valoresConvertidos + 1) >= (pcm.Length / 2))
                {
                    f1 = 0;
                    f2 = 0;
                }
                else
                {
                    f1 = BitConverter.ToInt16(pcm, valoresConvertidos * 2);
                    f2 = BitConverter.ToInt16(pcm, (valoresConvertidos + 1) * 2);
                }
                var t = BitConverter.GetBytes((short)(f1 + (((f2 - f1) / timeObjetivo) * (tpAtual - lastnoConvertido))));
                b[i * 2] = t[0];
                b[i * 2 + 1] = t[1];
            }
            return b;
        }

        #endregion
    }

}
