/*
 * Keeps one bus per simulation circuit in a ConditionalWeakTable, so every element calling For
 * with the same circuit shares it, and the bus lives only as long as the circuit is referenced.
 * Elements publish themselves in its fields and lists. Serial traffic sits in byte queues keyed by
 * node number, filled by Send and drained by Take.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SchemeEditor.Sim;

namespace SchemeEditor.CoreS3Emu
{
    /// <summary>Общая шина эмулятора для схемы: очереди байт UART по узлам и ссылки на пульсометр, человека,
    /// I2C-модули, ИК-светодиоды и отражения от глаза.</summary>
    public sealed class EmuBus
    {
        private readonly Dictionary<int, List<byte>> _lines = new Dictionary<int, List<byte>>();
        public StrapMarker Strap;                                        // нагрудный пульсометр, если есть
        public HumanModel Human;                                         // человек, если есть
        public readonly List<I2cModule> I2c = new List<I2cModule>();       // I2C-модули стенда
        public readonly List<IrLedTap> IrLeds = new List<IrLedTap>();       // ИК-светодиоды стенда
        public readonly List<EyeReflection> Eyes = new List<EyeReflection>();   // отражения от глаза у фототранзисторов
        /// <summary>Средний ток ИК-светодиодов стенда; без них — 0.</summary>
        public double IrCurrent
        {
            get
            {
                if (IrLeds.Count == 0) return 0;
                double s = 0; foreach (IrLedTap t in IrLeds) s += t.Current;
                // For example, two taps carrying 10 and 20 mA average to 15 mA.
                return s / IrLeds.Count;
            }
        }
        static readonly ConditionalWeakTable<SchemeEditor.Sim.SimCircuit, EmuBus> Table = new ConditionalWeakTable<SchemeEditor.Sim.SimCircuit, EmuBus>();

        public static EmuBus For(SchemeEditor.Sim.SimCircuit c)
        {
            // The bus is created on the first request only, and later calls return the same
            // instance.
            return Table.GetValue(c, delegate { return new EmuBus(); });
        }

        /// <summary>Добавляет байты в очередь линии node, пока в ней меньше 8192 байт.</summary>
        public void Send(int node, byte[] data)
        {
            // Node numbers of zero or below are ignored.
            if (node <= 0) return;
            List<byte> q;
            if (!_lines.TryGetValue(node, out q)) _lines[node] = q = new List<byte>();
            // The limit is checked before adding, so a queue at 8191 bytes still accepts a whole
            // 11-byte packet. A full queue drops whole packets.
            if (q.Count < 8192) q.AddRange(data);
        }

        /// <summary>Забирает и очищает очередь линии node; пустая очередь — null.</summary>
        public byte[] Take(int node)
        {
            List<byte> q;
            if (node <= 0 || !_lines.TryGetValue(node, out q) || q.Count == 0) return null;
            // The bytes are copied before clearing, so the returned array is not changed by later
            // sends.
            byte[] d = q.ToArray(); q.Clear(); return d;
        }
        /// <summary>
        /// Clear empties only the byte queues and keeps the strap, the human and the registered
        /// lists.
        /// </summary>
        public void Clear() { _lines.Clear(); }
    }
}
