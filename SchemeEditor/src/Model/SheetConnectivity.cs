/*
 * Holds the result of splitting one sheet into local nets. Each LocalNet gathers the pins, sheet
 * pins, labels and wires that belong to it, together with any names the net carries.
 * SheetConnectivity owns the net list plus lookup maps from wires to net indices and from
 * components to their placed pins; the internal accessors and SetHash expose these maps and attach
 * the hash for filling. Point queries go through the attached SegmentHash, and its wire indices
 * are matched back to wires to pick a net.
 */
using System.Collections.Generic;
using System.Windows;

namespace SchemeEditor.Model
{
    /// <summary>
    /// Вывод схемного листа, подключённый к сети: символ листа,
    /// вывод и его положение.
    /// </summary>
    public sealed class SheetPinConn
    {
        public SheetSymbolItem Symbol;
        public SheetPin Pin;
        public Point Position;
    }

    /// <summary>Одна локальная сеть листа.</summary>
    public sealed class LocalNet
    {
        /// <summary>Имя сети.</summary>
        public string Name = "";

        /// <summary>
        /// Имя глобального ярлыка сети (пусто, если его нет).
        /// </summary>
        public string GlobalName = "";
        public int Index;
        public bool IsBus;
        /// <summary>Порт листа (имя порта).</summary>
        public string PortName = "";
        public PinType PortType = PinType.Bidir;

        /// <summary>Сеть помечена как неподключённая.</summary>
        public bool HasNoConnect;

        /// <summary>Имя <c>power:</c> (если сеть — узел питания).</summary>
        public string PowerName = "";

        // Имя шины.
        public string BusName = "";

        // Класс сети.
        public string NetClass = "";

        // лучшее имя: питание, глобальное, порт, иначе Name
        public string BestName
        {
            get
            {
            // Priority is PowerName, then GlobalName, then PortName, then Name. A net with Name N3
            // and GlobalName CLK reports CLK, and setting PowerName VCC would make it report VCC.
            if (!string.IsNullOrEmpty(PowerName)) return PowerName;
            if (!string.IsNullOrEmpty(GlobalName)) return GlobalName;
            if (!string.IsNullOrEmpty(PortName)) return PortName;
                return Name;
            }
        }
        public readonly List<PlacedPin> Pins = new List<PlacedPin>();
        public readonly List<SheetPinConn> SheetPins = new List<SheetPinConn>();
        public readonly List<LabelItem> Labels = new List<LabelItem>();
        public readonly List<WireItem> Wires = new List<WireItem>();
    }

    /// <summary>
    /// Локальная разбивка схемного листа на сети.
    /// </summary>
    public sealed class SheetConnectivity
    {
        public readonly List<LocalNet> Nets = new List<LocalNet>();
        public readonly List<Point> Junctions = new List<Point>();

        public int Revision;

        /// <summary>
        /// Set by SetHash. NetAt relies on the hash's wire indices being the ones its wires were
        /// given in AddWire.
        /// </summary>
        private SegmentHash _hash;

        internal void SetHash(SegmentHash h) { _hash = h; }

        /// <summary>
        /// Maps a wire to its position in Nets. NetOf turns the stored index into the net object,
        /// so every index must be valid for Nets.
        /// </summary>
        internal Dictionary<WireItem, int> NetOfWire { get { return _netOfWire; } }
        internal Dictionary<ComponentItem, List<PlacedPin>> PinsOfComponent { get { return _pinsOfComponent; } }

        /// <summary>Сеть провода.</summary>
        public LocalNet NetOf(WireItem w)
        {
            int idx;
            // Returns null for a wire that is not in the map.
            return _netOfWire.TryGetValue(w, out idx) ? Nets[idx] : null;
        }

        /// <summary>Контакты компонента.</summary>
        public List<PlacedPin> PinsOf(ComponentItem c)
        {
            List<PlacedPin> l;
            // An unknown component gets a fresh empty list, so adding to the result never changes
            // the stored map.
            return _pinsOfComponent.TryGetValue(c, out l) ? l : new List<PlacedPin>();
        }

        /// <summary>Сеть провода, проходящего рядом с точкой (null, если такого нет).</summary>
        public LocalNet NetAt(Point p, double eps)
        {
            // Without an attached hash no point lookup is possible, and the result is null.
            if (_hash == null) return null;
            // Wires come back in the order the hash found them. For each one, the map is scanned
            // for the wire whose hash index equals it, and the first match decides the net.
            foreach (int wi in _hash.QueryWires(p, eps))
                foreach (var kv in _netOfWire)
                    if (_hash.WireIndexOf(kv.Key) == wi) return Nets[kv.Value];
            return null;
        }

        private readonly Dictionary<WireItem, int> _netOfWire = new Dictionary<WireItem, int>();
        private readonly Dictionary<ComponentItem, List<PlacedPin>> _pinsOfComponent = new Dictionary<ComponentItem, List<PlacedPin>>();
    }
}
