using System;
using System.Collections.Generic;

namespace SchemeEditor.Sim
{
    public static class Smooth
    {
        /// <summary>
        /// Smooth max(x, 0): at x = 0 it gives w/2, and far from zero it approaches x or 0.
        /// </summary>
        public static double Pos(double x, double w)
        {
            return 0.5 * (x + Math.Sqrt(x * x + w * w));
        }

        /// <summary>
        /// At a = b it returns a - w/2; Max is its mirror image.
        /// </summary>
        public static double Min(double a, double b, double w)
        {
            return 0.5 * (a + b - Math.Sqrt((a - b) * (a - b) + w * w));
        }

        public static double Max(double a, double b, double w)
        {
            return 0.5 * (a + b + Math.Sqrt((a - b) * (a - b) + w * w));
        }

        /// <summary>
        /// Inverted bounds collapse to their midpoint, so the result stays well defined.
        /// </summary>
        public static double Clamp(double x, double lo, double hi, double w)
        {
            if (hi < lo)
            {
                hi = lo = (lo + hi) * 0.5;
            }
            return Max(lo, Min(x, hi, w), w);
        }

        /// <summary>
        /// Saturates at ±(1-leak)·a through tanh, and the linear leak term keeps the slope from
        /// ever reaching zero.
        /// </summary>
        public static double Limit(double x, double a, double leak)
        {
            return (1.0 - leak) * a * Math.Tanh(x / a) + leak * x;
        }

        /// <summary>
        /// Logistic step centred on x0; beyond 40 widths it returns exactly 0 or 1, which avoids
        /// overflowing Math.Exp.
        /// </summary>
        public static double Step(double x, double x0, double w)
        {
            double u = (x - x0) / w;
            if (u > 40.0)
            {
                return 1.0;
            }
            if (u < -40.0)
            {
                return 0.0;
            }
            return 1.0 / (1.0 + Math.Exp(-u));
        }

        /// <summary>
        /// Above 80 the curve continues linearly with slope e^80, so the result cannot overflow;
        /// ExpDeriv returns the matching derivative.
        /// </summary>
        public static double Exp(double x)
        {
            if (x <= 80.0)
            {
                return Math.Exp(x);
            }
            return Math.Exp(80.0) * (1.0 + (x - 80.0));
        }

        public static double ExpDeriv(double x)
        {
            return x <= 80.0 ? Math.Exp(x) : Math.Exp(80.0);
        }
    }

    public sealed class SimEngine
    {
        public readonly SimCircuit Circuit;
        public readonly SimContext Ctx;

        public double Time;
        public long Steps;
        public long Rejected;

        public bool Oscillating;

        public System.Action<string> Log;

        public double DtMax = 1e-4;
        public double DtMin = 1e-13;

        /// <summary>
        /// When set, the step cap ignores the elements' MaxStep values.
        /// </summary>
        public bool CoarseOnly;

        public string LastError = "";

        private readonly SimMatrix _m;
        private readonly double[] _xNew;
        private readonly int _nodes;

        /// <summary>
        /// _dt is the proposed next step, _forceEuler selects backward Euler instead of trapezoidal
        /// integration, and _vScale tracks the largest node voltage seen so far, capped at 1e4.
        /// </summary>
        private double _dt;
        private bool _forceEuler = true;
        private double _vScale = 1.0;

        public double DvRelative = 0.02;

        public double NodeGmin = 1e-9;

        /// <summary>
        /// A negative value means StepLimit must be recomputed on the next Step.
        /// </summary>
        private double _limitCache = -1.0;
        /// <summary>
        /// Event bracketing state: _eventHi is the end of the step that showed an event, and
        /// _dtBeforeEvent is the step in use before bracketing began. _jump suppresses the
        /// voltage-change rejection on the first step after a start or an event.
        /// </summary>
        private bool _approach;
        private double _eventHi;
        private double _dtBeforeEvent;
        private bool _jump;

        private readonly bool _anyNonlinear;

