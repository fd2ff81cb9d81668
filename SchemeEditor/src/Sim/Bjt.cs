/*
 * Computes a bipolar transistor's terminal currents from an Ebers–Moll-style model and hands the
 * solver a Newton linearisation of them on every iteration. Setup adds the fixed Cbe/Cbc
 * capacitors as child elements. Stamp limits the junction voltages against the previous
 * iteration's values, evaluates Currents in NPN orientation, and maps the result to the C/B/E
 * nodes with a sign s that mirrors a PNP. Accept stores the breakdown current after each accepted
 * step, and the next transient Stamp injects avalanche noise from it. Read, ReadCurrent and
 * ReadPower recompute the currents from the final node voltages without any limiting.
 */
namespace SchemeEditor.Sim
{
    /// <summary>
    /// Биполярный транзистор по интегральной модели Эберса–Молла (с опциональным
    /// пробоем эмиттерного перехода БЭ). Нелинейность — две экспоненты; при
    /// лавинном пробое, если Vbe выходит за пробивное напряжение, течёт обратный
    /// ток базы, который в переходном режиме даёт шум. Ёмкости
    /// Cbe/Cbc — фиксированные отдельными C-элементами в Setup.
    /// Знач. узлы: C — коллектор, B — база, E — эмиттер.
    /// </summary>
    public sealed class Bjt : SimElement
    {
        /// <summary>Коллектор.</summary>
        public int C;
        /// <summary>База.</summary>
        public int B;
        /// <summary>Эмиттер.</summary>
        public int E;

        /// <summary>Модель транзистора (PNP задаётся зеркально).</summary>
        public BjtModel Model;

        public Bjt(int c, int b, int e, BjtModel m)
        {
            C = c; B = b; E = e; Model = m;
        }

        public override bool IsNonlinear => true;

        /// <summary>
        /// The limited junction voltages from the last Stamp. ResetLimits zeroes them, so the first
        /// limited step starts from 0 V.
        /// </summary>
        private double _vbeOld, _vbcOld;
        public override void ResetLimits() { _vbeOld = 0; _vbcOld = 0; }

        /// <summary>
        /// A capacitor is added only for a positive value, so a zero Cbe or Cbc leaves that
        /// junction without charge storage.
        /// </summary>
        public override void Setup(SimCircuit c)
        {
            if (Model.Cbe > 0) AddCap(c, B, E, Model.Cbe, "#cbe");
            if (Model.Cbc > 0) AddCap(c, B, C, Model.Cbc, "#cbc");
        }

        /// <summary>
        /// Each child shares Owner and points back through Parent, and the suffix keeps its name
        /// distinct from the transistor's own name.
        /// </summary>
        private void AddCap(SimCircuit c, int a, int b, double val, string suffix)
        {
            var cap = new Capacitor(a, b, val) { Name = Name + suffix, Owner = Owner, Parent = this };
            c.Add(cap);
        }

        /// <summary>
        /// Works in internal NPN orientation, with ic into the collector and ib into the base, and
        /// returns the partial derivatives for the Jacobian alongside the currents.
        /// </summary>
        private void Currents(double vbe, double vbc, out double ic, out double ib,
                              out double dicBe, out double dicBc, out double dibBe, out double dibBc)
        {
            var m = Model;
            const double vt = SimConst.Vt;
            double e1 = Smooth.Exp(vbe / vt);
            double e2 = Smooth.Exp(vbc / vt);
            double de1 = m.Is * Smooth.ExpDeriv(vbe / vt) / vt;
            double de2 = m.Is * Smooth.ExpDeriv(vbc / vt) / vt;

            double ff = m.Is * (e1 - 1);
            double rr = m.Is * (e2 - 1);
            // qb scales the transport current with Vbc. For example, Va = 100 V and Vbc = −10 V
            // give qb = 1.1, which raises ic by 10%.
            double qb = 1 - vbc / m.Va;
            double dqb = -1 / m.Va;
            if (qb < 0.2) { qb = 0.2; dqb = 0; }   // в режиме насыщения — не даём ему обратиться в 0

            // The collector gets the transport current scaled by qb, minus the reverse-injected
            // part rr/Br. The base current sums the forward and reverse parts.
            ic = (ff - rr) * qb - rr / m.Br;
            ib = ff / m.Bf + rr / m.Br;
            dicBe = de1 * qb;
            // The (ff − rr)·dqb term drops out once qb is clamped, because dqb is then 0.
            dicBc = -de2 * qb + (ff - rr) * dqb - de2 / m.Br;
            dibBe = de1 / m.Bf;
            dibBc = de2 / m.Br;

            // лавинный пробой эмиттерного перехода: большой обратный ток базы
            if (m.Bvebo > 0)
            {
                // Breakdown uses an emission coefficient of 1.5·vt. arg is zero exactly at vbe =
                // −Bvebo and grows as vbe goes further negative.
                const double n = 1.5 * vt;
                double arg = -(vbe + m.Bvebo) / n;  // >0, когда идёт пробой
                double expBv = Smooth.Exp(arg);
                // The breakdown current leaves the base, so ib falls. Its derivative with respect
                // to vbe is positive because arg falls as vbe rises.
                ib -= m.Ibvebo * expBv;
                dibBe += m.Ibvebo * Smooth.ExpDeriv(arg) / n;
            }
        }

