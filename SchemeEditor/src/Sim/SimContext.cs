/*
 * Holds the state that every element shares while the engine builds and solves the modified nodal
 * equations: the matrix, the current and previous solution vectors, the mode, the time, the step
 * and the continuation settings, along with the bench conditions. Nodes are numbered from 1, and 0
 * is ground; node k maps to row k-1, and branch unknowns follow the node unknowns starting at
 * NodeUnknowns. Elements call the stamping helpers from their Stamp method, and every helper drops
 * terms that touch ground, so the reference node never gets a row.
 */
using SchemeEditor;

namespace SchemeEditor.Sim
{
    public sealed class SimContext
    {
        public SimCircuit Circuit;
        public SimMatrix M;
        public double[] X;
        public double[] XPrev;
        public SimMode Mode;

        public double Time;
        public double Dt;
        public double Gmin = 1e-12;
        public double SourceScale = 1.0;
        public bool Trap;
        public bool Limited;
        public int Iteration;
        public int NodeUnknowns;

        public BenchEnvironment Env = new BenchEnvironment();

        public bool IsDc
        {
            get { return Mode == SimMode.Dc; }
        }

        /// <summary>
        /// Ground always reads 0 V, and node k reads X[k-1].
        /// </summary>
        public double V(int node)
        {
            return node > 0 ? X[node - 1] : 0.0;
        }

        public double VPrev(int node)
        {
            return node > 0 ? XPrev[node - 1] : 0.0;
        }

        /// <summary>
        /// Gives the matrix row and column of a branch unknown: branch 0 maps to index
        /// NodeUnknowns, which is the first slot after all the node voltages.
        /// </summary>
        public int Br(int branch)
        {
            return NodeUnknowns + branch;
        }

        public double I(int branch)
        {
            return X[NodeUnknowns + branch];
        }

        public double IPrev(int branch)
        {
            return XPrev[NodeUnknowns + branch];
        }

        /// <summary>
        /// Stamps conductance g between a and b as +g on both diagonals and -g on both
        /// off-diagonals, and skips any entry on the ground side; for example, G(1, 0, g) only adds
        /// g to A[0][0].
        /// </summary>
        public void G(int a, int b, double g)
        {
            double[][] A = M.A;
            if (a > 0)
            {
                A[a - 1][a - 1] += g;
            }
            if (b > 0)
            {
                A[b - 1][b - 1] += g;
            }
            if (a > 0 && b > 0)
            {
                A[a - 1][b - 1] -= g;
                A[b - 1][a - 1] -= g;
            }
        }

        /// <summary>
        /// Draws current i out of node a and pushes it into node b through the element, which is
        /// why a's right-hand side drops and b's rises.
        /// </summary>
        public void Current(int a, int b, double i)
        {
            if (a > 0)
            {
                M.B[a - 1] -= i;
            }
            if (b > 0)
            {
                M.B[b - 1] += i;
            }
        }

        public void Add(int rowNode, int colNode, double v)
        {
            if (rowNode > 0 && colNode > 0)
            {
                M.A[rowNode - 1][colNode - 1] += v;
            }
        }

        /// <summary>
        /// Stamps a current g*(V(c) - V(d)) that leaves a and enters b; any ground pin simply loses
        /// its entries through Add.
        /// </summary>
        public void Vccs(int a, int b, int c, int d, double g)
        {
            Add(a, c, g);
            Add(a, d, -g);
            Add(b, c, -g);
            Add(b, d, g);
        }

        public void VoltageSource(int a, int b, int br, double v, double r)
        {
            int row = NodeUnknowns + br;
            double[][] A = M.A;
            if (a > 0)
            {
                A[a - 1][row] += 1.0;
                A[row][a - 1] += 1.0;
            }
            if (b > 0)
            {
                A[b - 1][row] -= 1.0;
                A[row][b - 1] -= 1.0;
            }
            A[row][row] -= r;
            M.B[row] += v;
        }

        public void Linearized(int[] nodes, double[] I, double[,] J, double[] v0)
        {
            int n = nodes.Length;
            for (int i = 0; i < n; i++)
            {
                int row = nodes[i];
                if (row <= 0)
                {
                    continue;
                }
                double rhs = I[i];
                for (int j = 0; j < n; j++)
                {
                    double g = J[i, j];
                    if (g == 0.0)
                    {
                        continue;
                    }
                    rhs -= g * v0[j];
                    int col = nodes[j];
                    if (col > 0)
                    {
                        M.A[row - 1][col - 1] += g;
                    }
                }
                M.B[row - 1] -= rhs;
            }
        }
    }

    /// <summary>
    /// Values that elements may read to model their surroundings; the defaults below are the
    /// starting conditions of the bench.
    /// </summary>
    public sealed class BenchEnvironment
    {
        public bool Touching;

        public double Light = 0.5;

        public double TemperatureC = 25.0;

        public double LogicSupply = 5.0;

        public double AntennaCarrierHz = 1e6;

        public double AntennaAmplitude = 0.05;

        public double AntennaModHz = 1e3;

        public double AntennaModDepth = 0.5;

        public double MicToneHz = 1e3;

        public double MicLevel = 0.05;

        public double SkinOhms = 3e5;

        public double HeartRate = 60.0;

        public double Co2Ppm = 600.0;

        public double TvocPpb = 100.0;

        public double HumidityPercent = 45.0;

        public readonly System.Collections.Generic.Dictionary<string, double> SupplyOverrides =
            new System.Collections.Generic.Dictionary<string, double>();
    }
}
