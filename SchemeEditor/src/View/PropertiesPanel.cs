/*
 * The properties of the part selected on the sheet, as a side panel: its designator, its value
 * (typed, or one of the values the kits hold for its symbol, KitValues, with the kit's description
 * and stock), whether the designator and the value are shown, which unit of its symbol the item
 * is, and its fields (a field emptied is dropped; «Добавить поле…» asks a name and a value). The
 * panel follows the view's selection and shows only while one part alone is selected; it reads the
 * part anew after each change of the view's undo stack. Each change runs through that undo stack
 * as PropertyCommands, one undo step: designator, value and fields belong to the whole part, so
 * they change on every unit sharing its Id, on any sheet; the two switches and the unit are the
 * selected item's own. A locked part, or a document locked whole, is shown but not changed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.View
{
    /// <summary>Свойства выбранной детали: обозначение, номинал, показ надписей, секция и поля.</summary>
    public sealed class PropertiesPanel : ScrollViewer
    {
        private readonly SchematicView _view;
        /// <summary>The undo stack listened to: the view's, taken anew whenever the selection changes.</summary>
        private UndoStack _undo;
        /// <summary>The part shown (the selected item); null while the panel is hidden.</summary>
        private ComponentItem _part;
        /// <summary>Set while the controls are filled from the part, so that their events change nothing.</summary>
        private bool _filling;
        /// <summary>Names of the fields the rows were built for; the rows are built anew only when they change.</summary>
        private string _fieldNames;
        private readonly List<TextBox> _fieldBoxes = new List<TextBox>();

        private readonly TextBlock _title = new TextBlock { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        private readonly StackPanel _edit = new StackPanel();
        private readonly TextBox _designator = new TextBox();
        private readonly ComboBox _value = new ComboBox { IsEditable = true, IsTextSearchEnabled = false };
        private readonly TextBlock _kit = new TextBlock { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
        private readonly CheckBox _showDesignator = new CheckBox { Content = "Показывать обозначение", Margin = new Thickness(0, 6, 0, 0) };
        private readonly CheckBox _showValue = new CheckBox { Content = "Показывать номинал", Margin = new Thickness(0, 4, 0, 0) };
        private readonly ComboBox _unit = new ComboBox();
        private readonly Grid _fields = new Grid();

        public PropertiesPanel(SchematicView view)
        {
            _view = view;
            Width = 260;
            MaxHeight = 420;
            VerticalAlignment = VerticalAlignment.Top;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Visibility = Visibility.Collapsed;

            Button add = new Button { Content = "Добавить поле…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
            _fields.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _edit.Children.Add(Caption("Обозначение:"));
            _edit.Children.Add(_designator);
            _edit.Children.Add(Caption("Номинал:"));
            _edit.Children.Add(_value);
            _edit.Children.Add(_kit);
            _edit.Children.Add(_showDesignator);
            _edit.Children.Add(_showValue);
            _edit.Children.Add(Caption("Секция:"));
            _edit.Children.Add(_unit);
            _edit.Children.Add(Caption("Поля:"));
            _edit.Children.Add(_fields);
            _edit.Children.Add(add);
            StackPanel stack = new StackPanel { Margin = new Thickness(6) };
            stack.Children.Add(_title);
            stack.Children.Add(_edit);
            Content = stack;

            // Typed texts are taken on Enter and when the box is left.
            _designator.KeyDown += (sender, args) => { if (args.Key == Key.Enter) SetDesignator(_part, _designator.Text); };
            _designator.LostKeyboardFocus += (sender, args) => SetDesignator(_part, _designator.Text);
            _value.KeyDown += (sender, args) => { if (args.Key == Key.Enter) SetValue(_part, _value.Text); };
            _value.IsKeyboardFocusWithinChanged += (sender, args) => { if (!_value.IsKeyboardFocusWithin) SetValue(_part, _value.Text); };
            _value.SelectionChanged += (sender, args) =>
            {
                KitItem k = _value.SelectedItem as KitItem;
                if (!_filling && k != null) SetValue(_part, k.Value);
            };
            _showDesignator.Click += (sender, args) => Change(c => new PropertyCommand<bool>(_view.Sheet, c, "показ обозначения",
                c.ShowDesignator, _showDesignator.IsChecked == true, v => c.ShowDesignator = v));
            _showValue.Click += (sender, args) => Change(c => new PropertyCommand<bool>(_view.Sheet, c, "показ номинала",
                c.ShowValue, _showValue.IsChecked == true, v => c.ShowValue = v));
            _unit.SelectionChanged += (sender, args) =>
            {
                int unit = _unit.SelectedIndex + 1;
                if (!_filling && unit > 0 && _part != null && unit != _part.Unit)
                    Change(c => new PropertyCommand<int>(_view.Sheet, c, "секция", c.Unit, unit, v => c.Unit = v));
            };
            add.Click += (sender, args) => AddField();
            view.SelectionChanged += (sender, args) => Follow();
        }

        /// <summary>Gives every unit of the part this designator (trimmed); one undo step.</summary>
        public void SetDesignator(ComponentItem c, string text)
        {
            SetOnUnits(c, "обозначение", u => u.Designator, (u, v) => u.Designator = v, text);
        }

        /// <summary>Gives every unit of the part this value (trimmed); one undo step.</summary>
        public void SetValue(ComponentItem c, string text)
        {
            SetOnUnits(c, "номинал", u => u.Value, (u, v) => u.Value = v, text);
        }

        /// <summary>Sets a field on every unit of the part; an empty value removes it. One undo step.</summary>
        private void SetField(ComponentItem c, string name, string text)
        {
            SetOnUnits(c, "поле «" + name + "»",
                u => { string v; return u.Fields.TryGetValue(name, out v) ? v : ""; },
                (u, v) => { if (v.Length == 0) u.Fields.Remove(name); else u.Fields[name] = v; }, text);
        }

        /// <summary>
        /// One text of a part set on each of its units (the items with its Id, on every sheet)
        /// that has another and is not locked, as a PropertyCommand each, grouped into one undo
        /// step; nothing when the part may not be changed or nothing differs.
        /// </summary>
        private void SetOnUnits(ComponentItem c, string title, Func<ComponentItem, string> get, Action<ComponentItem, string> set, string text)
        {
            if (c == null || text == null || !Editable(c)) return;
            text = text.Trim();
            UndoStack undo = _view.Undo;
            undo.BeginGroup(title);
            foreach (Sheet sheet in _view.Document.Sheets)
                foreach (SchematicItem it in sheet.Items)
                {
                    ComponentItem u = it as ComponentItem;
                    if (u == null || u.Id != c.Id || u.Locked || get(u) == text) continue;
                    undo.Run(new PropertyCommand<string>(sheet, u, title, get(u), text, v => set(u, v)));
                }
            undo.EndGroup();
        }

        /// <summary>Runs a change of the shown part (an item of the shown sheet) through the undo stack, when it may be changed.</summary>
        private void Change(Func<ComponentItem, IEditCommand> make)
        {
            ComponentItem c = _part;
            if (c != null && Editable(c)) _view.Undo.Run(make(c));
        }

        /// <summary>A part may be changed while the view has an undo stack, it is not locked and the document is not locked whole.</summary>
        private bool Editable(ComponentItem c)
        {
            return _view.Undo != null && _view.Document != null && !_view.Document.LockAll && !c.Locked;
        }

        /// <summary>Asks a field's name and value and sets it on the part (a field of that name gets the new value).</summary>
        private void AddField()
        {
            ComponentItem c = _part;
            if (c == null || !Editable(c)) return;
            string name = Dialogs.Prompt("Новое поле", "Имя поля:", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            string old;
            c.Fields.TryGetValue(name, out old);
            string value = Dialogs.Prompt("Новое поле", "Значение поля «" + name + "»:", old);
            if (!string.IsNullOrWhiteSpace(value)) SetField(c, name, value);
        }

        /// <summary>The selection changed: listen to the view's undo stack as it is now, and show the selected part.</summary>
        private void Follow()
        {
            if (!ReferenceEquals(_undo, _view.Undo))
            {
                if (_undo != null) _undo.Changed -= UndoChanged;
                _undo = _view.Undo;
                if (_undo != null) _undo.Changed += UndoChanged;
            }
            Refresh();
        }

        private void UndoChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>Shows the one selected part, or hides the panel when the selection is not a part alone.</summary>
        private void Refresh()
        {
            IReadOnlyList<SchematicItem> selection = _view.Selection;
            _part = selection.Count == 1 ? selection[0] as ComponentItem : null;
            Visibility = _part != null ? Visibility.Visible : Visibility.Collapsed;
            if (_part == null) return;
            ComponentItem c = _part;
            SvgSymbol sym = _view.Library != null ? _view.Library.Get(c.SymbolId) : null;
            _filling = true;
            _title.Text = (sym != null && sym.Name.Length > 0 ? sym.Name : c.SymbolId) + (c.Locked ? " (закреплена)" : "");
            _title.ToolTip = c.SymbolId;
            _edit.IsEnabled = Editable(c);
            _designator.Text = c.Designator;

            List<KitItem> kit = KitValues.For(c.SymbolId);
            _value.ItemsSource = kit;
            _value.SelectedIndex = -1;
            _value.Text = c.Value;
            KitItem k = kit.Find(i => i.Value == c.Value);
            _kit.Text = k == null ? "" : k.Description + (k.Stock.Length > 0 ? (k.Description.Length > 0 ? " · " : "") + "остаток: " + k.Stock : "");
            _kit.Visibility = _kit.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            _showDesignator.IsChecked = c.ShowDesignator;
            _showValue.IsChecked = c.ShowValue;
            int units = sym != null ? Math.Max(1, sym.UnitCount) : 1;
            _unit.Items.Clear();
            for (int u = 1; u <= Math.Max(units, c.Unit); u++) _unit.Items.Add(ComponentItem.UnitLetter(u));
            _unit.SelectedIndex = c.Unit - 1;
            _unit.IsEnabled = units > 1;
            ShowFields(c);
            _filling = false;
        }

        /// <summary>A row per field, its name and a box with its value; the rows are kept while the names stay the same.</summary>
        private void ShowFields(ComponentItem c)
        {
            string names = string.Join("\u0001", c.Fields.Keys);
            if (names != _fieldNames)
            {
                _fieldNames = names;
                _fields.Children.Clear();
                _fields.RowDefinitions.Clear();
                _fieldBoxes.Clear();
                foreach (string name in c.Fields.Keys)
                {
                    string field = name;
                    int row = _fields.RowDefinitions.Count;
                    _fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    TextBlock key = new TextBlock
                    {
                        Text = name, ToolTip = name, MaxWidth = 110, TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 6, 2)
                    };
                    TextBox box = new TextBox { Tag = name, Margin = new Thickness(0, 2, 0, 2) };
                    box.KeyDown += (sender, args) => { if (args.Key == Key.Enter) SetField(_part, field, box.Text); };
                    box.LostKeyboardFocus += (sender, args) => SetField(_part, field, box.Text);
                    Grid.SetRow(key, row);
                    Grid.SetRow(box, row);
                    Grid.SetColumn(box, 1);
                    _fields.Children.Add(key);
                    _fields.Children.Add(box);
                    _fieldBoxes.Add(box);
                }
            }
            foreach (TextBox box in _fieldBoxes) box.Text = c.Fields[(string)box.Tag];
        }

        private static TextBlock Caption(string text)
        {
            return new TextBlock { Text = text, Margin = new Thickness(0, 6, 0, 2) };
        }
    }
}
