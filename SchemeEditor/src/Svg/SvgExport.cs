/*
 * Renders a sheet to SVG text by appending hand-formatted elements to one StringBuilder: a white
 * background, an optional frame, wires, connectivity junctions, then components, junction items,
 * labels and text. All sheet content sits in one group that scales it uniformly and centres it in
 * the requested output size. Connectivity is computed once per build and reused for every wire and
 * junction colour. Every number passes through N and all user text through Esc, so the output does
 * not depend on culture and stays well-formed XML.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace SchemeEditor.Svg
{
    public static class SvgExport
    {
        /// <summary>
        /// Used for every number and every format call, so decimal separators are always dots
        /// whatever the user's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Also the colours of SchematicView, so the screen and the export look alike.
        internal const string Ink = "#101010";
        internal const string Wire = "#006600";
        internal const string Bus = "#0033aa";
        internal const string Label = "#880088";

        public static void Save(SchemeEditor.Model.Sheet sheet, SchemeEditor.Model.SchematicDocument doc, SchemeEditor.Model.ISymbolSource lib, string path)
            => Save(sheet, doc, lib, path, sheet.Width, sheet.Height);

        public static void Save(SchemeEditor.Model.Sheet sheet, SchemeEditor.Model.SchematicDocument doc, SchemeEditor.Model.ISymbolSource lib, string path, double outW, double outH)
            => File.WriteAllText(path, Build(sheet, doc, lib, outW, outH), new UTF8Encoding(false));

        public static string Build(SchemeEditor.Model.Sheet sheet, SchemeEditor.Model.SchematicDocument doc, SchemeEditor.Model.ISymbolSource lib)
            => Build(sheet, doc, lib, sheet.Width, sheet.Height);

        public static string Build(SchemeEditor.Model.Sheet sheet, SchemeEditor.Model.SchematicDocument doc, SchemeEditor.Model.ISymbolSource lib, double outW, double outH)
        {
            // The uniform scale takes the tighter ratio so the whole sheet fits, and the padding
            // centres the leftover space. Example: a 1000x500 sheet into 800x800 gives s = 0.8,
            // padX = 0 and padY = (800 - 400) / 2 = 200.
            var s = System.Math.Min(outW / sheet.Width, outH / sheet.Height);
            var padX = (outW - sheet.Width * s) / 2;
            var padY = (outH - sheet.Height * s) / 2;

            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendFormat(Inv, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {0} {1}\">", N(outW), N(outH)).AppendLine();
            // This background fills the whole output including padding, while the rect inside the
            // group covers only the sheet, in sheet units.
            sb.AppendFormat(Inv, "<rect x=\"0\" y=\"0\" width=\"{0}\" height=\"{1}\" fill=\"#ffffff\"/>", N(outW), N(outH)).AppendLine();
            sb.AppendFormat(Inv, "<g transform=\"translate({0} {1}) scale({2})\">", N(padX), N(padY), N(s)).AppendLine();
            sb.AppendFormat(Inv, "<rect x=\"0\" y=\"0\" width=\"{0}\" height=\"{1}\" fill=\"#ffffff\"/>", N(sheet.Width), N(sheet.Height)).AppendLine();

            // The frame is inset 20 units on each side, hence width and height minus 40.
            if (sheet.ShowFrame)
                sb.AppendFormat(Inv, "<rect x=\"20\" y=\"20\" width=\"{0}\" height=\"{1}\" fill=\"none\" stroke=\"{2}\" stroke-width=\"1.5\"/>",
                    N(sheet.Width - 40), N(sheet.Height - 40), Ink).AppendLine();

            var conn = SchemeEditor.Model.Connectivity.Of(sheet, lib);

            // Wires are emitted before everything else, so later elements paint over them in SVG
            // document order. Buses always get the bus colour and a width of 4, and plain wires
            // get their net colour and a width of 2.
            foreach (var it in sheet.Items)
                if (it is SchemeEditor.Model.WireItem wire)
                    sb.AppendFormat(Inv, "<polyline points=\"{0}\" fill=\"none\" stroke=\"{1}\" stroke-width=\"{2}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>",
                        Points(wire), wire.WireKind == SchemeEditor.Model.WireKind.Bus ? Bus : WireColor(doc, conn.NetOf(wire)), wire.WireKind == SchemeEditor.Model.WireKind.Bus ? "4" : "2").AppendLine();

            // Computed junction dots use radius 3 and are coloured by the net found at that point.
            foreach (var j in conn.Junctions)
                sb.AppendFormat(Inv, "<circle cx=\"{0}\" cy=\"{1}\" r=\"3\" fill=\"{2}\"/>", N(j.X), N(j.Y), WireColor(doc, conn.NetAt(j, 1))).AppendLine();

            foreach (var it in sheet.Items)
                if (it is SchemeEditor.Model.ComponentItem comp)
                {
                    Component(sb, comp, lib);
                }
                else if (it is SchemeEditor.Model.JunctionItem jn)
                {
                    // Explicit junction items are drawn slightly larger, with radius 4.
                    sb.AppendFormat(Inv, "<circle cx=\"{0}\" cy=\"{1}\" r=\"4\" fill=\"{2}\"/>", N(jn.Position.X), N(jn.Position.Y), WireColor(doc, conn.NetAt(jn.Position, 1))).AppendLine();
                }
                else if (it is SchemeEditor.Model.LabelItem lb)
                {
                    // Label text is nudged 2 units right and 4 units up from its anchor point.
                    sb.AppendFormat(Inv, "<text x=\"{0}\" y=\"{1}\" font-family=\"Segoe UI\" font-size=\"12\" font-weight=\"bold\" fill=\"{2}\">{3}</text>",
                        N(lb.Position.X + 2), N(lb.Position.Y - 4), Label, Esc(lb.Text)).AppendLine();
                }
                else if (it is SchemeEditor.Model.TextItem tx)
                {
                    // Each line becomes its own text element. Baselines fall one font size apart,
                    // starting one font size below the position: size 12 at y 100 gives baselines
                    // at 112 and 124.
                    var lines = tx.Text.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                        sb.AppendFormat(Inv, "<text x=\"{0}\" y=\"{1}\" font-family=\"Segoe UI\" font-size=\"{2}\" fill=\"{3}\">{4}</text>",
                            N(tx.Position.X), N(tx.Position.Y + tx.FontSize * (i + 1)), N(tx.FontSize), Ink, Esc(lines[i])).AppendLine();
                }

            sb.AppendLine("</g>");
            sb.AppendLine("</svg>");
            return sb.ToString();
        }

        static void Component(StringBuilder sb, SchemeEditor.Model.ComponentItem c, SchemeEditor.Model.ISymbolSource lib)
        {
            // A null library or an unknown symbol id skips the component entirely, including its
            // designator and value text.
            var sym = lib?.Get(c.SymbolId);
            if (sym == null) return;
            // The placement matrix maps symbol coordinates to sheet coordinates. Its M11 M12 M21
            // M22 OffsetX OffsetY order matches the SVG matrix(a b c d e f) order.
            var m = SchemeEditor.Model.Placement.Transform(c);

            sb.AppendFormat(Inv, "<g data-designator=\"{0}\" transform=\"matrix({1} {2} {3} {4} {5} {6})\">",
                Esc(c.Designator), N(m.M11), N(m.M12), N(m.M21), N(m.M22), N(m.OffsetX), N(m.OffsetY)).AppendLine();

            foreach (var sh in sym.Shapes)
            {
                // Unit 0 parts are shared by every unit; other parts appear only for the unit this
                // component shows.
                if (sh.Unit != 0 && sh.Unit != c.Unit) continue;
                // Flattening replaces curves with line segments within 0.02 units before the
                // geometry is written as path data; shapes whose data comes out blank are skipped.
                var d = sh.Geometry.GetFlattenedPathGeometry(0.02, System.Windows.Media.ToleranceType.Absolute).ToString(Inv);
                if (d.StartsWith("F1", System.StringComparison.Ordinal)) d = d.Substring(2);
                if (string.IsNullOrWhiteSpace(d)) continue;
                sb.AppendFormat(Inv, "  <path d=\"{0}\" fill=\"{1}\" stroke=\"{2}\" stroke-width=\"{3}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"{4}/>",
                    d, Color(sh.FillSpec, "none"), Color(sh.StrokeSpec, Ink), N(sh.StrokeThickness),
                    sh.StrokeDashed ? " stroke-dasharray=\"3 2\"" : "").AppendLine();
            }
            foreach (var tp in sym.Texts)
            {
                // The same unit rule applies as for shapes.
                if (tp.Unit != 0 && tp.Unit != c.Unit) continue;
                sb.AppendFormat(Inv, "  <text x=\"{0}\" y=\"{1}\" font-family=\"Segoe UI\" font-size=\"{2}\" text-anchor=\"{3}\" fill=\"{4}\">{5}</text>",
                    N(tp.Position.X), N(tp.Position.Y), N(tp.FontSize), tp.Anchor, Color(tp.FillSpec, Ink), Esc(tp.Text)).AppendLine();
            }
            sb.AppendLine("</g>");

            // Designator and value are written after the group closes, in sheet coordinates, so
            // the symbol's rotation or mirroring is not applied to them.
            SchemeEditor.Model.Placement.LabelSpots(c, sym, out var des, out var val);
            // Each label needs both its show flag and non-empty text, and is placed 4 units below
            // its computed spot.
            if (c.ShowDesignator && !string.IsNullOrEmpty(c.Designator))
                sb.AppendFormat(Inv, "<text x=\"{0}\" y=\"{1}\" text-anchor=\"middle\" font-family=\"Segoe UI\" font-size=\"12\" font-weight=\"bold\" fill=\"{2}\">{3}</text>",
                    N(des.X), N(des.Y + 4), Ink, Esc(c.Designator)).AppendLine();
            if (c.ShowValue && !string.IsNullOrEmpty(c.Value))
                sb.AppendFormat(Inv, "<text x=\"{0}\" y=\"{1}\" text-anchor=\"middle\" font-family=\"Segoe UI\" font-size=\"11\" fill=\"{2}\">{3}</text>",
                    N(val.X), N(val.Y + 4), Ink, Esc(c.Value)).AppendLine();
        }

        /// <summary>
        /// Falls back to the default wire colour when NetColors gives no colour for the net.
        /// </summary>
        internal static string WireColor(SchemeEditor.Model.SchematicDocument doc, SchemeEditor.Model.LocalNet net) => SchemeEditor.Model.NetColors.Of(doc, net) ?? Wire;

        /// <summary>
        /// Produces "x,y x,y ..." for the polyline points attribute, space-separated with no
        /// trailing space.
        /// </summary>
        static string Points(SchemeEditor.Model.WireItem w)
        {
            var sb = new StringBuilder();
            foreach (var p in w.Points)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(N(p.X)).Append(',').Append(N(p.Y));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Blank specs and currentColor or inherit resolve to the given default, "none" stays none,
        /// and anything else is used trimmed, so " red " becomes "red".
        /// </summary>
        internal static string Color(string spec, string def) => string.IsNullOrWhiteSpace(spec) ? def : (spec.Trim() == "none" ? "none" : (spec.Trim() == "currentColor" || spec.Trim() == "inherit" ? def : spec.Trim()));
        /// <summary>
        /// Rounds to three decimals, so 1.23456 becomes "1.235".
        /// </summary>
        static string N(double v) => System.Math.Round(v, 3).ToString(Inv);
        /// <summary>
        /// The ampersand is replaced first, so the entities added by the later replacements are not
        /// escaped a second time.
        /// </summary>
        static string Esc(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }
}
