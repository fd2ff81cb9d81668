/*
 * Models the timer as a three-resistor divider added in Setup plus a behavioural core. Next
 * decides the flip-flop state from the comparator pins, CommitEvent stores it in Q, and Eval
 * drives the output stage and the discharge pin from Q. Q changes only through CommitEvent, so
 * Eval sees a fixed state between events.
 */
using System;

namespace SchemeEditor.Sim;

/// <summary>
/// The 555 timer (NE555 class). Three internal 5 kΩ resistors set the threshold
/// and trigger comparator levels (2/3 and 1/3 of the supply); an RS flip-flop drives
/// the output stage and the discharge transistor.
/// </summary>
public sealed class Timer555 : BehavioralElement
{
    public int Vcc, Gnd, Trig, Thr, Cv, Rst, OutPin, Dis;
    public bool Cmos;
    public double MinSupply = 4.5, MaxSupply = 16.0;
    /// <summary>RESET floating is held high by its internal pull-up.</summary>
    public bool ResetFloating;

    public bool Q;
    private int _mid;

    public Timer555(int vcc, int gnd, int trig, int thr, int cv, int rst, int outp, int dis)
    {
        Vcc = vcc; Gnd = gnd; Trig = trig; Thr = thr;
        Cv = cv; Rst = rst; OutPin = outp; Dis = dis;
    }

    public override void Setup(SimCircuit c)
    {
        // The divider Vcc–Cv–_mid–Gnd puts Cv at 2/3 and _mid at 1/3 of the supply; e.g. 9 V gives
        // 6 V and 3 V.
        _mid = c.AddNode(Name + "#mid");
        Pins = new[] { Vcc, Gnd, Trig, Thr, Cv, Rst, OutPin, Dis, _mid };
        Add(c, new Resistor(Vcc, Cv, 5000));
        Add(c, new Resistor(Cv, _mid, 5000));
        Add(c, new Resistor(_mid, Gnd, 5000));
    }

    private void Add(SimCircuit c, SimElement e)
    { e.Name = Name + "#div"; e.Owner = Owner; e.Parent = this; c.Add(e); }

    protected override void Eval(SimContext ctx, double[] v, double[] i)
    {
        double vs = v[0] - v[1];
        double run = Smooth.Step(vs, 1.5, 0.2);
        // A bipolar part's high level sits 1.5 V below the supply, so 9 V gives a 7.5 V target
        // through 8 Ω; CMOS reaches the full supply through 25 Ω.
        double lev = Cmos ? vs : Math.Max(0, vs - 1.5);
        double target = Q ? lev : 0.05;
        double r = Cmos ? 25 : 8;
        double io = run * (target - (v[6] - v[1])) / r;
        io = Smooth.Limit(io, 0.2, 0.05);
        // While Q is low, the discharge pin sinks through 10 Ω into Gnd. The assignments below
        // keep all pin currents summing to zero.
        double srcL = Q ? 0 : run * (v[7] - v[1]) / 10;
        srcL = Smooth.Limit(srcL, 0.1, 0.05);
        double iq = run * (Cmos ? 100e-6 : 600e-6 * Math.Max(0, vs));
        double srcOut = Smooth.Pos(io, 1e-7);
        // Pin order: Vcc, Gnd, Trig, Thr, Cv, Rst, OutPin, Dis, _mid
        for (int k = 0; k < 9; k++) i[k] = 0;
        i[6] = -io;
        i[7] = srcL;
        i[0] = iq + srcOut;
        i[1] = -iq + (io - srcOut) - srcL;
    }

    protected override void StampExtra(SimContext c)
    {
        c.G(Trig, Gnd, 1e-9);
        c.G(Thr, Gnd, 1e-9);
        if (!ResetFloating) c.G(Rst, Gnd, 1e-9);
        c.G(Dis, Gnd, 1e-9);
    }

    /// <summary>RS flip-flop of the NE555.</summary>
    private bool Next(SimContext c)
    {
        double gnd = c.V(Gnd);
        bool supply = c.V(Vcc) - gnd >= 1.5;
        // Priority runs: too little supply, then a low RESET, then the trigger below 1/3 supply
        // (sets), then the threshold above 2/3 (clears); otherwise Q is held.
        if (!supply) return false;
        if (!ResetFloating && c.V(Rst) - gnd < 0.7) return false;
        if (c.V(Trig) < c.V(_mid)) return true;
        if (c.V(Thr) > c.V(Cv)) return false;
        return Q;
    }

    protected override bool Pure => true;
    protected override int StateKey => Q ? 1 : 0;

    public override bool EventPending(SimContext c) => Next(c) != Q;

    public override bool CommitEvent(SimContext c)
    {
        bool q = Next(c);
        if (q == Q) return false;
        Q = q;
        return true;
    }

    public override double ReadCurrent(SimContext c) => PinCurrents(c)[0];
    public override double ReadVoltage(SimContext c) => c.V(Vcc) - c.V(Gnd);
    /// <summary>Power dissipated in the timer.</summary>
    public override double ReadPower(SimContext c)
    {
        var i = PinCurrents(c);
        double p = 0;
        for (int k = 0; k < 8; k++) p += c.V(Pins[k]) * i[k];
        return p;
    }
}
