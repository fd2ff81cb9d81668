/*
 * Defines voltage waveforms and the elements that use them, plus the microphone, switch, relay,
 * fuse, residual-current breaker and gang elements. Waveform.At gives the value at the context's
 * time, MaxStep caps the solver step, and NextBreak reports the next corner. The source elements
 * forward MaxStep and NextBreak to the solver and multiply At by c.SourceScale when stamping.
 * Switch-like elements keep a discrete state and turn it into a conductance per contact pair on
 * every Stamp. Relay, Fuse and ResidualBreaker change state only through CommitEvent, and the next
 * Stamp uses the new state. Fuse accumulates heat in Accept.
 */
using System;
using System.Collections.Generic;

namespace SchemeEditor.Sim
{
    // ------------------------------------------------------------------
    // Источники сигналов: форма напряжения v(t) задаётся функцией
    // времени. На каждом шаге источник стампует линейное уравнение
    // Vp - I·Rint = v(t) через ветвь.
    // Форма также сообщает точки разрыва (NextBreak) для
    // импульсных сигналов.
    // ------------------------------------------------------------------

    /// <summary>Форма напряжения источника.</summary>
    public abstract class Waveform
    {
        /// <summary>Мгновенное напряжение, В; t в секундах.</summary>
        public abstract double At(double t, SimContext c);
        /// <summary>Максимально допустимый шаг солвера.</summary>
        public virtual double MaxStep => double.PositiveInfinity;
        /// <summary>Ближайшая точка разрыва после времени t.</summary>
        public virtual double NextBreak(double t) => double.PositiveInfinity;
        /// <summary>
        /// 0 means the waveform has no characteristic frequency.
        /// </summary>
        public virtual double Frequency => 0;
    }

    /// <summary>Постоянное напряжение; шаг не ограничивает.</summary>
    public sealed class DcWave : Waveform
    {
        public double Value;
        public DcWave(double v) { Value = v; }
        public override double At(double t, SimContext c) => Value;
    }

    /// <summary>v(t) = Offset + Amplitude·sin(2·pi·Freq·t + PhaseDeg·pi/180).</summary>
    public sealed class SineWave : Waveform
    {
        public double Offset, Amplitude, Freq, PhaseDeg;
        public SineWave(double offset, double amp, double f)
        { Offset = offset; Amplitude = amp; Freq = f; }
        public override double At(double t, SimContext c)
        {
            // Example: Freq = 50 and PhaseDeg = 90 at t = 0 give Offset + Amplitude.
            return Offset + Amplitude * Math.Sin(2 * Math.PI * Freq * t + PhaseDeg * Math.PI / 180);
        }
        /// <summary>
        /// Allows 40 steps per period, so 1 kHz gives 25 µs. Freq ≤ 0 imposes no limit.
        /// </summary>
        public override double MaxStep => Freq > 0 ? 1.0 / (Freq * 40) : double.PositiveInfinity;
        public override double Frequency => Freq;
    }

    /// <summary>Периодический импульсный сигнал Low/High с линейными фронтами
    /// длительностью Edge.</summary>
    public sealed class PulseWave : Waveform
    {
        public double Low, High, Period;
        public double Edge;
        /// <summary>Доля периода high (0..1).</summary>
        public double Duty = 0.5;
        /// <summary>
        /// Edge defaults to 0.1% of the period, so a 1 ms period gets 1 µs rise and fall times.
        /// </summary>
        public PulseWave(double low, double high, double period)
        { Low = low; High = high; Period = period; Edge = period * 0.001; }
        public override double At(double t, SimContext c)
        {
            if (Period <= 0) return Low;
            // phase is t modulo Period. It stays in [0, Period) for negative t as well, because
            // Floor rounds down.
            double phase = t - Math.Floor(t / Period) * Period;
            double duty = Period * Duty;
            // The rise takes [0, Edge), the plateau lasts until duty, and the fall takes [duty,
            // duty + Edge). With a 1 ms period and Duty 0.5, the wave ramps up over 0–1 µs, stays
            // high until 500 µs, and reaches Low at 501 µs.
            if (phase < Edge) return Low + (High - Low) * phase / Edge;
            if (phase < duty) return High;
            if (phase < duty + Edge) return High - (High - Low) * (phase - duty) / Edge;
            return Low;
        }
        /// <summary>
        /// Allows 20 steps per period.
        /// </summary>
        public override double MaxStep => Period > 0 ? Period / 20 : double.PositiveInfinity;
        /// <summary>
        /// Scans the five corner offsets in the current cycle and the next two, and returns the
        /// first one later than t by more than 1e-15 s, so a break exactly at t is skipped. With
        /// Period 1 ms, Duty 0.5 and t = 0.6 ms it returns 1 ms.
        /// </summary>
        public override double NextBreak(double t)
        {
            if (Period <= 0) return double.PositiveInfinity;
            double cycle = Math.Floor(t / Period);
            double[] offs = { 0, Edge, Period * Duty, Period * Duty + Edge, Period };
            for (int k = 0; k < 3; k++)
                foreach (double o in offs)
                {
                    double cand = (cycle + k) * Period + o;
                    if (cand > t + 1e-15) return cand;
                }
            return double.PositiveInfinity;
        }
        public override double Frequency => Period > 0 ? 1.0 / Period : 0;
    }

