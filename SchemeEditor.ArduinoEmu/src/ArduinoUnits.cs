/*
 * Connects the emulator's I2C devices to parts drawn in the circuit and keeps them in step with
 * it, frame by frame. Attach registers powered marker chips and M5 units on the given SDA/SCL
 * nodes, then the units behind each PaHub channel, and reports crossed or unpowered wiring through
 * note. Feed then pushes PbHub pin voltages and throttled environment readings into the emulator.
 * Pull applies the sketch's PbHub outputs to the pins, and Release returns those pins to the
 * undriven state. Summary lists what was registered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SchemeEditor.Sim;

namespace SchemeEditor.ArduinoEmu
{
    /// <summary>I2C-датчики и модули M5: их голос на шине и их живые данные из схемы.</summary>
    internal sealed class ArduinoUnits
    {
        /// <summary>
        /// Variable keys that Feed writes, built once and reused every frame. KChipTemp is built
        /// from the same name as KTemp but is written only to marker chips.
        /// </summary>
        private static readonly byte[] KCo2 = ArduinoNative.Key("co2");
        private static readonly byte[] KTemp = ArduinoNative.Key("temperature");
        private static readonly byte[] KHum = ArduinoNative.Key("humidity");
        private static readonly byte[] KTvoc = ArduinoNative.Key("tvoc");
        private static readonly byte[] KEco2 = ArduinoNative.Key("eco2");
        private static readonly byte[] KChipTemp = ArduinoNative.Key("temperature");

        /// <summary>
        /// Id is the emulator's handle for the unit. Path tells where the unit sits, direct on the
        /// bus or through a chain of hubs, and is shown in notes and in Summary.
        /// </summary>
        private sealed class Reg { public M5I2cUnit Unit; public int Id; public string Path = ""; }
        private sealed class HubPin
        {
            public int Id;
            public PbHubPin Pin;
            public byte[] InKey, OutKey, PwmKey;
            /// <summary>
            /// NaN until the first send, so the first Feed always writes the pin's input.
            /// </summary>
            public double LastIn = double.NaN;
        }

        private readonly List<Reg> _regs = new List<Reg>();
        private readonly List<HubPin> _hubPins = new List<HubPin>();
        private readonly List<KeyValuePair<I2cChipMark, int>> _chips = new List<KeyValuePair<I2cChipMark, int>>();
        /// <summary>
        /// Simulation time from which Feed may push environment values again. Zero makes the first
        /// Feed push them at once.
        /// </summary>
        private double _nextEnv;

        public void Attach(ArduinoNative emu, SimContext c, int sdaNode, int sclNode, Action<string> note)
        {
            // Releases the previous pins before the lists are cleared, so outputs left by an
            // earlier registration drop to undriven instead of staying stuck.
            Release();
            _regs.Clear(); _hubPins.Clear(); _chips.Clear();
            _nextEnv = 0;
            // A non-positive node means that bus line is not connected, so nothing is registered.
            if (sdaNode <= 0 || sclNode <= 0) return;

            // Свои датчики: маркер несёт адрес шины.
            foreach (I2cChipMark m in ArduinoParts.In<I2cChipMark>(c.Circuit))
            {
                // The crossed-wiring check runs before the match test, so swapped lines are
                // reported instead of being skipped silently.
                if (m.Sda == sclNode && m.Scl == sdaNode)
                    { note(m + ": SDA и SCL перепутаны — на шине его не видно."); continue; }
                if (m.Sda != sdaNode || m.Scl != sclNode) continue;
                if (!m.Powered(c)) { note(m + ": нет питания — на шине не отвечает."); continue; }
                int devAddr = m.Address(c);
                int devId = emu.DevAddI2c(m.Kind, devAddr);
                // The emulator returns a non-positive id when it rejects the device.
                if (devId <= 0) { note(m + ": эмулятор не принял устройство «" + m.Kind + "»."); continue; }
                _chips.Add(new KeyValuePair<I2cChipMark, int>(m, devId));
                note("на шине I2C: " + m + " 0x" + devAddr.ToString("X2") + " — датчик на груди, дыхание 14 в минуту");
            }

            var units = M5I2cUnit.In(c.Circuit);
            if (units.Count == 0) return;
            // Units already placed or reported, so the PaHub pass neither registers nor reports
            // any of them twice.
            var done = new HashSet<M5I2cUnit>();

            foreach (M5I2cUnit u in units)
            {
                if (u.Sda == sdaNode && u.Scl == sclNode)
                {
                    done.Add(u);
                    if (!Powered(u, c, note)) continue;
                    Added(u, emu.DevAddI2c(u.Kind, u.Address), "SDA/SCL", note);
                }
                else if (u.Sda == sclNode && u.Scl == sdaNode)
                {
                    done.Add(u);
                    note(u + ": SDA и SCL перепутаны — на шине его не видно.");
                }
            }
            // Устройства за PaHub: каждое в своём гнезде.
            for (int i = 0; i < _regs.Count; i++)
            {
                // The loop reads _regs.Count on every pass, and Added appends units found behind a
                // hub. A PaHub that sits behind another PaHub is therefore scanned in the same
                // loop, and its Path extends its parent's Path.
                Reg hub = _regs[i];
                if (hub.Unit.Kind != "pahub") continue;
                for (int ch = 0; ch < 6; ch++)
                {
                    int sda = hub.Unit.ChSda[ch], scl = hub.Unit.ChScl[ch];
                    // A channel with either line unconnected has nothing behind it.
                    if (sda <= 0 || scl <= 0) continue;
                    foreach (M5I2cUnit b in units)
                    {
                        if (done.Contains(b) || b == hub.Unit) continue;
                        if (b.Sda == sda && b.Scl == scl)
                        {
                            done.Add(b);
                            if (Powered(b, c, note))
                                Added(b, emu.DevAddBehind(hub.Id, ch, b.Kind, b.Address),
                                      hub.Path + " → " + hub.Unit.Designator + " гнездо " + ch, note);
                        }
                        else if (b.Sda == scl && b.Scl == sda)
                        { done.Add(b); note(b + ": в гнезде " + ch + " " + hub.Unit.Designator + " SDA и SCL перепутаны — на шине его не видно."); }
                    }
                }
            }
        }

        /// <summary>
        /// Both direct and hub-connected units use this check, so the missing-power note is the
        /// same for every unit.
        /// </summary>
        private static bool Powered(M5I2cUnit u, SimContext c, Action<string> note)
        {
            if (u.Powered(c)) return true;
            note(u + ": нет питания 5V — на шине не отвечает.");
            return false;
        }

        private void Added(M5I2cUnit u, int id, string where, Action<string> note)
        {
            // A rejected unit gets a note and is not added to _regs or to the hub pins.
            if (id <= 0) { note(u + ": эмулятор не принял устройство «" + u.Kind + "»."); return; }
            _regs.Add(new Reg { Unit = u, Id = id, Path = where });
            note("на шине I2C: " + u + (u.Address > 0 ? " 0x" + u.Address.ToString("X2") : "") + " — " + where);
            // PbHub: регистрируем его выводы.
            if (u.Kind != "pbhub") return;
            // A PbHub has 6 ports with 2 pins each. Keys end in "port.pin", so port 2 pin 1 gives
            // "in2.1", "out2.1" and "pwm2.1". Invariant culture keeps the digits plain.
            for (int pn = 0; pn < 6; pn++)
                for (int pd = 0; pd < 2; pd++)
                {
                    PbHubPin p = u.Io[pn, pd];
                    if (p == null) continue;
                    string base_ = pn.ToString(CultureInfo.InvariantCulture) + "." + pd.ToString(CultureInfo.InvariantCulture);
                    _hubPins.Add(new HubPin
                    {
                        Id = id, Pin = p,
                        InKey = ArduinoNative.Key("in" + base_),
                        OutKey = ArduinoNative.Key("out" + base_),
                        PwmKey = ArduinoNative.Key("pwm" + base_)
                    });
                }
        }

        /// <summary>Кадр: данные схемы → переменные устройств.</summary>
        public void Feed(ArduinoNative emu, SimContext c)
        {
            if (_regs.Count == 0 && _chips.Count == 0) return;
            foreach (HubPin hp in _hubPins)           // входы — каждый кадр
            {
                double v = hp.Pin.Volts(c);
                // A value is sent on the first frame or when it moves by 0.02 V or more. A move
                // from 3.30 to 3.31 is skipped, and a move to 3.33 is sent. The negated comparison
                // also sends when v is NaN.
                if (double.IsNaN(hp.LastIn) || !(Math.Abs(v - hp.LastIn) < 0.02))
                { hp.LastIn = v; emu.DevSet(hp.Id, hp.InKey, v); }
            }
            // Environment values go out at most four times per simulated second, while pin inputs
            // go out every frame.
            if (c.Time < _nextEnv) return;
            _nextEnv = c.Time + 0.25;
            BenchEnvironment e = c.Env;
            foreach (var cp in _chips) emu.DevSet(cp.Value, KChipTemp, e.TemperatureC);
            foreach (Reg r in _regs)
            {
                if (r.Unit.Kind == "scd40")
                {
                    emu.DevSet(r.Id, KCo2, e.Co2Ppm);
                    emu.DevSet(r.Id, KTemp, e.TemperatureC);
                    emu.DevSet(r.Id, KHum, e.HumidityPercent);
                }
                else if (r.Unit.Kind == "sgp30")
                {
                    emu.DevSet(r.Id, KTvoc, e.TvocPpb);
                    // eCO2 is floored at 400: a Co2Ppm of 350 is sent as 400.
                    emu.DevSet(r.Id, KEco2, Math.Max(400d, e.Co2Ppm));
                }
            }
        }

        /// <summary>Кадр: чего хочет скетч. true — схему нарисовать заново.</summary>
        public bool Pull(ArduinoNative emu)
        {
            bool touched = false;
            foreach (HubPin hp in _hubPins)
            {
                double want = emu.DevGet(hp.Id, hp.OutKey);
                // A negative or NaN output means the pin is undriven (-1). Values above 1 are
                // capped, so 1.7 becomes 1.
                double duty = want < 0 || double.IsNaN(want) ? -1 : Math.Min(1.0, want);
                // The PWM frequency is read only for a duty strictly between 0 and 1. At 0 or 1
                // the pin holds a steady level and the frequency is 0.
                double fHz = duty > 0 && duty < 1 ? emu.DevGet(hp.Id, hp.PwmKey) : 0;
                // The tolerances stop float jitter from triggering a redraw. touched tells the
                // caller to redraw the circuit.
                if (Math.Abs(duty - hp.Pin.Duty) > 1e-6 || Math.Abs(fHz - hp.Pin.PwmHz) > 1e-3)
                { hp.Pin.Duty = duty; hp.Pin.PwmHz = fHz; touched = true; }
            }
            return touched;
        }

        /// <summary>Скетч остановлен: оставленные им сигналы — мёртвые.</summary>
        public bool Release()
        {
            bool touched = false;
            foreach (HubPin hp in _hubPins)
                if (hp.Pin.Duty >= 0) { hp.Pin.Duty = -1; hp.Pin.PwmHz = 0; touched = true; }
            return touched;
        }

        public string Summary(SimContext c)
        {
            // Returns an empty string when nothing is registered. Voltages are printed only when a
            // context is given, and the trailing newline is trimmed.
            if (_regs.Count == 0 && _chips.Count == 0) return "";
            StringBuilder b = new StringBuilder();
            foreach (var cp in _chips) b.Append("I2C: ").Append(cp.Key).Append('\n');
            foreach (Reg r in _regs) b.Append("I2C: ").Append(r.Unit).Append(" — ").Append(r.Path).Append('\n');
            foreach (HubPin hp in _hubPins)
                b.Append("  ").Append(hp.Pin.Label).Append(": ").Append(hp.Pin.ModeText)
                 .Append(c != null ? ", " + hp.Pin.Volts(c).ToString("0.00", CultureInfo.InvariantCulture) + " В" : "")
                 .Append('\n');
            return b.ToString().TrimEnd('\n');
        }
    }
}
