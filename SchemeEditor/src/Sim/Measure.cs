/*
 * Provides measuring instruments as ordinary elements: a large resistor, a zero-volt source whose
 * branch current is the reading, and a fixed test current with a voltage-over-current reading.
 */
namespace SchemeEditor.Sim;

/// <summary>Voltmeter: 10 MΩ between its contacts.</summary>
public sealed class Voltmeter : Resistor
{
    public Voltmeter(int a, int b) : base(a, b, 10e6) { }
}

/// <summary>Ideal ammeter: zero voltage, inserted in series.</summary>
public sealed class Ammeter : VoltageSourceElement
{
    public bool Watts;
    public Ammeter(int a, int b) : base(a, b, new DcWave(0), 0) { }
    public double Reading(SimContext c) => c.I(Branch);
    public override double ReadCurrent(SimContext c) => c.I(Branch);
    /// <summary>
    /// Power is reported as zero because the ammeter drops no voltage.
    /// </summary>
    public override double ReadPower(SimContext c) => 0;
}

/// <summary>
/// Ohmmeter: impresses a 1 mA test current on its contacts and reads the
/// resistance as voltage over current.
/// </summary>
public sealed class Ohmmeter : TwoTerminal
{
    public const double TestCurrent = 1e-3;
    public Ohmmeter(int a, int b) { A = a; B = b; }
    public override void Stamp(SimContext c)
    {
        c.Current(B, A, TestCurrent);      // test current
        c.G(A, B, 1e-9);
    }
    /// <summary>
    /// E.g. a 2.2 V difference between A and B reads 2200 Ω.
    /// </summary>
    public double Reading(SimContext c) => (c.V(A) - c.V(B)) / TestCurrent;
}
