/*
 * Turns a built Design into text exports: a plain net list, a grouped parts list in CSV, a SPICE
 * netlist, a KiCad .net S-expression and an EDIF 2.0.0 netlist. Each exporter walks d.Components
 * and d.Nets once and appends to a StringBuilder; nothing is kept between calls, so the exporters
 * can be called in any order. Where an ISymbolSource is passed, it supplies symbol categories, pin
 * lists and SPICE templates, and a null source simply disables those lookups. Nets without pins
 * are skipped by every format that lists pins, and each format escapes names with its own helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SchemeEditor.Svg;

namespace SchemeEditor.Model
{
    /// <summary>Выгрузка результатов разработки схемы: список соединений, спецификация (CSV),
    /// SPICE-нетлист, KiCad-нетлист, EDIF.</summary>
    public static class Exporters
    {
        /// <summary>
        /// Written into the KiCad tool field, the EDIF program field and the SPICE header.
        /// </summary>
        public const string Tool = "SchemeEditor 2.0";

        // ------------------------------------------------------------ список соединений

        /// <summary>Список соединений (netlist): каждая цепь и её выводы.</summary>
        public static string NetlistText(Design d)
        {
            // Output is a few '#' header lines, a blank line, then one line per net in the order
            // of d.Nets.
            var sb = new StringBuilder();
            sb.AppendLine("# Список цепей");
            sb.AppendLine("# Схема: " + d.Document.Title);
            // Local time is used, so two exports of an unchanged design still differ in this line.
            sb.AppendLine("# Дата: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            // The net count comes from CountUsed, which only counts nets joining two or more pins,
            // while the loop below also prints nets with a single pin.
            sb.AppendLine("# Листов (вхождений): " + d.Instances.Count + ", компонентов: " + d.Components.Count +
                          ", цепей: " + CountUsed(d));
            sb.AppendLine();
            foreach (DesignNet net in d.Nets)
            {
                // Only nets with no pins are left out; a one-pin net is still written.
                if (net.Pins.Count == 0) continue;
                sb.Append(net.Name);
                if (net.IsBus) sb.Append(" [шина " + net.BusName + "]");
                if (!string.IsNullOrEmpty(net.NetClass)) sb.Append(" {" + net.NetClass + "}");
                sb.Append(":");
                foreach (DesignPin pin in net.Pins)
                {
                    // Each pin is written as designator.number, e.g. R1.2. The /name suffix is
                    // added only when the name is non-empty and differs from the number, so
                    // U1.3/IN+ is written in full but R1.2 with name "2" is not.
                    sb.Append(' ').Append(pin.Designator).Append('.').Append(pin.Number);
                    if (!string.IsNullOrEmpty(pin.Name) && pin.Name != pin.Number)
                        sb.Append('/').Append(pin.Name);
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// A net is counted only when its pin list has more than one entry, so a net with zero or
        /// one pin adds nothing.
        /// </summary>
        private static int CountUsed(Design d)
        {
            int n = 0;
            foreach (DesignNet net in d.Nets)
                if (net.Pins.Count > 1) n++;
            return n;
        }

        // ------------------------------------------------------------ спецификация (CSV)

        public static string BomCsv(Design d, ISymbolSource lib, char separator)
        {
            var sb = new StringBuilder();
            // колонки пользовательских полей — объединение по всем компонентам (в порядке первого появления)
            var fieldNames = new List<string>();
            // The union also takes in components that are later skipped as excluded or power
            // symbols, so a column can end up empty in every row.
            foreach (DesignComponent c in d.Components)
                foreach (var kv in c.Fields)
                    if (!fieldNames.Contains(kv.Key)) fieldNames.Add(kv.Key);

            // Fixed columns come first, then one column per custom field; field names go through
            // Csv in case they contain the separator.
            sb.Append("Обозначение").Append(separator).Append("Наименование").Append(separator)
              .Append("Кол.").Append(separator).Append("Символ").Append(separator).Append("Лист");
            foreach (string f in fieldNames) sb.Append(separator).Append(Csv(f, separator));
            sb.AppendLine();

            // группируем по (Наименование, Символ)
            var groups = new Dictionary<string, List<DesignComponent>>(StringComparer.CurrentCulture);
            // The order list records keys in first-seen order, so rows follow component order
            // instead of dictionary order; the dictionary compares keys with the current culture.
            var order = new List<string>();
            foreach (DesignComponent c in d.Components)
            {
                // Components flagged ExcludeFromBom are dropped, as are those whose symbol
                // category equals "Питание" ignoring case. When the library is null or does not
                // know the symbol, the component stays in the list.
                if (c.ExcludeFromBom) continue;
                SvgSymbol sym = lib?.Get(c.SymbolId);
                if (sym != null && string.Equals(sym.Category, "Питание", StringComparison.CurrentCultureIgnoreCase))
                    continue; // питание/земля/port не специфицируются
                // The key joins Value and SymbolId with '|', so all components with value 10k and
                // the same symbol collapse into one row with their count in the Кол. column.
                string key = c.Value + "|" + c.SymbolId;
                if (!groups.TryGetValue(key, out List<DesignComponent> list))
                {
                    list = new List<DesignComponent>();
                    groups[key] = list;
                    order.Add(key);
                }
                list.Add(c);
            }

            foreach (string key in order)
            {
                List<DesignComponent> list = groups[key];
                // Designators in a group are sorted with DesignBuilder.CompareDesignators and then
                // joined with ", " into a single cell.
                list.Sort((a, b) => DesignBuilder.CompareDesignators(a.Designator, b.Designator));
                var desig = new StringBuilder();
                foreach (DesignComponent c in list) { if (desig.Length > 0) desig.Append(", "); desig.Append(c.Designator); }
                // Value, symbol, sheet name and every field value are taken from the first
                // component after sorting; other members of the group may hold different field
                // values that do not appear. A component with no Instance gets an empty sheet
                // cell.
                DesignComponent first = list[0];
                sb.Append(Csv(desig.ToString(), separator)).Append(separator)
                  .Append(Csv(first.Value, separator)).Append(separator)
                  .Append(list.Count.ToString(Inv)).Append(separator)
                  .Append(Csv(first.SymbolId, separator)).Append(separator)
                  .Append(Csv(first.Instance != null ? first.Instance.Sheet.Name : "", separator));
                foreach (string f in fieldNames)
                {
                    // If the first component lacks the field, v stays null and an empty cell is
                    // written.
                    first.Fields.TryGetValue(f, out string v);
                    sb.Append(separator).Append(Csv(v ?? "", separator));
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// A cell is quoted only when it contains the separator, a double quote or a line feed, and
        /// inner quotes are doubled: a"b;c with ';' becomes "a""b;c". Null gives an empty cell.
        /// </summary>
        private static string Csv(string s, char sep)
        {
            if (s == null) return "";
            if (s.IndexOf(sep) >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        // ------------------------------------------------------------ SPICE-нетлист (ngspice / LTSpice)

        /// <summary>SPICE-нетлист по шаблонам <c>SpiceTemplate</c> в библиотеке символов. Выводы символа
        /// заменяются на имя цепи (нормализованное: GND→0, недопустимые символы → '_'). Значения
        /// value/поля/обозначения подставляются; без шаблона строка строится по умолчанию.</summary>
        public static string Spice(Design d, ISymbolSource lib)
        {
            var sb = new StringBuilder();
            // Lines starting with '*' are comments in SPICE, so the title and timestamp do not
            // affect simulation.
            sb.AppendLine("* " + d.Document.Title);
            sb.AppendLine("* Выгружено " + Tool + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine();

            // номер вывода → имя цепи (нормализовано для SPICE); для шаблонов — и имя вывода
            var nodesByPin = NodesByPin(d, true);
            var nodesByNumber = NodesByPin(d, false);

            foreach (DesignComponent c in d.Components)
            {
                SvgSymbol sym = lib?.Get(c.SymbolId);
                // Power symbols are identified by the "Питание" category, matched the same way as
                // in BomCsv; without a library entry the component is exported.
                if (sym != null && string.Equals(sym.Category, "Питание", StringComparison.CurrentCultureIgnoreCase))
                    continue; // питание (GND/PORT/AGND) исключается из нетлиста
                string tpl = sym?.SpiceTemplate;
                // узлы всех юнитов компонента
                var nodes = new Dictionary<string, string>();
                // A component may have several units; their pin-to-node maps are merged into one,
                // and when two units give the same pin key, the unit visited later decides the
                // node. The default line lists each pin once, so it takes the numbers only.
                var pinNodes = string.IsNullOrEmpty(tpl) ? nodesByNumber : nodesByPin;
                foreach (ComponentItem u in c.Units)
                    if (pinNodes.TryGetValue(u, out var un)) foreach (var kv in un) nodes[kv.Key] = kv.Value;
                // Without a template, DefaultSpiceLine builds the line and returns null for a
                // component with no connected pins, in which case nothing is written.
                string line = string.IsNullOrEmpty(tpl) ? DefaultSpiceLine(c, nodes) : FillTemplate(tpl, c, nodes);
                if (!string.IsNullOrEmpty(line)) sb.AppendLine(line);
            }

            sb.AppendLine();
            // .end closes the SPICE deck; any lines after it would be ignored by the simulator.
            sb.AppendLine(".end");
            return sb.ToString();
        }

        private static string FillTemplate(string t, DesignComponent c, Dictionary<string, string> nodes)
        {
            // Scans the template left to right, copying plain text and replacing each {token}.
            // Example: "{ref:R} {pin:1} {pin:2} {value}" for R1 = 10k, with pin 1 on net VCC and
            // pin 2 on GND, gives "R1 VCC 0 10k".
            var sb = new StringBuilder();
            int i = 0;
            while (i < t.Length)
            {
                if (t[i] != '{') { sb.Append(t[i++]); continue; }
                int end = t.IndexOf('}', i);
                // A '{' without a closing '}' copies the rest of the template unchanged and ends
                // the scan.
                if (end < 0) { sb.Append(t.Substring(i)); break; }
                // The token is the text between the braces, and i then jumps past the '}', so
                // braces never nest and the next scan starts after the token.
                string token = t.Substring(i + 1, end - i - 1);
                i = end + 1;
                if (token == "ref") sb.Append(c.Designator);
                else if (token.StartsWith("ref:", StringComparison.Ordinal))
                    sb.Append(SpiceRef(c.Designator, token.Substring(4)));
                else if (token == "value") sb.Append(c.Value);
                else if (token.StartsWith("pin:", StringComparison.Ordinal))
                {
                    string num = token.Substring(4);
                    // The pin can be named by number or by pin name, since NodesByPin stores both
                    // keys. A pin that is not connected to any net is tied to node 0.
                    sb.Append(nodes.TryGetValue(num, out string n) ? n : "0");
                }
                else if (token.StartsWith("field:", StringComparison.Ordinal))
                {
                    c.Fields.TryGetValue(token.Substring(6), out string fv);
                    sb.Append(fv ?? "");
                }
                else sb.Append('{').Append(token).Append('}');
            }
            return sb.ToString();
        }

        /// <summary>SPICE-имя элемента: буква элемента добавляется перед обозначением, если обозначение
        /// ещё не начинается с неё (Q1 с буквой X → XQ1; R1 с буквой R остаётся R1).</summary>
        private static string SpiceRef(string designator, string letter)
        {
            // A blank designator becomes X, and surrounding spaces are trimmed. The prefix test
            // ignores case, so r5 with letter R stays r5.
            string des = string.IsNullOrEmpty(designator) ? "X" : designator.Trim();
            if (string.IsNullOrEmpty(letter)) return des;
            if (des.StartsWith(letter, StringComparison.OrdinalIgnoreCase)) return des;
            return letter + des;
        }

        private static string DefaultSpiceLine(DesignComponent c, Dictionary<string, string> nodes)
        {
            // сортируем по пинам-числам (1..n), потом по имени
            var keys = new List<string>(nodes.Keys);
            // When both keys parse as integers they are sorted numerically (2 before 10);
            // otherwise the pair is compared ordinally as text.
            keys.Sort((a, b) =>
            {
                if (int.TryParse(a, out int ia) && int.TryParse(b, out int ib)) return ia.CompareTo(ib);
                return string.Compare(a, b, StringComparison.Ordinal);
            });
            var sb = new StringBuilder();
            foreach (string k in keys) sb.Append(' ').Append(nodes[k]);
            // An empty node list means no pins are connected, so no element line is produced.
            if (sb.Length == 0) return null;
            // The first designator character picks the element name. R, C, L, D and Q keep the
            // designator, V and G get a V prefix (G5 → VG5), and anything else gets an X prefix
            // for a subcircuit call (U1 → XU1). An empty designator falls into the X case.
            char letter = char.ToUpperInvariant(c.Designator.Length > 0 ? c.Designator[0] : 'X');
            string name;
            switch (letter)
            {
                case 'R': case 'C': case 'L': name = c.Designator; break;
                case 'D': name = c.Designator; break;
                case 'V': case 'G': name = "V" + c.Designator; break;
                case 'Q': name = c.Designator; break;
                default: name = "X" + c.Designator; break;
            }
            // The result is the name, each node after a space, then a space and the value, e.g. R1
            // VCC 0 10k; an empty value leaves a trailing space.
            return name + sb + " " + (string.IsNullOrEmpty(c.Value) ? "" : c.Value);
        }

        private static Dictionary<ComponentItem, Dictionary<string, string>> NodesByPin(Design d, bool names)
        {
            // Walks every net once and files each pin under the unit it belongs to, mapping its
            // number, and with names also its name, to the net's SPICE node. The inner maps ignore
            // case using the current culture, and a key written by an earlier net is overwritten
            // by a later one.
            var res = new Dictionary<ComponentItem, Dictionary<string, string>>();
            foreach (DesignNet net in d.Nets)
            {
                string node = SpiceNode(net.Name);
                foreach (DesignPin p in net.Pins)
                {
                    if (!res.TryGetValue(p.Component, out Dictionary<string, string> dict))
                    {
                        dict = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                        res[p.Component] = dict;
                    }
                    dict[p.Number] = node; // по номеру и по имени вывода
                    if (names && !string.IsNullOrEmpty(p.Name)) dict[p.Name] = node;
                }
            }
            return res;
        }

        private static string SpiceNode(string netName)
        {
            // A null or empty net name maps to the ground node 0.
            if (string.IsNullOrEmpty(netName)) return "0";
            string s = netName.Trim();
            // GND/0/AGND/ЗЕМЛЯ — «0»; иначе всё, кроме букв, цифр, '_', '+', '-', заменяется на '_'
            if (string.Equals(s, "GND", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "0", StringComparison.Ordinal) ||
                string.Equals(s, "AGND", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "ЗЕМЛЯ", StringComparison.OrdinalIgnoreCase))
                return "0";
            // Every character except letters, digits, '_', '+' and '-' becomes '_', so "DATA 1/2"
            // becomes "DATA_1_2". Cyrillic letters count as letters and pass through unchanged.
            var sb = new StringBuilder();
            foreach (char ch in s)
                sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '+' || ch == '-' ? ch : '_');
            return sb.ToString();
        }

        // ------------------------------------------------------------ KiCad netlist (.net)

        public static string KiCadNetlist(Design d, ISymbolSource lib)
        {
            var sb = new StringBuilder();
            // Writes the KiCad netlist S-expression, version D; every quoted string goes through
            // Esc first.
            sb.AppendLine("(export (version D)");
            sb.AppendLine("  (design");
            sb.AppendLine("    (source \"" + Esc(d.Document.Title) + "\")");
            sb.AppendLine("    (date \"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\")");
            sb.AppendLine("    (tool \"" + Tool + "\"))");
            sb.AppendLine("  (components");
            // Unlike the parts list and the SPICE output, every component is written here, power
            // symbols and ExcludeFromBom ones included.
            foreach (DesignComponent c in d.Components)
            {
                // A component with no sheet Instance gets the root path "/", and the same path
                // fills both names and tstamps.
                string sheetPath = c.Instance != null ? c.Instance.Path : "/";
                sb.AppendLine("    (comp (ref \"" + Esc(c.Designator) + "\")");
                sb.AppendLine("      (value \"" + Esc(c.Value) + "\")");
                // The fields block is emitted only when the component has at least one custom
                // field.
                if (c.Fields.Count > 0)
                {
                    sb.AppendLine("      (fields");
                    foreach (var kv in c.Fields)
                        sb.AppendLine("        (field (name \"" + Esc(kv.Key) + "\") \"" + Esc(kv.Value) + "\")");
                    sb.AppendLine("      )");
                }
                sb.AppendLine("      (libsource (lib \"SchemeEditor\") (part \"" + Esc(c.SymbolId) + "\"))");
                sb.AppendLine("      (sheetpath (names \"" + Esc(sheetPath) + "\") (tstamps \"" + Esc(sheetPath) + "\"))");
                // The timestamp is the Id of the first unit, or 0 for a component with no units,
                // written in the invariant culture.
                sb.AppendLine("      (tstamp " + (c.Units.Count > 0 ? c.Units[0].Id : 0).ToString(Inv) + "))");
            }
            sb.AppendLine("  )");
            sb.AppendLine("  (nets");
            // Net codes count from 1 over the nets actually written, so skipped pinless nets leave
            // no gaps in the numbering.
            int code = 1;
            foreach (DesignNet net in d.Nets)
            {
                if (net.Pins.Count == 0) continue;
                sb.AppendLine("    (net (code " + (code++).ToString(Inv) + ") (name \"" + Esc(net.Name) + "\")");
                foreach (DesignPin p in net.Pins)
                    sb.AppendLine("      (node (ref \"" + Esc(p.Designator) + "\") (pin \"" + Esc(p.Number) + "\") (pintype \"" + KiCadPinType(p.Type) + "\"))");
                sb.AppendLine("    )");
            }
            sb.AppendLine("  )");
            sb.AppendLine(")");
            return sb.ToString();
        }

        /// <summary>
        /// Maps each PinType to the KiCad pin type keyword; any value not listed here becomes
        /// "passive".
        /// </summary>
        private static string KiCadPinType(PinType t)
        {
            switch (t)
            {
                case PinType.Input: return "input";
                case PinType.Output: return "output";
                case PinType.Bidir: return "bidirectional";
                case PinType.Tristate: return "tri_state";
                case PinType.OpenCollector: return "open_collector";
                case PinType.PowerIn: return "power_in";
                case PinType.PowerOut: return "power_out";
                case PinType.NotConnected: return "no_connect";
                case PinType.Unspecified: return "unspecified";
                default: return "passive";
            }
        }

        // ------------------------------------------------------------ EDIF netlist

        /// <summary>EDIF 2.0.0 netlist: библиотека — по одной ячейке <c>Cell</c> с интерфейсом (вывод «P»+Номер)
        /// для каждого используемого <c>SymbolId</c>; рабочая библиотека — экземпляры и цепи.</summary>
        public static string Edif(Design d, ISymbolSource lib)
        {
            var sb = new StringBuilder();
            // The title, turned into an EDIF identifier, names both the top cell in WORK and the
            // design at the end.
            string design = EdifName(d.Document.Title);
            sb.AppendLine("(edif " + design);
            sb.AppendLine("  (edifVersion 2 0 0)");
            sb.AppendLine("  (edifLevel 0)");
            sb.AppendLine("  (keywordMap (keywordLevel 0))");
            // EDIF timeStamp takes year, month, day, hour, minute and second as separate numbers,
            // hence the space-separated format.
            sb.AppendLine("  (status (written (timeStamp " + DateTime.Now.ToString("yyyy MM dd HH mm ss") + ") (program \"" + Tool + "\")))");

            // ячейки библиотеки: по одной на SymbolId (интерфейс — номера выводов, порты класса INOUT)
            sb.AppendLine("  (library LIB_SchemeEditor");
            sb.AppendLine("    (edifLevel 0)");
            sb.AppendLine("    (technology (numberDefinition))");
            // Holds one entry per distinct SymbolId, compared ordinally, with that symbol's
            // distinct pin numbers in library order. A symbol the library does not know gets an
            // empty interface.
            var symIds = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (DesignComponent c in d.Components)
            {
                if (!symIds.ContainsKey(c.SymbolId))
                {
                    var pinNames = new List<string>();
                    SvgSymbol sym = lib?.Get(c.SymbolId);
                    if (sym != null)
                        foreach (SymbolPin pin in sym.Pins) if (!pinNames.Contains(pin.Number)) pinNames.Add(pin.Number);
                    symIds[c.SymbolId] = pinNames;
                }
            }
            foreach (System.Collections.Generic.KeyValuePair<string, List<string>> kv in symIds)
            {
                sb.AppendLine("    (cell " + EdifName(kv.Key) + " (cellType GENERIC)");
                sb.AppendLine("      (view netlist (viewType NETLIST)");
                sb.AppendLine("        (interface");
                // Port names are "P" plus the pin number through EdifName, e.g. pin 1 → P1, so
                // they are valid identifiers even for purely numeric pins.
                foreach (string pn in kv.Value)
                    sb.AppendLine("          (port " + EdifName("P" + pn) + " (direction INOUT))");
                sb.AppendLine("        )");
                sb.AppendLine("      )");
                sb.AppendLine("    )");
            }
            sb.AppendLine("  )");

            // рабочая библиотека: экземпляры и цепи
            sb.AppendLine("  (library WORK");
            sb.AppendLine("    (edifLevel 0)");
            sb.AppendLine("    (technology (numberDefinition))");
            sb.AppendLine("    (cell " + design + " (cellType GENERIC)");
            sb.AppendLine("      (view netlist (viewType NETLIST)");
            sb.AppendLine("        (interface)");
            sb.AppendLine("        (contents");
            // Every component gets an instance named by its designator, pointing to the cell for
            // its SymbolId in LIB_SchemeEditor.
            foreach (DesignComponent c in d.Components)
            {
                sb.AppendLine("          (instance " + EdifName(c.Designator));
                sb.AppendLine("            (viewRef netlist (cellRef " + EdifName(c.SymbolId) + " (libraryRef LIB_SchemeEditor)))");
                sb.AppendLine("            (property VALUE (string \"" + Esc(c.Value) + "\"))");
                sb.AppendLine("          )");
            }
            foreach (DesignNet net in d.Nets)
            {
                if (net.Pins.Count == 0) continue;
                sb.AppendLine("          (net " + EdifName(net.Name) + " (joined");
                foreach (DesignPin p in net.Pins)
                    sb.AppendLine("            (portRef " + EdifName("P" + p.Number) + " (instanceRef " + EdifName(p.Designator) + "))");
                sb.AppendLine("          ))");
            }
            sb.AppendLine("        )");
            sb.AppendLine("      )");
            sb.AppendLine("    )");
            sb.AppendLine("  )");
            sb.AppendLine("  (design " + design);
            sb.AppendLine("    (cellRef " + design + " (libraryRef WORK))");
            sb.AppendLine("  )");
            sb.AppendLine(")");
            return sb.ToString();
        }

        /// <summary>
        /// Every character that is not an ASCII letter or digit becomes '_', and N is added in
        /// front when the result does not start with a letter: "1k" → "N1k", "+5V" → "N_5V", "Щ1" →
        /// "N_1". Null or empty gives "N_".
        /// </summary>
        private static string EdifName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "N_";
            var sb = new StringBuilder();
            foreach (char ch in s)
                sb.Append(char.IsLetterOrDigit(ch) && ch < 128 ? ch : '_');
            if (sb.Length == 0 || !char.IsLetter(sb[0])) sb.Insert(0, 'N');
            return sb.ToString();
        }

        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled before quotes are escaped, so a"b\c becomes a\"b\\c and the
            // backslashes added for quotes are not doubled again. Null or empty gives "".
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Numbers written into the exports use this culture, so the output does not depend on the
        /// user's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
