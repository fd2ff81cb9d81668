/*
 * Turns a slider setting into a driven voltage. Value clamps and stores Position, and Eval maps it
 * linearly into the Lo..Hi fraction of the supply and drives OUT toward it through Rout.
 */
namespace SchemeEditor.Sim;

/// <summary>
/// Adjustable sensor output: drives a level between <see cref="Lo"/> and <see cref="Hi"/>
/// of its supply voltage, set by <see cref="Position"/> (0..1), through <see cref="Rout"/>.
/// Without supply the output is 0.
/// </summary>
public sealed class SensorOutput : BehavioralElement, IAdjustable
{
    public double Position = 0.5;   // 0..1
    public double Lo = 0.1, Hi = 0.9;
    public double Rout = 100.0;
    public string Caption = "уровень";

    public SensorOutput(int outp, int vcc, int gnd)
    {
        Pins = new[] { outp, vcc, gnd };
    }

    protected override void Eval(SimContext c, double[] v, double[] i)
    {
        double rail = v[1] - v[2];
        double run = Smooth.Step(rail, 1.5, 0.2);
        // E.g. a 5 V supply with Position 0.5 gives 5 × (0.1 + 0.8 × 0.5) = 2.5 V; run fades the
        // target out below about 1.5 V.
        double target = rail * (Lo + (Hi - Lo) * Position) * run;
        double io = (target - (v[0] - v[2])) / Rout;
        double src = Smooth.Pos(io, 1e-8);
        i[0] = -io; i[1] = src; i[2] = io - src;
    }

    public double Value
    {
        get => Position;
        set => Position = System.Math.Max(0, System.Math.Min(1, value));
    }

    public string AdjustCaption => Caption;
}
