/*
 * Runs the board firmware in a native emulator in step with the transient circuit solution, and
 * registers the build hooks that put it on the bench. A background task prepares the firmware
 * image. On each accepted transient step, Accept applies pending power and restart requests and
 * checks the supply and EN. It then feeds pin levels, wire and window serial bytes and touches
 * into the emulator, runs it up to circuit time, and reads back pin modes, PWM, screen frames and
 * serial output. Window threads talk to the emulator only through volatile flags and concurrent
 * queues, while _lock guards the emulator and pin state. Flash contents are kept in DataDir under
 * a name derived from the image hash.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SchemeEditor.Sim;
using SchemeEditor.Sim.Emu;
using SchemeEditor.Svg;

namespace SchemeEditor.Esp32Emu
{
    /// <summary>
    /// Эмулятор ESP32-S3: прошивка исполняется процессором Xtensa LX7,
    /// периферия идёт в ногу с электрическим расчётом выводов.
    /// Прошивка берётся из поля «Прошивка» символа, у DevKitC при пустом поле —
    /// самая свежая из папки firmware.
    /// </summary>
    public sealed class EmulatedEsp32 : SimElement, IDisposable
    {
        public readonly string Designator;
        /// <summary>
        /// FirmwarePath is the path given at construction; ChooseFirmware can later replace the
        /// path actually built, which lives in _source.
        /// </summary>
        public readonly string FirmwarePath;
        public readonly string DataDir;
        /// <summary>0 — плата ESP32-S3-DevKitC-1, 1 — M5Stack CoreS3 (экран, сенсор)</summary>
        public readonly int Board;
        /// <summary>
        /// Board 1 turns on the screen, the build target for that board and the extra emulator
        /// argument; every other value is handled as the development board.
        /// </summary>
        public bool IsCoreS3 { get { return Board == Esp32Native.BoardCoreS3; } }
        public string ImagePath { get { return _image; } }

        /// <summary>
        /// Node indices filled in by Attach after construction; power is judged from the Rail minus
        /// Gnd voltage.
        /// </summary>
        public int Gnd, Rail;
        public readonly List<Esp32Pin> PinList = new List<Esp32Pin>();
        /// <summary>
        /// Stays -1 when EN is not wired; Accept checks EN on any wired node, ground (0) included.
        /// </summary>
        public int En = -1;

        /// <summary>
        /// Guards _emu, the pin list state and _ext between the simulation thread (Accept) and
        /// callers such as Stop, Start, DumpCpu and ExternalSummary.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// Port and text pairs for the window, filled from all six emulator serial ports.
        /// </summary>
        public readonly ConcurrentQueue<KeyValuePair<int, string>> SerialOut = new ConcurrentQueue<KeyValuePair<int, string>>();
        public readonly ConcurrentQueue<string> Notes = new ConcurrentQueue<string>();

        /// <summary>Ввод с окна — на вход UART прошивки</summary>
        readonly ConcurrentQueue<KeyValuePair<int, byte[]>> _serialIn = new ConcurrentQueue<KeyValuePair<int, byte[]>>();
        /// <summary>
        /// Shared serial hub for the circuit, obtained in Setup; it carries bytes between the node
        /// of a UART pin and whatever else is wired there.
        /// </summary>
        SerialWires _wires;
        Esp32Native _emu;
        /// <summary>
        /// Result is the prepared image path; a failed preparation surfaces as a faulted task whose
        /// message Start shows as the state.
        /// </summary>
        Task<string> _build;
        /// <summary>
        /// _imageHash is 12 lowercase hex characters from HashFile and names the flash file kept
        /// for that image.
        /// </summary>
        string _image, _imageHash;
        /// <summary>
        /// _changed is reported once and cleared by CommitEvent.
        /// </summary>
        bool _changed, _disposed;
        /// <summary>
        /// Set from window threads and consumed only in Accept, so the emulator is started and
        /// stopped on the simulation thread.
        /// </summary>
        volatile bool _pendingStart, _pendingOff, _wantReset;
        /// <summary>
        /// Circuit time at which firmware time zero falls; the firmware is run until its own time
        /// equals c.Time minus _t0.
        /// </summary>
        double _t0;
        /// <summary>
        /// _held is true while power is missing or EN is low, so the next powered step knows to
        /// reset the firmware.
        /// </summary>
        bool _powered, _held;

        public volatile string State = "прошивка готовится";
        public volatile bool Running;
        /// <summary>Выключена из окна — до перезапуска</summary>
        public volatile bool PoweredOff;
        /// <summary>
        /// Grows only while under 4 MiB; see the check in Accept.
        /// </summary>
        public readonly StringBuilder Uart0Log = new StringBuilder();
        public volatile string Periphery = "";
        /// <summary>
        /// Replaced as a whole array in Summary, so a reader always sees one complete snapshot.
        /// </summary>
        public volatile KeyValuePair<int, uint[]>[] LedColors = new KeyValuePair<int, uint[]>[0];
        public volatile string NetStatus = "";
        public double FirmwareSeconds;
        /// <summary>
        /// Last ResetCount seen; a change produces a note.
        /// </summary>
        public uint Resets;

        volatile string _source;

        public string Source { get { return _source; } }

        /// <summary>Выбор конкретной прошивки с панели: перекомпиляция и перезапуск</summary>
        public void ChooseFirmware(string path)
        {
            // Choosing the path already in use does nothing, so repeated selection does not
            // rebuild.
            if (string.IsNullOrEmpty(path) || path == _source) return;
            _source = path;
            // StartBuild replaces _build first; the restart request then waits in Accept until
            // that new task completes.
            StartBuild();
            RequestRestart();
        }

        void StartBuild()
        {
            State = "подготовка прошивки…";
            // The build target depends on the board, so the same source is prepared differently
            // for Board 1.
            var fqbn = IsCoreS3 ? FirmwareBuilder.FqbnCoreS3 : FirmwareBuilder.FqbnDevKit;
            // Preparation runs off the simulation thread; its progress callback writes State, and
            // a null result is turned into an exception so Start can read the message from the
            // faulted task.
            _build = Task.Run(() =>
            {
                string err;
                var res = FirmwareBuilder.Prepare(_source, fqbn, s => State = s, out err);
                if (res == null) throw new InvalidOperationException(err);
                return res;
            });
        }

        /// <summary>
        /// The build starts at once so compilation overlaps circuit setup.
        /// </summary>
        public EmulatedEsp32(string designator, string firmwarePath, string dataDir, int board)
        {
            Designator = designator; FirmwarePath = firmwarePath; DataDir = dataDir; Board = board;
            _source = firmwarePath;
            StartBuild();
            Headless.Track(this);
        }

        /// <summary>
        /// The strap lookup is reset because the new circuit may or may not carry the other bench's
        /// bus.
        /// </summary>
        public override void Setup(SimCircuit c)
        {
            _wires = SerialWires.For(c);
            _circuit = c;
            _strapLooked = false;
            _strap = null;
        }

        SimCircuit _circuit;
        bool _strapLooked;
        object _strap;
        FieldInfo _strapOn;

        /// <summary>
        /// Пульсовой ремешок эмуляции CoreS3 на том же стенде — ищется рефлексией.
        /// Возвращает false, если ремешка на стенде нет.
        /// </summary>
        bool StrapOnBench(out bool present)
        {
            // The lookup runs once per Setup; a failed or empty result is cached too, so
            // reflection is not repeated every 0.1 s.
            present = false;
            if (!_strapLooked)
            {
                _strapLooked = true;
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // The bus type is found by name in the loaded assemblies; the first
                        // assembly that has it decides, and any reflection error leaves no strap.
                        var busType = asm.GetType("SchemeEditor.CoreS3Emu.EmuBus");
                        if (busType == null) continue;
                        var bus = busType.GetMethod("For").Invoke(null, new object[] { _circuit });
                        _strap = busType.GetField("Strap").GetValue(bus);
                        if (_strap == null) break;
                        _strapOn = _strap.GetType().GetField("On");
                        break;
                    }
                }
                catch { _strap = null; }
            }
            if (_strap == null || _strapOn == null) return false;
            // The strap's On field is read again on every call, so changes made on the other bench
            // are picked up.
            present = (bool)_strapOn.GetValue(_strap);
            return true;
        }

        /// <summary>
        /// Builds the periphery text that Accept refreshes every 0.5 s of circuit time, and
        /// publishes LedColors as a side effect; called under _lock with a live _emu.
        /// </summary>
        string Summary()
        {
            var lines = new List<string>();
            var leds = new List<KeyValuePair<int, uint[]>>();
            foreach (var p in PinList)
            {
                var buf = _emu.Leds(p.Gpio);
                if (buf != null) leds.Add(new KeyValuePair<int, uint[]>(p.Gpio, buf));
            }
            // On the development board GPIO 48 is also polled even when no symbol pin maps it,
            // unless an entry for 48 was already added from PinList.
            if (!IsCoreS3)
            {
                var ledsB = _emu.Leds(48);
                if (ledsB != null && !leds.Exists(delegate (KeyValuePair<int, uint[]> k) { return k.Key == 48; }))
                    leds.Add(new KeyValuePair<int, uint[]>(48, ledsB));
            }
            LedColors = leds.ToArray();
            foreach (var l in leds) lines.Add("Светодиоды G" + l.Key + ": " + l.Value.Length + " шт.");
            int sensMod, fbW, fbH, fbF; double fps; uint frames;
            // A camera line appears only once a sensor model is known and at least one frame was
            // captured.
            if (_emu.CameraStatus(out sensMod, out fbW, out fbH, out fbF, out fps, out frames) && sensMod > 0 && frames > 0)
            {
                string[] sens = { "", "OV2640", "OV3660", "OV5640", "GC0308" }, fmt = { "RGB565", "YUV422", "серый", "JPEG" };
                // Indices are clamped, so an out-of-range sensor value such as 7 shows the last
                // name and a negative format shows the first.
                lines.Add("Камера " + sens[Math.Min(sensMod, 4)] + ": " + fbW + "×" + fbH + " " + fmt[Math.Min(Math.Max(fbF, 0), 3)] +
                    ", " + fps.ToString("0.0") + " кадр/с, кадров " + frames);
            }
            int usbState = _emu.UsbState;
            if (usbState > 0)
            {
                string[] us = { "", "подключение", "перечисление", "работает", "приостановлено" };
                // Only the first line of the USB info is shown; a newline at index 0 keeps the
                // whole text, because nl > 0 fails.
                var ui = _emu.UsbInfo; int nl = ui.IndexOf('\n');
                lines.Add("USB OTG: " + (usbState < us.Length ? us[usbState] : "ошибка") +
                    (ui.Length > 0 ? " — " + (nl > 0 ? ui.Substring(0, nl) : ui) : ""));
            }
            int state, tec, rec, bitrate, tx, rx;
            if (_emu.CanStatus(out state, out tec, out rec, out bitrate, out tx, out rx))
            {
                string[] st = { "остановлен", "error active", "error passive", "bus-off" };
                // The speed is divided with integer division, so 500000 shows as 500 kbit/s.
                lines.Add("CAN: " + st[Math.Min(Math.Max(state, 0), 3)] + ", " + (bitrate / 1000) + " кбит/с, TX G" + tx + " RX G" + rx +
                    ", ошибки " + tec + "/" + rec);
            }
            var eu = _ext.Summary(_ctx);
            if (eu.Length > 0) lines.Add(eu);
            return string.Join("\n", lines);
        }

        readonly ExternalUnits _ext = new ExternalUnits();
        bool _extPending;

        /// <summary>
        /// Takes _lock because _ext is also changed from Accept and Stop.
        /// </summary>
        public string ExternalSummary { get { lock (_lock) return _ext.Summary(_ctx); } }

        /// <summary>
        /// Adds nothing to the matrix; the electrical side of each GPIO is its own Esp32Pin
        /// element.
        /// </summary>
        public override void Stamp(SimContext c) { }
        /// <summary>
        /// Reports a 2 ms maximum step to the simulator.
        /// </summary>
        public override double MaxStep { get { return 0.002; } }

        SimContext _ctx;

        public override void InitTransient(SimContext c, bool fromOperatingPoint)
        {
            // Kept for VoltageAt, CurrentAt and ExternalSummary, which are called outside Accept.
            _ctx = c;
            _pendingStart = true;                       // компиляция, если ещё не готова
            _nextStrap = _nextNet = 0;
            // Build errors are swallowed here; Start later reports them through the faulted task.
            if (!string.IsNullOrEmpty(Headless.Folder) && _build != null)
                // в безоконном режиме ждём компиляцию явно
                try { _build.Wait(); }
                catch { }
            Esp32Window.Attach(this);
        }

        /// <summary>Экран, подсветка и номер присланного кадра</summary>
        public bool Frame(uint[] dst, out int w, out int h, out int brightness, out uint frame)
        {
            // Returns false until the first frame arrives (width 0), and copies no more than dst
            // can hold.
            lock (_screen)
            {
                w = _sw; h = _sh; brightness = _bright; frame = _frame;
                if (w == 0) return false;
                Array.Copy(_screen, dst, Math.Min(dst.Length, w * h));
                return true;
            }
        }

        /// <summary>
        /// Touches are queued and delivered to the emulator only in PullScreen, on the simulation
        /// thread.
        /// </summary>
        public void Touch(int x, int y, bool down) { _touches.Enqueue(new[] { x, y, down ? 1 : 0 }); }

        readonly ConcurrentQueue<int[]> _touches = new ConcurrentQueue<int[]>();

        /// <summary>Запуск/перезапуск прошивки</summary>
        public void RequestRestart()
        {
            // Each request clears the opposite flag, so the latest of restart or power-off wins.
            _pendingOff = false; _pendingStart = true;
        }

        /// <summary>Выключить стенд, прошивка остановится</summary>
        public void RequestPowerOff()
        {
            _pendingStart = false; _pendingOff = true;
        }

        /// <summary>Сброс по кнопке RST</summary>
        public void RequestReset() { _wantReset = true; }

        /// <summary>Строка на вход UART прошивки</summary>
        public void Send(int port, string text) { _serialIn.Enqueue(new KeyValuePair<int, byte[]>(port, Encoding.UTF8.GetBytes(text))); }

        /// <summary>
        /// Flash is saved before the emulator is disposed, because SaveFlash reads it from _emu.
        /// </summary>
        void Stop(string state)
        {
            lock (_lock)
            {
                SaveFlash();
                if (_emu != null) { _emu.Dispose(); _emu = null; }
                // LastSent = -2 forces the next Accept to send every input level again; Level -1
                // and duty 0 release the outputs.
                foreach (var p in PinList) { p.Mode = EmuPinMode.Input; p.Duty = 0; p.Level = -1; p.LastSent = -2; }
                _ext.Release();
                _changed = true; Running = false; State = state;
            }
        }

        /// <summary>
        /// Always tears down a running emulator first, saving its flash, so a restart never runs
        /// two instances.
        /// </summary>
        void Start(double now)
        {
            lock (_lock)
            {
                if (_emu != null) { SaveFlash(); _emu.Dispose(); _emu = null; }
                foreach (var p in PinList) { p.Mode = EmuPinMode.Input; p.Duty = 0; p.Level = -1; p.LastSent = -2; }
                _changed = true; Running = false;
                // With the build unfinished, the pending start is set again and Accept retries on
                // a later step.
                if (_build == null || !_build.IsCompleted) { State = "подготовка прошивки…"; _pendingStart = true; return; }
                // The inner exception is preferred because Task.Run wraps the thrown exception in
                // an AggregateException.
                if (_build.IsFaulted) { State = _build.Exception.InnerException != null ? _build.Exception.InnerException.Message : _build.Exception.Message; return; }
                _image = _build.Result;
                try
                {
                    var emu = new Esp32Native(16, IsCoreS3 ? 8 : 0);
                    emu.Log += delegate (string s) { Notes.Enqueue(s); };
                    emu.SetBoard(Board);
                    // The CoreS3's card is the SD folder beside the emulator, as the window shows
                    // it; a folder that cannot be created does not stop the start.
                    if (IsCoreS3) { try { Directory.CreateDirectory(Esp32Native.SdFolder); } catch { } emu.SetSdFolder(Esp32Native.SdFolder); }
                    emu.CanBus(0);
                    string err;
                    // A load failure disposes the new instance and leaves _emu null, so Accept
                    // returns early until the next start.
                    if (!emu.Load(_image, out err)) { emu.Dispose(); State = "прошивка не загрузилась: " + err; return; }
                    // The hash is taken after a successful load, so the flash file belongs to
                    // exactly this image and other firmware never receives its flash.
                    _imageHash = HashFile(_image);
                    var flash = FlashFile();
                    // After restoring flash the emulator is reset, so the firmware boots from the
                    // restored contents.
                    if (File.Exists(flash) && emu.LoadFlash(flash))
                    { emu.Reset(); Notes.Enqueue("флеш платы восстановлена: " + Path.GetFileName(flash)); }
                    // External modules are attached on the first powered Accept rather than here;
                    // _t0 = now aligns firmware time zero with this step.
                    _emu = emu; _extPending = true; _t0 = now; Running = true; State = "работает";
                    Notes.Enqueue("прошивка запущена: " + _image);
                }
                catch (Exception ex) { State = ex.Message; }
            }
        }

        /// <summary>
        /// For example, hash a1b2c3d4e5f6 gives flash-a1b2c3d4e5f6.bin; "x" is used only when no
        /// image has been hashed yet.
        /// </summary>
        string FlashFile() { return Path.Combine(DataDir, "flash-" + (_imageHash ?? "x") + ".bin"); }

        void SaveFlash()
        {
            if (_emu == null || _imageHash == null) return;
            // Errors are ignored so that stopping and disposing still complete.
            try { Directory.CreateDirectory(DataDir); _emu.SaveFlash(FlashFile()); }
            catch { }
        }

        /// <summary>
        /// Uses the first 6 bytes of the SHA-1 digest, joined as 12 lowercase hex characters.
        /// </summary>
        static string HashFile(string path)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs), 0, 6).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Main lockstep, run once per accepted transient step: requests first, then power, inputs,
        /// execution and outputs in that order.
        /// </summary>
        public override void Accept(SimContext c)
        {
            // Nothing runs outside transient analysis or after Dispose.
            if (c.Mode != SimMode.Transient || _disposed) return;
            _ctx = c;
            // Power-off is handled before start, so a start request in the same step still takes
            // effect afterwards.
            if (_pendingOff)
            {
                _pendingOff = false; PoweredOff = true;
                Stop("выключена");
            }
            // The start waits for the build; until then _pendingStart stays set and is checked
            // again on the next step.
            if (_pendingStart && _build != null && _build.IsCompleted) { _pendingStart = false; PoweredOff = false; Start(c.Time); }
            if (_emu == null) return;
            lock (_lock)
            {
                if (_emu == null) return;
                // The processor counts as powered only above 2.6 V between Rail and Gnd.
                double v = c.V(Rail) - c.V(Gnd);
                bool powered = v > 2.6;
                // EN holds the processor when it is wired and below 0.8 V.
                bool disabled = En >= 0 && c.V(En) - c.V(Gnd) < 0.8;
                if (!powered || disabled)
                {
                    // Без питания или при EN = 0 процессор стоит: время прошивки не идёт,
                    // выводы отпускаются.
                    if (_powered && !_held)
                        Notes.Enqueue(!powered ? "питание 3V3 пропало (" + SimValue.Volts(v) + ") — процессор стоит"
                            : "EN притянут к земле — процессор в сбросе");
                    // _powered false with _held true makes the message above appear only once per
                    // outage.
                    _powered = false; _held = true;
                    State = !powered ? "нет питания 3V3" : "держится в сбросе (EN = 0)";
                    foreach (var p in PinList) if (p.Mode != EmuPinMode.Input) { p.Mode = EmuPinMode.Input; p.Duty = 0; _changed = true; }
                    // Freezes firmware time: _t0 moves so that c.Time - _t0 stays FirmwareSeconds,
                    // e.g. 1.5 s at c.Time 4 gives _t0 = 2.5.
                    _t0 = c.Time - FirmwareSeconds;
                    return;
                }
                if (_held || _wantReset)
                {
                    // A power or EN return resets only if the firmware had already run; the first
                    // power-up at 0 s runs without a reset, and a window reset always resets.
                    if (_held && FirmwareSeconds > 0 || _wantReset) { _emu.Reset(); Notes.Enqueue(_wantReset ? "сброс из окна" : "сброс: питание/EN"); }
                    foreach (var p in PinList) p.LastSent = -2;
                    // Realigns _t0 to the emulator's own clock, whose value Reset may have
                    // changed.
                    _t0 = c.Time - _emu.TimeUs / 1e6;
                }
                _wantReset = false;
                _powered = true; _held = false;
                if (_extPending)
                {   // модули ищутся здесь, а не при запуске прошивки
                    _extPending = false;
                    _ext.Attach(_emu, c, PinList, delegate (string s) { Notes.Enqueue(s); });
                }
                // уровни выводов — на входы прошивки
                _ext.Feed(_emu, c);
                foreach (var p in PinList)
                {
                    // A level is sent only when it differs from the last one sent, so unchanged
                    // pins cost no call.
                    int s = p.Sense(c);
                    if (s != p.LastSent) { _emu.SetInput(p.Gpio, s); p.LastSent = s; }
                    // Analog values go only to GPIO 1 to 20, with negative voltages clamped to 0.
                    if (p.Gpio >= 1 && p.Gpio <= 20) _emu.SetAdc(p.Gpio, Math.Max(0, p.Volts(c)));
                }
                // Only ports 0 to 2 have pin mappings; bytes waiting at the node of the RX pin are
                // passed to that UART.
                for (int port = 0; port < 3; port++)
                {
                    int txG, rxG; _emu.UartPins(port, out txG, out rxG);
                    var pin = FindPin(rxG);
                    if (pin != null)
                    {
                        var data = _wires.Take(pin.Node);
                        if (data != null) _emu.SerialWrite(port, data);
                    }
                }
                KeyValuePair<int, byte[]> kv;
                while (_serialIn.TryDequeue(out kv)) _emu.SerialWrite(kv.Key, kv.Value);
                // пульсовой ремешок на стенде — раз в 0,1 с
                if (c.Time >= _nextStrap)
                {
                    // Every 0.1 s of circuit time; _nextStrap goes back to 0 at each transient
                    // start, so the first powered step updates it.
                    _nextStrap = c.Time + 0.1;
                    bool strapPresent;
                    if (StrapOnBench(out strapPresent)) _emu.Strap(strapPresent, c.Env.HeartRate);
                    else _emu.Strap(false, c.Env.HeartRate);
                }
                // Catch-up run, e.g. _t0 = 2 and c.Time 2.003 give need 3000 µs; with TimeUs 2500
                // the emulator runs 500 µs, and it never runs backward.
                double dt = c.Time - _t0;
                ulong cur = _emu.TimeUs;
                ulong need = (ulong)Math.Max(0, dt * 1e6);
                if (need > cur) _emu.Run(need - cur);
                FirmwareSeconds = _emu.TimeUs / 1e6;
                // Emulator state 2 is shown as stopped with its last error; any other state
                // restores the running text, which also clears an earlier no-power message.
                if (_emu.State == Esp32Native.StateHalted) { State = "остановлена: " + _emu.LastError; Running = false; }
                else if (State != "работает") State = "работает";
                uint rc = _emu.ResetCount;
                if (rc != Resets)
                {
                    Resets = rc;
                    Notes.Enqueue("прошивка перезапустилась (всего " + rc + ")");
                }
                // Output from external modules also counts as a pin change for CommitEvent.
                if (_ext.Pull(_emu)) _changed = true;
                foreach (var p in PinList)
                {
                    int level, pull, signal;
                    // Priority: PWM first, then the listed always-high signals, then other
                    // peripheral signals, then plain output; an undriven pin is an input whose
                    // pull mode follows the sign of pull.
                    bool driven = _emu.GetPin(p.Gpio, out level, out pull, out signal);
                    EmuPinMode mode;
                    double duty = 0, hz = 0;
                    if (driven)
                    {
                        double freq, pwmDuty;
                        if (_emu.GetPwm(p.Gpio, out freq, out pwmDuty))
                        { mode = EmuPinMode.Pwm; duty = pwmDuty; hz = freq; }
                        else if (signal == 12 || signal == 15 || signal == 18)
                        // эти сигналы периферии держат вывод в единице
                        { mode = EmuPinMode.UartTx; duty = 1; }
                        else if (signal >= 0)
                        {
                            // вывод захвачен периферией
                            mode = EmuPinMode.Peripheral; duty = level;
                        }
                        else
                        { mode = EmuPinMode.Output; duty = level; }
                    }
                    else
                        mode = pull > 0 ? EmuPinMode.PullUp : pull < 0 ? EmuPinMode.PullDown : EmuPinMode.Input;
                    // Unsolved is set only when mode or duty really changed by more than 1e-6, so
                    // steady outputs do not force a new solve.
                    p.Unsolved = false; p.Signal = signal; p.PwmHz = hz;
                    if (mode != p.Mode || Math.Abs(duty - p.Duty) > 1e-6) { p.Mode = mode; p.Duty = duty; p.Unsolved = true; _changed = true; }
                }
                PullScreen();
                // Network status and the periphery summary are refreshed every 0.5 s of circuit
                // time, not every step.
                if (c.Time >= _nextNet) { _nextNet = c.Time + 0.5; NetStatus = _emu.NetStatus; Periphery = Summary(); }
                // All six ports are drained to the window, but only ports 0 to 2 are also sent
                // onto wires.
                for (int port = 0; port < 6; port++)
                {
                    byte[] data = _emu.SerialTake(port);
                    if (data == null) continue;
                    string s = Encoding.UTF8.GetString(data);
                    SerialOut.Enqueue(new KeyValuePair<int, string>(port, s));
                    // Appending stops once the log reaches 4 MiB; the last chunk may take it
                    // slightly past that.
                    if (port == 0 && Uart0Log.Length < 4 * 1048576) Uart0Log.Append(s);
                    if (port < 3)
                    {
                        int txG, rxG; _emu.UartPins(port, out txG, out rxG);
                        var pin = FindPin(txG);
                        if (pin != null) _wires.Send(pin.Node, data);
                    }
                }
            }
        }

        /// <summary>
        /// A negative GPIO means the UART has no pin assigned; a GPIO without a symbol pin also
        /// yields null.
        /// </summary>
        Esp32Pin FindPin(int gpio)
        {
            if (gpio < 0) return null;
            foreach (var p in PinList) if (p.Gpio == gpio) return p;
            return null;
        }

        /// <summary>
        /// PullScreen replaces this buffer rather than copying into it.
        /// </summary>
        uint[] _screen = new uint[320 * 240];
        int _sw, _sh, _bright;
        uint _frame;

        /// <summary>
        /// Touches are delivered on both boards, but only Board 1 has a screen; a fresh buffer per
        /// frame lets Frame copy without racing the emulator, and an unchanged frame number skips
        /// the update.
        /// </summary>
        void PullScreen()
        {
            int[] t;
            while (_touches.TryDequeue(out t)) _emu.Touch(t[0], t[1], t[2] != 0);
            if (!IsCoreS3) return;      // экран есть только у CoreS3
            var buf = new uint[320 * 240];
            int w, h, bright; uint frame;
            if (!_emu.Screen(buf, out w, out h, out bright, out frame) || frame == _frame) return;
            lock (_screen) { _screen = buf; _sw = w; _sh = h; _bright = bright; _frame = frame; }
        }

        /// <summary>Снимок экрана в PNG — проверка без окна</summary>
        public void SaveScreenPng(string path)
        {
            // Writes nothing when no frame has arrived yet.
            var buf = new uint[320 * 240]; int w, h, br; uint f;
            if (!Frame(buf, out w, out h, out br, out f)) return;
            PngWriter.Save(path, buf, w, h);
        }

        public override bool CommitEvent(SimContext c)
        {
            // Returns whether pins changed since the last call, and clears the flag.
            bool ch = _changed; _changed = false; return ch;
        }

        double _nextStrap, _nextNet;

        /// <summary>Напряжение на выводе по текущему решению — без выборки истории</summary>
        public double VoltageAt(Esp32Pin p)
        {
            // _ctx is read once into a local; 0 is returned before InitTransient has run.
            var c = _ctx; return c == null ? 0 : c.V(p.Node) - c.V(p.Gnd);
        }

        public double CurrentAt(Esp32Pin p)
        {
            var c = _ctx; return c == null ? 0 : p.ReadCurrent(c);
        }

        public string DumpCpu()
        {
            // Returns an empty text when no emulator is running; otherwise joins the dumps for
            // indices 0 and 1.
            lock (_lock) return _emu == null ? "" : _emu.DumpCpu(0) + _emu.DumpCpu(1);
        }

        /// <summary>Конец стенда: флеш сохраняется, прошивка останавливается</summary>
        public void Dispose()
        {
            // Safe to call twice; the second call returns at once.
            if (_disposed) return;
            _disposed = true;
            Headless.Save(this);
            // Stop saves the flash before the emulator is released.
            Stop("стенд остановлен");
            Esp32Window.Detach(this);
            EmuDump.Untrack(this);
        }
    }

    public sealed class Esp32EmuPlugin : IBenchPlugin
    {
        public string Name { get { return "Эмулятор ESP32-S3"; } }

        /// <summary>
        /// The folder sits next to the plugin assembly, or under "." when its directory cannot be
        /// found.
        /// </summary>
        public static string FirmwareFolder
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(Esp32EmuPlugin).Assembly.Location) ?? ".", "Esp32Emu", "firmware"); }
        }

        public void Register()
        {
            EmuFirmware.EnsureFolder(FirmwareFolder,
                "Прошивки для эмулятора ESP32-S3 на стенде редактора схем.\r\n\r\n" +
                "Кладите сюда готовый образ (.bin из Arduino IDE «Экспорт бинарного файла» или *.merged.bin, .elf)\r\n" +
                "или папку скетча Arduino — она соберётся arduino-cli под ESP32-S3.\r\n" +
                "Если у платы ESP32-S3-DevKitC-1 поле «Прошивка» пустое — берётся самая свежая прошивка отсюда.\r\n" +
                "Для M5Stack CoreS3 режим эмулятора ESP32-S3 включается полем «Прошивка» с .bin/.elf\r\n" +
                "или полем «Эмулятор» = ESP32-S3.\r\n");
            // The previous handler for the handheld part is kept, so builds that do not ask for
            // this emulator fall through to it.
            SimRegistry.Override("mod-esp32s3-devkitc", BuildDevKit);
            _prevCoreS3 = SimRegistry.CurrentOverride("mod-m5-cores3");
            SimRegistry.Override("mod-m5-cores3", BuildCoreS3);
        }

        static Func<PartBuild, bool> _prevCoreS3;

        static bool BuildDevKit(PartBuild b)
        {
            // Returns false when no firmware or emulator library is found.
            string fw = FirmwarePath(b, true);
            if (fw == null) return false;
            int gnd = b.Pin("GND"), rail = b.Pin("3V3");
            // With neither supply pin wired, a helper 5 V source stands in for the computer's USB,
            // and a note says so.
            if (!b.Connected("5V") && !b.Connected("3V3"))
            {
                b.Add(new VoltageSourceElement(b.Pin("5V"), gnd, new DcWave(5), 0.1)).Helper = true;
                b.Model.Notes.Add(b.Des + ": питание 5V не подключено — плата считается подключённой к USB компьютера.");
            }
            // Core load of 0.1 A that drops out below 2.7 V; the supply limits and supply pins let
            // the part be checked against 3.0 to 3.6 V.
            var core = b.Add(new PowerLoad(rail, gnd));
            core.Current = 0.1; core.Vmin = 2.7;
            b.Part.Limits.MinSupply = 3.0; b.Part.Limits.MaxSupply = 3.6;
            b.Part.SupplyPins.Add(rail); b.Part.SupplyPins.Add(gnd); b.Part.Main = core;
            // стабилизатор 5V → 3V3
            var buck = b.Add(new LinearRegulator(b.Pin("5V"), rail, gnd));
            // The helper regulator feeds the 3V3 rail from the 5V pin.
            buck.Vset = 3.3; buck.Dropout = 1.0; buck.Iq = 0.0001; buck.MaxCurrent = 0.8; buck.Helper = true;
            Attach(b, fw, rail, gnd, Esp32Native.BoardDevKitC, "ESP32-S3-DevKitC-1 с прошивкой");
            return true;
        }

        static bool BuildCoreS3(PartBuild b)
        {
            string emulator = b.Field("Эмулятор").Trim().ToLowerInvariant();
            string firmwareField = b.Field("Прошивка").Trim();
            string asked = firmwareField.Length > 0 ? EmuFirmware.Resolve(firmwareField, b, FirmwareFolder, TryExts) : null;
            // Emulator mode is chosen by substrings in the emulator field, or by a firmware field
            // that resolves to an image file.
            bool espMode = emulator.Contains("esp32") || emulator.Contains("s3") || emulator.Contains("точн") ||
                           (asked != null && FirmwareBuilder.IsImage(asked));
            // Without emulator mode the earlier override builds the part; if there is none, false
            // is returned.
            if (!espMode && _prevCoreS3 != null) return _prevCoreS3(b);
            if (!espMode) return false;
            string fw = FirmwarePath(b, false);
            if (fw == null) return false;
            // When both 5V and USB are wired, the shared power model is used; otherwise the local
            // one below.
            int rail = b.Connected("5V") && b.Connected("USB") ? SimRegistry.M5CoreS3Power(b) : CoreS3Power(b);
            Attach(b, fw, rail, b.Pin("GND"), Esp32Native.BoardCoreS3, "M5Stack CoreS3 (эмулятор ESP32-S3)");
            return true;
        }

        /// <summary>
        /// Питание CoreS3: батарея 3,9 В/0,5 А·ч на BAT, если туда ничего не подключено;
        /// стабилизаторы 3V3 от BAT и от подключённого USB; при подключённом 5V —
        /// повышающий преобразователь на 5 В.
        /// </summary>
        static int CoreS3Power(PartBuild b)
        {
            // The 3V3 rail is a new internal node, not a symbol pin.
            int gnd = b.Pin("GND"), rail = b.NewNode("3v3");
            var core = b.Add(new PowerLoad(rail, gnd));
            core.Current = 0.15; core.Vmin = 2.7;
            b.Part.Limits.MinSupply = 3.0; b.Part.Limits.MaxSupply = 3.6;
            b.Part.SupplyPins.Add(rail); b.Part.SupplyPins.Add(gnd); b.Part.Main = core;
            // The helper battery is added only when nothing is wired to BAT.
            if (!b.Connected("BAT"))
            {
                var bat = b.Add(new VoltageSourceElement(b.Pin("BAT"), gnd, new DcWave(3.9), 0.15));
                bat.IsBattery = true; bat.CapacityAh = 0.5; bat.Helper = true;
            }
            // стабилизатор 3V3 от батареи и, если подключён, от USB
            foreach (var inp in new[] { "BAT", "USB" })
                if (inp != "USB" || b.Connected("USB"))
                {
                    var buck = b.Add(new LinearRegulator(b.Pin(inp), rail, gnd));
                    buck.Vset = 3.3; buck.Dropout = inp == "BAT" ? 0.05 : 0.30; buck.Iq = 0.0001;
                    buck.MaxCurrent = 1.0; buck.Helper = true;
                    if (b.Connected("5V"))
                    {
                        var boost = new SwitchingConverter(b.Pin(inp), gnd, b.Pin("5V"), gnd);
                        boost.Vset = 5.0; boost.ClampToInput = false; boost.Uvlo = 3.0;
                        boost.MaxCurrent = 0.8; boost.Iq = 0.001; boost.Rout = 0.2; boost.Helper = true;
                        b.Add(boost);
                    }
                }
            return rail;
        }

        static void Attach(PartBuild b, string path, int rail, int gnd, int board, string kind)
        {
            var esp = b.Add(new EmulatedEsp32(b.Des, path, EmuFirmware.DataDir(b, "Esp32Emu"), board));
            esp.Gnd = gnd; esp.Rail = rail; esp.Helper = true;
            // Without a wired EN pin, En stays -1 and the EN check in Accept never applies.
            if (b.Connected("EN")) esp.En = b.Pin("EN");
            if (b.Symbol != null)
                foreach (SymbolPin pin in b.Symbol.Pins)
                {
                    // Only pin numbers of the form G followed by digits map to a GPIO, e.g. "G12"
                    // gives 12, while "GND" is skipped.
                    var m = Regex.Match(pin.Number ?? "", @"^G(\d+)$");
                    if (!m.Success) continue;
                    int gpio = int.Parse(m.Groups[1].Value), net = b.Pin(pin.Number);
                    var ep = b.Add(new Esp32Pin(gpio, "G" + gpio, net, rail, gnd));
                    ep.Helper = true;
                    ep.Title = EmuFirmware.NetTitle(b, net);
                    esp.PinList.Add(ep);
                }
            // The path is trimmed of trailing slashes, so a sketch folder shows its own name.
            SimRegistry.Box(b, kind, "эмулятор: прошивка «" + Path.GetFileName(path.TrimEnd('\\', '/')) +
                "» исполняется процессором Xtensa LX7 в ногу со стендом; выводы — в режимах прошивки; окно — консоль, выводы" +
                (board == Esp32Native.BoardCoreS3 ? ", экран" : ""));
        }

        /// <summary>Расширения файлов прошивок</summary>
        static readonly string[] TryExts = { ".bin", ".elf", ".ino" };

        static string FirmwarePath(PartBuild b, bool folderFallback)
        {
            // folderFallback is true only for the development board, so an empty field picks the
            // newest item in the firmware folder.
            string path = EmuFirmware.Pick(b, new EmuFirmware.Request
            {
                Folder = FirmwareFolder, TryExts = TryExts,
                Items = () => EmuFirmware.FolderItems(FirmwareFolder, new[] { ".bin", ".elf", ".ino" }, null),
                FolderFallback = folderFallback,   // при пустом поле — прошивка из папки firmware
                Kinds = ".bin, .elf или папку скетча",
            });
            if (path == null) return null;
            // Without the native library, no emulator is built and a note names the missing path.
            if (!File.Exists(Esp32Native.DllPath))
            { b.Model.Notes.Add(b.Des + ": нет библиотеки эмулятора " + Esp32Native.DllPath + "."); return null; }
            return path;
        }
    }
}
