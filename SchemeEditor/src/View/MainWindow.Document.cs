/*
 * The main window's document commands: document properties and net classes, the sheet commands
 * (add, rename, size, frame, root sheet), the exports (the shown sheet as SVG; the flattened design
 * as a net list, a parts list, SPICE, KiCad and EDIF) and the annotation of designators. Every
 * change of the document runs through the document's undo stack, so it marks the document unsaved
 * and can be undone; annotation edits in place, so it is recorded afterwards from the designators
 * taken before and after. BuildDocumentMenus also puts the check, library, parts and load-error
 * commands of MainWindow.Tools.cs on the menus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SchemeEditor.Model;
using SchemeEditor.Svg;

namespace SchemeEditor.View
{
    public sealed partial class MainWindow
    {
        /// <summary>The Sheet menu's frame switch, checked for the shown sheet when the menu opens.</summary>
        private MenuItem _frameItem;
        /// <summary>The Sheet menu's root-sheet command, off when the shown sheet is the root already.</summary>
        private MenuItem _rootItem;

        /// <summary>
        /// File: document properties and Export before Exit; Sheet: the sheet commands after the
        /// sheet list; then the menus Сервис (check, shorts, annotation), Библиотека (symbol import,
        /// parts catalogue, supplier table import) and Справка (load errors).
        /// </summary>
        private void BuildDocumentMenus()
        {
            MenuItem export = new MenuItem { Header = "_Экспорт" };
            export.Items.Add(Item("Лист в _SVG…", ExportSvg));
            export.Items.Add(new Separator());
            export.Items.Add(Item("_Список соединений…", () => ExportDesign("Список соединений", "Текст (*.txt)|*.txt", ".txt",
                Exporters.NetlistText, false)));
            export.Items.Add(Item("_Перечень элементов (CSV)…", () => ExportDesign("Перечень элементов", "CSV (*.csv)|*.csv", ".csv",
                d => Exporters.BomCsv(d, _lib, ';'), true)));
            export.Items.Add(Item("SPI_CE…", () => ExportDesign("SPICE", "SPICE (*.cir)|*.cir", ".cir",
                d => Exporters.Spice(d, _lib), false)));
            export.Items.Add(Item("Нетлист _KiCad…", () => ExportDesign("Нетлист KiCad", "KiCad (*.net)|*.net", ".net",
                d => Exporters.KiCadNetlist(d, _lib), false)));
            export.Items.Add(Item("_EDIF…", () => ExportDesign("EDIF", "EDIF (*.edf)|*.edf", ".edf",
                d => Exporters.Edif(d, _lib), false)));
            // Before the separator and Exit, the File menu's last two items.
            _fileMenu.Items.Insert(_fileMenu.Items.Count - 2, new Separator());
            _fileMenu.Items.Insert(_fileMenu.Items.Count - 2, Item("Сво_йства документа…", EditDocumentProperties));
            _fileMenu.Items.Insert(_fileMenu.Items.Count - 2, export);

            _frameItem = Item("_Рамка", ToggleFrame);
            _rootItem = Item("Сделать _корневым", MakeRootSheet);
            _sheetMenu.Items.Add(new Separator());
            _sheetMenu.Items.Add(Item("_Добавить лист…", AddSheet));
            _sheetMenu.Items.Add(Item("_Переименовать…", RenameSheet));
            _sheetMenu.Items.Add(Item("Р_азмер…", ResizeSheet));
            _sheetMenu.Items.Add(_frameItem);
            _sheetMenu.Items.Add(_rootItem);
            _sheetMenu.SubmenuOpened += (sender, args) =>
            {
                _frameItem.IsChecked = _view.Sheet.ShowFrame;
                _rootItem.IsEnabled = !ReferenceEquals(_view.Sheet, _doc.RootSheet);
            };

            MenuItem tools = new MenuItem { Header = "_Сервис" };
            tools.Items.Add(Item("_Проверка схемы (ERC)", RunErc));
            tools.Items.Add(Item("_Короткие замыкания", FindShorts));
            tools.Items.Add(new Separator());
            tools.Items.Add(Item("_Расставить обозначения", () => Annotate(false)));
            tools.Items.Add(Item("П_еренумеровать все обозначения", () => Annotate(true)));
            _menu.Items.Add(tools);

            MenuItem library = new MenuItem { Header = "_Библиотека" };
            library.Items.Add(Item("_Импорт символов KiCad / Eagle…", ImportLibrary));
            library.Items.Add(new Separator());
            library.Items.Add(Item("_Каталог деталей…", OpenPartsCatalog));
            library.Items.Add(Item("Импорт _таблицы поставщика…", ImportPartsTable));
            _menu.Items.Add(library);

            MenuItem help = new MenuItem { Header = "_Справка" };
            help.Items.Add(Item("_Ошибки загрузки…", ShowLoadErrors));
            _menu.Items.Add(help);
        }

        /// <summary>
        /// Runs a change of the current document through its undo stack; both directions redraw
        /// the view, which reads the document as it draws.
        /// </summary>
        private void RunDocumentEdit(string title, Action doIt, Action undoIt)
        {
            _undo.Run(new ActionCommand(title,
                () => { doIt(); _view.InvalidateVisual(); },
                () => { undoIt(); _view.InvalidateVisual(); }));
        }

        // ------------------------------------------------------------ свойства документа

        private void EditDocumentProperties()
        {
            SchematicDocument doc = _doc;
            DocumentProps before = DocumentProps.Of(doc);
            DocumentDialog dlg = new DocumentDialog(DocumentProps.Of(doc)) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            DocumentProps after = dlg.Result;
            RunDocumentEdit("свойства документа", () => after.ApplyTo(doc), () => before.ApplyTo(doc));
        }

        // ------------------------------------------------------------ листы

        /// <summary>A new empty sheet, named by the user, added to the document and shown.</summary>
        private void AddSheet()
        {
            SchematicDocument doc = _doc;
            Sheet sheet = new Sheet { Id = doc.NextSheetId() };
            string name = Dialogs.Prompt("Новый лист", "Имя листа:", "Лист " + sheet.Id);
            if (string.IsNullOrWhiteSpace(name)) return;
            sheet.Name = name.Trim();
            RunDocumentEdit("новый лист",
                () => { doc.Sheets.Add(sheet); ShowSheet(sheet); },
                () =>
                {
                    doc.Sheets.Remove(sheet);
                    if (ReferenceEquals(_view.Sheet, sheet)) ShowSheet(doc.RootSheet);
                });
        }

        private void RenameSheet()
        {
            Sheet sheet = _view.Sheet;
            string name = Dialogs.Prompt("Имя листа", "Имя листа:", sheet.Name);
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == sheet.Name) return;
            // The undo stack's Changed puts the new name into the window title.
            _undo.Run(new PropertyCommand<string>(sheet, null, "имя листа", sheet.Name, name.Trim(), v => sheet.Name = v));
        }

        private void ResizeSheet()
        {
            Sheet sheet = _view.Sheet;
            SheetSizeDialog dlg = new SheetSizeDialog(sheet.Width, sheet.Height) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            _undo.Run(new PropertyCommand<Size>(sheet, null, "размер листа", new Size(sheet.Width, sheet.Height),
                new Size(dlg.SheetWidth, dlg.SheetHeight), v =>
                {
                    sheet.Width = v.Width;
                    sheet.Height = v.Height;
                    if (ReferenceEquals(_view.Sheet, sheet)) FitSheet();
                    _view.InvalidateVisual();
                }));
        }

        private void ToggleFrame()
        {
            Sheet sheet = _view.Sheet;
            _undo.Run(new PropertyCommand<bool>(sheet, null, "рамка листа", sheet.ShowFrame, !sheet.ShowFrame,
                v => { sheet.ShowFrame = v; _view.InvalidateVisual(); }));
        }

        /// <summary>The shown sheet becomes the one the document opens with.</summary>
        private void MakeRootSheet()
        {
            SchematicDocument doc = _doc;
            int before = doc.RootSheetId, after = _view.Sheet.Id;
            RunDocumentEdit("корневой лист", () => doc.RootSheetId = after, () => doc.RootSheetId = before);
        }

        // ------------------------------------------------------------ экспорт

        /// <summary>The document's file name without extension, or the given name for an unsaved one.</summary>
        private string ExportName(string unsaved)
        {
            return _doc.FilePath != null ? Path.GetFileNameWithoutExtension(_doc.FilePath) : unsaved;
        }

        private void ExportSvg()
        {
            SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "Лист в SVG", Filter = "SVG (*.svg)|*.svg", DefaultExt = ".svg",
                FileName = ExportName("Схема") + " — " + _view.Sheet.Name
            };
            if (dlg.ShowDialog(this) != true) return;
            try { SvgExport.Save(_view.Sheet, _doc, _lib, dlg.FileName); }
            catch (Exception e) { ExportFailed(dlg.FileName, e); }
        }

        /// <summary>
        /// Flattens the document and writes one export of it into a file the user names. The parts
        /// list is written with a byte-order mark, so spreadsheet programs read it as UTF-8.
        /// </summary>
        private void ExportDesign(string title, string filter, string ext, Func<Design, string> make, bool withBom)
        {
            SaveFileDialog dlg = new SaveFileDialog { Title = title, Filter = filter, DefaultExt = ext, FileName = ExportName("Схема") };
            if (dlg.ShowDialog(this) != true) return;
            try { File.WriteAllText(dlg.FileName, make(DesignBuilder.Flatten(_doc, _lib)), new UTF8Encoding(withBom)); }
            catch (Exception e) { ExportFailed(dlg.FileName, e); }
        }

        private void ExportFailed(string path, Exception e)
        {
            MessageBox.Show(this, "Не удалось записать «" + path + "»: " + e.Message, "Экспорт",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // ------------------------------------------------------------ обозначения

        /// <summary>
        /// Gives components designators (only the missing ones, or all anew). Annotate edits the
        /// components in place, so the designators before and after go into one undo entry. In a
        /// document locked whole (LockAll) it does nothing, like the other edits of sheet items.
        /// </summary>
        private void Annotate(bool renumberAll)
        {
            if (_doc.LockAll) return;
            SchematicDocument doc = _doc;
            Dictionary<ComponentItem, string> before = DesignatorsOf(doc);
            int changed = DesignBuilder.Annotate(doc, _lib, renumberAll);
            _view.InvalidateVisual();
            if (changed == 0)
            {
                MessageBox.Show(this, "Обозначения уже расставлены — менять нечего.", "Обозначения",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Dictionary<ComponentItem, string> after = DesignatorsOf(doc);
            _undo.PushApplied(new ActionCommand(renumberAll ? "перенумерация" : "обозначения",
                () => SetDesignators(doc, after), () => SetDesignators(doc, before)));
        }

        private static Dictionary<ComponentItem, string> DesignatorsOf(SchematicDocument doc)
        {
            Dictionary<ComponentItem, string> map = new Dictionary<ComponentItem, string>();
            foreach (Sheet s in doc.Sheets)
                foreach (SchematicItem it in s.Items)
                {
                    ComponentItem c = it as ComponentItem;
                    if (c != null) map[c] = c.Designator;
                }
            return map;
        }

        private void SetDesignators(SchematicDocument doc, Dictionary<ComponentItem, string> map)
        {
            foreach (KeyValuePair<ComponentItem, string> kv in map) kv.Key.Designator = kv.Value;
            // As Annotate does: many items changed, so each sheet's index is rebuilt on demand.
            foreach (Sheet s in doc.Sheets) s.ChangedAll(_lib);
            _view.InvalidateVisual();
        }
    }
}
