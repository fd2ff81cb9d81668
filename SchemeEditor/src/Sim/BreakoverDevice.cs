/*
 * Models a two-state breakover switch for a nonlinear solver. While blocked it stamps only a tiny
 * leakage conductance. While on it stamps a linearised curve with offset Von and slope 1/Ron.
 * Stamp never changes the state: the caller asks EventPending and then calls CommitEvent, so
 * within one solve the element stays a fixed piecewise model.
 */
using System;

namespace SchemeEditor.Sim
{
    /// <summary>Лавинный диод/тринистор — два режима, переключение скачком в конце шага</summary>
    public sealed class BreakoverDevice : TwoTerminal
    {
        public bool On;                       // запёртый или открытый режим
        public bool Glows;
        public double Vbo = 32.0, Von = 22.0, Ihold = 1e-3, Ron = 100.0;
        public override bool IsNonlinear { get { return true; } }

        public BreakoverDevice(int a, int b) { A = a; B = b; }

        double Cur(double v)
        {
            if (!On) return v * 1e-9;
            double s = Math.Sign(v);
            // Example with the defaults, conducting at v = 30 V: (30 − 22)/100 = 0.08 A plus 30 µA
            // from the 1e-6 S term. Below Von only that 1e-6 S term remains, so the current never
            // drops to exactly zero.
            return s * Math.Max(0.0, Math.Abs(v) - Von) / Ron + v * 1e-6;
        }

        public override void Stamp(SimContext c)
        {
            double v = c.V(A) - c.V(B);
            if (!On)
            {
                c.G(A, B, 1e-9);
                return;
            }
            double go = Math.Abs(v) > Von ? 1.0 / Ron : 0.0;
            go += 1e-6;
            double i = Cur(v);
            // Companion model: conductance go in parallel with a source of i − go·v, so at the
            // present voltage the stamp gives exactly Cur(v).
            c.G(A, B, go);
            c.Current(A, B, i - go * v);
        }

        /// <summary>Должен ли прибор быть открытым: открытый держится, пока ток выше Ihold,
        /// запёртый открывается, когда напряжение превысило Vbo.</summary>
        bool Wants(SimContext c)
        {
            double v = c.V(A) - c.V(B);
            if (On) return Math.Abs(Cur(v)) > Ihold;
            return Math.Abs(v) > Vbo;
        }

        public override bool EventPending(SimContext c) { return Wants(c) != On; }

        public override bool CommitEvent(SimContext c)
        {
            bool want = Wants(c);
            if (want == On) return false;
            On = want;
            return true;
        }

        public override double ReadCurrent(SimContext c) { return Cur(c.V(A) - c.V(B)); }
    }
}
