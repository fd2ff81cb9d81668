/*
 * The list of a check's findings, docked under the sheet. A header line names the check and
 * counts errors, warnings and notes; its buttons save the report (ErcChecker.ToText) to a text
 * file and close the panel. Each finding is one line coloured by its level; selecting or
 * double-clicking it raises IssueChosen, so the main window can take the view to the finding's
 * sheet and place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using SchemeEditor.Model;

namespace SchemeEditor.View
{
    /// <summary>Панель замечаний проверки схемы (ERC) или найденных коротких замыканий.</summary>
    public sealed class ErcPanel : DockPanel
    {
        private readonly TextBlock _caption = new TextBlock { FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        private readonly ListBox _list = new ListBox { FontFamily = new FontFamily("Consolas") };
        private List<ErcIssue> _issues = new List<ErcIssue>();
        private SchematicDocument _doc;

        /// <summary>A finding was selected in the list.</summary>
        public event Action<ErcIssue> IssueChosen;
        /// <summary>The panel's close button was pressed.</summary>
        public event Action CloseRequested;

        public ErcPanel()
        {
            Height = 190;
            Button save = new Button { Content = "Сохранить отчёт…", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(6, 0, 6, 0) };
            Button close = new Button { Content = "Закрыть", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(6, 0, 6, 0) };
            save.Click += (sender, args) => SaveReport();
            close.Click += (sender, args) => { if (CloseRequested != null) CloseRequested(); };
            DockPanel head = new DockPanel { Margin = new Thickness(4) };
            DockPanel.SetDock(close, Dock.Right);
            DockPanel.SetDock(save, Dock.Right);
            head.Children.Add(close);
            head.Children.Add(save);
            head.Children.Add(_caption);

            // A double-click goes to the selected finding again, e.g. after the view was moved.
            _list.SelectionChanged += (sender, args) => Choose();
            _list.MouseDoubleClick += (sender, args) => Choose();
            SetDock(head, Dock.Top);
            Children.Add(head);
            Children.Add(_list);
        }

        private void Choose()
        {
            ListBoxItem it = _list.SelectedItem as ListBoxItem;
            if (it != null && IssueChosen != null) IssueChosen((ErcIssue)it.Tag);
        }

        /// <summary>Shows a check's findings; <paramref name="doc"/> heads the saved report.</summary>
        public void SetIssues(string caption, List<ErcIssue> issues, SchematicDocument doc)
        {
            _issues = issues;
            _doc = doc;
            int errors = 0, warnings = 0, info = 0;
            _list.Items.Clear();
            foreach (ErcIssue i in issues)
            {
                if (i.Level == ErcLevel.Error) errors++;
                else if (i.Level == ErcLevel.Warning) warnings++;
                else info++;
                Brush b = i.Level == ErcLevel.Error ? Brushes.Firebrick : i.Level == ErcLevel.Warning ? Brushes.DarkGoldenrod : Brushes.DimGray;
                _list.Items.Add(new ListBoxItem { Content = i.ToString(), Tag = i, Foreground = b });
            }
            _caption.Text = issues.Count == 0 ? caption + ": замечаний нет"
                : caption + ": ошибок " + errors + ", предупреждений " + warnings + ", к сведению " + info;
        }

        private void SaveReport()
        {
            if (_doc == null) return;
            SaveFileDialog dlg = new SaveFileDialog { Title = "Отчёт проверки", Filter = "Текст (*.txt)|*.txt|Все файлы (*.*)|*.*", DefaultExt = ".txt", FileName = "Проверка схемы" };
            Window owner = Window.GetWindow(this);
            if (dlg.ShowDialog(owner) != true) return;
            try { File.WriteAllText(dlg.FileName, ErcChecker.ToText(_issues, _doc), new UTF8Encoding(true)); }
            catch (Exception e)
            {
                MessageBox.Show(owner, "Не удалось сохранить «" + dlg.FileName + "»: " + e.Message, "Отчёт проверки",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
