/*
 * Holds diode, LED and battery primitives that other files reuse, and registers sources, net
 * symbols, connectors, antennas and microphones. Battery picks internal resistance and default
 * capacity from the voltage and keywords in a fixed order, first match wins. TouchPlate creates
 * one body node per bench model on first use and connects every plate to it.
 */
using System;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.Sim
{
    public static partial class SimRegistry
    {
        internal static Diode Diode(PartBuild b, string a, string k, string kind)
        {
            // The model is chosen by value and kind; the Kind label and the note both use its
            // name.
            var m = SimParts.Diode(b.Value, kind);
            var el = b.Add(new Diode(b.Pin(a), b.Pin(k), m));
            b.Part.Kind = "диод " + m.Name;
            b.Part.ModelNote = "модель " + m.Name;
            b.Part.Limits.MaxCurrent = m.MaxCurrent;
            b.Part.Limits.MaxReverse = m.MaxReverse;
            return el;
        }

        internal static Diode Led(PartBuild b, string a, string k, bool ir)
        {
            var m = SimParts.Led(b.Value, ir);
            var el = b.Add(new Diode(b.Pin(a), b.Pin(k), m));
            b.Part.Kind = m.Name;
            b.Part.Indicator = Indicator.Led;
            b.Part.Color = m.LedColor;
            b.Part.Limits.MaxCurrent = m.MaxCurrent;
            b.Part.Limits.MaxReverse = m.MaxReverse;
            return el;
        }

        internal static VoltageSourceElement Battery(PartBuild b, string plus, string minus, double fallbackV)
        {
            double v = b.Unit("V", 0);
            if (v <= 0) v = b.Num(fallbackV, "V");
            if (v <= 0) v = fallbackV;
            double ah = b.Unit("Ah", 0);
            string s = b.Lower;

            double ri;
            // Branches are checked in order: 9 V with no capacity → 1.7 Ω, 0.5 Ah; lithium
            // keywords or 3.7 V → 0.12 Ω, 1.2 Ah; 11 V or more with ≥ 4 Ah or lead-acid keywords →
            // 12 mΩ, 7 Ah; up to 1.7 V → 0.15 Ω; up to 3.3 V → 0.3 Ω; otherwise 0.05·V/1.5, so 6 V
            // → 0.2 Ω, with 2 Ah.
            if (s.Contains("крона") || (Math.Abs(v - 9) < 0.6 && ah <= 0))
            {
                ri = 1.7; if (ah <= 0) ah = 0.5;
            }
            else if (s.Contains("lipo") || s.Contains("li-ion") || s.Contains("18650") || Math.Abs(v - 3.7) < 0.3)
            {
                ri = 0.12; if (ah <= 0) ah = 1.2;
            }
            else if (v >= 11 && (ah >= 4 || s.Contains("акк") || s.Contains("agm")))
            {
                ri = 0.012; if (ah <= 0) ah = 7;
            }
            else if (v <= 1.7)
            {
                ri = 0.15; if (ah <= 0) ah = 2;
            }
            else if (v <= 3.3)
            {
                ri = 0.3; if (ah <= 0) ah = 2;
            }
            else
            {
                ri = 0.05 * v / 1.5; if (ah <= 0) ah = 2;
            }

            var cell = b.Add(new VoltageSourceElement(b.Pin(plus), b.Pin(minus), new DcWave(v), ri));
            cell.IsBattery = true;
            cell.CapacityAh = ah;
            b.Part.IsSource = true;
            b.Part.Kind = "батарея " + SimValue.Volts(v);
            b.Part.ModelNote = "внутреннее сопротивление " + SimValue.Ohms(ri) + ", ёмкость " + SimValue.Format(ah, "А·ч");
            return cell;
        }


        private static void RegisterSources()
        {
            Reg(b => { Battery(b, "1", "2", 9); }, "battery", "src-battery");
            Reg(b => { Battery(b, "1", "2", 1.5); }, "src-cell");

            Reg(b =>
            {
                double v = b.Unit("V", 0);
                // Only exactly 0 falls back, so a negative V figure is kept; MaxCurrent comes from
                // an A figure and is 0 without one.
                if (v == 0) v = b.Num(12, "V");
                b.Add(new VoltageSourceElement(b.Pin("1"), b.Pin("2"), new DcWave(v), 0.01)).MaxCurrent = b.Unit("A", 0);
                b.Part.IsSource = true;
                b.Part.Kind = "источник постоянного напряжения " + SimValue.Volts(v);
            }, "src-dc");
            Reg(b =>
            {
                double v = b.Unit("V", 0);
                if (v == 0) v = b.Num(230, "V");
                double f = b.Unit("Hz", 50);
                // The RMS value becomes a peak: 230 V → about 325 V. Frequency defaults to 50 Hz,
                // with 0.5 Ω source resistance.
                b.Add(new VoltageSourceElement(b.Pin("1"), b.Pin("2"), new SineWave(0.0, v * Math.Sqrt(2.0), f), 0.5));
                b.Part.IsSource = true;
                b.Part.Kind = "переменное " + SimValue.Volts(v) + " " + SimValue.Hertz(f);
            }, "src-ac", "source-ac");
            Reg(b =>
            {
                double a = b.Num(1e-3, "A");
                b.Add(new CurrentSourceElement(b.Pin("1"), b.Pin("2"), new DcWave(a)));
                b.Part.Kind = "источник тока " + SimValue.Amps(a);
            }, "src-current");
            Reg(b =>
            {
                double f = b.Unit("Hz", 1000), v = b.Unit("V", 1);
                Waveform w;
                // A pulse keyword gives a square wave with period 1/f; otherwise a sine. Both have
                // 50 Ω output resistance.
                if (b.Says("меандр", "прямоуг", "square", "импульс")) w = new PulseWave(0, v, 1.0 / f);
                else w = new SineWave(0.0, v, f);
                b.Add(new VoltageSourceElement(b.Pin("1"), b.Pin("2"), w, 50));
                b.Part.IsSource = true;
                b.Part.Kind = "генератор " + SimValue.Hertz(f) + ", " + SimValue.Volts(v);
            }, "src-generator");
            Reg(b =>
            {
                double w = b.Unit("W", 0);
                if (w <= 0) w = 10;
                var pv = b.Add(new SolarPanel(b.Pin("2"), b.Pin("1")));
                // Below 5 W the panel gets 6.5 V open-circuit voltage, otherwise 22 V; Isc =
                // W/(5.5 or 18) × 1.08, so 10 W → 0.6 A and 2 W → 0.39 A.
                if (w < 5)
                {
                    pv.Voc = 6.5; pv.Isc = w / 5.5 * 1.08;
                }
                else
                {
                    pv.Voc = 22; pv.Isc = w / 18.0 * 1.08;
                }
                b.Part.Kind = "солнечная панель " + SimValue.Watts(w) + " (свет стенда)";
                b.Part.ModelNote = "Uхх " + SimValue.Volts(pv.Voc) + ", Iкз " + SimValue.Amps(pv.Isc);
                b.Model.HasLight = true;
            }, "src-solar");

            // Net labels and power symbols add no element, only a Kind.
            Reg(b => { b.Part.Kind = "знак цепи"; }
                , "gnd", "gnd-analog", "gnd-chassis", "gnd-earth",
                "pwr-12v", "pwr-24v", "pwr-3v3", "pwr-5v", "pwr-m12v", "pwr-vbat",
                "pwr-vcc", "pwr-vdd", "pwr-vee", "vcc", "vss");

            Reg(b =>
            {
                b.Part.Kind = "соединитель";

                // A terminal whose value mentions a touch keyword also becomes a touch plate.
                if (b.C.SymbolId == "terminal" && b.Says("пластин", "электрод", "касан", "сенсор", "ладон"))
                    TouchPlate(b, "1");

                // розетка с домовой линией: 100 Ом последовательно со 100 нФ
                if (b.C.SymbolId == "conn-socket" && b.Says("лини", "проводк", "дом"))
                {
                    int line = b.NewNode("line");
                    b.Add(new Resistor(b.Pin("1"), line, 100.0));
                    b.Add(new Capacitor(line, b.Pin("2"), 100e-9));
                    b.Part.Kind = "домовая линия (100 Ом на ВЧ)";
                    b.Part.ModelNote = "обесточенная проводка: 100 Ом последовательно со 100 нФ между L и N";
                }
            }, "terminal", "connector-2", "connector-3", "conn-socket", "conn-jack35", "conn-dcjack", "conn-jumper2",
               "conn-dsub9", "conn-dsub15", "conn-dsub25", "conn-dsub37", "rf-coax", "rf-shield", "rf-circulator");
            Reg(b =>
            {
                // усиление по наибольшему числу в номинале (длина; «см» — в метры): длина / 10, от 0,05 до 3
                double len = 0;
                // Examples: "50 см" → 0.5 m → gain 0.05; "100" → 10, clamped to 3; no number → 1.
                foreach (Quantity q in SimValue.Tokens(b.Value)) if (q.Value > len) len = q.Value;
                if (b.Says(" см")) len /= 100.0;
                var a = b.Add(new Antenna(b.Pin("1")));
                a.Gain = len > 0 ? Math.Max(0.05, Math.Min(3.0, len / 10.0)) : 1.0;
                b.Part.Kind = "антенна (сигнал станции стенда)";
                b.Model.HasAntenna = true;
            }, "antenna", "rf-antenna", "rf-antenna-dipole", "rf-antenna-loop");
            Reg(b =>
            {
                b.Add(new MicrophoneElement(b.Pin("1"), b.Pin("2")));
                b.Part.Kind = "микрофон (тон стенда)";
                b.Part.Limits.MaxVoltage = 10;
                b.Model.HasMic = true;
            }, "snd-mic");
        }

        // пластина касания между выводом и общим узлом тела
        internal static void TouchPlate(PartBuild b, string pin)
        {
            BenchModel m = b.Model;
            // The body node is created once per bench model and shared by all plates. NetOfNode
            // gets a null entry for it, keeping that list at one entry per circuit node.
            if (m.BodyNode < 0)
            {
                m.BodyNode = m.Circuit.AddNode("тело (касание)");
                m.NetOfNode.Add(null);
            }

            b.Add(new TouchPlate(b.Pin(pin), m.BodyNode));
            b.Part.Kind = "пластина касания";
            m.HasTouch = true;
        }
    }
}
