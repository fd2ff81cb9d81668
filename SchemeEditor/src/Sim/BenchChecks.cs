/*
 * Builds the bench's list of issues for one simulation state. Run takes a BenchSession, whose
 * Stats give each part's current, voltage and power, and compares them with the part's PartLimits.
 * While the bench is running it uses averages and peaks; otherwise it uses the instantaneous
 * operating point. Short circuits are found first by Shorts, which picks sources delivering
 * suspiciously high current and uses Reachable to find the parts on the current path. Every other
 * message goes through Add, which drops exact duplicate texts, and the finished list is sorted so
 * short circuits come first.
 */
using System;
using System.Collections.Generic;

namespace SchemeEditor.Sim
{
    /// <summary>
    /// Проверки стенда: перегрузки, перегрев, перенапряжение, неверное питание, короткие замыкания
    /// и прочие режимы, опасные для деталей.
    /// </summary>
    public static class BenchChecks
    {
        public static List<BenchIssue> Run(BenchSession s)
        {
            List<BenchIssue> list = new List<BenchIssue>();
            SimContext ctx = s.Ctx;
            BenchModel m = s.Model;

            // Найти рабочую точку не удалось — так бывает у схем с отдельными контурами без земли
            // и при ошибке чертежа (висят узлы без источника).
            if (!s.DcOk && !s.Running)
                Add(list, IssueLevel.Error, null, "Рабочая точка не нашлась: " + s.Engine.LastError + ". Проверьте, нет ли узлов, висящих без связи с источником.");

            // Схема, не нашедшая устойчивого состояния, не ошибка: это генератор.
            if (s.Engine.Oscillating && !s.Running)
                Add(list, IssueLevel.Info, null, "В покое схема не находит устойчивого состояния — она генерирует. Смотрите в режиме «Пуск».");

            // Короткое замыкание — в отдельном проходе, до общих порогов: режим является не «чуть
            // выше допустимого», а другим.
            Shorts(s, list);

            // Когда схема в покое генерирует, рабочая точка скачет и судить по её цифрам
            // о перегрузке, питании и прочем нельзя.
            bool chaotic = s.Engine.Oscillating && !s.Running;

            // Parts are checked one at a time, and each check reads only that part's stats and
            // limits.
            foreach (BenchPart p in m.Parts)
            {
                // When the operating point oscillates, every per-part check is skipped; only the
                // unsimulated-part notes and the schematic notes below are still added.
                if (chaotic) break;
                // Parts without a main simulation element have no stats to judge; the second loop
                // below covers those that carry a note.
                if (p.Main == null) continue;
                // Stats is expected to hold an entry for every part that has a Main element.
                PartStats st = s.Stats[p];
                PartLimits lim = p.Limits;

                // When running, averages smooth out switching spikes; at rest the sign of the
                // current does not matter, hence Math.Abs.
                double A = s.Running ? st.AvgI : Math.Abs(st.I);
                double W = s.Running ? st.AvgP : st.P;

                // Перегрузка и перегрев. 90 % — уже предупреждение. В активном режиме — по средним.
                if (lim.MaxCurrent > 0 && A > lim.MaxCurrent * 0.9)
                {
                    // Ratio example: limit 20 mA, 22 mA gives r = 1.1, a Warning "at the limit";
                    // 30 mA gives r = 1.5, an Error reading "overload 1.5 times".
                    double r = A / lim.MaxCurrent;
                    Add(list, r > 1.2 ? IssueLevel.Error : IssueLevel.Warning, p,
                        p.Designator + " (" + p.Kind + "): ток " + SimValue.Amps(A) + " при допустимом " + SimValue.Amps(lim.MaxCurrent)
                        + (r > 1.2 ? " — перегрузка в " + r.ToString("0.#") + " раза." : " — на пределе."));
                }
                // Same 0.9 warning band and 1.2 error ratio as for current, applied to dissipated
                // power.
                if (lim.MaxPower > 0 && W > lim.MaxPower * 0.9)
                {
                    double r = W / lim.MaxPower;
                    Add(list, r > 1.2 ? IssueLevel.Error : IssueLevel.Warning, p,
                        p.Designator + " (" + p.Kind + "): рассеивает " + SimValue.Watts(W) + " при допустимых " + SimValue.Watts(lim.MaxPower)
                        + (r > 1.2 ? " — перегреется." : " — на пределе, нужен запас."));
                }

                // Напряжение на детали. В активном режиме — с учётом пиков в обе стороны.
                double V = Math.Max(Math.Abs(st.V), s.Running
                    ? Math.Max(Math.Abs(st.PeakV == double.MinValue ? 0 : st.PeakV), Math.Abs(st.MinV == double.MaxValue ? 0 : st.MinV)) : 0);
                // The sentinels double.MinValue and double.MaxValue mean no peak has been recorded
                // yet and are read as 0, so only recorded peaks can raise V.
                if (lim.MaxVoltage > 0 && V > lim.MaxVoltage)
                {
                    // A relay coil over its voltage limit is reported as an inductive spike, with
                    // a flyback diode suggested instead of a plain overvoltage text.
                    string why = p.Indicator == Indicator.Relay
                        ? "выброс на обмотке " + SimValue.Volts(V) + " — поставьте диод параллельно обмотке"
                        : "напряжение " + SimValue.Volts(V) + " выше допустимого " + SimValue.Volts(lim.MaxVoltage);
                    Add(list, IssueLevel.Error, p, p.Designator + " (" + p.Kind + "): " + why + ".");
                }

                // Обратное напряжение: диод под ним пробивается, электролит взрывается.
                if (lim.MaxReverse > 0)
                {
                    // Reverse voltage is the negated most negative value seen, for example V = -5
                    // gives rev = 5; at rest, or before any minimum is recorded, only the present
                    // V counts.
                    double rev = s.Running && st.MinV != double.MaxValue ? -Math.Min(st.MinV, st.V) : -st.V;
                    if (rev > lim.MaxReverse)
                    {
                        // Polarised capacitors are checked first, then LEDs (only a Warning), then
                        // any other part whose limit is a real value.
                        if (p.PolarCap)
                            Add(list, IssueLevel.Error, p, p.Designator + ": электролит под обратным напряжением " + SimValue.Volts(rev) + " — перепутана полярность.");
                        else if (p.Indicator == Indicator.Led)
                            Add(list, IssueLevel.Warning, p, p.Designator + ": на светодиоде обратное " + SimValue.Volts(rev)
                                + " (допустимо " + SimValue.Volts(lim.MaxReverse) + ").");
                        else if (lim.MaxReverse < 1e8)  // большие значения — условное «без ограничения».
                            Add(list, IssueLevel.Error, p, p.Designator + " (" + p.Kind + "): обратное " + SimValue.Volts(rev)
                                + " выше допустимого " + SimValue.Volts(lim.MaxReverse) + ".");
                    }
                }

                // Напряжение питания и его полярность.
                if (p.SupplyPins.Count >= 2)
                {
                    // Supply is measured from the first listed supply pin to the second, so a
                    // negative value means reversed polarity, and 0.5 V of slack is allowed before
                    // reporting it.
                    double vsup = s.NodeVoltage(p.SupplyPins[0]) - s.NodeVoltage(p.SupplyPins[1]);
                    // Only one supply message is given per part: reversed, then over MaxSupply by
                    // 2 %, then under MinSupply by 5 %. For example, with MinSupply 5 V, 4.6 V is
                    // below 4.75 V and gives a Warning, while under 0.3 V it is just Info "no
                    // power".
                    if (vsup < -0.5)
                        Add(list, IssueLevel.Error, p, p.Designator + " (" + p.Kind + "): питание подано наоборот (" + SimValue.Volts(vsup) + ").");
                    else if (lim.MaxSupply > 0 && vsup > lim.MaxSupply * 1.02)
                        Add(list, IssueLevel.Error, p, p.Designator + " (" + p.Kind + "): питание " + SimValue.Volts(vsup) + " выше допустимого " + SimValue.Volts(lim.MaxSupply) + " — сгорит.");
                    else if (lim.MinSupply > 0 && vsup < lim.MinSupply * 0.95)
                        Add(list, vsup < 0.3 ? IssueLevel.Info : IssueLevel.Warning, p,
                            p.Designator + " (" + p.Kind + "): " + (vsup < 0.3
                            ? "без питания."
                            : "питание " + SimValue.Volts(vsup) + " ниже нужных " + SimValue.Volts(lim.MinSupply) + " — работать не будет."));
                }
                // Напряжение на входах модулей: вход рассчитан на питание модуля
                foreach (SimElement ex in p.Elements)
                {
                    // Only DrivenOutput elements that are not TwoState are compared with their
                    // module's rail.
                    DrivenOutput dx = ex as DrivenOutput;
                    if (dx == null || dx.TwoState) continue;
                    double vr = s.NodeVoltage(dx.Rail) - s.NodeVoltage(dx.Gnd);
                    double vo = s.NodeVoltage(dx.OutPin) - s.NodeVoltage(dx.Gnd);
                    // An overvoltage is reported only when the module is powered (rail above 1 V);
                    // for example rail 3.3 V and 5 V on the pin exceeds 3.8 V. A negative pin
                    // voltage is reported whatever the rail.
                    if (vr > 1 && vo > vr + 0.5)
                        Add(list, IssueLevel.Error, p, p.Designator + ": на вывод " + PinName(p, dx.OutPin) + " приходит " + SimValue.Volts(vo)
                            + " при питании модуля " + SimValue.Volts(vr) + " — вход не рассчитан на такое напряжение.");
                    else if (vo < -0.5)
                        Add(list, IssueLevel.Error, p, p.Designator + ": на вывод " + PinName(p, dx.OutPin) + " приходит отрицательное " + SimValue.Volts(vo) + ".");
                }

                // Собственные проверки элементов детали
                foreach (SimElement ex in p.Elements)
                    if (ex is IBenchSelfCheck sc) sc.Check(s, p, list);

                // Предохранители и УЗО
                foreach (SimElement ex in p.Elements)
                {
                    // The message wording is chosen by Resettable first, then Manual, and the peak
                    // current shown is rebuilt as PeakRatio times Rating.
                    if (ex is Fuse f && f.Blown)
                        Add(list, IssueLevel.Error, p, p.Designator + ": " + (f.Resettable ? "сработал (разогрелся)" : f.Manual ? "автомат отключился" : "перегорел")
                            + " — ток доходил до " + SimValue.Amps(f.PeakRatio * f.Rating) + " при номинале " + SimValue.Amps(f.Rating) + ".");
                    // A residual breaker that is off is only a Warning, since it may have been
                    // switched off by hand.
                    if (ex is ResidualBreaker rb && !rb.On)
                        Add(list, IssueLevel.Warning, p, p.Designator + ": УЗО отключено (утечка или выключено вручную).");
                }

                // Светодиод без тока не светится
                if (p.Indicator == Indicator.Led && lim.MaxCurrent > 0)
                {
                    // Under 0.3 mA counts as dark; the V > -0.1 condition leaves reverse-biased
                    // LEDs to the reverse-voltage check above.
                    double cur = s.Running ? st.PeakAvgI : Math.Abs(st.I);
                    if (cur < 0.3e-3 && st.V > -0.1)
                        Add(list, IssueLevel.Info, p, p.Designator + ": светодиод не светится (ток " + SimValue.Amps(cur) + ").");
                }

                // Батарея: время работы из ёмкости и тока
                if (p.Main is VoltageSourceElement bat && bat.IsBattery && bat.CapacityAh > 0)
                {
                    // Positive current means discharge, and the runtime is capacity divided by
                    // current; for example 2 Ah at 0.1 A gives 20 h.
                    double cur = s.Running ? st.LongI : st.I;   // средний разряд, а не пульсация
                    if (cur > 1e-5)
                    {
                        // Currents between -0.1 mA and 0.01 mA produce no battery message at all.
                        double hours = bat.CapacityAh / cur;
                        Add(list, IssueLevel.Info, p, p.Designator + ": отдаёт " + SimValue.Amps(cur) + " — ёмкости " + SimValue.Format(bat.CapacityAh, "А·ч") + " хватит примерно на " + Hours(hours) + ".");
                    }
                    else if (cur < -1e-4)
                        Add(list, IssueLevel.Info, p, p.Designator + ": заряжается током " + SimValue.Amps(-cur) + ".");
                }

                // Примечание о детали, исключённой из расчёта
                if (p.NotSimulated && !string.IsNullOrEmpty(p.ModelNote) && p.ModelNote.StartsWith("вне расчёта", StringComparison.Ordinal))
                    Add(list, IssueLevel.Info, p, p.Designator + ": " + p.ModelNote + ".");
            }

            // This pass covers only unsimulated parts with no Main element, which the first loop
            // skipped, and it runs even when the circuit is oscillating.
            foreach (BenchPart p in m.Parts)
                if (p.NotSimulated && p.Main == null && !string.IsNullOrEmpty(p.ModelNote) && p.ModelNote.StartsWith("вне расчёта", StringComparison.Ordinal))
                    Add(list, IssueLevel.Info, p, p.Designator + " (" + p.Kind + "): " + p.ModelNote + ".");

            // Моделирующие указания схемы
            foreach (string note in m.Notes)
                Add(list, IssueLevel.Info, null, note);

            // Short-circuit issues come first; within each group, higher IssueLevel values come
            // before lower ones.
            list.Sort((a, b) => a.Short == b.Short ? b.Level.CompareTo(a.Level) : (a.Short ? -1 : 1));
            return list;
        }

