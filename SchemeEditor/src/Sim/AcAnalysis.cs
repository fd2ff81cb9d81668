/*
 * Computes a small-signal frequency response. The circuit is stamped at the DC operating point to
 * get the real conductance matrix, and a separate reactive matrix is built from capacitors,
 * inductors and coupled windings. Source and load conductances are added, and the input is driven
 * by a Norton current. For each log-spaced frequency the code solves (G + jωC)X = B by complex
 * Gaussian elimination and records the output gain and phase and the input level in dB. Node
 * numbers are 1-based with 0 as ground, and node n sits at unknown n−1.
 */
using System;
using System.Collections.Generic;

namespace SchemeEditor.Sim
{
    /// <summary>
    /// Parallel arrays with one entry per solved frequency. They stay null when the circuit is
    /// empty. After a singular solve, Error is set and the arrays hold only the points before it.
    /// </summary>
    public sealed class AcResult
    {
        public double[] Freq;
        public double[] GainDb;
        public double[] PhaseDeg;
        public double[] InputDb;
        public string Error = "";
    }

    /// <summary>
    /// AC-развёртка: линеаризация вокруг точки покоя (матрица проводимостей G и матрица C),
    /// решение комплексной системы (G + jωC)·X = B. Вход — генератор между in+ и in−,
    /// выход — V(out+) − V(out−).
    /// </summary>
    public static class AcAnalysis
    {
        public static AcResult Sweep(BenchSession s, int inP, int inM, int outP, int outM,
                                     double rg, double rl, double f0, double f1, int points,
                                     Func<bool> cancel)
        {
            var res = new AcResult();
            var engine = s.Engine;
            var ctx = engine.Ctx;
            int size = s.Model.Circuit.Size;
            int nodes = s.Model.Circuit.NodeCount - 1;
            if (size == 0) { res.Error = "пустая схема"; return res; }

            // --- матрицы в точке покоя ---
            ctx.Mode = SimMode.Dc;
            ctx.Iteration = 1;
            ctx.Limited = false;
            ctx.M.Clear();
            foreach (var el in s.Model.Circuit.Elements) el.Stamp(ctx);

            var g = new double[size, size];                       // проводимости + Gmin на узлах
            for (int r = 0; r < size; r++)
                for (int c = 0; c < size; c++) g[r, c] = ctx.M.A[r][c];
            // Gmin goes only on the node diagonals, so floating nodes don't make the matrix
            // singular. The branch rows beyond nodes are left unchanged.
            for (int i = 0; i < nodes; i++) g[i, i] += engine.NodeGmin;
            var cm = new double[size, size];                      // ёмкостная матрица C (ω подставим позже)
            foreach (var el in s.Model.Circuit.Elements)
            {
                var cap = el as Capacitor;
                // Capacitors use the same symmetric two-terminal pattern as conductances, later
                // multiplied by ω.
                if (cap != null) { AddC(cm, cap.A, cap.B, cap.CapacitanceNow(ctx)); continue; }
                var ind = el as Inductor;
                // Subtracting L on the branch diagonal puts −jωL into that branch's row.
                if (ind != null) { cm[ctx.Br(ind.Branch), ctx.Br(ind.Branch)] -= ind.InductanceNow(ctx); continue; }
                var cw = el as CoupledWindings;
                if (cw != null)
                    for (int i = 0; i < cw.Windings.Count; i++)
                        for (int j = 0; j < cw.Windings.Count; j++)
                        {
                            // The mutual term is K·√(Li·Lj): L1=1 mH, L2=4 mH and K=0.5 give 1 mH,
                            // entered symmetrically in both cross positions.
                            double lij = i == j ? cw.Windings[i].L
                                                : cw.K * Math.Sqrt(cw.Windings[i].L * cw.Windings[j].L);
                            cm[ctx.Br(cw.Windings[i].Branch), ctx.Br(cw.Windings[j].Branch)] -= lij;
                        }
            }

            // --- проводимости генератора/нагрузки ---
            double gGen = 1.0 / Math.Max(0.001, rg);
            AddG(g, inP, inM, gGen);
            // An rl of zero or less means no load is attached.
            if (rl > 0) AddG(g, outP, outM, 1.0 / rl);

            // --- правая часть: только ток Norton от генератора на узлах ---
            var b = new double[size];
            // Current gGen into in+ and out of in− is the Norton equivalent of a 1 V source behind
            // rg. Output magnitudes are therefore gains relative to that 1 V.
            if (inP > 0) b[inP - 1] += gGen;
            if (inM > 0) b[inM - 1] -= gGen;

            var fs = new List<double>();
            var gain = new List<double>();
            var ph = new List<double>();
            var ins = new List<double>();

            // Flattened row-major buffers are reused across frequencies and refilled each time,
            // because ComplexSolve overwrites them.
            var a = new double[size * size];   // A = g + jω·cm (вещественная/мнимая части)
            var bi = new double[size * size];
            var xr = new double[size];
            var xi = new double[size];

            for (int k = 0; k < points; k++)
            {
                if (cancel != null && cancel()) break;
                // Points are log-spaced from f0 to f1: f0=10, f1=1e5 and points=5 give 10, 100,
                // 1k, 10k and 100k. points=1 gives only f0, and points ≤ 0 gives an empty result.
                double f = f0 * Math.Pow(f1 / f0, points > 1 ? (double)k / (points - 1) : 0.0);
                double w = 2 * Math.PI * f;
                for (int r = 0; r < size; r++)
                    for (int c = 0; c < size; c++)
                    {
                        a[r * size + c] = g[r, c];
                        bi[r * size + c] = w * cm[r, c];
                    }
                // Cloned because the solver overwrites the right-hand side during elimination.
                var br0 = (double[])b.Clone();
                var bi0 = new double[size];
                // A singular system ends the sweep but keeps the points already computed.
                if (!ComplexSolve(size, a, bi, br0, bi0, xr, xi))
                { res.Error = "уравнения вырождены на " + SimValue.Hertz(f); break; }

                double yo = V(xr, outP) - V(xr, outM);
                double yoI = V(xi, outP) - V(xi, outM);
                double yi = V(xr, inP) - V(xr, inM);
                double yiI = V(xi, inP) - V(xi, inM);
                double mag = Math.Sqrt(yo * yo + yoI * yoI);

                fs.Add(f);
                // Magnitudes are floored at 1e-15, so a zero output reads as −300 dB instead of
                // −∞.
                gain.Add(20 * Math.Log10(Math.Max(1e-15, mag)));
                // Atan2 gives the phase in degrees within (−180, 180], with no unwrapping across
                // frequencies.
                ph.Add(Math.Atan2(yoI, yo) * 180 / Math.PI);
                // The voltage actually reaching the input terminals after rg, relative to the 1 V
                // source.
                ins.Add(20 * Math.Log10(Math.Max(1e-15, Math.Sqrt(yi * yi + yiI * yiI))));
            }

            res.Freq = fs.ToArray();
            res.GainDb = gain.ToArray();
            res.PhaseDeg = ph.ToArray();
            res.InputDb = ins.ToArray();
            return res;
        }

