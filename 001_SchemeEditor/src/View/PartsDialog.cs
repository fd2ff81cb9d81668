/*
 * Searches the parts catalogue (the Parts folder's supplier tables) in a window built in code. The
 * query box takes words and column filters (PartsCatalog.Search's syntax); each search runs off the
 * UI thread and a new one cancels the one still running, as closing the window does. Found parts
 * are listed by their display line, and the selected part's card (description, stock, source file
 * and its fixed and supplier fields) is shown beside the list. The status line counts the files,
 * rows and found parts, and the catalogue's errors.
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
        private CancellationTokenSource _cancel;
        /// <summary>The search last started; a new one waits for it, so one search reads the catalogue at a time.</summary>
        private Task<List<Part>> _running;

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
            ScrollViewer card = new ScrollViewer { Content = _card, Width = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            DockPanel body = new DockPanel { Margin = new Thickness(8, 0, 8, 0) };
            DockPanel.SetDock(card, Dock.Right);
            body.Children.Add(card);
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