    /// <summary>АМ-наводка: A(t)·sin(2·pi·Fc·t), где A(t) — амплитуда
    /// наводки, промодулированная тоном звукового диапазона.</summary>
    public sealed class AmWave : Waveform
    {
        /// <summary>
        /// Reads every parameter from c.Env on each call, so changes take effect without rebuilding
        /// the element. The envelope is 1 + ModDepth·sin(2π·ModHz·t).
        /// </summary>
        public override double At(double t, SimContext c)
        {
            var env = c.Env;
            // _carrier is updated here, so MaxStep and Frequency reflect the carrier seen by the
            // last At call. Before the first call they use 1 MHz.
            _carrier = env.AntennaCarrierHz;
            double m = 1.0 + env.AntennaModDepth * Math.Sin(2 * Math.PI * env.AntennaModHz * t);
            return env.AntennaAmplitude * m * Math.Sin(2 * Math.PI * env.AntennaCarrierHz * t);
        }
        /// <summary>
        /// Allows 25 steps per carrier period, so 1 MHz gives 40 ns.
        /// </summary>
        public override double MaxStep => 1.0 / (_carrier * 25);
        public override double Frequency => _carrier;
        private double _carrier = 1e6;
    }

    /// <summary>
    /// Источник напряжения с внутренним сопротивлением Rint и формой v(t);
    /// с IsBattery — батарейка.
    /// </summary>
    public class VoltageSourceElement : TwoTerminal
    {
        public Waveform Wave;
        public double Rint;
        /// <summary>
        /// Assigned by c.AddBranch in Setup and read back through c.I in Delivered. Setup must
        /// therefore run before Stamp.
        /// </summary>
        public int Branch;

        public bool IsBattery;
        /// <summary>Ёмкость батареи, А·ч.</summary>
        public double CapacityAh;
        /// <summary>Макс. ток, А.</summary>
        public double MaxCurrent;

        public VoltageSourceElement(int plus, int minus, Waveform w, double rint)
        { A = plus; B = minus; Wave = w; Rint = rint; }

        public override void Setup(SimCircuit c) { Branch = c.AddBranch(); }

        /// <summary>
        /// Every source is multiplied by the same c.SourceScale from the context.
        /// </summary>
        public double Emf(SimContext c) => Wave.At(c.Time, c) * c.SourceScale;

        public override void Stamp(SimContext c) { c.VoltageSource(A, B, Branch, Emf(c), Rint); }

        /// <summary>
        /// Negates the branch value. ReadCurrent and ReadPower share this sign, so power is (Va −
        /// Vb)·Delivered.
        /// </summary>
        public double Delivered(SimContext c) { return -c.I(Branch); }
        public override double ReadCurrent(SimContext c) { return Delivered(c); }
        public override double ReadPower(SimContext c) { return (c.V(A) - c.V(B)) * Delivered(c); }
        /// <summary>
        /// The stepping hints come straight from the waveform.
        /// </summary>
        public override double MaxStep => Wave.MaxStep;
        public override double NextBreak(double t) => Wave.NextBreak(t);
    }

    /// <summary>Источник тока: ток I(t) задаётся формой.</summary>
    public sealed class CurrentSourceElement : TwoTerminal
    {
        public Waveform Wave;

        public CurrentSourceElement(int plus, int minus, Waveform w)
        { A = plus; B = minus; Wave = w; }

