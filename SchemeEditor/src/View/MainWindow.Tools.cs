/*
 * The main window's check, library and parts commands. The electrical rule check and the short
 * circuit search list their findings in an ErcPanel docked under the sheet, mark the shorts on the
 * sheets, and take the view to a finding's sheet and place when it is selected; closing the panel
 * clears the marks. A KiCad or Eagle symbol library is converted into its own folder inside the
 * symbol library's folder, then the library is reloaded and every sheet's cached connectivity and
 * spatial index are dropped, since both hold pins of the old symbols. The parts catalogue is loaded
 * on first use and again each time its window opens, and a part chosen in it goes to the Place
 * tool; a supplier table imported into it reloads it and the kit values. The load errors window
 * collects what the bench plugins, the symbol library and the catalogue failed to load.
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
using SchemeEditor.Sim;
using SchemeEditor.Svg;

namespace SchemeEditor.View
{
    public sealed partial class MainWindow
    {
        /// <summary>The findings panel; docked into the bottom area while it is shown.</summary>
        private ErcPanel _erc;
        /// <summary>The parts catalogue; null until first used.</summary>
        private PartsCatalog _parts;

        // ------------------------------------------------------------ проверка

        /// <summary>Checks the whole document, lists the findings and marks the shorts among them.</summary>
        private void RunErc()
        {
            List<ErcIssue> issues = ErcChecker.Check(_doc, _lib, null);
            ShowIssues("Проверка схемы", issues);
        }

        /// <summary>Finds short circuits in the flattened design, lists and marks them.</summary>
        private void FindShorts()
        {
            List<ErcIssue> shorts = ShortCircuit.Find(DesignBuilder.Flatten(_doc, _lib), _lib);
            ShowIssues("Короткие замыкания", shorts);
        }

        /// <summary>Lists the findings in the panel under the sheet and marks the shorts among them on the sheets.</summary>
        private void ShowIssues(string caption, List<ErcIssue> issues)
        {
            _view.SetShortMarks(ShortCircuit.Marks(issues));
            if (_erc == null)
            {
                _erc = new ErcPanel();
                _erc.IssueChosen += GoToIssue;
                _erc.CloseRequested += CloseIssues;
                DockPanel.SetDock(_erc, Dock.Bottom);
            }
            if (!_bottom.Children.Contains(_erc)) _bottom.Children.Add(_erc);
            _erc.SetIssues(caption, issues, _doc);
        }

        /// <summary>Takes the findings panel away and the short marks off the sheets.</summary>
        private void CloseIssues()
        {
            if (_erc != null) _bottom.Children.Remove(_erc);
            _view.SetShortMarks(null);
        }

        /// <summary>
        /// Shows a finding's sheet and centres the view on its place, zoomed in at least 1.5
        /// times. Findings without a sheet, or of a document no longer open, go nowhere.
        /// </summary>
        private void GoToIssue(ErcIssue issue)
        {
            if (issue.Sheet == null || !_doc.Sheets.Contains(issue.Sheet)) return;
            if (!ReferenceEquals(_view.Sheet, issue.Sheet)) ShowSheet(issue.Sheet);
            double scale = Math.Max(_view.Scale, 1.5);
            _view.SetTransform(scale, new Vector(_view.ActualWidth / 2 - issue.Position.X * scale,
                _view.ActualHeight / 2 - issue.Position.Y * scale));
        }

        // ------------------------------------------------------------ библиотека

        /// <summary>
        /// Converts a KiCad (.kicad_sym, .lib) or Eagle (.lbr) library into SVG symbols in a folder
        /// named after it inside the library folder, reloads the library and reports what was
        /// written and what failed.
        /// </summary>
        private void ImportLibrary()
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Импорт символов",
                Filter = "Библиотеки KiCad и Eagle (*.kicad_sym;*.lib;*.lbr)|*.kicad_sym;*.lib;*.lbr|Все файлы (*.*)|*.*"
            };
            if (dlg.ShowDialog(this) != true) return;
            ImportResult result = LibraryImport.ImportFile(dlg.FileName);
            string folder = Path.Combine(_lib.Folder, LibraryImport.SafeId(Path.GetFileNameWithoutExtension(dlg.FileName)));
            if (result.Symbols.Count > 0)
            {
                // Write reports each file's failure itself; a folder that cannot be made throws.
                try { LibraryImport.Write(result, folder); }
                catch (Exception e) { result.Errors.Add(folder + ": " + e.Message); }
                if (result.Written > 0) ReloadLibrary();
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Файл: " + dlg.FileName + (result.Format.Length > 0 ? " (" + result.Format + ")" : ""));
            sb.AppendLine("Символов прочитано: " + result.Symbols.Count + ", записано: " + result.Written
                + (result.Written > 0 ? " в «" + folder + "»" : ""));
            if (result.Errors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Ошибки (" + result.Errors.Count + "):");
                foreach (string e in result.Errors) sb.AppendLine(e);
            }
            ShowText("Импорт символов", sb.ToString());
        }

        /// <summary>
        /// Reloads the symbol library from its folder and the browser's lists. The sheets'
        /// connectivity and spatial indexes are built from the symbols' pins and bounds, so both
        /// are dropped and rebuilt on demand.
        /// </summary>
        private void ReloadLibrary()
        {
            _lib.Load(_lib.Folder);
            foreach (Sheet s in _doc.Sheets)
            {
                Connectivity.Invalidate(s);
                s.InvalidateIndex();
            }
            _browser.Reload();
            _view.InvalidateVisual();
        }

        // ------------------------------------------------------------ каталог деталей

        /// <summary>The Parts folder's catalogue, loaded on first use.</summary>
        private PartsCatalog Catalog
        {
            get
            {
                if (_parts == null)
                {
                    _parts = new PartsCatalog();
                    _parts.Load(PartsCatalog.DefaultFolder);
                }
                return _parts;
            }
        }

        /// <summary>
        /// The catalogue window, on the Parts folder loaded anew (tables added since are found); a
        /// part chosen there for placing goes to the Place tool.
        /// </summary>
        private void OpenPartsCatalog()
        {
            if (_parts != null) _parts.Load(_parts.Folder);
            PartsDialog dlg = new PartsDialog(Catalog) { Owner = this };
            if (dlg.ShowDialog() == true) PlaceCatalogPart(dlg.Chosen);
        }

        /// <summary>
        /// Rewrites a supplier table into the catalogue's layout in the Parts folder, with the
        /// column roles the user confirmed, then reloads the catalogue and the kit values.
        /// </summary>
        private void ImportPartsTable()
        {
            OpenFileDialog open = new OpenFileDialog
            {
                Title = "Импорт таблицы поставщика",
                Filter = "Таблицы (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt|Все файлы (*.*)|*.*"
            };
            if (open.ShowDialog(this) != true) return;
            string folder = Catalog.Folder;
            try
            {
                ImportTableDialog dlg = new ImportTableDialog(open.FileName, folder) { Owner = this };
                if (dlg.ShowDialog() != true) return;
                int rows = PartsCatalog.ImportTable(open.FileName, dlg.TargetPath, dlg.ColumnMap, dlg.DefaultSymbol, dlg.Supplier);
                Catalog.Load(folder);
                KitValues.Reset();
                MessageBox.Show(this, "Записано строк: " + rows + " в «" + dlg.TargetPath + "».", "Импорт таблицы",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Не удалось импортировать «" + open.FileName + "»: " + e.Message, "Импорт таблицы",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ------------------------------------------------------------ ошибки загрузки

        /// <summary>What the bench plugins, the symbol library and the parts catalogue failed to load.</summary>
        private void ShowLoadErrors()
        {
            StringBuilder sb = new StringBuilder();
            AppendErrors(sb, "Плагины стенда (" + BenchPlugins.Folder + "), загружено: " + BenchPlugins.Loaded.Count, BenchPlugins.Errors);
            AppendErrors(sb, "Библиотека символов (" + _lib.Folder + "), символов: " + _lib.All.Count, _lib.Errors);
            AppendErrors(sb, "Каталог деталей (" + Catalog.Folder + "), файлов: " + Catalog.Files.Count, Catalog.Errors);
            ShowText("Ошибки загрузки", sb.ToString());
        }

        private static void AppendErrors(StringBuilder sb, string head, List<string> errors)
        {
            sb.AppendLine(head);
            if (errors.Count == 0) sb.AppendLine("  ошибок нет");
            foreach (string e in errors) sb.AppendLine("  " + e);
            sb.AppendLine();
        }

        /// <summary>A plain window with a read-only text, for reports the user reads and may copy.</summary>
        private void ShowText(string title, string text)
        {
            TextBox box = new TextBox
            {
                Text = text, IsReadOnly = true, FontFamily = new FontFamily("Consolas"),
                TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(6),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Window w = new Window
            {
                Title = title, Owner = this, Width = 720, Height = 420, Content = box,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
            };
            w.ShowDialog();
        }
    }
}
