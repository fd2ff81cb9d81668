/*
 * Dense linear system A·x = B rebuilt by stamping on every Newton iteration. Solve runs Gaussian
 * elimination with partial pivoting on private copies, so A and B keep their stamped values. Solve
 * reports failure when a pivot is effectively zero or a result is not finite.
 */
using System;

namespace SchemeEditor.Sim
{
    public sealed class SimMatrix
    {
        public readonly int Size;
        public readonly double[][] A;
        public readonly double[] B;

        private readonly double[][] _w;
        private readonly double[] _wb;
        private readonly int[] _nz;

        /// <summary>
        /// All buffers are allocated once; Clear zeroes A and B before each restamp.
        /// </summary>
        public SimMatrix(int size)
        {
            Size = size;
            A = new double[size][];
            _w = new double[size][];
            for (int i = 0; i < size; i++)
            {
                A[i] = new double[size];
                _w[i] = new double[size];
            }
            B = new double[size];
            _wb = new double[size];
            _nz = new int[size];
        }

        public void Clear()
        {
            for (int i = 0; i < Size; i++)
            {
                Array.Clear(A[i], 0, Size);
            }
            Array.Clear(B, 0, Size);
        }

        /// <summary>
        /// Both buffers are refilled on every call, so row swaps left in _w by an earlier solve do
        /// no harm.
        /// </summary>
        public bool Solve(double[] x)
        {
            int n = Size;
            for (int i = 0; i < n; i++)
            {
                Array.Copy(A[i], _w[i], n);
                _wb[i] = B[i];
            }
            double[][] w = _w;
            double[] wb = _wb;
            for (int k = 0; k < n; k++)
            {
                int piv = k;
                double best = Math.Abs(w[k][k]);
                for (int r = k + 1; r < n; r++)
                {
                    double v = Math.Abs(w[r][k]);
                    if (v > best)
                    {
                        best = v;
                        piv = r;
                    }
                }
                // A column with no usable pivot means the system is singular.
                if (best < 1e-300)
                {
                    return false;
                }
                // Swaps the row array references instead of their contents.
                if (piv != k)
                {
                    double[] tr = w[k];
                    w[k] = w[piv];
                    w[piv] = tr;
                    double tb = wb[k];
                    wb[k] = wb[piv];
                    wb[piv] = tb;
                }
                // Records the nonzero columns right of the pivot so that elimination only touches
                // them; stamped matrices are mostly zero.
                double[] pr = w[k];
                int cnt = 0;
                for (int c = k + 1; c < n; c++)
                {
                    if (pr[c] != 0.0)
                    {
                        _nz[cnt++] = c;
                    }
                }
                double inv = 1.0 / pr[k];
                double rhs = wb[k];
                for (int r = k + 1; r < n; r++)
                {
                    double[] row = w[r];
                    double f = row[k];
                    if (f == 0.0)
                    {
                        continue;
                    }
                    f *= inv;
                    // Writes an exact zero instead of the computed residue.
                    row[k] = 0.0;
                    for (int j = 0; j < cnt; j++)
                    {
                        int c = _nz[j];
                        row[c] -= f * pr[c];
                    }
                    wb[r] -= f * rhs;
                }
            }
            // Back substitution; the finiteness check catches overflow from tiny pivots.
            for (int i = n - 1; i >= 0; i--)
            {
                double[] row = w[i];
                double s = wb[i];
                for (int j = i + 1; j < n; j++)
                {
                    if (row[j] != 0.0)
                    {
                        s -= row[j] * x[j];
                    }
                }
                x[i] = s / row[i];
                if (double.IsNaN(x[i]) || double.IsInfinity(x[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