        /// <summary>
        /// The stamp uses the scaled value, while ReadCurrent and ReadPower use the waveform value
        /// without SourceScale.
        /// </summary>
        public override void Stamp(SimContext c)
        {
            c.Current(B, A, Wave.At(c.Time, c) * c.SourceScale);
        }

        public override double ReadCurrent(SimContext c) => Wave.At(c.Time, c);
        public override double ReadPower(SimContext c) => (c.V(A) - c.V(B)) * Wave.At(c.Time, c);
        public override double MaxStep => Wave.MaxStep;
        public override double NextBreak(double t) => Wave.NextBreak(t);
    }

    // ------------------------------------------------------------------
    // Микрофон: ток
    // I = Bias·(1+m·sin(2·pi·F·t))·tanh(max(0,Vd)/0.3) + Vd·1e-7,
    // где уровень m и тон F берутся из окружения.
    // ------------------------------------------------------------------

    /// <summary>Микрофон: ток, модулированный тоном.</summary>
    public sealed class MicrophoneElement : BehavioralElement
    {
        /// <summary>Ток смещения, А.</summary>
        public double Bias = 300e-6;
        public MicrophoneElement(int plus, int minus) { Pins = new[] { plus, minus }; }

        /// <summary>
        /// Reverse bias leaves only the 1e-7 S leakage, because the tanh term is clipped at 0.
        /// Forward, tanh saturates towards the bias current. Example: Vd = 0.3 V and MicLevel 0
        /// give 300 µA·tanh(1) ≈ 228 µA, plus 30 nA of leakage.
        /// </summary>
        protected override void Eval(SimContext c, double[] v, double[] i)
        {
            double vd = v[0] - v[1];
            double env = 1 + c.Env.MicLevel * Math.Sin(2 * Math.PI * c.Env.MicToneHz * c.Time);
            double iv = Bias * env * Math.Tanh(Math.Max(0, vd) / 0.3) + vd * 1e-7;
            // Pin 1 gets the opposite of pin 0, so the element conserves current.
            i[0] = iv; i[1] = -iv;
        }
        /// <summary>
        /// The 25 µs cap is fixed and does not depend on MicToneHz.
        /// </summary>
        public override double MaxStep => 25e-6;
        public override double ReadCurrent(SimContext c) { return PinCurrents(c)[0]; }
        public override double ReadVoltage(SimContext c) { return c.V(Pins[0]) - c.V(Pins[1]); }
    }


    // ------------------------------------------------------------------
    // Ручной выключатель / кнопка. Сопротивление контактов:
    // замкнутый 20 мОм, разомкнутый 10^9 Ом.
    // Кнопка пружинная: без удерживания возвращается в выкл —
    // Momentary.
    // ------------------------------------------------------------------

    /// <summary>Пара контактов элемента: узлы и маска замыкания по состояниям.</summary>
    public sealed class Contact
    {
        public int A, B;
        /// <summary>Бит s установлен, если контакт замкнут в состоянии s.</summary>
        public int ClosedMask;
        /// <summary>
        /// Example: mask 0b10 closes the contact only in state 1, and 0b11 closes it in both states
        /// of a two-state switch.
        /// </summary>
        public Contact(int a, int b, int mask) { A = a; B = b; ClosedMask = mask; }
    }

    /// <summary>Ручной переключатель/кнопка: состояние задаётся пользователем.</summary>
    public sealed class ManualSwitch : SimElement, ISwitchable
    {
        /// <summary>Список пар контактов.</summary>
        public readonly List<Contact> Contacts = new List<Contact>();
        /// <summary>Сопротивление замкнутого контакта, Ом.</summary>
        public double Ron = 0.02;
        /// <summary>Сопротивление разомкнутого контакта, Ом.</summary>
        public double Roff = 1e9;
        /// <summary>Число состояний.</summary>
        public int Count = 2;
        /// <summary>Имена состояний.</summary>
        public string[] Names = { "выкл", "вкл" };
        /// <summary>Пружинная кнопка: возвращается в выкл без удержания.</summary>
        public bool IsButton;

        private int _state;
        /// <summary>Текущее состояние.</summary>
        public int State
        {
            get { return _state; }
            // Clamps to 0..Count−1, so an out-of-range value selects the nearest end state. With
            // Count = 0 the result is 0.
            set { _state = Math.Max(0, Math.Min(Count - 1, value)); }
        }
        public int StateCount { get { return Count; } }
        public bool Momentary { get { return IsButton; } }
        /// <summary>
        /// A state without a name falls back to its number.
        /// </summary>
        public string StateName(int s)
        { return (s >= 0 && s < Names.Length) ? Names[s] : s.ToString(); }

