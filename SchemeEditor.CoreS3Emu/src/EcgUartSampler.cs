/*
 * Turns the electrode voltage, or a synthetic heartbeat from the bench's HumanModel, into 11-byte
 * serial packets at a fixed 125 Hz and queues them on the shared EmuBus under the TXD node. Setup
 * fetches the circuit's bus, and InitTransient resets the detector state. Accept, in transient
 * mode only, emits every packet whose scheduled time has passed. Each sample goes through Sample,
 * which tracks peaks, derives beats per minute from recent RR intervals and encodes the packet.
 */
using System;
using System.Collections.Generic;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>Модуль ЭКГ (UART): при питании 5 В шлёт 125 раз в секунду по линии TXD пакет из 11 байт:
    /// AA 04 MSB LSB 00 00 00 00 PULSE HR EF, где PULSE = 1, если HR > 0.
    /// Сигнал — напряжение между электродами LA и RA или, если на стенде есть человек и электроды подключены, его ЭКГ.</summary>
    public sealed class EcgUartSampler : SchemeEditor.Sim.SimElement
    {
        public int V5, Gnd, Txd, Ra, La;
        public bool LeadsWired;                                            // подключены ли электроды RA и LA
        public const double Rate = 125.0;                                  // Гц, частота пакетов модуля
        private EmuBus _bus; private double _next;
        private double _prev, _prev2; private int _hr;
        /// <summary>
        /// Counts the packets sent since the last InitTransient.
        /// </summary>
        public int Packets;

        public override void Setup(SchemeEditor.Sim.SimCircuit c) { _bus = EmuBus.For(c); }
        public override void Stamp(SchemeEditor.Sim.SimContext c) { }

        public override void InitTransient(SchemeEditor.Sim.SimContext c, bool fromOperatingPoint)
        { _next = 0; _lastPeak = -1; _prev = _prev2 = 0; _peak = 0.0001; _rr.Clear(); _amp.Clear(); _hr = 0; Packets = 0; }

        public override void Accept(SchemeEditor.Sim.SimContext c)
        {
            if (c.Mode != SchemeEditor.Sim.SimMode.Transient) return;
            // Packets are scheduled at exact 8 ms slots, independent of the solver step. If the
            // first Accept comes at 20 ms, packets for 0, 8 and 16 ms are sent and _next becomes
            // 24 ms.
            while (_next <= c.Time)
            {
                double t = _next; _next += 1.0 / Rate;
                // _next is already advanced, so an unpowered slot is skipped rather than deferred,
                // and no backlog builds up.
                if (c.V(V5) - c.V(Gnd) < 4.2) continue;                    // модуль обесточен или сел
                double wire = LeadsWired ? c.V(La) - c.V(Ra) : 0;         // электроды не подключены — 0
                // The human's signal replaces v only, while the raw wire voltage still goes to
                // Sample for contact detection.
                double v = _bus.Human != null && LeadsWired ? Heart(_bus.Human) : wire;
                Sample(v, wire, t);
            }
        }

        /// <summary>ЭКГ человека: сумма гауссовых волн по фазе сердечного цикла; амплитуда R-зубца зависит от дыхания.</summary>
        double Heart(HumanModel h)
        {
            double dt = 1.0 / Rate;
            double b = h.AdvanceBreath(dt);
            // The phase advances by rate/60/125 per packet. At 72 bpm that is 0.0096, so one cycle
            // spans about 104 packets.
            _hp += dt * h.InstantHeartRate(b) / 60.0;
            double fr = _hp - Math.Floor(_hp);
            double e = 1.0 + h.EdrFactor(b);
            // Five Gaussian bumps at phases 0.18 to 0.55 make up the beat, and only the one at
            // 0.31 is scaled by e. The sum is then scaled by 0.001.
            double s = 0.15 * G(fr, 0.18, 0.025) - 0.10 * G(fr, 0.29, 0.008) + e * G(fr, 0.31, 0.010)
                     - 0.25 * G(fr, 0.33, 0.010) + 0.30 * G(fr, 0.55, 0.040);
            return 0.001 * s;
        }
        static double G(double x, double mu, double sg) { double z = (x - mu) / sg; return Math.Exp(-z * z / 2); }

        void Sample(double v, double wire, double t)
        {
            _amp.Add(Math.Abs(wire));
            // The window holds 250 |wire| values, and contact needs a maximum above 0.1 mV within
            // it, even when v comes from the human.
            if (_amp.Count > 250) _amp.RemoveAt(0);                       // 2 с при 125 Гц
            double am = 0; foreach (double a in _amp) if (a > am) am = a;
            bool contact = am > 0.0001;                                    // контакт электродов

            // The envelope decays by 0.5 % per sample, and a peak must exceed 60 % of it.
            _peak = Math.Max(_peak * 0.995, Math.Abs(v));                  // огибающая пиков
            // локальный максимум по трём отсчётам
            bool max = _prev > _prev2 && _prev >= v && _prev > 0.6 * _peak;
            if (max && (_lastPeak < 0 || t - _lastPeak > 0.25))            // не чаще раза в 0,25 с
            {
                if (_lastPeak >= 0)
                {
                    double rr = t - _lastPeak;                             // интервал RR
                    // Only RR intervals between 0.3 and 2.0 s are kept, which is 30 to 200 bpm,
                    // and at most the last four.
                    if (rr > 0.3 && rr < 2.0) { _rr.Add(rr); if (_rr.Count > 4) _rr.RemoveAt(0); }
                }
                _lastPeak = t;
            }
            _prev2 = _prev; _prev = v;
            if (_lastPeak >= 0 && t - _lastPeak > 3.0) _rr.Clear();       // пиков нет 3 с — сброс
            double avg = 0; foreach (double rr in _rr) avg += rr;
            // For example, intervals of 0.8, 0.8, 0.85 and 0.75 s average 0.8 s and give 75 bpm.
            // Fewer than two intervals, or no contact, gives 0.
            _hr = contact && _rr.Count >= 2 ? (int)Math.Round(60.0 / (avg / _rr.Count)) : 0;

            // One millivolt maps to about 2048 + 1365 = 3413. Inputs beyond about ±1.5 mV clip at
            // 0 or 4095.
            int word = (int)Math.Round(2048 + v * 1100.0 / 3.3 * 4096);    // 12-битный отсчёт вокруг середины шкалы
            word = Math.Max(0, Math.Min(4095, word));
            byte pulse = (byte)(_hr > 0 ? 1 : 0);
            // The sample goes high byte first, and HR is capped at 255.
            byte[] pk = { 0xAA, 0x04, (byte)(word >> 8), (byte)word, 0, 0, 0, 0, pulse, (byte)Math.Min(255, _hr), 0xEF };
            _bus.Send(Txd, pk); Packets++;
        }

        double _lastPeak = -1, _peak = 0.0001;
        readonly List<double> _rr = new List<double>(), _amp = new List<double>();
        /// <summary>
        /// InitTransient does not reset _hp, so the heart phase carries over between runs.
        /// </summary>
        double _hp;
    }
}
