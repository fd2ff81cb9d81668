/*
 * Emulates an eight-pin chip that blinks one output. Build claims "ic-dip8" parts whose "Эмулятор"
 * field is "мигалка", ignoring case, and defers every other part to the previously registered
 * handler. For its own parts it adds a supply load between pins 8 and 4, a BlinkerDevice, and
 * emulated pins 5 and 6 wired to that device. The device sets pin modes in Start, derives the
 * output from absolute time in RunTo while counting rising edges, and writes the count in
 * SaveDump.
 */
using System;
using SchemeEditor.Sim;
using SchemeEditor.Sim.Emu;

namespace SdkExamples
{
    /// <summary>
    /// Пример эмулятора из SDK. Микросхема с реквизитом
    /// «Эмулятор» = «мигалка»: вывод 5 мигает с периодом из реквизита
    /// «Период» (мс), вывод 6 останавливает мигание, если замкнуть к земле.
    /// </summary>
    public sealed class BlinkerPlugin : IBenchPlugin
    {
        static Func<PartBuild, bool> _previous;
        public string Name { get { return "Пример SDK: мигалка"; } }
        public void Register()
        {
            _previous = SimRegistry.CurrentOverride("ic-dip8");
            SimRegistry.Override("ic-dip8", Build);
        }
        static bool Build(PartBuild b)
        {
            if (b.Field("Эмулятор").Trim().ToLowerInvariant() != "мигалка")
                return _previous != null && _previous(b);
            var rail = b.Pin("8");
            var gnd = b.Pin("4");
            var load = b.Add(new PowerLoad(rail, gnd));
            load.Current = 0.002;
            load.Vmin = 2.7;
            b.Part.Main = load;
            b.Part.SupplyPins.Add(rail);
            b.Part.SupplyPins.Add(gnd);
            b.Part.Limits.MinSupply = 2.7;
            b.Part.Limits.MaxSupply = 5.5;

            double ms;
            // A missing or unparsable period, or one below 10, becomes 500 ms. For example, "5"
            // turns into 500, and "200" stays 200, which gives the device a half-period of 0.1 s.
            if (!double.TryParse(b.Field("Период").Trim(), out ms) || ms < 10) ms = 500;
            var dev = b.Add(new BlinkerDevice(b.Des, ms / 1000.0));
            dev.Rail = rail;
            dev.Gnd = gnd;
            dev.Helper = true;
            dev.DumpEnvVar = "SCHEMEEDITOR_BLINK_DUMP";
            // Out and Hold must be set before the device starts, because Start assigns their modes
            // and RunTo reads Hold and drives Out.
            dev.Out = AddPin(b, dev, 5, rail, gnd);
            dev.Hold = AddPin(b, dev, 6, rail, gnd);
            SimRegistry.Box(b, "мигалка (пример SDK)",
                "эмулятор из SDK: вывод 5 мигает раз в " + ms + " мс, вывод 6 к земле — стоп");
            return true;
        }
        static EmuPin AddPin(PartBuild b, BlinkerDevice dev, int number, int rail, int gnd)
        {
            // The pin number, as text, selects the net this emulated pin connects to; every pin
            // shares the part's rail and ground.
            var n = b.Pin(number.ToString());
            var p = b.Add(new EmuPin(number, number.ToString(), n, rail, gnd,
                EmuPinProfile.Avr, "blink"));
            p.Helper = true;
            p.Title = EmuFirmware.NetTitle(b, n);
            dev.PinList.Add(p);
            return p;
        }
    }

    public sealed class BlinkerDevice : EmuDevice
    {
        /// <summary>
        /// Half of the period, in seconds; it sets both the toggle phase and the step limit.
        /// </summary>
        readonly double _half;
        public EmuPin Out, Hold;
        bool _on;
        public int Blinks;

        public BlinkerDevice(string designator, double period) : base(designator)
        {
            _half = period / 2.0;
        }
        protected override bool Start(out string error)
        {
            error = null;
            Out.Mode = EmuPinMode.Output;
            Out.Duty = 0;
            Hold.Mode = EmuPinMode.PullUp;
            Blinks = 0;
            _on = false;
            Notes.Enqueue("мигалка запущена, полупериод " + (_half * 1000).ToString() + " мс");
            return true;
        }
        protected override void RunTo(double seconds, SimContext c)
        {
            // Hold is pulled up in Start, so a level of 0 means it is tied to ground. Output is
            // then forced low and _on is cleared, so the next "on" phase after release counts as a
            // new blink.
            if (Hold.Level == 0)
            {
                Out.Duty = 0;
                _on = false;
                return;
            }
            // The phase comes from absolute time, not from earlier calls. With a half-period of
            // 0.25 s, t = 0.3 gives floor 1, which is odd, so the output is on; t = 0.6 gives 2,
            // which is even, so it is off.
            var on = ((long)Math.Floor(seconds / _half)) % 2 == 1;
            // Only off-to-on transitions are counted, so repeated calls within one "on" phase add
            // nothing.
            if (on && !_on) Blinks++;
            _on = on;
            Out.Duty = on ? 1 : 0;
        }
        /// <summary>
        /// Steps are limited to a twentieth of the half-period, for example 12.5 ms for a 500 ms
        /// period, so no toggle falls far between steps.
        /// </summary>
        protected override double StepLimit { get { return _half / 20.0; } }
        protected override void SaveDump(string folder)
        {
            EmuDump.Write(System.IO.Path.Combine(folder, Designator + ".blinks.txt"),
                "вспышек: " + Blinks);
        }
    }
}
