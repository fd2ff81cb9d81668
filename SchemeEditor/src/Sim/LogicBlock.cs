/*
 * Simulates a digital block as discrete events. ReadInputs turns pin voltages into booleans with
 * hysteresis against the input rail. Compute evaluates the chosen kind from those levels, the
 * previously committed levels and the integer _state. The solver calls EventPending to probe and
 * CommitEvent to latch. Out, _in and _state change only in Setup and CommitEvent, so edge
 * detection always compares against the last committed input levels.
 */
using System;

namespace SchemeEditor.Sim;

/// <summary>Primitive digital element family.</summary>
public enum LogicKind
{
    And, Or, Not, Nand, Nor, Xor, Xnor, Buffer, Buffer3, Isolator, SchmittInv,
    /// <summary>Rising-edge D flip-flop (inputs: D, CLK, RESET, SET; outputs: Q, Q̅).</summary>
    DFlipFlop,
    /// <summary>JK flip-flop (inputs: J, CLK, K, RESET).</summary>
    JKFlipFlop,
    /// <summary>T flip-flop (inputs: T, CLK; outputs Q, Q̅).</summary>
    TFlipFlop,
    /// <summary>RS flip-flop.</summary>
    RSFlipFlop,
    /// <summary>Synchronous 4-bit up counter (inputs: CLK, RESET, EN).</summary>
    Counter,
    /// <summary>Decade (mod-10) counter.</summary>
    DecadeCounter,
    /// <summary>Serial-in parallel-out 4-bit shift register (D, CLK, RESET).</summary>
    ShiftRegister,
    /// <summary>4-bit D register (inputs: D0-D3, CLK).</summary>
    Register,
    /// <summary>1-of-4 decoder (outputs Y0-Y3 active high).</summary>
    Decoder,
    /// <summary>1-to-4 demultiplexer (inputs D,A1,A0; outputs Y0-Y3).</summary>
    Demux,
    /// <summary>4-to-1 multiplexer (inputs D0-D3,A1,A0; output Y).</summary>
    Mux,
    /// <summary>4-to-2 priority encoder.</summary>
    Encoder,
    /// <summary>1-bit full adder (inputs A, B, Cin; outputs S, Cout).</summary>
    Adder,
    /// <summary>1-bit comparator (three outputs).</summary>
    Comparator,
    /// <summary>1-bit ALU: inputs A, B, S0, S1; outputs F, Cout (AND, OR, XOR, ADD).</summary>
    Alu
}

/// <summary>
/// Behavioural digital block: combinational gates and edge-triggered sequential
/// blocks (flip-flops, counters, registers, shift registers), decoders and simple
/// arithmetic. Inputs draw only a tiny leakage; the outputs change through discrete
/// events committed by the solver.
/// </summary>
public sealed class LogicBlock : BehavioralElement
{
    public LogicKind Kind;
    public int[] Inputs = Array.Empty<int>();
    public int[] Outputs = Array.Empty<int>();
    public int Vdd = -1;
    public int Gnd;
    /// <summary>Separate input logic rail; -1 uses <see cref="Vdd"/>.</summary>
    public int InVdd = -1;
    /// <summary>Separate input logic reference; -1 uses <see cref="Gnd"/>.</summary>
    public int InGnd = -1;
    public double Rout = 50.0;
    /// <summary>Quiescent supply current of the whole block.</summary>
    public double Iq = 20e-6;

    /// <summary>
    /// Unconnected-input defaults for real IC control pins such as active-low clear/set.
    /// </summary>
    public bool[] InputFloating = Array.Empty<bool>();

    /// <summary>Current digital outputs.</summary>
    public bool[] Out = Array.Empty<bool>();
    private bool[] _in = Array.Empty<bool>();
    /// <summary>
    /// Holds Q in bit 0 for flip-flops, and the 4-bit value for counters, the shift register and
    /// the register; combinational kinds leave it unchanged.
    /// </summary>
    private int _state;
    /// <summary>Scratch buffer reused by the steady-state change probe.</summary>
    private bool[] _tmpIn = Array.Empty<bool>(), _tmpOut = Array.Empty<bool>();

    public override void Setup(SimCircuit c)
    {
        int nIn = Inputs.Length;
        int nOut = Outputs.Length;
        // Pin order is inputs, outputs, Vdd, Gnd, InVdd, InGnd; Supply and InSupply index v by
        // this order, and unwired rails (0 or less) put node 0 in their slot.
        Pins = new int[nIn + nOut + 4];
        for (int k = 0; k < nIn; k++) Pins[k] = Inputs[k];
        for (int k = 0; k < nOut; k++) Pins[nIn + k] = Outputs[k];
        Pins[nIn + nOut] = Vdd > 0 ? Vdd : 0;
        Pins[nIn + nOut + 1] = Gnd;
        Pins[nIn + nOut + 2] = InVdd > 0 ? InVdd : 0;
        Pins[nIn + nOut + 3] = InGnd > 0 ? InGnd : 0;
        Out = new bool[nOut];
        _in = new bool[nIn];
        _tmpIn = new bool[nIn];
        _tmpOut = new bool[nOut];
        // A length mismatch replaces the floating flags with a fresh all-false array, so every
        // input is then read from its pin.
        if (InputFloating.Length != nIn) InputFloating = new bool[nIn];
        // Passing _in as both the current and the previous levels means no edge can be seen here.
        // With all inputs low, a Not or Nand block starts with its output high.
        Compute(_in, _in, _state, Out, out _state);
    }