        /// <summary>Контакт k замкнут в текущем состоянии?</summary>
        public bool Closed(Contact k) { return (k.ClosedMask & (1 << _state)) != 0; }

        /// <summary>
        /// Every contact, open or closed, gets a conductance. With the defaults that is 1/Ron = 50
        /// S closed and 1/Roff = 1e-9 S open.
        /// </summary>
        public override void Stamp(SimContext c)
        {
            foreach (var k in Contacts)
                c.G(k.A, k.B, 1.0 / (Closed(k) ? Ron : Roff));
        }

        /// <summary>
        /// Reports only the first closed contact, using Ron, and returns 0 when none is closed.
        /// </summary>
        public override double ReadCurrent(SimContext c)
        {
            foreach (var k in Contacts)
                if (Closed(k)) return (c.V(k.A) - c.V(k.B)) / Ron;
            return 0;
        }

        public override double ReadVoltage(SimContext c)
        {
            return Contacts.Count > 0 ? c.V(Contacts[0].A) - c.V(Contacts[0].B) : 0;
        }
        /// <summary>
        /// Sums V²/R over all contacts, open ones included.
        /// </summary>
        public override double ReadPower(SimContext c)
        {
            double p = 0;
            foreach (var k in Contacts)
            {
                double du = c.V(k.A) - c.V(k.B), r = Closed(k) ? Ron : Roff;
                p += du * du / r;
            }
            return p;
        }
    }


    // ------------------------------------------------------------------
    // Реле: обмотка — катушка индуктивности с сопротивлением CoilR;
    // срабатывание/отпускание — события EventPending/CommitEvent, контакты —
    // переключаемые сопротивления.
    // ------------------------------------------------------------------

    /// <summary>Реле: катушка + контакты с гистерезисным срабатыванием.</summary>
    public sealed class Relay : SimElement
    {
        /// <summary>Контакты.</summary>
        public readonly List<Contact> Contacts = new List<Contact>();
        public double Ron = 0.03, Roff = 1e9;

        /// <summary>Сопротивление обмотки, Ом.</summary>
        public double CoilR = 400;
        /// <summary>Индуктивность обмотки, Гн.</summary>
        public double CoilL = 0.2;
        /// <summary>Ном. напряжение срабатывания, В.</summary>
        public double NominalV = 12;

        /// <summary>Катушка (создаётся в Setup).</summary>
        private Inductor _coil;

        public int CoilA, CoilB;
        /// <summary>
        /// Selects contact state 0 or 1 through Pos. Within this class it changes only in
        /// CommitEvent.
        /// </summary>
        public bool Energized;

        public Relay(int a, int b) { CoilA = a; CoilB = b; }

        /// <summary>
        /// _coil stays null until Setup, and Wants and every readout use it, so Setup must run
        /// first.
        /// </summary>
        public override void Setup(SimCircuit c)
        {
            _coil = new Inductor(CoilA, CoilB, CoilL, CoilR)
            { Name = Name + "#coil", Owner = Owner, Parent = this };
            c.Add(_coil);
        }

        private int Pos { get { return Energized ? 1 : 0; } }

        /// <summary>
        /// Bit Pos of each ClosedMask decides the contact: bit 0 applies when released and bit 1
        /// when energized.
        /// </summary>
        public override void Stamp(SimContext c)
        {
            foreach (var k in Contacts)
                c.G(k.A, k.B, 1.0 / ((k.ClosedMask >> Pos & 1) != 0 ? Ron : Roff));
        }

        // гистерезис: срабатывает выше ~70% ном. тока, отпускает ниже ~30%.
        private double Inom { get { return NominalV / CoilR; } }

        /// <summary>
        /// Example: NominalV 12 and CoilR 400 give Inom = 30 mA. The relay pulls in above 21 mA and
        /// releases below 9 mA, using the coil current's magnitude.
        /// </summary>
        private bool Wants(SimContext c)
        {
            double i = Math.Abs(_coil.ReadCurrent(c));
            return Energized ? (i > 0.3 * Inom) : (i > 0.7 * Inom);
        }
        /// <summary>
        /// An event is pending while the wanted state differs from Energized.
        /// </summary>
        public override bool EventPending(SimContext c) { return Wants(c) != Energized; }
        /// <summary>
        /// Re-evaluates Wants and returns true only when the state actually changes.
        /// </summary>
        public override bool CommitEvent(SimContext c)
        {
            bool w = Wants(c);
            if (w == Energized) return false;
            Energized = w;
            return true;
        }

