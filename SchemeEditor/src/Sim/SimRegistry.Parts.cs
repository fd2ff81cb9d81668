/*
 * Registers passives, crystals and transformers. Resistive parts read ohms from the value with
 * per-kind defaults. Adjustable parts become the part's Adjust element with a caption. Transformer
 * derives winding inductances and resistances from the value's voltages and power and adds them
 * primary first to one CoupledWindings. Parts that depend on the bench set a Model flag (light,
 * temperature) so the bench offers the matching control.
 */
using System;
using System.Collections.Generic;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.Sim
{
    public static partial class SimRegistry
    {
        private static void RegisterPassives()
        {
            Reg(b => { Resistor(b, "1", "2", 10000); }, "resistor", "res-fixed", "res-shunt", "res-fusible", "res-network");
            Reg(b => { Resistor(b, "1", "2", 50); b.Part.Kind = "линия задержки (как 50 Ом)"; }, "delay-line");
            Reg(b =>
            {
                // Trimmer resistance comes from the value, default 10 kΩ, and power from a W
                // figure, default 0.25 W.
                double r = b.Num(10000, "Ohm");
                var el = b.Add(new AdjustableResistor(b.Pin("1"), b.Pin("2"), r));
                b.Part.Kind = "подстроечный резистор " + SimValue.Ohms(r);
                b.Part.Adjust = el;
                b.Part.AdjustCaption = "сопротивление";
                b.Part.Limits.MaxPower = SimValue.ParseUnit(b.Value, "W", 0.25);
            }, "res-trimmer", "resistor-var");
            Reg(b =>
            {
                double r = b.Num(10000, "Ohm");
                var el = b.Add(new Potentiometer(b.Pin("1"), b.Pin("2"), b.Pin("3"), r));
                b.Part.Kind = "потенциометр " + SimValue.Ohms(r);
                b.Part.Adjust = el;
                b.Part.AdjustCaption = "движок";
                b.Part.Limits.MaxPower = SimValue.ParseUnit(b.Value, "W", 0.25);
            }, "res-pot", "potentiometer");
            Reg(b =>
            {
                double r = b.Num(1e6, "Ohm");
                b.Add(new PhotoResistor(b.Pin("1"), b.Pin("2"), r));
                b.Part.Kind = "фоторезистор (свет стенда)";
                b.Model.HasLight = true;
                b.Part.Limits.MaxPower = 0.1;
            }, "res-photo");
            Reg(b =>
            {
                bool ptc = b.C.SymbolId == "res-ptc";
                // Default resistance is 100 Ω for a PTC and 10 kΩ for an NTC.
                double r = b.Num(ptc ? 100 : 10000, "Ohm");
                b.Add(new Thermistor(b.Pin("1"), b.Pin("2"), r, ptc));
                b.Part.Kind = (ptc ? "позистор " : "термистор ") + SimValue.Ohms(r) + " (температура стенда)";
                b.Model.HasTemperature = true;
                b.Part.Limits.MaxPower = 0.25;
            }, "res-ntc", "res-ptc");
            Reg(b =>
            {
                // Built as a resistor with a 10 Ω default, then relabelled: MaxPower becomes a W
                // figure or 0, and NominalPower falls back to 10 W.
                Resistor(b, "1", "2", 10);
                b.Part.Kind = "нагреватель";
                b.Part.Indicator = Indicator.Lamp;
                b.Part.Color = "#ff7a20";
                b.Part.Limits.MaxPower = SimValue.ParseUnit(b.Value, "W", 0.0);
                b.Part.NominalPower = b.Part.Limits.MaxPower > 0 ? b.Part.Limits.MaxPower : 10;
            }, "res-heater");
            Reg(b =>
            {
                // Clamp voltage comes from the value, default 470 V, bidirectional; the label
                // shows the model's BV.
                var d = SimParts.Clamp(b.Value, 470, true);
                b.Add(new Diode(b.Pin("1"), b.Pin("2"), d));
                b.Part.Kind = "варистор " + SimValue.Volts(d.BV);
                b.Part.Limits.MaxPower = 1.0;
            }, "res-varistor", "pow-varistor");
            Reg(b =>
            {
                var el = b.Add(new BreakoverDevice(b.Pin("1"), b.Pin("2")));
                // Breakover comes from a V figure, default 90 V; once on it holds 20 V at 1 Ω and
                // drops out below 50 mA.
                el.Vbo = b.Unit("V", 90);
                el.Von = 20;
                el.Ron = 1;
                el.Ihold = 50e-3;
                b.Part.Kind = "разрядник " + SimValue.Volts(el.Vbo);
            }, "pow-surge");

            Reg(b => { Cap(b, "1", "2", 1e-7, false); }, "capacitor", "cap-fixed", "cap-np", "cap-feedthrough");
            Reg(b => { Cap(b, "1", "2", 10e-6, true); }, "cap-polar", "capacitor-pol");
            Reg(b => { Cap(b, "1", "2", 1, true); b.Part.Kind = "ионистор"; }, "cap-super");
            // At 1 pF the filter is nearly an open circuit.
            Reg(b => { Cap(b, "1", "2", 1e-12, false); b.Part.Kind = "ПАВ-фильтр (не пропускает)"; }, "filter-saw");
            Reg(b =>
            {
                // верх диапазона — наибольшая ёмкость в номинале; иначе КПЕ 495 пФ или подстроечный 30 пФ
                double cmax = b.MaxNum(0, "F");
                // A figure above 1 µF is treated like no figure at all.
                if (cmax <= 0 || cmax > 1e-6) cmax = b.Says("кпе") ? 495e-12 : 30e-12;
                var el = b.Add(new AdjustableCapacitor(b.Pin("1"), b.Pin("2"), cmax));
                b.Part.Kind = "подстроечный конденсатор до " + SimValue.Format(cmax, "Ф");
                b.Part.Adjust = el;
                b.Part.AdjustCaption = "ёмкость";
            }, "cap-trimmer");

            Reg(b => { Coil(b, "1", "2", 10e-3); }, "inductor", "ind-coil", "ind-core", "ind-ferrite");
            Reg(b =>
            {
                double L = CoilValue(b, 10e-6);
                var el = b.Add(new AdjustableInductor(b.Pin("1"), b.Pin("2"), L, CoilResistance(b, L)));
                b.Part.Kind = "подстроечная катушка " + SimValue.Format(L, "Гн");
                b.Part.Adjust = el;
                b.Part.AdjustCaption = "индуктивность";
            }, "ind-trimmer");

            Reg(b =>
            {
                double f = b.Unit("Hz", 0);
                // A Hz figure wins; otherwise a bare number is read as MHz: "16" → 16 MHz, default
                // 8 MHz.
                if (f <= 0) f = b.Num(8, "Hz") * 1e6;
                var X = b.Add(new Crystal(b.Pin("1"), b.Pin("2"), f));
                // Ceramic resonators get their own motional values in place of the crystal's.
                if (b.C.SymbolId == "resonator-ceramic") { X.Cm = 2e-12; X.Rm = 10; X.C0 = 20e-12; }
                b.Part.Kind = (b.C.SymbolId == "resonator-ceramic" ? "резонатор " : "кварц ") + SimValue.Hertz(f);
            }, "crystal", "xtal", "resonator-ceramic");

            RegisterTransformers();
        }

        private static void RegisterTransformers()
        {
            Reg(b => { Transformer(b, new[] { "1", "2", "3", "4" }); }, "pow-transformer", "tr-2winding");
            Reg(b => { Transformer(b, new[] { "1", "2", "3", "4", "5", "6" }); }, "tr-3winding");
            // Centre tap: primary on 4–5, secondaries on 1–2 and 2–3, sharing pin 2.
            Reg(b => { Transformer(b, new[] { "4", "5", "1", "2", "2", "3" }); }, "tr-center-tap");

            Reg(b =>
            {
                var K = b.Add(new CoupledWindings());
                double n = b.Num(0.5);
                // Tap position n must lie strictly between 0 and 1, else it becomes 0.5. Windings
                // are n² and (1−n)² H: n = 0.3 → 0.09 H and 0.49 H.
                if (n <= 0 || n >= 1) n = 0.5;
                K.AddWinding(b.Pin("1"), b.Pin("3"), 1.0 * n * n, 1.0);
                K.AddWinding(b.Pin("3"), b.Pin("2"), 1.0 * (1 - n) * (1 - n), 1.0);
                K.K = 0.999;
                b.Part.Kind = "автотрансформатор";
                b.Part.IsWireLike = true;
            }, "tr-auto");

            Reg(b =>
            {
                var K = b.Add(new CoupledWindings());
                double ratio = 20.0;
                var toks = SimValue.Tokens(b.Value);
                // Ratio comes from the first two numbers: "1000 5" → 200, default 20. Secondary L
                // = 1e-4·ratio², so ratio 20 → 0.04 H.
                if (toks.Count >= 2 && toks[1].Value > 0) ratio = toks[0].Value / toks[1].Value;
                K.AddWinding(b.Pin("1"), b.Pin("2"), 1e-4, 1e-3);
                K.AddWinding(b.Pin("3"), b.Pin("4"), 1e-4 * ratio * ratio, 0.1);
                K.K = 0.999;
                b.Part.Kind = "трансформатор тока 1:" + ratio.ToString("0");
                b.Part.Isolating = true;
            }, "tr-current");
        }

        // обмотка 1 — первичная: индуктивность из мощности и частоты 50 Гц; остальные — по отношению напряжений
        private static void Transformer(PartBuild b, string[] pins)
        {
            // n windings, one per pin pair; volts collects the unitless or V figures ≥ 0 in order.
            int n = pins.Length / 2;
            var volts = new List<double>();
            foreach (Quantity q in SimValue.Tokens(b.Value))
                if ((q.Unit == "" || q.Unit == "V") && q.Value >= 0) volts.Add(q.Value);

            double S = b.Unit("W", 0);
            double[] U = new double[n];
            // Centre tap: the secondary is the first figure between 0 and 100 V and the primary
            // the first figure ≥ 100 V, defaults 230/12.
            if (b.C.SymbolId == "tr-center-tap")
            {
                U[0] = 230.0;
                U[1] = 12.0;
                foreach (double v in volts) if (v > 0 && v < 100) { U[1] = v; break; }
                foreach (double v in volts) if (v >= 100) { U[0] = v; break; }
            }
            else if (volts.Count >= 2 && volts[0] > 0 && volts[1] > 0)
            { U[0] = volts[0]; U[1] = volts[1]; }
            else if (b.Says("магн"))
            { U[0] = 1; U[1] = 0.1; }
            else
            { U[0] = 230; U[1] = volts.Count == 1 && volts[0] > 0 ? volts[0] : 12; }

            var K = b.Add(new CoupledWindings());
            double primaryL;
            // Primary inductance assumes a magnetising current of 3% of rated current: 20 W at 230
            // V → i0 ≈ 2.6 mA, L = 230/(2π·50·i0) ≈ 281 H. A missing power becomes 20 W in this
            // branch, and that value also reaches the label and MaxPower.
            if (b.Says("магн")) primaryL = 300e-6;
            else if (U[0] >= 100)
            {
                if (S <= 0) S = 20;
                double i0 = 0.03 * S / U[0];
                primaryL = U[0] / (2 * Math.PI * 50 * i0);
            }
            else primaryL = 1.0;

            // сопротивление первичной обмотки
            double primaryR = U[0] >= 100 ? 0.02 * U[0] * U[0] / Math.Max(1.0, S) : 0.5;
            // Primary resistance is 0.02·U²/S for mains primaries (230 V, 20 W → 52.9 Ω), 0.5 Ω
            // for low-voltage ones, and 2 Ω for the keyword case.
            if (b.Says("магн")) primaryR = 2.0;

            K.AddWinding(b.Pin(pins[0]), b.Pin(pins[1]), primaryL, primaryR);
            for (int k = 1; k < n; k++)
            {
                double ratio;
                // Three-winding parts with three figures use each winding's own voltage; otherwise
                // every secondary uses U[1]/U[0]. L and R scale with ratio²: 12/230 gives about
                // 0.76 H and 0.14 Ω, with R floored at 10 mΩ.
                if (n == 3 && volts.Count >= 3 && volts[k] > 0) ratio = volts[k] / U[0];
                else ratio = U[1] / U[0];
                double L = primaryL * ratio * ratio;
                K.AddWinding(b.Pin(pins[2 * k]), b.Pin(pins[2 * k + 1]), L, Math.Max(0.01, primaryR * ratio * ratio));
            }
            K.K = b.Says("магн") ? 0.9 : 0.995;
            b.Part.Kind = "трансформатор " + U[0].ToString("0.#") + "/" + U[1].ToString("0.#") + " В"
                + (S > 0 ? ", " + SimValue.Watts(S) : "");
            b.Part.Limits.MaxPower = S;
            b.Part.IsWireLike = true;
            b.Part.Isolating = true;
        }
    }
}
