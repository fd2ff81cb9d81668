/*
 * Finds the I2C modules drawn in the circuit and registers each with the emulator, either on a
 * pair of controller pins or behind a PaHub socket. It also records every wired PbHub pin. Attach
 * must run first and rebuilds all state. After it, Feed pushes circuit voltages and environment
 * readings in each tick, Pull copies PbHub outputs back onto circuit pins, and Release takes those
 * outputs off again. The first EntryPointNotFoundException disables the object for good.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SchemeEditor.Sim;

namespace SchemeEditor.Esp32Emu
{
    /// <summary>
    /// Модули M5 на шине I2C (<see cref="M5I2cUnit"/>) внутри эмулятора прошивки: регистрирует их
    /// в эмуляторе, подаёт им показания окружения и забирает выходы гнёзд PbHub в узлы схемы.
    /// </summary>
    internal sealed class ExternalUnits
    {
        private readonly List<Reg> _regs = new List<Reg>();
        private readonly List<HubPin> _hubPins = new List<HubPin>();
        // Эмулятор без esp32emu_dev_*: отмечаем один раз и больше его не зовём.
        private bool _unsupported;

        /// <summary>
        /// Key bytes are built once here, so FeedCore passes the same arrays every tick instead of
        /// rebuilding them.
        /// </summary>
        private static readonly byte[] KCo2 = Esp32Native.Key("co2"), KTemp = Esp32Native.Key("temperature"),
                                       KHum = Esp32Native.Key("humidity"), KTvoc = Esp32Native.Key("tvoc"),
                                       KEco2 = Esp32Native.Key("eco2");

        public bool Any => _regs.Count > 0;

        private sealed class Reg
        {
            public M5I2cUnit Unit;
            public int Id;
            public string Path = "";
        }

        private sealed class HubPin
        {
            public int Id;
            public PbHubPin Pin;
            public byte[] InKey, OutKey, PwmKey;
            /// <summary>
            /// NaN means nothing was sent yet, so the first Feed always writes the input whatever
            /// the deadband.
            /// </summary>
            public double LastIn = double.NaN;
        }

        /// <summary>Подключает всё, что есть на шине.</summary>
        public void Attach(Esp32Native emu, SimContext c, IList<Esp32Pin> pins, Action<string> note)
        {
            // Release runs before the lists are cleared, so PbHub outputs from the previous attach
            // are taken off the circuit rather than left driven.
            Release();
            _regs.Clear();
            _hubPins.Clear();
            _nextEnv = 0;
            var found = M5I2cUnit.In(c.Circuit);
            // Once marked unsupported, later attaches return here without calling the emulator
            // again.
            if (found.Count == 0 || _unsupported) return;
            var byNode = new Dictionary<int, Esp32Pin>();
            foreach (var p in pins)
                if (p.Node > 0 && !byNode.ContainsKey(p.Node)) byNode[p.Node] = p;
            var our = new HashSet<M5I2cUnit>();
            try
            {
                foreach (var u in found)
                {
                    // Провода могли собрать в любой стороне — перепутанный SDA/SCL датчик не отдаёт
                    // ACK и на шине пропадает без всякого объяснения, так что перестраховываемся.
                    if (!byNode.TryGetValue(u.Sda, out var sda) || !byNode.TryGetValue(u.Scl, out var scl))
                    {
                        // A swapped pair is found by looking the nodes up the other way round.
                        // Such a module goes into our, so the PaHub scan skips it, but it is never
                        // registered.
                        if (byNode.TryGetValue(u.Sda, out scl) && byNode.TryGetValue(u.Scl, out sda))
                        { our.Add(u); note($"{u}: SDA и SCL перепутаны (SDA на G{scl.Gpio}, SCL на G{sda.Gpio}) — на шине его не видно."); }
                        continue;
                    }
                    our.Add(u);
                    if (!Powered(u, c, note)) continue; // без питания 5V датчик на шине и не встанет
                    var id = emu.DevAddI2c(u.Kind, sda.Gpio, scl.Gpio, u.Address);
                    Added(u, id, $"G{sda.Gpio}/G{scl.Gpio}", note);
                }
                // Модули за мультиплексором PaHub: шесть гнёзд, у каждого своя пара SDA/SCL.
                for (int h = 0; h < _regs.Count; h++)
                {
                    if (_regs[h].Unit.Kind != "pahub") continue;
                    for (int port = 0; port < 6; port++)
                    {
                        int sda = _regs[h].Unit.ChSda[port], scl = _regs[h].Unit.ChScl[port];
                        if (sda <= 0 || scl <= 0) continue;
                        foreach (var u in found)
                        {
                            // Skipping units already placed, and the hub itself, keeps one unit
                            // from being registered twice.
                            if (our.Contains(u) || u == _regs[h].Unit) continue;
                            if (u.Sda == sda && u.Scl == scl)
                            {
                                our.Add(u);
                                if (!Powered(u, c, note)) continue;
                                var id = emu.DevAddBehind(_regs[h].Id, port, u.Kind, u.Address);
                                Added(u, id, $"{_regs[h].Path} → {_regs[h].Unit.Designator} гнездо {port}", note);
                            }
                            else if (u.Sda == scl && u.Scl == sda)
                            { our.Add(u); note($"{u}: в гнезде {port} {_regs[h].Unit.Designator} SDA и SCL перепутаны — на шине его не видно."); }
                        }
                    }
                }
            }
            catch (EntryPointNotFoundException)
            {
                // With the flag set and the lists empty, Attach, Feed and Pull all do nothing from
                // now on.
                _unsupported = true;
                _regs.Clear();
                _hubPins.Clear();
                note($"эмулятор без поддержки внешних модулей: в esp32s3emu.dll нет esp32emu_dev_* — модули M5 на шине I2C прошивка не увидит ({found.Count} на схеме).");
            }
        }

        /// <summary>Модуль без питания 5V на шине не отвечает.</summary>
        private static bool Powered(M5I2cUnit u, SimContext c, Action<string> note)
        {
            if (u.Powered(c)) return true;
            note($"{u}: нет питания 5V — на шине не отвечает.");
            return false;
        }

        private void Added(M5I2cUnit u, int id, string where, Action<string> note)
        {
            // A non-positive id means the emulator rejected the device, so the unit stays out of
            // _regs and never gets readings.
            if (id <= 0)
            {
                note($"{u}: эмулятор не принял устройство «{u.Kind}» ({where}).");
                return;
            }
            var r = new Reg { Unit = u, Id = id, Path = where };
            _regs.Add(r);
            note($"на шине I2C: {u}" + (u.Address > 0 ? " 0x" + u.Address.ToString("X2") : "") + " — " + where);
            if (u.Kind != "pbhub") return;
            // 6 групп × 2 вывода PbHub: ключи in/out/pwm вида «группа.вывод».
            for (int g = 0; g < 6; g++) for (int s = 0; s < 2; s++)
            {
                var pin = u.Io[g, s];
                if (pin == null) continue;
                // Keys come from the group and pin index with invariant digits, e.g. group 2, pin
                // 1 gives in2.1, out2.1 and pwm2.1.
                var k = g.ToString(CultureInfo.InvariantCulture) + "." + s.ToString(CultureInfo.InvariantCulture);
                _hubPins.Add(new HubPin { Id = id, Pin = pin,
                    InKey = Esp32Native.Key("in" + k), OutKey = Esp32Native.Key("out" + k), PwmKey = Esp32Native.Key("pwm" + k) });
            }
        }

        private double _nextEnv;

        /// <summary>Вносит в прошивку то, что приходит снаружи: входы гнёзд hub и показания окружения.</summary>
        public void Feed(Esp32Native emu, SimContext c)
        {
            if (_regs.Count == 0) return;
            try { FeedCore(emu, c); }
            catch (EntryPointNotFoundException) { Unsupported(); }
        }

        private void FeedCore(Esp32Native emu, SimContext c)
        {
            // Входы hub каждый такт: напряжение на гнезде задаёт схема.
            foreach (var p in _hubPins)
            {
                double v = p.Pin.Volts(c);
                // A deadband of 0.02 V keeps small changes off the emulator. With a last value of
                // 3.30 V, 3.31 V is skipped, while 3.33 V is sent and becomes the new reference.
                if (!double.IsNaN(p.LastIn) && Math.Abs(v - p.LastIn) < 0.02) continue;
                p.LastIn = v;
                emu.DevSet(p.Id, p.InKey, v);
            }
            // Окружение — не чаще раза в 0,25 с.
            if (c.Time < _nextEnv) return;
            // The next send is timed from now: at 1.00 s, the next environment update waits until
            // Time reaches 1.25 s.
            _nextEnv = c.Time + 0.25;
            var e = c.Env;
            foreach (var r in _regs)
                if (r.Unit.Kind == "scd40") { emu.DevSet(r.Id, KCo2, e.Co2Ppm); emu.DevSet(r.Id, KTemp, e.TemperatureC); emu.DevSet(r.Id, KHum, e.HumidityPercent); }
                else if (r.Unit.Kind == "sgp30") { emu.DevSet(r.Id, KTvoc, e.TvocPpb); emu.DevSet(r.Id, KEco2, Math.Max(400d, e.Co2Ppm)); }
        }

        /// <summary>Забирает выходы hub в узлы схемы. true — что-то изменилось, надо дотолкнуть время.</summary>
        public bool Pull(Esp32Native emu)
        {
            if (_hubPins.Count == 0) return false;
            // On a missing entry point the outputs are released first and that result is returned,
            // so the caller still advances time if a pin just went dark.
            try { return PullCore(emu); } catch (EntryPointNotFoundException) { bool was = Release(); Unsupported(); return was; }
        }

        private void Unsupported()
        {
            _unsupported = true;
            _regs.Clear();
            _hubPins.Clear();
        }

        private bool PullCore(Esp32Native emu)
        {
            bool changed = false;
            foreach (var p in _hubPins)
            {
                double on = emu.DevGet(p.Id, p.OutKey);
                // A negative or NaN reading becomes -1, the same released state that Release
                // writes. Anything else is capped at 1, so 1.7 becomes 1 and 0.4 stays 0.4.
                double v = on < 0 || double.IsNaN(on) ? -1 : Math.Min(1, on);
                // PWM frequency is read only for a duty strictly between 0 and 1. Fully on, off or
                // released pins report 0 Hz.
                double hz = v > 0 && v < 1 ? emu.DevGet(p.Id, p.PwmKey) : 0;
                // Tolerances of 1e-6 on duty and 1e-3 Hz on frequency stop identical readings from
                // counting as a change every tick.
                if (Math.Abs(v - p.Pin.Duty) > 1e-6 || Math.Abs(hz - p.Pin.PwmHz) > 1e-3)
                { p.Pin.Duty = v; p.Pin.PwmHz = hz; changed = true; }
            }
            return changed;
        }

        /// <summary>Снимает выходы гнёзд hub со схемы. true — если какой-то выход был включён.</summary>
        public bool Release()
        {
            bool was = false;
            foreach (var p in _hubPins)
                if (p.Pin.Duty >= 0)
                {
                    p.Pin.Duty = -1;
                    p.Pin.PwmHz = 0;
                    was = true;
                }
            return was;
        }

        /// <summary>Строки для «Стенда»: что нашлось и что сейчас с гнёздами.</summary>
        public string Summary(SimContext c)
        {
            if (_regs.Count == 0) return "";
            var sb = new StringBuilder();
            foreach (var r in _regs) sb.Append("I2C: ").Append(r.Unit).Append(" — ").Append(r.Path).Append('\n');
            foreach (var p in _hubPins) sb.Append("  ").Append(p.Pin.Label).Append(": ").Append(p.Pin.ModeText)
                .Append(c != null ? ", " + p.Pin.Volts(c).ToString("0.00", CultureInfo.InvariantCulture) + " В" : "").Append('\n');
            return sb.ToString().TrimEnd('\n');
        }
    }
}
