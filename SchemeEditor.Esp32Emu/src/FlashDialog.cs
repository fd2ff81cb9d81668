/*
 * Lets the user write an emulator firmware image to a real board through esptool. The constructor
 * builds the whole layout in code. SetImage turns the chosen file into a flash plan of address and
 * file pairs, and LoadPorts fills the port list. Start uses both: it asks for confirmation, runs
 * FirmwareFlasher.Flash asynchronously and streams its output lines into the log. While _busy is
 * set, every control is disabled and closing is refused, so the plan and port cannot change
 * mid-write.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SchemeEditor.Sim.Emu;

namespace SchemeEditor.Esp32Emu
{
    /// <summary>
    /// Сближает то, что сделано в редакторе, и настоящую плату:
    /// прошивка эмулятора записывается в плату ESP32-S3 или CoreS3
    /// с помощью esptool.exe.
    /// </summary>
    public sealed class FlashDialog : Window
    {
        private readonly ComboBox _port = new ComboBox { Width = 460, Margin = new Thickness(0, 4, 8, 0) };
        private readonly TextBox _log = new TextBox { IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12, Height = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 10, 0, 0) };
        private readonly TextBlock _state = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly TextBox _file = new TextBox { Width = 460, IsReadOnly = true, Margin = new Thickness(0, 4, 8, 0) };
        private readonly TextBlock _what = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly Button _flash, _refresh, _close, _pick;
        /// <summary>
        /// Flash addresses paired with the file paths to write there, as returned by
        /// FirmwareFlasher.Plan; null means there is nothing to flash and keeps the flash button
        /// disabled.
        /// </summary>
        private List<KeyValuePair<uint, string>> _plan;
        /// <summary>
        /// True from the user's confirmation until Flash returns; the close button, the Closing
        /// handler, Start and SetImage all check it.
        /// </summary>
        private bool _busy;

        public FlashDialog(Window owner, string image)
        {
            Owner = owner;
            Title = "Прошить устройство";
            Width = 640;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = EmuWindow.Bg;
            Foreground = EmuWindow.Ink;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            _log.Background = EmuWindow.Card; _log.Foreground = EmuWindow.Ink; _log.BorderBrush = EmuWindow.Card;

            var root = new StackPanel { Margin = new Thickness(14) };
            Content = root;
            root.Children.Add(new TextBlock {
                Text = "Прошивка из эмулятора — в настоящую плату",
                FontSize = 16, FontWeight = FontWeights.SemiBold });

            root.Children.Add(new TextBlock { Text = "Файл прошивки:", Margin = new Thickness(0, 12, 0, 0) });
            var fileRow = new WrapPanel();
            _file.Background = EmuWindow.Card; _file.Foreground = EmuWindow.Ink; _file.BorderBrush = EmuWindow.Card;
            fileRow.Children.Add(_file);
            _pick = EmuWindow.MakeButton("…  Выбрать", delegate { PickFile(); });
            fileRow.Children.Add(_pick);
            root.Children.Add(fileRow);
            _what.Foreground = EmuWindow.Dim;
            root.Children.Add(_what);

            root.Children.Add(new TextBlock { Text = "Порт платы (CoreS3 подключается кабелем USB-C, без переходника):", Margin = new Thickness(0, 12, 0, 0) });
            var portRow = new WrapPanel();
            portRow.Children.Add(_port);
            _refresh = EmuWindow.MakeButton("⟳  Обновить", delegate { LoadPorts(); });
            portRow.Children.Add(_refresh);
            root.Children.Add(portRow);

            var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            _flash = EmuWindow.MakeButton("⚡  Прошить", delegate { Start(); });
            _close = EmuWindow.MakeButton("Закрыть", delegate { if (!_busy ) Close(); });
            row.Children.Add(_flash);
            row.Children.Add(_close);
            root.Children.Add(row);

            root.Children.Add(_state);
            root.Children.Add(_log);

            // SetImage enables or disables _flash, so it must run after the buttons above are
            // built.
            SetImage(image);
            if (!File.Exists(FirmwareFlasher.EsptoolPath))
                Say("Нет программы прошивки: " + FirmwareFlasher.EsptoolPath, EmuWindow.Bad);
            // When no ports are found, LoadPorts writes its own status into the single status
            // line, replacing a missing-esptool message shown just before.
            LoadPorts();
            // Cancelling Closing while busy blocks every way of closing the window during a write,
            // not only the Close button.
            Closing += delegate(object s, CancelEventArgs e) { if (_busy) e.Cancel = true; };
        }

        private void SetImage(string image)
        {
            _file.Text = image ?? "";
            string why = null;
            // An empty path skips planning; otherwise Plan returns null and a reason when the file
            // gives nothing to write.
            _plan = string.IsNullOrEmpty(image) ? null : FirmwareFlasher.Plan(image, out why);
            if (_plan == null)
            {
                _what.Text = string.IsNullOrEmpty(image) ? "Выберите файл прошивки (.bin или .elf)." : "Прошивать нечего: " + why;
            }
            else
            {
                // One line per plan entry, with the address padded to five hex digits and the size
                // in whole kilobytes by integer division: address 0x10000 with a 5000-byte file
                // shows as "0x10000  name.bin  (4 КБ)", and address 0 shows as "0x00000".
                _what.Text = string.Join(Environment.NewLine, _plan
                    .Select((p) => "0x" + p.Key.ToString("X5") + "  " + Path.GetFileName(p.Value) + "  (" + (new FileInfo(p.Value).Length / 1024).ToString() + " КБ)"));
            }
            // Flashing needs an idle dialog, a plan and esptool present on disk.
            _flash.IsEnabled = !_busy && _plan != null && File.Exists(FirmwareFlasher.EsptoolPath);
        }

        private void PickFile()
        {
            var dlg = new OpenFileDialog {
                Title = "Файл прошивки",
                Filter = "Прошивка ESP32-S3 (*.bin;*.elf)|*.bin;*.elf|Все файлы (*.*)|*.*" };
            // The picker reopens in the current image's folder only when that file still exists.
            if (!string.IsNullOrEmpty(_file.Text) && File.Exists(_file.Text))
                dlg.InitialDirectory = Path.GetDirectoryName(_file.Text);
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The selected file is copied first, and the plan is built from the copy, not from
                // the picked original.
                var copied = FirmwareFlasher.CopyToEditor(dlg.FileName);
                SetImage(copied);
                // В плату не пишем сами: прошивка — только кнопкой «Прошить»,
                // чтобы вложение не приводило к нежданной записи во флеш.
                Say("Скопировано в " + Path.GetDirectoryName(copied)
                    + ". В плату ничего не записано — прошивка только кнопкой «Прошить».", EmuWindow.Good);
            }
            catch (Exception ex)
            {
                Say("Не удалось скопировать: " + ex.Message, EmuWindow.Bad);
            }
        }

        private void LoadPorts()
        {
            // Each refresh rebuilds the list from scratch and drops the earlier selection; the
            // first port found is then selected by default.
            _port.Items.Clear();
            foreach (var p in FirmwareFlasher.Ports()) _port.Items.Add(p);
            if (_port.Items.Count > 0)
            {
                _port.SelectedIndex = 0;
            }
            else
            {
                Say("Портов нет — подключите плату кабелем и нажмите «Обновить».", EmuWindow.Dim);
            }
        }

        private void Say(string text, System.Windows.Media.Brush color)
        {
            _state.Text = text;
            _state.Foreground = color;
        }

        private async void Start()
        {
            var port = _port.SelectedItem as FirmwareFlasher.Port;
            // An empty port list, a missing plan or a flash already running makes the button do
            // nothing.
            if (_busy || _plan == null || port == null) return;
            // The default answer is No, so pressing Enter does not overwrite the board's flash.
            if (MessageBox.Show(this,
                    "Записать прошивку в устройство на " + port.Name + "?\n\n" + port.Title +
                    "\n\nТо, что сейчас во флеш платы, будет заменено.",
                    "Прошить устройство", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            _busy = true;
            // Everything that could change the port or plan, or close the dialog, stays locked
            // until Flash returns.
            _port.IsEnabled = _pick.IsEnabled = _refresh.IsEnabled = _close.IsEnabled = _flash.IsEnabled = false;
            _log.Clear();
            Say("Прошивка… не отключайте плату.", Esp32Window.Accent);
            int r = await FirmwareFlasher.Flash(port.Name, _plan, delegate(string line)
            {
                // Lines are appended through the dispatcher, so the log is touched only on the UI
                // thread whichever thread reports them, and each append scrolls to the end.
                Dispatcher.BeginInvoke(new Action(delegate() { _log.AppendText(line + Environment.NewLine); _log.ScrollToEnd(); }));
            });
            _busy = false;
            _port.IsEnabled = _pick.IsEnabled = _refresh.IsEnabled = _close.IsEnabled = _flash.IsEnabled = true;
            // Zero from Flash counts as success; any other value is shown as an error code with a
            // hint to put the board into download mode.
            if (r == 0)
            {
                Say("Готово: прошивка записана, плата перезапущена.", EmuWindow.Good);
            }
            else
            {
                Say("Не получилось (код " + r.ToString() + "). Если плата не отвечает — переведите её в режим загрузки"
                    + " (CoreS3: удерживайте RESET ~3 с, пока не загорится зелёный огонёк) и нажмите «Прошить» снова.", EmuWindow.Bad);
            }
        }
    }
}
