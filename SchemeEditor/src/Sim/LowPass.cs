/*
 * Builds the filter from three sub-elements: a driver copying In onto an internal node through 1
 * kΩ, a capacitor from that node to ground, and a buffer copying the node to Out through 50 Ω. The
 * class itself stamps nothing.
 */
namespace SchemeEditor.Sim;

/// <summary>
/// Buffered first-order RC low-pass filter: a unity-gain driver with 1 kΩ output
/// resistance charges the filter capacitor, and a unity-gain buffer drives the output.
/// </summary>
public sealed class LowPass : SimElement
{
    public int In, Out, Ref;
    /// <summary>Cutoff frequency (Hz).</summary>
    public double Fc = 1000.0;
    private int _x;
    private FunctionBlock? _drv, _buf;

    public LowPass(int input, int output, int reference)
    { In = input; Out = output; Ref = reference; }

    public override void Setup(SimCircuit c)
    {
        _x = c.AddNode(Name + "#x");
        // The capacitance that gives Fc together with the 1 kΩ driver; 1000 Hz gives
        // 1/(2π·1000·1000), about 159 nF.
        var capacitance = 1.0 / (2 * System.Math.PI * Fc * 1000);
        var cap = new Capacitor(_x, 0, capacitance);
        _drv = new FunctionBlock { Inputs = new[] { In }, Outputs = new[] { _x }, Ref = Ref,
            Rout = 1e3,
            F = (cx, a, vs, o) => o[0] = a[0] };
        _buf = new FunctionBlock { Inputs = new[] { _x }, Outputs = new[] { Out }, Ref = Ref,
            Rout = 50,
            F = (cx, a, vs, o) => o[0] = a[0] };
        foreach (SimElement e in new SimElement[] { cap, _drv, _buf })
        { e.Name = Name + "#f"; e.Owner = Owner; e.Parent = this; c.Add(e); }
    }

    public override void Stamp(SimContext c) { }
}
