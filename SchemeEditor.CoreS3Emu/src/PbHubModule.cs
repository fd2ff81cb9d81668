/*
 * PbHub's answer to the firmware: the first byte written names a register; Decode turns it into a
 * channel and a function of M5Stack's PbHub register map. Writes turn the channel's hub pin into an
 * output (level, PWM or servo pulse); reads turn it into an input and return its level or its
 * 12-bit ADC value against the hub's rail. LED registers are accepted and ignored. A changed output
 * sets Changed. Transfer runs on the firmware's thread while the pins are solved on the
 * simulation thread, so it works under a lock.
 */
using System;
using SchemeEditor.Sim;

namespace SchemeEditor.CoreS3Emu
{
    public sealed partial class PbHubModule
    {
        /// <summary>Номинальная частота ШИМ выхода гнезда — только для надписи режима.</summary>
        public const double NominalPwmHz = 1000;
        /// <summary>Сервоимпульс идёт с периодом 20 мс.</summary>
        public const double ServoHz = 50;
        /// <summary>Версия прошивки модуля, которую читает регистр 0xFE.</summary>
        public const byte Version = 1;
        private readonly object _lock = new object();

        public override int Transfer(SimContext c, byte[] w, byte[] r)
        {
            lock (_lock) { return TransferLocked(c, w, r); }
        }

        private int TransferLocked(SimContext c, byte[] w, byte[] r)
        {
            // What is not answered below reads back as zeros.
            Array.Clear(r, 0, r.Length);
            if (w.Length == 0) return 0;
            int reg = w[0], ch, fn;
            if (reg == 0xFE || reg == 0xFF)
            {
                if (r.Length > 0) r[0] = reg == 0xFE ? Version : (byte)Address;
                return 0;
            }
            // 0xFA (LED mode) and the gaps between the channel blocks are accepted as they are.
            if (!Decode(reg, out ch, out fn)) return 0;
            PbHubPin pin = Unit.Io[ch, fn & 1];
            if (pin == null) return 0;
            switch (fn)
            {
                case 0x00: case 0x01: if (w.Length > 1) Drive(pin, w[1] != 0 ? 1 : 0, 0); break;
                case 0x02: case 0x03: if (w.Length > 1) Drive(pin, w[1] / 255.0, NominalPwmHz); break;
                case 0x04: case 0x05:
                    Drive(pin, -1, 0);
                    if (r.Length > 0) r[0] = (byte)(pin.Volts(c) > Rail(c, pin) / 2 ? 1 : 0);
                    break;
                case 0x06:
                    Drive(pin, -1, 0);
                    double k = Rail(c, pin) > 0 ? pin.Volts(c) / Rail(c, pin) : 0;
                    int adc = (int)Math.Round(4095 * Math.Max(0, Math.Min(1, k)));
                    if (r.Length > 0) r[0] = (byte)adc;
                    if (r.Length > 1) r[1] = (byte)(adc >> 8);
                    break;
                // Servo angle 0–180° maps onto a 0.5–2.5 ms pulse; the pulse itself comes as µs, low byte first.
                case 0x0C: case 0x0D: if (w.Length > 1) Drive(pin, (500 + Math.Min(180, (int)w[1]) / 180.0 * 2000) / 20000, ServoHz); break;
                case 0x0E: case 0x0F: if (w.Length > 2) Drive(pin, (w[1] | w[2] << 8) / 20000.0, ServoHz); break;
            }
            return 0;
        }

        private static double Rail(SimContext c, PbHubPin pin) { return c.V(pin.Rail) - c.V(pin.Gnd); }

        /// <summary>Duty ≥ 0 — выход с этой долей питания, −1 — вход.</summary>
        private void Drive(PbHubPin pin, double duty, double hz)
        {
            if (pin.Duty == duty && pin.PwmHz == hz) return;
            pin.Duty = duty; pin.PwmHz = hz;
            Changed = true;
        }
    }
}