    private double Supply(SimContext c, double[] v, out double gnd)
    {
        int nIn = Inputs.Length, nOut = Outputs.Length;
        gnd = v[nIn + nOut + 1];
        // Without a Vdd pin, the logic supply comes from the environment setting.
        return Vdd > 0 ? v[nIn + nOut] - gnd : c.Env.LogicSupply;
    }

    /// <summary>
    /// Input switching is referenced to the separate input rail when it is wired;
    /// otherwise to the output supply.
    /// </summary>
    private double InSupply(SimContext c, double[] v, out double gnd)
    {
        int nIn = Inputs.Length, nOut = Outputs.Length;
        if (InVdd > 0)
        {
            gnd = v[nIn + nOut + 3];
            return v[nIn + nOut + 2] - gnd;
        }
        return Supply(c, v, out gnd);
    }

    /// <summary>
    /// Drives each output toward its committed level through Rout, powered from the supply; an
    /// unpowered block drives nothing. Inputs draw nothing here (StampExtra adds their leak). The
    /// sourced output current and Iq come from Vdd, the sunk current goes to Gnd.
    /// </summary>
    protected override void Eval(SimContext c, double[] v, double[] i)
    {
        int nIn = Inputs.Length, nOut = Outputs.Length;
        double gnd, vs = Supply(c, v, out gnd);
        double run = Smooth.Step(vs, 1.0, 0.15);
        for (int k = 0; k < nIn; k++) i[k] = 0;
        double sourced = 0, sunk = 0;
        for (int k = 0; k < nOut; k++)
        {
            // Positive io flows out of the output pin.
            double target = Out[k] ? vs : 0;
            double io = run * (target - (v[nIn + k] - gnd)) / Rout;
            i[nIn + k] = -io;
            double src = Smooth.Pos(io, 1e-8);
            sourced += src;
            sunk += io - src;
        }
        i[nIn + nOut] = Iq * run + sourced;
        i[nIn + nOut + 1] = -Iq * run + sunk;
        i[nIn + nOut + 2] = 0;
        i[nIn + nOut + 3] = 0;
    }

    protected override void StampExtra(SimContext c)
    {
        // Inputs draw (essentially) nothing; tiny conductance for floating nodes.
        foreach (int p in Inputs) c.G(p, Gnd, 1e-9);
    }

    private void ReadInputs(SimContext c, bool[] dst)
    {
        int nIn = Inputs.Length;
        var p = new double[Pins.Length];
        for (int k = 0; k < Pins.Length; k++) p[k] = c.V(Pins[k]);
        double gnd, vdd = InSupply(c, p, out gnd);
        // Thresholds sit at half the input rail, moved by the hysteresis away from the present
        // level. With 5 V, a gate input rises above 2.7 V and falls below 2.3 V; a Schmitt
        // inverter uses 3.25 V and 1.75 V.
        double hyst = Kind == LogicKind.SchmittInv ? 0.15 : 0.04;
        for (int k = 0; k < nIn; k++)
        {
            if (InputFloating[k])
            {
                dst[k] = DefaultFloating(k);
                continue;
            }
            // Math.Max guards the division when the rail is near zero. _in is the last committed
            // level, so probed levels never shift the thresholds.
            double f = (p[k] - gnd) / Math.Max(0.5, vdd);
            dst[k] = _in[k] ? f > 0.5 - hyst : f > 0.5 + hyst;
        }
    }

    /// <summary>
    /// Unconnected control pins read high for counter input 2 (EN), decoder input 3 (EN) and
    /// Buffer3 input 1. Every unconnected And/Nand input also reads high, so it does not force the
    /// result; all other inputs read low.
    /// </summary>
    private bool DefaultFloating(int k) => Kind switch
    {
        LogicKind.Counter => k == 2,
        LogicKind.Decoder => k == 3,
        LogicKind.Buffer3 => k == 1,
        LogicKind.And or LogicKind.Nand => true,
        _ => false
    };

