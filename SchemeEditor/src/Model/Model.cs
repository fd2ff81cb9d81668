/*
 * Defines the items a sheet can hold. A base class carries an Id, a lock flag, a kind tag,
 * cloning, moving and bounds, and sealed subclasses cover component units, wires and buses, bus
 * entries, junctions, no-connect marks, net labels, nested sheet symbols with their pins, free
 * text and shapes. Geometry is kept as WPF Point, Vector and Rect values: Move shifts every stored
 * point by the same vector, and Bounds gives an approximate box padded around that geometry. Clone
 * copies the base fields through CopyBaseTo and copies lists and dictionaries into new collections
 * instead of sharing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace SchemeEditor.Model
{
    /// <summary>Базовый класс позиции на листе.</summary>
    public abstract class SchematicItem
    {
        /// <summary>
        /// Clone copies Id unchanged, so a clone carries the same Id as its source.
        /// </summary>
        public int Id;
        public bool Locked;

        /// <summary>
        /// A short lowercase tag per subclass, e.g. "component", or "bus" or "wire" for a WireItem
        /// depending on its WireKind.
        /// </summary>
        public abstract string Kind { get; }
        public abstract SchematicItem Clone();
        public abstract void Move(Vector delta);
        /// <summary>
        /// Each subclass pads its own geometry by a fixed margin; the box is used as-is, without
        /// rotation.
        /// </summary>
        public abstract Rect Bounds { get; }

        /// <summary>
        /// Every Clone override calls this first, so Id and Locked reach the copy before the
        /// subclass fields are set.
        /// </summary>
        protected void CopyBaseTo(SchematicItem other) { other.Id = Id; other.Locked = Locked; }
    }

    // ------------------------------------------------------------ компонент

    /// <summary>Один юнит компонента на листе. Компонент = все юниты с общим <see cref="SchematicItem.Id"/>.</summary>
    public sealed class ComponentItem : SchematicItem
    {
        public string SymbolId = "";
        public Point Position;       // точка привязки 0,0 символа
        public double Rotation;      // степени: 0, 90, 180, 270
        public bool Mirrored;
        public string Designator = ""; // R1
        public string Value = "";      // 10k, …
        public int Unit = 1;           // 1…N
        public bool ShowDesignator = true;
        public bool ShowValue = true;
        public bool ExcludeFromBom = false;
        public bool AutoLabels = true;
        /// <summary>
        /// Positions of the designator and value text relative to Position; by default 26 units
        /// above and below the anchor.
        /// </summary>
        public Point DesignatorOffset = new Point(0, -26);
        public Point ValueOffset = new Point(0, 26);
        /// <summary>
        /// Custom fields. Clone copies them entry by entry, and the exporters write them as
        /// parts-list columns, KiCad fields and {field:Name} SPICE template values.
        /// </summary>
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();

        public override string Kind => "component";

        /// <summary>Обозначение конкретного юнита: R1, либо R1A, R1B для многосекционных.</summary>
        public string UnitDesignator(int totalUnits)
        {
            // A single-unit part, or one without a designator, keeps the plain designator;
            // otherwise the unit letter is appended, so unit 2 of a four-unit U3 becomes U3B.
            if (totalUnits <= 1 || string.IsNullOrEmpty(Designator)) return Designator;
            return Designator + UnitLetter(Unit);
        }

        public static string UnitLetter(int unit)
        {
            // Only units 1 to 26 map to letters; outside that range the number itself is used, so
            // unit 27 gives "27" and unit 0 gives "0".
            if (unit < 1 || unit > 26) return unit.ToString(CultureInfo.InvariantCulture);
            // For unit 3: 'A' + 3 - 1 = 'C'.
            return ((char)('A' + unit - 1)).ToString();
        }

        public override SchematicItem Clone()
        {
            var c = new ComponentItem();
            CopyBaseTo(c);
            c.SymbolId = SymbolId;
            c.Position = Position;
            c.Rotation = Rotation;
            c.Mirrored = Mirrored;
            c.Designator = Designator;
            c.Value = Value;
            c.Unit = Unit;
            c.ShowDesignator = ShowDesignator;
            c.ShowValue = ShowValue;
            c.ExcludeFromBom = ExcludeFromBom;
            c.AutoLabels = AutoLabels;
            c.DesignatorOffset = DesignatorOffset;
            c.ValueOffset = ValueOffset;
            // Fields go into the clone's own dictionary, so editing the clone's fields leaves the
            // source untouched.
            foreach (KeyValuePair<string, string> kv in Fields) c.Fields[kv.Key] = kv.Value;
            return c;
        }

        public override void Move(Vector delta) { Position += delta; }
        /// <summary>
        /// A fixed 100 by 100 box centred on Position, whatever the symbol's size, rotation or
        /// mirroring.
        /// </summary>
        public override Rect Bounds => new Rect(Position.X - 50, Position.Y - 50, 100, 100);
    }

    // ------------------------------------------------------------ проводники

    /// <summary>Провод или шина (ломаная по точкам <see cref="Points"/>).</summary>
    public sealed class WireItem : SchematicItem
    {
        public readonly List<Point> Points = new List<Point>();
        public WireKind WireKind;
        public string Name = "";    // имя цепи или шины
        public string NetClass = ""; // класс цепи

        public override string Kind => WireKind == WireKind.Bus ? "bus" : "wire";

        public override SchematicItem Clone()
        {
            var w = new WireItem();
            CopyBaseTo(w);
            w.WireKind = WireKind;
            w.Name = Name;
            w.NetClass = NetClass;
            // Points are copied into the clone's own list; Point is a struct, so moving the clone
            // does not move the source.
            w.Points.AddRange(Points);
            return w;
        }

        public override void Move(Vector delta)
        {
            // Each element is reassigned by index because Point is a value type; changing a
            // foreach variable would not update the list.
            for (int i = 0; i < Points.Count; i++) Points[i] += delta;
        }

        public override Rect Bounds
        {
            get
            {
                // An empty wire has Rect.Empty. Otherwise the box spans all points and grows by 4
                // on each side, so a horizontal wire still gets a height of 8.
                if (Points.Count == 0) return Rect.Empty;
                var r = new Rect(Points[0], Points[0]);
                for (int i = 1; i < Points.Count; i++) r.Union(Points[i]);
                r.Inflate(4, 4);
                return r;
            }
        }
    }

    /// <summary>Наклонный ввод провода в шину: начинается в <see cref="Position"/> и заканчивается
    /// в <see cref="End"/> = <see cref="Position"/> + <see cref="Size"/>.</summary>
    public sealed class BusEntryItem : SchematicItem
    {
        public Point Position;  // конец со стороны провода
        /// <summary>
        /// By default the bus end lies 10 right and 10 down from the wire end.
        /// </summary>
        public Vector Size = new Vector(10, 10); // вектор до конца на шине
        public Point End => Position + Size;

        public override string Kind => "busentry";

        public override SchematicItem Clone()
        {
            var b = new BusEntryItem();
            CopyBaseTo(b);
            b.Position = Position;
            b.Size = Size;
            return b;
        }

        /// <summary>
        /// Only Position moves, and End follows because it is derived from Position and Size.
        /// </summary>
        public override void Move(Vector delta) { Position += delta; }

        public override Rect Bounds
        {
            // Rect built from two points normalises the corners, so a Size with negative parts
            // still gives a valid box.
            get { var r = new Rect(Position, End); r.Inflate(4, 4); return r; }
        }
    }

    /// <summary>Точка соединения (диаметр 10).</summary>
    public sealed class JunctionItem : SchematicItem
    {
        public Point Position;
        public override string Kind => "junction";
        public override SchematicItem Clone() { var c = new JunctionItem(); CopyBaseTo(c); c.Position = Position; return c; }
        public override void Move(Vector delta) { Position += delta; }
        public override Rect Bounds => new Rect(Position.X - 5, Position.Y - 5, 10, 10);
    }

    /// <summary>Отметка «не соединять» на выводе.</summary>
    public sealed class NoConnectItem : SchematicItem
    {
        public Point Position;
        public override string Kind => "noconnect";
        public override SchematicItem Clone() { var c = new NoConnectItem(); CopyBaseTo(c); c.Position = Position; return c; }
        public override void Move(Vector delta) { Position += delta; }
        /// <summary>
        /// A 14 by 14 box centred on Position.
        /// </summary>
        public override Rect Bounds => new Rect(Position.X - 7, Position.Y - 7, 14, 14);
    }

    // ------------------------------------------------------------ текст и метки

    /// <summary>Метка цепи: задаёт имя цепи провода, к которому приложена.</summary>
    public sealed class LabelItem : SchematicItem
    {
        public Point Position;
        public string Text = "NET";
        public double Rotation;
        public LabelScope Scope;
        public PinType PortType = PinType.Bidir;

        public override string Kind => "label";

        public override SchematicItem Clone()
        {
            var c = new LabelItem();
            CopyBaseTo(c);
            c.Position = Position;
            c.Text = Text;
            c.Rotation = Rotation;
            c.Scope = Scope;
            c.PortType = PortType;
            return c;
        }

        public override void Move(Vector delta) { Position += delta; }
        /// <summary>
        /// Width grows by 8 per character and starts 6 left of Position, so a 3-letter label spans
        /// 16 + 24 = 40 units; Rotation is not taken into account.
        /// </summary>
        public override Rect Bounds => new Rect(Position.X - 6, Position.Y - 18, 16 + Text.Length * 8, 24);
    }

    // ------------------------------------------------------------ цепи между листами

    /// <summary>Вывод межлистовой цепи на обозначении листа (выход/вход/двунапр.).</summary>
    public sealed class SheetPin
    {
        public string Name = "";
        public PinType Type = PinType.Bidir;
        public string Side = "left";   // left | right | top | bottom
        public double Offset = 20;     // смещение вдоль стороны от левого/верхнего края

        /// <summary>
        /// Returns a separate SheetPin with the same values, so SheetSymbolItem.Clone does not
        /// share pins with the source.
        /// </summary>
        public SheetPin Clone() => new SheetPin { Name = Name, Type = Type, Side = Side, Offset = Offset };
    }

    /// <summary>Обозначение вложенного листа (hierarchical sheet symbol). Ссылается на лист по <see cref="SheetId"/>.</summary>
    public sealed class SheetSymbolItem : SchematicItem
    {
        public Point Position;
        public double Width = 200;
        public double Height = 160;
        public int SheetId;            // Id вложенного листа
        public string Designator = "A1";
        public readonly List<SheetPin> Pins = new List<SheetPin>();

        public override string Kind => "sheetsymbol";

        public override SchematicItem Clone()
        {
            var c = new SheetSymbolItem();
            CopyBaseTo(c);
            c.Position = Position;
            c.Width = Width;
            c.Height = Height;
            c.SheetId = SheetId;
            c.Designator = Designator;
            foreach (SheetPin p in Pins) c.Pins.Add(p.Clone());
            return c;
        }

        public override void Move(Vector delta) { Position += delta; }
        /// <summary>
        /// Extends 20 above the box for the title, 8 below it and 4 to each side: width Width + 8
        /// from X - 4, height Height + 28 from Y - 20.
        /// </summary>
        public override Rect Bounds => new Rect(Position.X - 4, Position.Y - 20, Width + 8, Height + 28);

        /// <summary>Прямоугольник обозначения без места под подписью заголовка (в системе листа).</summary>
        public Rect Box => new Rect(Position.X, Position.Y, Width, Height);

        /// <summary>Точка крепления вывода на стороне обозначения (по умолчанию — левая сторона).</summary>
        public Point PinPoint(SheetPin p)
        {
            // An unknown Side falls through to the left side. Example: Side "right", Offset 20 on
            // a box at (100, 50) with Width 200 gives (300, 70).
            switch (p.Side)
            {
                case "right": return new Point(Position.X + Width, Position.Y + p.Offset);
                case "top": return new Point(Position.X + p.Offset, Position.Y);
                case "bottom": return new Point(Position.X + p.Offset, Position.Y + Height);
                default: return new Point(Position.X, Position.Y + p.Offset);
            }
        }
    }

    // ------------------------------------------------------------ прочие позиции

    /// <summary>Текст на листе (подпись), кегль в мировых единицах.</summary>
    public sealed class TextItem : SchematicItem
    {
        public Point Position;
        public string Text = "Текст";
        public double FontSize = 14;
        public double Rotation;

        public override string Kind => "text";

        public override SchematicItem Clone()
        {
            var c = new TextItem();
            CopyBaseTo(c);
            c.Position = Position;
            c.Text = Text;
            c.FontSize = FontSize;
            c.Rotation = Rotation;
            return c;
        }

        public override void Move(Vector delta) { Position += delta; }

        public override Rect Bounds
        {
            get
            {
                // Width is 0.6 × FontSize per character of the longest line and height is 1.25 ×
                // FontSize per line, with minimums of 10 and FontSize. For example, "ab\nxyz" at
                // size 14 gives 25.2 by 35.
                string[] lines = Text.Split('\n');
                int len = 0; foreach (string s in lines) if (s.Length > len) len = s.Length;
                return new Rect(Position.X, Position.Y,
                    Math.Max(10, len * FontSize * 0.6), Math.Max(FontSize, lines.Length * FontSize * 1.25));
            }
        }
    }

    /// <summary>Графический примитив (линия/прямоугольник/дуга) на листе.</summary>
    public sealed class ShapeItem : SchematicItem
    {
        public string Form = "rect"; // line | rect | arc
        public Point A;
        public Point B;
        public double Thickness = 1;
        public bool Dashed;

        public override string Kind => "shape";

        public override SchematicItem Clone()
        {
            var c = new ShapeItem();
            CopyBaseTo(c);
            c.Form = Form;
            c.A = A;
            c.B = B;
            c.Thickness = Thickness;
            c.Dashed = Dashed;
            return c;
        }

        /// <summary>
        /// Both defining points move, so every form keeps its shape.
        /// </summary>
        public override void Move(Vector delta) { A += delta; B += delta; }

        public override Rect Bounds
        {
            get
            {
                var r = new Rect(A, B);
                // For every form the box is the rectangle through A and B, grown by Thickness + 2
                // on each side; this way even a horizontal line gets a non-zero height.
                r.Inflate(Thickness + 2, Thickness + 2);
                return r;
            }
        }
    }
}