        /// <summary>
        /// Arrays are given at least one slot so that an empty circuit still has valid buffers;
        /// _nodes excludes ground.
        /// </summary>
        public SimEngine(SimCircuit c)
        {
            Circuit = c;
            c.Setup();
            int size = c.Size;
            _m = new SimMatrix(Math.Max(1, size));
            _xNew = new double[Math.Max(1, size)];
            _nodes = c.NodeCount - 1;
            Ctx = new SimContext();
            Ctx.Circuit = c;
            Ctx.M = _m;
            Ctx.X = new double[Math.Max(1, size)];
            Ctx.XPrev = new double[Math.Max(1, size)];
            Ctx.NodeUnknowns = _nodes;
            foreach (SimElement el in c.Elements)
            {
                if (el.IsNonlinear)
                {
                    _anyNonlinear = true;
                }
            }
        }

        /// <summary>
        /// Each pass restamps all elements at X, adds NodeGmin to every node diagonal, solves into
        /// _xNew, and then moves X toward that result with damping and a per-node clamp. Success
        /// needs a change within tolerance, no element setting Limited, and at least two solves,
        /// unless the circuit is linear and the pass was not clamped.
        /// </summary>
        private bool Newton(int maxIter)
        {
            SimContext ctx = Ctx;
            int size = Circuit.Size;
            if (size == 0)
            {
                return true;
            }
            // The per-iteration node change cap comes from the largest source value at the current
            // time, taken as at least 5: a peak of 5 gives 4 V, and a peak of 20 gives 10 V.
            double peak = 5.0;
            foreach (SimElement el in Circuit.Elements)
            {
                var vs = el as VoltageSourceElement;
                if (vs != null)
                {
                    peak = Math.Max(peak, Math.Abs(vs.Wave.At(ctx.Time, ctx)));
                }
            }
            double dvMax = 2.0 + 0.4 * peak;
            for (int it = 0; it < maxIter; it++)
            {
                ctx.Iteration = it;
                ctx.Limited = false;
                _m.Clear();
                List<SimElement> list = Circuit.Elements;
                for (int k = 0; k < list.Count; k++)
                {
                    list[k].Stamp(ctx);
                }
                for (int n = 0; n < _nodes; n++)
                {
                    _m.A[n][n] += NodeGmin;
                }
                if (!_m.Solve(_xNew))
                {
                    LastError = "уравнения вырождены";
                    if (Log != null)
                    {
                        Log("вырождены");
                    }
                    return false;
                }
                bool small = true;
                double worstV = 0.0;
                for (int i = 0; i < size; i++)
                {
                    double d = Math.Abs(_xNew[i] - ctx.X[i]);
                    // Node voltages get an absolute floor of 1e-6, branch currents 1e-9, and both
                    // get a relative 1e-4.
                    double tol = i < _nodes
                        ? 1e-6 + 1e-4 * Math.Abs(_xNew[i])
                        : 1e-9 + 1e-4 * Math.Abs(_xNew[i]);
                    if (d > tol)
                    {
                        small = false;
                    }
                    if (i < _nodes && d > worstV)
                    {
                        worstV = d;
                    }
                }
                // Damping for slow cases: after iteration 8, a worst node change of 8 V gives a
                // scale of 0.25. After iteration 10 the scale is at most 0.5, and after iteration
                // 25 at most 0.25.
                double scale = 1.0;
                if (it > 8 && worstV > 2.0)
                {
                    scale = Math.Max(0.1, 2.0 / worstV);
                }
                if (it > 10)
                {
                    scale = Math.Min(scale, it > 25 ? 0.25 : 0.5);
                }
                bool clamped = false;
                for (int i = 0; i < _nodes; i++)
                {
                    double dv = _xNew[i] - ctx.X[i];
                    if (dv > dvMax)
                    {
                        _xNew[i] = ctx.X[i] + dvMax;
                        clamped = true;
                    }
                    else if (dv < -dvMax)
                    {
                        _xNew[i] = ctx.X[i] - dvMax;
                        clamped = true;
                    }
                }
                // A clamped iteration never counts as converged.
                if (clamped)
                {
                    small = false;
                }
                if (Log != null)
                {
                    int worstIdx = 0;
                    double worst = 0;
                    for (int i = 0; i < size; i++)
                    {
                        double d = Math.Abs(_xNew[i] - ctx.X[i]);
                        if (d > worst)
                        {
                            worst = d;
                            worstIdx = i;
                        }
                    }
                    Log("t=" + ctx.Time.ToString("G4") + " it=" + it
                        + " dv=" + worstV.ToString("G3") + " lim=" + ctx.Limited
                        + " worst=" + (worstIdx < _nodes
                            ? Circuit.NodeNames[worstIdx + 1]
                            : "ветвь" + (worstIdx - _nodes))
                        + " " + ctx.X[worstIdx].ToString("G4") + "→" + _xNew[worstIdx].ToString("G4"));
                }
                for (int i = 0; i < size; i++)
                {
                    ctx.X[i] += scale * (_xNew[i] - ctx.X[i]);
                }
                // With only linear elements, one solve is exact unless the clamp cut it short.
                if (!_anyNonlinear && !clamped)
                {
                    return true;
                }
                if (small && !ctx.Limited && it > 0)
                {
                    return true;
                }
            }
            LastError = "итерации не сошлись";
            return false;
        }

