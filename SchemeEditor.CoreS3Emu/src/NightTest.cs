/*
 * Runs an unattended night test as a state machine advanced by repeated Tick calls. Start checks
 * that the bench is running, restarts the device if needed and enters PowerOn. Each later step
 * waits on a condition and fails after its own wall-clock limit, measured from when that step
 * began. Once a network client connects, Begin resets the human model, injects a start marker and
 * pushes the bench to top speed. Finish restores normal speed and lets the firmware process a
 * final marker.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using SchemeEditor.Sim.Emu;
using SchemeEditor.View;
using SchemeEditor.View.Bench;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>
    /// Ночь без ручных действий: включить прибор → включить Wi-Fi → запустить Онейрограф →
    /// дождаться подключения → прогнать восемь часов сна на наибольшей скорости стенда.
    /// Каждый шаг проверяется (не дождались — сказано, где). По окончании скорость
    /// стенда возвращается к обычной. Часть ночи, записанная до обрыва, остаётся в
    /// архиве Онейрографа.
    /// </summary>
    public sealed class NightTest
    {
        /// <summary>
        /// Idle, Done and Failed are terminal or resting states, and Tick does nothing in them.
        /// </summary>
        public bool Active { get { return _step != Step.Idle && _step != Step.Done && _step != Step.Failed; } }

        /// <summary>Полная симуляция — восемь часов от засыпания до пробуждения.</summary>
        public const double Hours = 8.0;

        /// <summary>Путь к Онейрографу на этом компьютере: из настроек, иначе — в «Моих документах».</summary>
        public static string ProgramPath
        {
            get
            {
                try
                {
                    // A saved path is used only if the file it names still exists; otherwise the
                    // documents-folder default is tried, and null means neither was found.
                    if (System.IO.File.Exists(SettingsFile))
                    {
                        string p = System.IO.File.ReadAllText(SettingsFile).Trim();
                        if (System.IO.File.Exists(p)) return p;
                    }
                }
                catch { }
                string name = System.IO.Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.Personal), "А.Б.В", "Программы", "Code", "Oneirograph", "Oneirograph.exe" });
                return System.IO.File.Exists(name) ? name : null;
            }
            set
            {
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsFile));
                    // A null value is stored as an empty file, which the getter then ignores.
                    System.IO.File.WriteAllText(SettingsFile, value ?? "");
                }
                catch { }
            }
        }

        static string SettingsFile
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SchemeEditor", "CoreS3Emu", "oneirograph-path.txt");
            }
        }

        enum Step { Idle, PowerOn, Wifi, Launch, WaitClient, Running, Done, Failed }

        Step _step;
        EmulatedCoreS3 _emu;
        Func<bool> _wifiOn;
        readonly Stopwatch _wait = new Stopwatch();
        double _t0;
        public string Status = "";

        public void Start(EmulatedCoreS3 emu, Func<bool> wifiOn)
        {
            _emu = emu;
            _wifiOn = wifiOn;
            if (BenchController.Active == null) { Fail("Стенд не идёт — нажмите в редакторе «Стенд → Пуск»."); return; }
            // The device is restarted only if it is stopped or powered off, so a device that is
            // already running carries on.
            if (!emu.Running || emu.PoweredOff) emu.RequestRestart();
            Go(Step.PowerOn, "Тест: включаю прибор…");
        }

        public void Stop()
        {
            if (!Active) return;
            Finish(_step == Step.Running ? "Тест остановлен: записанная часть ночи сохранена в архив Онейрографа." : "Тест остановлен.");
        }

        /// <summary>
        /// Restarting the stopwatch makes dt in Tick measure time spent in the current step only.
        /// </summary>
        void Go(Step s, string status) { _step = s; Status = status; _wait.Restart(); }

        void Fail(string why) { _step = Step.Failed; Status = why; }

        void Finish(string status)
        {
            // The done marker is injected only when the night was actually recording.
            if (_step == Step.Running && _emu != null) _emu.Inject("I,emulator,test-done");
            var b = BenchController.Active;
            if (b != null) b.RequestSpeed(1.0, 0.0001, false);
            // This runs the firmware loop so it can act on the injected marker before the bench
            // slows down.
            if (_emu != null) _emu.LoopStep(1000);
            _step = Step.Done;
            Status = status;
        }

        public void Tick()
        {
            if (!Active || _emu == null) return;
            double dt = _wait.Elapsed.TotalSeconds;
            switch (_step)
            {
                case Step.PowerOn:
                    // The USB command is sent once, because moving to Wifi stops this branch from
                    // firing again.
                    if (_emu.Running && _emu.State == "работает") { _emu.UsbSend("WIFI,ON\n"); Go(Step.Wifi, "Тест: включаю Wi-Fi прибора…"); }
                    else if (dt > 120) Fail("Тест: прибор не включился — " + _emu.State);
                    else if (_emu.State.StartsWith("сборка", StringComparison.Ordinal)) Status = "Тест: собирается прошивка (первый раз — около 20 секунд)…";
                    break;
                case Step.Wifi:
                    if (_wifiOn()) Go(Step.Launch, "Тест: запускаю программу Онейрографа…");
                    else if (dt > 15) Fail("Тест: Wi-Fi прибора не включился.");
                    break;
                case Step.Launch:
                    // If a client is already connected, the launch is skipped.
                    if (_emu.NetClients > 0) { Begin(); break; }
                    string path = ProgramPath;
                    if (path == null)
                    {
                        var dlg = new OpenFileDialog() { Title = "Где программа Онейрографа?", Filter = "Oneirograph.exe|Oneirograph.exe|Программы (*.exe)|*.exe" };
                        if (dlg.ShowDialog() != true) { Fail("Тест: программа Онейрографа не выбрана."); break; }
                        ProgramPath = path = dlg.FileName;
                    }
                    // A running copy that has not connected would block a new launch, so the test
                    // fails instead of starting a second one.
                    if (Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(path)).Length > 0)
                    {
                        Fail("Тест: программа Онейрографа уже открыта, но к прибору не подключена — закройте её и нажмите «Прогнать тест» снова.");
                        break;
                    }
                    Process.Start(new ProcessStartInfo(path, "--connect 127.0.0.1") { UseShellExecute = true, WorkingDirectory = System.IO.Path.GetDirectoryName(path) });
                    Go(Step.WaitClient, "Тест: программа Онейрографа подключается к прибору…");
                    break;
                case Step.WaitClient:
                    if (_emu.NetClients > 0) Begin();
                    else if (dt > 40) Fail("Тест: программа Онейрографа не подключилась к прибору за 40 секунд.");
                    break;
                case Step.Running:
                    double done = _emu.FirmwareSeconds - _t0;
                    // The first 5 simulated seconds give a grace period before a disconnect is
                    // treated as the end of the test.
                    if (_emu.NetClients == 0 && done > 5) Finish("Тест прерван: программа Онейрографа отключилась от прибора. Записанная часть ночи — в её архиве.");
                    else if (!_emu.Running) Finish("Тест прерван: прибор остановился — " + _emu.State);
                    else if (done >= Hours * 3600) Finish("Тест закончен: 8 часов сна записаны, ночь сохранена в архив Онейрографа — смотрите «Ночь» и «Архив ночей».");
                    else
                    {
                        // Speed is simulated seconds per wall second; for example, 3600 s done in
                        // 60 s is ×60, leaving (28800 − 3600) / 60 = 420 s.
                        double speed = dt > 1 ? done / dt : 0;
                        Status = "Тест идёт: " + Clock(done) + " из 8 ч сна"
                            + (speed > 1 ? " · ×" + speed.ToString("0") + ", осталось около " + Math.Max(0, (Hours * 3600 - done) / speed).ToString("0") + " с" : "")
                            + " · " + _emu.Human.Stage;
                    }
                    break;
            }
        }

        void Begin()
        {
            // Progress is measured from this firmware time, not from when the device was powered
            // on.
            _t0 = _emu.FirmwareSeconds;
            var bus = _emu.Human;
            bus.Scenario = HumanScenario.SleepCycles;
            bus.NightStart = _t0;
            bus.NewNight();
            _emu.Inject("I,emulator,start-night");
            _emu.LoopStep(5000);
            var b = BenchController.Active;
            // Top speed is requested only after the start marker has been processed by the loop
            // step above.
            if (b != null) b.RequestSpeed(double.PositiveInfinity, 0.05, true);
            Go(Step.Running, "Тест идёт…");
        }

        /// <summary>
        /// Example: 5430 s gives m = 90, shown as "1 ч 30 мин".
        /// </summary>
        static string Clock(double s) { int m = (int)(s / 60); return (m / 60) + " ч " + (m % 60).ToString("00") + " мин"; }
    }
}
