/*
 * The editor's main window, laid out in code. On creation it loads the symbol library, opens the
 * scheme named on the command line (or starts a new one) and shows its root sheet in a
 * SchematicView. The File menu makes, opens and saves schemes (.sch) and asks before unsaved
 * changes are left; "unsaved" is taken from the document's undo stack, so every edit that runs
 * through it marks the document. The Sheet menu lists the document's sheets, and a double-click
 * on a sheet block opens the block's sheet. The bench sweep window gets fresh bench sessions and
 * the running bench's probes from here.
 *
 * MainWindow is partial, so that the editing, document and bench commands can live in files of
 * their own: they add their menus to the menu bar, tool bars under it and panels to the areas
 * around the sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SchemeEditor.Model;
using SchemeEditor.Sim;
using SchemeEditor.Svg;
using SchemeEditor.View.Bench;

namespace SchemeEditor.View
{
    /// <summary>
    /// Главное окно редактора: меню, лист схемы и области для панелей вокруг него.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        private const string SchemeFilter = "Схемы (*.sch)|*.sch|Все файлы (*.*)|*.*";

        private readonly SymbolLibrary _lib = new SymbolLibrary();
        private readonly SchematicView _view = new SchematicView();
        /// <summary>Menu bar: File and Sheet first; the other parts of the window add theirs.</summary>
        private readonly Menu _menu = new Menu();
        private readonly MenuItem _fileMenu = new MenuItem { Header = "_Файл" };
        /// <summary>
        /// The document's sheets at its head, rebuilt each time it opens; sheet commands go after
        /// them.
        /// </summary>
        private readonly MenuItem _sheetMenu = new MenuItem { Header = "_Лист" };
        /// <summary>Tool bars, under the menu bar.</summary>
        private readonly ToolBarTray _tools = new ToolBarTray();
        /// <summary>Areas around the sheet; each takes no room until a panel is docked into it.</summary>
        private readonly DockPanel _left = new DockPanel(), _right = new DockPanel(), _bottom = new DockPanel();
        /// <summary>Surroundings of the bench (touch, light, temperature, air), kept across runs.</summary>
        private readonly BenchEnvironment _env = new BenchEnvironment();
        /// <summary>Overlay of the running bench; null while no bench runs.</summary>
        private BenchOverlay _ov;

        private SchematicDocument _doc;
        /// <summary>Undo stack of the current document; a new document gets a new one.</summary>
        private UndoStack _undo;
        /// <summary>Set by every change of the undo stack, cleared when the document is saved.</summary>
        private bool _dirty;

        /// <summary>Builds the window, loads the library and opens the start-up scheme or a new one.</summary>
        public MainWindow()
        {
            Width = 1280; Height = 860; MinWidth = 640; MinHeight = 400;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _lib.Load(SymbolLibrary.DefaultFolder);

            BuildFileMenu();
            // Only the Sheet menu's own opening refreshes the list, not a submenu's inside it.
            _sheetMenu.SubmenuOpened += (sender, args) => { if (args.OriginalSource == _sheetMenu) FillSheetMenu(); };
            _menu.Items.Add(_fileMenu);
            _menu.Items.Add(_sheetMenu);
            BuildEdit();
            BuildBenchMenu();
            BuildDocumentMenus();
            BuildProps();

            // The sheet view fills what the menu, the tool bars and the panel areas leave.
            DockPanel dock = new DockPanel();
            DockPanel.SetDock(_menu, Dock.Top);
            DockPanel.SetDock(_tools, Dock.Top);
            DockPanel.SetDock(_bottom, Dock.Bottom);
            DockPanel.SetDock(_left, Dock.Left);
            DockPanel.SetDock(_right, Dock.Right);
            dock.Children.Add(_menu);
            dock.Children.Add(_tools);
            dock.Children.Add(_bottom);
            dock.Children.Add(_left);
            dock.Children.Add(_right);
            _view.Library = _lib;
            // Seen before the view's own mouse handling, so an opened block starts no drag.
            _view.PreviewMouseLeftButtonDown += (sender, args) =>
            {
                if (args.ClickCount == 2 && OpenBlockAt(_view.ToWorld(args.GetPosition(_view)))) args.Handled = true;
            };
            dock.Children.Add(_view);
            Content = dock;

            if (App.StartupFile == null || !Open(App.StartupFile)) SetDocument(new SchematicDocument());
            // The view has its size only once laid out.
            Loaded += (sender, args) => FitSheet();
            Closing += (sender, args) => { if (!AskSave()) args.Cancel = true; };
        }

        /// <summary>Создать, Открыть, Сохранить, Сохранить как, Выход.</summary>
        private void BuildFileMenu()
        {
            _fileMenu.Items.Add(Item("_Создать", NewDocument));
            _fileMenu.Items.Add(Item("_Открыть…", OpenDocument));
            _fileMenu.Items.Add(Item("_Сохранить", () => Save(false)));
            _fileMenu.Items.Add(Item("Сохранить _как…", () => Save(true)));
            _fileMenu.Items.Add(new Separator());
            _fileMenu.Items.Add(Item("_Выход", Close));
        }

        private static MenuItem Item(string header, Action click)
        {
            MenuItem m = new MenuItem { Header = header };
            m.Click += (sender, args) => click();
            return m;
        }

        // ------------------------------------------------------------ документ

        /// <summary>
        /// Makes a document the current one, with a fresh undo stack whose changes mark it
        /// unsaved, and shows its root sheet.
        /// </summary>
        private void SetDocument(SchematicDocument doc)
        {
            _doc = doc;
            _undo = new UndoStack(new EditContext(doc, _lib));
            _undo.Changed += (sender, args) => { _dirty = true; UpdateTitle(); };
            _undo.Changed += (sender, args) => KeepShownSheet();
            _view.Undo = _undo;
            BenchFollowsDocument();
            CloseIssues();
            _dirty = false;
            _view.Document = doc;
            ShowSheet(doc.RootSheet);
        }

        private void NewDocument()
        {
            if (AskSave()) SetDocument(new SchematicDocument());
        }

        private void OpenDocument()
        {
            if (!AskSave()) return;
            OpenFileDialog dlg = new OpenFileDialog { Filter = SchemeFilter };
            if (dlg.ShowDialog(this) == true) Open(dlg.FileName);
        }

        /// <summary>Loads a scheme and makes it current; on failure says why and keeps the current one.</summary>
        private bool Open(string path)
        {
            SchematicDocument doc;
            try { doc = DocumentIO.Load(path); }
            catch (Exception e)
            {
                MessageBox.Show("Не удалось открыть «" + path + "»: " + e.Message, "Открыть",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            SetDocument(doc);
            return true;
        }

        /// <summary>
        /// Saves into the document's file, asking for a name when it has none or
        /// <paramref name="askName"/> is set. False when nothing was saved.
        /// </summary>
        private bool Save(bool askName)
        {
            string path = _doc.FilePath;
            if (askName || path == null)
            {
                SaveFileDialog dlg = new SaveFileDialog { Filter = SchemeFilter, DefaultExt = ".sch", FileName = path ?? "Схема" };
                if (dlg.ShowDialog(this) != true) return false;
                path = dlg.FileName;
            }
            try { DocumentIO.Save(_doc, path); }
            catch (Exception e)
            {
                MessageBox.Show(this, "Не удалось сохранить «" + path + "»: " + e.Message, "Сохранить",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            _dirty = false;
            UpdateTitle();
            return true;
        }

        /// <summary>
        /// Before the document is left: unsaved changes are saved or dropped, or the user stays.
        /// True when the document may be left.
        /// </summary>
        private bool AskSave()
        {
            if (!_dirty) return true;
            MessageBoxResult r = MessageBox.Show(this, "Сохранить изменения в «" + DocumentName + "»?", "SchemeEditor",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return false;
            return r == MessageBoxResult.No || Save(false);
        }

        private string DocumentName
        {
            get { return _doc.FilePath == null ? "Без имени" : Path.GetFileName(_doc.FilePath); }
        }

        /// <summary>File, unsaved mark and shown sheet, e.g. "усилитель.sch* — Лист 1 — SchemeEditor".</summary>
        private void UpdateTitle()
        {
            Title = DocumentName + (_dirty ? "*" : "") + " — " + _view.Sheet.Name + " — SchemeEditor";
        }

        // ------------------------------------------------------------ листы

        /// <summary>Shows a sheet of the current document, fitted into the view.</summary>
        private void ShowSheet(Sheet sheet)
        {
            _view.Sheet = sheet;
            FitSheet();
            FillSheetMenu();
            UpdateTitle();
        }

        /// <summary>Fits the shown sheet into the view with a 20-pixel margin, centred.</summary>
        private void FitSheet()
        {
            Sheet s = _view.Sheet;
            double w = _view.ActualWidth, h = _view.ActualHeight;
            if (w <= 40 || h <= 40 || s.Width <= 0 || s.Height <= 0) return;
            double scale = Math.Min((w - 40) / s.Width, (h - 40) / s.Height);
            _view.SetTransform(scale, new Vector((w - s.Width * scale) / 2, (h - s.Height * scale) / 2));
        }

        /// <summary>
        /// Puts the document's sheets at the head of the Sheet menu, the shown one checked. The
        /// entries carry their sheet in Tag, so other items in the menu stay.
        /// </summary>
        private void FillSheetMenu()
        {
            for (int i = _sheetMenu.Items.Count - 1; i >= 0; i--)
            {
                MenuItem old = _sheetMenu.Items[i] as MenuItem;
                if (old != null && old.Tag is Sheet) _sheetMenu.Items.RemoveAt(i);
            }
            for (int i = 0; i < _doc.Sheets.Count; i++)
            {
                Sheet s = _doc.Sheets[i];
                // Doubled underscores keep a name's "_" from turning into an access key.
                MenuItem m = new MenuItem { Header = s.Name.Replace("_", "__"), Tag = s, IsChecked = ReferenceEquals(s, _view.Sheet) };
                m.Click += (sender, args) => ShowSheet(s);
                _sheetMenu.Items.Insert(i, m);
            }
        }

        /// <summary>Shows the sheet of the block under a sheet point; false when no block is there.</summary>
        private bool OpenBlockAt(Point world)
        {
            foreach (SchematicItem it in _view.Sheet.Index(_lib).QueryPoint(world, 0))
            {
                SheetSymbolItem block = it as SheetSymbolItem;
                Sheet child = block == null ? null : _doc.SheetById(block.SheetId);
                if (child != null)
                {
                    ShowSheet(child);
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------ стенд

        /// <summary>
        /// A new bench session on the whole current document, with the window's bench
        /// surroundings; <paramref name="model"/> is its model. The caller keeps or drops it.
        /// </summary>
        public BenchSession NewBenchSession(out BenchModel model)
        {
            BenchSession session = new BenchSession(DesignBuilder.Flatten(_doc, _lib), _lib, _env);
            model = session.Model;
            return session;
        }

        /// <summary>Probes of the running bench; empty while no bench runs.</summary>
        public IList<Probe> BenchProbes
        {
            get { return _ov != null ? _ov.Probes : new List<Probe>(); }
        }
    }
}