        /// <summary>
        /// Repeats the DC solve, feeding the previous result in as the guess, until no element
        /// reports a change from CommitEvent, for up to 24 passes. If changes still occur on the
        /// last pass, the circuit is marked Oscillating, and one more solve is accepted without
        /// committing. XPrev receives the result so that transient analysis starts from it.
        /// </summary>
        public bool SolveDc(bool keepGuess)
        {
            SimContext ctx = Ctx;
            ctx.Mode = SimMode.Dc;
            ctx.Time = 0.0;
            ctx.Dt = 0.0;
            Oscillating = false;
            LastError = "";
            bool ok = false;
            for (int outer = 0; outer < 24; outer++)
            {
                ok = SolveDcOnce(keepGuess || outer > 0);
                if (!ok)
                {
                    break;
                }
                foreach (SimElement el in Circuit.Elements)
                {
                    el.Accept(ctx);
                }
                bool changed = false;
                foreach (SimElement el in Circuit.Elements)
                {
                    changed |= el.CommitEvent(ctx);
                }
                if (!changed)
                {
                    break;
                }
                if (outer == 23)
                {
                    Oscillating = true;
                }
            }
            if (ok && Oscillating)
            {
                ok = SolveDcOnce(true);
                if (ok)
                {
                    foreach (SimElement el in Circuit.Elements)
                    {
                        el.Accept(ctx);
                    }
                }
            }
            Array.Copy(ctx.X, ctx.XPrev, ctx.X.Length);
            return ok;
        }

        /// <summary>
        /// Tries plain Newton from the guess first. Next it tries gmin stepping from zero, then a
        /// final pass at the normal gmin. Last, it tries source stepping from zero. On total
        /// failure X goes back to its state before the first attempt.
        /// </summary>
        private bool SolveDcOnce(bool keepGuess)
        {
            SimContext ctx = Ctx;
            foreach (SimElement el in Circuit.Elements)
            {
                el.ResetLimits();
            }
            if (!keepGuess)
            {
                Array.Clear(ctx.X, 0, ctx.X.Length);
            }
            ctx.Gmin = 1e-12;
            NodeGmin = 1e-9;
            ctx.SourceScale = 1.0;
            double[] saved = (double[])ctx.X.Clone();
            if (Newton(200))
            {
                return true;
            }
            Array.Clear(ctx.X, 0, ctx.X.Length);
            bool ok = true;
            // Covers 1e-2 down to 1e-9 by decades; the 9.9e-10 bound tolerates rounding from the
            // repeated division.
            for (double g = 1e-2; g >= 9.9e-10; g /= 10.0)
            {
                ctx.Gmin = g;
                NodeGmin = g;
                if (!Newton(150))
                {
                    ok = false;
                    break;
                }
            }
            ctx.Gmin = 1e-12;
            NodeGmin = 1e-9;
            if (ok && Newton(150))
            {
                return true;
            }
            // Source stepping: each success grows the increment ×1.5 up to 0.25 (0.05, then 0.075,
            // then 0.1125). Each failure restores the snapshot and quarters the increment. The
            // ramp gives up once the increment falls below 1e-4.
            Array.Clear(ctx.X, 0, ctx.X.Length);
            double done = 0.0;
            double step = 0.05;
            double[] snap = new double[ctx.X.Length];
            while (done < 1.0)
            {
                double next = Math.Min(1.0, done + step);
                ctx.SourceScale = next;
                Array.Copy(ctx.X, snap, snap.Length);
                if (Newton(100))
                {
                    done = next;
                    step = Math.Min(0.25, step * 1.5);
                }
                else
                {
                    Array.Copy(snap, ctx.X, snap.Length);
                    step /= 4.0;
                    if (step < 1e-4)
                    {
                        ctx.SourceScale = 1.0;
                        LastError = "рабочая точка не находится";
                        Array.Copy(saved, ctx.X, saved.Length);
                        return false;
                    }
                }
            }
            ctx.SourceScale = 1.0;
            return true;
        }

