/*
 * Properties on the main window: the panel of the selected part at the top of the right-hand area
 * (while a bench runs, its panel takes the room under it), the double-click that renames a label
 * (a port's blocks keep their pins in step) or edits a text, or a part's designator or value, in a
 * prompt, the undo record of a sheet resized by dragging its edge, and the placing of a part chosen
 * in the parts catalogue with its value and fields. A double-click on a sheet block opens its sheet
 * through OpenBlockAt before the view sees it. Every change runs through the document's undo stack.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.View
{
    public sealed partial class MainWindow
    {
        private PropertiesPanel _props;

        /// <summary>The properties panel in the right-hand area, the view's double-click and sheet resize.</summary>
        private void BuildProps()
        {
            _props = new PropertiesPanel(_view);
            DockPanel.SetDock(_props, Dock.Top);
            // First, so that a panel docked later (the bench's) fills the room under it.
            _right.Children.Insert(0, _props);
            _view.ItemDoubleClicked += EditItemText;
            _view.SheetResized += RecordSheetResize;
        }

        /// <summary>
        /// A double-click on a label or a text edits it in a prompt; on a part, its designator or
        /// value when the point is on that label. Locked items stay as they are.
        /// </summary>
        private void EditItemText(SchematicItem item, Point world)
        {
            if (_doc.LockAll || item.Locked) return;
            Sheet sheet = _view.Sheet;
            if (item is LabelItem lb) RenameLabel(sheet, lb);
            else if (item is TextItem tx)
            {
                string text = SchematicView.AskText(tx.Text);
                if (text != null && text != tx.Text) _undo.Run(new PropertyCommand<string>(sheet, tx, "текст", tx.Text, text, v => tx.Text = v));
            }
            else if (item is ComponentItem c) EditPartLabel(c, world);
        }

        /// <summary>
        /// A label's new name; for a port the blocks of its sheet rename its pin in place (same
        /// side and offset, so a wire on it stays connected) in the same undo step (SyncBlockPins).
        /// </summary>
        private void RenameLabel(Sheet sheet, LabelItem lb)
        {
            string what = lb.Scope == LabelScope.Local ? "метки" : lb.Scope == LabelScope.Global ? "глобальной метки" : "порта";
            string text = Dialogs.Prompt("Имя " + what, "Имя цепи:", lb.Text);
            if (string.IsNullOrEmpty(text) || text == lb.Text) return;
            string oldName = lb.Text;
            _undo.BeginGroup("имя " + what);
            _undo.Run(new PropertyCommand<string>(sheet, lb, "имя " + what, lb.Text, text, v => lb.Text = v));
            if (lb.Scope == LabelScope.Port) _view.SyncBlockPins(sheet, lb, oldName);
            _undo.EndGroup();
        }

        /// <summary>The part's designator or value, whichever label is shown at the point (Placement.LabelSpots), edited in a prompt.</summary>
        private void EditPartLabel(ComponentItem c, Point world)
        {
            SvgSymbol sym = _lib.Get(c.SymbolId);
            Point des, val;
            Placement.LabelSpots(c, sym, out des, out val);
            if (c.ShowDesignator && OnLabel(world, des, c.UnitDesignator(sym != null ? sym.UnitCount : 1)))
            {
                string text = Dialogs.Prompt("Обозначение", "Обозначение детали:", c.Designator);
                _props.SetDesignator(c, text);
            }
            else if (c.ShowValue && OnLabel(world, val, c.Value))
            {
                string text = Dialogs.Prompt("Номинал", "Номинал детали:", c.Value);
                _props.SetValue(c, text);
            }
        }

        /// <summary>
        /// True when a sheet point lies on a part's label centred at its spot: 18 units high and 48
        /// wide, as Placement.BoundsOf keeps room for it, and wider for a long text.
        /// </summary>
        private static bool OnLabel(Point world, Point spot, string text)
        {
            double half = Math.Max(24, (text ?? "").Length * 4);
            return Math.Abs(world.X - spot.X) <= half && Math.Abs(world.Y - spot.Y) <= 9;
        }

        /// <summary>
        /// Records the resize the view has made (size before, content shift) as one undo step
        /// that sets the size after or before and shifts the content again or back.
        /// </summary>
        private void RecordSheetResize(object sender, SheetResizeInfo e)
        {
            Sheet sheet = _view.Sheet;
            double width = sheet.Width, height = sheet.Height, oldWidth = e.OldWidth, oldHeight = e.OldHeight;
            Vector shift = e.Shift;
            _undo.PushApplied(new ActionCommand("размер листа",
                () => _view.ResizeSheet(sheet, width, height, shift),
                () => _view.ResizeSheet(sheet, oldWidth, oldHeight, -shift)));
        }

        /// <summary>
        /// A part chosen in the parts catalogue goes to the Place tool: its symbol, with its value
        /// and fields for each part put down.
        /// </summary>
        private void PlaceCatalogPart(Part part)
        {
            SvgSymbol sym = _lib.Get(part.Symbol);
            if (sym == null)
            {
                MessageBox.Show(this, "Символа «" + part.Symbol + "» нет в библиотеке.", "Каталог деталей",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _view.PlaceSymbol = sym;
            _view.PlaceCatalogPart = part;
            _view.Tool = EditTool.Place;
        }
    }
}
