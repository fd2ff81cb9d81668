/*
 * Searches the parts catalogue (the Parts folder's supplier tables) in a window built in code. The
 * query box takes words and column filters (PartsCatalog.Search's syntax); each search runs off the
 * UI thread and a new one cancels the one still running, as closing the window does. Found parts
 * are listed by their display line, and the selected part's card (description, stock, source file
 * and its fixed and supplier fields) is shown beside the list. A part that names its symbol can be
 * chosen for placing, by its button or a double-click: the window then closes with it in Chosen.
 * The status line counts the files, rows and found parts, and the catalogue's errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SchemeEditor.Model;

namespace SchemeEditor.View
{
    /// <summary>Окно «Каталог деталей»: поиск по таблицам поставщиков с фильтрами по колонкам.</summary>
    public sealed class PartsDialog : Window
    {
        /// <summary>At most this many parts are listed per search.</summary>
        private const int Limit = 500;

        private readonly PartsCatalog _catalog;
        private readonly TextBox _query = new TextBox { MinWidth = 300 };
        private readonly ListBox _list = new ListBox();
        private readonly TextBlock _card = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 0, 0) };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(8, 4, 8, 6), Foreground = Brushes.DimGray };
        private readonly Button _place = new Button { Content = "Поставить на лист", IsEnabled = false, Margin = new Thickness(8, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        private CancellationTokenSource _cancel;
        /// <summary>The search last started; a new one waits for it, so one search reads the catalogue at a time.</summary>
        private Task<List<Part>> _running;

        /// <summary>The part chosen for placing, once the window closed with it (ShowDialog true).</summary>
        public Part Chosen { get; private set; }

        public PartsDialog(PartsCatalog catalog)
        {
            _catalog = catalog;
            Title = "Каталог деталей"; Width = 900; Height = 560; MinWidth = 560; MinHeight = 320;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            Button find = new Button { Content = "Найти", IsDefault = true, MinWidth = 80, Margin = new Thickness(6, 0, 0, 0) };
            find.Click += (sender, args) => Search();
            DockPanel top = new DockPanel { Margin = new Thickness(8, 8, 8, 2) };
            DockPanel.SetDock(find, Dock.Right);
            top.Children.Add(find);
            top.Children.Add(_query);
            TextBlock hint = new TextBlock
            {
                Text = "Слова ищутся во всей строке; фильтр по колонке: Корпус:0603, Емкость<100p, Цена<=10",
                Margin = new Thickness(8, 0, 8, 6), Foreground = Brushes.DimGray
            };

            _list.SelectionChanged += (sender, args) => ShowCard(_list.SelectedItem is ListBoxItem ? (Part)((ListBoxItem)_list.SelectedItem).Tag : null);
            _list.MouseDoubleClick += (sender, args) => Place();
            _place.Click += (sender, args) => Place();
            ScrollViewer card = new ScrollViewer { Content = _card, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            DockPanel side = new DockPanel { Width = 320 };
            DockPanel.SetDock(_place, Dock.Bottom);
            side.Children.Add(_place);
            side.Children.Add(card);
            DockPanel body = new DockPanel { Margin = new Thickness(8, 0, 8, 0) };
            DockPanel.SetDock(side, Dock.Right);
            body.Children.Add(side);
            body.Children.Add(_list);

            DockPanel dock = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(hint, Dock.Top);
            DockPanel.SetDock(_status, Dock.Bottom);
            dock.Children.Add(top);
            dock.Children.Add(hint);
            dock.Children.Add(_status);
            dock.Children.Add(body);
            Content = dock;

            Loaded += (sender, args) => _query.Focus();
            Closed += (sender, args) => { if (_cancel != null) _cancel.Cancel(); };
            ShowStatus(null);
        }

        /// <summary>Runs the query off the UI thread, cancelling a search still running.</summary>
        private async void Search()
        {
            if (_cancel != null) _cancel.Cancel();
            if (_running != null) await _running;
            CancellationTokenSource cancel = _cancel = new CancellationTokenSource();
            string query = _query.Text;
            _status.Text = "Поиск…";
            List<Part> found = await (_running = Task.Run(() => _catalog.Search(query, Limit, cancel.Token)));
            // A later search or the closing of the window has taken over.
            if (cancel.IsCancellationRequested) return;
            _list.Items.Clear();
            foreach (Part p in found)
            {
                string line = p.Display;
                if (!string.IsNullOrEmpty(p.Description)) line += " — " + p.Description;
                if (!string.IsNullOrEmpty(p.Supplier)) line += " · " + p.Supplier;
                if (!string.IsNullOrEmpty(p.Price)) line += " · " + p.Price;
                _list.Items.Add(new ListBoxItem { Content = line, Tag = p });
            }
            ShowCard(null);
            ShowStatus(found);
        }

        private void ShowCard(Part p)
        {
            _place.IsEnabled = p != null && !string.IsNullOrEmpty(p.Symbol);
            if (p == null) { _card.Text = ""; return; }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(p.Display);
            if (!string.IsNullOrEmpty(p.Description)) sb.AppendLine(p.Description);
            sb.AppendLine();
            if (!string.IsNullOrEmpty(p.Symbol)) sb.AppendLine("Символ: " + p.Symbol);
            foreach (KeyValuePair<string, string> f in p.Fields()) sb.AppendLine(f.Key + ": " + f.Value);
            if (!string.IsNullOrEmpty(p.Stock)) sb.AppendLine("Остаток: " + p.Stock);
            sb.AppendLine("Файл: " + p.Source);
            _card.Text = sb.ToString();
        }

        /// <summary>Closes the window with the selected part as Chosen, when it names its symbol.</summary>
        private void Place()
        {
            ListBoxItem item = _list.SelectedItem as ListBoxItem;
            Part p = item != null ? (Part)item.Tag : null;
            if (p == null || string.IsNullOrEmpty(p.Symbol)) return;
            Chosen = p;
            DialogResult = true;
        }

        /// <summary>Files and rows of the catalogue, the number found (null before a search) and the errors.</summary>
        private void ShowStatus(List<Part> found)
        {
            string s = "Файлов: " + _catalog.Files.Count + ", строк: " + _catalog.TotalRows;
            if (found != null) s += "; найдено: " + found.Count + (found.Count >= Limit ? " (показаны первые " + Limit + ")" : "");
            if (_catalog.Errors.Count > 0) s += "; ошибок: " + _catalog.Errors.Count + " (" + _catalog.Errors[_catalog.Errors.Count - 1] + ")";
            _status.Text = s;
        }
    }
}
