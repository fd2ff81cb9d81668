/*
 * Defines the contract that every circuit element fulfils toward the engine, with do-nothing
 * defaults that suit linear, event-free parts. On top of this sit two bases: two-terminal
 * elements, which measure the voltage across A and B, and behavioral multi-pin elements, which
 * only supply a pin-current function and receive a numerically differentiated Newton stamp. The
 * engine calls Stamp on every Newton iteration, calls Accept on every element after a solution is
 * taken, and then calls CommitEvent. EventPending, MaxStep and NextBreak steer the transient step
 * size.
 */
using System;

namespace SchemeEditor.Sim
{
    public abstract class SimElement
    {
        public object Owner;

        public string Name = "";

        public SimElement Parent;

        public bool Helper;

        /// <summary>
        /// Runs after the matrix is cleared on every Newton iteration, so each call must add the
        /// element's whole contribution again.
        /// </summary>
        public abstract void Stamp(SimContext c);

        public virtual void Setup(SimCircuit c)
        {
        }

        /// <summary>
        /// If any element returns true, the engine keeps iterating until convergence; if none does,
        /// the first solve is taken as final.
        /// </summary>
        public virtual bool IsNonlinear
        {
            get { return false; }
        }

        public virtual void InitTransient(SimContext c, bool fromOperatingPoint)
        {
        }

        public virtual void Accept(SimContext c)
        {
        }

        /// <summary>
        /// Returning true after a trial step makes the engine reject that step and shrink it toward
        /// the event resolution.
        /// </summary>
        public virtual bool EventPending(SimContext c)
        {
            return false;
        }

        /// <summary>
        /// Returning true forces another DC pass, or a backward-Euler restart in transient
        /// analysis.
        /// </summary>
        public virtual bool CommitEvent(SimContext c)
        {
            return false;
        }

        /// <summary>
        /// The engine takes the smallest value over all elements as its step cap.
        /// </summary>
        public virtual double MaxStep
        {
            get { return double.PositiveInfinity; }
        }

        /// <summary>
        /// The engine shortens a step so that it lands exactly on the earliest break that lies more
        /// than DtMin ahead.
        /// </summary>
        public virtual double NextBreak(double t)
        {
            return double.PositiveInfinity;
        }

        public virtual void ResetLimits()
        {
        }

        public virtual double ReadCurrent(SimContext c)
        {
            return 0.0;
        }

        public virtual double ReadVoltage(SimContext c)
        {
            return 0.0;
        }

        public virtual double ReadPower(SimContext c)
        {
            return ReadVoltage(c) * ReadCurrent(c);
        }
    }

    public abstract class TwoTerminal : SimElement
    {
        public int A;
        public int B;

        public override double ReadVoltage(SimContext c)
        {
            return c.V(A) - c.V(B);
        }
    }

    public abstract class BehavioralElement : SimElement
    {
        /// <summary>
        /// Node numbers of the pins in the order Eval uses, with 0 for ground.
        /// </summary>
        public int[] Pins = new int[0];

        /// <summary>
        /// Work buffers reused by Stamp and reallocated whenever the pin count changes; _vc, _keyC
        /// and _haveC remember the last linearization point for Pure elements.
        /// </summary>
        private double[] _v;
        private double[] _i;
        private double[] _i2;
        private double[] _vp;
        private double[,] _j;
        private double[] _vc;
        private int _keyC;
        private bool _haveC;

        public override bool IsNonlinear
        {
            get { return true; }
        }

        /// <summary>
        /// Must fill i with the current leaving each pin at pin voltages v; Stamp calls it once
        /// plus once per non-ground pin.
        /// </summary>
        protected abstract void Eval(SimContext c, double[] v, double[] i);

        /// <summary>
        /// When true, Eval must depend only on v and StateKey, which lets Stamp reuse its cached
        /// currents and Jacobian.
        /// </summary>
        protected virtual bool Pure
        {
            get { return false; }
        }

        protected virtual int StateKey
        {
            get { return 0; }
        }

        public override void Stamp(SimContext c)
        {
            int n = Pins.Length;
            if (_v == null || _v.Length != n)
            {
                _v = new double[n];
                _i = new double[n];
                _i2 = new double[n];
                _vp = new double[n];
                _j = new double[n, n];
                _vc = new double[n];
                _haveC = false;
            }
            for (int k = 0; k < n; k++)
            {
                _v[k] = c.V(Pins[k]);
            }
            // The voltages match the cached point and the key is unchanged, so the linearization
            // would come out identical; the cached one is stamped at its own point.
            if (Pure && _haveC && _keyC == StateKey && Near(_v, _vc))
            {
                c.Linearized(Pins, _i, _j, _vc);
                StampExtra(c);
                return;
            }
            Eval(c, _v, _i);
            // Builds the Jacobian one column per pin by forward difference; a ground pin's voltage
            // is fixed, so its column is zeroed.
            for (int m = 0; m < n; m++)
            {
                if (Pins[m] <= 0)
                {
                    for (int row = 0; row < n; row++)
                    {
                        _j[row, m] = 0.0;
                    }
                    continue;
                }
                Array.Copy(_v, _vp, n);
                // The perturbation scales with the voltage: at 0 V, d = 1e-8, and at 10 V, d =
                // 1.1e-7, fine enough to see the 1 µA knee of an output stage on a light load.
                double d = 1e-8 * (1.0 + Math.Abs(_v[m]));
                _vp[m] += d;
                Eval(c, _vp, _i2);
                for (int row = 0; row < n; row++)
                {
                    _j[row, m] = (_i2[row] - _i[row]) / d;
                }
            }
            if (Pure)
            {
                Array.Copy(_v, _vc, n);
                _keyC = StateKey;
                _haveC = true;
            }
            c.Linearized(Pins, _i, _j, _v);
            StampExtra(c);
        }

        /// <summary>
        /// Each entry must lie within 1e-7·(1+|b|) of the cached value.
        /// </summary>
        private static bool Near(double[] a, double[] b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (Math.Abs(a[i] - b[i]) > 1e-7 * (1.0 + Math.Abs(b[i])))
                {
                    return false;
                }
            }
            return true;
        }

        protected virtual void StampExtra(SimContext c)
        {
        }

        /// <summary>
        /// Evaluates afresh at the present solution, bypassing the cache, and allocates new arrays
        /// on each call.
        /// </summary>
        public double[] PinCurrents(SimContext c)
        {
            int n = Pins.Length;
            double[] v = new double[n];
            double[] i = new double[n];
            for (int k = 0; k < n; k++)
            {
                v[k] = c.V(Pins[k]);
            }
            Eval(c, v, i);
            return i;
        }
    }
}
