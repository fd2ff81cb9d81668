/*
 * Wraps a caller-supplied function F as a circuit element. Setup lays out the pins as inputs,
 * outputs, a supply slot and Ref. Eval measures every pin against Ref, calls F, and turns each
 * requested output value into a current through Rout. With a supply pin, the outputs and Iq fade
 * in as the supply rises; without one the block always runs and vs is passed as 0. Outputs are
 * zeroed before each call, so a null F pulls every output toward Ref.
 */
using System;

namespace SchemeEditor.Sim;

/// <summary>
/// General multi-input multi-output behavioural block defined by a C# function.
/// F receives the input voltages (relative to <see cref="Ref"/>) and the supply voltage,
/// and fills in the output voltages. Outputs are driven through <see cref="Rout"/>;
/// inputs draw current only through <see cref="InputResistance"/>.
/// </summary>
public sealed class FunctionBlock : BehavioralElement
{
    public int[] Inputs = System.Array.Empty<int>();
    public int[] Outputs = System.Array.Empty<int>();
    /// <summary>Optional supply pin; -1 = none (the block always runs).</summary>
    public int Supply = -1;
    public int Ref;
    public double Rout = 20.0;
    public double InputResistance = 1e7;
    /// <summary>Quiescent current drawn from the supply.</summary>
    public double Iq;
    public double MaxTimeStep = double.PositiveInfinity;

    /// <summary>F(context, inputVolts, supplyVolts, outputs).</summary>
    public Action<SimContext, double[], double, double[]>? F;

    private double[] _in = System.Array.Empty<double>(), _out = System.Array.Empty<double>();

    public override void Setup(SimCircuit c)
    {
        int nIn = Inputs.Length, nOut = Outputs.Length;
        Pins = new int[nIn + nOut + 2];
        int k = 0;
        foreach (int p in Inputs) Pins[k++] = p;
        foreach (int p in Outputs) Pins[k++] = p;
        // Node 0 fills the supply slot when no supply is wired. This keeps the pin count fixed at
        // inputs + outputs + 2, so Eval's indices stay valid.
        Pins[k++] = Supply > 0 ? Supply : 0;
        Pins[k] = Ref;
        _in = new double[nIn]; _out = new double[nOut];
    }

    protected override void Eval(SimContext c, double[] v, double[] i)
    {
        int nIn = Inputs.Length, nOut = Outputs.Length;
        double gnd = v[nIn + nOut + 1];
        double vs = Supply >= 0 ? v[nIn + nOut] - gnd : 0;
        for (int k = 0; k < nIn; k++) _in[k] = v[k] - gnd;
        for (int k = 0; k < nOut; k++) _out[k] = 0;
        // No supply, no operation.
        double run = Supply >= 0 ? Smooth.Step(vs, 1.0, 0.15) : 1.0;
        F?.Invoke(c, _in, vs, _out);
        double into = 0, outOverloadSum = 0;
        for (int k = 0; k < nIn; k++) i[k] = 0;
        for (int k = 0; k < nOut; k++)
        {
            // Positive io flows out of the output pin; e.g. Rout 20 Ω, wanted 5 V and actual 4.9 V
            // give 5 mA. The part counted as sourced (src) is billed to the supply pin when one
            // exists, and the rest to Ref, so the pin currents always sum to zero.
            double io = run * (_out[k] - (v[nIn + k] - gnd)) / Rout;
            i[nIn + k] = -io;
            double src = Smooth.Pos(io, 1e-7);
            into += src;
            outOverloadSum += io - src;
        }
        double iq = Iq * run;
        if (Supply >= 0)
        {
            i[nIn + nOut] = iq + into;
            i[nIn + nOut + 1] = -iq + outOverloadSum;
        }
        else
        {
            i[nIn + nOut] = 0;
            i[nIn + nOut + 1] = into + outOverloadSum;
        }
    }

    protected override void StampExtra(SimContext c)
    {
        foreach (int p in Inputs) c.G(p, Ref, 1.0 / InputResistance);
    }

    public override double MaxStep => MaxTimeStep;

    public override double ReadCurrent(SimContext c) => Supply >= 0 ? PinCurrents(c)[Inputs.Length + Outputs.Length] : 0;
    public override double ReadVoltage(SimContext c) => Supply >= 0 ? c.V(Supply) - c.V(Ref) : 0;
}
