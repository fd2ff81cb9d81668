/*
 * Models a load whose draw is set by Current and Power rather than by a resistance. Eval scales
 * both by smooth on-factors for the supply voltage and, when Control is wired, for the control
 * input. Working makes the same on/off decision as a hard comparison.
 */
using System;

namespace SchemeEditor.Sim;

/// <summary>
/// Load of a regulated device: it draws a constant current and/or constant power
/// while the voltage across it is above the minimum operating voltage, and nothing
/// below it. When a control input is connected, it switches the draw on and off.
/// </summary>
public sealed class PowerLoad : BehavioralElement
{
    public double Current;            // constant current above Vmin (0 - none)
    public double Power;              // constant power (W)
    public double Vmin = 2.5;         // minimum operating voltage
    public double Vmax = 1e9;         // maximum operating voltage
    public int Control = -1;          // power-enable input (-1 - none)
    public double ControlThreshold = 1.2;
    /// <summary>Polar device; when false the draw follows the sign of the voltage.</summary>
    public bool Polar = true;

    public PowerLoad(int plus, int minus)
    {
        // Pin 2 is the optional control input.
        Pins = new[] { plus, minus, 0 };
    }

    public override void Setup(SimCircuit c)
    {
        if (Control >= 0) Pins[2] = Control;
    }

    protected override void Eval(SimContext c, double[] v, double[] i)
    {
        double vv = v[0] - v[1];
        // A non-polar device works on the magnitude of the voltage.
        double vm = Polar ? vv : Math.Abs(vv);
        // Turn-on sits at 85 % of Vmin; e.g. Vmin 2.5 V switches around 2.125 V over a width of
        // 0.1 V.
        double r = Smooth.Step(vm, Vmin * 0.85, Math.Max(0.02, Vmin * 0.04));
        if (Control >= 0) r *= Smooth.Step(v[2] - v[1], ControlThreshold, 0.1);
        double io = Current * r;
        // Smooth.Max keeps the divisor near at least the turn-on voltage, so constant power stays
        // finite at low voltage; 1 W at 5 V adds 0.2 A.
        if (Power > 0) io += (Power / Smooth.Max(vm, Vmin * 0.85, 0.1)) * r;
        if (!Polar) io *= Math.Sign(vv);
        io += vv * 1e-6;                           // numerical leak (gmin)
        i[0] = io;
        i[1] = -io;
        i[2] = 0;
    }

    /// <summary>Whether the device runs at the current operating point.</summary>
    public bool Working(SimContext c)
    {
        double vw = c.V(Pins[0]) - c.V(Pins[1]);
        bool w = (Polar ? vw : Math.Abs(vw)) > Vmin * 0.85;
        if (Control >= 0) w &= c.V(Control) - c.V(Pins[1]) > ControlThreshold;
        return w;
    }

    public override double ReadCurrent(SimContext c) => PinCurrents(c)[0];
    public override double ReadVoltage(SimContext c) => c.V(Pins[0]) - c.V(Pins[1]);
}
