/*
 * Models field-effect transistors. FetModel holds the parameters shared by N- and P-channel
 * devices, and Mosfet turns them into a channel current plus optional child elements. Setup adds a
 * body diode (MOSFET only), two gate-channel diodes for a JFET, and a gate-source capacitor, each
 * as a separate element parented to the transistor. Stamp computes Vgs and Vds in N-channel
 * orientation through a sign s and limits their step from the previous iteration. It then
 * evaluates Channel, with drain and source swapped when Vds is negative, and passes currents,
 * Jacobian and reference voltages to the context. DrainCurrent repeats that evaluation without
 * limiting for readouts.
 */
using System;

namespace SchemeEditor.Sim
{
    /// <summary>
    /// Модель полевых транзисторов: квадратичный (уровень 1 по Шихману–Ходжесу)
    /// MOSFET и полевой транзистор с управляющим p-n переходом (JFET — задаётся
    /// параметром Jfet, а не пороговым напряжением). Параметры общие для N- и
    /// P-каналов.
    /// </summary>
    public sealed class FetModel
    {
        public string Name = "M";
        public bool PChannel;
        /// <summary>Пороговое напряжение, В.</summary>
        public double Vth = 2;
        /// <summary>Крутизна, А/В².</summary>
        public double Kp = 1.0;
        /// <summary>Модуляция длины канала, 1/В.</summary>
        public double Lambda = 0.01;
        /// <summary>Диод истока/стока-подложки (корп. диод) — для MOSFET.</summary>
        public bool BodyDiode = true;
        /// <summary>
        /// Of these limits, only MaxId is used here, as the body diode's MaxCurrent.
        /// </summary>
        public double MaxId = 1, MaxVds = 60, MaxPower = 1, MaxVgs = 20;
        /// <summary>Полевой транзистор с управляющим переходом (JFET): без порога,
        /// моделируется диодами затвор-канал.</summary>
        public bool Jfet;
        /// <summary>Входная ёмкость Cgs, Ф.</summary>
        public double Cgs;

        /// <summary>
        /// A shallow copy. Every field is a value type or a string, so the copy does not share
        /// mutable state with the original.
        /// </summary>
        public FetModel Clone() { return (FetModel)MemberwiseClone(); }
    }

    /// <summary>
    /// Полевой транзистор. Внутренняя модель: канал — источник тока
    /// Id(Vgs, Vds) (квадратичный, с гладким переходом около порога),
    /// параллельный диод исток–сток (корпусной диод), ёмкость Cgs затвор–исток.
    /// Управление напряжением затвор–исток.
    /// </summary>
    public sealed class Mosfet : SimElement
    {
        /// <summary>Сток.</summary>
        public int D;
        /// <summary>Затвор.</summary>
        public int G;
        /// <summary>Исток.</summary>
        public int S;

        public FetModel Model;

        public Mosfet(int d, int g, int s, FetModel m)
        {
            D = d; G = g; S = s; Model = m;
        }

        public override bool IsNonlinear => true;

        /// <summary>
        /// The previous iteration's limited Vgs and Vds. ResetLimits sets them back to 0.
        /// </summary>
        private double _vgsOld, _vdsOld;
        public override void ResetLimits() { _vgsOld = 0; _vdsOld = 0; }

