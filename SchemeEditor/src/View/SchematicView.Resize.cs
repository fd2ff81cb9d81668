/*
 * Resizing the shown sheet by dragging the edges of its paper with the Select tool. Near an edge
 * the pointer shows the resize cursor; a press there drags that edge (at a corner both), snapped to
 * the grid, with the new outline drawn dashed until the button is released. The paper keeps its
 * origin at the sheet's (0, 0), so moving the left or top edge shifts the whole content by as much
 * the other way (a grid multiple, so it stays on the grid); the view's offset follows, so nothing
 * moves on the screen. The resize is applied at the release and reported through SheetResized
 * with the size before and the shift, for the window to record for undo.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SchemeEditor.Model;

namespace SchemeEditor.View
{
    public sealed partial class SchematicView
    {
        /// <summary>A drag never makes the paper narrower or lower than this, in sheet units.</summary>
        private const double MinPaper = 100;

        /// <summary>Resize under way: the edges dragged, and the paper outline reached, in sheet coordinates.</summary>
        private bool _resizing, _edgeL, _edgeT, _edgeR, _edgeB;
        private Rect _paper;

        /// <summary>
        /// The shown sheet was resized by dragging its edge: the size before and the shift the
        /// content took (the sheet already has its new size and its items their new places).
        /// </summary>
        public event EventHandler<SheetResizeInfo> SheetResized;

        /// <summary>
        /// Gives a sheet a size and moves all its items, locked ones too, by a shift: a resize
        /// and, with the former size and the opposite shift, its undoing.
        /// </summary>
        public void ResizeSheet(Sheet sheet, double width, double height, Vector shift)
        {
            if (shift.X != 0 || shift.Y != 0)
                foreach (SchematicItem it in sheet.Items) it.Move(shift);
            sheet.Width = width;
            sheet.Height = height;
            sheet.ChangedAll(_lib);
            InvalidateVisual();
        }

        /// <summary>Starts dragging the paper's edges near a sheet point; false when no edge is there.</summary>
        private bool StartResize(Point world)
        {
            if (!Edges(world, out _edgeL, out _edgeT, out _edgeR, out _edgeB)) return false;
            _resizing = true;
            _paper = new Rect(0, 0, _sheet.Width, _sheet.Height);
            CaptureMouse();
            return true;
        }

        /// <summary>The dragged edges go to the snapped pointer, the paper keeping its least size.</summary>
        private void ResizeTo(Point p)
        {
            double w = _sheet.Width, h = _sheet.Height;
            double left = _edgeL ? Math.Min(p.X, w - MinPaper) : 0, right = _edgeR ? Math.Max(p.X, MinPaper) : w;
            double top = _edgeT ? Math.Min(p.Y, h - MinPaper) : 0, bottom = _edgeB ? Math.Max(p.Y, MinPaper) : h;
            _paper = new Rect(new Point(left, top), new Point(right, bottom));
            InvalidateVisual();
        }

        /// <summary>
        /// Applies the outline reached: the paper's top left corner becomes the sheet origin (the
        /// content shifts by minus that corner), the view's offset moves against the shift, and
        /// SheetResized reports the size before and the shift.
        /// </summary>
        private void EndResize()
        {
            _resizing = false;
            Sheet sheet = _sheet;
            Rect r = _paper;
            InvalidateVisual();
            if (r.X == 0 && r.Y == 0 && r.Width == sheet.Width && r.Height == sheet.Height) return;
            SheetResizeInfo info = new SheetResizeInfo(sheet.Width, sheet.Height, new Vector(-r.X, -r.Y));
            ResizeSheet(sheet, r.Width, r.Height, info.Shift);
            SetTransform(_scale, _offset - info.Shift * _scale);
            if (SheetResized != null) SheetResized(this, info);
        }

        /// <summary>
        /// Which edges of the paper pass within 4 screen pixels of a sheet point (a corner gives
        /// two); false when none does.
        /// </summary>
        private bool Edges(Point world, out bool left, out bool top, out bool right, out bool bottom)
        {
            double tol = 4 / _scale, w = _sheet.Width, h = _sheet.Height;
            bool alongX = world.X > -tol && world.X < w + tol, alongY = world.Y > -tol && world.Y < h + tol;
            left = alongY && Math.Abs(world.X) <= tol;
            right = alongY && !left && Math.Abs(world.X - w) <= tol;
            top = alongX && Math.Abs(world.Y) <= tol;
            bottom = alongX && !top && Math.Abs(world.Y - h) <= tol;
            return left || top || right || bottom;
        }

        /// <summary>
        /// The resize cursor while edges are dragged, or while the Select tool rests over one with
        /// nothing else under way; the ordinary cursor otherwise.
        /// </summary>
        private void EdgeCursor(Point world)
        {
            bool l = _edgeL, t = _edgeT, r = _edgeR, b = _edgeB;
            bool edge = _resizing || (_tool == EditTool.Select && CanEdit && !_dragging && !_banding
                && Edges(world, out l, out t, out r, out b));
            Cursor c = null;
            if (edge)
                c = (l || r) && (t || b) ? ((l && t) || (r && b) ? Cursors.SizeNWSE : Cursors.SizeNESW)
                    : l || r ? Cursors.SizeWE : Cursors.SizeNS;
            if (Cursor != c) Cursor = c;
        }

        /// <summary>The outline the paper will take, dashed, while a resize is under way.</summary>
        private void DrawResize(DrawingContext dc, Pen line)
        {
            if (!_resizing) return;
            Pen dashed = new Pen(line.Brush, line.Thickness) { DashStyle = DashStyles.Dash };
            dc.DrawRectangle(null, dashed, _paper);
        }
    }
}
