/*
 * The symbol library as a side panel: a section chooser (SymbolLibrary.Categories), a search box
 * (SymbolLibrary.Search over name, id, keywords and section) and the list of symbols found. The
 * symbol chosen in the list is reported, and the main window hands it to the view's Place tool.
 * Under the list the chosen symbol's picture (PartArt) and what its designator means (Designators)
 * are shown. The panel is a DockPanel whose list fills the room left.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SchemeEditor.Svg;

namespace SchemeEditor.View
{
    /// <summary>Библиотека элементов: раздел, поиск и список символов.</summary>
    public sealed class LibraryBrowser : DockPanel
    {
        private const string AllSections = "Все разделы";

        private readonly SymbolLibrary _lib;
        private readonly ComboBox _section = new ComboBox { Margin = new Thickness(0, 0, 0, 4) };
        private readonly TextBox _search = new TextBox { Margin = new Thickness(0, 0, 0, 4) };
        private readonly ListBox _list = new ListBox();
        private readonly Image _art = new Image { Height = 120, Stretch = Stretch.Uniform, Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBlock _meaning = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

        /// <summary>Raised when another symbol is chosen in the list; null when the list has none chosen.</summary>
        public event Action<SvgSymbol> SymbolChosen;

        /// <summary>The symbol chosen in the list, or null.</summary>
        public SvgSymbol Chosen
        {
            get { ListBoxItem item = _list.SelectedItem as ListBoxItem; return item != null ? (SvgSymbol)item.Tag : null; }
        }

        public LibraryBrowser(SymbolLibrary lib)
        {
            _lib = lib;
            Width = 220;
            Margin = new Thickness(4);
            TextBlock caption = new TextBlock { Text = "Поиск:", Margin = new Thickness(0, 0, 0, 2) };
            SetDock(_section, Dock.Top);
            SetDock(caption, Dock.Top);
            SetDock(_search, Dock.Top);
            Children.Add(_section);
            Children.Add(caption);
            Children.Add(_search);
            SetDock(_meaning, Dock.Bottom);
            SetDock(_art, Dock.Bottom);
            Children.Add(_meaning);
            Children.Add(_art);
            Children.Add(_list);
            _section.SelectionChanged += (sender, args) => FillList();
            _search.TextChanged += (sender, args) => FillList();
            _list.SelectionChanged += (sender, args) =>
            {
                ShowChosen();
                if (SymbolChosen != null) SymbolChosen(Chosen);
            };
            Reload();
        }

        /// <summary>Fills the sections and the list from the library as it is now loaded.</summary>
        public void Reload()
        {
            _section.Items.Clear();
            _section.Items.Add(AllSections);
            foreach (string c in _lib.Categories()) _section.Items.Add(c);
            _section.SelectedIndex = 0;
            FillList();
        }

        /// <summary>
        /// The chosen symbol's picture, when the art list has one for it, and what its designator
        /// means: the symbol's own mark (Designators.Code) when the table knows it, else its
        /// designator prefix. Both are hidden while no symbol is chosen.
        /// </summary>
        private void ShowChosen()
        {
            SvgSymbol s = Chosen;
            ImageSource art = s != null ? PartArt.For(s.Id) : null;
            _art.Source = art;
            _art.Visibility = art != null ? Visibility.Visible : Visibility.Collapsed;
            _meaning.Visibility = s != null ? Visibility.Visible : Visibility.Collapsed;
            if (s == null) return;
            string code = Designators.Code(s);
            string word = Designators.Word(code, s.Name);
            if (word.Length == 0)
            {
                code = s.Prefix;
                word = Designators.Word(code, s.Name);
            }
            _meaning.Text = "Обозначение " + code + (word.Length > 0 ? " — " + word : "");
        }

        /// <summary>The symbols matching the search text in the chosen section, by name, the id in the tip.</summary>
        private void FillList()
        {
            string section = _section.SelectedItem as string;
            _list.Items.Clear();
            foreach (SvgSymbol s in _lib.Search(_search.Text))
                if (section == null || section == AllSections || s.Category == section)
                    _list.Items.Add(new ListBoxItem { Content = string.IsNullOrEmpty(s.Name) ? s.Id : s.Name, Tag = s, ToolTip = s.Id + " · " + s.Category });
        }
    }
}
