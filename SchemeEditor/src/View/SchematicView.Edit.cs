/*
 * Editing on the sheet view: the tools of EditTool worked with the left mouse button, the
 * selection, and the commands on it. Every change runs through the view's UndoStack as the model's
 * commands (AddItems, RemoveItems, MoveItems, PropertyCommand, ActionCommand), so it can be undone
 * and marks the document; the view redraws and drops vanished items from the selection after each
 * change of the stack. Points snap to the document's grid. Locked items are selected but never
 * moved, turned or deleted; a document with LockAll set takes no edit at all, and a view without an
 * undo stack only shows. The selection and a double-click on an item are offered to the window as
 * events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.View
{
    public sealed partial class SchematicView
    {
        private static readonly Brush SelectBrush = Fz(Color.FromRgb(0, 120, 215));
        private static readonly Brush SelectFill = Fz(Color.FromArgb(48, 0, 120, 215));

        private EditTool _tool;
        private SvgSymbol _placeSymbol;
        private Part _placePart;
        private UndoStack _undo;
        private readonly List<SchematicItem> _selection = new List<SchematicItem>();

        /// <summary>Pointer on the sheet, as it is and snapped to the grid.</summary>
        private Point _pointer, _mouse;
        /// <summary>Points of the wire or bus being drawn; empty while none is.</summary>
        private readonly List<Point> _points = new List<Point>();
        /// <summary>Rubber band under way, from this sheet point to the pointer.</summary>
        private bool _banding;
        private Point _bandFrom;
        /// <summary>
        /// Move under way: the items that move, the snapped point it started at, how far they have
        /// gone, the command recording it (made at the first step) and the ends of other wires
        /// that follow the items.
        /// </summary>
        private bool _dragging;
        private List<SchematicItem> _moving;
        private Point _dragFrom;
        private Vector _moved;
        private MoveItemsCommand _move;
        private List<KeyValuePair<WireItem, int>> _ends;

        /// <summary>Raised when Tool changes, also when the view itself goes back to Select (Esc).</summary>
        public event EventHandler ToolChanged;
        /// <summary>Raised whenever the selection changes.</summary>
        public event EventHandler SelectionChanged;
        /// <summary>A double-click on an item under the Select tool: the item and the sheet point clicked.</summary>
        public event Action<SchematicItem, Point> ItemDoubleClicked;

        /// <summary>The tool the left mouse button works; changing it ends the wire being drawn.</summary>
        public EditTool Tool
        {
            get { return _tool; }
            set
            {
                if (_tool == value) return;
                FinishWire();
                _tool = value;
                InvalidateVisual();
                if (ToolChanged != null) ToolChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>Symbol the Place tool puts down, every unit of it; setting it clears PlaceCatalogPart.</summary>
        public SvgSymbol PlaceSymbol
        {
            get { return _placeSymbol; }
            set { _placeSymbol = value; _placePart = null; InvalidateVisual(); }
        }

        /// <summary>
        /// Catalogue part the Place tool makes its parts from: they take its value (when it has
        /// one) and its fields. Null for the symbol's default value and no fields.
        /// </summary>
        public Part PlaceCatalogPart
        {
            get { return _placePart; }
            set { _placePart = value; }
        }

        /// <summary>
        /// Undo stack every edit runs through (its EditContext holds the document and library);
        /// null leaves the view for looking only.
        /// </summary>
        public UndoStack Undo
        {
            get { return _undo; }
            set
            {
                ResetEditing();
                if (_undo != null) _undo.Changed -= UndoChanged;
                _undo = value;
                if (_undo != null) _undo.Changed += UndoChanged;
                InvalidateVisual();
            }
        }

        /// <summary>Selected items of the shown sheet.</summary>
        public IReadOnlyList<SchematicItem> Selection { get { return _selection; } }

        /// <summary>Makes these items the selection.</summary>
        public void Select(IEnumerable<SchematicItem> items)
        {
            // Copied first, so the selection itself may be handed in.
            List<SchematicItem> list = items != null ? new List<SchematicItem>(items) : new List<SchematicItem>();
            _selection.Clear();
            _selection.AddRange(list);
            RaiseSelectionChanged();
        }

        /// <summary>Selects every item of the shown sheet.</summary>
        public void SelectAll()
        {
            if (CanEdit) Select(_sheet.Items);
        }

        /// <summary>Deletes the selected items that are not locked, as one undo step.</summary>
        public void DeleteSelection()
        {
            List<SchematicItem> gone = Editable();
            if (gone.Count == 0) return;
            _undo.BeginGroup("удаление");
            _undo.Run(new RemoveItemsCommand(_sheet, gone));
            if (gone.Exists(it => it is LabelItem lb && lb.Scope == LabelScope.Port)) SyncBlockPins(_sheet);
            _undo.EndGroup();
        }

        /// <summary>
        /// Turns each selected part, label and text by 90° about its own anchor, and a bus entry
        /// about its end on the bus; one undo step.
        /// </summary>
        public void RotateSelection()
        {
            List<SchematicItem> items = Editable();
            if (items.Count == 0) return;
            _undo.BeginGroup("поворот");
            foreach (SchematicItem it in items)
            {
                if (it is ComponentItem c) Turn(c, c.Rotation, v => c.Rotation = v);
                else if (it is LabelItem lb) Turn(lb, lb.Rotation, v => lb.Rotation = v);
                else if (it is TextItem tx) Turn(tx, tx.Rotation, v => tx.Rotation = v);
                else if (it is BusEntryItem be) Reshape(be, new Vector(-be.Size.Y, be.Size.X), "поворот");
            }
            _undo.EndGroup();
        }

        /// <summary>Mirrors each selected part, and a bus entry about its end on the bus; one undo step.</summary>
        public void MirrorSelection()
        {
            List<SchematicItem> items = Editable();
            if (items.Count == 0) return;
            _undo.BeginGroup("отражение");
            foreach (SchematicItem it in items)
            {
                if (it is ComponentItem c)
                    _undo.Run(new PropertyCommand<bool>(_sheet, c, "отражение", c.Mirrored, !c.Mirrored, v => c.Mirrored = v));
                else if (it is BusEntryItem be) Reshape(be, new Vector(-be.Size.X, be.Size.Y), "отражение");
            }
            _undo.EndGroup();
        }

        /// <summary>
        /// Gives every block of the sheet <paramref name="child"/> one pin per port label on it:
        /// the pin of a port already there keeps its side and place and takes the port's type,
        /// a new one goes below the others of its side (outputs right, the rest left), and the
        /// block grows to hold them. A block that already matches is left alone; each change is a
        /// command, so call it inside the undo group of the edit that touched the ports.
        /// <paramref name="renamed"/>, a port just renamed from <paramref name="oldName"/>, takes
        /// the pin of the old name in its place, when no other port still has that name.
        /// </summary>
        public void SyncBlockPins(Sheet child, LabelItem renamed = null, string oldName = null)
        {
            if (!CanEdit) return;
            List<LabelItem> ports = new List<LabelItem>();
            foreach (SchematicItem it in child.Items)
                if (it is LabelItem lb && lb.Scope == LabelScope.Port && lb.Text.Length > 0
                    && !ports.Exists(p => string.Equals(p.Text, lb.Text, StringComparison.CurrentCultureIgnoreCase)))
                    ports.Add(lb);
            foreach (Sheet sheet in _doc.Sheets)
                foreach (SchematicItem it in sheet.Items)
                {
                    SheetSymbolItem block = it as SheetSymbolItem;
                    if (block == null || block.SheetId != child.Id) continue;
                    List<SheetPin> pins = new List<SheetPin>();
                    double height = block.Height;
                    foreach (LabelItem port in ports)
                    {
                        SheetPin old = block.Pins.Find(p => string.Equals(p.Name, port.Text, StringComparison.CurrentCultureIgnoreCase));
                        if (old == null && port == renamed && !ports.Exists(q => string.Equals(q.Text, oldName, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            old = block.Pins.Find(p => string.Equals(p.Name, oldName, StringComparison.CurrentCultureIgnoreCase));
                            if (old != null) { old = old.Clone(); old.Name = port.Text; }
                        }
                        SheetPin pin = old != null ? old.Clone() : new SheetPin { Name = port.Text };
                        pin.Type = port.PortType;
                        if (old == null)
                        {
                            pin.Side = port.PortType == PinType.Output || port.PortType == PinType.PowerOut ? "right" : "left";
                            pin.Offset = 20;
                            foreach (SheetPin p in block.Pins) if (p.Side == pin.Side) pin.Offset = Math.Max(pin.Offset, p.Offset + 20);
                            foreach (SheetPin p in pins) if (p.Side == pin.Side) pin.Offset = Math.Max(pin.Offset, p.Offset + 20);
                        }
                        pins.Add(pin);
                        height = Math.Max(height, pin.Offset + 20);
                    }
                    if (PinsText(pins) == PinsText(block.Pins) && height == block.Height) continue;
                    List<SheetPin> before = new List<SheetPin>(block.Pins);
                    double oldHeight = block.Height;
                    Sheet at = sheet;
                    _undo.Run(new ActionCommand("выводы блока",
                        () => SetPins(at, block, pins, height), () => SetPins(at, block, before, oldHeight)));
                }
        }

        // ------------------------------------------------------------ мышь и клавиши

        /// <summary>
        /// The left button's press, worked by the tool. False when nothing can be edited here (no
        /// sheet or undo stack, or the document locked), so the press pans instead.
        /// </summary>
        private bool EditMouseDown(MouseButtonEventArgs e)
        {
            if (!CanEdit) return false;
            Focus();
            _pointer = ToWorld(e.GetPosition(this));
            _mouse = Snap(_pointer);
            Point p = _mouse;
            switch (_tool)
            {
                case EditTool.Select: SelectDown(e.ClickCount); break;
                case EditTool.Wire:
                case EditTool.Bus:
                    if (_points.Count == 0 || _points[_points.Count - 1] != p) _points.Add(p);
                    InvalidateVisual();
                    break;
                case EditTool.BusEntry:
                    // Clicked on a bus, the entry ends there; elsewhere the click is its wire end.
                    BusEntryItem be = new BusEntryItem { Id = _doc.NextId() };
                    be.Position = OnBus(p) ? p - be.Size : p;
                    _undo.Run(new AddItemsCommand(_sheet, be, "ввод в шину"));
                    break;
                case EditTool.Junction:
                    _undo.Run(new AddItemsCommand(_sheet, new JunctionItem { Id = _doc.NextId(), Position = p }, "узел"));
                    break;
                case EditTool.NoConnect:
                    _undo.Run(new AddItemsCommand(_sheet, new NoConnectItem { Id = _doc.NextId(), Position = p }, "не подключать"));
                    break;
                case EditTool.Label: PlaceLabel(p, LabelScope.Local); break;
                case EditTool.GlobalLabel: PlaceLabel(p, LabelScope.Global); break;
                case EditTool.Port: PlaceLabel(p, LabelScope.Port); break;
                case EditTool.Text:
                    TextItem tx = new TextItem { Position = p };
                    tx.Text = AskText(tx.Text);
                    if (tx.Text == null) break;
                    tx.Id = _doc.NextId();
                    _undo.Run(new AddItemsCommand(_sheet, tx, "текст"));
                    break;
                case EditTool.Place: PlacePart(p); break;
                case EditTool.SheetBlock: PlaceBlock(p); break;
            }
            return true;
        }

        /// <summary>
        /// Select tool: a double-click reports the item; Ctrl+click adds or drops an item; a press
        /// on an item selects it (keeping a selection it belongs to) and starts moving it; a press
        /// on an edge of the paper starts resizing the sheet, elsewhere on empty paper a rubber band.
        /// </summary>
        private void SelectDown(int clicks)
        {
            SchematicItem hit = HitTest(_pointer);
            if (clicks == 2)
            {
                if (hit != null && ItemDoubleClicked != null) ItemDoubleClicked(hit, _pointer);
                return;
            }
            bool add = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (hit == null)
            {
                if (!add && StartResize(_pointer)) return;
                if (!add && _selection.Count > 0) Select(null);
                _banding = true;
                _bandFrom = _pointer;
                CaptureMouse();
                return;
            }
            if (add)
            {
                if (!_selection.Remove(hit)) _selection.Add(hit);
                RaiseSelectionChanged();
                return;
            }
            if (!_selection.Contains(hit)) Select(new[] { hit });
            _moving = Editable();
            if (_moving.Count == 0) return;
            _dragging = true;
            _dragFrom = _mouse;
            _moved = new Vector();
            _move = null;
            _ends = FollowingEnds(_moving);
            // A move that never leaves its grid point leaves the group empty, and so no undo entry.
            _undo.BeginGroup("перемещение");
            CaptureMouse();
        }

        /// <summary>Pointer moves: the move steps by whole grid cells; the band, a dragged paper edge and previews follow.</summary>
        private void EditMouseMove(Point screen)
        {
            _pointer = ToWorld(screen);
            Point snapped = Snap(_pointer);
            bool moved = snapped != _mouse;
            _mouse = snapped;
            if (_resizing) ResizeTo(_mouse);
            EdgeCursor(_pointer);
            if (_dragging)
            {
                Vector d = _mouse - _dragFrom;
                if (d != _moved) MoveBy(d - _moved);
                _moved = d;
            }
            if (_banding || (moved && _tool != EditTool.Select)) InvalidateVisual();
        }

        /// <summary>The left button's release ends a move (one undo step), a rubber band (selects what lies wholly inside) or a resize.</summary>
        private void EditMouseUp(MouseButtonEventArgs e)
        {
            _pointer = ToWorld(e.GetPosition(this));
            bool gesture = _dragging || _banding || _resizing;
            if (_dragging) EndMove();
            if (_resizing) EndResize();
            if (_banding)
            {
                _banding = false;
                Rect band = new Rect(_bandFrom, _pointer);
                List<SchematicItem> inside = new List<SchematicItem>(_selection);
                foreach (SchematicItem it in _sheet.Index(_lib).Query(band))
                    if (band.Contains(ItemBounds.Of(it, _lib)) && !inside.Contains(it)) inside.Add(it);
                Select(inside);
                InvalidateVisual();
            }
            if (gesture) ReleaseMouseCapture();
        }

        /// <summary>A move, band or resize cut short (the capture went elsewhere) ends where it stands.</summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            if (_dragging) EndMove();
            if (_resizing) EndResize();
            if (_banding)
            {
                _banding = false;
                InvalidateVisual();
            }
        }

        /// <summary>The second press of a double-click ends the wire being drawn, before the window sees it.</summary>
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            if (e.ClickCount == 2 && _points.Count > 0)
            {
                FinishWire();
                e.Handled = true;
            }
        }

        /// <summary>Esc ends the wire being drawn, else goes back to the Select tool, else clears the selection.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key != Key.Escape) return;
            if (_points.Count > 0) FinishWire();
            else if (_tool != EditTool.Select) Tool = EditTool.Select;
            else if (_selection.Count > 0) Select(null);
            e.Handled = true;
        }

        // ------------------------------------------------------------ отрисовка

        /// <summary>
        /// Selection (wires with a halo, other items with their box), the rubber band, the wire
        /// being drawn up to the pointer, and under the pointer the part to place or a small cross
        /// at the snapped point; in sheet coordinates.
        /// </summary>
        private void DrawEditing(DrawingContext dc)
        {
            Pen line = new Pen(SelectBrush, 1.5 / _scale);
            foreach (SchematicItem it in _selection)
            {
                if (it is WireItem w) dc.DrawGeometry(null, FzPen(SelectFill, 10), Polyline(w.Points));
                else dc.DrawRectangle(SelectFill, line, ItemBounds.Of(it, _lib));
            }
            if (_banding) dc.DrawRectangle(SelectFill, line, new Rect(_bandFrom, _pointer));
            DrawResize(dc, line);
            if (_points.Count > 0)
            {
                List<Point> pts = new List<Point>(_points) { _mouse };
                bool bus = _tool == EditTool.Bus;
                dc.DrawGeometry(null, FzPen(BrushOf(bus ? SvgExport.Bus : SvgExport.Wire), bus ? 4 : 2), Polyline(pts));
            }
            if (_tool == EditTool.Select || !IsMouseOver || !CanEdit) return;
            if (_tool == EditTool.Place && _placeSymbol != null)
            {
                dc.PushOpacity(0.5);
                foreach (ComponentItem unit in Units(_placeSymbol, _mouse, 0, _placeSymbol.Prefix + "?")) DrawComponent(dc, unit);
                dc.Pop();
                return;
            }
            double r = 5 / _scale;
            dc.DrawLine(line, new Point(_mouse.X - r, _mouse.Y), new Point(_mouse.X + r, _mouse.Y));
            dc.DrawLine(line, new Point(_mouse.X, _mouse.Y - r), new Point(_mouse.X, _mouse.Y + r));
        }

        // ------------------------------------------------------------ помощники

        /// <summary>Edits are taken only with a sheet, an undo stack and a document not locked whole.</summary>
        private bool CanEdit
        {
            get { return _sheet != null && _doc != null && _undo != null && !_doc.LockAll; }
        }

        /// <summary>The selected items an edit may touch: none while nothing can be edited, never a locked one.</summary>
        private List<SchematicItem> Editable()
        {
            List<SchematicItem> items = new List<SchematicItem>();
            if (CanEdit)
                foreach (SchematicItem it in _selection) if (!it.Locked) items.Add(it);
            return items;
        }

        /// <summary>Sheet point on the nearest grid crossing.</summary>
        private Point Snap(Point w)
        {
            double g = _doc != null ? _doc.Grid : 0;
            return g > 0 ? new Point(Math.Round(w.X / g) * g, Math.Round(w.Y / g) * g) : w;
        }

        /// <summary>
        /// Before the sheet, document or undo stack is replaced: the selection, the wire being drawn
        /// and a gesture under way are dropped (a move already made stays, as its undo step).
        /// </summary>
        private void ResetEditing()
        {
            if (_dragging) EndMove();
            _banding = _resizing = false;
            _points.Clear();
            if (_selection.Count > 0) Select(null);
        }

        private void RaiseSelectionChanged()
        {
            InvalidateVisual();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        /// <summary>After each change of the undo stack: items no longer on the sheet leave the selection, and the view redraws.</summary>
        private void UndoChanged(object sender, EventArgs e)
        {
            if (_sheet != null && _selection.RemoveAll(it => !_sheet.Items.Contains(it)) > 0) RaiseSelectionChanged();
            InvalidateVisual();
        }

        /// <summary>
        /// The item under a sheet point, within 4 screen pixels, among those the sheet's spatial
        /// index finds there: wires, bus entries and drawn lines only where they run, the others
        /// by their box; of several, the one with the smallest box, wires last.
        /// </summary>
        private SchematicItem HitTest(Point world)
        {
            double tol = 4 / _scale;
            SchematicItem best = null;
            double bestArea = double.MaxValue;
            foreach (SchematicItem it in _sheet.Index(_lib).QueryPoint(world, tol))
            {
                Rect box = ItemBounds.Of(it, _lib);
                double area = box.Width * box.Height;
                if (it is WireItem w)
                {
                    if (!Placement.OnPolyline(world, w.Points, tol)) continue;
                    area = double.MaxValue / 2;
                }
                else if (it is BusEntryItem be && !Placement.OnPolyline(world, new[] { be.Position, be.End }, tol)) continue;
                else if (it is ShapeItem sh && sh.Form != "arc")
                {
                    Point[] outline = sh.Form == "line" ? new[] { sh.A, sh.B }
                        : new[] { sh.A, new Point(sh.B.X, sh.A.Y), sh.B, new Point(sh.A.X, sh.B.Y), sh.A };
                    if (!Placement.OnPolyline(world, outline, tol)) continue;
                }
                if (area < bestArea)
                {
                    best = it;
                    bestArea = area;
                }
            }
            return best;
        }

        /// <summary>True when a bus of the shown sheet runs through the point.</summary>
        private bool OnBus(Point p)
        {
            foreach (SchematicItem it in _sheet.Items)
                if (it is WireItem w && w.WireKind == WireKind.Bus && Placement.OnPolyline(p, w.Points, Connectivity.Eps)) return true;
            return false;
        }

        /// <summary>One move step: items, following wire ends and the recording command go on together.</summary>
        private void MoveBy(Vector step)
        {
            foreach (SchematicItem it in _moving)
            {
                it.Move(step);
                _sheet.Changed(it, _lib);
            }
            if (_move == null) _move = new MoveItemsCommand(_sheet, _moving, step);
            else _move.Accumulate(step);
            ShiftEnds(_sheet, _ends, step);
            InvalidateVisual();
        }

        /// <summary>Records the move made (the items, then the wire ends that followed) and closes its undo group.</summary>
        private void EndMove()
        {
            _dragging = false;
            if (_move != null)
            {
                _undo.PushApplied(_move);
                if (_ends.Count > 0)
                {
                    List<KeyValuePair<WireItem, int>> ends = _ends;
                    Sheet sheet = _sheet;
                    Vector d = _moved;
                    _undo.PushApplied(new ActionCommand("перемещение", () => ShiftEnds(sheet, ends, d), () => ShiftEnds(sheet, ends, -d)));
                }
            }
            _move = null;
            _undo.EndGroup();
        }

        /// <summary>
        /// End points of the sheet's other wires that touch a connection point of the moving
        /// items (a pin, a wire point, a label, junction or no-connect mark, a bus entry's ends, a
        /// block's pins); they follow the move. Locked wires stay.
        /// </summary>
        private List<KeyValuePair<WireItem, int>> FollowingEnds(List<SchematicItem> moving)
        {
            List<Point> joints = new List<Point>();
            foreach (SchematicItem it in moving)
            {
                if (it is ComponentItem c)
                    foreach (PlacedPin pin in Placement.Pins(c, _lib != null ? _lib.Get(c.SymbolId) : null)) joints.Add(pin.Position);
                else if (it is WireItem w) joints.AddRange(w.Points);
                else if (it is BusEntryItem be) { joints.Add(be.Position); joints.Add(be.End); }
                else if (it is JunctionItem jn) joints.Add(jn.Position);
                else if (it is LabelItem lb) joints.Add(lb.Position);
                else if (it is NoConnectItem nc) joints.Add(nc.Position);
                else if (it is SheetSymbolItem ss) foreach (SheetPin pin in ss.Pins) joints.Add(ss.PinPoint(pin));
            }
            List<KeyValuePair<WireItem, int>> ends = new List<KeyValuePair<WireItem, int>>();
            foreach (SchematicItem it in _sheet.Items)
            {
                WireItem w = it as WireItem;
                if (w == null || w.Locked || w.Points.Count < 2 || moving.Contains(w)) continue;
                foreach (int i in new[] { 0, w.Points.Count - 1 })
                    if (joints.Exists(j => Placement.Near(j, w.Points[i], Connectivity.Eps))) ends.Add(new KeyValuePair<WireItem, int>(w, i));
            }
            return ends;
        }

        private void ShiftEnds(Sheet sheet, List<KeyValuePair<WireItem, int>> ends, Vector d)
        {
            foreach (KeyValuePair<WireItem, int> end in ends)
            {
                end.Key.Points[end.Value] += d;
                sheet.Changed(end.Key, _lib);
            }
        }

        /// <summary>Adds the wire or bus drawn so far, when it has two points, and starts afresh.</summary>
        private void FinishWire()
        {
            if (_points.Count >= 2 && CanEdit)
            {
                WireItem w = new WireItem { Id = _doc.NextId(), WireKind = _tool == EditTool.Bus ? WireKind.Bus : WireKind.Wire };
                w.Points.AddRange(_points);
                _undo.Run(new AddItemsCommand(_sheet, w, w.WireKind == WireKind.Bus ? "шина" : "провод"));
            }
            _points.Clear();
            InvalidateVisual();
        }

        /// <summary>
        /// A net label, global label or sheet port at the point, its name asked for; a port also
        /// asks its type (by the codes Placement.ParsePinType reads) and brings the blocks of this
        /// sheet a pin for it in the same undo step.
        /// </summary>
        private void PlaceLabel(Point p, LabelScope scope)
        {
            LabelItem lb = new LabelItem { Position = p, Scope = scope };
            string title = scope == LabelScope.Local ? "метка" : scope == LabelScope.Global ? "глобальная метка" : "порт";
            string text = Dialogs.Prompt(scope == LabelScope.Port ? "Новый порт" : "Новая " + title, "Имя цепи:", lb.Text);
            if (string.IsNullOrEmpty(text)) return;
            lb.Text = text;
            if (scope == LabelScope.Port)
            {
                string caption = "Тип порта:";
                foreach (string code in new[] { "in", "out", "io", "tri", "oc", "pwr", "pwrout", "nc", "pas" })
                    caption += "\n" + code + " — " + Placement.PinTypeName(Placement.ParsePinType(code));
                string type = Dialogs.Prompt("Новый порт", caption, "io");
                if (type == null) return;
                lb.PortType = Placement.ParsePinType(type);
            }
            lb.Id = _doc.NextId();
            _undo.BeginGroup(title);
            _undo.Run(new AddItemsCommand(_sheet, lb, title));
            if (scope == LabelScope.Port) SyncBlockPins(_sheet);
            _undo.EndGroup();
        }

        /// <summary>
        /// A sheet text asked for in a multiline prompt, with "\n" line ends (the box may hand back
        /// Windows ones); null when the prompt is cancelled or left empty.
        /// </summary>
        internal static string AskText(string text)
        {
            string typed = Dialogs.Prompt("Текст", "Текст на листе:", text, true);
            return string.IsNullOrEmpty(typed) ? null : typed.Replace("\r\n", "\n");
        }

        /// <summary>Every unit of PlaceSymbol at the point, side by side, one Id and one new designator.</summary>
        private void PlacePart(Point p)
        {
            SvgSymbol sym = _placeSymbol;
            if (sym == null) return;
            int id = _doc.NextId();
            string designator = NextDesignator(sym, id);
            _undo.Run(new AddItemsCommand(_sheet, Units(sym, p, id, designator), "деталь " + designator));
        }

        /// <summary>
        /// The units 1…UnitCount of a part, unit n placed n − 1 unit widths (plus two grid steps
        /// each) right of the point; with the value and fields of PlaceCatalogPart when one is set.
        /// </summary>
        private List<SchematicItem> Units(SvgSymbol sym, Point p, int id, string designator)
        {
            double g = _doc.Grid > 0 ? _doc.Grid : 10;
            double step = (Math.Ceiling(sym.UnitBounds(1).Width / g) + 2) * g;
            List<SchematicItem> units = new List<SchematicItem>();
            for (int u = 1; u <= Math.Max(1, sym.UnitCount); u++)
                units.Add(new ComponentItem
                {
                    Id = id, SymbolId = sym.Id, Unit = u, Position = p + new Vector((u - 1) * step, 0),
                    Designator = designator, Value = sym.DefaultValue
                });
            if (_placePart != null)
                foreach (ComponentItem c in units)
                {
                    if (!string.IsNullOrEmpty(_placePart.Value)) c.Value = _placePart.Value;
                    foreach (KeyValuePair<string, string> f in _placePart.Fields()) c.Fields[f.Key] = f.Value;
                }
            return units;
        }

        /// <summary>
        /// The designator DesignBuilder.Annotate gives a new part of the symbol: its prefix and the
        /// number after the highest one the document has for it. Annotate runs on a scratch
        /// document holding the designators, with the new part first in its order, so the
        /// document itself is not touched.
        /// </summary>
        private string NextDesignator(SvgSymbol sym, int id)
        {
            SchematicDocument scratch = new SchematicDocument();
            ComponentItem part = new ComponentItem { Id = id, SymbolId = sym.Id, Position = new Point(-1e9, -1e9) };
            scratch.RootSheet.Items.Add(part);
            foreach (Sheet s in _doc.Sheets)
                foreach (SchematicItem it in s.Items)
                    if (it is ComponentItem c && !string.IsNullOrEmpty(c.Designator))
                        scratch.RootSheet.Items.Add(new ComponentItem { Id = c.Id, Designator = c.Designator });
            DesignBuilder.Annotate(scratch, _lib, false);
            return part.Designator;
        }

        /// <summary>
        /// A new sheet, its name asked for, and a block for it with its top left corner at the
        /// point and the next free designator A1, A2…; one undo step. The new sheet has no ports
        /// yet: the block gets its pins as ports are placed on that sheet (SyncBlockPins).
        /// </summary>
        private void PlaceBlock(Point p)
        {
            SchematicDocument doc = _doc;
            string name = Dialogs.Prompt("Новый блок", "Имя вложенного листа:", "Лист " + (doc.Sheets.Count + 1));
            if (string.IsNullOrEmpty(name)) return;
            Sheet child = new Sheet { Id = doc.NextSheetId(), Name = name };
            int n = 1;
            while (BlockNamed(doc, "A" + n)) n++;
            SheetSymbolItem block = new SheetSymbolItem { Id = doc.NextId(), Position = p, SheetId = child.Id, Designator = "A" + n };
            _undo.BeginGroup("блок листа");
            _undo.Run(new ActionCommand("лист", () => doc.Sheets.Add(child), () => doc.Sheets.Remove(child)));
            _undo.Run(new AddItemsCommand(_sheet, block, "блок листа"));
            _undo.EndGroup();
        }

        private static bool BlockNamed(SchematicDocument doc, string designator)
        {
            foreach (Sheet s in doc.Sheets)
                foreach (SchematicItem it in s.Items)
                    if (it is SheetSymbolItem b && b.Designator == designator) return true;
            return false;
        }

        private void Turn(SchematicItem it, double from, Action<double> set)
        {
            _undo.Run(new PropertyCommand<double>(_sheet, it, "поворот", from, (from + 90) % 360, set));
        }

        /// <summary>A bus entry's new direction, its end on the bus staying where it is.</summary>
        private void Reshape(BusEntryItem be, Vector size, string title)
        {
            Point end = be.End;
            _undo.Run(new PropertyCommand<Vector>(_sheet, be, title, be.Size, size, v => { be.Size = v; be.Position = end - v; }));
        }

        private void SetPins(Sheet sheet, SheetSymbolItem block, List<SheetPin> pins, double height)
        {
            block.Pins.Clear();
            block.Pins.AddRange(pins);
            block.Height = height;
            sheet.Changed(block, _lib);
        }

        private static string PinsText(List<SheetPin> pins)
        {
            string s = "";
            foreach (SheetPin p in pins) s += p.Name + "\u0001" + p.Type + "\u0001" + p.Side + "\u0001" + p.Offset + "\u0002";
            return s;
        }
    }
}
