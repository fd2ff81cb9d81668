/*
 * Turns a schematic design into a simulation model. Nets become numbered nodes, and ground nets
 * are merged into node 0. Each component's pins are mapped to those nodes, then a builder chosen
 * by kind through SimRegistry adds elements through a PartBuild helper. The public Build sets a
 * thread-static sheet scope that InScope and the component loop consult. BuildScoped may rebuild
 * the model once with a chosen net as ground when no ground name is found. After the components,
 * label supplies are added if no source exists, and TieIslands gives every floating group a 1 MΩ
 * path to ground.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.Sim
{
    /// <summary>Что собралось из одного позиционного обозначения</summary>
    public sealed class PartBuild
    {
        public BenchModel Model;
        public BenchPart Part;
        public DesignComponent C;
        public SvgSymbol Symbol;
        /// <summary>Подстановка ключей выводов, заданная в описании модели</summary>
        public readonly Dictionary<string, string> Remap = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Pin keys (number and name, compared case-insensitively in the current culture) mapped to
        /// node numbers. MapPins fills it first, and Pin extends it when a builder asks for an
        /// unwired pin.
        /// </summary>
        internal Dictionary<string, int> PinMap;
        /// <summary>
        /// The same keys mapped to their schematic net. Connected uses it to tell whether a pin
        /// reaches anything besides itself.
        /// </summary>
        internal Dictionary<string, DesignNet> NetMap;
        /// <summary>
        /// Counts the elements added through Add, so the second and later ones get a #n suffix.
        /// </summary>
        int _suffix;

        public string Value { get { return C.Value ?? ""; } }
        public string Des { get { return C.Designator; } }
        public string Lower { get { return (C.Value ?? "").ToLowerInvariant(); } }
        public string Field(string name) { string v; return C.Fields.TryGetValue(name, out v) ? v : ""; }

        /// <summary>
        /// Every pin lookup passes through Remap first, so a model spec can redirect one pin key to
        /// another.
        /// </summary>
        private string Key(string key) { string v; return Remap.TryGetValue(key, out v) ? v : key; }

        /// <summary>Узел по позиции вывода: «1», «2», «A». Неподключённый вывод получает свой узел.</summary>
        public int Pin(string key)
        {
            key = Key(key);
            int n;
            if (PinMap.TryGetValue(key, out n)) return n;
            // An unwired pin gets a fresh node named designator.key. The null entry in NetOfNode
            // keeps that list indexed by node number, as BuildScoped reads it. The node is cached,
            // so asking twice returns the same node.
            n = Model.Circuit.AddNode(Des + "." + key);
            Model.NetOfNode.Add(null);
            PinMap[key] = n;
            return n;
        }

        public bool HasPin(string key)
        {
            key = Key(key);
            // Besides mapped pins, a pin also counts as present when the symbol declares it by
            // number or name, even if it is not wired.
            if (PinMap.ContainsKey(key)) return true;
            if (Symbol != null)
                foreach (SymbolPin p in Symbol.Pins)
                    if (string.Equals(p.Number, key, StringComparison.CurrentCultureIgnoreCase) ||
                        string.Equals(p.Name, key, StringComparison.CurrentCultureIgnoreCase)) return true;
            return false;
        }

        /// <summary>Подключён ли вывод к какой-то цепи (не висит в воздухе)</summary>
        public bool Connected(string key)
        {
            key = Key(key);
            DesignNet n;
            // A net that holds only this pin counts as not connected.
            return NetMap.TryGetValue(key, out n) && n != null && n.Pins.Count > 1;
        }

        public T Add<T>(T e) where T : SimElement
        {
            // Example: for R1 the first element is named R1, the next R1#1, then R1#2. The first
            // element added becomes the part's Main.
            e.Name = Des + (_suffix == 0 ? "" : "#" + _suffix.ToString(CultureInfo.InvariantCulture));
            _suffix++;
            e.Owner = C;
            Part.Elements.Add(e);
            Model.Circuit.Add(e);
            if (Part.Main == null) Part.Main = e;
            return e;
        }

        /// <summary>Свой внутренний узел элемента; в выводы части попадает под ключом «#тег» с номером узла.</summary>
        public int NewNode(string tag)
        {
            int n = Model.Circuit.AddNode(Des + "#" + tag);
            Model.NetOfNode.Add(null);
            // The key includes the node number, so repeated tags never overwrite each other in
            // PinNodes.
            Part.PinNodes["#" + tag + n.ToString(CultureInfo.InvariantCulture)] = n;
            return n;
        }

        /// <summary>Первое число из значения компонента</summary>
        public double Num(double fallback, params string[] units)
        {
            return SimValue.ParsePlain(Value, fallback, units);
        }

        /// <summary>Величина заданной единицы из значения компонента</summary>
        public double Unit(string unit, double fallback)
        {
            return SimValue.ParseUnit(Value, unit, fallback);
        }

        /// <summary>Содержит ли значение компонента, приведённое к нижнему регистру, одно из слов</summary>
        public bool Says(params string[] words)
        {
            string v = Lower;
            foreach (string w in words) if (v.Contains(w)) return true;
            return false;
        }

        /// <summary>Наибольшее из всех чисел заданной единицы (или без единицы) в значении: «12,5…70Мбайт/с» даёт 70</summary>
        public double MaxNum(double fallback, string unit)
        {
            double best = double.NaN;
            foreach (Quantity q in SimValue.Tokens(Value))
                if (q.Unit == "" || q.Unit == unit) if (double.IsNaN(best) || q.Value > best) best = q.Value;
            return double.IsNaN(best) ? fallback : best;
        }

        /// <summary>
        /// Switches and SwitchNames are appended together, so their indices correspond.
        /// </summary>
        public void Switch(ISwitchable s, string name) { Part.Switches.Add(s); Part.SwitchNames.Add(name); }
    }

    public static class SimBuilder
    {
        /// <summary>
        /// The scope of the current build, null for the whole design. The public Build sets it
        /// around BuildScoped and clears it afterwards. Being thread-static, builds on different
        /// threads keep separate scopes.
        /// </summary>
        [ThreadStatic]
        static System.Collections.Generic.ICollection<SheetInstance> _scope;

        public static BenchModel Build(Design d, ISymbolSource lib, BenchEnvironment env)
        {
            return Build(d, lib, env, (ICollection<SheetInstance>)null);
        }

        /// <summary>Экземпляры листа вместе с их вложениями — состав, с которым можно собрать симуляцию отдельно</summary>
        public static List<SheetInstance> SheetScope(Design d, Sheet sheet)
        {
            List<SheetInstance> list = new List<SheetInstance>();
            foreach (SheetInstance inst in d.Instances)
                if (inst.Sheet == sheet) AddTree(inst, list);
            return list;
        }

        static void AddTree(SheetInstance inst, List<SheetInstance> list)
        {
            if (list.Contains(inst)) return;
            list.Add(inst);
            foreach (SheetInstance c in inst.Children) AddTree(c, list);
        }

        /// <summary>То же, что обычная сборка, но только по заданным экземплярам листов: компоненты других
        /// листов в модель не входят, цепи без выводов этих экземпляров — тоже.</summary>
        public static BenchModel Build(Design d, ISymbolSource lib, BenchEnvironment env, ICollection<SheetInstance> scope)
        {
            _scope = scope;
            // finally clears the scope even if the build throws, so later calls on this thread are
            // not restricted.
            try { return BuildScoped(d, lib, env); }
            finally { _scope = null; }
        }

        static bool InScope(DesignNet n)
        {
            if (_scope == null) return true;
            // A net is in scope if any of its pins belongs to a scoped instance. Under a scope, a
            // net without pins is out.
            foreach (DesignPin p in n.Pins)
                if (p.Instance != null && _scope.Contains(p.Instance)) return true;
            return false;
        }

        static BenchModel BuildScoped(Design d, ISymbolSource lib, BenchEnvironment env)
        {
            // The first attempt uses ground-named nets only. A non-empty GroundNote means one was
            // found, and this model is final.
            BenchModel m = Build(d, lib, env, (DesignNet)null);
            if (m.GroundNote.Length > 0) return m;
            // 1) общим проводом берём минус первого источника схемы
            foreach (BenchPart p in m.Parts)
            {
                // Label supplies are skipped, so only the minus of a real schematic source can
                // become ground.
                VoltageSourceElement vs = p.IsSource && !p.LabelSupply ? p.Main as VoltageSourceElement : null;
                // The minus must sit on a net node. If B is 0 or below, or NetOfNode holds null
                // there (an unwired pin node), that source is passed over.
                if (vs != null && vs.B > 0 && vs.B < m.NetOfNode.Count && m.NetOfNode[vs.B] != null)
                {
                    // The model is rebuilt rather than edited, because merging a net into node 0
                    // changes the number of every node built so far.
                    BenchModel m2 = Build(d, lib, env, m.NetOfNode[vs.B]);
                    m2.GroundNote = "Земля на схеме не обозначена — общим проводом взят минус " + p.Designator + ".";
                    return m2;
                }
            }
            // 2) цепь, подписанная как минус питания
            DesignNet ln = LabelGround(d);
            if (ln != null)
            {
                BenchModel m3 = Build(d, lib, env, ln);
                m3.GroundNote = "Земля на схеме не обозначена — общим проводом взята цепь «" + ln.Name + "».";
                // A second call after the note is set. The inner build already read the « mark
                // from its provisional note and skipped negative labels, so this call returns at
                // once if a supply was added and adds nothing otherwise.
                SupplyByLabels(m3, env);
                return m3;
            }
            m.GroundNote = "Земля на схеме не обозначена и источника нет — напряжения считаются от произвольной точки.";
            return m;
        }

        static BenchModel Build(Design d, ISymbolSource lib, BenchEnvironment env, DesignNet forcedGround)
        {
            BenchModel m = new BenchModel();
            m.Design = d;

            // Земля: каждая цепь, имя которой признано землёй, и заданный общий провод объединяются в узел 0.
            List<DesignNet> gnd = new List<DesignNet>();
            foreach (DesignNet n in d.Nets)
                if (!n.IsBus && InScope(n) && (IsGroundNet(n) || n == forcedGround)) gnd.Add(n);
            foreach (DesignNet n in d.Nets)
            {
                if (n.IsBus || !InScope(n)) continue;
                // All ground nets share node 0 and are not added to NetOfNode. Every other net
                // gets the next node, so NetOfNode and the node numbers grow together.
                if (gnd.Contains(n)) m.NodeOfNet[n] = 0;
                else
                {
                    int node = m.Circuit.AddNode(n.Name);
                    m.NetOfNode.Add(n);
                    m.NodeOfNet[n] = node;
                }
            }
            // The name note is written only when ground came from names; a forced ground gets a
            // provisional note that BuildScoped replaces. BuildScoped relies on an empty note to
            // try other grounds.
            if (gnd.Count > 0 && forcedGround == null)
            {
                List<string> names = new List<string>();
                foreach (DesignNet n in gnd) names.Add(n.Name);
                m.GroundNote = "Общий провод: " + string.Join(", ", names.ToArray()) + ".";
            }
            else if (forcedGround != null)
                m.GroundNote = "Земля на схеме не обозначена — общим проводом взята цепь «" + forcedGround.Name + "».";

            foreach (DesignComponent c in d.Components)
            {
                // Under a scope, components of other sheet instances are left out entirely and get
                // no part record.
                if (_scope != null && !_scope.Contains(c.Instance)) continue;
                SvgSymbol sym = lib != null ? lib.Get(c.SymbolId) : null;

                BenchPart part = new BenchPart();
                part.Component = c;
                part.Designator = c.Designator;
                m.Parts.Add(part);
                m.PartOf[c] = part;

                PartBuild b = new PartBuild();
                b.Model = m;
                b.Part = part;
                b.C = c;
                b.Symbol = sym;
                b.PinMap = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
                b.NetMap = new Dictionary<string, DesignNet>(StringComparer.CurrentCultureIgnoreCase);

                // PinMap is filled before the builder runs, so the builder's Pin calls find wired
                // pins first.
                MapPins(d, m, c, b);
                // выводы, найденные по цепям схемы
                foreach (KeyValuePair<string, int> kv in b.PinMap) part.PinNodes[kv.Key] = kv.Value;

                // явная переделка позиции в другой прибор — по полю «Стенд» или по умолчанию символа
                string spec = b.Field("Стенд");
                // The Стенд field of the component overrides the symbol's default spec.
                if (string.IsNullOrEmpty(spec) && sym != null) spec = sym.SimSpec;
                string kind = c.SymbolId;
                if (!string.IsNullOrEmpty(spec))
                {
                    string s = spec.Trim();
                    // нет, no or none excludes the part. It stays in Parts, marked, with only the
                    // pin nodes already copied and no elements.
                    if (s.ToLowerInvariant() == "нет" || s.ToLowerInvariant() == "no" || s.ToLowerInvariant() == "none")
                    {
                        part.NotSimulated = true;
                        part.Kind = "исключена из стенда";
                        continue;
                    }
                    // The first token names the kind. Later key=value tokens become pin remaps;
                    // for example, A=1 makes requests for pin A use pin 1. Tokens with no = or
                    // starting with = are ignored.
                    string[] tok = spec.Split(new char[] { ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tok.Length > 0) kind = tok[0];
                    for (int i = 1; i < tok.Length; i++)
                    {
                        int eq = tok[i].IndexOf('=');
                        if (eq > 0) b.Remap[tok[i].Substring(0, eq)] = tok[i].Substring(eq + 1);
                    }
                }

                // сборщик по виду прибора, иначе запасная модель
                try
                {
                    // When Create returns false, Fallback builds a substitute model instead.
                    if (!SimRegistry.Create(kind, b))
                        SimRegistry.Fallback(b);
                }
                catch (Exception ex)
                {
                    // A failing builder does not stop the build: the part is marked and the
                    // message goes to Notes. Any elements it added before throwing stay in the
                    // circuit.
                    part.NotSimulated = true;
                    part.Kind = "ошибка модели";
                    m.Notes.Add(c.Designator + ": модель не собралась — " + ex.Message);
                }
                // выводы, добавленные сборщиком
                foreach (KeyValuePair<string, int> kv in b.PinMap) part.PinNodes[kv.Key] = kv.Value;
            }
            // Label supplies are added before TieIslands, so their parts are already in Parts when
            // islands are grouped and anchored.
            SupplyByLabels(m, env);
            TieIslands(m);
            return m;
        }

        /// <summary>Части схемы, не связанные с землёй, делают систему уравнений неразрешимой. Каждая такая часть
        /// получает опорное сопротивление 1 МОм к земле — от минуса своего источника или от узла с наибольшим
        /// числом выводов.</summary>
        static void TieIslands(BenchModel m)
        {
            int n = m.Circuit.NodeCount;
            int[] parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            Func<int, int> root = null;
            // Union–find over node numbers with path halving. root returns the representative node
            // of a group.
            root = delegate(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };

            // выводы одной части считаются связанными, кроме развязывающих частей
            foreach (BenchPart p in m.Parts)
            {
                // Isolating parts do not join their pins, so the two sides of such a part can
                // become separate islands.
                if (p.Isolating) continue;
                int first = -1;
                // All pin nodes of a part are merged, including internal #tag nodes and unwired
                // pins, whatever elements lie between them.
                foreach (int node in p.PinNodes.Values)
                    if (node >= 0 && node < n)
                    {
                        if (first < 0) first = node;
                        else
                        {
                            int ra = root(first), rb = root(node);
                            if (ra != rb) parent[rb] = ra;
                        }
                    }
            }
            // минус первого источника острова — его опорная точка
            Dictionary<int, int> anchor = new Dictionary<int, int>();
            Dictionary<int, string> where = new Dictionary<int, string>();
            foreach (BenchPart p in m.Parts)
            {
                VoltageSourceElement vs = p.IsSource ? p.Main as VoltageSourceElement : null;
                if (vs == null) continue;
                // A source with B of 0 or below is looked up as node 0. Sources whose minus
                // already shares a group with ground are skipped. Only the first source in each
                // island is kept.
                int r = root(Math.Max(0, vs.B));
                if (r == root(0)) continue;
                if (!anchor.ContainsKey(r)) { anchor[r] = vs.B; where[r] = "минус " + p.Designator; }
            }
            // иначе — узел острова с наибольшим числом выводов
            int[] deg = new int[n];
            // deg counts the schematic pins on each node through its net. Ground and nodes without
            // a net stay at 0.
            foreach (DesignNet net in m.NodeOfNet.Keys)
            {
                int node = m.NodeOfNet[net];
                if (node > 0) deg[node] += net.Pins.Count;
            }
            // Every island not joined to ground gets an anchor. A source's minus is never
            // replaced. Otherwise the node with the most pins wins, and ties keep the lower node.
            // Example: an island of node 3 (2 pins) and node 5 (4 pins) with no source is anchored
            // at 5.
            for (int i = 1; i < n; i++)
            {
                int r = root(i);
                if (r == root(0)) continue;
                int cur;
                if (!anchor.TryGetValue(r, out cur))
                { anchor[r] = i; where[r] = m.NodeName(i); }
                else if (!where[r].StartsWith("минус", StringComparison.Ordinal) && deg[i] > deg[cur])
                { anchor[r] = i; where[r] = m.NodeName(i); }
            }
            List<string> tied = new List<string>();
            foreach (int a in anchor.Values)
                if (a > 0 && a != m.BodyNode)                      // на корпус опоры не вешаем
                {
                    Resistor r = new Resistor(a, 0, 1e6);
                    r.Name = "опора " + where[root(a)];
                    m.Circuit.Add(r);
                    // Islands anchored on an internal node without pins still get the resistor but
                    // are left out of the note.
                    if (deg[a] > 0 || where[root(a)].StartsWith("минус", StringComparison.Ordinal))
                        tied.Add(where[root(a)]);   // о внутренних узлах без выводов не сообщаем
                }
            if (tied.Count > 0)
                m.Notes.Add("Части схемы без связи с общим проводом привязаны к нему через 1 МОм: " + string.Join(", ", tied.ToArray()) + ".");
        }

        /// <summary>
        /// Scans every net for pins of this component's units in the same sheet instance and keys
        /// each one by both number and name. The first net found for a key wins, so a number that
        /// repeats across units maps to whichever net comes first in Design.Nets.
        /// </summary>
        static void MapPins(Design d, BenchModel m, DesignComponent c, PartBuild b)
        {
            HashSet<ComponentItem> units = new HashSet<ComponentItem>(c.Units);
            foreach (DesignNet n in d.Nets)
            {
                if (n.IsBus) continue;
                foreach (DesignPin p in n.Pins)
                {
                    int node;
                    if (!units.Contains(p.Component) || p.Instance != c.Instance) continue;
                    // Nets that got no node, such as nets outside the scope, are skipped.
                    if (!m.NodeOfNet.TryGetValue(n, out node)) continue;
                    if (!string.IsNullOrEmpty(p.Number) && !b.PinMap.ContainsKey(p.Number)) { b.PinMap[p.Number] = node; b.NetMap[p.Number] = n; }
                    if (!string.IsNullOrEmpty(p.Name) && !b.PinMap.ContainsKey(p.Name)) { b.PinMap[p.Name] = node; b.NetMap[p.Name] = n; }
                }
            }
        }

        public static bool IsGroundNet(DesignNet n)
        {
            foreach (string a in n.Aliases)
                if (IsGroundName(a)) return true;
            return IsGroundName(n.Name);
        }

        public static bool IsGroundName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // BaseName strips the path and a #n suffix first, so Power/GND#2 matches as GND.
            string s = BaseName(name).ToUpperInvariant();
            if (s == "0" || s == "0V" || s == "0 В" || s == "VSS" || s == "GND" || s == "AGND" || s == "DGND" ||
                s == "GNDA" || s == "GNDD" || s == "EARTH" || s == "CHASSIS" || s == "ЗЕМЛЯ" || s == "КОРПУС" ||
                s == "ОБЩИЙ" || s == "ОБЩ" || s == "PE" || s == "PGND") return true;
            // Any name that starts or ends with GND also counts, for example GNDPWR or SGND.
            return s.StartsWith("GND", StringComparison.Ordinal) || s.EndsWith("GND", StringComparison.Ordinal);
        }

        /// <summary>Номинал по подписи питающей цепи: «-24V» — минус 24 В, «+15V» — плюс 15 В. Последнее число
        /// подписи должно быть в вольтах или без единицы и по модулю от 0,5 до 400 В.</summary>
        public static double SupplyVoltage(string name)
        {
            if (string.IsNullOrEmpty(name)) return double.NaN;
            string s = BaseName(name);
            List<Quantity> toks = SimValue.Tokens(s);
            if (toks.Count == 0) return double.NaN;
            // Only the last number counts. NaN means "not a supply label" to every caller.
            double v = toks[toks.Count - 1].Value;
            if (toks[toks.Count - 1].Unit != "V" && toks[toks.Count - 1].Unit != "") return double.NaN;
            if (Math.Abs(v) < 0.5 || Math.Abs(v) > 400) return double.NaN;
            return v;
        }

        /// <summary>Имя цепи без пути модуля и без числового суффикса «#n»</summary>
        public static string BaseName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            string s = name.Trim();
            int slash = s.LastIndexOf('/');
            if (slash >= 0) s = s.Substring(slash + 1);
            int h = s.LastIndexOf('#');
            // h > 0 keeps a name that is only #n. Example: Sheet/VCC#3 becomes VCC, while VCC#A
            // and a trailing # are left as they are.
            if (h > 0)
            {
                bool digits = h + 1 < s.Length;
                for (int i = h + 1; i < s.Length; i++)
                    if (!char.IsDigit(s[i])) { digits = false; break; }
                if (digits) s = s.Substring(0, h);
            }
            return s.Trim().Replace('−', '-').Replace('–', '-');   // минус везде один и тот же
        }

        /// <summary>Подписи цепи: все имена-псевдонимы, имя цепи и значения подключённых клемм</summary>
        public static List<string> Labels(DesignNet n)
        {
            List<string> r = new List<string>();
            foreach (string a in n.Aliases) r.Add(BaseName(a));
            r.Add(BaseName(n.Name));
            foreach (DesignPin p in n.Pins)
                if (p.Component != null && p.Component.SymbolId == "terminal" && !string.IsNullOrEmpty(p.Component.Value))
                    r.Add(BaseName(p.Component.Value));
            return r;
        }

        static bool IsZeroLabel(string s)
        {
            // Case and spaces are ignored, so "- АКБ" and "bat-" both match.
            string u = s.ToUpperInvariant().Replace(" ", "");
            if (u == "0В" || u == "0V" || u == "-DC" || u == "МИНУС" || u == "-" || u == "-АКБ" || u == "-БАТ" ||
                u == "BAT-") return true;
            // подпись батареи, оканчивающаяся минусом
            return u.EndsWith("-", StringComparison.Ordinal) &&
                   (u.Contains("BAT") || u.Contains("АКБ") || u.Contains("БАТ"));
        }

        /// <summary>Общий провод по подписям, когда земля не обозначена: цепь с подписью минуса батареи,
        /// иначе цепь «-N», если на схеме есть и цепь «+N».</summary>
        static DesignNet LabelGround(Design d)
        {
            List<DesignNet> nets = new List<DesignNet>();
            foreach (DesignNet n in d.Nets)
                if (!n.IsBus && InScope(n) && n.Pins.Count > 0) nets.Add(n);
            // 1) подпись минуса батареи
            foreach (DesignNet n in nets)
                foreach (string lb in Labels(n))
                    if (IsZeroLabel(lb)) return n;
            // 2) «-N» при наличии «+N»
            foreach (DesignNet n in nets)
                foreach (string lb in Labels(n))
                {
                    // The first pass has priority over this one for all nets. Example: nets
                    // labelled -12V and +12V make the -12V net ground, while a -12V with no +12V
                    // counterpart does not.
                    if (!lb.StartsWith("-", StringComparison.Ordinal)) continue;
                    double vm = SupplyVoltage(lb);
                    if (double.IsNaN(vm)) continue;
                    foreach (DesignNet np in nets)
                        foreach (string lp in Labels(np))
                            if (lp.StartsWith("+", StringComparison.Ordinal) && Math.Abs(SupplyVoltage(lp) + vm) < 1e-6)
                                return n;
                }
            return null;
        }

        /// <summary>Питание по подписям цепей, когда источников в расчёте нет: «+N»/«-N» — постоянное
        /// напряжение к общему проводу, «~N» — переменное 50 Гц, «usb» и пауэрбанки — 5 В. Две цепи «~» без
        /// номинала — переменное 12 В между ними. Номиналы можно переопределить в окружении стенда.</summary>
        static void SupplyByLabels(BenchModel m, BenchEnvironment env)
        {
            // Any source part, including an earlier label supply, turns off labelling entirely, so
            // a repeat call after supplies exist does nothing.
            foreach (BenchPart p in m.Parts)
                if (p.IsSource) return;
            List<string> done = new List<string>();
            List<int> gen = new List<int>();   // цепи «~» без номинала
            // The « mark appears only in a forced ground's note; a source's minus as ground means a
            // source, which returned above, so here it marks a ground chosen by labels. While it
            // is present, negative labels do not become sources.
            bool groundFromLabels = m.GroundNote.Contains("«");
            foreach (KeyValuePair<DesignNet, int> kv in m.NodeOfNet)
            {
                // цепи на общем проводе пропускаем
                if (kv.Value <= 0) continue;
                List<string> labels = Labels(kv.Key);
                double v = double.NaN;
                bool ac = false;
                foreach (string lb in labels)
                {
                    // A ~ label marks the net as AC, and its number, if any, is the RMS value. The
                    // scan continues, so a later usb or ± label can still set v; ac stays true in
                    // that case.
                    if (lb.Contains("~")) { ac = true; double r = SupplyVoltage(lb.Replace("~", "")); if (!double.IsNaN(r)) v = Math.Abs(r); continue; }
                    string lo = lb.ToLowerInvariant();
                    // USB and power-bank labels set 5 V and end the scan.
                    if (lo.Contains("usb") || lo.Contains("пауэрбанк") || lo.Contains("повербанк") || lo.Contains("powerbank")) { v = 5.0; break; }
                    if ((lb.StartsWith("+", StringComparison.Ordinal) || lb.StartsWith("-", StringComparison.Ordinal)))
                    {
                        double r = SupplyVoltage(lb);
                        // The first valid ± label wins.
                        if (!double.IsNaN(r) && !(r < 0 && groundFromLabels)) { v = r; break; }
                    }
                }
                string key = kv.Key.Name;
                double fix;
                // An override keyed by the net name beats every label, and it also gives a voltage
                // to an AC net that has none.
                if (env != null && env.SupplyOverrides.TryGetValue(key, out fix)) v = fix;
                // AC nets with no voltage are not powered alone; they are kept for the pair rule
                // below.
                if (ac && double.IsNaN(v))
                {
                    gen.Add(kv.Value);
                    continue;
                }
                if (double.IsNaN(v)) continue;
                Waveform w;
                // The peak is RMS·√2: ~230 gives a 325 V peak sine at 50 Hz. Each source runs from
                // the net's node to ground.
                if (ac) w = new SineWave(0.0, v * Math.Sqrt(2.0), 50.0);
                else w = new DcWave(v);
                AddLabelSupply(m, kv.Value, 0, w, key, (ac ? "~" : "") + SimValue.Volts(v));
                done.Add(key + " = " + (ac ? "~" : "") + SimValue.Volts(v));
            }
            // Exactly two unrated AC nets get one 12 V RMS source between them. With one, or with
            // three or more, none of them is powered.
            if (gen.Count == 2)
            {
                // переменное напряжение между двумя цепями «~»
                double v = 12;
                double fix;
                // The override key joins both node names with ~, for example L~N.
                string key = m.NodeName(gen[0]) + "~" + m.NodeName(gen[1]);
                if (env != null && env.SupplyOverrides.TryGetValue(key, out fix)) v = fix;
                AddLabelSupply(m, gen[0], gen[1], new SineWave(0.0, v * Math.Sqrt(2.0), 50.0), key, "~" + SimValue.Volts(v));
                done.Add(m.NodeName(gen[0]) + "–" + m.NodeName(gen[1]) + " = ~" + SimValue.Volts(v) + " 50 Гц");
            }
            if (done.Count > 0) m.Notes.Add("Источников в расчёте нет — питание подано по подписям: " + string.Join("; ", done.ToArray()) + ". Напряжения меняются в окне стенда («Внешнее питание»).");
        }

        static void AddLabelSupply(BenchModel m, int plus, int minus, Waveform w, string key, string text)
        {
            // The source goes into both the circuit and Parts with IsSource set. SupplyByLabels,
            // BuildScoped and TieIslands therefore treat it as a source, with pins + and -.
            VoltageSourceElement vs = new VoltageSourceElement(plus, minus, w, 0.05);
            vs.Name = "питание " + key;
            m.Circuit.Add(vs);
            BenchPart p = new BenchPart();
            p.Designator = key;
            p.Kind = "внешнее питание " + text;
            p.IsSource = true;
            p.LabelSupply = true;   // питание по подписи, а не компонент схемы
            p.Main = vs;
            p.Elements.Add(vs);
            p.PinNodes["+"] = plus;
            p.PinNodes["-"] = minus;
            m.Parts.Add(p);
        }
    }
}
