/*
 * Models a user-switchable pin. Mode picks Hi-Z, low or high, Eval turns it into pin currents, and
 * Level reads the pin back as a logic level. State and StateName expose the mode to a switch
 * control, folding it to two states when TwoState is set.
 */
using System;

namespace SchemeEditor.Sim;

/// <summary>
/// Switchable output pin modelled as a push-pull output stage: OUT is driven
/// through <see cref="Rout"/> and the current it sources is taken from the supply rail.
/// Modes: 0 = ‘Hi-Z’ (no current), 1 = low (OUT - ground), 2 = high
/// (OUT - supply). With TwoState, only low and high are available, shown as ‘0’ and ‘1’.
/// </summary>
public sealed class DrivenOutput : BehavioralElement, ISwitchable
{
    public int OutPin, Rail, Gnd;
    public double Rout = 50.0;
    /// <summary>Mode: 0 = Hi-Z, 1 = low, 2 = high.</summary>
    public int Mode;
    public bool TwoState;

    public DrivenOutput(int outp, int rail, int gnd)
    {
        OutPin = outp; Rail = rail; Gnd = gnd;
        Pins = new[] { outp, rail, gnd };
    }

    protected override void Eval(SimContext c, double[] v, double[] i)
    {
        if (Mode == 0)
        {
            double ileak = (v[0] - v[2]) * 1e-8;
            i[0] = ileak; i[1] = 0; i[2] = -ileak;
            return;
        }
        double rail = v[1] - v[2];
        double target = (Mode == 2 ? rail : 0) - (v[0] - v[2]);
        double io = target / Rout;
        // Drive current is limited to around 40 mA. Sourced current comes from Rail and the
        // remainder returns through Gnd, so the three currents sum to zero.
        io = Smooth.Limit(io, 0.04, 0.05);
        double src = Smooth.Pos(io, 1e-8);
        double il = -io;
        i[0] = il; i[1] = src; i[2] = -il - src;
    }

    public bool Level(SimContext c)
    {
        double rail = c.V(Rail) - c.V(Gnd);
        // The threshold is half the rail but at least 0.8 V; a 5 V rail gives 2.5 V.
        return c.V(OutPin) - c.V(Gnd) > Math.Max(0.8, rail / 2);
    }

    public int State
    {
        get => TwoState ? (Mode == 2 ? 1 : 0) : Mode;
        // With TwoState, any nonzero value selects high and zero selects low, so Hi-Z is
        // unreachable; otherwise values are clamped to 0..2.
        set => Mode = TwoState ? (value != 0 ? 2 : 1) : Math.Max(0, Math.Min(2, value));
    }
    public int StateCount => TwoState ? 2 : 3;
    public bool Momentary => false;

    public string StateName(int s) => TwoState
        ? (s == 0 ? "0" : "1")
        : (s == 1 ? "выход 0" : s == 0 ? "вход" : "выход 1");

    public override double ReadCurrent(SimContext c) => -PinCurrents(c)[0];
    public override double ReadVoltage(SimContext c) => c.V(OutPin) - c.V(Gnd);
}
