/*
 * Provides three bench helpers that share no state. NoiseSource turns a string key into a seed and
 * gives a smooth Gaussian value for any time. SerialWires keeps one set of byte streams per
 * SimCircuit, keyed by node number: it is fetched through For, filled by Send and drained by Take.
 * SignalMeter is fed one sample at a time through Add, is read through its fields and properties,
 * and starts over on Reset.
 */
using System;
using System.Collections.Generic;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.Sim
{
    /// <summary>Детерминированный гауссов шум по ключу: одинаковый ключ даёт одинаковую последовательность.</summary>
    public sealed class NoiseSource
    {
        readonly uint _seed;

        /// <summary>Частота отсчётов шума, Гц.</summary>
        public double Fs = 50e3;

        public NoiseSource(string key)
        {
            // The characters of the key are folded into a 32-bit hash by xor and multiply. A null
            // key hashes like an empty one, so every source built without a key produces the same
            // sequence.
            uint h = 0x811C9DC5;
            string s = key ?? "";
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
            _seed = h;
        }

        static uint Hash(uint seed, long k)
        {
            // Maps a (seed, index) pair to 32 well-mixed bits by multiply, xor and shift steps.
            // The same pair always gives the same value, so the noise at any sample index needs no
            // stored state.
            long z = (k * unchecked((long)0x9E3779B97F4A7C15)) ^ seed;
            z = (z ^ (long)((ulong)z >> 33)) * unchecked((long)0xff51afd7ed558ccd);
            z = (z ^ (long)((ulong)z >> 33)) * unchecked((long)0xc4ceb9fe1a85ec53);
            return (uint)(z ^ (long)((ulong)z >> 33));
        }

        double Gauss(long k)
        {
            // Box–Muller. u1 is shifted by one and divided by 2^32 + 1, so it lies strictly inside
            // (0, 1) and Log never gets zero. u2 lies in [0, 1) and sets the phase. The even and
            // odd hash indices give the two independent uniforms for sample k.
            double u1 = (Hash(_seed, 2 * k) + 1.0) / 4294967297.0;
            double u2 = Hash(_seed, 2 * k + 1) / 4294967296.0;
            return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }

        public double At(double t)
        {
            // Interpolates linearly between the samples at floor(t·Fs) and the next index. Example
            // with Fs = 50 kHz and t = 30 µs: x = 1.5, k = 1, f = 0.5, so the result is the mean
            // of samples 1 and 2. Floor rounds down, so negative t also works.
            double x = t * Fs;
            long k = (long)Math.Floor(x);
            double f = x - k;
            return Gauss(k) * (1 - f) + Gauss(k + 1) * f;
        }

        /// <summary>Дробовой шум тока i (2qIΔf, полоса — половина частоты отсчётов), k — множитель.</summary>
        public double AvalancheCurrent(double t, double i, double k)
        {
            // Example: i = 1 mA, k = 1, Fs = 50 kHz gives sqrt(2·1.602e-19·1e-3·25e3) ≈ 2.8 nA
            // RMS, multiplied by the unit noise value. A current of zero or below gives no noise.
            return i <= 0 ? 0 : At(t) * Math.Sqrt(2 * 1.602e-19 * i * k * Fs / 2);
        }
    }

    /// <summary>Кабельная проводка стенда: что выход прибора отдал в провод, по тому же проводу должен и
    /// войти — не подключением элементов, а просто буфером в расчётном процессе.</summary>
    public sealed class SerialWires
    {
        /// <summary>Предел накопления на одной линии, байт.</summary>
        const int MaxLine = 65536;

        /// <summary>
        /// Buffers keyed by node number. Every access holds a lock on this dictionary, so Send and
        /// Take may run on different threads.
        /// </summary>
        readonly Dictionary<int, List<byte>> _lines = new Dictionary<int, List<byte>>();
        /// <summary>
        /// One instance per SimCircuit, attached weakly, so the buffers go away with their circuit
        /// and a new circuit starts empty.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SimCircuit, SerialWires> Table
            = new System.Runtime.CompilerServices.ConditionalWeakTable<SimCircuit, SerialWires>();

        public static SerialWires For(SimCircuit c)
        {
            return Table.GetValue(c, k => new SerialWires());
        }

        public void Send(int node, byte[] data)
        {
            // Node 0 and negative nodes are ignored, so ground never carries data.
            if (node <= 0 || data == null) return;
            lock (_lines)
            {
                List<byte> l;
                if (!_lines.TryGetValue(node, out l)) _lines[node] = l = new List<byte>();
                // The limit is checked before adding, so one call can push a line past MaxLine.
                // Once a line is at or above the limit, whole packets are dropped.
                if (l.Count < MaxLine) l.AddRange(data);                   // переполнение — теряется
            }
        }

        public byte[] Take(int node)
        {
            lock (_lines)
            {
                List<byte> l;
                if (node <= 0 || !_lines.TryGetValue(node, out l) || l.Count == 0) return null;
                // Hands out everything accumulated and empties the line, so each byte is delivered
                // once. Null means nothing is waiting.
                byte[] r = l.ToArray();
                l.Clear();
                return r;
            }
        }
    }

    /// <summary>Измеритель сигнала: среднее, эффективное значение и размах, а также частота и коэффициент
    /// заполнения по положительным фронтам (период сглаживается).</summary>
    public sealed class SignalMeter
    {
        public double Frequency, Duty;           // Гц; отношение длительности импульса к периоду
        public long Rises;                       // число положительных фронтов
        /// <summary>
        /// Time-weighted integrals of v and v², plus the total duration, used by Mean and Rms.
        /// </summary>
        double _sum, _sum2, _time;
        bool _high;                              // сигнал выше средней линии
        double _lastRise = -1, _lastFall = -1;
        double _period, _highTime;               // состояние детектора частоты
        double _rangeLo = double.MaxValue, _rangeHi = double.MinValue;  // размах сигнала

        public double Min = double.MaxValue, Max = double.MinValue;
        /// <summary>Среднее значение.</summary>
        public double Mean { get { return _time > 0 ? _sum / _time : 0; } }
        /// <summary>Эффективное (среднеквадратичное) значение.</summary>
        public double Rms { get { return _time > 0 ? Math.Sqrt(_sum2 / _time) : 0; } }
        public double Swing { get { return Max > Min ? Max - Min : 0; } }   // размах

        public void Reset()
        {
            Min = double.MaxValue; Max = double.MinValue;
            Frequency = 0; Duty = 0; Rises = 0;
            _sum = _sum2 = _time = 0; _high = false;
            _lastRise = _lastFall = -1; _period = 0; _highTime = 0;
            _rangeLo = double.MaxValue; _rangeHi = double.MinValue;
        }

        /// <summary>Один отсчёт тракта измерителя; dt — длительность отсчёта.</summary>
        public void Add(double t, double v, double dt)
        {
            if (v < Min) Min = v;
            if (v > Max) Max = v;
            _sum += v * dt; _sum2 += v * v * dt; _time += dt;
            // Decaying envelope. Each bound jumps to the sample when the sample passes it;
            // otherwise it drifts toward the sample by a fraction dt·0.5, capped at a full step.
            // Example: dt = 0.1, lo = 0, v = 2 moves lo to 0.1.
            _rangeLo = Math.Min(v, _rangeLo + (v - _rangeLo) * Math.Min(1, dt * 0.5));
            _rangeHi = Math.Max(v, _rangeHi + (v - _rangeHi) * Math.Min(1, dt * 0.5));
            double swing = _rangeHi - _rangeLo;
            if (swing < 0.001) return;                       // нет сигнала — частота не меняется
            // Edges are judged against the envelope midpoint with ±10 % hysteresis, so noise near
            // the midline does not add edges. Example: with lo 0 and hi 5, a rise needs v above 3
            // and a fall needs v below 2.
            double mid = (_rangeHi + _rangeLo) / 2, hys = swing * 0.1;
            if (!_high && v > mid + hys)
            {
                _high = true;
                if (_lastRise >= 0)
                {
                    double p = t - _lastRise;
                    // The first measured period is taken as is; after that each new period is
                    // blended 60/40 with the previous one.
                    _period = _period <= 0 ? p : _period * 0.6 + p * 0.4;
                    Frequency = 1.0 / _period;
                    // High time is updated only when a fall came after the previous rise. Duty
                    // then divides that latest pulse by the raw period p, not by the smoothed one.
                    if (_lastFall > _lastRise) _highTime = _lastFall - _lastRise;
                    Duty = _period > 0 ? Math.Max(0.0, Math.Min(1.0, _highTime / p)) : 0;
                }
                _lastRise = t;
                Rises++;
            }
            else if (_high && v < mid - hys) { _high = false; _lastFall = t; }
        }
    }
}
