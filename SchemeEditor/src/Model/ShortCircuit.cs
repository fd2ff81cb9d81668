/*
 * Finds short circuits in a Design and turns each into an ErcIssue error that has a sheet and a
 * position, and Marks then turns those issues into ShortMark markers. Find makes two passes. The
 * first looks at each known source part whose two terminal pins sit on one net. The second looks
 * at each net whose supply names clash according to IsClash. Positions come from PinPoint, which
 * looks up placed pin locations through ISymbolSource, and from SpotOnNet, which snaps a point
 * onto the nearest wire segment of the net. The same file holds ItemBounds and SpatialIndex, which
 * files each item in every grid cell its rectangle touches and answers area queries with an exact
 * bounds test.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SchemeEditor.Sim;

namespace SchemeEditor.Model
{
    /// <summary>Короткие замыкания. Модуль находит их до расчёта и объясняет
    /// словами: источник, оба вывода которого сидят на одной цепи, и цепь,
    /// сводящая разные шины питания.</summary>
    public static class ShortCircuit
    {
        /// <summary>
        /// Returns an empty list for a null design. Otherwise it returns one error per shorted
        /// source component, then one error per clashing net, in the order of design.Components and
        /// design.Nets.
        /// </summary>
        public static List<ErcIssue> Find(Design design, ISymbolSource lib)
        {
            var list = new List<ErcIssue>();
            if (design == null) return list;

            foreach (var comp in design.Components)
            {
                string[] pins;
                // The lookup ignores case. A null SymbolId becomes an empty string, which is not a
                // key, so the component is skipped. pins[0] is taken as «+» and pins[1] as «−»;
                // for src-solar the pair is listed as 2, 1.
                if (!Sources.TryGetValue(comp.SymbolId ?? "", out pins)) continue;

                /* Оба вывода источника на одной цепи. Это и есть
                   короткое замыкание: напряжение задано, ток не ограничен ничем. */
                DesignPin a = null, b = null;
                DesignNet na = null, nb = null;
                // Every pin of every net is scanned. A pin counts when it belongs to one of the
                // component's units and its number matches. If a number turns up on several nets,
                // the last one seen wins.
                foreach (var net in design.Nets)
                foreach (var p in net.Pins)
                {
                    if (!comp.Units.Contains(p.Component)) continue;
                    if (p.Number == pins[0]) { a = p; na = net; }
                    if (p.Number == pins[1]) { b = p; nb = net; }
                }
                // A source with an unconnected terminal, or with its terminals on two different
                // nets, is not reported.
                if (a == null || b == null || na != nb) continue;

                // The marker starts at the midpoint of the two pins. For example, pins at (100,
                // 200) and (300, 200) give (200, 200), which SpotOnNet then moves onto the nearest
                // wire of the net.
                var spotA = PinPoint(a, lib);
                var spotB = PinPoint(b, lib);
                // The sheet comes from the «+» pin's instance. Without one the issue has no sheet,
                // SpotOnNet returns the midpoint unchanged, and Marks later skips the issue.
                var sheet = a.Instance != null ? a.Instance.Sheet : null;
                list.Add(new ErcIssue
                {
                    Level = ErcLevel.Error, Rule = "замыкание",
                    Short = true,
                    Message = "Короткое замыкание: выводы «+» и «−» " + comp.Designator +
                        " соединены одной цепью (" + na.Name + ").",
                    Sheet = sheet,
                    Position = SpotOnNet(na, sheet,
                        new Point((spotA.X + spotB.X) / 2, (spotA.Y + spotB.Y) / 2), lib),
                    Item = a.Component
                });
            }

            /* Две несхожие шины в одной цепи, например «+12В» и «+5В»
               или питание и земля.                                              */
            foreach (var net in design.Nets)
            {
                if (net.IsBus) continue;
                // names collects distinct supply names: the Value of each PowerOut pin's
                // component, plus net aliases that LooksLikeSupply accepts. PowerOut values are
                // taken without that filter.
                var names = new List<string>();
                foreach (var p in net.Pins)
                    if (p.Type == PinType.PowerOut && !string.IsNullOrEmpty(p.Component.Value)
                        && !names.Contains(p.Component.Value)) names.Add(p.Component.Value);
                foreach (var a in net.Aliases)
                    if (!names.Contains(a) && LooksLikeSupply(a)) names.Add(a);
                // One name cannot clash with itself; with two or more, IsClash decides. For
                // example, a ground name together with any other supply name is a clash whatever
                // voltage that supply has.
                if (names.Count < 2) continue;
                if (!IsClash(names)) continue;

                // The marker anchors on the first PowerOut pin whose value is not a ground name,
                // or else on the net's first pin. With no pins at all, the issue gets the origin
                // as its position and no item.
                DesignPin port = null;
                foreach (var p in net.Pins)
                    if (p.Type == PinType.PowerOut && !SimBuilder.IsGroundName(p.Component.Value))
                    { port = p; break; }
                if (port == null) { port = net.Pins.Count > 0 ? net.Pins[0] : null; }
                // When the chosen pin has no instance, the sheet falls back to the first sheet the
                // net appears on.
                var sheet = port != null && port.Instance != null ? port.Instance.Sheet
                    : (net.Sheets.Count > 0 ? net.Sheets[0].Sheet : null);
                list.Add(new ErcIssue
                {
                    Level = ErcLevel.Error, Rule = "замыкание",
                    Short = true,
                    Message = "Короткое замыкание питания: цепь " + net.Name + " соединяет " +
                        string.Join(" и ", names.ToArray()) + ".",
                    Sheet = sheet,
                    Position = port != null ? PinPoint(port, lib) : new Point(),
                    Item = port != null ? port.Component : null
                });
            }
            return list;
        }

        /// <summary>Две разные «шины» на одной цепи: земля вместе с питанием
        /// или питания с разным напряжением.</summary>
        public static bool IsClash(System.Collections.Generic.IEnumerable<string> names)
        {
            bool hasGround = false;
            int supplies = 0;
            var volts = new System.Collections.Generic.List<double>();
            // Empty names are ignored, and ground names only set hasGround. Every other name
            // counts as a supply even when SupplyVoltage gives NaN, but only recognized voltages
            // enter volts, each value once.
            foreach (var n in names)
            {
                if (string.IsNullOrEmpty(n)) continue;
                if (SimBuilder.IsGroundName(n)) { hasGround = true; continue; }
                supplies++;
                double v = SimBuilder.SupplyVoltage(n);
                if (!double.IsNaN(v) && !volts.Contains(v)) volts.Add(v);
            }
            // Supplies with equal voltages do not clash by themselves: if two names give the same
            // number, volts holds one value, and without a ground name the result is false.
            return (hasGround && supplies > 0) || volts.Count > 1;
        }

        /// <summary>Отметки коротких замыканий для вывода на листах схемы.</summary>
        public static List<ShortMark> Marks(List<ErcIssue> issues)
        {
            // Only issues flagged Short that also have a sheet become marks. Position and message
            // are copied as they are, so the mark text is the issue message.
            var list = new List<ShortMark>();
            foreach (var issue in issues)
                if (issue.Short && issue.Sheet != null)
                    list.Add(new ShortMark { Sheet = issue.Sheet, Position = issue.Position, Text = issue.Message });
            return list;
        }

        // Приборы-источники и номера их выводов «+» и «−».
        static readonly System.Collections.Generic.Dictionary<string, string[]> Sources =
            new System.Collections.Generic.Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "battery", new[]{ "1", "2" } }, { "src-battery", new[]{ "1", "2" } },
                { "src-cell", new[]{ "1", "2" } }, { "src-dc", new[]{ "1", "2" } },
                { "src-ac", new[]{ "1", "2" } }, { "source-ac", new[]{ "1", "2" } },
                { "src-generator", new[]{ "1", "2" } }, { "src-solar", new[]{ "2", "1" } },
                { "cap-super", new[]{ "1", "2" } },
                { "mod-m5-bottom3", new[]{ "BAT", "GND" } }
            };

        /// <summary>Имя цепи похоже на шину питания: земля или знак «+»/«−»
        /// с распознанным напряжением.</summary>
        static bool LooksLikeSupply(string name)
        {
            // Ground names pass without a sign. Any other name must start with '+', ASCII '-' or
            // the Unicode minus '−', and SupplyVoltage must return a number rather than NaN. A
            // name starting with a letter is rejected before any voltage parsing.
            if (SimBuilder.IsGroundName(name)) return true;
            if (string.IsNullOrEmpty(name)) return false;
            char c = name[0];
            if ("+-−".IndexOf(c) < 0) return false;
            return !double.IsNaN(SimBuilder.SupplyVoltage(name));
        }

        /// <summary>Точка на проводе цепи рядом с данной — чтобы маркер встал на цепь,
        /// а не в пустоту.</summary>
        static Point SpotOnNet(DesignNet net, Sheet sheet, Point want, ISymbolSource lib)
        {
            // Without a sheet there are no wires to snap to, so the requested point is returned.
            if (sheet == null) return want;
            // Local nets from the sheet's connectivity are matched to the design net when they
            // share a pin, meaning the same component object and the same pin object.
            var conn = Connectivity.Of(sheet, lib);
            // best stays at want if no matching wire exists. Squared distances keep the same order
            // as real distances, so no square root is needed.
            Point best = want; double bestD = double.MaxValue;
            foreach (var n in conn.Nets)
            {
                foreach (var w in n.Wires)
                {
                    bool mine = false;
                    foreach (var pp in n.Pins)
                        foreach (var dp in net.Pins)
                            if (ReferenceEquals(dp.Component, pp.Component) && ReferenceEquals(dp.Pin, pp.Pin))
                                mine = true;
                    if (!mine) continue;
                    // Each consecutive pair of wire points is one segment, so a wire with fewer
                    // than two points contributes nothing.
                    for (int i = 0; i + 1 < w.Points.Count; i++)
                    {
                        var c = Closest(want, w.Points[i], w.Points[i + 1]);
                        double d = (c - want).LengthSquared;
                        if (d < bestD) { bestD = d; best = c; }
                    }
                }
            }
            return best;
        }

        static Point Closest(Point p, Point a, Point b)
        {
            var v = b - a; double len2 = v.LengthSquared;
            // A zero-length segment would divide by zero, so its start point is returned instead.
            if (len2 < 1e-9) return a;
            // The result is p projected onto the segment, with the parameter clamped to 0..1. For
            // example, a = (0,0), b = (10,0) and p = (15,3) give a dot product of 150, len2 = 100
            // and t = 1.5, which is clamped to 1, so the result is (10,0).
            double t = Math.Max(0, Math.Min(1, ((p - a) * v) / len2));
            return a + v * t;
        }

        static Point PinPoint(DesignPin p, ISymbolSource lib)
        {
            if (p == null || p.Component == null) return new Point();
            // The symbol is null when there is no library. The placed pin is matched by reference
            // to the same pin object, and if none matches, the component's own position is used.
            foreach (var pp in Placement.Pins(p.Component,
                lib != null ? lib.Get(p.Component.SymbolId) : null))
                if (ReferenceEquals(pp.Pin, p.Pin)) return pp.Position;
            return p.Component.Position;
        }
    }

    /// <summary>Границы объекта в мировых координатах. У обычных объектов
    /// это их Bounds; у детали — границы, которые даёт Placement.BoundsOf
    /// по её условному графическому обозначению.</summary>
    public static class ItemBounds
    {
        public static Rect Of(SchematicItem it, ISymbolSource lib)
        {
            // Components take their bounds from their placed symbol; any other item uses its own
            // Bounds.
            var c = it as ComponentItem;
            if (c != null) return Placement.BoundsOf(c, lib != null ? lib.Get(c.SymbolId) : null);
            return it.Bounds;
        }
    }

    /// <summary>Пространственный индекс по равномерной сетке.</summary>
    public sealed class SpatialIndex
    {
        /// <summary>
        /// Each grid cell is a square of this many world units.
        /// </summary>
        const double CellSize = 256;   // в мировых единицах

        /// <summary>
        /// Maps a packed cell key to the items touching that cell. Emptied lists are removed, so
        /// this map's Count equals the number of occupied cells.
        /// </summary>
        readonly Dictionary<long, List<SchematicItem>> _cells = new Dictionary<long, List<SchematicItem>>();
        /// <summary>
        /// Holds the rectangle each item was inserted with. Remove uses it to find the same cells
        /// again, and Query uses it for the exact intersection test.
        /// </summary>
        readonly Dictionary<SchematicItem, Rect> _bounds = new Dictionary<SchematicItem, Rect>();

        public int Count { get { return _bounds.Count; } }

        public void Clear() { _cells.Clear(); _bounds.Clear(); }

        /// <summary>Перестроить с нуля по коллекции объектов.</summary>
        public void Rebuild(IEnumerable<SchematicItem> items, ISymbolSource lib)
        {
            Clear();
            foreach (var it in items) Insert(it, ItemBounds.Of(it, lib));
        }

        public void Insert(SchematicItem it, Rect r)
        {
            // An empty Rect holds infinite values that cannot become cell numbers, so such an item
            // is filed as a 1×1 box at the origin.
            if (r.IsEmpty) r = new Rect(0, 0, 1, 1);
            // Insert does not clear cells left by an earlier insert of the same item, so moving an
            // item goes through Update.
            _bounds[it] = r;
            int x0, y0, x1, y1;
            Span(r, out x0, out y0, out x1, out y1);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    long k = Key(x, y);
                    List<SchematicItem> list;
                    if (!_cells.TryGetValue(k, out list)) { list = new List<SchematicItem>(4); _cells[k] = list; }
                    list.Add(it);
                }
        }

        public void Remove(SchematicItem it)
        {
            Rect r;
            if (!_bounds.TryGetValue(it, out r)) return;
            _bounds.Remove(it);
            int x0, y0, x1, y1;
            Span(r, out x0, out y0, out x1, out y1);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    long k = Key(x, y);
                    List<SchematicItem> list;
                    // Emptied cells are dropped so that the occupied-cell count used by Query
                    // stays exact.
                    if (_cells.TryGetValue(k, out list)) { list.Remove(it); if (list.Count == 0) _cells.Remove(k); }
                }
        }

        public void Update(SchematicItem it, Rect r) { Remove(it); Insert(it, r); }

        public bool Contains(SchematicItem it) { return _bounds.ContainsKey(it); }

        /// <summary>Объекты, чьи границы пересекают данную область (точно по
        /// границам, не по ячейкам).</summary>
        public List<SchematicItem> Query(Rect area)
        {
            var result = new List<SchematicItem>();
            // With no occupied cells there is nothing to find.
            if (_cells.Count == 0) return result;
            var seen = new HashSet<SchematicItem>();
            int x0, y0, x1, y1;
            Span(area, out x0, out y0, out x1, out y1);
            /* Область охватывает больше чем вдвое ячеек против занятых — проще
               пройти по всем объектам, чем по ячейкам. */
            long cells = (long)(x1 - x0 + 1) * (y1 - y0 + 1);
            // The cell product is taken in long so a huge area cannot overflow. For example, with
            // 10 occupied cells, an area spanning 5 × 5 = 25 cells exceeds 20, so every stored
            // rectangle is tested directly.
            if (cells > _cells.Count * 2)
            {
                foreach (var kv in _bounds)
                    if (kv.Value.IntersectsWith(area)) result.Add(kv.Key);
                return result;
            }
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    List<SchematicItem> list;
                    if (!_cells.TryGetValue(Key(x, y), out list)) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        var it = list[i];
                        Rect b;
                        // An item listed in several cells is tested only once. seen.Add runs
                        // first, so the item is marked even when its bounds miss the area.
                        if (seen.Add(it) && _bounds.TryGetValue(it, out b) && b.IntersectsWith(area))
                            result.Add(it);
                    }
                }
            return result;
        }

        /// <summary>Объекты рядом с точкой (внутри tolerance).</summary>
        public List<SchematicItem> QueryPoint(Point p, double tolerance)
        {
            // For example, p = (100, 50) with tolerance 5 searches the box from (95, 45) to (105,
            // 55).
            return Query(new Rect(p.X - tolerance, p.Y - tolerance, tolerance * 2, tolerance * 2));
        }

        static void Span(Rect r, out int x0, out int y0, out int x1, out int y1)
        {
            // Floor sends negative coordinates to negative cells, so X = −10 with width 20 spans
            // cells −1 to 0. The far edge counts as inside, so a rectangle from 0 to exactly 256
            // also touches cell 1.
            x0 = (int)Math.Floor(r.X / CellSize);
            y0 = (int)Math.Floor(r.Y / CellSize);
            x1 = (int)Math.Floor((r.X + r.Width) / CellSize);
            y1 = (int)Math.Floor((r.Y + r.Height) / CellSize);
        }

        static long Key(int x, int y)
        {
            // x fills the upper 32 bits and y, read as unsigned, fills the lower 32, so every pair
            // of ints gives its own key; for example, (−1, 0) and (0, −1) do not collide.
            return ((long)x << 32) ^ (uint)y;
        }
    }
}
