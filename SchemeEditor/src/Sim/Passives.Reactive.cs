/*
 * Reactive and adjustable parts built on companion models. On each transient Stamp, a capacitor
 * becomes a conductance plus a current source, and an inductor or set of windings becomes a branch
 * voltage source, both built from the previous step's voltage and current. Accept must run after
 * each accepted solution to store those values, and InitTransient seeds them from the operating
 * point or from zero. Adjustable variants only override the capacitance or inductance getter that
 * Stamp reads every step.
 */
using System;

namespace SchemeEditor.Sim
{
    /// <summary>Потенциометр: между A (верх) и B (низ) сопротивление Total, движок W делит его по положению.</summary>
    public sealed class Potentiometer : SimElement, IAdjustable
    {
        public int A, B, W;
        public double Total;
        public double Position = 0.5;

        public Potentiometer(int a, int b, int w, double total) { A = a; B = b; W = w; Total = total; }

        public override void Stamp(SimContext c)
        {
            // Each half is floored at 0.1 % of Total, so the wiper at either end never gives
            // infinite conductance, e.g. 10 kΩ at position 1 leaves 10 Ω below the wiper.
            double top = Math.Max(Total * 1e-3, Total * Position);
            double low = Math.Max(Total * 1e-3, Total * (1 - Position));
            c.G(A, W, 1.0 / top);
            c.G(W, B, 1.0 / low);
        }
        /// <summary>
        /// End-to-end current through Total; current leaving through the wiper is not included.
        /// </summary>
        public override double ReadCurrent(SimContext c) { return (c.V(A) - c.V(B)) / Total; }
        public override double ReadVoltage(SimContext c) { return c.V(A) - c.V(B); }
        public override double ReadPower(SimContext c)
        {
            // Dissipation is summed per half using the same floored resistances as Stamp, so
            // current through the wiper is included here.
            double top = Math.Max(Total * 1e-3, Total * Position), low = Math.Max(Total * 1e-3, Total * (1 - Position));
            double iT = (c.V(A) - c.V(W)) / top, iL = (c.V(W) - c.V(B)) / low;
            return iT * iT * top + iL * iL * low;
        }

        public double Value { get { return Position; } set { Position = Math.Max(0, Math.Min(1, value)); } }
        public string AdjustCaption { get { return "движок"; } }
    }

    /// <summary>Конденсатор: обратный Эйлер или трапеция; ток шага хранится для трапеции.</summary>
    public class Capacitor : TwoTerminal
    {
        public double C;

        /// <summary>
        /// _vPrev and _iPrev hold voltage and current at the last accepted step; _geq and _trap are
        /// kept from Stamp so Accept uses the same conductance and method.
        /// </summary>
        protected double _vPrev, _iPrev, _geq;
        protected bool _trap;

        public Capacitor(int a, int b, double cap) { A = a; B = b; C = cap; }

        public virtual double CapacitanceNow(SimContext c) { return C; }

        public override void Stamp(SimContext c)
        {
            // In DC the capacitor is open apart from a 1e-12 S leak that keeps its nodes from
            // floating.
            if (c.IsDc) { c.G(A, B, 1e-12); return; }
            double cap = CapacitanceNow(c);
            _trap = c.Trap;
            // Backward Euler uses C/Dt, and the trapezoidal rule doubles it and also subtracts the
            // previous current, e.g. 1 µF at Dt 1 µs with trapezoid gives geq = 2 S.
            _geq = (_trap ? 2 : 1) * cap / c.Dt;
            double ieq = _trap ? -(_geq * _vPrev + _iPrev) : -_geq * _vPrev;
            c.G(A, B, _geq);
            c.Current(A, B, ieq);
        }

        public override void InitTransient(SimContext c, bool fromOp)
        {
            // Without an operating point every capacitor starts discharged.
            _vPrev = fromOp ? c.V(A) - c.V(B) : 0;
            _iPrev = 0;
        }

        public override void Accept(SimContext c)
        {
            double v = c.V(A) - c.V(B);
            if (c.IsDc) { _vPrev = v; _iPrev = 0; return; }
            // The step current is recovered from the same companion equation, so the next
            // trapezoidal step has a consistent _iPrev.
            double i = _trap ? _geq * (v - _vPrev) - _iPrev : _geq * (v - _vPrev);
            _vPrev = v; _iPrev = i;
        }

        /// <summary>
        /// Returns the current stored at the last Accept, not one computed from the present node
        /// voltages.
        /// </summary>
        public override double ReadCurrent(SimContext c) { return _iPrev; }
        public override double ReadPower(SimContext c) { return 0; }
    }

