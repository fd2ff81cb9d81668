/*
 * Builds a symbol and writes it out as SVG markup. SymbolDraft collects drawing markup in Body and
 * widens a bounding box as callers report points or rectangles. It also keeps its connection
 * points as DraftPin entries. ToSvg wraps the body and the pins in an svg element whose viewBox is
 * the box plus a 10-unit margin and whose data- attributes carry the palette fields. ImportResult
 * gathers drafts along with a count and error messages.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace SchemeEditor.Svg
{
    /// <summary>Результат разбора: сколько файлов записано, собранные символы и ошибки.</summary>
    public sealed class ImportResult
    {
        public int Written;
        public string Format = "";
        public readonly List<SymbolDraft> Symbols = new List<SymbolDraft>();
        public readonly List<string> Errors = new List<string>();
    }

    /// <summary>
    /// Собранный условный знак: графика и сведения для палитры.
    /// </summary>
    public sealed class SymbolDraft
    {
        public string Id = "";
        public string Name = "";
        public string Category = "Импорт";
        public string Prefix = "U";
        public string Value = "";
        public string Keywords = "";
        public int UnitCount = 1;
        public string Source = "";
        public readonly StringBuilder Body = new StringBuilder();
        public readonly List<DraftPin> Pins = new List<DraftPin>();
        /// <summary>
        /// Rect.Empty marks a draft with no geometry reported yet.
        /// </summary>
        Rect _bounds = Rect.Empty;

        public void Grow(double x, double y)
        {
            var p = new Point(x, y);
            // The first point gives a zero-size rectangle at that point, and later points widen it
            // by union.
            _bounds = _bounds.IsEmpty ? new Rect(p, p) : Rect.Union(_bounds, p);
        }

        public void Grow(Rect r)
        {
            if (r.IsEmpty) return;
            _bounds = _bounds.IsEmpty ? r : Rect.Union(_bounds, r);
        }

        /// <summary>
        /// A draft with no geometry gets a 100×100 box centred on the origin.
        /// </summary>
        public Rect Bounds => _bounds.IsEmpty ? new Rect(-50, -50, 100, 100) : _bounds;

        /// <summary>SVG-разметка в формате библиотеки: viewBox = габаритам + отступ, штрихи — currentColor.</summary>
        public string ToSvg()
        {
            var b = Bounds;
            // Widens the box by 10 on every side, so bounds (0,0,40,20) become viewBox "-10 -10 60
            // 40".
            b.Inflate(10, 10);
            var sb = new StringBuilder();
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"")
              .Append(N(b.X)).Append(' ').Append(N(b.Y)).Append(' ').Append(N(b.Width)).Append(' ').Append(N(b.Height)).Append('"')
              .Append(" id=\"").Append(Esc(Id)).Append('"')
              .Append(" data-name=\"").Append(Esc(Name)).Append('"')
              .Append(" data-category=\"").Append(Esc(Category)).Append('"')
              .Append(" data-prefix=\"").Append(Esc(Prefix)).Append('"');
            // Optional attributes are left out when empty; data-units appears only when there is
            // more than one unit.
            if (!string.IsNullOrEmpty(Value)) sb.Append(" data-value=\"").Append(Esc(Value)).Append('"');
            if (!string.IsNullOrEmpty(Keywords)) sb.Append(" data-keywords=\"").Append(Esc(Keywords)).Append('"');
            if (UnitCount > 1) sb.Append(" data-units=\"").Append(UnitCount.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('"');
            if (!string.IsNullOrEmpty(Source)) sb.Append(" data-source=\"").Append(Esc(Source)).Append('"');
            sb.AppendLine(" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">");
            sb.Append("  <title>").Append(Esc(Name)).AppendLine("</title>");
            // Body is written verbatim, so it must already be valid markup.
            sb.Append(Body);
            foreach (var p in Pins) sb.Append(p.ToSvg());
            sb.AppendLine("</svg>");
            return sb.ToString();
        }

        public static string N(double v)
        {
            // Rounds to three decimals and uses a dot separator: 1.23456 becomes "1.235" in every
            // culture.
            v = System.Math.Round(v, 3);
            return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string Esc(string s) =>
            string.IsNullOrEmpty(s) ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }

    /// <summary>Точка подключения символа.</summary>
    public sealed class DraftPin
    {
        public string Number = "";
        public string Name = "";
        public string Type = "pas";
        public double X, Y;
        public string Direction = "";
        public int Unit = 1;

        /// <summary>
        /// Each pin is an invisible circle of radius 1 at its position. The data- attributes carry
        /// number, name, direction and type, and data-unit appears only when Unit is not
        /// 1.
        /// </summary>
        public string ToSvg() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "  <circle cx=\"{0}\" cy=\"{1}\" r=\"1\" data-pin=\"{2}\" data-pin-name=\"{3}\"" +
                " data-dir=\"{4}\" data-pin-type=\"{5}\"{6} fill=\"none\" stroke=\"none\"/>\n",
                SymbolDraft.N(X), SymbolDraft.N(Y), SymbolDraft.Esc(Number), SymbolDraft.Esc(Name),
                Direction, Type, Unit != 1 ? " data-unit=\"" + Unit.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"" : "");
    }
}
