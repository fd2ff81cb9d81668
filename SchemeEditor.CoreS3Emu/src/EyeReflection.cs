/*
 * Models infrared light reflected from an eye onto a phototransistor as an extra collector–emitter
 * current. Setup registers each instance on the circuit's shared EmuBus. InitTransient reads that
 * bus for the element's ordinal side and whether a human model and IR LEDs exist. Eval then turns
 * the bus's IR current and eye position at the current time into pin currents.
 */
using System;
using SchemeEditor.Sim;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>
    /// Отражение ИК-подсветки от глаза: фототранзистор получает добавочный ток,
    /// пропорциональный току ИК-светодиодов и зависящий от положения глаза.
    /// </summary>
    public sealed class EyeReflection : BehavioralElement
    {
        public PhotoTransistor Photo;

        EmuBus _bus;

        /// <summary>+1 для чётных по порядку глаз, −1 для нечётных.</summary>
        int _side;
        bool _active;

        public const double Coupling = 0.012;

        public const double Swing = 0.08;

        /// <summary>
        /// Negative means not yet captured. The photo current seen on the first transient init is
        /// kept here, so later inits restore the same value instead of shrinking it again.
        /// </summary>
        double _ambient = -1;

        public EyeReflection(int collector, int emitter) { Pins = new[] { collector, emitter }; }

        public override void Setup(SimCircuit c)
        {
            _bus = EmuBus.For(c);
            if (!_bus.Eyes.Contains(this)) _bus.Eyes.Add(this);
        }

        public override void InitTransient(SimContext c, bool fromOperatingPoint)
        {
            // Alternate registered instances take opposite signs, so eye movement raises one
            // sensor's current and lowers its neighbour's.
            _side = (_bus.Eyes.IndexOf(this) % 2 == 0) ? 1 : -1;
            _active = _bus.Human != null && _bus.IrLeds.Count > 0;
            if (Photo != null)
            {
                if (_ambient < 0) _ambient = Photo.MaxPhotoCurrent;
                // While reflection drives the sensor, its own photo current is cut to one
                // fiftieth, for example 1 mA becomes 20 µA.
                Photo.MaxPhotoCurrent = _active ? _ambient / 50 : _ambient;
            }
        }

        protected override void Eval(SimContext c, double[] v, double[] i)
        {
            double iIr = 0.0;
            if (_active)
            {
                double eye = _bus.Human.EyeAt(c.Time);
                // Example: with IR current 0.05 A, side +1 and eye 1, this gives 0.012 × 0.05 ×
                // 1.08 = 0.000648 A.
                iIr = Coupling * _bus.IrCurrent * (1.0 + _side * Swing * eye);
            }
            double vce = v[0] - v[1];
            // The current falls to zero when collector–emitter voltage is zero or negative and
            // rises smoothly with it; at 0.12 V it is about 63% of iIr.
            double k = iIr * (1.0 - Math.Exp(-Math.Max(0.0, vce) / 0.12));
            i[0] = k; i[1] = -k;
        }

        public override double ReadCurrent(SimContext c) { return PinCurrents(c)[0]; }

        public override double ReadVoltage(SimContext c)
        {
            return c.V(Pins[0]) - c.V(Pins[1]);
        }
    }
}
