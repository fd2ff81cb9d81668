/*
 * Base for simulation parts whose behaviour comes from firmware. InitTransient prepares a
 * transient run, and Accept follows each accepted step. Accept checks the supply between Rail and
 * Gnd, starts or restarts the firmware through Start, lets pins Sense the circuit, and advances
 * the firmware with RunTo to the elapsed time. It also flags any change in pin mode or duty, which
 * CommitEvent reports once and clears. MaxStep caps the step while running, and Dispose writes
 * debug files through EmuDump, which also disposes tracked devices at process exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SchemeEditor.Sim.Emu
{
    /// <summary>
    /// Часть схемы, поведение которой задаёт прошивка. Выводы работают как
    /// вход, высокий или низкий уровень либо ШИМ. Прошивка стартует, когда
    /// питание между Rail и Gnd не ниже MinVolts, и останавливается, когда
    /// оно пропадает; выводы при остановке переходят во вход. После каждого
    /// принятого шага прошивка догоняет время схемы, а изменение режима или
    /// скважности вывода сообщается движку как событие.
    /// </summary>
    public abstract class EmuDevice : SimElement, IDisposable
    {
        public readonly string Designator;

        public int Rail;
        public int Gnd;

        /// <summary>
        /// Returning false with an error message refuses to start; an exception thrown by Start is
        /// handled the same way.
        /// </summary>
        protected abstract bool Start(out string error);
        /// <summary>
        /// Receives seconds since the firmware started, not absolute circuit time.
        /// </summary>
        protected abstract void RunTo(double seconds, SimContext c);

        public bool Running { get { return _running; } }

        public readonly List<EmuPin> PinList = new List<EmuPin>();

        public double MinVolts = 2.7;

        /// <summary>
        /// Reset to 0 on each start.
        /// </summary>
        public double FirmwareSeconds;

        /// <summary>
        /// Empty turns dumps off; otherwise it names the environment variable that holds the dump
        /// folder.
        /// </summary>
        public string DumpEnvVar = "";

        /// <summary>
        /// State is volatile and Notes is a concurrent queue, so another thread can read them
        /// without a lock.
        /// </summary>
        public volatile string State = "ждёт питания";

        public readonly ConcurrentQueue<string> Notes = new ConcurrentQueue<string>();

        bool _running;
        /// <summary>
        /// Starts true, so the first powered step launches the firmware.
        /// </summary>
        bool _wantStart = true;
        bool _changed;
        bool _disposed;
        double _t0;
        SimContext _ctx;

        protected EmuDevice(string designator)
        {
            Designator = designator ?? "";
        }

        protected virtual void Stop() { }

        /// <summary>Наибольший шаг движка, пока прошивка работает.</summary>
        protected virtual double StepLimit { get { return 0.001; } }

        /// <summary>Сохранить отладочные данные в папку дампа.</summary>
        protected virtual void SaveDump(string folder) { }

        /// <summary>Перезапустить прошивку при следующем принятом шаге.</summary>
        public void RequestRestart() { _wantStart = true; }

        /// <summary>Напряжение на выводе по последнему принятому шагу.</summary>
        public double VoltageAt(EmuPin p)
        {
            // Copies _ctx once so the null check and the use see the same context; before the
            // first transient step the result is 0.
            SimContext c = _ctx;
            return c == null ? 0 : p.Volts(c);
        }

        public override void Stamp(SimContext c) { }

        /// <summary>
        /// Infinity while stopped leaves the step size to other elements.
        /// </summary>
        public override double MaxStep { get { return _running ? StepLimit : double.PositiveInfinity; } }

        public override void InitTransient(SimContext c, bool fromOperatingPoint)
        {
            _ctx = c;
            // Each new transient run asks for a fresh start at its first powered step.
            _wantStart = true;
            if (!string.IsNullOrEmpty(DumpEnvVar)) EmuDump.Track(this, DumpEnvVar);
        }

        public override void Accept(SimContext c)
        {
            // Does nothing outside transient mode or after Dispose.
            if (c.Mode != SimMode.Transient || _disposed) return;
            _ctx = c;
            // Example: with MinVolts 2.7, a 2.5 V supply halts a running device and marks it to
            // restart once the supply recovers.
            double v = c.V(Rail) - c.V(Gnd);
            if (v < MinVolts)
            {
                if (_running)
                {
                    Halt("нет питания (" + SimValue.Volts(v) + ")");
                    Notes.Enqueue("питание пропало — устройство стоит");
                    _wantStart = true;
                }
                return;
            }
            if (_wantStart)
            {
                _wantStart = false;
                // A running device is halted first, so its pins are back to input before Start.
                if (_running) Halt("перезапуск");
                string err;
                bool ok;
                try { ok = Start(out err); }
                catch (Exception ex) { ok = false; err = ex.Message; }
                // A failed start has already cleared the request, so there is no retry until
                // RequestRestart or the next InitTransient.
                if (!ok)
                {
                    State = "не запустилось: " + err;
                    return;
                }
                _running = true;
                // _t0 anchors firmware time at power-up: started at 0.002 s, a step at 0.0035 s
                // runs the firmware to 0.0015 s.
                _t0 = c.Time;
                FirmwareSeconds = 0;
                foreach (EmuPin p0 in PinList) { p0.Unsolved = true; }
                _changed = true;
                State = "работает";
                Notes.Enqueue("прошивка запущена");
            }
            if (!_running) return;
            foreach (EmuPin p in PinList)
            {
                // Pins read this step's circuit voltages before the firmware runs, so the firmware
                // sees current inputs.
                p.Sense(c);
                p.Unsolved = false;
            }
            // Snapshot of pin modes and duties, used to detect what the firmware changed during
            // RunTo.
            EmuPinMode[] before = new EmuPinMode[PinList.Count];
            double[] beforeDuty = new double[PinList.Count];
            for (int i = 0; i < PinList.Count; i++) { before[i] = PinList[i].Mode; beforeDuty[i] = PinList[i].Duty; }
            // An exception from the firmware halts this device and returns before FirmwareSeconds
            // is updated.
            try { RunTo(c.Time - _t0, c); }
            catch (Exception ex) { Halt("остановлена: " + ex.Message); return; }
            FirmwareSeconds = c.Time - _t0;
            for (int i = 0; i < PinList.Count; i++)
            {
                // Duty changes of 1e-3 or less are not reported, e.g. 0.500 to 0.5008.
                if (PinList[i].Mode != before[i] || Math.Abs(PinList[i].Duty - beforeDuty[i]) > 1e-3)
                {
                    PinList[i].Unsolved = true;
                    _changed = true;
                }
            }
        }

        public override bool CommitEvent(SimContext c)
        {
            // Reports true once per batch of changes; the flag stays false until Accept or Halt
            // sets it again.
            bool r = _changed;
            _changed = false;
            return r;
        }

        void Halt(string state)
        {
            // Failures in Stop are ignored, so the pins are always released.
            try { Stop(); } catch { }
            _running = false;
            foreach (EmuPin p in PinList)
            {
                p.Mode = EmuPinMode.Input;
                p.Duty = 0;
                p.Level = -1;
                p.LastSent = -2;
            }
            _changed = true;
            State = state;
        }

        public void Dispose()
        {
            // Repeat calls do nothing.
            if (_disposed) return;
            _disposed = true;
            // Null when the variable is unset or empty, in which case no files are written.
            string folder = string.IsNullOrEmpty(DumpEnvVar) ? null : EmuDump.Folder(DumpEnvVar);
            if (folder != null)
            {
                // Files are named after the designator: U1 gives U1.log.txt and U1.pins.txt.
                string stem = System.IO.Path.Combine(folder, Designator);
                StringBuilder sb = new StringBuilder("состояние: " + State + "; время прошивки " +
                    FirmwareSeconds.ToString("0.000") + " с" + Environment.NewLine);
                string n;
                while (Notes.TryDequeue(out n)) sb.AppendLine(n);
                EmuDump.Write(stem + ".log.txt", sb.ToString());
                EmuDump.Write(stem + ".pins.txt", EmuDump.PinsText(PinList, VoltageAt));
                try { SaveDump(folder); } catch { }
            }
            // Halt runs after the dump, so the pins file records the last driven modes.
            if (_running) Halt("стенд остановлен");
            EmuDump.Untrack(this);
        }
    }

    /// <summary>Отладочный дамп: папка берётся из переменной окружения. Если она
    /// задана, устройства сохраняют журнал и состояние выводов при освобождении,
    /// в том числе при завершении процесса.</summary>
    public static class EmuDump
    {
        /// <summary>
        /// Every tracked device stays here once until it is disposed.
        /// </summary>
        static readonly List<IDisposable> Live = new List<IDisposable>();
        static bool _hooked;

        public static string Folder(string envVar)
        {
            string f = Environment.GetEnvironmentVariable(envVar);
            if (!string.IsNullOrEmpty(f))
                return f;
            return null;
        }

        public static void Track(IDisposable emulator, string envVar)
        {
            // Devices are tracked only while the variable is set, and the ProcessExit handler is
            // attached once.
            if (Folder(envVar) == null) return;
            lock (Live)
            {
                if (!Live.Contains(emulator)) Live.Add(emulator);
                if (_hooked) return;
                _hooked = true;
                AppDomain.CurrentDomain.ProcessExit += delegate
                {
                    IDisposable[] all;
                    // Copies the list under the lock and disposes outside it; an EmuDevice already
                    // disposed returns at once.
                    lock (Live) { all = Live.ToArray(); }
        foreach (IDisposable d in all)
                        try { d.Dispose(); } catch { }
                };
            }
        }

        public static void Untrack(IDisposable emulator)
        {
            lock (Live) { Live.Remove(emulator); }
        }

        public static void Write(string path, string text)
        {
            try
            {
                // Creates missing directories; any failure is swallowed, so debug output never
                // interrupts the caller.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path) ?? ".");
                // Writes UTF-8 without a byte-order mark; null text gives an empty file.
                System.IO.File.WriteAllText(path, text ?? "", new System.Text.UTF8Encoding(false));
            }
            catch
            {
            }
        }

        public static string PinsText(IEnumerable<EmuPin> pins, Func<EmuPin, double> volts)
        {
            StringBuilder sb = new StringBuilder();
            // One tab-separated line per pin: label, mode text and voltage to three decimals.
            foreach (EmuPin p in pins) sb.AppendLine(p.Label + "\t" + p.ModeText + "\t" +
                volts(p).ToString("0.000") + " В");
            return sb.ToString();
        }
    }
}
