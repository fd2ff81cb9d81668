/*
 * Registers loads, indicators, meters, sensors and power modules, plus the helpers they share.
 * Each kind gets a simple element: resistors for lamps and mains loads, inductors with series
 * resistance for speakers, motors and coils, PowerLoad for fixed-current or fixed-power consumers,
 * and FunctionBlock, SensorOutput or DrivenOutput for signal outputs. Ratings come from unit
 * figures in the value through b.Unit and b.Num, with each builder supplying its own defaults.
 * Several helpers set b.Part.Main, so when more than one runs the last one decides.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using SchemeEditor.Model;

namespace SchemeEditor.Sim
{
    public static partial class SimRegistry
    {
        private static void RegisterLoads()
        {
            Reg(b => { Lamp(b, "1", "2"); }, "lamp", "ind-lamp");
            Reg(b =>
            {
                var el = b.Add(new BreakoverDevice(b.Pin("1"), b.Pin("2")));
                // Breaks over at 90 V and holds 60 V with 5 kΩ on, dropping out below 0.1 mA;
                // Glows is set for the neon lamp.
                el.Vbo = 90; el.Von = 60; el.Ron = 5000; el.Ihold = 1e-4; el.Glows = true;
                b.Part.Kind = "неоновая лампа";
                b.Part.Indicator = Indicator.Neon;
                b.Part.Color = "#ff6a20";
            }, "ind-neon");
            Reg(b => { SevenSeg(b); }, "ind-7seg1", "ind-7seg2", "ind-7seg4");
            Reg(b =>
            {
                var L = b.Add(new PowerLoad(b.Pin("2"), b.Pin("1")));
                L.Current = 1.5e-3; L.Vmin = 2.7;
                b.Part.BlackBox = true;
                b.Part.Kind = "ЖК-индикатор";
                b.Part.ModelNote = "чёрный ящик: ток 1,5 мА";
                b.Part.Limits.MinSupply = 4.5; b.Part.Limits.MaxSupply = 5.5;
                b.Part.SupplyPins.Add(b.Pin("2")); b.Part.SupplyPins.Add(b.Pin("1"));
            }, "ind-lcd");

            Reg(b =>
            {
                // Impedance comes from an Ω figure, then a bare number, default 8 Ω; anything
                // outside (0, 10 kΩ] resets to 8.
                double r = b.Unit("Ohm", 0);
                if (r <= 0) r = b.Num(8);
                if (r <= 0 || r > 10000) r = 8;
                // The voice coil is 0.1 mH in series with r.
                b.Add(new Inductor(b.Pin("1"), b.Pin("2"), 1e-4, r));
                b.Part.Kind = "динамик " + SimValue.Ohms(r);
                b.Part.Indicator = Indicator.Sound;
                b.Part.Limits.MaxPower = b.Unit("W", 0);
            }, "snd-speaker");
            Reg(b =>
            {
                double r = b.Unit("Ohm", 0);
                // High-impedance keywords give 2 kΩ before a bare number is tried. Above 500 Ω the
                // coil is 0.1 H, otherwise 1 mH.
                if (r <= 0) r = b.Says("высокоом", "тон", "тм-2", "ton") ? 2000 : b.Num(32);
                if (r <= 0) r = 32;
                b.Add(new Inductor(b.Pin("1"), b.Pin("2"), r > 500 ? 0.1 : 1e-3, r));
                b.Part.Kind = "наушники " + SimValue.Ohms(r);
                b.Part.Indicator = Indicator.Sound;
            }, "snd-headphones");
            Reg(b =>
            {
                var L = b.Add(new PowerLoad(b.Pin("1"), b.Pin("2")));
                // Fixed 25 mA draw from 2.5 V. The voltage limit is 1.3 × a rated V figure, or 16
                // V without one.
                L.Current = 25e-3; L.Vmin = 2.5;
                b.Part.Kind = "активная пищалка (≈25 мА)";
                b.Part.Indicator = Indicator.Sound;
                b.Part.Limits.MaxVoltage = b.Unit("V", 0) > 0 ? b.Unit("V", 0) * 1.3 : 16;
            }, "snd-buzzer");
            Reg(b =>
            {
                // The piezo is 20 nF in parallel with 1 MΩ.
                b.Add(new Capacitor(b.Pin("1"), b.Pin("2"), 20e-9));
                b.Add(new Resistor(b.Pin("1"), b.Pin("2"), 1e6));
                b.Part.Kind = "пьезоизлучатель";
                b.Part.Indicator = Indicator.Sound;
            }, "snd-piezo");
            Reg(b =>
            {
                var L = b.Add(new PowerLoad(b.Pin("1"), b.Pin("2")));
                // Current comes from an A figure (default 0.1 A) and works from 6 V; Polar is
                // false, unlike the other PowerLoads in this file.
                L.Current = b.Unit("A", 0.1); L.Vmin = 6; L.Polar = false;
                b.Part.Kind = b.C.SymbolId == "snd-bell" ? "звонок" : "сирена";
                b.Part.Indicator = Indicator.Sound;
            }, "snd-bell", "snd-siren");

            // Fallback resistance is 10 Ω for motors and 80 Ω for fans when the value gives no
            // rating.
            Reg(b => { Motor(b, "1", "2", 10); }, "motor", "m-dc");
            Reg(b => { Motor(b, "1", "2", 80); }, "m-fan");
            Reg(b =>
            {
                var L = b.Add(new PowerLoad(b.Pin("1"), b.Pin("2")));
                // Models only the idle draw of 15 mA from 4 V; there is no motion model.
                L.Current = 15e-3; L.Vmin = 4;
                b.Part.Kind = "сервопривод (покой 15 мА)";
                b.Part.Limits.MinSupply = 4.5; b.Part.Limits.MaxSupply = 6.5;
                b.Part.SupplyPins.Add(b.Pin("1")); b.Part.SupplyPins.Add(b.Pin("2"));
            }, "m-servo");
            Reg(b =>
            {
                // Two 5 mH windings share one resistance, taken from an Ω figure or 30 Ω.
                double r = b.Unit("Ohm", 30);
                b.Add(new Inductor(b.Pin("A"), b.Pin("B"), 5e-3, r));
                b.Add(new Inductor(b.Pin("C"), b.Pin("D"), 5e-3, r));
                b.Part.Kind = "шаговый двигатель (обмотки A-B, C-D)";
            }, "m-stepper");
            Reg(b =>
            {
                // Three equal resistors run from U, V and W to an internal star node.
                int star = b.NewNode("star");
                double r = b.Unit("Ohm", 100);
                b.Add(new Resistor(b.Pin("U"), star, r));
                b.Add(new Resistor(b.Pin("V"), star, r));
                b.Add(new Resistor(b.Pin("W"), star, r));
                b.Part.Kind = "трёхфазный двигатель (звезда " + SimValue.Ohms(r) + ")";
                b.Part.Indicator = Indicator.Motor;
            }, "m-ac3");
            Reg(b =>
            {
                // Coil resistance is V/A: 12 V and 0.5 A → 24 Ω. The voltage limit is 1.3 × V =
                // 15.6 V.
                double v = b.Unit("V", 12), a = b.Unit("A", 0.5);
                b.Add(new Inductor(b.Pin("1"), b.Pin("2"), 0.05, v / a));
                b.Part.Kind = "электромагнит " + SimValue.Ohms(v / a);
                b.Part.Limits.MaxVoltage = v * 1.3;
            }, "k-solenoid");

            Reg(b => { b.Add(new Voltmeter(b.Pin("1"), b.Pin("2"))); Meter(b, MeterKind.Volt, "вольтметр"); }, "meter-volt", "meter-phase");
            Reg(b => { b.Add(new Ammeter(b.Pin("1"), b.Pin("2"))); Meter(b, MeterKind.Amp, "амперметр"); }, "meter-amp");
            // The wattmeter is an ammeter element with Watts set, and Meter marks it wire-like
            // like the ammeter.
            Reg(b => { b.Add(new Ammeter(b.Pin("1"), b.Pin("2"))).Watts = true; Meter(b, MeterKind.Watt, "ваттметр"); }, "meter-watt");
            Reg(b => { b.Add(new Ohmmeter(b.Pin("1"), b.Pin("2"))); Meter(b, MeterKind.Ohm, "омметр (ток 1 мА)"); }, "meter-ohm");
            Reg(b => { b.Add(new FrequencyMeter(b.Pin("1"), b.Pin("2"))); Meter(b, MeterKind.Frequency, "частотомер"); }, "meter-freq");
            Reg(b => { b.Add(new FrequencyMeter(b.Pin("1"), b.Pin("2"))); Meter(b, MeterKind.Counter, "счётчик импульсов"); }, "meter-counter");
            Reg(b => { b.Add(new Voltmeter(b.Pin("1"), b.Pin("2"))); Meter(b, MeterKind.Scope, "вход осциллографа"); }, "meter-scope");
            Reg(b =>
            {
                // No element is added; the reading follows the bench temperature, which
                // HasTemperature switches on.
                Meter(b, MeterKind.Temperature, "термометр (температура стенда)");
                b.Model.HasTemperature = true;
            }, "meter-temp");

            // Supply current is set per kind. Analog sensors get a slider output and digital ones
            // a bench switch (see Sensor).
            Reg(b => { Sensor(b, 1e-3, "датчик температуры", true); }, "sens-temp");
            Reg(b => { Sensor(b, 1e-3, "датчик освещённости", true); }, "sens-light");
            Reg(b => { Sensor(b, 2e-3, "датчик давления", true); }, "sens-press");
            Reg(b => { Sensor(b, 0.15, "газовый датчик (нагреватель 150 мА)", true); }, "sens-gas");
            Reg(b => { Sensor(b, 10e-3, "датчик тока", true); }, "sens-current");
            Reg(b => { Sensor(b, 5e-3, "датчик Холла", false); }, "sens-hall");
            Reg(b => { Sensor(b, 1e-4, "датчик движения", false); }, "sens-motion");
            Reg(b =>
            {
                var swA = b.Add(new ManualSwitch());
                // Two independent switches, A and B, each joining its pin to common pin 3 in
                // position 2.
                swA.Contacts.Add(new Contact(b.Pin("1"), b.Pin("3"), 2));
                var swB = b.Add(new ManualSwitch());
                swB.Contacts.Add(new Contact(b.Pin("2"), b.Pin("3"), 2));
                b.Switch(swA, b.Des + ".A");
                b.Switch(swB, b.Des + ".B");
                b.Part.Kind = "энкодер (контакты A и B на общий)";
            }, "sens-encoder");
            Reg(b =>
            {
                bool accel = b.C.SymbolId == "sens-accel";
                // Ground is pin 4 for the accelerometer and pin 3 for the humidity sensor.
                var L = b.Add(new PowerLoad(b.Pin("1"), b.Pin(accel ? "4" : "3")));
                L.Current = 1e-3; L.Vmin = 2.4;
                b.Part.BlackBox = true;
                b.Part.Kind = accel ? "акселерометр" : "датчик влажности";
                b.Part.ModelNote = "чёрный ящик: ток 1 мА";
            }, "sens-accel", "sens-humidity");
            Reg(b =>
            {
                var L = b.Add(new PowerLoad(b.Pin("3"), b.Pin("4")));
                L.Current = 12e-3; L.Vmin = 1.9;
                b.Part.BlackBox = true;
                b.Part.Kind = "радиомодуль";
                b.Part.Limits.MinSupply = 1.9; b.Part.Limits.MaxSupply = 3.6;
                b.Part.SupplyPins.Add(b.Pin("3")); b.Part.SupplyPins.Add(b.Pin("4"));
            }, "rf-transceiver");
        }

        // лампа накаливания: сопротивление из напряжения и мощности или из номинала
        private static void Lamp(PartBuild b, string p1, string p2)
        {
            double v = b.Unit("V", 0), w = b.Unit("W", 0);
            double r;
            // With both V and W, R = V²/W (12 V, 5 W → 28.8 Ω); otherwise R comes from an Ω figure
            // or bare number, default 100 Ω.
            if (v > 0 && w > 0) r = v * v / w;
            else r = b.Num(100, "Ohm");
            if (r <= 0) r = 100;
            // A missing wattage becomes V²/R when a voltage is known, else 1 W; the power limit is
            // 1.3 × that.
            if (w <= 0) w = v > 0 ? v * v / r : 1;
            b.Add(new Resistor(b.Pin(p1), b.Pin(p2), r));
            b.Part.Kind = "лампа " + SimValue.Ohms(r);
            b.Part.Indicator = Indicator.Lamp;
            b.Part.Color = "#ffd860";
            b.Part.NominalPower = w;
            b.Part.Limits.MaxPower = w * 1.3;
        }

        private static void Motor(PartBuild b, string p1, string p2, double fallbackR)
        {
            double v = b.Unit("V", 0), a = b.Unit("A", 0), w = b.Unit("W", 0);
            double r = fallbackR;
            // Resistance priority is V/A, then V²/W, then an Ω figure, else the fallback. 12 V,
            // 0.5 A → 24 Ω and nominal power 144/24 = 6 W.
            if (v > 0 && a > 0) r = v / a;
            else if (v > 0 && w > 0) r = v * v / w;
            else if (b.Unit("Ohm", 0) > 0) r = b.Unit("Ohm", 0);
            b.Add(new Inductor(b.Pin(p1), b.Pin(p2), 1e-3, r));
            b.Part.Kind = (b.C.SymbolId == "m-fan" ? "вентилятор " : "мотор ") + SimValue.Ohms(r);
            b.Part.Indicator = Indicator.Motor;
            b.Part.NominalPower = v > 0 ? v * v / r : 1;
            // The voltage limit is 1.3 × rated V, and stays 0 without a V figure.
            b.Part.Limits.MaxVoltage = v > 0 ? v * 1.3 : 0;
        }

        private static void Meter(PartBuild b, MeterKind k, string kind)
        {
            b.Part.Meter = k;
            b.Part.Indicator = Indicator.Meter;
            b.Part.Kind = kind;
            // Ammeters and wattmeters sit in series, so they are marked wire-like.
            if (k == MeterKind.Amp || k == MeterKind.Watt) b.Part.IsWireLike = true;
        }

        // датчик: 1 — питание, 2 — выход, 3 — земля
        private static void Sensor(PartBuild b, double iq, string kind, bool analog)
        {
            int vcc = b.Pin("1"), outp = b.Pin("2"), gnd = b.Pin("3");
            var L = b.Add(new PowerLoad(vcc, gnd));
            L.Current = iq;
            L.Vmin = 2.5;
            // Analog: a SensorOutput between the rails becomes the part's Adjust element with a
            // slider caption. Digital: a two-state DrivenOutput in mode 1, exposed as a bench
            // switch named after the designator.
            if (analog)
            {
                var s = b.Add(new SensorOutput(outp, vcc, gnd));
                b.Part.Adjust = s;
                b.Part.AdjustCaption = "показание датчика";
            }
            else
            {
                var t = b.Add(new DrivenOutput(outp, vcc, gnd));
                t.TwoState = true;
                t.Mode = 1;
                b.Switch(t, b.Des);
            }
            b.Part.Kind = kind;
            b.Part.ModelNote = analog ? "выход — доля питания по ползунку" : "выход 0/1 — переключатель стенда";
            b.Part.Limits.MinSupply = 2.7; b.Part.Limits.MaxSupply = 5.5;
            b.Part.SupplyPins.Add(vcc); b.Part.SupplyPins.Add(gnd);
            // The supply load, not the output element, becomes Main.
            b.Part.Main = L;
        }

        private static void SevenSeg(PartBuild b)
        {
            // Common anode when the value contains one of the anode keywords and does not name a
            // cathode; otherwise common cathode.
            bool ca = b.Says("оа", "ca", "анод", "anode") && !b.Says("cathode");
            var m = SimParts.Led(b.Value, false);
            int com = b.Pin("COM");
            foreach (var seg in new[] { "a", "b", "c", "d", "e", "f", "g", "dp" })
            {
                int p = b.Pin(seg);
                // Eight diodes, a–g and dp, share the COM pin. Direction follows the common
                // electrode: COM → segment for common anode, segment → COM for common cathode.
                b.Add(ca ? new Diode(com, p, m) : new Diode(p, com, m));
            }
            b.Part.Kind = "семисегментный индикатор, общий " + (ca ? "анод" : "катод");
            b.Part.Indicator = Indicator.SevenSegment;
            b.Part.Color = m.LedColor;
            b.Part.CommonAnode = ca;
            b.Part.Limits.MaxCurrent = m.MaxCurrent;
        }

        // 5 В → 3,3 В линейным стабилизатором, нагрузка на 3,3 В
        private static int Ldo3V3(PartBuild b, int v5, int gnd, double amps)
        {
            // Each call makes a new 3v3 node. The load sits on it with a 2.9 V minimum, while the
            // supply pins recorded are the 5V pin and ground.
            int v3 = b.NewNode("3v3");
            var reg = b.Add(new LinearRegulator(v5, v3, gnd));
            reg.Vset = 3.3; reg.Dropout = 0.1; reg.Iq = 3e-6; reg.MaxCurrent = 0.1;
            UnitLoad(b, v3, gnd, amps, 2.9, v5);
            return v3;
        }

        // нагрузка узла: ток, мин. напряжение, диапазон питания
        private static void UnitLoad(PartBuild b, int rail, int gnd, double amps, double vmin, int v5, double minSupply = 3.5)
        {
            // Sets Main and a supply range of minSupply (3.5 V by default) to 5.5 V. SupplyPins
            // are v5 and gnd even when the load sits on an internal rail.
            var L = b.Add(new PowerLoad(rail, gnd));
            L.Current = amps;
            L.Vmin = vmin;
            b.Part.Main = L;
            b.Part.Limits.MinSupply = minSupply; b.Part.Limits.MaxSupply = 5.5;
            b.Part.SupplyPins.Add(v5); b.Part.SupplyPins.Add(gnd);
        }

        private static void PullUps(PartBuild b, int rail, double ohms, params string[] pins)
        {
            // Only connected pins get a pull-up, so an unused bus line gets no resistor.
            foreach (string p in pins)
                if (b.Connected(p)) b.Add(new Resistor(rail, b.Pin(p), ohms));
        }

        private static M5I2cUnit I2cUnit(PartBuild b, string kind, string title, int addr, double minSupply)
        {
            // Bus pins are looked up by the fixed names SDA, SCL, 5V and GND; the element is a
            // helper tagged with the designator.
            M5I2cUnit u = b.Add(new M5I2cUnit());
            u.Kind = kind; u.Title = title; u.Designator = b.Des; u.Address = addr;
            u.MinSupply = minSupply;
            u.Sda = b.Pin("SDA"); u.Scl = b.Pin("SCL"); u.V5 = b.Pin("5V"); u.Gnd = b.Pin("GND");
            u.Helper = true;
            return u;
        }

        // адрес: из поля «Адрес» или «0x..» в номинале, иначе — фабричный
        private static int Address(PartBuild b, int fallback)
        {
            foreach (string s in new[] { b.Field("Адрес"), b.Value })
            {
                // Takes the first two hex digits after 0x, field before value, and accepts 1–119
                // only: "0x61" → 97; "0x7F" → 127, rejected; "0x1234" → 0x12.
                Match m = Regex.Match(s ?? "", "0x([0-9a-fA-F]{2})");
                int fixedA;
                if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out fixedA)
                    && fixedA > 0 && fixedA < 120) return fixedA;
            }
            return fallback;
        }

        // ---------- модули ----------

        private static void RegisterModules()
        {
            Reg(b =>
            {
                // Module pins are input +, input −, output +, output −; defaults are 5 V and 3 A
                // from V and A figures, with 4.5 V undervoltage lockout.
                var ch = new SwitchingConverter(b.Pin("1"), b.Pin("2"), b.Pin("3"), b.Pin("4"));
                ch.Vset = b.Unit("V", 5); ch.MaxCurrent = b.Unit("A", 3); ch.Uvlo = 4.5;
                b.Add(ch);
                Box(b, "понижающий модуль " + SimValue.Volts(ch.Vset), "КПД 88 %, ток до " + SimValue.Amps(ch.MaxCurrent));
                b.Part.Limits.MaxSupply = 36; b.Part.Limits.MaxCurrent = ch.MaxCurrent;
                b.Part.SupplyPins.Add(b.Pin("1")); b.Part.SupplyPins.Add(b.Pin("2"));
            }, "mod-buck");

            Reg(b =>
            {
                var ch = b.Add(new ChargeController(b.Pin("1"), b.Pin("2"), b.Pin("3"), b.Pin("4"), b.Pin("5"), b.Pin("6")));
                // The charge current limit comes from an A figure, default 20 A. The controller
                // itself is the bench switch for the load output.
                ch.MaxCharge = b.Unit("A", 20);
                b.Switch(ch, b.Des + " нагрузка");
                Box(b, "контроллер заряда", "заряд до 14,4 В, отключение нагрузки ниже 11 В");
            }, "mod-charge-controller");

            Reg(b =>
            {
                double watts = b.Unit("W", 150);
                var ch = new SwitchingConverter(b.Pin("1"), b.Pin("2"), b.Pin("3"), b.Pin("4"));
                ch.Vset = 230; ch.AcFrequency = 50; ch.Rout = 2; ch.Uvlo = 10.5; ch.Iq = 0.35;
                // The output current limit comes from rated power: 150 W / 230 V ≈ 0.65 A.
                ch.Efficiency = 0.88; ch.MaxCurrent = watts / 230.0;
                b.Add(ch);
                Box(b, "инвертор 12 → 230 В, " + SimValue.Watts(watts), "синус 50 Гц, холостой ход 0,35 А, отключение ниже 10,5 В");
                b.Part.Limits.MinSupply = 10.5; b.Part.Limits.MaxSupply = 15.5; b.Part.Limits.MaxPower = watts;
                b.Part.Isolating = true;
                b.Part.SupplyPins.Add(b.Pin("1")); b.Part.SupplyPins.Add(b.Pin("2"));
            }, "mod-inverter");

            Reg(b => { ConstPower(b, "1", "2", b.Unit("W", 45), 15, "ноутбук", 15, 21); }, "mod-laptop");
            Reg(b => { ConstPower(b, "1", "2", b.Unit("W", 6), 9, "роутер", 9, 15); }, "mod-router");
            Reg(b =>
            {
                double watts = b.Unit("W", 3);
                // Mains load as a resistor of 230²/W: 3 W → about 17.6 kΩ.
                b.Add(new Resistor(b.Pin("1"), b.Pin("2"), 230.0 * 230.0 / watts));
                Box(b, "PLC-модем", "нагрузка сети " + SimValue.Watts(watts));
            }, "mod-plc-modem");
            Reg(b =>
            {
                // Two 50 mΩ through paths (1→3, 2→4), with a bidirectional 470 V clamp across the
                // outputs.
                b.Add(new Resistor(b.Pin("1"), b.Pin("3"), 50e-3));
                b.Add(new Resistor(b.Pin("2"), b.Pin("4"), 50e-3));
                b.Add(new Diode(b.Pin("3"), b.Pin("4"), SimParts.Clamp("470V", 470, true)));
                Box(b, "защита линии", "проходные контакты и варистор 470 В");
                b.Part.IsWireLike = true;
            }, "mod-protection");

            Reg(b =>
            {
                int gnd = b.Pin("GND"), v5 = b.Pin("5V");
                Load(b, v5, gnd, 50e-3, 4.5, 5.5, "5V");
                // Same power tree as the 5 V boards: VIN regulator, USB diode, and a 3V3 regulator
                // limited to 50 mA.
                AddRegulator(b, "VIN", v5, gnd, 5, 1.2, 1);
                PathDiode(b, "USB", v5);
                AddRegulator(b, "5V", b.Pin("3V3"), gnd, 3.3, 0.3, 50e-3);
                Io(b, v5, gnd);
                Box(b, "Arduino Uno", "ток 50 мА от шины 5V; VIN через стабилизатор 5 В; USB через диод; выводы — вход/выход");
            }, "mod-arduino-uno");

            Reg(b =>
            {
                int gnd = b.Pin("GND"), v3 = b.Pin("3V3");
                Load(b, v3, gnd, 80e-3, 3, 3.6, "3V3");
                // Two regulators feed the 3.3 V rail, one from 5V and one from BAT, while the
                // charger fills BAT from 5V.
                AddRegulator(b, "5V", v3, gnd, 3.3, 0.25, 600e-3);
                AddRegulator(b, "BAT", v3, gnd, 3.3, 0.25, 600e-3);
                var ch = b.Add(new LiCharger(b.Pin("5V"), b.Pin("BAT"), b.NewNode("stat"), gnd));
                ch.Iset = 0.5;
                Io(b, v3, gnd);
                Box(b, "ESP32 LOLIN32", "ток 80 мА от 3V3; стабилизатор 3,3 В от 5V или BAT; заряд батареи 0,5 А");
            }, "mod-lolin32");

            Reg(b =>
            {
                int gnd = b.Pin("GND"), v3 = b.Pin("3V3");
                Load(b, v3, gnd, 100e-3, 3, 3.6, "3V3");
                AddRegulator(b, "5V", v3, gnd, 3.3, 1.0, 800e-3);
                Io(b, v3, gnd);
                Box(b, "ESP32-S3-DevKitC-1", "ток 100 мА от 3V3; стабилизатор 3,3 В от 5V; выводы — вход/выход");
            }, "mod-esp32s3-devkitc");

            Reg(b =>
            {
                int v3 = M5CoreS3Power(b);
                Io(b, v3, b.Pin("GND"));
                Box(b, "M5Stack CoreS3", "ток 150 мА; питание от USB или батареи; 5V на шине — повышающий от батареи");
            }, "mod-m5-cores3");

            Reg(b =>
            {
                double v = b.Unit("V", 3.9);
                // Battery with a 3.9 V default, 0.15 Ω and 0.5 Ah. BlackBox is reset after Box,
                // since the source is fully modelled.
                var batt = b.Add(new VoltageSourceElement(b.Pin("BAT"), b.Pin("GND"), new DcWave(v), 0.15));
                batt.IsBattery = true; batt.CapacityAh = 0.5;
                b.Part.IsSource = true;
                Box(b, "батарея M5GO Bottom3", SimValue.Volts(v) + ", 500 мА·ч");
                b.Part.BlackBox = false;
            }, "mod-m5-bottom3");

            Reg(b =>
            {
                double v = b.Unit("V", 5), a = b.Unit("A", 2);
                b.Add(new VoltageSourceElement(b.Pin("5V"), b.Pin("GND"), new DcWave(v), 0.1));
                b.Part.IsSource = true;
                b.Part.Limits.MaxCurrent = a;
                Box(b, "USB-блок питания", SimValue.Volts(v) + ", до " + SimValue.Amps(a));
                b.Part.BlackBox = false;
            }, "mod-usb-adapter");

            Reg(b =>
            {
                double v = b.Unit("V", 5), a = b.Unit("A", 2), ah = b.Unit("Ah", 10);
                // ёмкость банок 3,7 В пересчитана на выход 5 В с КПД 85 %
                var cell = b.Add(new VoltageSourceElement(b.Pin("5V"), b.Pin("GND"), new DcWave(v), 0.1));
                cell.IsBattery = true;
                // Rated Ah are at 3.7 V and are converted to 5 V at 85% efficiency: 10 Ah →
                // 10·3.7/5·0.85 ≈ 6.3 Ah.
                cell.CapacityAh = ah * 3.7 / 5.0 * 0.85;
                b.Part.IsSource = true;
                b.Part.Limits.MaxCurrent = a;
                Box(b, "пауэрбанк", SimValue.Volts(v) + ", " + SimValue.Format(ah, "А·ч") + " по банкам");
                b.Part.BlackBox = false;
            }, "mod-powerbank");

            Reg(b =>
            {
                int gnd = b.Pin("GND"), v5 = b.Pin("5V");
                foreach (string key in new[] { "BTN1", "BTN2" })
                {
                    int node = b.Pin(key);
                    // 10 kΩ up and 20 kΩ down give 5·20/30 ≈ 3.3 V at rest; in position 2 the
                    // button shorts the node to ground.
                    b.Add(new Resistor(v5, node, 10e3));
                    b.Add(new Resistor(node, gnd, 20e3));
                    var sw = b.Add(new ManualSwitch());
                    sw.IsButton = true;
                    sw.Names = new[] { "отпущена", "нажата" };
                    sw.Contacts.Add(new Contact(node, gnd, 2));
                    b.Switch(sw, b.Des + "." + key);
                }
                Box(b, "две кнопки M5", "делитель 10 кОм к 5V и 20 кОм к земле — в покое 3,3 В, нажатие замыкает провод на землю; жёлтый — красная кнопка, белый — синяя");
            }, "mod-m5-dualbtn");

            Reg(b =>
            {
                GatedLoad(b, "5V", "GND", "SIG", 0.42, "вибромотор M5", 4.5, 5.5);
                // A 52 kΩ helper pull-down on SIG, added only when SIG is connected.
                if (b.Connected("SIG")) b.Add(new Resistor(b.Pin("SIG"), b.Pin("GND"), 36e3 + 16e3)).Helper = true;
            }, "mod-m5-vibro-unit");

            Reg(b =>
            {
                int v5 = b.Pin("5V"), gnd = b.Pin("GND");
                Load(b, v5, gnd, 20e-3, 4.5, 5.5, "5V");
                Box(b, "модуль ЭКГ M5 (AD8232)", "ток 20 мА; входы RA/LA/RL высокоомные; данные по UART не моделируются");
            }, "mod-m5-ecg");

            Reg(b =>
            {
                b.Add(new EcgSource(b.Pin("RA"), b.Pin("LA"), b.Pin("RL")));
                b.Part.Kind = "электроды ЭКГ (сердце стенда)";
                b.Model.HasEcg = true;
            }, "mod-ecg-leads");

            Reg(b =>
            {
                b.Part.NotSimulated = true;
                b.Part.Kind = "беспроводной пульсометр";
                b.Part.ModelNote = "вне расчёта: выводов нет (Bluetooth)";
            }, "mod-hr-strap");

            Reg(b =>
            {
                int vcc = b.Pin("VCC"), gnd = b.Pin("GND");
                Load(b, vcc, gnd, 40e-3, 3.6, 6, "VCC");
                int v3 = b.NewNode("3v3");
                // TXD and STATE are two-state outputs on the internal 3.3 V rail; TXD starts in
                // mode 2 and STATE in mode 1.
                b.Add(new LinearRegulator(vcc, v3, gnd) { Vset = 3.3, Dropout = 0.3, Iq = 100e-6 });
                foreach (string p in new[] { "TXD", "STATE" })
                    if (b.Connected(p))
                    {
                        var t = b.Add(new DrivenOutput(b.Pin(p), v3, gnd));
                        t.TwoState = true;
                        t.Mode = p == "TXD" ? 2 : 1;
                        b.Switch(t, b.Des + "." + p);
                    }
                Box(b, "Bluetooth HC-05", "ток 40 мА; выходы TXD и STATE на 3,3 В");
            }, "mod-hc05");

            Reg(b => { Load(b, b.Pin("VIN"), b.Pin("GND"), 6e-3, 1.8, 5.5, "VIN"); Box(b, "датчик пульса MAX30102", "ток 6 мА"); }, "mod-max30102");

            Reg(b =>
            {
                int vcc = b.Pin("VCC"), gnd = b.Pin("GND");
                Load(b, vcc, gnd, 250e-6, 2.4, 5.5, "VCC");
                var mic = new FunctionBlock { Outputs = new[] { b.Pin("OUT") }, Supply = vcc, Ref = gnd, Rout = 100, MaxTimeStep = 25e-6 };
                // The output sits at half the supply plus a tone of amplitude vs·0.4·4·MicLevel at
                // MicToneHz; MaxTimeStep of 25 µs caps the step size for that tone.
                mic.F = (c, a, vs, o) => o[0] = vs / 2.0 + vs * 0.4 * c.Env.MicLevel * 4.0 * Math.Sin(2 * Math.PI * c.Env.MicToneHz * c.Time);
                b.Add(mic);
                b.Model.HasMic = true;
                Box(b, "микрофон MAX4466", "ток 0,25 мА; на выходе тон стенда вокруг половины питания");
            }, "mod-max4466");

            Reg(b => { Load(b, b.Pin("VIN"), b.Pin("GND"), 2.4e-3, 2.5, 5.5, "VIN"); Box(b, "усилитель I2S MAX98357A", "ток покоя 2,4 мА; без цифрового звука выход молчит"); }, "mod-max98357");
            Reg(b => { Load(b, b.Pin("3V3"), b.Pin("GND"), 20e-3, 2.7, 3.6, "3V3"); Box(b, "плата microSD", "ток 20 мА, питание только 3,3 В"); }, "mod-microsd");
            Reg(b => { Load(b, b.Pin("VCC"), b.Pin("GND"), 4e-3, 3, 5.5, "VCC"); Box(b, "MPU6050", "ток 4 мА"); }, "mod-mpu6050", "mod-mpu6050-b");
            Reg(b => { GatedLoad(b, "VCC", "GND", "IN", 80e-3, "вибромодуль", 3, 5.5); }, "mod-vibro");

            Reg(b =>
            {
                int gnd = b.Pin("GND");
                var ch = new SwitchingConverter(b.Pin("VIN"), gnd, b.Pin("VOUT"), gnd);
                ch.Vset = b.Unit("V", 5);
                ch.MaxCurrent = b.Unit("A", 1);
                // Undervoltage lockout is 6.5 V and efficiency 0.92, matching the limits set
                // below.
                ch.Uvlo = 6.5;
                ch.Efficiency = 0.92;
                b.Add(ch);
                Box(b, "TRACO TSR 1 " + SimValue.Volts(ch.Vset), "импульсный стабилизатор, вход 6,5–36 В");
                b.Part.Limits.MinSupply = 6.5; b.Part.Limits.MaxSupply = 36; b.Part.Limits.MaxCurrent = ch.MaxCurrent;
                b.Part.SupplyPins.Add(b.Pin("VIN")); b.Part.SupplyPins.Add(gnd);
            }, "melvino-tsr1");

            Reg(b =>
            {
                b.Add(new BatteryProtect(b.Pin("IN"), b.Pin("OUT"), b.Pin("GND")));
                // Marked wire-like with a 65 A current limit; the switching thresholds live in
                // BatteryProtect.
                Box(b, "BatteryProtect", "отключение ниже 10,5 В (21 В), включение выше 12 В (24 В)");
                b.Part.IsWireLike = true;
                b.Part.Limits.MaxCurrent = 65;
            }, "melvino-batteryprotect");

            Reg(b =>
            {
                // Unidirectional 13.3 V clamp from A to K.
                var d = SimParts.Clamp("13.3V", 13.3, false);
                b.Add(new Diode(b.Pin("A"), b.Pin("K"), d));
                b.Part.Kind = "ограничитель SAC12";
            }, "melvino-sac12");

            Reg(b => { ConstPower(b, "VBUS", "GND", 2.0, 4.5, "плата PLC RED-BEET", 4.5, 5.5); }, "melvino-redbeet-h");

            Reg(b =>
            {
                TouchPlate(b, "A");
                TouchPlate(b, "B");
                b.Part.Kind = "пластина касания";
            }, "radionic-plate");

            Reg(b =>
            {
                // Sets only a label; no element is added.
                b.Part.Kind = "чаша свидетеля";
            }, "radionic-cup");
        }

        // силовая часть M5CoreS3: встроенная батарея, если BAT не подключён; 3,3 В от USB и батареи;
        // 5 В на шине — повышающим от батареи и USB
        public static int M5CoreS3Power(PartBuild b)
        {
            // The 150 mA load sits on a new internal 3.3 V node with a 3–3.6 V range, and this
            // node is returned for the I/O lines.
            int gnd = b.Pin("GND"), v3 = b.NewNode("3v3");
            Load(b, v3, gnd, 150e-3, 3, 3.6, null);
            // With BAT unconnected, a 3.9 V, 0.5 Ah helper battery is placed on the BAT pin node,
            // so the board runs on its own.
            if (!b.Connected("BAT"))
            {
                var cell = b.Add(new VoltageSourceElement(b.Pin("BAT"), gnd, new DcWave(3.9), 0.15));
                cell.IsBattery = true; cell.CapacityAh = 0.5;
                cell.Helper = true;
            }
            // 3.3 V comes from USB when it is connected (0.3 V dropout) and always from BAT (0.05
            // V dropout).
            if (b.Connected("USB")) AddRegulator(b, "USB", v3, gnd, 3.3, 0.3, 1);
            AddRegulator(b, "BAT", v3, gnd, 3.3, 0.05, 1);
            // Adds one boost converter per available source, BAT always and USB only when
            // connected. Both drive the 5V pin with ClampToInput off and 3 V undervoltage lockout.
            foreach (string src in new[] { "BAT", "USB" })
                if (src != "USB" || b.Connected("USB"))
                {
                    var ch = new SwitchingConverter(b.Pin(src), gnd, b.Pin("5V"), gnd);
                    ch.Vset = 5; ch.ClampToInput = false; ch.Uvlo = 3; ch.MaxCurrent = 0.8; ch.Iq = 1e-3; ch.Rout = 0.2;
                    b.Add(ch);
                }
            return v3;
        }
    }
}