    /// <summary>Подстроечный конденсатор: ёмкость между A и B зависит от положения движка.</summary>
    public sealed class AdjustableCapacitor : Capacitor, IAdjustable
    {
        public double Nominal;
        public double Position = 0.5;

        public AdjustableCapacitor(int a, int b, double nominal) : base(a, b, nominal) { Nominal = nominal; }

        // Положение шкалы → ёмкость от 10 % до 100 % номинала
        public override double CapacitanceNow(SimContext c) { return Nominal * (0.1 + 0.9 * Position); }

        public double Value { get { return Position; } set { Position = Math.Max(0, Math.Min(1, value)); } }
        public string AdjustCaption { get { return "ёмкость"; } }
    }

    /// <summary>Варикап: ёмкость падает с обратным напряжением на нём на предыдущем шаге.</summary>
    public sealed class Varicap : Capacitor
    {
        public Varicap(int a, int b, double c0) : base(a, b, c0) { }
        public override double CapacitanceNow(SimContext c)
        {
            // Uses the previous accepted voltage, so the capacitance lags one step and stays fixed
            // within a step; only reverse bias lowers it, e.g. 2.1 V reverse halves C.
            double v = Math.Max(0, -_vPrev);
            return C / Math.Sqrt(1 + v / 0.7);
        }
    }

    /// <summary>Индуктивность с последовательным сопротивлением: ветвь тока в матрице,
    /// в режиме DC — источник 0 В через Rs.</summary>
    public class Inductor : TwoTerminal
    {
        public double L;
        public double Rs;     // последовательное сопротивление провода
        /// <summary>
        /// Index returned by AddBranch in Setup, which must run before Stamp, Accept or
        /// ReadCurrent.
        /// </summary>
        public int Branch;

        double _iPrev, _vlPrev;
        bool _trap;
        double _req;

        public Inductor(int a, int b, double l, double rs) { A = a; B = b; L = l; Rs = rs; }

        public virtual double InductanceNow(SimContext c) { return L; }

        public override void Setup(SimCircuit c)
        {
            Branch = c.AddBranch();
        }

        public override void Stamp(SimContext c)
        {
            // In DC the inductor is a 0 V source in series with Rs, a short plus wire resistance
            // whose current is a solution unknown.
            if (c.IsDc) { c.VoltageSource(A, B, Branch, 0, Rs); return; }
            double l = InductanceNow(c);
            // Трапеция — только пока шаг меньше 2L/Rs, иначе обратный Эйлер
            _trap = c.Trap && (Rs <= 0 || c.Dt < 2 * l / Rs);
            // E.g. 1 mH, Rs 1 Ω, Dt 1 µs: trapezoid holds because 1 µs < 2 ms, giving req = 2000
            // Ω.
            _req = (_trap ? 2 : 1) * l / c.Dt;
            // The history term is −req·iPrev, and with trapezoid also −vlPrev, the previous
            // voltage across the ideal inductance.
            double vs = _trap ? -_req * _iPrev - _vlPrev : -_req * _iPrev;
            c.VoltageSource(A, B, Branch, vs, Rs + _req);
        }

        public override void InitTransient(SimContext c, bool fromOp)
        {
            _iPrev = fromOp ? c.I(Branch) : 0;
            _vlPrev = 0;
        }

        public override void Accept(SimContext c)
        {
            double il = c.I(Branch);
            // vlPrev excludes the Rs drop so it matches the inductive part alone, and it is zeroed
            // after a DC solve.
            _vlPrev = c.IsDc ? 0 : c.V(A) - c.V(B) - Rs * il;
            _iPrev = il;
        }

        public override double ReadCurrent(SimContext c) { return c.I(Branch); }
        public override double ReadPower(SimContext c) { double il = c.I(Branch); return il * il * Rs; }
    }

    /// <summary>Подстроечная индуктивность: значение зависит от положения сердечника.</summary>
    public sealed class AdjustableInductor : Inductor, IAdjustable
    {
        public double Nominal;
        public double Position = 0.5;

        public AdjustableInductor(int a, int b, double l, double rs) : base(a, b, l, rs) { Nominal = l; }

        // Индуктивность линейно зависит от положения сердечника: от 20 % до 100 % номинала
        public override double InductanceNow(SimContext c)
        {
            double p = Position;
            // Position is not clamped here, only through Value; e.g. Position 0.5 gives 60 % of
            // Nominal.
            return Nominal * (0.2 + 0.8 * p);
        }

