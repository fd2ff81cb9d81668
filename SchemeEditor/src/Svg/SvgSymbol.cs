/*
 * Holds one symbol's data: shapes, text parts and pins, each tagged with a unit number where 0
 * means shared by all units. The bounds and pin queries apply that same unit rule, and fall back
 * to ViewBox when a symbol or unit has nothing to measure.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace SchemeEditor.Svg
{
    
    /// <summary>
    /// A connection point of a symbol; only Position, Unit and Number are read by the queries
    /// below.
    /// </summary>
    public sealed class SymbolPin
    {
        public string Number = "";
        public string Name = "";
        public System.Windows.Point Position;
        public double Length;
        public string Type = "pas";
        public string Direction = "";
        public int Unit = 1;      
    }

    
    public sealed class SvgShape
    {
        /// <summary>
        /// Must be non-null for the bounds queries and for export, which read it without a check.
        /// </summary>
        public Geometry Geometry;
        public string FillSpec = "none";
        public string StrokeSpec = "currentColor";
        public double StrokeThickness = 2;
        /// <summary>
        /// A value of 0 puts the shape in every unit.
        /// </summary>
        public int Unit = 1; 
        public bool StrokeDashed;
    }

    
    public sealed class SvgTextPart
    {
        public System.Windows.Point Position;
        public string Text = "";
        public double FontSize = 12;
        public string Anchor = "start";
        public bool Bold;
        public bool Italic;
        public string FillSpec = "currentColor";
        public int Unit = 1;
    }

    
    public sealed class SvgSymbol
    {
        public string Id = "";
        public string Name = "";
        public string Category = "Прочее";
        public string Prefix = "U";
        public string DefaultValue = "";
        public string Keywords = "";
        public string FilePath = "";

        
        public string SpiceTemplate = "";   
        public string SimSpec = "";          

        public int UnitCount = 1;
        public string UnitNames = "";

        /// <summary>
        /// Fallback extent returned by the bounds queries when there is no shape or pin to measure.
        /// </summary>
        public System.Windows.Rect ViewBox = new System.Windows.Rect(-50, -50, 100, 100);
        public readonly List<SvgShape> Shapes = new List<SvgShape>();
        public readonly List<SvgTextPart> Texts = new List<SvgTextPart>();
        public readonly List<SymbolPin> Pins = new List<SymbolPin>();

        /// <summary>
        /// Union of the shape bounds, each grown by half its stroke width, plus the pin points.
        /// Example: a line from (0,0) to (10,0) with stroke 2 yields the rect from (-1,-1) to
        /// (11,1).
        /// </summary>
        public Rect GeometryBounds
        {
            get
            {
                Rect b = Rect.Empty;
                foreach (var s in Shapes)
                {
                    var gb = s.Geometry.Bounds;
                    gb.Inflate(s.StrokeThickness / 2, s.StrokeThickness / 2);
                    b = b.IsEmpty ? gb : Rect.Union(b, gb);
                }
                foreach (var p in Pins)
                    b = b.IsEmpty ? new Rect(p.Position, p.Position) : Rect.Union(b, p.Position);
                if (b.IsEmpty) b = ViewBox;
                return b;
            }
        }

        public Rect UnitBounds(int unit)
        {
            // Single-unit symbols ignore the argument and measure everything.
            if (UnitCount <= 1) return GeometryBounds;
            Rect b = Rect.Empty;
            foreach (var s in Shapes)
            {
                if (s.Unit != 0 && s.Unit != unit) continue;
                var gb = s.Geometry.Bounds;
                gb.Inflate(s.StrokeThickness / 2, s.StrokeThickness / 2);
                b = b.IsEmpty ? gb : Rect.Union(b, gb);
            }
            foreach (var p in Pins)
            {
                if (p.Unit != 0 && p.Unit != unit) continue;
                b = b.IsEmpty ? new Rect(p.Position, p.Position) : Rect.Union(b, p.Position);
            }
            if (b.IsEmpty) b = ViewBox;
            return b;
        }

        /// <summary>
        /// Returns a new list on each call, so changing it does not affect Pins.
        /// </summary>
        public List<SymbolPin> PinsOfUnit(int unit)
        {
            var res = new List<SymbolPin>();
            foreach (var p in Pins)
                if (p.Unit == 0 || p.Unit == unit) res.Add(p);
            return res;
        }

        /// <summary>
        /// Returns the first pin whose number is exactly equal, or null.
        /// </summary>
        public SymbolPin FindPin(string number)
        {
            foreach (var p in Pins) if (p.Number == number) return p;
            return null;
        }
    }
}