        /// <summary>
        /// Узлы, до которых можно дойти от выводов источника через детали схемы.
        /// </summary>
        private static HashSet<int> Reachable(BenchModel m, int a, int b)
        {
            // Breadth-first walk from both source terminals over every part that is neither a
            // source nor isolating, collecting every node such a part touches.
            HashSet<int> r = new HashSet<int>();
            Queue<int> q = new Queue<int>();
            foreach (int n in new[] { a, b })
                if (r.Add(n)) q.Enqueue(n);
            while (q.Count > 0)
            {
                int n = q.Dequeue();
                // Через землю дальше не ходим: она общая для всех деталей.
                if (n == 0 && r.Count > 2) continue;
                foreach (BenchPart p in m.Parts)
                {
                    // Через изолирующие детали и источники путь не идёт.
                    if (p.Isolating || p.IsSource) continue;
                    bool touches = false;
                    foreach (int n2 in p.PinNodes.Values)
                        if (n2 == n) { touches = true; break; }
                    if (!touches) continue;
                    foreach (int n2 in p.PinNodes.Values)
                        if (r.Add(n2)) q.Enqueue(n2);
                }
            }
            return r;
        }
        /// <summary>
        /// Returns a pin name on the given node, preferring names that start with neither a digit
        /// nor '#'; any other pin on that node is the fallback, and "?" is returned if none is
        /// found.
        /// </summary>
        private static string PinName(BenchPart p, int node)
        {
            foreach (var kv in p.PinNodes)
                if (kv.Value == node && !char.IsDigit(kv.Key[0]) && kv.Key[0] != '#')
                    return kv.Key;
            foreach (var kv in p.PinNodes)
                if (kv.Value == node)
                    return kv.Key;
            return "?";
        }
        /// <summary>
        /// Picks the unit by size: over 48 h gives days (100 h gives "4 сут."), 1 to 48 h gives
        /// hours with one decimal, and less than 1 h gives rounded minutes (0.25 h gives "15 мин").
        /// </summary>
        private static string Hours(double h)
        {
            if (h > 48) return Math.Round(h / 24).ToString("0") + " сут.";
            if (h >= 1) return h.ToString("0.#") + " ч";
            return Math.Round(h * 60).ToString("0") + " мин";
        }
        /// <summary>
        /// Deduplication compares the exact text with a linear scan, so the same check on the same
        /// part reports once, and the text also serves as the Key.
        /// </summary>
        private static void Add(List<BenchIssue> list, IssueLevel level, BenchPart p, string text)
        {
            foreach (BenchIssue i in list)
                if (i.Text == text) return;
            list.Add(new BenchIssue { Level = level, Part = p, Text = text, Key = text });
        }

