/*
 * Models I2C devices the emulated firmware talks to; each module has an address and answers a
 * transfer of bytes written and bytes expected back. The pulse-oximeter module keeps a 256-byte
 * register file and a 32-sample FIFO. Its element advances it on every accepted transient step,
 * producing samples at the configured rate from the HumanModel's heart rate, while Transfer reads
 * and writes the same state under one lock. Elements register themselves on the circuit's EmuBus
 * in Setup, and an LED tap records a diode's current there.
 */
using System;
using System.Collections.Generic;
using SchemeEditor.Sim;

namespace SchemeEditor.CoreS3Emu
{
    // =======================================================================
    // I2C units plugged into the Grove ports
    // =======================================================================
    public abstract class I2cModule
    {
        public int Sda = -1, Scl = -1;
        public string Title = "";
        public int Address;                       // 7-bit address
        public bool Changed;                      // registers touched since the last look
        /// <summary>The code's transmission: <paramref name="w"/> is what it writes, <paramref name="r"/>
        /// is what it expects back. Returns the transfer status, 0 on success.</summary>
        public abstract int Transfer(SimContext c, byte[] w, byte[] r);
        public abstract bool Powered(SimContext c);
    }

    /// <summary>PbHub — the I2C hub with six channels.</summary>
    public sealed partial class PbHubModule : I2cModule
    {
        public readonly M5I2cUnit Unit;
        public PbHubModule(M5I2cUnit u)
        {
            Unit = u; Sda = u.Sda; Scl = u.Scl;
            Address = u.Address > 0 ? u.Address : 0x61;
            Title = u.Designator + " PbHub";
        }
        public override bool Powered(SimContext c) { return Unit.Powered(c); }

        // each channel has its own block of 16 registers
        private static readonly int[] Base = { 0x40, 0x50, 0x60, 0x70, 0x80, 0xA0 };
        /// <summary>
        /// 0x53 decodes to channel 1, function 3; 0x90 falls in the gap between the 0x80 and 0xA0
        /// blocks and returns false.
        /// </summary>
        private static bool Decode(int reg, out int ch, out int fn)
        {
            ch = fn = -1;
            for (int i = 0; i < Base.Length; i++)
                if (reg >= Base[i] && reg < Base[i] + 16) { ch = i; fn = reg - Base[i]; return true; }
            return false;
        }
    }

    /// <summary>MAX30102 pulse oximeter, driven off the night model.</summary>
    public sealed class Max30102Module : I2cModule
    {
        // registers of the real chip
        private readonly byte[] _reg = new byte[256];
        private readonly System.Collections.Generic.Queue<int[]> _fifo = new System.Collections.Generic.Queue<int[]>();
        /// <summary>
        /// _rd is the FIFO read pointer, 0–31, and _ovf the overflow count, kept at 31 or below;
        /// _next is the time of the next sample and _hp the accumulated heartbeats.
        /// </summary>
        private int _rd, _ovf;
        private double _next = -1, _hp;
        private readonly object _lock = new object();   // guards the registers and the FIFO
        public HumanModel Human;
        public int V5 = -1, Gnd = -1;   // supply rails; unset means always powered

        public Max30102Module()
        {
            Address = 0x57;
            Title = "MAX30102";
            Reset();
        }
        private void Reset()
        {
            Array.Clear(_reg, 0, _reg.Length);
            _reg[0xFE] = 0x03; _reg[0xFF] = 0x15;   // revision, part ID
            _fifo.Clear(); _rd = 0; _ovf = 0;
        }
        /// <summary>
        /// With V5 set, powered means at least 1.7 between the V5 and Gnd nodes.
        /// </summary>
        public override bool Powered(SimContext c) { return V5 < 0 || c.V(V5) - c.V(Gnd) >= 1.7; }

