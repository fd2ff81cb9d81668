/*
 * Turns SVG text into an SvgSymbol. Root data-* attributes become metadata, then Walk recurses
 * through the element tree carrying three things: the accumulated transform matrix, a copy of the
 * inherited Style, and a unit number. Elements that carry a pin number become SymbolPin entries
 * whose positions are mapped through that matrix. Drawable elements become frozen WPF geometries
 * in SvgShape, and text becomes SvgTextPart. After the walk, UnitCount is raised to the highest
 * unit any pin or shape used. LoadFile wraps Parse and fills in FilePath, with file-name fallbacks
 * for a missing id and name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace SchemeEditor.Svg
{
    /// <summary>
    /// Парсер SVG-файлов символов в SvgSymbol.
    /// </summary>
    public static class SvgParser
    {
        /// <summary>
        /// Parse fills Name from the title element when data-name is absent, so the file name only
        /// becomes the Name when both are missing. For example, Library/opamp.svg with no id,
        /// data-name or title gets Id and Name "opamp".
        /// </summary>
        public static SvgSymbol LoadFile(string path)
        {
            var s = Parse(File.ReadAllText(path));
            s.FilePath = path;
            if (string.IsNullOrEmpty(s.Id)) s.Id = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrEmpty(s.Name)) s.Name = s.Id;
            return s;
        }

        public static SvgSymbol Parse(string svgText)
        {
            var doc = XDocument.Parse(svgText);
            var root = doc.Root;
            var sym = new SvgSymbol();
            // A missing root returns the symbol with nothing filled in from the markup.
            if (root == null) return sym;

            sym.Id = Attr(root, "id", "");
            sym.Name = Attr(root, "data-name", "");
            sym.Category = Attr(root, "data-category", "Прочее");
            sym.Prefix = Attr(root, "data-prefix", "U");
            sym.DefaultValue = Attr(root, "data-value", "");
            sym.Keywords = Attr(root, "data-keywords", "");
            sym.UnitNames = Attr(root, "data-unit-names", "");
            sym.SpiceTemplate = Attr(root, "data-spice", "");
            sym.SimSpec = Attr(root, "data-sim", "");
            int units;
            // data-units counts only when it parses as an integer greater than 1; otherwise
            // UnitCount keeps its initial value, which the pass after Walk may still raise.
            if (int.TryParse(Attr(root, "data-units", "1"), out units) && units > 1)
                sym.UnitCount = units;

            var vb = Attr(root, "viewBox", "");
            if (!string.IsNullOrWhiteSpace(vb))
            {
                // viewBox must hold exactly four numbers, and negative sizes are made positive: "0
                // 0 100 -50" gives Rect(0,0,100,50). Any other count leaves ViewBox unset.
                var n = Numbers(vb);
                if (n.Length == 4)
                    sym.ViewBox = new Rect(n[0], n[1], Math.Abs(n[2]), Math.Abs(n[3]));
            }

            // The title is looked up in the root's own namespace, so it is found in files that
            // declare the SVG namespace as well as in files without one.
            var title = root.Element(XName.Get("title", root.Name.NamespaceName));
            if (string.IsNullOrEmpty(sym.Name) && title != null) sym.Name = title.Value.Trim();

            // The walk starts from the identity matrix, the default Style and unit 1.
            Walk(root, Matrix.Identity, new Style(), sym, 1);

            // The final UnitCount is the larger of the declared count and the highest unit used,
            // never below 1. Pins or shapes with data-unit 0 do not raise it.
            int maxUnit = sym.UnitCount;
            foreach (var p in sym.Pins) if (p.Unit > maxUnit) maxUnit = p.Unit;
            foreach (var s in sym.Shapes) if (s.Unit > maxUnit) maxUnit = s.Unit;
            sym.UnitCount = Math.Max(1, maxUnit);
            return sym;
        }

        /// <summary>
        /// Only child elements are visited. title, desc, defs and metadata subtrees are skipped
        /// entirely, so nothing inside defs is ever drawn or read as a pin.
        /// </summary>
        private static void Walk(XElement el, Matrix parent, Style parentStyle, SvgSymbol sym, int parentUnit)
        {
            foreach (var child in el.Elements())
            {
                var name = child.Name.LocalName;
                if (name == "title" || name == "desc" || name == "defs" || name == "metadata") continue;

                var m = parent;
                // Multiply(child, parent) applies the child's own transform to a point first and
                // then the parent's. With parent translate(10,0) and child scale(2), the point
                // (1,1) becomes (2,2) and then (12,2).
                m = Matrix.Multiply(ParseTransform(Attr(child, "transform", "")), m);
                var st = ReadStyle(child, parentStyle);
                int unit = parentUnit;
                var unitAttr = Attr(child, "data-unit", null);
                int u;
                // A valid non-negative data-unit overrides the inherited unit for this element and
                // everything below it. Negative or non-integer values are ignored.
                if (unitAttr != null && int.TryParse(unitAttr.Trim(), out u) && u >= 0) unit = u;

                // Any element with data-pin, or a plain pin attribute, becomes a pin, whatever its
                // tag.
                var pinNum = Attr(child, "data-pin", Attr(child, "pin", null));
                if (pinNum != null)
                {
                    var pin = new SymbolPin();
                    pin.Number = pinNum;
                    pin.Name = Attr(child, "data-pin-name", Attr(child, "data-name", ""));
                    pin.Type = Attr(child, "data-pin-type", "pas");
                    pin.Direction = Attr(child, "data-dir", "");
                    pin.Unit = unit;
                    pin.Length = ParseNum(Attr(child, "data-pin-length", "0"), 0);
                    var p0 = PinPoint(child);
                    // The anchor point is mapped through the accumulated matrix, so pins inside
                    // transformed groups land in symbol coordinates.
                    pin.Position = m.Transform(p0);
                    sym.Pins.Add(pin);
                    // A pin element is drawn, or walked into if it is a group, only when data-draw
                    // is exactly "1"; otherwise processing moves straight to the next sibling.
                    if (Attr(child, "data-draw", "0") != "1") continue;
                }

                switch (name)
                {
                    case "g":
                    case "svg":
                        Walk(child, m, st, sym, unit);
                        break;
                    case "path":
                        // An empty or unparseable d attribute yields null, which AddGeometry
                        // ignores, so the path is silently dropped.
                        AddGeometry(sym, ParsePath(Attr(child, "d", "")), m, st, unit);
                        break;
                    case "line":
                    {
                        var g = new LineGeometry(new Point(Num(child, "x1"), Num(child, "y1")),
                                                 new Point(Num(child, "x2"), Num(child, "y2")));
                        AddGeometry(sym, g, m, st, unit);
                        break;
                    }
                    case "rect":
                    {
                        var rx = Num(child, "rx"); var ry = Num(child, "ry");
                        // A single corner radius is copied to the other axis, as in SVG: rx=3 with
                        // no ry rounds both axes by 3.
                        if (rx > 0 && ry <= 0) ry = rx;
                        if (ry > 0 && rx <= 0) rx = ry;
                        var g = new RectangleGeometry(new Rect(Num(child, "x"), Num(child, "y"),
                                                               Num(child, "width"), Num(child, "height")), rx, ry);
                        AddGeometry(sym, g, m, st, unit);
                        break;
                    }
                    case "circle":
                    {
                        var r = Num(child, "r");
                        var g = new EllipseGeometry(new Point(Num(child, "cx"), Num(child, "cy")), r, r);
                        AddGeometry(sym, g, m, st, unit);
                        break;
                    }
                    case "ellipse":
                    {
                        var g = new EllipseGeometry(new Point(Num(child, "cx"), Num(child, "cy")),
                                                    Num(child, "rx"), Num(child, "ry"));
                        AddGeometry(sym, g, m, st, unit);
                        break;
                    }
                    case "polygon":
                    case "polyline":
                    {
                        var n = Numbers(Attr(child, "points", ""));
                        // At least two points are needed. A trailing unpaired number is ignored by
                        // the k + 1 < n.Length bound.
                        if (n.Length < 4) break;
                        var fig = new PathFigure { StartPoint = new Point(n[0], n[1]) };
                        for (int k = 2; k + 1 < n.Length; k += 2)
                            fig.Segments.Add(new LineSegment(new Point(n[k], n[k + 1]), true));
                        fig.IsClosed = name == "polygon";
                        var g = new PathGeometry();
                        g.Figures.Add(fig);
                        AddGeometry(sym, g, m, st, unit);
                        break;
                    }
                    case "text":
                    {
                        var tp = new SvgTextPart();
                        // Value concatenates all nested text, including tspan content. Text that
                        // is empty after trimming produces no part.
                        tp.Text = child.Value.Trim();
                        if (tp.Text.Length == 0) break;
                        var p = m.Transform(new Point(Num(child, "x"), Num(child, "y")));
                        tp.Position = p;
                        // Only the position and the font size follow the matrix. Rotation or skew
                        // is not kept, and the size is scaled by ScaleOf's average factor.
                        double sc = ScaleOf(m);
                        tp.FontSize = st.FontSize * sc;
                        tp.Anchor = st.Anchor;
                        // The inherited default fill is "none", so text falls back to currentColor
                        // and stays visible unless a fill is given.
                        tp.FillSpec = st.Fill == "none" ? "currentColor" : st.Fill;
                        tp.Bold = st.Bold;
                        tp.Italic = st.Italic;
                        tp.Unit = unit;
                        sym.Texts.Add(tp);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the point a pin attaches at from the element's shape: centre for circle and
        /// ellipse, first endpoint for line, centre for rect, and x/y otherwise. A rect with x=0,
        /// y=10, width=4, height=2 gives (2,11).
        /// </summary>
        private static Point PinPoint(XElement e)
        {
            switch (e.Name.LocalName)
            {
                case "circle":
                case "ellipse":
                    return new Point(Num(e, "cx"), Num(e, "cy"));
                case "line":
                    return new Point(Num(e, "x1"), Num(e, "y1"));
                case "rect":
                    return new Point(Num(e, "x") + Num(e, "width") / 2, Num(e, "y") + Num(e, "height") / 2);
                default:
                    return new Point(Num(e, "x"), Num(e, "y"));
            }
        }

        /// <summary>
        /// Null geometries, from bad path data, are skipped. A non-identity matrix is applied as
        /// the Transform of a clone rather than by changing the coordinates, and the geometry is
        /// frozen so it cannot change afterwards.
        /// </summary>
        private static void AddGeometry(SvgSymbol sym, Geometry g, Matrix m, Style st, int unit)
        {
            if (g == null) return;
            if (!m.IsIdentity)
            {
                g = g.Clone();
                g.Transform = new MatrixTransform(m);
            }
            if (g.CanFreeze) g.Freeze();
            var shape = new SvgShape();
            shape.Geometry = g;
            shape.FillSpec = st.Fill;
            shape.StrokeSpec = st.Stroke;
            // The stroke width is scaled by the same factor as the geometry, so a group with
            // scale(2) and stroke-width 1 draws at 2.
            shape.StrokeThickness = st.StrokeWidth * ScaleOf(m);
            shape.StrokeDashed = st.Dashed;
            shape.Unit = unit;
            sym.Shapes.Add(shape);
        }

        private static double ScaleOf(Matrix m)
        {
            // The square root of the absolute determinant is the geometric mean of the axis
            // scales: scale(2,8) has determinant 16 and gives 4, while pure rotations give 1. A
            // near-zero determinant from a degenerate matrix returns 1 so widths and font sizes
            // never collapse to 0.
            double s = Math.Sqrt(Math.Abs(m.M11 * m.M22 - m.M12 * m.M21));
            return s <= 1e-4 ? 1 : s;
        }

        private static Geometry ParsePath(string d)
        {
            if (string.IsNullOrWhiteSpace(d)) return null;
            // Geometry.Parse reads WPF path markup, which shares the SVG path command letters.
            // Anything it rejects becomes null.
            try { return Geometry.Parse(d); }
            catch { return null; }
        }

        /// <summary>
        /// Holds the inherited presentation state. The defaults are no fill, currentColor stroke,
        /// width 2 and font size 12. Each element gets its own Copy, so a child's overrides never
        /// leak to its siblings or parent.
        /// </summary>
        private sealed class Style
        {
            public string Fill = "none";
            public string Stroke = "currentColor";
            public double StrokeWidth = 2;
            public bool Dashed;
            public double FontSize = 12;
            public bool Bold;
            public bool Italic;
            public string Anchor = "start";

            public Style Copy()
            {
                return new Style {
                    Fill = Fill, Stroke = Stroke, StrokeWidth = StrokeWidth,
                    Dashed = Dashed, FontSize = FontSize, Bold = Bold, Italic = Italic, Anchor = Anchor
                };
            }
        }

        private static Style ReadStyle(XElement e, Style parent)
        {
            var st = parent.Copy();
            var css = ParseStyleAttribute(Attr(e, "style", ""));

            string v;
            v = Prop(e, css, "fill");            if (v != null) st.Fill = v;
            v = Prop(e, css, "stroke");          if (v != null) st.Stroke = v;
            // ParseNum reads the leading number, so "1.5px" gives 1.5. An unreadable value keeps
            // the inherited width.
            v = Prop(e, css, "stroke-width");    if (v != null) st.StrokeWidth = ParseNum(v, st.StrokeWidth);
            v = Prop(e, css, "stroke-dasharray");
            // Any non-empty dasharray other than "none" marks the stroke dashed; the pattern
            // itself is not kept.
            if (v != null) st.Dashed = v != "none" && v.Trim().Length > 0;

            v = Prop(e, css, "font-size");       if (v != null) st.FontSize = ParseNum(v, st.FontSize);
            // Only "bold" and 700 to 900 count as bold. Values such as "bolder" or "600" clear an
            // inherited bold rather than keeping it.
            v = Prop(e, css, "font-weight");     if (v != null) st.Bold = v == "bold" || v == "700" || v == "800" || v == "900";
            v = Prop(e, css, "font-style");      if (v != null) st.Italic = v == "italic" || v == "oblique";
            v = Prop(e, css, "text-anchor");     if (v != null) st.Anchor = v;
            return st;
        }

        private static string Prop(XElement e, Dictionary<string, string> css, string name)
        {
            string v;
            // A property in the style attribute wins over the same presentation attribute. Both
            // are trimmed, and null means "not set here".
            if (css.TryGetValue(name, out v)) return v.Trim();
            var a = e.Attribute(name);
            if (a != null) return a.Value.Trim();
            return null;
        }

        private static Dictionary<string, string> ParseStyleAttribute(string s)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(s)) return d;
            // Each ';'-separated part is split at its first ':'. Parts without a colon, or with
            // nothing before it, are skipped, and a repeated key keeps the last value. For
            // example, "fill:red; Stroke : blue" gives fill=red and stroke=blue, looked up
            // case-insensitively.
            foreach (var part in s.Split(';'))
            {
                int i = part.IndexOf(':');
                if (i <= 0) continue;
                d[part.Substring(0, i).Trim()] = part.Substring(i + 1).Trim();
            }
            return d;
        }

        /// <summary>
        /// Reads name(args) groups left to right and multiplies each one in front of the result, so
        /// the rightmost listed transform acts on points first, as SVG requires. "translate(10,0)
        /// scale(2)" maps (1,1) to (2,2) and then to (12,2). A missing parenthesis stops parsing,
        /// keeping what was read so far.
        /// </summary>
        public static Matrix ParseTransform(string s)
        {
            var result = Matrix.Identity;
            if (string.IsNullOrWhiteSpace(s)) return result;
            int pos = 0;
            while (pos < s.Length)
            {
                int open = s.IndexOf('(', pos);
                if (open < 0) break;
                int close = s.IndexOf(')', open);
                if (close < 0) break;
                // The name is the text between the previous ')' and this '(', with separating
                // commas and spaces removed. Unknown names, or too few arguments, contribute the
                // identity.
                string name = s.Substring(pos, open - pos).Trim().TrimStart(',').Trim();
                var a = Numbers(s.Substring(open + 1, close - open - 1));
                Matrix t = Matrix.Identity;
                switch (name)
                {
                    case "translate":
                        // translate with one argument moves x only, and scale with one argument
                        // scales both axes equally.
                        if (a.Length >= 1) t.Translate(a[0], a.Length > 1 ? a[1] : 0);
                        break;
                    case "scale":
                        if (a.Length >= 1) t.Scale(a[0], a.Length > 1 ? a[1] : a[0]);
                        break;
                    case "rotate":
                        // Rotation angles are in degrees; with three arguments, the rotation is
                        // about the point (a[1], a[2]).
                        if (a.Length >= 3) t.RotateAt(a[0], a[1], a[2]);
                        else if (a.Length >= 1) t.Rotate(a[0]);
                        break;
                    case "matrix":
                        // The six SVG values map in order onto M11, M12, M21, M22, OffsetX and
                        // OffsetY.
                        if (a.Length >= 6) t = new Matrix(a[0], a[1], a[2], a[3], a[4], a[5]);
                        break;
                    case "skewX":
                        // Skew angles are in degrees and are converted to a tangent in the shear
                        // term.
                        if (a.Length >= 1) t = new Matrix(1, 0, Math.Tan(a[0] * Math.PI / 180), 1, 0, 0);
                        break;
                    case "skewY":
                        if (a.Length >= 1) t = new Matrix(1, Math.Tan(a[0] * Math.PI / 180), 0, 1, 0, 0);
                        break;
                }
                result = Matrix.Multiply(t, result);
                pos = close + 1;
            }
            return result;
        }

        /// <summary>
        /// Exact name first, then any attribute whose local name matches ignoring case and
        /// namespace, such as "ViewBox". Otherwise def, which callers pass as null to detect
        /// absence.
        /// </summary>
        private static string Attr(XElement e, string name, string def)
        {
            var a = e.Attribute(name);
            if (a != null) return a.Value;
            foreach (var x in e.Attributes())
                if (string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)) return x.Value;
            return def;
        }

        private static double Num(XElement e, string name)
        {
            return ParseNum(Attr(e, name, "0"), 0);
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Parses the longest leading run of digits, signs, points and exponent letters with the
        /// invariant culture. "12px" gives 12 and "50%" gives 50, but "1.5em" fails as "1.5e" and
        /// returns def, as do blank strings.
        /// </summary>
        public static double ParseNum(string s, double def)
        {
            if (string.IsNullOrWhiteSpace(s)) return def;
            s = s.Trim();
            int i = 0;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == '-' || s[i] == '+' || s[i] == 'e' || s[i] == 'E')) i++;
            double v;
            if (double.TryParse(s.Substring(0, i), NumberStyles.Float, Inv, out v)) return v;
            return def;
        }

        public static double[] Numbers(string s)
        {
            var list = new List<double>();
            if (string.IsNullOrWhiteSpace(s)) return list.ToArray();
            // Splits on whitespace and commas and silently drops tokens that don't parse.
            // "10,20,abc,30" gives [10,20,30], and "10-5" is dropped as one bad token.
            var parts = s.Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                double v;
                if (double.TryParse(p, NumberStyles.Float, Inv, out v)) list.Add(v);
            }
            return list.ToArray();
        }

        /// <summary>Цвет svg ("none", "currentColor", #hex, rgb(), имя) как Brush.</summary>
        public static Brush ResolveBrush(string spec, Brush current)
        {
            // null means "paint nothing" for blank, "none" and "transparent", while "currentColor"
            // and "inherit" return the caller's brush.
            if (string.IsNullOrWhiteSpace(spec)) return null;
            spec = spec.Trim();
            if (spec == "none" || spec == "transparent") return null;
            if (spec == "currentColor" || spec == "inherit") return current;
            try
            {
                // Strings that ColorConverter reads as a Color become a frozen solid brush.
                // Anything it rejects or cannot turn into a Color falls back to current.
                var c = ColorConverter.ConvertFromString(spec);
                if (c is Color)
                {
                    var br = new SolidColorBrush((Color)c);
                    br.Freeze();
                    return br;
                }
            }
            catch { }
            return current;
        }
    }
}
