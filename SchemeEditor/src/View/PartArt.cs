/*
 * Resolves a symbol identifier to an image. It matches the identifier against wildcard patterns,
 * which are read once from art.txt in the Art folder beside the application. For walks the entries
 * in file order, and the first match wins. Image renders the named SVG and caches each key's
 * result, including null for a missing or unreadable file, so each file is parsed at most once.
 */
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using SchemeEditor.Svg;

namespace SchemeEditor.View {
    public static class PartArt {

        public static string Folder {
            get { return Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Art"); }
        }

        /// <summary>
        /// Null until the first Load; after that it is never null, even when the list file is
        /// missing.
        /// </summary>
        static List<Entry> _entries;
        /// <summary>
        /// Keys ignore case, and a cached null is returned without retrying.
        /// </summary>
        static readonly Dictionary<string, ImageSource> Cache = new Dictionary<string, ImageSource>(System.StringComparer.OrdinalIgnoreCase);

        public static ImageSource For(string symbolId) {
            if (string.IsNullOrEmpty(symbolId)) return null;
            Load();
            // Because the first match wins, an earlier line shadows later lines that match the
            // same identifier.
            foreach (var e in _entries)
                foreach (var rx in e.Symbols)
                    if (rx.IsMatch(symbolId))
                        return Image(e.Key);
            return null;
        }

        static void Load() {
            if (_entries != null) return;
            _entries = new List<Entry>();
            var list = Path.Combine(Folder, "art.txt");
            if (!File.Exists(list)) return;
            // Any failure while reading empties the whole list, discarding entries already parsed.
            try {
                foreach (var raw in File.ReadAllLines(list, Encoding.UTF8)) {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // The first field is the artwork key and the third holds comma-separated
                    // patterns; lines with fewer than three fields are skipped.
                    var f = line.Split('|');
                    if (f.Length < 3) continue;
                    var e = new Entry { Key = f[0].Trim() };
                    // Only '*' is a wildcard: the pattern is escaped, its escaped star becomes
                    // '.*', and anchors force a whole match, so "R*" matches "R10" and "r" but not
                    // "XR1".
                    foreach (var pat in f[2].Split(','))
                        if (pat.Trim().Length > 0)
                            e.Symbols.Add(new Regex("^" + Regex.Escape(pat.Trim()).Replace(@"\*", ".*") + "$",
                                                    RegexOptions.IgnoreCase));
                    _entries.Add(e);
                }
            } catch { _entries.Clear(); }
        }

        static ImageSource Image(string key) {
            ImageSource found;
            if (Cache.TryGetValue(key, out found)) return found;
            found = null;
            var path = Path.Combine(Folder, key + ".svg");
            if (File.Exists(path))
                try { found = Build(File.ReadAllText(path, Encoding.UTF8)); } catch { found = null; }
            Cache[key] = found;
            return found;
        }

        static ImageSource Build(string svgText) {
            var symbol = SvgParser.Parse(svgText);
            var g = new DrawingGroup();
            using (var dc = g.Open()) {
                // A view box without positive width falls back to a fixed 400 by 260 box at the
                // origin.
                var box = symbol.ViewBox.Width > 0 ? symbol.ViewBox : new Rect(0, 0, 400, 260);
                // This invisible rectangle makes the drawing's bounds span the whole box, so the
                // image keeps that size even when shapes cover less.
                dc.DrawRectangle(Brushes.Transparent, null, box);

                foreach (var s in symbol.Shapes) {
                    Brush fill = SvgParser.ResolveBrush(s.FillSpec, Brushes.Black);
                    Brush stroke = SvgParser.ResolveBrush(s.StrokeSpec, Brushes.Black);
                    Pen pen = null;
                    // A shape gets an outline only when a stroke brush resolves and its thickness
                    // is positive.
                    if (stroke != null && s.StrokeThickness > 0) {
                        pen = new Pen(stroke, s.StrokeThickness) {
                            LineJoin = PenLineJoin.Round,
                            StartLineCap = PenLineCap.Round,
                            EndLineCap = PenLineCap.Round
                        };
                    }
                    dc.DrawGeometry(fill, pen, s.Geometry);
                }

                foreach (var t in symbol.Texts) {
                    Brush brush = SvgParser.ResolveBrush(t.FillSpec, Brushes.Black) ?? Brushes.Black;
                    var face = new Typeface(new FontFamily("Segoe UI"),
                                            t.Italic ? FontStyles.Italic : FontStyles.Normal,
                                            t.Bold ? FontWeights.Bold : FontWeights.Normal,
                                            FontStretches.Normal);
                    double size = t.FontSize;
                    var ft = new FormattedText(t.Text ?? "", System.Globalization.CultureInfo.InvariantCulture,
                                               FlowDirection.LeftToRight, face, size, brush);
                    // With "middle" the text shifts left by half its width (40 wide gives -20),
                    // with "end" by the full width, and otherwise not at all.
                    double dx = t.Anchor == "middle" ? -ft.Width / 2
                              : t.Anchor == "end"    ? -ft.Width : 0;
                    // The position is a baseline point, but DrawText places the top-left corner,
                    // so the baseline height is subtracted.
                    dc.DrawText(ft, new Point(t.Position.X + dx, t.Position.Y - ft.Baseline));
                }
            }
            g.ClipGeometry = new RectangleGeometry(symbol.ViewBox.Width > 0
                ? symbol.ViewBox : new Rect(0, 0, 400, 260));
            var image = new DrawingImage(g);
            // Freezing makes the cached image unmodifiable and usable from any thread.
            image.Freeze();
            return image;
        }

        sealed class Entry {
            public string Key;
            public readonly List<Regex> Symbols = new List<Regex>();
        }
    }
}