        /// <summary>
        /// Mode bits 0–2 of register 0x09: 3 or 7 give two channels, 2 gives one, anything else
        /// none, so nothing is produced after Reset.
        /// </summary>
        private int Leds { get { int m = _reg[0x09] & 0x07; return m == 3 || m == 7 ? 2 : m == 2 ? 1 : 0; } }
        private double Rate
        {
            get
            {
                int[] hz = { 50, 100, 200, 400, 800, 1000, 1600, 3200 };
                int[] avg = { 1, 2, 4, 8, 16, 32, 32, 32 };
                // Sample rate from bits 2–4 of 0x0A divided by averaging from bits 5–7 of 0x08:
                // 0x0A = 0x27 picks 100 Hz and 0x08 = 0x40 averages 4, giving 25 samples per
                // second; all-zero registers give 50.
                return (double)hz[(_reg[0x0A] >> 2) & 7] / avg[(_reg[0x08] >> 5) & 7];
            }
        }

        /// <summary>Called by the element on every accepted step: fills the FIFO at the chip's own rate.</summary>
        public void Advance(SimContext c)
        {
            lock (_lock) { AdvanceLocked(c); }
        }
        private void AdvanceLocked(SimContext c)
        {
            double now = c.Time;
            // Restarts the schedule on the first step, or when time ran back more than 1 before
            // the pending sample, so a rewind doesn't leave it waiting.
            if (_next < 0 || now < _next - 1) _next = now;
            bool on = Powered(c) && Leds > 0 && (_reg[0x09] & 0x80) == 0;
            double period = 1.0 / Rate;
            int guard = 0;
            // One sample per period up to now, at most 4000 per call; while off, time still
            // advances but nothing is queued.
            while (_next <= now && guard++ < 4000)
            {
                _next += period;
                if (!on) continue;
                // the pulse at the model's heart rate
                double bpm = Human != null ? Human.HeartRate : 60;
                // Heart rate is floored at 30 bpm; the fractional part of the beat count places
                // the sample in the cardiac cycle.
                _hp += period * Math.Max(30, bpm) / 60.0;
                double phase = _hp - Math.Floor(_hp);
                // systole peak + a weak dicrotic wave; the infrared dips deeper than the red
                double pulse = Math.Exp(-Math.Pow((phase - 0.15) / 0.06, 2)) + 0.35 * Math.Exp(-Math.Pow((phase - 0.45) / 0.08, 2));
                // Baselines grow with the LED amplitude registers and stop at 250000: 0x0D = 36
                // gives 128000, which dips to about 126720 at the pulse peak.
                double IRbase = Math.Min(250000, 3500.0 * _reg[0x0D] + 2000);
                double RDbase = Math.Min(250000, 3000.0 * _reg[0x0C] + 2000);
                int ir = (int)(IRbase * (1 - 0.0100 * pulse));
                int red = (int)(RDbase * (1 - 0.0052 * pulse));
                // Bit 0x10 of 0x08 picks between the two behaviours below; the overflow count
                // stops at 31.
                if (_fifo.Count >= 32)
                {
                    if ((_reg[0x08] & 0x10) == 0) { _ovf = Math.Min(31, _ovf + 1); continue; }  // overflow: data is lost
                    _fifo.Dequeue(); _rd = (_rd + 1) & 31;                                       // roll over: oldest goes
                }
                _fifo.Enqueue(Leds == 2 ? new[] { red & 0x3FFFF, ir & 0x3FFFF } : new[] { red & 0x3FFFF });
            }
        }

