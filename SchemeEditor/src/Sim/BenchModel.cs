/*
 * Holds the bench view of a schematic. Design nets are numbered as solver nodes through NodeOfNet
 * and NetOfNode, where index 0 is ground and is kept null so node numbers index the list directly.
 * BenchPart links each component to its simulation elements, pin nodes and limits, and BenchIssue
 * is one entry in the list of remarks. NetName gives unnamed nets readable names from the
 * designators on them, using a per-designator pin count that is built on the first call and then
 * kept.
 */
using System;
using System.Collections.Generic;
using SchemeEditor.Model;

namespace SchemeEditor.Sim
{
    /// <summary>Рабочее место схемы: всё, что редактор показывает оболочке стенда.</summary>
    public sealed class BenchModel
    {
        public Design Design;
        public readonly Dictionary<DesignNet, int> NodeOfNet = new Dictionary<DesignNet, int>();
        public readonly List<DesignNet> NetOfNode = new List<DesignNet> { null };
        public readonly List<BenchPart> Parts = new List<BenchPart>();
        public readonly Dictionary<DesignComponent, BenchPart> PartOf = new Dictionary<DesignComponent, BenchPart>();
        public SimCircuit Circuit = new SimCircuit();
        public bool HasTouch, HasEcg, HasAntenna, HasMic, HasLight, HasTemperature, HasAir;
        /// <summary>Моделирующие указания схемы, выводимые в список замечаний.</summary>
        public readonly List<string> Notes = new List<string>();
        /// <summary>Проверки, которые можно записать ещё до запуска,
        /// — чтобы они попадали в тот же список замечаний, что и схемные проверки.</summary>
        public readonly List<BenchIssue> StaticIssues = new List<BenchIssue>();
        public string GroundNote = "";
        public int BodyNode = -1;
        Dictionary<string, int> _pinCount;

        /// <summary>Узел расчёта для цепи страницы; -1, если такого узла нет.</summary>
        public int NodeOfLocal(SheetInstance inst, LocalNet net)
        {
            // Each sheet instance maps to a list of design nets indexed by LocalNet.Index; an
            // unknown instance, an index out of range or an unmapped net all give -1.
            if (Design == null || inst == null || net == null) return -1;
            List<DesignNet> list;
            if (!Design.LocalNets.TryGetValue(inst, out list)) return -1;
            if (net.Index < 0 || net.Index >= list.Count) return -1;
            DesignNet dn = list[net.Index];
            int node;
            return dn != null && NodeOfNet.TryGetValue(dn, out node) ? node : -1;
        }

        public string NodeName(int node)
        {
            // Node 0 is always ground. Nodes backed by a design net use its display name; other
            // nodes fall back to the circuit's own node names, and "?" is returned when out of
            // range.
            if (node == 0) return "земля";
            if (node > 0 && node < NetOfNode.Count && NetOfNode[node] != null) return NetName(NetOfNode[node]);
            if (node < 0 || node >= Circuit.NodeNames.Count) return "?";
            return Circuit.NodeNames[node];
        }

        /// <summary>Имя цепи. Безымянная цепь («N$11») называется по обозначениям деталей на ней;
        /// цепь с именем не трогается.</summary>
        public string NetName(DesignNet net)
        {
            if (net == null) return "?";
            // Named nets, and unnamed nets without pins, keep their original name.
            if (!net.Name.StartsWith("N$", StringComparison.Ordinal) || net.Pins.Count == 0) return net.Name;
            // The count of pins per designator across all nets is computed once and then reused,
            // so it reflects the design as it was on the first call.
            if (_pinCount == null)
            {
                _pinCount = new Dictionary<string, int>();
                if (Design != null)
                    foreach (DesignNet dn in Design.Nets)
                        foreach (DesignPin pn in dn.Pins)
                        {
                            int k; _pinCount.TryGetValue(pn.Designator, out k);
                            _pinCount[pn.Designator] = k + 1;
                        }
            }
            List<string> ids = new List<string>();
            foreach (DesignPin pn in net.Pins)
            {
                if (string.IsNullOrEmpty(pn.Designator)) continue;
                int k;
                // У детали со многими выводами добавляется имя вывода.
                string id = _pinCount.TryGetValue(pn.Designator, out k) && k > 2 && !string.IsNullOrEmpty(pn.Name)
                          ? pn.Designator + "." + pn.Name : pn.Designator;
                if (!ids.Contains(id)) ids.Add(id);
                // After four distinct ids an ellipsis is added and the scan stops.
                if (ids.Count == 4) { ids.Add("…"); break; }
            }
            // If no pin had a designator, the raw net name is returned.
            return ids.Count > 0 ? string.Join("–", ids.ToArray()) : net.Name;
        }
    }

    /// <summary>
    /// A zero limit disables its check in BenchChecks, because every comparison there is guarded by
    /// a value greater than 0.
    /// </summary>
    public sealed class PartLimits
    {
        public double MaxCurrent;
        public double MaxVoltage;
        /// <summary>
        /// Values of 1e8 and above are treated as unlimited, except for polarised capacitors and
        /// LEDs.
        /// </summary>
        public double MaxReverse;
        public double MaxPower;
        public double MinSupply;
        public double MaxSupply;
        public string SupplyText = "";
    }

    public sealed class BenchPart
    {
        public DesignComponent Component;
        public string Designator = "";
        public string Kind = "";
        public SimElement Main;
        public bool NotSimulated;
        public bool BlackBox;
        public bool IsSource;
        public bool IsWireLike;
        public bool PolarCap;
        /// <summary>Гальваническая изоляция между выводами: путь короткого замыкания
        /// через такую деталь не проходит.</summary>
        public bool Isolating;
        public bool LabelSupply;
        public readonly List<SimElement> Elements = new List<SimElement>();
        public readonly List<int> SupplyPins = new List<int>();
        public readonly PartLimits Limits = new PartLimits();
        public IAdjustable Adjust;
        public readonly List<ISwitchable> Switches = new List<ISwitchable>();
        public readonly List<string> SwitchNames = new List<string>();
        public string AdjustCaption = "";
        public Indicator Indicator;
        public MeterKind Meter;
        public bool CommonAnode;
        /// <summary>
        /// Pin names map to solver nodes and are looked up ignoring case under the current culture.
        /// </summary>
        public readonly Dictionary<string, int> PinNodes = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        public string Color = "";
        public double NominalPower;
        public string ModelNote = "";

        public override string ToString() { return Designator + " " + Kind; }
    }

    public sealed class BenchIssue
    {
        public IssueLevel Level;
        public string Text = "";
        public BenchPart Part;
        public bool Short;
        /// <summary>Идентификатор смысла замечания.</summary>
        public string Key = "";
        /// <summary>Цепь схемы, которой касается замечание.</summary>
        public DesignNet Net;
        public override string ToString() { return (Level == IssueLevel.Error ? "Ошибка" : Level == IssueLevel.Warning ? "Внимание" : "К сведению") + ": " + Text; }
    }
}
