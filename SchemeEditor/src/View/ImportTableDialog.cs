/*
 * Maps a supplier table's columns onto the catalogue's layout before PartsCatalog.ImportTable
 * rewrites it, in a modal window built in code. The source's header (and first row, as a sample)
 * is read with the catalogue's own separator guess and cell splitting; each column gets a role
 * list preset to the role PartsCatalog.Role proposes for its header, or "параметр" (kept under its
 * own name). The default symbol, the supplier and the name of the file written into the Parts
 * folder are asked for as well; the output may not overwrite the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SchemeEditor.Model;

namespace SchemeEditor.View
{
    /// <summary>
    /// Окно «Импорт таблицы поставщика»: роль каждой колонки, символ по умолчанию, поставщик и
    /// имя файла каталога.
    /// </summary>
    public sealed class ImportTableDialog : Window
    {
        /// <summary>ImportTable's targets and their captions; "параметр" keeps a column under its own name.</summary>
        private static readonly string[,] Roles = {
            { "параметр", "параметр (своя колонка)" }, { "part", "Артикул" }, { "symbol", "Символ" },
            { "value", "Наименование (номинал)" }, { "description", "Описание" }, { "manufacturer", "Производитель" },
            { "package", "Корпус" }, { "supplier", "Поставщик" }, { "suppliercode", "Код поставщика" },
            { "price", "Цена" }, { "stock", "Остаток" }, { "datasheet", "Документация" }
        };

        private readonly string _source, _folder;
        private readonly string[] _columns;
        private readonly List<ComboBox> _roles = new List<ComboBox>();
        private readonly TextBox _symbol = new TextBox(), _supplier = new TextBox(), _target = new TextBox();

        /// <summary>Source column → role, as ImportTable takes it.</summary>
        public Dictionary<string, string> ColumnMap { get; private set; }
        public string DefaultSymbol { get { return _symbol.Text.Trim(); } }
        public string Supplier { get { return _supplier.Text.Trim(); } }
        /// <summary>The file to write, in the catalogue folder.</summary>
        public string TargetPath { get; private set; }

        public ImportTableDialog(string source, string folder)
        {
            _source = source;
            _folder = folder;
            Title = "Импорт таблицы поставщика — " + Path.GetFileName(source);
            Width = 620; Height = 560; MinWidth = 480; MinHeight = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            string header = null, sample = null;
            using (StreamReader r = PartsCatalog.Open(source))
            {
                header = r.ReadLine();
                sample = r.ReadLine();
            }
            char sep = PartsCatalog.GuessSeparator(header ?? "");
            _columns = header == null ? new string[0] : PartsCatalog.SplitLine(header, sep);
            string[] cells = sample == null ? new string[0] : PartsCatalog.SplitLine(sample, sep);

            Grid g = new Grid { Margin = new Thickness(0, 0, 4, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            AddRow(g, 0, new TextBlock { Text = "Колонка", FontWeight = FontWeights.Bold },
                new TextBlock { Text = "Первая строка", FontWeight = FontWeights.Bold },
                new TextBlock { Text = "Роль", FontWeight = FontWeights.Bold });
            for (int i = 0; i < _columns.Length; i++)
            {
                ComboBox role = new ComboBox();
                string proposed = PartsCatalog.Role(_columns[i]) ?? "параметр";
                for (int k = 0; k < Roles.GetLength(0); k++)
                {
                    role.Items.Add(Roles[k, 1]);
                    if (Roles[k, 0] == proposed) role.SelectedIndex = k;
                }
                _roles.Add(role);
                AddRow(g, i + 1, new TextBlock { Text = _columns[i], VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = i < cells.Length ? cells[i] : "", Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                    role);
            }
            ScrollViewer columns = new ScrollViewer { Content = g, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            _supplier.Text = Path.GetFileNameWithoutExtension(source);
            _target.Text = Path.GetFileNameWithoutExtension(source) + ".csv";
            StackPanel bottom = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            bottom.Children.Add(new TextBlock { Text = "Символ для строк без символа (например, res-fixed)" });
            bottom.Children.Add(_symbol);
            bottom.Children.Add(new TextBlock { Text = "Поставщик", Margin = new Thickness(0, 6, 0, 0) });
            bottom.Children.Add(_supplier);
            bottom.Children.Add(new TextBlock { Text = "Файл в папке каталога «" + folder + "»", Margin = new Thickness(0, 6, 0, 0) });
            bottom.Children.Add(_target);

            StackPanel row = Dialogs.OkCancelRow("Импорт", Accept, new Thickness(0, 10, 0, 0));
            bottom.Children.Add(row);

            DockPanel dock = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(bottom, Dock.Bottom);
            dock.Children.Add(bottom);
            dock.Children.Add(columns);
            Content = dock;
        }

        private static void AddRow(Grid g, int row, UIElement a, UIElement b, UIElement c)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            UIElement[] cells = { a, b, c };
            for (int i = 0; i < cells.Length; i++)
            {
                ((FrameworkElement)cells[i]).Margin = new Thickness(0, 2, 8, 2);
                Grid.SetRow(cells[i], row);
                Grid.SetColumn(cells[i], i);
                g.Children.Add(cells[i]);
            }
        }

        private void Accept()
        {
            string name = _target.Text.Trim();
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                MessageBox.Show(this, "Укажите имя файла каталога.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (Path.GetExtension(name).Length == 0) name += ".csv";
            string target = Path.Combine(_folder, name);
            // The source is read while the target is written, so they must be different files.
            if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(_source), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Файл каталога не может заменить саму таблицу — выберите другое имя.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Dictionary<string, string> map = new Dictionary<string, string>();
            for (int i = 0; i < _columns.Length; i++)
                map[_columns[i]] = Roles[Math.Max(0, _roles[i].SelectedIndex), 0];
            ColumnMap = map;
            TargetPath = target;
            DialogResult = true;
        }
    }
}