        /// <summary>
        /// Короткое замыкание: источник отдаёт большой ток, а на детали, через которую он идёт,
        /// почти нет напряжения.
        /// </summary>
        private static void Shorts(BenchSession s, List<BenchIssue> list)
        {
            // Every issue added here bypasses Add and is marked Short, with a key built from the
            // designators.
            SimContext ctx = s.Ctx;
            BenchModel m = s.Model;
            foreach (BenchPart p in m.Parts)
            {
                // Only parts that are sources and whose main element is a VoltageSourceElement
                // other than an Ammeter are examined.
                if (!(p.Main is VoltageSourceElement vs) || !p.IsSource || vs is Ammeter) continue;   // амперметр — не источник замыкания
                double U = Math.Abs(vs.Wave.At(ctx.Time, ctx));
                if (U < 0.5) continue;   // источник, не дающий сейчас напряжения
                double I = vs.Delivered(ctx);   // по прошедшему шагу — как остальные режимы
                double Vt = Math.Abs(ctx.V(vs.A) - ctx.V(vs.B));
                // Zero or negative delivered current means the source is idle or absorbing
                // current, which cannot be a short.
                if (I <= 0) continue;

                // Источник с внутренним сопротивлением проседает под большим током;
                // без него замыкание распознаётся по порогу тока.
                bool viaR = vs.Rint > 0.05 && Vt < 0.5 * U && I > 0.05;
                // limit example for an ideal 12 V source: 30 A is over 15 A; 10 A is not, and it
                // is also below U/0.5 = 24 A, so no short is reported.
                bool limit = I > Math.Max(15, vs.MaxCurrent > 0 ? 3 * vs.MaxCurrent : 0)
                    || (vs.Rint <= 0.05 && I > U / 0.5 && I > 5);
                if (!viaR && !limit) continue;

                // Детали на пути тока, через которые идёт заметный ток при малом напряжении на них
                List<BenchPart> vict = new List<BenchPart>();
                // Candidate parts are those with any pin on a node reachable from the source
                // without passing through another source or an isolating part.
                HashSet<int> onWire = Reachable(m, vs.A, vs.B);
                foreach (BenchPart q in m.Parts)
                {
                    // With both terminals on the same node no victims are collected, so the
                    // message reports the short at the source terminals.
                    if (vs.A == vs.B) break;
                    if (q == p || q.Main == null || q.IsSource) continue;
                    bool onPath = false;
                    foreach (int n in q.PinNodes.Values)
                        if (onWire.Contains(n)) { onPath = true; break; }
                    if (!onPath) continue;
                    PartStats st = s.Stats[q];
                    double I2 = Math.Abs(st.I), V2 = Math.Abs(st.V);
                    // A victim carries over 30 % of the source current with little voltage across
                    // it; for U = 12 V that means below 1.85 V.
                    if (I2 > 0.3 * I && V2 < 0.15 * U + 0.05) vict.Add(q);
                }
                // Real components are listed before wire-like parts, and within each group larger
                // current comes first.
                vict.Sort((a, b) => a.IsWireLike != b.IsWireLike ? (a.IsWireLike ? 1 : -1) : Math.Abs(s.Stats[b].I).CompareTo(Math.Abs(s.Stats[a].I)));

                string head = "Короткое замыкание: " + p.Designator + " отдаёт " + SimValue.Amps(I) + ", напряжение просело до "
                              + SimValue.Volts(Vt) + " из " + SimValue.Volts(U);
                if (vict.Count == 0)
                    list.Add(new BenchIssue { Level = IssueLevel.Error, Part = p, Short = true,
                        Text = head + " — замыкание прямо на выводах источника.", Key = "short:" + p.Designator });
                else
                {
                    int shown = 0;
                    foreach (BenchPart q in vict)
                    {
                        // At most three victims are reported for each shorted source.
                        if (shown++ >= 3) break;
                        list.Add(new BenchIssue { Level = IssueLevel.Error, Part = q, Short = true,
                            Text = head + " — ток идёт через " + q.Designator + " (" + q.Kind + "), на ней всего "
                                 + SimValue.Volts(Math.Abs(s.Stats[q].V)) + ".",
                            Key = "short:" + p.Designator + ":" + q.Designator });
                    }
                }
            }
        }
    }
}
