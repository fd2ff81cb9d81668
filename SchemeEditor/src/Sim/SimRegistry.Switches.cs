/*
 * Registers switches, buttons, DIP switches, fuses, breakers, residual-current devices and relays.
 * Each contact is a Contact between two pins plus a position number; NO contacts use 2 and NC
 * contacts 1 (see Spst). Switching parts are exposed on the bench with b.Switch under the
 * designator. Fuse, breaker and relay ratings come from A, V and Ω figures in the value, with
 * per-kind defaults.
 */
using System;
using System.Globalization;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.Sim
{
    public static partial class SimRegistry
    {
        private static void RegisterSwitches()
        {
            Reg(b => { Spst(b, "1", "2", false, false); }, "switch", "sw-spst");
            // Runs Spst, then sets the first switch's State to 0 and relabels the part; this
            // relies on Spst adding exactly one switch.
            Reg(b => { Spst(b, "1", "2", false, false); b.Part.Switches[0].State = 0; b.Part.Kind = "датчик-контакт"; }, "sw-limit", "sw-reed");
            Reg(b => { Spst(b, "1", "2", true, false); }, "sw-button-no", "button");
            Reg(b => { Spst(b, "1", "2", true, true); }, "sw-button-nc");
            Reg(b =>
            {
                var sw = b.Add(new ManualSwitch());
                // Common pin 1 meets pin 2 in position 1 and pin 3 in position 2.
                sw.Contacts.Add(new Contact(b.Pin("1"), b.Pin("2"), 1));
                sw.Contacts.Add(new Contact(b.Pin("1"), b.Pin("3"), 2));
                sw.Names = new[] { "положение 1", "положение 2" };
                b.Switch(sw, b.Des);
                b.Part.Kind = "переключатель";
                b.Part.IsWireLike = true;
                b.Part.Limits.MaxCurrent = b.Unit("A", 0);
            }, "sw-spdt", "sw-toggle");
            Reg(b =>
            {
                var sw = b.Add(new ManualSwitch());
                sw.Contacts.Add(new Contact(b.Pin("1"), b.Pin("2"), 2));
                sw.Contacts.Add(new Contact(b.Pin("4"), b.Pin("5"), 2));
                b.Switch(sw, b.Des);
                b.Part.Kind = "выключатель двухполюсный";
                b.Part.IsWireLike = true;
            }, "sw-dpst");
            Reg(b =>
            {
                var sw = b.Add(new ManualSwitch());
                sw.Contacts.Add(new Contact(b.Pin("1"), b.Pin("2"), 1));
                sw.Contacts.Add(new Contact(b.Pin("1"), b.Pin("3"), 2));
                sw.Contacts.Add(new Contact(b.Pin("4"), b.Pin("5"), 1));
                sw.Contacts.Add(new Contact(b.Pin("4"), b.Pin("6"), 2));
                sw.Names = new[] { "положение 1", "положение 2" };
                b.Switch(sw, b.Des);
                b.Part.Kind = "переключатель двухполюсный";
                b.Part.IsWireLike = true;
            }, "sw-dpdt");
            Reg(b => { Dip(b, 2); }, "sw-dip2");
            Reg(b => { Dip(b, 4); }, "sw-dip4");
            Reg(b => { Dip(b, 8); }, "sw-dip8");

            Reg(b => { FuseOf(b, "1", "2", false, 1.0); }, "fuse", "pow-fuse");
            Reg(b => { FuseOf(b, "1", "2", true, 0.5); }, "pow-fuse-poly");
            Reg(b => { Breaker(b, 1); }, "pow-breaker1");
            Reg(b => { Breaker(b, 2); }, "pow-breaker2");
            Reg(b => { Breaker(b, 3); }, "pow-breaker3");
            Reg(b => { Breaker(b, 4); }, "pow-breaker4");
            Reg(b => { Rcd(b, 2); }, "pow-rcd2");
            Reg(b => { Rcd(b, 4); }, "pow-rcd4");

            Reg(b => { RelayOf(b, "1", "2", new[] { new[] { "3", "4", "2" } }); }, "relay");
            Reg(b => { RelayOf(b, "A1", "A2", new[] { new[] { "11", "12", "2" } }); }, "k-relay-no");
            Reg(b => { RelayOf(b, "A1", "A2", new[] { new[] { "11", "14", "1" } }); }, "k-relay-nc");
            Reg(b => { RelayOf(b, "A1", "A2", new[] { new[] { "12", "11", "2" }, new[] { "12", "14", "1" } }); }, "k-relay-co");
            Reg(b => { RelayOf(b, "A1", "A2", new[] { new[] { "12", "11", "2" }, new[] { "12", "14", "1" }, new[] { "22", "21", "2" }, new[] { "22", "24", "1" } }); }, "k-relay-2co");
            Reg(b =>
            {
                // Three NO contact pairs. Coil resistance is V²/6 unless an Ω figure replaces it, so
                // 230 V → about 8.8 kΩ, with a 1 H coil.
                var K = RelayOf(b, "A1", "A2", new[] { new[] { "1", "2", "2" }, new[] { "3", "4", "2" }, new[] { "5", "6", "2" } });
                double V = b.Unit("V", 230);
                K.NominalV = V;
                if (b.Unit("Ohm", 0) <= 0) K.CoilR = V * V / 6.0;
                K.CoilL = 1.0;
                b.Part.Kind = "контактор, катушка " + SimValue.Volts(V);
                b.Part.Limits.MaxVoltage = V * 1.5;
            }, "k-contactor");
        }

        // выключатель/кнопка с контактами NO (2) или NC (1)
        private static void Spst(PartBuild b, string p1, string p2, bool button, bool nc)
        {
            var sw = b.Add(new ManualSwitch());
            sw.IsButton = button;
            // NC contacts use position 1 and NO contacts position 2; plain switches, not buttons,
            // start with State 1.
            sw.Contacts.Add(new Contact(b.Pin(p1), b.Pin(p2), nc ? 1 : 2));
            sw.Names = button ? new[] { "отпущена", "нажата" } : new[] { "выкл", "вкл" };
            b.Switch(sw, b.Des);
            b.Part.Kind = button ? (nc ? "кнопка размыкающая" : "кнопка") : "выключатель";
            b.Part.IsWireLike = true;
            b.Part.Limits.MaxCurrent = b.Unit("A", 0);
            if (!button) sw.State = 1;
        }

        private static void Dip(PartBuild b, int n)
        {
            for (int i = 1; i <= n; i++)
            {
                var sw = b.Add(new ManualSwitch());
                // Switch i joins pin i to pin 2n+1−i; for four switches that is 1–8, 2–7, 3–6,
                // 4–5.
                sw.Contacts.Add(new Contact(b.Pin(i.ToString(CultureInfo.InvariantCulture)), b.Pin((2 * n + 1 - i).ToString(CultureInfo.InvariantCulture)), 2));
                b.Switch(sw, b.Des + "." + i.ToString(CultureInfo.InvariantCulture));
            }
            b.Part.Kind = "DIP-переключатель на " + n.ToString();
            b.Part.IsWireLike = true;
        }

        private static Fuse FuseOf(PartBuild b, string p1, string p2, bool poly, double fallback)
        {
            // The rating comes from an A figure, then a bare number, then the default.
            double I = b.Unit("A", 0);
            if (I <= 0) I = b.Num(fallback, "A");
            if (I <= 0) I = fallback;
            var el = b.Add(new Fuse(b.Pin(p1), b.Pin(p2), I));
            el.Resettable = poly;
            // Resistance is 0.05/I, clamped to 2 mΩ–1 Ω: 1 A → 50 mΩ, 10 mA → 1 Ω. Resettable
            // fuses get four times that and a 2 s melt time.
            el.R = Math.Max(2e-3, Math.Min(1.0, 0.05 / I));
            if (poly) { el.R *= 4; el.MeltTime = 2.0; }
            b.Part.Kind = (poly ? "самовосст. предохранитель " : "предохранитель ") + SimValue.Amps(I);
            b.Part.Indicator = Indicator.Fuse;
            b.Part.IsWireLike = true;
            b.Part.Limits.MaxCurrent = I;
            return el;
        }

        private static void Breaker(PartBuild b, int poles)
        {
            double I = b.Unit("A", 16);
            // Poles are manual fuses on pins 1–2, 3–4 and so on, collected in one Gang and
            // registered as a single bench switch; the rating defaults to 16 A.
            var gang = new Gang();
            for (int i = 0; i < poles; i++)
            {
                var f = b.Add(new Fuse(b.Pin((2 * i + 1).ToString(CultureInfo.InvariantCulture)), b.Pin((2 * i + 2).ToString(CultureInfo.InvariantCulture)), I));
                f.Manual = true;
                f.R = 5e-3;
                f.MeltTime = 3.0;
                gang.Members.Add(f);
            }
            b.Switch(gang, b.Des);
            b.Part.Kind = "автомат " + SimValue.Amps(I);
            b.Part.Indicator = Indicator.Fuse;
            b.Part.IsWireLike = true;
            b.Part.Limits.MaxCurrent = I;
        }

        private static void Rcd(PartBuild b, int poles)
        {
            var r = b.Add(new ResidualBreaker());
            for (int i = 0; i < poles; i++)
                r.Poles.Add(new Contact(b.Pin((2 * i + 1).ToString(CultureInfo.InvariantCulture)), b.Pin((2 * i + 2).ToString(CultureInfo.InvariantCulture)), 1));
            double trip = b.Unit("A", 0);
            if (trip > 0 && trip < 1.0) r.Trip = trip;
            b.Switch(r, b.Des);
            b.Part.Kind = "УЗО " + SimValue.Amps(r.Trip);
            b.Part.IsWireLike = true;
        }

        // контакты: {вывод, вывод, тип}; a1/a2 — обмотка
        private static Relay RelayOf(PartBuild b, string a1, string a2, string[][] contacts)
        {
            var r = new Relay(b.Pin(a1), b.Pin(a2));
            double v = b.Unit("V", 0);
            // Coil voltage comes from a V figure, default 12 V. Resistance is V²/0.36 (12 V → 400
            // Ω) unless an Ω figure replaces it.
            if (v <= 0) v = 12;
            r.NominalV = v;
            r.CoilR = v * v / 0.36; // ≈360 мВт
            double ohms = b.Unit("Ohm", 0);
            if (ohms > 0) r.CoilR = ohms;
            foreach (string[] c in contacts)
                r.Contacts.Add(new Contact(b.Pin(c[0]), b.Pin(c[1]), c[2] == "2" ? 2 : 1));
            b.Add(r);
            b.Part.Kind = "реле, обмотка " + SimValue.Volts(v) + " (" + SimValue.Ohms(r.CoilR) + ")";
            b.Part.Indicator = Indicator.Relay;
            b.Part.Isolating = true;
            b.Part.Limits.MaxVoltage = v * 1.5;
            return r;
        }
    }
}
