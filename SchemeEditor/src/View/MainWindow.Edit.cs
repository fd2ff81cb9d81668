/*
 * Editing in the main window: the «Правка» menu (undo and redo titled by the undo stack, delete,
 * rotate, mirror, select all), a tool bar choosing the view's editing tool, the library browser
 * whose chosen symbol the Place tool puts down, and the keys for all of them. The keys are taken
 * from the window unless a text box, the library browser or the properties panel has them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SchemeEditor.View
{
    public sealed partial class MainWindow
    {
        /// <summary>The tools in tool bar order, with their button text and key.</summary>
        private static readonly (EditTool Tool, string Name, Key Key)[] ToolKeys =
        {
            (EditTool.Select, "Выбор", Key.S), (EditTool.Wire, "Провод", Key.W), (EditTool.Bus, "Шина", Key.B),
            (EditTool.BusEntry, "Ввод в шину", Key.E), (EditTool.Junction, "Узел", Key.J),
            (EditTool.NoConnect, "Не подключать", Key.N), (EditTool.Label, "Метка", Key.L),
            (EditTool.GlobalLabel, "Глоб. метка", Key.G), (EditTool.Port, "Порт", Key.P), (EditTool.Text, "Текст", Key.T),
            (EditTool.Place, "Деталь", Key.A), (EditTool.SheetBlock, "Блок листа", Key.H)
        };

        private readonly MenuItem _editMenu = new MenuItem { Header = "_Правка" };
        private MenuItem _undoItem, _redoItem;
        private LibraryBrowser _browser;

        /// <summary>Правка menu after the File menu, the tool bar, the library browser on the left, and the keys.</summary>
        private void BuildEdit()
        {
            _undoItem = Item("", () => _undo.Undo());
            _undoItem.InputGestureText = "Ctrl+Z";
            _redoItem = Item("", () => _undo.Redo());
            _redoItem.InputGestureText = "Ctrl+Y";
            _editMenu.Items.Add(_undoItem);
            _editMenu.Items.Add(_redoItem);
            _editMenu.Items.Add(new Separator());
            _editMenu.Items.Add(Gesture(Item("_Удалить", _view.DeleteSelection), "Del"));
            _editMenu.Items.Add(Gesture(Item("_Повернуть", _view.RotateSelection), "R"));
            _editMenu.Items.Add(Gesture(Item("_Отразить", _view.MirrorSelection), "M"));
            _editMenu.Items.Add(new Separator());
            _editMenu.Items.Add(Gesture(Item("Выделить _всё", _view.SelectAll), "Ctrl+A"));
            _editMenu.SubmenuOpened += (sender, args) => UpdateUndoItems();
            _menu.Items.Insert(_menu.Items.IndexOf(_fileMenu) + 1, _editMenu);

            ToolBar bar = new ToolBar();
            foreach (var t in ToolKeys)
            {
                EditTool tool = t.Tool;
                RadioButton b = new RadioButton
                {
                    Content = t.Name, Tag = tool, GroupName = "tools", IsChecked = tool == _view.Tool,
                    ToolTip = t.Name + " (" + t.Key + ")"
                };
                b.Checked += (sender, args) => _view.Tool = tool;
                bar.Items.Add(b);
            }
            _tools.ToolBars.Add(bar);
            // The view also changes its tool itself (Esc back to Select).
            _view.ToolChanged += (sender, args) =>
            {
                foreach (object o in bar.Items)
                    if (o is RadioButton b && (EditTool)b.Tag == _view.Tool) b.IsChecked = true;
            };

            _browser = new LibraryBrowser(_lib);
            _browser.SymbolChosen += sym =>
            {
                _view.PlaceSymbol = sym;
                if (sym != null) _view.Tool = EditTool.Place;
            };
            _left.Children.Add(_browser);

            KeyDown += EditKeyDown;
        }

        private static MenuItem Gesture(MenuItem m, string keys)
        {
            m.InputGestureText = keys;
            return m;
        }

        /// <summary>Undo and Redo name the step they would take, and are off when there is none.</summary>
        private void UpdateUndoItems()
        {
            _undoItem.Header = "_Отменить" + (_undo.CanUndo ? ": " + _undo.UndoTitle.Replace("_", "__") : "");
            _undoItem.IsEnabled = _undo.CanUndo;
            _redoItem.Header = "_Повторить" + (_undo.CanRedo ? ": " + _undo.RedoTitle.Replace("_", "__") : "");
            _redoItem.IsEnabled = _undo.CanRedo;
        }

        /// <summary>
        /// Ctrl+Z, Ctrl+Y and Ctrl+A anywhere a text box does not take them first; Del, R, M and
        /// the tool letters only outside text boxes, the library browser and the properties panel.
        /// </summary>
        private void EditKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.Z) _undo.Undo();
                else if (e.Key == Key.Y) _undo.Redo();
                else if (e.Key == Key.A) _view.SelectAll();
                else return;
                e.Handled = true;
                return;
            }
            if (Keyboard.Modifiers != ModifierKeys.None || e.OriginalSource is TextBoxBase || _browser.IsKeyboardFocusWithin
                || _props.IsKeyboardFocusWithin) return;
            if (e.Key == Key.Delete) _view.DeleteSelection();
            else if (e.Key == Key.R) _view.RotateSelection();
            else if (e.Key == Key.M) _view.MirrorSelection();
            else
            {
                int i = Array.FindIndex(ToolKeys, t => t.Key == e.Key);
                if (i < 0) return;
                _view.Tool = ToolKeys[i].Tool;
            }
            e.Handled = true;
        }

        /// <summary>After an undo or redo took the shown sheet out of the document (a new block's sheet), the root sheet is shown.</summary>
        private void KeepShownSheet()
        {
            if (!_doc.Sheets.Contains(_view.Sheet)) ShowSheet(_doc.RootSheet);
        }
    }
}
