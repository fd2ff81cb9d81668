/*
 * Adds a resistor model to the bench by chaining onto the "res-fixed" build handler. Register
 * saves whichever handler was installed and puts Build in its place. Build handles only parts
 * whose "Модель" field is "Шаблон" and passes every other part to the saved handler. MyResistor
 * then applies Ohm's law between its two pins.
 */
using System;
using SchemeEditor.Sim;

namespace MyPlugins
{
    /// <summary>
    /// Пример расширения: резистор для деталей «res-fixed» с реквизитом
    /// «Модель» = «Шаблон».
    /// </summary>
    public sealed class MyPlugin : IBenchPlugin
    {
        static Func<PartBuild, bool> _previous;
        public string Name { get { return "Мой плагин"; } }
        public void Register()
        {
            // Read before Override, so the saved handler is the one that was in place before this
            // plugin; if none, unmatched parts simply report false.
            _previous = SimRegistry.CurrentOverride("res-fixed");
            SimRegistry.Override("res-fixed", Build);
        }
        /// <summary>
        /// «Модель» = «Шаблон» — наш резистор, остальное — прежний
        /// разбор или встроенное правило, если и оно есть.
        /// </summary>
        static bool Build(PartBuild b)
        {
            if (b.Field("Модель").Trim() != "Шаблон")
                return _previous != null && _previous(b);
            // 1000 is the fallback value handed to SimValue.Parse along with the part's value
            // text.
            var value = SimValue.Parse(b.Value, 1000);
            var r = new MyResistor(b.Pin("1"), b.Pin("2"), value);
            b.Add(r);
            SimRegistry.Box(b, "резистор из шаблона плагина", "R = " + SimValue.Ohms(value));
            return true;
        }
    }

    public sealed class MyResistor : BehavioralElement
    {
        readonly double _r;
        public MyResistor(int a, int b, double r)
        {
            Pins = new[] { a, b };
            _r = r;
        }
        protected override void Eval(SimContext c, double[] v, double[] i)
        {
            // The current into pin a is (v[0] − v[1]) / R; for example, 5 V across 1000 Ω gives
            // 0.005 A. Pin b gets the negative, so the two currents always sum to zero.
            var current = (v[0] - v[1]) / _r;
            i[0] = current; i[1] = -current;
        }
        public override double ReadCurrent(SimContext c) { return (c.V(Pins[0]) - c.V(Pins[1])) / _r; }
        public override double ReadVoltage(SimContext c) { return c.V(Pins[0]) - c.V(Pins[1]); }
    }
}
