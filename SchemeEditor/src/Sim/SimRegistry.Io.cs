/*
 * Builds controller boards and small add-on units from shared helpers. Load, Reg, PathDiode and Io
 * describe a board as current draws, linear regulators between named power pins, a diode path from
 * the USB pin, and switchable I/O lines. Box then labels the part as a black-box module. Unit
 * builders add their power tree first, then pull-ups and I2C unit elements on the shared SDA/SCL
 * nodes, and call Box last because it overwrites Kind and ModelNote. Limits set by Load are
 * sometimes replaced afterwards, so call order decides the final values.
 */
using System;
using System.Windows;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.Sim
{
    public static partial class SimRegistry
    {
        private static void RegisterArduino()
        {
            Reg(b => ArduinoBoard(b, "Arduino Nano", 30e-3, 50e-3), "mod-arduino-nano");
            Reg(b => ArduinoBoard(b, "Arduino Mega 2560", 80e-3, 150e-3), "mod-arduino-mega");
            Reg(b => ArduinoBoard(b, "Arduino Leonardo", 50e-3, 150e-3), "mod-arduino-leonardo");
            Reg(b => ArduinoBoard(b, "Arduino Micro", 40e-3, 150e-3), "mod-arduino-micro");
            Reg(b => ProMini(b, 5.0), "mod-arduino-promini");
            Reg(b => ProMini(b, 3.3), "mod-arduino-promini-3v3");
        }

        // 5-вольтовая плата с выводом 3V3: ток от шины 5 В; вход 4,5–5,5 В; VIN через стабилизатор 5 В;
        // USB через защитный диод; 3V3 — стабилизатор от шины 5 В
        private static void ArduinoBoard(PartBuild b, string kind, double amps, double max3v3)
        {
            int gnd = b.Pin("GND"), v5 = b.Pin("5V");
            // Rail load with a 4.5–5.5 V range.
            Load(b, v5, gnd, amps, 4.5, 5.5, "5V");
            // VIN reaches the 5V rail through a regulator with 1.2 V dropout, and USB through a
            // Schottky diode. Pin 3V3 is a regulator fed from the 5V pin, limited to max3v3.
            AddRegulator(b, "VIN", v5, gnd, 5.0, 1.2, 1.0);
            PathDiode(b, "USB", v5);
            AddRegulator(b, "5V", b.Pin("3V3"), gnd, 3.3, 0.3, max3v3);
            Io(b, v5, gnd);
            Box(b, kind, "ток " + SimValue.Amps(amps) + " от шины 5V; VIN через стабилизатор 5 В; USB через диод; выводы — вход/выход");
        }

        private static void ProMini(PartBuild b, double v)
        {
            int gnd = b.Pin("GND"), vcc = b.Pin("VCC");
            // The 5 V and 3.3 V variants differ in draw (20 or 10 mA) and range (4.5–5.5 or
            // 2.9–3.6 V); RAW feeds VCC through a regulator with 0.3 V dropout.
            Load(b, vcc, gnd, v > 4 ? 20e-3 : 10e-3, v > 4 ? 4.5 : 2.9, v > 4 ? 5.5 : 3.6, "VCC");
            AddRegulator(b, "RAW", vcc, gnd, v, 0.3, 0.15);
            Io(b, vcc, gnd);
            Box(b, "Arduino Pro Mini " + (v > 4 ? "5V" : "3,3V"), "RAW через стабилизатор " + SimValue.Volts(v) + " на VCC; выводы — вход/выход");
        }

        // ---------- блоки M5 ----------
        private static void RegisterM5Sensors()
        {
            Reg(b =>
            {
                int v5 = b.Pin("5V"), gnd = b.Pin("GND");
                // Internal 3.3 V rail regulated from the 5V pin; the regulator is flagged Helper.
                int v3 = b.NewNode("3v3");
                var reg = b.Add(new LinearRegulator(v5, v3, gnd));
                reg.Vset = 3.3; reg.Dropout = 0.1; reg.Iq = 1e-6; reg.MaxCurrent = 0.1; reg.Helper = true;
                // The unit's draw sits on the 5V pin itself, with Vmin 3.4 V. Pull-ups go to the
                // internal 3.3 V rail, and only on connected SDA/SCL pins.
                UnitLoad(b, v5, gnd, 0.01164705882352941, 3.4, v5);
                PullUps(b, v3, 15e3, "SDA", "SCL");
                I2cUnit(b, "scd40", "CO2 (SCD40)", 98, 3.5);
                // HasAir tells the bench model that an air reading is used.
                b.Model.HasAir = true;
                Box(b, "Unit CO2 (SCD40)", "I2C 0x62; 5V → 3,3 В понижающим SY8089; SCD40 — 15 мА при 3,3 В (≈ 12 мА от 5V); подтяжки SDA/SCL 15 кОм к 3,3 В; CO2, температура и влажность — из условий стенда");
            }, "mod-m5-co2");

            Reg(b =>
            {
                int v5 = b.Pin("5V"), gnd = b.Pin("GND");
                int v18 = b.NewNode("1v8");
                var reg = b.Add(new LinearRegulator(v5, v18, gnd));
                reg.Vset = 1.8; reg.Dropout = 0.25; reg.Iq = 90e-6; reg.MaxCurrent = 0.3;
                // The load sits on the internal 1.8 V rail with a 1.62 V minimum and a 2.2 V
                // minimum supply; pull-ups here go to the 5V pin instead of the internal rail.
                UnitLoad(b, v18, gnd, 48.2e-3, 1.62, v5, 2.2);
                PullUps(b, v5, 4.7e3, "SDA", "SCL");
                I2cUnit(b, "sgp30", "TVOC/eCO2 (SGP30)", 88, 2.2);
                b.Model.HasAir = true;
                Box(b, "Unit TVOC/eCO2 (SGP30)", "I2C 0x58; 5V → 1,8 В стабилизатором RT9193; SGP30 — 48 мА в измерении; подтяжки SDA/SCL 4,7 кОм к 5V; TVOC и eCO2 — из условий стенда");
            }, "mod-m5-tvoc");

            Reg(b =>
            {
                int v5 = b.Pin("5V"), gnd = b.Pin("GND");
                int v3 = Ldo3V3(b, v5, gnd, 60e-6);
                // A two-position switch drives an internal node to ground in position 1 and to 3.3
                // V in position 2; that node reaches OUT through 1 kΩ.
                int sig = b.NewNode("as312");
                var sw = b.Add(new ManualSwitch());
                sw.Names = new[] { "движения нет", "движение есть" };
                sw.Contacts.Add(new Contact(sig, gnd, 1));
                sw.Contacts.Add(new Contact(sig, v3, 2));
                b.Add(new Resistor(sig, b.Pin("OUT"), 1000));
                b.Switch(sw, b.Des + " движение");
                Box(b, "Unit PIR (AS312)", "ток < 60 мкА; 5V → 3,3 В (HT7533); выход — белый провод через 1 кОм: 3,3 В при движении, 0 — тихо; жёлтый не подключён");
            }, "mod-m5-pir");

            Reg(b =>
            {
                int v5 = b.Pin("5V"), gnd = b.Pin("GND"), outP = b.Pin("OUT");
                int v3 = Ldo3V3(b, v5, gnd, 13.2e-3);
                int sen = b.NewNode("a3144"), mon = b.NewNode("hc08");
                // The sensor node is pulled to 3.3 V by 820 Ω and grounded in position 2. The
                // output node goes to 3.3 V in position 1 and to ground in position 2, reaching
                // OUT through 30 Ω.
                b.Add(new Resistor(v3, sen, 820));
                var sw = b.Add(new ManualSwitch());
                sw.Names = new[] { "магнита нет", "магнит рядом" };
                sw.Contacts.Add(new Contact(sen, gnd, 2));
                sw.Contacts.Add(new Contact(mon, v3, 1));
                sw.Contacts.Add(new Contact(mon, gnd, 2));
                b.Add(new Resistor(mon, outP, 30));
                // An LED runs from 3.3 V through 1 kΩ into OUT, so it conducts when position 2
                // pulls OUT low.
                int ag = b.NewNode("led");
                b.Add(new Resistor(v3, ag, 1000));
                b.Add(new Diode(ag, outP, SimParts.Led("красный", false)));
                b.Switch(sw, b.Des + " магнит");
                Box(b, "Unit Hall (3×A3144E)", "ток ≈ 13 мА; 5V → 3,3 В (HT7533); выход 74HC08 на белом проводе: магнит рядом — 0 и горит светодиод, нет — 3,3 В; жёлтый не подключён");
            }, "mod-m5-hall");

            Reg(b =>
            {
                int v5 = b.Pin("5V"), gnd = b.Pin("GND");
                // Address comes from the Адрес field or the value, default 0x70.
                int addr = Address(b, 0x70);
                int rgb = 0;
                // Counts the zero bits among address bits 0–2, each adding 3.3 V/10 kΩ = 0.33 mA:
                // 0x70 → 3 bits → 10 µA + 0.99 mA; 0x77 → 10 µA.
                for (int i = 0; i < 3; i++) if ((addr & (1 << i)) == 0) rgb++;
                int v3 = Ldo3V3(b, v5, gnd, 10e-6 + rgb * 3.3 / 10e3);
                PullUps(b, v3, 10e3, "SDA", "SCL");
                var hub = I2cUnit(b, "pahub", "PaHub", addr, 3.5);
                // Channels 0–5 use pins SDA0–SDA5 and SCL0–SCL5. Each connected pin is stored on
                // the hub and pulled up to 3.3 V by 10 kΩ; unconnected ones are left unset.
                for (int ch = 0; ch < 6; ch++)
                {
                    string sda = "SDA" + ch, scl = "SCL" + ch;
                    if (b.Connected(sda))
                    {
                        hub.ChSda[ch] = b.Pin(sda);
                        b.Add(new Resistor(v3, hub.ChSda[ch], 10e3));
                    }
                    if (b.Connected(scl))
                    {
                        hub.ChScl[ch] = b.Pin(scl);
                        b.Add(new Resistor(v3, hub.ChScl[ch], 10e3));
                    }
                }
                Box(b, "Unit PaHub v2.1 (PCA9548A) 0x" + addr.ToString("X2"),
                    "переключатель I2C на 6 гнёзд; 5V → 3,3 В (HT7533); подтяжки 10 кОм к 3,3 В на входе и в гнёздах; гнёзда открывает прошивка — в эмуляторе ESP32-S3");
            }, "mod-m5-pahub");

            Reg(b =>
            {
                int v5 = b.Pin("5V"), gnd = b.Pin("GND");
                int addr = Address(b, 0x61);
                int v3 = Ldo3V3(b, v5, gnd, 10e-3);
                PullUps(b, v3, 10e3, "SDA", "SCL");
                var hub = I2cUnit(b, "pbhub", "PbHub", addr, 3.5);
                for (int ch = 0; ch < 6; ch++)
                    for (int pin = 0; pin < 2; pin++)
                    {
                        // Pin names follow P{channel}_IO{n}, for example P3_IO1. Only connected
                        // pins get a PbHubPin, stored in hub.Io[channel, n].
                        string pk = "P" + ch + "_IO" + pin;
                        if (!b.Connected(pk)) continue;
                        var p = b.Add(new PbHubPin(ch, pin, b.Pin(pk), v3, gnd));
                        hub.Io[ch, pin] = p;
                    }
                Box(b, "Unit PbHub v1.1 (STM32F030) 0x" + addr.ToString("X2"),
                    "6 гнёзд по 2 вывода (IO0 — белый, IO1 — жёлтый), логика 3,3 В; 5V → 3,3 В (HT7533); подтяжки SDA/SCL 10 кОм; выводы — вход, пока ими не управляет прошивка в эмуляторе ESP32-S3");
            }, "mod-m5-pbhub");

            // плата-основание M5 DinBase
            Reg(b =>
            {
                int gnd = b.Pin("GND"), v5 = b.Pin("5V");
                // Each pin pair is joined by 50 mΩ when either side is connected, acting as a
                // pass-through line.
                foreach (var pr in new[] { new[] { "J1Y", "G9" }, new[] { "J1W", "G8" }, new[] { "J2Y", "G17" }, new[] { "J2W", "G18" } })
                    if (b.Connected(pr[0]) || b.Connected(pr[1]))
                        b.Add(new Resistor(b.Pin(pr[0]), b.Pin(pr[1]), 50e-3));
                string note = "гнёзда J1 (G9/G8) и J2 (G17/G18) — линии шины M5-Bus";
                if (b.Connected("VIN"))
                {
                    // DC input path: Schottky diode, then a power switch whose contact uses
                    // position 2 and starts at State 1, then a converter to the 5V pin with 6 V
                    // undervoltage lockout.
                    int vin = b.Pin("VIN"), ka = b.NewNode("dss34"), hp = b.NewNode("hpwr");
                    b.Add(new Diode(vin, ka, SimParts.Diode("SS34", "schottky")));
                    var sw = b.Add(new ManualSwitch());
                    sw.Names = new[] { "выкл", "вкл" };
                    sw.State = 1;
                    sw.Contacts.Add(new Contact(ka, hp, 2));
                    b.Switch(sw, b.Des + " питание");
                    var ch = b.Add(new SwitchingConverter(hp, gnd, v5, gnd));
                    ch.Vset = 5; ch.MaxCurrent = 3; ch.Uvlo = 6; ch.Iq = 1e-3; ch.MaxVin = 40;
                    b.Part.Limits.MinSupply = 6.5; b.Part.Limits.MaxSupply = 30;
                    b.Part.SupplyPins.Add(vin); b.Part.SupplyPins.Add(gnd);
                    // The converter is Main. The battery charger is added only when both VIN and
                    // BAT are connected.
                    b.Part.Main = ch;
                    if (b.Connected("BAT"))
                    {
                        var charger = b.Add(new LiCharger(v5, b.Pin("BAT"), b.NewNode("stat"), gnd));
                        charger.Iset = 0.5;
                        note += "; заряд батареи 0,5 А";
                    }
                    // The input description is prepended, so the note reads input path first and
                    // socket lines last.
                    note = "вход DC через диод и выключатель (вход до 30 В — защитный диод SMF30CA) → 5 В шины понижающим SY8303; " + note;
                }
                else note = "без входа DC — только проходные линии шины; " + note;
                Box(b, "DinBase", note);
            }, "mod-m5-dinbase");
        }

        // ---------- общие части модулей ----------

        public static void Box(PartBuild b, string kind, string note)
        {
            // Overwrites Kind and ModelNote and sets BlackBox; builders that want BlackBox false
            // reset it after calling Box.
            b.Part.BlackBox = true;
            b.Part.Kind = kind;
            b.Part.ModelNote = "модуль без внутренней схемы: " + note;
        }

        // потребитель тока с диапазоном питания; отключается ниже 0,9 от минимума
        private static PowerLoad Load(PartBuild b, int plus, int minus, double amps, double vmin, double vmax, string pinName)
        {
            var L = b.Add(new PowerLoad(plus, minus));
            L.Current = amps;
            // The load keeps working down to 90% of the rated minimum: 4.5 V → 4.05 V.
            L.Vmin = vmin * 0.9;
            b.Part.Limits.MinSupply = vmin;
            b.Part.Limits.MaxSupply = vmax;
            b.Part.SupplyPins.Add(plus);
            b.Part.SupplyPins.Add(minus);
            b.Part.Main = L;
            return L;
        }

        // линейный стабилизатор с вывода fromPin на узел to
        private static void AddRegulator(PartBuild b, string fromPin, int to, int gnd, double v, double dropout, double maxI)
        {
            var reg = new LinearRegulator(b.Pin(fromPin), to, gnd);
            reg.Vset = v;
            reg.Dropout = dropout;
            // Quiescent current is fixed at 100 µA for every regulator made here.
            reg.Iq = 1e-4;
            reg.MaxCurrent = maxI;
            b.Add(reg);
        }

        private static void PathDiode(PartBuild b, string fromPin, int to)
        {
            // Uses a Schottky model with the anode on fromPin and the cathode on node to.
            var m = SimParts.Diode("SS34", "schottky");
            b.Add(new Diode(b.Pin(fromPin), to, m));
        }

        // подключённые выводы входа/выхода — переключаемые на стенде линии
        private static void Io(PartBuild b, int rail, int gnd)
        {
            // Without a symbol there are no typed pins, so no I/O lines are created.
            if (b.Symbol == null) return;
            foreach (SymbolPin sp in b.Symbol.Pins)
            {
                var t = Placement.ParsePinType(sp.Type);
                // Only connected Bidir, Output and Input pins become lines; Output pins start in
                // mode 1, the others in mode 0.
                if (t != PinType.Bidir && t != PinType.Output && t != PinType.Input) continue;
                if (!b.Connected(sp.Number)) continue;
                var o = b.Add(new DrivenOutput(b.Pin(sp.Number), rail, gnd));
                o.Mode = t == PinType.Output ? 1 : 0;
                // The switch label is designator.name, or designator.number when the pin has no
                // name.
                b.Switch(o, b.Des + "." + (string.IsNullOrEmpty(sp.Name) ? sp.Number : sp.Name));
            }
        }

        private static void ConstPower(PartBuild b, string plus, string minus, double watts, double vmin, string kind, double smin, double smax)
        {
            var L = b.Add(new PowerLoad(b.Pin(plus), b.Pin(minus)));
            // Constant-power draw: Power is set instead of Current.
            L.Power = watts;
            L.Vmin = vmin;
            Box(b, kind + " " + SimValue.Watts(watts), "постоянная мощность, работает от " + SimValue.Volts(vmin));
            b.Part.Limits.MinSupply = smin;
            b.Part.Limits.MaxSupply = smax;
            b.Part.SupplyPins.Add(b.Pin(plus));
            b.Part.SupplyPins.Add(b.Pin(minus));
        }

        // нагрузка, включаемая высоким уровнем на выводе управления
        private static void GatedLoad(PartBuild b, string vcc, string gnd, string ctrl, double amps, string kind, double smin, double smax)
        {
            var L = b.Add(new PowerLoad(b.Pin(vcc), b.Pin(gnd)));
            L.Current = amps;
            // Vmin is 80% of the minimum supply, and Control is the ctrl pin. NominalPower = amps
            // × 5: 0.42 A → 2.1 W.
            L.Vmin = smin * 0.8;
            L.Control = b.Pin(ctrl);
            Box(b, kind, "ток " + SimValue.Amps(amps) + " при высоком уровне на " + ctrl);
            b.Part.Indicator = Indicator.Motor;
            b.Part.NominalPower = amps * 5.0;
            b.Part.Limits.MinSupply = smin;
            b.Part.Limits.MaxSupply = smax;
            b.Part.SupplyPins.Add(b.Pin(vcc));
            b.Part.SupplyPins.Add(b.Pin(gnd));
        }
    }
}
