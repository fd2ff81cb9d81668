/*
 * Shows one simulated microcontroller board in a window: its serial console, run state, status
 * light, pin voltages and firmware list. Attach and Detach are called with an EmulatedArduino and
 * queue their work onto the UI dispatcher. There they find or create the window for that board in
 * the shared Open table and bind the emulator to it, or unbind it. Once bound, a 50 ms timer polls
 * the emulator's queues and properties and copies them into the controls. Buttons call straight
 * back into the bound emulator and do nothing while none is bound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using SchemeEditor.Sim;
using SchemeEditor.Sim.Emu;

namespace SchemeEditor.ArduinoEmu
{
    /// <summary>Окно «Arduino»: последовательная консоль, состояние платы, папка прошивок.</summary>
    public sealed class ArduinoWindow : EmuWindow
    {
        /// <summary>
        /// Windows that are still open, keyed by designator, firmware path and board. Entries are
        /// added in Attach and removed only when the window closes.
        /// </summary>
        private static readonly Dictionary<string, ArduinoWindow> Open = new Dictionary<string, ArduinoWindow>();
        internal static readonly System.Windows.Media.Brush Accent = Frozen(95, 211, 200);
        private static readonly System.Windows.Media.Brush LedOff = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 62, 72));
        private static readonly System.Windows.Media.Brush LedOn = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 179, 71));

        /// <summary>
        /// Work is queued with BeginInvoke, so the window is created and touched on the UI thread
        /// whatever thread calls this. Nothing is shown while the main window is missing or hidden.
        /// A second Attach with the same key reuses the open window and rebinds it to the new
        /// emulator instance.
        /// </summary>
        public static void Attach(EmulatedArduino e)
        {
            Application app = Application.Current;
            if (app == null) return;
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (app.MainWindow == null || !app.MainWindow.IsVisible) return;
                // Joins designator, firmware path and board with "|". Changing any one of them
                // gives a separate window.
                string key = e.Designator + "|" + e.FirmwarePath + "|" + e.Board;
                if (!Open.TryGetValue(key, out ArduinoWindow win))
                {
                    win = new ArduinoWindow(key) { Owner = app.MainWindow };
                    Open[key] = win;
                    win.Show();
                }
                win.Bind(e);
            }));
        }

        /// <summary>
        /// Only unbinds: any window showing this exact emulator stays open. Tick then shows the
        /// stopped message until a later Attach binds it again.
        /// </summary>
        public static void Detach(EmulatedArduino e)
        {
            Application app = Application.Current;
            if (app == null) return;
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (ArduinoWindow win in Open.Values) if (win._emu == e) win.Bind(null);
            }));
        }

        private readonly string _key;
        private EmulatedArduino _emu;
        /// <summary>
        /// Drives Tick every 50 ms for the whole life of the window. It is stopped only in the
        /// Closed handler.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        private readonly System.Windows.Controls.TextBlock _title = new System.Windows.Controls.TextBlock();
        private readonly System.Windows.Controls.TextBlock _state = new System.Windows.Controls.TextBlock();
        private readonly System.Windows.Controls.TextBlock _notes = new System.Windows.Controls.TextBlock();
        private readonly System.Windows.Controls.TextBlock _info = new System.Windows.Controls.TextBlock();
        private readonly System.Windows.Controls.TextBox _console = new System.Windows.Controls.TextBox();
        private readonly System.Windows.Controls.TextBox _input = new System.Windows.Controls.TextBox();
        private readonly System.Windows.Controls.ComboBox _port = new System.Windows.Controls.ComboBox();
        private readonly System.Windows.Controls.ComboBox _ending = new System.Windows.Controls.ComboBox();
        private readonly System.Windows.Controls.StackPanel _pins = new System.Windows.Controls.StackPanel();
        private readonly System.Windows.Controls.Border _led = new System.Windows.Controls.Border { Width = 14, Height = 14, CornerRadius = new System.Windows.CornerRadius(7), Margin = new System.Windows.Thickness(0, 0, 6, 0) };
        private readonly System.Windows.Controls.Button _power = new System.Windows.Controls.Button();
        private readonly FirmwareChooser _chooser = new FirmwareChooser();
        /// <summary>
        /// One text buffer per serial port, indexed by port number. Buffers are only ever added, so
        /// a port that disappears keeps its text.
        /// </summary>
        private readonly List<System.Text.StringBuilder> _text = new List<System.Text.StringBuilder>();
        /// <summary>
        /// The last six notes, oldest first, shown in _notes.
        /// </summary>
        private readonly List<string> _noteLines = new List<string>();
        /// <summary>
        /// Port names last shown in _port. Tick compares against this to decide whether the combo
        /// box needs rebuilding.
        /// </summary>
        private string[] _portNames = new string[0];
        /// <summary>
        /// Counts timer ticks so that the pin list is rebuilt on every fifth tick only.
        /// </summary>
        private int _pinTick;

        private ArduinoWindow(string key)
        {
            _key = key;
            Title = "Arduino — эмулятор";
            Width = 1080; Height = 760;
            Background = Bg; Foreground = Ink;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            var root = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(12) };
            Content = root;

            var header = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            _title.FontSize = 18; _title.FontWeight = System.Windows.FontWeights.SemiBold;
            _state.Foreground = Dim; _state.Margin = new System.Windows.Thickness(0, 2, 0, 8);
            _info.Foreground = Dim; _info.TextWrapping = System.Windows.TextWrapping.Wrap; _info.FontSize = 12;
            var ledRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            ledRow.Children.Add(_led);
            ledRow.Children.Add(new System.Windows.Controls.TextBlock { Text = "светодиод L (D13)", Foreground = Dim, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var left = new System.Windows.Controls.StackPanel();
            left.Children.Add(_title);
            left.Children.Add(_state);
            left.Children.Add(ledRow);
            left.Children.Add(_info);

            var stack = new System.Windows.Controls.StackPanel { Width = 660, Margin = new System.Windows.Thickness(16, 0, 0, 0) };
            var header2 = new System.Windows.Controls.Grid();
            header2.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            header2.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            System.Windows.Controls.Grid.SetColumn(stack, 1);
            header2.Children.Add(left);
            header2.Children.Add(stack);
            header.Children.Add(header2);

            stack.Children.Add(Caption("Плата"));
            var device = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
            device.Children.Add(MakeButton("Сброс (RESET)", () => { if (_emu != null) _emu.RequestReset(); }));
            device.Children.Add(MakeButton("Перезапустить прошивку", () => { if (_emu != null) _emu.RequestRestart(); }));
            _power.Content = "Выключить"; StyleButton(_power);
            // One button toggles power. When powered off, a restart turns the board back on. Its
            // caption is brought up to date in Tick, not here.
            _power.Click += (s, e) => { if (_emu == null) return; if (_emu.PoweredOff) _emu.RequestRestart(); else _emu.RequestPowerOff(); };
            device.Children.Add(_power);
            // Clears the buffers of every port, not just the one on screen.
            device.Children.Add(MakeButton("Очистить консоль", () => { foreach (System.Text.StringBuilder b in _text) b.Clear(); _console.Clear(); }));
            device.Children.Add(MakeButton("Папка прошивок", () =>
            {
                // Creates the folder first so that Explorer always has something to open. Any
                // failure is ignored.
                try { Directory.CreateDirectory(ArduinoFirmware.FirmwareFolder); System.Diagnostics.Process.Start("explorer.exe", "\"" + ArduinoFirmware.FirmwareFolder + "\""); } catch { }
            }));
            device.Children.Add(MakeButton("Очистить EEPROM", () =>
            {
                if (_emu == null) return;
                if (MessageBox.Show(this, "Стереть EEPROM платы? Сохранённое прошивкой пропадёт после перезапуска.",
                    "EEPROM", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                    _emu.EraseEeprom();
            }));
            stack.Children.Add(device);

            stack.Children.Add(Caption("Прошивка"));
            var pickRow = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 8, 6) };
            pickRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            // Picking an entry switches the bound emulator's firmware. The header is then
            // refreshed because it shows the firmware source name.
            _chooser.Chosen += path => { if (_emu != null) { _emu.ChooseFirmware(path); ShowTitle(); } };
            pickRow.Children.Add(_chooser.Box);
            stack.Children.Add(pickRow);
            var media = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
            media.Children.Add(MakeButton("Выбрать файл", () =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Файл прошивки",
                    Filter = "Прошивка Arduino (*.hex;*.elf)|*.hex;*.elf|Все файлы (*.*)|*.*",
                };
                if (dlg.ShowDialog(this) != true) return;
                try
                {
                    // The file is only copied into the firmware folder and the list reloaded. It
                    // does not run until the user picks it from the list.
                    string copied = ArduinoFirmware.CopyToEditor(dlg.FileName);
                    LoadFirmwareList();
                    AddNote("скопировано в папку прошивок: " + Path.GetFileName(copied) + " — выберите в списке, чтобы запустить");
                }
                catch (Exception ex) { MessageBox.Show(this, "Не удалось скопировать: " + ex.Message, "Выбрать файл"); }
            }));
            media.Children.Add(MakeButton("Обновить список", LoadFirmwareList));
            media.Children.Add(MakeButton("Прошить устройство…", () =>
            {
                // With no emulator bound, the dialog gets board 0 and no image path.
                int board = _emu != null ? _emu.Board : ArduinoNative.Uno;
                new ArduinoFlashDialog(this, board, _emu != null ? _emu.ImagePath : null).ShowDialog();
            }));
            stack.Children.Add(media);

            System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
            root.Children.Add(header);

            var pinsCard = CardOf(new System.Windows.Controls.ScrollViewer { Content = _pins, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }, "Выводы");
            pinsCard.Width = 340;
            pinsCard.Margin = new System.Windows.Thickness(10, 0, 0, 0);
            System.Windows.Controls.DockPanel.SetDock(pinsCard, System.Windows.Controls.Dock.Right);
            root.Children.Add(pinsCard);

            var right = new System.Windows.Controls.DockPanel();
            var portRow = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            _port.Width = 230;
            // Any change of selection redraws the console from the chosen port's buffer.
            _port.SelectionChanged += (s, e) => ShowPort();
            System.Windows.Controls.DockPanel.SetDock(_port, System.Windows.Controls.Dock.Left);
            portRow.Children.Add(_port);
            right.Children.Add(portRow);
            System.Windows.Controls.DockPanel.SetDock(portRow, System.Windows.Controls.Dock.Top);

            var sendRow = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
            // The order of these items must match the ending array in SendLine, because the
            // selected index is used to look up that array.
            foreach (string e in new[] { @"\n", @"\r\n", @"\r", "без конца строки" }) _ending.Items.Add(e);
            _ending.SelectedIndex = 0; _ending.Width = 130;
            System.Windows.Controls.Button sendBtn = MakeButton("Отправить", SendLine);
            sendBtn.Margin = new System.Windows.Thickness(0);
            System.Windows.Controls.DockPanel.SetDock(sendBtn, System.Windows.Controls.Dock.Right);
            System.Windows.Controls.DockPanel.SetDock(_ending, System.Windows.Controls.Dock.Right);
            _ending.Margin = new System.Windows.Thickness(6, 0, 6, 0);
            sendRow.Children.Add(sendBtn);
            sendRow.Children.Add(_ending);
            _input.FontFamily = new System.Windows.Media.FontFamily("Consolas"); _input.FontSize = 13; _input.Padding = new System.Windows.Thickness(4);
            // Enter sends the line, and marking the key handled keeps it from reaching the text
            // box.
            _input.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { SendLine(); e.Handled = true; } };
            sendRow.Children.Add(_input);
            System.Windows.Controls.DockPanel.SetDock(sendRow, System.Windows.Controls.Dock.Bottom);
            right.Children.Add(sendRow);

            _notes.Foreground = Dim; _notes.TextWrapping = System.Windows.TextWrapping.Wrap; _notes.FontSize = 11.5;
            _notes.Margin = new System.Windows.Thickness(0, 6, 0, 0); _notes.MaxHeight = 90;
            System.Windows.Controls.DockPanel.SetDock(_notes, System.Windows.Controls.Dock.Bottom);
            right.Children.Add(_notes);

            _console.IsReadOnly = true;
            _console.FontFamily = new System.Windows.Media.FontFamily("Consolas"); _console.FontSize = 13;
            _console.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 19, 23));
            _console.Foreground = Ink;
            _console.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            _console.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            _console.TextWrapping = System.Windows.TextWrapping.NoWrap;
            _console.BorderThickness = new System.Windows.Thickness(0);
            right.Children.Add(_console);
            root.Children.Add(CardOf(right, "Консоль прошивки"));

            _timer.Tick += (s, e) => Tick();
            _timer.Start();
            // Stopping the timer and removing the key means a later Attach with the same key
            // builds a fresh window.
            Closed += (s, e) => { _timer.Stop(); Open.Remove(_key); };
        }

        /// <summary>
        /// Passing null leaves the title as it was and reloads the firmware list with no source
        /// selected.
        /// </summary>
        private void Bind(EmulatedArduino e)
        {
            _emu = e;
            ShowTitle();
            LoadFirmwareList();
        }

        private void ShowTitle()
        {
            EmulatedArduino e = _emu;
            if (e == null) return;
            Title = e.BoardTitle + " — эмулятор";
            // Trailing slashes are trimmed so that a folder source still yields its last name. For
            // example, a source ending in "\blink\" gives "blink". A null source gives an empty
            // name.
            _title.Text = e.BoardTitle + " " + e.Designator + " · " + Path.GetFileName((e.Source ?? "").TrimEnd('\\', '/'));
        }

        private void AddNote(string n)
        {
            _noteLines.Add(n);
            // Keeps only the newest six lines. With eight lines, the first two are removed.
            if (_noteLines.Count > 6) _noteLines.RemoveRange(0, _noteLines.Count - 6);
            _notes.Text = string.Join("\n", _noteLines);
        }

        /// <summary>
        /// Rebuilds the port list while trying to keep the same position selected. If index 2 was
        /// selected and only two names arrive, index 1 is selected. An empty list leaves no
        /// selection.
        /// </summary>
        private void SetPorts(string[] names)
        {
            _portNames = names;
            // A missing selection (-1) is treated as the first port.
            int index = Math.Max(0, _port.SelectedIndex);
            _port.Items.Clear();
            foreach (string name in names) _port.Items.Add(name);
            while (_text.Count < names.Length) _text.Add(new System.Text.StringBuilder());
            _port.SelectedIndex = names.Length > 0 ? Math.Min(index, names.Length - 1) : -1;
        }

        /// <summary>
        /// Sends the input text plus the chosen line ending to the selected port, or to port 0 when
        /// none is selected. It then echoes the text with an arrow and clears the input.
        /// </summary>
        private void SendLine()
        {
            if (_emu == null) return;
            string[] ending = { "\n", "\r\n", "\r", "" };
            int port = _port.SelectedIndex < 0 ? 0 : _port.SelectedIndex;
            // "без конца строки" is index 3, which maps to the empty string.
            _emu.Send(port, _input.Text + ending[Math.Max(0, _ending.SelectedIndex)]);
            // The echo always ends with "\n", whatever ending was sent, so it always takes its own
            // console line.
            Append(port, "→ " + _input.Text + "\n");
            _input.Clear();
        }

        /// <summary>
        /// Stores text in the port's buffer with "\n" as the only line break. The text is also
        /// appended to the visible console when that port is the one selected.
        /// </summary>
        private void Append(int port, string text)
        {
            while (_text.Count <= port) _text.Add(new System.Text.StringBuilder());
            System.Text.StringBuilder sb = _text[port];
            // Turns "\r\n" into "\n" and drops lone "\r", so "a\r\nb\r" is stored as "a\nb".
            string cooked = text.Replace("\r\n", "\n").Replace("\r", "");
            sb.Append(cooked);
            // Once a buffer passes 200000 characters, it is cut back to its last 150000. For
            // example, 200005 characters loses the first 50005.
            if (sb.Length > 200000) sb.Remove(0, sb.Length - 150000);
            if (port == _port.SelectedIndex)
            {
                _console.AppendText(cooked.Replace("\n", Environment.NewLine));
                // The console uses Environment.NewLine and grows by appending. When it passes the
                // limit, it is rebuilt from the already trimmed buffer.
                if (_console.Text.Length > 200000) ShowPort();
                _console.ScrollToEnd();
            }
        }

        private void ShowPort()
        {
            int port = Math.Max(0, _port.SelectedIndex);
            // A port with no buffer yet shows an empty console.
            _console.Text = port < _text.Count ? _text[port].ToString().Replace("\n", Environment.NewLine) : "";
            _console.ScrollToEnd();
        }

        private void LoadFirmwareList()
        {
            // The list is marked with the bound emulator's source, or with nothing when unbound.
            // Errors while reading the folder are ignored, and the previous list stays.
            try { _chooser.Load(ArduinoFirmware.FolderItems(), ArduinoFirmware.FirmwareFolder, _emu != null ? _emu.Source : null); }
            catch { }
        }

        /// <summary>
        /// Runs on every timer tick. It mirrors the emulator's state into the controls, or shows a
        /// stopped message while unbound.
        /// </summary>
        private void Tick()
        {
            EmulatedArduino e = _emu;
            if (e == null)
            {
                _state.Text = "стенд остановлен — пустите стенд (F10)";
                _state.Foreground = Dim;
                return;
            }
            string[] names = e.PortNames;
            // The length check is a quick test before the element-by-element comparison. SetPorts
            // runs only when the names actually changed.
            if (names.Length != _portNames.Length || !names.SequenceEqual(_portNames)) SetPorts(names);
            // At most 400 serial chunks are taken per tick, so a busy board cannot hold up the UI
            // thread. Anything left over is taken on later ticks.
            for (int i = 0; i < 400 && e.SerialOut.TryDequeue(out KeyValuePair<int, string> c); i++)
                Append(c.Key, c.Value);
            while (e.Notes.TryDequeue(out string n)) AddNote(n);
            _state.Text = e.State + " · время прошивки " + e.FirmwareSeconds.ToString("0.000") + " с"
                + (e.Resets > 0 ? " · перезапусков " + e.Resets : "")
                + (e.SleepPercent > 0 ? " · во сне " + e.SleepPercent + " %" : "");
            // Green while running, accent colour while the state text begins with "подготов",
            // otherwise the bad colour.
            _state.Foreground = e.Running ? Good : e.State.StartsWith("подготов") ? Accent : Bad;
            _power.Content = e.PoweredOff ? "Включить" : "Выключить";
            _led.Background = e.LedOn ? LedOn : LedOff;
            _info.Text = e.Info.Replace("\n", Environment.NewLine);
            // Pins refresh every fifth 50 ms tick, that is every 250 ms.
            if (++_pinTick % 5 == 0) RefreshPins(e);
        }

        private void RefreshPins(EmulatedArduino e)
        {
            // A pin is listed if it is connected, or if its mode is not None.
            List<ArduinoPin> pins = e.PinList.Where(p => p.Connected || p.Mode != EmuPinMode.None).ToList();
            // Text blocks are reused. Rows are added or removed only to match the pin count, then
            // every row's text is rewritten.
            while (_pins.Children.Count < pins.Count)
                _pins.Children.Add(new System.Windows.Controls.TextBlock
                {
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12.5, Margin = new System.Windows.Thickness(0, 1, 0, 1),
                });
            while (_pins.Children.Count > pins.Count) _pins.Children.RemoveAt(_pins.Children.Count - 1);
            for (int i = 0; i < pins.Count; i++)
            {
                ArduinoPin p = pins[i];
                var tb = (System.Windows.Controls.TextBlock)_pins.Children[i];
                // The label is padded to five characters so that the columns line up. For example,
                // "D13" becomes "D13  ", followed by the mode text and the voltage with two
                // decimals.
                string line = p.Label.PadRight(5) + " " + p.ModeText + "  " + e.VoltageAt(p).ToString("0.00") + " В";
                if (p.Title.Length > 0) line += "  · " + p.Title;
                tb.Text = line;
                // Pins the board drives use the accent colour, pins with an unset mode are dimmed,
                // and the rest use the normal ink.
                tb.Foreground = p.Drives ? Accent : p.Mode == EmuPinMode.None ? Dim : Ink;
            }
        }
    }
}
