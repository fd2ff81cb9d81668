/*
 * Registers builders for integrated circuits: op-amps, comparators, timers, gates and flip-flops,
 * regulators, converters, analog function blocks, RF blocks and controller black boxes. Most
 * builders map fixed package pin numbers to nodes through b.Pin and add one or more elements.
 * Behavioural parts are FunctionBlocks whose F delegate computes outputs from input voltages,
 * supply and simulation time on every call. The helpers at the end (Block, OpAmps, Timer, Dip8,
 * Gate, Mcu) fill Kind, notes, supply limits and SupplyPins the same way for every package that
 * uses them. Pin tables are positional and must follow the element constructors' argument order.
 */
using System;
using System.Collections.Generic;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.Sim
{
    public static partial class SimRegistry
    {
        private static void RegisterChips()
        {
            // Each unit array lists three signal pins in OpAmp constructor order, output last,
            // followed by the two supply pins.
            Reg(b => { OpAmps(b, new[] { new[] { "1", "2", "3" } }, "4", "5"); }, "opamp");
            Reg(b => { OpAmps(b, new[] { new[] { "3", "2", "1" } }, "8", "4"); }, "an-opamp");
            Reg(b => { OpAmps(b, new[] { new[] { "3", "2", "1" }, new[] { "5", "6", "7" } }, "8", "4"); }, "ic-lm358");
            Reg(b =>
            {
                // Quad package with four units and supply on pins 4 and 11; OpAmps builds only the
                // units that have a connected pin.
                OpAmps(b, new[] { new[] { "3", "2", "1" }, new[] { "5", "6", "7" }, new[] { "10", "9", "8" }, new[] { "12", "13", "14" } }, "4", "11");
            }, "ic-lm324");
            Reg(b =>
            {
                // Open-collector comparator on the 8-pin layout: inputs 3 and 2, output 1, supply
                // 8 and 4.
                b.Add(new Comparator(b.Pin("3"), b.Pin("2"), b.Pin("1"), b.Pin("8"), b.Pin("4")));
                b.Part.Kind = "компаратор (открытый коллектор)";
                b.Part.Limits.MinSupply = 2; b.Part.Limits.MaxSupply = 36;
                b.Part.SupplyPins.Add(b.Pin("8"));
                b.Part.SupplyPins.Add(b.Pin("4"));
            }, "an-comparator");
            Reg(b => { Timer(b, "8", "1", "2", "6", "5", "4", "3", "7"); }, "ic-ne555");
            Reg(b =>
            {
                // The symbol has no supply pins, so an internal node is fed from the bench logic
                // supply through 0.1 Ω, with node 0 as ground.
                int vcc = b.NewNode("vcc");
                b.Add(new VoltageSourceElement(vcc, 0, new LogicSupplyWave(), 0.1));
                Timer(b, null, null, "2", "6", "5", "4", "3", "7", vcc, 0);
                // IsSource is forced false after the helper supply is added. The note is appended
                // after Timer has set it, so this order must stay.
                b.Part.IsSource = false;
                b.Part.ModelNote += "; питание — логическое стенда";
            }, "an-timer");
            Reg(Dip8, "ic-dip8");

            // Input and output counts come from the symbol's typed pins in Gate, so every width of
            // one logic kind shares a single builder.
            Reg(b => { Gate(b, LogicKind.And); }, "logic-and", "logic-and2", "logic-and3", "logic-and4", "logic-and8");
            Reg(b => { Gate(b, LogicKind.Or); }, "logic-or", "logic-or2", "logic-or3", "logic-or4", "logic-or8");
            Reg(b => { Gate(b, LogicKind.Nand); }, "logic-nand2", "logic-nand3", "logic-nand4", "logic-nand8");
            Reg(b => { Gate(b, LogicKind.Nor); }, "logic-nor2", "logic-nor3", "logic-nor4", "logic-nor8");
            Reg(b => { Gate(b, LogicKind.Xor); }, "logic-xor2");
            Reg(b => { Gate(b, LogicKind.Xnor); }, "logic-xnor2");
            Reg(b => { Gate(b, LogicKind.Not); }, "logic-not", "logic-inv");
            Reg(b => { Gate(b, LogicKind.Buffer); }, "logic-buffer");
            Reg(b => { Gate(b, LogicKind.Buffer3); }, "logic-buffer3");
            Reg(b => { Gate(b, LogicKind.SchmittInv); }, "logic-schmitt");
            Reg(b => { Gate(b, LogicKind.DFlipFlop); }, "dig-dff");
            Reg(b => { Gate(b, LogicKind.JKFlipFlop); }, "dig-jkff");
            Reg(b => { Gate(b, LogicKind.TFlipFlop); }, "dig-tff");
            Reg(b => { Gate(b, LogicKind.RSFlipFlop); }, "dig-rsff");
            Reg(b => { Gate(b, LogicKind.Counter); }, "dig-counter");
            Reg(b => { Gate(b, LogicKind.DecadeCounter); }, "dig-counter-dec");
            Reg(b => { Gate(b, LogicKind.ShiftRegister); }, "dig-shift");
            Reg(b => { Gate(b, LogicKind.Register); }, "dig-register");
            Reg(b => { Gate(b, LogicKind.Decoder); }, "dig-decoder");
            Reg(b => { Gate(b, LogicKind.Demux); }, "dig-demux");
            Reg(b => { Gate(b, LogicKind.Mux); }, "dig-mux");
            Reg(b => { Gate(b, LogicKind.Encoder); }, "dig-encoder");
            Reg(b => { Gate(b, LogicKind.Adder); }, "dig-adder");
            Reg(b => { Gate(b, LogicKind.Comparator); }, "dig-comparator");
            Reg(b => { Gate(b, LogicKind.Alu); }, "dig-alu");

            Reg(b =>
            {
                // The isolator keeps two supply domains: InVdd/InGnd on the input side (pins 1 and
                // 3) and Vdd/Gnd on the output side (pins 4 and 6).
                var iso = new LogicBlock { Kind = LogicKind.Isolator };
                iso.Inputs = new[] { b.Pin("2") };
                iso.Outputs = new[] { b.Pin("5") };
                iso.InVdd = b.Pin("1"); iso.InGnd = b.Pin("3");
                iso.Vdd = b.Pin("4"); iso.Gnd = b.Pin("6");
                b.Add(iso);
                b.Part.Kind = "цифровой изолятор";
                b.Part.Isolating = true;
                b.Part.Limits.MinSupply = 2.5; b.Part.Limits.MaxSupply = 5.5;
                b.Part.SupplyPins.Add(iso.Vdd);
                b.Part.SupplyPins.Add(iso.Gnd);
            }, "dig-optocoupler-dig");

            Reg(b =>
            {
                // Gate kind comes from the value, checked in order with the first match winning:
                // text with 08 → AND, 32 → OR, 86 → XOR, anything else NAND.
                var kind = LogicKind.Nand;
                var v = b.Value.ToUpperInvariant();
                if (v.Contains("08")) kind = LogicKind.And;
                else if (v.Contains("32")) kind = LogicKind.Or;
                else if (v.Contains("86")) kind = LogicKind.Xor;
                // Four two-input gates, each row {input, input, output}, all sharing supply pins
                // 14 and 7.
                foreach (var u in new[] { new[] { "1", "2", "3" }, new[] { "4", "5", "6" }, new[] { "9", "10", "8" }, new[] { "12", "13", "11" } })
                {
                    var g = new LogicBlock { Kind = kind, Vdd = b.Pin("14"), Gnd = b.Pin("7"), Rout = 50, Iq = 2e-6 };
                    g.Inputs = new[] { b.Pin(u[0]), b.Pin(u[1]) };
                    g.Outputs = new[] { b.Pin(u[2]) };
                    // An input with no connection is passed to its gate as floating.
                    g.InputFloating = new[] { !b.Connected(u[0]), !b.Connected(u[1]) };
                    b.Add(g);
                }
                b.Part.Kind = "логика 74HC: 4 элемента " + kind;
                b.Part.Limits.MinSupply = 2; b.Part.Limits.MaxSupply = 6;
                b.Part.SupplyPins.Add(b.Pin("14"));
                b.Part.SupplyPins.Add(b.Pin("7"));
            }, "ic-74hc00");

            Reg(b =>
            {
                // Two flip-flops; each row gives four input pins and then two output pins, in the
                // order the LogicBlock arrays take them.
                foreach (var u in new[] { new[] { "5", "3", "4", "6", "1", "2" }, new[] { "9", "11", "10", "8", "13", "12" } })
                {
                    var ff = new LogicBlock { Kind = LogicKind.DFlipFlop, Vdd = b.Pin("14"), Gnd = b.Pin("7"), Rout = 400, Iq = 1e-6 };
                    ff.Inputs = new[] { b.Pin(u[0]), b.Pin(u[1]), b.Pin(u[2]), b.Pin(u[3]) };
                    ff.Outputs = new[] { b.Pin(u[4]), b.Pin(u[5]) };
                    ff.InputFloating = new[] { !b.Connected(u[0]), !b.Connected(u[1]), !b.Connected(u[2]), !b.Connected(u[3]) };
                    b.Add(ff);
                }
                b.Part.Kind = "CD4013: два D-триггера";
                b.Part.Limits.MinSupply = 3; b.Part.Limits.MaxSupply = 18;
                b.Part.SupplyPins.Add(b.Pin("14"));
                b.Part.SupplyPins.Add(b.Pin("7"));
            }, "ic-cd4013");

            Reg(b =>
            {
                // Fixed regulator with input 1, output 3 and ground 2. SimParts.Regulator fills
                // voltage and ratings from the value before the limits are copied from them.
                var reg = new LinearRegulator(b.Pin("1"), b.Pin("3"), b.Pin("2"));
                SimParts.Regulator(b.Value, reg);
                b.Add(reg);
                // The label shows Sign × Vset, so a negative regulator shows a negative voltage.
                b.Part.Kind = "стабилизатор " + SimValue.Volts(reg.Sign * reg.Vset);
                b.Part.ModelNote = "падение " + SimValue.Volts(reg.Dropout) + ", ток покоя " + SimValue.Amps(reg.Iq);
                b.Part.Limits.MaxSupply = reg.MaxVin;
                b.Part.Limits.MaxCurrent = reg.MaxCurrent;
                b.Part.Limits.MaxPower = reg.MaxPower;
                b.Part.SupplyPins.Add(b.Pin("1"));
                b.Part.SupplyPins.Add(b.Pin("2"));
            }, "an-lin-reg");

            Reg(b =>
            {
                // Adjustable regulator with pin 3 in, 2 out and 1 adjust, using a 1.25 V
                // reference; a value containing 337 sets Sign to −1.
                var reg = new LinearRegulator(b.Pin("3"), b.Pin("2"), b.Pin("1"));
                reg.Vset = 1.25; reg.Dropout = 1.5; reg.Iq = 50e-6; reg.MaxVin = 40; reg.MaxCurrent = 1.5; reg.MaxPower = 2;
                if (b.Value.ToUpperInvariant().Contains("337")) reg.Sign = -1;
                b.Add(reg);
                b.Part.Kind = reg.Sign > 0 ? "регулируемый стабилизатор LM317" : "регулируемый стабилизатор LM337";
                b.Part.Limits.MaxCurrent = reg.MaxCurrent;
                b.Part.Limits.MaxPower = reg.MaxPower;
            }, "an-lin-reg-adj");

            Reg(b =>
            {
                var reg = new LinearRegulator(b.Pin("1"), b.Pin("3"), b.Pin("2"));
                // Voltage comes from a V figure (default 2.5 V); the part is limited to 10 mA
                // output and 36 V input.
                reg.Vset = b.Unit("V", 2.5); reg.Dropout = 0.3; reg.Iq = 1e-4; reg.MaxCurrent = 0.01; reg.MaxVin = 36;
                b.Add(reg);
                b.Part.Kind = "опорное напряжение " + SimValue.Volts(reg.Vset);
                b.Part.Limits.MaxCurrent = reg.MaxCurrent;
            }, "an-vref");

            Reg(b =>
            {
                int gnd = b.Pin("3");
                // Ground pin 3 is shared by both sides. ClampToInput is set unless the value names
                // a boost part, and the Kind label follows that choice.
                var ch = new SwitchingConverter(b.Pin("1"), gnd, b.Pin("4"), gnd);
                ch.Vset = b.Unit("V", 5);
                ch.ClampToInput = !b.Says("boost", "повыш", "mt3608", "xl6009", "sx1308");
                // EN and FB are wired only when connected; the Kind line tests Fb > 0 to tell
                // whether FB was wired.
                if (b.Connected("2")) ch.En = b.Pin("2");
                if (b.Connected("5")) ch.Fb = b.Pin("5");
                ch.MaxCurrent = b.Unit("A", 2);
                b.Add(ch);
                b.Part.Kind = (ch.ClampToInput ? "понижающий преобразователь" : "повышающий преобразователь")
                    + (ch.Fb > 0 ? " (по FB 0,8 В)" : " " + SimValue.Volts(ch.Vset));
                b.Part.Limits.MaxCurrent = ch.MaxCurrent;
                b.Part.Limits.MaxSupply = 40;
                b.Part.SupplyPins.Add(b.Pin("1"));
                b.Part.SupplyPins.Add(gnd);
            }, "an-dcdc");

            Reg(b =>
            {
                // Constructor order is input +, input −, output +, output −, as in the buck
                // builder. The doubler puts output − on pin 1, stacking the output on the input.
                // The inverter puts output + at ground and output − on pin 4, giving −Uin there.
                bool doubler = b.Says("x2", "×2", "удво", "doubl");
                var ch = doubler
                    ? new SwitchingConverter(b.Pin("1"), 0, b.Pin("4"), b.Pin("1"))
                    : new SwitchingConverter(b.Pin("1"), 0, 0, b.Pin("4"));
                ch.Vset = 100; ch.Rout = 30; ch.Efficiency = 0.95; ch.Uvlo = 1.5; ch.MaxCurrent = 0.05;
                b.Add(ch);
                b.Part.Kind = doubler ? "удвоитель напряжения" : "инвертор напряжения (−Uвх)";
                b.Part.ModelNote = "конденсаторы накачки внутри модели";
            }, "an-charge-pump");

            Reg(b =>
            {
                var charger = b.Add(new LiCharger(b.Pin("1"), b.Pin("3"), b.Pin("4"), 0));
                charger.Iset = b.Unit("A", 0.5);
                b.Part.Kind = "зарядник Li-ion " + SimValue.Amps(charger.Iset);
            }, "an-battery-charger");

            Reg(b =>
            {
                var fb = new FunctionBlock { Inputs = new[] { b.Pin("1"), b.Pin("2") }, Outputs = new[] { b.Pin("4") },
                    Supply = b.Pin("3"), Rout = 50, Iq = 1e-4 };
                double gain = b.Num(50);
                // Output = gain × (pin 1 − pin 2), smoothly clamped between 0 and the supply: gain
                // 50 with 10 mV across gives 0.5 V.
                fb.F = (c, a, vs, o) => o[0] = Smooth.Clamp(gain * (a[0] - a[1]), 0, vs, 0.01);
                b.Add(fb);
                b.Part.Kind = "датчик тока, усиление " + gain;
            }, "an-current-sense");

            Reg(b =>
            {
                var fb = new FunctionBlock { Inputs = new[] { b.Pin("1"), b.Pin("2"), b.Pin("3") }, Outputs = new[] { b.Pin("4") }, Rout = 50 };
                double gain = b.Num(10);
                // Output = pin 3 reference + gain × (pin 1 − pin 2), clamped to ±15 V; gain comes
                // from a bare number, default 10.
                fb.F = (c, a, vs, o) => o[0] = Smooth.Clamp(a[2] + gain * (a[0] - a[1]), -15, 15, 0.01);
                b.Add(fb);
                b.Part.Kind = "инструментальный усилитель ×" + gain;
            }, "an-inamp");

            Reg(b =>
            {
                var lp = new LowPass(b.Pin("1"), b.Pin("2"), 0);
                lp.Fc = b.Unit("Hz", 1000);
                b.Add(lp);
                b.Part.Kind = "фильтр НЧ " + SimValue.Hertz(lp.Fc);
            }, "an-filter");

            Reg(b =>
            {
                b.Add(new AnalogSwitch(b.Pin("1"), b.Pin("3"), b.Pin("2"), 0) { Lo = 1.5 });
                b.Part.Kind = "аналоговый ключ (управление выше 1,5 В)";
            }, "an-switch");

            Reg(b =>
            {
                int com = b.Pin("5"), sel = b.Pin("4");
                // Select windows on pin 4: below 1.6 V → channel 1, 1.7–3.3 V → channel 2, above
                // 3.4 V → channel 3, each to common pin 5. Small gaps are left between the
                // windows.
                b.Add(new AnalogSwitch(b.Pin("1"), com, sel, 0) { Lo = -1e9, Hi = 1.6 });
                b.Add(new AnalogSwitch(b.Pin("2"), com, sel, 0) { Lo = 1.7, Hi = 3.3 });
                b.Add(new AnalogSwitch(b.Pin("3"), com, sel, 0) { Lo = 3.4 });
                b.Part.Kind = "аналоговый мультиплексор (выбор уровнем S)";
            }, "an-mux");

            Reg(b =>
            {
                // Frequency comes from a Hz figure, default 1 MHz. MaxTimeStep = 1/(40·f) keeps 40
                // steps per period, i.e. 25 ns at 1 MHz.
                double fr = b.Unit("Hz", 1e6);
                bool en = b.Connected("1");
                var fb = new FunctionBlock { Inputs = new[] { b.Pin("1") }, Outputs = new[] { b.Pin("3") }, Supply = b.Pin("2"),
                    Rout = 50, Iq = 1e-3, MaxTimeStep = 1.0 / (fr * 40.0) };
                fb.F = (c, a, vs, o) =>
                {
                    // An unconnected enable pin means always on; otherwise the output is on above
                    // half the supply. The output is a smoothed square wave taken from the sign of
                    // a sine at f.
                    double on = en ? Smooth.Step(a[0], vs / 2.0, 0.05) : 1.0;
                    o[0] = on * vs * Smooth.Step(Math.Sin(2 * Math.PI * fr * c.Time), 0, 0.05);
                };
                b.Add(fb);
                b.Part.Kind = "генератор " + SimValue.Hertz(fr);
            }, "an-oscillator");

            Reg(b =>
            {
                double fr = b.Unit("Hz", 50000);
                var fb = new FunctionBlock { Inputs = new[] { b.Pin("1"), b.Pin("2"), b.Pin("3") }, Outputs = new[] { b.Pin("4"), b.Pin("5") },
                    Rout = 20, MaxTimeStep = 1.0 / (fr * 40.0) };
                fb.F = (c, a, vs, o) =>
                {
                    // Duty follows pin 1: 0 V → 1, clamped to 0.95; 1.25 V → 0.5; 2.5 V and above
                    // → 0. Pin 2 above about 1 V forces duty to 0. phase is the fractional part of
                    // time × f.
                    double duty = Smooth.Clamp(1.0 - a[0] / 2.5, 0, 0.95, 0.01) * (1.0 - Smooth.Step(a[1], 1.0, 0.02));
                    double phase = c.Time * fr % 1.0;
                    // The high level is LogicSupply × 2.4; the second output is fixed at 5 V.
                    o[0] = phase < duty ? c.Env.LogicSupply * 2.4 : 0;
                    o[1] = 5;
                };
                b.Add(fb);
                b.Part.Kind = "ШИМ-контроллер " + SimValue.Hertz(fr);
            }, "an-pwm");

            Reg(b =>
            {
                var fb = new FunctionBlock { Inputs = new[] { b.Pin("1") }, Outputs = new[] { b.Pin("4"), b.Pin("5") },
                    Supply = b.Pin("2"), Ref = b.Pin("3"), Rout = 5, Iq = 1e-3 };
                fb.F = (c, a, vs, o) =>
                {
                    // Pin 1 above about 1.6 V drives output 4 to the supply and output 5 low, so
                    // the two outputs are always complementary.
                    double hi = Smooth.Step(a[0], 1.6, 0.05);
                    o[0] = vs * hi;
                    o[1] = vs * (1.0 - hi);
                };
                b.Add(fb);
                b.Part.Kind = "драйвер затворов";
                b.Part.Limits.MaxSupply = 20;
                b.Part.SupplyPins.Add(b.Pin("2"));
                b.Part.SupplyPins.Add(b.Pin("3"));
            }, "an-gate-driver");

            Reg(b =>
            {
                var fb = new FunctionBlock { Inputs = new[] { b.Pin("1"), b.Pin("2") },
                    Outputs = new[] { b.Pin("5"), b.Pin("6"), b.Pin("7"), b.Pin("8") }, Rout = 50 };
                fb.F = (c, a, vs, o) =>
                {
                    double vref = Math.Max(0.1, a[1]);
                    // Code = floor(16·Vin/Vref), clamped to 0–15, with Vref floored at 0.1 V. For
                    // example, Vin 2.5 V with Vref 5 V → 8, so only the bit-3 output (pin 8) is
                    // high.
                    int code = (int)Math.Max(0, Math.Min(15, Math.Floor(16 * a[0] / vref)));
                    for (int bit = 0; bit < 4; bit++)
                        o[bit] = ((code >> bit) & 1) != 0 ? c.Env.LogicSupply : 0;
                };
                b.Add(fb);
                b.Part.Kind = "АЦП 4 бита (непрерывно)";
            }, "an-adc");

            Reg(b =>
            {
                var fb = new FunctionBlock { Inputs = new[] { b.Pin("1"), b.Pin("2"), b.Pin("3"), b.Pin("4"), b.Pin("6") },
                    Outputs = new[] { b.Pin("5") }, Rout = 50 };
                fb.F = (c, a, vs, o) =>
                {
                    int code = 0;
                    for (int bit = 0; bit < 4; bit++)
                        if (a[bit] > c.Env.LogicSupply / 2.0) code |= 1 << bit;
                    o[0] = a[4] * code / 15.0;
                };
                b.Add(fb);
                b.Part.Kind = "ЦАП 4 бита";
            }, "an-dac");

            Reg(b => { Block(b, "1", "2", "ВЧ-усилитель ×10", (c, a, o) => o[0] = Smooth.Clamp(10 * a[0], -5, 5, 0.01)); }, "rf-amp");
            Reg(b =>
            {
                double db = b.Num(10);
                // Converts dB to a voltage ratio: 10 dB → 10^(−0.5) ≈ 0.316.
                double k = Math.Pow(10, -db / 20.0);
                Block(b, "1", "2", "аттенюатор " + db + " дБ", (c, a, o) => o[0] = k * a[0]);
            }, "rf-attenuator");
            Reg(b => { Resistor(b, "1", "2", 50); b.Part.Kind = "ВЧ-фильтр (как 50 Ом)"; }, "rf-filter");
            Reg(b =>
            {
                var fb = new FunctionBlock { Inputs = new[] { b.Pin("1"), b.Pin("2") }, Outputs = new[] { b.Pin("3") }, Rout = 50 };
                fb.F = (c, a, vs, o) => o[0] = a[0] * a[1];
                b.Add(fb);
                b.Part.Kind = "смеситель (перемножитель)";
            }, "rf-mixer");
            Reg(b =>
            {
                int inp = b.Pin("1"), outp = b.Pin("2");
                // A series diode into 1 nF and 100 kΩ to ground gives a 100 µs time constant for
                // holding the peaks.
                b.Add(new Diode(inp, outp, SimParts.Diode("1N60", "")));
                b.Add(new Capacitor(outp, 0, 1e-9));
                b.Add(new Resistor(outp, 0, 100e3));
                b.Part.Kind = "детектор огибающей";
            }, "rf-detector");

            // Level 5 makes Mcu set a 5.5 V maximum supply; level 3.3 makes it 3.6 V.
            Reg(b => { Mcu(b, "4", "5", new[] { "6", "7", "8", "9", "10" }, 5, "микроконтроллер"); }, "dig-mcu");
            Reg(b => { Mcu(b, "3", "4", new[] { "5", "6", "7", "8" }, 3.3, "ПЛИС"); }, "dig-fpga");
            Reg(b =>
            {
                // No element is added, so these parts appear on the bench but stay out of the
                // calculation.
                b.Part.NotSimulated = true;
                b.Part.Kind = "память / приёмопередатчик";
                b.Part.ModelNote = "вне расчёта: без питания на символе";
            }, "dig-ram", "dig-rom", "dig-uart");
        }

        // функциональный блок «вход → выход» без питания
        private static void Block(PartBuild b, string inp, string outp, string kind, Action<SimContext, double[], double[]> fn)
        {
            // Wraps a three-argument function as FunctionBlock.F, dropping the supply argument.
            var fb = new FunctionBlock { Inputs = new[] { b.Pin(inp) }, Outputs = new[] { b.Pin(outp) }, Rout = 50 };
            fb.F = (c, a, vs, o) => fn(c, a, o);
            b.Add(fb);
            b.Part.Kind = kind;
        }

        private static void OpAmps(PartBuild b, string[][] units, string vp, string vn)
        {
            // An empty value on the quad symbol uses a fixed model name; otherwise SimParts.OpAmp
            // picks the model from the value.
            var m = SimParts.OpAmp(string.IsNullOrEmpty(b.Value) && b.C.SymbolId == "ic-lm324" ? "LM324" : b.Value);
            int pp = b.Pin(vp), nn = b.Pin(vn);
            foreach (var u in units)
            {
                // Single-unit packages always build their unit. In multi-unit packages, a unit is
                // skipped when none of its three signal pins is connected.
                if (units.Length <= 1 || b.Connected(u[2]) || b.Connected(u[0]) || b.Connected(u[1]))
                    b.Add(new OpAmp(b.Pin(u[0]), b.Pin(u[1]), b.Pin(u[2]), pp, nn, m));
            }

            // If every unit was skipped, the first one is still added so the part has an element.
            // This check relies on the part having no elements before OpAmps runs.
            if (b.Part.Elements.Count == 0)
                b.Add(new OpAmp(b.Pin(units[0][0]), b.Pin(units[0][1]), b.Pin(units[0][2]), pp, nn, m));

            b.Part.Kind = "операционный усилитель " + m.Name;
            // Slew rate is stored in V/s and shown in V/µs.
            b.Part.ModelNote = "полоса " + SimValue.Hertz(m.Gbw) + ", скорость " + (m.SlewRate / 1e6).ToString("0.##") + " В/мкс";
            b.Part.Limits.MinSupply = m.MinSupply;
            b.Part.Limits.MaxSupply = m.MaxSupply;
            b.Part.SupplyPins.Add(pp);
            b.Part.SupplyPins.Add(nn);
            b.Part.Limits.MaxCurrent = m.MaxOutCurrent;
        }

        private static void Timer(PartBuild b, string vcc, string gnd, string trig, string thr, string cv,
            string rst, string outp, string dis, int vccNode = -1, int gndNode = -1)
        {
            // Explicit node numbers take priority over pin names. b.Pin is then never called for
            // vcc or gnd, which lets the internal-supply builder pass null names.
            int vccN = vccNode >= 0 ? vccNode : b.Pin(vcc), gndN = gndNode >= 0 ? gndNode : b.Pin(gnd);
            var t = new Timer555(vccN, gndN, b.Pin(trig), b.Pin(thr), b.Pin(cv), b.Pin(rst), b.Pin(outp), b.Pin(dis));
            t.Cmos = SimParts.IsCmos555(b.Value);
            t.ResetFloating = !b.Connected(rst);
            // CMOS variants get a 2–15 V range; otherwise the timer keeps its own MinSupply and
            // MaxSupply, which are copied into the limits below.
            if (t.Cmos) { t.MinSupply = 2.0; t.MaxSupply = 15.0; }
            b.Add(t);
            b.Part.Kind = t.Cmos ? "таймер 555 КМОП" : "таймер NE555";
            b.Part.ModelNote = "делитель 3×5 кОм, компараторы 1/3 и 2/3, выход до "
                + (t.Cmos ? "питания" : "питание − 1,5 В");
            b.Part.Limits.MinSupply = t.MinSupply;
            b.Part.Limits.MaxSupply = t.MaxSupply;
            b.Part.Limits.MaxCurrent = 0.2;
            b.Part.SupplyPins.Add(vccN);
            b.Part.SupplyPins.Add(gndN);
        }

        // корпуса DIP-8 по номиналу
        private static void Dip8(PartBuild b)
        {
            // Picks the model by substrings of the upper-cased value, first match wins: timer,
            // power amplifier, dual comparator, dual op-amp, single op-amp. Anything else is left
            // out of the calculation.
            var v = b.Value.ToUpperInvariant();
            if (v.Contains("555")) { Timer(b, "8", "1", "2", "6", "5", "4", "3", "7"); return; }

            if (v.Contains("LM386"))
            {
                // Gain is 200 when both pin 1 and pin 8 are connected, else 20. The output is
                // centred on half the supply and kept 0.5 V inside the rails: 10 mV in at gain 20
                // on 9 V → 4.7 V.
                bool shunt = b.Connected("1") && b.Connected("8");
                double kuv = shunt ? 200.0 : 20.0;
                var fb = b.Add(new FunctionBlock { Inputs = new[] { b.Pin("3"), b.Pin("2") },
                    Outputs = new[] { b.Pin("5") }, Supply = b.Pin("6"), Ref = b.Pin("4"),
                    Rout = 0.3, Iq = 4e-3, InputResistance = 50e3 });
                fb.F = (c, a, vs, o) => o[0] = Smooth.Clamp(vs / 2.0 + kuv * (a[0] - a[1]), 0.5, vs - 0.5, 0.05);
                b.Part.Kind = "усилитель мощности LM386 ×" + kuv;
                b.Part.Limits.MinSupply = 4; b.Part.Limits.MaxSupply = 12;
                b.Part.SupplyPins.Add(b.Pin("6"));
                b.Part.SupplyPins.Add(b.Pin("4"));
                return;
            }

            if (v.Contains("393") || v.Contains("LM2903"))
            {
                b.Add(new Comparator(b.Pin("3"), b.Pin("2"), b.Pin("1"), b.Pin("8"), b.Pin("4")));
                b.Add(new Comparator(b.Pin("5"), b.Pin("6"), b.Pin("7"), b.Pin("8"), b.Pin("4")));
                b.Part.Kind = "сдвоенный компаратор " + b.Value;
                b.Part.Limits.MinSupply = 2; b.Part.Limits.MaxSupply = 36;
                b.Part.SupplyPins.Add(b.Pin("8"));
                b.Part.SupplyPins.Add(b.Pin("4"));
                return;
            }

            // The dual op-amp list is checked before the single one, so a value matching both gets
            // two units.
            if (v.Contains("358") || v.Contains("072") || v.Contains("082") || v.Contains("5532")
                || v.Contains("4558") || v.Contains("MCP6002") || v.Contains("TL062"))
            {
                OpAmps(b, new[] { new[] { "3", "2", "1" }, new[] { "5", "6", "7" } }, "8", "4");
                return;
            }

            if (v.Contains("741") || v.Contains("071") || v.Contains("081") || v.Contains("5534") || v.Contains("УД7"))
            {
                // Single op-amp layout: signal pins 3, 2 and output 6, supply on pins 7 and 4.
                OpAmps(b, new[] { new[] { "3", "2", "6" } }, "7", "4");
                return;
            }

            b.Part.NotSimulated = true;
            b.Part.Kind = "корпус DIP-8";
            b.Part.ModelNote = "вне расчёта: по номиналу «" + b.Value + "» модель не найдена (знаю 555, LM386, LM358, TL072, NE5532, LM393, 741)";
        }

        private static void Gate(PartBuild b, LogicKind kind)
        {
            // Pin roles come from each symbol pin's Type. Input pins become inputs, flagged
            // floating when unconnected. Output, Tristate and OpenCollector pins become outputs.
            // Other types, such as power pins, are skipped.
            var ins = new List<int>();
            var outs = new List<int>();
            var floating = new List<bool>();
            if (b.Symbol != null)
                foreach (SymbolPin sp in b.Symbol.Pins)
                {
                    var t = Placement.ParsePinType(sp.Type);
                    if (t == PinType.Input) { ins.Add(b.Pin(sp.Number)); floating.Add(!b.Connected(sp.Number)); }
                    else if (t == PinType.Output || t == PinType.Tristate || t == PinType.OpenCollector)
                        outs.Add(b.Pin(sp.Number));
                }
            // The block gets no Vdd or Gnd here, unlike the package builders above.
            var g = new LogicBlock { Kind = kind, Inputs = ins.ToArray(), Outputs = outs.ToArray(), InputFloating = floating.ToArray() };
            b.Add(g);
            b.Part.Kind = "логика: " + kind + " (питание стенда)";
        }

        // МК/ПЛИС — чёрный ящик: ток питания + подключённые линии входа-выхода
        private static void Mcu(PartBuild b, string vcc, string gnd, string[] io, double level, string kind)
        {
            int vccP = b.Pin(vcc), gndP = b.Pin(gnd);
            var L = b.Add(new PowerLoad(vccP, gndP));
            // Fixed 10 mA draw between the supply pins, with Vmin 1.8 V.
            L.Current = 10e-3; L.Vmin = 1.8;
            foreach (var p in io)
                if (b.Connected(p))
                {
                    // Only connected I/O pins get a DrivenOutput between the rails. Each is
                    // exposed as a bench switch named designator.pin, for example "DD1.6".
                    var t = b.Add(new DrivenOutput(b.Pin(p), vccP, gndP));
                    b.Switch(t, b.Des + "." + p);
                }
            b.Part.BlackBox = true;
            b.Part.Kind = kind;
            b.Part.ModelNote = "чёрный ящик: ток питания 10 мА, выводы — вход/выход по выбору на стенде";
            // A level above 4 V gives a 5.5 V maximum supply, otherwise 3.6 V.
            b.Part.Limits.MinSupply = 1.8; b.Part.Limits.MaxSupply = level > 4 ? 5.5 : 3.6;
            b.Part.SupplyPins.Add(vccP);
            b.Part.SupplyPins.Add(gndP);
            // The supply load becomes the part's Main element.
            b.Part.Main = L;
        }
    }
}