        /// <summary>Ток лавинного пробоя БЭ (для наблюдения/шума).</summary>
        public double BreakdownCurrent(SimContext c)
        {
            // Uses the same breakdown term as Currents, but on the unlimited node voltages. It
            // returns 0 when Bvebo is not positive.
            if (Model.Bvebo <= 0) return 0;
            double s = Model.Pnp ? -1 : 1;
            double vbe = s * (c.V(B) - c.V(E));
            const double n = 1.5 * SimConst.Vt;
            return Model.Ibvebo * Smooth.Exp(-(vbe + Model.Bvebo) / n);
        }

        public override void Stamp(SimContext c)
        {
            double s = Model.Pnp ? -1 : 1;
            double vb = c.V(B);
            double vbe = s * (vb - c.V(E));
            double vbc = s * (vb - c.V(C));

            bool lim = false;
            const double vt = SimConst.Vt;
            double vcrit = Junction.Vcrit(vt, Model.Is);
            // Limiting is skipped only on the first iteration of a non-transient solve.
            if (c.Iteration > 0 || c.Mode == SimMode.Transient)
            {
                vbe = Junction.Limit(vbe, _vbeOld, vt, vcrit, ref lim);
                vbc = Junction.Limit(vbc, _vbcOld, vt, vcrit, ref lim);
                // The breakdown junction is limited in its own variable pos = −(vbe + Bvebo),
                // which is positive in breakdown, and the result is mapped back to vbe.
                if (Model.Bvebo > 0)
                {
                    double vtb = 1.5 * vt;
                    double pos = -(vbe + Model.Bvebo), posOld = -(_vbeOld + Model.Bvebo);
                    vbe = -Junction.Limit(pos, posOld, vtb, Junction.Vcrit(vtb, Model.Ibvebo), ref lim) - Model.Bvebo;
                }
            }
            // c.Limited is set only when some limiting call reported lim.
            if (lim) c.Limited = true;
            // The limited values, not the raw node voltages, become the reference for the next
            // iteration.
            _vbeOld = vbe; _vbcOld = vbc;

            Currents(vbe, vbc, out double ic, out double ib, out double dicBe, out double dicBc,
                     out double dibBe, out double dibBc);

            // узлы внешнего тока = s·(внутренний): C, B, E
            _nodes[0] = C; _nodes[1] = B; _nodes[2] = E;
            // The external currents are s times the internal ones. The emitter takes minus their
            // sum, so the three terminal currents balance.
            _i[0] = s * ic; _i[1] = s * ib; _i[2] = -s * (ic + ib);
            // якобиан dI_ext/dV
            _j[0, 0] = -dicBc; _j[0, 1] = dicBe + dicBc; _j[0, 2] = -dicBe;
            _j[1, 0] = -dibBc; _j[1, 1] = dibBe + dibBc; _j[1, 2] = -dibBe;
            // The emitter row is minus the sum of the other rows, which keeps the linearised
            // currents summing to zero.
            for (int a = 0; a < 3; a++) _j[2, a] = -(_j[0, a] + _j[1, a]);

            // Rebuilds node voltages consistent with the limited junction voltages, taking the
            // base as reference. Without limiting they equal the actual node voltages.
            _v0[1] = vb;
            _v0[2] = vb - s * vbe;   // Vb - Vbe
            _v0[0] = vb - s * vbc;   // Vb - Vbc
            c.Linearized(_nodes, _i, _j, _v0);

            // крошечная утечка между всеми парами: не даёт узлам «оторваться»
            c.G(B, E, c.Gmin); c.G(B, C, c.Gmin); c.G(C, E, c.Gmin);

            if (Model.Bvebo > 0)
            {
                // _ibr comes from the previous Accept, so the noise lags by one accepted step.
                // Currents at or below 1e-9 A inject nothing.
                if (c.Mode == SimMode.Transient && _ibr > 1e-9)
                {
                    // The noise source is created once, on first need, and is named after the
                    // element.
                    if (_noise == null) _noise = new NoiseSource(Name);
                    double n = _noise.AvalancheCurrent(c.Time, _ibr, Model.NoiseK);
                    // The noise current is given E→B for an NPN and B→E for a PNP, following the
                    // mirrored breakdown direction.
                    if (Model.Pnp) c.Current(B, E, n); else c.Current(E, B, n);
                }
            }
        }

        /// <summary>
        /// Written only by Accept.
        /// </summary>
        private double _ibr;
        private NoiseSource _noise;
        public override void Accept(SimContext c) { _ibr = BreakdownCurrent(c); }

        /// <summary>
        /// Returns currents in external orientation, computed from the unlimited node voltages. The
        /// derivatives are discarded.
        /// </summary>
        public void Read(SimContext c, out double ic, out double ib)
        {
            double s = Model.Pnp ? -1 : 1;
            double vb = c.V(B);
            Currents(s * (vb - c.V(E)), s * (vb - c.V(C)), out ic, out ib,
                     out _, out _, out _, out _);
            ic *= s; ib *= s;
        }

        public override double ReadCurrent(SimContext c) { Read(c, out var ic, out _); return ic; }
        public override double ReadVoltage(SimContext c) { return c.V(C) - c.V(E); }
        public override double ReadPower(SimContext c)
        {
            Read(c, out var ic, out var ib);
            // Power is Vce·Ic + Vbe·Ib, both referenced to the emitter.
            return (c.V(C) - c.V(E)) * ic + (c.V(B) - c.V(E)) * ib;
        }

        /// <summary>
        /// Scratch arrays reused by every Stamp, so nothing is allocated per iteration.
        /// </summary>
        private readonly int[] _nodes = new int[3];
        private readonly double[] _i = new double[3];
        private readonly double[] _v0 = new double[3];
        private readonly double[,] _j = new double[3, 3];
    }
}