        /// <summary>
        /// Starts either from the DC point or from all-zero vectors, lets elements initialise their
        /// state, and begins with backward Euler at min(DtMax/100, 1 µs). The mode switches to
        /// transient even when the DC solve failed.
        /// </summary>
        public bool BeginTransient(bool fromOperatingPoint)
        {
            SimContext ctx = Ctx;
            bool ok = true;
            if (fromOperatingPoint)
            {
                ok = SolveDc(false);
            }
            else
            {
                Array.Clear(ctx.X, 0, ctx.X.Length);
                Array.Clear(ctx.XPrev, 0, ctx.XPrev.Length);
            }
            ctx.Mode = SimMode.Transient;
            foreach (SimElement el in Circuit.Elements)
            {
                el.InitTransient(ctx, fromOperatingPoint);
            }
            Time = 0.0;
            _dt = Math.Min(DtMax / 100.0, 1e-6);
            _forceEuler = true;
            _jump = true;
            _approach = false;
            _dtBeforeEvent = 0.0;
            Steps = 0;
            Rejected = 0;
            _vScale = 1.0;
            return ok;
        }

        /// <summary>
        /// The finest step that event bracketing shrinks to: min(DtMax/1000, 1 µs), but never below
        /// 10·DtMin; with DtMax = 1e-4 this is 1e-7.
        /// </summary>
        private double DtEvent
        {
            get { return Math.Max(DtMin * 10.0, Math.Min(DtMax * 1e-3, 1e-6)); }
        }

        /// <summary>
        /// The smallest element MaxStep and DtMax, floored at 100·DtMin; the result stays cached
        /// until InvalidateLimits or Disturb is called.
        /// </summary>
        private double StepLimit()
        {
            double m = DtMax;
            if (CoarseOnly)
            {
                return Math.Max(m, DtMin * 100.0);
            }
            foreach (SimElement el in Circuit.Elements)
            {
                double d = el.MaxStep;
                if (d < m)
                {
                    m = d;
                }
            }
            return Math.Max(m, DtMin * 100.0);
        }

        public void InvalidateLimits()
        {
            _limitCache = -1.0;
        }

