/*
 * Simulates a sleeping person for the emulated sensors. Update, called every frame with rising
 * time, places the night's time on a fixed schedule of sleep stages and sets breathing rate,
 * depth, movement, irregularity and heart rate from the awake rate. A slow random drift, a
 * cue-wake and a lucid signal scheduled by HearCue then adjust those values. Sensors read the
 * result through AdvanceBreath, which keeps a continuous breath phase, and through EdrFactor,
 * InstantHeartRate and EyeAt.
 */
using System;
using SchemeEditor.Sim;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>A sleeping person: breathing, sleep stages, heartbeat and eye movement.</summary>
    public sealed class HumanModel
    {
        // ---- inputs --------------------------------------------------
        public double BreathRate = 14;
        public double BreathDepth = 0.6;
        public double Motion = 0.05;
        public double RoomDb = 32;
        public double TemperatureC = 24;
        public bool SdCard = true;
        public bool AnswersCues = true;      // "sleeps through" = false
        public bool OnBody = true;           // sensor worn
        public bool Snore;
        public string LastAnswer = "";
        public HumanScenario Scenario;
        public double NightStart;

        // ---- derived every frame -------------------------------------
        public string Stage = "";
        public int Cycle;
        public double Rate, Depth, Moves, Irregularity;
        public double HeartRate;          // what the wrist pulse sensor is supposed to see
        public double RsaDepth;           // how much the heart rate swings with the breath (respiratory sinus arrhythmia)

        // cycle timing, minutes: 0-8 fall asleep, then a cycle every 90
        public const double FallAsleepMin = 8, CycleMin = 90;

        /// <summary>
        /// awakeHeartRate is floored at 35 before the stages scale it by 0.86 to 1.05.
        /// </summary>
        public void Update(double t, double awakeHeartRate)
        {
            _now = t;
            t = Math.Max(0, t - NightStart);
            double hr0 = Math.Max(35, awakeHeartRate);
            _hr0 = hr0;
            if (Scenario == HumanScenario.Manual)
            {
                Stage = "как задано ползунками"; Cycle = 0;
                Rate = BreathRate; Depth = BreathDepth; Moves = Motion;
                Irregularity = 0.05; HeartRate = hr0; RsaDepth = 0.04;
            }
            else
            {
                double m = t / 60;
                // After 8 minutes of falling asleep, cycle c (from 0) runs light sleep to minute
                // 20, deep sleep for 30 − 10c minutes, light sleep again, then REM for its last 10
                // + 8c minutes, at most 35. Cycles after the first open with 1.5 minutes of brief
                // waking. First cycle: deep 20–50, REM 80–90; fourth cycle: no deep sleep, REM
                // from 56.
                if (m < FallAsleepMin) Set("засыпает", 0, 1.0, 0.65, 0.85, 0.15, 1.0);
                else
                {
                    m -= FallAsleepMin;
                    int c = (int)(m / CycleMin);
                    double into = m - c * CycleMin;
                    int rem = Math.Min(35, 10 + 8 * c), deep = Math.Max(0, 30 - 10 * c);
                    double brief = c > 0 && into < 1.5 ? 1.5 : 0;   // between cycles
                    if (into < brief) Set("короткое пробуждение", c + 1, 1.00, 0.65, 0.97, 0.15, 0.98);
                    else if (into < 20)          Set("лёгкий сон", c + 1, 0.95, 0.55, 0.02, 0.05, 0.92);
                    else if (into < 20 + deep)   Set("глубокий сон", c + 1, 0.85, 0.70, 0.00, 0.02, 0.86);
                    else if (into < CycleMin - rem) Set("лёгкий сон", c + 1, 0.95, 0.55, 0.02, 0.05, 0.90);
                    else Set("фаза сновидений", c + 1, 1.12, 0.45, 0.00, 0.4, 0.97);
                }
            }
            // a slow random drift of the heart rate
            double dt = _lastUpdate < 0 ? 0 : Math.Max(0, Math.Min(5, _now - _lastUpdate));
            _lastUpdate = _now;
            double sigma = Stage.StartsWith("фаза сновидений") ? 0.065
                         : Stage.StartsWith("глубокий") ? 0.008 : 0.02;
            // The drift relaxes toward zero over about 10 s with stage-dependent noise; dt is
            // capped at 5 s so k stays at most 0.5, and the first call adds nothing.
            if (dt > 0)
            {
                double k = Math.Min(1, dt / 10.0);
                _hrWave += -_hrWave * k + sigma * Math.Sqrt(2 * k) * Gauss();
            }
            // HeartRate was just set afresh, so this doesn't compound between calls: a drift of
            // 0.02 turns 60 bpm into 61.2.
            HeartRate *= 1 + _hrWave;
            if (_lucidAt >= 0 && _now >= _lucidAt) { _lucidAt = -1; LucidSignal(); }
            // For 25 s after a waking cue this overwrites everything above, drift included.
            if (_now < _wakeUntil)
                Set("проснулся от подсказки", Cycle, 1.00, 0.65, 1.00, 0.15, 1.05);
            if (_now < _deepUntil)
            {
                Depth = Math.Max(1.6, Depth * 4);
                Rate *= SignalRateK; Irregularity = 0.05; RsaDepth = 0.12;
                Stage += " · осознанный сигнал";
            }
            ChestDepth = Depth;                // what is on the chest moves with the body; what is on the
            if (!OnBody) Depth = 0.02;         // sensor depends on whether it is there at all
        }
        /// <summary>
        /// Depth is divided by 0.6 so the default slider of 0.6 passes a stage's depth
        /// unchanged: 0.70 × 0.6 / 0.6 = 0.70.
        /// </summary>
        private void Set(string stage, int cycle, double rateK, double depth, double moves,
                         double irr, double hrK)
        {
            Stage = stage; Cycle = cycle;
            Rate = BreathRate * rateK;
            Depth = depth * BreathDepth / 0.6;  // scaled to the slider
            Moves = moves; Irregularity = irr; HeartRate = _hr0 * hrK;
            RsaDepth = irr > 0.3 ? 0.03 : 0.05;   // REM: the heart follows the breath less
        }
        private double _deepUntil = -1;

        /// <summary>A cue heard during REM sleep. In the third cycle the third cue wakes the man;
        /// from the fourth cycle on the second cue brings a lucid signal a few seconds later.</summary>
        public void HearCue(double loud)
        {
            // A cue is ignored when the man doesn't answer, under any scenario but the enum's
            // default value, below loudness 0.02, outside REM, or within 3 s of the last counted
            // cue.
            if (!AnswersCues || Scenario != default(HumanScenario) || loud < 0.02) return;
            if (!Stage.StartsWith("фаза сновидений") || _now - _lastHeard < 3) return;
            _lastHeard = _now;
            // a fresh REM stage — start counting the cues again
            if (_remKey != Cycle) { _remKey = Cycle; _cuesHeard = 0; }
            _cuesHeard++;
            string what = "фаза сновидений " + Cycle + ", подсказка " + _cuesHeard;
            // Only this cue in cycle 3, and only the second cue from cycle 4 on, has an effect;
            // the rest are just logged.
            if (Cycle == 3 && _cuesHeard == 3)
            {
                _wakeUntil = _now + 25;
                LastAnswer = what + " — проснулся";
            }
            else if (Cycle >= 4 && _cuesHeard == 2)
            {
                _lucidAt = _now + 6;            // the signal comes a few seconds later
                LastAnswer = what + " — осознанный сигнал";
            }
            else LastAnswer = what + " — спит дальше";
        }

        /// <summary>
        /// Leaves NightStart and the heart-rate drift as they are.
        /// </summary>
        public void NewNight()
        {
            // a new night counts cues afresh
            _remKey = -1; _cuesHeard = 0;
            _lucidAt = _wakeUntil = _deepUntil = -1;
            _lastHeard = -1e9; LastAnswer = "";
        }
        private const double SignalRateK = 0.6;
        public void LucidSignal()
        {
            // The signal lasts 2.5 breaths at the slowed rate: 150 / (14 × 0.6) ≈ 17.9 s at 14
            // breaths a minute; the floor of 4 bounds it at 62.5 s.
            _deepUntil = _now + 150.0 / (Math.Max(4, Rate > 0 ? Rate : BreathRate) * SignalRateK);
        }

        /// <summary>The breathing phase the devices listen to — the period varies from breath to breath;
        /// the phase stays continuous whatever the period does.</summary>
        public double AdvanceBreath(double dt)
        {
            // At 14 breaths a minute and factor 1 a breath lasts 4.29 s, so a 0.1 s step adds
            // about 0.023. Each wrap draws a new period factor in [0.45, 1.9] and an amplitude of
            // at least 0.3, both scaled by Irregularity; at zero irregularity both stay 1.
            _bPhase += dt / (60.0 / Math.Max(2, Rate) * _bPeriodK);
            if (_bPhase >= 1)
            {
                _bPhase -= Math.Floor(_bPhase);
                double irr = Math.Max(0, Math.Min(1, Irregularity));
                _bPeriodK = Math.Max(0.45, Math.Min(1.9, 1 + irr * 0.6 * Gauss()));
                _bAmp = Math.Max(0.3, 1 + irr * 0.5 * Gauss());
            }
            return _bPhase;
        }
        private double Gauss()
        {
            // Box–Muller; 1 − NextDouble lies in (0, 1], so the logarithm stays finite.
            return Math.Sqrt(-2 * Math.Log(1 - _rnd.NextDouble())) * Math.Cos(2 * Math.PI * _rnd.NextDouble());
        }

        // ---- what the body does to a sensor ----------------------------
        /// <summary>Breathing depth on the chest, whether or not the sensor is worn.</summary>
        public double ChestDepth = 0.6;
        public double EdrFactor(double breathPhase)
        {
            // Follows ChestDepth, so it keeps working off the body; at depth 0.6 it swings ±0.12
            // times the breath's amplitude.
            return 0.12 * Math.Max(0, ChestDepth) / 0.6 * _bAmp * Math.Sin(2 * Math.PI * breathPhase);
        }
        public double InstantHeartRate(double breathPhase)
        {
            // 60 bpm with RsaDepth 0.05 and amplitude 1 swings between 57 and 63.
            return HeartRate * (1 + RsaDepth * _bAmp * Math.Sin(2 * Math.PI * breathPhase));
        }

        /// <summary>Eye position in [-1..1] at t.</summary>
        public double EyeAt(double t)
        {
            // The first call starts the clock with a saccade due a second later; a time not past
            // the last call returns the stored position.
            if (_eyeT < 0) { _eyeT = t; _nextSaccade = t + 1; }
            if (t <= _eyeT) return _eyeX;
            double dt = t - _eyeT; _eyeT = t;
            // REM: darting, a new gaze every fraction of a second with pauses in the middle
            // slower transitions while falling asleep/waking up than in full REM
            bool rem = Stage.StartsWith("фаза сновидений");
            bool light = Stage.StartsWith("засыпает") || Stage.Contains("пробужд") || Stage.StartsWith("проснулся");
            bool deep = Stage.StartsWith("глубокий");
            // REM darts every 0.25–1.05 s, with one chance in four of a pause up to 5.25 s;
            // falling asleep or waking glances 70% as far; deep sleep recentres every 5 s; other
            // stages drift within ±0.3.
            if (t >= _nextSaccade)
            {
                double glance = _eyeRnd.NextDouble() * 2 - 1;
                if (rem) { _eyeTarget = glance; _nextSaccade = t + 0.25 + _eyeRnd.NextDouble() * (_eyeRnd.NextDouble() < 0.25 ? 5 : 0.8); }
                else if (light) { _eyeTarget = glance * 0.7; _nextSaccade = t + 0.6 + _eyeRnd.NextDouble() * 2.5; }
                else if (deep) { _eyeTarget = 0; _nextSaccade = t + 5; }
                else { _eyeTarget = glance * 0.3; _nextSaccade = t + 6 + _eyeRnd.NextDouble() * 10; }
            }
            double tau = rem || light ? 0.03 : 2.0;   // a saccade is tens of milliseconds, not a slow glance away
            // With tau 0.03 a 10 ms step closes a third of the gap; with tau 2, half a percent.
            _eyeX += (_eyeTarget - _eyeX) * Math.Min(1, dt / tau);
            return _eyeX;
        }
        public string Describe(double t)
        {
            if (Scenario == HumanScenario.Manual) return "Человек ведёт себя так, как задано ползунками.";
            // 5000 s after NightStart reads as "1 ч 23 мин".
            double min = Math.Max(0, t - NightStart) / 60;
            string since = ((int)(min / 60)) + " ч " + ((int)(min % 60)).ToString("00") + " мин";
            return "Сейчас: " + Stage + (Cycle > 0 ? ", цикл " + Cycle : "") + " · с отхода ко сну " + since
                   + (LastAnswer.Length > 0 ? "\nНа подсказку: " + LastAnswer : "");
        }
        /// <summary>
        /// Fixed seeds repeat the same sequence for the same calls.
        /// </summary>
        private readonly Random _rnd = new Random(7);
        private double _lastUpdate = -1;
        private double _hrWave;                    // the slow heart-rate drift
        private double _now;
        private int _remKey = -1;                  // the currently-counted REM stage; a fresh one resets the count
        private int _cuesHeard;                    // cues within the current one
        private double _lastHeard = -1e9;          // cues closer than 3 s count as one
        private double _lucidAt = -1, _wakeUntil = -1;   // scheduled through Update
        private double _hr0 = 60;                  // the awake heart rate, for the scenarios

        private double _eyeT = -1, _eyeX, _eyeTarget, _nextSaccade;
        private readonly Random _eyeRnd = new Random(11);

        // The breathing phase is advanced in time rather than derived from t/Rate: changing the rate
        // in the middle of a breath must not make the phase jump.
        private double _bPhase;
        private double _bPeriodK = 1, _bAmp = 1;
    }
}
