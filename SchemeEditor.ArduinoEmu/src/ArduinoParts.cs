/*
 * Replaces the simulator factories for the MPU-6050 and HC-05 module symbols. Each factory still
 * builds the built-in model and then adds a marker element holding the module's pin node numbers.
 * The markers stamp nothing into the circuit. In collects them from a circuit, and their Powered
 * and Address methods read node voltages from a SimContext. ThroughResistor lets a caller accept a
 * node reached across one resistor.
 */
using System;
using System.Collections.Generic;
using SchemeEditor.Sim;

namespace SchemeEditor.ArduinoEmu
{
    /// <summary>MPU-6050 и HC-05 поверх встроенных моделей.</summary>
    public static class ArduinoParts
    {
        public static void Register()
        {
            foreach (string altSym in new[] { "mod-mpu6050", "mod-mpu6050-b" })
            {
                string sym = altSym;
                SimRegistry.Override(sym, b =>
                {
                    // The marker is added only after the built-in model succeeds. A false result
                    // is passed on, so the factory reports failure.
                    if (!SimRegistry.CreateBuiltIn(sym, b)) return false;
                    var m = b.Add(new I2cChipMark { Kind = "mpu6050", Title = "MPU6050", Designator = b.Des });
                    m.Sda = b.Pin("SDA"); m.Scl = b.Pin("SCL"); m.Vcc = b.Pin("VCC"); m.Gnd = b.Pin("GND");
                    // AD0 is recorded only when wired. Otherwise Ad0 stays -1 and Address gives
                    // 0x68.
                    if (b.Connected("AD0")) m.Ad0 = b.Pin("AD0");
                    m.Helper = true;
                    return true;
                });
            }

            SimRegistry.Override("mod-hc05", b =>
            {
                if (!SimRegistry.CreateBuiltIn("mod-hc05", b)) return false;
                var m = b.Add(new Hc05Mark { Designator = b.Des });
                m.Txd = b.Pin("TXD"); m.Rxd = b.Pin("RXD"); m.Vcc = b.Pin("VCC"); m.Gnd = b.Pin("GND");
                m.Helper = true;
                return true;
            });
        }

        public static List<T> In<T>(SimCircuit c) where T : SimElement
        {
            var list = new List<T>();
            // A null circuit yields an empty list rather than an exception.
            if (c == null) return list;
            foreach (SimElement e in c.Elements)
            {
                var t = e as T;
                if (t != null) list.Add(t);
            }
            return list;
        }

        /// <summary>Узел за резистором.</summary>
        public static int ThroughResistor(SimCircuit c, int node, ICollection<int> candidates)
        {
            // Checks the node itself first, then looks one resistor away: the first resistor with
            // one end on node and the other end in candidates wins, and -1 means none. Example:
            // node 5, a resistor between 5 and 7, and candidates {7} return 7. Chains of resistors
            // are not followed.
            if (candidates.Contains(node)) return node;
            foreach (SimElement e in c.Elements)
            {
                var r = e as Resistor;
                if (r == null) continue;
                if (r.A == node && candidates.Contains(r.B)) return r.B;
                if (r.B == node && candidates.Contains(r.A)) return r.A;
            }
            return -1;
        }
    }

    public sealed class I2cChipMark : SimElement
    {
        public string Kind = "";      // mpu6050
        public string Title = "";
        public string Designator = "";
        public int Sda = -1, Scl = -1, Vcc = -1, Gnd = -1, Ad0 = -1;

        /// <summary>
        /// Empty stamp, so the marker contributes nothing to the solution and only carries node
        /// numbers.
        /// </summary>
        public override void Stamp(SimContext c) { }

        /// <summary>
        /// Needs a VCC node and more than 2.3 V between VCC and GND. A 3.3 V supply counts as
        /// powered, while 2.0 V does not.
        /// </summary>
        public bool Powered(SimContext c) { return Vcc >= 0 && c.V(Vcc) - c.V(Gnd) > 2.3; }

        public int Address(SimContext c)
        {
            // AD0 more than 1.5 V above GND selects 0x69, and an Ad0 of 0 or -1 always gives 0x68.
            // Example: AD0 at 3.3 V with GND at 0 gives 0x69.
            return Ad0 > 0 && c.V(Ad0) - c.V(Gnd) > 1.5 ? 0x69 : 0x68;
        }

        public override string ToString() { return Designator + " " + Title; }
    }

    public sealed class Hc05Mark : SimElement
    {
        public string Designator = "";
        public int Txd = -1, Rxd = -1, Vcc = -1, Gnd = -1;

        public override void Stamp(SimContext c) { }

        /// <summary>
        /// Stricter than the MPU-6050 mark: more than 3.0 V between VCC and GND, so a 3.3 V supply
        /// passes and 2.8 V does not.
        /// </summary>
        public bool Powered(SimContext c) { return Vcc >= 0 && c.V(Vcc) - c.V(Gnd) > 3.0; }
    }
}
