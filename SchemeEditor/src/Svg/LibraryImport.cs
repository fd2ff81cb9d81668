/*
 * Converts one symbol library file into SymbolDraft objects collected in an ImportResult, then
 * writes each draft out as an SVG file. ImportFile picks a reader by extension: an S-expression
 * walk for .kicad_sym, a line-based state machine for .lib, or an XML walk for .lbr. Each reader
 * appends SVG element text to a draft's Body and adds DraftPin entries to its Pins, negating Y and
 * scaling coordinates to editor pixels. Per-symbol failures are caught and added to Errors, so one
 * bad symbol does not stop the rest. Write is called afterwards on the same result; it makes Ids
 * unique within the folder and records how many files were written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Xml.Linq;

namespace SchemeEditor.Svg
{
    /// <summary>
    /// Импорт библиотек символов из форматов KiCad и Eagle в наборы SVG.
    /// </summary>
    /// <remarks>
    /// Единица координат родных форматов — миллиметры для KiCad .kicad_sym и Eagle
    /// и тысячная дюйма (mil) для KiCad .lib. В наборах SVG координаты хранятся в
    /// пикселях редактора (1 px = 0.127 мм), поэтому они пересчитываются
    /// по единичным множителям ниже. Ось Y в родных форматах направлена вверх,
    /// в SVG — вниз, и значения Y инвертируются при конвертации.
    /// </remarks>
    public static class LibraryImport
    {
        /// <summary>Пикселей SVG на миллиметр родных координат (1 px = 0.127 мм).</summary>
        public const double PxPerMm = 1.0 / 0.127;

        /// <summary>Пикселей SVG на тысячную дюйма (mil) — единицу координат KiCad .lib.</summary>
        public const double PxPerMil = 0.2;

        /// <summary>Конвертирует файл библиотеки в набор SVG по расширению.</summary>
        public static ImportResult ImportFile(string path)
        {
            // The extension is lower-cased, so ".LIB" and ".lib" pick the same reader; a path with
            // no extension yields an empty string and falls to the default branch.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".kicad_sym": return KiCadModern(path);
                case ".lib":       return KiCadLegacy(path);
                case ".lbr":       return Eagle(path);
                default:
                    // An unknown format returns an empty result carrying one error instead of
                    // throwing, so callers always get an ImportResult back.
                    var bad = new ImportResult();
                    bad.Errors.Add("Неизвестное расширение: " + ext);
                    return bad;
            }
        }

        /// <summary>Записывает символы в папку SVG-набора. Возвращает число записанных файлов.</summary>
        public static int Write(ImportResult result, string folder)
        {
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            int written = 0;
            // Дедупликация идентификаторов (регистронезависимо — на Windows это
            // один и тот же файл): повторяющиеся имена получают суффикс -2, -3, …
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sym in result.Symbols)
            {
                // Ids pass through SafeId again, and each candidate is then tried against the set.
                // For example, drafts "R", "r" and "R" become "R", "r-2" and "R-3", because "R-2"
                // collides with "r-2" when case is ignored.
                var baseId = SafeId(sym.Id);
                var id = baseId;
                int n = 2;
                while (!used.Add(id))
                    id = baseId + "-" + n++.ToString(CultureInfo.InvariantCulture);
                // The final id is stored back on the draft before ToSvg runs, so the SVG text and
                // any error message use the same name as the file.
                sym.Id = id;
                try
                {
                    // Output is UTF-8 without a byte-order mark. A failed write is recorded under
                    // the draft id and the loop moves on. The id stays in the set, so later
                    // duplicates still get distinct suffixes.
                    File.WriteAllText(Path.Combine(folder, id + ".svg"),
                        sym.ToSvg(), new UTF8Encoding(false));
                    written++;
                }
                catch (Exception ex) { result.Errors.Add(sym.Id + ": " + ex.Message); }
            }
            // Written counts only successful files, so it can be lower than Symbols.Count when
            // some writes failed.
            result.Written = written;
            return written;
        }

        /// <summary>Превращает имя компонента в безопасный идентификатор файла/контекста.</summary>
        public static string SafeId(string s)
        {
            // Null or empty names fall back to "symbol"; Write then disambiguates repeated
            // fallbacks.
            if (string.IsNullOrEmpty(s)) return "symbol";
            var sb = new StringBuilder();
            foreach (var c in s)
            {
                // Letters and digits of any script are kept, the four separators become hyphens
                // and every other character is dropped; for example "LM358:A B/1(x)" becomes
                // "LM358-A-B-1x".
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.') sb.Append(c);
                else if (c == ':' || c == '/' || c == '\\' || c == ' ') sb.Append('-');
            }
            // Trimming removes hyphens made from leading or trailing separators, so ":X:" gives
            // "X". A name made only of dropped characters, such as "()", ends up empty and falls
            // back to "symbol".
            var id = sb.ToString().Trim('-');
            return id.Length == 0 ? "symbol" : id;
        }

        // ------------------------------------------------------------------
        // KiCad 6+ (.kicad_sym)
        // ------------------------------------------------------------------

        static ImportResult KiCadModern(string path)
        {
            var result = new ImportResult { Format = "KiCad .kicad_sym" };
            string lib = Path.GetFileNameWithoutExtension(path);
            SNode root;
            // A parse failure ends the import with a single file-level error and no symbols; the
            // exception is not rethrown.
            try { root = SExpr.Parse(File.ReadAllText(path)); }
            catch (Exception ex) { result.Errors.Add("Разбор файла: " + ex.Message); return result; }

            // Only direct symbol children of the root are treated as components; the nested unit
            // sub-symbols are handled inside KiCadSymbol.
            foreach (var sym in root.Children("symbol"))
            {
                try
                {
                    // A null draft means the symbol had no name, and it is skipped without an
                    // error. Exceptions are reported with the symbol's first argument as the
                    // label.
                    var draft = KiCadSymbol(sym, lib, result);
                    if (draft != null) result.Symbols.Add(draft);
                }
                catch (Exception ex) { result.Errors.Add(sym.Arg(0) + ": " + ex.Message); }
            }
            return result;
        }

        /// <summary>
        /// Builds one draft from a top-level symbol node. Properties give the prefix, value and
        /// keywords, and each unit sub-symbol contributes graphics tagged with its unit number. The
        /// largest unit number seen becomes UnitCount.
        /// </summary>
        static SymbolDraft KiCadSymbol(SNode sym, string libName, ImportResult result)
        {
            string name = sym.Arg(0);
            if (string.IsNullOrEmpty(name)) return null;
            var d = new SymbolDraft();
            d.Name = name;
            // The library name is part of the id, so equal part names from different libraries
            // write to different files.
            d.Id = SafeId(libName + "-" + name);
            d.Category = "KiCad: " + libName;
            d.Source = "KiCad " + libName;
            // "U" is only the fallback; a Reference property replaces it with "?" removed, so "R?"
            // gives "R".
            d.Prefix = "U";

            foreach (var prop in sym.Children("property"))
            {
                // Description and ki_keywords values are joined into one space-separated Keywords
                // string in the order they appear. Trim removes the leading space when Keywords
                // started empty.
                string key = prop.Arg(0), val = prop.Arg(1);
                if (string.Equals(key, "Reference", StringComparison.OrdinalIgnoreCase))
                    d.Prefix = val.Replace("?", "");
                else if (string.Equals(key, "Value", StringComparison.OrdinalIgnoreCase))
                    d.Value = val;
                else if (string.Equals(key, "Description", StringComparison.OrdinalIgnoreCase))
                    d.Keywords = (d.Keywords + " " + val).Trim();
                else if (string.Equals(key, "ki_keywords", StringComparison.OrdinalIgnoreCase))
                    d.Keywords = (d.Keywords + " " + val).Trim();
            }

            int maxUnit = 1;
            // Sub-symbol names carry unit and style numbers. For "LM358_2_1" the unit is 2 and the
            // style 1, while "LM358_0_1" holds graphics shared by all units.
            foreach (var sub in sym.Children("symbol"))
            {
                int unit, style;
                ParseUnitSuffix(sub.Arg(0), out unit, out style);
                if (style > 1) continue;          // альтернативное представление — пропускаем
                // maxUnit starts at 1, so a symbol whose sub-symbols are all unit 0 still reports
                // one unit.
                if (unit > maxUnit) maxUnit = unit;
                KiCadGraphics(sub, d, unit == 0 ? 0 : unit);   // unit 0 — общая графика
            }
            // Graphics placed directly on the top-level node are drawn as unit 1, which adds no
            // data-unit attribute.
            KiCadGraphics(sym, d, 1);             // графика верхнего уровня
            d.UnitCount = Math.Max(1, maxUnit);
            return d;
        }

        /// <summary>Имя подсимвола вида «PART_U_S» → (unit, style); меньше трёх сегментов — без номера.</summary>
        static void ParseUnitSuffix(string name, out int unit, out int style)
        {
            // These defaults describe a single-unit, first-style part. They stay whenever the name
            // has fewer than three underscore-separated parts or a segment is not an integer, so
            // "R_US" yields (1, 1) and "A_x_2" yields unit 1, style 2.
            unit = 1; style = 1;
            if (string.IsNullOrEmpty(name)) return;
            var parts = name.Split('_');
            if (parts.Length >= 3)
            {
                int u, s;
                if (int.TryParse(parts[parts.Length - 2], out u)) unit = u;
                if (int.TryParse(parts[parts.Length - 1], out s)) style = s;
            }
        }

        static void KiCadGraphics(SNode node, SymbolDraft d, int unit)
        {
            // Unit 1 gets no attribute, unit 0 gets data-unit="0", and higher units get their
            // number, e.g. unit 3 gives data-unit="3". The same string is appended to every
            // element emitted below.
            string unitAttr = unit > 1 ? string.Format(CultureInfo.InvariantCulture, " data-unit=\"{0}\"", unit)
                                       : (unit == 0 ? " data-unit=\"0\"" : "");

            foreach (var r in node.Children("rectangle"))
            {
                double x1, y1, x2, y2;
                // Xy fails only when the start or end child is missing, so such a rectangle is
                // skipped; coordinates that are present but unreadable become zero.
                if (!Xy(r.Child("start"), out x1, out y1) || !Xy(r.Child("end"), out x2, out y2)) continue;
                double a1 = x1 * PxPerMm, b1 = -y1 * PxPerMm, a2 = x2 * PxPerMm, b2 = -y2 * PxPerMm;
                // Building the Rect from two corners normalises their order. Start (0, 2.54) and
                // end (5.08, 0) in mm become x 0, y -20, width 40 and height 20 in pixels after
                // the Y flip.
                var rect = new Rect(new Point(a1, b1), new Point(a2, b2));
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" fill=\"{4}\"{5}/>\n",
                    SymbolDraft.N(rect.X), SymbolDraft.N(rect.Y),
                    SymbolDraft.N(rect.Width), SymbolDraft.N(rect.Height),
                    KiCadFill(r), unitAttr);
                d.Grow(rect);
            }
            foreach (var c in node.Children("circle"))
            {
                double cx, cy;
                if (!Xy(c.Child("center"), out cx, out cy)) continue;
                // A missing or unreadable radius gives 0, which still emits a zero-size circle.
                double r = Num(c.Child("radius"), 0) * PxPerMm;
                double a = cx * PxPerMm, b = -cy * PxPerMm;
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <circle cx=\"{0}\" cy=\"{1}\" r=\"{2}\" fill=\"{3}\"{4}/>\n",
                    SymbolDraft.N(a), SymbolDraft.N(b), SymbolDraft.N(r),
                    KiCadFill(c), unitAttr);
                d.Grow(new Rect(a - r, b - r, r * 2, r * 2));
            }
            foreach (var pl in node.Children("polyline"))
            {
                var pts = pl.Child("pts");
                if (pts == null) continue;
                var sb = new StringBuilder();
                // Points are written as "x,y" pairs separated by single spaces; a polyline with no
                // xy children emits nothing.
                foreach (var xy in pts.Children("xy"))
                {
                    double x = Arg(xy, 0) * PxPerMm, y = -Arg(xy, 1) * PxPerMm;
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(SymbolDraft.N(x)).Append(',').Append(SymbolDraft.N(y));
                    d.Grow(x, y);
                }
                if (sb.Length > 0)
                    d.Body.AppendFormat(CultureInfo.InvariantCulture,
                        "  <polyline points=\"{0}\" fill=\"{1}\"{2}/>\n", sb, KiCadFill(pl), unitAttr);
            }
            foreach (var arc in node.Children("arc"))
            {
                double x1, y1, x2, y2, x3, y3;
                if (!Xy(arc.Child("start"), out x1, out y1) ||
                    !Xy(arc.Child("mid"), out x2, out y2) ||
                    !Xy(arc.Child("end"), out x3, out y3)) continue;
                var p1 = new Point(x1 * PxPerMm, -y1 * PxPerMm);
                var pm = new Point(x2 * PxPerMm, -y2 * PxPerMm);
                var p2 = new Point(x3 * PxPerMm, -y3 * PxPerMm);
                double r, largeArc, sweep;
                // When the three points are collinear or give a degenerate circle, the arc is
                // drawn as a two-segment polyline through start, mid and end instead of a path.
                if (ArcFromThreePoints(p1, pm, p2, out r, out largeArc, out sweep))
                    d.Body.AppendFormat(CultureInfo.InvariantCulture,
                        "  <path d=\"M {0} {1} A {2} {2} 0 {3} {4} {5} {6}\" fill=\"none\"{7}/>\n",
                        SymbolDraft.N(p1.X), SymbolDraft.N(p1.Y), SymbolDraft.N(r),
                        (int)largeArc, (int)sweep, SymbolDraft.N(p2.X), SymbolDraft.N(p2.Y), unitAttr);
                else
                    d.Body.AppendFormat(CultureInfo.InvariantCulture,
                        "  <polyline points=\"{0},{1} {2},{3} {4},{5}\" fill=\"none\"{6}/>\n",
                        SymbolDraft.N(p1.X), SymbolDraft.N(p1.Y), SymbolDraft.N(pm.X), SymbolDraft.N(pm.Y),
                        SymbolDraft.N(p2.X), SymbolDraft.N(p2.Y), unitAttr);
                // Only these three points are passed to Grow, not the full circle as in the circle
                // branch.
                d.Grow(p1.X, p1.Y); d.Grow(pm.X, pm.Y); d.Grow(p2.X, p2.Y);
            }
            foreach (var t in node.Children("text"))
            {
                string text = t.Arg(0);
                double x, y;
                // Text without content or without an at child is skipped. Source rotation and size
                // are not read: every text is centred at font size 11.
                if (string.IsNullOrEmpty(text) || !Xy(t.Child("at"), out x, out y)) continue;
                double a = x * PxPerMm, b = -y * PxPerMm;
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <text x=\"{0}\" y=\"{1}\" text-anchor=\"middle\" font-size=\"11\" fill=\"currentColor\" stroke=\"none\"{2}>{3}</text>\n",
                    SymbolDraft.N(a), SymbolDraft.N(b), unitAttr, SymbolDraft.Esc(text));
                d.Grow(a, b);
            }
            foreach (var pin in node.Children("pin"))
            {
                var at = pin.Child("at");
                if (at == null) continue;
                // The third at argument is the pin angle in degrees; a missing one reads as 0.
                double x = Arg(at, 0) * PxPerMm, y = -Arg(at, 1) * PxPerMm, rot = Arg(at, 2);
                // Pin length defaults to 2.54 mm, which is 20 px (2.54 / 0.127).
                double len = Num(pin.Child("length"), 2.54) * PxPerMm;
                var dp = new DraftPin();
                dp.Type = KiCadPinType(pin.Arg(0));
                var nameNode = pin.Child("name");
                var numNode = pin.Child("number");
                dp.Name = nameNode != null ? nameNode.Arg(0) : "";
                dp.Number = numNode != null ? numNode.Arg(0) : "";
                // A name of "~" marks an unnamed pin, so the number is used as its label.
                if (dp.Name == "~") dp.Name = dp.Number;
                // Pins from the common unit-0 graphics are assigned to unit 1.
                dp.Unit = Math.Max(1, unit);
                dp.X = x; dp.Y = y;
                double dxx = 0, dyy = 0;
                // Angles within one degree of 0, 90 and 180 pick those cases. Everything else,
                // including 270 and odd angles such as 45, falls to the last branch. For example,
                // rot 90 with len 20 gives dyy -20, which is upward on screen because Y was
                // flipped.
                if (Math.Abs(rot - 0) < 1) { dxx = len; dp.Direction = "left"; }
                else if (Math.Abs(rot - 90) < 1) { dyy = -len; dp.Direction = "down"; }
                else if (Math.Abs(rot - 180) < 1) { dxx = -len; dp.Direction = "right"; }
                else { dyy = len; dp.Direction = "up"; }
                // The pin is drawn as a bare line from the connection point; its name and number
                // are carried only in the DraftPin.
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <line x1=\"{0}\" y1=\"{1}\" x2=\"{2}\" y2=\"{3}\"{4}/>\n",
                    SymbolDraft.N(x), SymbolDraft.N(y), SymbolDraft.N(x + dxx), SymbolDraft.N(y + dyy), unitAttr);
                d.Pins.Add(dp);
                d.Grow(x, y); d.Grow(x + dxx, y + dyy);
            }
        }

        /// <summary>
        /// Only the "outline" fill type produces a solid currentColor fill; a missing fill, "none",
        /// "background" and any other type give no fill.
        /// </summary>
        static string KiCadFill(SNode e)
        {
            var f = e.Child("fill");
            if (f == null) return "none";
            var type = f.Child("type");
            string t = type != null ? type.Arg(0) : "none";
            if (t == "background") return "none";   // фон не рисуется
            if (t == "outline") return "currentColor";
            return "none";
        }

        /// <summary>
        /// Maps KiCad electrical types to the editor's short codes. Matching ignores case, and a
        /// null type is treated as empty, which lands in the passive default.
        /// </summary>
        static string KiCadPinType(string t)
        {
            switch ((t ?? "").ToLowerInvariant())
            {
                case "input": return "in";
                case "output": return "out";
                case "bidirectional": return "io";
                case "tri_state": return "tri";
                case "open_collector":
                case "open_emitter": return "oc";
                case "power_in": return "pwr";
                case "power_out": return "pwrout";
                case "no_connect":
                case "unconnected": return "nc";
                case "unspecified":
                case "free": return "unspec";
                default: return "pas";   // passive, line и прочее
            }
        }

        // ------------------------------------------------------------------
        // KiCad ≤ 5 (.lib, EESchema-LIBRARY Version 2.4)
        // ------------------------------------------------------------------

        static ImportResult KiCadLegacy(string path)
        {
            // Reads the file line by line as a state machine. DEF opens a draft, DRAW and ENDDRAW
            // bracket the graphic items, and ENDDEF adds the draft to the result. The current
            // draft and the inDraw flag carry the state between lines.
            var result = new ImportResult { Format = "KiCad .lib" };
            string lib = Path.GetFileNameWithoutExtension(path);
            var lines = File.ReadAllLines(path);
            SymbolDraft d = null;
            bool inDraw = false;
            int unitCount = 1;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Blank and comment lines are skipped before tokenizing, so t always has at least
                // one element and t[0] always exists.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var t = SplitLib(line);
                if (t[0] == "DEF")
                {
                    d = new SymbolDraft();
                    unitCount = 1;
                    // A leading "~" is stripped from the name and "?" from the reference. For
                    // example, "DEF ~LM358 U? 0 40 Y Y 2 F N" gives name "LM358", prefix "U" and,
                    // from the eighth token, two units.
                    d.Name = t.Length > 1 ? t[1].TrimStart('~') : "symbol";
                    d.Id = SafeId(lib + "-" + d.Name);
                    d.Prefix = t.Length > 2 ? t[2].Replace("?", "") : "U";
                    d.Category = "KiCad: " + lib;
                    d.Source = "KiCad " + lib;
                    int n;
                    // A unit count of 1, or one that is missing or unreadable, keeps unitCount at
                    // 1.
                    if (t.Length > 7 && int.TryParse(t[7], out n) && n > 1) unitCount = n;
                    continue;
                }
                // Lines before the first DEF, or between an ENDDEF and the next DEF, are ignored.
                if (d == null) continue;
                if (t[0] == "DRAW") { inDraw = true; continue; }
                if (t[0] == "ENDDRAW") { inDraw = false; continue; }
                // A draft is added only when ENDDEF is reached; a definition cut off at the end of
                // the file is dropped.
                if (t[0] == "ENDDEF")
                {
                    d.UnitCount = Math.Max(1, unitCount);
                    result.Symbols.Add(d);
                    d = null;
                    continue;
                }
                // F1 is the value field; its surrounding quotes are removed.
                if (t[0] == "F1" && t.Length > 1) { d.Value = t[1].Trim('"'); continue; }
                if (t[0] == "$FPLIST" || t[0] == "$ENDFPLIST") continue;
                // Each alias is appended after a space, so Keywords starts with a space if it was
                // empty.
                if (t[0] == "ALIAS") { for (int i = 1; i < t.Length; i++) d.Keywords += " " + t[i]; continue; }
                // Any other line outside DRAW, such as F0 or F2, is ignored.
                if (!inDraw) continue;
                // A failing item is reported under the symbol name, and the remaining items of the
                // same symbol are still read.
                try { LegacyDrawItem(t, d); }
                catch (Exception ex) { result.Errors.Add(d.Name + ": " + ex.Message); }
            }
            return result;
        }

        /// <summary>Элементы DRAW: S (прямоугольник), P (полилиния), C (круг), A (дуга), T (текст), X (вывод).</summary>
        static void LegacyDrawItem(string[] t, SymbolDraft d)
        {
            // Tokens are read by position through L, which gives 0 for missing or unreadable
            // fields, so a short line produces zeros rather than an exception.
            string cmd = t[0];
            if (cmd == "S")
            {
                double x1 = TokenNum(t, 1) * PxPerMil, y1 = -TokenNum(t, 2) * PxPerMil;
                double x2 = TokenNum(t, 3) * PxPerMil, y2 = -TokenNum(t, 4) * PxPerMil;
                // The unit comes from the sixth token; 0 means shared by all units and becomes
                // data-unit="0".
                int unit = (int)TokenNum(t, 5);
                var rect = new Rect(new Point(x1, y1), new Point(x2, y2));
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" fill=\"none\"{4}/>\n",
                    SymbolDraft.N(rect.X), SymbolDraft.N(rect.Y),
                    SymbolDraft.N(rect.Width), SymbolDraft.N(rect.Height), UnitAttr(unit));
                d.Grow(rect);
            }
            else if (cmd == "P")
            {
                // Point pairs start at the sixth token, after count, unit, convert and thickness.
                // "P 2 0 1 10 -50 0 50 0 N" reads (-50,0) and (50,0) mil, i.e. (-10,0) and (10,0)
                // px. If the line holds fewer pairs than count, the loop stops after the last
                // complete pair.
                int count = (int)TokenNum(t, 1), unit = (int)TokenNum(t, 2);
                var sb = new StringBuilder();
                for (int i = 0; i < count; i++)
                {
                    int idx = 5 + i * 2;
                    if (idx + 1 >= t.Length) break;
                    double x = TokenNum(t, idx) * PxPerMil, y = -TokenNum(t, idx + 1) * PxPerMil;
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(SymbolDraft.N(x)).Append(',').Append(SymbolDraft.N(y));
                    d.Grow(x, y);
                }
                if (sb.Length > 0)
                    d.Body.AppendFormat(CultureInfo.InvariantCulture,
                        "  <polyline points=\"{0}\" fill=\"none\"{1}/>\n", sb, UnitAttr(unit));
            }
            else if (cmd == "C")
            {
                double x = TokenNum(t, 1) * PxPerMil, y = -TokenNum(t, 2) * PxPerMil, r = TokenNum(t, 3) * PxPerMil;
                int unit = (int)TokenNum(t, 4);
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <circle cx=\"{0}\" cy=\"{1}\" r=\"{2}\" fill=\"none\"{3}/>\n",
                    SymbolDraft.N(x), SymbolDraft.N(y), SymbolDraft.N(r), UnitAttr(unit));
                d.Grow(new Rect(x - r, y - r, r * 2, r * 2));
            }
            else if (cmd == "A")
            {
                double cx = TokenNum(t, 1) * PxPerMil, cy = -TokenNum(t, 2) * PxPerMil, r = TokenNum(t, 3) * PxPerMil;
                int unit = (int)TokenNum(t, 6);
                // The endpoints are taken directly from tokens 10 to 13 rather than computed from
                // the angles.
                double a1 = TokenNum(t, 10) * PxPerMil, a1y = -TokenNum(t, 11) * PxPerMil;   // старт
                double a2 = TokenNum(t, 12) * PxPerMil, a2y = -TokenNum(t, 13) * PxPerMil;   // конец
                // Angles are stored in tenths of a degree. Start 1800 and end 900 give a span of
                // -90, which wraps to 270, so the large-arc flag becomes 1.
                double start = TokenNum(t, 4) / 10.0, end = TokenNum(t, 5) / 10.0;
                double span = end - start;
                while (span < 0) span += 360.0;
                int large = span > 180.0 ? 1 : 0;
                // The sweep flag is always written as 0; only the large-arc flag varies.
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <path d=\"M {0} {1} A {2} {2} 0 {3} 0 {4} {5}\" fill=\"none\"{6}/>\n",
                    SymbolDraft.N(a1), SymbolDraft.N(a1y), SymbolDraft.N(r),
                    large, SymbolDraft.N(a2), SymbolDraft.N(a2y), UnitAttr(unit));
                // The whole circle is passed to Grow, not only the arc.
                d.Grow(new Rect(cx - r, cy - r, r * 2, r * 2));
            }
            else if (cmd == "T")
            {
                double x = TokenNum(t, 2) * PxPerMil, y = -TokenNum(t, 3) * PxPerMil;
                int unit = (int)TokenNum(t, 6);
                // The text is the ninth token with quotes removed and each "~" turned into a
                // space, so "Vcc~A" gives "Vcc A"; empty text emits nothing.
                string text = t.Length > 8 ? t[8].Trim('"').Replace("~", " ") : "";
                if (text.Length > 0)
                {
                    d.Body.AppendFormat(CultureInfo.InvariantCulture,
                        "  <text x=\"{0}\" y=\"{1}\" text-anchor=\"middle\" font-size=\"11\" fill=\"currentColor\" stroke=\"none\"{2}>{3}</text>\n",
                        SymbolDraft.N(x), SymbolDraft.N(y), UnitAttr(unit), SymbolDraft.Esc(text));
                    d.Grow(x, y);
                }
            }
            else if (cmd == "X")
            {
                var pin = new DraftPin();
                // Tokens are name, number, x, y, length, direction, two text sizes, unit, convert
                // and type. "X IN 1 -200 0 100 R 50 50 1 1 I" puts the pin at (-40, 0) px with a
                // 20 px line running right, in unit 1, with type "in".
                pin.Name = t.Length > 1 ? t[1] : "";
                pin.Number = t.Length > 2 ? t[2] : "";
                if (pin.Name == "~") pin.Name = pin.Number;
                double x = TokenNum(t, 3) * PxPerMil, y = -TokenNum(t, 4) * PxPerMil;
                double len = TokenNum(t, 5) * PxPerMil;
                string dir = t.Length > 6 ? t[6] : "L";
                // Without a unit token the pin belongs to unit 1. A unit of 0 is raised to 1 for
                // the pin itself, while its line still carries data-unit="0".
                int unit = t.Length > 9 ? (int)TokenNum(t, 9) : 1;
                pin.Type = LegacyPinType(t.Length > 11 ? t[11] : "P");
                pin.Unit = Math.Max(1, unit);
                pin.X = x; pin.Y = y;
                double dx = 0, dy = 0;
                // The KiCad letter names the side the pin line extends towards from the connection
                // point, and Direction records the opposite side. Any letter other than R, L and
                // U, including D, is treated as downward.
                switch (dir)
                {
                    case "R": dx = len; pin.Direction = "left"; break;   // вывод справа
                    case "L": dx = -len; pin.Direction = "right"; break; // вывод слева
                    case "U": dy = -len; pin.Direction = "down"; break;  // KiCad U — вверх
                    default: dy = len; pin.Direction = "up"; break;      // KiCad D — вниз
                }
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <line x1=\"{0}\" y1=\"{1}\" x2=\"{2}\" y2=\"{3}\"{4}/>\n",
                    SymbolDraft.N(x), SymbolDraft.N(y), SymbolDraft.N(x + dx), SymbolDraft.N(y + dy), UnitAttr(unit));
                d.Pins.Add(pin);
                d.Grow(x, y); d.Grow(x + dx, y + dy);
            }
        }

        static string LegacyPinType(string t)
        {
            // The lowercase "w" is checked before upper-casing, because afterwards it would match
            // "W" and map to "pwr"; uppercase "W" is power input, lowercase "w" power output.
            if (t == "w") return "pwrout";
            switch ((t ?? "P").ToUpperInvariant())
            {
                case "I": return "in";
                case "O": return "out";
                case "B": return "io";
                case "T": return "tri";
                case "C": return "oc";
                case "E": return "oc";
                case "W": return "pwr";
                case "N": return "nc";
                case "U": return "unspec";
                default: return "pas";
            }
        }

        /// <summary>
        /// Same encoding as in KiCadGraphics: 0 gives data-unit="0", above 1 gives the number, and
        /// 1 or negative values give nothing.
        /// </summary>
        static string UnitAttr(int unit)
        {
            if (unit == 0) return " data-unit=\"0\"";
            if (unit > 1) return string.Format(CultureInfo.InvariantCulture, " data-unit=\"{0}\"", unit);
            return "";
        }

        /// <summary>
        /// Parses token i as an invariant-culture number, returning 0 when the index is past the
        /// end or the token is not numeric. Callers cast unit fields to int, which truncates.
        /// </summary>
        static double TokenNum(string[] t, int i)
        {
            if (i >= t.Length) return 0;
            double v;
            return double.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>Токенизатор KiCad-DRAW: токены — слова и кавычечные строки целиком.</summary>
        static string[] SplitLib(string line)
        {
            // Whitespace separates tokens except inside double quotes. A quoted token keeps its
            // quotes, and an unclosed quote takes the rest of the line, so T 0 0 "a b yields T, 0,
            // 0 and the quoted remainder "a b.
            var result = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                if (i >= line.Length) break;
                if (line[i] == '"')
                {
                    int end = line.IndexOf('"', i + 1);
                    if (end < 0) end = line.Length - 1;
                    result.Add(line.Substring(i, end - i + 1));
                    i = end + 1;
                }
                else
                {
                    int start = i;
                    while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
                    result.Add(line.Substring(start, i - start));
                }
            }
            return result.ToArray();
        }

        // ------------------------------------------------------------------
        // Eagle (.lbr)
        // ------------------------------------------------------------------

        static ImportResult Eagle(string path)
        {
            var result = new ImportResult { Format = "Eagle .lbr" };
            string lib = Path.GetFileNameWithoutExtension(path);
            XDocument doc;
            // A load failure, such as malformed XML, ends the import with one error.
            try { doc = XDocument.Load(path); }
            catch (Exception ex) { result.Errors.Add("Разбор файла: " + ex.Message); return result; }

            // Only the first library element anywhere in the document is used.
            var library = XLinqHelp.FirstOrDefaultSafe(doc.Descendants("library"));
            if (library == null) { result.Errors.Add("В файле нет раздела <library>."); return result; }

            // Symbols are indexed by name ignoring case; a later symbol with the same name
            // replaces the earlier one.
            var symbols = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            var symsEl = library.Element("symbols");
            if (symsEl != null)
                foreach (var s in symsEl.Elements("symbol"))
                {
                    string name = (string)s.Attribute("name");
                    if (!string.IsNullOrEmpty(name)) symbols[name] = s;
                }

            var devsets = library.Element("devicesets");
            // Names of symbols referenced by any gate are collected here, so the final loop emits
            // only unreferenced symbols as components of their own.
            var usedSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (devsets != null)
                foreach (var ds in devsets.Elements("deviceset"))
                {
                    string dsName = (string)ds.Attribute("name");
                    var gates = ds.Element("gates");
                    if (gates == null) continue;
                    var gateList = new List<XElement>(gates.Elements("gate"));
                    if (gateList.Count == 0) continue;
                    var d = new SymbolDraft();
                    // Trailing underscores are removed from the deviceset name; a missing name
                    // becomes "symbol".
                    d.Name = (dsName ?? "symbol").TrimEnd('_');
                    d.Id = SafeId(lib + "-" + d.Name);
                    d.Category = "Eagle: " + lib;
                    d.Source = "Eagle " + lib;
                    // The prefix defaults to "U" when absent, and "?" is removed from it.
                    d.Prefix = ((string)ds.Attribute("prefix") ?? "U").Replace("?", "");
                    var desc = ds.Element("description");
                    // Description markup is reduced to plain text of at most 200 characters and
                    // stored as keywords.
                    d.Keywords = StripTags(desc != null ? desc.Value : "");

                    // unit counts only gates whose symbol was found. With gates A, B and C where
                    // B's symbol is missing, A's graphics get unit 1 and C's get unit 2.
                    int unit = 0;
                    foreach (var gate in gateList)
                    {
                        string symName = (string)gate.Attribute("symbol");
                        XElement sym;
                        if (symName == null || !symbols.TryGetValue(symName, out sym)) continue;
                        unit++;
                        usedSymbols.Add(symName);
                        // With a single gate the unit number is 1, which adds no data-unit
                        // attribute.
                        EagleGraphics(sym, d, gateList.Count > 1 ? unit : 1);
                    }
                    // UnitCount uses the number of gates, including gates skipped above.
                    d.UnitCount = Math.Max(1, gateList.Count);
                    // A deviceset whose gates produced neither pins nor graphics is not added.
                    if (d.Pins.Count > 0 || d.Body.Length > 0) result.Symbols.Add(d);
                }

            // Символы, не вошедшие ни в один devicesets, — отдельными компонентами.
            foreach (var kv in symbols)
            {
                // Standalone symbols get no prefix or keywords here, and their id is built from
                // the symbol name.
                if (usedSymbols.Contains(kv.Key)) continue;
                var d = new SymbolDraft();
                d.Name = kv.Key;
                d.Id = SafeId(lib + "-" + kv.Key);
                d.Category = "Eagle: " + lib;
                d.Source = "Eagle " + lib;
                EagleGraphics(kv.Value, d, 1);
                if (d.Pins.Count > 0 || d.Body.Length > 0) result.Symbols.Add(d);
            }
            return result;
        }

        /// <summary>
        /// Emits one symbol's wires, rectangles, circles, polygons, texts and pins into the draft.
        /// Coordinates are in millimetres, so each value is scaled by PxPerMm and Y is negated.
        /// Unlike KiCadGraphics, units 0 and 1 both produce no attribute.
        /// </summary>
        static void EagleGraphics(XElement sym, SymbolDraft d, int unit)
        {
            string unitAttr = unit > 1 ? string.Format(CultureInfo.InvariantCulture, " data-unit=\"{0}\"", unit) : "";
            foreach (var w in sym.Elements("wire"))
            {
                // Only the endpoints are read, so each wire becomes a straight line.
                double x1 = AttrNum(w, "x1") * PxPerMm, y1 = -AttrNum(w, "y1") * PxPerMm;
                double x2 = AttrNum(w, "x2") * PxPerMm, y2 = -AttrNum(w, "y2") * PxPerMm;
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <line x1=\"{0}\" y1=\"{1}\" x2=\"{2}\" y2=\"{3}\"{4}/>\n",
                    SymbolDraft.N(x1), SymbolDraft.N(y1), SymbolDraft.N(x2), SymbolDraft.N(y2), unitAttr);
                d.Grow(x1, y1); d.Grow(x2, y2);
            }
            foreach (var r in sym.Elements("rectangle"))
            {
                double x1 = AttrNum(r, "x1") * PxPerMm, y1 = -AttrNum(r, "y1") * PxPerMm;
                double x2 = AttrNum(r, "x2") * PxPerMm, y2 = -AttrNum(r, "y2") * PxPerMm;
                // Rect normalises the corner order as in the KiCad readers; these rectangles are
                // emitted filled.
                var rect = new Rect(new Point(x1, y1), new Point(x2, y2));
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" fill=\"currentColor\"{4}/>\n",
                    SymbolDraft.N(rect.X), SymbolDraft.N(rect.Y),
                    SymbolDraft.N(rect.Width), SymbolDraft.N(rect.Height), unitAttr);
                d.Grow(rect);
            }
            foreach (var c in sym.Elements("circle"))
            {
                double x = AttrNum(c, "x") * PxPerMm, y = -AttrNum(c, "y") * PxPerMm;
                // Circles are always emitted unfilled.
                double r = AttrNum(c, "radius") * PxPerMm;
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <circle cx=\"{0}\" cy=\"{1}\" r=\"{2}\" fill=\"none\"{3}/>\n",
                    SymbolDraft.N(x), SymbolDraft.N(y), SymbolDraft.N(r), unitAttr);
                d.Grow(new Rect(x - r, y - r, r * 2, r * 2));
            }
            foreach (var poly in sym.Elements("polygon"))
            {
                var sb = new StringBuilder();
                // The vertices become one filled polygon; only x and y are read from each vertex.
                foreach (var v in poly.Elements("vertex"))
                {
                    double x = AttrNum(v, "x") * PxPerMm, y = -AttrNum(v, "y") * PxPerMm;
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(SymbolDraft.N(x)).Append(',').Append(SymbolDraft.N(y));
                    d.Grow(x, y);
                }
                if (sb.Length > 0)
                    d.Body.AppendFormat(CultureInfo.InvariantCulture,
                        "  <polygon points=\"{0}\" fill=\"currentColor\"{1}/>\n", sb, unitAttr);
            }
            foreach (var t in sym.Elements("text"))
            {
                string text = t.Value ?? "";
                if (text.StartsWith(">", StringComparison.Ordinal)) continue;        // имя/значение компонента
                double x = AttrNum(t, "x") * PxPerMm, y = -AttrNum(t, "y") * PxPerMm;
                // Слишком мелкий шрифт заменяется стандартным размером.
                double size = AttrNum(t, "size") * PxPerMm;
                // Sizes below 4 px are replaced. For example, 1.778 mm gives 14 px and is kept,
                // while 0.254 mm gives 2 px and becomes 11.
                if (size < 4) size = 11;
                d.Body.AppendFormat(CultureInfo.InvariantCulture,
                    "  <text x=\"{0}\" y=\"{1}\" font-size=\"{2}\" fill=\"currentColor\" stroke=\"none\"{3}>{4}</text>\n",
                    SymbolDraft.N(x), SymbolDraft.N(y), SymbolDraft.N(size), unitAttr, SymbolDraft.Esc(text));
                d.Grow(x, y);
            }
            foreach (var pin in sym.Elements("pin"))
            {
                var dp = new DraftPin();
                dp.Name = (string)pin.Attribute("name") ?? "";
                // Number is set to the pin name; no other attribute is read for it.
                dp.Number = dp.Name;
                dp.Type = EaglePinType((string)pin.Attribute("direction"));
                dp.Unit = Math.Max(1, unit);
                double x = AttrNum(pin, "x") * PxPerMm, y = -AttrNum(pin, "y") * PxPerMm;
                // A missing length is treated as middle. point, short and middle map to 0, 20 and
                // 40 px, and any other value to 60 px.
                string length = ((string)pin.Attribute("length") ?? "middle").ToLowerInvariant();
                double len;
                switch (length)
                {
                    case "point": len = 0; break;
                    case "short": len = 2.54 * PxPerMm; break;
                    case "middle": len = 5.08 * PxPerMm; break;
                    default: len = 7.62 * PxPerMm; break;       // long
                }
                double rot = 0;
                var rotAttr = (string)pin.Attribute("rot");
                // Only leading R characters are stripped, so "R90" reads as 90. A value such as
                // "MR180" fails to parse, and TryParse then leaves rot at 0.
                if (!string.IsNullOrEmpty(rotAttr))
                    double.TryParse(rotAttr.TrimStart('R', 'r'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out rot);
                double dx = 0, dy = 0;
                // Same mapping as for KiCad pins. For example, rot 180 with middle length gives dx
                // -40 and Direction "right"; any angle not near 0, 90 or 180 draws the line
                // downward on screen.
                if (Math.Abs(rot - 0) < 1) { dx = len; dp.Direction = "left"; }
                else if (Math.Abs(rot - 90) < 1) { dy = -len; dp.Direction = "down"; }
                else if (Math.Abs(rot - 180) < 1) { dx = -len; dp.Direction = "right"; }
                else { dy = len; dp.Direction = "up"; }
                dp.X = x; dp.Y = y;
                // Point-length pins draw no line but are still added as pins.
                if (len > 0)
                    d.Body.AppendFormat(CultureInfo.InvariantCulture,
                        "  <line x1=\"{0}\" y1=\"{1}\" x2=\"{2}\" y2=\"{3}\"{4}/>\n",
                        SymbolDraft.N(x), SymbolDraft.N(y), SymbolDraft.N(x + dx), SymbolDraft.N(y + dy), unitAttr);
                d.Pins.Add(dp);
                d.Grow(x, y); d.Grow(x + dx, y + dy);
            }
        }

        /// <summary>
        /// A missing direction is treated as "io"; unknown directions and "pas" both give "pas".
        /// </summary>
        static string EaglePinType(string dir)
        {
            switch ((dir ?? "io").ToLowerInvariant())
            {
                case "in": return "in";
                case "out": return "out";
                case "io": return "io";
                case "hiz": return "tri";
                case "oc": return "oc";
                case "pwr": return "pwr";
                case "sup": return "pwrout";
                case "nc": return "nc";
                case "pas": return "pas";
                default: return "pas";
            }
        }

        /// <summary>
        /// Missing or unreadable attributes read as 0, so an element without coordinates is placed
        /// at the origin.
        /// </summary>
        static double AttrNum(XElement e, string name)
        {
            var a = e.Attribute(name);
            double v;
            return a != null && double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// Characters between '&lt;' and '&gt;' are dropped along with the brackets, and line
        /// breaks become spaces, so "&lt;b&gt;Op amp&lt;/b&gt;" followed by a newline and "Dual"
        /// gives "Op amp Dual". A lone '&gt;' outside a tag is dropped too.
        /// </summary>
        static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            bool inTag = false;
            foreach (var c in s)
            {
                if (c == '<') inTag = true;
                else if (c == '>') inTag = false;
                else if (!inTag) sb.Append(c == '\n' || c == '\r' ? ' ' : c);
            }
            var text = sb.ToString().Trim();
            // The trimmed text is cut to its first 200 characters.
            return text.Length > 200 ? text.Substring(0, 200) : text;
        }

        // ------------------------------------------------------------------
        // Общие помощники геометрии
        // ------------------------------------------------------------------

        static bool Xy(SNode n, out double x, out double y)
        {
            // Returns false only when the node is missing; a node that is present but has
            // unparseable arguments yields (0, 0) and true.
            x = y = 0;
            if (n == null) return false;
            x = Arg(n, 0); y = Arg(n, 1);
            return true;
        }

        static double Arg(SNode n, int i)
        {
            // Parses argument i as an invariant-culture number; a missing node or unparseable text
            // gives 0.
            if (n == null) return 0;
            double v;
            return double.TryParse(n.Arg(i), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        static double Num(SNode n, double def)
        {
            // Unlike Arg, the fallback is the caller's default, which is used for pin length and
            // circle radius.
            if (n == null) return def;
            double v;
            return double.TryParse(n.Arg(0), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        /// <summary>Подбирает параметры SVG-дуги, проходящей через три точки.</summary>
        static bool ArcFromThreePoints(Point a, Point m, Point b, out double r, out double largeArc, out double sweep)
        {
            // d is four times the signed area of the triangle a, m, b. Near zero the points are
            // collinear and no circle passes through them, so false sends the caller to its
            // polyline fallback.
            r = 0; largeArc = 0; sweep = 0;
            double d = 2 * (a.X * (m.Y - b.Y) + m.X * (b.Y - a.Y) + b.X * (a.Y - m.Y));
            if (Math.Abs(d) < 1e-9) return false;
            // ux and uy are the circumcentre. For a (10,0), m (0,10) and b (-10,0), d is 400, the
            // centre is (0,0) and the radius is 10.
            double ux = ((a.X * a.X + a.Y * a.Y) * (m.Y - b.Y) + (m.X * m.X + m.Y * m.Y) * (b.Y - a.Y) +
                         (b.X * b.X + b.Y * b.Y) * (a.Y - m.Y)) / d;
            double uy = ((a.X * a.X + a.Y * a.Y) * (b.X - m.X) + (m.X * m.X + m.Y * m.Y) * (a.X - b.X) +
                         (b.X * b.X + b.Y * b.Y) * (m.X - a.X)) / d;
            var c = new Point(ux, uy);
            r = (a - c).Length;
            if (r < 1e-6 || double.IsNaN(r)) return false;
            // sweep: направление обхода — от a через m к b.
            double cross = (m.X - a.X) * (b.Y - a.Y) - (m.Y - a.Y) * (b.X - a.X);
            // In the example cross is 200, so sweep is 1, the positive-angle direction in SVG,
            // which travels from angle 0 through m at pi/2 to b at pi.
            sweep = cross > 0 ? 1 : 0;
            // These are the angles of a and b around the centre. The span is then moved into the
            // range matching the sweep: positive for sweep 1, negative for 0.
            double start = Math.Atan2(a.Y - c.Y, a.X - c.X);
            double end = Math.Atan2(b.Y - c.Y, b.X - c.X);
            double span = end - start;
            if (sweep > 0) { while (span <= 0) span += 2 * Math.PI; }
            else { while (span >= 0) span -= 2 * Math.PI; }
            // The large-arc flag is set when the travelled angle exceeds half a turn. In the
            // example the span is exactly pi, so the flag stays 0.
            largeArc = Math.Abs(span) > Math.PI ? 1 : 0;
            return true;
        }
    }
}
