/*
 * Converts a schematic document to and from versioned XML text and saves or loads it as a UTF-8
 * file. Writing walks the head settings, the net classes and each sheet's items, turning every
 * known item type into one element whose numbers use invariant culture rounded to four places.
 * Reading reverses this through small helpers that put in a default for any missing attribute or
 * unparsable number. It drops unknown or unusable elements, repairs sheet ids and the root sheet
 * reference, and always leaves at least one sheet. Save and Load wrap the string forms and store
 * the full file path on the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Xml.Linq;

namespace SchemeEditor.Model
{
    /// <summary>
    /// Формат сохранения (собственный, XML):
    /// <schematic version="2">
    ///   <head>…</head>
    ///   <sheet id name width height>…элементы…</sheet>
    /// </schematic></summary>
    public static class DocumentIO
    {
        /// <summary>
        /// Written into the root element's version attribute; FromXmlString checks only the root
        /// element's name and never reads this value back.
        /// </summary>
        public const string FormatVersion = "2";

        /// <summary>
        /// Builds the whole document in memory and serializes it; it does not touch the document's
        /// FilePath.
        /// </summary>
        public static string ToXmlString(SchematicDocument doc)
        {
            var head = new XElement("head",
                new XElement("title", doc.Title ?? ""),
                new XElement("author", doc.Author ?? ""),
                new XElement("company", doc.Company ?? ""),
                new XElement("revision", doc.Revision ?? ""),
                new XElement("date", doc.Date ?? ""),
                new XElement("grid", N(doc.Grid)),
                new XElement("rootsheet", doc.RootSheetId.ToString(Inv)));
            // Both flags are written only when true, and reading treats a missing element as
            // false, so files written with the flags off carry neither element.
            if (doc.AutoNetColors) head.Add(new XElement("netcolors", "auto"));
            if (doc.LockAll) head.Add(new XElement("locked", "1"));
            // The netclasses element is omitted entirely when the list is empty; loading then
            // leaves NetClasses empty.
            if (doc.NetClasses.Count > 0)
            {
                var nc = new XElement("netclasses");
                foreach (var c in doc.NetClasses)
                {
                    var xe = new XElement("netclass",
                        new XAttribute("name", c.Name ?? ""), new XAttribute("width", N(c.Width)),
                        new XAttribute("clearance", N(c.Clearance)), new XAttribute("color", c.Color ?? ""));
                    foreach (string p in c.Patterns) xe.Add(new XElement("pattern", p));
                    nc.Add(xe);
                }
                head.Add(nc);
            }

            // The head is placed before the sheets, but reading finds it by name, so element order
            // inside the root does not matter to FromXmlString.
            var root = new XElement("schematic", new XAttribute("version", FormatVersion), head);
            foreach (Sheet sh in doc.Sheets)
            {
                var se = new XElement("sheet",
                    new XAttribute("id", sh.Id.ToString(Inv)),
                    new XAttribute("name", sh.Name ?? ""),
                    new XAttribute("width", N(sh.Width)),
                    new XAttribute("height", N(sh.Height)),
                    new XAttribute("frame", sh.ShowFrame ? "1" : "0"));
                foreach (SchematicItem it in sh.Items)
                {
                    XElement e = ItemToXml(it);
                    // Item types that ItemToXml does not recognise produce null and are left out
                    // of the file, not reported. Every item's lock is written, only when set.
                    if (e != null && it.Locked) e.Add(new XAttribute("locked", "1"));
                    if (e != null) se.Add(e);
                }
                root.Add(se);
            }

            var xdoc = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
            var sb = new StringBuilder();
            // The writer fills the StringBuilder in place, so sb holds the finished text once the
            // using block disposes the writer.
            using (StringWriter w = new Utf8StringWriter(sb)) xdoc.Save(w);
            return sb.ToString();
        }

        /// <summary>StringWriter, отдающий не UTF-16, а UTF-8 — чтобы в XML-декларации
        /// было указано utf-8.</summary>
        private sealed class Utf8StringWriter : StringWriter
        {
            public Utf8StringWriter(StringBuilder sb) : base(sb) { }
            public override Encoding Encoding { get { return Encoding.UTF8; } }
        }

        public static void Save(SchematicDocument doc, string path)
        {
            // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the
            // declaration that names utf-8.
            File.WriteAllText(path, ToXmlString(doc), new UTF8Encoding(false));
            // FilePath is set only after the write returns, so a failed write leaves the
            // document's previous path unchanged.
            doc.FilePath = System.IO.Path.GetFullPath(path);
        }

        /// <summary>
        /// Tests the concrete item types in a fixed order and returns the first match's element, or
        /// null when no branch matches.
        /// </summary>
        private static XElement ItemToXml(SchematicItem it)
        {
            if (it is ComponentItem c)
            {
                var xe = new XElement("component",
                    new XAttribute("id", c.Id), new XAttribute("symbol", c.SymbolId ?? ""),
                    new XAttribute("x", N(c.Position.X)), new XAttribute("y", N(c.Position.Y)),
                    new XAttribute("rot", N(c.Rotation)), new XAttribute("mirror", c.Mirrored ? "1" : "0"),
                    new XAttribute("designator", c.Designator ?? ""), new XAttribute("value", c.Value ?? ""),
                    new XAttribute("unit", c.Unit.ToString(Inv)),
                    new XAttribute("showdes", c.ShowDesignator ? "1" : "0"),
                    new XAttribute("showval", c.ShowValue ? "1" : "0"),
                    new XAttribute("desdx", N(c.DesignatorOffset.X)), new XAttribute("desdy", N(c.DesignatorOffset.Y)),
                    new XAttribute("valdx", N(c.ValueOffset.X)), new XAttribute("valdy", N(c.ValueOffset.Y)));
                // autolabels is always written, while nobom appears only when set; on load both
                // default to "0", so a missing attribute means false.
                xe.Add(new XAttribute("autolabels", c.AutoLabels ? "1" : "0"));
                if (c.ExcludeFromBom) xe.Add(new XAttribute("nobom", "1"));
                foreach (KeyValuePair<string, string> f in c.Fields)
                    xe.Add(new XElement("field", new XAttribute("name", f.Key), f.Value ?? ""));
                return xe;
            }
            if (it is WireItem w)
            {
                // Buses and wires share one class, and the element name alone carries the kind;
                // ItemFromXml maps the name back to WireKind.
                var xe = new XElement(w.WireKind == WireKind.Bus ? "bus" : "wire",
                    new XAttribute("id", w.Id), new XAttribute("points", PointsToString(w.Points)));
                // Empty name and net class are omitted, and on load a missing attribute becomes an
                // empty string, so the round trip is the same.
                if (!string.IsNullOrEmpty(w.Name)) xe.Add(new XAttribute("name", w.Name));
                if (!string.IsNullOrEmpty(w.NetClass)) xe.Add(new XAttribute("netclass", w.NetClass));
                return xe;
            }
            if (it is BusEntryItem be)
                return new XElement("busentry", new XAttribute("id", be.Id),
                    new XAttribute("x", N(be.Position.X)), new XAttribute("y", N(be.Position.Y)),
                    new XAttribute("dx", N(be.Size.X)), new XAttribute("dy", N(be.Size.Y)));
            if (it is LabelItem l)
            {
                var xe = new XElement("label", new XAttribute("id", l.Id),
                    new XAttribute("x", N(l.Position.X)), new XAttribute("y", N(l.Position.Y)),
                    new XAttribute("rot", N(l.Rotation)), new XAttribute("scope", ScopeName(l.Scope)), l.Text ?? "");
                // porttype is written only for port-scope labels; any other label loads with the
                // "io" default.
                if (l.Scope == LabelScope.Port) xe.Add(new XAttribute("porttype", PinTypeName(l.PortType)));
                return xe;
            }
            if (it is TextItem t)
                return new XElement("text", new XAttribute("id", t.Id),
                    new XAttribute("x", N(t.Position.X)), new XAttribute("y", N(t.Position.Y)),
                    new XAttribute("size", N(t.FontSize)), new XAttribute("rot", N(t.Rotation)), t.Text ?? "");
            if (it is JunctionItem j)
                return new XElement("junction", new XAttribute("id", j.Id),
                    new XAttribute("x", N(j.Position.X)), new XAttribute("y", N(j.Position.Y)));
            if (it is NoConnectItem nc)
                return new XElement("noconnect", new XAttribute("id", nc.Id),
                    new XAttribute("x", N(nc.Position.X)), new XAttribute("y", N(nc.Position.Y)));
            if (it is SheetSymbolItem ss)
            {
                var xe = new XElement("sheetsymbol", new XAttribute("id", ss.Id),
                    new XAttribute("x", N(ss.Position.X)), new XAttribute("y", N(ss.Position.Y)),
                    new XAttribute("width", N(ss.Width)), new XAttribute("height", N(ss.Height)),
                    new XAttribute("sheet", ss.SheetId.ToString(Inv)), new XAttribute("designator", ss.Designator ?? ""));
                foreach (SheetPin p in ss.Pins)
                    xe.Add(new XElement("pin", new XAttribute("name", p.Name ?? ""), new XAttribute("side", p.Side ?? "left"),
                        new XAttribute("offset", N(p.Offset)), new XAttribute("type", PinTypeName(p.Type))));
                return xe;
            }
            if (it is ShapeItem sh)
                return new XElement("shape", new XAttribute("id", sh.Id), new XAttribute("form", sh.Form ?? "rect"),
                    new XAttribute("x1", N(sh.A.X)), new XAttribute("y1", N(sh.A.Y)),
                    new XAttribute("x2", N(sh.B.X)), new XAttribute("y2", N(sh.B.Y)),
                    new XAttribute("thickness", N(sh.Thickness)), new XAttribute("dashed", sh.Dashed ? "1" : "0"));
            // Null tells ToXmlString to skip the item.
            return null;
        }

        /// <summary>
        /// Joins points as "x,y" pairs separated by single spaces, for example (0,0) and (10,5.5)
        /// give "0,0 10,5.5"; an empty list gives an empty string.
        /// </summary>
        private static string PointsToString(List<Point> pts)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < pts.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(N(pts[i].X)).Append(',').Append(N(pts[i].Y));
            }
            return sb.ToString();
        }

        // ---------------- Загрузка ----------------

        public static SchematicDocument Load(string path)
        {
            // File.ReadAllText detects a byte-order mark if present and otherwise reads the text
            // as UTF-8, matching what Save writes.
            SchematicDocument d = FromXmlString(File.ReadAllText(path));
            d.FilePath = System.IO.Path.GetFullPath(path);
            return d;
        }

        /// <summary>
        /// Rebuilds a document from XML; malformed XML makes XDocument.Parse throw, and a wrong
        /// root element throws InvalidDataException.
        /// </summary>
        public static SchematicDocument FromXmlString(string xml)
        {
            XDocument doc = XDocument.Parse(xml);
            XElement root = doc.Root;
            if (root == null || root.Name.LocalName != "schematic") throw new InvalidDataException("Это не файл схемы: нет корневого элемента <schematic>.");

            var d = new SchematicDocument();
            // Removes any sheets a freshly built document already holds, so only the file's sheets
            // remain; the check further down adds one blank sheet if the file has none.
            d.Sheets.Clear();

            XElement head = root.Element("head");
            if (head != null)
            {
                // A missing title keeps whatever the new document was built with, while the other
                // text fields fall back to fixed values.
                d.Title = Str(head.Element("title"), d.Title);
                d.Author = Str(head.Element("author"), "");
                d.Company = Str(head.Element("company"), "");
                d.Revision = Str(head.Element("revision"), "1");
                d.Date = Str(head.Element("date"), "");
                d.Grid = D(Str(head.Element("grid"), "10"), 10);
                // The root id is parsed as a double and truncated, so "2.7" becomes 2.
                d.RootSheetId = (int)D(Str(head.Element("rootsheet"), "1"), 1);
                d.AutoNetColors = Str(head.Element("netcolors"), "") == "auto";
                d.LockAll = Str(head.Element("locked"), "0") == "1";
                XElement nc = head.Element("netclasses");
                if (nc != null)
                    foreach (XElement xc in nc.Elements("netclass"))
                    {
                        // Each attribute falls back on its own, so a netclass element with only a
                        // name still gets width 0.25, clearance 0.2 and no color.
                        var c = new NetClass { Name = A(xc, "name", "Класс"), Width = D(A(xc, "width", "0.25"), 0.25), Clearance = D(A(xc, "clearance", "0.2"), 0.2), Color = A(xc, "color", "") };
                        foreach (XElement p in xc.Elements("pattern")) c.Patterns.Add(p.Value);
                        d.NetClasses.Add(c);
                    }
            }

            // nextId stays one above the largest id seen so far. Sheets with ids 3, missing and 2
            // get 3, 4 and 2, with nextId going 4, 5 and then 6. A missing or non-positive id
            // takes nextId, and a positive id is kept as written.
            int nextId = 1;
            foreach (XElement xs in root.Elements("sheet"))
            {
                var sh = new Sheet { Id = (int)D(A(xs, "id", "0"), 0) };
                if (sh.Id <= 0) sh.Id = nextId;
                nextId = Math.Max(nextId, sh.Id) + 1;
                sh.Name = A(xs, "name", "Лист");
                sh.Width = D(A(xs, "width", "1123"), 1123);
                sh.Height = D(A(xs, "height", "794"), 794);
                // Only an explicit "0" hides the frame; a missing attribute or any other value
                // shows it.
                sh.ShowFrame = A(xs, "frame", "1") != "0";
                foreach (XElement xe in xs.Elements())
                {
                    SchematicItem it = ItemFromXml(xe);
                    if (it != null) it.Locked = A(xe, "locked", "0") == "1";
                    if (it != null) sh.Items.Add(it);
                }
                // Runs once after the whole item list has been filled, rather than after each
                // added item.
                sh.InvalidateIndex();
                d.Sheets.Add(sh);
            }
            if (d.Sheets.Count == 0) d.Sheets.Add(new Sheet());
            // A root id that names no loaded sheet, including the blank sheet added just above,
            // falls back to the first sheet's id.
            if (d.SheetById(d.RootSheetId) == null) d.RootSheetId = d.Sheets[0].Id;
            return d;
        }

        private static SchematicItem ItemFromXml(XElement xe)
        {
            // Matching is on the local name only, so a namespace prefix on an item element is
            // ignored; unknown names return null and are skipped by the caller.
            switch (xe.Name.LocalName)
            {
                case "component":
                    {
                        // Missing attributes give a component at the origin with no rotation or
                        // mirroring and both labels shown. Its designator sits 26 units above the
                        // anchor and its value 26 below.
                        var c = new ComponentItem
                        {
                            Id = I(A(xe, "id", "0")), SymbolId = A(xe, "symbol", ""),
                            Position = new Point(D(A(xe, "x", "0"), 0), D(A(xe, "y", "0"), 0)),
                            Rotation = D(A(xe, "rot", "0"), 0), Mirrored = A(xe, "mirror", "0") == "1",
                            Designator = A(xe, "designator", ""), Value = A(xe, "value", ""),
                            Unit = Math.Max(1, I(A(xe, "unit", "1"))),
                            ShowDesignator = A(xe, "showdes", "1") != "0", ShowValue = A(xe, "showval", "1") != "0",
                            ExcludeFromBom = A(xe, "nobom", "0") == "1", AutoLabels = A(xe, "autolabels", "0") == "1",
                            DesignatorOffset = new Point(D(A(xe, "desdx", "0"), 0), D(A(xe, "desdy", "-26"), -26)),
                            ValueOffset = new Point(D(A(xe, "valdx", "0"), 0), D(A(xe, "valdy", "26"), 26)),
                        };
                        // A field with no name attribute is stored under a fixed fallback name;
                        // the field's text content becomes its value.
                        foreach (XElement f in xe.Elements("field")) c.Fields[A(f, "name", "поле")] = f.Value;
                        return c;
                    }
                case "wire":
                case "bus":
                    {
                        var w = new WireItem { Id = I(A(xe, "id", "0")), WireKind = xe.Name.LocalName == "bus" ? WireKind.Bus : WireKind.Wire, Name = A(xe, "name", ""), NetClass = A(xe, "netclass", "") };
                        foreach (Point p in ParsePoints(A(xe, "points", ""))) w.Points.Add(p);
                        // A wire or bus with fewer than two parsable points is dropped from the
                        // sheet instead of loaded.
                        if (w.Points.Count < 2) return null;
                        return w;
                    }
                case "busentry":
                    // A bus entry with no size attributes gets a 10 by 10 diagonal.
                    return new BusEntryItem { Id = I(A(xe, "id", "0")), Position = new Point(D(A(xe, "x", "0"), 0), D(A(xe, "y", "0"), 0)), Size = new Vector(D(A(xe, "dx", "10"), 10), D(A(xe, "dy", "10"), 10)) };
                case "label":
                    // The label text is the element's full text content, which ItemToXml writes as
                    // the element body.
                    return new LabelItem { Id = I(A(xe, "id", "0")), Position = new Point(D(A(xe, "x", "0"), 0), D(A(xe, "y", "0"), 0)), Rotation = D(A(xe, "rot", "0"), 0), Scope = ParseScope(A(xe, "scope", "local")), PortType = ParsePinType(A(xe, "porttype", "io")), Text = xe.Value };
                case "text":
                    return new TextItem { Id = I(A(xe, "id", "0")), Position = new Point(D(A(xe, "x", "0"), 0), D(A(xe, "y", "0"), 0)), FontSize = D(A(xe, "size", "14"), 14), Rotation = D(A(xe, "rot", "0"), 0), Text = xe.Value };
                case "junction":
                    return new JunctionItem { Id = I(A(xe, "id", "0")), Position = new Point(D(A(xe, "x", "0"), 0), D(A(xe, "y", "0"), 0)) };
                case "noconnect":
                    return new NoConnectItem { Id = I(A(xe, "id", "0")), Position = new Point(D(A(xe, "x", "0"), 0), D(A(xe, "y", "0"), 0)) };
                case "sheetsymbol":
                    {
                        // A missing sheet reference loads as 0, and a missing designator becomes
                        // "A1".
                        var ss = new SheetSymbolItem { Id = I(A(xe, "id", "0")), Position = new Point(D(A(xe, "x", "0"), 0), D(A(xe, "y", "0"), 0)), Width = D(A(xe, "width", "200"), 200), Height = D(A(xe, "height", "160"), 160), SheetId = I(A(xe, "sheet", "0")), Designator = A(xe, "designator", "A1") };
                        foreach (XElement p in xe.Elements("pin"))
                            ss.Pins.Add(new SheetPin { Name = A(p, "name", ""), Side = A(p, "side", "left"), Offset = D(A(p, "offset", "20"), 20), Type = ParsePinType(A(p, "type", "io")) });
                        return ss;
                    }
                case "shape":
                    return new ShapeItem { Id = I(A(xe, "id", "0")), Form = A(xe, "form", "rect"),
                        A = new Point(D(A(xe, "x1", "0"), 0), D(A(xe, "y1", "0"), 0)), B = new Point(D(A(xe, "x2", "0"), 0), D(A(xe, "y2", "0"), 0)),
                        Thickness = D(A(xe, "thickness", "1"), 1), Dashed = A(xe, "dashed", "0") == "1" };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Splits on whitespace or semicolons, then each token on commas. Only tokens with exactly
        /// one comma become points, so "0,0;10,5 7" gives two points and the lone "7" is skipped. A
        /// coordinate that fails to parse becomes 0.
        /// </summary>
        public static List<Point> ParsePoints(string s)
        {
            var list = new List<Point>();
            if (string.IsNullOrWhiteSpace(s)) return list;
            foreach (string tok in s.Split(new[] { ' ', '\t', '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] xy = tok.Split(new[] { ',' });
                if (xy.Length == 2) list.Add(new Point(D(xy[0], 0), D(xy[1], 0)));
            }
            return list;
        }

        public static string ScopeName(LabelScope s)
        {
            // Any value other than Global or Port is written as "local".
            switch (s) { case LabelScope.Global: return "global"; case LabelScope.Port: return "port"; default: return "local"; }
        }

        public static LabelScope ParseScope(string s)
        {
            // Trimmed and compared in lower case, so " Global " and "PORT" are accepted; null,
            // empty or unknown text gives Local.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "global": return LabelScope.Global;
                case "port": return LabelScope.Port;
                default: return LabelScope.Local;
            }
        }

        public static string PinTypeName(PinType t)
        {
            switch (t)
            {
                case PinType.Input: return "in";
                case PinType.Output: return "out";
                case PinType.Bidir: return "io";
                case PinType.Tristate: return "tri";
                case PinType.OpenCollector: return "oc";
                case PinType.PowerIn: return "pwr";
                case PinType.PowerOut: return "pwrout";
                case PinType.NotConnected: return "nc";
                case PinType.Unspecified: return "unspec";
                // Every PinType not listed above is written as "pas".
                default: return "pas";
            }
        }

        /// <summary>
        /// Pin types in files are read with Placement's parser.
        /// </summary>
        public static PinType ParsePinType(string s) { return Placement.ParsePinType(s); }

        // ---------------- числа ----------------

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Rounds to four decimals before formatting with invariant culture, so 1.23456 is written
        /// "1.2346" and 10.0 is written "10".
        /// </summary>
        public static string N(double v) { return Math.Round(v, 4).ToString(Inv); }

        /// <summary>
        /// Returns the attribute's raw text, even when it is empty; the default is used only when
        /// the attribute is absent.
        /// </summary>
        private static string A(XElement e, string name, string def)
        {
            XAttribute a = e.Attribute(name);
            return a != null ? a.Value : def;
        }

        /// <summary>
        /// Same rule for child elements: a present but empty element yields "", not the default.
        /// </summary>
        private static string Str(XElement e, string def) { return e != null ? e.Value : def; }

        public static double D(string s, double def)
        {
            double v;
            // Invariant culture is tried first, so "1.5" always reads as 1.5.
            if (double.TryParse(s, NumberStyles.Float, Inv, out v)) return v;
            // Under a culture whose decimal separator is a comma, "1,5" fails the invariant parse
            // and reads as 1.5 here; text neither culture accepts, including null, gives def.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v)) return v;
            return def;
        }

        private static int I(string s)
        {
            int v;
            // Accepts only plain integers, so "12.0", empty text or null all give 0.
            return int.TryParse(s, NumberStyles.Integer, Inv, out v) ? v : 0;
        }
    }
}
