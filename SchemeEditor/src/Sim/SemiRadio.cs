/*
 * Defines two switching devices. AnalogSwitch is a behavioural element whose Eval computes pin
 * currents from a smoothed on/off window on the control voltage. Thyristor combines a child gate
 * diode (unless ExternalGate is supplied) with a latching On flag that changes only through
 * CommitEvent. Its Stamp either leaks 1e-9 S or linearises a conducting anode-cathode diode. Wants
 * holds the switching rule: while on it checks the holding current, and while off it checks the
 * gate current and the anode voltage.
 */
using System;

namespace SchemeEditor.Sim
{
    /// <summary>
    /// Аналоговый ключ, управляемый напряжением Vc = V(ctrl) − V(reference):
    /// при Lo &lt; Vc &lt; Hi замкнут сопротивлением Ron, иначе разомкнут
    /// (остаётся утечка 1e-9 См).
    /// </summary>
    public sealed class AnalogSwitch : BehavioralElement
    {
        /// <summary>
        /// Сопротивление ключа при замыкании, Ом.
        /// </summary>
        public double Ron = 20;

        /// <summary>
        /// Нижний порог управляющего напряжения включения (вход): ключ замкнут только при
        /// Vc выше Lo.
        /// </summary>
        public double Lo = 1.5;

        /// <summary>
        /// Верхний порог по Vc: при Vc выше Hi ключ размыкается обратно.
        /// 1e9 — без верхнего порога.
        /// </summary>
        public double Hi = 1e9;

        /// <summary>
        /// Аналоговый ключ между узлами A и B, управляемый
        /// разностью (Vc – Vref). Сопротивление плавно идёт между Ron и ~∞.
        /// </summary>
        public AnalogSwitch(int a, int b, int ctrl, int reference)
        { Pins = new[] { a, b, ctrl, reference }; }

        /// <summary>
        /// Conductance is f/Ron + 1e-9 S. f is a smooth step in vc around Lo with width 0.05,
        /// multiplied, when Hi is 1e8 or less, by a second step falling around Hi. Example: Ron 20,
        /// vc well above Lo and 1 V across A–B give about 50 mA.
        /// </summary>
        protected override void Eval(SimContext c, double[] v, double[] i)
        {
            double vc = v[2] - v[3];
            // ступенька по Vc: ниже Lo ключ разомкнут, выше Lo — замкнут (Ron)
            double f = Smooth.Step(vc, Lo, 0.05) * (Hi > 1e8 ? 1 : Smooth.Step(Hi - vc, 0.0, 0.05));
            double r = f / Ron + 1e-9;
            double ichip = (v[0] - v[1]) * r;
            // The control pins carry no current.
            i[0] = ichip; i[1] = -ichip; i[2] = 0; i[3] = 0;
        }

        public override double ReadCurrent(SimContext c) { return PinCurrents(c)[0]; }
    }

    /// <summary>
    /// Тиристор и симистор (Triac). Узлы: A — анод, K — катод, G — управляющий
    /// электрод. Затвор — диод G–K (или внешний управляющий ток ExternalGate).
    /// В открытом состоянии A–K — диод (у симистора двунаправленный), в
    /// закрытом — утечка 1e-9 См. Открывается током затвора выше порога,
    /// закрывается, когда ток A–K падает ниже тока удержания Ih.
    /// </summary>
    public sealed class Thyristor : SimElement
    {
        /// <summary>
        /// Анод.
        /// </summary>
        public int A;

        /// <summary>
        /// Катод.
        /// </summary>
        public int K;

        /// <summary>
        /// Управляющий электрод.
        /// </summary>
        public int G;

        /// <summary>
        /// Текущее состояние: false — тиристор закрыт, true — открыт.
        /// </summary>
        public bool On;

        /// <summary>
        /// The threshold for the internal gate diode's current. ExternalThreshold replaces it when
        /// ExternalGate is set.
        /// </summary>
        public double Igt = 1e-3;
        public double Ih = 5e-3;

        /// <summary>
        /// Симистор: проводит и открывается в обоих направлениях.
        /// </summary>
        public bool Triac;

        /// <summary>
        /// Внешний управляющий ток; если задан, внутренний диод затвора не создаётся.
        /// </summary>
        public Func<SimContext, double> ExternalGate;