        public double Value { get { return Position; } set { Position = Math.Max(0, Math.Min(1, value)); } }
        public string AdjustCaption { get { return "индуктивность"; } }
    }

    /// <summary>Связанные обмотки (трансформатор): матрица собственных индуктивностей и взаимных
    /// M = K·sqrt(L1·L2), у каждой обмотки — своя ветвь тока и последовательное сопротивление.</summary>
    public sealed class CoupledWindings : SimElement
    {
        public readonly System.Collections.Generic.List<Winding> Windings = new System.Collections.Generic.List<Winding>();
        public double K = 0.995;

        public sealed class Winding
        {
            public int A, B;
            public double L, Rs;
            public int Branch;
            public double IPrev, VlPrev;
        }

        bool _trap;

        /// <summary>
        /// L and Rs are floored at 1 nH and 0.1 mΩ, so every winding keeps a nonzero series
        /// resistance.
        /// </summary>
        public void AddWinding(int a, int b, double l, double rs)
        { var w = new Winding(); w.A = a; w.B = b; w.L = Math.Max(1e-9, l); w.Rs = Math.Max(1e-4, rs); Windings.Add(w); }

        public override void Setup(SimCircuit c)
        {
            // Each winding gets its own branch here; Setup must precede Stamp.
            foreach (var w in Windings) w.Branch = c.AddBranch();
        }

        /// <summary>
        /// E.g. L1 1 mH, L2 4 mH and K 0.995 give M ≈ 1.99 mH.
        /// </summary>
        double Mutual(int i, int j) { return i == j ? Windings[i].L : K * Math.Sqrt(Windings[i].L * Windings[j].L); }

        public override void Stamp(SimContext c)
        {
            int n = Windings.Count;
            _trap = c.Trap; // один метод интегрирования для всех обмоток сразу
            // a is 1/Dt for backward Euler or 2/Dt for trapezoid, and zero in DC, where no
            // inductive terms are added.
            double a = c.IsDc ? 0 : (_trap ? 2.0 : 1.0) / c.Dt;
            for (int i = 0; i < n; i++)
            {
                var w = Windings[i];
                double vs = 0;
                // Each winding first gets a plain 0 V source with its Rs; in transient, coupling
                // terms are then added to that same branch row.
                c.VoltageSource(w.A, w.B, w.Branch, 0, w.Rs);
                if (!c.IsDc)
                {
                    // Блок L·dI/dt: диагональ — собственная индуктивность, внедиагональ — взаимная
                    int br = c.Br(w.Branch);
                    for (int j = 0; j < n; j++)
                    {
                        double lm = a * Mutual(i, j);
                        // Subtracting a·M in column j adds −a·M·Ij to this winding's equation, and
                        // the matching history term a·M·IPrev_j goes into vs.
                        c.M.A[br][c.Br(Windings[j].Branch)] -= lm;
                        vs -= lm * Windings[j].IPrev;
                    }
                    // Only the trapezoidal rule adds the winding's own previous inductive voltage.
                    if (_trap) vs -= w.VlPrev;
                    c.M.B[br] += vs;
                }
            }
        }

        public override void InitTransient(SimContext c, bool fromOp)
        {
            foreach (var w in Windings) { w.IPrev = fromOp ? c.I(w.Branch) : 0; w.VlPrev = 0; }
        }

        public override void Accept(SimContext c)
        {
            foreach (var w in Windings)
            {
                double il = c.I(w.Branch);
                w.VlPrev = c.IsDc ? 0 : c.V(w.A) - c.V(w.B) - w.Rs * il;
                w.IPrev = il;
            }
        }

        /// <summary>
        /// Winding 0 is reported as the primary; with no windings all readings are zero.
        /// </summary>
        public override double ReadCurrent(SimContext c) { return Windings.Count > 0 ? c.I(Windings[0].Branch) : 0; }
        public override double ReadVoltage(SimContext c) { return Windings.Count > 0 ? c.V(Windings[0].A) - c.V(Windings[0].B) : 0; }
        public override double ReadPower(SimContext c)
        {
            double p = 0;
            foreach (var w in Windings) { double il = c.I(w.Branch); p += il * il * w.Rs; }
            return p;
        }
        public double WindingVoltage(SimContext c, int i) { return c.V(Windings[i].A) - c.V(Windings[i].B); }
        public double WindingCurrent(SimContext c, int i) { return c.I(Windings[i].Branch); }
    }
}
