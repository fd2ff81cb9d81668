/*
 * Builds the electrical connectivity of one sheet. Build sorts the sheet items by kind and indexes
 * wire segments in a SegmentHash. It then joins wires, component pins and sheet-symbol pins with a
 * union-find over one shared index array, and turns each root into a LocalNet. Labels, power
 * outputs, no-connect marks and bus entries then name or flag those nets, and nets with the same
 * name are merged. Junction dots are placed last, and nets still unnamed get numbered. Of caches
 * the result per sheet and rebuilds it only when Sheet.Revision changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace SchemeEditor.Model
{
    /// <summary>Проводная связность листа: провода + точки компонентов + пины + листовые текстовые
    /// метки → локальные цепи с именами.</summary>
    public static class Connectivity
    {
        /// <summary>Зазор, в котором точка считается лежащей на проводе/пине — 1 пиксель устройства.</summary>
        public const double Eps = 1.0;

        /// <summary>
        /// Keys are held weakly, so a sheet's cached connectivity can be collected together with
        /// the sheet, without any explicit removal.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Sheet, SheetConnectivity>
            Cache = new System.Runtime.CompilerServices.ConditionalWeakTable<Sheet, SheetConnectivity>();

        /// <summary>Связность листа из кэша; пересчитывается при смене <see cref="Sheet.Revision"/>.</summary>
        public static SheetConnectivity Of(Sheet sheet, ISymbolSource lib)
        {
            SheetConnectivity cached;
            // A cached entry is reused only when it was built at the sheet's current revision; any
            // other revision triggers a full rebuild.
            if (Cache.TryGetValue(sheet, out cached)
                && cached.Revision == sheet.Revision)
            {
                return cached;
            }

            SheetConnectivity fresh = Build(sheet, lib);
            fresh.Revision = sheet.Revision;
            // ConditionalWeakTable.Add throws when the key is already present, so the stale entry
            // is removed first.
            Cache.Remove(sheet);
            Cache.Add(sheet, fresh);
            return fresh;
        }

        /// <summary>Сбрасывает кэш связности листа (<see cref="Of"/>).</summary>
        public static void Invalidate(Sheet sheet)
        {
            Cache.Remove(sheet);
        }

        /// <summary>
        /// Node numbering for the union-find: wires take 0..nWires-1, then component pins, then
        /// sheet-symbol pins. With 3 wires, 2 pins and 1 sheet pin, pin 1 is node 4 and the sheet
        /// pin is node 5.
        /// </summary>
        private static SheetConnectivity Build(Sheet sheet, ISymbolSource lib)
        {
            SheetConnectivity result = new SheetConnectivity();

            // --- собираем элементы ---
            List<WireItem> wires = new List<WireItem>();
            List<ComponentItem> components = new List<ComponentItem>();
            List<LabelItem> labels = new List<LabelItem>();
            List<JunctionItem> manualJunctions = new List<JunctionItem>();
            List<NoConnectItem> noConnects = new List<NoConnectItem>();
            List<SheetSymbolItem> sheetSymbols = new List<SheetSymbolItem>();
            List<BusEntryItem> busEntries = new List<BusEntryItem>();
            for (int i = 0; i < sheet.Items.Count; i++)
            {
                SchematicItem item = sheet.Items[i];
                WireItem wire = item as WireItem;
                if (wire != null)
                {
                    // A wire with fewer than two points has no segment, so it takes no part in
                    // connectivity and gets no entry in NetOfWire.
                    if (wire.Points.Count >= 2) wires.Add(wire);
                    continue;
                }
                ComponentItem component = item as ComponentItem;
                if (component != null) { components.Add(component); continue; }
                LabelItem label = item as LabelItem;
                if (label != null) { labels.Add(label); continue; }
                JunctionItem junction = item as JunctionItem;
                if (junction != null) { manualJunctions.Add(junction); continue; }
                NoConnectItem noConnect = item as NoConnectItem;
                if (noConnect != null) { noConnects.Add(noConnect); continue; }
                SheetSymbolItem symbol = item as SheetSymbolItem;
                if (symbol != null) { sheetSymbols.Add(symbol); continue; }
                BusEntryItem entry = item as BusEntryItem;
                if (entry != null) { busEntries.Add(entry); }
            }

            // --- индекс отрезков ---
            SegmentHash hash = new SegmentHash();
            // The wire's position in the wires list is its union-find node and the index
            // QueryWires reports back.
            for (int i = 0; i < wires.Count; i++) hash.AddWire(wires[i], i);
            result.SetHash(hash);

            // --- пины компонентов ---
            List<PlacedPin> pins = new List<PlacedPin>();
            foreach (ComponentItem component in components)
            {
                // With no library, Placement.Pins receives null for the symbol. Each component's
                // pin list is kept so callers can map a component back to its placed pins.
                List<PlacedPin> owned = Placement.Pins(component, lib != null ? lib.Get(component.SymbolId) : null);
                result.PinsOfComponent[component] = owned;
                pins.AddRange(owned);
            }

            // --- пины листовых символов (иерархические порты) ---
            List<SheetPinConn> sheetPins = new List<SheetPinConn>();
            foreach (SheetSymbolItem symbol in sheetSymbols)
            {
                foreach (SheetPin pin in symbol.Pins)
                {
                    SheetPinConn conn = new SheetPinConn();
                    conn.Symbol = symbol;
                    conn.Pin = pin;
                    conn.Position = symbol.PinPoint(pin);
                    sheetPins.Add(conn);
                }
            }

            // --- объединение ---
            int nWires = wires.Count, nPins = pins.Count, nSheet = sheetPins.Count;
            int total = nWires + nPins + nSheet;
            int[] parent = new int[total];
            // Every node starts as its own root, so an item that touches nothing becomes a
            // one-item net.
            for (int i = 0; i < total; i++) parent[i] = i;

            // провод — провод: совпадение конечной точки с отрезком
            for (int i = 0; i < wires.Count; i++)
            {
                WireItem wire = wires[i];
                for (int p = 0; p < wire.Points.Count; p++)
                {
                    List<int> near = hash.QueryWires(wire.Points[p], Eps);
                    for (int k = 0; k < near.Count; k++)
                    {
                        int other = near[k];
                        if (other == i) continue;
                        // Buses join only buses, and plain wires only plain wires; a bus meets a
                        // wire only through a bus entry, handled later.
                        if (wires[other].WireKind != wire.WireKind) continue; // шина с шиной отдельно
                        // внутренняя вершина связывает, только если совпадает с вершиной другого провода
                        if (p == 0 || p == wire.Points.Count - 1 || TouchesVertex(wires[other], wire.Points[p]))
                        {
                            Union(parent, i, other);
                        }
                    }
                }
            }

            // пин — провод (только обычный провод, не шина)
            for (int i = 0; i < pins.Count; i++)
            {
                Point pin = pins[i].Position;
                foreach (int wireIndex in hash.QueryWires(pin, Eps))
                {
                    // Pins attach only to plain wires; a pin lying on a bus stays out of the bus
                    // net.
                    if (wires[wireIndex].WireKind != WireKind.Wire) continue;
                    Union(parent, nWires + i, wireIndex);
                }
            }
            // пин — пин: индексируем пины по ключу точки
            Dictionary<long, List<int>> pinAt = new Dictionary<long, List<int>>();
            for (int i = 0; i < pins.Count; i++)
            {
                Point pinPos = pins[i].Position;
                // Pins meet each other only when their coordinates round to the same integer
                // point, unlike the Eps tolerance used against wires.
                long key = PointKey(pinPos);
                List<int> sameKey;
                if (!pinAt.TryGetValue(key, out sameKey)) { sameKey = new List<int>(2); pinAt[key] = sameKey; }
                // другие пины в той же точке тоже связны между собой
                for (int s = 0; s < sameKey.Count; s++) Union(parent, nWires + i, nWires + sameKey[s]);
                sameKey.Add(i);
            }

            // листовой символ — провод
            for (int i = 0; i < sheetPins.Count; i++)
            {
                Point pin = sheetPins[i].Position;
                foreach (int wireIndex in hash.QueryWires(pin, Eps))
                {
                    // Sheet pins attach to any wire kind under the point, buses included.
                    Union(parent, nWires + nPins + i, wireIndex);
                }
                // и к пинам компонентов в той же точке
                long key = PointKey(pin);
                List<int> same;
                // Only the pin index is consulted, so sheet pins sitting at the same point as each
                // other are not joined directly.
                if (pinAt.TryGetValue(key, out same))
                {
                    for (int s = 0; s < same.Count; s++) Union(parent, nWires + nPins + i, nWires + same[s]);
                }
            }

            // узловая точка — все провода/пины в ней
            foreach (JunctionItem junction in manualJunctions)
            {
                List<int> near = hash.QueryWires(junction.Position, Eps);
                int anchor = -1;
                foreach (int wireIndex in near)
                {
                    // The first wire found becomes the anchor and every other wire at the junction
                    // is joined to it, which merges even wires that cross without a shared vertex.
                    if (anchor < 0) anchor = wireIndex; else Union(parent, anchor, wireIndex);
                }
                List<int> same;
                // Pins at the junction point are joined only through the anchor, so a junction
                // with no wire under it joins nothing.
                if (anchor >= 0 && pinAt.TryGetValue(PointKey(junction.Position), out same))
                {
                    foreach (int pinIndex in same) Union(parent, anchor, nWires + pinIndex);
                }
            }

            // --- разметка цепей ---
            Dictionary<int, LocalNet> byRoot = new Dictionary<int, LocalNet>();
            // Nets are created in the order their roots are first met: wires first, then pins,
            // then sheet pins. Net indexes follow that order.
            for (int i = 0; i < wires.Count; i++)
            {
                LocalNet net = NetFor(byRoot, Find(parent, i), result);
                net.Wires.Add(wires[i]);
                if (wires[i].WireKind == WireKind.Bus)
                {
                    net.IsBus = true;
                    // When several named buses share a net, the last one in item order sets
                    // BusName; the last non-empty NetClass wins in the same way.
                    if (!string.IsNullOrEmpty(wires[i].Name)) net.BusName = wires[i].Name;
                }
                if (!string.IsNullOrEmpty(wires[i].NetClass)) net.NetClass = wires[i].NetClass;
                result.NetOfWire[wires[i]] = net.Index;
            }
            for (int i = 0; i < pins.Count; i++)
            {
                LocalNet net = NetFor(byRoot, Find(parent, nWires + i), result);
                net.Pins.Add(pins[i]);
            }
            for (int i = 0; i < sheetPins.Count; i++)
            {
                LocalNet net = NetFor(byRoot, Find(parent, nWires + nPins + i), result);
                net.SheetPins.Add(sheetPins[i]);
            }
            foreach (LabelItem label in labels)
            {
                // A label that touches no wire, pin or sheet pin is skipped and belongs to no net.
                LocalNet net = NetAtPoint(byRoot, parent, hash, wires, pins, pinAt, sheetPins, nWires, nPins, label.Position, result);
                if (net == null) continue;
                net.Labels.Add(label);
                // An empty or whitespace-only label still joins the net's label list but gives it
                // no name.
                string text = (label.Text ?? "").Trim();
                if (string.IsNullOrEmpty(text)) continue;
                switch (label.Scope)
                {
                    case LabelScope.Global:
                        // For each scope the first label in item order wins; later labels of the
                        // same scope leave the name unchanged.
                        if (string.IsNullOrEmpty(net.GlobalName)) net.GlobalName = text;
                        break;
                    case LabelScope.Port:
                        if (string.IsNullOrEmpty(net.PortName)) { net.PortName = text; net.PortType = label.PortType; }
                        break;
                    default:
                        if (string.IsNullOrEmpty(net.Name)) net.Name = text;
                        break;
                }
            }
            foreach (PlacedPin pin in pins)
            {
                // Выход power-символа именует свою цепь: значение компонента, иначе значение
                // символа по умолчанию, иначе имя вывода.
                if (pin.Type != PinType.PowerOut) continue;
                SchemeEditor.Svg.SvgSymbol symbol = lib != null ? lib.Get(pin.Component.SymbolId) : null;
                string nameText = pin.Component.Value;
                // Fallback order for the power name: the component's value, then the symbol's
                // default value, then the pin name. If all are blank, the pin names nothing.
                if (string.IsNullOrWhiteSpace(nameText) && symbol != null) nameText = symbol.DefaultValue;
                if (string.IsNullOrWhiteSpace(nameText)) nameText = pin.Pin.Name;
                if (string.IsNullOrWhiteSpace(nameText)) continue;
                LocalNet net = result.Nets[FindNetIndex(result, byRoot, parent, pins, nWires, pin)];
                // Only the first power output found on a net names it.
                if (string.IsNullOrEmpty(net.PowerName)) net.PowerName = nameText.Trim();
            }
            foreach (NoConnectItem noConnect in noConnects)
            {
                LocalNet net = NetAtPoint(byRoot, parent, hash, wires, pins, pinAt, sheetPins, nWires, nPins, noConnect.Position, result);
                if (net != null) net.HasNoConnect = true;
            }
            // Ввод шины: проводная цепь у начала ввода получает BusName шины у его конца.
            foreach (BusEntryItem entry in busEntries)
            {
                LocalNet busNet = null, wireNet = null;
                // The entry's End must touch a bus and its Position a plain wire. At each point
                // the first matching wire in query order is used.
                foreach (int wi in hash.QueryWires(entry.End, Eps))
                {
                    if (wires[wi].WireKind == WireKind.Bus) { busNet = result.Nets[NetIndexOfNode(byRoot, parent, wi, result)]; break; }
                }
                foreach (int wi in hash.QueryWires(entry.Position, Eps))
                {
                    if (wires[wi].WireKind == WireKind.Wire) { wireNet = result.Nets[NetIndexOfNode(byRoot, parent, wi, result)]; break; }
                }
                // The wire net takes the bus name only when the bus net already has one; an
                // unnamed bus leaves the wire net unchanged.
                if (busNet != null && wireNet != null && !string.IsNullOrEmpty(busNet.BusName))
                    wireNet.BusName = busNet.BusName;
            }

            // Merging must come after every naming step, because it groups nets by BestName.
            // Junctions depend only on wire geometry, and they are placed after the merge.
            MergeByName(result);
            BuildJunctions(result, wires, hash, pins, pinAt, manualJunctions);

            // безымянные цепи — автономная нумерация
            int counter = 1;
            foreach (LocalNet net in result.Nets)
            {
                if (string.IsNullOrEmpty(net.BestName))
                {
                    net.Name = "N$" + (counter++).ToString(CultureInfo.InvariantCulture);
                }
            }
            return result;
        }

        private static bool TouchesVertex(WireItem wire, Point p)
        {
            foreach (Point v in wire.Points) if (Placement.Near(v, p, Eps)) return true;
            return false;
        }

        /// <summary>
        /// Returns the net for a union-find root, creating it and appending it to result.Nets on
        /// first sight. This keeps Index equal to the net's list position.
        /// </summary>
        private static LocalNet NetFor(Dictionary<int, LocalNet> map, int root, SheetConnectivity result)
        {
            LocalNet net;
            if (map.TryGetValue(root, out net)) return net;
            net = new LocalNet();
            net.Index = result.Nets.Count;
            result.Nets.Add(net);
            map[root] = net;
            return net;
        }

        private static int NetIndexOfNode(Dictionary<int, LocalNet> map, int[] parent, int node, SheetConnectivity result)
        {
            return NetFor(map, Find(parent, node), result).Index;
        }

        private static int FindNetIndex(SheetConnectivity result, Dictionary<int, LocalNet> map, int[] parent,
            List<PlacedPin> pins, int nWire, PlacedPin pin)
        {
            // The pin is located by reference in the same list that set its node number, so the
            // node is nWire plus its position.
            int index = pins.IndexOf(pin);
            return NetFor(map, Find(parent, nWire + index), result).Index;
        }

        private static LocalNet NetAtPoint(Dictionary<int, LocalNet> map, int[] parent, SegmentHash hash,
            List<WireItem> wires, List<PlacedPin> pins, Dictionary<long, List<int>> pinAt, List<SheetPinConn> sheetPins,
            int nWire, int nPin, Point p, SheetConnectivity result)
        {
            // Lookup precedence for a point: a wire under it, then a pin at the same rounded
            // point, then a sheet pin within Eps. Only the first hit is used.
            List<int> wireNear = hash.QueryWires(p, Eps);
            if (wireNear.Count > 0) return result.Nets[NetIndexOfNode(map, parent, wireNear[0], result)];
            List<int> same;
            if (pinAt.TryGetValue(PointKey(p), out same) && same.Count > 0)
                return result.Nets[NetIndexOfNode(map, parent, nWire + same[0], result)];
            for (int i = 0; i < sheetPins.Count; i++)
            {
                if (Placement.Near(sheetPins[i].Position, p, Eps))
                    return result.Nets[NetIndexOfNode(map, parent, nWire + nPin + i, result)];
            }
            return null;
        }

        /// <summary>Склейка цепей с одинаковым именем (без учёта регистра): всё содержимое
        /// повторной цепи переходит в первую с этим именем.</summary>
        private static void MergeByName(SheetConnectivity result)
        {
            // Names are compared under the current culture, ignoring case, so "Vcc" and "VCC" fall
            // into one net.
            Dictionary<string, LocalNet> byName = new Dictionary<string, LocalNet>(StringComparer.CurrentCultureIgnoreCase);
            List<LocalNet> merged = new List<LocalNet>();
            foreach (LocalNet net in result.Nets)
            {
                string name = net.BestName;
                // Nets without a name are never merged and keep their relative order.
                if (string.IsNullOrEmpty(name)) { merged.Add(net); continue; }
                LocalNet keeper;
                if (!byName.TryGetValue(name, out keeper))
                {
                    byName[name] = net;
                    merged.Add(net);
                    continue;
                }
                // The first net with a name is the keeper. Each later net with that name hands
                // over its items and boolean flags, while the keeper's own non-empty text fields
                // are left alone.
                keeper.Pins.AddRange(net.Pins);
                keeper.SheetPins.AddRange(net.SheetPins);
                keeper.Labels.AddRange(net.Labels);
                keeper.Wires.AddRange(net.Wires);
                keeper.HasNoConnect |= net.HasNoConnect;
                keeper.IsBus |= net.IsBus;
                if (string.IsNullOrEmpty(keeper.BusName)) keeper.BusName = net.BusName;
                if (string.IsNullOrEmpty(keeper.NetClass)) keeper.NetClass = net.NetClass;
                if (string.IsNullOrEmpty(keeper.GlobalName)) keeper.GlobalName = net.GlobalName;
                if (string.IsNullOrEmpty(keeper.PortName)) keeper.PortName = net.PortName;
                if (string.IsNullOrEmpty(keeper.PowerName)) keeper.PowerName = net.PowerName;
                // Wires of the absorbed net are pointed at the keeper's old index; the reindexing
                // below rewrites them again if the list shrinks.
                foreach (WireItem wire in net.Wires) result.NetOfWire[wire] = keeper.Index;
            }
            // When a net was absorbed, the list is rebuilt without it. Index and NetOfWire are
            // then renumbered so both match positions again, e.g. keeping nets 0, 2 and 3
            // renumbers them to 0, 1 and 2.
            if (merged.Count != result.Nets.Count)
            {
                result.Nets.Clear();
                for (int i = 0; i < merged.Count; i++)
                {
                    merged[i].Index = i;
                    result.Nets.Add(merged[i]);
                    foreach (WireItem wire in merged[i].Wires) result.NetOfWire[wire] = i;
                }
            }
        }

        /// <summary>Узлы: концы проводов на других проводах, пересечения, точки ≥3 концов
        /// или явная <see cref="JunctionItem"/>.</summary>
        private static void BuildJunctions(SheetConnectivity result, List<WireItem> wires, SegmentHash hash,
            List<PlacedPin> pins, Dictionary<long, List<int>> pinAt, List<JunctionItem> manual)
        {
            // Rounded point keys already used, so each location gets at most one dot; manual
            // junctions reuse the same set.
            HashSet<long> seen = new HashSet<long>();
            for (int i = 0; i < wires.Count; i++)
            {
                WireItem wire = wires[i];
                for (int p = 0; p < wire.Points.Count; p++)
                {
                    // The vertex test below does not check wire kind, so wires and buses are
                    // treated alike here.
                    bool isEnd = p == 0 || p == wire.Points.Count - 1;
                    Point point = wire.Points[p];
                    long key = PointKey(point);
                    if (seen.Contains(key)) continue;
                    List<int> near = hash.QueryWires(point, Eps);
                    int others = 0;
                    foreach (int w in near) if (w != i) others++;
                    // A point touched by no other wire never gets a dot.
                    if (others == 0) continue;
                    // конец провода на другом проводе, проход чужого провода через вершину или ≥3 концов
                    bool cross = false;
                    if (isEnd)
                    {
                        // A wire end is marked when it meets another wire anywhere but at one of that wire's ends.
                        foreach (int w in near) if (w != i && CountEnds(wires, new List<int> { w }, point) == 0) { cross = true; break; }
                    }
                    if (!cross)
                    {
                        // A mid-wire vertex is marked when some other wire passes through it
                        // without having a vertex of its own there.
                        foreach (int w in near) if (w != i && !TouchesVertex(wires[w], point)) { cross = true; break; }
                    }
                    if (!cross)
                    {
                        // Otherwise the point is marked when at least three wire ends in the
                        // query result and component pins meet at it.
                        List<int> pinsHere;
                        int endsHere = CountEnds(wires, near, point) + (pinAt.TryGetValue(key, out pinsHere) ? pinsHere.Count : 0);
                        if (endsHere >= 3) cross = true;
                    }
                    if (!cross) continue;
                    seen.Add(key);
                    result.Junctions.Add(point);
                }
            }
            foreach (JunctionItem junction in manual)
            {
                long key = PointKey(junction.Position);
                // A manual junction adds a dot only when no dot already sits at its rounded point.
                if (seen.Add(key)) result.Junctions.Add(junction.Position);
            }
        }

        /// <summary>
        /// Counts both ends of each wire in the list. A wire whose two ends sit at the point counts
        /// twice.
        /// </summary>
        private static int CountEnds(List<WireItem> wires, List<int> near, Point p)
        {
            int count = 0;
            foreach (int w in near)
            {
                WireItem wire = wires[w];
                if (Placement.Near(wire.Points[0], p, Eps)) count++;
                if (Placement.Near(wire.Points[wire.Points.Count - 1], p, Eps)) count++;
            }
            return count;
        }

        /// <summary>
        /// Rounds to whole units. X goes into the high 32 bits and y into the low 32 bits; the uint
        /// cast keeps a negative y from spilling into x's bits. For example, (3, 5) gives (3
        /// &lt;&lt; 32) ^ 5.
        /// </summary>
        internal static long PointKey(Point p)
        {
            long x = (long)Math.Round(p.X), y = (long)Math.Round(p.Y);
            return (x << 32) ^ (uint)y;
        }

        private static int Find(int[] parent, int i)
        {
            // Path halving: each step points a node at its grandparent, which shortens later
            // searches.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        private static void Union(int[] parent, int a, int b)
        {
            int ra = Find(parent, a), rb = Find(parent, b);
            // The root of b is attached under the root of a. Joining nodes already in one set
            // changes nothing.
            if (ra != rb) parent[rb] = ra;
        }

        /// <summary>Имя шины → развёрнутые проводники вида <c>UA[7..0]</c> → ["UA7"…"UA0"].
        /// Поддерживаются имена через запятую; имя без диапазонов — один проводник как есть.</summary>
        public static List<string> BusMembers(string busName)
        {
            List<string> result = new List<string>();
            // Blank or null input gives an empty list.
            if (string.IsNullOrWhiteSpace(busName)) return result;
            foreach (string part in busName.Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length == 0) continue;
                int open = trimmed.IndexOf('[');
                int close = trimmed.IndexOf(']');
                // A range needs a non-empty stem before the bracket, so "[0..3]" is kept as one
                // literal name.
                if (open > 0 && close > open)
                {
                    string stem = trimmed.Substring(0, open);
                    string range = trimmed.Substring(open + 1, close - open - 1);
                    int dots = range.IndexOf("..", StringComparison.Ordinal);
                    int a, b;
                    // If either bound fails to parse or there is no "..", the part falls through
                    // and is added unchanged. For example, "D[x..2]" stays "D[x..2]".
                    if (dots > 0 && int.TryParse(range.Substring(0, dots).Trim(), out a) && int.TryParse(range.Substring(dots + 2).Trim(), out b))
                    {
                        int step = a <= b ? 1 : -1;
                        // Steps toward b and includes both bounds: "D[0..2],CLK" gives D0, D1, D2,
                        // CLK, and "A[3..3]" gives just A3.
                        for (int i = a; ; i += step)
                        {
                            result.Add(stem + i.ToString(CultureInfo.InvariantCulture));
                            if (i == b) break;
                        }
                        continue;
                    }
                }
                result.Add(trimmed);
            }
            return result;
        }
    }
}