        /// <summary>
        /// Advances one accepted step using at most 60 attempts. Each attempt starts from XPrev. On
        /// the first step Newton falls back to the DC continuation (gmin, then source stepping),
        /// since a circuit that stores nothing gains nothing from a smaller dt. A failed solve
        /// divides dt by 8 and forces Euler, and the step gives up below DtMin.
        /// A node change above dvLimit shrinks dt proportionally. A pending event halves dt toward
        /// DtEvent. After acceptance, Accept and then CommitEvent run, X is saved as XPrev, and the
        /// next dt is chosen.
        /// </summary>
        public bool Step()
        {
            SimContext ctx = Ctx;
            int size = Circuit.Size;
            if (_limitCache < 0.0)
            {
                _limitCache = StepLimit();
            }
            double dt = Math.Min(_dt, _limitCache);
            double nb = double.PositiveInfinity;
            foreach (SimElement el in Circuit.Elements)
            {
                double b = el.NextBreak(Time);
                if (b < nb)
                {
                    nb = b;
                }
            }
            // Lands on a breakpoint only when it lies more than DtMin ahead and inside the current
            // step.
            if (nb - Time > DtMin && nb - Time < dt)
            {
                dt = nb - Time;
            }
            // A voltage scale of 1 gives 0.1 V, and a scale of 12 gives 0.24 V.
            double dvLimit = Math.Max(0.1, DvRelative * _vScale);
            for (int attempt = 0; attempt < 60; attempt++)
            {
                Array.Copy(ctx.XPrev, ctx.X, size);
                ctx.Time = Time + dt;
                ctx.Dt = dt;
                ctx.Trap = !_forceEuler;
                if (!Newton(60) && !(Time == 0.0 && SolveDcOnce(true)))
                {
                    Rejected++;
                    dt *= 0.125;
                    _forceEuler = true;
                    if (dt < DtMin)
                    {
                        LastError = "расчёт не сходится в момент " + SimValue.Seconds(Time);
                        return false;
                    }
                    continue;
                }
                double dvMax = 0.0;
                for (int i = 0; i < _nodes; i++)
                {
                    double d = Math.Abs(ctx.X[i] - ctx.XPrev[i]);
                    if (d > dvMax)
                    {
                        dvMax = d;
                    }
                }
                if (dvMax > dvLimit && dt > DtMin * 64.0 && !_jump)
                {
                    Rejected++;
                    // A change twice the limit gives a factor of 0.4; the factor never drops below
                    // 0.2, and dt never drops below 32·DtMin.
                    dt = Math.Max(dt * Math.Max(0.2, 0.8 * dvLimit / dvMax), DtMin * 32.0);
                    continue;
                }
                bool crossing = false;
                foreach (SimElement el in Circuit.Elements)
                {
                    if (el.EventPending(ctx))
                    {
                        crossing = true;
                        break;
                    }
                }
                if (crossing && dt > DtEvent * 1.01)
                {
                    Rejected++;
                    // The pre-event step is recorded only on the first rejection, so later
                    // halvings cannot overwrite it.
                    if (!_approach)
                    {
                        _dtBeforeEvent = dt;
                    }
                    _eventHi = Time + dt;
                    dt = Math.Max(dt / 2.0, DtEvent);
                    _approach = true;
                    continue;
                }
                _jump = false;
                Time += dt;
                Steps++;
                foreach (SimElement el in Circuit.Elements)
                {
                    el.Accept(ctx);
                }
                bool fired = false;
                foreach (SimElement el in Circuit.Elements)
                {
                    fired |= el.CommitEvent(ctx);
                }
                Array.Copy(ctx.X, ctx.XPrev, size);
                // _vScale only ever grows.
                for (int i = 0; i < _nodes; i++)
                {
                    double v = Math.Abs(ctx.X[i]);
                    if (v > _vScale)
                    {
                        _vScale = Math.Min(1e4, v);
                    }
                }
                // After an event, integration restarts with Euler at a step of at least 4·DtEvent
                // and at least half the pre-event step.
                if (fired)
                {
                    _forceEuler = true;
                    _approach = false;
                    _jump = true;
                    _dt = Math.Max(DtEvent * 4.0, Math.Max(dt, _dtBeforeEvent / 2.0));
                    _dtBeforeEvent = 0.0;
                }
                else if (_approach)
                {
                    _forceEuler = false;
                    // Keeps halving the distance to _eventHi, and ends the approach once less than
                    // half a DtEvent remains.
                    double chunk = _eventHi - Time;
                    if (chunk <= DtEvent * 0.5)
                    {
                        _approach = false;
                        _dt = Math.Max(DtEvent * 4.0, _dtBeforeEvent / 2.0);
                        _dtBeforeEvent = 0.0;
                    }
                    else
                    {
                        _dt = chunk > DtEvent * 2.0 ? chunk / 2.0 : chunk;
                    }
                }
                else
                {
                    _forceEuler = false;
                    // Growth: below a quarter of the limit the step grows 1.6×, below half it
                    // grows 1.2×, and otherwise it stays the same.
                    if (dvMax < dvLimit / 4.0)
                    {
                        _dt = dt * 1.6;
                    }
                    else if (dvMax < dvLimit / 2.0)
                    {
                        _dt = dt * 1.2;
                    }
                    else
                    {
                        _dt = dt;
                    }
                }
                if (_dt > _limitCache)
                {
                    _dt = _limitCache;
                }
                return true;
            }
            LastError = "шаг не подбирается в момент " + SimValue.Seconds(Time);
            return false;
        }

        /// <summary>
        /// Used after outside changes during a run: it forces an Euler restart, skips the next
        /// voltage-change check, caps the step and clears the cached limit.
        /// </summary>
        public void Disturb()
        {
            _forceEuler = true;
            _jump = true;
            _dt = Math.Min(_dt, Math.Max(DtEvent * 4.0, DtMax / 1000.0));
            _limitCache = -1.0;
        }

        public double V(int node)
        {
            return Ctx.V(node);
        }
    }
}
