/*
 * Runs the bench calculation on one background thread and hands the window only finished
 * snapshots. Any thread may queue commands with Post, but the loop runs them between calculation
 * portions, so session state is changed only on that thread. In steady-state mode the loop solves
 * the operating point again whenever _dirty is set. In time mode it steps the engine toward a
 * target set by wall clock and speed, or by how much audio is buffered, and feeds the scope buffer
 * and sound tap on each step. Publish then assigns a new BenchSnapshot to _latest. Samples flow
 * through EmitSample to live output or the recording list, and FinishRecording writes the WAV.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SchemeEditor.Model;
using SchemeEditor.Sim;

namespace SchemeEditor.View.Bench
{
    /// <summary>
    /// Расчёт стенда в фоновом потоке. Команды выполняются в потоке расчёта,
    /// а окно видит только <see cref="Latest"/> — снимок последнего
    /// опубликованного состояния.
    /// </summary>
    public sealed class BenchController : IDisposable
    {
        /// <summary>
        /// Owned by the controller and disposed by the loop thread when it exits, or in Dispose if
        /// the thread was never started.
        /// </summary>
        public readonly BenchSession Session;
        private Thread _thread;
        /// <summary>
        /// Set only by Dispose and volatile, so the loop sees it on its next check and exits.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Concurrent, so any thread may enqueue, but only Loop dequeues. Commands run in the order
        /// they were posted.
        /// </summary>
        private readonly ConcurrentQueue<Action<BenchSession>> _commands = new ConcurrentQueue<Action<BenchSession>>();
        /// <summary>
        /// Replaced as a whole by Publish only after the snapshot is fully filled, so a reader
        /// never sees a half-built one.
        /// </summary>
        private volatile BenchSnapshot _latest;
        /// <summary>
        /// Incremented only inside Publish on the loop thread, so each snapshot carries a higher
        /// Serial than the one before it.
        /// </summary>
        private int _serial;
        /// <summary>
        /// Starts true so the first steady-state pass solves and publishes at once, without waiting
        /// for a command.
        /// </summary>
        private volatile bool _dirty = true;
        private volatile bool _transient;
        private volatile bool _paused;
        private volatile bool _fromZero = true;
        private volatile bool _restart;
        /// <summary>
        /// Written only inside posted commands. Infinity means unlimited speed: the loop then sets
        /// the target to double.MaxValue and is bounded only by its 30 ms slice.
        /// </summary>
        private double _speed = 1.0;
        private double _dtMax = 0.0001;
        private volatile bool _soundOn = true;
        public readonly SoundTap Sound;
        private AudioOut _audio;
        /// <summary>
        /// Non-null exactly while a recording is in progress. Record creates it and FinishRecording
        /// sets it back to null.
        /// </summary>
        private List<float> _rec;
        private double _recUntil;
        private string _recPath;
        /// <summary>
        /// Cached once so every Sound.Feed call gets the same delegate instead of a new one per
        /// step.
        /// </summary>
        private readonly Action<float> _emit;
        private const double SoundDt = 1.0 / 22050;
        private const double SoundDtCoarse = 1.0 / 11025;
        private const double SoundLead = 0.15;
        /// <summary>
        /// Set by the loop when live sound cannot keep up. While not recording it makes ApplyDt use
        /// SoundDtCoarse.
        /// </summary>
        private bool _coarse;
        /// <summary>
        /// When true, the loop re-anchors both its pacing clock and its rate window to the current
        /// wall and circuit time.
        /// </summary>
        private bool _rateReset = true;

        /// <summary>
        /// Builds the session and sound tap, then registers a scope channel for each Scope-meter
        /// part whose pin "1" is on a node above 0. If pin "2" is missing, TryGetValue leaves m at
        /// 0; for example, pins 1→7 and 2→3 give Scope.Add(7, 3, designator).
        /// </summary>
        public BenchController(Design d, ISymbolSource lib, BenchEnvironment env, ICollection<SheetInstance> scope)
        {
            Session = new BenchSession(d, lib, env, scope);
            Sound = new SoundTap(Session.Model);
            _emit = EmitSample;
            foreach (var p in Session.Model.Parts)
            {
                int n;
                if (p.Meter != MeterKind.Scope || !p.PinNodes.TryGetValue("1", out n) || n <= 0) continue;
                p.PinNodes.TryGetValue("2", out int m);
                Scope.Add(n, Math.Max(0, m), p.Designator);
            }
        }

        /// <summary>Каналы осциллографа, найденные в схеме.</summary>
        public readonly ScopeBuffer Scope = new ScopeBuffer();

        /// <summary>Модель схемы, собранная для стенда.</summary>
        public BenchModel Model { get { return Session.Model; } }
        /// <summary>Сообщает, что запись звука закончена; аргумент — путь к WAV или текст ошибки (начало «!»).</summary>
        public event Action<string> RecordingSaved;

        /// <summary>В схеме есть источник звука — вкладку «Звук» стоит показывать.</summary>
        public bool HasSound { get { return Sound.HasSound; } }

        public BenchSnapshot Latest { get { return _latest; } }
        public bool Transient { get { return _transient; } }
        public bool Paused { get { return _paused; } }

        /// <summary>
        /// Both setters go through Post, so the getter can return the old value until the loop runs
        /// the command. Setting _rateReset stops the new speed from being applied to time already
        /// elapsed.
        /// </summary>
        public double Speed
        {
            get { return _speed; }
            set { Post(s => { _speed = value; _rateReset = true; }); }
        }
        /// <summary>Наибольший шаг расчёта — показатель точности/скорости.</summary>
        public double DtMax
        {
            get { return _dtMax; }
            set { Post(s => { _dtMax = value; ApplyDt(s); }); }
        }
        /// <summary>Звучать на колонках.</summary>
        public bool SoundOn
        {
            get { return _soundOn; }
            set
            {
                // When sound is switched off, already queued audio is cleared so playback stops at
                // once rather than draining the buffer.
                Post(s =>
                {
                    _soundOn = value;
                    ApplyDt(s);
                    if (!value && _audio != null) _audio.Clear();
                });
            }
        }
        public double Volume
        {
            get { return Sound.Volume; }
            set { Post(s => { Sound.Volume = value; }); }
        }
        /// <summary>Пишет звук в WAV на <paramref name="seconds"/> секунд времени схемы и по окончании вызывает <see cref="RecordingSaved"/>.</summary>
        public void Record(double seconds, string path)
        {
            // The end time is counted in circuit time from the engine time at the moment the
            // command runs. ApplyDt is called so the sound-rate step limit holds even with
            // speakers off.
            Post(s =>
            {
                _rec = new List<float>();
                _recUntil = s.Engine.Time + seconds;
                _recPath = path;
                ApplyDt(s);
                _dirty = true;
            });
        }

        /// <summary>Когда звук нужен, шаг расчёта ограничивается периодом звуковой выборки
        /// (в упрощённом режиме — вдвое большим); иначе действует обычный шаг.</summary>
        void ApplyDt(BenchSession s)
        {
            // Example: _dtMax = 1e-4 with sound needed gives min(1e-4, 1/22050 ≈ 4.5e-5). When
            // coarse and not recording, the limit is 1/11025 ≈ 9.1e-5. The relative voltage
            // tolerance is loosened from 0.02 to 0.08 while sound is needed, and InvalidateLimits
            // makes the engine pick up both values.
            double d = _dtMax;
            bool sound = Sound.HasSound && (_soundOn || _rec != null);
            if (sound) d = Math.Min(d, _coarse && _rec == null ? SoundDtCoarse : SoundDt);
            s.Engine.DtMax = d;
            s.Engine.DvRelative = sound ? 0.08 : 0.02;
            s.Engine.InvalidateLimits();
        }

        void EmitSample(float x)
        {
            // Live output is fed only at speed 1.0, but the recording receives every sample at any
            // speed, because it is measured in circuit time.
            if (_soundOn && _audio != null && _speed == 1.0) _audio.Push(x);
            if (_rec != null) _rec.Add(x);
        }

        /// <summary>
        /// Set by Start, even when the thread already exists. Dispose clears it only if it still
        /// points to this controller.
        /// </summary>
        public static BenchController Active { get; private set; }

        /// <summary>
        /// Raised synchronously on the caller's thread by RequestSpeed, before the queued commands
        /// have run.
        /// </summary>
        public event Action<double> SpeedRequested;

        /// <summary>Задаёт скорость и шаг расчёта и сообщает об этом окну.</summary>
        public void RequestSpeed(double speed, double dtMax) { RequestSpeed(speed, dtMax, false); }
        public void RequestSpeed(double speed, double dtMax, bool coarse)
        {
            // The CoarseOnly command is queued before the Speed and DtMax commands, and the queue
            // keeps that order, so the engine flag is set before the new step limits apply.
            Post(s => { s.Engine.CoarseOnly = coarse; s.Engine.InvalidateLimits(); });
            Speed = speed; DtMax = dtMax;
            var h = SpeedRequested; if (h != null) h(speed);
        }

        public void Start()
        {
            // The thread is created only once; a second call just makes this controller Active
            // again.
            Active = this;
            if (_thread != null) return;
            // A background thread does not keep the process alive. It starts at BelowNormal, and
            // the loop raises its priority only while sound is audible.
            _thread = new Thread(Loop) { IsBackground = true, Name = "Стенд", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }

        /// <summary>Режим «как сейчас»: рабочая точка при действующих источниках, без переходных процессов и звука.</summary>
        public void ShowDc()
        {
            // With _transient false and _dirty true, the next loop pass solves the operating point
            // and publishes.
            Post(s => { _transient = false; _paused = false; _dirty = true; });
        }

        public void Run(bool fromZero)
        {
            // The loop handles _restart on its next transient pass. fromZero false asks
            // Session.Begin to start from the operating point.
            Post(s => { _transient = true; _paused = false; _restart = true; _fromZero = fromZero; });
        }

        public void Pause(bool pause)
        {
            // Resetting the rate anchors keeps the loop from trying to catch up on the wall time
            // spent paused.
            Post(s => { _paused = pause; _rateReset = true; _dirty = true; });
        }

        /// <summary>Команда выполнится в потоке расчёта — к этому моменту он закончил текущий шаг.</summary>
        public void Post(Action<BenchSession> a) { _commands.Enqueue(a); }

        /// <summary>Команда на изменение настройки: после неё расчёт получает возмущение
        /// и состояние публикуется заново.</summary>
        public void Control(Action<BenchSession> a)
        {
            // The user's change is applied first, then the session is disturbed, then the state is
            // marked for publishing, all on the loop thread.
            Post(s => { a(s); s.Disturb(); _dirty = true; });
        }

        public void Dispose()
        {
            // Waits at most 1.5 s for the loop to finish; the loop disposes audio and session as
            // it exits. Without a thread they are disposed here.
            if (ReferenceEquals(Active, this)) Active = null;
            _stop = true;
            if (_thread != null) { _thread.Join(1500); return; }
            if (_audio != null) { _audio.Dispose(); _audio = null; }
            Session.Dispose();
        }

        /// <summary>
        /// rateReal/rateSim anchor the pacing target, rateReal0/rateSim0 open the 0.5 s window for
        /// the measured rate, and error persists between passes until a solve or restart clears it.
        /// </summary>
        private void Loop()
        {
            var clock = Stopwatch.StartNew();
            double rateReal = 0, rateSim = 0;
            double lastPublish = -1, lastCheck = -1;
            List<BenchIssue> issues = new List<BenchIssue>();
            string error = "";
            double rate = 0, rateReal0 = 0, rateSim0 = 0;
            while (!_stop)
            {
                // Every queued command runs before any calculation. An exception becomes the error
                // text instead of ending the thread.
                string failed = "";
                for (Action<BenchSession> cmd; _commands.TryDequeue(out cmd); )
                    try { cmd(Session); }
                    catch (Exception ex) { error = failed = ex.Message; _dirty = true; }

                double now = clock.Elapsed.TotalSeconds;
                // Steady-state mode does no stepping; it only solves again when something has
                // marked the state dirty.
                if (!_transient)
                {
                    if (_dirty)
                    {
                        _dirty = false;
                        error = failed;
                        Session.SolveDc(true);
                        if (!Session.DcOk) error = "рабочая точка не найдена: " + Session.Engine.LastError;
                        issues = Session.Check();
                        Publish(issues, error, 0);
                    }
                    Thread.Sleep(15);
                    continue;
                }
                if (_restart)
                {
                    _restart = false;
                    error = "";
                    ApplyDt(Session);    // шаг расчёта должен быть известен до пуска: вызовы ниже используют его
                    // A failed start only records the error. Its prefix differs from "расчёт", so
                    // the run still proceeds.
                    if (!Session.Begin(!_fromZero)) error = "рабочая точка не найдена, пуск с нуля";
                    Scope.Clear();
                    Sound.Reset(Session.Engine.Time);
                    if (_audio != null) _audio.Clear();
                    // Output is created lazily, only when there is a sound source and sound is on.
                    if (_audio == null && Sound.HasSound && _soundOn) _audio = new AudioOut();
                    _rateReset = true;
                    issues = new List<BenchIssue>();
                }
                if (_rateReset)
                {
                    _rateReset = false;
                    rateReal = now; rateSim = Session.Engine.Time;
                    rateReal0 = now; rateSim0 = Session.Engine.Time;
                }
                // A failed Step writes an error starting with "расчёт", and that error halts
                // stepping just like a pause. Other errors do not halt it.
                if (_paused || (error.Length > 0 && error.StartsWith("расчёт", StringComparison.Ordinal)))
                {
                    if (_dirty) { _dirty = false; Publish(issues, error, 0); }
                    Thread.Sleep(20);
                    _rateReset = true;      // при возобновлении не пытаться догнать реальное время
                    continue;
                }

                // Live sound counts only when output exists and works, speed is exactly 1.0, and
                // the circuit has a sound source.
                bool audible = _soundOn && _audio != null && _audio.Ok && _speed == 1.0 && Sound.HasSound;
                // Пока звучит, поток расчёта работает с повышенным приоритетом и считает
                // с опережением звукового буфера на SoundLead секунд.
                var prio = audible ? ThreadPriority.AboveNormal : ThreadPriority.BelowNormal;
                if (Thread.CurrentThread.Priority != prio) Thread.CurrentThread.Priority = prio;
                // Example: speed 2, anchor at circuit time 0.1 s and wall time 10 s, now 10.5 s.
                // The target is 0.1 + 0.5 × 2 = 1.1 s.
                double target = double.IsInfinity(_speed) ? double.MaxValue : rateSim + (now - rateReal) * _speed;
                // While audible, wall-clock pacing is replaced: the target is engine time plus
                // max(0, SoundLead − Queued/44100). Once that term reaches zero, no step is taken
                // this pass.
                if (audible) target = Session.Engine.Time + Math.Max(0, SoundLead - _audio.Queued / (double)SoundTap.Rate);
                // порция расчёта — не дольше 30 мс, затем публикация и разбор команд
                double until = now + 0.03;
                bool progressed = false;
                // Stops at the target, after the 30 ms slice, or on stop, so commands and
                // publishing are never starved.
                while (Session.Engine.Time < target && clock.Elapsed.TotalSeconds < until && !_stop)
                {
                    // A failed step pauses the run and keeps the error text. The error then also
                    // blocks further stepping until a restart clears it.
                    if (!Session.Step())
                    {
                        error = "расчёт остановлен: " + Session.Engine.LastError;
                        _paused = true;
                        break;
                    }
                    progressed = true;
                    Scope.Record(Session.Engine.Time, Session.NodeVoltage);
                    if (Sound.HasSound && (_soundOn || _rec != null))
                    {
                        if (_audio == null && _soundOn) _audio = new AudioOut();
                        Sound.Feed(Session, _emit);
                        if (_rec != null && Session.Engine.Time >= _recUntil) FinishRecording();
                    }
                    // A newly posted command ends the slice early so it takes effect before
                    // further steps.
                    if (!_commands.IsEmpty) break;
                }
                now = clock.Elapsed.TotalSeconds;
                // If the loop lags the target by more than a quarter of the speed, it re-anchors
                // and drops the backlog. Example: speed 1 and 0.3 s behind resets the anchors
                // instead of racing to catch up.
                if (!double.IsInfinity(_speed) && target - Session.Engine.Time > _speed * 0.25)
                { rateReal = now; rateSim = Session.Engine.Time; }

                // Every 0.5 s of wall time the measured rate is circuit seconds per wall second.
                // Example: 0.4 s of circuit time in 0.5 s gives 0.8.
                if (now - rateReal0 > 0.5)
                {
                    rate = (Session.Engine.Time - rateSim0) / (now - rateReal0);
                    rateReal0 = now; rateSim0 = Session.Engine.Time;
                    // Расчёт не успевает за реальным временем, а запас звука в буфере мал —
                    // звук переводится на упрощённый, более крупный шаг.
                    if (audible && !_coarse && rate < 0.98 && _audio.Queued < 2205)
                    { _coarse = true; ApplyDt(Session); }
                }
                // The circuit check runs at most every 0.3 s; between checks the last list is
                // republished.
                if (now - lastCheck > 0.3) { lastCheck = now; issues = Session.Check(); }
                // Publishes about every 33 ms, or on every pass while paused so the window sees
                // the pause and its error.
                if (now - lastPublish > 0.033 || _paused)
                {
                    lastPublish = now;
                    Publish(issues, error, rate);
                }
                // Sleeps briefly only when no step was taken, for example when the target is
                // already reached.
                if (!progressed) Thread.Sleep(2);
            }
            if (_audio != null) { _audio.Dispose(); _audio = null; }
            Session.Dispose();
        }

        /// <summary>
        /// Runs on the loop thread and reads the session directly; the result becomes visible only
        /// through the final assignment to _latest.
        /// </summary>
        private void Publish(List<BenchIssue> issues, string error, double rate)
        {
            var s = Session;
            SimContext ctx = s.Ctx;
            s.CloseDisplayWindow();
            var v = new BenchSnapshot();
            v.Serial = ++_serial;
            v.Time = s.Engine.Time;
            v.Transient = _transient;
            v.Paused = _paused;
            v.Rate = rate;
            v.SoundStatus = SoundText(rate);
            v.Error = error ?? "";
            v.Issues = issues;
            int n = s.Model.Circuit.NodeCount;
            v.NodeV = new double[n];
            // Both limits start at 0, so the range always includes 0. Node 0 is skipped and stays
            // 0, and only nodes mapped to a net widen the range.
            v.VMin = 0; v.VMax = 0;
            for (int i = 1; i < n; i++)
            {
                double u = s.NodeVoltage(i);
                v.NodeV[i] = u;
                if (i < s.Model.NetOfNode.Count && s.Model.NetOfNode[i] != null)
                {
                    if (u > v.VMax) v.VMax = u;
                    if (u < v.VMin) v.VMin = u;
                }
            }
            // Parts named by Error-level issues are marked Overload in their views.
            var bad = new HashSet<BenchPart>();
            foreach (var it in issues)
                if (it.Level == IssueLevel.Error && it.Part != null) bad.Add(it.Part);
            foreach (var part in s.Model.Parts)
            {
                PartStats st;
                // Parts without stats are left out of the snapshot's Parts.
                if (!s.Stats.TryGetValue(part, out st)) continue;
                var pv = new PartView();
                pv.I = st.I; pv.V = st.V;
                // In time mode the averaged and display values are shown. In steady state the
                // instantaneous values are used, with AvgI taken as |I| and AcRms as 0.
                pv.P = v.Transient ? st.AvgP : st.P;
                pv.AvgI = v.Transient ? st.DisplayI : Math.Abs(st.I);
                pv.AcRms = v.Transient ? st.DisplayAcRms : 0;
                pv.LongI = v.Transient ? st.LongI : st.I;
                pv.Overload = bad.Contains(part);
                // Called after I, P, AvgI and AcRms are filled, because the indicator rules read
                // them.
                Describe(part, pv, ctx, s);
                pv.States = new int[part.Switches.Count];
                for (int i = 0; i < part.Switches.Count; i++) pv.States[i] = part.Switches[i].State;
                if (part.Adjust != null) pv.Adjust = part.Adjust.Value;
                v.Parts[part] = pv;
            }
            _latest = v;
        }

        /// <summary>
        /// _rec is cleared before ApplyDt so the step limit is recomputed without the recording.
        /// The event is raised on the loop thread, and a failure is reported as "!" followed by the
        /// exception message.
        /// </summary>
        private void FinishRecording()
        {
            string path = _recPath; var rec = _rec; _rec = null;
            ApplyDt(Session);
            try { SoundTap.SaveWav(path, rec); var h = RecordingSaved; if (h != null) h(path); }
            catch (Exception ex) { var h = RecordingSaved; if (h != null) h("!" + ex.Message); }
        }

        /// <summary>
        /// Checks run in order and the first match wins; for example, an active recording is
        /// reported even with sound off or paused.
        /// </summary>
        private string SoundText(double rate)
        {
            if (!Sound.HasSound) return "";
            if (_rec != null) return "идёт запись звука: осталось " + SimValue.Seconds(Math.Max(0, _recUntil - Session.Engine.Time)) + " времени схемы";
            if (!_soundOn) return "звук выключен";
            if (_audio != null && !_audio.Ok) return "звук: " + _audio.Error;
            if (!_transient) return "звук появится после «Пуск»";
            if (_paused) return "звук: пауза";
            if (_speed != 1.0) return "звук — только при скорости «реальное время»";
            // Example: rate 0.9 is below 0.93, so the text shows "×0.90". A rate of 0, before the
            // first measurement, skips this message.
            if (rate > 0 && rate < 0.93) return "расчёт медленнее реального времени (×" + rate.ToString("0.00") + ") — звук прерывается; запишите его в WAV";
            if (_coarse) return "звучит через колонки (упрощённо: полоса до 5 кГц — полный расчёт не успевал)";
            return "звучит через колонки компьютера";
        }
        // Символ семисегментного индикатора по состоянию его сегментов.
        private static readonly Dictionary<int, char> Digits = new Dictionary<int, char>()
        {
            { 0x3F, '0' }, { 0x06, '1' }, { 0x5B, '2' }, { 0x4F, '3' }, { 0x66, '4' },
            { 0x6D, '5' }, { 0x7D, '6' }, { 0x07, '7' }, { 0x7F, '8' }, { 0x6F, '9' },
            { 0x77, 'A' }, { 0x7C, 'b' }, { 0x39, 'C' }, { 0x5E, 'd' }, { 0x79, 'E' },
            { 0x71, 'F' }, { 0x00, ' ' }, { 0x40, '-' }
        };

        private static void Describe(BenchPart p, PartView v, SimContext c, BenchSession s)
        {
            switch (p.Indicator)
            {
                // Яркость светодиода — доля от тока полного свечения.
                case Indicator.Led: v.Glow = Math.Min(1.0, Math.Max(0.0, v.AvgI / 0.012)); break;
                // Лампа горит в долях от номинальной мощности; знак показывает направление
                // тока относительно обозначения, поэтому полагаться на него нельзя.
                case Indicator.Lamp: v.Glow = p.NominalPower > 0 ? Math.Min(1.0, Math.Abs(v.P) / p.NominalPower) : 0; break;
                // Glow is set to 1 if any BreakoverDevice element is on; otherwise it keeps its
                // default.
                case Indicator.Neon:
                    foreach (var e in p.Elements)
                        if (e is BreakoverDevice bt && bt.On) v.Glow = 1.0;
                    break;
                // Источник звука активен при переменном напряжении или при токе через нагрузку.
                case Indicator.Sound:
                    // Example: a PowerLoad main element drawing an average of 10 mA is active even
                    // with no AC voltage.
                    v.Active = v.AcRms > 5e-4 || p.Main is PowerLoad && v.AvgI > 5e-3;
                    if (v.Active) v.Reading = "♪";
                    break;
                // Двигатель вращается, когда отбирает заметную долю номинальной мощности или заметный ток.
                case Indicator.Motor:
                    // Example: with NominalPower 10 W the motor is active above 1.5 W or 20 mA
                    // average current. Without a rating it needs more than 10 mA.
                    v.Active = p.NominalPower > 0 ? Math.Abs(v.P) > p.NominalPower * 0.15 || v.AvgI > 0.02 : v.AvgI > 0.01;
                    break;
                case Indicator.Relay:
                    // If several Relay elements exist, the last one decides Active.
                    foreach (var e in p.Elements) if (e is Relay r) v.Active = r.Energized;
                    v.Reading = v.Active ? "притянуто" : "";
                    break;
                case Indicator.Fuse:
                    // A single blown or manually switched-off fuse element is enough to mark the
                    // part blown.
                    foreach (var e in p.Elements) if (e is Fuse f && (f.Blown || f.ManualOff)) v.Blown = true;
                    break;
                case Indicator.SevenSegment: v.Reading = SevenSegText(p, c); break;
                case Indicator.Meter: v.Reading = MeterText(p, c, s); break;
            }
        }

        /// <summary>
        /// Returns the first element that fits the meter kind. Volt and Scope read the first
        /// element whatever its type, Watt multiplies the ammeter reading by the voltage at its A
        /// node, and resistance above 1e8 Ω is shown as an open circuit.
        /// </summary>
        private static string MeterText(BenchPart p, SimContext c, BenchSession s)
        {
            foreach (var e in p.Elements)
                switch (p.Meter)
                {
                    case MeterKind.Volt: case MeterKind.Scope: return SimValue.Volts(e.ReadVoltage(c));
                    case MeterKind.Amp: if (e is Ammeter a) return SimValue.Amps(a.Reading(c)); break;
                    case MeterKind.Watt:
                        if (e is Ammeter w) return SimValue.Watts(w.Reading(c) * c.V(w.A));
                        break;
                    case MeterKind.Ohm:
                        if (e is Ohmmeter o) { double ro = o.Reading(c); return ro > 1e8 ? "обрыв" : SimValue.Ohms(ro); }
                        break;
                    case MeterKind.Frequency: if (e is FrequencyMeter fm) return SimValue.Hertz(fm.Frequency); break;
                    case MeterKind.Counter: if (e is FrequencyMeter fc) return fc.Count.ToString(); break;
                }
            // Термометр показывает температуру среды, заданную для стенда.
            return p.Meter == MeterKind.Temperature ? c.Env.TemperatureC.ToString("0.#") + " °C" : "";
        }

        /// <summary>
        /// Element i sets bit i when it is a Diode conducting beyond the threshold. Example: only
        /// elements 0 and 2 conducting give bits 5. A combination missing from Digits shows "?".
        /// </summary>
        private static string SevenSegText(BenchPart p, SimContext c)
        {
            // Порядок элементов: a b c d e f g. Сегмент считается включённым,
            // если ток через его диод превышает порог.
            const double segmentA = 5e-4;
            int bits = 0;
            for (int i = 0; i < 7 && i < p.Elements.Count; i++)
                if (p.Elements[i] is Diode d && Math.Abs(d.JunctionCurrent(c)) > segmentA) bits |= 1 << i;
            char ch;
            return Digits.TryGetValue(bits, out ch) ? ch.ToString() : "?";
        }
    }

    /// <summary>
    /// Mutable holder linking a sheet and point to a node number, scope channel and bench part,
    /// with a name defaulting to empty and the values Energy and LastT.
    /// </summary>
    public sealed class Probe
    {
        public SchemeEditor.Model.Sheet Sheet;
        public System.Windows.Point Position;
        public int Node;
        public ScopeChannel Channel;
        public BenchPart Part;
        public string Name = "";
        public double Energy, LastT;
    }
}
