/*
 * Runs a firmware image in an ArduinoNative emulator as an element of the circuit. The constructor
 * and ChooseFirmware prepare the image on a background task. Accept, on each accepted transient
 * step, applies pending power-off and start requests, feeds supply, reset, pin voltages and serial
 * bytes into the emulator, runs it up to circuit time, then reads pin modes and serial output
 * back. UI-side methods only set volatile flags or queue data, and _lock keeps Start, Stop, the
 * step, DumpCpu and ExternalSummary from using the emulator at once. Headless writes serial, log
 * and pin dumps when the board is disposed, if the environment variable names a folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SchemeEditor.Sim;
using SchemeEditor.Sim.Emu;

namespace SchemeEditor.ArduinoEmu
{
    /// <summary>A firmware-driven board inside the circuit.</summary>
    public sealed class EmulatedArduino : SimElement, IDisposable
    {
        /// <summary>
        /// Board pins; Accept walks this list twice per step, and FindPin searches it linearly by
        /// emulator pin index.
        /// </summary>
        public readonly List<ArduinoPin> PinList = new List<ArduinoPin>();
        public readonly string Designator;
        public readonly string FirmwarePath;
        public readonly string DataDir;
        public readonly int Board;
        public readonly string BoardTitle;

        public int Gnd;
        public int Rail;
        /// <summary>
        /// The -1 defaults mean not wired; the checks use "&gt; 0", so node 0 also counts as not
        /// wired.
        /// </summary>
        public int ResetNode = -1;
        public int ArefNode = -1;
        /// <summary>
        /// The supply must be strictly above this to run, so a rail at exactly 2.7 V counts as
        /// unpowered.
        /// </summary>
        public double MinVcc = 2.7;

        private readonly object _lock = new object();
        private SerialWires _wires;
        /// <summary>
        /// Per hardware port, the emulator pin indices of TX and RX, refilled on every Start; while
        /// empty, the RX loop in Accept does nothing.
        /// </summary>
        private int[] _serialTx = new int[0];
        private int[] _serialRx = new int[0];
        /// <summary>
        /// Circuit nodes of the pins the emulator names SDA and SCL, or -1 when it has none; handed
        /// to the units on attach.
        /// </summary>
        private int _sdaNode = -1;
        private int _sclNode = -1;
        private ArduinoNative _emu;
        /// <summary>
        /// Yields the prepared image path, or faults with the preparation log; replaced on every
        /// StartBuild, and Start reads whichever task is current.
        /// </summary>
        private Task<string> _build;
        private string _image;
        /// <summary>
        /// Set whenever pin outputs change; CommitEvent returns and clears it.
        /// </summary>
        private bool _changed;
        private bool _disposed;
        private volatile bool _pendingStart;
        private volatile bool _pendingOff;
        private volatile bool _wantReset;
        /// <summary>
        /// Circuit time that corresponds to firmware time zero; the firmware is run until its clock
        /// reaches (Time - _t0) seconds.
        /// </summary>
        private double _t0;
        private bool _powered;
        /// <summary>
        /// True while the chip is unpowered or held in reset; on release it decides whether the
        /// emulator is reset, and _lostPower picks the argument passed to Reset.
        /// </summary>
        private bool _held;
        private bool _lostPower;
        private SimContext _ctx;
        private readonly ArduinoUnits _units = new ArduinoUnits();
        /// <summary>
        /// The units are attached on the first powered step after Start, because Attach needs the
        /// running emulator and a context.
        /// </summary>
        private bool _unitsPending;
        /// <summary>
        /// One UTF-8 decoder per port, so a multi-byte character split across two steps is still
        /// joined.
        /// </summary>
        private Decoder[] _decoders = new Decoder[0];
        /// <summary>
        /// Circuit times of the next status refresh (every 0.5 s) and EEPROM autosave (every 2 s);
        /// both go back to 0 at each transient start, so the first powered step does both.
        /// </summary>
        private double _nextInfo;
        private double _nextEeprom;

        public volatile bool Running;
        public volatile bool PoweredOff;
        public volatile string State = "прошивка готовится";
        public volatile string[] PortNames = new string[0];
        public double FirmwareSeconds;
        public volatile string Info = "";
        public uint Resets;
        public volatile bool LedOn;
        public volatile int SleepPercent;

        /// <summary>Text the firmware has printed, port by port, for the monitor.</summary>
        public readonly ConcurrentQueue<KeyValuePair<int, string>> SerialOut = new ConcurrentQueue<KeyValuePair<int, string>>();
        /// <summary>
        /// Copy of port 0 text for the dump; appending stops once it has 4 Mi characters, checked
        /// before each append.
        /// </summary>
        public readonly StringBuilder Serial0Log = new StringBuilder();
        /// <summary>What happened besides printing: starts, stops, resets, eeprom.</summary>
        public readonly ConcurrentQueue<string> Notes = new ConcurrentQueue<string>();
        /// <summary>
        /// Monitor input, queued from any thread and drained in Accept.
        /// </summary>
        private readonly ConcurrentQueue<KeyValuePair<int, byte[]>> _serialIn = new ConcurrentQueue<KeyValuePair<int, byte[]>>();
        private volatile string _source;
        private SimCircuit _circuit;
        /// <summary>
        /// _btIn is the pin wired to the module's TXD, _btOut the pin reaching its RXD through a
        /// resistor, _btPort the module's index in PortNames, or -1.
        /// </summary>
        private ArduinoPin _btIn;
        private ArduinoPin _btOut;
        private int _btPort = -1;
        private volatile bool _eraseEeprom;
        /// <summary>
        /// Set once the saved file has been emptied, so the running instance's EEPROM is no longer
        /// saved over it; the next Start clears it.
        /// </summary>
        private bool _eepromErased;

        /// <summary>The firmware being simulated — a .hex file or a project folder.</summary>
        public string Source { get { return _source; } }
        public string ImagePath { get { return _image; } }

        public void ChooseFirmware(string path)
        {
            // A null, empty or unchanged path is ignored; otherwise a new build starts, and the
            // restart flag makes the next Accept after the build load it.
            if (string.IsNullOrEmpty(path) || path == _source) return;
            _source = path;
            StartBuild();
            RequestRestart();
        }

        public EmulatedArduino(string designator, string firmwarePath, string dataDir, int board, string boardTitle)
        {
            Designator = designator;
            FirmwarePath = firmwarePath;
            DataDir = dataDir;
            Board = board;
            BoardTitle = boardTitle;
            _source = firmwarePath;
            // Building starts at once, so the image is often ready by the first transient step.
            StartBuild();
            Headless.Track(this);
        }

        /// <summary>
        /// The FQBN is computed on the calling thread, but _source is read when the task runs;
        /// State is written from the worker through the callback.
        /// </summary>
        private void StartBuild()
        {
            State = "подготовка прошивки…";
            string fqbn = ArduinoNative.BoardFqbn(Board);
            _build = Task.Run(delegate {
                string log;
                string image = ArduinoFirmware.Prepare(_source, fqbn, s => State = s, out log);
                // Throwing faults the task, and Start shows the inner message as State.
                if (image == null) throw new InvalidOperationException(log);
                return image;
            });
        }

        public override void Setup(SimCircuit c)
        {
            // The wires are shared per circuit, so boards exchange serial bytes by node.
            _wires = SerialWires.For(c);
            _circuit = c;
        }

        /// <summary>
        /// Only connected digital pins on a node above 0 are candidates. TXD must sit on a pin node
        /// directly, while RXD may reach one through a resistor. The first module with either link
        /// wins, and its port index is the count of names so far; with one hardware port named,
        /// Bluetooth becomes port 1.
        /// </summary>
        private void FindBluetooth(List<string> names)
        {
            _btPort = -1;
            _btIn = null;
            _btOut = null;
            List<Hc05Mark> modules = ArduinoParts.In<Hc05Mark>(_circuit);
            if (modules.Count == 0) return;
            HashSet<int> pins = new HashSet<int>();
            foreach (ArduinoPin p in PinList) if (p.Connected && !p.AnalogOnly && p.Node > 0) pins.Add(p.Node);
            foreach (Hc05Mark m in modules)
            {
                int to = ArduinoParts.ThroughResistor(_circuit, m.Rxd, pins);
                foreach (ArduinoPin p in PinList)
                {
                    if (p.Node == m.Txd && p.Connected) _btIn = p;
                    if (p.Node == to && to > 0) _btOut = p;
                }
                if (_btIn != null || _btOut != null)
                {
                    _btPort = names.Count;
                    names.Add("Bluetooth (" + m.Designator + ", HC-05)");
                    Notes.Enqueue("Bluetooth " + m.Designator + ": "
                        + (_btIn != null ? _btIn.Label + " ← TXD" : "TXD не на плате")
                        + ", " + (_btOut != null ? _btOut.Label + " → RXD" : "RXD не на плате")
                        + " — в окне порт «" + names[_btPort] + "»");
                    return;
                }
            }
        }

        private void Emit(int port, byte[] d)
        {
            // The port count changes on restart; Array.Resize keeps existing decoders and adds
            // null slots.
            if (_decoders.Length != PortNames.Length) Array.Resize(ref _decoders, PortNames.Length);
            if (port < 0 || port >= _decoders.Length) return;
            if (_decoders[port] == null) _decoders[port] = Encoding.UTF8.GetDecoder();
            // A small margin over the byte count, since the decoder can release characters from
            // bytes kept back on the last call.
            char[] buf = new char[d.Length + 4];
            string text = new string(buf, 0, _decoders[port].GetChars(d, 0, d.Length, buf, 0));
            // Nothing is queued while only part of a character has arrived.
            if (text.Length == 0) return;
            SerialOut.Enqueue(new KeyValuePair<int, string>(port, text));
            if (port == 0 && Serial0Log.Length < 4 * 1024 * 1024) Serial0Log.Append(text);
        }

        public override void Stamp(SimContext c)
        {
        }

        /// <summary>
        /// Caps the solver step, so the firmware advances in chunks of at most 2 ms and its inputs
        /// are sampled at least that often.
        /// </summary>
        public override double MaxStep { get { return 0.002; } }

        public override void InitTransient(SimContext c, bool fromOperatingPoint)
        {
            _ctx = c;
            _pendingStart = true;
            _nextInfo = _nextEeprom = 0;
            // When dumping, waits for the build so the run's start is not spent preparing; any
            // failure is ignored here and shown later by Start.
            if (!string.IsNullOrEmpty(Headless.Folder) && _build != null)
            {
                try { _build.Wait(); } catch { }
            }
            ArduinoWindow.Attach(this);
        }

        /// <summary>Loads the chosen firmware into the running board, as the bootloader would.</summary>
        public void RequestRestart()
        {
            // Clearing the other flag means the later of restart and power-off wins.
            _pendingOff = false;
            _pendingStart = true;
        }

        /// <summary>Removes the power: the clock stops, RAM forgets, pins let go.</summary>
        public void RequestPowerOff()
        {
            _pendingStart = false;
            _pendingOff = true;
        }

        public void RequestReset() { _wantReset = true; }

        /// <summary>Data onto a serial port of the running firmware.</summary>
        public void Send(int port, string text)
        {
            _serialIn.Enqueue(new KeyValuePair<int, byte[]>(port, Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>Clears the saved EEPROM so the firmware starts with it empty.</summary>
        public void EraseEeprom() { _eraseEeprom = true; }
        private string EepromFile { get { return Path.Combine(DataDir, "eeprom.bin"); } }

        /// <summary>
        /// Creates DataDir first; failures are ignored, so Stop and Start never throw from here.
        /// </summary>
        private void SaveEeprom()
        {
            if (_emu == null || _eepromErased) return;
            try
            {
                Directory.CreateDirectory(DataDir);
                _emu.SaveEeprom(EepromFile);
            }
            catch { /* нет каталога проекта, чего тут делать */ }
        }

        private void ResetPins()
        {
            foreach (ArduinoPin p in PinList)
            {
                p.Mode = p.AnalogOnly ? EmuPinMode.Analog : EmuPinMode.Input;
                p.Duty = 0;
                // -1, -2 and NaN never match a sensed level or a real voltage, so Accept resends
                // every input on the next step.
                p.Level = -1;
                p.LastSent = -2;
                p.LastVolts = double.NaN;
            }
        }

        private void Stop(string state)
        {
            lock (_lock)
            {
                // Saved before Dispose, since the contents are gone afterwards.
                SaveEeprom();
                if (_emu != null) { _emu.Dispose(); _emu = null; }
                ResetPins();
                _units.Release();
                // Lets CommitEvent report the released pins.
                _changed = true;
                Running = false;
                State = state;
            }
        }

        /// <summary>Loads the firmware that has been prepared, or says why it will not start.</summary>
        private void Start(double now)
        {
            lock (_lock)
            {
                // The old instance's EEPROM is saved first, so the new one loads it back below,
                // unless it was erased.
                if (_emu != null)
                {
                    SaveEeprom();
                    _emu.Dispose();
                    _emu = null;
                }
                _eepromErased = false;
                ResetPins();
                _changed = true;
                Running = false;

                // Re-arms the start for a later step while the image is not ready.
                if (_build == null || !_build.IsCompleted)
                {
                    State = "подготовка прошивки…";
                    _pendingStart = true;
                    return;
                }
                // A failed build does not re-arm; State keeps its message until another firmware
                // is chosen.
                if (_build.IsFaulted)
                {
                    State = (_build.Exception.InnerException ?? _build.Exception).Message;
                    return;
                }
                _image = _build.Result;
                try
                {
                    ArduinoNative e = new ArduinoNative(Board);
                    e.Log += s => Notes.Enqueue(s);
                    // The EEPROM is restored before the image is loaded.
                    if (File.Exists(EepromFile) && e.LoadEeprom(EepromFile)) Notes.Enqueue("EEPROM платы восстановлена");
                    string error;
                    if (!e.Load(_image, out error))
                    {
                        e.Dispose();
                        State = "прошивка не загрузилась: " + error;
                        return;
                    }
                    _emu = e;
                    int n = e.SerialCount;
                    string[] names = new string[n];
                    _serialTx = new int[n];
                    _serialRx = new int[n];
                    for (int i = 0; i < n; i++)
                    {
                        names[i] = e.SerialName(i);
                        e.SerialPins(i, out _serialTx[i], out _serialRx[i]);
                    }
                    List<string> labels = new List<string>(names);
                    FindBluetooth(labels);
                    PortNames = labels.ToArray();
                    // Every connected digital pin not used by a hardware port is watched as a
                    // software serial line, so boards can talk on any pins.
                    foreach (ArduinoPin p in PinList)
                    {
                        p.SoftUart = !p.AnalogOnly && p.Connected && p.Node > 0
                                     && Array.IndexOf(_serialTx, p.Index) < 0
                                     && Array.IndexOf(_serialRx, p.Index) < 0;
                        if (p.SoftUart) e.SoftWatch(p.Index, true);
                    }
                    ArduinoPin sda = FindPin(e.PinFind("SDA"));
                    ArduinoPin scl = FindPin(e.PinFind("SCL"));
                    _sdaNode = sda != null ? sda.Node : -1;
                    _sclNode = scl != null ? scl.Node : -1;
                    // The units attach on the next powered step.
                    _unitsPending = true;
                    // Firmware time zero is this circuit time.
                    _t0 = now;
                    Running = true;
                    State = "работает";
                    Notes.Enqueue("прошивка запущена: " + _image);
                }
                catch (Exception ex)
                {
                    State = ex.Message;
                }
            }
        }

        private ArduinoPin FindPin(int index)
        {
            // Negative or unknown indices give null.
            if (index < 0) return null;
            foreach (ArduinoPin p in PinList) if (p.Index == index) return p;
            return null;
        }

        /// <summary>The solver step: supply and reset line, pin voltages and serial data
        /// into the firmware, then the firmware runs up to the circuit time and its pins
        /// and serial output go back into the circuit.</summary>
        public override void Accept(SimContext c)
        {
            // Acts only in transient mode and before Dispose.
            if (c.Mode != SimMode.Transient || _disposed) return;
            _ctx = c;

            // Power-off is handled before start, so with both flags set the board ends up started.
            if (_pendingOff)
            {
                _pendingOff = false;
                PoweredOff = true;
                Stop("выключена");
            }
            // Until the build completes, _pendingStart stays set and is retried every step.
            if (_pendingStart && _build != null && _build.IsCompleted)
            {
                _pendingStart = false;
                PoweredOff = false;
                Start(c.Time);
            }
            if (_emu == null) return;

            lock (_lock)
            {
                if (_emu == null) return;
                if (_eraseEeprom)
                {
                    _eraseEeprom = false;
                    // Only the saved file is truncated to zero bytes; the running emulator's
                    // EEPROM is left as it is, but no longer saved.
                    try { if (File.Exists(EepromFile)) File.WriteAllBytes(EepromFile, new byte[0]); }
                    catch { }
                    _eepromErased = true;
                    Notes.Enqueue("EEPROM будет чистой после перезапуска прошивки");
                }

                double vcc = c.V(Rail) - c.V(Gnd);
                bool powered = vcc > MinVcc;
                // Reset counts as low below 30% of the supply, floored at 1 V; at 3.3 V the
                // threshold is 0.99 V.
                bool inReset = ResetNode > 0 && c.V(ResetNode) - c.V(Gnd) < 0.3 * Math.Max(1, vcc);
                if (!powered || inReset)
                {
                    // The note appears only on the step that goes from running to held.
                    if (_powered && !_held) Notes.Enqueue(powered ? "RESET в нуле — процессор в сбросе" : "питание пропало (" + SimValue.Volts(vcc) + ") — процессор стоит");
                    _powered = false;
                    _held = true;
                    if (!powered) _lostPower = true;
                    State = powered ? "держится в сбросе (RESET = 0)" : "нет питания";
                    // Driven and pulled-up pins become plain inputs, so a stopped chip neither
                    // drives nor pulls up.
                    foreach (ArduinoPin p in PinList)
                        if (p.Drives || p.Mode == EmuPinMode.PullUp) { p.Mode = EmuPinMode.Input; p.Duty = 0; _changed = true; }
                    // Keeps the firmware clock frozen; held from 1.0 s to 1.5 s with
                    // FirmwareSeconds 1.0, _t0 becomes 0.5, so the target after release is again
                    // 1.0 s and no catch-up run happens.
                    _t0 = c.Time - FirmwareSeconds;
                    return;
                }
                if (_held || _wantReset)
                {
                    // A hold at time zero, before the firmware has run, releases without a reset;
                    // a reset from the window always resets.
                    if ((_held && FirmwareSeconds > 0) || _wantReset)
                    {
                        _emu.Reset(!_lostPower || _wantReset);
                        Notes.Enqueue(_wantReset ? "сброс из окна" : "сброс: питание/RESET");
                    }
                    // All inputs are resent after the reset.
                    foreach (ArduinoPin p in PinList) { p.LastSent = -2; p.LastVolts = double.NaN; }
                    // Re-anchors the target on the emulator's own clock after the reset.
                    _t0 = c.Time - _emu.TimeUs / 1e6;
                }
                _wantReset = false;
                _powered = true;
                _held = false;
                _lostPower = false;

                _emu.SetVcc(vcc);
                if (ArefNode > 0) _emu.SetAref(c.V(ArefNode) - c.V(Gnd));
                _emu.SetTemperature(c.Env.TemperatureC);

                if (_unitsPending) { _unitsPending = false; _units.Attach(_emu, c, _sdaNode, _sclNode, s => Notes.Enqueue(s)); }
                _units.Feed(_emu, c);

                foreach (ArduinoPin p in PinList)
                {
                    // Negative pin voltages are clamped to zero.
                    double v = Math.Max(0.0, p.Volts(c));
                    // A voltage is resent only when it moved more than 2 mV.
                    if (double.IsNaN(p.LastVolts) || Math.Abs(v - p.LastVolts) > 0.002)
                    {
                        _emu.SetVolts(p.Index, v);
                        p.LastVolts = v;
                    }
                    if (p.AnalogOnly) continue;
                    // Unconnected pins report level -1, and a level is sent only when it changes.
                    int level = p.Connected ? p.Sense(c) : -1;
                    if (level != p.LastSent) { _emu.SetInput(p.Index, level); p.LastSent = level; }
                    // What the wires bring to a software serial pin from another board.
                    if (p.SoftUart && !p.Drives && p.Node > 0)
                    {
                        byte[] bytes = _wires.Take(p.Node);
                        if (bytes != null) _emu.SoftWrite(p.Index, bytes);
                    }
                }
                // Bytes arriving on the hardware serial RX pins.
                for (int port = 0; port < _serialRx.Length; port++)
                {
                    // A port whose RX pin is not in PinList gets no bytes.
                    ArduinoPin p = FindPin(_serialRx[port]);
                    byte[] bytes = p != null ? _wires.Take(p.Node) : null;
                    if (bytes != null) _emu.SerialWrite(port, bytes);
                }
                // Text sent from the monitor: to its port, or through the Bluetooth module's TXD pin.
                KeyValuePair<int, byte[]> inj;
                while (_serialIn.TryDequeue(out inj))
                {
                    // Bluetooth text goes in as software serial on the TXD pin and is dropped when
                    // no pin reaches TXD; other keys go straight to that hardware port.
                    if (inj.Key != _btPort) _emu.SerialWrite(inj.Key, inj.Value);
                    else if (_btIn != null) _emu.SoftWrite(_btIn.Index, inj.Value);
                }

                // Target in microseconds, clamped at 0 and run only forward; at Time 0.012 s with
                // _t0 0.010 s the target is 2000 µs, so an emulator at 1500 µs runs 500 µs.
                double wanted = (c.Time - _t0) * 1e6;
                ulong now = _emu.TimeUs;
                ulong ask = wanted <= 0 ? 0 : (ulong)wanted;
                if (ask > now) _emu.Run(ask - now);
                FirmwareSeconds = _emu.TimeUs / 1e6;

                // Emulator state 2 is treated as stopped, showing LastError; otherwise the running
                // text returns after a hold or reset.
                if (_emu.State == ArduinoNative.StateHalted) { State = "остановлена: " + _emu.LastError; Running = false; }
                else if (State != "работает") State = "работает";
                // A change in the emulator's reset count records a restart by the firmware itself.
                uint resets = _emu.ResetCount;
                if (resets != Resets) { Resets = resets; Notes.Enqueue("прошивка перезапустилась (всего " + resets + ")"); }

                // A true result from Pull also asks for a restamp.
                if (_units.Pull(_emu)) _changed = true;

                foreach (ArduinoPin p in PinList)
                {
                    if (p.AnalogOnly) continue;
                    int level, pull;
                    int function;
                    // Mode mapping: PWM when GetPwm reports it, function 2 as Open with duty 1,
                    // otherwise Output at the pin level; an undriven pin is a pulled-up input when
                    // pull is above 0.
                    bool drives = _emu.GetPin(p.Index, out level, out pull, out function);

                    EmuPinMode mode;
                    double duty = 0;
                    double hz = 0;
                    if (drives)
                    {
                        double h;
                        if (_emu.GetPwm(p.Index, out h, out duty)) { mode = EmuPinMode.Pwm; hz = h; }
                        else if (function == ArduinoNative.FuncUartTx) { mode = EmuPinMode.UartTx; duty = 1; }
                        else { mode = EmuPinMode.Output; duty = level; }
                    }
                    else
                        mode = pull > 0 ? EmuPinMode.PullUp : EmuPinMode.Input;
                    p.Unsolved = false;
                    p.Func = function;
                    p.PwmHz = hz;

                    // Duty changes of 0.001 or less are ignored, so PWM jitter does not restamp
                    // the circuit.
                    if (mode != p.Mode || Math.Abs(duty - p.Duty) > 0.001) { p.Mode = mode; p.Duty = duty; p.Unsolved = true; _changed = true; }

                    // Software serial output goes onto the pin's node, and bytes from the pin
                    // feeding the module's RXD also appear in the Bluetooth port.
                    if (p.SoftUart)
                    {
                        byte[] t = _emu.SoftTake(p.Index);
                        if (t != null)
                        {
                            _wires.Send(p.Node, t);
                            if (p == _btOut) Emit(_btPort, t);
                        }
                    }
                }
                // Hardware output goes both to the TX pin's node, when that pin is in PinList, and
                // to the monitor.
                for (int port = 0; port < PortNames.Length; port++)
                {
                    byte[] bytes = _emu.SerialTake(port);
                    if (bytes == null) continue;
                    ArduinoPin tx = port < _serialTx.Length ? FindPin(_serialTx[port]) : null;
                    if (tx != null) _wires.Send(tx.Node, bytes);
                    Emit(port, bytes);
                }
                // Every 0.5 s of circuit time: sleep as a percentage, Info text, and the D13 LED
                // counted as lit when driven with duty above 0.3.
                if (c.Time >= _nextInfo)
                {
                    _nextInfo = c.Time + 0.5;
                    double sleep;
                    _emu.Sleeping(out sleep);
                    SleepPercent = (int)Math.Round(sleep * 100);
                    string devices = _units.Summary(c);
                    Info = _emu.Status + (devices.Length > 0 ? "\n" + devices : "");
                    ArduinoPin led = FindPin(_emu.PinFind("D13"));
                    LedOn = led != null && led.Drives && led.Duty > 0.3;
                }
                // Autosaves a changed EEPROM every 2 s of circuit time, so the file follows long
                // runs, not only at stop.
                if (c.Time >= _nextEeprom)
                {
                    _nextEeprom = c.Time + 2;
                    if (_emu.EepromDirty) SaveEeprom();
                }
            }
        }

        public override bool CommitEvent(SimContext c)
        {
            // True reports pin modes or duties changed since the last call; the flag is cleared
            // here.
            bool changed = _changed;
            _changed = false;
            return changed;
        }

        /// <summary>Potential of the pin over its own ground pin, for the board.</summary>
        public double VoltageAt(ArduinoPin p)
        {
            // Uses the last seen context, giving 0 before the first transient step.
            SimContext c = _ctx;
            return c == null ? 0 : c.V(p.Node) - c.V(p.Gnd);
        }

        /// <summary>Read under the lock, since the simulation step updates the same units.</summary>
        public string ExternalSummary { get { lock (_lock) return _units.Summary(_ctx); } }

        /// <summary>
        /// Empty when no firmware is loaded.
        /// </summary>
        public string DumpCpu() { lock (_lock) return _emu == null ? "" : _emu.DumpCpu(); }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Dumps before Stop, so State and the pin list still show the run.
            Headless.Save(this);
            Stop("стенд остановлен");
            ArduinoWindow.Detach(this);
            EmuDump.Untrack(this);
        }
    }

    public static class Headless
    {
        /// <summary>
        /// Dumping is on when this environment variable yields a folder through EmuDump.
        /// </summary>
        public const string EnvVar = "SCHEMEEDITOR_ARDUINO_DUMP";
        /// <summary>Folder for the dump files; empty when dumping is off.</summary>
        public static string Folder { get { return EmuDump.Folder(EnvVar); } }
        public static void Track(EmulatedArduino e) { EmuDump.Track(e, EnvVar); }

        /// <summary>Writes the serial output, the log and the pin states into the dump folder.</summary>
        internal static void Save(EmulatedArduino e)
        {
            // Writes three UTF-8 files without a BOM, each named after the Designator, and ignores
            // any I/O failure.
            string folder = Folder;
            if (string.IsNullOrEmpty(folder)) return;
            try
            {
                Directory.CreateDirectory(folder);
                string stem = Path.Combine(folder, e.Designator);
                File.WriteAllText(stem + ".serial.txt", e.Serial0Log.ToString(), new UTF8Encoding(false));
                StringBuilder log = new StringBuilder();
                log.AppendLine(e.BoardTitle + "; состояние: " + e.State + "; время прошивки " + e.FirmwareSeconds.ToString("0.000")
                               + " с; перезапусков " + e.Resets);
                string note;
                while (e.Notes.TryDequeue(out note)) log.AppendLine(note);
                if (e.Info.Length > 0) log.AppendLine("периферия:" + Environment.NewLine + e.Info);
                File.WriteAllText(stem + ".log.txt", log.ToString(), new UTF8Encoding(false));
                StringBuilder pins = new StringBuilder();
                foreach (ArduinoPin p in e.PinList)
                    pins.AppendLine(p.Label + "\t" + p.ModeText + "\t" + e.VoltageAt(p).ToString("0.000") + " В");
                File.WriteAllText(stem + ".pins.txt", pins.ToString(), new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
