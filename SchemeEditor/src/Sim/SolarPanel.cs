/*
 * Computes the panel current from the light level and the terminal voltage at each evaluation,
 * using a diode saturation current derived from Isc and Voc.
 */
using System;

namespace SchemeEditor.Sim;

/// <summary>
/// Single-diode model of a silicon solar panel; the photocurrent scales with the ambient light.
/// </summary>
public sealed class SolarPanel : BehavioralElement
{
    public double Isc = 5.5;                          // Isc A
    public double Voc = 22.0;                         // Voc V
    private const double Ns = 36;
    private const double N = 1.3;
    public SolarPanel(int plus, int minus) { Pins = new[] { plus, minus }; }

    protected override void Eval(SimContext c, double[] v, double[] i)
    {
        double u = SimConst.Vt * Ns * N;                  // Ns*k*T/q
        // i0 makes the diode current equal Isc at Voc, so full light gives about Voc open-circuit;
        // u is about 1.20 V, so 22 V gives i0 of about 6e-8 A.
        double i0 = Isc / (Math.Exp(Voc / u) - 1);
        double iph = Isc * Math.Max(0, Math.Min(1, c.Env.Light));
        double vs = v[0] - v[1];
        double id = i0 * (Smooth.Exp(vs / u) - 1);
        double io = iph - id - vs / 500;
        i[0] = -io;
        i[1] = io;
    }

    public override double ReadCurrent(SimContext c) => -PinCurrents(c)[0];
    public override double ReadVoltage(SimContext c) => c.V(Pins[0]) - c.V(Pins[1]);
    public override double ReadPower(SimContext c) => -ReadVoltage(c) * ReadCurrent(c);
}