        /// <summary>
        /// Порог внешнего управляющего тока, А.
        /// </summary>
        public double ExternalThreshold = 0.007;

        /// <summary>
        /// Bidirectional is copied from Triac in Setup, so Triac must be set before Setup.
        /// </summary>
        private readonly DiodeModel _onModel = new DiodeModel { Is = 1e-10, N = 1.8, Rs = 0 };
        private Diode _gate;
        private double _vOld;

        public Thyristor(int a, int k, int g) { A = a; K = k; G = g; }

        public override bool IsNonlinear { get { return true; } }

        public override void Setup(SimCircuit c)
        {
            _onModel.Bidirectional = Triac;
            // With ExternalGate set, _gate stays null and Wants reads only the delegate.
            if (ExternalGate == null)
            {
                var gm = new DiodeModel { Is = 1e-12, N = 1.5, Rs = 20, Bidirectional = Triac };
                _gate = new Diode(G, K, gm)
                { Name = Name + "#g", Owner = Owner, Parent = this };
                c.Add(_gate);
            }
        }
        public override void ResetLimits() { _vOld = 0; }

        /// <summary>
        /// Off: only 1e-9 S between A and K, and _vOld is not updated. On: v is limited against
        /// _vOld (in both polarities for a triac), then the diode current e and slope de form a
        /// companion model with conductance de and current e − de·v.
        /// </summary>
        public override void Stamp(SimContext c)
        {
            double v = c.V(A) - c.V(K);
            if (!On)
            {
                c.G(A, K, 1e-9);
                return;
            }
            // проводящий диод анод-катод
            double n = _onModel.N * SimConst.Vt;
            bool lim = false;
            v = Junction.Limit(v, _vOld, n, Junction.Vcrit(n, _onModel.Is), ref lim);
            if (Triac)
                v = -Junction.Limit(-v, -_vOld, n, Junction.Vcrit(n, _onModel.Is), ref lim);
            if (lim) c.Limited = true;
            _vOld = v;
            double e, de;
            Diode.Eval(_onModel, v, out e, out de);
            // The extra 1e-9 keeps a nonzero conductance where the diode slope is tiny.
            de += 1e-9;
            c.G(A, K, de);
            c.Current(A, K, e - de * v);
        }

        // ток основного контура: положительный в открытом состоянии
        private double MainCurrent(SimContext c)
        {
            // Uses the unlimited voltage, with the same 1e-9 S leakage as Stamp when off.
            if (!On) return (c.V(A) - c.V(K)) * 1e-9;
            double e, de;
            Diode.Eval(_onModel, c.V(A) - c.V(K), out e, out de);
            return e;
        }

        /// <summary>
        /// On: stays on while |I| &gt; Ih. Off: turns on when the gate current exceeds the
        /// threshold and A–K exceeds 0.8 V; a triac needs both magnitudes, with |V| above 1 V.
        /// Example: Ih 5 mA and a current falling to 4 mA make Wants false.
        /// </summary>
        private bool Wants(SimContext c)
        {
            double i = MainCurrent(c);
            if (On) return Math.Abs(i) > Ih;
            double va = c.V(A) - c.V(K);
            // управляющий ток: от внешней цепи управления или
            // от внутреннего диода затвора
            double ig = ExternalGate != null ? ExternalGate(c) : (_gate != null ? _gate.JunctionCurrent(c) : 0);
            double thr = ExternalGate != null ? ExternalThreshold : Igt;
            if (Triac) return Math.Abs(ig) > thr && Math.Abs(va) > 1.0;
            return ig > thr && va > 0.8;
        }
        public override bool EventPending(SimContext c) { return Wants(c) != On; }
        /// <summary>
        /// Re-evaluates Wants and returns true only when On actually changes.
        /// </summary>
        public override bool CommitEvent(SimContext c)
        {
            bool w = Wants(c);
            if (w == On) return false;
            On = w;
            return true;
        }

        /// <summary>
        /// Reports the diode current from the unlimited voltage, not the linearised value used in
        /// Stamp.
        /// </summary>
        public override double ReadCurrent(SimContext c) { return MainCurrent(c); }
        public override double ReadVoltage(SimContext c) { return c.V(A) - c.V(K); }
    }
}