        public double CoilCurrent(SimContext c) { return _coil.ReadCurrent(c); }

        public override double ReadCurrent(SimContext c) { return _coil.ReadCurrent(c); }
        public override double ReadVoltage(SimContext c) { return c.V(CoilA) - c.V(CoilB); }
        /// <summary>
        /// Counts only the I²R loss in the coil resistance.
        /// </summary>
        public override double ReadPower(SimContext c) { double i = _coil.ReadCurrent(c); return i * i * CoilR; }
    }

    // ------------------------------------------------------------------
    // Предохранитель: плавкая вставка. Тепловой интегратор Heat
    // растёт как (I/Iном)² − 1; перегорание — событие.
    // Самовосстанавливающийся (Resettable) остывает и снова включается.
    // ------------------------------------------------------------------

    /// <summary>Предохранитель: плавкая вставка; обрыв цепи при перегреве.</summary>
    public sealed class Fuse : TwoTerminal, ISwitchable
    {
        public double Rating = 1.0;
        public double R = 0.05;
        public double MeltTime = 0.5;       // порог нагрева для перегорания
        public bool Blown;
        public bool Resettable;             // самовосстанавливающийся
        public bool Manual;                 // предохранитель-выключатель
        public bool ManualOff;
        /// <summary>
        /// The integral of (I/Rating)² − 1 over time, floored at 0, so it grows only above the
        /// rating.
        /// </summary>
        public double Heat;
        public double PeakRatio;            // максимальный I/Iном

        /// <summary>
        /// The rating is floored at 1 mA, so the division in Accept never divides by zero.
        /// </summary>
        public Fuse(int a, int b, double rating) { A = a; B = b; Rating = Math.Max(0.001, rating); }

        private bool Conducts { get { return !Blown && !ManualOff; } }

        /// <summary>
        /// A blown resettable fuse keeps 2 kΩ. Any other non-conducting case, including a manual
        /// off, uses 1 GΩ.
        /// </summary>
        public override void Stamp(SimContext c)
        {
            double r = Conducts ? R : (Resettable && Blown ? 2e3 : 1e9);
            c.G(A, B, 1.0 / r);
        }

        /// <summary>
        /// Uses the same resistance choice as Stamp, so the reading matches the stamped
        /// conductance.
        /// </summary>
        public override double ReadCurrent(SimContext c)
        {
            double r = Conducts ? R : (Resettable && Blown ? 2e3 : 1e9);
            return (c.V(A) - c.V(B)) / r;
        }

        /// <summary>
        /// PeakRatio is updated even in DC. Example: twice the rating adds 3·Dt per step, so a
        /// MeltTime of 0.5 is passed after about 0.167 s.
        /// </summary>
        public override void Accept(SimContext c)
        {
            double i = Math.Abs(ReadCurrent(c)) / Rating;
            if (i > PeakRatio) PeakRatio = i;
            if (c.IsDc) return;   // статика не греет
            Heat = Math.Max(0, Heat + (i * i - 1) * c.Dt);
            // Below 5% of the rating, a blown resettable fuse cools by an extra 0.5·Dt per step on
            // top of the (i² − 1) term.
            if (Resettable && Blown && i < 0.05) Heat = Math.Max(0, Heat - c.Dt * 0.5);  // остывает
        }

        /// <summary>
        /// A DC solve has no time step, so a fixed 1.5× threshold replaces the heat test. A DC
        /// solve never resets the fuse.
        /// </summary>
        public override bool CommitEvent(SimContext c)
        {
            if (c.IsDc)   // DC: перегорает сразу при токе выше 1.5·Iном
            {
                double i0 = Math.Abs(ReadCurrent(c)) / Rating;
                if (Conducts && i0 > 1.5) { Blown = true; return true; }
                return false;
            }
            if (Conducts && Heat > MeltTime) { Blown = true; return true; }
            // The fuse is reset once Heat has returned to 0.
            if (Resettable && Blown && Heat <= 0) { Blown = false; return true; }   // автомат: восстановление
            return false;
        }