        public override void Setup(SimCircuit c)
        {
            var m = Model;
            // A JFET never gets a body diode, even when BodyDiode is true.
            if (m.BodyDiode && !m.Jfet)
            {
                // корп. диод катод-анод: для N-канала катод = сток, для P — исток
                var dm = new DiodeModel { Is = 1e-12, N = 1.1, Rs = 0.01,
                                          MaxCurrent = m.MaxId, MaxReverse = 1e9 };
                // The diode's terminal order flips with PChannel, so one DiodeModel serves both
                // polarities.
                var bd = m.PChannel ? new Diode(D, S, dm) : new Diode(S, D, dm);
                bd.Name = Name + "#body"; bd.Owner = Owner; bd.Parent = this;
                c.Add(bd);
            }
            if (m.Jfet)
            {
                // JFET: переходы затвор-исток и затвор-сток
                const double isg = 1e-14, n = 1.0;
                // The gate junctions use n = 1, no series resistance and a 10 mA current cap.
                var dm = new DiodeModel { Is = isg, N = n, Rs = 0, MaxCurrent = 0.01, MaxReverse = 1e9 };
                // For N-channel the gate is the first argument of both diodes. P-channel swaps
                // each pair.
                var gs = m.PChannel ? new Diode(S, G, dm) : new Diode(G, S, dm);  // затвор-исток
                var gd = m.PChannel ? new Diode(D, G, dm) : new Diode(G, D, dm);  // затвор-сток
                gs.Name = Name + "#gs"; gd.Name = Name + "#gd";
                gs.Owner = gd.Owner = Owner; gs.Parent = gd.Parent = this;
                c.Add(gs); c.Add(gd);
            }
            if (m.Cgs > 0)
            {
                var cap = new Capacitor(G, S, m.Cgs) { Name = Name + "#cgs", Owner = Owner, Parent = this };
                c.Add(cap);
            }
        }

        // Ток стока и крутизны.
        private void Channel(double vgs, double vds, out double id, out double gm, out double gds)
        {
            var m = Model;
            // эффективное напряжение затвор-исток с гладким смыканием
            const double s = 0.03;
            // veff is a softplus s·ln(1+e^x) with s = 30 mV, so the channel turns on smoothly
            // around Vth. Beyond |x| > 40 the asymptotes vgs − Vth and 0 are used directly. At Vgs
            // = Vth, x = 0 gives veff = 0.03·ln2 ≈ 20.8 mV and dveff = 0.5.
            double x = (vgs - m.Vth) / s;
            double veff, dveff;
            if (x > 40) { veff = vgs - m.Vth; dveff = 1; }
            else if (x < -40) { veff = 0; dveff = 0; }
            else { veff = s * Math.Log(1 + Math.Exp(x)); dveff = 1 / (1 + Math.Exp(-x)); }

            // Channel-length modulation multiplies both regions by 1 + Lambda·Vds.
            double lam = 1 + m.Lambda * vds;
            // The region boundary is vds = veff. Both formulas give Kp/2·veff²·lam there, so id is
            // continuous.
            if (vds < veff)
            {
                // линейная (омическая) область
                double g1 = veff * vds - vds * vds / 2;
                // Example: Kp = 1, Vth = 2, Vgs = 4 (veff ≈ 2), Vds = 1 and Lambda = 0.01 give g1
                // = 1.5 and id ≈ 1.515 A.
                id = m.Kp * g1 * lam;
                gm = m.Kp * vds * lam * dveff;
                // gds follows the product rule on g1·lam: Kp·(veff − vds)·lam from g1, plus
                // Kp·g1·Lambda from lam.
                gds = m.Kp * (veff - vds) * lam + m.Kp * g1 * m.Lambda;
            }
            else
            {
                // насыщение
                id = m.Kp / 2 * veff * veff * lam;
                gm = m.Kp * veff * lam * dveff;
                // In saturation gds comes only from Lambda. With Lambda = 0 the channel acts as an
                // ideal current source.
                gds = m.Kp / 2 * veff * veff * m.Lambda;
            }
        }

