/*
 * Turns the simulated state of sound-making parts into a mono sample stream at Rate. The
 * constructor builds one Voice per part flagged as a sound indicator. Feed runs after an engine
 * step: it reads each voice's level, interpolates it onto every sample time since the previous
 * call, and shapes it by kind. It then mixes the voices, applies Volume, and passes the result
 * through Protect to the caller's emit callback. Reset must run when the simulation starts and
 * also runs when time goes backward; SaveWav writes collected samples to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SchemeEditor.Sim
{
    /// <summary>
    /// Озвучивание звуковых частей схемы. Для катушек и громкоговорителей берётся
    /// ток обмотки (или напряжение между выводами), нормированный на номинал и
    /// пропущенный через фильтр высоких частот. Зуммер, звонок и сирена
    /// синтезируются: громкость зависит от тока через часть.
    /// </summary>
    public sealed class SoundTap
    {
        public const int Rate = 44100;                 // частота отсчётов, Гц

        public bool HasSound { get { return _voices.Count > 0; } }

        readonly List<Voice> _voices = new List<Voice>();
        /// <summary>
        /// _tPrev is the engine time of the previous Feed; _sample is the index of the next sample
        /// to emit, counted at Rate from time zero.
        /// </summary>
        double _tPrev;
        long _sample;
        /// <summary>
        /// Reset does not clear Peak, so it keeps the largest value seen.
        /// </summary>
        public double Peak;                             // наибольший уровень до лимитера
        public double Volume = 0.35;                   // общая громкость всех источников
        public const double Ceiling = 0.5;             // потолок выходного сигнала
        const double LimitLevel = 0.4;                 // порог лимитера
        const double FadeIn = 0.3;                    // плавное нарастание после старта, с

        double _env;                                   // огибающая лимитера
        double _startTime;                            // начало нарастания громкости

        enum Kind { Electric, Buzzer, Bell, Siren }

        sealed class Voice
        {
            public Kind Kind;
            public BenchPart Part;
            public int A, B;            // контакты «плюс — минус»
            public Inductor Coil;       // для электрического — ток катушки
            public double Prev, Now;    // за этот и прошлый проход
            public double HpX, HpY;     // фильтр высоких частот
            public double Phase;        // накапливается независимо, чтобы частота
                                        // была постоянной, когда ток ушёл в ноль
            public double Vref = 1, R = 1;   // опорное напряжение и сопротивление катушки
        }

        public SoundTap(BenchModel m)
        {
            foreach (BenchPart p in m.Parts)
            {
                if (p.Indicator != Indicator.Sound || p.Component == null) continue;
                string id = p.Component.SymbolId;
                Voice v = new Voice { Part = p };
                int a, b;
                // A missing pin leaves its node number at 0.
                p.PinNodes.TryGetValue("1", out a);
                p.PinNodes.TryGetValue("2", out b);
                v.A = a; v.B = b;
                if (id == "snd-buzzer") v.Kind = Kind.Buzzer;
                else if (id == "snd-bell") v.Kind = Kind.Bell;
                else if (id == "snd-siren") v.Kind = Kind.Siren;
                else
                {
                    v.Kind = Kind.Electric;
                    double r = Ohms(p);
                    // Rated power comes from a W token in the part's value text; "8 Ом 0,5 Вт"
                    // gives 0.5.
                    double pw = SimValue.ParseUnit(p.Component.Value, "W", 0);
                    if (id == "snd-headphones")
                    {
                        // мощность по умолчанию: высокоомные — 1 мВт, остальные — 10 мВт
                        if (pw <= 0) pw = r > 500 ? 0.001 : 0.01;
                    }
                    else if (id == "snd-piezo") { r = 1; pw = 0; }
                    else if (pw <= 0) pw = 0.5;
                    // Vref is the peak voltage at rated power, sqrt(2PR): 0.5 W into 8 Ω gives
                    // about 2.83 V, so rated drive maps to roughly ±1. Piezo uses a fixed 10 V
                    // scale.
                    v.Vref = id == "snd-piezo" ? 10 : Math.Sqrt(2 * pw * r);
                    // Only the first inductor is used; without one, Feed falls back to the voltage
                    // between pins 1 and 2.
                    if (id != "snd-piezo")
                        foreach (SimElement e in p.Elements) { Inductor ind = e as Inductor; if (ind != null) { v.Coil = ind; v.R = r; break; } }
                }
                _voices.Add(v);
            }
        }

        /// <summary>
        /// Winding resistance of the first inductor, never below 1 Ω so Vref stays above zero; 8 Ω
        /// when the part has no inductor.
        /// </summary>
        static double Ohms(BenchPart p)
        {
            foreach (SimElement e in p.Elements) { Inductor i = e as Inductor; if (i != null) return Math.Max(1, i.Rs); }
            return 8;
        }

        /// <summary>Сброс при старте симуляции: фильтр свежий, поток считаем с t.</summary>
        public void Reset(double t)
        {
            _tPrev = t;
            // The first sample falls at or after t; t = 0.001 s gives 44.1, rounded up to index
            // 45.
            _sample = (long)Math.Ceiling(t * Rate);
            _startTime = t;
            _env = 0;
            foreach (Voice v in _voices) { v.Prev = v.Now = v.HpX = v.HpY = 0; v.Phase = 0; }
        }

        /// <summary>Снять значения после шага движка и выдать отсчёты звука
        /// до текущего момента, интерполируя между прошлым и текущим шагом.
        /// Если время пошло назад — начать заново.</summary>
        public void Feed(BenchSession s, Action<float> emit)
        {
            double t = s.Engine.Time;
            SimContext c = s.Ctx;
            foreach (Voice v in _voices)
            {
                v.Prev = v.Now;
                // Coil current times winding resistance, divided by Vref, puts the winding voltage
                // on the same ±1 scale as the voltage path.
                if (v.Kind == Kind.Electric && v.Coil != null) v.Now = v.Coil.ReadCurrent(c) * v.R / v.Vref;
                else if (v.Kind == Kind.Electric)
                    v.Now = (s.NodeVoltage(v.A) - s.NodeVoltage(v.B)) / v.Vref;
                else
                {
                    // Synthesized kinds use the current's magnitude as a 0 to 1 loudness: 25 mA
                    // saturates a buzzer, 100 mA a bell or siren.
                    double cur = v.Part.Main != null ? Math.Abs(v.Part.Main.ReadCurrent(c)) : 0;
                    double full = v.Kind == Kind.Buzzer ? 0.025 : 0.1;
                    v.Now = Math.Min(1, cur / full);
                }
            }
            // Reset discards the readings just taken, and this call emits nothing.
            if (t < _tPrev) { Reset(t); return; }
            double dt = t - _tPrev;
            // Emits every sample at or before t; a step shorter than one sample period emits none,
            // but _tPrev still advances.
            while (_sample <= (long)Math.Floor(t * Rate))
            {
                double ts = (_sample) / (double)Rate;
                // fr places the sample between the previous step and t: _tPrev 0.010, t 0.011 and
                // ts 0.0105 give fr 0.5. A zero-length step uses the newest reading.
                double fr = dt > 0 ? (ts - _tPrev) / dt : 1;
                if (fr < 0) fr = 0; else if (fr > 1) fr = 1;
                double sum = 0;
                foreach (Voice v in _voices)
                {
                    double x = v.Prev + (v.Now - v.Prev) * fr;
                    double y;
                    switch (v.Kind)
                    {
                        case Kind.Electric:
                            // First-order high-pass, so a steady current is silent and only
                            // changes are heard.
                            y = x - v.HpX + 0.99715 * v.HpY;      // срез ~20 Гц
                            v.HpX = x; v.HpY = y;
                            break;
                        case Kind.Buzzer:
                            v.Phase += 2700.0 / Rate;
                            y = Smooth.Step(x, 0.2, 0.03) * 0.6 * Math.Sign(Math.Sin(2 * Math.PI * v.Phase)); // прямоугольник 2,7 кГц
                            break;
                        case Kind.Bell:
                            // удары 20 раз в секунду, каждый с затухающим тоном и обертоном
                            double e = ts * 20 % 1;
                            // e is the position within the current 50 ms strike, from 0 to 1;
                            // exp(-6e) decays each strike to about 0.25 % of its start. The
                            // overtone at 2.76 times the base is weighted by 0.4.
                            v.Phase += 1150.0 / Rate;
                            y = Smooth.Step(x, 0.2, 0.03) * 0.7 * Math.Exp(-e * 6) *
                                (Math.Sin(2 * Math.PI * v.Phase) + 0.4 * Math.Sin(2 * Math.PI * v.Phase * 2.76));
                            break;
                        default:
                            double f = 950 + 350 * Math.Sin(2 * Math.PI * ts / 1.6);   // плавающий тон 600–1300 Гц с периодом 1,6 с
                            v.Phase += f / Rate;
                            y = Smooth.Step(x, 0.2, 0.03) * 0.6 * Math.Sin(2 * Math.PI * v.Phase);
                            break;
                    }
                    sum += y;
                }
                // Peak is measured after Volume but before Protect.
                sum = sum * Volume;
                if (Math.Abs(sum) > Peak) Peak = Math.Abs(sum);
                emit((float)Protect(sum, ts));
                _sample++;
            }
            _tPrev = t;
        }

        // плавное нарастание после старта, лимитер и мягкое ограничение
        double Protect(double x, double ts)
        {
            // Fade-in gain goes from 0 to 1 over FadeIn seconds, shaped as 3u²−2u³ so it starts
            // and ends with zero slope.
            double up = Math.Min(1, Math.Max(0, (ts - _startTime) / FadeIn));
            up = up * up * (3 - 2 * up);
            x *= up;                                      // без щелчка при старте
            double abs = Math.Abs(x);
            _env = abs > _env ? abs : _env * 0.99995;     // запуск мгновенный, отпускание медленное
            // Example: an envelope of 0.8 gives k = 0.5, so x = 0.8 becomes 0.4 and the output is
            // 0.5·tanh(0.8) ≈ 0.33; the output magnitude always stays below Ceiling.
            double k = _env > LimitLevel ? LimitLevel / _env : 1;
            return Ceiling * Math.Tanh(x * k / Ceiling);
        }

        /// <summary>Записать отсчёты в WAV: 16 бит, моно.</summary>
        public static void SaveWav(string path, IList<float> samples)
        {
            using (FileStream fs = File.Create(path))
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                // Standard 44-byte PCM header: RIFF size is 36 plus the data bytes, then a 16-byte
                // fmt chunk with format 1, one channel, Rate samples per second, Rate×2 bytes per
                // second, 2-byte blocks and 16 bits.
                int sz = samples.Count * 2;
                bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                bw.Write(36 + sz);
                bw.Write(Encoding.ASCII.GetBytes("WAVE"));
                bw.Write(Encoding.ASCII.GetBytes("fmt "));
                bw.Write(16);
                bw.Write((short)1);
                bw.Write((short)1);
                bw.Write(Rate);
                bw.Write(Rate * 2);
                bw.Write((short)2);
                bw.Write((short)16);
                bw.Write(Encoding.ASCII.GetBytes("data"));
                bw.Write(sz);
                // Each sample is clamped to ±1 and scaled to ±32767; File.Create replaces any
                // existing file.
                foreach (float v in samples)
                    bw.Write((short)Math.Round(Math.Max(-1f, Math.Min(1f, v)) * 32767));
            }
        }
    }
}
