/*
 * Flattens a sheet hierarchy into one design. A recursive walk creates one SheetInstance for each
 * placement of a sheet. Every instance's local nets then get a slot in a single union-find array,
 * offset by instance. Slots are joined first by shared power or global name, then across each
 * sheet block, which links the child's port net to the parent net touching the block's pin. Each
 * resulting root becomes one DesignNet, components are gathered under qualified designators, and
 * Annotate separately renumbers designators in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using SchemeEditor.Svg;

namespace SchemeEditor.Model
{
    /// <summary>
    /// Разворачивание иерархического проекта в плоский список цепей и компонентов.
    /// </summary>
    public static class DesignBuilder
    {
        public static Design Flatten(SchematicDocument doc, ISymbolSource lib)
        {
            var d = new Design { Document = doc };

            // Each top-level sheet starts its own walk with path "/" and a fresh cycle stack, so
            // d.Instances ends up in depth-first order.
            foreach (var root in doc.TopLevelSheets())
                Walk(doc, root, null, null, "/", d, new List<int>());

            // Counts how many times each sheet Id is placed; Qualify uses this so that a sheet
            // placed only once keeps its plain designators.
            var instancesOfSheet = new Dictionary<int, int>();
            foreach (var inst in d.Instances)
            {
                int c; instancesOfSheet.TryGetValue(inst.Sheet.Id, out c);
                instancesOfSheet[inst.Sheet.Id] = c + 1;
            }

            // offset[i] is the first global slot of instance i's nets; e.g. with 3 nets in
            // instance 0 and 2 in instance 1, the offsets are 0 and 3 and total is 5.
            int[] offset = new int[d.Instances.Count];
            int total = 0;
            var conns = new List<SheetConnectivity>();
            for (int i = 0; i < d.Instances.Count; i++)
            {
                var c = Connectivity.Of(d.Instances[i].Sheet, lib);
                conns.Add(c);
                offset[i] = total;
                total += c.Nets.Count;
            }
            // At least one slot exists even when there are no nets, and every slot starts as its
            // own root.
            var parent = new int[Math.Max(1, total)];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            // Maps a power or global name to the first slot seen with it; later slots carrying the
            // same name, compared case-insensitively, are unioned into that slot.
            var byGlobal = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

            for (int i = 0; i < d.Instances.Count; i++)
                for (int j = 0; j < conns[i].Nets.Count; j++)
                {
                    var ln = conns[i].Nets[j];
                    // A power name takes precedence over a global name on the same local net.
                    string g = !string.IsNullOrEmpty(ln.PowerName) ? ln.PowerName : ln.GlobalName;
                    if (string.IsNullOrEmpty(g)) continue;
                    int me = offset[i] + j;
                    int other;
                    if (byGlobal.TryGetValue(g, out other)) Union(parent, other, me);
                    else byGlobal[g] = me;
                }

            // Joins across block boundaries: each pin on a child's block symbol is matched to the
            // child net whose port name equals the pin name, and to the parent net that lists that
            // exact symbol and pin among its sheet pins.
            for (int i = 0; i < d.Instances.Count; i++)
            {
                var child = d.Instances[i];
                if (child.Parent == null || child.Symbol == null) continue;
                int ci = d.Instances.IndexOf(child.Parent);
                if (ci < 0) continue;
                foreach (var pin in child.Symbol.Pins)
                {
                    int insideNet = -1;
                    for (int j = 0; j < conns[i].Nets.Count && insideNet < 0; j++)
                        if (string.Equals(conns[i].Nets[j].PortName, pin.Name, StringComparison.CurrentCultureIgnoreCase))
                            insideNet = offset[i] + j;

                    int outsideNet = -1;
                    for (int j = 0; j < conns[ci].Nets.Count && outsideNet < 0; j++)
                        foreach (var sp in conns[ci].Nets[j].SheetPins)
                            if (ReferenceEquals(sp.Symbol, child.Symbol) && ReferenceEquals(sp.Pin, pin))
                            {
                                outsideNet = offset[ci] + j;
                                break;
                            }

                    // A missing inner port is reported as a problem, while a block pin wired to
                    // nothing outside simply stays unjoined.
                    if (insideNet < 0)
                        d.Problems.Add("Лист «" + child.Sheet.Name + "»: нет порта «" + pin.Name +
                            "», заявленного блоком " + child.Symbol.Designator + ".");
                    else if (outsideNet >= 0)
                        Union(parent, outsideNet, insideNet);
                }
            }

            // Pins of one part with the same number are one pin: a pin common to all units (unit
            // 0) is placed with each unit, and the nets it touches join into one.
            var byPartPin = new Dictionary<string, int>(StringComparer.CurrentCulture);
            for (int i = 0; i < d.Instances.Count; i++)
                for (int j = 0; j < conns[i].Nets.Count; j++)
                    foreach (var pp in conns[i].Nets[j].Pins)
                    {
                        string key = PartPinKey(d.Instances[i], pp, instancesOfSheet);
                        int other;
                        if (byPartPin.TryGetValue(key, out other)) Union(parent, other, offset[i] + j);
                        else byPartPin[key] = offset[i] + j;
                    }

            // netOf maps a union-find root to its single DesignNet, so all slots that share a root
            // collect into one net, visited in instance order.
            var netOf = new Dictionary<int, DesignNet>();
            var used = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            var listed = new HashSet<string>(StringComparer.CurrentCulture);
            for (int i = 0; i < d.Instances.Count; i++)
            {
                var inst = d.Instances[i];
                var list = new List<DesignNet>();
                d.LocalNets[inst] = list;
                for (int j = 0; j < conns[i].Nets.Count; j++)
                {
                    var local = conns[i].Nets[j];
                    int root = Find(parent, offset[i] + j);
                    DesignNet dn;
                    if (!netOf.TryGetValue(root, out dn))
                    {
                        dn = new DesignNet();
                        netOf[root] = dn;
                        d.Nets.Add(dn);
                    }
                    list.Add(dn);
                    if (!dn.Sheets.Contains(inst)) dn.Sheets.Add(inst);
                    // Bus and no-connect flags are OR-ed over all local nets; bus name and net
                    // class keep the first non-empty value found.
                    dn.IsBus |= local.IsBus;
                    dn.HasNoConnect |= local.HasNoConnect;
                    if (string.IsNullOrEmpty(dn.BusName)) dn.BusName = local.BusName;
                    if (string.IsNullOrEmpty(dn.NetClass)) dn.NetClass = local.NetClass;
                    // A pin placed with several units is listed once, with the first unit.
                    foreach (var pp in local.Pins)
                        if (listed.Add(PartPinKey(inst, pp, instancesOfSheet)))
                            dn.Pins.Add(new DesignPin
                            {
                                Instance = inst,
                                Component = pp.Component,
                                Pin = pp.Pin,
                                Type = pp.Type,
                                Designator = Qualify(inst, pp.Component.Designator, instancesOfSheet),
                            });
                    // Every distinct name from the joined local nets becomes an alias, and the
                    // first alias later becomes the net's name.
                    string nm = NameOf(local, inst);
                    if (!string.IsNullOrEmpty(nm) && !dn.Aliases.Contains(nm)) dn.Aliases.Add(nm);
                }
            }

            // Nets without aliases get N$1, N$2 and so on in d.Nets order; a repeated name gets a
            // suffix, e.g. the second net named VCC becomes VCC#2 and the third VCC#3.
            int anon = 1;
            foreach (var dn in d.Nets)
            {
                string name = dn.Aliases.Count > 0 ? dn.Aliases[0] : null;
                if (string.IsNullOrEmpty(name)) name = "N$" + (anon++).ToString(CultureInfo.InvariantCulture);
                int c;
                if (used.TryGetValue(name, out c)) { used[name] = c + 1; name = name + "#" + (c + 1).ToString(CultureInfo.InvariantCulture); }
                else used[name] = 1;
                dn.Name = name;
                if (doc != null)
                {
                    // ClassOf falls back to the first class, so whenever classes exist every net
                    // without a class of its own gets one; a class that is already set takes
                    // precedence.
                    var cls = doc.ClassOf(name);
                    if (cls != null && string.IsNullOrEmpty(dn.NetClass)) dn.NetClass = cls.Name;
                }
            }

            var byDesignator = new Dictionary<string, DesignComponent>(StringComparer.CurrentCulture);
            foreach (var inst in d.Instances)
                foreach (var it in inst.Sheet.Items)
                {
                    var c = it as ComponentItem;
                    if (c == null) continue;
                    string des = Qualify(inst, c.Designator, instancesOfSheet);
                    var symbol = lib != null ? lib.Get(c.SymbolId) : null;
                    // Units of a multi-unit symbol share one key per designator and symbol id, so
                    // they gather in one DesignComponent; single-unit items also include the item
                    // Id, which keeps them separate even when designators repeat.
                    string key = symbol != null && symbol.UnitCount > 1
                        ? des + "|" + c.SymbolId
                        : des + "|" + c.SymbolId + "|" + c.Id.ToString(CultureInfo.InvariantCulture);
                    DesignComponent dc;
                    if (!byDesignator.TryGetValue(key, out dc))
                    {
                        dc = new DesignComponent
                        {
                            Designator = des,
                            SymbolId = c.SymbolId,
                            Value = c.Value,
                            Instance = inst,
                            ExcludeFromBom = c.ExcludeFromBom,
                            DeclaredUnits = symbol != null ? symbol.UnitCount : 1,
                        };
                        byDesignator[key] = dc;
                        d.Components.Add(dc);
                    }
                    dc.Units.Add(c);
                    if (string.IsNullOrEmpty(dc.Value) && !string.IsNullOrEmpty(c.Value)) dc.Value = c.Value;
                    // A later unit overwrites an earlier unit's field that has the same key.
                    foreach (var f in c.Fields) dc.Fields[f.Key] = f.Value;
                }

            d.Components.Sort((a, b) => CompareDesignators(a.Designator, b.Designator));
            d.Nets.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return d;
        }

        /// <summary>
        /// Power and global names are used as they are; port names and named local nets are
        /// prefixed with the instance path, e.g. path "/A1/B2" and port CLK give "A1/B2/CLK". Names
        /// beginning with "N$" are skipped.
        /// </summary>
        private static string NameOf(LocalNet local, SheetInstance inst)
        {
            if (!string.IsNullOrEmpty(local.PowerName)) return local.PowerName;
            if (!string.IsNullOrEmpty(local.GlobalName)) return local.GlobalName;
            if (!string.IsNullOrEmpty(local.PortName))
                return inst.Path == "/" ? local.PortName : inst.Path.TrimStart('/') + "/" + local.PortName;
            if (!string.IsNullOrEmpty(local.Name) && !local.Name.StartsWith("N$", StringComparison.Ordinal))
                return inst.Path == "/" ? local.Name : inst.Path.TrimStart('/') + "/" + local.Name;
            return null;
        }

        /// <summary>
        /// One pin of one part in one sheet instance: the units of a part share designator,
        /// symbol and Id, and a pin is known by its number.
        /// </summary>
        private static string PartPinKey(SheetInstance inst, PlacedPin pp, Dictionary<int, int> instancesOfSheet)
        {
            ComponentItem c = pp.Component;
            return Qualify(inst, c.Designator + "|" + c.SymbolId + "|" + c.Id.ToString(CultureInfo.InvariantCulture)
                + "|" + pp.Number, instancesOfSheet);
        }

        /// <summary>
        /// Designators stay unchanged on the root path or when the sheet is placed at most once;
        /// otherwise slashes in the path become dashes, e.g. path "/A1/B2" and R5 give "A1-B2-R5".
        /// </summary>
        private static string Qualify(SheetInstance inst, string designator, Dictionary<int, int> instancesOfSheet)
        {
            if (string.IsNullOrEmpty(designator)) return "";
            if (inst.Path == "/") return designator;
            int c;
            if (instancesOfSheet != null && instancesOfSheet.TryGetValue(inst.Sheet.Id, out c) && c <= 1) return designator;
            return inst.Path.TrimStart('/').Replace('/', '-') + "-" + designator;
        }

        /// <summary>
        /// stack holds the sheet Ids on the current branch, so only real self-nesting is cut off;
        /// the same sheet may still appear on separate branches.
        /// </summary>
        private static void Walk(SchematicDocument doc, Sheet sheet, SheetInstance parent, SheetSymbolItem via, string path, Design d, List<int> stack)
        {
            if (stack.Contains(sheet.Id))
            {
                d.Problems.Add("Лист «" + sheet.Name + "» вставлен сам в себя — вложение прервано.");
                return;
            }
            var inst = new SheetInstance { Sheet = sheet, Parent = parent, Symbol = via, Path = path, Index = d.Instances.Count };
            d.Instances.Add(inst);
            if (parent != null) parent.Children.Add(inst);
            stack.Add(sheet.Id);
            foreach (var it in sheet.Items)
            {
                var sym = it as SheetSymbolItem;
                if (sym == null) continue;
                var child = doc.SheetById(sym.SheetId);
                if (child == null)
                {
                    d.Problems.Add("Блок " + sym.Designator + " на листе «" + sheet.Name + "» ссылается на несуществующий лист.");
                    continue;
                }
                // The block designator extends the path: "/" plus A1 gives "/A1", and inside it B2
                // gives "/A1/B2".
                string childPath = (path == "/" ? "/" : path + "/") + sym.Designator;
                Walk(doc, child, inst, sym, childPath, d, stack);
            }
            // Popping on return lets sibling blocks place the same sheet again.
            stack.Remove(sheet.Id);
        }

        /// <summary>
        /// Prefixes before the first digit compare by culture, then the first digit run compares
        /// numerically, so R2 sorts before R10.
        /// </summary>
        public static int CompareDesignators(string a, string b)
        {
            string pa = Prefix(a), pb = Prefix(b);
            int c = string.Compare(pa, pb, StringComparison.CurrentCulture);
            if (c != 0) return c;
            return Number(a).CompareTo(Number(b));
        }

        private static string Prefix(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            int n = 0;
            while (n < s.Length && !char.IsDigit(s[n])) n++;
            return s.Substring(0, n);
        }

        /// <summary>
        /// Reads the first digit run after the prefix, e.g. "R12A" gives 12; no digits or an
        /// unparsable run give 0.
        /// </summary>
        private static int Number(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int n = 0;
            while (n < s.Length && !char.IsDigit(s[n])) n++;
            int e = n;
            while (e < s.Length && char.IsDigit(s[e])) e++;
            int v;
            return int.TryParse(s.Substring(n, e - n), out v) ? v : 0;
        }

        private static int Find(int[] parent, int i)
        {
            // Path halving: each visited slot is pointed at its grandparent, which shortens later
            // lookups.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        private static void Union(int[] parent, int a, int b)
        {
            int ra = Find(parent, a), rb = Find(parent, b);
            // The root of b is attached under the root of a.
            if (ra != rb) parent[rb] = ra;
        }

        /// <summary>
        /// Назначение позиционных обозначений (U1, R5…). Нумерация идёт по листам в порядке
        /// документа и внутри листа — слева направо и сверху вниз. <paramref name="renumberAll"/>
        /// переписывает даже уже обозначенные компоненты; иначе существующие номера сохраняются,
        /// а новые продолжают сквозную нумерацию по префиксу.
        /// </summary>
        public static int Annotate(SchematicDocument doc, ISymbolSource lib, bool renumberAll)
        {
            // next holds the highest number used per prefix; when existing numbers are kept, it is
            // seeded with their maximum across all sheets, so after R7 a new resistor gets R8.
            var next = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            // The units of one part share its Id and so one designator.
            var byId = new Dictionary<int, string>();
            int changed = 0;

            if (!renumberAll)
                foreach (var sheet in doc.Sheets)
                    foreach (var it in sheet.Items)
                    {
                        var c = it as ComponentItem;
                        if (c == null || string.IsNullOrEmpty(c.Designator)) continue;
                        string pre = Prefix(c.Designator);
                        int n = Number(c.Designator);
                        int cur;
                        if (!next.TryGetValue(pre, out cur) || n > cur) next[pre] = n;
                        if (n > 0 && !byId.ContainsKey(c.Id)) byId[c.Id] = c.Designator;
                    }

            foreach (var sheet in doc.Sheets)
            {
                // слева направо, сверху вниз
                var items = new List<ComponentItem>();
                foreach (var it in sheet.Items) { var c = it as ComponentItem; if (c != null) items.Add(c); }
                // Items fall into rows 100 units tall by Y, and within a row are ordered by X; Y
                // values 150 and 199 share row 1.
                items.Sort(delegate (ComponentItem a, ComponentItem b)
                {
                    int ra = (int)(a.Position.Y / 100.0), rb = (int)(b.Position.Y / 100.0);
                    if (ra != rb) return ra.CompareTo(rb);
                    return a.Position.X.CompareTo(b.Position.X);
                });

                foreach (var c in items)
                {
                    var sym = lib != null ? lib.Get(c.SymbolId) : null;
                    // The library prefix is preferred, then the current designator's prefix, and
                    // "U" is the last fallback.
                    string prefix = sym != null ? sym.Prefix : Prefix(c.Designator).TrimEnd('?');
                    if (string.IsNullOrEmpty(prefix)) prefix = "U";
                    // When existing numbers are kept, only items whose designator has no number
                    // above 0 (empty or e.g. "R?") are given a new one.
                    if (!renumberAll && !string.IsNullOrEmpty(c.Designator) && Number(c.Designator) > 0) continue;
                    string des;
                    if (!byId.TryGetValue(c.Id, out des))
                    {
                        int cur;
                        next.TryGetValue(prefix, out cur);
                        cur++;
                        next[prefix] = cur;
                        des = prefix + cur.ToString(CultureInfo.InvariantCulture);
                        byId[c.Id] = des;
                    }
                    // Only designators that actually change are counted in the result.
                    if (c.Designator != des) { c.Designator = des; changed++; }
                }
                // The renumbering may change many items, so the sheet's index is dropped and its
                // revision bumped once per sheet.
                sheet.ChangedAll(lib);
            }
            return changed;
        }
    }
}
