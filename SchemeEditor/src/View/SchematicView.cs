/*
 * Draws one sheet of a schematic document in OnRender, so it also renders with no window around it
 * (BenchPicture measures, arranges and renders it to a bitmap). A single transform maps the sheet
 * onto the element: screen = world × Scale + Offset. Under it the view draws the sheet, its frame
 * and grid, wires and buses, junctions, components through their symbols, labels, text, bus
 * entries, no-connect marks, sheet blocks, shapes and short-circuit marks, with the colours and
 * sizes SvgExport writes, then the selection and the tool's preview, and last the overlay. The
 * mouse wheel zooms about the pointer and a drag with the middle or right button pans; the left
 * button works the editing tool (SchematicView.Edit.cs), or pans too while nothing can be edited.
 * Every mouse event goes to the overlay first, at its world point, and when the overlay takes it
 * the view does nothing more.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.View
{
    /// <summary>Лист схемы на экране: отрисовка, масштаб и сдвиг мышью, слой поверх.</summary>
    public sealed partial class SchematicView : FrameworkElement
    {
        private SchematicDocument _doc;
        private Sheet _sheet;
        private SymbolLibrary _lib;
        private bool _showGrid = true;
        private bool _highlightNets = true;
        private ISchematicOverlay _overlay;
        private double _scale = 1;
        private Vector _offset;
        private readonly List<ShortMark> _marks = new List<ShortMark>();

        /// <summary>Net under the pointer while HighlightNets is on; null when there is none.</summary>
        private LocalNet _hot;
        private bool _panning;
        private Point _panFrom;
        private Vector _panOffset;
        private double _dpi = 1;
        /// <summary>Brushes by colour string, so each colour is parsed once per view.</summary>
        private readonly Dictionary<string, Brush> _brushes = new Dictionary<string, Brush>();

        private static Brush Fz(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private static Pen FzPen(Brush b, double w) { var p = new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }; p.Freeze(); return p; }
        private static readonly Brush Back = Fz(Color.FromRgb(208, 208, 208));
        private static readonly Brush Paper = Brushes.White;
        private static readonly Brush GridBrush = Fz(Color.FromRgb(226, 226, 226));
        private static readonly Brush Hot = Fz(Color.FromArgb(110, 255, 200, 0));
        private static readonly Brush ShortBrush = Fz(Color.FromRgb(220, 0, 0));
        private static readonly Brush ShortFill = Fz(Color.FromArgb(60, 255, 0, 0));
        private static readonly Brush BlockFill = Fz(Color.FromRgb(255, 252, 236));
        private static readonly FontFamily Face = new FontFamily("Segoe UI");

        public SchematicView()
        {
            ClipToBounds = true;
            // Takes the keyboard on a click, for Esc while a tool works.
            Focusable = true;
        }

        // ------------------------------------------------------------ что показывать

        /// <summary>The document shown; supplies the grid step and the net colours.</summary>
        public SchematicDocument Document
        {
            get { return _doc; }
            set { ResetEditing(); _doc = value; InvalidateVisual(); }
        }

        /// <summary>The sheet drawn; setting it redraws.</summary>
        public Sheet Sheet
        {
            get { return _sheet; }
            set { ResetEditing(); _sheet = value; _hot = null; InvalidateVisual(); }
        }

        /// <summary>Symbols for components, pins and connectivity.</summary>
        public SymbolLibrary Library
        {
            get { return _lib; }
            set { _lib = value; InvalidateVisual(); }
        }

        /// <summary>Draw the grid at the document's grid step.</summary>
        public bool ShowGrid
        {
            get { return _showGrid; }
            set { _showGrid = value; InvalidateVisual(); }
        }

        /// <summary>Emphasise the net under the mouse pointer.</summary>
        public bool HighlightNets
        {
            get { return _highlightNets; }
            set { _highlightNets = value; _hot = null; InvalidateVisual(); }
        }

        /// <summary>
        /// Layer on top of the sheet: asked first for each wire's brush, drawn last in world
        /// coordinates (under the view's transform), and given every mouse event first.
        /// </summary>
        public ISchematicOverlay Overlay
        {
            get { return _overlay; }
            set { _overlay = value; InvalidateVisual(); }
        }

        /// <summary>
        /// Screen units per sheet unit. Markers that keep a fixed size on screen divide their
        /// size by it (an overlay draws in world coordinates).
        /// </summary>
        public double Scale { get { return _scale; } }

        /// <summary>Screen position of the sheet origin.</summary>
        public Vector Offset { get { return _offset; } }

        /// <summary>Sets screen = world × scale + offset; (1, (0,0)) makes view units equal sheet units.</summary>
        public void SetTransform(double scale, Vector offset)
        {
            _scale = scale;
            _offset = offset;
            InvalidateVisual();
        }

        /// <summary>Sheet point under a point of this element.</summary>
        public Point ToWorld(Point screen)
        {
            return new Point((screen.X - _offset.X) / _scale, (screen.Y - _offset.Y) / _scale);
        }

        /// <summary>Point of this element where a sheet point is drawn.</summary>
        public Point ToScreen(Point world)
        {
            return new Point(world.X * _scale + _offset.X, world.Y * _scale + _offset.Y);
        }

        /// <summary>Short-circuit marks; only those of the shown sheet are drawn.</summary>
        public void SetShortMarks(IEnumerable<ShortMark> marks)
        {
            _marks.Clear();
            if (marks != null) _marks.AddRange(marks);
            InvalidateVisual();
        }

        // ------------------------------------------------------------ отрисовка

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Back, null, new Rect(0, 0, ActualWidth, ActualHeight));
            Sheet sheet = _sheet;
            if (sheet == null) return;
            _dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            dc.PushTransform(new MatrixTransform(_scale, 0, 0, _scale, _offset.X, _offset.Y));

            dc.DrawRectangle(Paper, null, new Rect(0, 0, sheet.Width, sheet.Height));
            if (_showGrid && _doc != null) DrawGrid(dc, sheet);
            // The frame is inset 20 units on each side, as in SvgExport.
            if (sheet.ShowFrame && sheet.Width > 40 && sheet.Height > 40)
                dc.DrawRectangle(null, FzPen(BrushOf(SvgExport.Ink), 1.5), new Rect(20, 20, sheet.Width - 40, sheet.Height - 40));

            SheetConnectivity conn = Connectivity.Of(sheet, _lib);

            // Wires first, so everything else paints over them; the net under the pointer gets a
            // wide halo underneath (unless the sheet's nets were rebuilt since it was found).
            if (_hot != null && conn.Nets.Contains(_hot))
                foreach (WireItem w in _hot.Wires)
                    dc.DrawGeometry(null, FzPen(Hot, 10), Polyline(w.Points));
            foreach (SchematicItem it in sheet.Items)
            {
                WireItem wire = it as WireItem;
                if (wire == null) continue;
                bool bus = wire.WireKind == WireKind.Bus;
                dc.DrawGeometry(null, FzPen(NetBrush(conn.NetOf(wire), bus), bus ? 4 : 2), Polyline(wire.Points));
            }
            foreach (Point j in conn.Junctions)
                dc.DrawEllipse(NetBrush(conn.NetAt(j, 1), false), null, j, 3, 3);

            foreach (SchematicItem it in sheet.Items)
            {
                if (it is ComponentItem comp) DrawComponent(dc, comp);
                else if (it is JunctionItem jn) dc.DrawEllipse(NetBrush(conn.NetAt(jn.Position, 1), false), null, jn.Position, 4, 4);
                else if (it is LabelItem lb) DrawLabel(dc, lb);
                else if (it is TextItem tx) DrawTextItem(dc, tx);
                else if (it is BusEntryItem be) dc.DrawLine(FzPen(NetBrush(conn.NetAt(be.Position, 1), false), 2), be.Position, be.End);
                else if (it is NoConnectItem nc) DrawNoConnect(dc, nc.Position);
                else if (it is SheetSymbolItem ss) DrawSheetBlock(dc, ss);
                else if (it is ShapeItem sh) DrawShape(dc, sh);
            }

            foreach (ShortMark m in _marks)
                if (ReferenceEquals(m.Sheet, sheet)) DrawShortMark(dc, m);
            DrawEditing(dc);

            if (_overlay != null) _overlay.Render(dc, this);
            dc.Pop();
        }

        /// <summary>
        /// Grid lines over the paper at the document's grid step, one screen pixel wide; left out
        /// when the lines would come closer than 5 pixels.
        /// </summary>
        private void DrawGrid(DrawingContext dc, Sheet sheet)
        {
            double step = _doc.Grid;
            if (step <= 0 || step * _scale < 5) return;
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext gc = g.Open())
            {
                for (double x = step; x < sheet.Width; x += step)
                {
                    gc.BeginFigure(new Point(x, 0), false, false);
                    gc.LineTo(new Point(x, sheet.Height), true, false);
                }
                for (double y = step; y < sheet.Height; y += step)
                {
                    gc.BeginFigure(new Point(0, y), false, false);
                    gc.LineTo(new Point(sheet.Width, y), true, false);
                }
            }
            g.Freeze();
            dc.DrawGeometry(null, new Pen(GridBrush, 1 / _scale), g);
        }

        /// <summary>
        /// Symbol shapes and texts of the component's unit (unit 0 belongs to every unit) through
        /// Placement.Transform, then designator and value at Placement.LabelSpots, as SvgExport
        /// writes them. A symbol missing from the library shows as the 40 × 40 box Placement
        /// assumes for it.
        /// </summary>
        private void DrawComponent(DrawingContext dc, ComponentItem c)
        {
            SvgSymbol sym = _lib != null ? _lib.Get(c.SymbolId) : null;
            Brush ink = BrushOf(SvgExport.Ink);
            if (sym == null)
            {
                Pen dashed = new Pen(ink, 1) { DashStyle = new DashStyle(new double[] { 3, 2 }, 0) };
                dc.DrawRectangle(null, dashed, Placement.BoundsOf(c, null, false));
            }
            else
            {
                dc.PushTransform(new MatrixTransform(Placement.Transform(c)));
                foreach (SvgShape sh in sym.Shapes)
                {
                    if (sh.Unit != 0 && sh.Unit != c.Unit) continue;
                    Brush stroke = BrushOf(SvgExport.Color(sh.StrokeSpec, SvgExport.Ink));
                    Pen pen = null;
                    if (stroke != null && sh.StrokeThickness > 0)
                    {
                        pen = new Pen(stroke, sh.StrokeThickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                        // SVG's dash "3 2" is in sheet units; WPF counts dashes in pen widths.
                        if (sh.StrokeDashed) pen.DashStyle = new DashStyle(new double[] { 3 / sh.StrokeThickness, 2 / sh.StrokeThickness }, 0);
                    }
                    dc.DrawGeometry(BrushOf(SvgExport.Color(sh.FillSpec, "none")), pen, sh.Geometry);
                }
                foreach (SvgTextPart tp in sym.Texts)
                {
                    if (tp.Unit != 0 && tp.Unit != c.Unit) continue;
                    DrawText(dc, tp.Text, tp.Position, tp.FontSize, tp.Bold, tp.Italic,
                        BrushOf(SvgExport.Color(tp.FillSpec, SvgExport.Ink)) ?? ink, tp.Anchor);
                }
                dc.Pop();
            }

            // Labels stay upright: they are drawn in sheet coordinates, 4 units below their spot.
            Point des, val;
            Placement.LabelSpots(c, sym, out des, out val);
            string designator = c.UnitDesignator(sym != null ? sym.UnitCount : 1);
            if (c.ShowDesignator && !string.IsNullOrEmpty(designator))
                DrawText(dc, designator, new Point(des.X, des.Y + 4), 12, true, false, ink, "middle");
            if (c.ShowValue && !string.IsNullOrEmpty(c.Value))
                DrawText(dc, c.Value, new Point(val.X, val.Y + 4), 11, false, false, ink, "middle");
        }

        /// <summary>
        /// Label text 2 right of and 4 above its anchor, as SvgExport writes it, turned by
        /// Rotation about the anchor. A global label is framed; a port gets a frame pointed
        /// towards its anchor side.
        /// </summary>
        private void DrawLabel(DrawingContext dc, LabelItem lb)
        {
            if (string.IsNullOrEmpty(lb.Text)) return;
            Brush brush = BrushOf(SvgExport.Label);
            if (lb.Rotation != 0) dc.PushTransform(new RotateTransform(lb.Rotation, lb.Position.X, lb.Position.Y));
            FormattedText ft = Formatted(lb.Text, 12, true, false, brush);
            Point at = new Point(lb.Position.X + 2, lb.Position.Y - 4 - ft.Baseline);
            dc.DrawText(ft, at);
            if (lb.Scope != LabelScope.Local)
            {
                double left = at.X - 3, right = at.X + ft.Width + 3, top = at.Y - 1, bottom = at.Y + ft.Height + 1;
                Pen pen = FzPen(brush, 1);
                if (lb.Scope == LabelScope.Global)
                    dc.DrawRoundedRectangle(null, pen, new Rect(left, top, right - left, bottom - top), 3, 3);
                else
                {
                    StreamGeometry g = new StreamGeometry();
                    using (StreamGeometryContext gc = g.Open())
                    {
                        gc.BeginFigure(new Point(left - 6, (top + bottom) / 2), false, true);
                        gc.PolyLineTo(new[] { new Point(left, top), new Point(right, top), new Point(right, bottom), new Point(left, bottom) }, true, true);
                    }
                    g.Freeze();
                    dc.DrawGeometry(null, pen, g);
                }
            }
            if (lb.Rotation != 0) dc.Pop();
        }

        /// <summary>One baseline per line, one font size apart, starting one font size below Position.</summary>
        private void DrawTextItem(DrawingContext dc, TextItem tx)
        {
            if (tx.Rotation != 0) dc.PushTransform(new RotateTransform(tx.Rotation, tx.Position.X, tx.Position.Y));
            string[] lines = tx.Text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
                DrawText(dc, lines[i], new Point(tx.Position.X, tx.Position.Y + tx.FontSize * (i + 1)),
                    tx.FontSize, false, false, BrushOf(SvgExport.Ink), "start");
            if (tx.Rotation != 0) dc.Pop();
        }

        /// <summary>A cross 14 units wide over the pin, the size of NoConnectItem.Bounds.</summary>
        private void DrawNoConnect(DrawingContext dc, Point p)
        {
            Pen pen = FzPen(BrushOf(SvgExport.Bus), 2);
            dc.DrawLine(pen, new Point(p.X - 6, p.Y - 6), new Point(p.X + 6, p.Y + 6));
            dc.DrawLine(pen, new Point(p.X - 6, p.Y + 6), new Point(p.X + 6, p.Y - 6));
        }

        /// <summary>
        /// The block's box with its designator and the nested sheet's name above it, and each pin
        /// as a square at PinPoint with its name inside the box.
        /// </summary>
        private void DrawSheetBlock(DrawingContext dc, SheetSymbolItem ss)
        {
            Brush ink = BrushOf(SvgExport.Ink);
            Brush pinBrush = BrushOf(SvgExport.Label);
            dc.DrawRectangle(BlockFill, FzPen(ink, 1.5), ss.Box);
            Sheet inner = _doc != null ? _doc.SheetById(ss.SheetId) : null;
            string title = inner != null ? ss.Designator + "  " + inner.Name : ss.Designator;
            DrawText(dc, title, new Point(ss.Position.X, ss.Position.Y - 6), 12, true, false, ink, "start");
            foreach (SheetPin p in ss.Pins)
            {
                Point at = ss.PinPoint(p);
                dc.DrawRectangle(pinBrush, null, new Rect(at.X - 3, at.Y - 3, 6, 6));
                switch (p.Side)
                {
                    case "right": DrawText(dc, p.Name, new Point(at.X - 7, at.Y + 4), 11, false, false, pinBrush, "end"); break;
                    case "top": DrawText(dc, p.Name, new Point(at.X, at.Y + 16), 11, false, false, pinBrush, "middle"); break;
                    case "bottom": DrawText(dc, p.Name, new Point(at.X, at.Y - 7), 11, false, false, pinBrush, "middle"); break;
                    default: DrawText(dc, p.Name, new Point(at.X + 7, at.Y + 4), 11, false, false, pinBrush, "start"); break;
                }
            }
        }

        /// <summary>
        /// A line from A to B, the rectangle through A and B, or a quarter ellipse from A to B that
        /// stays inside that rectangle; dashed on request.
        /// </summary>
        private void DrawShape(DrawingContext dc, ShapeItem sh)
        {
            Pen pen = new Pen(BrushOf(SvgExport.Ink), sh.Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            if (sh.Dashed) pen.DashStyle = DashStyles.Dash;
            switch (sh.Form)
            {
                case "line":
                    dc.DrawLine(pen, sh.A, sh.B);
                    break;
                case "arc":
                    StreamGeometry g = new StreamGeometry();
                    using (StreamGeometryContext gc = g.Open())
                    {
                        gc.BeginFigure(sh.A, false, false);
                        gc.ArcTo(sh.B, new Size(Math.Abs(sh.B.X - sh.A.X), Math.Abs(sh.B.Y - sh.A.Y)), 0, false, SweepDirection.Clockwise, true, true);
                    }
                    g.Freeze();
                    dc.DrawGeometry(null, pen, g);
                    break;
                default:
                    dc.DrawRectangle(null, pen, new Rect(sh.A, sh.B));
                    break;
            }
        }

        /// <summary>A red ring on the short, its text beside it; the ring keeps 9 pixels radius.</summary>
        private void DrawShortMark(DrawingContext dc, ShortMark m)
        {
            double r = 9 / _scale;
            dc.DrawEllipse(ShortFill, new Pen(ShortBrush, 2.5 / _scale), m.Position, r, r);
            if (!string.IsNullOrEmpty(m.Text))
                DrawText(dc, m.Text, new Point(m.Position.X + r + 3 / _scale, m.Position.Y + 4 / _scale), 11 / _scale, true, false, ShortBrush, "start");
        }

        // ------------------------------------------------------------ общие помощники

        /// <summary>
        /// A net's brush: the overlay's first, then the net colour (NetColors through SvgExport),
        /// then the bus or wire colour.
        /// </summary>
        private Brush NetBrush(LocalNet net, bool bus)
        {
            Brush b = _overlay != null && net != null ? _overlay.WireBrush(this, net) : null;
            if (b != null) return b;
            return BrushOf(bus ? SvgExport.Bus : SvgExport.WireColor(_doc, net));
        }

        /// <summary>A frozen brush for an SVG colour string; null for "none".</summary>
        private Brush BrushOf(string spec)
        {
            Brush b;
            if (_brushes.TryGetValue(spec, out b)) return b;
            b = SvgParser.ResolveBrush(spec, null);
            _brushes[spec] = b;
            return b;
        }

        private static Geometry Polyline(List<Point> pts)
        {
            StreamGeometry g = new StreamGeometry();
            if (pts.Count > 0)
                using (StreamGeometryContext gc = g.Open())
                {
                    gc.BeginFigure(pts[0], false, false);
                    gc.PolyLineTo(pts.GetRange(1, pts.Count - 1), true, true);
                }
            g.Freeze();
            return g;
        }

        /// <summary>Text in the view's face at its current DPI (also used by the overlay for its labels).</summary>
        internal FormattedText Formatted(string text, double size, bool bold, bool italic, Brush brush)
        {
            Typeface face = new Typeface(Face, italic ? FontStyles.Italic : FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            return new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, size, brush, _dpi);
        }

        /// <summary>
        /// Text with its baseline at <paramref name="baseline"/>, anchored as in SVG: "start",
        /// "middle" or "end" of the text at the point.
        /// </summary>
        private void DrawText(DrawingContext dc, string text, Point baseline, double size, bool bold, bool italic, Brush brush, string anchor)
        {
            if (string.IsNullOrEmpty(text) || size <= 0) return;
            FormattedText ft = Formatted(text, size, bold, italic, brush);
            double dx = anchor == "middle" ? -ft.Width / 2 : anchor == "end" ? -ft.Width : 0;
            dc.DrawText(ft, new Point(baseline.X + dx, baseline.Y - ft.Baseline));
        }

        // ------------------------------------------------------------ мышь

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (_overlay != null && _overlay.MouseDown(this, ToWorld(e.GetPosition(this)), e))
            {
                e.Handled = true;
                return;
            }
            if (e.ChangedButton == MouseButton.Left && EditMouseDown(e))
            {
                e.Handled = true;
                return;
            }
            _panning = true;
            _panFrom = e.GetPosition(this);
            _panOffset = _offset;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            bool taken = _overlay != null && _overlay.MouseUp(this, ToWorld(e.GetPosition(this)), e);
            if (e.ChangedButton == MouseButton.Left) EditMouseUp(e);
            if (_panning)
            {
                _panning = false;
                ReleaseMouseCapture();
            }
            if (taken) e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point p = e.GetPosition(this);
            if (_overlay != null) _overlay.MouseMove(this, ToWorld(p));
            if (_panning)
            {
                SetTransform(_scale, _panOffset + (p - _panFrom));
                return;
            }
            EditMouseMove(p);
            if (_highlightNets && _sheet != null)
            {
                // Four screen pixels of slack around the wire, whatever the zoom.
                LocalNet net = Connectivity.Of(_sheet, _lib).NetAt(ToWorld(p), 4 / _scale);
                if (!ReferenceEquals(net, _hot))
                {
                    _hot = net;
                    InvalidateVisual();
                }
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // The tool's mark and part preview follow the pointer only inside the view.
            if (_tool != EditTool.Select) InvalidateVisual();
            if (_hot != null)
            {
                _hot = null;
                InvalidateVisual();
            }
        }

        /// <summary>One wheel notch zooms by 1.2 about the pointer, between 0.05 and 50.</summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            Point p = e.GetPosition(this);
            Point world = ToWorld(p);
            e.Handled = true;
            if (_overlay != null && _overlay.MouseWheel(this, world, e.Delta)) return;
            double scale = Math.Max(0.05, Math.Min(50, _scale * Math.Pow(1.2, e.Delta / 120.0)));
            // The world point under the pointer stays under it: p = world × scale + offset.
            SetTransform(scale, new Vector(p.X - world.X * scale, p.Y - world.Y * scale));
        }
    }
}
