/*
 * Constant waveform that returns the environment's logic supply voltage for every time t.
 */
namespace SchemeEditor.Sim
{
    /// <summary>Напряжение питания логики из настроек среды.
    /// Не меняется во времени.</summary>
    public sealed class LogicSupplyWave : Waveform
    {
        public override double At(double t, SimContext c) => c.Env.LogicSupply;
    }
}