        public override int Transfer(SimContext c, byte[] w, byte[] r)
        {
            lock (_lock) { return TransferLocked(c, w, r); }
        }
        private int TransferLocked(SimContext c, byte[] w, byte[] r)
        {
            // An empty write does nothing; write bytes after the first go to successive registers,
            // wrapping after 0xFF, and a read then starts again from the first byte's register.
            if (w.Length == 0) return 0;
            int reg = w[0];
            for (int i = 1; i < w.Length; i++) { WriteReg(reg, w[i]); reg = (reg + 1) & 0xFF; }
            if (r.Length == 0) return 0;
            reg = w[0];
            if (reg == 0x07)   // FIFO data register auto-increments through the samples
            {
                // Each channel of a sample reads as three bytes, top two bits first, so with two
                // channels six bytes drain one sample. A sample cut short by the buffer is still
                // removed, and an empty FIFO reads as zeros.
                for (int i = 0; i < r.Length; )
                {
                    if (_fifo.Count == 0) { while (i < r.Length) r[i++] = 0; break; }
                    int[] s = _fifo.Peek();
                    for (int k = 0; k < s.Length && i < r.Length; k++)
                    {
                        if (i < r.Length) r[i++] = (byte)((s[k] >> 16) & 3);
                        if (i < r.Length) r[i++] = (byte)(s[k] >> 8);
                        if (i < r.Length) r[i++] = (byte)s[k];
                    }
                    _fifo.Dequeue(); _rd = (_rd + 1) & 31;
                }
                return 0;
            }
            for (int i = 0; i < r.Length; i++) { r[i] = ReadReg(reg); reg = (reg + 1) & 0xFF; }
            return 0;
        }
        private byte ReadReg(int reg)
        {
            switch (reg)
            {
                // Status: 0xC0 from 17 samples up, 0x40 with any, otherwise 0.
                case 0x00: return (byte)(_fifo.Count >= 17 ? 0xC0 : _fifo.Count > 0 ? 0x40 : 0x00);
                case 0x04: return (byte)((_rd + _fifo.Count) & 31);
                case 0x05: return (byte)_ovf;
                case 0x06: return (byte)_rd;
                case 0x1F: return 0x21;
                case 0x20: return 0x04;
                case 0x21: return 0x00;
                default: return _reg[reg];
            }
        }
        private void WriteReg(int reg, byte v)
        {
            switch (reg)
            {
                // Writing either pointer empties the FIFO, so the write pointer then reads back
                // equal to the read pointer.
                case 0x04: case 0x06: _fifo.Clear(); _rd = v & 31; break;   // pointers: the code rewinds the FIFO to skip stale samples
                case 0x05: _ovf = 0; break;                                 // overflow counter: write to clear
                // Bit 0x40 resets the whole chip instead of being stored, so the mode reads back
                // as 0.
                case 0x09: if ((v & 0x40) != 0) Reset(); else _reg[reg] = v; break;
                default: _reg[reg] = v; break;
            }
        }
    }

    public sealed class Max30102Element : SimElement
    {
        public readonly Max30102Module Module = new Max30102Module();
        private EmuBus _bus;
        public override void Setup(SimCircuit c)
        {
            EmuBus bus = EmuBus.For(c);
            // Added once even if Setup runs again; the bus's model may still be null here, which
            // Accept covers.
            if (!bus.I2c.Contains(Module)) bus.I2c.Add(Module);
            Module.Human = bus.Human;
            _bus = bus;
        }
        public override void Stamp(SimContext c) { }
        public override void Accept(SimContext c)
        {
            if (c.Mode != SimMode.Transient) return;
            if (Module.Human == null && _bus != null) Module.Human = _bus.Human;   // wired up after Setup
            Module.Advance(c);
        }
    }

    /// <summary>Taps the infrared LED's current for the MAX30102; a negative current reads as zero.</summary>
    public sealed class IrLedTap : SimElement
    {
        public SimElement Led;
        public double Current;
        public override void Setup(SimCircuit c)
        {
            EmuBus bus = EmuBus.For(c);
            if (!bus.IrLeds.Contains(this)) bus.IrLeds.Add(this);
        }
        public override void Stamp(SimContext c) { }
        public override void InitTransient(SimContext c, bool fromOperatingPoint) { Current = 0; }
        public override void Accept(SimContext c)
        {
            if (Led != null) Current = Math.Max(0, Led.ReadCurrent(c));
        }
    }
}
