/*
 * The document's properties in one modal window built in code. DocumentProps is a detached copy
 * of the document's head (title block, grid, automatic net colours, lock) and its net classes, so
 * the window edits a copy and the main window applies the copy before and after through one undo
 * entry. The window has two tabs: the document fields, and the net classes as a list beside the
 * fields of the selected class. Class fields are written into the working copy as they are typed;
 * a width or clearance that does not read as a number is refused when OK is pressed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SchemeEditor.Model;

namespace SchemeEditor.View
{
    /// <summary>
    /// Свойства документа без самого документа: штамп, сетка, цвета цепей, запрет правки и
    /// классы цепей.
    /// </summary>
    public sealed class DocumentProps
    {
        public string Title = "", Author = "", Company = "", Revision = "", Date = "";
        public double Grid = 10;
        public bool AutoNetColors, LockAll;
        public readonly List<NetClass> Classes = new List<NetClass>();

        /// <summary>A copy of the document's properties; the classes are cloned.</summary>
        public static DocumentProps Of(SchematicDocument doc)
        {
            DocumentProps p = new DocumentProps
            {
                Title = doc.Title, Author = doc.Author, Company = doc.Company, Revision = doc.Revision,
                Date = doc.Date, Grid = doc.Grid, AutoNetColors = doc.AutoNetColors, LockAll = doc.LockAll
            };
            foreach (NetClass c in doc.NetClasses) p.Classes.Add(c.Clone());
            return p;
        }

        /// <summary>
        /// Writes the properties into the document. The classes go in as clones, so applying the
        /// same copy again (redo) never shares a class with an earlier application.
        /// </summary>
        public void ApplyTo(SchematicDocument doc)
        {
            doc.Title = Title; doc.Author = Author; doc.Company = Company; doc.Revision = Revision;
            doc.Date = Date; doc.Grid = Grid; doc.AutoNetColors = AutoNetColors; doc.LockAll = LockAll;
            doc.NetClasses.Clear();
            foreach (NetClass c in Classes) doc.NetClasses.Add(c.Clone());
        }
    }

    /// <summary>
    /// Окно «Свойства документа»: вкладки «Документ» и «Классы цепей». <see cref="Result"/> —
    /// изменённая копия после «ОК».
    /// </summary>
    public sealed class DocumentDialog : Window
    {
        private readonly TextBox _title = new TextBox(), _author = new TextBox(), _company = new TextBox(),
            _revision = new TextBox(), _date = new TextBox(), _grid = new TextBox();
        private readonly CheckBox _autoColors = new CheckBox { Content = "Раскрашивать цепи автоматически", Margin = new Thickness(0, 8, 0, 0) };
        private readonly CheckBox _lockAll = new CheckBox { Content = "Только просмотр (запретить правку листов)", Margin = new Thickness(0, 6, 0, 0) };

        private readonly ListBox _classList = new ListBox { Width = 170 };
        private readonly TextBox _className = new TextBox(), _width = new TextBox(), _clearance = new TextBox(),
            _color = new TextBox();
        private readonly TextBox _patterns = new TextBox { AcceptsReturn = true, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly List<NetClass> _classes = new List<NetClass>();
        /// <summary>Set while the class fields are filled from a class, so that filling writes nothing back.</summary>
        private bool _filling;

        /// <summary>The edited copy; null until OK.</summary>
        public DocumentProps Result { get; private set; }

        public DocumentDialog(DocumentProps p)
        {
            Title = "Свойства документа"; Width = 560; Height = 430; MinWidth = 480; MinHeight = 380;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            _title.Text = p.Title; _author.Text = p.Author; _company.Text = p.Company;
            _revision.Text = p.Revision; _date.Text = p.Date;
            _grid.Text = p.Grid.ToString(CultureInfo.CurrentCulture);
            _autoColors.IsChecked = p.AutoNetColors;
            _lockAll.IsChecked = p.LockAll;
            foreach (NetClass c in p.Classes) _classes.Add(c.Clone());

            Grid doc = Form(new[] { "Название", "Автор", "Организация", "Ревизия", "Дата", "Шаг сетки" },
                new UIElement[] { _title, _author, _company, _revision, _date, _grid });
            StackPanel docTab = new StackPanel { Margin = new Thickness(10) };
            docTab.Children.Add(doc);
            docTab.Children.Add(_autoColors);
            docTab.Children.Add(_lockAll);

            TabControl tabs = new TabControl { Margin = new Thickness(8) };
            tabs.Items.Add(new TabItem { Header = "Документ", Content = docTab });
            tabs.Items.Add(new TabItem { Header = "Классы цепей", Content = BuildClassesTab() });

            StackPanel row = Dialogs.OkCancelRow("ОК", Accept, new Thickness(8, 0, 8, 8));

            DockPanel dock = new DockPanel();
            DockPanel.SetDock(row, Dock.Bottom);
            dock.Children.Add(row);
            dock.Children.Add(tabs);
            Content = dock;
            FillClassList(0);
        }

        /// <summary>Captions in the first column, editors in the second.</summary>
        private static Grid Form(string[] captions, UIElement[] editors)
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < captions.Length; i++)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock t = new TextBlock { Text = captions[i], Margin = new Thickness(0, 4, 10, 4), VerticalAlignment = VerticalAlignment.Top };
                Grid.SetRow(t, i);
                g.Children.Add(t);
                FrameworkElement e = (FrameworkElement)editors[i];
                e.Margin = new Thickness(0, 2, 0, 2);
                Grid.SetRow(e, i);
                Grid.SetColumn(e, 1);
                g.Children.Add(e);
            }
            return g;
        }

        /// <summary>The class list with Add/Remove under it, and the selected class's fields beside it.</summary>
        private UIElement BuildClassesTab()
        {
            Button add = new Button { Content = "Добавить", MinWidth = 80 };
            Button remove = new Button { Content = "Удалить", MinWidth = 80, Margin = new Thickness(6, 0, 0, 0) };
            add.Click += (sender, args) =>
            {
                _classes.Add(new NetClass { Name = "Класс " + (_classes.Count + 1) });
                FillClassList(_classes.Count - 1);
            };
            remove.Click += (sender, args) =>
            {
                int i = _classList.SelectedIndex;
                if (i < 0) return;
                _classes.RemoveAt(i);
                FillClassList(Math.Min(i, _classes.Count - 1));
            };
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            buttons.Children.Add(add);
            buttons.Children.Add(remove);
            DockPanel left = new DockPanel { Margin = new Thickness(0, 0, 10, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            left.Children.Add(buttons);
            left.Children.Add(_classList);

            StackPanel fields = new StackPanel();
            fields.Children.Add(Form(new[] { "Имя", "Ширина провода", "Зазор", "Цвет (#rrggbb)" },
                new UIElement[] { _className, _width, _clearance, _color }));
            fields.Children.Add(new TextBlock { Text = "Имена цепей, по одному в строке (* и ? — подстановка):", Margin = new Thickness(0, 6, 0, 2) });
            fields.Children.Add(_patterns);

            _classList.SelectionChanged += (sender, args) => ShowClass();
            _className.TextChanged += (sender, args) => Write(c =>
            {
                c.Name = _className.Text;
                ((ListBoxItem)_classList.SelectedItem).Content = c.Name;
            });
            _width.TextChanged += (sender, args) => Write(c => { double v; if (TryNumber(_width.Text, out v)) c.Width = v; });
            _clearance.TextChanged += (sender, args) => Write(c => { double v; if (TryNumber(_clearance.Text, out v)) c.Clearance = v; });
            _color.TextChanged += (sender, args) => Write(c => c.Color = _color.Text.Trim());
            _patterns.TextChanged += (sender, args) => Write(c =>
            {
                c.Patterns.Clear();
                foreach (string line in _patterns.Text.Split('\n'))
                    if (line.Trim().Length > 0) c.Patterns.Add(line.Trim());
            });

            DockPanel tab = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(left, Dock.Left);
            tab.Children.Add(left);
            tab.Children.Add(fields);
            return tab;
        }

        /// <summary>Refills the list from the working classes and selects one (−1: none).</summary>
        private void FillClassList(int select)
        {
            _classList.Items.Clear();
            foreach (NetClass c in _classes) _classList.Items.Add(new ListBoxItem { Content = c.Name });
            _classList.SelectedIndex = select;
            ShowClass();
        }

        private void ShowClass()
        {
            int i = _classList.SelectedIndex;
            NetClass c = i >= 0 ? _classes[i] : null;
            _filling = true;
            _className.Text = c != null ? c.Name : "";
            _width.Text = c != null ? c.Width.ToString(CultureInfo.CurrentCulture) : "";
            _clearance.Text = c != null ? c.Clearance.ToString(CultureInfo.CurrentCulture) : "";
            _color.Text = c != null ? c.Color : "";
            _patterns.Text = c != null ? string.Join("\n", c.Patterns) : "";
            _filling = false;
            foreach (TextBox t in new[] { _className, _width, _clearance, _color, _patterns }) t.IsEnabled = c != null;
        }

        /// <summary>Writes a typed field into the selected class, unless the fields are being filled.</summary>
        private void Write(Action<NetClass> set)
        {
            int i = _classList.SelectedIndex;
            if (_filling || i < 0) return;
            set(_classes[i]);
        }

        /// <summary>Reads a number with either a point or a comma as the decimal mark (also for SheetSizeDialog).</summary>
        internal static bool TryNumber(string s, out double v)
        {
            return double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private void Accept()
        {
            double grid;
            if (!TryNumber(_grid.Text, out grid) || grid <= 0)
            {
                MessageBox.Show(this, "Шаг сетки — положительное число.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            double v;
            if (_classList.SelectedIndex >= 0 && (!TryNumber(_width.Text, out v) || !TryNumber(_clearance.Text, out v)))
            {
                MessageBox.Show(this, "Ширина и зазор класса цепей — числа.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DocumentProps p = new DocumentProps
            {
                Title = _title.Text, Author = _author.Text, Company = _company.Text, Revision = _revision.Text,
                Date = _date.Text, Grid = grid, AutoNetColors = _autoColors.IsChecked == true, LockAll = _lockAll.IsChecked == true
            };
            p.Classes.AddRange(_classes);
            Result = p;
            DialogResult = true;
        }
    }
}