    /// <summary>
    /// Packs count booleans starting at from into an integer, the first one as bit 0, stopping at
    /// the array end; e.g. {true, false, true} gives 5.
    /// </summary>
    private static int Bits(bool[] a, int from, int count)
    {
        int v = 0;
        for (int k = 0; k < count && from + k < a.Length; k++) if (a[from + k]) v |= 1 << k;
        return v;
    }

    /// <summary>
    /// Writes the low count bits of value back, bit 0 first, and drops any bits that fall past the
    /// end of o.
    /// </summary>
    private static void SetBits(bool[] o, int from, int count, int value)
    {
        for (int k = 0; k < count && from + k < o.Length; k++) o[from + k] = ((value >> k) & 1) != 0;
    }

    /// <summary>
    /// A rising edge needs the input high now and low at the last commit; an index past the inputs
    /// never rises.
    /// </summary>
    private static bool Rise(bool[] now, bool[] prev, int k) => k < now.Length && now[k] && !prev[k];

    /// <summary>Logic function over the current input levels.</summary>
    private void Compute(bool[] now, bool[] prev, int state, bool[] o, out int newState)
    {
        newState = state;
        int nIn = now.Length;
        switch (Kind)
        {
            case LogicKind.And:
            case LogicKind.Nand:
                bool all = true; foreach (bool b in now) all &= b;
                if (o.Length > 0) o[0] = Kind == LogicKind.And ? all : !all;
                break;
            case LogicKind.Or:
            case LogicKind.Nor:
                bool any = false; foreach (bool b in now) any |= b;
                if (o.Length > 0) o[0] = Kind == LogicKind.Or ? any : !any;
                break;
            case LogicKind.Xor:
            case LogicKind.Xnor:
                bool x = false; foreach (bool b in now) x ^= b;
                if (o.Length > 0) o[0] = Kind == LogicKind.Xor ? x : !x;
                break;
            case LogicKind.Not:
            case LogicKind.SchmittInv:
                if (o.Length > 0) o[0] = nIn <= 0 || !now[0];
                break;
            case LogicKind.Buffer:
            case LogicKind.Buffer3:
            case LogicKind.Isolator:
                if (o.Length > 0) o[0] = nIn > 0 && now[0];
                break;
            case LogicKind.DFlipFlop:
            {
                // In: D CLK RESET SET; Out Q Q̅. Edge-triggered with async set/reset.
                bool q = (state & 1) != 0;
                // RESET is tested before SET, and both override the clock; with neither active, Q
                // takes D only on a rising CLK.
                bool rst = nIn > 2 && now[2], set = nIn > 3 && now[3];
                if (rst) q = false;
                else if (set) q = true;
                else if (Rise(now, prev, 1)) q = now[0];
                newState = q ? 1 : 0;
                SetQ(o, q); break;
            }
            case LogicKind.JKFlipFlop:
            {
                // In: J CLK K RESET; Out Q Q̅.
                bool q = (state & 1) != 0;
                if (nIn > 3 && now[3]) q = false;
                else if (Rise(now, prev, 1))
                {
                    bool j = now[0], k = nIn > 2 && now[2];
                    // On a rising clock, J and K both high toggles, J alone sets, K alone clears
                    // and neither holds; RESET at input 3 wins over the clock.
                    if (j && k) q = !q;
                    else if (j) q = true;
                    else if (k) q = false;
                }
                newState = q ? 1 : 0;
                SetQ(o, q); break;
            }
            case LogicKind.TFlipFlop:
            {
                // In: T CLK; Out Q Q̅.
                bool q = (state & 1) != 0;
                if (Rise(now, prev, 1) && now[0]) q = !q;
                newState = q ? 1 : 0;
                SetQ(o, q); break;
            }
            case LogicKind.RSFlipFlop:
            {
                // In: S R; Out Q Q̅.
                bool q = (state & 1) != 0;
                // Level-triggered with no clock: R wins when both inputs are high, and both low
                // holds Q.
                if (nIn > 1 && now[1]) q = false;     // R
                else if (now[0]) q = true;            // S
                newState = q ? 1 : 0;
                SetQ(o, q); break;
            }
            case LogicKind.Counter:
            {
                // In: CLK RESET EN; Out: 4-bit count.
                int s = state;
                // RESET acts at once, without waiting for a clock edge. Counting needs a rising
                // CLK and EN high or unwired, and 15 + 1 wraps to 0 through the mask.
                if (nIn > 1 && now[1]) s = 0;
                else if (Rise(now, prev, 0)) { if (nIn < 3 || now[2]) s = (s + 1) & 0xF; }
                newState = s;
                SetBits(o, 0, 4, s); break;
            }
            case LogicKind.DecadeCounter:
            {
                int s = state;
                if (nIn > 1 && now[1]) s = 0;
                else if (Rise(now, prev, 0)) s = (s + 1) % 10;
                newState = s;
                SetBits(o, 0, 4, s); break;
            }
            case LogicKind.ShiftRegister:
            {
                // In: D CLK RESET; Out S0-S3, shifting toward S3.
                int s = state;
                if (nIn > 2 && now[2]) s = 0;
                else if (Rise(now, prev, 1)) s = ((s << 1) | (now[0] ? 1 : 0)) & 0xF;
                newState = s;
                SetBits(o, 0, 4, s); break;
            }
            case LogicKind.Register:
            {
                // In: D1-D4 CLK; Out R1-R4.
                int s = state;
                // CLK is input 4; on its rising edge D0 to D3 are captured, with D0 as bit 0.
                if (Rise(now, prev, 4)) s = Bits(now, 0, 4);
                newState = s;
                SetBits(o, 0, 4, s); break;
            }
            case LogicKind.Decoder:
            {
                // Out Y1-Y4 active high. Missing EN reads as enabled.
                int sel = Bits(now, 0, 2);
                bool en = nIn < 4 || now[3];
                for (int k = 0; k < o.Length; k++) o[k] = en && k == sel;
                break;
            }
            case LogicKind.Demux:
            {
                // In: D A1 A0; Out Y1-Y4 active high.
                int sel = Bits(now, 1, 2);
                for (int k = 0; k < o.Length; k++) o[k] = now[0] && k == sel;
                break;
            }
            case LogicKind.Mux:
            {
                // In: D1-D4 A1 A0; single selected output.
                int sel = Bits(now, 4, 2);
                if (o.Length > 0) o[0] = sel < nIn && now[sel];
                break;
            }
            case LogicKind.Encoder:
            {
                int max = 0;
                // The highest-numbered high input among the first four wins; no high input also
                // gives 0.
                for (int k = 0; k < Math.Min(4, nIn); k++) if (now[k]) max = k;
                SetBits(o, 0, 2, max);
                break;
            }
            case LogicKind.Adder:
            {
                // In: A B Cin; Out S Cout.
                int sum = (now[0] ? 1 : 0) + (nIn > 1 && now[1] ? 1 : 0) + (nIn > 2 && now[2] ? 1 : 0);
                SetBits(o, 0, 2, sum);
                break;
            }
            case LogicKind.Comparator:
            {
                // In: A B; Out: A > B, A = B, A < B.
                bool a0 = now[0];
                bool b0 = nIn > 1 && now[1];
                if (o.Length > 0) o[0] = a0 && !b0;
                if (o.Length > 1) o[1] = a0 == b0;
                if (o.Length > 2) o[2] = !a0 && b0;
                break;
            }
            case LogicKind.Alu:
            {
                // In: A B S0 S1; Out F Cout.
                bool a0 = now[0], b0 = nIn > 1 && now[1];
                // S0 (input 2) is the low select bit: 0 selects AND, 1 OR, 2 XOR, and 3 a half add
                // with the carry on Cout.
                int s = Bits(now, 2, 2);
                bool f, cout = false;
                switch (s)
                {
                    case 0: f = a0 & b0; break;
                    case 1: f = a0 | b0; break;
                    case 2: f = a0 ^ b0; break;
                    default: f = a0 ^ b0; cout = a0 & b0; break;
                }
                if (o.Length > 0) o[0] = f;
                if (o.Length > 1) o[1] = cout;
                break;
            }
        }
    }

