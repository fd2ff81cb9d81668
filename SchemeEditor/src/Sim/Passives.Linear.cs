/*
 * Linear resistive parts. Resistor stamps a conductance taken from the virtual Resistance, and
 * each derived class overrides only Resistance to follow a slider position, the ambient light or
 * the temperature in c.Env. Because both Stamp and ReadCurrent call Resistance, each variant is
 * re-evaluated every time the matrix is built and every time current is read.
 */
using System;

namespace SchemeEditor.Sim
{
    /// <summary>Линейный резистор.</summary>
    public class Resistor : TwoTerminal
    {
        public double R;

        public Resistor(int a, int b, double r) { A = a; B = b; R = r; }

        public virtual double Resistance(SimContext c) { return R; }

        public override void Stamp(SimContext c)
        {
            // Resistance is floored at 1 µΩ, so a zero value cannot divide by zero and the
            // conductance is at most 1e6 S.
            c.G(A, B, 1.0 / Math.Max(1e-6, Resistance(c)));
        }

        public override double ReadCurrent(SimContext c)
        {
            return (c.V(A) - c.V(B)) / Math.Max(1e-6, Resistance(c));
        }
    }

    /// <summary>Подстроечный резистор: сопротивление между выводами A и B зависит от положения движка.</summary>
    public sealed class AdjustableResistor : Resistor, IAdjustable
    {
        public double Nominal;
        public double Position = 0.5;
        public double MinFraction = 0.01;

        public AdjustableResistor(int a, int b, double nominal) : base(a, b, nominal) { Nominal = nominal; }

        /// <summary>
        /// Positions below MinFraction are held at 1 %, so the ends never short: 10 kΩ at position
        /// 0 still gives 100 Ω.
        /// </summary>
        public override double Resistance(SimContext c) { return Nominal * Math.Max(MinFraction, Position); }

        public double Value { get { return Position; } set { Position = Math.Max(0, Math.Min(1, value)); } }
        public string AdjustCaption { get { return "сопротивление"; } }
    }

    /// <summary>Фоторезистор: сопротивление зависит от освещённости c.Env.Light.</summary>
    public sealed class PhotoResistor : Resistor
    {
        public double Dark; public double Bright;

        /// <summary>
        /// Bright is capped at 1 kΩ but never exceeds Dark.
        /// </summary>
        public PhotoResistor(int a, int b, double dark) : base(a, b, dark) { Dark = dark; Bright = Math.Min(dark, 1000); }

        public override double Resistance(SimContext c)
        {
            double l = Math.Max(0, Math.Min(1, c.Env.Light));
            // Interpolates in log space, e.g. 1 MΩ dark, 1 kΩ bright and light 0.5 give about 31.6
            // kΩ; light outside 0..1 is clamped first.
            return Math.Exp(Math.Log(Dark) * (1 - l) + Math.Log(Bright) * l);
        }
    }

    /// <summary>Термистор: NTC с B = 3950 (сопротивление растёт от холода) или PTC с резким переходом в высокое сопротивление около 90 °C.</summary>
    public sealed class Thermistor : Resistor
    {
        public double R25; public bool Ptc;

        public Thermistor(int a, int b, double r25, bool ptc) : base(a, b, r25) { R25 = r25; Ptc = ptc; }

        public override double Resistance(SimContext c)
        {
            double t = c.Env.TemperatureC;
            if (!Ptc)
            {
                // E.g. at 0 °C inv ≈ 3.07e-4 and exp(3950·inv) ≈ 3.36, so a 10 kΩ part reads about
                // 33.6 kΩ.
                double inv = 1.0 / (t + 273.15) - 1.0 / 298.15;
                return R25 * Math.Exp(3950 * inv);
            }
            // PTC: резко возрастает около 90 °C.
            return R25 * (1 + 100 * Smooth.Step(t, 90, 6));
        }
    }
}