        public override void Stamp(SimContext c)
        {
            double s = Model.PChannel ? -1 : 1;
            // The source voltage is the reference for both controlling voltages.
            double vs = c.V(S);
            double vgs = s * (c.V(G) - vs);
            double vds = s * (c.V(D) - vs);

            bool lim = false;
            // Vgs may move at most 2 V per iteration. Vds may move at most 5 V, and is held to
            // that only when |Vds| exceeds 1 V. For example, an old Vgs of 0 and a new one of 7 V
            // is stamped as 2 V.
            if (c.Iteration > 0 || c.Mode == SimMode.Transient)
            {
                double dg = vgs - _vgsOld;
                if (Math.Abs(dg) > 2) { vgs = _vgsOld + Math.Sign(dg) * 2; lim = true; }
                double dd = vds - _vdsOld;
                if (Math.Abs(dd) > 5 && Math.Abs(vds) > 1) { vds = _vdsOld + Math.Sign(dd) * 5; lim = true; }
            }
            if (lim) c.Limited = true;
            _vgsOld = vgs; _vdsOld = vds;

            _nodes[0] = D; _nodes[1] = G; _nodes[2] = S;
            // Rebuilds node voltages from the possibly limited Vgs and Vds around the actual
            // source voltage.
            _v0[2] = vs;
            _v0[1] = vs + s * vgs;
            _v0[0] = vs + s * vds;

            // For negative Vds the device is evaluated with drain and source exchanged. The
            // gate-to-new-source voltage becomes vgs − vds, the channel sees −vds, and the
            // resulting current is negated.
            if (vds >= 0)
            {
                Channel(vgs, vds, out double id0, out double gm, out double gds);
                _i[0] = s * id0; _i[1] = 0; _i[2] = -s * id0;
                _j[0, 0] = gds; _j[0, 1] = gm; _j[0, 2] = -(gm + gds);
            }
            else
            {
                // обратное включение: сток и исток меняются ролями
                double vgd = vgs - vds;
                Channel(vgd, -vds, out double id0, out double gg, out double ggds);
                _i[0] = -s * id0; _i[1] = 0; _i[2] = s * id0;
                // The chain rule back to D, G, S with vgs' = s(Vg − Vd) and vds' = −s(Vd − Vs)
                // gives dId/dVd = gg + ggds, dId/dVg = −gg and dId/dVs = −ggds.
                _j[0, 0] = gg + ggds; _j[0, 1] = -gg;  _j[0, 2] = -ggds;
            }
            // The gate carries no channel current, so its row is zero. The source row is the
            // negative of the drain row.
            _j[1, 0] = 0; _j[1, 1] = 0; _j[1, 2] = 0;
            for (int k = 0; k < 3; k++) _j[2, k] = -_j[0, k];

            c.Linearized(_nodes, _i, _j, _v0);

            c.G(G, S, c.Gmin);
            c.G(D, S, c.Gmin);
        }

        /// <summary>
        /// Makes the same region choice as Stamp, but on unlimited voltages, and returns the
        /// external drain current.
        /// </summary>
        public double DrainCurrent(SimContext c)
        {
            // ток стока Id: в N-канале ток входит в сток; в P-канале обычно выходит
            double s = Model.PChannel ? -1 : 1;
            double vs = c.V(S);
            double vgs = s * (c.V(G) - vs), vds = s * (c.V(D) - vs);
            double id;
            if (vds >= 0)
            {
                Channel(vgs, vds, out id, out _, out _);
                return s * id;
            }
            else
            {
                Channel(vgs - vds, -vds, out id, out _, out _);
                return -s * id;
            }
        }

        public override double ReadCurrent(SimContext c) => DrainCurrent(c);
        public override double ReadVoltage(SimContext c) => c.V(D) - c.V(S);
        /// <summary>
        /// Counts only the channel. The child diodes and Cgs are separate elements with their own
        /// readouts.
        /// </summary>
        public override double ReadPower(SimContext c) => (c.V(D) - c.V(S)) * DrainCurrent(c);

        /// <summary>
        /// Scratch arrays reused by every Stamp.
        /// </summary>
        private readonly int[] _nodes = new int[3];
        private readonly double[] _i = new double[3];
        private readonly double[] _v0 = new double[3];
        private readonly double[,] _j = new double[3, 3];
    }
}