    private static void SetQ(bool[] o, bool q)
    {
        if (o.Length > 0) o[0] = q;
        if (o.Length > 1) o[1] = !q;
    }

    /// <summary>Whether the current inputs would change the outputs.</summary>
    public override bool EventPending(SimContext c)
    {
        // Probes with the scratch buffers and discards the new state, so nothing committed
        // changes; only an output difference counts as pending.
        ReadInputs(c, _tmpIn);
        Compute(_tmpIn, _in, _state, _tmpOut, out _);
        for (int k = 0; k < Out.Length; k++) if (_tmpOut[k] != Out[k]) return true;
        return false;
    }

    /// <summary>Commit the pending digital change.</summary>
    public override bool CommitEvent(SimContext c)
    {
        ReadInputs(c, _tmpIn);
        Compute(_tmpIn, _in, _state, _tmpOut, out int ns);
        bool changed = false;
        for (int k = 0; k < Out.Length; k++)
        {
            if (_tmpOut[k] != Out[k]) changed = true;
            Out[k] = _tmpOut[k];
        }
        // Stored levels become the reference for the next edge test, and the new state is kept
        // even when no output changed.
        Array.Copy(_tmpIn, _in, _in.Length);
        _state = ns;
        return changed;
    }

    // Supply current and voltage of the block.
    public override double ReadCurrent(SimContext c) => Vdd > 0 ? PinCurrents(c)[Inputs.Length + Outputs.Length] : 0;
    public override double ReadVoltage(SimContext c) => Vdd > 0 ? c.V(Vdd) - c.V(Gnd) : c.Env.LogicSupply;
}
