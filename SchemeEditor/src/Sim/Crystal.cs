/*
 * Builds composite elements from standard parts. Crystal, Antenna and EcgSource add internal nodes
 * and sub-elements in Setup and stamp nothing themselves. ScaledWave and EcgWave supply
 * time-varying values to the voltage sources, and TouchPlate stamps a single resistance chosen
 * from the environment.
 */
using System;

namespace SchemeEditor.Sim;

/// <summary>
/// Equivalent circuit of a quartz crystal: Lm/Cm/Rm in series with a static
/// C0 in parallel.
/// </summary>
public sealed class Crystal : SimElement
{
    public int A, B;
    public double Freq = 8e6;
    public double Cm = 20e-15;
    public double Rm = 40;
    public double C0 = 5e-12;
    private Inductor? _l;

    public Crystal(int a, int b, double f) { A = a; B = b; Freq = f; }

    public override void Setup(SimCircuit c)
    {
        int a = c.AddNode(Name + "#q1");
        int b = c.AddNode(Name + "#q2");
        // Lm is chosen so that Lm and Cm resonate at Freq; 8 MHz with 20 fF gives about 19.8 mH.
        double l = 1 / (Math.Pow(2 * Math.PI * Freq, 2) * Cm);
        _l = new Inductor(A, a, l, 0);
        // The chain A–Lm–q1–Cm–q2–Rm–B forms the motional branch, and C0 sits directly across A
        // and B.
        foreach (SimElement x in new SimElement[] { _l, new Capacitor(a, b, Cm), new Resistor(b, B, Rm), new Capacitor(A, B, C0) })
        { x.Name = Name + "#q"; x.Owner = Owner; x.Parent = this; c.Add(x); }
    }
    public override void Stamp(SimContext c) { }
    /// <summary>
    /// Allows thirty steps per resonant period, about 4.2 ns at 8 MHz.
    /// </summary>
    public override double MaxStep => 1 / (Freq * 30);
    public override double ReadCurrent(SimContext c) => _l?.ReadCurrent(c) ?? 0;
    public override double ReadVoltage(SimContext c) => c.V(A) - c.V(B);
}

/// <summary>
/// Antenna: an EMF source of the broadcast AM signal, scaled by <see cref="Gain"/>,
/// behind the radiation resistance <see cref="Rant"/>.
/// </summary>
public sealed class Antenna : SimElement
{
    public int Pin;
    public double Rant = 300;
    public double Gain = 1.0;
    private VoltageSourceElement? _src;

    public Antenna(int pin) { Pin = pin; }

    public override void Setup(SimCircuit c)
    {
        int emf = c.AddNode(Name + "#emf");
        // The EMF is referenced to node 0 and reaches Pin only through Rant.
        _src = new VoltageSourceElement(emf, 0, new ScaledWave(new AmWave(), Gain), 0);
        var r = new Resistor(emf, Pin, Rant);
        foreach (SimElement x in new SimElement[] { _src, r })
        { x.Name = Name + "#ant"; x.Owner = Owner; x.Parent = this; c.Add(x); }
    }
    public override void Stamp(SimContext c) { }
    public override double ReadCurrent(SimContext c) => _src?.Delivered(c) ?? 0;
    public override double ReadVoltage(SimContext c) => c.V(Pin);
}

/// <summary>Signal multiplied by a factor (antenna response).</summary>
public sealed class ScaledWave : Waveform
{
    private readonly Waveform _w;
    private readonly double _k;
    public ScaledWave(Waveform w, double k) { _w = w; _k = k; }
    public override double At(double t, SimContext c) => _k * _w.At(t, c);
    public override double MaxStep => _w.MaxStep;
    public override double NextBreak(double t) => _w.NextBreak(t);
    public override double Frequency => _w.Frequency;
}

/// <summary>
/// Touch plate: while touched, the body connects it through half the skin
/// resistance (at least 1 kΩ); otherwise it is left open through 1 TΩ.
/// </summary>
public sealed class TouchPlate : TwoTerminal
{
    public TouchPlate(int plate, int body) { A = plate; B = body; }

    /// <summary>
    /// Touching gives half the skin resistance with a 1 kΩ floor: 100 kΩ of skin gives 50 kΩ, and
    /// 1.5 kΩ gives 1 kΩ.
    /// </summary>
    private double R(SimContext c) => c.Env.Touching
        ? Math.Max(1000, c.Env.SkinOhms / 2)
        : 1e12;

    public override void Stamp(SimContext c) { c.G(A, B, 1 / R(c)); }
    public override double ReadCurrent(SimContext c) => (c.V(A) - c.V(B)) / R(c);
}

/// <summary>
/// ECG source: the arm electrodes carry opposite halves of the ECG signal relative
/// to the leg electrode, each through an internal 10 kΩ.
/// </summary>
public sealed class EcgSource : SimElement
{
    public int Ra, La, Rl;

    public EcgSource(int ra, int la, int rl) { Ra = ra; La = la; Rl = rl; }

    public override void Setup(SimCircuit c)
    {
        int ra = c.AddNode(Name + "#ra");
        int la = c.AddNode(Name + "#la");
        var w = new EcgWave();
        // Both sources share one EcgWave and are referenced to the leg electrode, with the right
        // arm inverted, so La and Ra differ by twice the wave.
        foreach (SimElement x in new SimElement[]
        {
            new VoltageSourceElement(la, Rl, w, 0),
            new VoltageSourceElement(ra, Rl, new ScaledWave(w, -1), 0),
            new Resistor(la, La, 10000),
            new Resistor(ra, Ra, 10000)
        })
        { x.Name = Name + "#ecg"; x.Owner = Owner; x.Parent = this; c.Add(x); }
    }
    public override void Stamp(SimContext c) { }
}

/// <summary>ECG synthesis (phases P-QRS-T).</summary>
public sealed class EcgWave : Waveform
{
    public override double At(double t, SimContext c)
    {
        // Rates below 30 per minute are raised to 30; at 60 per minute a beat lasts 1 s, and ph
        // runs from 0 to 1 across it.
        double rate = Math.Max(30, c.Env.HeartRate);
        double tc = 60 / rate;
        double ph = (t % tc) / tc;
        // Each term is a bump at a phase position: P, then Q, R and S close together, then T. The
        // R term dominates, giving about 0.96 before scaling, or about 0.48 mV.
        double v = 0.15 * G(ph, 0.18, 0.025)
                 - 0.10 * G(ph, 0.29, 0.008)
                 + 1.00 * G(ph, 0.31, 0.010)
                 - 0.25 * G(ph, 0.33, 0.010)
                 + 0.30 * G(ph, 0.55, 0.040);
        return 0.0005 * v;       // 0.5 mV peak per electrode
    }
    private static double G(double x, double mu, double s)
    {
        double z = (x - mu) / s;
        return Math.Exp(-z * z / 2);
    }
    /// <summary>
    /// 2 ms steps resolve the R bump, whose width is 10 ms at 60 beats per minute.
    /// </summary>
    public override double MaxStep => 0.002;
}
