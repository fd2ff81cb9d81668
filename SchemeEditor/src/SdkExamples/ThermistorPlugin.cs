/*
 * Adds an NTC thermistor to the "res-ntc" handler chain. Build takes parts whose "Модель" is "SDK"
 * in any letter case and hands every other part to the saved handler. For its own parts it creates
 * an NtcElement, with R25 from the part value and B from the "B" field. The element recomputes its
 * resistance from ambient temperature on every evaluation and every current reading.
 */
using System;
using SchemeEditor.Sim;

namespace SdkExamples
{
    /// <summary>
    /// SDK-расширение. NTC-термистор: «Модель» = «SDK», R25 — в «Номинал»,
    /// B-константа — в реквизите «B» (по умолчанию 3950 К). Сопротивление на
    /// каждом шаге считается экспонентной формулой R(T) = R25·exp(B·(1/T −
    /// 1/298.15 К)) от температуры среды, ток через элемент — закон Ома.
    /// </summary>
    public sealed class ThermistorPlugin : IBenchPlugin
    {
        /// <summary>
        /// Прежний обработчик модели «res-ntc» — сюда попадает всё, что
        /// не «SDK».
        /// </summary>
        static Func<PartBuild, bool> _previous;
        public string Name { get { return "Пример SDK: термистор"; } }
        public void Register()
        {
            _previous = SimRegistry.CurrentOverride("res-ntc");
            SimRegistry.Override("res-ntc", Build);
        }
        static bool Build(PartBuild b)
        {
            if (b.Field("Модель").Trim().ToUpperInvariant() != "SDK")
                return _previous != null && _previous(b);
            var t = b.Add(new NtcElement(b.Pin("1"), b.Pin("2")));
            // 10000 is the fallback handed to SimValue.Parse along with the part's value text.
            t.R25 = SimValue.Parse(b.Value, 10000);
            double k;
            // An unparsable, zero or negative B falls back to 3950.
            t.B = double.TryParse(b.Field("B").Trim(), out k) && k > 0 ? k : 3950;
            SimRegistry.Box(b, "термистор NTC (пример SDK)",
                "R = R25·exp(B·(1/T − 1/298 К)), R25 = " + SimValue.Ohms(t.R25) +
                ", B = " + t.B);
            return true;
        }
    }

    /// <summary>Сопротивление считается на каждом шаге от температуры среды.</summary>
    public sealed class NtcElement : BehavioralElement
    {
        public double R25 = 10000, B = 3950;
        public NtcElement(int a, int b) { Pins = new[] { a, b }; }
        public double Resistance(SimContext c)
        {
            // Celsius is converted to kelvin. At 25 °C, t = 298.15, so the exponent is zero and R
            // equals R25. At 50 °C, t = 323.15: 1/t − 1/298.15 ≈ −0.000259, times 3950 gives
            // −1.025, and exp of that is about 0.359, so 10 kΩ falls to roughly 3.59 kΩ.
            var t = c.Env.TemperatureC + 273.15;
            return R25 * Math.Exp(B * (1.0 / t - 1.0 / 298.15));
        }
        protected override void Eval(SimContext c, double[] v, double[] i)
        {
            // This uses the same sign convention as a plain resistor: current enters pin a and
            // leaves pin b, with the resistance taken at the current temperature.
            var current = (v[0] - v[1]) / Resistance(c);
            i[0] = current;
            i[1] = -current;
        }
        public override double ReadCurrent(SimContext c) { return (c.V(Pins[0]) - c.V(Pins[1])) / Resistance(c); }
        public override double ReadVoltage(SimContext c) { return c.V(Pins[0]) - c.V(Pins[1]); }
    }
}