        /// <summary>
        /// Ground, node 0, and negative numbers read as 0 V.
        /// </summary>
        private static double V(double[] x, int node) { return node <= 0 ? 0.0 : x[node - 1]; }

        /// <summary>
        /// Symmetric two-terminal stamp: +cv on both diagonals and −cv on the cross terms. A
        /// grounded terminal drops its row and column, so an element from node 2 to ground only
        /// adds to [1,1].
        /// </summary>
        private static void AddC(double[,] b, int a, int k, double cv)
        {
            if (a > 0) b[a - 1, a - 1] += cv;
            if (k > 0) b[k - 1, k - 1] += cv;
            if (a > 0 && k > 0) { b[a - 1, k - 1] -= cv; b[k - 1, a - 1] -= cv; }
        }

        /// <summary>
        /// Same stamp as AddC, applied to the conductance matrix.
        /// </summary>
        private static void AddG(double[,] g, int a, int k, double gv)
        {
            if (a > 0) g[a - 1, a - 1] += gv;
            if (k > 0) g[k - 1, k - 1] += gv;
            if (a > 0 && k > 0) { g[a - 1, k - 1] -= gv; g[k - 1, a - 1] -= gv; }
        }

        /// <summary>Гаусс с выбором ведущего по модулю: A = ar + j·ai (n·n, row-major), b = br + j·bi. Результат в x.</summary>
        private static bool ComplexSolve(int n, double[] ar, double[] ai,
                                         double[] br, double[] bi, double[] xr, double[] xi)
        {
            // Partial pivoting picks the row with the largest squared magnitude in column k. A
            // best value below 1e-300 is treated as singular and returns false. Row swaps are
            // applied to both parts of the right-hand side as well.
            for (int k = 0; k < n; k++)
            {
                int best = k;
                double max = -1;
                for (int i = k; i < n; i++)
                {
                    double m = ar[i * n + k] * ar[i * n + k] + ai[i * n + k] * ai[i * n + k];
                    if (m > max) { max = m; best = i; }
                }
                if (max < 1e-300) return false;
                if (best != k)
                {
                    for (int j = 0; j < n; j++)
                    {
                        double t = ar[k * n + j]; ar[k * n + j] = ar[best * n + j]; ar[best * n + j] = t;
                        t = ai[k * n + j]; ai[k * n + j] = ai[best * n + j]; ai[best * n + j] = t;
                    }
                    double tb = br[k]; br[k] = br[best]; br[best] = tb;
                    tb = bi[k]; bi[k] = bi[best]; bi[best] = tb;
                }
                double pr = ar[k * n + k], pi = ai[k * n + k];
                double pd = pr * pr + pi * pi;
                for (int i = k + 1; i < n; i++)
                {
                    double tr = ar[i * n + k], tim = ai[i * n + k];
                    if (tr == 0 && tim == 0) continue;
                    // The row factor is a_ik divided by the pivot, computed as a_ik times the
                    // pivot's conjugate over |pivot|².
                    double fr = (tr * pr + tim * pi) / pd;
                    double fi = (tim * pr - tr * pi) / pd;
                    for (int j = k; j < n; j++)
                    {
                        double kr = ar[k * n + j], ki = ai[k * n + j];
                        // Zero entries are skipped; this only saves work on sparse rows and does
                        // not change the result.
                        if (kr == 0 && ki == 0) continue;
                        ar[i * n + j] -= fr * kr - fi * ki;
                        ai[i * n + j] -= fr * ki + fi * kr;
                    }
                    double cbr = br[k], cbi = bi[k];
                    br[i] -= fr * cbr - fi * cbi;
                    bi[i] -= fr * cbi + fi * cbr;
                }
            }
            // Back substitution runs from the last row up, dividing by each diagonal through its
            // conjugate. A NaN result is reported as a failed solve.
            for (int k = n - 1; k >= 0; k--)
            {
                double sr = br[k], si = bi[k];
                for (int j = k + 1; j < n; j++)
                {
                    double vr = ar[k * n + j], vi = ai[k * n + j];
                    if (vr == 0 && vi == 0) continue;
                    sr -= vr * xr[j] - vi * xi[j];
                    si -= vr * xi[j] + vi * xr[j];
                }
                double dr = ar[k * n + k], di = ai[k * n + k];
                double d = dr * dr + di * di;
                xr[k] = (sr * dr + si * di) / d;
                xi[k] = (si * dr - sr * di) / d;
                if (double.IsNaN(xr[k])) return false;
            }
            return true;
        }
    }
}