        /// <summary>Замена вставки.</summary>
        public void Replace() { Blown = false; Heat = 0; PeakRatio = 0; }

        /// <summary>
        /// Only the value 1 calls Replace, which clears Blown, Heat and PeakRatio. Any other
        /// non-zero value just clears ManualOff.
        /// </summary>
        public int State { get { return ManualOff ? 0 : 1; } set { ManualOff = (value == 0); if (value == 1) Replace(); } }
        /// <summary>
        /// Only a Manual fuse exposes two states.
        /// </summary>
        public int StateCount { get { return Manual ? 2 : 1; } }
        public bool Momentary { get { return false; } }
        public string StateName(int s) { return s == 0 ? "выкл" : "вкл"; }
    }

    // ------------------------------------------------------------------
    // УЗО: сумма токов через полюса — дифференциальный ток утечки;
    // при превышении Trip (30 мА) автомат отключается.
    // ------------------------------------------------------------------

    /// <summary>Автомат защиты от утечки: отключается при токе утечки выше порога.</summary>
    public sealed class ResidualBreaker : SimElement, ISwitchable
    {
        /// <summary>
        /// ClosedMask of these contacts is not consulted. Each pole is simply on or off with the
        /// breaker.
        /// </summary>
        public readonly System.Collections.Generic.List<Contact> Poles = new System.Collections.Generic.List<Contact>();
        public double Trip = 0.03;      // дифф. ток отключения 30 мА
        public bool On = true;
        private const double Ron = 0.01;

        public override void Stamp(SimContext c)
        {
            // On gives 100 S per pole and off gives 1e-9 S.
            double g = On ? 1.0 / Ron : 1e-9;
            foreach (var k in Poles) c.G(k.A, k.B, g);
        }

        /// <summary>Дифф. ток: сумма проходящих токов полюсов (должна быть ≈0 в чистой ветви).</summary>
        public double Leak(SimContext c)
        {
            // Sums signed A→B currents, so opposite flows cancel. For example, 1.000 A out on one
            // pole and 0.975 A back on another give 25 mA, below the 30 mA trip. An open breaker
            // reports 0.
            if (!On) return 0;
            double sum = 0;
            foreach (var k in Poles) sum += (c.V(k.A) - c.V(k.B)) / Ron;
            return Math.Abs(sum);
        }
        public override bool CommitEvent(SimContext c)
        {
            // Tripping latches On at false. Only the State setter turns it back on.
            if (On && Leak(c) > Trip) { On = false; return true; }
            return false;
        }
        /// <summary>
        /// Reports the first pole only.
        /// </summary>
        public override double ReadCurrent(SimContext c)
        {
            return (On && Poles.Count > 0) ? (c.V(Poles[0].A) - c.V(Poles[0].B)) / Ron : 0;
        }

        public int State { get { return On ? 1 : 0; } set { On = (value != 0); } }
        public int StateCount { get { return 2; } }
        public bool Momentary { get { return false; } }
        public string StateName(int s) { return s == 0 ? "отключено" : "вкл"; }
    }

    // ------------------------------------------------------------------
    // Группа контактов: несколько переключателей на одном валу;
    // переключение группы задаёт состояние всем участникам. Сама в схему
    // не входит.
    // ------------------------------------------------------------------

    /// <summary>Группа контактов: задаёт состояние всем участникам.</summary>
    public sealed class Gang : ISwitchable
    {
        /// <summary>
        /// Gang is not a SimElement. It only forwards the state index to its members.
        /// </summary>
        public readonly List<ISwitchable> Members = new List<ISwitchable>();

        /// <summary>
        /// Reading returns the first member's state. Setting pushes the value to every member, and
        /// each interprets it itself: ManualSwitch clamps it, and Fuse treats 1 as a replacement.
        /// </summary>
        public int State
        {
            get { return Members.Count > 0 ? Members[0].State : 0; }
            set { foreach (var m in Members) m.State = value; }
        }
        /// <summary>
        /// With no members, Gang reports one state and an empty name.
        /// </summary>
        public int StateCount { get { return Members.Count > 0 ? Members[0].StateCount : 1; } }
        public bool Momentary { get { return false; } }
        public string StateName(int s) { return Members.Count > 0 ? Members[0].StateName(s) : ""; }
    }
}
