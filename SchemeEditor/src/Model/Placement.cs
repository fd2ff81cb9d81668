/*
 * Maps a placed component's symbol into sheet coordinates and answers geometry questions about it.
 * Transform builds the mirror-rotate-move matrix from the component, and Pins and BoundsOf push
 * symbol points through it. LabelSpots reuses BoundsOf without labels to put the designator and
 * value just outside the body, at the same offsets BoundsOf assumes when it includes them. Pin
 * type text is parsed to PinType and given a Russian display name, and the distance helpers test
 * whether a point lies within a tolerance of a wire polyline.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using SchemeEditor.Svg;

namespace SchemeEditor.Model
{
    public static class Placement
    {
        /// <summary>Symbol-to-sheet transform of a placed part: mirror, then rotate, then move.</summary>
        public static Matrix Transform(ComponentItem c)
        {
            Matrix m = Matrix.Identity;
            // Matrix calls append, so a symbol point is mirrored across its vertical axis first,
            // then rotated by Rotation degrees about the symbol origin, then moved. A pin at
            // (10,0), mirrored, at 90 degrees and Position (100,50), goes to (-10,0), then
            // (0,-10), then (100,40).
            if (c.Mirrored)
                m.Scale(-1, 1);
            m.Rotate(c.Rotation);
            m.Translate(c.Position.X, c.Position.Y);
            return m;
        }

        /// <summary>
        /// The symbol's pins in placed coordinates: those common to every unit (<c>unit == 0</c>)
        /// and those of the component's own unit.
        /// </summary>
        public static List<PlacedPin> Pins(ComponentItem c, SvgSymbol sym)
        {
            List<PlacedPin> pins = new List<PlacedPin>();
            // No symbol, no pins: the result is an empty list, never null.
            if (sym == null)
                return pins;

            Matrix m = Transform(c);
            foreach (SymbolPin p in sym.Pins)
            {
                if (p.Unit != 0 && p.Unit != c.Unit)
                    continue;
                PlacedPin pp = new PlacedPin();
                pp.Component = c;
                pp.Pin = p;
                pp.Position = m.Transform(p.Position);
                pp.Type = ParsePinType(p.Type);
                pins.Add(pp);
            }
            return pins;
        }

        /// <summary>What the design says a pin carries; anything unknown is passive.</summary>
        public static PinType ParsePinType(string s)
        {
            if (string.IsNullOrEmpty(s))
                return PinType.Passive;
            // Trimmed and lowered, so " Input " and "INPUT" both read as input.
            switch (s.Trim().ToLowerInvariant())
            {
                case "in":
                case "input": return PinType.Input;
                case "out":
                case "output": return PinType.Output;
                case "io":
                case "bidir": return PinType.Bidir;
                case "tri":
                case "tristate": return PinType.Tristate;
                case "oc":
                case "opencollector": return PinType.OpenCollector;
                case "power":
                case "pwr":
                case "powerin": return PinType.PowerIn;
                case "pwrout":
                case "powerout": return PinType.PowerOut;
                case "nc":
                case "notconnected": return PinType.NotConnected;
                case "unspec":
                case "unspecified": return PinType.Unspecified;
                default: return PinType.Passive;
            }
        }

        /// <summary>
        /// Russian display names; the default branch names Passive and any value without its own
        /// case.
        /// </summary>
        public static string PinTypeName(PinType t)
        {
            switch (t)
            {
                case PinType.Input: return "вход";
                case PinType.Output: return "выход";
                case PinType.Bidir: return "двунаправленный";
                case PinType.Tristate: return "с третьим состоянием";
                case PinType.OpenCollector: return "открытый коллектор";
                case PinType.PowerIn: return "питание (вход)";
                case PinType.PowerOut: return "питание (источник)";
                case PinType.NotConnected: return "не подключается";
                case PinType.Unspecified: return "не определён";
                default: return "пассивный";
            }
        }

        /// <summary>
        /// Bounding box of a placed part: the bounds of its symbol unit, plus the labels that are shown.
        /// </summary>
        public static Rect BoundsOf(ComponentItem c, SvgSymbol sym)
        {
            return BoundsOf(c, sym, true);
        }

        public static Rect BoundsOf(ComponentItem c, SvgSymbol sym, bool withLabels)
        {
            // Without a symbol the body is a 40 by 40 box centred on the symbol origin.
            Rect local = sym != null ? sym.UnitBounds(c.Unit) : new Rect(-20, -20, 40, 40);
            Matrix m = Transform(c);

            // All four corners are transformed and unioned, because after rotation or mirroring
            // any corner can be the extreme one; at 90 degrees the original top-left ends up on
            // the right.
            Point[] corners = { local.TopLeft, local.TopRight, local.BottomLeft, local.BottomRight };
            Rect r = new Rect(m.Transform(corners[0]), m.Transform(corners[1]));
            r.Union(m.Transform(corners[2]));
            r.Union(m.Transform(corners[3]));

            // Each shown label adds a 48 by 18 box centred on its spot. The auto spots, 11 above
            // the top and 12 below the bottom, must stay equal to those in LabelSpots.
            if (withLabels && (c.ShowDesignator || c.ShowValue))
            {
                double cx = r.X + r.Width / 2;
                Point des = c.AutoLabels ? new Point(cx, r.Top - 11)
                                         : new Point(c.Position.X + c.DesignatorOffset.X, c.Position.Y + c.DesignatorOffset.Y);
                Point val = c.AutoLabels ? new Point(cx, r.Bottom + 12)
                                         : new Point(c.Position.X + c.ValueOffset.X, c.Position.Y + c.ValueOffset.Y);
                if (c.ShowDesignator)
                    r.Union(new Rect(des.X - 24, des.Y - 9, 48, 18));
                if (c.ShowValue)
                    r.Union(new Rect(val.X - 24, val.Y - 9, 48, 18));
            }
            return r;
        }

        /// <summary>Where the labels go: a fixed spot if the user placed one, otherwise just outside the part.</summary>
        public static void LabelSpots(ComponentItem c, SvgSymbol sym, out Point designator, out Point value)
        {
            // Manual spots are offsets from Position, so they follow a move but not a rotation or
            // mirror.
            if (!c.AutoLabels)
            {
                designator = new Point(c.Position.X + c.DesignatorOffset.X, c.Position.Y + c.DesignatorOffset.Y);
                value = new Point(c.Position.X + c.ValueOffset.X, c.Position.Y + c.ValueOffset.Y);
                return;
            }
            Rect body = BoundsOf(c, sym, false);      // body only, so labels do not feed back into themselves
            double cx = body.X + body.Width / 2;
            designator = new Point(cx, body.Top - 11);
            value = new Point(cx, body.Bottom + 12);
        }

        public static bool Near(Point a, Point b, double eps)
        {
            // A per-axis box test, inclusive of eps, not a round distance: a point off by eps in
            // both X and Y still counts as near.
            return System.Math.Abs(a.X - b.X) <= eps && System.Math.Abs(a.Y - b.Y) <= eps;
        }

        // ---- geometry -------------------------------------------------------------------------

        public static double DistanceToSegment(Point p, Point a, Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // A segment shorter than about 3e-5 is treated as the point a, which avoids dividing
            // by zero.
            if (len2 < 1e-9) return (p - a).Length;
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            // The projection parameter is clamped to the segment ends. For a=(0,0), b=(10,0),
            // p=(15,3): t = 150/100 = 1.5, clamped to 1, so q=(10,0) and the distance is √34 ≈
            // 5.83.
            if (t < 0) t = 0; else if (t > 1) t = 1;
            Point q = new Point(a.X + t * dx, a.Y + t * dy);
            return (p - q).Length;
        }

        public static bool OnPolyline(Point p, IList<Point> pts, double eps)
        {
            // Fewer than two points make no segment, so the result is false.
            for (int i = 0; i + 1 < pts.Count; i++)
                if (DistanceToSegment(p, pts[i], pts[i + 1]) <= eps)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// A short-circuit marker: the sheet it is on, where it was put, and its text.
    /// </summary>
    public sealed class ShortMark
    {
        public Sheet Sheet;
        public Point Position;
        public string Text = "";
    }

    /// <summary>
    /// One connecting point on a part as it stands in the drawing — where the symbol has it,
    /// transformed by rotation and mirroring.
    /// </summary>
    public sealed class PlacedPin
    {
        public ComponentItem Component;
        public SymbolPin Pin;
        public Point Position;
        public PinType Type;

        /// <summary>
        /// A PlacedPin without a SymbolPin reports an empty number and name instead of throwing.
        /// </summary>
        public string Number { get { return Pin == null ? "" : Pin.Number; } }
        public string Name { get { return Pin == null ? "" : Pin.Name; } }
    }
}
