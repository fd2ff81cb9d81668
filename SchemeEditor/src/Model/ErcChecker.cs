/*
 * Runs an electrical rules check over a schematic and returns every finding as one list of issues.
 * Check flattens the document into a design if none is supplied, then passes the same shared
 * issues list through the net, component and sheet checks, which append to it. Short-circuit
 * findings are added after that, and the whole list is sorted by level. The net and component
 * rules read the flattened design, while the label and block-pin rules read each sheet's own local
 * connectivity. ToText takes the list that Check returned and renders it as a plain report with
 * totals.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SchemeEditor.Svg;

namespace SchemeEditor.Model
{
    /// <summary>
    /// Проверка схемы перед разработкой печатной платы.
    /// Смотрит на схему не как на картинку, а как на электрическую модель
    /// (она строится через <see cref="DesignBuilder"/>):
    /// висящие и закороченные выводы, конфликты выходов, неподключённые входы,
    /// дублирование позиционных обозначений, незаполненные
    /// номиналы и неиспользованные метки.
    /// </summary>
    public static class ErcChecker
    {
        /// <summary>
        /// Callers may pass a design they have already built so it is not flattened a second time;
        /// passing null makes Check build one from doc and lib.
        /// </summary>
        public static List<ErcIssue> Check(SchematicDocument doc, ISymbolSource lib, Design design)
        {
            var issues = new List<ErcIssue>();
            if (design == null) design = DesignBuilder.Flatten(doc, lib);
            // Each problem string that the design collected while flattening becomes an Error
            // under the rule "иерархия", with no sheet or position attached.
            foreach (string p in design.Problems)
                issues.Add(new ErcIssue { Level = ErcLevel.Error, Rule = "иерархия", Message = p });
            CheckNets(design, issues, lib);
            CheckComponents(design, issues, lib);
            CheckSheets(doc, lib, issues);
            issues.AddRange(ShortCircuit.Find(design, lib));
            // Issues are sorted in ascending order of their ErcLevel values. List.Sort is not a
            // stable sort, so issues of the same level may not stay in the order they were found.
            issues.Sort((a, b) => a.Level.CompareTo(b.Level));
            return issues;
        }

        // ------------------------------------------------------------------ цепи

        private static void CheckNets(Design design, List<ErcIssue> issues, ISymbolSource lib)
        {
            foreach (DesignNet net in design.Nets)
            {
                // Nets with no component pins are skipped, so none of the rules below ever fire
                // for a net made only of wires, labels or block pins.
                if (net.Pins.Count == 0) continue;
                // Each issue is tied to the sheet of the net's first sheet entry. If the net has
                // no sheet entries, the issue carries a null sheet.
                Sheet sheet = net.Sheets.Count > 0 ? net.Sheets[0].Sheet : null;
                // The default position for net-level issues is the first pin's point on the sheet.
                Point where = net.Pins.Count > 0 ? PinPoint(net.Pins[0], lib) : new Point();

                // Висящий вывод: к цепи подключён один вывод и на ней нет знака «не подключать».
                if (net.Pins.Count == 1 && !net.HasNoConnect)
                {
                    DesignPin only = net.Pins[0];
                    // A lone pin whose type is NotConnected is meant to stay unconnected, so it
                    // does not count as dangling.
                    if (only.Type != PinType.NotConnected)
                        issues.Add(new ErcIssue
                        {
                            Level = ErcLevel.Warning, Rule = "висящий вывод",
                            Message = "Вывод " + only.Designator + "." + only.Number + " никуда не подключён (цепь " + net.Name + ").",
                            Sheet = sheet, Position = where, Item = only.Component
                        });
                }

                // На цепи с признаком «не подключать» больше одного вывода — ошибка.
                if (net.HasNoConnect && net.Pins.Count > 1)
                    issues.Add(new ErcIssue
                    {
                        Level = ErcLevel.Error, Rule = "не подключать",
                        Message = "Цепь " + net.Name + " помечена как неподключаемая, но к ней подключено выводов: " + net.Pins.Count + ".",
                        Sheet = sheet, Position = where
                    });

                // Вывод с типом «не подключать» на цепи, где кроме него есть другие выводы.
                foreach (DesignPin p in net.Pins)
                    if (p.Type == PinType.NotConnected && net.Pins.Count > 1)
                        issues.Add(new ErcIssue
                        {
                            Level = ErcLevel.Error, Rule = "запрещённое подключение",
                            Message = "Вывод " + p.Designator + "." + p.Number + " не должен подключаться, но сидит на цепи " + net.Name + ".",
                            Sheet = sheet, Position = PinPoint(p, lib), Item = p.Component
                        });

                // Выходы: на одной цепи их больше одного.
                var drivers = new List<DesignPin>();
                var powerOuts = new List<DesignPin>();
                // Bidir, Tristate and OpenCollector pins count as outputs but are never added to
                // drivers, so only plain Output pins can trigger "два выхода". Passive and every
                // other type falls into passive, and one such pin is enough to suppress the "вход
                // без источника" warning. For example, one Output and two Input pins give outputs
                // 1 and inputs 2, so no net rule fires.
                int inputs = 0, outputs = 0, passive = 0;
                foreach (DesignPin p in net.Pins)
                {
                    switch (p.Type)
                    {
                        case PinType.Output:
                            drivers.Add(p); outputs++; break;
                        case PinType.PowerOut:
                            powerOuts.Add(p); outputs++; break;
                        case PinType.Bidir:
                        case PinType.Tristate:
                        case PinType.OpenCollector:
                            outputs++; break;
                        case PinType.Input:
                        case PinType.PowerIn:
                            inputs++; break;
                        default:
                            passive++; break;
                    }
                }

                // With two plain Output pins, for example U1.3 and U2.5, the message lists both
                // and the issue points at the first of them.
                if (drivers.Count > 1)
                    issues.Add(new ErcIssue
                    {
                        Level = ErcLevel.Error, Rule = "два выхода",
                        Message = "На цепи " + net.Name + " встретились выходы: " + Join(drivers) + ".",
                        Sheet = sheet, Position = PinPoint(drivers[0], lib), Item = drivers[0].Component
                    });

                // Выходы питания разных номиналов на одной цепи — конфликт источников.
                if (powerOuts.Count > 1)
                {
                    // Values are compared without regard to case, so "3V3" and "3v3" collapse into
                    // one entry and raise no conflict.
                    var distinct = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                    // A missing value is stored as an empty string, so a source with no value
                    // still counts as different from a source that has one.
                    foreach (DesignPin p in powerOuts) distinct.Add(p.Component.Value ?? "");
                    // When ShortCircuit.IsClash returns true for the set of distinct values, this
                    // rule stays silent, even though the values differ.
                    if (distinct.Count > 1 && !ShortCircuit.IsClash(distinct))
                        issues.Add(new ErcIssue
                        {
                            Level = ErcLevel.Error, Rule = "конфликт питания",
                            Message = "Цепь " + net.Name + " соединяет разные источники питания: " + Join(powerOuts) + ".",
                            Sheet = sheet, Position = PinPoint(powerOuts[0], lib), Item = powerOuts[0].Component
                        });
                }

                // Входы есть, выходов нет — вход ниоткуда не получит сигнала.
                if (inputs > 0 && outputs == 0 && passive == 0)
                    issues.Add(new ErcIssue
                    {
                        Level = ErcLevel.Warning, Rule = "вход без источника",
                        Message = "Цепь " + net.Name + " питает только входы, источника на ней нет.",
                        Sheet = sheet, Position = where
                    });

                // Состав шины: провод объявлен частью шины, но в объявлении этого блока его нет.
                if (!string.IsNullOrEmpty(net.BusName) && !net.IsBus)
                {
                    // An empty member list means the bus declares no members, and then no
                    // membership check is made.
                    List<string> members = Connectivity.BusMembers(net.BusName);
                    // Net names beginning with "N$" are exempt, using an ordinal prefix compare;
                    // any other name that is not in the list is reported.
                    if (members.Count > 0 && !members.Contains(net.Name) && !net.Name.StartsWith("N$", StringComparison.Ordinal))
                        issues.Add(new ErcIssue
                        {
                            Level = ErcLevel.Warning, Rule = "состав шины",
                            Message = "Цепь " + net.Name + " подключена к шине " + net.BusName + ", но не входит в её состав.",
                            Sheet = sheet, Position = where
                        });
                }
            }
        }

        // --------------------------------------------------------------- компоненты

        private static void CheckComponents(Design design, List<ErcIssue> issues, ISymbolSource lib)
        {
            // The CurrentCulture comparer is case-sensitive, so "R1" and "r1" are treated as
            // different designators. The first component seen with a designator claims it; with
            // three R1 parts, the second and third are each reported against the first.
            var byDesignator = new Dictionary<string, DesignComponent>(StringComparer.CurrentCulture);
            foreach (DesignComponent dc in design.Components)
            {
                Sheet sheet = dc.Instance != null ? dc.Instance.Sheet : null;
                // Component issues point at the first placed unit, or at the origin if no unit is
                // placed.
                Point where = dc.Units.Count > 0 ? dc.Units[0].Position : new Point();

                if (string.IsNullOrWhiteSpace(dc.Designator))
                {
                    issues.Add(new ErcIssue
                    {
                        Level = ErcLevel.Error, Rule = "без обозначения",
                        Message = "Компонент " + dc.SymbolId + " без обозначения (буквы с номером).",
                        Sheet = sheet, Position = where, Item = dc.Units.Count > 0 ? dc.Units[0] : null
                    });
                    // A component without a designator is reported only once; the duplicate, unit
                    // and value checks are skipped for it.
                    continue;
                }

                DesignComponent twin;
                if (byDesignator.TryGetValue(dc.Designator, out twin))
                    issues.Add(new ErcIssue
                    {
                        Level = ErcLevel.Error, Rule = "повтор обозначения",
                        Message = "Обозначение " + dc.Designator + " занято дважды: " + twin.SymbolId + " и " + dc.SymbolId + ".",
                        Sheet = sheet, Position = where, Item = dc.Units.Count > 0 ? dc.Units[0] : null
                    });
                else
                    byDesignator[dc.Designator] = dc;

                // Секции компонента из нескольких корпусов.
                if (dc.DeclaredUnits > 1)
                {
                    // HashSet.Add returns false for a unit number that is already present, and
                    // each such repeat is reported at that unit's own position.
                    var present = new HashSet<int>();
                    foreach (ComponentItem u in dc.Units)
                    {
                        if (!present.Add(u.Unit))
                            issues.Add(new ErcIssue
                            {
                                Level = ErcLevel.Error, Rule = "повтор секции",
                                Message = "Часть " + dc.Designator + ComponentItem.UnitLetter(u.Unit) + " поставлена дважды.",
                                Sheet = sheet, Position = u.Position, Item = u
                            });
                    }
                    var leftover = new List<string>();
                    // Units are expected to be numbered from 1 to DeclaredUnits. For example,
                    // DeclaredUnits 4 with units {1, 3} placed leaves "2, 4" as an Info issue.
                    // Unit numbers outside that range are not reported here.
                    for (int i = 1; i <= dc.DeclaredUnits; i++)
                        if (!present.Contains(i)) leftover.Add(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    if (leftover.Count > 0)
                        issues.Add(new ErcIssue
                        {
                            Level = ErcLevel.Info, Rule = "свободные секции",
                            Message = "У " + dc.Designator + " не поставлены секции: " + String.Join(", ", leftover.ToArray()) + " (корпус " + dc.SymbolId + ").",
                            Sheet = sheet, Position = where
                        });
                }

                // Parts flagged ExcludeFromBom may have no value without being reported.
                if (string.IsNullOrWhiteSpace(dc.Value) && !dc.ExcludeFromBom)
                    issues.Add(new ErcIssue
                    {
                        Level = ErcLevel.Info, Rule = "без номинала",
                        Message = "У компонента " + dc.Designator + " не задан номинал или тип.",
                        Sheet = sheet, Position = where, Item = dc.Units.Count > 0 ? dc.Units[0] : null
                    });
            }
        }

        // --------------------------------------------------------------- листы и метки

        private static void CheckSheets(SchematicDocument doc, ISymbolSource lib, List<ErcIssue> issues)
        {
            // These checks run on each sheet's own items and its local connectivity rather than on
            // the flattened design, so a label or block pin is judged only within its own sheet.
            foreach (Sheet sheet in doc.Sheets)
            {
                // Метка, не лежащая ни на одной цепи: скорее всего это «подвисший» текст.
                SheetConnectivity conn = Connectivity.Of(sheet, lib);
                foreach (SchematicItem it in sheet.Items)
                {
                    if (!(it is LabelItem)) continue;
                    var lbl = (LabelItem)it;
                    bool on = false;
                    // A label counts as placed only if some local net lists that exact label
                    // object in its Labels.
                    foreach (LocalNet n in conn.Nets)
                        if (n.Labels.Contains(lbl)) { on = true; break; }
                    if (!on)
                        issues.Add(new ErcIssue
                        {
                            Level = ErcLevel.Warning, Rule = "метка без цепи",
                            Message = "Метка «" + lbl.Text + "» не лежит ни на одной цепи.",
                            Sheet = sheet, Position = lbl.Position, Item = lbl
                        });
                }

                // Блоки иерархии: выводы блока без цепей вообще.
                foreach (SchematicItem it in sheet.Items)
                {
                    var box = it as SheetSymbolItem;
                    if (box == null) continue;
                    foreach (SheetPin pin in box.Pins)
                    {
                        // The pin's sheet position is worked out before the search so the issue
                        // can point at it.
                        Point where = box.PinPoint(pin);
                        bool connected = false;
                        foreach (LocalNet n in conn.Nets)
                        {
                            foreach (SheetPinConn spc in n.SheetPins)
                                if (spc.Symbol == box && spc.Pin == pin)
                                {
                                    // A net that holds this block pin but has no wires and no
                                    // component pins still leaves the block pin unconnected; for
                                    // example, a net made only of block pins and labels does not
                                    // count.
                                    if (n.Wires.Count > 0 || n.Pins.Count > 0) { connected = true; break; }
                                }
                            // Ends the outer search over nets as soon as one qualifying net has
                            // been found.
                            if (connected) break;
                        }
                        if (!connected)
                            issues.Add(new ErcIssue
                            {
                                Level = ErcLevel.Warning, Rule = "вывод блока",
                                Message = "Вывод «" + pin.Name + "» блока " + box.Designator + " не подключён.",
                                Sheet = sheet, Position = where, Item = box
                            });
                    }
                }
            }
        }

        // ------------------------------------------------------------------ сервис

        private static Point PinPoint(DesignPin p, ISymbolSource lib)
        {
            // Positions fall back in this order: the origin if there is no pin or component, then
            // the matching placed pin, then the component's own position.
            if (p == null || p.Component == null) return new Point();
            // With no library, def is null, and Placement.Pins receives null as the definition.
            SvgSymbol def = lib != null ? lib.Get(p.Component.SymbolId) : null;
            foreach (PlacedPin pp in Placement.Pins(p.Component, def))
                if (pp.Pin == p.Pin) return pp.Position;
            return p.Component.Position;
        }

        /// <summary>
        /// Builds a list of pins separated by commas as designator.number, for example "U1.3,
        /// U2.5".
        /// </summary>
        private static string Join(List<DesignPin> pins)
        {
            var sb = new System.Text.StringBuilder();
            foreach (DesignPin p in pins)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(p.Designator).Append('.').Append(p.Number);
            }
            return sb.ToString();
        }

        /// <summary>Текстовый отчёт (его удобно положить рядом со схемой и проверить глазами).</summary>
        public static string ToText(List<ErcIssue> issues, SchematicDocument doc)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Проверка схемы: " + doc.Title);
            // The report is stamped with the local time when it was made, not the time of the
            // check.
            sb.AppendLine("Дата: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            int errors = 0, warnings = 0, info = 0;
            foreach (ErcIssue i in issues)
            {
                // Any level other than Error or Warning is counted under "к сведению".
                if (i.Level == ErcLevel.Error) errors++;
                else if (i.Level == ErcLevel.Warning) warnings++;
                else info++;
            }
            sb.AppendLine("Ошибок: " + errors + ", предупреждений: " + warnings + ", к сведению: " + info);
            sb.AppendLine();
            // Issues are written in the order they come in, which is the sorted order that Check
            // returned, each one using its own ToString.
            foreach (ErcIssue i in issues) sb.AppendLine(i.ToString());
            return sb.ToString();
        }
    }
}
