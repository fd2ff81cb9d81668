/*
 * Runs a CoreS3 sketch, compiled into a native firmware.dll, in step with the transient circuit.
 * The constructor starts FirmwareBuilder off the simulation thread; the first powered step after
 * the build loads the DLL through EmuNative. Setup publishes the person at the device on the
 * circuit's EmuBus, creates a PbHubModule for every PbHub unit and finds the schematic buttons
 * wired to the board's pins. Each accepted step updates the person, plays the headless script,
 * applies power and restart requests, hands the firmware the environment, pin levels, ADC
 * voltages, serial bytes from the bus, USB input and touches, runs it up to circuit time and
 * reads back pin modes, USB text, log lines and speaker samples. The firmware's I2C transfers go
 * to the bus modules on the same SDA/SCL nodes. Window threads reach the firmware only under
 * _lock or through concurrent queues and volatile flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SchemeEditor.Model;
using SchemeEditor.Sim;
using SchemeEditor.Sim.Emu;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>
    /// Эмулятор M5Stack CoreS3: скетч Arduino, собранный в firmware.dll, идёт в ногу со стендом;
    /// выводы G — в режимах прошивки, питание — от батареи и USB на схеме.
    /// </summary>
    public sealed class EmulatedCoreS3 : SimElement, IDisposable
    {
        /// <summary>Кнопка на схеме, провод которой приходит на вывод процессора.</summary>
        public sealed class WiredButton
        {
            public McuPin Pin;
            /// <summary>Надпись на кнопке окна — позиционное обозначение.</summary>
            public string Title = "";
            /// <summary>Деталь словами — для подсказки.</summary>
            public string Part = "";
            /// <summary>Контакт кнопки на стенде; его нажимают Hold и PressFor.</summary>
            public ManualSwitch Switch;
        }

        public readonly string Designator;
        public readonly string FirmwarePath;
        public readonly string DataDir;
        /// <summary>Узлы земли, шины 3V3, батареи и входа USB.</summary>
        public int Gnd, Rail, Bat, Usb;
        /// <summary>Файл сохранённой схемы; пустая строка — схема не сохранена.</summary>
        public string SchemePath = "";
        public readonly List<McuPin> PinList = new List<McuPin>();
        /// <summary>Человек у прибора; он же — EmuBus.Human схемы.</summary>
        public readonly HumanModel Human = new HumanModel();

        public readonly ConcurrentQueue<string> UsbOut = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Notes = new ConcurrentQueue<string>();
        /// <summary>Отсчёты динамика, 16 бит, с частотой AudioRate.</summary>
        public readonly ConcurrentQueue<short[]> Audio = new ConcurrentQueue<short[]>();
        public volatile int AudioRate;

        /// <summary>«работает», пока прошивка идёт; «сборка…», пока скетч собирается.</summary>
        public volatile string State = "сборка…";
        public volatile bool Running;
        /// <summary>Выключен из окна — до следующего включения.</summary>
        public volatile bool PoweredOff;
        /// <summary>Buttons is replaced as a whole in Setup before this is set.</summary>
        public volatile bool ButtonsReady;
        public volatile IList<WiredButton> Buttons = new List<WiredButton>();
        /// <summary>Программ, подключённых к серверу прошивки по Wi-Fi.</summary>
        public volatile int NetClients;
        /// <summary>Часы прошивки, с; по ним живёт и человек у прибора.</summary>
        public double FirmwareSeconds;

        /// <summary>Guards _native: the simulation thread and the window's LoopStep, Inject and Frame.</summary>
        private readonly object _lock = new object();
        private readonly ConcurrentQueue<string> _usbIn = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<int[]> _touches = new ConcurrentQueue<int[]>();
        /// <summary>GPIO and seconds to hold: infinity while the mouse is down, 0 releases.</summary>
        private readonly ConcurrentQueue<KeyValuePair<int, double>> _presses = new ConcurrentQueue<KeyValuePair<int, double>>();
        /// <summary>Buttons pressed now, by GPIO, with the circuit time they are let go.</summary>
        private readonly Dictionary<int, double> _held = new Dictionary<int, double>();
        private readonly List<PbHubModule> _hubs = new List<PbHubModule>();
        private List<KeyValuePair<double, string>> _script = new List<KeyValuePair<double, string>>();
        private int _scriptNext;
        private readonly Task<string> _build;
        private EmuNative _native;
        private EmuBus _bus;
        private SimContext _ctx;
        private volatile bool _pendingStart, _pendingOff, _changed;
        private bool _disposed;
        /// <summary>Circuit time at which firmware time zero falls.</summary>
        private double _t0;

        /// <summary>Сборка скетча начинается сразу, вне потока расчёта.</summary>
        public EmulatedCoreS3(string designator, string firmwarePath, string dataDir)
        {
            Designator = designator ?? ""; FirmwarePath = firmwarePath ?? ""; DataDir = dataDir;
            _build = Task.Run(() =>
            {
                string err;
                string dll = FirmwareBuilder.Build(FirmwarePath, s => State = "сборка: " + s, out err);
                if (dll == null) throw new InvalidOperationException(err);
                return dll;
            });
            HeadlessDump.Track(this);
        }

        public override void Setup(SimCircuit c)
        {
            _bus = EmuBus.For(c);
            _bus.Human = Human;
            // One PbHubModule per hub unit on the bus, even when two boards share the circuit.
            foreach (M5I2cUnit u in M5I2cUnit.In(c))
            {
                if (u.Kind != "pbhub" || _bus.I2c.Exists(m => m is PbHubModule && ((PbHubModule)m).Unit == u)) continue;
                PbHubModule hub = new PbHubModule(u);
                _bus.I2c.Add(hub);
                _hubs.Add(hub);
            }
            List<WiredButton> buttons = new List<WiredButton>();
            foreach (SimElement e in c.Elements)
            {
                ManualSwitch sw = e as ManualSwitch;
                if (sw == null || !sw.Momentary) continue;
                McuPin pin = PinList.Find(p => p.Node > 0 && sw.Contacts.Exists(k => k.A == p.Node || k.B == p.Node));
                if (pin == null) continue;
                DesignComponent owner = e.Owner as DesignComponent;
                string des = owner != null ? owner.Designator : e.Name;
                string value = owner != null && !string.IsNullOrEmpty(owner.Value) ? " (" + owner.Value + ")" : "";
                buttons.Add(new WiredButton { Pin = pin, Switch = sw, Title = des, Part = "кнопка " + des + value });
            }
            Buttons = buttons;
            ButtonsReady = true;
        }

        public override void Stamp(SimContext c) { }

        public override double MaxStep { get { return 0.002; } }

        public override void InitTransient(SimContext c, bool fromOperatingPoint)
        {
            _ctx = c;
            _pendingStart = true;
            _script = HeadlessDump.Script();
            _scriptNext = 0;
            // Without a window nobody waits for the build, so a headless run waits here.
            if (!string.IsNullOrEmpty(HeadlessDump.Folder))
                try { _build.Wait(); }
                catch { }
            ScreenWindow.Attach(this);
        }

        public void RequestRestart() { _pendingOff = false; _pendingStart = true; }

        public void RequestPowerOff() { _pendingStart = false; _pendingOff = true; }

        /// <summary>Строка во вход USB прошивки.</summary>
        public void UsbSend(string text) { _usbIn.Enqueue(text); }

        public void Touch(int x, int y, bool down) { _touches.Enqueue(new[] { x, y, down ? 1 : 0 }); }

        /// <summary>Держать кнопки на выводе gpio нажатыми, пока down.</summary>
        public void Hold(int gpio, bool down) { _presses.Enqueue(new KeyValuePair<int, double>(gpio, down ? double.PositiveInfinity : 0)); }

        /// <summary>Нажать кнопки на выводе gpio на s секунд.</summary>
        public void PressFor(int gpio, double s) { _presses.Enqueue(new KeyValuePair<int, double>(gpio, s)); }

        /// <summary>Передать прошивке метку сразу, до следующего шага.</summary>
        public void Inject(string line)
        {
            lock (_lock) { if (_native != null) _native.Inject(line); }
        }

        /// <summary>Прогнать n проходов loop() сейчас, из потока окна.</summary>
        public void LoopStep(int n)
        {
            lock (_lock) { if (_native != null) _native.Loop(n); }
        }

        /// <summary>Экран 320×240 (0xFFRRGGBB), подсветка 0–255 и погас ли он.</summary>
        public bool Frame(uint[] px, out int w, out int h, out int brightness, out bool asleep)
        {
            lock (_lock)
            {
                w = h = brightness = 0; asleep = false;
                if (_native == null) return false;
                int rot; bool lcd;
                bool ok = _native.Frame(px, out w, out h, out rot, out lcd, out brightness);
                asleep = !lcd;
                return ok;
            }
        }

        public double VoltageAt(McuPin p) { SimContext c = _ctx; return c == null ? 0 : p.Volts(c); }

        public double CurrentAt(McuPin p) { SimContext c = _ctx; return c == null ? 0 : p.ReadCurrent(c); }

        public override bool CommitEvent(SimContext c) { bool ch = _changed; _changed = false; return ch; }

        public override void Accept(SimContext c)
        {
            if (c.Mode != SimMode.Transient || _disposed) return;
            _ctx = c;
            Human.Update(FirmwareSeconds, c.Env.HeartRate);
            while (_scriptNext < _script.Count && _script[_scriptNext].Key <= c.Time) Act(_script[_scriptNext++].Value);
            ApplyPresses(c.Time);
            if (_pendingOff) { _pendingOff = false; PoweredOff = true; Stop("выключен"); }
            double v = c.V(Rail) - c.V(Gnd);
            if (v <= 2.6)
            {
                // A power loss stops the firmware; it starts afresh once the 3V3 rail is back.
                if (_native != null)
                {
                    Notes.Enqueue("питание 3V3 пропало (" + SimValue.Volts(v) + ") — прибор выключился");
                    Stop("нет питания 3V3");
                    _pendingStart = true;
                }
                else if (_pendingStart && _build.IsCompleted) State = "нет питания 3V3";
                return;
            }
            if (_pendingStart && _build.IsCompleted) { _pendingStart = false; PoweredOff = false; Start(c.Time); }
            lock (_lock)
            {
                if (_native != null) Step(c);
            }
        }

        private void Step(SimContext c)
        {
            EmuEnv env = MakeEnv(c);
            _native.SetEnv(ref env);
            foreach (McuPin p in PinList)
            {
                _native.PinInput(p.Gpio, p.Sense(c), Math.Max(0, p.Volts(c)));
                // serial lines on the bus (the ECG module's TXD) arrive at the pin they are wired to
                byte[] rx = _bus.Take(p.Node);
                if (rx != null) _native.UartRx(p.Gpio, rx);
            }
            string line;
            while (_usbIn.TryDequeue(out line)) _native.UsbWrite(Encoding.UTF8.GetBytes(line));
            int[] t;
            while (_touches.TryDequeue(out t)) _native.Touch(t[0], t[1], t[2] != 0);
            // The firmware catches up with the circuit and never runs backward.
            ulong need = (ulong)Math.Max(0, (c.Time - _t0) * 1e6);
            ulong now = _native.NowUs;
            if (need > now) _native.Run(need - now);
            FirmwareSeconds = _native.NowUs / 1e6;
            foreach (McuPin p in PinList)
            {
                EmuPinInfo info = _native.Pin(p.Gpio);
                EmuPinMode mode = (EmuPinMode)info.Mode;
                p.Unsolved = false;
                if (mode != p.Mode || Math.Abs(info.Duty - p.Duty) > 1e-6) { p.Mode = mode; p.Duty = info.Duty; p.Unsolved = true; _changed = true; }
            }
            string usb = _native.UsbTake();
            if (usb.Length > 0) UsbOut.Enqueue(usb);
            string note;
            while ((note = _native.NoteTake()) != null) Notes.Enqueue(note);
            int rate;
            short[] sound = _native.AudioTake(out rate);
            if (sound != null)
            {
                AudioRate = rate;
                Audio.Enqueue(sound);
                short[] old;
                // nobody plays the sound without a window: keep only the last fifty buffers
                while (Audio.Count > 50) Audio.TryDequeue(out old);
                int peak = 0;
                foreach (short s in sound) peak = Math.Max(peak, Math.Abs((int)s));
                Human.HearCue(peak / 32768.0);
            }
            NetClients = _native.NetClients;
        }

        /// <summary>What the firmware learns from the bench: supply, strap, room and the person.</summary>
        private EmuEnv MakeEnv(SimContext c)
        {
            EmuEnv e = new EmuEnv();
            e.BatteryV = c.V(Bat) - c.V(Gnd);
            e.UsbPower = c.V(Usb) - c.V(Gnd) >= 4.0 ? 1 : 0;
            e.SdCard = Human.SdCard ? 1 : 0;
            e.BreathRate = Human.Rate;
            e.BreathDepth = Human.Depth;
            e.Motion = Human.Moves;
            e.RoomDb = Human.RoomDb;
            e.Snore = Human.Snore ? 1 : 0;
            e.TemperatureC = c.Env.TemperatureC;
            e.StrapPresent = _bus.Strap != null && _bus.Strap.On ? 1 : 0;
            e.HeartRate = Human.HeartRate;
            e.BreathIrregularity = Human.Irregularity;
            return e;
        }

        /// <summary>
        /// The firmware's I2C transfer, answered by the bus module with this address on the nodes of
        /// the firmware's SDA and SCL pins; 2 (no acknowledge) when none is there or powered.
        /// </summary>
        private int I2c(int sda, int scl, int address, byte[] w, byte[] r)
        {
            SimContext c = _ctx;
            int sdaNode = NodeOf(sda), sclNode = NodeOf(scl);
            if (c == null || sdaNode <= 0 || sclNode <= 0) return 2;
            foreach (I2cModule m in _bus.I2c)
            {
                if (m.Address != address || m.Sda != sdaNode || m.Scl != sclNode || !m.Powered(c)) continue;
                int status = m.Transfer(c, w, r);
                if (m.Changed) { m.Changed = false; _changed = true; }
                return status;
            }
            return 2;
        }

        private int NodeOf(int gpio)
        {
            foreach (McuPin p in PinList) if (p.Gpio == gpio) return p.Node;
            return -1;
        }

        /// <summary>Headless script entry: !reset, +button/-button, press G S, otherwise a USB line.</summary>
        private void Act(string action)
        {
            if (action == "!reset") { RequestRestart(); return; }
            string[] words = action.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int gpio; double s;
            if (words.Length == 3 && words[0] == "press" && int.TryParse(words[1], out gpio)
                && double.TryParse(words[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s))
            { PressFor(gpio, s); return; }
            if (action.Length > 1 && (action[0] == '+' || action[0] == '-'))
            {
                string name = action.Substring(1).Trim();
                foreach (WiredButton b in Buttons)
                    if (string.Equals(b.Title, name, StringComparison.OrdinalIgnoreCase) || string.Equals(b.Pin.Label, name, StringComparison.OrdinalIgnoreCase))
                    { Hold(b.Pin.Gpio, action[0] == '+'); return; }
            }
            UsbSend(action + "\n");
        }

        private void ApplyPresses(double now)
        {
            KeyValuePair<int, double> press;
            while (_presses.TryDequeue(out press))
            {
                bool down = press.Value > 0;
                SetButtons(press.Key, down);
                if (down) _held[press.Key] = now + press.Value;
                else _held.Remove(press.Key);
            }
            List<int> done = new List<int>();
            foreach (KeyValuePair<int, double> h in _held) if (h.Value <= now) done.Add(h.Key);
            foreach (int gpio in done) { SetButtons(gpio, false); _held.Remove(gpio); }
        }

        private void SetButtons(int gpio, bool down)
        {
            foreach (WiredButton b in Buttons)
                if (b.Pin.Gpio == gpio && b.Switch.State != (down ? 1 : 0)) { b.Switch.State = down ? 1 : 0; _changed = true; }
        }

        /// <summary>
        /// Called once the build has finished: stops what runs and loads the result into a fresh
        /// library copy of this board's own.
        /// </summary>
        private void Start(double now)
        {
            lock (_lock)
            {
                // a step still running when the bench is disposed must not load a firmware nobody frees
                if (_disposed) return;
                Stop("запуск…");
                if (_build.IsFaulted)
                {
                    State = _build.Exception.InnerException != null ? _build.Exception.InnerException.Message : _build.Exception.Message;
                    return;
                }
                try
                {
                    // every board gets its own copy, so two boards on one sketch don't share its globals
                    Directory.CreateDirectory(DataDir);
                    string dll = Path.Combine(DataDir, "firmware.dll");
                    File.Copy(_build.Result, dll, true);
                    _native = new EmuNative(dll);
                    _native.OnI2c(I2c);
                    _t0 = now; FirmwareSeconds = 0;
                    Running = true; State = "работает";
                    Notes.Enqueue("прошивка запущена: " + _build.Result);
                }
                catch (Exception ex) { State = "не запустилось: " + ex.Message; }
            }
        }

        /// <summary>Releases the firmware, its pins, the hub outputs and the held buttons.</summary>
        private void Stop(string state)
        {
            lock (_lock)
            {
                if (_native != null) { _native.Dispose(); _native = null; }
                foreach (McuPin p in PinList) { p.Mode = EmuPinMode.Input; p.Duty = 0; p.Level = -1; p.LastSent = -2; }
                foreach (PbHubModule hub in _hubs)
                    foreach (PbHubPin pin in hub.Unit.Io)
                        if (pin != null && pin.Duty >= 0) { pin.Duty = -1; pin.PwmHz = 0; }
                foreach (int gpio in _held.Keys) SetButtons(gpio, false);
                _held.Clear();
                _changed = true; Running = false; State = state;
            }
        }

        /// <summary>Стенд остановлен: итог — в папку дампа, прошивка останавливается, окно отвязывается.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            lock (_lock) { if (_native != null) HeadlessDump.Save(this, _native); }
            Stop("стенд остановлен");
            ScreenWindow.Detach(this);
            EmuDump.Untrack(this);
        }
    }
}
