/*
 * Registers semiconductors: diodes of several kinds, breakover devices, thyristors, bipolar and
 * field-effect transistors, and optocouplers. Models come from SimParts, chosen by the part's
 * value and kind flags. Bjt, Darlington and Fet pass pins 2, 1 and 3 in that order to the element
 * constructor; Darlington names them collector, base and emitter. All three copy the model's
 * current, voltage and power ratings into the part limits.
 */
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.Sim
{
    public static partial class SimRegistry
    {
        private static void RegisterSemis()
        {
            Reg(b => { Diode(b, "1", "2", ""); }, "diode", "d-rect");
            Reg(b => { Diode(b, "1", "2", "schottky"); }, "d-schottky");
            Reg(b =>
            {
                // Name, power limit and current limit all come from the zener model chosen by the
                // value.
                var d = SimParts.Zener(b.Value);
                b.Add(new Diode(b.Pin("1"), b.Pin("2"), d));
                b.Part.Kind = d.Name;
                b.Part.Limits.MaxPower = d.MaxPower;
                b.Part.Limits.MaxCurrent = d.MaxCurrent;
            }, "diode-zener", "d-zener");
            Reg(b => { Led(b, "1", "2", false); }, "diode-led", "d-led");
            Reg(b => { Led(b, "1", "2", true); }, "d-led-ir");
            Reg(b =>
            {
                var d = SimParts.Diode("1N4148", "");
                b.Add(new PhotoDiode(b.Pin("1"), b.Pin("2"), d));
                b.Part.Kind = "фотодиод (свет стенда)";
                b.Model.HasLight = true;
            }, "d-photo");
            Reg(b =>
            {
                b.Add(new TunnelDiode(b.Pin("1"), b.Pin("2")));
                b.Part.Kind = "туннельный диод";
            }, "d-tunnel");
            Reg(b =>
            {
                double c = b.Num(30e-12, "F");
                // Capacitance outside (0, 1 µF] resets to 30 pF; a parallel small-signal diode
                // carries the forward current.
                if (c > 1e-6 || c <= 0) c = 30e-12;
                b.Add(new Varicap(b.Pin("1"), b.Pin("2"), c));
                var d = SimParts.Diode("1N4148", "");
                b.Add(new Diode(b.Pin("1"), b.Pin("2"), d));
                b.Part.Kind = "варикап " + SimValue.Format(c, "Ф");
            }, "d-varicap");
            Reg(b =>
            {
                // Bidirectional when the value has one of the keywords; breakdown comes from the
                // value, default 15 V.
                bool ca = b.Says("ca", "двунапр", "bi");
                var d = SimParts.Clamp(b.Value, 15, ca);
                b.Add(new Diode(b.Pin("1"), b.Pin("2"), d));
                b.Part.Kind = "супрессор " + SimValue.Volts(d.BV);
            }, "d-tvs");
            Reg(b =>
            {
                var m = SimParts.Diode(b.Value, "");
                int a = b.Pin("1"), c = b.Pin("2"), p = b.Pin("3"), q = b.Pin("4");
                // Pins 1 and 2 are AC inputs feeding pin 3 through diodes, and pin 4 feeds both
                // inputs, so pin 3 is the positive output and pin 4 the negative one.
                b.Add(new Diode(a, p, m));
                b.Add(new Diode(c, p, m));
                b.Add(new Diode(q, a, m));
                b.Add(new Diode(q, c, m));
                b.Part.Kind = "диодный мост";
                b.Part.Limits.MaxCurrent = m.MaxCurrent;
            }, "d-bridge");
            Reg(b =>
            {
                var el = b.Add(new BreakoverDevice(b.Pin("1"), b.Pin("2")));
                el.Vbo = b.Unit("V", 32);
                // On-state voltage is 70% of breakover: 32 V → 22.4 V.
                el.Von = el.Vbo * 0.7;
                el.Ron = 50;
                el.Ihold = 2e-3;
                b.Part.Kind = "динистор " + SimValue.Volts(el.Vbo);
            }, "sem-diac");
            Reg(b =>
            {
                b.Add(new Thyristor(b.Pin("1"), b.Pin("2"), b.Pin("3")));
                b.Part.Kind = "тиристор";
                b.Part.Limits.MaxCurrent = b.Unit("A", 10);
            }, "sem-thyristor");
            Reg(b =>
            {
                // The triac reuses the thyristor element with pins 1 and 2 swapped relative to the
                // thyristor builder.
                var el = new Thyristor(b.Pin("2"), b.Pin("1"), b.Pin("3"));
                el.Triac = true;
                b.Add(el);
                b.Part.Kind = "симистор";
                b.Part.Limits.MaxCurrent = b.Unit("A", 8);
            }, "sem-triac");

            Reg(b => { Bjt(b, false); }, "transistor-npn", "t-npn");
            Reg(b => { Bjt(b, true); }, "transistor-pnp", "t-pnp");
            Reg(b => { Darlington(b, false); }, "t-npn-darl");
            Reg(b => { Darlington(b, true); }, "t-pnp-darl");
            Reg(b => { Fet(b, false, false, false); }, "mosfet-n", "t-mos-n-enh");
            Reg(b => { Fet(b, true, false, false); }, "t-mos-p-enh");
            Reg(b => { Fet(b, false, true, false); }, "t-mos-n-dep");
            Reg(b => { Fet(b, true, true, false); }, "t-mos-p-dep");
            Reg(b => { Fet(b, false, false, true); }, "t-jfet-n");
            Reg(b => { Fet(b, true, false, true); }, "t-jfet-p");
            Reg(b =>
            {
                var m = SimParts.Igbt(b.Value);
                m.BodyDiode = false;
                // The IGBT reuses the MOSFET element with its body diode turned off.
                b.Add(new Mosfet(b.Pin("2"), b.Pin("1"), b.Pin("3"), m));
                b.Part.Kind = "IGBT";
                SetFetLimits(b, m);
            }, "t-igbt");

            Reg(b =>
            {
                b.Add(new PhotoTransistor(b.Pin("1"), b.Pin("2")));
                b.Part.Kind = "фототранзистор (свет стенда)";
                b.Model.HasLight = true;
                b.Part.Limits.MaxCurrent = 20e-3;
            }, "t-photo");
            Reg(b =>
            {
                var led = SimParts.Led("ик", true);
                // The LED's series resistance is zeroed. The phototransistor reads the LED through
                // LedA, LedK and Led with CTR 1, and the LED, the first element added, becomes
                // Main.
                led.Rs = 0;
                b.Add(new Diode(b.Pin("1"), b.Pin("2"), led));
                var pt = new PhotoTransistor(b.Pin("4"), b.Pin("3"));
                pt.LedA = b.Pin("1");
                pt.LedK = b.Pin("2");
                pt.Led = led;
                pt.Ctr = 1.0;
                b.Add(pt);
                b.Part.Kind = "оптрон транзисторный";
                b.Part.Isolating = true;
                b.Part.Limits.MaxCurrent = 50e-3;
                b.Part.Main = b.Part.Elements[0];
            }, "opto-transistor");
            Reg(b =>
            {
                var led = SimParts.Led("ик", true);
                b.Add(new Diode(b.Pin("1"), b.Pin("2"), led));
                b.Part.Kind = "оптрон (учтён светодиод)";
                b.Part.Isolating = true;
            }, "opto-diode");
            Reg(b =>
            {
                var led = SimParts.Led("ик", true);
                led.Rs = 0;
                var d = b.Add(new Diode(b.Pin("1"), b.Pin("2"), led));
                var t = new Thyristor(b.Pin("6"), b.Pin("4"), 0);
                t.Triac = true;
                // The triac's gate node is 0; it is triggered instead by the LED's junction
                // current, read through ExternalGate on each evaluation.
                t.ExternalGate = c => d.JunctionCurrent(c);
                b.Add(t);
                b.Part.Kind = "оптосимистор";
                b.Part.Isolating = true;
            }, "opto-triac");
        }

        private static void Bjt(PartBuild b, bool pnp)
        {
            var m = SimParts.Bjt(b.Value, pnp);
            b.Add(new Bjt(b.Pin("2"), b.Pin("1"), b.Pin("3"), m));
            b.Part.Kind = (pnp ? "транзистор p-n-p " : "транзистор n-p-n ") + m.Name;
            b.Part.ModelNote = "β = " + m.Bf.ToString("0") + ", Iк макс " + SimValue.Amps(m.MaxIc);
            b.Part.Limits.MaxCurrent = m.MaxIc;
            b.Part.Limits.MaxVoltage = m.MaxVce;
            b.Part.Limits.MaxPower = m.MaxPower;
        }

        private static void Darlington(PartBuild b, bool pnp)
        {
            var m = SimParts.Bjt(string.IsNullOrEmpty(b.Value) ? "TIP120" : b.Value, pnp);
            // The driver stage uses a clone with one tenth of the output stage's MaxIc, and 8 kΩ
            // runs from the internal node to the emitter.
            var m2 = m.Clone();
            m2.MaxIc = m.MaxIc / 10.0;
            int c = b.Pin("2"), bb = b.Pin("1"), e = b.Pin("3");
            int mid = b.NewNode("darl");
            b.Add(new Bjt(c, mid, e, m));
            b.Add(new Bjt(c, bb, mid, m2));
            b.Add(new Resistor(mid, e, 8e3));
            b.Part.Kind = "составной транзистор " + m.Name;
            b.Part.Limits.MaxCurrent = m.MaxIc;
            b.Part.Limits.MaxVoltage = m.MaxVce;
            b.Part.Limits.MaxPower = m.MaxPower;
        }

        private static void Fet(PartBuild b, bool p, bool depletion, bool jfet)
        {
            var m = SimParts.Fet(b.Value, p, depletion, jfet);
            b.Add(new Mosfet(b.Pin("2"), b.Pin("1"), b.Pin("3"), m));
            b.Part.Kind = (jfet ? "полевой транзистор " : "МОП-транзистор ") + m.Name;
            b.Part.ModelNote = "порог " + SimValue.Volts(m.Vth) + ", ток до " + SimValue.Amps(m.MaxId);
            SetFetLimits(b, m);
        }

        /// <summary>
        /// Shared by the FET and IGBT builders.
        /// </summary>
        private static void SetFetLimits(PartBuild b, FetModel m)
        {
            b.Part.Limits.MaxCurrent = m.MaxId;
            b.Part.Limits.MaxVoltage = m.MaxVds;
            b.Part.Limits.MaxPower = m.MaxPower;
        }
    }
}
