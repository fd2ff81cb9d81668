/*
 * Registers itself as the circuit's strap on EmuBus during Setup and stamps nothing into the
 * circuit. Its latching two-state bench switch reads 1 as worn, and any nonzero state set is taken
 * as worn.
 */
using SchemeEditor.Sim;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>Нагрудный пульсометр: без выводов, регистрируется на шине эмулятора;
    /// выключатель стенда — надет или снят.</summary>
    public sealed class StrapMarker : SchemeEditor.Sim.SimElement, SchemeEditor.Sim.ISwitchable
    {
        public override void Setup(SchemeEditor.Sim.SimCircuit c) { EmuBus.For(c).Strap = this; }
        public override void Stamp(SchemeEditor.Sim.SimContext c) { }
        public bool On = true;                                             // надет
        public int State { get { return On ? 1 : 0; } set { On = value != 0; } }   // выключатель стенда
        public int StateCount { get { return 2; } }
        public bool Momentary { get { return false; } }
        public string StateName(int s) { return s == 0 ? "снят" : "надет"; }
    }
}
